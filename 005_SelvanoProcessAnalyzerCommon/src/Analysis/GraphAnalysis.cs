/*
 * Lays out and draws a process graph of activities and transitions into a drawing context, and can
 * turn the result into a stored layout or an XML table cell. The graph comes from a service object
 * in one constructor or from a subclass in the other. A subclass's Draw then picks one of two
 * layouts: DrawForwardFlowchart places activities in columns by following outbound transitions,
 * and DrawBoxedProcessAnalysis fills a near-square grid. Both hand their nodes to the context
 * first and then call DrawTransitions, which needs node rectangles from the context and sends each
 * transition to a stub, loop, straight or curved connector drawer, with labels and widths from
 * GetDetails. GenerateLayout runs Draw against a LayoutDrawContext to fill Layout, which
 * ConvertToXml serializes with the other data members.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;
using Activity = Selvano.ProcessAnalyzer.Common.CoreObject.Activity;
using Transition = Selvano.ProcessAnalyzer.Common.CoreObject.Transition;
using ServiceReference = Selvano.ProcessAnalyzer.Service.Client.ServiceReference;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    /// <summary>
    /// Holds the activity graph of an analysis. ActivitiesByStartCount, Transitions and Layout are
    /// data members and travel through DataContract serialization. The Activities lookup has no
    /// DataMember attribute, so it is not serialized; it is rebuilt by the service constructor or
    /// copied by ShallowCopyFrom.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public abstract class GraphAnalysis : GenericAnalysis
    {
        private const int EXTRA = 10;

        /// <summary>
        /// Backing list for Transitions; DrawTransitions walks it once per drawing pass, four times
        /// per draw.
        /// </summary>
        private List<Transition> _transitions;

        /// <summary>
        /// Drawing passes used by DrawTransitions; each transition is classified into exactly one
        /// of them and drawn only in its matching pass.
        /// </summary>
        private enum DrawingTypes
        {
            DrawInOutFlow = 1,
            DrawLoopFlow =2,
            DrawStubFlow = 3,
            DrawOtherFlow = 4
        }

        /// <summary>
        /// Kept in the order the service sent it or a subclass set it. DrawForwardFlowchart stops
        /// at the first entry with StartCount zero and DrawBoxedProcessAnalysis places entry 0
        /// first, so both expect descending StartCount order, as GetActivitiesByStartCount
        /// produces.
        /// </summary>
        [DataMember]
        public IList<Activity> ActivitiesByStartCount { get; protected set; }
        /// <summary>
        /// Lookup by activity Id, used to resolve transition endpoints. With duplicate Ids the
        /// later activity wins here, while ActivitiesByStartCount keeps both.
        /// </summary>
        public IDictionary<long, Activity> Activities { get; protected set; }

        /// <summary>
        /// The setter stores a new List built from the given sequence, so later changes to the
        /// caller's collection are not seen; the getter hands out the stored list itself.
        /// </summary>
        [DataMember]
        public IList<Transition> Transitions
        {
            get => _transitions;
            protected set => _transitions = value?.ToList();
        }

        /// <summary>
        /// First transition in list order whose From is set and whose To is null, a flow from an
        /// activity out to the end; null when there is none or Transitions is null. No counts are
        /// compared, so which transition is returned depends only on list order.
        /// </summary>
        public Transition LargestOutgoingTransition => (_transitions?.FirstOrDefault(transition => transition.From != null && transition.To == null));

        [DataMember]
        public Layout Layout { get; private set; }

        /// <summary>
        /// Passes everything to GenericAnalysis; the graph members stay null until a subclass fills
        /// them.
        /// </summary>
        protected GraphAnalysis(ICoreInterface core, Translator translator, AnalysisType type, ObjectCounts objectCounts, IDictionary<string, string> parameters, IEnumerable<GenericAnalysis> childAnalyses = null)
            : base(core, translator, type, objectCounts, parameters, childAnalyses)
        {
        }

        /// <summary>
        /// Rebuilds the graph from a service-side object, which must be a
        /// ServiceReference.GraphAnalysis or the cast throws InvalidCastException.
        /// </summary>
        protected GraphAnalysis(ICoreInterface core, ServiceReference.GenericAnalysis analysis) : base(core, analysis)
        {
            var graphAnalysis = (ServiceReference.GraphAnalysis)analysis;

            // Parameters are replaced with what GetSafeParameters returns for the service object's
            // parameters.
            Parameters = Functions.GetSafeParameters(graphAnalysis.Parameters);
            if (graphAnalysis.ActivitiesByStartCount != null)
            {
                // Capacity is sized from the service count; the list keeps service order, which
                // later code treats as start-count order.
                ActivitiesByStartCount = new List<Activity>(graphAnalysis.ActivitiesByStartCount.Count());
                Activities = new Dictionary<long, Activity>();
                foreach (var serviceActivity in graphAnalysis.ActivitiesByStartCount)
                {
                    var activity = Activity.CreateFromServiceObject(core, serviceActivity);
                    ActivitiesByStartCount.Add(activity);
                    Activities[activity.Id] = activity;
                }
            }
            // Transitions resolve their endpoint activities through the Activities map, so
            // activities must be built first; when the service sent no activities, Activities is
            // still null when passed on here.
            if (graphAnalysis.Transitions != null)
            {
                _transitions = new List<Transition>(graphAnalysis.Transitions.Count());
                _transitions.AddRange(graphAnalysis.Transitions.Select(transition => Transition.CreateFromServiceObject(transition, Activities)));
            }
            if (graphAnalysis.Layout != null)
            {
                // Layout stays null when the service sent none; GenerateLayout can fill it later.
                this.Layout = Layout.CreateFromServiceObject(graphAnalysis.Layout);
            }
                
            
            // Initialize activities after Transitions are initialized.
            if (ActivitiesByStartCount != null)
            {
                foreach (var activity in ActivitiesByStartCount)
                {
                    activity.Initialize();
                }
            }
        }

        /// <summary>
        /// Implemented by subclasses to draw the graph into the context; GenerateLayout calls it
        /// with a LayoutDrawContext to capture positions, and ignores the returned value.
        /// </summary>
        public abstract bool Draw(IDrawContext context);
        /// <summary>
        /// Subclasses supply the detail lines and the header pair shown with the analysis.
        /// </summary>
        public abstract IEnumerable<string> GetAnalysisDetails();
        public abstract void GetAnalysisHeaders(out string header, out string subHeader);

        /// <summary>
        /// Returns a new list of every activity in Activities, largest StartCount first; Activities
        /// must be set. List.Sort is not stable, so activities with equal StartCount come out in no
        /// fixed order. Example: start counts 3, 10 and 0 come out as 10, 3, 0.
        /// </summary>
        protected List<Activity> GetActivitiesByStartCount()
        {
            var orderedByStartCount = new List<Activity>(Activities.Values);
            orderedByStartCount.Sort((activity1, activity2) => { return activity2.StartCount - activity1.StartCount; });

            return orderedByStartCount;
        }

        /// <summary>
        /// Depth-first placement of an activity's descendants in the boxed grid.
        /// createActionBoxAction drops a box at the current x and y and returns false for an
        /// activity already placed, which stops the descent and breaks cycles. After each placement
        /// y moves down one row; reaching maxRows wraps to row 1 of the next column, since row 0 is
        /// kept for the boxes DrawBoxedProcessAnalysis places first. Example with maxRows 4: spots
        /// run (1,1), (1,2), (1,3), (2,1).
        /// </summary>
        private static void AddChildActivities(Activity parent, Func<Activity, bool> createActionBoxAction, ref int x, ref int y, int maxRows)
        {
            foreach (var childActivity in parent.GetChildActivitiesSortedByStartCount())
            {
                if (createActionBoxAction(childActivity))
                {
                    y++;
                    if (y >= maxRows)
                    {
                        x++;
                        y = 1;
                    }
                    AddChildActivities(childActivity, createActionBoxAction, ref x, ref y, maxRows);
                }
            }
        }

        /// <summary>
        /// Places activities in columns by their distance from a starting activity, and in rows
        /// chosen so a chain of most-common successors stays on one row, then adds the nodes to the
        /// context and draws all transitions. Self-loops go to DrawForwardFlowchartTransition
        /// together with ordinary flows, because DrawTransitions is called with
        /// useOtherFlowForLoops true.
        /// </summary>
        protected void DrawForwardFlowchart(IDrawContext context, GraphAnalysisSettings settings)
        {
            var nodes = new List<FlowchartNode>();
            // Ids of activities already placed; shared by every call of the recursion, so each
            // activity gets at most one node.
            var addedEventTypes = new HashSet<long>();

            // Next unused row, handed out when an activity has no newly placed successor whose row
            // it can share.
            var nextFreeSpot = 0;

            // Row index mapped to the largest AttributeStatistics count among the nodes on that
            // row; passed to AddNodes along with the nodes.
            var attributeStatisticsCounts = new Dictionary<long, long>();

            // Declared first and assigned afterwards so the lambda can call itself. It places an
            // activity at column depth and returns its row, or -1 when the activity was already
            // placed.
            Func<Activity, int, int> recursion = null;
            recursion = (activity, depth) =>
                {
                    if (addedEventTypes.Contains(activity.Id))
                    {
                        return -1;
                    }

                    // Marked before successors are visited, so a cycle leading back to this
                    // activity returns -1 instead of recursing without end.
                    addedEventTypes.Add(activity.Id);

                    // reserve the best possible spot on the flowchart
                    Point point;
                    // Successors are tried in descending UniqueCount, so the busiest flow gets the
                    // first claim on this activity's row.
                    var flows = activity.TransitionsOutbound.OrderByDescending(item => item.UniqueCount).ToList();

                    if (flows.Any())
                    {
                        var y = -1;
                        foreach (var item in flows)
                        {
                            var predecessor = item.To;
                            if (predecessor != null && !addedEventTypes.Contains(predecessor.Id))
                            {
                                // A successor is placed from here only when
                                // IsMostCommonPredecessor accepts this activity for that flow
                                // count and the placed set; otherwise it is left for another
                                // activity or for the root passes below.
                                if (predecessor.IsMostCommonPredecessor(activity.Id, item.UniqueCount, addedEventTypes))
                                {
                                    var result = recursion(predecessor, depth + 1);
                                    // Only the first successor that returns a row sets y, and this
                                    // activity then shares that row. A successor returning -1
                                    // because an earlier branch already placed it leaves y
                                    // unchanged.
                                    y = y == -1 ? result : y;
                                }
                            }
                        }
                        // Example: for a chain A to B to C, C has no successors and takes row 0
                        // from nextFreeSpot, then B and A adopt row 0, giving points (2,0), (1,0)
                        // and (0,0). A second successor D of A, tried after B, gets the next free
                        // row and lands at (1,1).
                        point = y != -1 ? new Point(depth, y) : new Point(depth, nextFreeSpot++);
                    }
                    else
                    {
                        point = new Point(depth, nextFreeSpot++);
                    }

                    if (!attributeStatisticsCounts.ContainsKey(point.Y))
                    {
                        attributeStatisticsCounts[point.Y] = 0;
                    }
                    // Rows start at 0 and only grow, so each row ends with the maximum count among
                    // its nodes; activities with no statistics leave it unchanged.
                    if (activity.AttributeStatistics != null && attributeStatisticsCounts[point.Y] < activity.AttributeStatistics.Count)
                    {
                        attributeStatisticsCounts[point.Y] = activity.AttributeStatistics.Count;
                    }
                    // Nodes are added after their successors, so the list is in post-order and
                    // AddNodes receives them that way.
                    nodes.Add(new FlowchartNode(point, activity));

                    return point.Y;
                };

            // With ActivitiesByStartCount null, nothing is added to the context and no transition
            // is drawn.
            if (ActivitiesByStartCount == null)
            {
                return;
            }

            // Each activity that starts cases becomes a root at column 0. The break relies on
            // descending StartCount order: every activity after the first zero is skipped by this
            // loop.
            foreach (var activity in ActivitiesByStartCount)
            {
                if (activity.StartCount == 0)
                {
                    break;
                }
                recursion(activity, 0);
            }

            // just in case, go through from here
            var activities = ActivitiesByStartCount.Where(item => !addedEventTypes.Contains(item.Id)).ToList();
            // Activities not reached from a starting activity, ordered by descending Count so
            // busier ones claim rows first.
            activities.Sort((activity1, activity2) => activity2.Count - activity1.Count);

            foreach (var rootActivity in activities)
            {
                // A leftover becomes a root only if it starts no case, has outbound flows, and
                // every inbound transition comes from itself; an inbound flow from the start,
                // whose From is null, also rules it out. Leftovers that fail this and are not
                // reached from another root get no node, and the drawers skip their transitions
                // when GetNodeRectangle reports no rectangle.
                if (rootActivity.StartCount == 0 && !rootActivity.TransitionsInbound.Where(item => item.From != rootActivity).Any() && rootActivity.TransitionsOutbound.Any())
                {
                    recursion(rootActivity, 0);
                }
            }
            // Progress messages bracket the two slow steps, each also timed by a DebugTimer
            // disposed at the end of its block.
            Selvano.Utils.ProgressHelper.AddMessage(string.Format("Draw {0} nodes.", nodes.Count));
            using (var timer = new DebugTimer("AddNodes"))
            {
                context.AddNodes(nodes, this, settings, attributeStatisticsCounts);
            }
                
            // Transitions is read here for its Count, so it must be set whenever activities are.
            ProgressHelper.AddMessage(string.Format("Draw {0} transitions.", Transitions.Count));
            using (var timer2 = new DebugTimer("DrawTransitions"))
            {
                // Transitions are drawn after AddNodes because every drawer looks up node
                // rectangles from the context.
                DrawTransitions(context, settings, DrawForwardFlowchartTransition, true);
            }
        }
        
        /// <summary>
        /// Lays activities out on a grid sized to fit them: the first activity at the top-left
        /// corner, the source of LargestOutgoingTransition at the top-right corner, and the rest
        /// placed depth-first down columns from row 1. ActivitiesByStartCount must hold at least
        /// one entry, since entry 0 is read without a check.
        /// </summary>
        public void DrawBoxedProcessAnalysis(IDrawContext context, ProcessAnalysisSettings settings)
        {
            var cols = 3;
            var rows = 2;
            var x = 0;
            var y = 0;
            
            var nodes = new Dictionary<long, FlowchartNode>();

            // Captures x and y as variables, not values, so each call places the box wherever x
            // and y point at that moment, including changes made through the ref parameters of
            // AddChildActivities. It returns false for null or already placed activities, which is
            // how duplicates and cycles are skipped.
            Func<Activity, bool> createActionBoxAction = (activity) =>
                                                             {
                                                                 if (activity != null && !nodes.ContainsKey(activity.Id))
                                                                 {
                                                                     nodes[activity.Id] = new FlowchartNode(new Point(x, y), activity);
                                                                     return true;
                                                                 }

                                                                 return false;
                                                             };

            // Entry 0 goes to (0,0) while x and y are still zero.
            createActionBoxAction(ActivitiesByStartCount[0]);
            var done = false;
            var activitiesCount = ActivitiesByStartCount.Count;
            // The grid grows by a row, then a column, alternately, until (cols-2)*(rows-1)+2
            // reaches the activity count: the inner columns below row 0 plus the two corner boxes.
            // Example for 10 activities: 3 by 2 fits 3, 3 by 3 fits 4, 4 by 3 fits 6, 4 by 4 fits
            // 8, and 5 by 4 fits 11, so cols ends at 5 and rows at 4.
            while (!done) // this is to draw bigger and bigger chart always balancing the width and height.
            {
                if (activitiesCount <= (cols - 2) * (rows - 1) + 2)
                {
                    done = true;
                }
                else
                {
                    rows++;
                    if (activitiesCount <= (cols - 2) * (rows - 1) + 2)
                    {
                        done = true;
                    }
                    else
                    {
                        cols++;
                    }
                }
            }

            // The exit box sits in the last column of row 0; if that activity is entry 0, it is
            // already placed and this call does nothing.
            var lot = LargestOutgoingTransition;
            if (lot != null)
            {
                x = cols - 1;
                createActionBoxAction(lot.From);
            }
            // Remaining placement starts at column 1, row 1.
            x = 1;
            y = 1;

            // Descendants of the first activity are placed first so they gather next to it; then
            // every other unplaced activity, in list order, starts its own depth-first run.
            AddChildActivities(ActivitiesByStartCount[0], createActionBoxAction, ref x, ref y, rows);

            foreach (var item in ActivitiesByStartCount)
            {
                if (createActionBoxAction(item))
                {
                    y++;
                    if (y >= rows)
                    {
                        x++;
                        y = 1;
                    }
                    AddChildActivities(item, createActionBoxAction, ref x, ref y, rows);
                }
            }

            context.AddNodes(nodes.Values, this, settings, null);
            // Boxed transitions use DrawOtherTransition, and with useOtherFlowForLoops false,
            // self-loops go to DrawLoopFlow instead.
            DrawTransitions(context, settings, DrawOtherTransition, false);
        }
        
        /// <summary>
        /// Draws every transition in four passes over Transitions. A transition with no source or
        /// no target is an in or out flow; a self-transition is a loop unless useOtherFlowForLoops
        /// sends it to drawOtherFlow; one flagged DrawStubOnly is a stub; anything else goes to
        /// drawOtherFlow. Every drawer is called from here with transitionLevel 0 and
        /// positionModifier 0.
        /// </summary>
        private void DrawTransitions(IDrawContext context, GraphAnalysisSettings settings, 
            Action<IDrawContext, long, long, float, string, string, int, float, Transition, GraphAnalysisSettings.TransitionTypeType> drawOtherFlow, 
            bool useOtherFlowForLoops)
        {
            var transitionCount = 0;

            // The array order, not the enum values, decides the pass order.
            DrawingTypes[] drawingTypes = new DrawingTypes[] { DrawingTypes.DrawInOutFlow, DrawingTypes.DrawLoopFlow, DrawingTypes.DrawStubFlow, DrawingTypes.DrawOtherFlow };

            // these need to be put in a specific order, because during drawingType == DrawInOutFlow, it is necessary for next create incoming and outgoing start and end stubs
            foreach (var drawingType in drawingTypes)
            {
                foreach (var transition in Transitions)
                {
                    // In right-to-left views the ends are swapped here, so every drawer below
                    // treats the transition's To as the source and receives ids in that swapped
                    // order.
                    var source = context.RightToLeft ? transition.To : transition.From;
                    var target = context.RightToLeft ? transition.From : transition.To;

                    // The checks run in order, so a transition with a missing end is an in or out
                    // flow even if it carries DrawStubOnly, and a flagged self-loop is drawn as a
                    // loop when loops are enabled.
                    var transitionType = DrawingTypes.DrawOtherFlow;
                    if (source == null)
                    {
                        transitionType = DrawingTypes.DrawInOutFlow;
                    }
                    else if (target == null)
                    {
                        transitionType = DrawingTypes.DrawInOutFlow;
                    }
                    else if (ReferenceEquals(source, target) && !useOtherFlowForLoops)
                    {
                        // Check for loops
                        transitionType = DrawingTypes.DrawLoopFlow;
                    }
                    else if ((transition.Flags & Transition.FlagsType.DrawStubOnly) == Transition.FlagsType.DrawStubOnly)
                    {
                        transitionType = DrawingTypes.DrawStubFlow;
                    }

                    if (drawingType == DrawingTypes.DrawInOutFlow && transitionType == DrawingTypes.DrawInOutFlow)
                    {
                        // The counter runs across all four passes, so progress reports cover the
                        // whole drawing.
                        TransitionCountUpdate(ref transitionCount);
                        string name;
                        string pathIdentifier;
                        float percentage;
                        GetDetails(context, settings, transition, source, target, out name, out pathIdentifier, out percentage);
                        if (source == null)
                        { // Draw in flow
                            // With source null only the target is known. After the right-to-left
                            // swap, a flow to the end arrives here too and is drawn as an incoming
                            // stub at its activity.
                            DrawIncomingFlow(context, target.Id, percentage, name, pathIdentifier, 0, 0f, transition);
                        }
                        else if (target == null)
                        { // draw out flow
                            DrawOutgoingFlow(context, source.Id, percentage, name, pathIdentifier, 0, 0f, transition);
                        }
                    }

                    if (drawingType == DrawingTypes.DrawLoopFlow && transitionType == DrawingTypes.DrawLoopFlow)
                    {
                        TransitionCountUpdate(ref transitionCount);
                        string name;
                        string pathIdentifier;
                        float percentage;
                        GetDetails(context, settings, transition, source, target, out name, out pathIdentifier, out percentage);
                        // source is never null in this pass, since transitions with a missing end
                        // were classed as in or out flows.
                        DrawLoopFlow(context, source?.Id ?? 0, percentage, name, pathIdentifier, 0, 0, transition);
                    }

                    if (drawingType == DrawingTypes.DrawStubFlow && transitionType == DrawingTypes.DrawStubFlow)
                    {
                        TransitionCountUpdate(ref transitionCount);
                        string name;
                        string pathIdentifier;
                        float percentage;
                        GetDetails(context, settings, transition, source, target, out name, out pathIdentifier, out percentage);
                        DrawStubFlow(context, source?.Id ?? 0, target?.Id ?? 0, percentage, name, pathIdentifier, 0, 0, transition);
                    }

                    if (drawingType == DrawingTypes.DrawOtherFlow && transitionType == DrawingTypes.DrawOtherFlow)
                    {
                        TransitionCountUpdate(ref transitionCount);
                        string name;
                        string pathIdentifier;
                        float percentage;
                        GetDetails(context, settings, transition, source, target, out name, out pathIdentifier, out percentage);
                        // The caller-supplied drawer also receives the settings' TransitionType,
                        // which DrawForwardFlowchartTransition uses to pick its comparison colour.
                        drawOtherFlow(context, source?.Id ?? 0, target?.Id ?? 0, percentage, name, pathIdentifier, 0, 0, transition, settings.TransitionType);
                    }
                }
            }
        }

        /// <summary>
        /// Every 100th drawn transition posts a progress message and calls
        /// ProgressHelper.CheckOperationAborted.
        /// </summary>
        private static void TransitionCountUpdate(ref int transitionCount)
        {
            if (++transitionCount % 100 == 0)
            {
                ProgressHelper.AddMessage(string.Format("{0} transition.", transitionCount));
                ProgressHelper.CheckOperationAborted();
            }
        }
        
        /// <summary>
        /// Builds a transition's label and its drawing percentage. The label joins the enabled
        /// parts, amount, duration and cost, with ' - '; unique or total figures follow
        /// settings.TransitionType. percentage is the chosen count as a share of
        /// VisibleNumberOfCases, replaced by the mean of the two comparison shares when comparison
        /// data exists. near and far are the possibly swapped ends from DrawTransitions, and a
        /// duration needs both.
        /// </summary>
        private void GetDetails(IDrawContext context, GraphAnalysisSettings settings, Transition transition, Activity near, Activity far, out string labelStr, out string path, out float percentage)
        {
            var shouldUseUniqueValues = settings.TransitionType == GraphAnalysisSettings.TransitionTypeType.UniqueTransitions;

            var transitionCount = shouldUseUniqueValues ? transition.UniqueCount : transition.TotalCount;
            var countStatistics = shouldUseUniqueValues ? transition.ComparisonUniqueCountPercentage : transition.ComparisonTotalCountPercentage;
            // Example: UniqueCount 30 over 200 visible cases gives 15, labelled '15 % (30)'.
            // Math.Round rounds halves to even, so 12.5 shows as 12.
            percentage = ((float)transitionCount / (float)VisibleNumberOfCases) * 100f;

            labelStr = "";
            if (settings.ShowAmountForFlow)
            {
                // With comparison data the label shows both shares as whole percents, such as '40%
                // / 60%' for 0.4 and 0.6, instead of one percent and a count.
                labelStr = settings.ComparisonEnabled && countStatistics != null
                    ? $"{Math.Round(countStatistics.Item1 * 100)}% / {Math.Round(countStatistics.Item2 * 100)}%"
                    : $"{Math.Round(percentage)} % ({transitionCount})";
            }

            if (settings.IncludeDurations)
            {
                var isMedianDuration = settings.Duration == GraphAnalysisSettings.DurationType.Median;

                // The separator is added only when an earlier part was already written.
                labelStr = (string.IsNullOrEmpty(labelStr)) ? "" : labelStr + " - ";
                // A flow from the start or to the end has no duration and gets '*'.
                if (near != null && far != null)
                {
                    Tuple<double, double> durationStatistics = null;
                    Tuple<int, int> durationStatisticsCount = null;
                    if (settings.ComparisonEnabled)
                    {
                        // Comparison durations come in pairs: median, or average, or cost-weighted
                        // average when DurationWeightedByCost is set, each in a unique or total
                        // form.
                        durationStatistics = isMedianDuration ?
                            (shouldUseUniqueValues
                                ? transition.ComparisonUniqueMedianDuration
                                : transition.ComparisonMedianDuration)
                            : (shouldUseUniqueValues
                                ? (settings.DurationWeightedByCost ? transition.ComparisonUniqueWeightedDuration : transition.ComparisonUniqueAverageDuration)
                                : (settings.DurationWeightedByCost ? transition.ComparisonWeightedDuration : transition.ComparisonAverageDuration));
                        
                        durationStatisticsCount = shouldUseUniqueValues ? transition.ComparisonUniqueCount : transition.ComparisonTotalCount;
                    }

                    if (durationStatistics != null)
                    {
                        // Each side of the pair prints '*' when the counts are missing or its
                        // comparison count is zero, otherwise the duration formatted by
                        // FormatTime.
                        labelStr += (durationStatisticsCount == null || durationStatisticsCount.Item1 == 0) ? "*" : durationStatistics.Item1.FormatTime();
                        labelStr += " / ";
                        labelStr += (durationStatisticsCount == null || durationStatisticsCount.Item2 == 0) ? "*" : durationStatistics.Item2.FormatTime();
                    }
                    else
                        labelStr += (isMedianDuration ? (shouldUseUniqueValues ? transition.UniqueMedianDuration : transition.MedianDuration).FormatTime()
                            : (shouldUseUniqueValues
                                ? (settings.DurationWeightedByCost ? transition.UniqueWeightedDuration : transition.UniqueAverageDuration)
                                : (settings.DurationWeightedByCost ? transition.WeightedDuration : transition.AverageDuration)).FormatTime());
                }
                else labelStr += "*";
            }

            if (settings.ShowCostForFlow)
            {
                labelStr = (string.IsNullOrEmpty(labelStr)) ? "" : labelStr + " - ";

                Tuple<double, double> costStatistics = null;
                if (settings.ComparisonEnabled)
                {
                    // Comparison cost is a total or an average, in unique or total form, chosen by
                    // settings.Cost and TransitionType.
                    costStatistics = settings.Cost == GraphAnalysisSettings.CostType.Total ? 
                        (shouldUseUniqueValues ? transition.ComparisonUniqueCost : transition.ComparisonTotalCost)
                        : (shouldUseUniqueValues ? transition.ComparisonUniqueAverageCost : transition.ComparisonTotalAverageCost);
                }
                if (costStatistics != null)
                {
                    // Costs are printed rounded to whole numbers in invariant culture, for example
                    // 1234.6 as '1235'.
                    labelStr += string.Format(CultureInfo.InvariantCulture, "{0:0} / {1:0}", costStatistics.Item1, costStatistics.Item2);
                }
                else
                {
                    if (settings.Cost == GraphAnalysisSettings.CostType.Total)
                    {
                        labelStr += string.Format(CultureInfo.InvariantCulture, "{0:0}", shouldUseUniqueValues ? transition.UniqueCost.GetValueOrDefault(): transition.TotalCost.GetValueOrDefault());
                    }
                    else
                    {
                        // Without comparison data the average cost is the nullable cost, read as
                        // zero when missing, divided by the matching count.
                        labelStr += string.Format(CultureInfo.InvariantCulture, "{0:0}", shouldUseUniqueValues
                            ? transition.UniqueCost.GetValueOrDefault() / transition.UniqueCount
                            : transition.TotalCost.GetValueOrDefault() / transition.TotalCount);
                    }
                }
            }

            // The path identifier follows the drawing direction and is then extended by the
            // settings with view-specific shape parameters; every connector call receives it.
            path = transition.GetFullPathIdentifier(context.RightToLeft);

            path = settings.AddViewSpecificShapeParameters(path);
            
            if (settings.ComparisonEnabled && countStatistics != null)
            {
                // Example: shares 0.4 and 0.6 give 50, so line width and font follow the mean
                // comparison share rather than the visible-case share.
                percentage = (float) (countStatistics.Item1 + countStatistics.Item2)* 100 / 2;
            }
        }

        /// <summary>
        /// Font size is (log10(p)+1)*4, kept between 8 and 11. Examples: 1 gives 4, raised to 8; 10
        /// gives 8; 50 gives about 10.8; 100 gives 12, capped at 11. Zero gives negative infinity,
        /// which ends at 8.
        /// </summary>
        private static float GetFontSize(float percentage)
        {
            return Math.Min(Math.Max(((float) (Math.Log(percentage) / Math.Log(10) + 1))*4, 8), 11);
        }

        /// <summary>
        /// Line width is (log10(p)-1)*5+2, kept between 1 and 8. Examples: 10 gives 2, 50 about
        /// 5.5, 100 gives 7; 1 gives -3, raised to 1; 200 gives about 8.5, capped at 8. Zero also
        /// ends at 1.
        /// </summary>
        private static float GetFlowWidth(float percentage)
        {
            return Math.Min(Math.Max(((float) (Math.Log(percentage) / Math.Log(10) - 1))*5 + 2, 1), 8);
        }

        /// <summary>
        /// Every flow gets 0.3 here, whatever its percentage.
        /// </summary>
        private static float GetTransparency(float percentage)
        {
            return 0.3f;
        }

        /// <summary>
        /// Colour for a transition level as a packed int. Level 0 returns defaultValue, or opaque
        /// black when that is 0. Other levels cycle through four bases by index mod 4; above 4 the
        /// non-black bases are divided by index/4 in integer division, and the black base becomes a
        /// grey. Examples: 1 is (255,0,0); 9 becomes (127,0,0); 8 becomes 255 minus the square root
        /// of 128, rounded to 244 on all three.
        /// </summary>
        private static int GetFlowColor(int index, int defaultValue = 0)
        {
            if (index == 0)
            {
                return defaultValue != 0 ? defaultValue : Color.FromArgb(0, 0, 0).ToArgb();
            }
            var r = 0;
            var g = 0;
            var b = 0;
            switch (index % 4)
            {
                case 0: r = 0; g = 0; b = 0; break;
                case 1: r = 255; g = 0; b = 0; break;
                case 2: r = 0; g = 176; b = 240; break;
                case 3: r = 255; g = 192; b = 0; break;
            }
            if (index > 4)
            {
                if (index%4 == 0)
                {
                    r = Convert.ToInt32(255 - Math.Pow(128, 1d/(index/4d)));
                    g = r;
                    b = r;
                }
                else
                {
                    r = Convert.ToInt32(r/(index/4));
                    g = Convert.ToInt32(g/(index/4));
                    b = Convert.ToInt32(b/(index/4));
                }
            }
            // The components go in as blue, green, red, so the packed value has r in its lowest
            // byte and b in bits 16 to 23, with alpha 255.
            return Color.FromArgb(b, g, r).ToArgb();
        }

        /// <summary>
        /// Draws an incoming stub: a 30-unit vertical line ending at the top of the target box, one
        /// fifth of the way across, with an 80 by 20 label just above its start. The connector's
        /// from id is 0 because no node sits at the other end. Nothing is drawn when the context
        /// has no rectangle for toId.
        /// </summary>
        public void DrawIncomingFlow(IDrawContext context, long toId, float percentage, string name, string pathIdentifier, int transitionLevel, float positionModifier, Transition transition)
        {
            RectangleF toShape;
            if (!context.GetNodeRectangle(toId, out toShape))
            {
                return;
            }
            context.AddStraightConnector(pathIdentifier, 0, toId, 
                toShape.Left + toShape.Width*0.2f + positionModifier, toShape.Top - 30f,
                toShape.Left + toShape.Width*0.2f + positionModifier, toShape.Top,
                GetFlowColor(transitionLevel, Color.FromArgb(0, 80, 176, 0).ToArgb()), GetTransparency(percentage),
                GetFlowWidth(percentage), new TextBoxProperties(string.Format("{0}", pathIdentifier),
                    toShape.Left - 30f + positionModifier, toShape.Top - 30f - 20f, 80f, 20f, name, StringAlignment.Center,
                    GetFontSize(percentage), GetFlowColor(transitionLevel)));
        }

        /// <summary>
        /// Mirror of DrawIncomingFlow for flows to the end: the line starts at the top edge four
        /// fifths of the way across and rises 30 units, with to id 0, so in and out stubs on one
        /// box stay apart.
        /// </summary>
        public void DrawOutgoingFlow(IDrawContext context, long fromId, float percentage, string name, string pathIdentifier, int transitionLevel, float positionModifier, Transition transition)
        {
            RectangleF fromShape;
            if (!context.GetNodeRectangle(fromId, out fromShape))
            {
                return;
            }
            context.AddStraightConnector(pathIdentifier, fromId, 0, 
                fromShape.Left + fromShape.Width*0.8f + positionModifier, fromShape.Top,
                fromShape.Left + fromShape.Width*0.8f + positionModifier, fromShape.Top - 30f,
                GetFlowColor(transitionLevel, Color.FromArgb(0, 0, 0, 255).ToArgb()), GetTransparency(percentage),
                GetFlowWidth(percentage), new TextBoxProperties(string.Format("{0}", pathIdentifier),
                    fromShape.Left + fromShape.Width*0.8f - 30f + positionModifier, fromShape.Top - 30f - 20f, 80f, 20f,
                    name, StringAlignment.Center, GetFontSize(percentage), GetFlowColor(transitionLevel)));
        }

        /// <summary>
        /// Draws a self-loop as a 16-point curve that leaves the right edge just above the bottom,
        /// swings out right and down below the box, runs under it and climbs the left side back
        /// into the left edge. Steps are 5 percent of the width and 8 percent of the height: a 100
        /// by 50 box gives steps of 5 and 4, so the curve starts 8 above the bottom and dips 12
        /// below it. positionModifier pushes the loop further out.
        /// </summary>
        public void DrawLoopFlow(IDrawContext context, long id, float percentage, string name, string pathIdentifier, int transitionLevel, float positionModifier, Transition transition)
        {
            RectangleF sourceShape;
            if (!context.GetNodeRectangle(id, out sourceShape))
            {
                return;
            }
            var anchorWidth = sourceShape.Width*0.05;
            var anchorHeight = sourceShape.Height*0.08;

            var anchorPoints = new float[16,2];
            // Each coordinate is truncated to a whole number before storage, though the array
            // holds floats; the first two and last two points repeat the end points.
            anchorPoints[0, 0] = (int)(sourceShape.Left + sourceShape.Width);
            anchorPoints[0, 1] = (int)(sourceShape.Top + sourceShape.Height - anchorHeight * 2 - positionModifier);

            anchorPoints[1, 0] = (int)(sourceShape.Left + sourceShape.Width);
            anchorPoints[1, 1] = (int)(sourceShape.Top + sourceShape.Height - anchorHeight * 2 - positionModifier);

            anchorPoints[2, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 1 + positionModifier);
            anchorPoints[2, 1] = (int)(sourceShape.Top + sourceShape.Height - anchorHeight * 3 - positionModifier);

            anchorPoints[3, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 2 + positionModifier);
            anchorPoints[3, 1] = (int)(sourceShape.Top + sourceShape.Height - anchorHeight * 2 - positionModifier);

            anchorPoints[4, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 3 + positionModifier);
            anchorPoints[4, 1] = (int)(sourceShape.Top + sourceShape.Height - anchorHeight * 1 - positionModifier);

            anchorPoints[5, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 3 + positionModifier);
            anchorPoints[5, 1] = (int)(sourceShape.Top + sourceShape.Height + anchorHeight * 1 + positionModifier);

            anchorPoints[6, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 2 + positionModifier);
            anchorPoints[6, 1] = (int)(sourceShape.Top + sourceShape.Height + anchorHeight * 2 + positionModifier);

            anchorPoints[7, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 1 + positionModifier);
            anchorPoints[7, 1] = (int)(sourceShape.Top + sourceShape.Height + anchorHeight * 3 + positionModifier);

            anchorPoints[8, 0] = (int)(sourceShape.Left - anchorWidth * 1 - positionModifier);
            anchorPoints[8, 1] = (int)(sourceShape.Top + sourceShape.Height + anchorHeight * 3 + positionModifier);

            anchorPoints[9, 0] = (int)(sourceShape.Left - anchorWidth * 2 - positionModifier);
            anchorPoints[9, 1] = (int)(sourceShape.Top + sourceShape.Height + anchorHeight * 2 + positionModifier);

            anchorPoints[10, 0] = (int)(sourceShape.Left - anchorWidth * 3 - positionModifier);
            anchorPoints[10, 1] = (int)(sourceShape.Top + sourceShape.Height + anchorHeight * 1 + positionModifier);

            anchorPoints[11, 0] = (int)(sourceShape.Left - anchorWidth * 3 - positionModifier);
            anchorPoints[11, 1] = (int)(sourceShape.Top + sourceShape.Height - anchorHeight * 1 - positionModifier);

            anchorPoints[12, 0] = (int)(sourceShape.Left - anchorWidth * 2 - positionModifier);
            anchorPoints[12, 1] = (int)(sourceShape.Top + sourceShape.Height - anchorHeight * 2 - positionModifier);

            anchorPoints[13, 0] = (int)(sourceShape.Left - anchorWidth * 1 - positionModifier);
            anchorPoints[13, 1] = (int)(sourceShape.Top + sourceShape.Height - anchorHeight * 3 - positionModifier);

            anchorPoints[14, 0] = (int)(sourceShape.Left);
            anchorPoints[14, 1] = (int)(sourceShape.Top + sourceShape.Height - anchorHeight * 2 - positionModifier);

            anchorPoints[15, 0] = (int)(sourceShape.Left);
            anchorPoints[15, 1] = (int)(sourceShape.Top + sourceShape.Height - anchorHeight * 2 - positionModifier);
            
            context.AddCurve(pathIdentifier, id, id, anchorPoints, GetFlowColor(transitionLevel, 0),
                GetTransparency(percentage), GetFlowWidth(percentage), new TextBoxProperties($"{pathIdentifier}",
                sourceShape.Left + positionModifier, sourceShape.Top + sourceShape.Height + (float)(anchorHeight*2) - 10f, 80f, 20f, name,
                StringAlignment.Center, GetFontSize(percentage), GetFlowColor(transitionLevel)));
        }

        /// <summary>
        /// Draws a stub for a transition flagged DrawStubOnly: a short horizontal line along the
        /// bottom edge of one box, half a box width long, to its right, or to its left in
        /// right-to-left views. Only one node rectangle is needed, and the connector gets 0 as its
        /// to id.
        /// </summary>
        public void DrawStubFlow(IDrawContext context, long fromId, long toId, float percentage, string name, string pathIdentifier, int transitionLevel, float positionModifier, Transition transition)
        {
            RectangleF otherShape;
            // DrawTransitions already swapped the ends for right-to-left, so choosing toId there
            // and fromId otherwise selects the transition's From activity in both directions.
            if (!context.GetNodeRectangle(context.RightToLeft ? toId : fromId, out otherShape))
            {
                return;
            }
            var flowWidth = GetFlowWidth(percentage);
            float textFrom, textTo;
            if (context.RightToLeft)
            {
                textFrom = otherShape.Left - 0.5f * otherShape.Width;
                textTo = otherShape.Left;
            }
            else
            {
                textFrom = otherShape.Left + otherShape.Width;
                textTo = otherShape.Left + otherShape.Width + 0.5f * otherShape.Width;
            }

            // Raising the line by half its width, less one unit, keeps most of the stroke above
            // the box's bottom edge; the label sits centred on the stub's far end, above it.
            context.AddStraightConnector(pathIdentifier, fromId, 0, 
                textFrom, otherShape.Top + otherShape.Height - (0.5f * flowWidth) + 1,
                textTo, otherShape.Top + otherShape.Height - (0.5f * flowWidth)+ 1,
                GetFlowColor(transitionLevel), GetTransparency(percentage), flowWidth, new TextBoxProperties(
                    string.Format("{0}", pathIdentifier), textTo - 40, otherShape.Top + otherShape.Height - (0.5f * flowWidth) - 17f - 10f, 
                    80f, 20f, name, StringAlignment.Center, GetFontSize(percentage), GetFlowColor(transitionLevel)));
        }

        /// <summary>
        /// Centres an 80 by 20 label in the horizontal gap between two boxes, at the mean of their
        /// tops plus 15. Example: a source at left 0 and width 100, a target at left 200, both tops
        /// 40, give x 100+50-40 = 110 and y (40+40+60)/2-15 = 55. Subclasses may override this, and
        /// the alignment they set is used for the label.
        /// </summary>
        protected virtual RectangleF GetTransitionToNextColumnLabelPosition(RectangleF fromShape, RectangleF toShape, out StringAlignment alignment)
        {
            alignment = StringAlignment.Center;
            var spaceInBetween = toShape.Left - (fromShape.Left + fromShape.Width);
            return new RectangleF(fromShape.Left +fromShape.Width + 0.5f* spaceInBetween -40, (fromShape.Top + toShape.Top + 60f)/2f - 15f, 80f, 20f);
        }

        /// <summary>
        /// Connects two flowchart boxes with a curve whose end sides, bend and label are chosen by
        /// where the target lies relative to the source. The source side code is 4 in every case;
        /// the target side code, the customised positions and the label box vary. Nothing is drawn
        /// when either node lacks a rectangle.
        /// </summary>
        public void DrawForwardFlowchartTransition(IDrawContext context, long fromId, long toId, float percentage, string name, string pathIdentifier, int transitionLevel, float positionModifier, Transition transition, GraphAnalysisSettings.TransitionTypeType transitionType)
        {
            RectangleF source, target;
            if (!context.GetNodeRectangle(fromId, out source) ||
                !context.GetNodeRectangle(toId, out target))
            {
                return;
            }

            int sourceSide = 4, targetSide=4;
            // from source, 0 = left, 0.1-0.9 = top, 1 = right, 1.1 - 1.9 = bottom
            // from target, 0 = left, 0.1-0.9 = top, 1 = right, 1.1 - 1.9 = bottom
            // default values: from source, right center, from target left center
            // customized: order from top to bottom, from left to right
            var customizedPositions = new double[2];
            StringAlignment textAlign = StringAlignment.Center;
            RectangleF textFrom;

            // Example: a source left of 400 with a target left of 600 takes this case; a target
            // left of 800 fails it and falls to case 4 or 5.
            if (Math.Abs(source.Left - (target.Left - 200)) < 0.001)
            {
                // 1) Within same, note adding +200 (=200 px) due to uncertainty on comparing non rounded doubles.
                sourceSide = 4;
                targetSide = 2;
                textFrom = GetTransitionToNextColumnLabelPosition(source, target, out textAlign);
            }
            else if (source.Left - target.Left > 0.001 || source == target)
            {
                // 2) if target is to left or diagonally left
                sourceSide = 4;
                targetSide=3;
                // An upward target, a downward target, a level target and a self-loop each get
                // their own pair of customised positions.
                if (source.Top > target.Top)
                {
                    customizedPositions[0] = -0.1;
                    customizedPositions[1] = -0.4;
                }
                else if (source.Top < target.Top)
                {
                    customizedPositions[0] = -0.1;
                    customizedPositions[1] = 1.1;
                }
                else if (source != target)
                {
                    customizedPositions[0] = -0.05;
                    customizedPositions[1] = 1.6;
                }
                else
                {
                    customizedPositions[0] = -0.4;
                    customizedPositions[1] = 1.6;
                }

                if (source == target)
                {
                    textFrom = new RectangleF(source.Left + source.Width - 45, source.Top + source.Height + 25, 70, 20);
                }
                else
                {
                    textFrom = new RectangleF((source.Left + source.Width + target.Left + 50)/2.0f + 40f, source.Top + source.Height + 15f, 70, 20);
                }
                    
            }
            else if (Math.Abs(source.Left - target.Left) < 0.001)
            {
                // 3) if they are in the same column, but the target is under the source
                sourceSide = 4;
                // The test compares only Left, so once cases 1 and 2 fail it also catches a target
                // above the source in the same column. The label sits 70 units right of the left
                // edge, a third of the way from the source top to the target top.
                targetSide = 2;
                customizedPositions[1] = 0.47;
                textFrom = new RectangleF(source.Left + 70, (source.Top*2 + target.Top)/3, 70, 20);
            }
            else if (Math.Abs(source.Top - target.Top) < 0.001)
            {
                //4) Side by side
                sourceSide = 4;
                // Reached when the target is to the right on the same row but not exactly one
                // 200-unit step away.
                targetSide=1;
                customizedPositions[0] = 0.1;
                textFrom = new RectangleF((source.Left + source.Width + target.Left + target.Width / 2.0f) / 2.0f, (source.Top + target.Top) / 2 - 30, 70, 20);
            }
            else
            {
                // 5) if target is to right and up or down
                sourceSide = 4;
                targetSide=2;
                customizedPositions[0] = 0.1;
                textFrom = new RectangleF((source.Left + source.Width + target.Left + target.Width/2.0f)/2.0f, (source.Top + target.Top) / 2 - 30, 70, 20);
            }

            // The colour encodes comparison shares through GetTransitionColor, the opacity is
            // fixed at 0.3, the label text is black, and the label is raised 10 units from the
            // computed box.
            context.AddConnectorCurve(pathIdentifier, fromId, sourceSide, toId, targetSide, customizedPositions, 
                GetTransitionColor(transition, transitionType), 0.3f, GetFlowWidth(percentage), 
                new TextBoxProperties($"{pathIdentifier}", 
                textFrom.Left, textFrom.Top - 10, textFrom.Width, textFrom.Height, 
                name, textAlign, GetFontSize(percentage), 
                Color.FromArgb(0, 0, 0).ToArgb()));
        }

        /// <summary>
        /// Connects two boxes of the boxed grid. The rectangles are mapped back to grid points and
        /// the case is picked from those: a straight line when the target is one Y step below at
        /// the same X, or one X step ahead at the same Y; otherwise a curve leaving the source's
        /// right side and entering the target's left side. Curve lanes shift by 10 units per grid
        /// step, using the extents from GetGraphCoordinateExtents, so flows between different grid
        /// points follow separate paths.
        /// </summary>
        public void DrawOtherTransition(IDrawContext context, long fromId, long toId, float percentage, string name, string pathIdentifier, int transitionLevel, float positionModifier, Transition transition, GraphAnalysisSettings.TransitionTypeType transitionType)
        {
            RectangleF sourceShape, targetShape;
            if (!context.GetNodeRectangle(fromId, out sourceShape) ||
                !context.GetNodeRectangle(toId, out targetShape))
            {
                return;
            }
            // Curve steps are 5 percent of the source width and 8 percent of its height, as in
            // DrawLoopFlow.
            var anchorWidth = sourceShape.Width*0.05;
            var anchorHeight = sourceShape.Height*0.08;

            float minX, maxX;
            context.GetGraphCoordinateExtents(out minX, out maxX);

            // Grid points come from the top-left corners; exact matches are tested with a
            // tolerance of 0.000001 because they are floats.
            var sourcePoint = context.ConvertFlowchartCoordinateToGraphCoordinate(new PointF(sourceShape.Left, sourceShape.Top));
            var targetPoint = context.ConvertFlowchartCoordinateToGraphCoordinate(new PointF(targetShape.Left, targetShape.Top));

            if(Math.Abs(sourcePoint.X - targetPoint.X) < 0.000001 && 
                Math.Abs(sourcePoint.Y - (targetPoint.Y - 1)) < 0.000001)
            {
                // the next node is directly below
                context.AddStraightConnector(pathIdentifier, fromId, toId,
                    sourceShape.Left + sourceShape.Width/2f + positionModifier, sourceShape.Top + sourceShape.Height,
                    targetShape.Left + targetShape.Width/2f + positionModifier, targetShape.Top,
                    GetFlowColor(transitionLevel), GetTransparency(percentage), GetFlowWidth(percentage),
                    new TextBoxProperties(string.Format("{0}", pathIdentifier),
                        sourceShape.Left + 20 + positionModifier, (sourceShape.Top + sourceShape.Height + targetShape.Top)/2f - 10f, 80f, 20f, name,
                        StringAlignment.Center, GetFontSize(percentage), GetFlowColor(transitionLevel)));
            }
            else if (targetPoint.X <= sourcePoint.X)
            {
                // Target X not ahead of the source: the curve leaves the right side, drops below
                // the source by a distance that grows 10 units per source X, runs back past the
                // target and enters its left side from a lane set by maxX minus the target's Y.
                var anchorPoints = new float[16,2];

                // the target is to the left.
                anchorPoints[0, 0] = (int)(sourceShape.Left + sourceShape.Width);
                anchorPoints[0, 1] = (int)(sourceShape.Top + anchorHeight * 8 - positionModifier);
                anchorPoints[1, 0] = (int)(sourceShape.Left + sourceShape.Width);
                anchorPoints[1, 1] = (int)(sourceShape.Top + anchorHeight * 8 - positionModifier);

                anchorPoints[2, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 3 + positionModifier);
                anchorPoints[2, 1] = (int)(sourceShape.Top + anchorHeight * 7 - positionModifier);

                anchorPoints[3, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 4 + positionModifier);
                anchorPoints[3, 1] = (int)(sourceShape.Top + anchorHeight * 8 - positionModifier);

                anchorPoints[4, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 5 + positionModifier);
                anchorPoints[4, 1] = (int)(sourceShape.Top + anchorHeight * 9 - positionModifier);

                anchorPoints[5, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 5 + positionModifier);
                anchorPoints[5, 1] = (int)(sourceShape.Top + anchorHeight * 13 + sourcePoint.X*10 + positionModifier);
                
                anchorPoints[6, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 4 + positionModifier);
                anchorPoints[6, 1] = (int)(sourceShape.Top + anchorHeight * 14 + sourcePoint.X*10 + positionModifier);

                anchorPoints[7, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 3 + positionModifier);
                anchorPoints[7, 1] = (int)(sourceShape.Top + anchorHeight * 15 + sourcePoint.X*10 + positionModifier);

                anchorPoints[9, 0] = (int)(targetShape.Left - anchorWidth * 6 - (maxX - targetPoint.Y) * 10 - positionModifier);
                anchorPoints[9, 1] = (int)(sourceShape.Top + anchorHeight * 14 + sourcePoint.X*10 + positionModifier);

                anchorPoints[12, 0] = (int)(targetShape.Left - anchorWidth * 6 - (maxX - targetPoint.Y) * 10 - positionModifier);
                anchorPoints[12, 1] = (int)(targetShape.Top + anchorHeight * 8 - positionModifier);
                
                anchorPoints[14, 0] = (int)(targetShape.Left);
                anchorPoints[14, 1] = (int)(targetShape.Top + anchorHeight * 8 - positionModifier);

                anchorPoints[15, 0] = (int)(targetShape.Left);
                anchorPoints[15, 1] = (int)(targetShape.Top + anchorHeight * 8 - positionModifier);

                // Check the target point. If the point is below the source point, we need to make a different spline

                if (targetPoint.Y > sourcePoint.Y)
                {
                    // The two branches differ only in the height multiples of points 8, 10, 11 and
                    // 13 (13 and 15, 7 and 9), swapped for a target with greater Y; an equal Y
                    // takes the second branch.
                    anchorPoints[8, 0] = (int)(targetShape.Left - anchorWidth * 5 - (maxX - targetPoint.Y) * 10 -positionModifier);
                    anchorPoints[8, 1] = (int)(sourceShape.Top + anchorHeight * 13 + sourcePoint.X*10 + positionModifier);

                    anchorPoints[10, 0] = (int)(targetShape.Left - anchorWidth * 7 - (maxX - targetPoint.Y) * 10 - positionModifier);
                    anchorPoints[10, 1] = (int)(sourceShape.Top + anchorHeight * 15 + sourcePoint.X*10 + positionModifier);

                    anchorPoints[11, 0] = (int)(targetShape.Left - anchorWidth * 7 - (maxX - targetPoint.Y) * 10 - positionModifier);
                    anchorPoints[11, 1] = (int)(targetShape.Top + anchorHeight * 7 - positionModifier);

                    anchorPoints[13, 0] = (int)(targetShape.Left - anchorWidth * 5 - (maxX - targetPoint.Y) * 10 - positionModifier);
                    anchorPoints[13, 1] = (int)(targetShape.Top + anchorHeight * 9 - positionModifier);
                }
                else
                {
                    anchorPoints[8, 0] = (int)(targetShape.Left - anchorWidth * 5 - (maxX - targetPoint.Y) * 10 -positionModifier);
                    anchorPoints[8, 1] = (int)(sourceShape.Top + anchorHeight * 15 + sourcePoint.X*10 + positionModifier);

                    anchorPoints[10, 0] = (int)(targetShape.Left - anchorWidth * 7 - (maxX - targetPoint.Y) * 10 - positionModifier);
                    anchorPoints[10, 1] = (int)(sourceShape.Top + anchorHeight * 13 + sourcePoint.X*10 + positionModifier);

                    anchorPoints[11, 0] = (int)(targetShape.Left - anchorWidth * 7 - (maxX - targetPoint.Y) * 10 - positionModifier);
                    anchorPoints[11, 1] = (int)(targetShape.Top + anchorHeight * 9 - positionModifier);

                    anchorPoints[13, 0] = (int)(targetShape.Left - anchorWidth * 5 - (maxX - targetPoint.Y) * 10 - positionModifier);
                    anchorPoints[13, 1] = (int)(targetShape.Top + anchorHeight * 7 - positionModifier);
                }

                // The label sits in the lane left of the target, at the height of the lower
                // horizontal run.
                context.AddCurve(pathIdentifier, fromId, toId, anchorPoints, GetFlowColor(transitionLevel),
                    GetTransparency(percentage), GetFlowWidth(percentage), new TextBoxProperties(
                    string.Format("{0}", pathIdentifier),
                    targetShape.Left - 30f - (maxX - targetPoint.Y)*10 - positionModifier, sourceShape.Top + 70f + sourcePoint.X*10 - 10, 
                    80f, 20f, name, StringAlignment.Center, GetFontSize(percentage), GetFlowColor(transitionLevel)));
            }
            else if (Math.Abs(sourcePoint.X + 1 - targetPoint.X) < 0.000001)
            {
                // the next node is one row below
                if (Math.Abs(sourcePoint.Y - targetPoint.Y) < 0.000001)
                {
                    // the next node is one row below and one column to the right, and in the same y point
                    context.AddStraightConnector(pathIdentifier, fromId, toId,
                        sourceShape.Left + sourceShape.Width, sourceShape.Top + sourceShape.Height/2f + positionModifier,
                        targetShape.Left, targetShape.Top + targetShape.Height/2f + positionModifier,
                        GetFlowColor(transitionLevel), GetTransparency(percentage), GetFlowWidth(percentage),
                        new TextBoxProperties(string.Format("{0}", pathIdentifier),
                            sourceShape.Left + sourceShape.Width + 10 , sourceShape.Top + sourceShape.Height/2f - 20f + positionModifier - 10f, 80f, 20f,
                            name, StringAlignment.Center, GetFontSize(percentage), GetFlowColor(transitionLevel)));
                    // The straight case is complete; returning skips the curve below.
                    return;
                }

                // Target one X step ahead at another Y: a 10-point curve runs right from the
                // source, along a vertical lane right of it offset by (maxX+1-targetY)*10, and
                // into the target's left side. Example: maxX 3 and target Y 1 give a 30-unit
                // offset.
                var anchorPoints = new float[10,2];
                anchorPoints[0, 0] = (int)(sourceShape.Left + sourceShape.Width);
                anchorPoints[0, 1] = (int)(sourceShape.Top + anchorHeight * 8 - positionModifier);

                anchorPoints[1, 0] = (int)(sourceShape.Left + sourceShape.Width);
                anchorPoints[1, 1] = (int)(sourceShape.Top + anchorHeight * 8 - positionModifier);

                anchorPoints[3, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 4 + (maxX + 1 - targetPoint.Y) * 10 + positionModifier);
                anchorPoints[3, 1] = (int)(sourceShape.Top + anchorHeight * 8 - positionModifier);

                anchorPoints[6, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 4 + (maxX + 1 - targetPoint.Y) * 10 + positionModifier);
                anchorPoints[6, 1] = (int)(targetShape.Top + anchorHeight * 6 - positionModifier);
                
                // As in the left-going case, this branch only swaps the height multiples of the
                // bend points for a target with greater Y.
                if (targetPoint.Y > sourcePoint.Y)
                {
                    anchorPoints[2, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 3 + (maxX + 1 - targetPoint.Y) * 10 + positionModifier);
                    anchorPoints[2, 1] = (int)(sourceShape.Top + anchorHeight * 7 - positionModifier);

                    anchorPoints[4, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 5 + (maxX + 1 - targetPoint.Y) * 10 + positionModifier);
                    anchorPoints[4, 1] = (int)(sourceShape.Top + anchorHeight * 9 - positionModifier);

                    anchorPoints[5, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 3 + (maxX + 1 - targetPoint.Y) * 10 + positionModifier);
                    anchorPoints[5, 1] = (int)(targetShape.Top + anchorHeight * 5 - positionModifier);

                    anchorPoints[7, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 5 + (maxX + 1 - targetPoint.Y) * 10 + positionModifier);
                    anchorPoints[7, 1] = (int)(targetShape.Top + anchorHeight * 7 - positionModifier);
                }
                else
                {
                    anchorPoints[2, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 3 + (maxX + 1 - targetPoint.Y) * 10 + positionModifier);
                    anchorPoints[2, 1] = (int)(sourceShape.Top + anchorHeight * 9 - positionModifier);

                    anchorPoints[4, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 5 + (maxX + 1 - targetPoint.Y) * 10 + positionModifier);
                    anchorPoints[4, 1] = (int)(sourceShape.Top + anchorHeight * 7 - positionModifier);

                    anchorPoints[5, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 3 + (maxX + 1 - targetPoint.Y) * 10 + positionModifier);
                    anchorPoints[5, 1] = (int)(targetShape.Top + anchorHeight * 7 - positionModifier);

                    anchorPoints[7, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 5 + (maxX + 1 - targetPoint.Y) * 10 + positionModifier);
                    anchorPoints[7, 1] = (int)(targetShape.Top + anchorHeight * 5 - positionModifier);
                }

                anchorPoints[8, 0] = (int)(targetShape.Left);
                anchorPoints[8, 1] = (int)(targetShape.Top + anchorHeight * 6 - positionModifier);

                anchorPoints[9, 0] = (int)(targetShape.Left);
                anchorPoints[9, 1] = (int)(targetShape.Top + anchorHeight * 6 - positionModifier);
                
                context.AddCurve(pathIdentifier, fromId, toId, anchorPoints, GetFlowColor(transitionLevel),
                    GetTransparency(percentage), GetFlowWidth(percentage), new TextBoxProperties(
                    string.Format("{0}", pathIdentifier),
                    sourceShape.Left + sourceShape.Width + 10 + (maxX +1 - targetPoint.Y)*10 + positionModifier,
                    targetShape.Top + 10f - 10, 80f, 20f, name, StringAlignment.Center,
                    GetFontSize(percentage), GetFlowColor(transitionLevel)));
            }
            else
            {
                // the target is to the right
                var anchorPoints = new float[16, 2];
                // Target more than one X step ahead: the curve rises above the source, shifted 10
                // units per step between minX and the source's X, runs right and drops into the
                // target's left side from a lane set by maxX and the target's Y.
                anchorPoints[0, 0] = (int)(sourceShape.Left + sourceShape.Width);
                anchorPoints[0, 1] = (int)(sourceShape.Top + anchorHeight * 4 - positionModifier);

                anchorPoints[1, 0] = (int)(sourceShape.Left + sourceShape.Width);
                anchorPoints[1, 1] = (int)(sourceShape.Top + anchorHeight * 4 - positionModifier);

                anchorPoints[2, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 3 - positionModifier);
                anchorPoints[2, 1] = (int)(sourceShape.Top + anchorHeight * 5 - positionModifier);

                anchorPoints[3, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 4 - positionModifier);
                anchorPoints[3, 1] = (int)(sourceShape.Top + anchorHeight * 4 - positionModifier);

                anchorPoints[4, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 5  - positionModifier);
                anchorPoints[4, 1] = (int)(sourceShape.Top + anchorHeight * 3 - positionModifier);

                anchorPoints[5, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 3 - positionModifier);
                anchorPoints[5, 1] = (int)(sourceShape.Top - anchorHeight * 3 - (minX - sourcePoint.X)*10 - positionModifier);

                anchorPoints[6, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 4 - positionModifier);
                anchorPoints[6, 1] = (int)(sourceShape.Top - anchorHeight * 4 - (minX - sourcePoint.X)*10 - positionModifier);

                anchorPoints[7, 0] = (int)(sourceShape.Left + sourceShape.Width + anchorWidth * 5 - positionModifier);
                anchorPoints[7, 1] = (int)(sourceShape.Top - anchorHeight * 5 - (minX - sourcePoint.X)*10 - positionModifier);

                anchorPoints[9, 0] = (int)(targetShape.Left - anchorWidth * 4 - maxX*10 + (targetPoint.Y - 1)*10 - positionModifier);
                anchorPoints[9, 1] = (int)(sourceShape.Top - anchorHeight * 4 - (minX - sourcePoint.X)*10 - positionModifier);

                anchorPoints[12, 0] = (int)(targetShape.Left - anchorWidth * 4 - maxX*10 + (targetPoint.Y - 1)*10 - positionModifier);
                anchorPoints[12, 1] = (int)(targetShape.Top + anchorHeight * 8 - positionModifier);

                // Here a target at the same Y takes the first branch, unlike the left-going case,
                // where an equal Y takes the second.
                if (targetPoint.Y >= sourcePoint.Y)
                {
                    anchorPoints[8, 0] = (int)(targetShape.Left - anchorWidth * 5  - maxX * 10 + (targetPoint.Y - 1) * 10 - positionModifier);
                    anchorPoints[8, 1] = (int)(sourceShape.Top - anchorHeight * 5 - (minX - sourcePoint.X) * 10 - positionModifier);

                    anchorPoints[10, 0] = (int)(targetShape.Left - anchorWidth * 3 - maxX * 10 + (targetPoint.Y - 1) * 10 - positionModifier);
                    anchorPoints[10, 1] = (int)(sourceShape.Top - anchorHeight * 3 - (minX - sourcePoint.X) * 10 - positionModifier);

                    anchorPoints[11, 0] = (int)(targetShape.Left - anchorWidth * 5 - maxX * 10 + (targetPoint.Y - 1) * 10 - positionModifier);
                    anchorPoints[11, 1] = (int)(targetShape.Top + anchorHeight * 7 - positionModifier);

                    anchorPoints[13, 0] = (int)(targetShape.Left - anchorWidth * 3 - maxX * 10 + (targetPoint.Y - 1) * 10 - positionModifier);
                    anchorPoints[13, 1] = (int)(targetShape.Top + anchorHeight * 9 - positionModifier);
                }
                else
                {
                    anchorPoints[8, 0] = (int)(targetShape.Left - anchorWidth * 5  - maxX * 10 + (targetPoint.Y - 1)*10 - positionModifier);
                    anchorPoints[8, 1] = (int)(sourceShape.Top - anchorHeight * 3 - (minX - sourcePoint.X) * 10 - positionModifier);

                    anchorPoints[10, 0] = (int)(targetShape.Left - anchorWidth * 3 - maxX * 10 + (targetPoint.Y - 1) * 10 - positionModifier);
                    anchorPoints[10, 1] = (int)(sourceShape.Top - anchorHeight * 5 - (minX - sourcePoint.X) * 10 - positionModifier);

                    anchorPoints[11, 0] = (int)(targetShape.Left - anchorWidth * 5 - maxX * 10 + (targetPoint.Y - 1) * 10 - positionModifier);
                    anchorPoints[11, 1] = (int)(targetShape.Top + anchorHeight * 9 - positionModifier);

                    anchorPoints[13, 0] = (int)(targetShape.Left - anchorWidth * 3 - maxX * 10 + (targetPoint.Y - 1) * 10 - positionModifier);
                    anchorPoints[13, 1] = (int)(targetShape.Top + anchorHeight * 7 - positionModifier);
                }

                anchorPoints[14, 0] = (int)(targetShape.Left);
                anchorPoints[14, 1] = (int)(targetShape.Top + anchorHeight * 8 - positionModifier);

                anchorPoints[15, 0] = (int)(targetShape.Left);
                anchorPoints[15, 1] = (int)(targetShape.Top + anchorHeight * 8 - positionModifier);
                // The label sits above the source, on the upper horizontal run, left of the
                // target's lane.
                context.AddCurve(pathIdentifier, fromId, toId, anchorPoints, GetFlowColor(transitionLevel), 
                    GetTransparency(percentage), GetFlowWidth(percentage), new TextBoxProperties(
                    string.Format("{0}", pathIdentifier),
                    targetShape.Left - 50f - maxX * 10 + (targetPoint.Y - 1) * 10 - positionModifier, sourceShape.Top - 40f - (minX - sourcePoint.X) * 10 - 10, 
                    80f, 20f, name, StringAlignment.Center, GetFontSize(percentage), GetFlowColor(transitionLevel)));
            }
        }

        /// <summary>
        /// Runs the subclass's Draw against a LayoutDrawContext and keeps the layout it built; the
        /// context is disposed afterwards, and Layout is replaced whatever Draw returns.
        /// </summary>
        public void GenerateLayout()
        {
            using (var drawContext = new LayoutDrawContext())
            {
                this.Draw(drawContext);
                this.Layout = drawContext.GeneratedLayout;
            }
        }

        /// <summary>
        /// Serializes this object, with its runtime type as root, into an XML string with
        /// DataContractSerializer. The known types let the polymorphic layout shapes and the
        /// EventType and Flow types be written; only data members are written, so Activities is
        /// left out.
        /// </summary>
        internal string ConvertToXml()
        {
            StringBuilder xmlString = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(xmlString))
            {
                var knownTypes = new Type[]
                {
                    typeof(Layout.ActivityBox), typeof(Layout.Connector), typeof(Layout.CurvedConnector), typeof(Layout.LayoutShape),
                    typeof(Layout.StraightConnector), typeof(Layout.TextBox), typeof(EventType), typeof(Flow)
                };
                var serializer = new DataContractSerializer(GetType(), knownTypes);
                serializer.WriteObject(writer, this);
                // Flush and Close make sure all content reaches the StringBuilder before ToString
                // reads it.
                writer.Flush();
                writer.Close();
            }

            return xmlString.ToString();
        }

        /// <summary>
        /// Wraps the XML from ConvertToXml in a one-column, one-row table titled with the
        /// translated analysis type and headed with the translated columnName. The result carries
        /// this analysis's Core, Translator and Parameters, and its object counts are overwritten
        /// with this analysis's.
        /// </summary>
        public AnalysisRowData GetTabularAnalysisResult(AnalysisType analysisType, string columnName)
        {
            var analysisData = new AnalysisRowData(Core, Translator, analysisType, null, Parameters)
            {
                Contents = new SimpleDataTable(Translate(analysisType.ToString()))
            };
            // The single column is declared not sortable and typed NVARCHAR(MAX).
            analysisData.Contents.AddColumn(Translate(columnName), ColumnSortMode.NotSortable, false, false, false, null, false, "NVARCHAR(MAX)");
            analysisData.Contents.AddRow(ConvertToXml());
            analysisData.ObjectCounts.OverrideWithValuesFrom(ObjectCounts);

            return analysisData;
        }

        /// <summary>
        /// Colour for the forward flowchart from a transition's comparison shares: opaque black
        /// without them; otherwise hue 0 when the first share is larger and 196 when not, with
        /// saturation equal to the share difference. Value is the larger share minus the smaller
        /// one scaled by one minus the brightness of grey 100, about 0.608. Example: shares 0.6 and
        /// 0.4 give hue 0, saturation 0.2 and value about 0.357; equal shares give saturation 0.
        /// </summary>
        private static int GetTransitionColor(Transition transition, GraphAnalysisSettings.TransitionTypeType transitionType)
        {
            var countStatistics = transitionType == GraphAnalysisSettings.TransitionTypeType.UniqueTransitions ? transition.ComparisonUniqueCountPercentage : transition.ComparisonTotalCountPercentage;
            if (countStatistics == null)
            {
                return Color.FromArgb(0, 0, 0).ToArgb();
            }
            var min = Color.FromArgb(100, 100, 100).GetBrightness();
            var hue = countStatistics.Item1 > countStatistics.Item2 ? 0 : 196;
            var saturation = Math.Abs(countStatistics.Item1 - countStatistics.Item2);
            var value = countStatistics.Item1 > countStatistics.Item2 ? countStatistics.Item1 - (1 - min) * countStatistics.Item2 : countStatistics.Item2 - (1 - min) * countStatistics.Item1;
            var rgb = Functions.GetRgbFromHsvForRedAndBlue(hue, saturation, value);
            // Like GetFlowColor, the three components go into FromArgb in reverse order.
            return Color.FromArgb(rgb[2], rgb[1], rgb[0]).ToArgb();
        }

        /// <summary>
        /// Copies the graph members from another analysis, which must be a GraphAnalysis or the
        /// cast throws. Activities, ActivitiesByStartCount and Layout are shared with the other
        /// object; Transitions passes through its setter, so this object gets its own list holding
        /// the same Transition objects.
        /// </summary>
        protected override void ShallowCopyFrom(GenericAnalysis other)
        {
            base.ShallowCopyFrom(other);

            var otherGraphAnalysis = (GraphAnalysis) other;
            Activities = otherGraphAnalysis.Activities;
            ActivitiesByStartCount = otherGraphAnalysis.ActivitiesByStartCount;
            Transitions = otherGraphAnalysis.Transitions;
            this.Layout = otherGraphAnalysis.Layout;
        }
    }
}
