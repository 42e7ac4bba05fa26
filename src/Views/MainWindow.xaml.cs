/*
 * Code-behind for the main camera-viewer window. After the first render it loads the saved
 * configuration into the shared MainViewModel, and from then on it writes that configuration back
 * through PersistConfig whenever cameras, categories, grid layout or panel state change; no save
 * happens while _isInitializing is set. It owns one root MQTT service, whose connection state
 * decides whether the control panel is shown, plus per-category MQTT services keyed by host and
 * port. Tile clicks, drag-and-drop and fullscreen requests become view-model selection, reordering
 * or a modal focus view that pauses other streams. A license/trial flow sets the title and
 * schedules reminder windows, and closing runs a time-bounded teardown that ends by killing the
 * process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WelbeTia.Models;
using WelbeTia.ViewModels;
using WelbeTia.Services;
using WelbeTia.Controls;
using WelbeTia.Views;
using System.Diagnostics;
using System.ComponentModel;
using System.Threading;

namespace WelbeTia
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _vm = new();
        /// <summary>
        /// True from construction until DoInitialLoad's finally block. While it is set,
        /// PersistConfig and every change handler wired in DoInitialLoad do nothing, so filling the
        /// view model from the loaded config is not written straight back to disk.
        /// </summary>
        private bool _isInitializing;
        /// <summary>
        /// Current collapsed state of the right-hand control panel. ApplyControlPanelCollapsed sets
        /// it, UpdateControlPanelLayout reads it, and PersistConfig copies it into the root config
        /// when no category is open.
        /// </summary>
        private bool _isControlPanelCollapsed;
        /// <summary>
        /// Starts true, so the constructor's ApplyFullscreenMode opens the window borderless and
        /// maximized. OnToggleFullscreen flips it.
        /// </summary>
        private bool _isFullscreenWithoutTaskbar = true;
        /// <summary>
        /// Last state reported by the root MQTT service. The control panel and its toggle bar are
        /// shown only while this is true.
        /// </summary>
        private bool _isMqttConnected;
        /// <summary>
        /// Per-category MQTT services keyed by "host:port", compared case-insensitively. Categories
        /// that point at the same broker share one service.
        /// </summary>
        private readonly Dictionary<string, MqttService> _categoryMqtt = new(StringComparer.OrdinalIgnoreCase);
        private LibVLCSharp.Shared.MediaPlayer? _selectionAudioPlayer;
        private MqttService? _mqtt;
        /// <summary>
        /// Pointer position saved on the first move with the left button held. A drag starts only
        /// once the pointer leaves a small box around this point, and the value is reset to null
        /// whenever the button is up.
        /// </summary>
        private Point? _dragStartPos;
        private const int NagIntervalMinutes = 10;
        private TrialService? _trial;
        private bool _isLicensed;
        /// <summary>
        /// Set while a legacy license is being migrated in the background. While it is set,
        /// ApplyLicenseState does not show or schedule the reminder window, even if the trial has
        /// expired.
        /// </summary>
        private bool _licenseMigrationPending;
        private NagWindow? _nagWindow;
        private System.Windows.Threading.DispatcherTimer? _nagTimer;
        private System.Windows.Threading.DispatcherTimer? _licenseRefreshTimer;
        /// <summary>
        /// True between queuing ShowNag on the dispatcher and ShowNag actually running, so a second
        /// ApplyLicenseState call in that window does not queue a second reminder.
        /// </summary>
        private bool _nagQueued;
        /// <summary>
        /// True while the registration dialog is modal. ShowNag and ApplyLicenseState check it so
        /// no reminder appears on top of the dialog.
        /// </summary>
        private bool _isRegistrationOpen;



        public MainWindow()
        {
            _isInitializing = true; // Mark as initializing to avoid early work
            InitializeComponent();
            DataContext = _vm;

            _isControlPanelCollapsed = false;

            // Subscribe to window closing event
            this.Closing += OnWindowClosing;
            // Heavy loading waits for Loaded so the window can paint before the configuration and
            // license files are read.
            this.Loaded += OnMainWindowLoaded;

            // Use ApplyFullscreenMode for consistency
            ApplyFullscreenMode();
        }

        private void OnMainWindowLoaded(object? sender, RoutedEventArgs e)
        {
            // Loaded can be raised again, for example after the window is shown again.
            // Unsubscribing first makes the configuration load and service setup run only once.
            try { this.Loaded -= OnMainWindowLoaded; } catch { }

            // After render, reapply to ensure size emerges with style/state changes
            ApplyFullscreenMode();

            // Defer heavy I/O until after first render
            this.Dispatcher.BeginInvoke(new Action(DoInitialLoad), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Loads configuration, view-model content, MQTT and license state in that order while
        /// _isInitializing is true. Each stage has its own try so a failure in one does not skip
        /// the next. The finally block clears the flag and only then subscribes the persistence
        /// handlers, so none of the collection changes made here trigger a save.
        /// </summary>
        private void DoInitialLoad()
        {
            try
            {
                // --- Config Laden ---
                var cfgSvc = new ConfigService();
                var cfg = cfgSvc.Load();
                // Published globally before anything else runs, because PersistConfig, the MQTT
                // handlers and the category handlers all read AppConfigProvider.Current rather
                // than the local variable.
                AppConfigProvider.Current = cfg;
                if (!string.IsNullOrWhiteSpace(ConfigService.LoadWarning))
                {
                    var warn = ConfigService.LoadWarning!;
                    // Shown later at ApplicationIdle so the message box does not block the rest of
                    // the load. It is owned by this window so it stays in front of it.
                    Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        try { System.Windows.MessageBox.Show(this, warn, "Konfiguration", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); } catch { }
                    }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                }
                _vm.SavedCameras.Clear();
                // The collections are cleared before refilling so that running this again would
                // not duplicate entries. Dashboard URIs go through AddRtspToDashboard instead of
                // being added directly.
                foreach (var c in cfg.Cameras) _vm.SavedCameras.Add(c);
                _vm.DashboardRtspUris.Clear();
                foreach (var u in cfg.DashboardRtspUris) _vm.AddRtspToDashboard(u);

                // --- Populate Kategorien aus Config ---
                _vm.Categories.Clear();
                foreach (var cat in cfg.Categories)
                {
                    _vm.Categories.Add(cat);
                }

                // GridLayout wiederherstellen
                try
                {
                    // The saved layout is restored only when both rows and columns are stored and
                    // one of the predefined GridLayouts matches exactly. For example, 3 rows and 4
                    // columns with no 3x4 entry leaves the default layout in place.
                    if (cfg.DefaultGridRows.HasValue && cfg.DefaultGridColumns.HasValue)
                    {
                        var match = _vm.GridLayouts.FirstOrDefault(g => g.Rows == cfg.DefaultGridRows.Value && g.Columns == cfg.DefaultGridColumns.Value);
                        if (match != null) _vm.SelectedGridLayout = match;
                    }
                }
                catch { }

                try
                {
                    // A missing value (null) counts as expanded: only an explicit true collapses
                    // the panel at startup.
                    bool? pref = cfg.IsRootControlPanelCollapsed;
                    ApplyControlPanelCollapsed(pref == true);
                }
                catch { }
                // --- MQTT initialisieren ---
                try
                {
                    _mqtt = new MqttService();
                    _mqtt.ConnectionStateChanged += OnMqttConnectionStateChanged;
                    // Port 1883 is the standard unencrypted MQTT port and is used whenever the
                    // config has no port.
                    _mqtt.Configure(cfg.MqttHost, cfg.MqttPort ?? 1883);

                    // Beobachte Änderungen an der MQTT-Host-Konfiguration
                    AppConfigProvider.MqttHostChanged += OnMqttHostChanged;

                    // Bei Änderung der Root-MQTT-Config per Event aktualisieren
                    AppConfigProvider.MqttConfigChanged += OnMqttConfigChanged;

                    // Initialize virtual sensors (light/noise) and prepare MQTT publishing
                    _ = Task.Run(() => { try { VirtualSensorService.Instance.Start(); } catch { } });
                }
                catch { }
                // --- Lizenz/Trial Status prüfen ---
                try
                {
                    // If the trial service cannot be created, _trial stays null. ApplyLicenseState
                    // then treats the trial as expired with zero days left.
                    try { _trial = new TrialService(); } catch { }
                    var licSvc = new LicenseService();
                    var lic = licSvc.Load();
                    _licenseMigrationPending = lic.NeedsMigration;
                    // showNagSoon is true so that, on an expired trial, the reminder appears as
                    // soon as the UI is idle instead of after the normal interval. The reminder is
                    // still held back while migration is pending.
                    ApplyLicenseState(showNagSoon: true);
                    // Fire-and-forget. The migration clears the pending flag and reapplies the
                    // license state itself when it finishes.
                    if (_licenseMigrationPending) _ = MigrateLegacyLicenseAsync(lic);
                }
                catch { }
            }
            catch { }
            finally
            {
                // allow property-changed handlers to proceed
                _isInitializing = false;


                // Wire persistence for controls after startup so the UI doesn't block
                try
                {
                    // These handlers save the whole configuration on any add, remove or reset in
                    // the three collections. They are attached only here, after the initial fill,
                    // and still check the flag in case it is set again.
                    _vm.DashboardRtspUris.CollectionChanged += (_, __) => { if (!_isInitializing) { try { PersistConfig(); } catch { } } };
                    _vm.SavedCameras.CollectionChanged += (_, __) => { if (!_isInitializing) { try { PersistConfig(); } catch { } } };
                    _vm.Categories.CollectionChanged += (_, __) => { if (!_isInitializing) { try { PersistConfig(); } catch { } } };


                    // A category change restores that category's own panel state and then saves. A
                    // selected-URI change re-runs the audio selection logic, and a grid layout
                    // change saves.
                    _vm.PropertyChanged += (_, e) =>
                    {
                        if (_isInitializing) return;
                        if (e.PropertyName == nameof(_vm.SelectedGridLayout)) { try { PersistConfig(); } catch { } }
                        if (e.PropertyName == nameof(_vm.SelectedCategory))
                        {
                            // Control-Panel Collapsed Status einer Kategorie wiederherstellen
                            try
                            {
                                var cfg = AppConfigProvider.Current;
                                // Order of precedence: the category's own collapsed flag, then the
                                // root flag, then expanded. For example, a category with no flag
                                // while the root is collapsed opens collapsed. Returning to the
                                // root (SelectedCategory null) uses the root flag.
                                var shouldCollapse = (_vm.SelectedCategory?.IsControlPanelCollapsed ?? (cfg.IsRootControlPanelCollapsed ?? false));
                                ApplyControlPanelCollapsed(shouldCollapse);

                                // Nachträglich die Config persistieren
                                PersistConfig();
                            }
                            catch { }
                        }
                        if (e.PropertyName == nameof(_vm.SelectedUri)) { try { UpdateSelectionAudioPlayback(); } catch { } }
                    };
                }
                catch { }

                // Every configuration change re-runs the selection audio logic. This lambda is
                // never unsubscribed.
                try { AppConfigProvider.Changed += _ => { try { UpdateSelectionAudioPlayback(); } catch { } }; } catch { }
            }
        }

        // Control Panel wird am rechten Rand über Button ausgeblendet und eingepfeilt
        private void OnToggleControlPanel(object sender, RoutedEventArgs e)
        {
            try
            {
                ApplyControlPanelCollapsed(!_isControlPanelCollapsed);

                // Wenn ControlPanel aus- und eingeklappt wird, *haben* wir eine Änderung, die gespeichert werden muss
                try
                {
                    var cfg = AppConfigProvider.Current;
                    if (_vm.IsInCategory && _vm.SelectedCategory != null)
                    {
                        _vm.SelectedCategory.IsControlPanelCollapsed = _isControlPanelCollapsed;
                    }
                    else
                    {
                        cfg.IsRootControlPanelCollapsed = _isControlPanelCollapsed;
                    }

                    PersistConfig();
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Single entry point for changing the collapsed state. It updates the flag, swaps the
        /// toggle icon and tooltip to show the action the next click will take, and recalculates
        /// the grid columns.
        /// </summary>
        private void ApplyControlPanelCollapsed(bool collapsed)
        {
            try
            {
                _isControlPanelCollapsed = collapsed;
                if (ControlPanelToggleIcon != null && ControlPanelToggleButton != null)
                {
                    ControlPanelToggleIcon.Kind = _isControlPanelCollapsed ? MaterialDesignThemes.Wpf.PackIconKind.MenuRightOutline : MaterialDesignThemes.Wpf.PackIconKind.MenuLeftOutline;
                    ControlPanelToggleButton.ToolTip = _isControlPanelCollapsed ? "Expand control panel" : "Collapse control panel";
                }
                UpdateControlPanelLayout();
            }
            catch { }
        }

        /// <summary>
        /// Layout depends on two inputs, MQTT connectivity and the collapsed flag. Disconnected:
        /// toggle column 0 px, panel column 0, both hidden. Connected and expanded: toggle column
        /// 16 px, panel column 4*. Connected and collapsed: only the 16 px toggle bar remains
        /// visible.
        /// </summary>
        private void UpdateControlPanelLayout()
        {
            try
            {
                var connected = _isMqttConnected;

                // Control Panel column and box visibility - basierend auf
                // Konnektiv (siehe UI-Gestaltung: Control Panel nur bei aufgebauter MQTT-Verbindung anzeigen)
                // Und auch natürlich abhängig davon, ob es eingeklappt ist (je nach Kategorie)
                if (ControlPanelToggleColumn != null) ControlPanelToggleColumn.Width = connected ? new GridLength(16, GridUnitType.Pixel) : new GridLength(0);
                if (ControlPanelColumn != null) ControlPanelColumn.Width = (connected && !_isControlPanelCollapsed)
                    ? new GridLength(4, GridUnitType.Star)
                    : new GridLength(0);
                if (ControlPanelToggleBar != null) ControlPanelToggleBar.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
                if (ControlPanelBox != null) ControlPanelBox.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>
        /// Raised by the MQTT service, possibly from a background thread. Dispatcher.Invoke is
        /// synchronous, so the calling thread waits until the status dot and layout are updated.
        /// </summary>
        private void OnMqttConnectionStateChanged(bool isConnected)
        {
            try
            {
                // stelle sicher: UI-Operationen im UI-Thread ausführen
                Dispatcher.Invoke(new System.Action(() =>
                {
                    if (MqttStatusDot != null)
                        MqttStatusDot.Fill = isConnected ? Brushes.LimeGreen : Brushes.Red;
                    // The flag is written on the UI thread before the layout is recalculated,
                    // because UpdateControlPanelLayout reads it.
                    _isMqttConnected = isConnected;
                    UpdateControlPanelLayout();
                }));
            }
            catch { }
        }

        /// <summary>
        /// Host-only change notification: the port is taken from the current config, or 1883 if
        /// none is set, and the root service is reconfigured.
        /// </summary>
        private void OnMqttHostChanged(string newHost)
        {
            try
            {
                // Versuche auch den Port aus der aktuellen Config zu holen, falls vorhanden
                var cfg = AppConfigProvider.Current;
                _mqtt?.Configure(newHost, cfg.MqttPort ?? 1883);
            }
            catch { }
        }

        // Event-Handler für Host + Port (über MqttConfigChanged)
        private void OnMqttConfigChanged(string host, int? port)
        {
            try
            {
                _mqtt?.Configure(host, port ?? 1883);
            }
            catch { }
        }

        /// <summary>
        /// Brings the per-category MQTT services in line with the config. It builds the set of
        /// wanted "host:port" keys, creates a service for each key not yet present, then disposes
        /// and removes every service whose key is no longer wanted. A category whose host is blank
        /// or whitespace gets no service.
        /// </summary>
        private void RefreshCategoryMqttConnections()
        {
            try
            {
                var cfg = AppConfigProvider.Current;
                // Ensure connections for categories with overrides
                var desired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var cat in cfg.Categories)
                {
                    if (string.IsNullOrWhiteSpace(cat.MqttHost)) continue;
                    // Key example: host " hubA " with no port becomes "hubA:1883". A second
                    // category on "HUBA" port 1883 yields the same key under the ignore-case
                    // comparer, so it reuses the existing service.
                    string key = cat.MqttHost!.Trim() + ":" + (cat.MqttPort ?? 1883);
                    desired.Add(key);
                    if (!_categoryMqtt.ContainsKey(key))
                    {
                        var svc = new MqttService();
                        svc.Configure(cat.MqttHost!.Trim(), cat.MqttPort ?? 1883);
                        _categoryMqtt[key] = svc;
                    }
                }
                // Dispose connections no longer needed
                var toRemove = _categoryMqtt.Keys.Where(k => !desired.Contains(k)).ToList();
                foreach (var k in toRemove)
                {
                    try { _categoryMqtt[k].Dispose(); } catch { }
                    _categoryMqtt.Remove(k);
                }
            }
            catch { }
        }

        /// <summary>
        /// Asks every realized, visible tile that has a stream to resync, one after another, 400 ms
        /// apart, across both the dashboard and the category view.
        /// </summary>
        private async void OnResyncAllCameras(object? sender, RoutedEventArgs e)
        {
            try
            {
                var players = new System.Collections.Generic.List<CameraPlayer>();

                // Dashboard-Items einsammeln
                try
                {
                    if (DashboardItems != null)
                    {
                        for (int i = 0; i < DashboardItems.Items.Count; i++)
                        {
                            // ContainerFromIndex returns null for items whose container has not
                            // been generated, for example virtualized off-screen items. Those
                            // tiles are skipped.
                            var container = DashboardItems.ItemContainerGenerator.ContainerFromIndex(i);
                            if (container == null) continue;
                            var cp = FindDescendant<CameraPlayer>(container);
                            if (cp != null && cp.IsVisible && !string.IsNullOrWhiteSpace(cp.RtspUri))
                                players.Add(cp);
                        }
                    }
                }
                catch { }

                // Kategorien-Items einsammeln
                try
                {
                    if (CategoryItems != null)
                    {
                        for (int i = 0; i < CategoryItems.Items.Count; i++)
                        {
                            var container = CategoryItems.ItemContainerGenerator.ContainerFromIndex(i);
                            if (container == null) continue;
                            var cp = FindDescendant<CameraPlayer>(container);
                            if (cp != null && cp.IsVisible && !string.IsNullOrWhiteSpace(cp.RtspUri))
                                players.Add(cp);
                        }
                    }
                }
                catch { }

                // Nothing to resync: return before any delay is started.
                if (players.Count == 0) return;

                foreach (var player in players)
                {
                    try
                    {
                        // After the first ConfigureAwait(false) the loop may continue on a pool
                        // thread. Wrapping each ResyncStream call in Dispatcher.InvokeAsync keeps
                        // the player access on the UI thread for every iteration.
                        await Dispatcher.InvokeAsync(() =>
                        {
                            // Players that are visible but not currently playing are left alone.
                            try { if (player.IsActuallyPlaying) player.ResyncStream(); } catch { }
                        });
                        await Task.Delay(400).ConfigureAwait(false); // kleiner Abstand zwischen Streams
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Opens the discovery dialog and starts a discovery run right away. If the user confirms,
        /// it adds each chosen device's RTSP URI to the dashboard and creates or updates its saved
        /// camera. Everything is saved once at the end.
        /// </summary>
        private void OnDiscoverClicked(object? sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new Views.DiscoveryDialog { Owner = this };
                // Feed existing categories into the dialog for selection
                try
                {
                    var cats = _vm.Categories.Select(c => c.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
                    dlg.SetCategories(cats, _vm.SelectedCategory?.Name);
                }
                catch { }
                dlg.SetDevices(_vm.DiscoveredDevices);
                // The dialog can request further discovery runs. They fill the same
                // DiscoveredDevices collection that was handed to the dialog.
                dlg.DiscoverRequested += () => { try { _vm.DiscoverAsync(); } catch { } };
                _vm.DiscoverAsync();
                if (dlg.ShowDialog() == true)
                {
                    // With authentication on, a blank user name becomes "admin" and a null
                    // password becomes an empty string. With authentication off, both stay null so
                    // no credentials are stored.
                    var user = dlg.UseAuth ? (string.IsNullOrWhiteSpace(dlg.Username) ? "admin" : dlg.Username) : null;
                    var pass = dlg.UseAuth ? (dlg.Password ?? string.Empty) : null;
                    foreach (var dev in dlg.Result)
                    {
                        try
                        {
                            // Host fallback order: IP address, first advertised service address,
                            // endpoint address. A device with none of these is skipped.
                            var host = dev.IpAddress ?? dev.XAddrs.FirstOrDefault() ?? dev.EndpointAddress ?? string.Empty;
                            if (string.IsNullOrWhiteSpace(host)) continue;
                            // Normalize host to naked IP or hostname
                            if (System.Uri.TryCreate(host, UriKind.Absolute, out var uu)) host = uu.Host;

                            // Use shared builder for consistent RTSP URI generation
                            var rtsp = dlg.BuildRtspForDevice(dev, user, pass);

                            if (string.IsNullOrWhiteSpace(rtsp)) continue;

                            // Add to dashboard immediately
                            _vm.AddRtspToDashboard(rtsp);

                            // Create/Update saved camera entry for the selected category
                            var existingCam = _vm.SavedCameras.FirstOrDefault(c => string.Equals(c.RtspUrl, rtsp, StringComparison.OrdinalIgnoreCase));
                            if (existingCam != null)
                            {
                                var chosen = dlg.SelectedCategory;
                                if (!string.IsNullOrWhiteSpace(chosen))
                                {
                                    // The single-category field is filled only if empty. The
                                    // multi-category list gains the category only if it is not
                                    // already there, ignoring case, so repeated discovery does not
                                    // duplicate entries.
                                    if (string.IsNullOrWhiteSpace(existingCam.CategoryName)) existingCam.CategoryName = chosen;
                                    if (!existingCam.CategoryNames.Contains(chosen, StringComparer.OrdinalIgnoreCase)) existingCam.CategoryNames.Add(chosen);
                                    _vm.DebouncedRecompute();
                                }
                            }
                            else
                            {
                                // The hostname reported by the device is preferred as the display
                                // name, with the normalized host as fallback.
                                var entry = new CameraEntry
                                {
                                    Name = dev.Hostname ?? host,
                                    Host = host,
                                    Username = user,
                                    Password = pass,
                                    RtspUrl = rtsp,
                                    CategoryName = dlg.SelectedCategory
                                };
                                if (!string.IsNullOrWhiteSpace(dlg.SelectedCategory)) entry.CategoryNames.Add(dlg.SelectedCategory!);
                                _vm.SaveCamera(entry);
                            }
                        }
                        catch { }
                    }
                    PersistConfig();
                }
            }
            catch { }
        }

        /// <summary>
        /// The remove button's DataContext is the tile's URI string. The config is saved only when
        /// the URI was actually on the dashboard.
        /// </summary>
        private void OnRemoveDashboardItem(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button; if (btn == null) return;
            var uri = btn.DataContext as string; if (uri == null) return;
            if (_vm.DashboardRtspUris.Contains(uri)) { _vm.DashboardRtspUris.Remove(uri); PersistConfig(); }
        }

        /// <summary>
        /// Runs the same release steps as OnWindowClosing. Each is guarded so a service that has
        /// already been released cannot stop the remaining steps or the base call.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            try { _mqtt?.Dispose(); } catch { }
            try
            {
                foreach (var kvp in _categoryMqtt)
                {
                    kvp.Value.Dispose();
                }
                _categoryMqtt.Clear();
            }
            catch { }
            try
            {
                if (_selectionAudioPlayer is not null)
                {
                    try { _selectionAudioPlayer.Stop(); } catch { }
                    try { _selectionAudioPlayer.Dispose(); } catch { }
                }
                _selectionAudioPlayer = null;
            }
            catch { }

            // Virtuelle Sensoren freigeben
            try { VirtualSensorService.Instance.Dispose(); } catch { }
            PersistConfig();
            base.OnClosed(e);
        }

        /// <summary>
        /// Shutdown sequence with a hard time limit. A background watchdog kills the process after
        /// 4 seconds no matter what. Then config save, recordings (up to 3 s), sensors, MQTT and
        /// the audio player are released in turn, the log is flushed, and the process is killed
        /// directly.
        /// </summary>
        private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // --- NOTFALL-WATCHDOG: egal was im Shutdown hängt, nach 4s ist Schluss ---
            // Laeuft auf eigenem Thread, nicht blockierend, und killt den Prozess hart
            // falls irgendwas weiter unten einfriert (ffmpeg, MQTT, VLC, usw.).
            try
            {
                // IsBackground keeps the watchdog from holding the process open on its own. If
                // shutdown hangs, it terminates the process 4 seconds after this point.
                var watchdog = new System.Threading.Thread(() =>
                {
                    try { System.Threading.Thread.Sleep(4000); } catch { }
                    try { System.Diagnostics.Process.GetCurrentProcess().Kill(); } catch { }
                })
                { IsBackground = true, Name = "ShutdownWatchdog" };
                watchdog.Start();
            }
            catch { }

            // Alles wrappen: ein Fehler im Shutdown darf nichts blockieren
            try { PersistConfig(); } catch { }

            // Laufende Aufnahmen beenden (höchstens 3s warten)
            try { RecordingService.Instance.StopAll(TimeSpan.FromSeconds(3)); } catch { }

            // Virtuelle Sensoren und MQTT-Verbindungen freigeben
            try { VirtualSensorService.Instance.Dispose(); } catch { }
            try { _mqtt?.Dispose(); } catch { }
            try
            {
                foreach (var kvp in _categoryMqtt)
                {
                    try { kvp.Value.Dispose(); } catch { }
                }
                _categoryMqtt.Clear();
            }
            catch { }

            try
            {
                _selectionAudioPlayer?.Stop();
                _selectionAudioPlayer?.Dispose();
                _selectionAudioPlayer = null;
            }
            catch { }

            // Flushed last so that log lines written during the teardown above reach storage
            // before the process is killed.
            try { LogService.Flush(); } catch { }

            // Prozess hart beenden
            try { System.Diagnostics.Process.GetCurrentProcess().Kill(); }
            catch
            {
                // Fallback if killing the own process throws. FailFast ends the process
                // immediately without running finalizers.
                try { Environment.FailFast("Hard exit"); } catch { }
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree. Each child is checked before its own descendants,
        /// and earlier siblings' subtrees before later siblings, so it returns the first match in
        /// that order. Returns null when nothing matches or the walk throws.
        /// </summary>
        private static T? FindDescendant<T>(DependencyObject parent) where T : DependencyObject
        {
            try
            {
                int count = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < count; i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);
                    if (child is T t) return t;
                    var nested = FindDescendant<T>(child);
                    if (nested != null) return nested;
                }
            }
            catch { }
            return default;
        }

        /// <summary>
        /// Single click selects the tile's URI. Double left click opens the focus view. Clicks that
        /// start inside a nested Button are ignored.
        /// </summary>
        private void OnDashboardItemMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Ignore clicks originating from nested buttons (like remove)
            try
            {
                var src = e.OriginalSource as DependencyObject;
                if (src != null && FindAncestor<Button>(src) != null) return;
                if (sender is not Border b) return;
                if (b.DataContext is not string uri) return;
                // Keep normal dashboard layout when selecting a dashboard item.
                // Only switch to safe top-level layout when a catalog camera is selected.
                if (!_vm.IsInCategory)
                    _vm.SelectedCategory = null;

                _vm.SelectedUri = uri;
                try { UpdateSelectionAudioPlayback(); } catch { }
                if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
                {
                    var target = uri;
                    // Focus-View asynchron öffnen; UI (UDP/FFmpeg) hat innerhalb von EnterFocus Vorrang
                    Dispatcher.BeginInvoke(new System.Action(() => EnterFocus(target)), System.Windows.Threading.DispatcherPriority.Background);
                    // Marked handled only for the double-click, so single clicks keep bubbling.
                    e.Handled = true;
                }
            }
            catch { }
        }
        /// <summary>
        /// Starts a drag once the pointer has moved 6 px or more on either axis with the left
        /// button held. From (100,100) to (104,103) nothing happens; to (107,100) the X delta is 7
        /// and the drag begins. The drag carries the tile's URI under the "camera/rtsp" format.
        /// </summary>
        private void OnCameraTilePreviewMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (e.LeftButton != MouseButtonState.Pressed) { _dragStartPos = null; return; }
                var cur = e.GetPosition(this);
                if (_dragStartPos == null) { _dragStartPos = cur; return; }
                var delta = cur - _dragStartPos.Value;
                if (Math.Abs(delta.X) < 6 && Math.Abs(delta.Y) < 6) return;
                if (sender is not Border b) return;
                if (b.DataContext is not string uri) return;

                // Select current tile as source
                _vm.SelectedUri = uri;

                var data = new DataObject("camera/rtsp", uri);
                // DoDragDrop blocks until the drop ends. _dragStartPos is not cleared here; the
                // next move with the button released resets it.
                try { DragDrop.DoDragDrop(b, data, DragDropEffects.Move); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Reorders tiles inside the visible list of the current scope: category URIs when a
        /// category is open, otherwise the string items of the root view. Both indices come from
        /// that same list before MoveCameraInActiveScope is called.
        /// </summary>
        private void OnCameraTileDrop(object sender, DragEventArgs e)
        {
            try
            {
                if (!e.Data.GetDataPresent("camera/rtsp")) return;
                var srcRtsp = e.Data.GetData("camera/rtsp") as string;
                if (string.IsNullOrWhiteSpace(srcRtsp)) return;

                int srcIndex = -1, dstIndex = -1;

                if (_vm.IsInCategory)
                {
                    var list = _vm.VisibleDashboardRtspUris.ToList();
                    // The dragged URI may be a main or a sub stream while the list holds the other
                    // variant. The source is matched either by equality with its sub stream or by
                    // both entries sharing the same main stream.
                    srcIndex = list.FindIndex(u => string.Equals(u, _vm.GetSubStreamFor(srcRtsp), StringComparison.OrdinalIgnoreCase) || string.Equals(_vm.GetMainStreamFor(u), _vm.GetMainStreamFor(srcRtsp), StringComparison.OrdinalIgnoreCase));

                    if (sender is Border b && b.DataContext is string targetRtsp)
                    {
                        dstIndex = list.FindIndex(u => string.Equals(u, targetRtsp, StringComparison.OrdinalIgnoreCase));
                    }
                }
                else
                {
                    var list = _vm.VisibleRootItems.OfType<string>().ToList();
                    srcIndex = list.FindIndex(u => string.Equals(u, _vm.GetSubStreamFor(srcRtsp), StringComparison.OrdinalIgnoreCase) || string.Equals(_vm.GetMainStreamFor(u), _vm.GetMainStreamFor(srcRtsp), StringComparison.OrdinalIgnoreCase));

                    if (sender is Border b2 && b2.DataContext is string targetRtsp2)
                    {
                        dstIndex = list.FindIndex(u => string.Equals(u, targetRtsp2, StringComparison.OrdinalIgnoreCase));
                    }
                }

                // Nothing moves unless both tiles are found and differ. Dropping a tile on itself,
                // or on a place that is not a tile, is ignored.
                if (srcIndex >= 0 && dstIndex >= 0 && srcIndex != dstIndex)
                {
                    _vm.MoveCameraInActiveScope(srcIndex, dstIndex);
                    try { PersistConfig(); } catch { }
                }
            }
            catch { }
        }

        private void OnCameraFullscreenRequested(object? sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Controls.CameraPlayer player)
                {
                    // The stream comes from the player's RtspUri, falling back to its DataContext
                    // string. An empty result opens nothing.
                    var rtsp = player.RtspUri ?? player.DataContext as string ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(rtsp))
                    {
                        // Focus-View asynchron öffnen; UI hat Vorrang
                        Dispatcher.BeginInvoke(new System.Action(() => EnterFocus(rtsp)), System.Windows.Threading.DispatcherPriority.Background);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Opens the modal focus view on the main stream for the given URI or host. While it is
        /// open, other tiles are paused to free stream resources; after it closes, all tiles are
        /// resumed and the selection audio is re-evaluated.
        /// </summary>
        private void EnterFocus(string rtspOrHost)
        {
            try
            {
                // Map to configured main stream based on current mode
                var focusUri = _vm.GetMainStreamFor(rtspOrHost);
                var win = new FocusWindow { Owner = this };
                win.SetRtsp(focusUri);

                // Stop external audio so live audio stream has priority
                try { StopSelectionAudioPlayer(); } catch { }

                // Ressourcen freigeben: alle normale Kacheln mit anderem Hauptstrom kurz stoppen (UDP etc.)
                try
                {
                    // Tiles are compared by main stream, so a tile showing the sub stream of the
                    // focused camera keeps running, while tiles of other cameras or with no stream
                    // are stopped.
                    var mainOfFocus = _vm.GetMainStreamFor(focusUri);
                    void StopPlayersInItemsControl(ItemsControl? ic)
                    {
                        try
                        {
                            if (ic == null) return;
                            for (int i = 0; i < ic.Items.Count; i++)
                            {
                                var container = ic.ItemContainerGenerator.ContainerFromIndex(i);
                                if (container == null) continue;
                                var cp = FindDescendant<CameraPlayer>(container);
                                if (cp == null) continue;
                                var uri = cp.RtspUri ?? cp.DataContext as string ?? string.Empty;
                                // Stoppe alle Kacheln ohne Stream oder deren Main-Stream NICHT dem Focus-Main-Stream entspricht
                                if (string.IsNullOrWhiteSpace(uri) || !string.Equals(_vm.GetMainStreamFor(uri), mainOfFocus, StringComparison.OrdinalIgnoreCase))
                                {
                                    cp.StopForFocus();
                                }
                            }
                        }
                        catch { }
                    }

                    // Stoppe je nach aktivem Bereich die passenden ItemsControls
                    try { if (DashboardItems != null) StopPlayersInItemsControl(DashboardItems); } catch { }
                    try { if (CategoryItems != null) StopPlayersInItemsControl(CategoryItems); } catch { }
                }
                catch { }

                // Blocking dialog call
                win.ShowDialog();

                // Kacheln nach dem Schließen der Focus-View wieder anstoßen
                try
                {
                    // Alle sichtbaren Kameras neu starten (Dashboard + Kategorien separat betrachten)
                    try
                    {
                        if (DashboardItems != null)
                            TouchPlayersInItemsControl(DashboardItems);
                    }
                    catch { }
                    try
                    {
                        if (CategoryItems != null)
                            TouchPlayersInItemsControl(CategoryItems);
                    }
                    catch { }
                }
                catch { }

                // After focus view closed, restore audio playback based on current selection
                try { UpdateSelectionAudioPlayback(); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Calls ResumeRendering on every realized tile, including tiles that were not paused for
        /// the focus view. Unrealized containers are skipped.
        /// </summary>
        private static void TouchPlayersInItemsControl(ItemsControl ic)
        {
            try
            {
                for (int i = 0; i < ic.Items.Count; i++)
                {
                    var container = ic.ItemContainerGenerator.ContainerFromIndex(i);
                    if (container == null) continue;
                    var cp = FindDescendant<Controls.CameraPlayer>(container);
                    cp?.ResumeRendering();
                }
            }
            catch { }
        }

        /// <summary>
        /// Static, so it locates the MainWindow instance through the application's window list,
        /// falling back to Application.MainWindow. It copies view-model state into the shared
        /// config object and saves it. If no window is found or the window is still initializing,
        /// nothing is written.
        /// </summary>
        private static void PersistConfig()
        {
            try
            {
                var cfg = AppConfigProvider.Current;
                var win = Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault() ?? Application.Current?.MainWindow as MainWindow;
                if (win != null)
                {
                    // Prevent saving while window is initializing
                    if (win._isInitializing) return;

                    cfg.DashboardRtspUris = win._vm.DashboardRtspUris.ToList();
                    cfg.Cameras = win._vm.SavedCameras.ToList(); // persist saved cameras
                    cfg.Categories = win._vm.Categories.ToList();
                    cfg.MuteAudio = AppConfigProvider.Current.MuteAudio; // unchanged here

                    // Grid-Layout persistieren (nur im Hauptdashboard)
                    try
                    {
                        // Grid layout and panel state are written to the root defaults only while
                        // no category is open, so the view inside a category does not overwrite
                        // the root defaults.
                        if (!win._vm.IsInCategory)
                        {
                            cfg.DefaultGridRows = win._vm.SelectedGridLayout.Rows;
                            cfg.DefaultGridColumns = win._vm.SelectedGridLayout.Columns;
                        }
                    }
                    catch { }
                    // Control Panel Collapsed Status
                    try
                    {
                        if (!win._vm.IsInCategory)
                        {
                            cfg.IsRootControlPanelCollapsed = win._isControlPanelCollapsed;
                        }
                    }
                    catch { }
                    // The whole config, including settings not touched above, is saved in one
                    // call.
                    var svc = new ConfigService();
                    svc.Save(cfg);
                }
            }
            catch { }
        }



        private void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            // Handled by Window.OnClosing
            Close();
        }

        private void OnMinimizeClicked(object sender, RoutedEventArgs e)
        {
            try { WindowState = System.Windows.WindowState.Minimized; } catch { }
        }

        /// <summary>
        /// Modal. Settings changes reach this window through the AppConfigProvider events
        /// subscribed in DoInitialLoad, not through the dialog's result.
        /// </summary>
        private void OnOpenSettings(object sender, RoutedEventArgs e)
        {
            var dlg = new SettingsDialog { Owner = this };
            dlg.ShowDialog();
        }

        private void OnToggleFullscreen(object sender, RoutedEventArgs e)
        {
            try
            {
                _isFullscreenWithoutTaskbar = !_isFullscreenWithoutTaskbar;
                ApplyFullscreenMode();
            }
            catch { }
        }

        /// <summary>
        /// Both modes keep the window maximized. Borderless with NoResize covers the whole screen,
        /// while a single border with CanResize keeps the title bar and the work area. The icon and
        /// tooltip name the mode the next click switches to.
        /// </summary>
        private void ApplyFullscreenMode()
        {
            try
            {
                if (_isFullscreenWithoutTaskbar)
                {
                    // Fullscreen without taskbar: borderless, maximized within screen working area
                    WindowStyle = System.Windows.WindowStyle.None;
                    WindowState = System.Windows.WindowState.Maximized;
                    ResizeMode = System.Windows.ResizeMode.NoResize;

                    // Update icon: taskbar icon to indicate action to taskbar-fullscreen
                    if (FullscreenToggleIcon != null)
                        FullscreenToggleIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.WindowMaximize;
                    // Update tooltip of the button
                    if (FullscreenToggleButton != null)
                        FullscreenToggleButton.ToolTip = "Vollbild mit Taskleiste";
                }
                else
                {
                    // Fullscreen with taskbar: titlebar + classic maximized (work area), resizable
                    WindowStyle = System.Windows.WindowStyle.SingleBorderWindow;
                    WindowState = System.Windows.WindowState.Maximized;
                    ResizeMode = System.Windows.ResizeMode.CanResize;

                    if (FullscreenToggleIcon != null)
                        FullscreenToggleIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.WindowRestore;
                    if (FullscreenToggleButton != null)
                        FullscreenToggleButton.ToolTip = "Vollbild ohne Taskleiste";
                }
            }
            catch { }
        }

        private void OnOpenRegistration(object sender, RoutedEventArgs e)
        {
            OpenRegistrationDialog(this);
        }

        /// <summary>
        /// Reminder interval: NagIntervalMinutes, which is 10 minutes.
        /// </summary>
        private static TimeSpan GetNagInterval()
        {
            return TimeSpan.FromMinutes(NagIntervalMinutes);
        }

        /// <summary>
        /// Validates the stored license and sets the title, the registration button and the timers
        /// to match. Licensed: reminders and the hourly refresh stop. Unlicensed: an hourly timer
        /// re-runs this method. Once the trial has expired and no migration is pending, a reminder
        /// is either queued for idle time (showNagSoon) or scheduled after the interval, but only
        /// if none is open, queued, timed or blocked by the registration dialog.
        /// </summary>
        private void ApplyLicenseState(bool showNagSoon = false)
        {
            try
            {
                var svc = new LicenseService();
                var payload = svc.Validate(svc.Load());
                _isLicensed = payload != null;

                string ver = " v" + LicenseService.AppVersion;
                // With no trial service, daysLeft is 0 and expired is true, so the unregistered
                // title and the reminder flow apply.
                int daysLeft = _trial?.DaysLeft ?? 0;
                bool expired = _trial?.IsExpired ?? true;

                string title;
                if (_isLicensed)
                {
                    var company = (payload!.Company ?? string.Empty).Trim();
                    title = string.IsNullOrWhiteSpace(company)
                        ? "Escape Room Camera Viewer" + ver
                        : company + " - Escape Room Camera Viewer" + ver;
                }
                else if (!expired)
                {
                    // Singular or plural day word is chosen from the count. For example, 1 gives
                    // the singular form and 3 the plural form.
                    title = $"(Testversion – noch {daysLeft} {(daysLeft == 1 ? "Tag" : "Tage")}) Escape Room Camera Viewer{ver}";
                }
                else
                {
                    title = "(nicht registriert) Escape Room Camera Viewer" + ver;
                }
                if (TitleText != null) TitleText.Text = title;

                if (RegistrationButton != null)
                    RegistrationButton.Visibility = _isLicensed ? Visibility.Collapsed : Visibility.Visible;

                if (_isLicensed)
                {
                    StopNag();
                    _licenseRefreshTimer?.Stop();
                }
                else
                {
                    if (_licenseRefreshTimer == null)
                    {
                        _licenseRefreshTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(1) };
                        // Each hourly tick passes showNagSoon true, so after the trial expires the
                        // reminder shows at the next idle point instead of waiting another
                        // interval.
                        _licenseRefreshTimer.Tick += (_, __) => ApplyLicenseState(true);
                    }
                    if (!_licenseRefreshTimer.IsEnabled) _licenseRefreshTimer.Start();

                    // During a running trial, or while migration is pending, only the title and
                    // refresh timer are updated.
                    if (!expired || _licenseMigrationPending) return;
                    if (_nagWindow != null || _nagQueued || (_nagTimer?.IsEnabled ?? false) || _isRegistrationOpen) return;
                    if (showNagSoon)
                    {
                        _nagQueued = true;
                        Dispatcher.BeginInvoke(new Action(ShowNag), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    }
                    else
                    {
                        ScheduleNag();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Restarts the reminder timer with the full interval. Stopping it first means a running
        /// countdown begins again from zero. The tick handler stops the timer before ShowNag, so
        /// each schedule fires at most once.
        /// </summary>
        private void ScheduleNag()
        {
            try
            {
                if (_isLicensed || _nagWindow != null) return;

                if (_nagTimer == null)
                {
                    _nagTimer = new System.Windows.Threading.DispatcherTimer();
                    _nagTimer.Tick += (_, __) => { try { _nagTimer?.Stop(); ShowNag(); } catch { } };
                }
                _nagTimer.Stop();
                _nagTimer.Interval = GetNagInterval();
                _nagTimer.Start();
            }
            catch { }
        }

        private void StopNag()
        {
            try { _nagTimer?.Stop(); } catch { }
            _nagQueued = false;
            try { _nagWindow?.Close(); } catch { }
        }

        /// <summary>
        /// Shows a modeless reminder owned by whichever window is active, falling back to this one.
        /// When it closes, it either opens registration (if the user asked to enter a license) or
        /// schedules the next reminder. If creating it fails, the next reminder is scheduled
        /// instead.
        /// </summary>
        private void ShowNag()
        {
            _nagQueued = false;
            try
            {
                if (_isLicensed || _nagWindow != null || _isRegistrationOpen) return;
                try { _nagTimer?.Stop(); } catch { }

                Window owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? this;
                var nag = new NagWindow();
                // Setting Owner can throw, for example if the chosen window is itself closing. In
                // that case the reminder has no owner and is centered on the screen.
                try { nag.Owner = owner; } catch { nag.WindowStartupLocation = WindowStartupLocation.CenterScreen; }
                nag.Closed += (_, __) =>
                {
                    _nagWindow = null;
                    if (_isLicensed) return;
                    if (nag.EnterLicenseRequested)
                    {
                        // If the window that owned the reminder is no longer visible, registration
                        // is owned by this window instead. BeginInvoke lets the close finish
                        // before the modal dialog opens.
                        var dlgOwner = owner.IsVisible ? owner : this;
                        Dispatcher.BeginInvoke(new Action(() => OpenRegistrationDialog(dlgOwner)));
                    }
                    else
                    {
                        ScheduleNag();
                    }
                };
                _nagWindow = nag;
                nag.Show();
                nag.Activate();
            }
            catch { _nagWindow = null; ScheduleNag(); }
        }

        /// <summary>
        /// Pauses reminders while the modal registration dialog is open, using the flag that
        /// ShowNag and ApplyLicenseState check. Afterwards it re-applies the license state with
        /// showNagSoon false, so an unregistered result schedules the next reminder after the full
        /// interval.
        /// </summary>
        private void OpenRegistrationDialog(Window owner)
        {
            try
            {
                try { _nagTimer?.Stop(); } catch { }
                _isRegistrationOpen = true;
                var dlg = new RegistrationDialog { Owner = owner };
                dlg.ShowDialog();
            }
            catch { }
            finally
            {
                _isRegistrationOpen = false;
            }
            ApplyLicenseState();
        }

        /// <summary>
        /// Re-activates a stored legacy license. Whether activation succeeds or fails, the finally
        /// block clears the pending flag and re-applies the license state, which updates the title
        /// and may show the reminder. The await returns to the UI context, so the finally block
        /// runs on the UI thread.
        /// </summary>
        private async Task MigrateLegacyLicenseAsync(LicenseInfo lic)
        {
            try
            {
                var svc = new LicenseService();
                await svc.ActivateAsync(lic.CompanyName ?? string.Empty, lic.LicenseKey ?? string.Empty);
            }
            catch { }
            finally
            {
                _licenseMigrationPending = false;
                ApplyLicenseState(showNagSoon: true);
            }
        }

        /// <summary>
        /// Accepts the event either from a CategoryTile itself or from an element inside one, found
        /// by walking up the visual tree from OriginalSource.
        /// </summary>
        private void OnOpenCategory(object? sender, RoutedEventArgs e)
        {
            try
            {
                CategoryTile? tile = null;

                // CategoryTile-Event?
                if (sender is CategoryTile t)
                    tile = t;

                // Oder von innen geklickt
                else if (e is RoutedEventArgs re)
                {
                    var dep = re.OriginalSource as DependencyObject;
                    if (dep != null)
                        tile = FindAncestor<CategoryTile>(dep);
                }

                if (tile?.Category != null)
                {
                    // WICHTIG: Bei Kategorie-Wechsel MUSS SelectedUri null sein,
                    // sonst zeigt AnimationContainer/OverviewContainer falsche Zustände
                    _vm.SelectedUri = null;
                    _vm.SelectedCategory = tile.Category;
                }
            }
            catch { }
        }

        /// <summary>
        /// Single click already opens the category. The double-click branch sets the same value
        /// again and marks the event handled so it does not bubble further.
        /// </summary>
        private void OnCategoryItemMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Ignore header button clicks (settings/delete) so they don't trigger opening the category
            var src = e.OriginalSource as DependencyObject;
            if (src != null && FindAncestor<Button>(src) != null) return;
            try
            {
                if (sender is Border b && b.DataContext is CategoryEntry cat)
                {
                    // WICHTIG: Bei Kategorie-Wechsel MUSS SelectedUri null sein,
                    // sonst zeigt AnimationContainer/OverviewContainer falsche Zustände
                    _vm.SelectedUri = null;
                    _vm.SelectedCategory = cat;

                    if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
                    {
                        _vm.SelectedCategory = cat;
                        e.Handled = true;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The dialog edits a copy of the category, so cancelling leaves the original unchanged. On
        /// OK, the name, image and MQTT settings are copied back, and a rename is applied to every
        /// saved camera's single and multi-category fields, ignoring case.
        /// </summary>
        private void OnOpenCategorySettings(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Controls.CategoryTile tile && tile.Category != null)
                {
                    var dlg = new CategorySettingsDialog(new CategoryEntry { Name = tile.Category.Name, ImagePath = tile.Category.ImagePath, MqttHost = tile.Category.MqttHost, MqttPort = tile.Category.MqttPort }) { Owner = this };
                    if (dlg.ShowDialog() == true && dlg.Result != null)
                    {
                        // Update category entry and related cameras
                        var oldName = tile.Category.Name;
                        var newName = dlg.Result.Name;
                        tile.Category.Name = newName;
                        tile.Category.ImagePath = dlg.Result.ImagePath;
                        tile.Category.MqttHost = dlg.Result.MqttHost;
                        tile.Category.MqttPort = dlg.Result.MqttPort;
                        try
                        {
                            foreach (var cam in _vm.SavedCameras)
                            {
                                if (!string.IsNullOrWhiteSpace(cam.CategoryName) && string.Equals(cam.CategoryName, oldName, StringComparison.OrdinalIgnoreCase))
                                    cam.CategoryName = newName;
                                try
                                {
                                    if (cam.CategoryNames != null)
                                    {
                                        for (int i = 0; i < cam.CategoryNames.Count; i++)
                                            if (string.Equals(cam.CategoryNames[i], oldName, StringComparison.OrdinalIgnoreCase)) cam.CategoryNames[i] = newName;
                                    }
                                }
                                catch { }
                            }
                        }
                        catch { }
                        // refresh dependent bindings
                        _vm.OnPropertyChanged(nameof(_vm.VisibleDashboardRtspUris));
                        _vm.OnPropertyChanged(nameof(_vm.VisibleRootItems));
                        PersistConfig();

                        // Update category-specific MQTT connections
                        RefreshCategoryMqttConnections();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// After confirmation, unlinks the category from every saved camera: the single field is
        /// set to null and the multi-category list is rebuilt without the name, ignoring case. Then
        /// the category is removed, the bindings are refreshed, the config is saved, and MQTT
        /// services that are no longer used are dropped.
        /// </summary>
        private void OnDeleteCategory(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Controls.CategoryTile tile && tile.Category != null)
                {
                    var cat = tile.Category;
                    var res = MessageBox.Show(this, $"Delete category '{cat.Name}'?\nAssociated cameras will be unlinked.", "Delete category", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (res == MessageBoxResult.Yes)
                    {
                        try
                        {
                            foreach (var cam in _vm.SavedCameras)
                            {
                                if (!string.IsNullOrWhiteSpace(cam.CategoryName) && string.Equals(cam.CategoryName, cat.Name, StringComparison.OrdinalIgnoreCase))
                                    cam.CategoryName = null;
                                try
                                {
                                    if (cam.CategoryNames != null)
                                        cam.CategoryNames = cam.CategoryNames.Where(n => !string.Equals(n, cat.Name, StringComparison.OrdinalIgnoreCase)).ToList();
                                }
                                catch { }
                            }
                        }
                        catch { }
                        _vm.Categories.Remove(cat);
                        _vm.OnPropertyChanged(nameof(_vm.VisibleDashboardRtspUris));
                        _vm.OnPropertyChanged(nameof(_vm.VisibleRootItems));
                        PersistConfig();
                        RefreshCategoryMqttConnections();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The dialog starts from a placeholder entry. A name that already exists, ignoring case,
        /// is rejected with a message and nothing is added.
        /// </summary>
        private void OnAddCategoryClicked(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Create a dummy category entry to initialize the dialog with proper defaults
                var dummy = new CategoryEntry { Name = "New category" };
                var dlg = new CategorySettingsDialog(dummy) { Owner = this };
                if (dlg.ShowDialog() == true && dlg.Result != null)
                {
                    // Prevent duplicate names (case-insensitive)
                    var exists = _vm.Categories.FirstOrDefault(c => string.Equals(c.Name, dlg.Result.Name, StringComparison.OrdinalIgnoreCase));
                    if (exists == null)
                    {
                        _vm.Categories.Add(new CategoryEntry { Name = dlg.Result.Name, ImagePath = dlg.Result.ImagePath, MqttHost = dlg.Result.MqttHost, MqttPort = dlg.Result.MqttPort });
                        _vm.OnPropertyChanged(nameof(_vm.VisibleRootItems));
                        PersistConfig();
                    }
                    else
                    {
                        MessageBox.Show(this, "A category with this name already exists.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            catch { }
        }

        // Zurück in Hauptlayout mit Kategorieübersicht
        private void OnBackToCategories(object sender, RoutedEventArgs e)
        {
            // Null returns to the root view. The SelectedCategory handler wired in DoInitialLoad
            // then restores the root panel state and saves.
            _vm.SelectedCategory = null;
        }





        /// <summary>
        /// Walks up visual parents, starting with the element itself, and returns the first match
        /// or null. Non-visual sources such as text runs make GetParent throw; that is caught and
        /// returns null.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            try
            {
                while (current != null)
                {
                    if (current is T match) return match;
                    current = System.Windows.Media.VisualTreeHelper.GetParent(current);
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Called on selection changes, after the focus view closes, and on every configuration
        /// change.
        /// </summary>
        private void UpdateSelectionAudioPlayback()
        {
            // Intentionally disabled: only stops any external audio player.
            StopSelectionAudioPlayer();
        }

        private void StartSelectionAudioPlayer(string rtsp)
        {
            // Intentionally disabled: only stops any external audio player.
            StopSelectionAudioPlayer();
        }

        /// <summary>
        /// The field is cleared in finally, so even if Stop or Dispose throws, the player is never
        /// used again.
        /// </summary>
        private void StopSelectionAudioPlayer()
        {
            try
            {
                if (_selectionAudioPlayer is not null)
                {
                    try { _selectionAudioPlayer.Stop(); } catch { }
                    try { _selectionAudioPlayer.Dispose(); } catch { }
                }
            }
            catch { }
            finally
            {
                _selectionAudioPlayer = null;
            }
        }

    }
}
