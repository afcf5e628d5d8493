/*
 * Builds the settings window's view model from the loaded settings and the shared `App.Bascula`
 * object, and reports save results in message boxes. The database password is copied by hand in
 * both directions between the view model and `DatabasePasswordBox`. The
 * `_isSyncingDatabasePassword` flag stops each write from being echoed back by the other handler.
 * On `Loaded`, the window subscribes to the scale's weight, raw-line and status events, and each
 * handler pushes its value into the view model on the UI thread. On `Closed`, the window removes
 * those same delegate instances.
 */
using System;
using System.Windows;
using System.Windows.Navigation;
using SistemaPesaje.Application.Configuration;
using SistemaPesaje.ViewModels.Configuracion;
using SistemaPesaje.UI.Helpers;

namespace SistemaPesaje.UI.Views
{
    public partial class ConfiguracionWindow : Window
    {
        /// <summary>
        /// The handlers are kept in fields so `Closed` can remove the exact delegate instances that
        /// were added; a null `_onWeight` means the window is not subscribed.
        /// </summary>
        private Action<decimal>? _onWeight;
        private Action<string>? _onRaw;
        private Action<string>? _onStatus;
        /// <summary>
        /// Set only while code is writing `DatabasePasswordBox.Password`, so that `PasswordChanged`
        /// and `PropertyChanged` do not echo the value back.
        /// </summary>
        private bool _isSyncingDatabasePassword;

        public ConfiguracionWindow()
        {
            InitializeComponent();

            // In the designer, the window stops here without loading settings or touching the
            // scale.
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
                return;

            var settings = AppSettingsLoader.Load();
            var vm = new ConfiguracionViewModel(settings, App.Bascula);
            vm.PropertyChanged += Vm_PropertyChanged;

            vm.GuardadoFallido += mensaje =>
            {
                MessageBox.Show(this, mensaje, "Configuración", MessageBoxButton.OK, MessageBoxImage.Warning);
            };

            // The message shown depends on `App.IsDatabaseAvailable`, which is read only after
            // `App.UpdateSettingsAsync` has completed.
            vm.SettingsSaved += async (s) =>
            {
                await App.UpdateSettingsAsync(s);

                // Falls back to the local settings path when the view model reports no saved path.
                var rutaReal = string.IsNullOrWhiteSpace(vm.UltimaRutaGuardada)
                    ? AppSettingsLoader.LocalSettingsPath
                    : vm.UltimaRutaGuardada;

                if (App.IsDatabaseAvailable)
                {
                    MessageBox.Show(this,
                        $"La configuración se guardó correctamente.\n\nRuta: {rutaReal}\n\nLa conexión a la base de datos fue validada correctamente.",
                        "Configuración", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(this,
                        $"La configuración sí se guardó, pero no fue posible conectar a la base de datos.\n\nRuta: {rutaReal}\n\nDetalle: {App.LastDatabaseError}",
                        "Conexión a base de datos", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

            };

            DataContext = vm;

            Loaded += ConfiguracionWindow_Loaded;
            Closed += ConfiguracionWindow_Closed;
        }

        private void ConfiguracionWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ConfiguracionViewModel vm) return;

            if (!_isSyncingDatabasePassword)
            {
                _isSyncingDatabasePassword = true;
                // Initial copy into the box; the flag makes `PasswordChanged` ignore this write.
                DatabasePasswordBox.Password = vm.DatabasePassword ?? "";
                _isSyncingDatabasePassword = false;
            }

            // If handlers already exist, a repeated `Loaded` returns here and does not attach
            // duplicates.
            if (_onWeight != null) return;

            // `Dispatcher.Invoke` runs each assignment on the window's UI thread and blocks the
            // raising thread until it finishes.
            _onWeight = w => Dispatcher.Invoke(() => vm.Peso = w);
            _onRaw = s => Dispatcher.Invoke(() => vm.Raw = s);
            // A status change also makes the connect and disconnect commands re-evaluate whether
            // they can run.
            _onStatus = msg => Dispatcher.Invoke(() =>
            {
                vm.Estado = msg;
                vm.ConectarCommand.RaiseCanExecuteChanged();
                vm.DesconectarCommand.RaiseCanExecuteChanged();
            });

            App.Bascula.WeightReceived += _onWeight;
            App.Bascula.RawLineReceived += _onRaw;


            App.Bascula.StatusChanged += _onStatus;
        }

        /// <summary>
        /// Each handler is detached only if it was attached; clearing the fields lets a later
        /// `Loaded` subscribe again.
        /// </summary>
        private void ConfiguracionWindow_Closed(object? sender, EventArgs e)
        {
            if (_onWeight != null)
                App.Bascula.WeightReceived -= _onWeight;
            if (_onRaw != null)
                App.Bascula.RawLineReceived -= _onRaw;
            if (_onStatus != null)
                App.Bascula.StatusChanged -= _onStatus;

            _onWeight = null;
            _onRaw = null;
            _onStatus = null;
        }

        /// <summary>
        /// The printer list is refreshed every time the dropdown opens.
        /// </summary>
        private void Impresoras_DropDownOpened(object sender, System.EventArgs e)
        {
            if (DataContext is ConfiguracionViewModel vm)
                vm.RefrescarImpresorasCommand.Execute(null);
        }




        private void Cerrar_Click(object sender, RoutedEventArgs e) => Close();
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            LinkLauncher.Open(e.Uri);
            e.Handled = true;
        }
        private void DatabasePasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Skips changes that came from code writing the box.
            if (_isSyncingDatabasePassword)
                return;

            if (DataContext is not ConfiguracionViewModel vm)
                return;

            vm.DatabasePassword = DatabasePasswordBox.Password;
        }

        private void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only password changes are mirrored into the box.
            if (e.PropertyName != nameof(ConfiguracionViewModel.DatabasePassword))
                return;

            // If the flag is set, the change originated from the box itself and is not written
            // back.
            if (sender is not ConfiguracionViewModel vm || _isSyncingDatabasePassword)
                return;

            _isSyncingDatabasePassword = true;
            DatabasePasswordBox.Password = vm.DatabasePassword ?? "";
            _isSyncingDatabasePassword = false;
        }

    }
}
