/*
 * Collects a company name and license key, prefilled from LicenseService.Load, and submits them
 * through LicenseService.ActivateAsync. On success the dialog closes with DialogResult true so the
 * opener can react. On failure the result's ErrorCode selects a message, title and icon. The
 * submit button is disabled during each attempt and re-enabled in the finally block on every exit
 * path.
 */
using System;
using System.Windows;
using WelbeTia.Services;

namespace WelbeTia.Views
{
    /// <summary>
    /// Registration dialog: company name + license key, activated against the
    /// license server (which enforces the per-key seat limit).
    /// </summary>
    public partial class RegistrationDialog : Window
    {
        public RegistrationDialog()
        {
            InitializeComponent();
            try
            {
                // A failure here is swallowed, so the dialog still opens with empty fields.
                var svc = new LicenseService();
                var current = svc.Load();
                CompanyBox.Text = current.CompanyName ?? string.Empty;
                LicenseBox.Text = current.LicenseKey ?? string.Empty;
            }
            catch { }
        }

        private void OnBuyLicense(object sender, RoutedEventArgs e)
        {
            NagWindow.OpenPricingPage();
        }

        private async void OnSubmit(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disabling first blocks a second activation while one is awaited; the finally
                // block re-enables the button, even after the empty-input return.
                SubmitButton.IsEnabled = false;
                var company = (CompanyBox.Text ?? string.Empty).Trim();
                var key = (LicenseBox.Text ?? string.Empty).Trim();

                // Both values are already trimmed, so input made only of spaces is rejected here
                // without contacting the service.
                if (string.IsNullOrWhiteSpace(company) || string.IsNullOrWhiteSpace(key))
                {
                    MessageBox.Show(this, "Bitte Firmenname und Lizenzschlüssel eingeben.",
                        "Ungültige Eingabe", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var result = await new LicenseService().ActivateAsync(company, key);
                // If the window was closed during the await, this stops before any message box or
                // DialogResult touches a closed window.
                if (!IsVisible) return;

                if (result.Success)
                {
                    DialogResult = true;
                    Close();
                    return;
                }

                // Known codes map to fixed text. seats_exhausted embeds result.Seats and
                // save_failed appends result.Message. Any other code, including null, falls back
                // to result.Message, or to a generic text when that is blank.
                var (message, title, icon) = result.ErrorCode switch
                {
                    "invalid_key" => (
                        "Der Lizenzschlüssel ist ungültig.",
                        "Ungültige Lizenz",
                        MessageBoxImage.Warning),
                    "wrong_major" => (
                        "Dieser Lizenzschlüssel gilt nicht für diese Hauptversion.",
                        "Ungültige Lizenz",
                        MessageBoxImage.Warning),
                    "seats_exhausted" => (
                        $"Alle {result.Seats} Rechner-Plätze dieser Lizenz sind bereits belegt. " +
                        "Bitte kontaktieren Sie support@product-site.example, " +
                        "um einen Rechner freizugeben.",
                        "Lizenz ausgeschöpft",
                        MessageBoxImage.Warning),
                    "network_error" => (
                        "Keine Verbindung zum Lizenzserver. Die Registrierung benötigt einmalig eine Internetverbindung.",
                        "Netzwerkfehler",
                        MessageBoxImage.Error),
                    "save_failed" => (
                        "Die Lizenz ist gültig, konnte aber nicht gespeichert werden.\n" + result.Message,
                        "Speicherfehler",
                        MessageBoxImage.Error),
                    _ => (string.IsNullOrWhiteSpace(result.Message) ? "Die Registrierung ist fehlgeschlagen." : result.Message,
                        "Registrierung fehlgeschlagen",
                        MessageBoxImage.Error),
                };
                MessageBox.Show(this, message, title, MessageBoxButton.OK, icon);
            }
            catch (Exception ex)
            {
                // The message box is itself guarded, so no exception can escape this async void
                // handler.
                try { MessageBox.Show(this, "Die Registrierung ist fehlgeschlagen.\n" + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error); } catch { }
            }
            finally
            {
                try { SubmitButton.IsEnabled = true; } catch { }
            }
        }
    }
}
