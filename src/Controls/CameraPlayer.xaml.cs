/*
 * Plays one RTSP camera stream in a WPF tile through LibVLCSharp and keeps it running, with tile
 * buttons for play/stop, record, removal, settings and PTZ. Loading builds a muted MediaPlayer and
 * calls TryPlay. TryPlay cancels earlier work and starts StartPlayWorkflowAsync, which tries up to
 * eight candidate URIs built from RtspUri, using options from the app config and any saved camera
 * entry. Player events are queued to the UI thread and move the status text, the health icon and
 * the failure count. The watchdog and ScheduleReconnect retry with exponential backoff, and the
 * latency monitor can warm a hidden second player and swap it in. Most instance fields are changed
 * on the UI thread. The warm-up counter, the view-model cache and the cleanup timestamp are static
 * and shared by all tiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using WelbeTia.Services;
using WelbeTia.Models;
using WelbeTia.Views;

namespace WelbeTia.Controls
{
    public partial class CameraPlayer : UserControl
    {
        /// <summary>
        /// Registers RtspUri with a null default. Every change runs OnRtspChanged, which refreshes
        /// the name label, restarts playback through TryPlay and reschedules the mute update.
        /// </summary>
        public static readonly DependencyProperty RtspUriProperty =
            DependencyProperty.Register(nameof(RtspUri), typeof(string), typeof(CameraPlayer),
                new PropertyMetadata(null, OnRtspChanged));

        /// <summary>
        /// Address of the stream this tile shows. Null or whitespace makes TryPlay show "No stream"
        /// and stop the player. Most lookups fall back to DataContext as a string when this is
        /// null.
        /// </summary>
        public string? RtspUri
        {
            get => (string?)GetValue(RtspUriProperty);
            set => SetValue(RtspUriProperty, value);
        }

        /// <summary>
        /// Bubbling routed event raised by a left double-click on the video area. Because it
        /// bubbles, any ancestor element can handle it to open a larger view.
        /// </summary>
        public static readonly RoutedEvent FullscreenRequestedEvent =
            EventManager.RegisterRoutedEvent(
                name: nameof(FullscreenRequested),
                routingStrategy: RoutingStrategy.Bubble,
                handlerType: typeof(RoutedEventHandler),
                ownerType: typeof(CameraPlayer));

        /// <summary>
        /// CLR wrapper that routes += and -= to AddHandler and RemoveHandler on
        /// FullscreenRequestedEvent.
        /// </summary>
        public event RoutedEventHandler FullscreenRequested
        {
            add { AddHandler(FullscreenRequestedEvent, value); }
            remove { RemoveHandler(FullscreenRequestedEvent, value); }
        }

        /// <summary>
        /// Taken from VlcProvider.Instance and shared with other tiles. This control only clears
        /// the reference and never disposes it.
        /// </summary>
        private LibVLC? _libVlc;
        /// <summary>
        /// Main player attached to VideoView. PerformAtomicSwap replaces it with the standby
        /// player, so the four event subscriptions must always move together with this reference.
        /// </summary>
        private MediaPlayer? _player;
        /// <summary>
        /// Set by the Stop button. It blocks TryPlay, ScheduleReconnect, the watchdog and the
        /// latency monitor. It is cleared by the Play button and by HandlePlayerPlaying.
        /// </summary>
        private bool _isManuallyStopped;
        /// <summary>
        /// Token for the running play workflow or the pending delayed reconnect. TryPlay and
        /// ScheduleReconnect cancel and replace it, so at most one workflow holds an uncancelled
        /// token.
        /// </summary>
        private CancellationTokenSource? _playCts;
        /// <summary>
        /// Consecutive failures, capped at 10 in ScheduleReconnect, and used as the backoff
        /// exponent. It is reset to 0 by a successful candidate, a Playing event or a swap.
        /// </summary>
        private int _failureCount;
        /// <summary>
        /// Last confirmed playback time. The watchdog triggers a reconnect once more than 10
        /// seconds have passed while the player is not playing. MinValue makes the first check
        /// count as long ago.
        /// </summary>
        private DateTime _lastPlayingUtc = DateTime.MinValue;
        /// <summary>
        /// Time of the last Buffering event. It feeds the 5-second log throttle, the watchdog's
        /// 15-second check and the 2-second orange/green icon choice.
        /// </summary>
        private DateTime _lastBufferingUtc = DateTime.MinValue;
        /// <summary>
        /// Ensures only one delayed reconnect is pending. ScheduleReconnect sets it. The delayed
        /// dispatcher callback, cancellation, or a fresh TryPlay clears it.
        /// </summary>
        private bool _isReconnecting;
        /// <summary>
        /// Requested caching in milliseconds. Callers clamp it to MIN_CACHE_MS..MAX_CACHE_MS when
        /// building media, so a configured 3000 is sent to VLC as 2000.
        /// </summary>
        private int _dynamicNetworkCachingMs = 800;
        /// <summary>
        /// Created in OnLoaded, stopped while hidden, and discarded in OnUnloaded.
        /// </summary>
        private DispatcherTimer? _watchdog;
        /// <summary>
        /// The candidate URI that last reached Playing. Warm-ups reuse it so the standby player
        /// does not repeat candidate probing, and it is cleared on Stopped.
        /// </summary>
        private string? _currentPlayingCandidate;
        /// <summary>
        /// Null while stopped, so GetStreamKindMarker adds no suffix to the name.
        /// </summary>
        private char? _currentStreamKind; // 'M' or 'S'
        /// <summary>
        /// True while SuspendRendering has taken the player off VideoView. While set,
        /// ScheduleReconnect, the watchdog and the latency monitor do nothing, and Stopped events
        /// never schedule a reconnect.
        /// </summary>
        private bool _isRenderDetached;

        // Bounds for dynamic network caching
        private const int MIN_CACHE_MS = 400;
        private const int MAX_CACHE_MS = 2000;

        // Track last reconnect reason for logging
        private string? _lastReconnectReason;

        // Suppress stopped-handler reconnect on purposeful detach/rebind
        private bool _suppressStoppedReconnect;

        // Track whether a play workflow is currently in progress (for watchdog diagnostics)
        private bool _isInPlayWorkflow;

        // Generation counter: each call to StartPlayWorkflowAsync increments this.
        // When a workflow finishes, it only resets _isInPlayWorkflow if its own generation
        // is still current — prevents a cancelled old workflow from clobbering the new one.
        private int _playWorkflowGeneration;

        // Focus window suspend: prevent automatic resume while the focused view is open
        private bool _focusSuspended;

        // Offline/reachability state tracking (RTSP reachable on TCP/554)
        private bool _isOffline;
        /// <summary>
        /// Time of the last TCP reachability probe. Buffering throttles probes to one per 5 seconds
        /// and the watchdog to one per 15 seconds. The probe sets it before connecting, so failed
        /// probes also count.
        /// </summary>
        private DateTime _lastReachabilityCheckUtc = DateTime.MinValue;
        /// <summary>
        /// Start of the current offline period. It is null while the camera is reachable, and the
        /// elapsed time is passed to WriteMetrics when the camera comes back.
        /// </summary>
        private DateTime? _offlineSinceUtc = null;

        // Recording blink timer
        private System.Windows.Threading.DispatcherTimer? _recordBlinkTimer;
        /// <summary>
        /// Flipped on each 600 ms blink tick to alternate the record icon between red and white.
        /// </summary>
        private bool _recordBlinkState = false;

        // Latency monitoring and SilentHotSwap infrastructure
        private DispatcherTimer? _latencyMonitorTimer;
        /// <summary>
        /// Time of the last confirmed sync, set by Playing, a swap or a resync. The latency monitor
        /// starts a proactive warm-up once this is older than the configured interval.
        /// </summary>
        private DateTime _lastSuccessfulSyncUtc = DateTime.MinValue;
        /// <summary>
        /// Last buffering percentage reported by VLC. It is only used in log lines.
        /// </summary>
        private float _lastBufferLevel = 100f;
        /// <summary>
        /// Static, so all tiles share one 30-minute cleanup clock: whichever watchdog reaches the
        /// interval first does the cleanup for everyone.
        /// </summary>
        private static DateTime _lastPeriodicCleanupUtc = DateTime.UtcNow;
        /// <summary>
        /// Time of the last swap. The latency monitor waits the configured cooldown, 30 seconds by
        /// default, after it before another warm-up.
        /// </summary>
        private DateTime _lastSwapUtc = DateTime.MinValue;

        // Track currently-applied app settings (to detect config changes)
        private bool _appliedDisableHwDec;
        private string? _appliedHwDec;
        private string? _appliedVideoOut;
        private bool _appliedLowLatency;
        /// <summary>
        /// Snapshot of the applied settings. OnConfigChanged compares each incoming value with it
        /// to decide whether playback must restart, then overwrites the snapshot.
        /// </summary>
        private int _appliedNetworkCachingMs;
        private bool _appliedMuteAudio;

        // Observed ViewModel for changes (to detect selection changes)
        private System.ComponentModel.INotifyPropertyChanged? _vmObserved;

        // Cache for GetVmAndWindow() to reduce expensive iterations
        private static DateTime _vmCacheUtc = DateTime.MinValue;
        /// <summary>
        /// Jitter from this source spreads the timer intervals and reconnect delays so many tiles
        /// do not act at the same instant.
        /// </summary>
        private static readonly Random _rng = Random.Shared; // Thread-safe random for jitter
        /// <summary>
        /// Static cache shared by every tile and timestamped by _vmCacheUtc. GetVmAndWindow returns
        /// it for 2 seconds, but only when both the view model and the window were found.
        /// </summary>
        private static WelbeTia.ViewModels.MainViewModel? _cachedVm;
        private static MainWindow? _cachedWin;

        // Debounce timer for updating audio mute state (reduces CPU spikes during rapid view toggles)
        private DispatcherTimer? _audioMuteDebounce;

        // SilentHotSwap infrastructure
        private enum SilentSyncState { Idle, Warmup, ReadyToSwap }
        /// <summary>
        /// Warm-up state machine. The latency monitor moves Idle to Warmup, the end of a successful
        /// warm-up moves Warmup to ReadyToSwap, and PerformAtomicSwap returns to Idle. Any state
        /// other than Idle blocks new warm-ups, and every cancel path forces Idle.
        /// </summary>
        private SilentSyncState _silentSyncState = SilentSyncState.Idle;
        /// <summary>
        /// Warmed player waiting to be swapped in. It is assigned only on the UI thread,
        /// immediately before PerformAtomicSwap, which takes it over and nulls this field.
        /// </summary>
        private MediaPlayer? _standbyPlayer;
        /// <summary>
        /// Cancels a running warm-up. TryPlay, ScheduleReconnect, loss of visibility, ResyncStream,
        /// unloading and DisposeResources all cancel it.
        /// </summary>
        private CancellationTokenSource? _standbyCts;
        /// <summary>
        /// Buffering events below 100% seen while playing within a 60-second window. Reaching the
        /// drift threshold (default 4) starts a reactive warm-up.
        /// </summary>
        private int _bufferingWhilePlayingCount;
        /// <summary>
        /// Start of the 60-second window for _bufferingWhilePlayingCount. A buffering event more
        /// than 60 seconds after it resets the count and starts a new window.
        /// </summary>
        private DateTime _bufferingWindowStartUtc = DateTime.MinValue;

        // Global cap on concurrent silent-sync warmups to avoid spinning up a
        // second RTSP demuxer for every visible tile at once (which would spike
        // the number of live VLC instances and risk demux/buffer explosions).
        private static int _globalActiveWarmupCount = 0;

        /// <summary>
        /// Only wires lifecycle events. The VLC player is built in OnLoaded, so each Loaded after
        /// an Unloaded creates a fresh player.
        /// </summary>
        public CameraPlayer()
        {
            InitializeComponent();

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            // Track visibility changes so players that are hidden don't auto-reconnect
            try
            {
                // Hiding stops playback and timers, and showing resumes them; see
                // OnIsVisibleChanged.
                IsVisibleChanged += OnIsVisibleChanged;
            }
            catch { }
        }

        /// <summary>
        /// Order matters here: InitializeBackend must create _player before TryPlay, because
        /// TryPlay only shows "Initializing player..." when no player exists. The timers and the
        /// config snapshot are then in place when playback starts.
        /// </summary>
        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // In the designer the control stays empty, with no VLC, timers or subscriptions.
            if (DesignModeDetector.IsInDesignMode) return;

            // Disposes any player left from an earlier load and creates a new, muted one bound to
            // VideoView.
            InitializeBackend();

            // Both subscriptions are removed in OnUnloaded. Every Loaded adds them again, so a
            // load without a matching unload would add duplicate handlers.
            AppConfigProvider.Changed += OnConfigChanged;
            RecordingService.Instance.RecordingStateChanged += OnRecordingStateChanged;

            // Observe VM changes so container updates (selection) immediately affect mute state
            try
            {
                // May return a cached view model up to 2 seconds old. The instance is remembered
                // so OnUnloaded can unsubscribe from the same object.
                var vm = GetVmAndWindow().vm;
                if (vm != null)
                {
                    vm.PropertyChanged += OnVmPropertyChanged;
                    _vmObserved = vm;
                }
            }
            catch { }

            // Sets the initial button, record icon and name before any stream plays.
            UpdatePlayStopButton();
            UpdateRecordIcon();
            UpdateCameraName();

            // Initialize health/watchdog infrastructure
            _watchdog = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2000 + _rng.Next(0, 400)) }; // 2000-2400ms with jitter
            // Interval is 2000 ms plus 0–399 ms of jitter, fixed when the timer is created.
            _watchdog.Tick += OnWatchdogTick;
            _watchdog.Start();

            // Drift checks run at a slower cadence than health checks, 5000 ms plus 0–1999 ms of
            // jitter.
            _latencyMonitorTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(5000 + _rng.Next(0, 2000)) }; // 5000-7000ms with jitter
            _latencyMonitorTimer.Tick += OnLatencyMonitorTick;
            _latencyMonitorTimer.Start();

            // Initialize latency tracking
            _lastSuccessfulSyncUtc = DateTime.UtcNow;

            // start with neutral grey while trying to connect
            TrySetHealthIcon(System.Windows.Media.Brushes.Gray);

            // Apply current config for initial playback
            try
            {
                // A missing config or missing value falls back to 800 ms, the same default
                // OnConfigChanged uses, so an unchanged config does not force a reconnect.
                _dynamicNetworkCachingMs = AppConfigProvider.Current?.DefaultNetworkCachingMs ?? 800;
                _appliedNetworkCachingMs = _dynamicNetworkCachingMs;

                // Snapshot of the decoder, output, latency and mute settings that the first play
                // will use, for later change detection.
                var cfg = AppConfigProvider.Current;
                _appliedDisableHwDec = cfg?.DisableHardwareDecoding ?? false;
                _appliedHwDec = cfg?.PreferredHardwareDecoder;
                _appliedVideoOut = cfg?.PreferredVideoOutput;
                _appliedLowLatency = cfg?.EnableLowLatencyFlags ?? false;
                _appliedMuteAudio = cfg?.MuteAudio ?? false;
            }
            catch { _dynamicNetworkCachingMs = 800; _appliedNetworkCachingMs = 800; }

            // Starts playback. It returns early if the control is still invisible;
            // OnIsVisibleChanged retries later.
            TryPlay();
            // Debounced, so the mute decision runs about 100 ms later, after the view model and
            // window can be resolved.
            ScheduleUpdateAudioMuteState();
        }

        /// <summary>
        /// Replaces the player: unhook and detach any previous one, dispose it off the UI thread,
        /// then create a new player from the shared LibVLC instance, subscribe its four events and
        /// attach it to VideoView. Any failure leaves _player null, and TryPlay then reports that
        /// the player is initializing.
        /// </summary>
        private void InitializeBackend()
        {
            try
            {
                // If we already have a player (reused UserControl), dispose it first
                // to avoid multiple MediaPlayer instances allocating native buffers
                try
                {
                    // The reference is nulled before unsubscribing, so code running during
                    // teardown never sees a half-disposed player.
                    if (_player is not null)
                    {
                        var p = _player;
                        _player = null;

                        // Events are removed before disposal so late events from the old player
                        // cannot reach this control.
                        p.EncounteredError -= OnPlayerError;
                        p.Stopped -= OnPlayerStopped;
                        p.Playing -= OnPlayerPlaying;
                        p.Buffering -= OnPlayerBuffering;

                        try { VideoView.MediaPlayer = null; } catch { }
                        // Stop and Dispose can block, so they run on the thread pool.
                        DisposePlayerInBackground(p);
                    }

                    // Only the reference is dropped. The shared instance is fetched again a few
                    // lines below.
                    _libVlc = null;
                }
                catch { }

                // Loads the native libvlc libraries. It runs on every backend initialization.
                Core.Initialize();

                // All tiles use this one provider instance, so each tile's MediaPlayer adds no
                // LibVLC of its own.
                _libVlc = WelbeTia.Services.VlcProvider.Instance;
                _player = new MediaPlayer(_libVlc);
                _player.EncounteredError += OnPlayerError;
                _player.Stopped += OnPlayerStopped;
                _player.Playing += OnPlayerPlaying;
                _player.Buffering += OnPlayerBuffering;

                // Kept invisible until HandlePlayerPlaying sets opacity to 1, so a stale or black
                // frame never shows during connect.
                try { VideoView.Opacity = 0.0; } catch { }

                // Ensure video render surface is visible so decoder output is rendered.
                try { VideoView.Visibility = System.Windows.Visibility.Visible; } catch { }
                // The view is attached before any Play call so VLC creates its video output on
                // this surface.
                VideoView.MediaPlayer = _player;
                _isRenderDetached = false;

                // Mute audio at player level to prevent WASAPI open/close cycles
                // Audio will be unmuted in Playing event based on main selection state
                try { _player.Mute = true; } catch { }
            }
            catch { }
        }

        /// <summary>
        /// The recording service may raise this on any thread. Both arguments are ignored because
        /// UpdateRecordIcon recomputes the state for this tile's own stream.
        /// </summary>
        private void OnRecordingStateChanged(string rtsp, bool active)
        {
            try
            {
                // Queued rather than run inline, because the icon and blink timer belong to the UI
                // thread.
                Dispatcher.BeginInvoke(UpdateRecordIcon);
            }
            catch { }
        }

        /// <summary>
        /// Reverses OnLoaded: drops the subscriptions, stops the timers, cancels the play and
        /// warm-up work, and disposes both players in the background. _libVlc is kept, so a later
        /// Loaded can rebuild a player.
        /// </summary>
        private void OnUnloaded(object? sender, RoutedEventArgs e)
        {
            try
            {
                AppConfigProvider.Changed -= OnConfigChanged;
                try { RecordingService.Instance.RecordingStateChanged -= OnRecordingStateChanged; } catch { }

                // Unsubscribe from ViewModel changes to prevent memory leaks
                try { if (_vmObserved is not null) _vmObserved.PropertyChanged -= OnVmPropertyChanged; } catch { }
                // Stopping and discarding the blink timer means a later UpdateRecordIcon creates a
                // new one.
                try { _recordBlinkTimer?.Stop(); } catch { }
                _recordBlinkTimer = null;
                try { _watchdog?.Stop(); } catch { }
                _watchdog = null;
                try { _latencyMonitorTimer?.Stop(); } catch { }
                _latencyMonitorTimer = null;
                // Cancel comes before Dispose, so a running workflow sees the cancelled token at
                // its next check and exits without scheduling a reconnect.
                try { _playCts?.Cancel(); } catch { }
                try { _playCts?.Dispose(); } catch { }
                _playCts = null;

                // Cleanup SilentHotSwap infrastructure
                try { _standbyCts?.Cancel(); } catch { }
                try { _standbyCts?.Dispose(); } catch { }
                _standbyCts = null;
                try
                {
                    if (_standbyPlayer is not null)
                    {
                        var sp = _standbyPlayer;
                        _standbyPlayer = null;
                        // The view is detached on the UI thread before background disposal, so the
                        // surface never points at a disposed player.
                        try { VideoViewStandby.MediaPlayer = null; } catch { }
                        try { VideoViewStandby.Opacity = 0.0; } catch { }
                        DisposePlayerInBackground(sp);
                    }
                }
                catch { }
                // Back to Idle, so a warm-up task still finishing cannot swap into this unloaded
                // control.
                _silentSyncState = SilentSyncState.Idle;

                // Handlers are removed before background disposal, for the same reason as in
                // InitializeBackend.
                if (_player is not null)
                {
                    var p = _player;
                    _player = null;

                    p.EncounteredError -= OnPlayerError;
                    p.Stopped -= OnPlayerStopped;
                    p.Playing -= OnPlayerPlaying;
                    p.Buffering -= OnPlayerBuffering;
                    try { VideoView.MediaPlayer = null; } catch { }

                    DisposePlayerInBackground(p);
                }
            }
            catch { }
        }

        /// <summary>
        /// Compares each relevant setting with the applied snapshot, updates the snapshot, and
        /// restarts playback once if anything changed. Example: caching moves from 800 to 1200, so
        /// the dynamic caching becomes 1200 and TryPlay rebuilds the media with the new options.
        /// </summary>
        private void OnConfigChanged(AppConfig cfg)
        {
            try
            {
                // No player means the control is not loaded, so there is nothing to apply.
                if (_player is null) return;

                // Update mute state proactively when config changes (e.g. MuteAudio toggled)
                ScheduleUpdateAudioMuteState();
                UpdateCameraName();

                // Compare incoming config to last-applied values. If any audio/decoder/
                // connectivity-related value changed, reconnect to apply.
                bool needsReconnect = false;

                // network caching change
                try
                {
                    // A missing value counts as 800, so a config without it does not trigger a
                    // reconnect when 800 is already applied.
                    var newNetCache = cfg.DefaultNetworkCachingMs ?? 800;
                    if (_appliedNetworkCachingMs != newNetCache)
                    {
                        _dynamicNetworkCachingMs = newNetCache;
                        _appliedNetworkCachingMs = newNetCache;
                        needsReconnect = true;
                    }
                }
                catch { }

                // Mute audio change (applied as media option, needs reconnect)
                try
                {
                    // The snapshot is updated unconditionally, so the next change is compared
                    // against this value. Mute is baked into the media as ":no-audio", which is
                    // why it needs a reconnect.
                    if (_appliedMuteAudio != cfg.MuteAudio)
                        needsReconnect = true;
                    _appliedMuteAudio = cfg.MuteAudio;
                }
                catch { }

                // Hardware decoding change
                try
                {
                    // A null setting counts as false.
                    if (_appliedDisableHwDec != (cfg.DisableHardwareDecoding == true))
                        needsReconnect = true;
                    _appliedDisableHwDec = cfg.DisableHardwareDecoding == true;
                }
                catch { }

                // preferred HW decoder/vout changes
                try
                {
                    // Null and empty count as equal and case is ignored, so "D3D11VA" after
                    // "d3d11va" does not reconnect.
                    if (!string.Equals(_appliedHwDec ?? string.Empty, cfg.PreferredHardwareDecoder ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                        needsReconnect = true;
                    _appliedHwDec = cfg.PreferredHardwareDecoder;
                }
                catch { }

                try
                {
                    // Same comparison rules as the decoder check above.
                    if (!string.Equals(_appliedVideoOut ?? string.Empty, cfg.PreferredVideoOutput ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                        needsReconnect = true;
                    _appliedVideoOut = cfg.PreferredVideoOutput;
                }
                catch { }

                // low-latency toggle
                try
                {
                    // Null counts as disabled.
                    var newLow = cfg.EnableLowLatencyFlags == true;
                    if (newLow != _appliedLowLatency) needsReconnect = true;
                    _appliedLowLatency = newLow;
                }
                catch { }

                // One TryPlay covers all changed settings. TryPlay cancels any running workflow
                // before starting a new one.
                if (needsReconnect && !_isManuallyStopped && !string.IsNullOrWhiteSpace(RtspUri))
                    TryPlay();
            }
            catch { }
        }

        /// <summary>
        /// Only SelectedUri and IsFocused affect which tile is audible. Other view-model changes
        /// are ignored.
        /// </summary>
        private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            try
            {
                // If the selection (container) changed, update mute state immediately
                if (e.PropertyName == "SelectedUri" || e.PropertyName == "IsFocused")
                    ScheduleUpdateAudioMuteState();
            }
            catch { }
        }

        /// <summary>
        /// Hiding tears down the play workflow, the warm-up and the rendering, stops the player
        /// while keeping it for reuse, and pauses both timers. Showing reattaches the view,
        /// restarts the timers and calls TryPlay if the player is idle, unless the focus view is
        /// open.
        /// </summary>
        private void OnIsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                ScheduleUpdateAudioMuteState();

                // If this player becomes invisible, ensure we don't treat subsequent Stopped
                // events as unexpected and attempt to reconnect while hidden.
                bool visible = false;
                // Reading IsVisible is guarded, and an exception is treated as hidden.
                try { visible = IsVisible; } catch { visible = false; }

                if (!visible)
                {
                    // Suppress stopped-handler reconnects while we intentionally detach
                    _suppressStoppedReconnect = true;

                    // Stop any play workflow that may be running
                    try { _playCts?.Cancel(); } catch { }
                    try { _playCts?.Dispose(); } catch { }
                    _playCts = null;
                    // A pending delayed reconnect held the token that was just cancelled, so the
                    // flag is cleared here to allow a future reconnect.
                    _isReconnecting = false;

                    // Cancel SilentHotSwap warmup
                    try { _standbyCts?.Cancel(); } catch { }
                    try { _standbyCts?.Dispose(); } catch { }
                    _standbyCts = null;
                    // Forced to Idle so any warm-up still finishing sees a non-Warmup state and
                    // discards its player.
                    _silentSyncState = SilentSyncState.Idle;

                    // Tear down the warmup player (if any) off the UI thread.
                    try
                    {
                        if (_standbyPlayer is not null)
                        {
                            try { VideoViewStandby.MediaPlayer = null; } catch { }
                            try { VideoViewStandby.Opacity = 0.0; } catch { }
                            var sp = _standbyPlayer;
                            _standbyPlayer = null;
                            DisposePlayerInBackground(sp);
                        }
                    }
                    catch { }

                    // Sets _isRenderDetached, which also silences ScheduleReconnect and the
                    // watchdog while the tile is hidden.
                    try { SuspendRendering(); } catch { }

                    // Stopped but not disposed: the same player resumes when the tile becomes
                    // visible again.
                    StopPlayerInBackground(_player);
                    // Timers are stopped rather than discarded, so the visible branch can restart
                    // them.
                    try { _watchdog?.Stop(); } catch { }
                    try { _latencyMonitorTimer?.Stop(); } catch { }
                    TrySetHealthIcon(System.Windows.Media.Brushes.Gray);
                    SetStatusText(string.Empty);
                    SetOverlayError(string.Empty);
                }
                else
                {
                    // When becoming visible, try to resume playback if appropriate
                    // But respect _focusSuspended: if focused window is open, don't resume
                    if (_focusSuspended) return;

                    // Immediately suppress stale frames for instant UI feedback.
                    // Without this the VideoView retains opacity=1 from before StopForFocus()
                    // until VLC finishes the RTSP reconnect.
                    try { if (VideoView != null) VideoView.Opacity = 0.0; } catch { }
                    // Shown right away. StartPlayWorkflowAsync sets the same text, and a
                    // successful play clears it.
                    SetStatusText("Connecting...");

                    // Explicitly attach VideoView to player in case ResumeRendering() was not called
                    try
                    {
                        // Covers the case where SuspendRendering detached the view and
                        // ResumeRendering was never called.
                        if (_player != null && VideoView != null)
                            VideoView.MediaPlayer = _player;
                    }
                    catch { }

                    // Ensure render is considered attached so play logic proceeds
                    _isRenderDetached = false;

                    // Restarts the timers stopped in the hidden branch. They are null after
                    // OnUnloaded, in which case nothing happens.
                    try { _watchdog?.Start(); } catch { }
                    try { _latencyMonitorTimer?.Start(); } catch { }

                    try
                    {
                        if (!_isManuallyStopped && !string.IsNullOrWhiteSpace(RtspUri))
                        {
                            // A player that is already playing is left alone, so showing an active
                            // tile does not reconnect it.
                            if (_player is null || (_player is not null && !_player.IsPlaying))
                                TryPlay();
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Static dependency-property callback. The property is registered on CameraPlayer, so the
        /// cast always succeeds.
        /// </summary>
        private static void OnRtspChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (CameraPlayer)d;
            control.UpdateCameraName();
            control.TryPlay();
            control.ScheduleUpdateAudioMuteState();
        }

        /// <summary>
        /// Entry point for (re)starting playback. The guards run in order: no player, manual stop,
        /// hidden, empty URI. It then cancels the previous workflow and warm-up, resets the drift
        /// counters, and launches StartPlayWorkflowAsync with a fresh token.
        /// </summary>
        private void TryPlay()
        {
            if (_player is null)
            {
                SetStatusText("Initializing player...");
                return;
            }

            if (_isManuallyStopped)
            {
                SetStatusText("Stopped");
                UpdatePlayStopButton();
                return;
            }

            // Hide the stale frame while (re)connecting
            try { if (VideoView != null) VideoView.Opacity = 0.0; } catch { }
            SetStatusText("Connecting...");

            // Explicitly attach VideoView to player to prevent black screen issue
            try
            {
                // Reattaches the surface in case a suspend or swap left VideoView without a
                // player.
                if (_player != null && VideoView != null)
                    VideoView.MediaPlayer = _player;
            }
            catch { }

            // If the control is not visible, avoid trying to start playback here
            try
            {
                // When hidden it returns before cancelling _playCts, so a workflow already in
                // progress keeps running.
                if (!IsVisible)
                {
                    SetStatusText(string.Empty);
                    return;
                }
            }
            catch { }

            var input = RtspUri;
            if (string.IsNullOrWhiteSpace(input))
            {
                SetStatusText("No stream");
                // An empty URI stops the current stream and turns the button into Play.
                StopPlayerInBackground(_player!);
                UpdatePlayStopButton();
                return;
            }

            // The old token is cancelled before the new source is created, so the previous
            // workflow leaves its candidate loop at its next check.
            try { _playCts?.Cancel(); } catch { }
            try { _playCts?.Dispose(); } catch { }
            _playCts = new CancellationTokenSource();

            // Cancel SilentHotSwap warmup
            try { _standbyCts?.Cancel(); } catch { }
            try { _standbyCts?.Dispose(); } catch { }
            _standbyCts = null;
            _silentSyncState = SilentSyncState.Idle;
            // A new connection starts a new drift window, so buffering counted on the old stream
            // does not trigger a warm-up.
            _bufferingWhilePlayingCount = 0;
            _bufferingWindowStartUtc = DateTime.UtcNow;

            // Reset reconnect flag so a new reconnect can be scheduled if needed.
            _isReconnecting = false;

            // Start connection workflow in background
            _ = StartPlayWorkflowAsync(input, _playCts.Token);
        }

        /// <summary>
        /// Runs on the UI thread when started from TryPlay or from the dispatcher callback in
        /// ScheduleReconnect. Its awaits do not use ConfigureAwait(false), so each step resumes
        /// there. For each candidate it stops the player off-thread, builds a Media with caching,
        /// transport, decoder and credential options, calls Play and polls up to 6 seconds for
        /// IsPlaying. The first success records the candidate and returns. Running out of
        /// candidates shows an error and schedules a reconnect.
        /// </summary>
        private async Task StartPlayWorkflowAsync(string input, CancellationToken ct)
        {
            // Increment generation: any in-flight old workflow will see a stale generation
            // and skip resetting _isInPlayWorkflow, so the new workflow stays tracked correctly.
            int myGeneration = ++_playWorkflowGeneration;
            try
            {
                SetStatusText("Connecting...");

                // Build RTSP candidates and normalize input
                var (baseUri, u, p) = NormalizeRtspInput(input);
                var candidates = BuildRtspCandidates(baseUri).Take(8).ToList(); // Limit to 8 candidates

                // While this is set, the watchdog and latency monitor skip their checks; the
                // finally block clears it.
                _isInPlayWorkflow = true;  // Track that we're in play workflow (suppress watchdog checks)
                foreach (var candidateUri in candidates)
                {
                    // A cancelled token, or a player or LibVLC removed by unload, ends the loop
                    // before the next candidate.
                    if (_player is null || _libVlc is null || ct.IsCancellationRequested) break;
                    Media? media = null;
                    try
                    {
                        // Ensure previous playback state is cleared before attaching a new Media
                        _suppressStoppedReconnect = true;
                        var playerToStop = _player;
                        // Stop can block while VLC tears down the session, so it runs on the
                        // thread pool and the loop awaits it.
                        await Task.Run(() =>
                        {
                            try { playerToStop.Stop(); } catch { }
                        });

                        media = new Media(_libVlc, candidateUri);

                        bool useTcp;
                        try
                        {
                            var vm = GetVmAndWindow().vm;
                            var cam = vm != null ? FindMatchingCamera(vm, input) : null;
                            // Precedence: the saved camera's UseTcp, then the config's
                            // DefaultUseTcp, then TCP.
                            useTcp = cam?.UseTcp
                                  ?? AppConfigProvider.Current?.DefaultUseTcp
                                  ?? true;
                        }
                        catch { useTcp = true; }

                        if (useTcp) media.AddOption(":rtsp-tcp");

                        // Dynamic network caching (400-2000ms) with per-camera override support
                        int cacheMs = Math.Max(MIN_CACHE_MS, Math.Min(MAX_CACHE_MS, _dynamicNetworkCachingMs));
                        try
                        {
                            var vm = GetVmAndWindow().vm;
                            var cam = vm != null ? FindMatchingCamera(vm, input) : null;
                            // Note: Per-camera override preserved; global config sets default
                            if (cam?.NetworkCachingMs is int camCache)
                            {
                                cacheMs = camCache;
                                // Ensure it's within reasonable bounds
                                if (cacheMs < MIN_CACHE_MS) cacheMs = MIN_CACHE_MS;
                                if (cacheMs > MAX_CACHE_MS) cacheMs = MAX_CACHE_MS;
                            }
                        }
                        catch { }
                        // The same clamped value goes to network, RTSP and live caching, so every
                        // stage buffers the same amount.
                        media.AddOption($":network-caching={cacheMs}");
                        media.AddOption($":rtsp-caching={cacheMs}");
                        media.AddOption($":live-caching={cacheMs}");
                        media.AddOption(":file-caching=0");

                        // FFmpeg/demuxer options for live streaming:
                        // - fflags=nobuffer: disable demuxer buffering
                        // - analyzeduration/probesize: bounded codec analysis on stream start
                        media.AddOption($":avformat-options={{fflags=nobuffer|analyzeduration=1000000|probesize=1000000}}");

                        // Increase buffer size for interleaved streams
                        media.AddOption(":rtsp-frame-buffer-size=200000");

                        // Dropping frames keeps latency lower
                        media.AddOption(":ipv4");
                        media.AddOption(":drop-late-frames");
                        media.AddOption("--no-audio-time-stretch");
                        try
                        {
                            var preferredOut = AppConfigProvider.Current?.PreferredVideoOutput;
                            if (!string.IsNullOrWhiteSpace(preferredOut) && !string.Equals(preferredOut, "auto", StringComparison.OrdinalIgnoreCase))
                                media.AddOption("--vout=" + preferredOut);
                        }
                        catch { }
                        try
                        {
                            // Decoder choice: disabled gives "none", a preferred decoder other
                            // than "auto" is passed through, and anything else, including a config
                            // read failure, gives d3d11va.
                            if (AppConfigProvider.Current?.DisableHardwareDecoding == true)
                                media.AddOption(":avcodec-hw=none");
                            else
                            {
                                var ph = AppConfigProvider.Current?.PreferredHardwareDecoder;
                                if (!string.IsNullOrWhiteSpace(ph) && !string.Equals(ph, "auto", StringComparison.OrdinalIgnoreCase))
                                    media.AddOption(":avcodec-hw=" + ph);
                                else
                                    media.AddOption(":avcodec-hw=d3d11va");
                            }
                        }
                        catch { media.AddOption(":avcodec-hw=d3d11va"); }
                        try
                        {
                            // The clock options are added only when the low-latency flag is set in
                            // the config.
                            if (AppConfigProvider.Current?.EnableLowLatencyFlags == true)
                            {
                                media.AddOption(":clock-jitter=0");
                                media.AddOption(":clock-synchro=0");
                            }
                        }
                        catch { }
                        try
                        {
                            // A globally muted config drops the audio track entirely, which is why
                            // OnConfigChanged reconnects when MuteAudio changes.
                            if (AppConfigProvider.Current?.MuteAudio == true)
                                media.AddOption(":no-audio");
                        }
                        catch { }
                        // NormalizeRtspInput has already decoded these, so characters that were
                        // percent-encoded in the URI reach VLC as plain text.
                        if (!string.IsNullOrEmpty(u)) media.AddOption($"rtsp-user={u}");
                        if (!string.IsNullOrEmpty(p)) media.AddOption($"rtsp-pwd={p}");

                        // Ensure VideoView is attached before starting playback so that the
                        // VLC video output module gets created properly from the start.
                        try
                        {
                            // Attaches only when nothing is attached, so the vout module is
                            // created on this surface from the first frame.
                            if (VideoView != null && VideoView.MediaPlayer == null)
                                VideoView.MediaPlayer = _player;
                        }
                        catch { }

                        // Play returning false moves on to the next candidate. The finally block
                        // still disposes this Media.
                        if (!_player.Play(media))
                            continue;

                        // Up to 6 seconds per candidate, so eight failing candidates take roughly
                        // 48 seconds plus stop time before the failure path runs.
                        var playReady = await WaitForPlayingAsync(_player, TimeSpan.FromSeconds(6), ct);
                        if (playReady)
                        {
                            // Video rendering already started - just hide the error message
                            SetOverlayError(string.Empty);
                            SetStatusText(string.Empty);
                            // Clearing the reason means later reconnect logs show no stale cause.
                            _lastReconnectReason = null; // Clear reconnect reason on successful playback
                            _failureCount = 0;
                            _lastPlayingUtc = DateTime.UtcNow;
                            _currentPlayingCandidate = candidateUri.ToString();
                            // Classifies the working URI as main or substream for the "(M)"/"(S)"
                            // suffix that UpdateCameraName adds.
                            _currentStreamKind = DetermineStreamKind(_currentPlayingCandidate);
                            UpdateCameraName();
                            // Returning from inside try still runs the finally block, which
                            // disposes the Media on every path, including success.
                            return;  // Success - workflow done
                        }
                    }
                    catch { /* try next candidate silently */ }
                    finally
                    {
                        // Dispose media to avoid resource leaks
                        if (media is not null)
                            media.Dispose();
                    }
                }

                // A cancelled workflow exits quietly, so it neither overwrites the status nor
                // schedules a reconnect that would disturb the newer workflow.
                if (ct.IsCancellationRequested) return;

                // All candidates exhausted
                SetOverlayError("RTSP connection failed (check path/credentials)");
                SetStatusText("Stopped");
                try { WelbeTia.Services.LogService.Add( $"[RECONNECT TRIGGER] Connection failed | " +
                    $"Uri: {RedactForLog(RtspUri)} | " +
                    $"FailureCount: {_failureCount} | " +
                    $"AllCandidatesExhausted: No working stream candidate found | " +
                    $"NetworkCachingMs: {_dynamicNetworkCachingMs}"); } catch { }
                // Backoff grows with _failureCount. If a reconnect is already pending, this call
                // only cancels the warm-up.
                ScheduleReconnect("Connection failed");
            }
            catch (Exception ex)
            {
                // Errors after cancellation are expected when a newer TryPlay takes over, so they
                // are not shown or retried.
                if (!ct.IsCancellationRequested)
                {
                    SetStatusText($"Error: {ex.Message}");
                    SetOverlayError(ex.Message);
                    // Log exception for debugging
                    try { WelbeTia.Services.LogService.Add( $"[RECONNECT TRIGGER] Exception in StartPlayWorkflow | " +
                        $"Uri: {RedactForLog(RtspUri)} | " +
                        $"Exception: {ex.GetType().Name} | Message: {ex.Message} | " +
                        $"FailureCount: {_failureCount}"); } catch { }
                    ScheduleReconnect("Exception in StartPlayWorkflow");
                }
            }
            finally
            {
                // Only reset the flag if THIS generation is still current.
                // If a new workflow started while we were cancelled, it already
                // owns _isInPlayWorkflow=true and will reset it when it finishes.
                if (myGeneration == _playWorkflowGeneration)
                    _isInPlayWorkflow = false;
            }
        }

        private static (Uri uri, string? user, string? pwd) NormalizeRtspInput(string input)
        {
            // Parse basic URI or fallback "host/path || host:port/path"
            Uri baseUri;
            if (!input.Contains("://") || !Uri.TryCreate(input, UriKind.Absolute, out baseUri!))
            {
                var tmp = input.Trim().TrimStart('/');
                var ub = new UriBuilder("rtsp://" + tmp);
                baseUri = ub.Uri;
            }

            // Extract credentials
            var ui = baseUri.UserInfo;
            string? user = null, pwd = null;
            if (!string.IsNullOrEmpty(ui))
            {
                // Splits at the first colon only, so a password may contain colons: "a:b:c" gives
                // user "a" and password "b:c".
                var idx = ui.IndexOf(':');
                var u = idx >= 0 ? ui.Substring(0, idx) : ui;
                var p = idx >= 0 ? ui[(idx + 1)..] : null;
                // An empty user becomes null. Both parts are percent-decoded, so "p%40ss" becomes
                // "p@ss".
                user = string.IsNullOrEmpty(u) ? null : Uri.UnescapeDataString(u);
                pwd = p is null ? null : Uri.UnescapeDataString(p);
            }

            // Normalize - remove credentials in candidates; credentials come from options
            var normalized = new UriBuilder(baseUri)
            {
                UserName = string.Empty,
                Password = string.Empty,
                Path = string.IsNullOrEmpty(baseUri.AbsolutePath) || baseUri.AbsolutePath == "/" ? string.Empty : baseUri.AbsolutePath,
                Port = baseUri.IsDefaultPort ? 554 : baseUri.Port
            }.Uri;

            return (normalized, user, pwd);
        }

        // Strips credentials from a stream URI and truncates it for log output
        private static string? RedactForLog(string? uri, int maxLength = 50)
        {
            if (uri is null) return null;
            var safe = uri;
            try
            {
                var scheme = safe.IndexOf("://", StringComparison.Ordinal);
                var hostStart = scheme >= 0 ? scheme + 3 : 0;
                var at = safe.IndexOf('@', hostStart);
                var slash = safe.IndexOf('/', hostStart);
                if (at >= 0 && (slash < 0 || at < slash))
                    safe = safe.Substring(0, hostStart) + safe.Substring(at + 1);
            }
            catch { }
            // Truncation happens even when stripping failed, so a log line never carries more than
            // maxLength characters of the URI.
            return safe.Substring(0, Math.Min(maxLength, safe.Length));
        }

        /// <summary>
        /// Candidate order is the base URIs, then "transportmode=unicast" variants of the
        /// query-less ones, then copies of all of those on the other two ports. Callers take a
        /// prefix of this list, so earlier entries win.
        /// </summary>
        private static IEnumerable<Uri> BuildRtspCandidates(Uri baseUri)
        {
            // Candidate generator for specific models
            var candidates = new List<Uri>();

            // If baseUri has specific path, try it first
            if (!string.IsNullOrEmpty(baseUri.AbsolutePath) && baseUri.AbsolutePath != "/")
            {
                // An explicit path is tried as given and no fixed paths are added.
                candidates.Add(baseUri);
            }
            else
            {
                // Common Hikvision-like paths
                var paths = new[] {
                    "/Streaming/Channels/101",
                    "/Streaming/Channels/102",
                    "/ISAPI/Streaming/channels/101",
                    "/ISAPI/Streaming/channels/102",
                    "/h264/ch1/main/av_stream",
                    "/h264/ch1/sub/av_stream",
                    // more generic paths
                    "/cam/realmonitor?channel=1&subtype=0",
                    "/cam/realmonitor?channel=1&subtype=1",
                    "/Streaming/Channels/101?transportmode=unicast&profile=Profile_1",
                    "/Streaming/Channels/102?transportmode=unicast&profile=Profile_2"
                };
                // Splitting at the first "?" sends the query to UriBuilder.Query, so it is not
                // escaped into the path.
                foreach (var p in paths)
                {
                    var parts = p.Split('?', 2);
                    var b = new UriBuilder(baseUri) { Path = parts[0] };
                    if (parts.Length > 1) b.Query = parts[1];
                    candidates.Add(b.Uri);
                }
            }

            // Add transport mode variants (unicast)
            var enhanced = new List<Uri>();
            foreach (var u in candidates)
            {
                // Some cameras support transportmode query
                if (string.IsNullOrEmpty(u.Query))
                {
                    var b = new UriBuilder(u) { Query = "transportmode=unicast" };
                    enhanced.Add(b.Uri);
                }
            }
            candidates.AddRange(enhanced);

            // Also try rtsp on alternate ports (some devices)
            // Prioritize 554 (Standard)
            var altPorts = new[] { 554, 8554, 10554 };
            var portCandidates = new List<Uri>();
            // Covers the base candidates and the transport variants alike, tripling the list.
            foreach (var c in candidates)
            {
                foreach (var p in altPorts)
                {
                    if (c.Port != p)
                    {
                        var b = new UriBuilder(c) { Port = p };
                        portCandidates.Add(b.Uri);
                    }
                }
            }
            candidates.AddRange(portCandidates);

            return candidates;
        }

        /// <summary>
        /// Returns immediately. Stop runs on the thread pool so the UI thread never blocks in
        /// native code, and failures are swallowed.
        /// </summary>
        private static void StopPlayerInBackground(MediaPlayer? player)
        {
            if (player is null) return;
            _ = Task.Run(() =>
            {
                try { player.Stop(); } catch { }
            });
        }

        /// <summary>
        /// Stop and Dispose run in order on one pool task, so disposal never starts before stop
        /// finishes.
        /// </summary>
        private static void DisposePlayerInBackground(MediaPlayer? player)
        {
            if (player is null) return;
            _ = Task.Run(() =>
            {
                try { player.Stop(); } catch { }
                try { player.Dispose(); } catch { }
            });
        }

        // Helper to build a Media object for a given playUri (used by standby warmup)
        private LibVLCSharp.Shared.Media? BuildLiveStreamMedia(string playUri, string sourceUri, bool disableAudio = false)
        {
            // Builds the standby player's Media with the same caching, transport, decoder and
            // low-latency options as the main workflow. Audio is controlled only by disableAudio,
            // and the preferred video output is not set. Per-camera overrides and credentials are
            // looked up from sourceUri, while the media plays playUri. Returns null without a
            // LibVLC instance or on any failure; the caller disposes the result.
            if (_libVlc is null) return null;
            try
            {
                var media = new LibVLCSharp.Shared.Media(_libVlc, playUri);

                // Look up per-camera overrides (UseTcp, NetworkCachingMs) once
                CameraEntry? cam = null;
                // One lookup serves both the TCP and the caching override. A failure leaves cam
                // null, so the global defaults apply.
                try { var vm = GetVmAndWindow().vm; cam = vm != null ? FindMatchingCamera(vm, sourceUri) : null; } catch { }

                // Same precedence as the main workflow: camera setting, then config default, then
                // TCP.
                if (cam?.UseTcp ?? AppConfigProvider.Current?.DefaultUseTcp ?? true)
                    media.AddOption(":rtsp-tcp");

                // Network caching with per-camera override, clamped to bounds
                int cacheMs = Math.Max(MIN_CACHE_MS, Math.Min(MAX_CACHE_MS, _dynamicNetworkCachingMs));
                if (cam?.NetworkCachingMs is int camCache)
                {
                    cacheMs = camCache;
                    if (cacheMs < MIN_CACHE_MS) cacheMs = MIN_CACHE_MS;
                    if (cacheMs > MAX_CACHE_MS) cacheMs = MAX_CACHE_MS;
                }
                media.AddOption($":network-caching={cacheMs}");
                media.AddOption($":rtsp-caching={cacheMs}");
                media.AddOption($":live-caching={cacheMs}");
                media.AddOption(":file-caching=0");
                media.AddOption(":avformat-options={fflags=nobuffer|analyzeduration=1000000|probesize=1000000}");
                media.AddOption(":rtsp-frame-buffer-size=200000");

                // Speed-oriented options
                media.AddOption(":ipv4");
                media.AddOption(":drop-late-frames");
                media.AddOption("--no-audio-time-stretch");

                try
                {
                    var dsHw = AppConfigProvider.Current;
                    if (dsHw?.DisableHardwareDecoding == true)
                        media.AddOption(":avcodec-hw=none");
                    else
                    {
                        var ph = dsHw?.PreferredHardwareDecoder;
                        // "auto" or an empty value falls back to d3d11va, the same as the main
                        // workflow.
                        media.AddOption(string.IsNullOrWhiteSpace(ph) || string.Equals(ph, "auto", StringComparison.OrdinalIgnoreCase)
                            ? ":avcodec-hw=d3d11va" : ":avcodec-hw=" + ph);
                    }
                }
                catch { media.AddOption(":avcodec-hw=d3d11va"); }

                try
                {
                    if (AppConfigProvider.Current?.EnableLowLatencyFlags == true)
                    {
                        media.AddOption(":clock-jitter=0");
                        media.AddOption(":clock-synchro=0");
                    }
                }
                catch { }

                // The caller passes the global mute setting, so a muted config never opens an
                // audio track on the standby stream.
                if (disableAudio)
                    media.AddOption(":no-audio");

                // credentials
                try
                {
                    // Credentials come from sourceUri because playUri is usually the stored
                    // candidate, which NormalizeRtspInput has already stripped of user info.
                    var (_, u, p) = NormalizeRtspInput(sourceUri);
                    if (!string.IsNullOrEmpty(u)) media.AddOption("rtsp-user=" + u);
                    if (!string.IsNullOrEmpty(p)) media.AddOption("rtsp-pwd=" + p);
                }
                catch { }

                return media;
            }
            catch { return null; }
        }

        /// <summary>
        /// Detaches the standby view on the UI thread, but only if it still shows this player, so a
        /// newer standby attached there is not touched. It then stops and disposes the player on
        /// the pool and awaits both steps.
        /// </summary>
        private async Task AbortStandbyAsync(MediaPlayer? player)
        {
            if (player is null) return;
            try
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        if (VideoViewStandby != null && VideoViewStandby.MediaPlayer == player)
                        {
                            VideoViewStandby.MediaPlayer = null;
                            VideoViewStandby.Opacity = 0.0;
                        }
                    }
                    catch { }
                });
            }
            catch { }

            // ConfigureAwait(false): nothing after this needs the UI thread.
            await Task.Run(() =>
            {
                try { player.Stop(); } catch { }
                try { player.Dispose(); } catch { }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs on the thread pool after the latency monitor sets Warmup. Every read or write of
        /// shared state goes through Dispatcher.InvokeAsync. Steps: reserve a global slot, publish
        /// a cancel token, build and play muted media on the hidden standby view, wait up to 8
        /// seconds for Playing, hold through a stability delay, confirm RtspUri is unchanged, then
        /// hand the player to PerformAtomicSwap on the UI thread. Every exit path returns the state
        /// to Idle and releases the slot.
        /// </summary>
        private async Task StartSilentHotSwapAsync(string rtspUri)
        {
            // Reserve a slot in the global warm-up pool. If we are already at the
            // limit, this camera skips the warmup and will sync on a later tick
            // instead. This prevents spinning up a second RTSP demuxer per visible
            // camera at once – 20+ cameras would otherwise mean 40+ concurrent streams.
            bool slotAcquired = false;
            MediaPlayer? standbyPlayer = null;
            try
            {
                try
                {
                    // Example with the default cap of 3: the fourth simultaneous warm-up
                    // increments to 4, which exceeds 3, so it decrements back, logs and returns to
                    // Idle.
                    var maxWarmups = AppConfigProvider.Current?.MaxConcurrentStandbyWarmups ?? 3;
                    if (Interlocked.Increment(ref _globalActiveWarmupCount) > maxWarmups)
                    {
                        Interlocked.Decrement(ref _globalActiveWarmupCount);
                        try { LogService.Add($"[SILENT-SYNC] Warmup übersprungen – Limit ({maxWarmups}) erreicht | URI: {RedactForLog(rtspUri, 40)}"); } catch { }
                        await Dispatcher.InvokeAsync(() => { _silentSyncState = SilentSyncState.Idle; });
                        return;
                    }
                    slotAcquired = true;

                    // Created off-thread and published on the UI thread, cancelling any earlier
                    // warm-up token, so the cancel paths elsewhere reach this warm-up.
                    var cts = new CancellationTokenSource();
                    await Dispatcher.InvokeAsync(() =>
                    {
                        try { _standbyCts?.Cancel(); _standbyCts?.Dispose(); } catch { }
                        _standbyCts = cts;
                    });
                    var ct = cts.Token;
                    if (ct.IsCancellationRequested) return;

                    // _libVlc is cleared by DisposeResources, so no standby player can be created.
                    if (_libVlc is null)
                    {
                        await Dispatcher.InvokeAsync(() => { _silentSyncState = SilentSyncState.Idle; });
                        return;
                    }

                    standbyPlayer = new MediaPlayer(_libVlc);
                    // Mute standby so warmup audio doesn't double up with main
                    try { standbyPlayer.Mute = true; } catch { }

                    string playUri = rtspUri;
                    LibVLCSharp.Shared.Media? media = null;
                    try
                    {
                        // Apply mute state from config to warmup media (prevents double-connection audio accumulation)
                        await Dispatcher.InvokeAsync(() =>
                        {
                            // Reuses the candidate the main player reached, so the standby skips
                            // candidate probing. Without one, the original URI is played.
                            if (!string.IsNullOrWhiteSpace(_currentPlayingCandidate))
                                playUri = _currentPlayingCandidate;
                            bool globalMute = AppConfigProvider.Current?.MuteAudio ?? false;
                            media = BuildLiveStreamMedia(playUri, rtspUri, disableAudio: globalMute);
                        });
                        if (media is null)
                        {
                            await Dispatcher.InvokeAsync(() => { _silentSyncState = SilentSyncState.Idle; });
                            return;
                        }

                        // Attach the standby player to the standby VideoView on the UI thread so
                        // rendering starts validly even though it remains hidden.
                        var playerToAttach = standbyPlayer;
                        await Dispatcher.InvokeAsync(() =>
                        {
                            try { if (VideoViewStandby != null) VideoViewStandby.MediaPlayer = playerToAttach; } catch { }
                        });

                        // Checked after the awaits so a warm-up cancelled meanwhile never starts a
                        // second stream.
                        if (ct.IsCancellationRequested) return;
                        standbyPlayer.Play(media);
                    }
                    finally
                    {
                        // Disposed right after Play, on every path, the same as in the main
                        // workflow.
                        try { media?.Dispose(); } catch { }
                    }

                    // Continues on the thread pool, which is why every later state change goes
                    // back through the dispatcher.
                    var playingStarted = await WaitForPlayingAsync(standbyPlayer, TimeSpan.FromSeconds(8), ct).ConfigureAwait(false);
                    // Mute is set again after Playing as an extra guard against audio from the
                    // standby stream.
                    try { standbyPlayer.Mute = true; } catch { }
                    if (!playingStarted || ct.IsCancellationRequested)
                    {
                        try { LogService.Add($"[SILENT-SYNC] Standby-Player hat nicht gestartet | URI: {RedactForLog(playUri, 40)}"); } catch { }
                        await AbortStandbyAsync(standbyPlayer);
                        standbyPlayer = null;
                        await Dispatcher.InvokeAsync(() => { _silentSyncState = SilentSyncState.Idle; });
                        return;
                    }

                    // Default 1200 ms. On cancellation Task.Delay throws
                    // OperationCanceledException, which the catch below logs.
                    var stabilityMs = AppConfigProvider.Current?.SilentLiveSyncStabilityMs ?? 1200;
                    await Task.Delay(stabilityMs, ct).ConfigureAwait(false);

                    // A player that fell out of Playing during the stability window is treated as
                    // unstable and discarded.
                    if (ct.IsCancellationRequested || !standbyPlayer.IsPlaying)
                    {
                        try { LogService.Add($"[SILENT-SYNC] Standby-Player instabil im Stabilitätsfenster | URI: {RedactForLog(playUri, 40)}"); } catch { }
                        await AbortStandbyAsync(standbyPlayer);
                        standbyPlayer = null;
                        await Dispatcher.InvokeAsync(() => { _silentSyncState = SilentSyncState.Idle; });
                        return;
                    }

                    string? currentUri = null;
                    // Dependency properties must be read on the UI thread, hence the dispatcher
                    // round-trip.
                    await Dispatcher.InvokeAsync(() => { currentUri = RtspUri; });
                    // A URI change during the warm-up means the standby shows the wrong camera, so
                    // it is discarded.
                    if (!string.Equals(currentUri, rtspUri, StringComparison.OrdinalIgnoreCase))
                    {
                        try { LogService.Add("[SILENT-SYNC] URI geändert während Warmup – Abbruch"); } catch { }
                        await AbortStandbyAsync(standbyPlayer);
                        standbyPlayer = null;
                        await Dispatcher.InvokeAsync(() => { _silentSyncState = SilentSyncState.Idle; });
                        return;
                    }

                    // Ownership moves to capturedStandby. Nulling the local keeps the finally
                    // block from aborting a player that the swap now owns.
                    var capturedStandby = standbyPlayer;
                    standbyPlayer = null;

                    // All writes to shared mutable state (_standbyPlayer, _silentSyncState,
                    // and everything PerformAtomicSwap reads/writes) must happen on the UI
                    // thread so they are sequenced with the Stopped/EncounteredError event handlers.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // TryPlay, ScheduleReconnect, hiding or ResyncStream may have reset the
                        // state during the awaits. In that case the warmed player is dropped
                        // instead of swapped.
                        if (_silentSyncState != SilentSyncState.Warmup || ct.IsCancellationRequested)
                        {
                            _ = AbortStandbyAsync(capturedStandby);
                            _silentSyncState = SilentSyncState.Idle;
                            return;
                        }
                        _standbyPlayer = capturedStandby;
                        _silentSyncState = SilentSyncState.ReadyToSwap;
                        // Runs inside this dispatcher callback, so the swap is ordered with the
                        // player event handlers, which also run on the UI thread.
                        PerformAtomicSwap();
                    });
                }
                catch (OperationCanceledException)
                {
                    try { LogService.Add($"[SILENT-SYNC] Warmup abgebrochen (CancellationToken) | URI: {RedactForLog(rtspUri, 40)}"); } catch { }
                }
                catch (Exception ex)
                {
                    try { LogService.Add($"[SILENT-SYNC] Ausnahme in StartSilentHotSwapAsync: {ex.GetType().Name}: {ex.Message}"); } catch { }
                }
            }
            finally
            {
                // Non-null only when an exception left a created player unowned.
                if (standbyPlayer is not null)
                    _ = AbortStandbyAsync(standbyPlayer);

                // Releases the global slot whatever the outcome.
                if (slotAcquired)
                    Interlocked.Decrement(ref _globalActiveWarmupCount);

                // Only Warmup is reset, so this cleanup does not alter a state another path has
                // already set.
                await Dispatcher.InvokeAsync(() => { if (_silentSyncState == SilentSyncState.Warmup) _silentSyncState = SilentSyncState.Idle; });
            }
        }
        /// <summary>
        /// Polls IsPlaying every 100 ms until the timeout, so 6 seconds means about 60 polls. A
        /// cancellation seen at the top returns false, but one during the delay throws
        /// OperationCanceledException from Task.Delay, which callers catch.
        /// </summary>
        private static async Task<bool> WaitForPlayingAsync(MediaPlayer player, TimeSpan timeout, CancellationToken ct)
        {
            var start = DateTime.UtcNow;
            while (DateTime.UtcNow - start < timeout)
            {
                if (ct.IsCancellationRequested) return false;
                if (player.IsPlaying) return true;
                await Task.Delay(100, ct).ConfigureAwait(false);
            }
            return false;
        }

        private void WriteMetrics(string reason)
        {
            // Metrics disabled — no disk I/O on the main window hot-path.
        }

        /// <summary>
        /// Each LibVLC event is routed through DispatchPlayerEvent so its handler runs on the UI
        /// thread and its exceptions are logged.
        /// </summary>
        private void OnPlayerError(object? sender, EventArgs e)
            => DispatchPlayerEvent(sender, HandlePlayerError);

        private void OnPlayerStopped(object? sender, EventArgs e)
            => DispatchPlayerEvent(sender, HandlePlayerStopped);

        private void OnPlayerPlaying(object? sender, EventArgs e)
            => DispatchPlayerEvent(sender, HandlePlayerPlaying);

        private void OnPlayerBuffering(object? sender, MediaPlayerBufferingEventArgs e)
        {
            // The cache value is copied from the event args now, so the queued handler sees the
            // value at event time.
            var cache = e.Cache;
            DispatchPlayerEvent(sender, () => HandlePlayerBuffering(cache));
        }

        // LibVLCSharp events can fire on libvlc's internal decoder/engine threads, not the WPF dispatcher.
        // An unhandled exception in an event handler on a thread-pool thread crashes the whole process.
        // Wrap every incoming event so exceptions are always logged instead of crashing the app.
        private void DispatchPlayerEvent(object? sender, Action handler)
        {
            // Already on the UI thread the handler runs inline; otherwise it is queued with
            // BeginInvoke and runs later.
            try
            {
                if (Dispatcher.CheckAccess()) SafeInvoke(handler);
                else Dispatcher.BeginInvoke(() => SafeInvoke(handler));
            }
            catch { }
        }

        private void SafeInvoke(Action handler)
        {
            // A failing handler is logged and swallowed, so one bad event cannot end the
            // dispatcher loop.
            try { handler(); }
            catch (Exception ex) { try { WelbeTia.Services.LogService.Add(ex); } catch { } }
        }

        /// <summary>
        /// Runs on the UI thread after a player error: shows the overlay, schedules a backoff
        /// reconnect, turns the icon red, then probes TCP reachability, so a camera found
        /// unreachable ends with OFFLINE and a grey icon.
        /// </summary>
        private void HandlePlayerError()
        {
            SetOverlayError("Video error (credentials/network/codec?)");
            // Log detailed error context
            try { WelbeTia.Services.LogService.Add( $"[RECONNECT TRIGGER] Player Error Event | " +
                $"Uri: {RedactForLog(RtspUri)} | " +
                $"Possible causes: Invalid credentials, network issues, unsupported codec | " +
                $"FailureCount: {_failureCount} | IsPlaying: {_player?.IsPlaying ?? false}"); } catch { }
            // No-op when a reconnect is already pending, the player was stopped by hand, or the
            // view is detached.
            ScheduleReconnect("EncounteredError");
            TrySetHealthIcon(System.Windows.Media.Brushes.Red);
            // Check reachability to distinguish network outage from codec/credentials issues
            _ = TryCheckAndMarkOfflineAsync();
        }

        /// <summary>
        /// Resets the UI to a stopped state. A reconnect is scheduled only when the stop was
        /// unexpected, that is, not suppressed, not manual and not during a render detach. The
        /// suppress flag is then cleared, so each suppression covers one Stopped event.
        /// </summary>
        private void HandlePlayerStopped()
        {
            if (_isOffline)
                SetStatusText("OFFLINE");
            else
                SetStatusText("Stopped");

            UpdatePlayStopButton();
            UpdateRecordIcon();

            // Reset stream-kind marker while stopped so UI shows no stale marker
            _currentPlayingCandidate = null;
            // Cleared together with the candidate so UpdateCameraName shows no "(M)"/"(S)" suffix
            // while stopped.
            _currentStreamKind = null;
            // set icon to grey when stopped/unknown
            try { if (VideoView != null) VideoView.Opacity = 0.0; } catch { }
            TrySetHealthIcon(System.Windows.Media.Brushes.Gray);
            // All three flags must be clear. The suppress flag is set before deliberate stops in
            // the play workflow, visibility loss, focus and resync.
            if (!_suppressStoppedReconnect && !_isManuallyStopped && !_isRenderDetached)
            {
                // Log stopped event details
                try { WelbeTia.Services.LogService.Add( $"[RECONNECT TRIGGER] Stopped unexpectedly | " +
                    $"Uri: {RedactForLog(RtspUri)} | " +
                    $"IsManuallyStopped: {_isManuallyStopped} | IsRenderDetached: {_isRenderDetached} | " +
                    $"FailureCount: {_failureCount}"); } catch { }
                ScheduleReconnect("Stopped");
            }

            // Reset the suppress flag
            _suppressStoppedReconnect = false;
        }

        /// <summary>
        /// Runs on the UI thread when VLC reaches Playing: clears the errors and the offline state,
        /// resets the failure count and the sync clocks, shows the video surface, and queues the
        /// mute decision, since the player was created muted.
        /// </summary>
        private void HandlePlayerPlaying()
        {
            SetOverlayError(string.Empty);
            SetStatusText(string.Empty);
            TrySetHealthIcon(System.Windows.Media.Brushes.LimeGreen);

            // If we previously marked this camera offline, record end and clear flag
            if (_isOffline)
            {
                // Getting a Playing event proves the camera is reachable, so the offline flag is
                // cleared without waiting for a probe.
                _isOffline = false;
                try { if (_offlineSinceUtc.HasValue) WriteMetrics($"offline_end:{(DateTime.UtcNow - _offlineSinceUtc.Value).TotalSeconds:F0}s"); } catch { }
                _offlineSinceUtc = null;
            }

            // Clear manual-stop flag now that playback is confirmed running.
            _isManuallyStopped = false;

            // Reset failure count on successful playback
            _failureCount = 0;
            // Resets the watchdog's 10-second clock and the proactive warm-up interval.
            _lastPlayingUtc = DateTime.UtcNow;
            _lastSuccessfulSyncUtc = DateTime.UtcNow;

            UpdatePlayStopButton();
            UpdateRecordIcon();
            UpdateCameraName();
            try
            {
                if (VideoView != null && VideoView.MediaPlayer == null)
                    VideoView.MediaPlayer = _player;
                // Opacity 1 reveals the video that connect and stop had hidden.
                if (VideoView != null) VideoView.Opacity = 1.0;
            }
            catch { }

            // Ensure volume is explicitly set (defensive: mute state is controlled by config)
            try
            {
                if (_player != null)
                {
                    // Volume is set to 100 each time. Mute alone decides whether audio is heard.
                    _player.Volume = 100;
                    try { LogService.Add($"Player Playing: volume={_player.Volume}, mute={_player.Mute}"); } catch { }
                }
            }
            catch { }

            // Debug: list audio tracks when playing
            try
            {
                if (_player != null)
                {
                    // Reads the audio tracks for the log only. Read failures fall back to -1 and
                    // 0.
                    int selected = -1;
                    try { selected = _player.AudioTrack; } catch { selected = -1; }
                    int total = 0;
                    try { total = _player.AudioTrackDescription?.Length ?? 0; } catch { total = 0; }
                    try { LogService.Add($"Audio tracks: count={total}, selectedId={selected}"); } catch { }
                }
            }
            catch { }

            // Unmute based on current main-selection state (local or focused)
            ScheduleUpdateAudioMuteState();

        }

        /// <summary>
        /// Runs on the UI thread for each Buffering event: logs when needed, probes reachability at
        /// very low fill, colors the icon, shows the percentage, and counts buffering while playing
        /// toward the drift threshold. While offline it only keeps the OFFLINE text.
        /// </summary>
        private void HandlePlayerBuffering(float cache)
        {
            if (_isOffline)
            {
                SetStatusText("OFFLINE");
                return;
            }

            // Log detailed buffering context - only if persistent (5s+ since last buffering) or critical (< 50%)
            try
            {
                var secondsSinceLastBuffering = (DateTime.UtcNow - _lastBufferingUtc).TotalSeconds;
                // Example: events 2 seconds apart at 80% are not logged, but one at 30% is, and so
                // is any event after more than 5 seconds of quiet.
                if (secondsSinceLastBuffering > 5 || cache < 50)
                {
                    WelbeTia.Services.LogService.Add( $"[BUFFERING] BufferLevel: {cache:F1}% | " +
                        $"Uri: {RedactForLog(RtspUri)} | " +
                        $"SecondsSinceLastBuffering: {secondsSinceLastBuffering:F1}s | " +
                        $"IsPlaying: {_player?.IsPlaying ?? false} | NetworkCachingMs: {_dynamicNetworkCachingMs}");
                }
            }
            catch { }

            // A fill of 1% or less triggers a TCP probe, at most once per 5 seconds.
            if (cache <= 1 && (DateTime.UtcNow - _lastReachabilityCheckUtc) > TimeSpan.FromSeconds(5))
            {
                _ = TryCheckAndMarkOfflineAsync();
            }

            try { if (cache < 100) TrySetHealthIcon(System.Windows.Media.Brushes.Orange); } catch { }
            // Example: a cache of 37.5 shows "Buffering 37.5%". At 100 the text is cleared.
            SetStatusText(cache < 100 ? $"Buffering {cache}%" : string.Empty);
            _lastBufferingUtc = DateTime.UtcNow;
            _lastBufferLevel = cache;

            // Track a rolling count of buffering events while playing to use as a heuristic
            // for drift/instability. Reset the counter when sync completes.
            try
            {
                // Only buffering during active playback counts as drift. Buffering during the
                // initial connect is not counted.
                if (_player?.IsPlaying == true && cache < 100.0f)
                {
                    var nowBuf = DateTime.UtcNow;
                    // Example: if the window started 70 seconds ago, the count restarts at this
                    // event, so it only holds events from the last minute.
                    if ((nowBuf - _bufferingWindowStartUtc).TotalSeconds > 60) // 1 minute rolling window
                    {
                        _bufferingWhilePlayingCount = 0;
                        _bufferingWindowStartUtc = nowBuf;
                    }
                    _bufferingWhilePlayingCount++;
                }
            }
            catch { }
        }

        /// <summary>
        /// Debounced wrapper for UpdateAudioMuteState - reduces redundant API calls during rapid view changes
        /// </summary>
        private void ScheduleUpdateAudioMuteState()
        {
            // Debounce: each call restarts a 100 ms timer, so a burst of calls produces a single
            // UpdateAudioMuteState. Example: three calls 30 ms apart lead to one update about 100
            // ms after the last.
            try
            {
                // Created once per control. The Tick handler stops the timer before updating, so
                // each burst runs the update once.
                if (_audioMuteDebounce is null)
                {
                    _audioMuteDebounce = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(100)
                    };
                    _audioMuteDebounce.Tick += (s, e) =>
                    {
                        _audioMuteDebounce.Stop();
                        UpdateAudioMuteState();
                    };
                }

                _audioMuteDebounce.Stop();
                _audioMuteDebounce.Start();
            }
            catch
            {
                // Fallback to direct call if debounce fails
                UpdateAudioMuteState();
            }
        }

        /// <summary>
        /// Decides mute in priority order: global MuteAudio mutes everything, a player hosted in
        /// the FocusWindow is always unmuted, otherwise only the tile whose main stream equals the
        /// selected main stream is unmuted. Off the UI thread the change is queued instead of
        /// applied inline.
        /// </summary>
        private void UpdateAudioMuteState()
        {
            try
            {
                if (_player is null) return;

                // Check global MuteAudio setting first (overrides all other logic)
                var cfg = AppConfigProvider.Current;
                bool globalMute = false;
                try { globalMute = cfg?.MuteAudio ?? false; } catch { globalMute = false; }

                // Global mute wins over focus and selection alike.
                if (globalMute)
                {
                    if (!Dispatcher.CheckAccess())
                    {
                        Dispatcher.InvokeAsync(() => _player.Mute = true);
                    }
                    else
                    {
                        _player.Mute = true;
                    }
                    try { LogService.Add("UpdateAudioMuteState: globalMute=true => mute"); } catch { }
                    return;
                }

                // If this player lives inside the FocusWindow, always unmute it so the user hears the focused camera
                var owner = Window.GetWindow(this);
                // The hosting window decides this branch, so a player shown in the focus view is
                // heard regardless of the dashboard selection.
                if (owner is WelbeTia.Views.FocusWindow)
                {
                    if (!Dispatcher.CheckAccess())
                    {
                        Dispatcher.InvokeAsync(() => _player.Mute = false);
                    }
                    else
                    {
                        _player.Mute = false;
                    }
                    try { LogService.Add("UpdateAudioMuteState: owner=FocusWindow => unmute"); } catch { }
                    return;
                }

                // Determine whether THIS tile is the currently selected tile using the ViewModel
                bool isSelectedTile = false;
                try
                {
                    var (vm, _) = GetVmAndWindow();
                    // Falls back to a string DataContext when RtspUri is unset.
                    var rtsp = RtspUri ?? DataContext as string;
                    var selected = vm?.SelectedUri;

                    if (vm != null && !string.IsNullOrWhiteSpace(rtsp) && !string.IsNullOrWhiteSpace(selected))
                    {
                        // Both sides map to their main stream, so a tile showing a camera's
                        // substream still counts as selected when that camera's main stream is
                        // selected.
                        var tileMain = vm.GetMainStreamFor(rtsp);
                        var selMain = vm.GetMainStreamFor(selected);

                        // Unmute this tile if the tile's main stream matches the selected main stream
                        isSelectedTile = !string.IsNullOrWhiteSpace(tileMain) && !string.IsNullOrWhiteSpace(selMain) &&
                                         string.Equals(tileMain, selMain, StringComparison.OrdinalIgnoreCase);
                    }
                }
                catch { isSelectedTile = false; }

                // Any failure in the comparison above leaves isSelectedTile false, so the tile
                // ends up muted.
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.InvokeAsync(() => _player.Mute = !isSelectedTile);
                }
                else
                {
                    _player.Mute = !isSelectedTile;
                }

                try { LogService.Add($"UpdateAudioMuteState: tile selected={isSelectedTile} => {(isSelectedTile ? "unmute" : "mute")}"); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Opens the camera settings on a left press and marks the event handled so nothing below
        /// the button reacts to it.
        /// </summary>
        private void OnSettingsButtonPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only respond to left-button clicks and treat as click to open settings
            if (e.ChangedButton == MouseButton.Left)
            {
                OnOpenCameraSettings(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// A left double-click on the video raises FullscreenRequested, except when the click
        /// started inside one of the overlay buttons. Single clicks and other buttons pass through.
        /// </summary>
        private void OnVideoAreaPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton != MouseButton.Left) return;
                if (e.ClickCount != 2) return;

                // Ignore double-clicks originating inside the control-button panel
                var src = e.OriginalSource as DependencyObject;
                if (src != null)
                {
                    // Walks up from the clicked element so clicks on an icon inside a button also
                    // count as button clicks.
                    var hitButton = FindAncestorControl<Button>(src);
                    if (hitButton != null) return; // user clicked one of the overlay buttons
                }

                e.Handled = true;
                RaiseEvent(new RoutedEventArgs(FullscreenRequestedEvent, this));
            }
            catch { }
        }

        /// <summary>
        /// Includes the start element itself, then climbs through visual parents until a T is found
        /// or the root is passed. Returns null when none is found or the walk fails.
        /// </summary>
        private static T? FindAncestorControl<T>(DependencyObject? current) where T : DependencyObject
        {
            try
            {
                while (current is not null)
                {
                    if (current is T match) return match;
                    current = System.Windows.Media.VisualTreeHelper.GetParent(current);
                }
            }
            catch { }

            return null;
        }
        
        /// <summary>
        /// Safe to call from any thread: off the UI thread the update is queued, otherwise it is
        /// applied at once.
        /// </summary>
        private void SetStatusText(string text)
        {
            if (!Dispatcher.CheckAccess())
                Dispatcher.InvokeAsync(() => StatusText.Text = text);
            else
                StatusText.Text = text;
        }

        /// <summary>
        /// Same threading rule as SetStatusText.
        /// </summary>
        private void SetOverlayError(string text)
        {
            if (!Dispatcher.CheckAccess())
                Dispatcher.InvokeAsync(() => OverlayError.Text = text);
            else
                OverlayError.Text = text;
        }

        private void UpdatePlayStopButton()
        {
            void setUi()
            {
                // Play is offered when stopped by hand, without a player, without a URI, or when
                // not currently playing. Stop is offered only for a player that is actually
                // playing.
                bool shouldOfferPlay = _isManuallyStopped || _player is null || string.IsNullOrWhiteSpace(RtspUri) || (_player is not null && !_player.IsPlaying);
                if (PlayStopButton is not null)
                {
                    PlayStopButton.ToolTip = shouldOfferPlay ? "Start stream" : "Stop stream";

                    try
                    {
                        if (PlayStopIcon is not null)
                        {
                            PlayStopIcon.Kind = shouldOfferPlay
                                ? MaterialDesignThemes.Wpf.PackIconKind.Play
                                : MaterialDesignThemes.Wpf.PackIconKind.Stop;
                        }
                    }
                    catch { }
                }
            }

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.InvokeAsync(setUi);
                return;
            }

            setUi();
        }

        /// <summary>
        /// Toggles on the player's current state: playing stops and sets the manual flag, anything
        /// else clears the flag and retries through TryPlay.
        /// </summary>
        private void OnPlayStopClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_player is null)
                {
                    _isManuallyStopped = true;
                    UpdatePlayStopButton();
                    return;
                }

                // Use LibVLCSharp property instead of native VlcApi (avoid dead references)
                if (_player.IsPlaying)
                {
                    // The flag is set before the stop, so the resulting Stopped event does not
                    // schedule a reconnect.
                    _isManuallyStopped = true;
                    StopPlayerInBackground(_player);
                    SetStatusText("Stopped");
                    UpdatePlayStopButton();
                }
                else
                {
                    // Cleared first, because TryPlay returns early while the manual flag is set.
                    _isManuallyStopped = false;
                    TryPlay();
                }
            }
            catch { }
        }

        /// <summary>
        /// Finds this tile's entry in the dashboard list (main stream mapping, then the raw URI,
        /// then any entry with the same host), asks for confirmation, removes it and every saved
        /// camera matching its URL or host, and saves the config.
        /// </summary>
        private void OnRemoveClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                var current = RtspUri ?? DataContext as string;
                if (string.IsNullOrWhiteSpace(current)) return;

                var app = Application.Current as Application;
                var win = app?.Windows.OfType<MainWindow>().FirstOrDefault();
                if (win is null) return;

                var vm = win.DataContext as WelbeTia.ViewModels.MainViewModel;
                if (vm is null) return;

                // Prefer the main-stream mapping if available
                var preferred = vm.GetMainStreamFor(current);
                var toRemoveUri = string.IsNullOrWhiteSpace(preferred) ? current : preferred;

                // The main-stream mapping is tried first, so a tile showing a substream removes
                // the dashboard entry stored as the main stream.
                int index = vm.DashboardRtspUris.IndexOf(toRemoveUri);
                if (index < 0)
                    index = vm.DashboardRtspUris.IndexOf(current);
                if (index < 0)
                {
                    // Try to find by matching host (in case only another stream variant is present)
                    var hostToMatch = TryGetHost(toRemoveUri ?? current ?? string.Empty);
                    // Host fallback: the first dashboard entry on the same host is chosen and
                    // becomes the entry to remove.
                    for (int i = 0; i < vm.DashboardRtspUris.Count; i++)
                    {
                        var uri = vm.DashboardRtspUris[i] ?? string.Empty;
                        var h = TryGetHost(uri);
                        if (!string.IsNullOrWhiteSpace(h) && string.Equals(h, hostToMatch, StringComparison.OrdinalIgnoreCase))
                        {
                            index = i;
                            toRemoveUri = uri;
                            break;
                        }
                    }
                }

                if (index >= 0)
                {
                    // Build a friendly display name for the confirmation
                    string displayName = string.Empty;
                    try
                    {
                        var cameraForDisplay = FindMatchingCamera(vm, toRemoveUri ?? current ?? string.Empty);
                        var hostForDisplay = TryGetHost(toRemoveUri ?? current ?? string.Empty);
                        // Display name precedence: saved camera name, then host, then the raw URI.
                        displayName = !string.IsNullOrWhiteSpace(cameraForDisplay?.Name) ? cameraForDisplay.Name : (!string.IsNullOrWhiteSpace(hostForDisplay) ? hostForDisplay : (toRemoveUri ?? current ?? string.Empty));
                    }
                    catch { displayName = toRemoveUri ?? current ?? string.Empty; }

                    // Show confirmation dialog using WPF MessageBox (simple, always-available)
                    var confirm = MessageBox.Show(Application.Current?.MainWindow, $"Remove camera '{displayName}' from dashboard?", "Remove camera", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (confirm != MessageBoxResult.Yes)
                        return;

                    // The value is read back from the list, so the saved-camera matching below
                    // uses the exact stored string.
                    var removeUri = vm.DashboardRtspUris[index];
                    vm.DashboardRtspUris.RemoveAt(index);

                        // Also remove any matching saved camera entries (main and substream variants)
                        try
                        {
                            var removeHost = TryGetHost(removeUri ?? string.Empty);
                            // Iterates backwards so RemoveAt does not shift entries that have not
                            // been checked yet.
                            for (int si = vm.SavedCameras.Count - 1; si >= 0; si--)
                            {
                                var cam = vm.SavedCameras[si];
                                bool match = false;
                                try
                                {
                                    if (!string.IsNullOrWhiteSpace(cam.RtspUrl) && string.Equals(cam.RtspUrl, removeUri, StringComparison.OrdinalIgnoreCase)) match = true;
                                    if (!match && !string.IsNullOrWhiteSpace(cam.SubstreamRtspUrl) && string.Equals(cam.SubstreamRtspUrl, removeUri, StringComparison.OrdinalIgnoreCase)) match = true;
                                    // Host matching also removes saved entries whose URLs differ
                                    // from the removed one but point to the same device.
                                    if (!match && !string.IsNullOrWhiteSpace(removeHost))
                                    {
                                        if (string.Equals(cam.Host, removeHost, StringComparison.OrdinalIgnoreCase)) match = true;
                                        else if (!string.IsNullOrWhiteSpace(cam.RtspUrl) && string.Equals(TryGetHost(cam.RtspUrl) ?? string.Empty, removeHost, StringComparison.OrdinalIgnoreCase)) match = true;
                                        else if (!string.IsNullOrWhiteSpace(cam.SubstreamRtspUrl) && string.Equals(TryGetHost(cam.SubstreamRtspUrl) ?? string.Empty, removeHost, StringComparison.OrdinalIgnoreCase)) match = true;
                                    }
                                }
                                catch { }
                                if (match) vm.SavedCameras.RemoveAt(si);
                            }
                        }
                        catch { }

                    // Persist updated dashboard + saved cameras
                    var cfg = AppConfigProvider.Current;
                    // Snapshots of both collections are stored in the config before saving.
                    cfg.DashboardRtspUris = vm.DashboardRtspUris.ToList();
                    cfg.Cameras = vm.SavedCameras.ToList();
                    var cs = new ConfigService();
                    cs.Save(cfg);
                }
            }
            catch { }
        }

        /// <summary>
        /// Opens the settings dialog for this tile's camera, pre-filled from the saved entry or
        /// parsed from the URI. On OK it updates and saves the entry, then refreshes the name and
        /// restarts playback.
        /// </summary>
        private void OnOpenCameraSettings(object sender, RoutedEventArgs e)
        {
            try
            {
                var (vm, win) = GetVmAndWindow();
                // Source precedence: RtspUri, string DataContext, then the view model's focused
                // and selected URIs.
                var current = RtspUri ?? DataContext as string ?? vm?.FocusedUri ?? vm?.SelectedUri ?? string.Empty;

                // Prefer the currently active main window; fall back to tile-owner; then Application.Current.MainWindow
                if (win is null)
                {
                    win = Window.GetWindow(this) as MainWindow;
                    if (win is null)
                        win = Application.Current?.MainWindow as MainWindow;
                }

                if (vm is null)
                {
                    vm = (win as FrameworkElement)?.DataContext as WelbeTia.ViewModels.MainViewModel;
                }

                // Without a view model there is no saved entry, and the dialog starts from the
                // parsed URI.
                var existing = vm is not null ? FindMatchingCamera(vm, current) : null;
                // Build an initial entry for the dialog
                var initial = BuildInitialEntry(existing, current);
                // Centered on the owner when one was found, otherwise on the screen.
                var dlg = new CameraSettingsDialog(initial)
                {
                    WindowStartupLocation = win != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
                };

                // Owning the dialog keeps it above the main window.
                if (win != null) dlg.Owner = win;
                // Ensure dialog DataContext is main VM so open-selected command works
                if (dlg.DataContext == null) dlg.DataContext = (win as FrameworkElement)?.DataContext ?? Application.Current?.MainWindow?.DataContext;

                bool? ok = null;
                try
                {
                    // ShowDialog throws InvalidOperationException, for example when the owner is
                    // not shown. The retry opens the dialog without an owner; other failures fall
                    // back to a non-modal Show.
                    ok = dlg.ShowDialog();
                }
                catch (InvalidOperationException)
                {
                    // If owner is not visible, retry without owner so dialog still opens
                    try { dlg.Owner = null; ok = dlg.ShowDialog(); }
                    catch (Exception ex2) { try { MessageBox.Show("Failed to open camera settings: " + ex2.Message, "Camera Settings", MessageBoxButton.OK, MessageBoxImage.Error); } catch { } }
                }
                catch (Exception)
                {
                    // Fallback: show non-modal dialog if modal open fails for other reasons
                    try { dlg.Show(); }
                    catch (Exception ex2)
                    {
                        try { MessageBox.Show("Failed to open camera settings: " + ex2.Message, "Camera Settings", MessageBoxButton.OK, MessageBoxImage.Error); } catch { }
                    }
                }

                // Only a modal OK applies changes. The non-modal fallback returns before any
                // result exists.
                if (ok == true)
                {
                    var updated = dlg.ResultEntry;
                    if (updated is null) return;

                    // Apply/update VM and persist
                    if (vm is not null)
                        ApplyCameraSettings(vm, current, updated);

                    UpdateCameraName();
                    // The new options take effect through a fresh play workflow.
                    TryPlay();
                }

                if (e != null) e.Handled = true;
            }
            catch { }
        }

        /// <summary>
        /// Finds the first open MainWindow and its MainViewModel, with a 2-second static cache.
        /// Example: lookups at 0 s and 1.5 s share one window scan, and one at 2.1 s scans again.
        /// Nulls are stored but never served from the cache, and the watchdog's 30-minute cleanup
        /// expires the cache early.
        /// </summary>
        private static (WelbeTia.ViewModels.MainViewModel? vm, MainWindow? win) GetVmAndWindow()
        {
            var now = DateTime.UtcNow;
            
            // Return cached VM and window if available and not too old
            if (_cachedVm is not null && _cachedWin is not null)
            {
                if ((now - _vmCacheUtc).TotalSeconds < 2.0) // 2 second cache
                {
                    return (_cachedVm, _cachedWin);
                }
            }
            
            var app = Application.Current as Application;
            var win = app?.Windows.OfType<MainWindow>().FirstOrDefault();
            var vm = (win as FrameworkElement)?.DataContext as WelbeTia.ViewModels.MainViewModel;
            
            // Update cache
            _cachedWin = win;
            _cachedVm = vm;
            _vmCacheUtc = now;
            
            return (vm, win);
        }

        /// <summary>
        /// Returns a copy of the saved entry, with new category and ROI lists, so edits in the
        /// dialog do not touch the saved camera unless OK is pressed. Without a saved entry it
        /// parses host and credentials from the URI and uses the host as the name.
        /// </summary>
        private static CameraEntry? BuildInitialEntry(CameraEntry? existing, string currentRtsp)
        {
            if (existing is not null)
                {
                    return new CameraEntry
                    {
                        Name = existing.Name,
                        Host = existing.Host,
                        Username = existing.Username,
                        Password = existing.Password,
                        RtspUrl = existing.RtspUrl,
                        SubstreamRtspUrl = existing.SubstreamRtspUrl,
                        CategoryName = existing.CategoryName,
                        CategoryNames = existing.CategoryNames?.ToList() ?? new System.Collections.Generic.List<string>(),
                        EnableMqttSensor = existing.EnableMqttSensor,
                        MqttSensorThresholdPercent = existing.MqttSensorThresholdPercent,
                        SensorRois = existing.SensorRois?.Select(r => new SensorRoi { X = r.X, Y = r.Y, Width = r.Width, Height = r.Height }).ToList() ?? new System.Collections.Generic.List<SensorRoi>(),
                        OnvifXAddr = existing.OnvifXAddr,
                        OnvifProfileToken = existing.OnvifProfileToken,
                        UseTcp = existing.UseTcp,
                        NetworkCachingMs = existing.NetworkCachingMs
                    };
                }

            TryParseRtsp(currentRtsp, out var host, out var user, out var pwd);
            return new CameraEntry
            {
                Name = host,
                Host = host,
                Username = user,
                Password = pwd,
                RtspUrl = currentRtsp
            };
        }

        /// <summary>
        /// Exact main or substream URL matches (case-insensitive) come first. Otherwise the first
        /// camera whose host, or the host of either URL, equals the input's host is returned.
        /// Example: a substream URL not saved anywhere still finds the camera saved under its main
        /// URL on the same host.
        /// </summary>
        private static CameraEntry? FindMatchingCamera(WelbeTia.ViewModels.MainViewModel vm, string rtspOrHost)
        {
            try
            {
                var match = vm.SavedCameras.FirstOrDefault(c =>
                    string.Equals(c.RtspUrl, rtspOrHost, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(c.SubstreamRtspUrl, rtspOrHost, StringComparison.OrdinalIgnoreCase));
                if (match is not null) return match;

                // Fallback: compare by host part (handles main vs substream or URL vs host)
                var host = TryGetHost(rtspOrHost);
                if (!string.IsNullOrWhiteSpace(host))
                {
                    // The host fallback compares URL hosts with ==, which is case-sensitive, while
                    // the Host field is compared ignoring case.
                    var hostMatch = vm.SavedCameras.FirstOrDefault(c =>
                        string.Equals(c.Host, host, StringComparison.OrdinalIgnoreCase) ||
                        (!string.IsNullOrWhiteSpace(c.RtspUrl) && TryGetHost(c.RtspUrl) == host) ||
                        (!string.IsNullOrWhiteSpace(c.SubstreamRtspUrl) && TryGetHost(c.SubstreamRtspUrl) == host));
                    if (hostMatch is not null) return hostMatch;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Returns the input unchanged when it is not an absolute URI, so a plain host name passes
        /// straight through.
        /// </summary>
        private static string? TryGetHost(string input)
        {
            if (Uri.TryCreate(input, UriKind.Absolute, out var u)) return u.Host;
            return input; // if plain host string passed
        }

        /// <summary>
        /// Fills all three outputs and never throws on bad input. Credentials are split at the
        /// first colon and percent-decoded; an empty user becomes null.
        /// </summary>
        private static void TryParseRtsp(string input, out string? host, out string? user, out string? pwd)
        {
            host = null; user = null; pwd = null;
            if (Uri.TryCreate(input, UriKind.Absolute, out var u))
            {
                host = u.Host;
                if (!string.IsNullOrEmpty(u.UserInfo))
                {
                    var idx = u.UserInfo.IndexOf(':');
                    var usr = idx >= 0 ? u.UserInfo.Substring(0, idx) : u.UserInfo;
                    user = string.IsNullOrEmpty(usr) ? null : Uri.UnescapeDataString(usr);
                    pwd = idx >= 0 ? Uri.UnescapeDataString(u.UserInfo[(idx + 1)..]) : null;
                }
            }
            else
            {
                host = input;
            }
        }

        /// <summary>
        /// Copies the dialog result into the matching saved camera, adding a new entry if none
        /// matches, and replaces this tile's dashboard URI in place when a URL was given. It then
        /// saves the config and raises Changed, which runs OnConfigChanged in every subscribed
        /// tile.
        /// </summary>
        private void ApplyCameraSettings(WelbeTia.ViewModels.MainViewModel vm, string current, CameraEntry updated)
        {
            // Update or add in saved cameras
            var existing = FindMatchingCamera(vm, current);
            if (existing is null)
            {
                existing = new CameraEntry();
                vm.SavedCameras.Add(existing);
            }

            existing.Name = updated.Name;
            existing.Host = updated.Host;
            existing.Username = updated.Username;
            existing.Password = updated.Password;
            existing.RtspUrl = updated.RtspUrl;
            // A blank substream URL is stored as null rather than whitespace.
            existing.SubstreamRtspUrl = string.IsNullOrWhiteSpace(updated.SubstreamRtspUrl) ? null : updated.SubstreamRtspUrl;
            existing.EnableMqttSensor = updated.EnableMqttSensor;
            existing.MqttSensorThresholdPercent = updated.MqttSensorThresholdPercent;
            try
            {
                existing.SensorRois = updated.SensorRois?.Select(r => new SensorRoi { X = r.X, Y = r.Y, Width = r.Width, Height = r.Height }).ToList() ?? new System.Collections.Generic.List<SensorRoi>();
            }
            catch { }
            existing.UseTcp = updated.UseTcp;
            existing.NetworkCachingMs = updated.NetworkCachingMs;
            existing.CategoryName = updated.CategoryName;
            try
            {
                // The existing list is edited in place rather than replaced, and blank category
                // names are dropped.
                existing.CategoryNames.Clear();
                if (updated.CategoryNames != null)
                {
                    foreach (var n in updated.CategoryNames)
                    {
                        if (!string.IsNullOrWhiteSpace(n)) existing.CategoryNames.Add(n);
                    }
                }
            }
            catch { }

            // Update dashboard URI if rtsp changed
            var idx = vm.DashboardRtspUris.IndexOf(current);
            // Only an exact dashboard match is replaced. The new URI is inserted at the same
            // index, so the tile keeps its position.
            if (idx >= 0)
            {
                if (!string.IsNullOrWhiteSpace(updated.RtspUrl))
                {
                    vm.DashboardRtspUris.RemoveAt(idx);
                    vm.DashboardRtspUris.Insert(idx, updated.RtspUrl);
                    // Setting the property runs OnRtspChanged, which itself calls TryPlay.
                    RtspUri = updated.RtspUrl;
                }
            }

            // Persist
            var cfg = AppConfigProvider.Current;
            cfg.DashboardRtspUris = vm.DashboardRtspUris.ToList();
            cfg.Cameras = vm.SavedCameras.ToList();
            var cs = new ConfigService();
            cs.Save(cfg);
            // Every tile subscribed to Changed compares its applied settings and reconnects only
            // if something it uses changed.
            AppConfigProvider.RaiseChanged();

            // Refresh visible collections so UI updates immediately (do not alter container)
            try { vm.RecomputeVisibleCollections(); vm.OnPropertyChanged("VisibleRootItems"); vm.OnPropertyChanged("IsInCategory"); } catch { }
        }

        /// <summary>
        /// Label precedence: saved name, saved host, URI host, then the raw input, followed by the
        /// "(M)"/"(S)" marker of the stream actually playing. The MQTT flag of the saved camera
        /// colors the label.
        /// </summary>
        private void UpdateCameraName()
        {
            try
            {
                var input = RtspUri ?? DataContext as string;
                if (string.IsNullOrWhiteSpace(input))
                {
                    if (!Dispatcher.CheckAccess())
                        Dispatcher.InvokeAsync(() => { SetCameraName("", false); });
                    else
                        SetCameraName("", false);
                    return;
                }

                var (vm, _) = GetVmAndWindow();
                string display;
                bool mqttEnabled = false;
                if (vm != null)
                {
                    var match = FindMatchingCamera(vm, input);
                    var host = TryGetHost(input);
                    if (match != null)
                    {
                        // A matching camera that has neither name nor host falls back to the host
                        // parsed from the input.
                        display = !string.IsNullOrWhiteSpace(match.Name) ? match.Name : (!string.IsNullOrWhiteSpace(match.Host) ? match.Host : (host ?? input));
                        try { mqttEnabled = match.EnableMqttSensor == true; } catch { mqttEnabled = false; }
                    }
                    else
                    {
                        display = host ?? input;
                    }
                }
                else
                {
                    display = input;
                }

                // Append stream-kind marker if determinable
                var marker = GetStreamKindMarker();
                // Example: camera "Front" playing its main stream shows "Front (M)".
                if (!string.IsNullOrEmpty(marker)) display = display + " " + marker;

                void applyUi()
                {
                    SetCameraName(display, mqttEnabled);
                }

                if (!Dispatcher.CheckAccess())
                    Dispatcher.InvokeAsync(applyUi);
                else
                    applyUi();
            }
            catch { }
        }

        // Show camera name; green when the MQTT sensor is active for this camera
        private void SetCameraName(string text, bool mqttEnabled)
        {
            // Must run on the UI thread, as its callers ensure. Nothing happens before the
            // template part exists.
            if (CameraNameText is null) return;
            CameraNameText.Text = text;
            try
            {
                // The theme's "TextBrush" is used when present, otherwise white.
                var defaultBrush = (System.Windows.Media.Brush)(TryFindResource("TextBrush") ?? System.Windows.Media.Brushes.White);
                CameraNameText.Foreground = mqttEnabled ? System.Windows.Media.Brushes.LimeGreen : defaultBrush;
                CameraNameText.ToolTip = mqttEnabled ? "MQTT Sensor activated" : "MQTT Sensor deactivated";
            }
            catch { }
        }

        /// <summary>
        /// Maps 'M' and 'S' to their bracketed markers. Any other value, or null, gives an empty
        /// string.
        /// </summary>
        private string GetStreamKindMarker()
        {
            try
            {
                if (_currentStreamKind.HasValue)
                    return _currentStreamKind.Value == 'M' ? "(M)" : (_currentStreamKind.Value == 'S' ? "(S)" : string.Empty);
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Exact match against the saved camera's main and substream URLs decides first. Otherwise
        /// the lowercased path and query are checked, main patterns before sub patterns. Returns
        /// null for a non-absolute URI or when nothing matches.
        /// </summary>
        private char? DetermineStreamKind(string? candidate)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(candidate)) return null;
                if (!Uri.TryCreate(candidate, UriKind.Absolute, out var cu)) return null;

                var (vm, _) = GetVmAndWindow();
                if (vm is not null)
                {
                    var cam = FindMatchingCamera(vm, candidate);
                    if (cam is not null)
                    {
                        try
                        {
                            if (!string.IsNullOrWhiteSpace(cam.RtspUrl) && string.Equals(cam.RtspUrl, candidate, StringComparison.OrdinalIgnoreCase))
                                return 'M';
                            if (!string.IsNullOrWhiteSpace(cam.SubstreamRtspUrl) && string.Equals(cam.SubstreamRtspUrl, candidate, StringComparison.OrdinalIgnoreCase))
                                return 'S';
                        }
                        catch { }
                    }
                }

                // Fallback heuristics
                var path = (cu.AbsolutePath ?? string.Empty).ToLowerInvariant();
                var query = (cu.Query ?? string.Empty).ToLowerInvariant();
                // Example: "/Streaming/Channels/101" contains "/101" and gives 'M', while
                // "/h264/ch1/sub/av_stream" contains "sub/" and gives 'S'.
                if (path.Contains("/101") || path.Contains("main") || query.Contains("subtype=0")) return 'M';
                if (path.Contains("/102") || path.Contains("sub/") || query.Contains("subtype=1")) return 'S';
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Runs every 2–2.4 s while loaded and visible. It skips detached, manually stopped or
        /// URI-less tiles, runs the shared 30-minute cleanup, and schedules a reconnect when the
        /// player has been idle too long outside a play workflow. While playing and online it
        /// colors the icon by recent buffering.
        /// </summary>
        private void OnWatchdogTick(object? sender, EventArgs e)
        {
            try
            {
                if (_isRenderDetached)
                {
                    // If rendering was intentionally detached, do not attempt any watchdog actions
                    return;
                }

                if (_player is null) return;
                if (_isManuallyStopped) return; // Respect manual stop
                if (string.IsNullOrWhiteSpace(RtspUri)) return;

                // Periodic memory cleanup: every 30 minutes, clear cached resources
                var now = DateTime.UtcNow;
                // The timestamp is static, so the first tile past 30 minutes does the cleanup and
                // resets the clock for all tiles.
                if ((now - _lastPeriodicCleanupUtc).TotalMinutes >= 30)
                {
                    _lastPeriodicCleanupUtc = now;
                    try
                    {
                        // Clear VM cache so next lookup is fresh
                        _vmCacheUtc = DateTime.MinValue;
                        
                        // Light, non-blocking GC pass
                        GC.Collect(1, GCCollectionMode.Optimized, false);
                    }
                    catch { }
                }

                // Example: a player idle 12 seconds after its last Playing, with no workflow
                // running, passes the 10-second threshold, probes reachability if the last probe
                // is over 15 seconds old, and schedules a reconnect.
                var secondsSinceLastPlaying = (now - _lastPlayingUtc).TotalSeconds;
                // Skip checks while a play workflow is in progress – it handles its own retries
                if (!_isInPlayWorkflow && !_player.IsPlaying && secondsSinceLastPlaying > 10)
                {
                    // Check reachability rarely (every 15 seconds) to determine if host is reachable
                    if ((now - _lastReachabilityCheckUtc) > TimeSpan.FromSeconds(15))
                    {
                        // Fire-and-forget. Its result only changes the OFFLINE state and display.
                        _ = TryCheckAndMarkOfflineAsync();
                    }

                    // Log reconnect trigger
                    try { WelbeTia.Services.LogService.Add( $"[RECONNECT TRIGGER] Watchdog: not playing | " +
                        $"Uri: {RedactForLog(RtspUri)} | " +
                        $"Seconds since last playing: {secondsSinceLastPlaying:F1}s (Threshold: 10s) | " +
                        $"IsInPlayWorkflow: {_isInPlayWorkflow} | IsPlaying: {_player.IsPlaying} | " +
                        $"FailureCount: {_failureCount}"); } catch { }

                    // The return keeps the buffering check below from scheduling a second time in
                    // the same tick.
                    ScheduleReconnect("Watchdog: not playing"); // Watchdog triggers fallback retries
                    return;
                }

                // Reached when the idle player last played within 10 seconds. Example: playing 5
                // seconds ago but no buffering event for 20 seconds passes the 15-second threshold
                // and schedules a reconnect.
                var secondsSinceLastBuffering = (now - _lastBufferingUtc).TotalSeconds;
                // Skip checks while a play workflow is in progress – it handles its own retries
                if (!_isInPlayWorkflow && !_player.IsPlaying && secondsSinceLastBuffering > 15)
                {
                    if ((now - _lastReachabilityCheckUtc) > TimeSpan.FromSeconds(15))
                    {
                        _ = TryCheckAndMarkOfflineAsync();
                    }

                    // Log reconnect trigger
                    try { WelbeTia.Services.LogService.Add( $"[RECONNECT TRIGGER] Watchdog: buffering too long | " +
                        $"Uri: {RedactForLog(RtspUri)} | " +
                        $"Seconds since last buffering: {secondsSinceLastBuffering:F1}s (Threshold: 15s) | " +
                        $"IsInPlayWorkflow: {_isInPlayWorkflow} | IsPlaying: {_player.IsPlaying} | LastBufferLevel: {_lastBufferLevel:F1}% | FailureCount: {_failureCount}"); } catch { }

                    // When a reconnect is already pending this only cancels any warm-up.
                    ScheduleReconnect("Watchdog: buffering too long"); // Watchdog triggers fallback retries
                }

                // If we are currently playing (and not considered offline), update health icon based on recent buffering activity
                // Don't override the icon if we're OFFLINE (grey)
                if ((_player?.IsPlaying ?? false) && !_isOffline)
                {
                    try
                    {
                        var secondsSinceLastBufferingForIcon = (now - _lastBufferingUtc).TotalSeconds;
                        // Buffering within the last 2 seconds shows orange; quieter playback shows
                        // green.
                        if (secondsSinceLastBufferingForIcon <= 2)
                        {
                            TrySetHealthIcon(System.Windows.Media.Brushes.Orange);
                        }
                        else
                        {
                            TrySetHealthIcon(System.Windows.Media.Brushes.LimeGreen);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Monitors stream latency and triggers silent hot-swap when drift is detected
        /// </summary>
        private void OnLatencyMonitorTick(object? sender, EventArgs e)
        {
            // Runs every 5–7 s. For a visible, playing, idle-state tile outside a play workflow
            // and past the swap cooldown, it starts a silent warm-up when buffering drift reaches
            // the threshold or the proactive interval since the last sync has passed. The feature
            // defaults to enabled when the config is missing.
            try
            {
                if (_isRenderDetached || _isManuallyStopped) return;
                if (string.IsNullOrWhiteSpace(RtspUri)) return;
                if (!IsVisible) return;

                var nowUtc = DateTime.UtcNow;
                if (_player is null || !_player.IsPlaying) return;
                if (_isInPlayWorkflow) return;

                var syncCfg = AppConfigProvider.Current;
                if (!(syncCfg?.EnableSilentLiveSync ?? true)) return;
                if (_silentSyncState != SilentSyncState.Idle) return;

                // Every visible camera gets the proactive cadence; the global
                // MaxConcurrentStandbyWarmups cap prevents a warmup stampede.

                int swapCooldownSec = syncCfg?.SilentLiveSyncSwapCooldownSec ?? 30;
                // Default 30 seconds between swaps, counted from _lastSwapUtc.
                if ((nowUtc - _lastSwapUtc).TotalSeconds < swapCooldownSec) return;

                // Evaluate drift-detection criteria:
                int driftThreshold = syncCfg?.SilentLiveSyncDriftEventsThreshold ?? 4;
                int proactiveIntervalSec = syncCfg?.SilentLiveSyncProactiveIntervalSec ?? 900;
                // Example with defaults: 4 buffering events in the current window, or 900 seconds
                // since the last sync, triggers a warm-up.
                bool shouldTrigger = (_bufferingWhilePlayingCount >= driftThreshold) ||
                                     ((nowUtc - _lastSuccessfulSyncUtc).TotalSeconds >= proactiveIntervalSec);

                if (!shouldTrigger) return;

                // The logged reason names the drift count when it reached the threshold, otherwise
                // the proactive interval.
                string reason = !(_bufferingWhilePlayingCount >= driftThreshold)
                    ? $"präventiv (since-sync={(nowUtc - _lastSuccessfulSyncUtc).TotalSeconds:F0}s, interval={proactiveIntervalSec}s)"
                    : $"reaktiv (bufferingEvents={_bufferingWhilePlayingCount}, threshold={driftThreshold})";

                try { LogService.Add($"[SILENT-SYNC] Drift erkannt – starte Warmup | Grund: {reason} | URI: {RedactForLog(RtspUri)}"); } catch { }

                // Set on the UI thread before the task starts, so the next tick sees Warmup and
                // cannot start a second warm-up.
                _silentSyncState = SilentSyncState.Warmup;
                // The drift count restarts so one buffering burst does not trigger again right
                // after this warm-up.
                _bufferingWhilePlayingCount = 0;
                _bufferingWindowStartUtc = nowUtc;

                // Start warmup task (fire-and-forget)
                var uriForSwap = RtspUri;
                // Runs the warm-up on the thread pool. The method returns to the dispatcher for
                // each state change.
                _ = Task.Run(() => StartSilentHotSwapAsync(uriForSwap!));
            }
            catch { }
        }

        /// <summary>
        /// Performs the actual atomic swap between current and standby players
        /// </summary>
        private void PerformAtomicSwap()
        {
            // Must run on the UI thread; its only caller is the dispatcher callback in
            // StartSilentHotSwapAsync. It moves the event handlers and the main VideoView from the
            // current player to the warmed standby player, resets the sync and failure clocks, and
            // disposes the old player in the background. A missing or no-longer-playing standby
            // ends the swap with state Idle.
            try
            {
                if (_standbyPlayer is null)
                {
                    _silentSyncState = SilentSyncState.Idle;
                    return;
                }

                // Ensure the new (standby) player is actually playing; if not, abort swap
                if (!_standbyPlayer.IsPlaying)
                {
                    // The standby stopped between warm-up and swap, so it is detached from its
                    // view, disposed off-thread, and the old player keeps running.
                    try { LogService.Add("[SILENT-SYNC] Swap abgebrochen – Standby-Player nicht mehr aktiv"); } catch { }
                    var sp = _standbyPlayer;
                    _standbyPlayer = null;
                    try
                    {
                        if (VideoViewStandby != null)
                        {
                            VideoViewStandby.MediaPlayer = null;
                            VideoViewStandby.Opacity = 0.0;
                        }
                    }
                    catch { }
                    DisposePlayerInBackground(sp);
                    _silentSyncState = SilentSyncState.Idle;
                    return;
                }

                // Both references are captured and the standby field is cleared before any UI
                // change, so no other path can also pick up the new player.
                var oldPlayer = _player; // capture the old one for cleanup
                var newPlayer = _standbyPlayer;
                _standbyPlayer = null;

                // Detach event handlers from the old player before moving UI objects/state
                if (oldPlayer is not null)
                {
                    // Unsubscribing first means the background Stop of the old player cannot raise
                    // a Stopped event that schedules a reconnect.
                    try { oldPlayer.EncounteredError -= OnPlayerError; } catch { }
                    try { oldPlayer.Stopped -= OnPlayerStopped; } catch { }
                    try { oldPlayer.Playing -= OnPlayerPlaying; } catch { }
                    try { oldPlayer.Buffering -= OnPlayerBuffering; } catch { }
                }

                // Show standby
                try { if (VideoViewStandby != null) VideoViewStandby.Opacity = 1.0; } catch { }
                // Hide main
                try { if (VideoView != null) VideoView.Opacity = 0.0; } catch { }

                // Detach the standby view
                try { if (VideoViewStandby != null) { VideoViewStandby.MediaPlayer = null; VideoViewStandby.Opacity = 0.0; } } catch { }
                // Attach the new player to the main view
                try { if (VideoView != null) { VideoView.MediaPlayer = newPlayer; } } catch { }
                // The main view shows the new player; the standby view is empty again, ready for
                // the next warm-up.
                try { if (VideoView != null) VideoView.Opacity = 1.0; } catch { }

                // Update player references
                _player = newPlayer;
                // Handlers move to the new player so its events drive the health UI and reconnect
                // logic from now on.
                newPlayer.EncounteredError += OnPlayerError;
                newPlayer.Stopped += OnPlayerStopped;
                newPlayer.Playing += OnPlayerPlaying;
                newPlayer.Buffering += OnPlayerBuffering;

                // One timestamp restarts the cooldown, the proactive interval and the watchdog's
                // playing clock together.
                var swapNowUtc = DateTime.UtcNow;
                _lastSwapUtc = swapNowUtc;
                _lastSuccessfulSyncUtc = swapNowUtc;
                _lastPlayingUtc = swapNowUtc;
                _bufferingWhilePlayingCount = 0;
                _bufferingWindowStartUtc = swapNowUtc;
                _failureCount = 0;
                _silentSyncState = SilentSyncState.Idle;

                // Clear error messages and update status
                SetOverlayError(string.Empty);
                SetStatusText(string.Empty);
                TrySetHealthIcon(System.Windows.Media.Brushes.LimeGreen);

                // Defensive: ensure audio mute state is refreshed after swap
                ScheduleUpdateAudioMuteState();
                UpdatePlayStopButton();

                try { LogService.Add($"[SILENT-SYNC] ✓ Atomarer Swap abgeschlossen | URI: {RedactForLog(RtspUri)}"); } catch { }

                // Cleanup old player in background - MUST be non-blocking to avoid freeze during swap
                if (oldPlayer is not null)
                {
                    // Stopping a live RTSP player can block, so cleanup runs on the pool while the
                    // new stream is already visible.
                    _ = Task.Run(() =>
                    {
                        try { oldPlayer.Stop(); } catch { }
                        try { oldPlayer.Dispose(); } catch { }
                    });
                }
            }
            catch (Exception ex)
            {
                try { LogService.Add($"[SILENT-SYNC] Ausnahme in PerformAtomicSwap: {ex.GetType().Name}: {ex.Message}"); } catch { }
                _silentSyncState = SilentSyncState.Idle;
            }
        }

        /// <summary>
        /// Tries to detect camera reachability/offline status.
        /// Uses a TCP connect to RTSP with a short timeout if host is resolvable.
        /// Triggered only when playback heavily struggles to avoid overhead.
        /// </summary>
        private async Task TryCheckAndMarkOfflineAsync()
        {
            // Probes a TCP connect to the stream's host and port, with 554 as the fallback port.
            // Unreachable marks the tile OFFLINE with a grey icon and records when the outage
            // began. Reachable only clears an earlier offline state. Errors are ignored.
            try
            {
                // Stamped before the probe, so the 5 and 15 second throttles count attempts even
                // when they fail.
                _lastReachabilityCheckUtc = DateTime.UtcNow;
                var input = RtspUri ?? (DataContext as string) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(input)) return;

                var (uri, _, _) = NormalizeRtspInput(input);
                var host = uri.Host;
                // NormalizeRtspInput always sets an explicit port, so the 554 fallback applies
                // only if the parsed port is not positive.
                var port = uri.Port > 0 ? uri.Port : 554;

                // Waits up to 1200 ms for the connect. Called from the UI thread, the method
                // continues there, so the state and text updates below stay on it.
                bool reachable = await IsReachableAsync(host, port, timeoutMs: 1200);
                if (!reachable)
                {
                    if (!_isOffline)
                    {
                        _isOffline = true;
                        _offlineSinceUtc = DateTime.UtcNow;
                        try { WriteMetrics("offline_start"); } catch { }
                    }
                    // The overlay error is cleared so the OFFLINE status alone explains the state.
                    SetOverlayError(string.Empty);
                    SetStatusText("OFFLINE");
                    TrySetHealthIcon(System.Windows.Media.Brushes.Gray);
                }
                else
                {
                    if (_isOffline)
                    {
                        _isOffline = false;
                        try { if (_offlineSinceUtc.HasValue) WriteMetrics($"offline_end:{(DateTime.UtcNow - _offlineSinceUtc.Value).TotalSeconds:F0}s"); } catch { }
                        _offlineSinceUtc = null;
                    }
                }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Returns true only when the TCP connect finishes within timeoutMs. A timeout cancels the
        /// connect, and any exception, including cancellation or a failed DNS lookup, returns
        /// false. The socket is closed on return.
        /// </summary>
        private static async Task<bool> IsReachableAsync(string host, int port, int timeoutMs)
        {
            try
            {
                using var cts = new CancellationTokenSource(timeoutMs);
                using var client = new System.Net.Sockets.TcpClient();
                await client.ConnectAsync(host, port, cts.Token);
                return client.Connected;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Safe from any thread: off the UI thread the change is queued. Nothing happens before the
        /// icon part exists.
        /// </summary>
        private void TrySetHealthIcon(System.Windows.Media.Brush brush)
        {
            try
            {
                if (HealthIcon is null) return;
                if (!Dispatcher.CheckAccess()) Dispatcher.InvokeAsync(() => HealthIcon.Foreground = brush);
                else HealthIcon.Foreground = brush;
            }
            catch { }
        }

        /// <summary>
        /// Cancels any warm-up, then, unless a reconnect is already pending, bumps the failure
        /// count and waits an exponential backoff with jitter. It then asks the dispatcher to run
        /// StartPlayWorkflowAsync, provided the tile is still visible, attached, not stopped by
        /// hand and shows the same URI. The new token replaces _playCts, so a running workflow is
        /// cancelled.
        /// </summary>
        private void ScheduleReconnect(string reason)
        {
            try
            {
                if (_player is null || _libVlc is null) return;
                if (_isManuallyStopped) return;
                if (_isRenderDetached) return;
                // Cancel any SilentHotSwap warmup
                try { _standbyCts?.Cancel(); } catch { }
                try { _standbyCts?.Dispose(); } catch { }
                _standbyCts = null;
                _silentSyncState = SilentSyncState.Idle;

                // The warm-up cancel above runs even when a reconnect is already pending, so
                // repeated triggers still stop warm-ups.
                if (_isReconnecting) return;

                _isReconnecting = true;
                // Example: a count of 1 gives 2 s, 3 gives 8 s, and 6 gives 64 s, capped to 60 s.
                // The count stops at 10, so the delay never exceeds 60.5 seconds including jitter.
                _failureCount = Math.Min(_failureCount + 1, 10);

                // Exponential backoff + jitter: cap 60s to avoid extreme delays on repeated failures
                // This prevents synchronized reconnect storms across many cameras when network recovers
                var backoffMs = (int)Math.Min(60000, Math.Pow(2, _failureCount) * 1000);
                // 0–499 ms of jitter per call keeps tiles that fail together from retrying at the
                // same instant.
                var jitterMs = _rng.Next(0, 500); // 0-500ms jitter per camera
                var delay = TimeSpan.FromMilliseconds(backoffMs + jitterMs);

                // Log reconnect - single INFO line (not repeated in reconnect loop)
                _lastReconnectReason = reason;

                // Single consolidated INFO log for reconnect attempt
                try { WelbeTia.Services.LogService.Add( $"[RECONNECT SCHEDULED] " +
                    $"Reason: {reason} | " +
                    $"Uri: {RedactForLog(RtspUri)} | " +
                    $"FailureCount: {_failureCount}/10 | " +
                    $"ExponentialBackoff: {backoffMs}ms + Jitter: {jitterMs}ms = Total: {backoffMs + jitterMs}ms | " +
                    $"NetworkCachingMs: {_dynamicNetworkCachingMs} | LastBufferLevel: {_lastBufferLevel:F1}% | " +
                    $"IsOffline: {_isOffline}"); } catch { }

                // Snapshot taken so the delayed callback can detect that the tile was switched to
                // another camera meanwhile.
                var uriSnapshot = RtspUri;
                if (string.IsNullOrWhiteSpace(uriSnapshot))
                {
                    _isReconnecting = false;
                    return;
                }

                // Replacing the token cancels the running workflow, and a later TryPlay cancels
                // this delayed attempt the same way.
                try { _playCts?.Cancel(); } catch { }
                try { _playCts?.Dispose(); } catch { }
                _playCts = new CancellationTokenSource();
                var token = _playCts.Token;

                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Throws OperationCanceledException on cancellation; the catch below
                        // clears the pending flag.
                        await Task.Delay(delay, token).ConfigureAwait(false);
                        if (token.IsCancellationRequested)
                        {
                            _isReconnecting = false;
                            return;
                        }
                        // Marshals back to the UI thread, because the checks and the workflow use
                        // dependency properties and the UI.
                        _ = Dispatcher.InvokeAsync(() =>
                        {
                            try
                            {
                                // A tile detached or hidden during the delay gives up. Becoming
                                // visible or resuming calls TryPlay directly.
                                if (_isRenderDetached) { _isReconnecting = false; return; }
                                if (!IsVisible) { _isReconnecting = false; return; }
                            }
                            catch { }
                            // A manual stop or a URI change during the delay aborts this attempt,
                            // and the skip is logged.
                            if (!_isManuallyStopped && string.Equals(RtspUri, uriSnapshot, StringComparison.OrdinalIgnoreCase))
                            {
                                // Log reconnect execution
                                try { WelbeTia.Services.LogService.Add( $"[RECONNECT EXECUTING] Starting reconnect attempt | " +
                                    $"Uri: {RedactForLog(uriSnapshot)} | " +
                                    $"FailureCount: {_failureCount} | " +
                                    $"PreviousReason: {_lastReconnectReason}"); } catch { }

                                // Passes the same token, so a later TryPlay or ScheduleReconnect
                                // still cancels this workflow.
                                _ = StartPlayWorkflowAsync(uriSnapshot!, token);
                            }
                            else
                            {
                                // Log that reconnect was skipped
                                try { WelbeTia.Services.LogService.Add( $"[RECONNECT ABORTED] Conditions not met | " +
                                    $"IsManuallyStopped: {_isManuallyStopped} | " +
                                    $"UriChanged: {!string.Equals(RtspUri, uriSnapshot, StringComparison.OrdinalIgnoreCase)}"); } catch { }
                            }
                            // Cleared after the workflow has started, so failures inside it can
                            // schedule the next backoff step.
                            _isReconnecting = false;
                        });
                    }
                    catch { _isReconnecting = false; }
                }, token);
            }
            catch { _isReconnecting = false; }
        }

        // Update record icon based on whether the main window's selected stream is recording
        private void UpdateRecordIcon()
        {
            // Queries the recording service for this tile's main stream, sets the tooltip, and
            // starts a 600 ms red/white blink while recording. When not recording it stops the
            // blink and leaves the icon white. A tile with no main-stream mapping always shows as
            // not recording.
            try
            {
                var (vmRec, _) = GetVmAndWindow();
                var rtspRec = RtspUri ?? DataContext as string;
                var mainForThis = string.Empty;
                if (!string.IsNullOrWhiteSpace(rtspRec) && vmRec != null) mainForThis = vmRec.GetMainStreamFor(rtspRec);

                var isRec = !string.IsNullOrWhiteSpace(mainForThis) && RecordingService.Instance.IsRecording(mainForThis);

                void applyIcon()
                {
                    if (RecordButton == null) return;
                    RecordButton.ToolTip = isRec ? "Recording (click to stop)" : "Start recording";

                    // Blink red when recording: toggle Foreground between Red and White
                    if (isRec)
                    {
                        // One blink timer per control: repeated calls while recording reuse it
                        // instead of stacking timers.
                        if (_recordBlinkTimer == null)
                        {
                            _recordBlinkTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };

                            _recordBlinkTimer.Tick += (s, e) =>
                            {
                                _recordBlinkState = !_recordBlinkState;
                                try
                                {
                                    if (RecordIcon != null)
                                        RecordIcon.Foreground = _recordBlinkState ? System.Windows.Media.Brushes.Red : System.Windows.Media.Brushes.White;
                                }
                                catch { }
                            };
                            _recordBlinkTimer.Start();
                        }
                    }
                    else
                    {
                        // Stopped and discarded, so the next recording starts a fresh timer in the
                        // red/white cycle.
                        try { _recordBlinkTimer?.Stop(); } catch { }
                        _recordBlinkTimer = null;
                        _recordBlinkState = false;
                        if (RecordIcon != null) RecordIcon.Foreground = System.Windows.Media.Brushes.White;
                    }
                }

                if (!Dispatcher.CheckAccess())
                    Dispatcher.InvokeAsync(applyIcon);
                else applyIcon();
            }
            catch { }
        }

        // Handler for record button: toggle recording for the main stream for this tile's camera
        private void OnRecordClicked(object sender, RoutedEventArgs e)
        {
            // Toggles recording for this tile's main stream and names the recording after the
            // visible label, or the main URI when there is no label. A failed start shows an
            // overlay hint. The icon refreshes immediately instead of waiting for the service
            // event.
            try
            {
                var (vm, _) = GetVmAndWindow();
                var rtsp = RtspUri ?? DataContext as string;
                if (string.IsNullOrWhiteSpace(rtsp) || vm == null) return;
                var mainUri = vm.GetMainStreamFor(rtsp) ?? string.Empty;
                var camName = CameraNameText?.Text ?? mainUri;
                if (string.IsNullOrWhiteSpace(mainUri)) return;

                if (!RecordingService.Instance.IsRecording(mainUri))
                {
                    if (!RecordingService.Instance.TryStart(mainUri, camName))
                    {
                        try { this.SetOverlayError("Recording could not be started (check settings folder)"); } catch { }
                    }
                }
                else
                {
                    RecordingService.Instance.Stop(mainUri);
                }

                UpdateRecordIcon();
            }
            catch { }
        }

        /// <summary>
        /// Sends an HTTP GET to the camera's ptzctrl.cgi with the saved credentials, waits 250 ms,
        /// then sends a stop command, so each click moves the camera in one short step. It returns
        /// false when no camera, host or known direction is found, and true once both requests were
        /// attempted, whatever their HTTP status.
        /// </summary>
        private async Task<bool> TrySendInstarPtzAsync(string direction)
        {
            try
            {
                var (vm, _) = GetVmAndWindow();
                var rtsp = RtspUri ?? this.DataContext as string;
                if (vm == null || string.IsNullOrWhiteSpace(rtsp)) return false;

                // Try to use RtspUri and its main-stream mapping to find camera
                var mainUri = vm.GetMainStreamFor(rtsp);
                var cam = FindMatchingCamera(vm, mainUri) ?? FindMatchingCamera(vm, rtsp);
                if (cam == null) return false;

                // The saved host wins. Otherwise the host is parsed from the main stream or tile
                // URI.
                var host = cam.Host ?? TryGetHost(mainUri) ?? TryGetHost(rtsp) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(host)) return false;

                // A missing username defaults to "admin" and a missing password to empty.
                var username = cam.Username ?? "admin";
                var password = cam.Password ?? string.Empty;

                // Only the four named directions map to an action. Any other value returns false
                // before any request is sent.
                string? act = direction switch
                {
                    "up" => "up",
                    "down" => "down",
                    "left" => "left",
                    "right" => "right",
                    _ => null
                };
                if (string.IsNullOrWhiteSpace(act)) return false;

                var url = $"http://{host}/ptzctrl.cgi?-step=&-act={act}&-speed=63";
                string stopUrl = $"http://{host}/ptzctrl.cgi?-step=&-act=stop";

                // PreAuthenticate reuses the credentials on later requests through the same
                // client, and the 5-second timeout limits each request.
                var handler = new System.Net.Http.HttpClientHandler { PreAuthenticate = true, UseCookies = false, Credentials = new System.Net.NetworkCredential(username, password), AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate };
                using var http = new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };

                // Retry once on 401 (some devices only accept the Authorization header on the second request)
                async Task<(bool ok, int status, string reason)> send(string u)
                {
                    // Sends one GET and retries once on 401. It returns success, status code and
                    // reason phrase, or (false, 0, "") if the request throws.
                    try
                    {
                        using var resp1 = await http.GetAsync(u);
                        if (resp1.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            using var resp2 = await http.GetAsync(u);
                            return (resp2.IsSuccessStatusCode, (int)resp2.StatusCode, resp2.ReasonPhrase ?? string.Empty);
                        }
                        return (resp1.IsSuccessStatusCode, (int)resp1.StatusCode, resp1.ReasonPhrase ?? string.Empty);
                    }
                    catch { return (false, 0, string.Empty); }
                }

                // The move result is ignored, so the stop command is always sent.
                _ = await send(url);

                // Send stop command to ensure camera ends the movement
                try { await System.Threading.Tasks.Task.Delay(250).ConfigureAwait(false); } catch { }
                _ = await send(stopUrl);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// async void event handlers. TrySendPtz's own catch keeps failures inside the task.
        /// </summary>
        private async void OnPtzUp(object sender, RoutedEventArgs e) => await TrySendInstarPtzAsync("up");
        private async void OnPtzDown(object sender, RoutedEventArgs e) => await TrySendInstarPtzAsync("down");
        private async void OnPtzLeft(object sender, RoutedEventArgs e) => await TrySendInstarPtzAsync("left");
        private async void OnPtzRight(object sender, RoutedEventArgs e) => await TrySendInstarPtzAsync("right");

        /// <summary>
        /// False when no player exists.
        /// </summary>
        public bool IsActuallyPlaying => _player?.IsPlaying ?? false;

        /// <summary>
        /// Reports muted when there is no player.
        /// </summary>
        public bool IsMuted => _player?.Mute ?? true;

        /// <summary>
        /// Rough audio activity estimate: 1 when playing and unmuted, otherwise 0
        /// </summary>
        public double EstimateAudioLevel01()
        {
            try
            {
                // Binary estimate from player state only: 1.0 requires a player that is playing
                // and unmuted.
                if (_player is null) return 0.0;
                if (!_player.IsPlaying) return 0.0;
                if (_player.Mute) return 0.0;
                return 1.0;
            }
            catch { return 0.0; }
        }

        /// <summary>
        /// Stops playback while the focused view of this camera is open
        /// </summary>
        public void StopForFocus()
        {
            // Detaches rendering and stops the player while the focus view shows this camera, and
            // blocks resume on visibility until ResumeRendering clears the suspension. The
            // cancelled workflow token stays in place until the next TryPlay replaces it.
            try
            {
                // Both flags are set before stopping, so the Stopped event neither reconnects nor
                // resumes.
                _focusSuspended = true;
                _suppressStoppedReconnect = true;
                SuspendRendering();
                try { _playCts?.Cancel(); } catch { }
                StopPlayerInBackground(_player);
                TrySetHealthIcon(System.Windows.Media.Brushes.Gray);
                SetStatusText(string.Empty);
                SetOverlayError(string.Empty);
            }
            catch { }
        }

        /// <summary>
        /// Releases this control's players without waiting for Unloaded: cancels the warm-up,
        /// disposes the standby and main players in the background, and drops the LibVLC reference.
        /// Afterwards TryPlay reports "Initializing player..." until a new load runs
        /// InitializeBackend.
        /// </summary>
        public void DisposeResources()
        {
            try
            {
                AppConfigProvider.Changed -= OnConfigChanged;

                try { _standbyCts?.Cancel(); } catch { }
                try { _standbyCts?.Dispose(); } catch { }
                _standbyCts = null;
                try
                {
                    if (_standbyPlayer is not null)
                    {
                        var sp = _standbyPlayer;
                        _standbyPlayer = null;
                        try { VideoViewStandby.MediaPlayer = null; } catch { }
                        try { VideoViewStandby.Opacity = 0.0; } catch { }
                        DisposePlayerInBackground(sp);
                    }
                }
                catch { }
                _silentSyncState = SilentSyncState.Idle;

                if (_player is not null)
                {
                    var p = _player;
                    _player = null;

                    try { p.EncounteredError -= OnPlayerError; } catch { }
                    try { p.Stopped -= OnPlayerStopped; } catch { }
                    try { p.Playing -= OnPlayerPlaying; } catch { }
                    try { p.Buffering -= OnPlayerBuffering; } catch { }
                    try { VideoView.MediaPlayer = null; } catch { }

                    DisposePlayerInBackground(p);
                }

                // Only the reference is cleared. The shared instance from VlcProvider stays alive
                // for other tiles.
                if (_libVlc is not null)
                    _libVlc = null;
            }
            catch { }
        }

        /// <summary>
        /// Idempotent: a second call while detached does nothing. It removes the player from
        /// VideoView and sets the flag that silences reconnects, the watchdog and the latency
        /// monitor, but leaves the player itself running.
        /// </summary>
        public void SuspendRendering()
        {
            try
            {
                if (_isRenderDetached) return;
                _isRenderDetached = true;

                try
                {
                    if (VideoView != null)
                        VideoView.MediaPlayer = null;
                }
                catch { }

                SetOverlayError(string.Empty);
                SetStatusText(string.Empty);
            }
            catch { }
        }

        /// <summary>
        /// Always clears the focus suspension, even when rendering was not detached. When it was
        /// detached, it reattaches the view and calls TryPlay if the player is idle.
        /// </summary>
        public void ResumeRendering()
        {
            try
            {
                _focusSuspended = false;
                if (!_isRenderDetached) return;
                _isRenderDetached = false;

                if (_player != null && VideoView != null)
                    VideoView.MediaPlayer = _player;

                // An already playing player is only reattached and not restarted.
                if (_player != null && !_player.IsPlaying)
                    TryPlay();
            }
            catch { }
        }

        /// <summary>
        /// Resets RTSP connection completely:
        /// 1. Cancels any pending warmup
        /// 2. Stops the current player
        /// 3. Releases RTSP (TCP/UDP) connection on camera
        /// 4. Reconnects from scratch
        /// Used for daily resync to avoid "ghost sessions" on cameras
        /// </summary>
        public void ResyncStream()
        {
            // Drops the camera session and reconnects for a visible, non-stopped tile with a URI:
            // cancels the warm-up, resets drift counters, stops the player off-thread, waits 200
            // ms, then on the UI thread clears the suppression, records the sync time and calls
            // TryPlay.
            try
            {
                if (_isManuallyStopped) return;
                if (string.IsNullOrWhiteSpace(RtspUri)) return;

                // Only resync if this CameraPlayer is actually visible in UI
                if (!IsVisible) return;

                // Cancel SilentHotSwap warmup
                try { _standbyCts?.Cancel(); } catch { }
                try { _standbyCts?.Dispose(); } catch { }
                _standbyCts = null;
                _silentSyncState = SilentSyncState.Idle;
                _bufferingWhilePlayingCount = 0;
                _bufferingWindowStartUtc = DateTime.UtcNow;

                // Suppress stopped-handler reconnect for purposeful resync (we restart immediately)
                _suppressStoppedReconnect = true;

                // Stop playback to release the RTSP connection on camera.
                // Run this OFF the UI thread so the UI isn't frozen while the camera tears down
                // and we wait for it to go fully idle before restarting.
                if (_player is not null)
                {
                    // The stop and the pause run on the pool, so the UI stays responsive while the
                    // camera drops the session.
                    var playerToStop = _player;
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            try { playerToStop.Stop(); } catch { }
                            // A short pause after Stop before TryPlay opens a new session.
                            await Task.Delay(200).ConfigureAwait(false);
                            await Dispatcher.InvokeAsync(() =>
                            {
                                // Cleared before TryPlay, so failures of the new session can
                                // schedule reconnects again.
                                _suppressStoppedReconnect = false;
                                _lastSuccessfulSyncUtc = DateTime.UtcNow; // Record resync time
                                TryPlay();
                            });
                        }
                        catch { }
                    });
                }
            }
            catch { }
        }  // end of ResyncStream
    }  // end of class
}  // end of namespace
