using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Serialization;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
  /// <summary>
  /// FilterRule presents an entry in the FilterRules-collection of the parent view.
  /// </summary>
  [DataContract(Namespace = "http://www.selvano.example/ns/")]
  public class FilterRule : PayloadObject, IRowDataObject
  {
    #region class ExpressionType
    /// <summary>
    /// Defines filter rule types. Serializable attribute is required so that
    /// EnumConverter can handle .NET datatypes properly.
    /// </summary>
    [Serializable]
    public enum ExpressionType
    {
      /// <summary>
      /// Include event types.
      /// </summary>
      IncludeEventTypes = 0,
      /// <summary>
      /// Exclude event types.
      /// </summary>
      ExcludeEventTypes = 1,
      /// <summary>
      /// Include cases.
      /// </summary>
      IncludeCases = 2,
      /// <summary>
      /// Exclude cases.
      /// </summary>
      ExcludeCases = 3,
      /// <summary>
      /// Include variations.
      /// </summary>
      IncludeVariations = 4,
      /// <summary>
      /// Exclude variations.
      /// </summary>
      ExcludeVariations = 5,
      /// <summary>
      /// Set hidden.
      /// </summary>
      SetHidden = 6,
      /// <summary>
      /// Union.
      /// </summary>
      Union = 7,
      /// <summary>
      /// Intersection.
      /// </summary>
      Intersection = 8,
      /// <summary>
      /// Clear filters.
      /// </summary>
      ClearFilters = 9,
      /// <summary>
      /// Negate.
      /// </summary>
      Negate = 10,
      /// <summary>
      /// Include case attributes
      /// </summary>
      IncludeCaseAttributes = 11,
      /// <summary>
      /// Exclude case attributes
      /// </summary>
      ExcludeCaseAttributes = 12,
      /// <summary>
      /// Include event attributes
      /// </summary>
      IncludeEventAttributes = 13,
      /// <summary>
      /// Exclude event attributes
      /// </summary>
      ExcludeEventAttributes = 14
    }
    #endregion class ExpressionType

    #region FlagsType enum
    [Serializable]
    protected enum FlagsType
    {
      None = 0,
      AllFlags = None
    }
    #endregion FlagsType enum

    #region Private fields
    private FilterRule parent;
    private Dictionary<string, string> settings;
    /// <summary>
    /// Private field for Selection, for caching purposes.
    /// </summary>
    private ObjectSelection selection;
    #endregion Private fields

    #region Public properties
    /// <summary>
    /// Version. This is increased when structural changes occur.
    /// The default version of the FilterRule class corresponds with version 1.
    /// </summary>
    [DataMember]
    public int Version { get; private set; }

    /// <summary>
    /// Object ID. Null if the object is not yet in the database.
    /// </summary>
    [DataMember]
    public long? Id { get; set; }

    /// <summary>
    /// Model and view ID. ModelId is null if the object is not yet in the database.
    /// </summary>
    [DataMember]
    public ModelViewId ModelViewId { get; set; }

    /// <summary>
    /// Convenience property for getting the model ID.
    /// </summary>
    public long? ModelId => ModelViewId?.ModelId;

    /// <summary>
    /// Convenience property for getting the view ID.
    /// </summary>
    public long? ViewId
    {
      get { return ModelViewId?.ViewId; }
      private set { ModelViewId.ViewId = value; }
    }

    /// <summary>
    /// Parent ID. Null if this filter rule is not nested.
    /// </summary>
    [DataMember]
    public long? ParentId { get; set; }

    /// <summary>
    /// Order attribute specifying in what order (among all the filter rules in the same
    /// view) should the filter rules be evaluated.
    /// </summary>
    [DataMember]
    public int? Order { get; set; }

    /// <summary>
    /// Creation date.
    /// </summary>
    [DataMember]
    public DateTime CreatedDate { get; private set; }

    /// <summary>
    /// ID of the user who created this expression.
    /// </summary>
    [DataMember]
    public int CreatedByUserId { get; private set; }

    /// <summary>
    /// Username of the user who created this expression.
    /// </summary>
    public string CreatedBy => GetIdAsString(typeof(User), CreatedByUserId);

    /// <summary>
    /// ID of filter rule that this is inherited from. Null if this filter rule has not been inherited.
    /// </summary>
    [DataMember]
    public long? InheritedFromId { get; set; }

    /// <summary>
    /// ID of view that this is inherited from. Null if this filter rule has not been inherited.
    /// </summary>
    [DataMember]
    public long? InheritedFromViewId { get; set; }

    /// <summary>
    /// Name of view that this is inherited from. "(unavailable)" if the view does not exist.
    /// </summary>
    public string InheritedFromViewName =>
      (InheritedFromViewId != null || InheritedFromId == null
        ? ViewCache.Instance.Get(InheritedFromViewId != null
          ? ModelViewId.ReplaceViewId(InheritedFromViewId)
          : ModelViewId)
        : null)?.Name ?? "(unavailable)";

    /// <summary>
    /// View description that this is inherited from. Null if the view does not exist.
    /// </summary>
    public string InheritedFromViewDescription =>
      (InheritedFromViewId != null || InheritedFromId == null
        ? ViewCache.Instance.Get(InheritedFromViewId != null
          ? ModelViewId.ReplaceViewId(InheritedFromViewId)
          : ModelViewId)
        : null)?.Description;

    /// <summary>
    /// Flags attribute.
    /// </summary>
    [DataMember]
    public int IntFlags { get; private set; }
    /// <summary>
    /// FlagsType only defines None, so every flags value other than 0 has no named member.
    /// </summary>
    private FlagsType Flags { get => (FlagsType)IntFlags; set => IntFlags = (int)value; }

    /// <summary>
    /// Whether this filter rule has been inherited
    /// </summary>
    public bool IsInherited => InheritedFromId != null;

    /// <summary>
    /// Filter rule type.
    /// </summary>
    [DataMember]
    public int IntType { get; private set; }
    private ExpressionType Type => (ExpressionType)IntType;

    /// <summary>
    /// Textual description of the filter rule type.
    /// </summary>
    public string TypeName => !IntType.IsInEnum<ExpressionType>() ? "Unknown" : Type.ToString();

    /// <summary>
    /// Either <see cref="AnalysisType"/> or null if unspecified.
    /// </summary>
    [DataMember]
    public int? SourceAnalysisType { get; private set; }

    /// <summary>
    /// Textual description of the source analysis type
    /// </summary>
    public string SourceAnalysisTypeName => SourceAnalysisType.HasValue && SourceAnalysisType.Value.IsInEnum<AnalysisType>() ?
      ((AnalysisType)SourceAnalysisType.Value).ToString() :
      "Undefined";

    /// <summary>
    /// Child rules.
    /// </summary>
    [DataMember]
    public ICollection<FilterRule> Children { get; private set; }

    /// <summary>
    /// All children in recursive manner in hierarchical order
    /// </summary>
    public IEnumerable<FilterRule> AllChildExpressions => Children?.SelectMany(item => (new[] { item }).Concat(item.AllChildExpressions)) 
                                                          ?? Enumerable.Empty<FilterRule>();
    /// <summary>
    /// Parameters for filtering. These are effectively the parameters used for serializing
    /// <see cref="ObjectSelection"/> instance.
    /// </summary>
    [DataMember]
    public IDictionary<string, string> Settings
    {
      get
      {
        return settings ?? (settings = new Dictionary<string, string>());
      }
      // Only keys accepted by this rule type or by ObjectSelection are kept; others are dropped
      // silently. Null gives an empty dictionary.
      set
      {
        settings = value?.Where(item => IsValidKey(item.Key)
                                        || ObjectSelection.IsValidKey(item.Key, true, false, true))
                        .ToDictionary(key => key.Key, val => val.Value)
                   ?? new Dictionary<string, string>();
      }
    }

    /// <summary>
    /// Selection for the expression.
    /// </summary>
    public ObjectSelection Selection
    {
      // The selection is built lazily from Settings and cached, so later direct Settings changes
      // are not reflected in an already created selection.
      get => selection ?? (selection = new ObjectSelection(Settings));
      set
      {
        // Setting null only clears the cache; the selection keys remain in Settings and the next
        // read rebuilds the selection from them.
        selection = value;
        if (selection != null)
        {
          // The old selection keys are removed first so keys absent from the new selection do not
          // stay behind.
          ObjectSelection.RemoveSelection(Settings);
          selection.CopyTo(Settings);
        }
      }
    }

    /// <summary>
    /// Short textual description of the rule.
    /// PrettyExpressionParameters acts as a cache variable. If the value is null, it is generated.
    /// </summary>
    public string PrettyExpressionParameters
    {
      get => GetPayloadAttribute("PrettyRule", null);
      set => SetPayloadAttribute("PrettyRule", value);
    }

    /// <summary>
    /// Long textual description of the rule.
    /// AllPrettyExpressionParameters acts as a cache variable. If the value is null, it is generated.
    /// </summary>
    public string AllPrettyExpressionParameters
    {
      get => GetPayloadAttribute("AllPrettyParameters", null);
      set => SetPayloadAttribute("AllPrettyParameters", value);
    }

    /// <summary>
    /// Whether the object is already in the database.
    /// </summary>
    public bool IsInDatabase => Id != null;

    /// <summary>
    /// Returns false if the filter rule is created with server side which has newer version than this client
    /// </summary>
    public bool IsValid => GetType() != typeof(FilterRule) && Version <= 1
                                                           && (Children == null ||
                                                               Children.All(item => item.IsValid));

    /// <summary>
    /// How deep in a hierarchy this expression is. 
    /// </summary>
    public int ExpressionHierarchyDepth => parent == null ? 0 : parent.ExpressionHierarchyDepth + 1;

    /// <summary>
    /// Rows are ordered by id, not by the evaluation order.
    /// </summary>
    object IRowDataObject.Order => Id;

    /// <summary>
    /// Optional converter for turning object ids into names.
    /// </summary>
    public Func<Type, long, string> NameConverter { get; set; }

    /// <summary>
    /// Returns true if event granularity should be checked first before attributes.
    /// </summary>
    public bool UsesEventGranularityFiltering => IsEventGranularityUsedForFiltering();

    #endregion Public properties

    #region Constructors
    /// <summary>
    /// Construct a filter rule. This is used internally and by the reader.
    /// </summary>
    /// <param name="type">Filter rule type.</param>
    /// <param name="id">Object ID. Null if the object is not yet in the database.</param>
    /// <param name="ids">Model and view ID.</param>
    /// <param name="parentId">Parent ID. Null if the filter rule is not nested.</param>
    /// <param name="order">Order attribute specifying in what order should the filter rules be evaluated.</param>
    /// <param name="flags">Flags attribute.</param>
    /// <param name="createdDate">Creation date.</param>
    /// <param name="createdByUserId">ID of the user who created this object.</param>
    /// <param name="sourceAnalysisType">The analysis that generated this rule if any. Either <see cref="AnalysisType"/> or null if unspecified</param>
    /// <param name="inheritedFromId">ID of filter rule that this is inherited from. Null if this has not been inherited.</param>
    /// <param name="inheritedFromViewId">ID of view that this is inherited from. Null if this has not been inherited.</param>
    protected FilterRule(int type, long? id, ModelViewId ids, long? parentId, int? order, int flags,
      DateTime createdDate, int createdByUserId, int? sourceAnalysisType, long? inheritedFromId = null, long? inheritedFromViewId = null)
    {
      Version = 1;
      ModelViewId = ids;
      Id = id;
      ParentId = parentId;
      Order = order;
      CreatedDate = createdDate;
      CreatedByUserId = createdByUserId;
      IntFlags = flags;
      IntType = type;
      SourceAnalysisType = sourceAnalysisType;
      InheritedFromId = inheritedFromId;
      InheritedFromViewId = inheritedFromViewId;
      Settings = new Dictionary<string, string>();
    }

    /// <summary>
    /// For database upgrades and copying operations
    /// </summary>
    protected FilterRule(ICoreInterface core, FilterRule copyFrom, long? parentId, bool copyId)
    {
      // No copying from newer server which this client does not support
      if (!copyFrom.IsValid)
      {
        throw UnsupportedOperation.Make("Unable to copy filter rule created with a server having newer version.");
      }

      Version = 1;
      Id = copyId ? copyFrom.Id : null;
      // The model and view id is copied rather than shared, so changing the copy's view does not
      // touch the source rule.
      ModelViewId = copyFrom.ModelViewId.MakeCopy() as ModelViewId;
      ParentId = parentId;
      Order = copyFrom.Order;
      CreatedDate = copyFrom.CreatedDate;
      // The copy is owned by the current session user, not by the creator of the source rule.
      CreatedByUserId = core.SessionManager.CurrentUserId;
      IntFlags = copyFrom.IntFlags;
      IntType = copyFrom.IntType;
      SourceAnalysisType = copyFrom.SourceAnalysisType;
      // The inheritance link points to the first rule in the chain: when the source is itself
      // inherited its origin is kept, otherwise the source's own id is used.
      InheritedFromId = copyFrom.InheritedFromId != null ? copyFrom.InheritedFromId : copyFrom.Id;
      InheritedFromViewId = copyFrom.InheritedFromViewId != null ? copyFrom.InheritedFromViewId : copyFrom.ViewId;
      Settings = new Dictionary<string, string>(copyFrom.Settings);
      if (copyFrom.Children != null)
      {
        foreach (var child in copyFrom.Children)
        {
          // Each child is copied without a parent id and AddChild then sets its parent, model and
          // view ids and an order from its position, starting at 1.
          AddChild(child.MakeCopy(core, null, copyId));
        }
      }

    }
    #endregion Constructors

    #region Public methods
    /// <summary>
    /// Creates the right type of FilterRule based on expression type.
    /// </summary>
    /// <param name="version">Version of data</param>
    /// <param name="type">Integer corresponding to an ExpressionType.</param>
    /// <param name="id">Unique id. Null if this rule is not in the database.</param>
    /// <param name="parentId">Parent id. Null if this rule is not nested.</param>
    /// <param name="order">Order attribute specifying in what order should the filter rules be evaluated.</param>
    /// <returns>Expression</returns>
    public static FilterRule CreateExpression(int version, int type, long? id, ModelViewId ids, long? parentId,
      int? order, int flags, DateTime createdDate, int createdByUserId, int? sourceAnalysisType, long? inheritedFromId = null, long? inheritedFromViewId = null)
    {
      FilterRule result = null;
      switch (type)
      {
        case (int)ExpressionType.IncludeEventTypes:
          result = new IncludeEventTypesExpression(id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType);
          break;
        case (int)ExpressionType.ExcludeEventTypes:
          result = new ExcludeEventTypesExpression(id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType);
          break;
        case (int)ExpressionType.IncludeCases:
          result = new IncludeCasesExpression(id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType);
          break;
        case (int)ExpressionType.ExcludeCases:
          result = new ExcludeCasesExpression(id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType);
          break;
        case (int)ExpressionType.IncludeVariations:
          result = new IncludeVariationsExpression(id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType);
          break;
        case (int)ExpressionType.ExcludeVariations:
          result = new ExcludeVariationsExpression(id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType);
          break;
        case (int)ExpressionType.SetHidden:
          // A SetHidden rule made here always targets all objects.
          result = new SetHiddenExpression(id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType, (int)ExpressionType.SetHidden)
          {
            TargetToAll = true
          };
          break;
        case (int)ExpressionType.ClearFilters:
          result = new ClearFiltersExpression(id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType);
          break;
        case (int)ExpressionType.Union:
          result = new UnionExpression(id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType);
          break;
        case (int)ExpressionType.Intersection:
          result = new IntersectionExpression(id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType);
          break;
        case (int)ExpressionType.Negate:
          // A negation made here always targets both cases and variations.
          result = new NegationExpression(id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType)
          {
            TargetToCases = true,
            TargetToVariations = true
          };
          break;
        case (int)ExpressionType.IncludeCaseAttributes:
          result = new IncludeCaseAttributesExpression(id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType);
          break;
        case (int)ExpressionType.ExcludeCaseAttributes:
          result = new ExcludeCaseAttributesExpression(id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType);
          break;
        case (int)ExpressionType.IncludeEventAttributes:
          result = new IncludeEventAttributesExpression(id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType);
          break;
        case (int)ExpressionType.ExcludeEventAttributes:
          result = new ExcludeEventAttributesExpression(id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType);
          break;
        default:
          // Unknown type numbers produce a plain FilterRule; IsValid is false for it, so it cannot
          // be copied or written to the database.
          result = new FilterRule(type, id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType);
          break;
      }
      // Version and the inheritance ids are set here because the type constructors called above do
      // not receive them.
      result.Version = version;
      result.InheritedFromId = inheritedFromId;
      result.InheritedFromViewId = inheritedFromViewId;

      return result;
    }

    /// <summary>
    /// Create a copy of the parsed rule.
    /// </summary>
    /// <returns>Rule.</returns>
    /// <param name="rule">Rule.</param>
    /// <param name="parent">Parent of this rule. Can be null.</param>
    public static FilterRule CreateFromServiceObject(Service.Client.ServiceReference.FilterRule rule,
                                                     FilterRule parent = null)
    {
      var result = CreateExpression(rule.Version, rule.IntType, rule.Id, rule.ModelViewId, rule.ParentId, rule.Order,
        rule.IntFlags, rule.CreatedDate, rule.CreatedByUserId, rule.SourceAnalysisType, rule.InheritedFromId, rule.InheritedFromViewId);
      if (parent != null)
      {
        result.parent = parent;
      }

      // Children are always a list after this, empty when the service object has none, so later
      // code never sees null here.
      result.Children = rule.Children != null
              ? rule.Children.Select(item => CreateFromServiceObject(item, result)).ToList()
              : Enumerable.Empty<FilterRule>().ToList();
      // The settings field is assigned directly, bypassing the setter's key filtering, so all keys
      // from the service object are kept.
      result.settings = new Dictionary<string, string>(rule.Settings);
      result.CopyPayloadFrom(rule.Payload);

      return result;
    }

    /// <summary>
    /// Create a rule from the current row given by the sql reader.
    /// </summary>
    /// <returns>Filter rule of right type.</returns>
    /// <param name="reader">Reader.</param>
    public static FilterRule CreateFromDatabase(SqlDataStackReader reader)
    {
      // Note the order of these samples, must match exactly with the SQL statement of ViewFilterRulesQuery
      var version = reader.GetInt32Def(0);
      // Column order must match the SELECT of ViewFilterRulesQuery; every Get call advances to the
      // next column, so reordering these reads shifts every later value.
      var intType = reader.GetInt32();
      var id = reader.GetInt64();
      var modelId = reader.GetInt64();
      var viewId = reader.GetInt64();
      // Remaining reads in argument order: parent id, order, flags, created date (MinValue when
      // null), created by (0 when null), source analysis type, inherited-from id, inherited-from
      // view id.
      return CreateExpression(version, intType, id, new ModelViewId((long?)null, modelId, viewId), reader.GetNullableInt64(), reader.GetInt32(),
        reader.GetInt32Def(0), reader.GetDateTime(DateTime.MinValue), reader.GetInt32Def(0), reader.GetNullableInt32(), reader.GetNullableInt64(), reader.GetNullableInt64());
    }

    /// <summary>
    /// Create a copy of the current expression in form of a service object.
    /// </summary>
    /// <returns>Rule.</returns>
    /// <param name="rule">Rule.</param>
    protected Service.Client.ServiceReference.FilterRule CopyToServiceObject(Service.Client.ServiceReference.FilterRule rule)
    {
      rule.Version = Version;
      rule.Id = Id;
      rule.ModelViewId = ModelViewId.MakeCopy() as ModelViewId;
      rule.ParentId = ParentId;
      rule.Order = Order;
      rule.CreatedDate = CreatedDate;
      rule.CreatedByUserId = CreatedByUserId;
      rule.IntFlags = IntFlags;
      rule.IntType = IntType;
      rule.SourceAnalysisType = SourceAnalysisType;
      rule.InheritedFromId = InheritedFromId;
      rule.InheritedFromViewId = InheritedFromViewId;
      // An empty array is sent instead of null when the rule has no children.
      rule.Children = Children != null
        ? Children.Select(item => item.ToServiceObject()).ToArray() 
        : Enumerable.Empty<Service.Client.ServiceReference.FilterRule>().ToArray();
      rule.Settings = new Dictionary<string, string>(Settings);
      rule.Payload = CopyPayloadToDictionary();

      return rule;
    }

    /// <summary>
    /// Serialize the rule to cache key. This is not intended for humans to read
    /// </summary>
    public string ToCacheString()
    {
      // The whole string, including separators already written by the children, has every #
      // doubled; at each nesting level the separators double again, e.g. one # becomes ## one
      // level up and #### two levels up.
      return string.Format(
        "{0},{1}{2}",
        Type, 
        Selection.ToDictionary().ToStringWithEncodedContent(1024, true),
        string.Join("#", Children?.Select(child => child.ToCacheString()) ?? Enumerable.Empty<string>()))
        .Replace("#", "##"); // encode # to ## to distinguish real split character from encoded one
    }

    /// <summary>
    /// Create a copy of the current filter rule expression
    /// </summary>
    /// <returns>A copy of the expression.</returns>
    /// <param name="core">Core.</param>
    /// <param name="parentId">Parent id. Null if this is not nested in another filter rule.</param>
    /// <param name="copyId">If copying id.</param>
    public virtual FilterRule MakeCopy(ICoreInterface core, long? parentId = null, bool copyId = false)
    {
      return new FilterRule(core, this, parentId, copyId);
    }


    /// <summary>
    /// Returns a string description of the FilterRule
    /// </summary>
    public string ToString(SqlDatabaseOperation operation)
    {
      GeneratePrettyExpressionParameters(Translator.GetDefaultTranslator());
      return $"{TypeName} {PrettyExpressionParameters}";
    }

    /// <summary>
    /// Converts the FilterRule to a service object.
    /// </summary>
    /// <returns>Serialized filter rule</returns>
    public virtual Service.Client.ServiceReference.FilterRule ToServiceObject() => CopyToServiceObject(new Service.Client.ServiceReference.FilterRule());


    /// <summary>
    /// Returns descriptions of parameters for the filter rule.
    /// </summary>
    /// <param name="idConverterFunc">Converter for names. If null, default string representation is used.</param>
    protected virtual IDictionary<string, string> GetPrettyExpressionParameters(IDictionary<string, string> parameters, Translator translator, Func<Type, long, string> idConverterFunc = null)
    {
      return parameters;
    }

    /// <summary>
    /// Check if the key can be used as custom setting for this filter rule instance
    /// </summary>
    /// <param name="key">Key to check</param>
    /// <returns>True if valid key, false otherwise</returns>
    protected virtual bool IsValidKey(string key)
    {
      return false;
    }

    /// <summary>
    /// Add a setting to the filter rule. This is used as an extension point for allowing
    /// additional non-selection parameters for filter rules. Existing entries are
    /// overwritten if the key exists.
    /// </summary>
    /// <param name="key">Setting key.</param>
    /// <param name="value">Setting value.</param>
    public void AddSetting(string key, string value)
    {
      Settings[key] = value;
    }

    /// <summary>
    /// Export myself to an XmlTextWriter.
    /// </summary>
    /// <param name="xmlWriter">XML text writer to use.</param>
    public void ExportToXml(XmlWriter xmlWriter)
    {
      // Tag start
      xmlWriter.WriteStartElement("rule");
      // Attributes
      xmlWriter.WriteAttributeString("type", IntType.ToString(CultureInfo.InvariantCulture));
      xmlWriter.WriteAttributeString("version", Version.ToString(CultureInfo.InvariantCulture));
      // A rule without an id is written with id 0.
      xmlWriter.WriteAttributeString("id", (Id ?? 0).ToString(CultureInfo.InvariantCulture));
      if (Order != null)
        xmlWriter.WriteAttributeString("order", Order.Value.ToString(CultureInfo.InvariantCulture));
      if (ParentId != null)
        xmlWriter.WriteAttributeString("parentId", ParentId.Value.ToString(CultureInfo.InvariantCulture));
      if (InheritedFromId != null)
        xmlWriter.WriteAttributeString("inheritedFromId", InheritedFromId.Value.ToString(CultureInfo.InvariantCulture));
      xmlWriter.WriteAttributeString("createdByUserId", CreatedByUserId.ToString(CultureInfo.InvariantCulture));
      // The sortable "s" format has no time zone part, so the time kind is not kept on export.
      xmlWriter.WriteAttributeString("createdDate", CreatedDate.ToString("s"));
      xmlWriter.WriteAttributeString("flags", IntFlags.ToString(CultureInfo.InvariantCulture));
      if (SourceAnalysisType != null)
        xmlWriter.WriteAttributeString("sourceAnalysisType", SourceAnalysisType.Value.ToString(CultureInfo.InvariantCulture));
      if (Settings != null)
      {
        // Write settings
        xmlWriter.WriteStartElement("settings");
        // Reads the field directly; the Settings getter in the condition creates the dictionary
        // when it is null, so the condition is always true.
        settings.WriteToFlatXml(xmlWriter);
        xmlWriter.WriteEndElement();
      }
      if (Children != null)
      {
        // Child rules
        xmlWriter.WriteStartElement("children");
        foreach (var el in Children)
        {
          el.ExportToXml(xmlWriter);
        }
        xmlWriter.WriteEndElement();
      }
      // Tag end
      xmlWriter.WriteEndElement();
    }


    /// <summary>
    /// Creates a FilterRule from XML.
    /// </summary>
    /// <param name="core">Core.</param>
    /// <param name="reader">Reader.</param>
    /// <param name="modelId">We are importing 'to' this model.</param>
    /// <param name="viewId">We are importing 'to' this view.</param>
    /// <param name="importingFromOtherDatabase">Whether or not importing from another database</param>
    /// <returns>Filter rule.</returns>
    public static FilterRule CreateFromXml(ICoreInterface core, XmlTextReader reader, long modelId, long viewId,
      bool importingFromOtherDatabase)
    {
      var intType = Convert.ToInt32(reader.GetAttribute("type"));
      var version = Convert.ToInt32(reader.GetAttribute("version"));
      var createdByUserId = Convert.ToInt32(reader.GetAttribute("createdByUserId"));
      // The id from the file is only used as the view id passed to the children, not as this
      // rule's id; CreateExpression receives it as id though.
      var id = Convert.ToInt64(reader.GetAttribute("id"));
      var attributeParentId = reader.GetAttribute("parentId");
      var parentId = !string.IsNullOrEmpty(attributeParentId) ? (long?)Convert.ToInt64(attributeParentId) : null;
      var attributeInheritedFromId = reader.GetAttribute("inheritedFromId");
      var inheritedFromId = !string.IsNullOrEmpty(attributeInheritedFromId) ? (long?)Convert.ToInt64(attributeInheritedFromId) : null;
      var attributeInheritedFromViewId = reader.GetAttribute("inheritedFromViewId");
      var inheritedFromViewId = !string.IsNullOrEmpty(attributeInheritedFromViewId) ? (long?)Convert.ToInt64(attributeInheritedFromViewId) : null;
      var attributeOrder = reader.GetAttribute("order");
      var order = !string.IsNullOrEmpty(attributeOrder) ? (int?)Convert.ToInt32(attributeOrder) : null;
      var createdDate = Convert.ToDateTime(reader.GetAttribute("createdDate"), CultureInfo.InvariantCulture);
      var flags = Convert.ToInt32(reader.GetAttribute("flags"));
      var sourceAnalysisType = reader.GetAttribute("sourceAnalysisType");
      int? source = !string.IsNullOrEmpty(sourceAnalysisType) ? (int?)Convert.ToInt32(sourceAnalysisType) : null;
      // ReadToDescendant moves the reader onto the settings element; ReadFromFlatXml is expected
      // to leave it on the next element, which is checked for "children" below.
      var settings = reader.ReadToDescendant("settings")
        ? new Dictionary<string, string>().ReadFromFlatXml(reader)
        : null;
      var rule = CreateExpression(version, intType, id, new ModelViewId((long?)null, modelId, viewId), parentId, order, flags, createdDate,
        createdByUserId, source, inheritedFromId, inheritedFromViewId);
      // Settings go through the filtering setter, so keys unknown to this rule type are dropped on
      // import.
      rule.Settings = settings;
      if (reader.Name.Equals("children"))
      {
        // Read children
        if (reader.ReadToDescendant("rule"))
        {
          do
          {
            var child = CreateFromXml(core, reader, modelId, id, importingFromOtherDatabase);
            rule.AddChild(child);
          } while (reader.ReadToNextSibling("rule"));
        }
        // Moves the reader past the closing children element so the caller continues after this
        // rule.
        reader.Read(); // skip the "/children" tag
      }
      return rule;
    }

    /// <summary>
    /// Apply id mapping 
    /// </summary>
    /// <param name="userIdOverride">If provide this overrides user id</param>
    public void ApplyIdMapping(IdMapper idMapper, int? userIdOverride)
    {
      if (userIdOverride != null)
      {
        // Replace user id if mapping is specified
        CreatedByUserId = userIdOverride.Value;
      }

      // The user override is applied even when data object mapping is off, but the settings and
      // children are then left unchanged.
      if(!idMapper.ApplyIdMappingForDataObjects)
      {
        return;
      }
      // The selection is read, remapped and assigned back so that the setter writes the new ids
      // into Settings.
      var s = Selection;
      s.ApplyIdMapping(idMapper);
      Selection = s;
      ApplyIdMappingForSettings(idMapper);

      // Do it also for the child objects
      if (Children != null)
      {
        foreach (var child in Children)
        {
          // Children receive the same override and mapper, so the whole tree is remapped.
          child.ApplyIdMapping(idMapper, userIdOverride);
        }
      }
    }


    /// <summary>
    /// Set the parent of this object. This updates view id automatically as well.
    /// Pass null if this is root-level rule.
    /// <param name="view">Target view</param>
    /// <param name="order">Set order</param>
    /// </summary>
    public void SetParent(FilterRule rule, View view = null, int? order = null)
    {
      // The children will be saved later from somewhere else - not here.
      ParentId = rule?.Id;
      parent = rule;
      // A view with id 0 is treated as no view; the rule then takes its parent's ids when it has
      // one.
      if (view != null && view.Id != 0)
      {
        // Update model and view ids between all children in a recursive manner; not only model id
        ModelViewId = view.ModelViewId.MakeCopy() as ModelViewId;
        // Note, this does not update the database!
        if (Children != null)
        {
          foreach (var child in Children)
          {
            // Children are only relinked when a view is given; without one their ids stay as they
            // were.
            child.SetParent(this, view);
          }
        }
      }
      else if (rule != null)
      {
        ModelViewId = rule.ModelViewId.MakeCopy() as ModelViewId;
      }

      if (order != null)
      {
        Order = order;
      }
    }

    /// <summary>
    /// Add a child rule to myself.
    /// </summary>
    /// <param name="rule">Rule to add.</param>
    /// <param name="view">Target view</param>
    /// <param name="order">Set order value</param>
    public void AddChild(FilterRule rule, View view = null, int? order = null)
    {
      if (Children == null)
        Children = new List<FilterRule>();
      Children.Add(rule);
      // Without an explicit order the child's order is its position, 1 for the first child.
      rule.SetParent(this, view, order ?? Children.Count);
    }

    /// <summary>
    /// Removes the filter rule from given collection
    /// </summary>
    public bool RemoveFromCollection(ICollection<FilterRule> filterRules)
    {
      // Empty or null collections end the recursion, since leaf rules may have null Children.
      if (filterRules == null || !filterRules.Any())
      {
        return false;
      }

      if (filterRules.Contains(this))
      {
        filterRules.Remove(this);
        return true;
      }

      // Searches nested children depth first and stops at the first collection that contained this
      // rule.
      return filterRules.Any(rule => RemoveFromCollection(rule.Children));
    }

    /// <summary>
    /// Create a new filter expression depending on the view type of the given view.
    /// <param name="currentUserId">User id</param>
    /// <param name="ids">Target model and view</param>
    /// <param name="filterType">Type of the filter rule</param>
    /// </summary>
    public static FilterRule CreateNewFilterExpression(int currentUserId, ModelViewId ids, ViewFilterType filterType,
                                                       ObjectSelection selection, IDictionary<string, string> parameters)
    {
      var viewType = parameters.GetParameterValue("ViewType", string.Empty);

      ExpressionType type;
      // Event type analysis views yield event type rules unless the filter type is a case filter;
      // explicit event type filter types always do.
      if (((viewType.Equals("Event Type Analysis - Table") || viewType.Equals("Event Type Analysis - Chart"))
          && filterType != ViewFilterType.IncludeOnlySelectedCases && filterType != ViewFilterType.ExcludeSelectedCases)
          || filterType == ViewFilterType.IncludeOnlySelectedEventTypes ||
          filterType == ViewFilterType.ExcludeSelectedEventTypes)
      {
        type = (filterType == ViewFilterType.IncludeOnlySelected || filterType == ViewFilterType.IncludeOnlySelectedEventTypes) ?
          ExpressionType.IncludeEventTypes : ExpressionType.ExcludeEventTypes;
      }
      else
      {
        // With no durations, attribute values, cases or trends selected the selection is taken to
        // hold variations or attribute types, so a variation or attribute rule is made.
        if (selection.NumDurations == 0 && selection.NumAttributeValues == 0 && selection.NumCases == 0 &&
            !selection.HasEventTypeTrends && !selection.HasCaseAttributeTrends && !selection.HasEventAttributeTrends)
        {
          switch (filterType)
          {
            case ViewFilterType.IncludeOnlySelected:
            case ViewFilterType.IncludeOnlySelectedCases:
              type = ExpressionType.IncludeVariations;
              break;
            case ViewFilterType.IncludeOnlySelectedCaseAttributes:
              type = ExpressionType.IncludeCaseAttributes;
              break;
            case ViewFilterType.ExcludeSelectedCaseAttributes:
              type = ExpressionType.ExcludeCaseAttributes;
              break;
            case ViewFilterType.IncludeOnlySelectedEventAttributes:
              type = ExpressionType.IncludeEventAttributes;
              break;
            case ViewFilterType.ExcludeSelectedEventAttributes:
              type = ExpressionType.ExcludeEventAttributes;
              break;
            default:
              // Every other filter type, including plain exclude, becomes an exclude variations
              // rule.
              type = ExpressionType.ExcludeVariations;
              break;
          }
        }
        else
        {
          // Any remaining selection becomes a case rule; only the two include types include, all
          // others exclude.
          type = (filterType == ViewFilterType.IncludeOnlySelected || filterType == ViewFilterType.IncludeOnlySelectedCases) ? ExpressionType.IncludeCases 
            : ExpressionType.ExcludeCases;
        }
      }

      // Initial version
      var version = 1;

      // -1 marks a missing analysis type and is stored as null.
      var analysisType = parameters.GetParameterValue("AnalysisType", -1);
      var filterRule = CreateExpression(version, (int)type, null, ids, null, null, 0, DateTime.Now,
        currentUserId, analysisType != -1 ? (int?)analysisType : null);

      // Parameters go through the filtering setter first; the selection then replaces the
      // selection keys among them.
      filterRule.Settings = parameters;
      filterRule.Selection = selection;

      return filterRule;
    }

    /// <summary>
    /// Create a new filter expression for a clear filter action.
    /// <param name="currentUserId">User id</param>
    /// <param name="ids">target model and view</param>
    /// <param name="objectTypeName">target table type</param>
    /// <param name="hiddenIds">target ids which to mark as visible</param>
    /// <returns>new filter rule. null if some input is bad</returns>
    /// </summary>
    public static FilterRule CreateNewFilterExpressionForClearFilters(int currentUserId, ModelViewId ids, string objectTypeName,
                                                                      IEnumerable<long> hiddenIds)
    {
      var selection = new ObjectSelection();

      SetHiddenExpression setHiddenExpr;

      // With no ids a clear filters rule is made; ClearFiltersExpression is assigned as a
      // SetHiddenExpression, and the target flags below are set on it as well.
      if (hiddenIds == null || !hiddenIds.Any())
      {
        //No hiddenIds. Thus hidden flag must be set to false from ALL
        setHiddenExpr = CreateExpression(1,
                                         (int)ExpressionType.ClearFilters,
                                         null,
                                         ids,
                                         null,
                                         null,
                                         0,
                                         DateTime.Now,
                                         currentUserId,
                                         null) as ClearFiltersExpression;
      }
      else
      {
        //Hidden flag must be set to false for selected ones only. The client sends us a list of ids to use
        switch (objectTypeName)
        {
          case "Event Type Analysis - Table":
            selection.Activities = hiddenIds;
            break;
          case "Case Table":
            selection.Cases = hiddenIds;
            break;
          case "Variation Table":
            selection.Variations = hiddenIds;
            break;
          default:
            // An unknown table type returns null before any rule is made with ids.
            return null;
        }

        setHiddenExpr = CreateExpression(1,
                                         (int)ExpressionType.SetHidden,
                                         null,
                                         ids,
                                         null,
                                         null,
                                         0,
                                         DateTime.Now,
                                         currentUserId,
                                         null) as SetHiddenExpression;
        setHiddenExpr.Selection = selection;
      }

      switch (objectTypeName)
      {
        case "Event Type Analysis - Table":
          setHiddenExpr.TargetToEventTypes = true;
          setHiddenExpr.TargetToCases = false;
          setHiddenExpr.TargetToVariations = false;
          break;
        case "Case Table":
          setHiddenExpr.TargetToEventTypes = false;
          setHiddenExpr.TargetToCases = true;
          setHiddenExpr.TargetToVariations = false;
          break;
        case "Variation Table":
          setHiddenExpr.TargetToEventTypes = false;
          setHiddenExpr.TargetToCases = false;
          setHiddenExpr.TargetToVariations = true;
          break;
        default:
          // An unknown table type returns null here also for the clear filters branch.
          return null;
      }

      return setHiddenExpr;
    }

    /// <summary>
    /// Removes child filter rules considering the system format
    /// </summary>
    /// <param name="filterRuleIdsToSkip">Filter rule ids to be removed from child rules.
    /// The ids should be from the target system to which the rule are being ported to.</param>
    public void RemoveChildRules(HashSet<long> filterRuleIdsToSkip)
    {
      if (Children == null || !Children.Any())
      {
        return;
      }

      var filteredRules = new List<FilterRule>();
      foreach(var rule in Children)
      {
        // A child without an id is checked as id 0. Kept children lose their id so they are
        // inserted as new rows, and are renumbered from 1.
        if (!filterRuleIdsToSkip.Contains(rule.Id ?? 0))
        {
          rule.Id = null;
          filteredRules.Add(rule);
          rule.Order = filteredRules.Count;
          rule.RemoveChildRules(filterRuleIdsToSkip);
        }
      }
      // The list is only replaced when something was removed; otherwise the original collection
      // object is kept.
      if (filteredRules.Count != Children.Count)
      {
        Children = filteredRules;
      }
    }

    /// <summary>
    /// Evaluates the filter rule
    /// </summary>
    /// <param name="context">context object</param>
    public virtual void Evaluate(CalculationContext context)
    {
      throw UnsupportedOperation.Make("Unable to evaluate an unsupported filter rule.");
    }

    /// <summary>
    /// Filters the events of eventLog into newEventLog (in memory).
    /// </summary>
    internal virtual void Process(CalculationContext context, InMemoryCore inMemoryCore, EventLog eventLog, EventLog newEventLog)
    {
      throw UnsupportedOperation.Make("Unable to process an unsupported filter rule.");
    }

    /// <summary>
    /// Writes filter rule settings into database.
    /// </summary>
    /// <returns>SQL string.</returns>
    /// <param name="command">SQL command.</param>
    private string GetFilterRuleSettingInserts(SqlCommand command)
    {
      // Every write first deletes all stored parameters of the rule and then inserts the current
      // settings again, so keys removed from Settings also disappear from the database.
      var sqlText = "\r\nDELETE FROM PA_VIEW_FILTER_RULE_PARAMETER WHERE VFP_FILTER_RULE_ID = @filterRuleId;\r\n";
      if (settings != null)
      {
        // Parameter names are numbered from 1, giving @key1/@value1, @key2/@value2 and so on; the
        // count grows with the number of settings in a single command.
        var i = 1;
        foreach (var item in settings)
        {
          sqlText +=
              $"INSERT INTO PA_VIEW_FILTER_RULE_PARAMETER (VFP_MODEL_ID, VFP_FILTER_RULE_ID, VFP_KEY, VFP_VALUE) VALUES (@modelId, @filterRuleId, @key{i}, @value{i});\r\n";
          command.Parameters.Add(new SqlParameter("@key" + i, SqlDbType.NVarChar) { Value = item.Key });
          command.Parameters.Add(new SqlParameter("@value" + i++, SqlDbType.NVarChar) { Value = item.Value });
        }
      }
      return sqlText;
    }

    /// <summary>
    /// Inserts a filter rule into database.
    /// </summary>
    /// <param name="operation">SQL database operation.</param>
    /// <param name="parentId">The parent filter rule id. Null if the rule is in root level.</param>
    /// <returns>Rule id.</returns>
    public long CreateToDatabase(SqlDatabaseOperation operation, long? parentId = null)
    {
      ParentId = parentId;

      var command = operation.CreateCommand();
      var sqlText = GetFilterRuleSettingInserts(command);

      // The rule insert runs first so SCOPE_IDENTITY fills @filterRuleId before the appended
      // parameter DELETE and INSERT statements use it in the same batch.
      sqlText = $@"
INSERT INTO PA_VIEW_FILTER_RULE 
  (VFR_VERSION, VFR_MODEL_ID, VFR_VIEW_ID, VFR_PARENT_ID, VFR_ORDER, VFR_FLAGS, VFR_TYPE, VFR_CREATED_DATE, VFR_CREATED_BY, VFR_SOURCE_ANALYSIS_TYPE, VFR_INHERITED_FROM_ID) 
VALUES 
  (@version, @modelId, @viewId, @parentId, @order, @flags, @type, @createdDate, @createdBy, @sourceAnalysisType, @inheritedFromId); 
SELECT @filterRuleId = SCOPE_IDENTITY();
{sqlText}
";

      command.CommandText = sqlText;

      // The stored version is always written as 1, whatever the Version property holds.
      command.Parameters.Add(new SqlParameter("@version", SqlDbType.Int) { Value = 1 });
      command.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = ModelId });
      command.Parameters.Add(new SqlParameter("@viewId", SqlDbType.BigInt) { Value = ViewId });
      command.Parameters.AddWithValue("@parentId", ParentId ?? (object)DBNull.Value);
      command.Parameters.Add(new SqlParameter("@order", SqlDbType.Int) { Value = Order });
      command.Parameters.Add(new SqlParameter("@flags", SqlDbType.Int) { Value = IntFlags });
      command.Parameters.Add(new SqlParameter("@type", SqlDbType.Int) { Value = IntType });
      command.Parameters.Add(new SqlParameter("@createdDate", SqlDbType.DateTime) { Value = new SqlDateTime(CreatedDate) });
      command.Parameters.Add(new SqlParameter("@createdBy", SqlDbType.Int) { Value = CreatedByUserId });
      command.Parameters.AddWithValue("@sourceAnalysisType", SourceAnalysisType ?? (object)DBNull.Value);
      command.Parameters.AddWithValue("@inheritedFromId", InheritedFromId ?? (object)DBNull.Value);
      var idParam = command.Parameters.Add(new SqlParameter("@filterRuleId", SqlDbType.BigInt)
      {
        Direction = ParameterDirection.Output
      });
      command.ExecuteNonQuery();
      // Id is only assigned after ExecuteNonQuery succeeds; if the command throws, Id keeps its
      // earlier value.
      Id = Convert.ToInt64(idParam.Value);

      return (long)Id;
    }

    /// <summary>
    /// Updates the filter rule into database.
    /// </summary>
    /// <param name="operation">SQL database operation.</param>
    public void UpdateToDatabase(SqlDatabaseOperation operation)
    {
      var command = operation.CreateCommand();
      // The settings SQL must be built before CommandText is set, because it also adds the
      // numbered key and value parameters to this command.
      var sqlText = GetFilterRuleSettingInserts(command);

      sqlText = $@"
UPDATE PA_VIEW_FILTER_RULE
SET 
  VFR_VERSION = @version,
  VFR_ORDER = @order,
  VFR_PARENT_ID = @parentId,
  VFR_TYPE = @type
WHERE 
  VFR_ID = @filterRuleId;

{sqlText}
";
      command.CommandText = sqlText;

      // Only version, order, parent and type are updated; model, view, flags and the creation
      // fields keep their stored values.
      command.Parameters.Add(new SqlParameter("@filterRuleId", SqlDbType.BigInt) { Value = Id });
      command.Parameters.Add(new SqlParameter("@version", SqlDbType.Int) { Value = 1 });
      command.Parameters.Add(new SqlParameter("@order", SqlDbType.Int) { Value = Order });
      command.Parameters.Add(new SqlParameter("@modelId", SqlDbType.BigInt) { Value = ModelId });
      command.Parameters.Add(new SqlParameter("@type", SqlDbType.Int) { Value = IntType });
      command.Parameters.AddWithValue("@parentId", ParentId ?? (object)DBNull.Value);
      command.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes a filter rule to database. First checks if the rule is already in
    /// database. If so, it is updated, else inserted.
    /// </summary>
    /// <param name="operation">SQL database operation.</param>
    /// <param name="parentId">Filter rule parent id.</param>
    /// <param name="idMapper">ID Mapper for writing the filter rule to another database</param>
    public void WriteToDatabase(SqlDatabaseOperation operation, long? parentId, IdMapper idMapper = null)
    {
      // Cannot save an invalid object
      if (!IsValid)
      {
        throw UnsupportedOperation.Make("Unable to write to database a filter rule created with a server having newer version.");
      }

      // With an id mapper the rule is always inserted as a new row, even if it already has an id,
      // because the ids belong to another database.
      if (IsInDatabase && idMapper == null)
      {
        UpdateToDatabase(operation);
      }
      else
      {
        // Store original id temporarily for object id mapping
        var oldId = Id;

        if (idMapper != null)
        {
          // Clear ids and create new
          ViewId = ViewId == null ? null : idMapper.GetTargetView(ViewId);
          ParentId = idMapper.GetTargetFilterRule(ParentId);
          InheritedFromId = idMapper.GetTargetFilterRule(InheritedFromId);
        }

        // The parentId argument overwrites the ParentId mapped just above inside CreateToDatabase.
        CreateToDatabase(operation, parentId);//set this filter rule as parent to children

        if (idMapper != null && oldId != null && Id != null)
        {
          // Register new created filter rule id mapping to handle child rules
          idMapper.AddViewFilterRuleIdMapping((long)oldId, (long)Id);
        }
      }

      if (Children != null)
      {
        // Children are written after this rule so that the Id passed down is already the stored id
        // of this rule.
        foreach (var child in Children)
          child.WriteToDatabase(operation, Id, idMapper);
      }
    }

    /// <summary>
    /// Calculates short pretty names representing the filter rule.
    /// </summary>
    /// <param name="idConverterFunc">Converter for names. If null, default string representation is used.</param>
    public void GeneratePrettyExpressionParameters(Translator translator, Func<Type, long, string> idConverterFunc = null)
    {
      var prettyFilterParameters = Selection.ToPrettyDictionary(translator, idConverterFunc, false);
      AttributesToPrettyDictionary("SelectedCaseAttributeTypes", "Case Attributes", translator, prettyFilterParameters, idConverterFunc);
      AttributesToPrettyDictionary("SelectedEventAttributeTypes", "Event Attributes", translator, prettyFilterParameters, idConverterFunc);

      // Make selection parameters copy and do some pretty encoding
      PrettyExpressionParameters = GetPrettyExpressionParameters(prettyFilterParameters, translator, idConverterFunc).ToStringWithEncodedContent(1024, false);
    }

    /// <summary>
    /// Calculates full pretty names representing the filter rule.
    /// </summary>
    /// <param name="idConverterFunc">Converter for names. If null, default string representation is used.</param>
    public void GenerateAllPrettyExpressionParameters(Translator translator, Func<Type, long, string> idConverterFunc = null)
    {
      var prettyFilterParameters = Selection.ToPrettyDictionary(translator, idConverterFunc, true);
      AttributesToPrettyDictionary("SelectedCaseAttributeTypes", "Case Attributes", translator, prettyFilterParameters, idConverterFunc, true);
      AttributesToPrettyDictionary("SelectedEventAttributeTypes", "Event Attributes", translator, prettyFilterParameters, idConverterFunc, true);
      AllPrettyExpressionParameters = GetPrettyExpressionParameters(prettyFilterParameters, translator, idConverterFunc).ToStringWithEncodedContent(int.MaxValue, false);
    }

    private string GenerateAllIdParameters(Translator translator)
    {
      // Built without a name converter so the ids appear as numbers.
      var converted = Selection.ToPrettyDictionary(translator, null, true);
      AttributesToPrettyDictionary("SelectedCaseAttributeTypes", "Case Attributes", translator, converted, null, true);
      AttributesToPrettyDictionary("SelectedEventAttributeTypes", "Event Attributes", translator, converted, null, true);

      return GetPrettyExpressionParameters(converted, translator).ToStringWithEncodedContent(int.MaxValue, false);
    }

    /// <summary>
    /// Attributes parameters are not included in ObjectSelection and thus all pretty parameters must be handled separately
    /// </summary>
    private void AttributesToPrettyDictionary(string parameterName, string prettyParameterName, Translator translator, IDictionary<string, string> prettyParameters,
      Func<Type, long, string> idConverterFunc = null, bool all = false)
    {
      if (!Settings.ContainsKey(parameterName) || string.IsNullOrEmpty(Settings[parameterName]))
      {
        return;
      }

      var moreString = translator.Translate("...({0} more)");
      // The setting is a comma separated id list such as "3,7"; a non-numeric entry makes
      // long.Parse throw.
      var attributeTypeIds = (from attributeTypeId in Settings[parameterName].Split(',') select long.Parse(attributeTypeId)).ToList();
      // With all false the limit passed is 0; with all true it is the full count, so every id is
      // listed.
      var attributeTypes = Functions.IdListToString(typeof(AttributeType), attributeTypeIds, moreString, idConverterFunc, all ? attributeTypeIds.Count : 0);
      prettyParameters[prettyParameterName] = attributeTypes;
    }

    /// <summary>
    /// Initializes variable cases with the relevant case ids based on current parameters.
    /// </summary>
    protected HashSet<long> GetSelectedCasesForCurrentSettings(CalculationContext context)
    {
      ProgressHelper.AddMessage($"Evaluating case filter for filter: {context.ViewIdForCalculation} filter rule: {ToString(context.Operation)}");
      var selectedCases = context.GetSelectedCases(Selection);
      ProgressHelper.AddMessage($"Evaluation resulted {selectedCases?.Count()} cases");
      return selectedCases;
    }

    protected virtual void ApplyIdMappingForSettings(IdMapper idMapper)
    {
      // By default do nothing, override if necessary
    }

    /// <summary>
    /// Returns the highest parent from the given collection of <see cref="FilterRule"/>s
    /// </summary>
    public FilterRule GetHighestParent(ICollection<FilterRule> filterRules)
    {
      var parentFilterRule = this;
      while (true)
      {
        if (parentFilterRule.ParentId == null)
        {
          return parentFilterRule;
        }

        // Follows ParentId links; throws if a parent id is not found in the collection, and loops
        // forever if the links form a cycle.
        parentFilterRule = filterRules.First(item => item.Id == parentFilterRule.ParentId);
      }
    }

    /// <summary>
    /// An extension point for checking if event granularity should be used.
    /// </summary>
    protected virtual bool IsEventGranularityUsedForFiltering()
    {
      return false;
    }

    /// <summary>
    /// Outputs this filter rule into the given table.
    /// </summary>
    /// <param name="contents">Table to write into.</param>
    /// <param name="translator">Translator for output</param>
    /// <param name="parameters">Output parameters</param>
    public void WriteRow(SimpleDataTable contents, Translator translator, IDictionary<string, string> parameters)
    {
      var fullParameters = parameters.GetParameterValue("IncludeFullParameters", false);

      var tableRow = new List<object>
        {
          ViewId,
          Id,
          Type,
          Order,
          PrettyExpressionParameters
        };

      if (fullParameters)
      {
        tableRow.Add(AllPrettyExpressionParameters);
        // Two extra columns appear only with full parameters, so column positions after them
        // differ between the two modes.
        tableRow.Add(GenerateAllIdParameters(translator));
      }

      tableRow.AddRange(new List<object>
        {
          ExpressionHierarchyDepth,
          ParentId,
          SourceAnalysisTypeName,
          CreatedDate,
          CreatedBy,
          InheritedFromViewId,
          InheritedFromViewName,
          InheritedFromViewDescription
        });

      contents.AddRow(tableRow.ToArray());
    }

    #endregion

    #region Helpers
    /// <summary>
    /// Returns null for a null id; the converter, when set, decides the text, else the invariant
    /// number is used.
    /// </summary>
    protected string GetIdAsString(Type objectType, long? id)
    {
      if (id == null)
      {
        return null;
      }

      if (NameConverter != null)
      {
        return NameConverter(objectType, id.Value);
      }

      return id.Value.ToString(CultureInfo.InvariantCulture);
    }
    #endregion
  }
}
