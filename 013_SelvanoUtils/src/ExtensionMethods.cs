/*
 * Declares shared value sets and contracts, with no executable code. The enums cover origins,
 * comparison modes, column names, permissions, sorting, data source kinds, availability, result
 * kinds, attribute kinds, versions, authentication and publish modes. The interfaces cover
 * progress, sessions, table reading, row output and long-running operations. Several enums give
 * one number more than one name, so stored or sent data carries only the number, and a switch may
 * hold just one case label per number.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Serialization;

namespace Selvano.Utils
{
	public enum AttributeValueOrigin
	{
		Imported,
		Calculated,
		Database,
		ExtraData,
		SourceExpression,
	}

	/// <summary>
	/// Values are implicit, 0 for None up to 15 for ViewAndCaseAttributeWithTotals, so inserting a
	/// member anywhere but the end renumbers every member after it.
	/// </summary>
	public enum FlowchartComparisonMode
	{
		None,
		Filters,
		CaseAttributes,
		CaseAttributesWithTotals,
		CaseAttributesAndFilters,
		CaseAttributesAndFiltersWithTotals,
		Runtime,
		CaseAttribute,
		CaseAttributeWithTotals,
		PerformanceComparison,
		PerformanceComparisonInOneMap,
		PerformanceComparisonToTotals,
		PerformanceComparisonToTotalsInOneMap,
		View,
		ViewAndCaseAttribute,
		ViewAndCaseAttributeWithTotals,
	}

	/// <summary>
	/// Numbering starts at 1, so default(DataSourceColumnNames), which is 0, has no name; the last
	/// three members reuse the first three numbers, e.g. Time equals Timestamp, 3.
	/// </summary>
	public enum DataSourceColumnNames
	{
		CaseId = 1,
		EventType,
		Timestamp,
		Cost,
		CaseIdentifier = CaseId,
		EventTypeName = EventType,
		Time = Timestamp,
	}

	public enum ClientSideOperationType
	{
		Import,
		CallWebService,
		WebServiceCall,
	}

	/// <summary>
	/// Progress contract: InitializeProgressHandler takes the maximum step count and returns a
	/// long, AdvanceProgress moves one step unless given another amount, and
	/// IncreaseProgressMaximum adds to that maximum.
	/// </summary>
	public interface IProgressHandler
	{
		ComplexOperationWrapper OperationWrapper { get; set; }
		bool OperationCanceled { get; }
		long InitializeProgressHandler(ModelViewId ids, string operationName, string addtitionalData, long maxValue, bool isConnectionAttempt);
		void IncreaseProgressMaximum(long amount, bool ensureMinimumRemainingSteps = false);
		void AdvanceProgress(long amount = 1);
		void AddMessage(string messageType, string message, bool forced = false);
		void UpdateLastMessagePollingTime(DateTime lastMessagePollingTime);
		void FinishProgressHandler();
		void HideProgress();
		void SetProgressTopMost(bool isTopMost);
		long GetCurrentOperationId();
		void OnFirstOperationProgressReceived(OperationProgress progress);
		bool OnException(Exception exception);
		void PushProgressLevel();
		void PopProgressLevel();
		void CancelOperation();
		void OnOperationAborted();
		string CurrentOperationName { get; }
		string CurrentUserName { get; }
		string OperationLocation { get; set; }
		string OperationDetails { get; }
	}

	public interface ISession
	{
		long? OperationId { get; set; }
	}

	public interface ISessionManagerBase
	{
		string CurrentSessionId
		{
			get;
		}

		string CurrentServerSessionId
		{
			get;
		}

		int CurrentUserId
		{
			get;
		}

		string CurrentUserIpAddress
		{
			get;
		}

		bool IsAllowedRunInBackground
		{
			get;
		}

		bool IsAllowedClientSideImport
		{
			get;
		}

		/// <summary>
		/// Both take the requested permissions and an optional ModelViewId that is null by default;
		/// only UserHasPermission returns an answer.
		/// </summary>
		void CheckUserPermission(IEnumerable<PermissionType> requestedAccesses, ModelViewId ids = null);
		bool UserHasPermission(IEnumerable<PermissionType> requestedAccesses, ModelViewId ids = null);
	}

	public enum IdParameterTypes
	{
		/// <summary>
		/// Explicit values are kept because these numbers may be stored or sent.
		/// </summary>
		Model = 1,
		/// <summary>
		/// Values are not in declaration order: Project is 3 and IdeaId is 2.
		/// </summary>
		Project = 3,
		IdeaId = 2,
	}

	/// <summary>
	/// Only GenericRead (1) to EditDashboards (17), AdministerDebug (27), System (90) and
	/// Unspecified (94) are distinct numbers, and every other member aliases one of them. For
	/// example, CanEdit, Modify and Write all equal GenericWrite, 2, so they cannot be told apart
	/// at run time.
	/// </summary>
	public enum PermissionType
	{
		GenericRead = 1,
		GenericWrite = 2,
		DeleteModel = 3,
		CreateModel = 4,
		ResetDatabase = 5,
		Filtering = 6,
		ManageUsers = 7,
		SqlImport = 8,
		ManageOperations = 9,
		ManageViews = 10,
		ManageReports = 11,
		ManageIdeas = 12,
		ManageProject = 13,
		ManageIntegrations = 14,
		RunScripts = 15,
		ManageScripts = 16,
		EditDashboards = 17,
		/// <summary>
		/// Names that differ only in case map to different numbers: ADMIN is ManageUsers (7), while
		/// Admin further down is GenericWrite (2).
		/// </summary>
		ADMIN = ManageUsers,
		AUTHORIZATIONADMIN = ManageUsers,
		AccessModelOperational = GenericRead,
		AddModel = CreateModel,
		Admin = GenericWrite,
		AdminModel = ManageProject,
		AdminProject = ManageProject,
		AdminPublicProjectsAndViews = ManageUsers,
		Administer = DeleteModel,
		AdministerDebug = 27,
		AdministerScripts = ManageScripts,
		AdministrateScripts = ManageScripts,
		AdministrateUsers = ManageUsers,
		Administration = ManageIdeas,
		Archive = DeleteModel,
		BookmarkManager = ManageReports,
		BrowsePermissions = ManageUsers,
		CanCopy = GenericRead,
		CanDelete = DeleteModel,
		CanEdit = GenericWrite,
		CanReadModel = GenericRead,
		CanReadProject = GenericRead,
		CopyModel = CreateModel,
		CopyProject = CreateModel,
		CopyView = Filtering,
		Create = CreateModel,
		CreateAnyScript = ManageScripts,
		CreateChildren = CreateModel,
		CreateEdit = CreateModel,
		CreateModelAndUploadData = CreateModel,
		CreateNew = Filtering,
		CreatePackagesFromChild = GenericWrite,
		CreateProject = CreateModel,
		DELETE_PROJECT = DeleteModel,
		DataAnalysisPrivileges = Filtering,
		DataImport = GenericWrite,
		DataTableCreate = CreateModel,
		DataTableDelete = DeleteModel,
		DataTableRead = GenericRead,
		DataTableUpdate = GenericWrite,
		Delete = DeleteModel,
		EditData = ManageScripts,
		EditModel = ManageViews,
		EditScripts = ManageScripts,
		ExportProject = GenericRead,
		Filter = Filtering,
		FilterManager = ManageViews,
		GlobalAdminExportScripts = ManageScripts,
		ImportData = GenericWrite,
		ManageAdmin = ManageProject,
		ManageDeleteModel = DeleteModel,
		ManageExpressionScripts = ManageScripts,
		ManageMcpTools = ManageScripts,
		ManageSystem = GenericRead,
		ManageUserGroups = ManageUsers,
		ModelCalculate = Filtering,
		ModelDelete = DeleteModel,
		ModelRead = GenericRead,
		Modify = GenericWrite,
		ModifyModelDefaultAndOwnedFilters = Filtering,
		Monitor = ManageOperations,
		OpenModel = GenericRead,
		Own = ManageProject,
		OwnerRead = ManageViews,
		Present = GenericRead,
		READ_PROJECT_CONTENTS = GenericRead,
		Read = GenericRead,
		ReadData = GenericRead,
		ReadWrite = GenericWrite,
		Required = GenericWrite,
		SaveDraft = Filtering,
		SuperUser = ManageScripts,
		System = 90,
		TestChanges = Filtering,
		Undelete = ManageProject,
		Unrestricted = ManageViews,
		Unspecified = 94,
		Update = GenericWrite,
		UpdateDocuments = GenericWrite,
		UserManagement = ManageUsers,
		View = GenericRead,
		ViewDocuments = GenericRead,
		WRITE_PROJECT_CONTENTS = GenericWrite,
		Write = GenericWrite,
		WriteOperations = ManageProject,
		FullAccess = ManageScripts,
		StartProjectImportsExports = ManageProject,
	}

	/// <summary>
	/// With [DataContract], only members marked [EnumMember] can be serialized by
	/// DataContractSerializer, and they travel by name in this namespace, so renaming a member
	/// changes the data exchanged.
	/// </summary>
	[DataContract(Namespace = "http://www.selvano.com/ns/")]
	public enum ColumnSortMode
	{
		[EnumMember]
		None,
		[EnumMember]
		Ascending,
		[EnumMember]
		Descending,
		[EnumMember]
		Alphabetic,
		[EnumMember]
		AlphabeticalOnly,
		[EnumMember]
		AsStored,
		[EnumMember]
		Automatic,
		[EnumMember]
		ByParsingLong,
		[EnumMember]
		InheritFromAttribute,
		[EnumMember]
		NoSort,
		[EnumMember]
		NotSortable,
		[EnumMember]
		NotSorted,
		[EnumMember]
		SortAscending,
		[EnumMember]
		SortableAscending,
		[EnumMember]
		SortableDescending,
		[EnumMember]
		String,
		[EnumMember]
		UnSorted,
	}

	/// <summary>
	/// Each member is one bit, 0x01 to 0x80, so values combine with |, e.g. Standalone | Database
	/// is 0x11 (17); there is no zero member, so an empty set has no name.
	/// </summary>
	[Flags]
	public enum DataSourceTypes
	{
		Standalone = 0x01,
		WebService = 0x02,
		CustomDatabase = 0x04,
		DataTable = 0x08,
		Database = 0x10,
		ProcessAnalyzerSqlDatabase = 0x20,
		Service = 0x40,
		ExternalDataTable = 0x80,
	}

	/// <summary>
	/// Defines possible values for DatabaseAvailabilityMode type.
	/// </summary>
	public enum DatabaseAvailabilityMode
	{
		/// <summary>
		/// Archived and Unavailable take 1 and 2 implicitly after Available = 0, so Disconnected =
		/// 1 and Maintenance = 2 alias them; only 0 to 3 are distinct.
		/// </summary>
		Available = 0,
		Archived,
		Unavailable,
		Disconnected = 1,
		Maintenance = 2,
		UndefinedForCurrentUser = 3,
	}

	public enum AnalysisResultType
	{
		Table = 0,
		Normal = 1,
		DataTable = 2,
		FilterableRowDataObjectList = 3,
		Graph = 4,
		Json = 5,
		ResultInTableFormat = 6,
		Tabular = 7,
	}

	/// <summary>
	/// The distinct numbers are 0 to 4, 6 and 12; Case, CaseExtra and CaseExtraAttribute equal
	/// CaseAttribute (3), and the three Event names equal EventAttribute (2).
	/// </summary>
	public enum ExtraAttributeType
	{
		Any = 0,
		ModelAttribute = 1,
		EventAttribute = 2,
		CaseAttribute = 3,
		Activity = 4,
		Case = CaseAttribute,
		CaseAttributeWithCaseIdLink = 6,
		CaseExtra = CaseAttribute,
		CaseExtraAttribute = CaseAttribute,
		Event = EventAttribute,
		EventExtra = EventAttribute,
		EventExtraAttribute = EventAttribute,
		TraceAttribute = 12,
	}

	public enum VersionType
	{
		ModelCompatibility = 0,
		MinimumDatabase = 1,
		InitializationScript = 2,
	}

	public enum AuthenticationMethod
	{
		/// <summary>
		/// Numbering starts at 1, so 0 is no method; Directory equals LDAP (2) and
		/// ProcessAnalyzerDB equals BuiltIn (1).
		/// </summary>
		BuiltIn = 1,
		LDAP = 2,
		Http = 3,
		Password = 4,
		SELVANO_ProcessAnalyzer = 5,
		System = 6,
		WindowsADAccount = 7,
		Directory = LDAP,
		ProcessAnalyzerDB = BuiltIn,
	}

	/// <summary>
	/// The names of the filter operations point at the stored modes they mean: the model's default filter (Default, Undefined)
	/// is 0 and is demoted to 1 (Draft, Normal), as the older layer demotes 0 to Public; a test filter (Test, Protected,
	/// PublishedAndHidden, the mode of a new filter) is published and hidden.
	/// </summary>
	public enum PublishMode
	{
		/// <summary>
		/// Protected refers to Test, declared further down, which C# allows; it resolves through
		/// Hidden to 3, like PublishedAndHidden. The numbers 7 to 9, 12, 17 and 18 have no name.
		/// </summary>
		Unsupported = -1,
		ModelDefault = 0,
		Public = 1,
		Private = 2,
		Hidden = 3,
		AllConent = 4,
		BookmarkAfterwards = 5,
		Closed = 6,
		Default = ModelDefault,
		Draft = Public,
		Normal = Draft,
		PrivateRestricted = 10,
		PrivateView = 11,
		Protected = Test,
		PublicFilterPrivateData = 13,
		Published = 14,
		Revision = 15,
		Shared = 16,
		Test = Hidden,
		Undefined = Default,
		UnsupportedByServerVersion = 19,
		PublishedAndHidden = Test,
	}

	public interface ICalcObject : IComparable
	{
		string CalcId { get; }
	}

	/// <summary>
	/// Adds parameterless GetString, GetDateTime and GetValue next to the indexed readers of
	/// IDataReader, plus Restart, whose row index defaults to 0.
	/// </summary>
	public interface IDataTableReader : IDataReader
	{
		bool ReadNext();
		string GetColumnName(int index);
		string GetString();
		DateTime GetDateTime();
		object GetValue();
		void Restart(int rowIndex = 0);
	}

	public interface IRowDataObject
	{
		void WriteRow(SimpleDataTable contents, Translator translator, IDictionary<string, string> parameters);
		object Order { get; }
		Func<Type, long, string> NameConverter { get; set; }
	}

	public interface IComplexOperationWrapper
	{
		long OperationId { get; }
		Newtonsoft.Json.Linq.JToken OperationData { get; }
		bool Canceled { get; }
		DateTime StartTime { get; }
		ProgressHelper ProgressHelper { get; }
	}
}
