/*
 * Shows the application version, the current station and the active connection name. The version
 * and connection are kept in fields so the copy button can reuse the same values when it builds a
 * longer support text for the clipboard.
 */
using System.Reflection;
using System.Windows;
using SistemaPesaje.UI.Context;

namespace SistemaPesaje.UI.Views;

public partial class AcercaDeWindow : Window
{
    private readonly string _version;
    private readonly string _conexion;

    public AcercaDeWindow()
    {
        InitializeComponent();

        _version = ObtenerVersion();
        VersionText.Text = $"v{_version}";
        EstacionText.Text = $"Estacion: {EstacionContext.Actual.Codigo} - {EstacionContext.Actual.Nombre}";
        // A null or whitespace connection name falls back to the configured database name.
        _conexion = string.IsNullOrWhiteSpace(App.Settings.ActiveDatabaseConnectionName)
            ? App.Settings.Database.DatabaseName
            : App.Settings.ActiveDatabaseConnectionName;
        ConexionText.Text = $"Conexion activa: {_conexion}";
    }

    private static string ObtenerVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informational))
            return informational;

        return assembly.GetName().Version?.ToString(3) ?? "1.5.4";
    }

    private void CopiarInfo_Click(object sender, RoutedEventArgs e)
    {
        // Besides what the window displays, this text also includes the station location, the
        // database name and the server.
        var texto = $"ZalvoTec v{_version}\n" +
                    $"Estacion: {EstacionContext.Actual.Codigo} - {EstacionContext.Actual.Nombre}\n" +
                    $"Ubicacion: {EstacionContext.Actual.Ubicacion}\n" +
                    $"Conexion activa: {_conexion}\n" +
                    $"Base de datos: {App.Settings.Database.DatabaseName}\n" +
                    $"Servidor: {App.Settings.Database.Server}";

        Clipboard.SetText(texto);
        MessageBox.Show("La informacion de soporte se copio al portapapeles.", "Acerca de", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Cerrar_Click(object sender, RoutedEventArgs e)
        => Close();
}
