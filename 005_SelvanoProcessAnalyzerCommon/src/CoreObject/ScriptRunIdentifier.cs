namespace Selvano.ProcessAnalyzer.Common.CoreObject;

/// <summary>
/// Unique identifier for a script run operation.
/// </summary>
public record ScriptRunIdentifier
{
	/// <summary>
	/// Backing fields let both the constructor and the init accessors set the values while keeping
	/// them readonly.
	/// </summary>
	readonly long _operationId = default;
	readonly long _runId = default;

	/// <summary>
	/// Record equality compares these two ids, so two runs match only when both operation and run
	/// ids are equal.
	/// </summary>
	public ScriptRunIdentifier(long OperationId, long RunId)
	{

		_operationId = OperationId;
		_runId = RunId;
	}


	/// <summary>
	/// Gets the unique identifier of the operation associated with the current instance.
	/// </summary>
	public long OperationId { get => _operationId; init => _operationId = value; }


	/// <summary>
	/// Gets the unique identifier for the run.
	/// </summary>
	public long RunId { get => _runId; init => _runId = value; }
}
