/*
 * Checks three start-up rules on settings built in memory: how AppSettingsLoader.Normalize settles
 * the connection list and the active connection, how the provider selector chooses SQLite for a
 * trial and SQL Server otherwise, and how scale lines are read as weights. No file or database is
 * touched.
 */
using SistemaPesaje.Application.Configuration;
using SistemaPesaje.Application.Models;
using SistemaPesaje.Application.Services;
using Xunit;

namespace SistemaPesaje.Tests;

public class ConfiguracionTests
{
    [Fact]
    public void Normalize_SinConexiones_UsaLaEntradaDatabaseConNombrePorDefecto()
    {
        // With no entries in DatabaseConnections, the lone Database entry becomes the only
        // connection. It is named "Produccion" and is the same object as settings.Database.
        var settings = AppSettingsLoader.Normalize(new AppSettings
        {
            Database = new DatabaseSettings { ConnectionString = "Server=srv;Database=Pesaje;Integrated Security=True" }
        });

        var unica = Assert.Single(settings.DatabaseConnections);
        Assert.Equal("Produccion", unica.ConnectionName);
        Assert.Same(unica, settings.Database);
        Assert.Equal("Produccion", settings.ActiveDatabaseConnectionName);
    }

    [Fact]
    public void Normalize_NombresRepetidosOVacios_SeVuelvenUnicos_YActivaLaNombrada()
    {
        var settings = AppSettingsLoader.Normalize(new AppSettings
        {
            DatabaseConnections =
            {
                new DatabaseSettings { ConnectionName = " Planta ", Server = "a", DatabaseName = "A" },
                new DatabaseSettings { ConnectionName = "planta", Server = "b", DatabaseName = "B" },
                new DatabaseSettings { ConnectionName = "", Server = "c", DatabaseName = "C" }
            },
            ActiveDatabaseConnectionName = "PLANTA 2 "
        });

        // Traced: " Planta " is trimmed to "Planta". "planta" repeats it ignoring case, so it
        // becomes "planta 2". The empty name becomes "Produccion". The active name "PLANTA 2 "
        // then matches "planta 2" once trimmed, ignoring case, and takes that stored spelling.
        Assert.Equal(new[] { "Planta", "planta 2", "Produccion" },
            settings.DatabaseConnections.Select(c => c.ConnectionName));
        Assert.Equal("planta 2", settings.ActiveDatabaseConnectionName);
        // Database is the second entry, whose connection string is built from its Server and
        // DatabaseName, hence "Database=B".
        Assert.Same(settings.DatabaseConnections[1], settings.Database);
        Assert.Contains("Database=B", settings.Database.ConnectionString, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void Normalize_ActivaDesconocida_TomaLaDeDatabase_LuegoLaPrimera()
    {
        // An active name that matches nothing falls back to the name held in Database
        // ("Respaldo"). When Database has no matching name, it falls back to the first entry
        // ("Planta").
        var conNombreDatabase = AppSettingsLoader.Normalize(new AppSettings
        {
            Database = new DatabaseSettings { ConnectionName = "Respaldo" },
            DatabaseConnections = { new DatabaseSettings { ConnectionName = "Planta" }, new DatabaseSettings { ConnectionName = "Respaldo" } },
            ActiveDatabaseConnectionName = "Otra"
        });
        var sinCoincidencia = AppSettingsLoader.Normalize(new AppSettings
        {
            DatabaseConnections = { new DatabaseSettings { ConnectionName = "Planta" }, new DatabaseSettings { ConnectionName = "Respaldo" } },
            ActiveDatabaseConnectionName = "Otra"
        });

        Assert.Equal("Respaldo", conNombreDatabase.ActiveDatabaseConnectionName);
        Assert.Equal("Planta", sinCoincidencia.ActiveDatabaseConnectionName);
    }

    [Fact]
    public void SelectorDeProveedor_TrialUsaElDemoSqlite_LicenciaUsaSqlServer()
    {
        // For a trial, the demo path given to the selector becomes both DataFilePath and "Data
        // Source=…". A default LicenseStatus is not a trial and keeps the configured SQL Server
        // string.
        var selector = new DefaultDatabaseProviderSelector("/tmp/demo.db");
        var settings = AppSettingsLoader.Normalize(new AppSettings
        {
            Database = new DatabaseSettings { ConnectionString = "Server=srv;Database=Pesaje;Integrated Security=True" }
        });

        var trial = selector.Select(settings, new LicenseStatus { IsTrial = true });
        var licenciada = selector.Select(settings, new LicenseStatus());

        Assert.Equal(DatabaseProviderKind.Sqlite, trial.Provider);
        Assert.Equal("/tmp/demo.db", trial.DataFilePath);
        Assert.Equal("Data Source=/tmp/demo.db", trial.ConnectionString);
        Assert.Equal(DatabaseProviderKind.SqlServer, licenciada.Provider);
        Assert.Equal(settings.Database.ConnectionString, licenciada.ConnectionString);
    }

    /// <summary>
    /// Prefixes such as status letters, commas or "IW-" come before the number and are skipped.
    /// Leading zeros drop, so "001.1 kg" gives 1.1. "IW-   54.4 kg" gives a positive 54.4, while a
    /// bare "-12.5" stays negative.
    /// </summary>
    [Theory]
    [InlineData("001.1 kg", 1.1)]
    [InlineData("IW-   54.4 kg", 54.4)]
    [InlineData("ST,GS,   001.1 kg", 1.1)]
    [InlineData("-12.5", -12.5)]
    public void TryParseWeight_FormatosDocumentados(string linea, double esperado)
    {
        Assert.True(BasculaSerialService.TryParseWeight(linea, out var kg));
        // Attribute arguments cannot be decimal, so the expected value arrives as a double and is
        // cast here.
        Assert.Equal((decimal)esperado, kg);
    }

    [Fact]
    public void TryParseWeight_LineaSinNumero_Falla()
    {
        // A line with no digits makes the parser return false.
        Assert.False(BasculaSerialService.TryParseWeight("]P", out _));
    }
}
