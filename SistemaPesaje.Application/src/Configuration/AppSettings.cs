/*
 * Plain settings classes that the configuration binder fills from the JSON files and that
 * AppSettingsLoader normalizes and writes back. Every property has a default, so a missing section
 * still yields a usable object. AppSettings keeps both a single Database entry and a list of named
 * connections, and the loader reconciles the two so that Database is the active connection.
 */
using SistemaPesaje.Application.Models;

namespace SistemaPesaje.Application.Configuration;

public sealed class EstacionSettings
{
    public string Codigo { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Ubicacion { get; set; } = "";
}

public sealed class DatabaseSettings
{
    public string ConnectionName { get; set; } = "";
    public string ConnectionString { get; set; } = "";
    public string Server { get; set; } = "";
    public string DatabaseName { get; set; } = "";
    public bool UseWindowsAuthentication { get; set; } = true;
    public string UserName { get; set; } = "";
    /// <summary>
    /// Expected to hold the Base64 text of a DPAPI-protected password; DatabaseConnectionHelper
    /// reads an undecodable value as an empty password.
    /// </summary>
    public string EncryptedPassword { get; set; } = "";
    public bool TrustServerCertificate { get; set; } = true;
}

public sealed class BasculaSettings
{
    public string Tipo { get; set; } = "Simulada";
    public string Puerto { get; set; } = "";
    public int Baudios { get; set; } = 9600;
    public int DataBits { get; set; } = 8;
    public string Parity { get; set; } = "None";
    public string StopBits { get; set; } = "One";
    /// <summary>
    /// The default is the literal four-character text backslash, r, backslash, n, not an actual
    /// carriage return and line feed.
    /// </summary>
    public string NewLine { get; set; } = "\\r\\n";
}

public sealed class ImpresoraSettings
{
    public string Nombre { get; set; } = "";
    public string NewLine { get; set; } = "\\r\\n";
    public int PesajeCopias { get; set; } = 2;
    public int ReimpresionPesajeCopias { get; set; } = 1;
    public int RezagaCopias { get; set; } = 1;
    public int ReimpresionRezagaCopias { get; set; } = 1;
    public int EmbarquesCopias { get; set; } = 2;
    public int ReimpresionEmbarquesCopias { get; set; } = 1;
}

public sealed class CapturaSettings
{
    public string PrefijoLote { get; set; } = "";
    public string PrefijoCodigoProveedor { get; set; } = "";
}

public sealed class LicenseSettings
{
    public bool Enabled { get; set; } = true;
    public string ProductCode { get; set; } = "PRIDALIXFRUIT";
    public string ApiBaseUrl { get; set; } = "https://licencias.vendor.example/api/v1";
    public string TrialActivationUrl { get; set; } = "https://producto.vendor.example/api/activar-prueba.php";
    public string PurchaseUrl { get; set; } = "https://producto.vendor.example/comprar.php";
    public int OfflineGraceDaysFallback { get; set; } = 7;
    public int TimeoutSeconds { get; set; } = 20;
}

public sealed class AppSettings
{
    /// <summary>
    /// Database mirrors the entry of DatabaseConnections named by ActiveDatabaseConnectionName;
    /// AppSettingsLoader.Normalize restores that link after binding.
    /// </summary>
    public DatabaseSettings Database { get; set; } = new();
    public List<DatabaseSettings> DatabaseConnections { get; set; } = new();
    public string ActiveDatabaseConnectionName { get; set; } = "";
    public EstacionSettings Estacion { get; set; } = new();
    public BasculaSettings Bascula { get; set; } = new();
    public ImpresoraSettings Impresora { get; set; } = new();
    public CapturaSettings Captura { get; set; } = new();
    /// <summary>
    /// Bound from JSON, but SaveLocal removes this section before writing, so the written file has
    /// no License section.
    /// </summary>
    public LicenseSettings License { get; set; } = new();
}
