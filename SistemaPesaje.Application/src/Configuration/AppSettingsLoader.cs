/*
 * Loads settings by layering a required appsettings.json beside the executable with two optional
 * local overrides: first a machine-wide file under common application data, then a per-user file.
 * Each later file overrides keys from the earlier ones. After binding, Normalize reconciles the
 * connections: names are trimmed and made unique, and the single Database entry becomes the only
 * connection when the list is empty. It then chooses the active connection and mirrors it into
 * Database. SaveLocal normalizes, strips connection strings and the License section, and writes
 * JSON to the machine-wide file, falling back to the per-user file when that write fails.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using SistemaPesaje.Application.Models;

namespace SistemaPesaje.Application.Configuration;

public static class AppSettingsLoader
{
    /// <summary>
    /// Name given to connections with a blank name and to the single Database entry when it is
    /// unnamed.
    /// </summary>
    private const string DefaultConnectionName = "Produccion";

    public static string ProgramDataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SistemaPesaje");

    public static string UserDataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SistemaPesaje");

    public static string LocalSettingsPath =>
        Path.Combine(ProgramDataFolder, "appsettings.local.json");

    public static string UserLocalSettingsPath =>
        Path.Combine(UserDataFolder, "appsettings.local.json");

    public static AppSettings Load()
    {
        // Sources added later win, so the per-user file overrides the machine-wide one, which
        // overrides the shipped appsettings.json; a missing appsettings.json throws.
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false)
            .AddJsonFile(LocalSettingsPath, optional: true)
            .AddJsonFile(UserLocalSettingsPath, optional: true)
            .Build();

        // Get returns null when there is nothing to bind; a fresh AppSettings with defaults is
        // used then.
        var settings = configuration.Get<AppSettings>() ?? new AppSettings();
        return Normalize(settings);
    }

    public static string SaveLocal(AppSettings settings)
    {
        var normalized = Normalize(settings);
        // Persisted copies drop ConnectionString, which BuildConnectionString fills with the plain
        // password, so only the DPAPI-protected form reaches the file.
        var persistedConnections = normalized.DatabaseConnections
            .Select(DatabaseConnectionHelper.CreatePersistable)
            .ToList();
        // Active entry is the one matching the active name case-insensitively, else the first
        // entry, else a blank entry named Produccion.
        var activeConnection = persistedConnections.FirstOrDefault(connection =>
                                   string.Equals(connection.ConnectionName, normalized.ActiveDatabaseConnectionName, StringComparison.OrdinalIgnoreCase))
                               ?? persistedConnections.FirstOrDefault()
                               ?? DatabaseConnectionHelper.CreatePersistable(new DatabaseSettings { ConnectionName = DefaultConnectionName });
        var persisted = new AppSettings
        {
            Database = activeConnection,
            DatabaseConnections = persistedConnections,
            ActiveDatabaseConnectionName = activeConnection.ConnectionName,
            Estacion = normalized.Estacion,
            Bascula = normalized.Bascula,
            Impresora = normalized.Impresora,
            Captura = normalized.Captura
        };
        // Serializing to a node lets the License property be removed from the output before it is
        // written.
        var node = JsonSerializer.SerializeToNode(persisted)!.AsObject();
        node.Remove(nameof(AppSettings.License));
        var json = node.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

        try
        {
            // On access, I/O or security errors the same JSON goes to the per-user file instead;
            // the returned path tells the caller which file was written.
            Directory.CreateDirectory(ProgramDataFolder);
            File.WriteAllText(LocalSettingsPath, json);
            return LocalSettingsPath;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // Failures here are not caught and reach the caller.
            Directory.CreateDirectory(UserDataFolder);
            File.WriteAllText(UserLocalSettingsPath, json);
            return UserLocalSettingsPath;
        }
    }

    /// <summary>
    /// Mutates and returns the instance passed in, or a new one for null; Database ends up as the
    /// same object as the chosen list entry, not a copy.
    /// </summary>
    public static AppSettings Normalize(AppSettings? settings)
    {
        var normalized = settings ?? new AppSettings();
        var normalizedConnections = new List<DatabaseSettings>();

        foreach (var conn in normalized.DatabaseConnections ?? new List<DatabaseSettings>())
        {
            // Each entry either gets its connection string rebuilt from its fields or has its
            // fields filled from its raw connection string.
            var normalizedConnection = DatabaseConnectionHelper.Normalize(conn);
            normalizedConnection.ConnectionName = SanitizeConnectionName(normalizedConnection.ConnectionName);
            
            // A blank name becomes Produccion, or Produccion 2 and so on if taken; a second entry
            // named planta after Planta becomes planta 2, since names compare without regard to
            // case.
            if (string.IsNullOrWhiteSpace(normalizedConnection.ConnectionName))
            {
                normalizedConnection.ConnectionName = GenerateUniqueConnectionName(normalizedConnections, DefaultConnectionName);
            }
            else if (normalizedConnections.Any(existing => string.Equals(existing.ConnectionName, normalizedConnection.ConnectionName, StringComparison.OrdinalIgnoreCase)))
            {
                normalizedConnection.ConnectionName = GenerateUniqueConnectionName(normalizedConnections, normalizedConnection.ConnectionName);
            }

            normalizedConnections.Add(normalizedConnection);
        }

        // Normalized even when the list is not empty, because its name is the second choice for
        // the active connection below.
        var legacyDatabase = DatabaseConnectionHelper.Normalize(normalized.Database);

        if (normalizedConnections.Count == 0)
        {
            legacyDatabase.ConnectionName = string.IsNullOrWhiteSpace(legacyDatabase.ConnectionName)
                ? DefaultConnectionName
                : SanitizeConnectionName(legacyDatabase.ConnectionName);
            
            if (string.IsNullOrWhiteSpace(legacyDatabase.ConnectionName))
            {
                legacyDatabase.ConnectionName = DefaultConnectionName;
            }
            
            normalizedConnections.Add(legacyDatabase);
        }

        // Choice order: the stored active name, then the single Database entry's name, then the
        // first connection; the list has at least one entry here, so index 0 is always valid.
        var activeName = SanitizeConnectionName(normalized.ActiveDatabaseConnectionName);
        var activeConnection = normalizedConnections.FirstOrDefault(connection =>
                                   string.Equals(connection.ConnectionName, activeName, StringComparison.OrdinalIgnoreCase))
                               ?? normalizedConnections.FirstOrDefault(connection =>
                                   string.Equals(connection.ConnectionName, legacyDatabase.ConnectionName, StringComparison.OrdinalIgnoreCase))
                               ?? normalizedConnections[0];

        normalized.DatabaseConnections = normalizedConnections;
        normalized.ActiveDatabaseConnectionName = activeConnection.ConnectionName;
        normalized.Database = activeConnection;
        normalized.Database.ConnectionString = DatabaseConnectionHelper.Normalize(normalized.Database).ConnectionString;

        return normalized;
    }

    /// <summary>
    /// Returns the trimmed base name if unused, otherwise appends the lowest free number from 2 up;
    /// with Produccion and Produccion 2 taken, Produccion gives Produccion 3.
    /// </summary>
    private static string GenerateUniqueConnectionName(IEnumerable<DatabaseSettings> existingConnections, string baseName)
    {
        baseName = SanitizeConnectionName(baseName);
        
        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = DefaultConnectionName;
        }

        // Existing names are trimmed and compared case-insensitively, and null names count as
        // empty.
        var existingNames = new HashSet<string>(existingConnections.Select(connection => connection.ConnectionName?.Trim() ?? string.Empty), StringComparer.OrdinalIgnoreCase);
        
        if (!existingNames.Contains(baseName))
        {
            return baseName;
        }

        var counter = 2;
        while (existingNames.Contains($"{baseName} {counter}"))
        {
            counter++;
        }

        return $"{baseName} {counter}";
    }

    private static string SanitizeConnectionName(string? connectionName)
    {
        return (connectionName ?? string.Empty).Trim();
    }
}
