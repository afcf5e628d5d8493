using SistemaPesaje.Application.Configuration;
using Xunit;

namespace SistemaPesaje.Tests;

public class AppSettingsTests
{
    /// <summary>
    /// The start-up's first step: the appsettings.json shipped with the UI (linked into this build
    /// output) must be found next to the program and bind every section of AppSettings.
    /// </summary>
    [Fact]
    public void Load_LeeElAppSettingsDistribuido_DesdeLaSalidaDeCompilacion()
    {
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));

        var settings = AppSettingsLoader.Load();

        Assert.Equal("EST01", settings.Estacion.Codigo);
        Assert.False(string.IsNullOrWhiteSpace(settings.Estacion.Nombre));
        var conexion = Assert.Single(settings.DatabaseConnections);
        Assert.Same(conexion, settings.Database);
        Assert.Contains("localhost", settings.Database.ConnectionString, StringComparison.OrdinalIgnoreCase);
        Assert.Equal("Serial", settings.Bascula.Tipo);
        Assert.Equal(9600, settings.Bascula.Baudios);
        // Kept escaped in the file; the scale code unescapes it when connecting.
        Assert.Equal("\\r\\n", settings.Bascula.NewLine);
        Assert.Equal(2, settings.Impresora.PesajeCopias);
        Assert.Equal("L", settings.Captura.PrefijoLote);
        Assert.True(settings.License.Enabled);
        Assert.Equal(new LicenseSettings().ProductCode, settings.License.ProductCode);
    }
}
