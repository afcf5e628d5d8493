/*
 * Manages licensing from the UI. The view shows the status held in App.LicenseStatus and activates
 * either a license key or a trial built from the contact fields and consent checkboxes. It can
 * also open a modal privacy notice. Both activation paths go through RunActivationAsync, which
 * calls the injected service and applies the result through App. It then refreshes the status
 * text, shows the service message and raises LicenseActivated, or shows the exception message in
 * red if any step throws.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Models;

namespace SistemaPesaje.UI.Views
{
    public partial class LicenseView : UserControl
    {
        private readonly ILicenseService _licenseService;

        /// <summary>
        /// Raised only after a successful activation or trial start, once App has applied the new
        /// status.
        /// </summary>
        public event Action<LicenseStatus>? LicenseActivated;

        public LicenseView(ILicenseService licenseService)
        {
            InitializeComponent();
            _licenseService = licenseService;
            RefreshStatus();
        }

        /// <summary>
        /// Reads App.LicenseStatus, not the service, so it reflects whatever status App last
        /// applied.
        /// </summary>
        public void RefreshStatus()
        {
            var status = App.LicenseStatus;
            if (!status.HasLicense)
            {
                CurrentStatusTextBlock.Text = "Sin licencia activa. Las capturas permanecen bloqueadas hasta activar una licencia o iniciar la prueba.";
                return;
            }

            var tipo = status.IsTrial ? "Prueba" : "Produccion";
            // The UTC expiry is converted to local time and shown as a date only; with no expiry
            // the suffix is empty, giving text such as "Produccion: {message}".
            var vigencia = status.ExpiresAtUtc.HasValue
                ? $" Vigente hasta {status.ExpiresAtUtc.Value.ToLocalTime():dd/MM/yyyy}."
                : string.Empty;
            CurrentStatusTextBlock.Text = $"{tipo}: {status.Message}{vigencia}";
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            // The key text is passed exactly as typed; any trimming or empty check is left to the
            // service.
            await RunActivationAsync(() => _licenseService.ActivateAsync(LicenseKeyTextBox.Text));
        }

        private async void StartTrial_Click(object sender, RoutedEventArgs e)
        {
            await RunActivationAsync(() => _licenseService.StartTrialAsync(new TrialActivationRequest
            {
                FullName = FullNameTextBox.Text,
                CompanyName = CompanyNameTextBox.Text,
                Email = EmailTextBox.Text,
                Phone = PhoneTextBox.Text,
                AcceptedPrivacy = PrivacyCheckBox.IsChecked == true,
                AcceptedMarketing = MarketingCheckBox.IsChecked == true
            }));
        }

        private void PrivacyNotice_Click(object sender, RoutedEventArgs e)
        {
            // The notice is modal, owned by the window hosting this view and centred on it.
            var notice = new Window
            {
                Title = "Aviso de privacidad",
                Owner = Window.GetWindow(this),
                Width = 720,
                Height = 560,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new ScrollViewer
                {
                    Padding = new Thickness(18),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        Text =
                            "Aviso de privacidad PridaLixFruit\n\n" +
                            "Los datos capturados para iniciar la prueba o activar una licencia se utilizan para identificar al solicitante, " +
                            "registrar el equipo, validar la vigencia de la licencia, dar soporte tecnico y dar seguimiento comercial relacionado con PridaLixFruit.\n\n" +
                            "Datos que se pueden solicitar: nombre, empresa, correo, telefono, identificador del equipo, version del software, sistema operativo y estado de la licencia.\n\n" +
                            "La informacion se envia al servidor de licencias y/o plataforma comercial de PridaLix para generar, activar y validar licencias. " +
                            "No se utiliza para fines distintos a los relacionados con la operacion, soporte, seguridad, facturacion o seguimiento comercial del software.\n\n" +
                            "Al aceptar este aviso autorizas el tratamiento de esos datos para activar la prueba gratuita o una licencia comercial. " +
                            "Puedes solicitar acceso, correccion o baja de tus datos contactando a ventas o soporte de PridaLix.\n\n" +
                            "Si no aceptas el aviso de privacidad, no se puede iniciar la prueba gratuita desde el software."
                    }
                }
            };

            notice.ShowDialog();
        }

        private async Task RunActivationAsync(Func<Task<LicenseStatus>> action)
        {
            try
            {
                // Resetting to black clears the red left by an earlier failure while the new
                // attempt runs.
                MessageTextBlock.Foreground = System.Windows.Media.Brushes.Black;
                MessageTextBlock.Text = "Procesando activacion...";
                var status = await action();
                // Applied before RefreshStatus because that method reads App.LicenseStatus; if
                // this throws, the catch shows the error and the event is not raised.
                await App.ApplyLicenseStatusAsync(status);
                RefreshStatus();
                MessageTextBlock.Foreground = System.Windows.Media.Brushes.ForestGreen;
                MessageTextBlock.Text = status.Message;
                // Raised last, so subscribers see the status already applied and displayed.
                LicenseActivated?.Invoke(status);
            }
            catch (Exception ex)
            {
                MessageTextBlock.Foreground = System.Windows.Media.Brushes.Firebrick;
                MessageTextBlock.Text = ex.Message;
            }
        }
    }
}
