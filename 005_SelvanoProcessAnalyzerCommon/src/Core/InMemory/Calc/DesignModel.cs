/*
 * Builds an in-memory graph of BPMN events, tasks, gateways and sequence flows from XML, then
 * checks whether a variation's ordered event type names can be replayed through that graph.
 * CreateFromXml parses each process, creating nodes before flows, and Validate rejects models
 * whose start or end events are missing or badly connected. For conformance each start event is
 * tried in turn: a BranchState tree begins on the start event's outgoing flow, and every name must
 * match a task reachable through gateways. Parallel and inclusive forks split the state into child
 * branches that merge again at the matching join, and failures are collected as
 * NonConformanceReason entries when a reasons dictionary is supplied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Analysis;
using Selvano.Utils;
using ExtensionMethods = Selvano.Utils.ExtensionMethods;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
  /// <summary>
  /// Represents an In-Memory BPM model
  /// </summary>
  public class DesignModel : ICalcObject
  {
    #region Nested Components

    /// <summary>
    /// Common base for nodes and flows; each subclass supplies the calc id and object type, and Id
    /// is the BPMN element id used as the key in the model's dictionaries.
    /// </summary>
    public abstract class ModelObject
    {
      public string Id;

      protected abstract string GetCalcId();
      protected abstract ModelObjectType GetModelObjectType();

      /// <summary>
      /// Orders by Id with invariant-culture string comparison; any argument that is not a
      /// ModelObject, including null, sorts as -1.
      /// </summary>
      public int CompareTo(object obj)
      {
        var mo = obj as ModelObject;
        return mo == null ? -1 : string.Compare(Id, mo.Id, StringComparison.InvariantCulture);
      }

      public string CalcId => GetCalcId();

      public EventLog EventLogInstance { get; set; }

      public ModelObjectType ModelObjectType => GetModelObjectType();

      public override string ToString()
      {
        return CalcId ?? "";
      }
    }

    /// <summary>
    /// A node keeps its flows in two dictionaries keyed by flow id, filled by CreateFlow, so the
    /// graph can be walked in both directions.
    /// </summary>
    public abstract class Node : ModelObject, ICalcObject
    {
      public string Name;

      protected abstract NodeType GetNodeType();

      public NodeType Type => GetNodeType();

      protected override ModelObjectType GetModelObjectType()
      {
        return ModelObjectType.Node;
      }

      public IDictionary<string, Flow> IncomingFlows = new Dictionary<string, Flow>();
      public IDictionary<string, Flow> OutgoingFlows = new Dictionary<string, Flow>();
    }

    public class Event : Node
    {
      public EventType EventType;

      protected override string GetCalcId()
      {
        return "DesignModelEvent:" + Id;
      }

      protected override NodeType GetNodeType()
      {
        return NodeType.Event;
      }
    }

    public class Task : Node
    {
      public TaskType TaskType;
      public LoopType? LoopingBehavior;

      protected override string GetCalcId()
      {
        return "DesignModelTask:" + Id;
      }

      protected override NodeType GetNodeType()
      {
        return NodeType.Task;
      }
    }

    public class Gateway : Node
    {
      public GatewayType GatewayType;

      protected override string GetCalcId()
      {
        return "DesignModelGateway:" + Id;
      }

      protected override NodeType GetNodeType()
      {
        return NodeType.Gateway;
      }

      /// <summary>
      /// Classified only by outgoing count: two or more outgoing flows make a Fork, exactly one a
      /// Join, none Undefined; incoming flows are ignored, so a gateway with three inputs and one
      /// output is a Join.
      /// </summary>
      public BranchType BranchType => (OutgoingFlows.Count > 1
          ? BranchType.Fork
          : OutgoingFlows.Count == 1 ? BranchType.Join : BranchType.Undefined);
    }

    public class Flow : ModelObject, ICalcObject
    {
      public FlowType Type;
      public Node From;
      public Node To;

      protected override string GetCalcId()
      {
        return "DesignModelFlow:" + Id;
      }

      protected override ModelObjectType GetModelObjectType()
      {
        return ModelObjectType.Flow;
      }
    }

    /// <summary>
    /// One position in the replay of a case: a branch sits on a node, on a flow not yet followed,
    /// or on nothing when child branches created at a parallel or inclusive fork hold its progress;
    /// _branchNodeType is the type of the fork that created those children, and _traversedCount
    /// counts tasks matched directly in this branch.
    /// </summary>
    private class BranchState
    {
      private ModelObject _currentObject;
      private BranchState _parent;
      private GatewayType _branchNodeType;
      private int _traversedCount;

      private Node CurrentNode => _currentObject as Node;

      private Flow CurrentFlow => _currentObject as Flow;

      private Gateway CurrentGateway => _currentObject as Gateway;

      private IList<BranchState> _childBranches = new List<BranchState>();

      public BranchState(ModelObject currentObject, BranchState parentBranch = null)
      {
        _currentObject = currentObject;
        _parent = parentBranch;
      }

      /// <summary>
      /// Parallel completion: every child must reach a join of this state's fork type or an end
      /// event without another task, and so must all of its own children.
      /// </summary>
      private bool AreChildBranchesCompleted => _childBranches.All(
          branch => branch.IsInValidBranchEndState && branch.AreAllChildBranchesCompleted);

      /// <summary>
      /// Inclusive completion also accepts children that never matched anything, since an inclusive
      /// fork may take only some routes; children waiting on flows into A and B where only A ran
      /// still count as complete if A's branch reaches the join.
      /// </summary>
      private bool AreChildBranchesCompletedForInclusive => _childBranches.All(
          branch =>
              (branch.IsInValidBranchEndState || !branch.HasBranchTraversalStarted)
              && branch.AreAllChildBranchesCompleted);

      private bool AreAllChildBranchesCompleted => _branchNodeType == GatewayType.Inclusive
          ? AreChildBranchesCompletedForInclusive : AreChildBranchesCompleted;

      /// <summary>
      /// A branch has started once it or any descendant has matched a task.
      /// </summary>
      private bool HasBranchTraversalStarted => _traversedCount > 0 || _childBranches.Any(_ => _.HasBranchTraversalStarted);

      /// <summary>
      /// Finds the join of the given type directly after the node, or failing that looks behind
      /// each directly following exclusive gateway, recursively; task A then exclusive X then
      /// parallel join P returns P for Parallel. Returns null for a null node or when no such join
      /// is reached.
      /// </summary>
      private Gateway GetFollowingJoin(Node node, GatewayType gatewayType)
      {
        if (node == null)
        {
          return null;
        }

        return (node.OutgoingFlows.Values.Select(flow => flow.To)
                   .FirstOrDefault(
                       gw => gw.Type == NodeType.Gateway
                             && ((Gateway) gw).GatewayType == gatewayType
                             && ((Gateway) gw).BranchType == BranchType.Join) as Gateway)
               ?? node.OutgoingFlows.Values.Select(flow => flow.To)
                      .Where(gw => gw.Type == NodeType.Gateway && ((Gateway) gw).GatewayType == GatewayType.Exclusive)
                      .Cast<Gateway>().Select(gw => GetFollowingJoin(gw, gatewayType)).FirstOrDefault(gw => gw != null);
      }

      /// <summary>
      /// Shared by the two end-state tests, which differ only in the search passed in.
      /// </summary>
      private bool GenericIsInValidEndState(Func<Node, bool> recursionFunc)
      {
        Node currentNode = CurrentNode;
        // A branch on a flow is judged from the flow's target unless that target is a task: the
        // task has not occurred yet, and FindEndStateRec looks past the first task it is given.
        if (currentNode == null && CurrentFlow != null && CurrentFlow.To.Type != NodeType.Task)
        {
          currentNode = CurrentFlow.To;
        }
        // Forks and non-gateway nodes are tested directly; a branch positioned on a join is
        // complete only through the child-branch test below.
        if (currentNode != null
            && (currentNode.Type != NodeType.Gateway || ((Gateway) currentNode).BranchType == BranchType.Fork))
        {
          if (recursionFunc(currentNode))
          {
            return true;
          }
        }

        // With all children complete, the test resumes from the join after the first child's node;
        // when no join is found, as when that child holds no node, the branch counts as complete.
        if (_childBranches.Any() && AreAllChildBranchesCompleted)
        {
          Gateway g = GetFollowingJoin(_childBranches.First().CurrentNode, _branchNodeType);
          return g == null || recursionFunc(g);
        }

        return false;
      }

      /// <summary>
      /// Full-case test: an end event must be reachable from the current position without passing
      /// another task.
      /// </summary>
      internal bool IsInValidEndState => GenericIsInValidEndState(node => FindEndStateRec(node));

      /// <summary>
      /// Branch test: reaching a join of the parent's fork type also counts, since that is where
      /// this branch merges back.
      /// </summary>
      internal bool IsInValidBranchEndState => GenericIsInValidEndState(
            node => FindEndStateRec(node, _parent?._branchNodeType));

      /// <summary>
      /// Depth-first search over outgoing flows. The starting node may be the task just matched,
      /// but any task met after it ends that route: with A then an end event the result is true,
      /// with A then B then an end event it is false, because B would still have to occur.
      /// </summary>
      private bool FindEndStateRec(Node node, GatewayType? gatewayType = null, bool recursed = false)
      {
        // A matching join ends the search only when a gateway type is given, that is, for branch
        // tests.
        if (gatewayType != null && node is Gateway gw && gw.GatewayType == gatewayType && gw.BranchType == BranchType.Join)
        {
          return true;
        }

        if (node.Type == NodeType.Event && ((Event) node).EventType == EventType.End)
        {
          return true;
        }

        if (recursed && node.Type == NodeType.Task)
        {
          // We are not in a valid ending state if we are on a task (must be endEvent or gateway)
          return false;
        }

        return node.OutgoingFlows.Values.Any(flow => FindEndStateRec(flow.To, gatewayType, true));
      }

      /// <summary>
      /// Looks for a task with the given name reachable through parallel, exclusive or inclusive
      /// gateways only; other tasks, events and gateway types end a route. The result alternates
      /// gateway and flow and ends in the task, so from parallel fork P with flows f1 to A and f2
      /// to B, searching B gives [P, f2, B]. The first outgoing flow that yields a path wins; null
      /// when none does.
      /// </summary>
      private IList<ModelObject> FindNameRec(Node node, string name)
      {
        if (node.Type == NodeType.Task)
        {
          if (string.Equals(node.Name, name))
          {
            return new ModelObject[] { node };
          }
        }
        else if (node.Type == NodeType.Gateway)
        {
          var gateway = (Gateway) node;
          if (gateway.GatewayType == GatewayType.Parallel
              || gateway.GatewayType == GatewayType.Exclusive
              || gateway.GatewayType == GatewayType.Inclusive)
          {

            // A join is passed only once the branches it merges are complete, judged on this
            // state's children: all of them for parallel, the started ones for inclusive; forks
            // and exclusive gateways are always passed.
            if (gateway.BranchType == DesignModel.BranchType.Fork || gateway.GatewayType == GatewayType.Exclusive
                || (gateway.GatewayType == GatewayType.Inclusive && AreChildBranchesCompletedForInclusive)
                || (gateway.GatewayType == GatewayType.Parallel && AreChildBranchesCompleted))
            {
              // Beyond a join the search continues on the parent, whose children are the branches
              // of the enclosing fork, so a further join is checked one level up.
              BranchState branch = gateway.BranchType == BranchType.Join ? _parent ?? this : this;
              Tuple<Flow, IList<ModelObject>> match = gateway.OutgoingFlows.Values.Select(flow =>
              {
                IList<ModelObject> resultPath = branch.FindNameRec(flow.To, name);
                return resultPath == null ? null : new Tuple<Flow, IList<ModelObject>>(flow, resultPath);
              }).FirstOrDefault(item => item != null);
              if (match != null)
              {
                // Create path list
                return new DesignModel.ModelObject[] {gateway}.Concat(new[] {match.Item1}).Concat(match.Item2)
                    .ToArray();
              }
            }
          }
        }

        return null;
      }

      /// <summary>
      /// Propagates a task match upwards. When the task is followed by a join of the parent's fork
      /// type, the parent moves onto that join only if all its children are complete, otherwise it
      /// leaves its position to its children; the check then repeats one level higher with the join
      /// as the node, so nested forks ending at consecutive joins close together.
      /// </summary>
      private void OnChildBranchTraversed(Node node)
      {
        if (_parent == null)
        {
          return;
        }

        // A null node clears each ancestor's position in turn, stopping at the first one already
        // cleared.
        if (node == null)
        {
          if (_parent._currentObject != null)
          {
            _parent._currentObject = null;
            _parent.OnChildBranchTraversed(null);
          }
        }
        else
        {
          Gateway g = GetFollowingJoin(node, _parent._branchNodeType);
          if (g != null)
          {
            if (_parent.AreAllChildBranchesCompleted)
            {
              _parent._currentObject = g;
            }
            else
            {
              _parent._currentObject = null;
            }

            _parent.OnChildBranchTraversed(g);
          }
        }
      }

      /// <summary>
      /// Replays a path from FindNameRec; index points at a gateway or at the final task, and each
      /// step advances by two to skip the gateway's flow.
      /// </summary>
      private void CreatePathBranches(IList<ModelObject> path, int index = 0)
      {
        // The last element is the matched task: this branch moves onto it and counts the match
        // before notifying its ancestors.
        if (path.Count == index + 1)
        {
          var task = path[path.Count - 1] as Task;
          _currentObject = task;
          _traversedCount++;
          OnChildBranchTraversed(task);
          return;
        }

        var gateway = path[index] as Gateway;
        if (gateway == null)
        {
          throw UnsupportedOperation.Make("Invalid path: " + string.Join("->", path), "Unsupported operation.");
        }

        // An exclusive gateway takes a single route, so no branches are created and only the
        // position in the path moves.
        if (gateway.GatewayType == GatewayType.Exclusive)
        {
          CreatePathBranches(path, index + 2);
        }
        else if (gateway.BranchType == BranchType.Fork)
        {
          // At a parallel or inclusive fork this state splits: a first child follows the matched
          // flow, and one child per other outgoing flow waits on that flow for later events.
          var matchFlow = (Flow) path[index + 1];
          var branch = new BranchState(null, this);
          _branchNodeType = gateway.GatewayType;
          _childBranches.Add(branch);
          gateway.OutgoingFlows.Values.Where(flow => flow != matchFlow).Each(
            flow =>
            {
              _childBranches.Add(new BranchState(flow, this));
            });
          branch.CreatePathBranches(path, index + 2);
          // Clearing the position after the recursion leaves this state represented only by its
          // children.
          _currentObject = null;
        }
        else
        {
          // Create new flat child structure with only the branch path
          var flow = (Flow) path[index + 1];
          // Any other gateway on the path is a join FindNameRec let through: the finished
          // section's children are dropped and the parent continues the path, so a parent must
          // exist here.
          _parent._childBranches = new List<BranchState>();
          _parent.CreatePathBranches(path, index + 2);
        }
      }

      /// <summary>
      /// Advances the state by one event name and reports whether the model allows it. The state's
      /// own position is tried first, then each child in list order, and the first child that
      /// matches takes the event; the child created for a fork's matched flow comes first in that
      /// list.
      /// </summary>
      internal bool Match(string name)
      {
        // On a flow, the named task must be reachable from the flow's target.
        var flow = CurrentFlow;
        if (flow != null)
        {
          Node node = flow.To;
          IList<ModelObject> path = FindNameRec(node, name);
          if (path != null)
          {
            CreatePathBranches(path);
            return true;
          }
        }
        else
        {
          var node = CurrentNode;
          if (node != null)
          {
            if (node.Type == NodeType.Task)
            {
              // Check for looping behavior
              if (((Task) node).LoopingBehavior != null && node.Name.Equals(name))
              {
                _traversedCount++;
                // Do nothing on the same node (= self referring task recursion)
                return true;
              }

              // After a task the next task must be reachable through its outgoing flows; the
              // search runs on the parent so a join met on the way is checked against this branch
              // and its siblings.
              var path = node.OutgoingFlows.Values.Select(
                  outgoingFlow => (_parent ?? this).FindNameRec(outgoingFlow.To, name)).FirstOrDefault(p => p != null);
              if (path != null)
              {
                CreatePathBranches(path);
                return true;
              }
            }
            else if (node.Type == NodeType.Gateway)
            {
              // A gateway position is set only by OnChildBranchTraversed after its merged branches
              // finished, so the children are discarded and the path is replayed from index 2,
              // past this gateway and its outgoing flow.
              IList<ModelObject> path = FindNameRec(node, name);
              if (path != null)
              {
                _childBranches = new List<BranchState>();
                CreatePathBranches(path, 2);
                return true;
              }
            }
          }
        }

        // When the own position gives no match, the event may belong to any open branch below.
        if (_childBranches != null)
        {
          foreach (BranchState branch in _childBranches)
          {
            if (branch.Match(name))
            {
              return true;
            }
          }
        }

        return false;
      }
    }

    #endregion

    #region ICalcObject Members

    public Guid Id;

    /// <summary>
    /// Orders models by Id; anything that is not a DesignModel, including null, sorts as -1.
    /// </summary>
    public int CompareTo(object obj)
    {
      var designModel = obj as DesignModel;
      return designModel == null ? -1 : Id.CompareTo(designModel.Id);
    }

    public string CalcId => string.Format("DesignModel:{0}", Id);

    public EventLog EventLogInstance { get; set; }

    #endregion

    #region Enums

    public enum BranchType
    {
      Undefined = 0,
      Fork,
      Join
    }

    public enum NodeType
    {
      Undefined = 0,
      Event = 1,
      Task = 3,
      Gateway = 4
    }

    public enum ModelObjectType
    {
      Undefined = 0,
      Node = 1,
      Flow = 2
    }

    public enum EventType
    {
      Undefined = 0,
      Start = 1,
      End = 2,
      IntermediateThrow = 3
    }

    public enum FlowType
    {
      Undefined = 0,
      SequenceFlow = 1
    }

    public enum GatewayType
    {
      Undefined = 0,
      Parallel = 1,
      Exclusive = 2,
      Inclusive = 3,
      Complex = 4,
      EventBased = 5
    }

    public enum TaskType
    {
      Undefined = 0,
      Task = 1,
      Send = 2,
      Receive = 3,
      User = 4,
      Manual = 5,
      BusinessRule = 6,
      Service = 7,
      Script = 8,
      CallActivity = 9,
      SubProcess = 10
    }

    public enum LoopType
    {
      Undefined = 0,
      StandardLoopCharacteristics = 1,
      MultiInstanceLoopCharacteristics = 2,
      MultiInstanceSequentialLoopCharacteristics = 3
    }

    /// <summary>
    /// AnalyzeConformanceAsArray emits these as integers, so InvalidEventType is 1, NotCompleted 2
    /// and InvalidStateChange 3.
    /// </summary>
    public enum NonConformanceReason
    {
      Undefined = 0,
      InvalidEventType = 1,
      NotCompleted,
      InvalidStateChange
    }

    #endregion

    // ReSharper disable once MemberCanBePrivate.Global
    public readonly static XNamespace BpmModelNamespace = "http://www.omg.org/spec/BPMN/20100524/MODEL";

    // ReSharper disable once CollectionNeverQueried.Global
    public IDictionary<string, Node> Nodes = new Dictionary<string, Node>();
    // ReSharper disable once CollectionNeverQueried.Global
    public IDictionary<string, Flow> Flows = new Dictionary<string, Flow>();
    /// <summary>
    /// Trimmed, non-empty names of every node kind, not only tasks; used to find event type names
    /// the model does not contain.
    /// </summary>
    public HashSet<string> NodeNames = new HashSet<string>();
    /// <summary>
    /// Each start event is a separate candidate starting point for replay.
    /// </summary>
    public IList<Event> StartEvents = new List<Event>();
    // ReSharper disable once CollectionNeverQueried.Global
    public IList<Event> EndEvents = new List<Event>();

    /// <summary>
    /// Private so a model is obtained only through CreateFromXml, which parses and validates it.
    /// </summary>
    private DesignModel(EventLog eventLog)
    {
      // A fresh Guid gives each model its own Id and calc id, even when built from the same XML.
      Id = Guid.NewGuid();
      EventLogInstance = eventLog;
    }

    public override string ToString()
    {
      return CalcId ?? "";
    }

    // ReSharper disable once UnusedMember.Global
    /// <summary>
    /// Hash code of the BPMN XML the model was read from; conformance results are cached under it.
    /// </summary>
    public string ModelXmlStringHashCodeString { get; private set; }

    /// <summary>
    /// Parsing must run before Validate, which reads the start and end events collected while
    /// parsing; both throw on an unsupported or invalid model.
    /// </summary>
    public static DesignModel CreateFromXml(EventLog eventLog, string serializedModel)
    {
      var model = new DesignModel(eventLog);
      model.ReadFromXml(serializedModel);
      model.Validate();
      return model;
    }

    private void Validate()
    {
      if (!StartEvents.Any())
      {
        throw UnsupportedOperation.Make("Conformance model created without any start events!", "Unsupported operation.");
      }

      // ReSharper disable once PossibleNullReferenceException
      if (StartEvents.Any(se => se.OutgoingFlows.Count != 1))
      {
        // Replay begins on the single outgoing flow of a start event, so zero or several outgoing
        // flows are rejected.
        throw UnsupportedOperation.Make("Conformance model created with start event having no outgoing connections or more than one outgoing connection!", "Unsupported operation.");
      }
      
      if (!EndEvents.Any())
      {
        throw UnsupportedOperation.Make("Conformance model created without any end events!", "Unsupported operation.");
      }

      // ReSharper disable once PossibleNullReferenceException
      if (!EndEvents.All(se => se.IncomingFlows.Any()))
      {
        // An end event with no incoming flow could never be reached.
        throw UnsupportedOperation.Make("Conformance model created with end event having no incoming connections!", "Unsupported operation.");
      }
    }

    /// <summary>
    /// Element names are matched in the BPMN model namespace; every process found adds to the same
    /// node and flow dictionaries.
    /// </summary>
    private void ReadFromXml(string xmlModelString)
    {
      // Formatted with invariant culture so the string does not depend on the current culture.
      ModelXmlStringHashCodeString = xmlModelString.GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture);
      IEnumerable<XElement> processElems = XDocument.Parse(xmlModelString)
                                                    .Descendants(BpmModelNamespace + "process");
      foreach (var processElem in processElems)
      {
        // Flows are only collected here and created after all of the process's elements, so a flow
        // may refer to a node declared after it.
        var connections = new List<Tuple<FlowType, XElement>>();
        foreach (var element in processElem.Elements())
        {
          var localName = element.Name.LocalName;
          switch (localName)
          {
            case "sequenceFlow":
              connections.Add(new Tuple<FlowType, XElement>(FlowType.SequenceFlow, element));
              break;
            case "startEvent":
              CreateEvent(EventType.Start, element);
              break;
            case "intermediateThrowEvent":
              throw UnsupportedOperation.Make("Unsupported BPMN node type: " + localName,
                                              "Unsupported operation.");
            case "endEvent":
              CreateEvent(EventType.End, element);
              break;
            case "task":
              CreateTask(TaskType.Task, element);
              break;
            case "sendTask":
              CreateTask(TaskType.Send, element);
              break;
            case "receiveTask":
              CreateTask(TaskType.Receive, element);
              break;
            case "userTask":
              CreateTask(TaskType.User, element);
              break;
            case "manualTask":
              CreateTask(TaskType.Manual, element);
              break;
            case "businessRuleTask":
              CreateTask(TaskType.BusinessRule, element);
              break;
            case "serviceTask":
              CreateTask(TaskType.Service, element);
              break;
            case "scriptTask":
              CreateTask(TaskType.Script, element);
              break;
            case "callActivity":
              CreateTask(TaskType.CallActivity, element);
              break;
            case "subProcess":
              throw UnsupportedOperation.Make("Unsupported BPMN node type: " + localName,
                                              "Unsupported operation.");
            case "parallelGateway":
              CreateGateway(GatewayType.Parallel, element);
              break;
            case "exclusiveGateway":
              CreateGateway(GatewayType.Exclusive, element);
              break;
            case "inclusiveGateway":
              CreateGateway(GatewayType.Inclusive, element);
              break;
            case "complexGateway":
              throw UnsupportedOperation.Make("Unsupported BPMN node type: " + localName,
                                              "Unsupported operation.");
            case "eventBasedGateway":
              throw UnsupportedOperation.Make("Unsupported BPMN node type: " + localName,
                                              "Unsupported operation.");
            default:
              // Unknown elements are skipped; a flow referring to one then fails in CreateFlow
              // because its id is not in Nodes.
              Log.WriteLogEntry("Provided BPMN model contains an unknown BPMN element type: " + localName, ErrorCode.OK);
              break;
          }
        }
        connections.Each(item => CreateFlow(item.Item1, item.Item2));
      }
    }

    /// <summary>
    /// A missing sourceRef, targetRef or id attribute makes First throw InvalidOperationException,
    /// and an unknown node id makes the Nodes indexer throw KeyNotFoundException.
    /// </summary>
    private void CreateFlow(FlowType type, XElement element)
    {
      Node from = Nodes[element.Attributes("sourceRef").First().Value],
           to = Nodes[element.Attributes("targetRef").First().Value];
      var flow = new Flow
      {
        EventLogInstance = EventLogInstance,
        Type = type,
        Id = element.Attributes("id").First().Value,
        From = from,
        To = to
      };
      // Entries are written by id on both nodes and in Flows, so a repeated flow id replaces the
      // earlier flow.
      from.OutgoingFlows[flow.Id] = flow;
      to.IncomingFlows[flow.Id] = flow;
      Flows[flow.Id] = flow;
    }

    /// <summary>
    /// Registers a node under its id, replacing any node with the same id; a missing or blank name
    /// leaves Name null or empty and keeps it out of NodeNames.
    /// </summary>
    private Node OnNodeCreated(Node node, XElement element)
    {
      var attrs = element.Attributes("name").ToArray();
      if (attrs.Any())
      {
        node.Name = attrs.First().Value.Trim();
      }

      Nodes[node.Id] = node;

      if (!string.IsNullOrEmpty(node.Name))
      {
        NodeNames.Add(node.Name);
      }

      return node;
    }

    private void CreateEvent(EventType type, XElement element)
    {
      Node node = OnNodeCreated(new Event
      {
        EventLogInstance = EventLogInstance,
        Id = element.Attributes("id").First().Value,
        EventType = type
      }, element);

      if (type == EventType.Start)
      {
        // Start and end events are also listed separately for Validate and for choosing replay
        // starting points.
        StartEvents.Add((Event)node);
      }

      if (type == EventType.End)
      {
        EndEvents.Add((Event)node);
      }
    }

    private void CreateGateway(GatewayType type, XElement element)
    {
      OnNodeCreated(new Gateway
      {
        EventLogInstance = EventLogInstance,
        Id = element.Attributes("id").First().Value,
        GatewayType = type
      }, element);
    }

    private void CreateTask(TaskType type, XElement element)
    {
      // Standard loop characteristics take precedence; otherwise multi-instance characteristics
      // anywhere below the task give a multi-instance type, sequential when any isSequential
      // attribute reads as true, and a value Boolean parsing cannot read throws FormatException.
      LoopType? loopingBehavior = null;
      if (element.Descendants(BpmModelNamespace + "standardLoopCharacteristics").Any())
      {
        loopingBehavior = LoopType.StandardLoopCharacteristics;
      }
      else
      {
        var multiInstanceLoopCharacteristics =
          element.Descendants(BpmModelNamespace + "multiInstanceLoopCharacteristics").ToArray();
        if (multiInstanceLoopCharacteristics.Any())
        {
          var isSequential = multiInstanceLoopCharacteristics.Attributes("isSequential").ToArray();
          if (isSequential.Any())
          {
            loopingBehavior = isSequential.Any(sa => Convert.ToBoolean(sa.Value, CultureInfo.InvariantCulture))
              ? LoopType.MultiInstanceSequentialLoopCharacteristics
              : LoopType.MultiInstanceLoopCharacteristics;
          }
          else
          {
            loopingBehavior = LoopType.MultiInstanceLoopCharacteristics;
          }
        }
      }

      OnNodeCreated(new Task
      {
        EventLogInstance = EventLogInstance,
        Id = element.Attributes("id").First().Value,
        LoopingBehavior = loopingBehavior,
        TaskType = type
      }, element);
    }

    // ReSharper disable once UnusedMember.Global
    public bool IsConformant(EventLog.Case cas, Dictionary<string, string> parameters = null)
    {
      // Conformance is decided per variation, looked up through the case's event log by its
      // VariationId.
      IVariation variation = cas.EventLogInstance.Variations[cas.VariationId];

      return IsConformant(variation, parameters);
    }

    public bool IsConformant(IVariation variation, Dictionary<string, string> parameters = null)
    {
      // No reasons dictionary is passed, so AddReason records nothing and only the result is
      // computed.
      return CheckInvalidPath(variation, parameters);
    }

    // ReSharper disable once UnusedMember.Global
    public object AnalyzeConformanceAsArray(EventLog.Case cas, Dictionary<string, string> parameters = null)
    {
      IVariation variation = cas.EventLogInstance.Variations[cas.VariationId];

      return AnalyzeConformanceAsArray(variation, parameters);
    }

    public IDictionary<NonConformanceReason, IList<IList<object>>> AnalyzeConformance(IVariation variation,
      Dictionary<string, string> parameters = null)
    {
      // Empty for a conformant variation; otherwise it holds the reasons found for the last start
      // event tried.
      var reasons = new Dictionary<NonConformanceReason, IList<IList<object>>>();
      CheckInvalidPath(variation, parameters, reasons);
      return reasons;
    }

    public object AnalyzeConformanceAsArray(IVariation variation, Dictionary<string, string> parameters = null)
    {
      // Each reason becomes one flat array of its code followed by the details of each entry,
      // ordered by code; with one start event and path A, X where X is not in the model, the
      // result is [[1,"X"],[3,1,"A","X"]].
      IDictionary<NonConformanceReason, IList<IList<object>>> analyzeConformance =
        AnalyzeConformance(variation, parameters);
      if (!analyzeConformance.Any())
      {
        return null;
      }

      // ReSharper disable once CoVariantArrayConversion
      return analyzeConformance.Select(reasons => reasons.Value.SelectMany(
        (IList<object> infos) => (new object[] { (int)reasons.Key }).Concat(infos).ToArray()).ToArray())
        .OrderBy(item => item[0]).ToArray();
    }

    /// <summary>
    /// A null target turns recording off; entries without details are stored as empty arrays so
    /// each still yields its code in the flattened output.
    /// </summary>
    private static void AddReason(Dictionary<NonConformanceReason, IList<IList<object>>> to,
      NonConformanceReason reasonType, IList<object> additionalInfo = null)
    {
      if (to == null)
      {
        return;
      }

      if (!to.TryGetValue(reasonType, out var list))
      {
        list = new List<IList<object>>();
        to[reasonType] = list;
      }

      list.Add(additionalInfo ?? new object[0]);
    }

    private bool CheckInvalidPath(IVariation @var, Dictionary<string, string> parameters = null,
      Dictionary<NonConformanceReason, IList<IList<object>>> reasons = null)
    {
      var eventLog = @var.EventLogInstance;
      bool ignoreMissingInModel = (parameters.GetParameterValueAsBool("IgnoreEventTypesMissingInModel", false));
      bool ignoreIncompleteCases = (parameters.GetParameterValueAsBool("IgnoreIncompleteCases", false));
      // Event type names are trimmed to compare with the trimmed node names.
      var path = @var.EventTypeIds.Select(item => eventLog.EventTypes[item].Name.Trim()).ToArray();

      // Start events are tried in order until one replays the whole path; reasons are cleared
      // before each attempt, so they describe only the last one tried, and a successful attempt
      // adds none.
      bool anyValid = StartEvents.Any(
        se =>
        {
          reasons?.Clear();
          return CheckPathFrom(se, path, ignoreMissingInModel, ignoreIncompleteCases, reasons);
        });

      // Unknown names are reported once each, independent of which start event was tried, unless
      // they are being ignored.
      if (!ignoreMissingInModel && reasons != null && !path.All(NodeNames.Contains))
      {
        var unknownEtInModel = path.Where(etName => !NodeNames.Contains(etName)).Distinct().Cast<object>().ToList();
        AddReason(reasons, NonConformanceReason.InvalidEventType, unknownEtInModel);
      }

      return anyValid;
    }

    private bool CheckPathFrom(Event startEvent, string[] path, bool ignoreMissingInModel, bool ignoreIncompleteCases,
      Dictionary<NonConformanceReason, IList<IList<object>>> reasons)
    {
      // Each attempt starts from a fresh state on the start event's first outgoing flow, which
      // Validate ensures is its only one.
      var state = new BranchState(startEvent.OutgoingFlows.Values.Cast<ModelObject>().First());
      string lastName = null;
      for (var index = 0; index < path.Length; index++)
      {
        var etName = path[index];
        // Skipped names do not update lastName, but reported indexes still count them.
        if (ignoreMissingInModel && !NodeNames.Contains(etName))
        {
          continue;
        }

        // The first name the state cannot take ends the attempt; the reason records its index, the
        // last accepted name (null for the first) and the rejected name.
        if (!state.Match(etName))
        {
          AddReason(reasons, NonConformanceReason.InvalidStateChange, new object[] { index, lastName, etName });
          return false;
        }

        lastName = etName;
      }

      // After the last name the whole state must reach an end event without further tasks; with an
      // empty path this is decided from the start flow alone, so a start event wired straight to
      // an end event conforms.
      if (!ignoreIncompleteCases && !state.IsInValidEndState)
      {
        AddReason(reasons, NonConformanceReason.NotCompleted);
        return false;
      }

      return true;
    }
  }
}
