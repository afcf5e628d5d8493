/*
 * Picks the database provider from the license state: a trial license gets SQLite on the demo file
 * path given to the constructor, with the connection string built from that same path, and any
 * other license gets SQL Server with the connection string taken from the settings.
 */
using SistemaPesaje.Application.Configuration;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Models;

namespace SistemaPesaje.Application.Services;

/// <summary>
/// Selección real de proveedor: trial fuerza SQLite demo; en otro caso usa SQL Server.
/// </summary>
public sealed class DefaultDatabaseProviderSelector : IDatabaseProviderSelector
{
    private readonly string _demoDatabasePath;

    public DefaultDatabaseProviderSelector(string demoDatabasePath)
    {
        _demoDatabasePath = demoDatabasePath;
    }

    public DatabaseProviderSelection Select(AppSettings settings, LicenseStatus licenseStatus)
    {
        if (licenseStatus.IsTrial)
        {
            return new DatabaseProviderSelection
            {
                Provider = DatabaseProviderKind.Sqlite,
                DataFilePath = _demoDatabasePath,
                ConnectionString = $"Data Source={_demoDatabasePath}"
            };
        }

        // DataFilePath is left unset on this branch; only the trial branch fills it.
        return new DatabaseProviderSelection
        {
            Provider = DatabaseProviderKind.SqlServer,
            ConnectionString = settings.Database.ConnectionString
        };
    }
}
