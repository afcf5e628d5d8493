/*
 * A settings view that builds its view model from the loaded settings and the shared scale,
 * App.Bascula, and forwards saved settings to App.UpdateSettings. While the view is loaded, scale
 * weight, raw line and status events are relayed to the view model on the UI thread. Handlers are
 * attached on Loaded and detached on Unloaded, so repeated loading does not stack subscriptions.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using SistemaPesaje.Application.Configuration;
using SistemaPesaje.ViewModels.Configuracion;

namespace SistemaPesaje.UI.Views;

public partial class ConfiguracionView : UserControl
{
    private Action<decimal>? _onWeight;
    private Action<string>? _onRaw;
    private Action<string>? _onStatus;

    public ConfiguracionView()
    {
        InitializeComponent();

        // In the designer, no settings are loaded and the scale is not touched; DataContext stays
        // unset, so the Loaded handler returns early.
        if (DesignerProperties.GetIsInDesignMode(this)) return;

        var opciones = AppSettingsLoader.Load();
        var vm = new ConfiguracionViewModel(opciones, App.Bascula);
        vm.SettingsSaved += s => App.UpdateSettings(s);

        DataContext = vm;

        // Suscribimos los eventos del puerto serie ligados al dispatcher de WPF
        Loaded += ConfiguracionView_Loaded;
        Unloaded += ConfiguracionView_Unloaded;
    }

    private void ConfiguracionView_Loaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ConfiguracionViewModel vm) return;
        // A non-null delegate means the handlers are already attached, which guards against Loaded
        // firing again without an Unloaded in between.
        if (_onWeight is not null) return;

        // The lambdas are kept in fields because an event handler can only be removed with the
        // same delegate instance.
        _onWeight = w => Dispatcher.Invoke(() => vm.Peso = w);
        _onRaw = s => Dispatcher.Invoke(() => vm.Raw = s);
        _onStatus = msg => Dispatcher.Invoke(() =>
        {
            vm.Estado = msg;
            // A status change can alter the connection state, so both commands re-evaluate whether
            // they are enabled.
            vm.ConectarCommand.RaiseCanExecuteChanged();
            vm.DesconectarCommand.RaiseCanExecuteChanged();
        });

        App.Bascula.WeightReceived += _onWeight;
        App.Bascula.RawLineReceived += _onRaw;
        App.Bascula.StatusChanged += _onStatus;
    }

    private void ConfiguracionView_Unloaded(object? sender, RoutedEventArgs e)
    {
        // There is nothing to detach if the handlers were never attached, as in design mode.
        if (_onWeight is null) return;
        App.Bascula.WeightReceived -= _onWeight;
        App.Bascula.RawLineReceived -= _onRaw;
        App.Bascula.StatusChanged -= _onStatus;
        _onWeight = null;
        _onRaw = null;
        _onStatus = null;
    }

    private void Impresoras_DropDownOpened(object? sender, EventArgs e)
    {
        // The printer list is re-queried each time the drop-down opens, so newly installed
        // printers appear without reopening the view.
        if (DataContext is ConfiguracionViewModel vm)
            vm.RefrescarImpresorasCommand.Execute(null);
    }
}
