/*
 * Holds a flowchart analysis result and turns it into a drawing, header texts, detail lines or a
 * table row. A new analysis starts with empty activity and transition collections. Initialize then
 * fills them, registers each transition on its end activities, lets every activity finish its own
 * figures, and orders the activities for output. Every method here that reads options builds a
 * fresh ProcessAnalysisSettings from Parameters instead of keeping one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;
using Activity = Selvano.ProcessAnalyzer.Common.CoreObject.Activity;
using Transition = Selvano.ProcessAnalyzer.Common.CoreObject.Transition;
using ServiceReference = Selvano.ProcessAnalyzer.Service.Client.ServiceReference;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    /// <summary>
    /// The process flowchart: the event types as boxes and the transitions between them, with the
    /// duration figures (days) of the whole log.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class ProcessAnalysis : GraphAnalysis
    {
        /// <summary>
        /// The three duration figures stay at 0 unless the service constructor, ShallowCopyFrom or
        /// a setter assigns them; Initialize does not touch them.
        /// </summary>
        [DataMember] public double AverageDuration { get; set; }
        [DataMember] public double MedianDuration { get; set; }
        [DataMember] public double DurationStdDeviation { get; set; }

        /// <summary>
        /// In a comparison, the shares of the cases in the first set, in the second and in both.
        /// </summary>
        public Tuple<double, double, double> CaseCountPercentages { get; private set; }

        /// <summary>
        /// Starts with empty, non-null collections, so Draw and the copy methods work before
        /// Initialize. The parameters are wrapped in a new ProcessAnalysisSettings, which holds
        /// only defaults when they are null.
        /// </summary>
        public ProcessAnalysis(ICoreInterface core, Translator translator, IDictionary<string, string> parameters, IEnumerable<GenericAnalysis> childAnalyses = null)
            : base(core, translator, AnalysisType.Process, null, CreateParameterContainer(parameters), childAnalyses)
        {
            Activities = new Dictionary<long, Activity>();
            ActivitiesByStartCount = new List<Activity>();
            Transitions = new List<Transition>();
        }

        public ProcessAnalysis(ICoreInterface core, Translator translator, ObjectCounts objectCounts, IDictionary<long, Activity> activities,
            IEnumerable<Transition> transitions, Tuple<double, double, double> caseCountPercentages, IDictionary<string, string> parameters)
            : this(core, translator, parameters)
        {
            Initialize(objectCounts, activities, transitions, caseCountPercentages);
        }

        public ProcessAnalysis(ICoreInterface core, ServiceReference.GenericAnalysis analysis) : base(core, analysis)
        {
            // The cast throws InvalidCastException if the service object is not a process
            // analysis, so only process results may reach this constructor.
            var processAnalysis = (ServiceReference.ProcessAnalysis)analysis;
            Parameters = CreateParameterContainer(processAnalysis.Parameters);
            AverageDuration = processAnalysis.AverageDuration;
            MedianDuration = processAnalysis.MedianDuration;
            DurationStdDeviation = processAnalysis.DurationStdDeviation;
        }

        private static IDictionary<string, string> CreateParameterContainer(IDictionary<string, string> copyFrom = null)
        {
            // A null source gives settings with only the defaults and the default translator.
            // Otherwise the defaults are laid down first and the given pairs override them.
            return copyFrom != null ? new ProcessAnalysisSettings(copyFrom) : new ProcessAnalysisSettings(Translator.GetDefaultTranslator());
        }

        /// <summary>
        /// Takes the activities and transitions of the flowchart: each transition is listed by its
        /// activities (a start transition adds its count to the start count of its target), and the
        /// activities are ordered by start count.
        /// </summary>
        public void Initialize(ObjectCounts objectCounts, IDictionary<long, Activity> activities, IEnumerable<Transition> transitions, Tuple<double, double, double> caseCountPercentages = null)
        {
            // The counts are merged into the existing ObjectCounts object rather than replacing
            // it; a null argument keeps the current counts.
            if (objectCounts != null) ObjectCounts.OverrideWithValuesFrom(objectCounts);
            CaseCountPercentages = caseCountPercentages;
            Activities = activities ?? new Dictionary<long, Activity>();
            // ToList makes one pass over the input, so the loop below and every later reader see
            // the same transitions even when the sequence is lazy. Null inputs become empty
            // collections, so Draw later returns false instead of throwing.
            Transitions = (transitions ?? Enumerable.Empty<Transition>()).ToList();
            foreach (var transition in Transitions)
            {
                transition.From?.AddTransition(transition, true);
                // A self-loop, where From and To are the same activity, is registered once, not
                // twice; a null end is skipped by the null-conditional calls.
                if (transition.To != transition.From) transition.To?.AddTransition(transition, true);
            }
            // Runs only after every transition is registered, so each activity finishes its
            // figures with its full transition list.
            foreach (var activity in Activities.Values) activity.Initialize();
            // Example: A (start 5, count 10), B (start 5, count 20) and C (start 7, count 1) come
            // out as C, B, A, with start count first and count breaking the tie.
            ActivitiesByStartCount = Activities.Values.OrderByDescending(item => item.StartCount).ThenByDescending(item => item.Count).ToList();
        }

        public override bool Draw(IDrawContext context)
        {
            if (Activities == null || !Activities.Any()) return false;
            var settings = new ProcessAnalysisSettings(Parameters);

            context.SetHeaderDetailsText(GetAnalysisDetails(), settings.BenchmarkingEnabled);

            DrawBoxedProcessAnalysis(context, settings);

            context.FinalizeDraw();
            return true;
        }

        public override IEnumerable<string> GetAnalysisDetails()
        {
            var settings = new ProcessAnalysisSettings(Parameters);
            var result = new List<string> { ObjectCounts.ToPrettyString(settings.Translator) };
            if (settings.TryGetValue("FlowchartDetails", out string details))
                result.Add(details);
            return result;
        }

        public override void GetAnalysisHeaders(out string header, out string subHeader)
        {
            var settings = new ProcessAnalysisSettings(Parameters);
            header = Functions.GetParameterValue(settings, "Title", settings.Translate("Flowchart Analysis"), true);
            // Only UniqueTransitions gives the unique subheading; every other transition type
            // reads as all transitions.
            subHeader = settings.TransitionType == GraphAnalysisSettings.TransitionTypeType.UniqueTransitions ? settings.Translate("Unique transitions") : settings.Translate("All transitions");
        }

        internal override AnalysisRowData ConvertToTabularResult()
        {
            var analysisRowData = GetTabularAnalysisResult(AnalysisType.Process, "Flowchart Analysis XML");
            analysisRowData.Settings = new ProcessAnalysisSettings(Parameters);
            return analysisRowData;
        }

        public override GenericAnalysis MakeShallowCopy()
        {
            var copy = new ProcessAnalysis(Core, Translator, Parameters);
            copy.ShallowCopyFrom(this);
            return copy;
        }

        protected override void ShallowCopyFrom(GenericAnalysis other)
        {
            base.ShallowCopyFrom(other);
            var source = (ProcessAnalysis)other;
            // The activity and transition collections are shared by reference with the source, so
            // changing them through either object changes both. Parameters, by contrast, get a new
            // settings object.
            Activities = source.Activities;
            ActivitiesByStartCount = source.ActivitiesByStartCount;
            Transitions = source.Transitions;
            AverageDuration = source.AverageDuration;
            MedianDuration = source.MedianDuration;
            DurationStdDeviation = source.DurationStdDeviation;
            CaseCountPercentages = source.CaseCountPercentages;
            Parameters = new ProcessAnalysisSettings(source.Parameters);
        }
    }
}
