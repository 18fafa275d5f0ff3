/*
 * Models an idea or feed entry that is serialized as a data contract, converted to and from a
 * service-client type, and saved to SQL Server tables. Reading pairs the SQL fragments from
 * GetSelectFromDatabaseFields with CreateFromDatabase. Writing goes through WriteToDatabase within
 * a SqlDatabaseOperation, which supplies the user id for the audit columns. WriteToDatabase
 * chooses between insert and update by whether Id is set. An insert fills Id from the new identity
 * value, so a later write on the same object becomes an update.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using Microsoft.Data.SqlClient;

namespace Selvano.ProcessAnalyzer.Common.IdeaFeed
{
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class Idea
    {
        /// <summary>
        /// Stored bits read from IntFlags; AllFlags covers only the Deleted bit here.
        /// </summary>
        [Flags]
        public enum FlagsType
        {
            None = 0,
            Deleted = 0x01,
            AllFlags = 0x01,
        }
        [DataMember]
        public Int64? Id { get; internal set; }
        [DataMember]
        public Int64? ParentId { get; set; }
        [DataMember]
        public Int64? ProjectId { get; set; }
        [DataMember]
        public Int64? ModelId { get; set; }
        [DataMember]
        public Int64? FeedId { get; set; }
        [DataMember]
        public int? RelatedToObjectIntType { get; set; }  //One of RelatedObjectType
        public enum RelatedObjectType
        {
            Bookmark = 1
        }
        public RelatedObjectType? RelatedToObjectType
        {
            get
            {
                // Answers null both when no value is set and when IsInEnum rejects the stored
                // number, so callers never see an undefined RelatedObjectType.
                if (!RelatedToObjectIntType.HasValue || !Selvano.Utils.Functions.IsInEnum<Idea.RelatedObjectType>(RelatedToObjectIntType.Value))
                {
                    return null;
                }
                return (RelatedObjectType)RelatedToObjectIntType.Value;
            }
            set
            {
                // Clearing the type stores null rather than 0, which the database join treats as
                // no related object.
                RelatedToObjectIntType = value.HasValue ? (int)value.Value : (int?)null;
            }
        }
        [DataMember]
        public Int64? RelatedToObjectId { get; set; }
        /// <summary>
        /// Related-object details have private setters; they come only from the report join at load
        /// time or from the service object, and are never written back.
        /// </summary>
        [DataMember]
        public string RelatedToObjectName { get; private set; }
        [DataMember]
        public DateTime? RelatedToObjectCreatedDate { get; private set; }
        [DataMember]
        public Nullable<int> RelatedToObjectCreatedByUserId { get; private set; }

        [DataMember]
        public string Header { get; set; }
        [DataMember]
        public string Text { get; set; }
        [DataMember]
        public int IntType { get; set; }  //One of IdeaType
        public enum IdeaType
        {
            Feed = 0,
            Idea = 1,
            ModelFeed = 2,
            ProjectFeed = 3,
            BugReport = 4,
            Question = 5
        }
        public IdeaType Type
        {
            get
            {
                // A number outside IdeaType, for example 9, comes back as an undefined enum value
                // rather than an error.
                return (IdeaType)IntType;
            }
        }
        [DataMember]
        public int IntFlags { get; set; }
        /// <summary>
        /// Private view over IntFlags, used by IsDeleted and the constructor.
        /// </summary>
        FlagsType Flags
        {
            get
            {
                return (FlagsType)IntFlags;
            }
        }
        public bool IsDeleted
        {
            get
            {
                return (Flags & FlagsType.Deleted) == FlagsType.Deleted;
            }
        }


        /// <summary>
        /// Per-request permissions; they travel with the serialized object but are not read or
        /// written by the SQL in this class.
        /// </summary>
        [Flags]
        public enum RuntimeFlagsType
        {
            None = 0,
            Editable = 0x01,
            Deletable = 0x02,
            // Always update this whenever you add or remove flags from bitmask
            AllFlags = Editable | Deletable
        }
        [DataMember]
        public int IntRuntimeFlags { get; set; }

        /// <summary>
        /// Private typed wrapper, so the two bool properties below can edit single bits in
        /// IntRuntimeFlags.
        /// </summary>
        RuntimeFlagsType RuntimeFlags
        {
            get
            {
                return (RuntimeFlagsType)IntRuntimeFlags;
            }
            set
            {
                IntRuntimeFlags = (int)value;
            }
        }
        public bool IsEditable
        {
            get
            {
                return (RuntimeFlags & RuntimeFlagsType.Editable) == RuntimeFlagsType.Editable;
            }
            set
            {
                // Only the chosen bit changes: with IntRuntimeFlags at 3, setting IsEditable to
                // false leaves 2, and IsDeletable stays true.
                if (value == true)
                    RuntimeFlags |= RuntimeFlagsType.Editable;
                else
                    RuntimeFlags &= ~RuntimeFlagsType.Editable;
            }
        }
        public bool IsDeletable
        {
            get
            {
                return (RuntimeFlags & RuntimeFlagsType.Deletable) == RuntimeFlagsType.Deletable;
            }
            set
            {
                if (value == true)
                    RuntimeFlags |= RuntimeFlagsType.Deletable;
                else
                    RuntimeFlags &= ~RuntimeFlagsType.Deletable;
            }
        }

        [DataMember]
        public DateTime CreatedDate { get; private set; }
        [DataMember]
        public Int32? CreatedByUserId { get; private set; }
        [DataMember]
        public DateTime LastModifiedDate { get; private set; }
        [DataMember]
        public Int32? LastModifiedByUserId { get; private set; }
        [DataMember]
        public int HierarchyDepth { get; private set; }

        public bool IsInDatabase
        {
            get
            {
                // Drives WriteToDatabase: no Id means insert, an Id means update.
                return Id.HasValue;
            }
        }

        /// <summary>
        /// Shared by every factory; it applies the deleted-row masking and the parent fallback, so
        /// both loaded and new objects go through the same rules.
        /// </summary>
        protected Idea(Int64? id,
                       Int64? projectId,
                       Int64? modelId,
                       Int64? parentId,
                       Int64? feedId,
                       int? relatedToObjectType,
                       Int64? relatedToObjectId,
                       string relatedToObjectName,
                       DateTime? relatedToObjectCreatedDate,
                       int? relatedToObjectCreatedByUserId,
                       string header,
                       string text,
                       int type,
                       int flags,
                       DateTime createdDate,
                       int? createdByUserId,
                       DateTime lastModifiedDate,
                       int? lastModifiedByUserId,
                       int hierarchyDepth = 0)
        {
            Id = id;
            // Must come before the field assignments below, because the Deleted checks read Flags,
            // which is derived from IntFlags.
            IntFlags = flags;
            ProjectId = projectId;
            ModelId = modelId;
            // For example, with parentId null and feedId 7, ParentId becomes 7 while FeedId also
            // stays 7.
            ParentId = parentId ?? feedId;  //if the parent has not been specified explicitly, assume FeedId means the parent
            FeedId = feedId;
            // For a row with the Deleted bit set, the related-object fields, header and text are
            // blanked here, so deleted entries expose only ids, type, flags and audit data.
            RelatedToObjectIntType = ((Flags & FlagsType.Deleted) != FlagsType.Deleted) ? relatedToObjectType : (int?)null;
            RelatedToObjectId = ((Flags & FlagsType.Deleted) != FlagsType.Deleted) ? relatedToObjectId : (Int64?)null;
            RelatedToObjectName = ((Flags & FlagsType.Deleted) == FlagsType.Deleted) ? null : relatedToObjectName;
            RelatedToObjectCreatedDate = ((Flags & FlagsType.Deleted) != FlagsType.Deleted) ? relatedToObjectCreatedDate : (DateTime?)null;
            RelatedToObjectCreatedByUserId = ((Flags & FlagsType.Deleted) != FlagsType.Deleted) ? relatedToObjectCreatedByUserId : (int?)null;
            Header = ((Flags & FlagsType.Deleted) == FlagsType.Deleted) ? null : header;
            Text = ((Flags & FlagsType.Deleted) == FlagsType.Deleted) ? null : text;
            IntType = type;
            CreatedDate = createdDate;
            CreatedByUserId = createdByUserId;
            LastModifiedDate = lastModifiedDate;
            LastModifiedByUserId = lastModifiedByUserId;
            HierarchyDepth = hierarchyDepth;
        }

        /// <summary>
        /// Returns null when the reader has no further row. The reader calls take no column index,
        /// so their order has to match the column order of finalizeSelectFields, including the
        /// three report columns after the related object id.
        /// </summary>
        public static Idea CreateFromDatabase(Selvano.Utils.SqlDataStackReader reader)
        {
            if (!reader.Read()) return null;
            return new Idea(reader.GetNullableInt64(),
                            reader.GetNullableInt64(),
                            reader.GetNullableInt64(),
                            reader.GetNullableInt64(),
                            reader.GetNullableInt64(),
                            reader.GetNullableInt32(),
                            reader.GetNullableInt64(),
                            reader.GetStringDef(null),
                            reader.GetNullableDateTime(),
                            reader.GetNullableInt32(),
                            reader.GetStringDef(null),
                            reader.GetStringDef(null),
                            reader.GetInt32(),
                            reader.GetInt32Def(0),
                            reader.GetDateTime(DateTime.MinValue),
                            reader.GetNullableInt32(),
                            reader.GetDateTime(DateTime.MinValue),
                            reader.GetNullableInt32(),
                            reader.GetInt32Def(0));
        }

        /// <summary>
        /// Runtime flags are set after construction because the constructor has no parameter for
        /// them.
        /// </summary>
        public static Idea CreateFromServiceObject(Selvano.ProcessAnalyzer.Service.Client.ServiceReference.Idea idea)
        {
            return new Idea(idea.Id,
                            idea.ProjectId,
                            idea.ModelId,
                            idea.ParentId,
                            idea.FeedId,
                            idea.RelatedToObjectIntType,
                            idea.RelatedToObjectId,
                            idea.RelatedToObjectName,
                            idea.RelatedToObjectCreatedDate,
                            idea.RelatedToObjectCreatedByUserId,
                            idea.Header,
                            idea.Text,
                            idea.IntType,
                            idea.IntFlags,
                            idea.CreatedDate,
                            idea.CreatedByUserId,
                            idea.LastModifiedDate,
                            idea.LastModifiedByUserId,
                            idea.HierarchyDepth)
            { IntRuntimeFlags = idea.IntRuntimeFlags };
        }
        /// <summary>
        /// Id is left null so WriteToDatabase inserts; the DateTime.Now values are only local
        /// placeholders, since the insert stamps its own time and user.
        /// </summary>
        public static Idea CreateNewIdeaForModel(Int64? modelId, string header, string text, Int64? parentId = null)
        {
            return new Idea(null, null, modelId, parentId, null, null, null, null, null, null, header, text,
                            (int)IdeaType.Idea, 0, DateTime.Now, null, DateTime.Now, null);
        }
        /// <summary>
        /// Same as the model factory, but ties the idea to a project instead; a missing model or
        /// project can still be filled from the parent on insert.
        /// </summary>
        public static Idea CreateNewIdeaForProject(Int64? projectId, string header, string text, Int64? parentId = null)
        {
            return new Idea(null, projectId, null, parentId, null, null, null, null, null, null, header, text,
                            (int)IdeaType.Idea, 0, DateTime.Now, null, DateTime.Now, null);
        }

        /// <summary>
        /// With a null parentId, the constructor makes the feed the parent.
        /// </summary>
        public static Idea CreateNewIdeaForFeed(Int64? feedId, string header, string text, Int64? parentId = null)
        {
            return new Idea(null, null, null, parentId, feedId, null, null, null, null, null, header, text,
                            (int)IdeaType.Idea, 0, DateTime.Now, null, DateTime.Now, null);
        }

        /// <summary>
        /// The only factory producing IdeaType.Feed; such an entry can later be the parent that
        /// GetFeedIdSql resolves as a feed.
        /// </summary>
        public static Idea CreateNewFeed(string header, string text, Int64? parentId = null)
        {
            return new Idea(null, null, null, parentId, null, null, null, null, null, null, header, text,
                            (int)IdeaType.Feed, 0, DateTime.Now, null, DateTime.Now, null);
        }

        /// <summary>
        /// Copies every data member, including runtime flags and related-object details, so
        /// CreateFromServiceObject can rebuild an equivalent object.
        /// </summary>
        public Selvano.ProcessAnalyzer.Service.Client.ServiceReference.Idea ToServiceObject()
        {
            return new Selvano.ProcessAnalyzer.Service.Client.ServiceReference.Idea()
            {
                Id = Id,
                ProjectId = ProjectId,
                ModelId = ModelId,
                ParentId = ParentId,
                FeedId = FeedId,
                Header = Header,
                Text = Text,
                IntType = IntType,
                IntFlags = IntFlags,
                CreatedDate = CreatedDate,
                CreatedByUserId = CreatedByUserId,
                LastModifiedDate = LastModifiedDate,
                LastModifiedByUserId = LastModifiedByUserId,
                HierarchyDepth = HierarchyDepth,
                IntRuntimeFlags = IntRuntimeFlags,
                RelatedToObjectIntType = RelatedToObjectIntType,
                RelatedToObjectId = RelatedToObjectId,
                RelatedToObjectName = RelatedToObjectName,
                RelatedToObjectCreatedDate = RelatedToObjectCreatedDate,
                RelatedToObjectCreatedByUserId = RelatedToObjectCreatedByUserId
            };
        }

        /// <summary>
        /// The field prefix is applied at once, while the escaped {{0}} survives as {0} for a
        /// second Format call. That slot stays empty in selectFields and receives the report
        /// columns in finalizeSelectFields. For example, with prefix "i." the list starts with
        /// "i.IDE_ID,".
        /// </summary>
        public static void GetSelectFromDatabaseFields(string fieldPrefix, out string selectFields, out string finalizeSelectFields, out string finalizeSelectJoins)
        {
            string reportFullTableName = "PA_REPORT";
            string modelTableName = "PA_MODEL";
            string projectTableName = "PA_PROJECT";
            string viewTableName = "PA_VIEW";
            // The header is cast to NVARCHAR(MAX) and aliased back to IDE_HEADER, so its column
            // name stays the same whatever the prefix is.
            string baseSelectFields = String.Format(@"
{0}IDE_ID,
{0}IDE_PROJECT_ID,
{0}IDE_MODEL_ID,
{0}IDE_PARENT_ID,
{0}IDE_FEED_ID,
{0}IDE_RELATED_TO_OBJECT_TYPE,
{0}IDE_RELATED_TO_OBJECT_ID,
{{0}}
CAST({0}IDE_HEADER AS NVARCHAR(MAX)) AS IDE_HEADER,
{0}IDE_TEXT,
{0}IDE_TYPE,  
{0}IDE_FLAGS,
{0}IDE_CREATED_DATE,
{0}IDE_CREATED_BY,
{0}IDE_LAST_MODIFIED_DATE,
{0}IDE_LAST_MODIFIED_BY
", fieldPrefix);

            // Plain idea columns without report data; the REP columns are only available once
            // finalizeSelectJoins has been added.
            selectFields = String.Format(baseSelectFields, "");
            finalizeSelectFields = String.Format(baseSelectFields, @"
REP_NAME,
REP_CREATED_DATE,
REP_CREATED_BY,
");
            // Subquery that keeps only reports whose model and project do not have bit 1 set in
            // their flags (a missing model or project counts as 0) and that have a view. It reuses
            // the alias PA_REPORT so the outer join can refer to REP_ columns.
            string sqlReport = String.Format(@"
(
  SELECT
    PA_REPORT.*
  FROM
    {0}
      LEFT OUTER JOIN {1} ON
        REP_MODEL_ID = MOD_ID
      LEFT OUTER JOIN {2} ON
        MOD_PROJECT_ID = PRO_ID
      LEFT OUTER JOIN {3} ON
        REP_VIEW_ID = VIE_ID
  WHERE
    (COALESCE(MOD_FLAGS, 0) & 1 = 0) AND
    (COALESCE(PRO_FLAGS, 0) & 1 = 0) AND
    (VIE_ID IS NOT NULL)
) AS PA_REPORT
", reportFullTableName,
modelTableName,
projectTableName,
viewTableName
);
            // The join matches only when the related type equals Bookmark (1) and the ids agree;
            // other ideas still come back, with null report columns.
            finalizeSelectJoins = String.Format(@"
    LEFT OUTER JOIN {1} ON
	  {0}IDE_RELATED_TO_OBJECT_TYPE = {2} AND {0}IDE_RELATED_TO_OBJECT_ID = REP_ID
", fieldPrefix, sqlReport, (int)Idea.RelatedObjectType.Bookmark);

        }

        /// <summary>
        /// Returns a SQL expression for the feed id column of the insert. When FeedId is unset but
        /// a parent exists, it takes the parent's feed id. If that is null, it takes the parent
        /// itself when the parent is a Feed. For example, a parent 42 of type Feed with no feed id
        /// gives 42, while a parent of type Idea with no feed id gives NULL.
        /// </summary>
        string GetFeedIdSql()
        {
            if (!FeedId.HasValue && ParentId.HasValue)  //retrieve feed id from its parent
            {
                return String.Format(@"
COALESCE(
  (SELECT IDE_FEED_ID FROM {0} WHERE IDE_ID = @parentId),
  (CASE WHEN (SELECT 1 FROM {0} WHERE IDE_ID = @parentId AND IDE_TYPE = {1}) IS NULL
   THEN
     NULL
   ELSE
     @parentId
   END)
)
", "PA_IDEA", (int)IdeaType.Feed);
            }
            else
            {
                // A set FeedId, or the case with no parent, both fall back to the parameter, which
                // may be DBNull.
                return "@feedId";
            }
        }

        string GetModelIdSql()
        {
            if (!ModelId.HasValue && ParentId.HasValue)  //retrieve model id from its parent
            {
                return String.Format(@"
COALESCE(
  @modelId,
  (SELECT IDE_MODEL_ID FROM {0} WHERE IDE_ID = @parentId)
)
", "PA_IDEA");
            }
            else
            {
                return "@modelId";
            }
        }

        /// <summary>
        /// Same pattern as the model lookup: an explicit project id, or no parent, uses the
        /// parameter directly.
        /// </summary>
        string GetProjectIdSql()
        {
            if (ProjectId.HasValue || !ParentId.HasValue)
                return "@projectId";
            return String.Format(@"
COALESCE(
  @projectId,
  (SELECT IDE_PROJECT_ID FROM {0} WHERE IDE_ID = @parentId)
)
", "PA_IDEA");
        }

        /// <summary>
        /// Builds the insert with the id expressions above placed at {1} feed, {2} model and {3}
        /// project. It then reads SCOPE_IDENTITY so the new key comes back in the same batch.
        /// </summary>
        void CreateToDatabase(SqlDatabaseOperation operation)
        {
            var sql = String.Format(@"
INSERT INTO {0} 
  (IDE_PROJECT_ID, IDE_MODEL_ID, IDE_PARENT_ID, IDE_FEED_ID, 
   IDE_RELATED_TO_OBJECT_TYPE, IDE_RELATED_TO_OBJECT_ID,
   IDE_HEADER, IDE_TEXT, 
   IDE_TYPE, IDE_FLAGS, IDE_CREATED_DATE, IDE_CREATED_BY, 
   IDE_LAST_MODIFIED_DATE, IDE_LAST_MODIFIED_BY)
VALUES 
  ({3}, {2}, @parentId, {1}, @relatedToObjectType, @relatedToObjectId, @header, @text, @type, @flags, @now, @userId, @now, @userId); 
SELECT SCOPE_IDENTITY();
", "PA_IDEA",
                  GetFeedIdSql(),
                  GetModelIdSql(),
                  GetProjectIdSql());

            var cmd = operation.CreateCommand(sql, System.Data.CommandType.Text, 10 * 1000);
            cmd.Parameters.AddWithValue("@projectId", ProjectId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@parentId", ParentId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@modelId", ModelId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@feedId", FeedId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@relatedToObjectType", RelatedToObjectIntType ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@relatedToObjectId", RelatedToObjectId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@header", Header ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@text", Text ?? (object)DBNull.Value);
            cmd.Parameters.Add(new SqlParameter("@type", System.Data.SqlDbType.Int) { Value = IntType });
            cmd.Parameters.Add(new SqlParameter("@flags", System.Data.SqlDbType.Int) { Value = IntFlags });
            // Created-by and modified-by both come from the operation, and both dates come from
            // @now; the object's own CreatedDate and user ids are not sent.
            cmd.Parameters.Add(new SqlParameter("@userId", System.Data.SqlDbType.Int) { Value = operation.UserId });
            cmd.Parameters.Add(new SqlParameter("@now", System.Data.SqlDbType.DateTime) { Value = DateTime.Now });

            // Setting Id here turns IsInDatabase true, so the next WriteToDatabase updates this
            // row instead of inserting a second one.
            this.Id = Convert.ToInt64(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Changes only the related object, header, text, flags and modification audit; project,
        /// model, parent, feed and type stay as inserted.
        /// </summary>
        void UpdateToDatabase(SqlDatabaseOperation operation)
        {
            var sql = String.Format(@"
UPDATE {0}
SET 
  IDE_RELATED_TO_OBJECT_TYPE = @relatedToObjectType,
  IDE_RELATED_TO_OBJECT_ID = @relatedToObjectId,
  IDE_HEADER = @header,
  IDE_TEXT = @text,
  IDE_FLAGS = @flags,
  IDE_LAST_MODIFIED_DATE = @now,
  IDE_LAST_MODIFIED_BY = @userId
WHERE 
  IDE_ID = @id AND IDE_TYPE = @type;
", "PA_IDEA");

            var cmd = operation.CreateCommand(sql, System.Data.CommandType.Text, 10 * 1000);
            cmd.Parameters.Add(new SqlParameter("@id", System.Data.SqlDbType.BigInt) { Value = Id });
            cmd.Parameters.AddWithValue("@relatedToObjectType", RelatedToObjectIntType ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@relatedToObjectId", RelatedToObjectId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@header", Header ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@text", Text ?? (object)DBNull.Value);
            cmd.Parameters.Add(new SqlParameter("@type", System.Data.SqlDbType.Int) { Value = IntType });
            cmd.Parameters.Add(new SqlParameter("@flags", System.Data.SqlDbType.Int) { Value = IntFlags });
            cmd.Parameters.Add(new SqlParameter("@userId", System.Data.SqlDbType.Int) { Value = operation.UserId });
            cmd.Parameters.Add(new SqlParameter("@now", System.Data.SqlDbType.DateTime) { Value = DateTime.Now });

            cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Single entry point for saving; it needs an open operation that carries the current user
        /// id.
        /// </summary>
        public void WriteToDatabase(SqlDatabaseOperation operation)
        {
            if (IsInDatabase)
            {
                UpdateToDatabase(operation);
                return;
            }
            else
            {
                CreateToDatabase(operation);
                return;
            }
        }

        /// <summary>
        /// Calling it without arguments clears both the related type and id; the related name and
        /// dates stay until the object is loaded again.
        /// </summary>
        public void RelateTo(RelatedObjectType? relatedObjectType = null, Int64? relatedObjectId = null)
        {
            RelatedToObjectType = relatedObjectType;
            RelatedToObjectId = relatedObjectId;
        }
    }

    /// <summary>
    /// Database operation that also carries the acting user's id, which the insert and update
    /// statements in Idea stamp into the audit columns.
    /// </summary>
    public class SqlDatabaseOperation : Selvano.ProcessAnalyzer.Common.Sql.SqlDatabaseOperationBase
    {
        public int UserId { get; private set; }
        public SqlDatabaseOperation(string connectionString, int userId, bool beginTransaction) : base(connectionString, beginTransaction, true)
        {
            this.UserId = userId;
        }

        /// <summary>
        /// Hands the base wrapper a factory for this subclass, so the callback receives an
        /// operation with UserId already set.
        /// </summary>
        public static TResult OperationWrapper<TResult>(string connectionString, int userId, bool beginTransaction, Func<SqlDatabaseOperation, TResult> func, string dbOperationName)
        {
            return Selvano.ProcessAnalyzer.Common.Sql.SqlDatabaseOperationBase.OperationWrapper<TResult, SqlDatabaseOperation>(() => new SqlDatabaseOperation(connectionString, userId, beginTransaction), func, dbOperationName);
        }

        /// <summary>
        /// Variant without a result, built the same way for actions.
        /// </summary>
        public static void OperationWrapper(string connectionString, int userId, bool beginTransaction, Action<SqlDatabaseOperation> action, string dbOperationName)
        {
            Selvano.ProcessAnalyzer.Common.Sql.SqlDatabaseOperationBase.OperationWrapper<SqlDatabaseOperation>(() => new SqlDatabaseOperation(connectionString, userId, beginTransaction), action, dbOperationName);
        }
    }
}
