/*
 * Lets the user either activate a license key or start a trial through the injected license
 * service. On success the returned status is stored in Status and DialogResult is set to true. On
 * any exception the message is shown in the window and the dialog stays open so the user can
 * retry.
 */
using System;
using System.Windows;
using SistemaPesaje.Application.Interfaces;
using SistemaPesaje.Application.Models;

namespace SistemaPesaje.UI.Views;

public partial class ActivationWindow : Window
{
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// Remains null unless an activation or trial succeeds; a caller should read it after
    /// ShowDialog returns true.
    /// </summary>
    public LicenseStatus? Status { get; private set; }

    public ActivationWindow(ILicenseService licenseService)
    {
        InitializeComponent();
        _licenseService = licenseService;
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The key text is passed unmodified. The try/catch matters because this is async void,
            // where an uncaught exception would escape to the dispatcher.
            Status = await _licenseService.ActivateAsync(LicenseKeyTextBox.Text);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageTextBlock.Text = ex.Message;
        }
    }

    private async void StartTrial_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Status = await _licenseService.StartTrialAsync(new TrialActivationRequest
            {
                FullName = FullNameTextBox.Text,
                CompanyName = CompanyNameTextBox.Text,
                Email = EmailTextBox.Text,
                Phone = PhoneTextBox.Text,
                AcceptedPrivacy = PrivacyCheckBox.IsChecked == true,
                AcceptedMarketing = MarketingCheckBox.IsChecked == true
            });
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageTextBlock.Text = ex.Message;
        }
    }
}
