using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WelbeTia.Views
{
    /// <summary>
    /// Simple full-screen focus window for a single camera stream.
    /// Double-click to close, or press Escape.
    /// </summary>
    public partial class FocusWindow : Window
    {
        public FocusWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        // Close only via double-click, not single click
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // If the click originated on a button, ignore
            var src = e.OriginalSource as DependencyObject;
            if (src != null)
            {
                // A click on any button inside the window is marked handled, so it never counts
                // toward the double-click close.
                if (FindAncestor<Button>(src) != null)
                {
                    e.Handled = true; // don't close on button clicks
                    return;
                }
            }
            if (e.ClickCount == 2)
            {
                Close();
            }
            // do NOT close on single click - allows playback/interaction
        }

        // The player's double-click layer takes the double-click on the video and raises FullscreenRequested
        private void OnPlayerFullscreenRequested(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public void SetRtsp(string uri)
        {
            try
            {
                // A null URI is passed on as an empty string.
                Player.RtspUri = uri ?? string.Empty;
            }
            catch { }
        }

        // Defensive cleanup so LibVLC resources are released when closing
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                // Disposal runs before the reference is dropped, while the player is still
                // reachable.
                Player?.DisposeResources();
            }
            catch { }
            // Drop reference to Player to stop render loop
            try { this.Player = null; } catch { }
            base.OnClosed(e);
        }

        private void OnLoaded(object sender, EventArgs e)
        {
            try
            {
                Activate();
                Focus();
                // Keyboard focus on the window lets Escape reach OnKeyDown without a click first.
                Keyboard.Focus(this);

                // Proaktiv: Einmalig Player-Rebind - wichtig, falls Stream noch gar nicht läuft
                try
                {
                    // The URI is read before disposal and reassigned afterwards, restarting the
                    // same stream once.
                    var rtsp = Player?.RtspUri;
                    Player?.DisposeResources();
                    Player.RtspUri = rtsp;
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Walks the visual tree upward. Returns null at the root or if the walk throws.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            try
            {
                while (current != null)
                {
                    if (current is T t) return t;
                    current = VisualTreeHelper.GetParent(current);
                }
            }
            catch { }
            return null;
        }
    }
}
