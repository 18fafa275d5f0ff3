using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Analysis {
  /// <summary>
  /// Of the members declared here, only RootActivity is marked for data-contract serialization; the
  /// tree-building state is not.
  /// </summary>
  [DataContract(Namespace = "http://www.selvano.com/ns/")]
  public class PathAnalysis : GraphAnalysis {
    /// <summary>
    /// The as-cast yields null when Parameters holds some other dictionary type.
    /// </summary>
    public PathAnalysisSettings Settings => Parameters as PathAnalysisSettings;

    [DataMember]
    public Activity RootActivity { get; private set; }

    /// <summary>
    /// Ties a variation to one position within its path, so that a variation passing the root
    /// several times is followed separately from each pass.
    /// </summary>
    public class VariationSection {
      /// <summary>
      /// Zero-based index of the activity within the variation's path; -1 means the section is not
      /// tied to a position.
      /// </summary>
      public int Order { get; set; }

      /// <summary>
      /// Last path position that still belongs to this section, i.e. the one just before the next
      /// occurrence of the root; -1 means no limit.
      /// </summary>
      public int Last { get; set; }

      public IVariation Variation { get; set; }

      public VariationSection(IVariation variation, int order = -1, int last = -1) {
        Order = order;
        Last = last;
        Variation = variation;
      }
    }

    /// <summary>
    /// Event ids of every activity added so far.
    /// </summary>
    private readonly HashSet<long> activityIds;
    /// <summary>
    /// One (event id, path string) entry per added activity; its count supplies the next activity
    /// index.
    /// </summary>
    private readonly List<Tuple<long, string>> pathStrings;
    /// <summary>
    /// Keyed by activity id, the sections that reach that activity; this is the input for the
    /// recursive call on that activity.
    /// </summary>
    private readonly Dictionary<long, List<VariationSection>> variationsForActivity;
    /// <summary>
    /// Explicitly expanded nodes keyed by path string; a match forces that many generations below
    /// the node to stay visible.
    /// </summary>
    private Dictionary<string, PathAnalysisSettings.ExpandedPath> expandedPaths;
    /// <summary>
    /// For each transition, the variation sections that flow over it.
    /// </summary>
    internal Dictionary<Transition, List<VariationSection>> transitionOrdersInVariations;

    private bool RightToLeft => Settings.RightToLeft;
    /// <summary>
    /// True when the root is the synthetic "&lt;All&gt;" node, which AddActivity creates for id -1.
    /// </summary>
    private bool ShowAllRootEventTypes => RootActivity != null && RootActivity.Id == -1;

    private bool maximumCountReached;
    private bool startFromRoot;
    /// <summary>
    /// Starts at 1 because the root is always counted as visible.
    /// </summary>
    private int visibleActivityCount = 1;

    public PathAnalysis(ICoreInterface core, Translator translator, IDictionary<string, string> parameters, IEnumerable<GenericAnalysis> childAnalyses = null) :
      base(core, translator, AnalysisType.Path, null, CreateParameterContainer(parameters), childAnalyses) {
      Activities = new Dictionary<long, Activity>();
      ActivitiesByStartCount = new List<Activity>();
      Transitions = new List<Transition>();

      pathStrings = new List<Tuple<long, string>>();
      variationsForActivity = new Dictionary<long, List<VariationSection>>();

      activityIds = new HashSet<long>();
    }

    /// <summary>
    /// Restores only the parameters and the root activity; the collections used for building the
    /// tree are created only by the other constructor.
    /// </summary>
    public PathAnalysis(ICoreInterface core, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.GenericAnalysis analysis) : base(core, analysis) {
      var pathAnalysis = (Selvano.ProcessAnalyzer.Service.Client.ServiceReference.PathAnalysis)analysis;
      Parameters = CreateParameterContainer(pathAnalysis.Parameters);

      if (pathAnalysis.RootActivity != null) {
        RootActivity = Activity.CreateFromServiceObject(core, pathAnalysis.RootActivity);
      }
    }

    /// <summary>
    /// Copies the given values into a PathAnalysisSettings, or builds default settings with the
    /// default translator when none are given.
    /// </summary>
    private static IDictionary<string, string> CreateParameterContainer(IDictionary<string, string> copyFrom = null) {
      if (copyFrom != null) {
        return new PathAnalysisSettings(copyFrom);
      }
      return new PathAnalysisSettings(Translator.GetDefaultTranslator());
    }

    /// <summary>
    /// Counts the ".."-separated ids that come before the match, which gives the match's zero-based
    /// position. Example: in "#.5..7..9.#" the match ".7." starts at index 4, so the prefix "#.5"
    /// trims to "5" and the order is 1.
    /// </summary>
    private static int GetOrderFromMatch(string pathString, Capture match) {
      string prefix = pathString.Substring(0, match.Index - 1).TrimStart('#', '.').TrimEnd('#', '.');
      return string.IsNullOrEmpty(prefix) ? 0 : prefix.Split(new[] { ".." }, StringSplitOptions.None).Select(long.Parse).Count();
    }

    /// <summary>
    /// Rebuilds the whole tree for the given root; -1 selects the "&lt;All&gt;" root, which follows
    /// every path from its start.
    /// </summary>
    public void SetRootActivity(long rootActivityId, IDictionary<long, IVariation> variations) {
      transitionOrdersInVariations = new Dictionary<Transition, List<VariationSection>>();
      expandedPaths = Settings.ExpandedPaths.ToDictionary(item => item.PathString, item => item);

      startFromRoot = rootActivityId == -1;
      // Without a depth limit, levels is int.MaxValue and decreases by one at each recursion.
      int levels = Settings.MaxTreeDepthEnabled ? Settings.DefaultTreeExpansionDepth : int.MaxValue;

      // Finds every occurrence of the root id as a complete segment, so that id 5 does not match
      // inside ".15.".
      Regex regex = new Regex($"\\.({rootActivityId})\\.");

      List<VariationSection> rootVariations;

      if (!startFromRoot) {
        if (Settings.PathType == PathAnalysisPathType.All) {
          // With PathType All, each occurrence of the root becomes its own section, and the
          // previous section ends just before it. Example: a root at positions 1 and 4 gives
          // sections (Order 1, Last 3) and (Order 4, Last -1).
          rootVariations = variations.Values.SelectMany(item => {
            IEnumerable<VariationSection> sections = Enumerable.Empty<VariationSection>();
            var matches = regex.Matches(item.PathString).Cast<Match>();
            VariationSection previousSection = null;
            foreach (var match in matches.Where(match => match.Success)) {
              int order = GetOrderFromMatch(item.PathString, match);
              if (previousSection != null) {
                previousSection.Last = order - 1;
              }
              previousSection = new VariationSection(item, order);
              sections = sections.Concat(new[] { previousSection });
            }
            return sections;
          }).ToList();
        } else {
          // Otherwise only the first occurrence of the root in each variation is used.
          rootVariations = variations.Values.Select(item => {
            Match firstMatch = regex.Matches(item.PathString).Cast<Match>().First(match => match.Success);
            int order = GetOrderFromMatch(item.PathString, firstMatch);
            return new VariationSection(item, order);
          }).ToList();
        }
      } else {
        rootVariations = (from item in variations.Values select new VariationSection(item)).ToList();
      }

      // A variation is counted once per section, so with PathType All a path that passes the root
      // twice adds its cases twice.
      long activityCount = rootVariations.Sum(item => item.Variation.CaseCount);
      ObjectCounts.NVisibleCases = activityCount;
      // A root with a real id gets an incoming transition that has no source, and that transition
      // carries all the root sections.
      RootActivity = AddActivity(rootActivityId, null, activityCount, startFromRoot ? "" : rootActivityId.ToString(), out Transition unused);
      if (unused != null) {
        transitionOrdersInVariations[unused] = rootVariations;
      }

      // The root already counts as one visible node, so a MaximumCount of 1 or less stops all
      // children unless ShowAll is set or a path is explicitly expanded.
      maximumCountReached |= !maximumCountReached && !Settings.ShowAll && !(visibleActivityCount < Settings.MaximumCount);

      // When starting from "<All>", that node does not use up a depth level; a real root does.
      AddChildActivitiesRec(RootActivity, rootVariations, startFromRoot ? levels : levels - 1);

      // as we remove things, we need to update this
      ActivitiesByStartCount = GetActivitiesByStartCount();
      // This drops the transitions hidden during the recursion; the merged hidden transitions keep
      // their entries in transitionOrdersInVariations.
      Transitions = (from item in Transitions where !item.Flags.HasFlag(Transition.FlagsType.Hidden) select item).ToList();
    }

    private Transition CreateTransition(Activity near, Activity far, long caseCount) {
      Transition transition = Transition.CreateTransitionCore(near, far, caseCount);
      Transitions.Add(transition);
      return transition;
    }

    private Activity AddActivity(long id, Activity parent, long caseCount, string pathString, out Transition transition) {
      // Activities are indexed 1, 2, 3… in order of creation rather than by event id; -1 is kept
      // for the "<All>" node.
      int indexId = id != -1 ? pathStrings.Count + 1 : -1;

      Activity activity = Activity.CreateActivityCore(Core, indexId, caseCount, pathString);
      transition = null;

      if (id != -1) {
        Activities[activity.Id] = activity;

        pathStrings.Add(new Tuple<long, string>(id, pathString));
        activityIds.Add(id);

        // Children of the "<All>" node get a transition with no source, and a root without a
        // parent gets one as well; only id -1 gets no transition.
        if (parent == null || parent.Id != -1) {
          transition = CreateTransition(parent, activity, caseCount);
        } else if (parent.Id == -1) {
          transition = CreateTransition(null, activity, caseCount);
        }
      } else {
        activity.Name = Settings.Translate("<All>");
      }
      return activity;
    }

    /// <summary>
    /// Compares the transition's share of the visible cases with the setting as a fraction.
    /// Example: 30 of 1000 cases gives 0.03, which is collapsed when the setting is 0.05; otherwise
    /// the flag is cleared.
    /// </summary>
    private void UpdateFlowVolumeFlags(Transition transition) {
      transition.Flags = (Settings.MinFlowVolumeEnabled && (transition.TotalCount / (float)VisibleNumberOfCases) < Settings.MinTransitionPercentage) ? (transition.Flags | Transition.FlagsType.FlowCollaspedTransition) : (transition.Flags & ~Transition.FlagsType.FlowCollaspedTransition);
    }

    /// <summary>
    /// levels counts down the default depth. explicitlyExpandedLevels stays at 0 or above while an
    /// expanded path forces the children of this node to be shown.
    /// </summary>
    private void AddChildActivitiesRec(Activity parent, IEnumerable<VariationSection> variations, int levels, int explicitlyExpandedLevels = -1) {
      // An expanded entry on this node replaces any inherited count; Levels 2 forces the children
      // and the grandchildren.
      if (expandedPaths.TryGetValue(parent.PathString, out PathAnalysisSettings.ExpandedPath explicitlyExpanded)) {
        explicitlyExpandedLevels = explicitlyExpanded.Levels - 1;
      }

      // Keyed by child event id, so repeated visits to the same child add up on one transition and
      // one activity.
      Dictionary<long, Transition> childTransitions = new Dictionary<long, Transition>();

      // Runs after all matching is done. It gives the cases that end at this node an end
      // transition with no target, whose count is the parent's cases minus every child transition.
      // Example: 100 cases with children of 60 and 30 gives an end transition of 10.
      Action<List<VariationSection>> finalizeChildrenAction = outgoingVariations => {
        long totalVariationCases = variations.Sum(item => item.Variation.CaseCount);
        int caseNumbers = childTransitions.Values.Sum(item => item.TotalCount);
        if (parent.Id != -1 && outgoingVariations.Any()) {
          Transition transition = CreateTransition(parent, null, totalVariationCases - caseNumbers);

          UpdateFlowVolumeFlags(transition);
          transitionOrdersInVariations[transition] = outgoingVariations;
        }
      };

      // Returns false only when no segment follows the parent, which marks the variation as ending
      // here; returning true counts the variation as continuing or skips it.
      Func<VariationSection, Match, string, bool> handleMatch = (parentVariationOrder, match, matchedPath) => {
        IVariation variation = parentVariationOrder.Variation;
        long totalCaseCount = variation.CaseCount;
        Group matchedChildGroup = match.Groups[1];
        // Group 1 is the optional look-ahead segment such as ".9."; its dots are stripped before
        // parsing, and a missing segment gives 0.
        long childId = matchedChildGroup.Success ? long.Parse(matchedChildGroup.Value.Substring(1, matchedChildGroup.Value.Length - 2)) : 0;

        if (childId != 0) {
          Transition transition;
          int order = GetOrderFromMatch(variation.PathString, matchedChildGroup);
          // if we're sorting the nodes by their order - add root for stragglers.
          if (!ShowAllRootEventTypes && Settings.PathType == PathAnalysisPathType.All) {
            // Only the occurrence directly after this section's position belongs to it; matches
            // from other passes are skipped without counting as ending.
            if (order != parentVariationOrder.Order + 1) {
              return true;
            }
            // A child past Last is the next occurrence of the root, so the path loops back. This
            // is shown as a stub transition to the root rather than as a new node.
            if (parentVariationOrder.Last != -1 && order > parentVariationOrder.Last) {
              if (childTransitions.TryGetValue(childId, out transition)) {
                transition.TotalCount += (int)totalCaseCount;
                transition.UniqueCount += (int)totalCaseCount;
              }
              else {
                transition = CreateTransition(parent, RootActivity, totalCaseCount);
                transition.Flags = transition.Flags | Transition.FlagsType.DrawStubOnly;
                childTransitions[childId] = transition;
              }
              UpdateFlowVolumeFlags(transition);
              AddTransitionOrderInVariation(transition, variation, order, parentVariationOrder.Last);
              return true;
            }
          }

          // Children of "<All>" start a fresh path; the others extend the parent path with "..".
          string pathString = (parent.Id != -1 ? parent.PathString + ".." : "") + childId;
          Activity activity;
          // An existing child has this variation's cases added to the activity and to its
          // transition.
          if (childTransitions.TryGetValue(childId, out transition)) {
            activity = transition.To;
            activity.Count += (int)totalCaseCount;
            activity.UniqueCount += (int)totalCaseCount;

            transition.TotalCount += (int)totalCaseCount;
            transition.UniqueCount += (int)totalCaseCount;
          }
          else {
            activity = AddActivity(childId, parent, totalCaseCount, pathString, out transition);
            childTransitions[childId] = transition;
          }

          VariationSection section;
          // Transition is null only for a child id of -1, for which AddActivity creates no
          // transition.
          if (transition != null) {
            section = AddTransitionOrderInVariation(transition, variation, order, parentVariationOrder.Last);
          } else {
            section = new VariationSection(variation, -1, parentVariationOrder.Last);
          }

          // The same section object is stored both for the transition and for the child activity,
          // which then becomes the child's input for recursion.
          if (variationsForActivity.TryGetValue(activity.Id, out List<VariationSection> activityVariations)) {
            activityVariations.Add(section);
          } else {
            variationsForActivity[activity.Id] = new List<VariationSection> { section };
          }
          return true;
        }

        return false;
      };

      // When starting from "<All>", the template begins with "#" so that it matches from the
      // path's start; "#" alone captures the first segment. Otherwise the parent's path may match
      // anywhere.
      string pathTemplate = startFromRoot ? (parent.Id != -1 ? "#\\.{0}\\." : "#") : "\\.{0}\\.";

      MatchVariations(variations, new[] { parent.PathString }, Settings, handleMatch, finalizeChildrenAction, pathTemplate, true);

      bool minFlowVolumeEnabled = Settings.MinFlowVolumeEnabled;
      bool maxChildNodeCountEnabled = Settings.MaxChildNodeCountEnabled;
      bool useMaximumCount = !Settings.ShowAll;

      // Children are ranked by volume, so the per-node limit and the global maximum keep the
      // heaviest ones first.
      var orderedActivities = childTransitions.Values.OrderByDescending(item => item.TotalCount);
      int maxChildNodeCount = Settings.MaxChildNodeCountEnabled ? Settings.MaxChildNodeCount : int.MaxValue;
      double minTransitionPercentage = Settings.MinTransitionPercentage;
      int maximumCount = Settings.MaximumCount;

      // Every child is hidden when no expansion applies and either the global maximum has already
      // been reached or the depth budget is used up.
      bool checkedLevel = (explicitlyExpandedLevels < 0 && maximumCountReached) || (levels < 0 && explicitlyExpandedLevels < 0);
      int index = 0;
      Transition previousHiddenTransition = null;

      // Recursion happens inside this loop, so a child's whole subtree uses up the global maximum
      // before its lighter siblings are looked at.
      foreach (Transition transition in orderedActivities) {
        index++;
        Activity activity = transition.To;
        // Stub transitions back to the root are never hidden and never recursed into.
        if (!transition.Flags.HasFlag(Transition.FlagsType.DrawStubOnly)) {
          if (checkedLevel 
            || (transition.To != null 
                && explicitlyExpandedLevels < 0
                && ((minFlowVolumeEnabled && (transition.TotalCount / (float)VisibleNumberOfCases) < minTransitionPercentage)
                || (maxChildNodeCountEnabled && index > maxChildNodeCount)
                || maximumCountReached))) {
            Activities.Remove(transition.ToId);
            transition.SetTo(null);

            // The first hidden transition stays as a collector flagged Hidden, and later hidden
            // ones are merged into it, so one target-less transition holds all the dropped volume.
            if (previousHiddenTransition == null) {
              previousHiddenTransition = transition;
              transition.Flags |= Transition.FlagsType.Hidden;
            } else {
              previousHiddenTransition.TotalCount += transition.TotalCount;
              previousHiddenTransition.UniqueCount += transition.UniqueCount;
              transitionOrdersInVariations[previousHiddenTransition].AddRange(transitionOrdersInVariations[transition]);
              Transitions.Remove(transition);
              transitionOrdersInVariations.Remove(transition);
            }

            continue;
          }
        }

        // Stubs point at the root and so do not add to the visible count.
        if (!ReferenceEquals(activity, RootActivity)) {
          visibleActivityCount++;
        }

        //Any new transitions that were created, are maximumCount limited
        maximumCountReached |= !maximumCountReached & useMaximumCount && !(visibleActivityCount < maximumCount);

        // A child whose id equals the root's is not expanded again.
        if (activity.Id != RootActivity.Id) {
          AddChildActivitiesRec(activity, variationsForActivity[activity.Id], levels - 1, explicitlyExpandedLevels - 1);
        }
      }
    }

    /// <summary>
    /// Appends a section to the transition's list, creating the list on first use, and returns the
    /// same section to the caller.
    /// </summary>
    private VariationSection AddTransitionOrderInVariation(Transition transition, IVariation variation, int order, int last) {
      List<VariationSection> sections;
      if (!transitionOrdersInVariations.TryGetValue(transition, out sections)) {
        sections = new List<VariationSection>();
        transitionOrdersInVariations[transition] = sections;
      }

      VariationSection section = new VariationSection(variation, order, last);
      sections.Add(section);
      return section;
    }

    /// <summary>
    /// Builds one regex per activity path and sends each successful match to handleMatch;
    /// variations for which it returns false are collected and passed once to
    /// finalizeChildrenAction.
    /// </summary>
    private static void MatchVariations(IEnumerable<VariationSection> variations, IEnumerable<string> activityPaths, PathAnalysisSettings analysisSettings,
      Func<VariationSection, Match, string, bool> handleMatch, Action<List<VariationSection>> finalizeChildrenAction, string pathTemplate = "\\.{0}\\.",
      bool matchChildren = false) {
      // A set, so a variation that ends at the node is reported only once, even when it has
      // several matches.
      HashSet<IVariation> noDistribution = new HashSet<IVariation>();

      foreach (string path in activityPaths) {
        string formattedPath = path;
        string template = pathTemplate;
        // We need to hanle '#' start and end chars differently, since
        // path segments don't start or end with '..'
        // So '#' needs to be handled as '#..' or '..#' to match the paths
        if (path.StartsWith("#")) {
          // A path stored with a leading "#" is matched without it, because the template adds its
          // own prefix.
          formattedPath = formattedPath.TrimStart('#', '.');
        }

        // For a path ending in "#", the trailing "\\." is dropped from the template, so no closing
        // dot is required.
        if (path.EndsWith("#")) {
          template = template.Substring(0, template.Length - 2);
        }

        // With matchChildren, the optional look-ahead captures the next segment without consuming
        // it, so overlapping matches can still be found; the dots in the path are escaped.
        Regex regex = new Regex(string.Format(matchChildren ? "{0}(?=(\\.[^\\.]+\\.)?)" : "({0})", string.Format(template, (formattedPath).Replace(".", "\\."))));

        foreach (var metaVariationOrder in variations) {
          IVariation variation = metaVariationOrder.Variation;

          foreach (var match in regex.Matches(variation.PathString).Cast<Match>().Where(match => match.Success)) {
            if (!handleMatch(metaVariationOrder, match, formattedPath)) {
              noDistribution.Add(variation);
            }

            // Unless PathType is All, only the first match per variation is used.
            if (analysisSettings.PathType != PathAnalysisPathType.All) {
              break;
            }
          }
        }
      }

      // The variations that end at the node are wrapped as sections with no position.
      finalizeChildrenAction((from item in noDistribution select new VariationSection(item)).ToList());
    }

    #region methods from IAnalysis

    /// <summary>
    /// Returns false and draws nothing until SetRootActivity or the service constructor has set a
    /// root.
    /// </summary>
    public override bool Draw(IDrawContext context) {
      if (RootActivity == null) {
        return false;
      }
      if (RightToLeft) { context.RightToLeft = true; }

      PathAnalysisSettings settings = new PathAnalysisSettings(Parameters);
      context.SetHeaderDetailsText(GetAnalysisDetails(), settings.BenchmarkingEnabled);

      DrawForwardFlowchart(context, settings);

      context.FinalizeDraw();
      return true;
    }

    /// <summary>
    /// Places an 80×20 label for a transition between columns: right-aligned near the bottom of the
    /// target when going down, left-aligned at the bottom of the source when going up; shapes at
    /// the same height use the base placement.
    /// </summary>
    protected override RectangleF GetTransitionToNextColumnLabelPosition(RectangleF fromShape, RectangleF toShape, out StringAlignment alignment) {
      if (fromShape.Top < toShape.Top) {
        alignment = StringAlignment.Far;
        // Example: a source with Left 100 and Width 120 gives x = 100 + 120 + 60 − 40 + 6 = 246.
        return new RectangleF(fromShape.Left + fromShape.Width + (0.5f * fromShape.Width) - (80.0f / 2.0f) + 6.0f, toShape.Top + toShape.Height - 20.0f, 80, 20);
      }
      if (fromShape.Top > toShape.Top) {
        alignment = StringAlignment.Near;
        return new RectangleF(fromShape.Left + fromShape.Width + 6.0f, fromShape.Top + fromShape.Height - 20.0f, 80, 20);
      }
      return base.GetTransitionToNextColumnLabelPosition(fromShape, toShape, out alignment);
    }

    /// <summary>
    /// Lists the object counts, then the "FlowchartDetails" parameter when it is present.
    /// </summary>
    public override IEnumerable<string> GetAnalysisDetails() {
      PathAnalysisSettings settings = new PathAnalysisSettings(Parameters);
      List<string> result = new List<string> { ObjectCounts.ToPrettyString(settings.Translator) };

      if (settings.TryGetValue("FlowchartDetails", out string details)) {
        result.Add(details);
      }
      return result;
    }

    /// <summary>
    /// The title comes from the "Title" parameter with a translated default; the sub-header joins
    /// the direction and the root name, or is empty after the dash when there is no root.
    /// </summary>
    public override void GetAnalysisHeaders(out string header, out string subHeader) {
      PathAnalysisSettings settings = new PathAnalysisSettings(Parameters);
      header = Functions.GetParameterValue(settings, "Title", string.Format(settings.Translate("Path Analysis")), true);

      subHeader = $"{settings.Direction} - {(RootActivity == null ? "" : RootActivity.Name)}";
    }

    internal override AnalysisRowData ConvertToTabularResult() {
      AnalysisRowData analysisRowData = GetTabularAnalysisResult(AnalysisType.Path, "Path Analysis XML");
      analysisRowData.Settings = new PathAnalysisSettings(Parameters);
      return analysisRowData;
    }

    /// <summary>
    /// The copy gets a fresh PathAnalysisSettings built from this instance's parameters and shares
    /// the same RootActivity object.
    /// </summary>
    public override GenericAnalysis MakeShallowCopy() {
      PathAnalysis copy = new PathAnalysis(Core, Translator, Parameters);
      copy.ShallowCopyFrom(this);
      return copy;
    }

    protected override void ShallowCopyFrom(GenericAnalysis other) {
      base.ShallowCopyFrom(other);
      PathAnalysis scopy = (PathAnalysis)other;
      RootActivity = scopy.RootActivity;
      Parameters = new PathAnalysisSettings(scopy.Parameters);
    }
    #endregion
  }
}
