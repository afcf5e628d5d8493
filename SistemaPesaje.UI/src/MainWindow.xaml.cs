/*
 * Hosts a single content area and swaps views into it from menu handlers. The home and license
 * views exist from construction, while each module view is created on first open and then reused,
 * so its state survives navigation. Every database-backed module passes through
 * CanOpenDatabaseModule, which sends the user to the license view when there is no license, or
 * explains the database problem when it is unreachable. Static App change events are subscribed in
 * the constructor and forwarded on the UI thread to whichever module views already exist. All of
 * those subscriptions are removed when the window closes.
 */
using System;
using System.Windows;
using SistemaPesaje.Application.Models;
using SistemaPesaje.UI.Views;

namespace SistemaPesaje.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Built eagerly because it is the start screen when licensed and the target of the Inicio
    /// menu, both of which need no license or database check.
    /// </summary>
    private readonly InicioView _inicioView = new();
    /// <summary>
    /// Module views stay null until their menu is first used; the change handlers use ?. so modules
    /// never opened are skipped rather than created.
    /// </summary>
    private DashboardView? _dashboardView;
    private ExpedienteProveedorView? _expedienteProveedorView;
    private PesajeView? _pesajeView;
    private ProveedoresView? _proveedoresView;
    private TarasView? _tarasView;
    private ReportesView? _reportesView;
    private SalidasView? _salidasView;
    private EmbarquesView? _embarquesView;
    private EntregaCajasView? _entregaCajasView;
    /// <summary>
    /// Readonly and created once in the constructor, so the same instance is reused as both the
    /// start screen and the redirect target.
    /// </summary>
    private readonly LicenseView _licenseView;

    public MainWindow()
    {
        InitializeComponent();
        _licenseView = new LicenseView(App.LicenseService);
        _licenseView.LicenseActivated += LicenseView_LicenseActivated;
        // The initial screen depends on the license status at construction time: home when
        // licensed, otherwise the license view.
        MainContent.Content = App.LicenseStatus.HasLicense ? _inicioView : _licenseView;

        // These are static App events, which keep a reference to this window until the handlers
        // are removed in MainWindow_Closed.
        App.SettingsChanged += App_SettingsChanged;
        App.TarasChanged += App_TarasChanged;
        App.ProveedoresChanged += App_ProveedoresChanged;
        App.LicenseStatusChanged += App_LicenseStatusChanged;
        Closed += MainWindow_Closed;
    }

    private void MenuInicio_Click(object sender, RoutedEventArgs e)
    {
        MainContent.Content = _inicioView;
    }

    private void MenuDashboard_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenDatabaseModule()) return;
        // ??= creates the view only on the first click; later clicks show the same instance with
        // whatever data it already holds.
        _dashboardView ??= new DashboardView();
        MainContent.Content = _dashboardView;
    }

    private void MenuExpedienteProveedor_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenDatabaseModule()) return;
        _expedienteProveedorView ??= new ExpedienteProveedorView();
        MainContent.Content = _expedienteProveedorView;
    }

    private void MenuPesaje_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenDatabaseModule()) return;
        _pesajeView ??= new PesajeView();
        MainContent.Content = _pesajeView;
    }

    private void MenuEntregaCajas_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenDatabaseModule()) return;
        _entregaCajasView ??= new EntregaCajasView();
        MainContent.Content = _entregaCajasView;
    }

    private void MenuProveedores_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenDatabaseModule()) return;
        _proveedoresView ??= new ProveedoresView();
        MainContent.Content = _proveedoresView;
    }

    private void MenuTaras_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenDatabaseModule()) return;
        _tarasView ??= new TarasView();
        MainContent.Content = _tarasView;
    }

    private void MenuReportes_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenDatabaseModule()) return;
        _reportesView ??= new ReportesView();
        MainContent.Content = _reportesView;
    }

    private void MenuRezagas_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenDatabaseModule()) return;
        _salidasView ??= new SalidasView();
        MainContent.Content = _salidasView;
    }

    private void MenuEmbarques_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenDatabaseModule()) return;
        _embarquesView ??= new EmbarquesView();
        MainContent.Content = _embarquesView;
    }

    private void MenuConfiguracion_Click(object sender, RoutedEventArgs e)
    {
        // Owner keeps the dialog above the main window, and ShowDialog blocks this handler until
        // the dialog is closed.
        var window = new ConfiguracionWindow
        {
            Owner = this
        };

        window.ShowDialog();
    }

    private void MenuAcercaDe_Click(object sender, RoutedEventArgs e)
    {
        var window = new AcercaDeWindow
        {
            Owner = this
        };

        window.ShowDialog();
    }

    private void MenuLicencia_Click(object sender, RoutedEventArgs e)
    {
        // Refreshed before showing so the displayed status is not stale.
        _licenseView.RefreshStatus();
        MainContent.Content = _licenseView;
    }

    private void MenuSalir_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Returns true only when both checks pass. The license is checked first: without one, the
    /// content switches to the license view. A missing database only shows a warning and leaves the
    /// current view in place.
    /// </summary>
    private bool CanOpenDatabaseModule()
    {
        if (!App.LicenseStatus.HasLicense)
        {
            _licenseView.RefreshStatus();
            MainContent.Content = _licenseView;
            MessageBox.Show(
                "Activa una licencia o inicia la prueba gratis para usar este modulo.",
                "Licencia requerida",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }

        if (App.IsDatabaseAvailable)
            return true;

        MessageBox.Show(
            "La base de datos no está disponible en este momento.\n\n" +
            "Primero corrige la conexión en Configuración General para poder abrir este módulo.\n\n" +
            $"Detalle: {App.LastDatabaseError}",
            "Base de datos no disponible",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);

        return false;
    }

    private void App_SettingsChanged()
    {
        // Invoke marshals the work onto the UI thread because the App event may be raised from
        // another thread.
        Dispatcher.Invoke(() =>
        {
            _dashboardView?.AplicarConfiguracionActual();
            _expedienteProveedorView?.AplicarConfiguracionActual();
            _pesajeView?.AplicarConfiguracionActual();
            _proveedoresView?.AplicarConfiguracionActual();
        });
    }

    private void App_TarasChanged()
    {
        Dispatcher.Invoke(() =>
        {
            _dashboardView?.AplicarConfiguracionActual();
            // The reload calls are not awaited here.
            _pesajeView?.RecargarTarasAsync();
            _salidasView?.RecargarTarasAsync();
            _embarquesView?.RecargarCatalogosAsync();
            _entregaCajasView?.RecargarCatalogosAsync();
        });
    }

    private void App_ProveedoresChanged()
    {
        Dispatcher.Invoke(() =>
        {
            _pesajeView?.RecargarProveedoresAsync();
            _reportesView?.RecargarFiltrosAsync();
            _expedienteProveedorView?.RecargarFiltrosAsync();
            _entregaCajasView?.RecargarCatalogosAsync();
        });
    }

    private void App_LicenseStatusChanged()
    {
        Dispatcher.Invoke(() =>
        {
            _licenseView.RefreshStatus();
        });
    }

    /// <summary>
    /// Raised by the license view after a successful activation: the handler returns to the home
    /// view and tells the user which mode applies, using IsTrial to choose the message.
    /// </summary>
    private void LicenseView_LicenseActivated(LicenseStatus status)
    {
        Dispatcher.Invoke(() =>
        {
            _licenseView.RefreshStatus();
            MainContent.Content = _inicioView;
            MessageBox.Show(
                status.IsTrial
                    ? "Prueba activada. El sistema trabajara en modo demo con SQLite local."
                    : "Licencia activada. El sistema trabajara en modo produccion con SQL Server.",
                "Licencia",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        });
    }

    /// <summary>
    /// Detaches every handler attached in the constructor, including this one, so the static App
    /// events no longer reference the closed window.
    /// </summary>
    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        App.SettingsChanged -= App_SettingsChanged;
        App.TarasChanged -= App_TarasChanged;
        App.ProveedoresChanged -= App_ProveedoresChanged;
        App.LicenseStatusChanged -= App_LicenseStatusChanged;
        _licenseView.LicenseActivated -= LicenseView_LicenseActivated;
        Closed -= MainWindow_Closed;
    }
}
