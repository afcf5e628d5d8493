using SistemaPesaje.Data.Sqlite;

namespace SistemaPesaje.Tests;

/// <summary>
/// Shared test helper: a fresh SQLite demo database, made by the program's own
/// SqliteDemoDatabaseInitializer in a new temporary folder.
/// </summary>
public static class DemoDatabase
{
    public static async Task<SqliteConnectionFactory> CreateAsync()
    {
        var carpeta = Path.Combine(Path.GetTempPath(), "SistemaPesajeTests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(carpeta);
        var factory = new SqliteConnectionFactory($"Data Source={Path.Combine(carpeta, "demo.db")}");
        await new SqliteDemoDatabaseInitializer(factory).InitializeAsync();
        return factory;
    }
}
