/*
 * Backs a settings window: when the window loads, it copies the shared configuration object from
 * AppConfigProvider.Current into its controls, and it writes each control change straight back
 * into that same object. Handlers are wired in the constructor, before Loaded fills the controls,
 * so the initial fill also runs them; most compare with the stored value and only then raise the
 * provider's change notification and persist through a new ConfigService. MQTT edits are saved on
 * every keystroke but announced only once, through a dirty flag, when a box loses focus or the
 * window closes. The lower part compares the running executable's version with one fetched over
 * HTTP and, on request, downloads an installer, checks it, launches it and shuts the application
 * down. Nearly every step swallows exceptions, so a failure leaves the dialog open and keeps the
 * earlier values.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using WelbeTia.Services;

namespace WelbeTia.Views
{
    public partial class SettingsDialog : Window
    {
        /// <summary>
        /// Fills nothing directly: control values are deferred to Loaded, and event handlers are
        /// attached first so that every later edit, including the initial fill, goes through the
        /// same write-back path.
        /// </summary>
        public SettingsDialog()
        {
            InitializeComponent();
            try
            {
                // The dialog edits this live object in place rather than a copy, so other readers
                // of Current see changes as soon as a handler assigns them.
                var cfg = WelbeTia.Services.AppConfigProvider.Current;
                // Captured before Loaded; every other setting is read from cfg when Loaded fires.
                bool isMuted = cfg.MuteAudio;
                Loaded += (s, e) =>
                {
                    MuteToggle.IsChecked = isMuted;
                    DisableHwDecToggle.IsChecked = cfg.DisableHardwareDecoding;
                    // A missing TCP preference is shown as checked, matching the null-as-true rule
                    // in OnRtspTcpToggled.
                    try { RtspTcpToggle.IsChecked = cfg.DefaultUseTcp ?? true; } catch { }
                    // Default grid layout: fill combo items and select current
                    try
                    {
                        // A fresh view model is built only to borrow its list of grid layouts for
                        // the combo box.
                        var vm = new WelbeTia.ViewModels.MainViewModel();
                        DefaultGridCombo.ItemsSource = vm.GridLayouts;
                        // With no stored size, the first layout in the list stands in for both
                        // rows and columns.
                        int rows = cfg.DefaultGridRows ?? vm.GridLayouts[0].Rows;
                        int cols = cfg.DefaultGridColumns ?? vm.GridLayouts[0].Columns;
                        // A stored size that is not in the list, for example 5 rows by 7 columns
                        // when no such layout exists, also falls back to the first layout.
                        var selected = vm.GridLayouts.FirstOrDefault(g => g.Rows == rows && g.Columns == cols) ?? vm.GridLayouts[0];
                        DefaultGridCombo.SelectedItem = selected;
                        // MQTT settings
                        MqttHostBox.Text = cfg.MqttHost ?? string.Empty;
                        // When no port is stored, the box shows 1883, and the TextChanged handler
                        // then stores 1883 and marks MQTT as dirty.
                        MqttPortBox.Text = (cfg.MqttPort ?? 1883).ToString();
                        RecordingDirBox.Text = cfg.RecordingBaseDirectory ?? string.Empty;
                        // VLC-Beschleunigung: HW-Decoder / Video-Output
                        try { SelectComboByTag(HwDecoderCombo, string.IsNullOrWhiteSpace(cfg.PreferredHardwareDecoder) ? "auto" : cfg.PreferredHardwareDecoder!.Trim()); } catch { }
                        // Blank or missing preferences select the item tagged "auto"; stored
                        // values are trimmed before the case-insensitive tag match.
                        try { SelectComboByTag(VideoOutCombo, string.IsNullOrWhiteSpace(cfg.PreferredVideoOutput) ? "auto" : cfg.PreferredVideoOutput!.Trim()); } catch { }
                        // Each setter sits in its own try so that one missing or failing control
                        // does not stop the rest of the fill.
                        try { LowLatencyToggle.IsChecked = cfg.EnableLowLatencyFlags ?? false; } catch { }
                        // Defaults shown here (800 ms cache, 120 s, 4 events, 1200 ms, 30 s, 3
                        // warmups) match the fallbacks used by the matching handlers when they
                        // compare values.
                        try { NetworkCachingBox.Text = (cfg.DefaultNetworkCachingMs ?? 800).ToString(); } catch { }
                        // Silent Live Sync settings
                        try { SilentLiveSyncToggle.IsChecked = cfg.EnableSilentLiveSync; } catch { }
                        // These texts fire TextChanged immediately; values inside each handler's
                        // range are saved back, even when they are only defaults.
                        try { SyncProactiveBox.Text = (cfg.SilentLiveSyncProactiveIntervalSec ?? 120).ToString(); } catch { }
                        try { SyncDriftThresholdBox.Text = (cfg.SilentLiveSyncDriftEventsThreshold ?? 4).ToString(); } catch { }
                        try { SyncStabilityBox.Text = (cfg.SilentLiveSyncStabilityMs ?? 1200).ToString(); } catch { }
                        try { SyncCooldownBox.Text = (cfg.SilentLiveSyncSwapCooldownSec ?? 30).ToString(); } catch { }
                        try { SyncMaxWarmupsBox.Text = (cfg.MaxConcurrentStandbyWarmups ?? 3).ToString(); } catch { }
                        // Hardware-ID (nur anzeigen)
                        try { var hw = new WelbeTia.Services.HardwareIdService(); HardwareIdBox.Text = hw.GetHardwareId(); } catch { }
                        // Update info
                        try { LocalVersionText.Text = ExtractVersionNumber(GetLocalVersion()); LoadAvailableVersionAsync(); } catch { }
                    }
                    catch { }
                };

                // Attached in the constructor, so the IsChecked assignments in Loaded also raise
                // these events.
                MuteToggle.Checked += OnMuteToggled;
                MuteToggle.Unchecked += OnMuteToggled;
                DisableHwDecToggle.Checked += OnDisableHwDecToggled;
                DisableHwDecToggle.Unchecked += OnDisableHwDecToggled;
                HwDecoderCombo.SelectionChanged += OnHwDecoderChanged;
                VideoOutCombo.SelectionChanged += OnVideoOutChanged;
                LowLatencyToggle.Checked += OnLowLatencyToggled;
                LowLatencyToggle.Unchecked += OnLowLatencyToggled;
                RtspTcpToggle.Checked += OnRtspTcpToggled;
                RtspTcpToggle.Unchecked += OnRtspTcpToggled;
                // Network caching is committed only on focus loss or Enter, not on each keystroke,
                // so partial input such as "5" while typing "500" is never clamped to 100 and
                // saved.
                NetworkCachingBox.LostFocus += (s, e) => CommitNetworkCaching();
                // Enter commits without moving focus, so a later LostFocus commits again; the
                // value comparison inside makes that second pass a no-op.
                NetworkCachingBox.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Enter) CommitNetworkCaching(); };
                // grid layout
                DefaultGridCombo.SelectionChanged += OnDefaultGridChanged;
                // mqtt settings: apply on change (debounced via LostFocus)
                MqttHostBox.TextChanged += OnMqttHostChanged;
                // TextChanged stores host and port on every keystroke; the broadcast to MQTT
                // listeners is deferred to LostFocus and Closed through _mqttDirty.
                MqttPortBox.TextChanged += OnMqttPortChanged;
                // Raises the MQTT notification once per focus loss, and only after a host or port
                // change.
                MqttHostBox.LostFocus += (s, e) => ApplyMqttIfChanged();
                MqttPortBox.LostFocus += (s, e) => ApplyMqttIfChanged();
                // Closing without leaving the edited box still commits the caching value and
                // flushes a pending MQTT notification.
                Closed += (s, e) => { CommitNetworkCaching(); ApplyMqttIfChanged(); };
                // Silent Live Sync: apply on change
                SilentLiveSyncToggle.Checked += OnSilentLiveSyncToggled;
                // Unlike the other sync fields, the enable switch also raises the general change
                // notification.
                SilentLiveSyncToggle.Unchecked += OnSilentLiveSyncToggled;
                // The numeric sync boxes save on every keystroke but only accept values inside
                // their ranges; other text is ignored and the previous value is kept.
                SyncProactiveBox.TextChanged += OnSyncProactiveChanged;
                SyncDriftThresholdBox.TextChanged += OnSyncDriftThresholdChanged;
                SyncStabilityBox.TextChanged += OnSyncStabilityChanged;
                SyncCooldownBox.TextChanged += OnSyncCooldownChanged;
                SyncMaxWarmupsBox.TextChanged += OnSyncMaxWarmupsChanged;
            }
            catch { }
        }

        /// <summary>
        /// Set by the MQTT text handlers and cleared by ApplyMqttIfChanged, so many edits produce a
        /// single notification.
        /// </summary>
        private bool _mqttDirty = false;

        /// <summary>
        /// Selects the first ComboBoxItem whose string Tag equals the given tag, ignoring case;
        /// items of any other type or with non-string tags are skipped, and with no match the
        /// current selection stays as it is.
        /// </summary>
        private static void SelectComboByTag(System.Windows.Controls.ComboBox combo, string tag)
        {
            try
            {
                foreach (var item in combo.Items)
                {
                    if (item is System.Windows.Controls.ComboBoxItem cbi &&
                        string.Equals(cbi.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
                    {
                        combo.SelectedItem = cbi;
                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Raises the change notification only when the value differs, but saves the configuration
        /// on every toggle.
        /// </summary>
        private void OnMuteToggled(object sender, RoutedEventArgs e)
        {
            try
            {
                var cfg = WelbeTia.Services.AppConfigProvider.Current;
                // An indeterminate checkbox (null) counts as unchecked.
                var newVal = MuteToggle.IsChecked ?? false;
                if (cfg.MuteAudio != newVal)
                {
                    cfg.MuteAudio = newVal;
                    WelbeTia.Services.AppConfigProvider.RaiseChanged();
                }
                try { var cs = new WelbeTia.Services.ConfigService(); cs.Save(cfg); } catch { }
            }
            catch { }
        }

        

        /// <summary>
        /// Has no value comparison, so every selection change, including the one made in Loaded,
        /// raises the notification and saves the configuration.
        /// </summary>
        private void OnDefaultGridChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                // Non-layout items or a cleared selection (null) are ignored.
                if (DefaultGridCombo.SelectedItem is WelbeTia.ViewModels.MainViewModel.GridLayout sel)
                {
                    var cfg = WelbeTia.Services.AppConfigProvider.Current;
                    cfg.DefaultGridRows = sel.Rows;
                    cfg.DefaultGridColumns = sel.Columns;
                    WelbeTia.Services.AppConfigProvider.RaiseChanged();
                    try { var cs = new WelbeTia.Services.ConfigService(); cs.Save(cfg); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Toggles that match the stored value do nothing, so the Loaded fill does not trigger a
        /// save.
        /// </summary>
        private void OnDisableHwDecToggled(object sender, RoutedEventArgs e)
        {
            try
            {
                var cfg = WelbeTia.Services.AppConfigProvider.Current;
                var newVal = DisableHwDecToggle.IsChecked ?? false;
                if (cfg.DisableHardwareDecoding != newVal)
                {
                    cfg.DisableHardwareDecoding = newVal;
                    WelbeTia.Services.AppConfigProvider.RaiseChanged();
                    try { var cs = new WelbeTia.Services.ConfigService(); cs.Save(cfg); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Maps the selected item's tag back into the configuration, with "auto" stored as null.
        /// </summary>
        private void OnHwDecoderChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                var cfg = WelbeTia.Services.AppConfigProvider.Current;
                var tag = (HwDecoderCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string;
                // A selection without a ComboBoxItem or without a string tag also yields null, the
                // same as "auto".
                string? v = string.Equals(tag, "auto", StringComparison.OrdinalIgnoreCase) ? null : tag;
                // The comparison ignores case, so switching between tags that differ only in case
                // writes nothing.
                if (!string.Equals(cfg.PreferredHardwareDecoder, v, StringComparison.OrdinalIgnoreCase))
                {
                    cfg.PreferredHardwareDecoder = v;
                    WelbeTia.Services.AppConfigProvider.RaiseChanged();
                    try { var cs = new WelbeTia.Services.ConfigService(); cs.Save(cfg); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Works the same way as OnHwDecoderChanged, but for the video output preference.
        /// </summary>
        private void OnVideoOutChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                var cfg = WelbeTia.Services.AppConfigProvider.Current;
                var tag = (VideoOutCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string;
                string? v = string.Equals(tag, "auto", StringComparison.OrdinalIgnoreCase) ? null : tag;
                if (!string.Equals(cfg.PreferredVideoOutput, v, StringComparison.OrdinalIgnoreCase))
                {
                    cfg.PreferredVideoOutput = v;
                    WelbeTia.Services.AppConfigProvider.RaiseChanged();
                    try { var cs = new WelbeTia.Services.ConfigService(); cs.Save(cfg); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// A stored null counts as false, so unchecking while nothing is stored writes nothing.
        /// </summary>
        private void OnLowLatencyToggled(object sender, RoutedEventArgs e)
        {
            try
            {
                var cfg = WelbeTia.Services.AppConfigProvider.Current;
                var newVal = LowLatencyToggle.IsChecked ?? false;
                if ((cfg.EnableLowLatencyFlags ?? false) != newVal)
                {
                    cfg.EnableLowLatencyFlags = newVal;
                    WelbeTia.Services.AppConfigProvider.RaiseChanged();
                    try { var cs = new WelbeTia.Services.ConfigService(); cs.Save(cfg); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// A stored null counts as true, so checking while nothing is stored writes nothing, while
        /// unchecking stores an explicit false.
        /// </summary>
        private void OnRtspTcpToggled(object sender, RoutedEventArgs e)
        {
            try
            {
                var cfg = WelbeTia.Services.AppConfigProvider.Current;
                var newVal = RtspTcpToggle.IsChecked ?? false;
                if ((cfg.DefaultUseTcp ?? true) != newVal)
                {
                    cfg.DefaultUseTcp = newVal;
                    WelbeTia.Services.AppConfigProvider.RaiseChanged();
                    try { var cs = new WelbeTia.Services.ConfigService(); cs.Save(cfg); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Clears the flag before raising, so a throwing listener does not cause the same
        /// notification to be raised again on the next focus loss.
        /// </summary>
        private void ApplyMqttIfChanged()
        {
            if (!_mqttDirty) return;
            _mqttDirty = false;
            try { WelbeTia.Services.AppConfigProvider.RaiseMqttConfigChanged(); } catch { }
        }

        /// <summary>
        /// Parses the caching box, clamps the result to 100–5000 ms, and stores it only if it
        /// differs from the current value (null counts as 800).
        /// </summary>
        private void CommitNetworkCaching()
        {
            try
            {
                var cfg = WelbeTia.Services.AppConfigProvider.Current;
                // Starts from the stored value so that unparsable text such as "abc" or an empty
                // box leaves the setting unchanged.
                int newVal = cfg.DefaultNetworkCachingMs ?? 800;
                if (int.TryParse(NetworkCachingBox.Text, out var ms))
                {
                    // For example, "50" becomes 100 and "9000" becomes 5000; the box itself keeps
                    // showing what was typed.
                    if (ms < 100) ms = 100;
                    if (ms > 5000) ms = 5000;
                    newVal = ms;
                }
                if ((cfg.DefaultNetworkCachingMs ?? 800) != newVal)
                {
                    cfg.DefaultNetworkCachingMs = newVal;
                    WelbeTia.Services.AppConfigProvider.RaiseChanged();
                    try { var cs = new WelbeTia.Services.ConfigService(); cs.Save(cfg); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Whitespace-only text is stored as null; other text is trimmed, so "  host " and "host"
        /// count as the same value.
        /// </summary>
        private void OnMqttHostChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                var cfg = WelbeTia.Services.AppConfigProvider.Current;
                var newHost = string.IsNullOrWhiteSpace(MqttHostBox.Text) ? null : MqttHostBox.Text.Trim();
                if (cfg.MqttHost != newHost)
                {
                    cfg.MqttHost = newHost;
                    // Only marks the change; listeners hear about it later through
                    // ApplyMqttIfChanged.
                    _mqttDirty = true;
                    try { var cs = new WelbeTia.Services.ConfigService(); cs.Save(cfg); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Invalid text falls back to port 1883 rather than being ignored, so clearing the box
        /// stores 1883.
        /// </summary>
        private void OnMqttPortChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                var cfg = WelbeTia.Services.AppConfigProvider.Current;
                int newPort = 1883;
                // Valid ports are 1 through 65535; for example "0", "70000" and "" all give 1883.
                if (int.TryParse(MqttPortBox.Text, out var p) && p > 0 && p <= 65535) newPort = p;
                if (cfg.MqttPort != newPort)
                {
                    cfg.MqttPort = newPort;
                    _mqttDirty = true;
                    try { var cs = new WelbeTia.Services.ConfigService(); cs.Save(cfg); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Toggles that match the stored value write nothing.
        /// </summary>
        private void OnSilentLiveSyncToggled(object sender, RoutedEventArgs e)
        {
            try
            {
                var cfg = WelbeTia.Services.AppConfigProvider.Current;
                var newVal = SilentLiveSyncToggle.IsChecked ?? false;
                if (cfg.EnableSilentLiveSync != newVal)
                {
                    cfg.EnableSilentLiveSync = newVal;
                    WelbeTia.Services.AppConfigProvider.RaiseChanged();
                    try { new WelbeTia.Services.ConfigService().Save(cfg); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Accepts 30–3600 seconds; unlike the toggles, it saves without raising the change
        /// notification.
        /// </summary>
        private void OnSyncProactiveChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                var cfg = WelbeTia.Services.AppConfigProvider.Current;
                // While "300" is being typed, the intermediate "3" and "30" are checked too; "30"
                // is in range and gets saved before "300" replaces it.
                if (int.TryParse(SyncProactiveBox.Text, out var v) && v >= 30 && v <= 3600 && cfg.SilentLiveSyncProactiveIntervalSec != v)
                {
                    cfg.SilentLiveSyncProactiveIntervalSec = v;
                    try { new WelbeTia.Services.ConfigService().Save(cfg); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Accepts a drift-event threshold of 1–30; out-of-range or non-numeric text is ignored.
        /// </summary>
        private void OnSyncDriftThresholdChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                var cfg = WelbeTia.Services.AppConfigProvider.Current;
                if (int.TryParse(SyncDriftThresholdBox.Text, out var v) && v >= 1 && v <= 30 && cfg.SilentLiveSyncDriftEventsThreshold != v)
                {
                    cfg.SilentLiveSyncDriftEventsThreshold = v;
                    try { new WelbeTia.Services.ConfigService().Save(cfg); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Accepts 500–10000 ms.
        /// </summary>
        private void OnSyncStabilityChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                var cfg = WelbeTia.Services.AppConfigProvider.Current;
                if (int.TryParse(SyncStabilityBox.Text, out var v) && v >= 500 && v <= 10000 && cfg.SilentLiveSyncStabilityMs != v)
                {
                    cfg.SilentLiveSyncStabilityMs = v;
                    try { new WelbeTia.Services.ConfigService().Save(cfg); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Accepts a swap cooldown of 10–600 seconds.
        /// </summary>
        private void OnSyncCooldownChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                var cfg = WelbeTia.Services.AppConfigProvider.Current;
                if (int.TryParse(SyncCooldownBox.Text, out var v) && v >= 10 && v <= 600 && cfg.SilentLiveSyncSwapCooldownSec != v)
                {
                    cfg.SilentLiveSyncSwapCooldownSec = v;
                    try { new WelbeTia.Services.ConfigService().Save(cfg); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Accepts 1–10 concurrent warmups.
        /// </summary>
        private void OnSyncMaxWarmupsChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                var cfg = WelbeTia.Services.AppConfigProvider.Current;
                if (int.TryParse(SyncMaxWarmupsBox.Text, out var v) && v >= 1 && v <= 10 && cfg.MaxConcurrentStandbyWarmups != v)
                {
                    cfg.MaxConcurrentStandbyWarmups = v;
                    try { new WelbeTia.Services.ConfigService().Save(cfg); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Lets the user pick a recording base folder with the Windows Forms folder picker and
        /// stores the trimmed path.
        /// </summary>
        private void OnSelectRecordingDir(object sender, RoutedEventArgs e)
        {
            try
            {
                using var dlg = new System.Windows.Forms.FolderBrowserDialog();
                dlg.Description = "Select base folder for recordings";
                dlg.UseDescriptionForTitle = true;
                dlg.ShowNewFolderButton = true;
                // Opens the picker at the current folder only when that folder still exists on
                // disk.
                if (!string.IsNullOrWhiteSpace(RecordingDirBox.Text) && System.IO.Directory.Exists(RecordingDirBox.Text))
                    dlg.SelectedPath = RecordingDirBox.Text;

                // Cancelling leaves the configuration and the box unchanged.
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var cfg = WelbeTia.Services.AppConfigProvider.Current;
                    // A blank path is rejected, so the stored directory is never cleared from
                    // here.
                    var selected = dlg.SelectedPath?.Trim();
                    if (!string.IsNullOrWhiteSpace(selected))
                    {
                        cfg.RecordingBaseDirectory = selected;
                        RecordingDirBox.Text = selected;
                        WelbeTia.Services.AppConfigProvider.RaiseChanged();
                        try { var cs = new WelbeTia.Services.ConfigService(); cs.Save(cfg); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies the hardware ID shown in the box; an empty box leaves the clipboard untouched.
        /// </summary>
        private void OnCopyHardwareId(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(HardwareIdBox.Text))
                    System.Windows.Clipboard.SetText(HardwareIdBox.Text);
            }
            catch { }
        }

        /// <summary>
        /// Reads the version resource of the running executable and reduces it to its numeric part,
        /// returning an empty string if the path or the resource is missing.
        /// </summary>
        private static string GetLocalVersion()
        {
            try
            {
                var p = Environment.ProcessPath;
                var vi = !string.IsNullOrWhiteSpace(p) ? System.Diagnostics.FileVersionInfo.GetVersionInfo(p!) : null;
                // ProductVersion takes precedence; for example "1.4.2+abc123" is reduced to
                // "1.4.2" by ExtractVersionNumber.
                var raw = vi?.ProductVersion ?? vi?.FileVersion ?? string.Empty;
                return ExtractVersionNumber(raw);
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Started from Loaded without being awaited; the code after the await runs back on the UI
        /// context, so it can set the text and button directly.
        /// </summary>
        private async Task LoadAvailableVersionAsync()
        {
            try
            {
                var hw = new WelbeTia.Services.HardwareIdService();
                var clientId = hw.GetHardwareId();
                // The hardware ID is sent escaped as the client identifier in the version-check
                // query.
                var url = "https://downloads.example/versioncheck.php?clientid=" + Uri.EscapeDataString(clientId);
                // Uses the shared client, whose 5-second timeout caps the whole check; a timeout
                // or HTTP error ends in the catch and leaves the texts and the button as they are.
                var raw = (await _sharedHttpClient.GetStringAsync(url) ?? string.Empty).Trim();
                var available = ExtractVersionNumber(raw);
                AvailableVersionText.Text = available;

                // Compares against the text already shown, which Loaded sets before starting this
                // method.
                var local = LocalVersionText.Text?.Trim() ?? string.Empty;
                // The update button is shown only when the remote version is strictly newer.
                if (IsRemoteNewer(available, local))
                    UpdateButton.Visibility = Visibility.Visible;
                else
                    UpdateButton.Visibility = Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>
        /// Compares dotted versions one numeric part at a time, padding the shorter one with zeros;
        /// empty input on either side means no update.
        /// </summary>
        private static bool IsRemoteNewer(string remote, string local)
        {
            if (string.IsNullOrWhiteSpace(remote) || string.IsNullOrWhiteSpace(local))
                return false;

            try
            {
                var a = ParseVersion(remote);
                var b = ParseVersion(local);
                // For example, remote "1.10" and local "1.9" parse to [1,10] and [1,9]; at index
                // 1, 10 > 9, so the result is true.
                for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
                {
                    // Padding makes "1.2" and "1.2.0" equal, which returns false.
                    int ai = i < a.Length ? a[i] : 0;
                    int bi = i < b.Length ? b[i] : 0;
                    if (ai > bi) return true;
                    if (ai < bi) return false;
                }

                return false; // equal
            }
            catch { }

            // fallback: plain string compare
            return string.Compare(remote, local, StringComparison.OrdinalIgnoreCase) > 0;
        }

        /// <summary>
        /// Splits on dots and keeps only the digits of each part, so "1.2a" gives [1,2] and "3rc1"
        /// gives 31; a part with no digits, or too many to fit in an int, becomes 0.
        /// </summary>
        private static int[] ParseVersion(string v)
        {
            return v.Split('.', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => int.TryParse(new string(s.Where(char.IsDigit).ToArray()), out var n) ? n : 0)
                .ToArray();
        }

        /// <summary>
        /// Returns the first word-bounded run of 2 to 4 dot-separated numbers, for example
        /// "v2.3.1-beta" gives "2.3.1"; with no such run, such as a bare "7", the input comes back
        /// unchanged.
        /// </summary>
        private static string ExtractVersionNumber(string input)
        {
            try
            {
                // The quantifier {1,3} means a single number without dots never matches.
                var m = Regex.Match(input ?? string.Empty, @"\b\d+(?:\.\d+){1,3}\b");
                if (m.Success)
                    return m.Value;
            }
            catch { }

            // Null input gives an empty string, so callers never receive null.
            return input ?? string.Empty;
        }

        /// <summary>
        /// A minimal P/Invoke wrapper around WinVerifyTrust, used to check a file's embedded
        /// Authenticode signature with no UI.
        /// </summary>
        private static class WinTrust
        {
            /// <summary>
            /// The policy action identifier handed to WinVerifyTrust.
            /// </summary>
            private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
                new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

            /// <summary>
            /// The data argument is a class, so it is marshaled by reference as the pointer the
            /// native function expects.
            /// </summary>
            [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
            private static extern int WinVerifyTrust(
                IntPtr hwnd,
                [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
                WINTRUST_DATA pWVTData);

            /// <summary>
            /// Sequential layout with Unicode strings so the path is marshaled as a wide-character
            /// pointer.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            private sealed class WINTRUST_FILE_INFO
            {
                /// <summary>
                /// The native side reads cbStruct to know the structure size, so it is filled in
                /// from the managed layout.
                /// </summary>
                public uint cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>();
                public string pcwszFilePath;
                public IntPtr hFile = IntPtr.Zero;
                public IntPtr pgKnownSubject = IntPtr.Zero;
            }

            /// <summary>
            /// Mirrors the native trust-data structure in field order; pFile must point to an
            /// unmanaged copy of WINTRUST_FILE_INFO.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private sealed class WINTRUST_DATA
            {
                public uint cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>();
                public IntPtr pPolicyCallbackData = IntPtr.Zero;
                public IntPtr pSIPClientData = IntPtr.Zero;
                public uint dwUIChoice = 2;          // WTD_UI_NONE
                public uint fdwRevocationChecks = 0; // WTD_REVOKE_NONE
                public uint dwUnionChoice = 1;       // WTD_CHOICE_FILE
                public IntPtr pFile;
                public uint dwStateAction = 0;       // WTD_STATEACTION_IGNORE
                public IntPtr hWVTStateData = IntPtr.Zero;
                public IntPtr pwszURLReference = IntPtr.Zero;
                /// <summary>
                /// Provider flags passed alongside the revocation-check setting above.
                /// </summary>
                public uint dwProvFlags = 0x00000040; // WTD_REVOCATION_CHECK_CHAIN
                public uint dwUIContext = 0;
            }

            /// <summary>
            /// Returns true only when WinVerifyTrust returns zero; any other result, including an
            /// unsigned or altered file, returns false.
            /// </summary>
            public static bool VerifyEmbeddedSignature(string path)
            {
                // The file info is copied into unmanaged memory because WINTRUST_DATA refers to it
                // through a raw pointer.
                var fileInfo = new WINTRUST_FILE_INFO { pcwszFilePath = path };
                // Freed in finally, so the buffer is released even if the call throws.
                IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
                try
                {
                    Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

                    var data = new WINTRUST_DATA { pFile = fileInfoPtr };
                    // The window handle of -1 asks WinVerifyTrust to run without an interactive
                    // window.
                    int result = WinVerifyTrust(new IntPtr(-1), WINTRUST_ACTION_GENERIC_VERIFY_V2, data);
                    return result == 0; // ERROR_SUCCESS
                }
                finally
                {
                    Marshal.FreeHGlobal(fileInfoPtr);
                }
            }
        }

        /// <summary>
        /// Accepts a downloaded file only if it is at least 100 KiB, starts with the "MZ"
        /// executable signature and, if it carries a signature, that signature verifies; any
        /// exception counts as rejection.
        /// </summary>
        private static bool IsPlausibleInstaller(string path)
        {
            try
            {
                var fi = new System.IO.FileInfo(path);
                // 100 * 1024 = 102400 bytes; smaller downloads, such as an error page, are
                // rejected.
                if (!fi.Exists || fi.Length < 100 * 1024) return false;

                // PE-Header (Windows-Executable)
                using (var fs = System.IO.File.OpenRead(path))
                {
                    // Reads exactly two bytes; a shorter file, or any other first two bytes, is
                    // rejected.
                    var header = new byte[2];
                    if (fs.Read(header, 0, 2) != 2 || header[0] != (byte)'M' || header[1] != (byte)'Z')
                        return false;
                }

                // Authenticode: eine vorhandene Signatur muss gültig sein
                System.Security.Cryptography.X509Certificates.X509Certificate? cert = null;
                // Throws for an unsigned file, which is turned into null here.
                try { cert = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path); }
                catch { cert = null; }
                // A file with no signature passes this step; only a signature that is present must
                // verify.
                if (cert != null && !WinTrust.VerifyEmbeddedSignature(path))
                    return false;

                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Fixed installer location used by OnUpdateClick.
        /// </summary>
        private const string UpdateDownloadUrl = "https://downloads.example/setup-x64.exe";
        /// <summary>
        /// Shared by version checks so each check does not create its own client; its 5-second
        /// timeout applies to the whole request.
        /// </summary>
        private static readonly HttpClient _sharedHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        /// <summary>
        /// async void event handler: everything after the first await runs on the UI thread, and
        /// all exceptions are caught inside so none escape to the dispatcher.
        /// </summary>
        private async void OnUpdateClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disabling the button first prevents a second click from starting a parallel
                // download while this one runs.
                UpdateButton.IsEnabled = false;
                UpdateButton.Content = "Updating...";
            }
            catch
            {
            }

            // Downloads to a temporary file, validates it, moves it to its final name, then asks
            // whether to install.
            try
            {
                // The installer is stored in an app folder under the roaming application data
                // directory, created if missing.
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var appFolder = Path.Combine(appData, "CameraViewer");
                Directory.CreateDirectory(appFolder);

                var targetPath = Path.Combine(appFolder, "setup.exe");
                // Writing to a separate ".download" file means a failed or partial download never
                // replaces an earlier setup.exe.
                var tempPath = targetPath + ".download";
                // A dedicated client with a 5-minute timeout, since the shared client's 5 seconds
                // would cover the whole installer transfer.
                using var httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
                // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
                // rather than buffered in memory.
                using var resp = await httpClient.GetAsync(UpdateDownloadUrl, HttpCompletionOption.ResponseHeadersRead);
                resp.EnsureSuccessStatusCode();
                // Checks the final request URI after any redirects; if it is not HTTPS, an
                // exception leads to the failure path before anything is written.
                if (resp.RequestMessage?.RequestUri?.Scheme != Uri.UriSchemeHttps)
                    throw new InvalidOperationException("Update-Download wurde auf eine unsichere Verbindung umgeleitet.");
                // The stream is closed by the end of this block, before IsPlausibleInstaller and
                // File.Move open the file.
                using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    await resp.Content.CopyToAsync(fs);

                // Rejection throws, so the user sees the download-failed message and finally
                // deletes the temporary file.
                if (!IsPlausibleInstaller(tempPath))
                    throw new InvalidDataException("Die heruntergeladene Datei ist kein gültiges Setup.");

                // If the overwriting move fails, the existing target is deleted and a plain move
                // is tried; if that also throws, the outer catch reports the failure.
                try { File.Move(tempPath, targetPath, overwrite: true); }
                catch { try { if (File.Exists(targetPath)) File.Delete(targetPath); } catch { } File.Move(tempPath, targetPath); }

                // The installer is started only after the user explicitly agrees.
                var r = System.Windows.MessageBox.Show(
                    "Die neue Version wurde heruntergeladen.\nMöchten Sie die Installation jetzt starten? Die Anwendung wird dafür beendet.",
                    "Update installieren",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                // Declining keeps setup.exe on disk and re-enables the button.
                if (r == MessageBoxResult.Yes)
                {
                    try
                    {
                        var psi = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = targetPath,
                            UseShellExecute = true,
                            WorkingDirectory = appFolder
                        };
                        // Shell execute starts the installer as a separate process, which
                        // continues after this application shuts down.
                        System.Diagnostics.Process.Start(psi);
                        // Shutdown is requested only after Process.Start returns; if starting
                        // fails, the catch restores the button instead.
                        System.Windows.Application.Current.Shutdown();
                    }
                    catch (Exception ex)
                    {
                        UpdateButton.Content = "Update";
                        UpdateButton.IsEnabled = true;
                        System.Windows.MessageBox.Show(this, "Die Installation konnte nicht gestartet werden:\n" + ex.Message, "Update", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                else
                {
                    try
                    {
                        UpdateButton.Content = "Update";
                        UpdateButton.IsEnabled = true;
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the exception type and message before showing the warning, with each step
                // guarded so that a failing log does not stop the UI reset.
                try { LogService.Add("Update fehlgeschlagen: " + ex.GetType().Name + ": " + ex.Message); } catch { }
                try
                {
                    UpdateButton.Content = "Update";
                    UpdateButton.IsEnabled = true;
                    System.Windows.MessageBox.Show(this, "Das Update konnte nicht heruntergeladen werden:\n" + ex.Message, "Update", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch
                {
                }
            }
            finally
            {
                // Paths are rebuilt because the try block's locals are out of scope here; after a
                // successful move the temporary file is already gone.
                try
                {
                    var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    var appFolder = Path.Combine(appData, "CameraViewer");
                    var targetPath = Path.Combine(appFolder, "setup.exe");
                    var tempPath = targetPath + ".download";
                    // Removes any partial or rejected download on every path through the handler.
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                }
                catch
                {
                }
            }
        }
    }
}
