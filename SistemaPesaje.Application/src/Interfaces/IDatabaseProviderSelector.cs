/*
 * Chooses a database provider from the loaded settings and the current license status.
 */
using SistemaPesaje.Application.Configuration;
using SistemaPesaje.Application.Models;

namespace SistemaPesaje.Application.Interfaces;

public interface IDatabaseProviderSelector
{
    DatabaseProviderSelection Select(AppSettings settings, LicenseStatus licenseStatus);
}
