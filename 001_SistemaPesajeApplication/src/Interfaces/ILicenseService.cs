using SistemaPesaje.Application.Models;

namespace SistemaPesaje.Application.Interfaces;

public interface ILicenseService
{
    Task<LicenseStatus> GetStatusAsync();
    Task<LicenseStatus> ActivateAsync(string licenseKey);
    /// <summary>
    /// Every operation returns the resulting license status rather than throwing on a refused
    /// license.
    /// </summary>
    Task<LicenseStatus> StartTrialAsync(TrialActivationRequest request);
}
