/*
 * Shows a prompt with three choices: buy, enter a license or defer. After the window closes, the
 * caller reads EnterLicenseRequested to decide whether to open registration. The pricing-page
 * opener is static so that other windows can call it without creating a nag window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;

namespace WelbeTia.Views
{
    public partial class NagWindow : Window
    {
        /// <summary>
        /// Stays false unless the enter-key button closed the window; the other close paths leave
        /// it unset.
        /// </summary>
        public bool EnterLicenseRequested { get; private set; }

        public NagWindow()
        {
            InitializeComponent();
        }

        public static void OpenPricingPage()
        {
            try
            {
                // UseShellExecute lets the shell open the address in the default browser. A launch
                // failure is swallowed silently.
                Process.Start(new ProcessStartInfo("https://www.product-site.example/#pricing") { UseShellExecute = true });
            }
            catch { }
        }

        private void OnBuy(object sender, RoutedEventArgs e)
        {
            OpenPricingPage();
        }

        private void OnEnterKey(object sender, RoutedEventArgs e)
        {
            // Request that the caller opens the registration dialog.
            EnterLicenseRequested = true;
            Close();
        }

        private void OnLater(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws if the left button is not down, hence the state check and the
                // catch.
                if (e.ButtonState == MouseButtonState.Pressed)
                {
                    // Allow dragging for convenience
                    DragMove();
                }
            }
            catch { }
        }
    }
}
