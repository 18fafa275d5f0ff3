/*
 * Declares the kinds of activation and the contract for license activation: checking and
 * performing it, exposing its text and license file, and applying license limits. The Adjust
 * methods take nullable limits by ref, so an implementation replaces the caller's values in place.
 */
namespace Selvano.Utils
{
	/// <summary>
	/// Implicit values 0 to 13, in declaration order.
	/// </summary>
	public enum ActivationType
	{
		NoActivation,
		StandaloneEvaluation,
		StandaloneXpress,
		StandaloneFull,
		DatabaseFull,
		ServicePa,
		ServiceIntegrationPlatform,
		ServicePaAndIntegrationPlatform,
		Undefined,
		NotActivated,
		AlreadyActivated,
		ActivationCode,
		Evaluation,
		Limited
	}

	public interface IActivationManager
	{
		bool IsServiceActivated();
		/// <summary>
		/// Empty when the settings an activation request needs are in order, else what is wrong.
		/// </summary>
		string VerifyActivationRequestSettings();
		ActivationType ActivateServiceIfNeeded(out string activationTextOrErrors);
		void DoManualActivation(out string manualActivationMessage);
		string ActivationText { get; }
		string LicenseFileName { get; }

		DatabaseQuotaDefinitions GetDatabaseObjectQuotas();
		void AdjustMaximumNumberOfModels(ref int? maxCount);
		void AdjustMaximumModelComplexity(ref long? maxNumEvents, ref long? maxNumEventAttributes, ref long? maxNumCaseAttributes);

		void AdjustIntegrationQuota(ref long? maxNumTables, ref long? maxNumColumns, ref long? maxNumRows);
		DataSourceTypes GetEnabledDataSourceTypes();
	}
}
