/*
 * Hosts the supplier maintenance screen: it builds a ProveedoresViewModel from an App-created
 * repository and the configured supplier code prefix. Its events become message boxes, and changes
 * to the supplier list are forwarded to the App. AplicarConfiguracionActual later passes a changed
 * prefix to the same view model.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using SistemaPesaje.UI.Configuration;
using SistemaPesaje.ViewModels.Proveedores;

namespace SistemaPesaje.UI.Views;

public partial class ProveedoresView : UserControl
{
    public ProveedoresView()
    {
        InitializeComponent();

        // The designer stops here, before App settings or repositories are touched.
        if (DesignerProperties.GetIsInDesignMode(this))
            return;

        var settings = App.Settings;
        var vm = new ProveedoresViewModel(
            App.CreateProveedorRepository(),
            settings.Captura?.PrefijoCodigoProveedor ?? ""
        );

        vm.Notificar += msg =>
            MessageBox.Show(msg, "Proveedores", MessageBoxButton.OK, MessageBoxImage.Information);

        // The view model gets true only when the user answers Yes.
        vm.Confirmar += msg =>
            MessageBox.Show(msg, "Confirmar eliminacion", MessageBoxButton.YesNo, MessageBoxImage.Warning)
            == MessageBoxResult.Yes;
        // Forwards list changes to the App so other screens can reload their suppliers.
        vm.ProveedoresActualizados += App.NotifyProveedoresChanged;

        DataContext = vm;
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        UI.Helpers.LinkLauncher.Open(e.Uri);
        e.Handled = true;
    }

    public void AplicarConfiguracionActual()
    {
        if (DataContext is ProveedoresViewModel vm)
        {
            var settings = App.Settings;
            // Only the prefix is updated; the view model and repository are kept.
            vm.ActualizarConfiguracionAsync(settings.Captura?.PrefijoCodigoProveedor ?? "");
        }
    }
}
