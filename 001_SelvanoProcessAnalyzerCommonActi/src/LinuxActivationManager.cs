using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Activation;

/// <summary>
/// Dummy activator, no need to activate.
/// </summary>
internal class LinuxActivationManager : IActivationManager
{
    /// <summary>
    /// Always true, so callers never go on to request activation on this platform.
    /// </summary>
    public bool IsServiceActivated()
    {
        // Do not care if it has been activated or not.
        return true;
    }

    public string VerifyActivationRequestSettings()
    {
        // Nothing to verify.
        return string.Empty;
    }

    public ActivationType ActivateServiceIfNeeded(out string activationTextOrErrors)
    {
        activationTextOrErrors = string.Empty;
        // Reported as already activated rather than failed, with no text or errors.
        return ActivationType.AlreadyActivated;
    }
    public void DoManualActivation(out string manualActivationMessage)
    {
        manualActivationMessage = string.Empty;
    }

    /// <summary>
    /// Fixed text explaining why activation is not supported here.
    /// </summary>
    public string ActivationText { get; } = "Activation not supported in non-windows operating system.";

    /// <summary>
    /// Empty, as this activator has no licence file.
    /// </summary>
    public string LicenseFileName { get; } = string.Empty;

    /// <summary>
    /// No quotas: this activator puts no limits on the database objects.
    /// </summary>
    public DatabaseQuotaDefinitions GetDatabaseObjectQuotas()
    {
        return new DatabaseQuotaDefinitions();
    }

    // The limits given by the configuration stay as they are.
    public void AdjustMaximumNumberOfModels(ref int? maxCount)
    {
    }

    public void AdjustMaximumModelComplexity(ref long? maxNumEvents, ref long? maxNumEventAttributes, ref long? maxNumCaseAttributes)
    {
    }

    public void AdjustIntegrationQuota(ref long? maxNumTables, ref long? maxNumColumns, ref long? maxNumRows)
    {
    }

    public DataSourceTypes GetEnabledDataSourceTypes()
    {
        return DataSourceTypes.Standalone | DataSourceTypes.WebService | DataSourceTypes.CustomDatabase;
    }
}
