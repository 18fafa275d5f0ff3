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
		Calculated
	}

	public enum FlowchartComparisonMode
	{
		None,
		Filters,
		CaseAttributes,
		CaseAttributesWithTotals,
		CaseAttributesAndFilters,
		CaseAttributesAndFiltersWithTotals,
		Runtime,
	}

	public enum DataSourceColumnNames
	{
		/// <summary>
		/// Values start at 1, so a default of 0 matches none of the columns.
		/// </summary>
		CaseId = 1,
		EventType,
		Timestamp,
		Cost
	}

	public enum ClientSideOperationType
	{
		Import,
		CallWebService
	}

	public interface IProgressHandler
	{
		ComplexOperationWrapper OperationWrapper { get; set; }
		bool OperationCanceled { get; }
		/// <summary>
		/// Returns the operation id for the progress that has just been set up.
		/// </summary>
		long InitializeProgressHandler(ModelViewId ids, string operationName, string addtitionalData, long maxValue, bool isConnectionAttempt);
		/// <summary>
		/// The ensureMinimumRemainingSteps flag keeps the remaining steps from reaching zero before
		/// the work is done.
		/// </summary>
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
		/// <summary>
		/// Push and Pop must be called in pairs to nest sub-operation progress.
		/// </summary>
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
		/// Check throws when access is missing, while UserHasPermission returns false; a null ids
		/// value asks for access that is not tied to a model or view.
		/// </summary>
		void CheckUserPermission(IEnumerable<PermissionType> requestedAccesses, ModelViewId ids = null);
		bool UserHasPermission(IEnumerable<PermissionType> requestedAccesses, ModelViewId ids = null);
	}

	public enum IdParameterTypes
	{
		/// <summary>
		/// Explicit values are kept because these numbers may be stored or sent, which is also why
		/// there is no 2.
		/// </summary>
		Model = 1,
		Project = 3
	}

	/// <summary>
	/// The numbers are explicit and must stay stable, so new permissions are appended at the end.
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
	}

	/// <summary>
	/// Renaming a member or changing the namespace breaks serialized clients.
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
	}

	/// <summary>
	/// Powers of two so that the values can be combined; 0 means no source type is enabled.
	/// </summary>
	[Flags]
	public enum DataSourceTypes
	{
		Standalone = 0x01,
		WebService = 0x02,
		CustomDatabase = 0x04
	}

	/// <summary>
	/// Defines possible values for DatabaseAvailabilityMode type.
	/// </summary>
	public enum DatabaseAvailabilityMode
	{
		Available = 0,
		Archived,
		Unavailable
	}

	public enum AnalysisResultType
	{
		Table = 0,
		Normal = 1
	}

	public enum ExtraAttributeType
	{
		Any = 0,
		ModelAttribute = 1,
		EventAttribute = 2,
		CaseAttribute = 3
	}

	public enum VersionType
	{
		ModelCompatibility = 0,
		MinimumDatabase = 1,
		InitializationScript = 2,
	}

	public enum AuthenticationMethod
	{
		BuiltIn = 1,
		LDAP = 2
	}

	public enum PublishMode
	{
		/// <summary>
		/// -1 marks Unsupported, separate from the valid non-negative modes.
		/// </summary>
		Unsupported = -1,
		ModelDefault = 0,
		Public = 1,
		Private = 2,
		Hidden = 3,
	}

	public interface ICalcObject : IComparable
	{
		string CalcId { get; }
	}

	public interface IDataTableReader : IDataReader
	{
		bool ReadNext();
		string GetColumnName(int index);
		string GetString();
		DateTime GetDateTime();
		object GetValue();
		/// <summary>
		/// Rewinds the reader so that reading starts again at rowIndex, which defaults to the first
		/// row.
		/// </summary>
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
		bool Canceled { get; }
		DateTime StartTime { get; }
		ProgressHelper ProgressHelper { get; }
	}
}
