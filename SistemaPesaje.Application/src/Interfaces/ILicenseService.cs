using SistemaPesaje.Application.Models;

namespace SistemaPesaje.Application.Interfaces;

public interface ILicenseService
{
    Task<LicenseStatus> GetStatusAsync();
    Task<LicenseStatus> ActivateAsync(string licenseKey);
    /// <summary>
    /// GetStatusAsync never throws and returns a status without license instead. ActivateAsync and
    /// StartTrialAsync return a status only when the server grants the license; a refusal or an
    /// unreachable server throws an exception with a readable message.
    /// </summary>
    Task<LicenseStatus> StartTrialAsync(TrialActivationRequest request);
}
