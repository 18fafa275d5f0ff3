/*
 * Holds the metadata of one integration table: its project, name, description, flags and log, who
 * created, modified and last imported it and when, and its column, row and import counts. Three
 * static factories build it from REST JSON, a service contract object or a positional database
 * reader, and ToServiceObject converts it back to a contract object. All of them go through the
 * single constructor, which turns missing or negative counts into zero. User and project ids
 * become display text through NameConverter when one is assigned. The same object also writes
 * itself as a SimpleDataTable row and answers object queries for a few read-only attributes, with
 * permissions taken from a SqlCore session manager.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Selvano.ProcessAnalyzer.Service.Client;
using Selvano.ProcessAnalyzer.Service.Client.ServiceReference;
using Selvano.Utils;
using Selvano.Utils.ObjectQuery;

namespace Selvano.ProcessAnalyzer.Common.Integration
{
  /// <summary>
  /// The contract namespace is part of the serialized form, so peers that exchange this type must
  /// use the same value.
  /// </summary>
  [DataContract(Namespace = "http://www.selvano.com/ns/")]
  public class IntegrationTable : IRowDataObject, IQueryHandler, ICalcObject, IComparable
  {
    /// <summary>
    /// Kept only from CreateFromDatabase; the JSON and service factories pass null. It is read by
    /// the "modifyperm" query property.
    /// </summary>
    private SqlCore core = null;

    #region Properties

    [DataMember]
    public long Id { get; set; }

    [DataMember]
    public long ProjectId { get; set; }

    [DataMember]
    public string Name { get; set; }

    [DataMember]
    public string Description { get; set; }

    [DataMember]
    public DateTime CreatedDate { get; private set; }

    [DataMember]
    public int CreatedByUserId { get; set; }

    /// <summary>
    /// The creator's display name from NameConverter when one is set, else the numeric id as text,
    /// for example "17".
    /// </summary>
    public string CreatedBy => this.GetIdAsString(typeof(User), CreatedByUserId);

    [DataMember]
    public DateTime LastModifiedDate { get; private set; }

    [DataMember]
    public int LastModifiedByUserId { get; set; }

    public string LastModifiedBy => this.GetIdAsString(typeof(User), LastModifiedByUserId);

    [DataMember]
    public DateTime? LastImportDate { get; private set; }

    [DataMember]
    public int LastImportByUserId { get; set; }

    public string LastImportBy => this.GetIdAsString(typeof(User), LastImportByUserId);


    [DataMember]
    public int Flags { get; private set; }
    
    [DataMember]
    public string Log { get; private set; }

    public string ProjectName => this.GetIdAsString(typeof(Project), ProjectId);

    [DataMember]
    public long? Rows { get; set; }

    [DataMember]
    public long? Columns { get; set; }

    [DataMember]
    public long? Imports { get; set; }

    #endregion

    /// <summary>
    /// Sort key exposed to callers that order these objects; it is the table name.
    /// </summary>
    public object Order => Name;

    /// <summary>
    /// Combines the DataTable object type with Id through the shared unique-id helper.
    /// </summary>
    public string UniqueId => Selvano.Utils.Functions.CreateUniqueId(ObjectType.DataTable, Id);

    // function that converts ids into human readable names 
    protected string GetIdAsString(Type objectType, long? id)
    {
      // A null id yields null. The int user ids passed by the properties above are never null, so
      // for them only the converter branch or the invariant-culture fallback applies.
      if (id == null)
        return null;
      else if (NameConverter != null)
        return NameConverter(objectType, id.Value);

      // return just the id
      return id.Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Optional lookup from (object type, id) to a readable name. When it is unset, CreatedBy,
    /// LastModifiedBy, LastImportBy and ProjectName all show raw ids.
    /// </summary>
    public Func<Type, long, string> NameConverter { get; set; }

    #region IRowDataObject implementation

    public IList<string> ColumnNames { get; set; }

    #endregion

    /// <summary>
    /// For example, Id 42 gives "DataTable:42". CompareTo uses this string for ordering.
    /// </summary>
    public string CalcId { get { return string.Format("DataTable:{0}", Id); } }

    public int CompareTo(object obj)
    {
      // Anything that is not an ICalcObject, including null, sorts before this table.
      if (!(obj is ICalcObject))
        return -1;

      // This is an ordinal-style text comparison of the CalcId strings, so "DataTable:10" sorts
      // before "DataTable:9" because the character '1' is lower than '9'.
      return string.Compare(CalcId, ((ICalcObject)obj).CalcId, StringComparison.InvariantCulture);
    }

    public IntegrationTable(SqlCore core, long id, long projectId, string name, string description, int flags, DateTime createdDate, int createdByUserId, DateTime lastModifiedDate, int lastModifiedByUserId, DateTime? lastImportDate, int lastImportByUserId, string log, long? columns = null, long? imports = null, long? rows = null)
    {
      this.core = core;
      Id = id;
      ProjectId = projectId;
      Name = name;
      Description = description;
      Flags = flags;
      CreatedDate = createdDate;
      CreatedByUserId = createdByUserId;
      LastModifiedDate = createdDate;
      LastModifiedByUserId = createdByUserId;
      LastModifiedDate = lastModifiedDate;
      LastModifiedByUserId = lastModifiedByUserId;
      LastImportDate = lastImportDate;
      LastImportByUserId = lastImportByUserId;
      Log = log;
      // A negative count is clamped to 0 and null becomes 0, so -1 gives 0. A null comparison is
      // false, so null falls through to the ?? operator.
      Columns = columns < 0L ? 0L : columns ?? 0L;
      Rows = rows ?? 0L;
      Imports = imports ?? 0L;
    }

    #region Object conversion

    /// <summary>
    /// From a data table of the REST service (api/datatables/{id}): id, projectId, name, description, createdDate, creatorId,
    /// lastModifiedDate, lastModifierId, lastImportedDate, lastImporterId, log, nColumns and nRows.
    /// </summary>
    public static IntegrationTable CreateFromJson(Newtonsoft.Json.Linq.JObject json)
    {
      // Fields missing from the JSON fall back to defaults: DateTime.MinValue for dates, 0 for
      // user ids, and null for the last import date. Flags are always 0 and imports are null,
      // which the constructor turns into 0. The id, projectId and name casts have no fallback.
      return new IntegrationTable(null, (long)json["id"], (long)json["projectId"], (string)json["name"], (string)json["description"], 0,
        (DateTime?)json["createdDate"] ?? default, (int?)json["creatorId"] ?? 0, (DateTime?)json["lastModifiedDate"] ?? default, (int?)json["lastModifierId"] ?? 0,
        (DateTime?)json["lastImportedDate"], (int?)json["lastImporterId"] ?? 0, (string)json["log"], (long?)json["nColumns"], null, (long?)json["nRows"]);
    }

    public static IntegrationTable CreateFromServiceObject(Selvano.ProcessAnalyzer.Service.Client.ServiceReference.IntegrationTable table)
    {
      // The contract's Imports and Rows are passed in the constructor's columns, imports, rows
      // order.
      return new IntegrationTable(null, table.Id, table.ProjectId, table.Name, table.Description, table.Flags, table.CreatedDate, table.CreatedByUserId, table.LastModifiedDate, table.LastModifiedByUserId, table.LastImportDate, table.LastImportByUserId, table.Log, table.Columns, table.Imports, table.Rows);
    }

    public static IntegrationTable CreateFromDatabase(SqlCore core, SqlDataStackReader reader)
    {
      // The reader is sequential, so the SELECT must return its columns in exactly this parameter
      // order. The two trailing nullable values fill columns and imports, and rows is left to its
      // default.
      return new IntegrationTable(
        core,
        reader.GetInt64(),
        reader.GetInt64(),
        reader.GetString(),
        reader.GetStringDef(null),
        reader.GetInt32Def(0),
        reader.GetDateTime(),
        reader.GetInt32(),
        reader.GetDateTime(),
        reader.GetInt32Def(0),
        reader.GetNullableDateTime(),
        reader.GetInt32Def(0),
        reader.GetNullableString(),
        reader.GetNullableInt64(),
        reader.GetNullableInt64()
        );
    }

    public Selvano.ProcessAnalyzer.Service.Client.IntegrationServiceReference.IntegrationTable ToServiceObject()
    {
      // Builds a contract type from the IntegrationServiceReference namespace, copying every
      // stored field except the SqlCore and the converter.
      return new Selvano.ProcessAnalyzer.Service.Client.IntegrationServiceReference.IntegrationTable()
      {
        Id = this.Id,
        ProjectId = this.ProjectId,
        Name = this.Name,
        Description = this.Description,
        Flags = this.Flags,
        CreatedDate = this.CreatedDate,
        CreatedByUserId = this.CreatedByUserId,
        LastModifiedDate = this.LastModifiedDate,
        LastModifiedByUserId = this.LastModifiedByUserId,
        LastImportDate = this.LastImportDate,
        LastImportByUserId = this.LastImportByUserId,
        Log = this.Log,
        Columns = this.Columns,
        Rows = this.Rows,
        Imports = this.Imports
      };
    }

    #endregion

    public override string ToString()
    {
      // For example, "DataTable:42 Sales".
      return CalcId + " " + Name;
    }

    #region Permissions

    public IEnumerable<PermissionType> GetPermissionsForCurrentUser(SqlCore core)
    {
      // Read and Modify are granted together or not at all, so modify rights and visibility always
      // agree for the same user. The null argument means the check is not tied to a project.
      if (!core.SessionManager.UserHasPermission(new[] { PermissionType.Read, PermissionType.Modify }, null))
        return Enumerable.Empty<PermissionType>();

      return new[] { PermissionType.Read, PermissionType.Modify };
    }

    public bool HasCurrentUserModifyPermissions(SqlCore core)
    {
      return GetPermissionsForCurrentUser(core).Contains(PermissionType.Modify);
    }

    public bool IsVisibleForCurrentUser(SqlCore core)
    {
      return GetPermissionsForCurrentUser(core).Contains(PermissionType.Read);
    }

    #endregion

    #region IRowDataObject impelmentation

    public void WriteRow(SimpleDataTable contents, Translator translator, IDictionary<string, string> parameters)
    {
      // The values are positional and must match the column layout of the target table. The
      // name-based values go through GetIdAsString, so they show raw ids when no NameConverter is
      // set.
      contents.AddRow(new object[] { this.Name, this.Id, this.ProjectName, this.ProjectId, this.CreatedDate, this.CreatedBy, this.Columns, this.Rows, this.Imports, this.LastModifiedDate, this.LastModifiedBy, this.LastImportDate, this.LastImportBy});
    }

    #endregion

    #region Query Compatibility - IQueryHandler

    public QueryPropertyPropertiesCollection QueryProperties
    {
      get
      {
        // Starts from a copy of the shared TableColumn property set, so adding attributes here
        // does not change that shared collection.
        var result = QueryPropertyPropertiesCollection.CopyFrom(TableColumn.TableColumnPropertiesCollection);
        // Each listed name is registered as a read-only dynamic attribute under its
        // custom-prefixed form in the "custom" category.
        new[] { TableColumn.TypeName, TableColumn.UniqueId, TableColumn.Id, "modifyperm", "imports", "rows", "editUserPrivacy", "editPublicPrivacy", "customchildren" }.ToList().
          ForEach(item => result.AddReadOnlyAttribute(QueryProperty.ConvertToCustomPropertyName(item), QueryPropertyPropertiesCollection.Property.ResultType.DynamicAttr, new[] { "custom" }, item));

        result.AddReadOnlyAttribute("customcolumns", QueryPropertyPropertiesCollection.Property.ResultType.WriteQueryProperty, new[] { QueryProperty.CategoryCustom });

        return result;
      }
    }

    /// <summary>
    /// The value of one of the table's own attributes (TableColumn names, custom_ prefixed or not).
    /// </summary>
    public QueryProperty GetQueryObjectProperty(string propertyName, IDictionary<string, string> parameters = null)
    {
      // Both the plain name and its custom-prefixed form resolve to the same attribute, and the
      // returned property keeps the name exactly as the caller asked for it.
      var name = QueryProperty.IsCustomPropertyName(propertyName, out var id) ? id : propertyName;
      string value;
      // The Id attribute is returned as an integer property. The other supported attributes return
      // strings, and imports and rows give a null value when their count is null. Any other name
      // throws UnsupportedOperation.
      if (name == TableColumn.TypeName) value = ObjectType.DataTable.ToString();
      else if (name == TableColumn.UniqueId) value = UniqueId;
      else if (name == TableColumn.Id) return new QueryPropertyInteger { Name = propertyName, Value = (int)Id };
      else if (name == "modifyperm") value = HasCurrentUserModifyPermissions(core).ToString();
      else if (name == "imports") value = Imports?.ToString(CultureInfo.InvariantCulture);
      else if (name == "rows") value = Rows?.ToString(CultureInfo.InvariantCulture);
      else throw UnsupportedOperation.Make($"Data table {Id} has no property {propertyName}.");
      return new QueryPropertyString { Name = propertyName, Value = value };
    }
    #endregion
  }
}
