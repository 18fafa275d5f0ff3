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
}
