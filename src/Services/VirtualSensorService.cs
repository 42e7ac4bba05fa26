/*
 * Keeps a headless LibVLC player for each camera stream that has its MQTT sensor enabled and
 * publishes motion state over MQTT. VLC's scene filter writes small JPEG snapshots into an
 * application-data folder. A once-per-second loop in each SensorHandle loads the newest snapshot
 * as grayscale, measures how many pixels changed against the previous one, and publishes a
 * triggered or not-triggered message. Start and every configuration change rebuild the set of
 * handles from a snapshot of the camera list, serialized by a lock. Dispose tears down the
 * handles, the MQTT client, the event subscriptions and the shared LibVLC instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using WelbeTia.Models;
using System.Net.Sockets;

namespace WelbeTia.Services
{
    /// <summary>
    /// Process-wide singleton reached through Instance. The private constructor means all sensors
    /// share one MQTT client and one LibVLC instance.
    /// </summary>
    public sealed class VirtualSensorService : IDisposable
    {
        /// <summary>
        /// One client is shared by every SensorHandle. A config change reconfigures it in place, so
        /// existing handles keep publishing through the same object.
        /// </summary>
        private MqttService _mqtt;
        /// <summary>
        /// Lazy&lt;T&gt; with its default mode is thread-safe, so the constructor runs once, on the
        /// first access to Instance.
        /// </summary>
        private static readonly Lazy<VirtualSensorService> _lazy = new(() => new VirtualSensorService());
        public static VirtualSensorService Instance => _lazy.Value;

        /// <summary>
        /// Keyed by the stream URL from SelectSensorSource and compared case-insensitively. Two
        /// cameras whose URLs differ only in letter case therefore share one handle.
        /// </summary>
        private readonly ConcurrentDictionary<string, SensorHandle> _active = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Created once and passed to every SensorHandle. Dispose releases it last, after the
        /// handles.
        /// </summary>
        private readonly LibVLCSharp.Shared.LibVLC _sensorVlc;
        /// <summary>
        /// ReloadSensors runs on thread-pool threads from both Start and config events, so this
        /// lock keeps two reloads from adding or removing handles at the same time.
        /// </summary>
        private readonly object _reloadSync = new();

        private VirtualSensorService()
        {
            // Configuration failures are swallowed so the service still constructs. The port falls
            // back to 1883 when there is no config or no port.
            _mqtt = new MqttService();
            try
            {
                _mqtt.Configure(
                    AppConfigProvider.Current?.MqttHost,
                    AppConfigProvider.Current?.MqttPort ?? 1883
                );
            }
            catch { }

            // These handlers are removed again in Dispose. Without that, the static events would
            // keep this instance alive.
            try { AppConfigProvider.MqttConfigChanged += OnMqttConfigChanged; } catch { }
            try { AppConfigProvider.Changed += OnAppConfigChanged; } catch { }


            try
            {
                // Options that keep LibVLC fully headless: no audio, no title or OSD, and a dummy
                // interface and video output.
                _sensorVlc = new LibVLCSharp.Shared.LibVLC(false,
                    "--no-audio", "--aout=none", "--no-video-title-show",
                    "--no-sub-autodetect-file", "--intf=dummy", "--vout=dummy", "--no-osd");
            }
            catch
            {
                // Retries with no options if the headless option set is rejected. If this also
                // throws, the exception surfaces through Lazy on the first Instance access.
                _sensorVlc = new LibVLCSharp.Shared.LibVLC(false);
            }
        }

        //Cameras aus der appconfig laden
        private static List<CameraEntry> SnapshotCameras(AppConfig? cfg)
        {
            // Returns a new list without null entries, so a background reload iterates its own
            // list. The CameraEntry objects themselves are the same instances. A null config or
            // any exception yields an empty list.
            try
            {
                var list = cfg?.Cameras?.Where(c => c is not null).ToList();
                return list ?? new List<CameraEntry>();
            }
            catch
            {
                return new List<CameraEntry>();
            }
        }

        /// <summary>
        /// Returns at once. The camera list is captured on the calling thread, while the folder
        /// cleanup and the first reload run on the thread pool.
        /// </summary>
        public void Start()
        {
            // Nicht im UI-Thread blockieren: 
            var camsCopy = SnapshotCameras(AppConfigProvider.Current);
            Task.Run(() =>
            {
                // async init
                CleanupStaleSnapshots();
                ReloadSensors(camsCopy);
            });
        }

        /// <summary>
        /// Deletes snapshot files older than one hour that match the prefix used by every handle.
        /// It runs only from Start, so files left by an earlier run are cleared before new ones are
        /// written.
        /// </summary>
        private static void CleanupStaleSnapshots()
        {
            try
            {
                string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CameraViewer", "SensorSnapshots");
                if (!Directory.Exists(baseDir))
                    return;
                // For example, at 14:00 UTC any tb_sensor_*.jpg last written before 13:00 UTC is
                // deleted. A file that is locked or already gone is skipped by the inner catch.
                var cutoff = DateTime.UtcNow - TimeSpan.FromHours(1);
                foreach (var f in Directory.EnumerateFiles(baseDir, "tb_sensor_*.jpg"))
                {
                    try
                    {
                        if (File.GetLastWriteTimeUtc(f) < cutoff)
                            File.Delete(f);
                    }
                    catch { /* ignore */ }
                }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Disposes the handles before the MQTT client and the LibVLC instance they use. It clears
        /// the map so later lookups find nothing.
        /// </summary>
        public void Dispose()
        {
            try
            {
                foreach (var kvp in _active)
                {
                    try { kvp.Value.Dispose(); } catch { }
                }
                _active.Clear();
            }
            catch { }

            try { _mqtt.Dispose(); } catch { }

            try { AppConfigProvider.MqttConfigChanged -= OnMqttConfigChanged; } catch { }
            try { AppConfigProvider.Changed -= OnAppConfigChanged; } catch { }


            try { _sensorVlc?.Dispose(); } catch { }
        }


        //Erkennt wenn die appconfig sich ändert
        private void OnMqttConfigChanged(string? host, int? port)
        {
            try
            {
                // Only the client's connection settings change. Handles and their loops keep
                // running untouched.
                _mqtt.Configure(host, port ?? 1883);
            }
            catch { }
        }
        /// <summary>
        /// Takes the camera snapshot on the event's thread and reloads in the background without
        /// awaiting. Rapid changes queue behind _reloadSync.
        /// </summary>
        private void OnAppConfigChanged(AppConfig cfg)
        {
            // snapshot liste aus der config
            var camsCopy = SnapshotCameras(cfg);
            _ = Task.Run(() => ReloadSensors(camsCopy));
        }
        // Kameralisten in die Sensorliste synchronisieren
        private void ReloadSensors(List<CameraEntry> cameras)
        {
            // A null list is ignored rather than treated as empty, so it never removes the
            // existing handles.
            if (cameras == null) return;
            // Everything inside is wrapped in catches, so one bad camera skips only that camera
            // and the reload always releases the lock.
            lock (_reloadSync)
            {
                try
                {
                    // Trigger fuer jede Kamera anlegen
                    var desired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var cam in cameras)
                    {
                        try
                        {
                            if (cam is null) continue;
                            // A null EnableMqttSensor counts as disabled.
                            if (cam.EnableMqttSensor != true) continue;
                            var src = SelectSensorSource(cam);
                            if (string.IsNullOrWhiteSpace(src)) continue;
                            // Recorded for every enabled camera, new or existing. The removal pass
                            // below keeps only keys found in this set.
                            desired.Add(src);
                            // An existing handle is only refreshed through UpdateCameraInfo, which
                            // changes names, threshold and regions. Transport and caching settings
                            // stay as they were when the handle was created.
                            if (!_active.ContainsKey(src))
                            {
                                var handle = new SensorHandle(_sensorVlc, src, cam, _mqtt);
                                // Start runs only once the handle is registered under its key.
                                if (_active.TryAdd(src, handle))
                                {
                                    handle.Start();
                                }
                            }
                            else
                            {
                                try { _active[src].UpdateCameraInfo(cam); } catch { }
                            }
                        }
                        catch { }
                    }

                    // nicht mehr benoetigte sensoren entfernen
                    foreach (var key in _active.Keys.Where(k => !desired.Contains(k)).ToList())
                    {
                        // Handles whose URL no longer appears are removed and disposed. For
                        // example, when a camera's substream URL changes, the old URL's handle is
                        // dropped here and the loop above created one for the new URL.
                        try
                        {
                            if (_active.TryRemove(key, out var h))
                                h.Dispose();
                        }
                        catch { }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// The substream is preferred, presumably because it is smaller to decode. For example, a
        /// camera with both RtspUrl and SubstreamRtspUrl set is monitored on the substream. With
        /// neither set, the result is empty and the camera is skipped.
        /// </summary>
        private static string SelectSensorSource(CameraEntry cam)
        {
            if (!string.IsNullOrWhiteSpace(cam.SubstreamRtspUrl))
                return cam.SubstreamRtspUrl!;
            return cam.RtspUrl ?? string.Empty;
        }

        // Names the sensor snapshots of a stream (tb_sensor_<hash>_*.jpg); SensorAreaDialog reads them by it.
        internal static string StableHash(string s)
            => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                   System.Text.Encoding.UTF8.GetBytes(s ?? ""))[..6]).ToLowerInvariant();

        /// <summary>
        /// Owns one stream: the VLC media and player writing scene snapshots, the polling loop that
        /// detects change, and the restart backoff when playback stalls.
        /// </summary>
        private sealed class SensorHandle : IDisposable
        {
            private readonly string _rtsp = string.Empty;
            /// <summary>
            /// Guards _player, _media and _stopped together. Restart, Start and Stop therefore swap
            /// player instances atomically.
            /// </summary>
            private readonly object _playerSync = new object();

            private readonly LibVLCSharp.Shared.LibVLC _libVlc;
            private LibVLCSharp.Shared.Media? _media;

            private LibVLCSharp.Shared.MediaPlayer? _player;
            /// <summary>
            /// Once set by StopInternal, CreatePlayerLocked refuses to build a new player. A
            /// restart racing with Dispose therefore cannot revive the stream.
            /// </summary>
            private bool _stopped;

            /// <summary>
            /// Read only in CreatePlayerLocked. Chooses RTSP over TCP and sets the caching value,
            /// which is clamped there to 100–5000 ms.
            /// </summary>
            private bool _useTcp = true;
            private int _networkCachingMs = 600;

            /// <summary>
            /// Consecutive one-second ticks without playback. A restart happens when this count
            /// reaches _restartAfterTicks.
            /// </summary>
            private int _notPlayingTicks = 0;
            /// <summary>
            /// Doubles after each restart up to RESTART_MAX_TICKS, giving waits of 10, 20, 40, 80,
            /// 120, 120… seconds. Any tick with playback resets it to 10.
            /// </summary>
            private int _restartAfterTicks = RESTART_INITIAL_TICKS;
            private const int RESTART_INITIAL_TICKS = 10;
            private const int RESTART_MAX_TICKS = 120;

            /// <summary>
            /// Cancelled in StopInternal, which ends LoopAsync.
            /// </summary>
            private CancellationTokenSource? _cts;
            private Task? _loop;
            private readonly MqttService _mqtt;

            /// <summary>
            /// The folder where VLC's scene filter and the fallback snapshot both write. It is the
            /// shared application-data subfolder, or the temp path if that folder can't be created.
            /// </summary>
            private readonly string _sensorDir;
            /// <summary>
            /// Only files starting with this prefix belong to this stream. This lets several
            /// handles share one folder.
            /// </summary>
            private readonly string _filePrefix;

            // Snapshot-Diffs
            private DateTime _lastWriteUtc;
            /// <summary>
            /// Counts ticks with no fresh snapshot. Every second such tick forces a fallback
            /// snapshot through the player.
            /// </summary>
            private int _noSceneTicks;
            /// <summary>
            /// Grayscale pixels of the last processed snapshot. It is compared only when _prevW and
            /// _prevH match the new frame, and it is cleared on restart so no difference is
            /// computed across a reconnect.
            /// </summary>
            private byte[]? _prevGray;
            private int _prevW, _prevH;
            /// <summary>
            /// Width in pixels requested from both the scene filter and TakeSnapshot. The height
            /// follows the stream's aspect ratio.
            /// </summary>
            private const int SNAPSHOT_WIDTH = 192;
            /// <summary>
            /// Minimum absolute gray-level difference, out of 255, for a sampled pixel to count as
            /// changed.
            /// </summary>
            private const int CHANGE_THRESHOLD_BYTE = 24;
            /// <summary>
            /// Already a fraction (0.3 = 30% of sampled pixels). NormalizeThreshold returns it
            /// unchanged when no percentage is configured.
            /// </summary>
            private const double DEFAULT_CHANGE_PERCENT_TRIGGER = 0.3;

            // Kamerainfos fuer publish
            private string _cameraDisplay = "camera";
            private string _cameraName = "camera";
            private string _cameraIpOrHost = "camera";
            private string _cameraTopicSegment = "camera";
            /// <summary>
            /// Fraction of sampled pixels that must change. Configured percentages are divided by
            /// 100, so 5 becomes 0.05.
            /// </summary>
            private double _changeTriggerFraction = DEFAULT_CHANGE_PERCENT_TRIGGER;
            /// <summary>
            /// Regions in normalized 0–1 coordinates. An empty list means the whole frame is
            /// compared.
            /// </summary>
            private List<WelbeTia.Models.SensorRoi> _sensorRois = new();

            public SensorHandle(LibVLCSharp.Shared.LibVLC libvlc, string rtsp, CameraEntry cam, MqttService mqtt)
            {
                _rtsp = rtsp;
                _mqtt = mqtt;
                _libVlc = libvlc;

                _cameraDisplay = BuildCameraDisplay(cam);
                _cameraName = string.IsNullOrWhiteSpace(cam.Name) ? _cameraDisplay : cam.Name;
                // May perform a blocking DNS lookup. This constructor runs inside ReloadSensors on
                // a thread-pool thread.
                _cameraIpOrHost = TryExtractIpOrHost(_rtsp, cam.Host);
                // The topic segment comes from the name, or from the display fallback when the
                // name is blank.
                _cameraTopicSegment = MakeSafeTopicSegment(_cameraName ?? _cameraDisplay);

                _changeTriggerFraction = NormalizeThreshold(cam.MqttSensorThresholdPercent);
                // Per-camera value first, then the app-wide default, then TCP on.
                _useTcp = cam.UseTcp ?? AppConfigProvider.Current?.DefaultUseTcp ?? true;
                // Falls back the same way, per camera then app default, ending at 600 ms.
                _networkCachingMs = cam.NetworkCachingMs ?? AppConfigProvider.Current?.DefaultNetworkCachingMs ?? 600;
                try
                {
                    // Any exception while building regions leaves an empty list, so the comparison
                    // falls back to the whole frame.
                    _sensorRois = (cam.SensorRois ?? new()).Select(r => WelbeTia.Models.SensorRoi.CreateNormalized(r.X, r.Y, r.Width, r.Height)).ToList();
                }
                catch { _sensorRois = new(); }

                // Temp-Ordner unter AppData
                try
                {
                    // All handles use the same folder. CreateDirectory does nothing if it already
                    // exists.
                    var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CameraViewer");
                    _sensorDir = Path.Combine(baseDir, "SensorSnapshots");
                    Directory.CreateDirectory(_sensorDir);
                }
                catch
                {
                    // Used when the application-data folder can't be created. Snapshots then land
                    // in the temp directory with the same prefix.
                    _sensorDir = Path.GetTempPath();
                }

                // For example, tb_sensor_ followed by 12 lowercase hex characters (the first 6
                // bytes of the SHA-256 of the URL) and an underscore. The same URL always gives
                // the same prefix across runs, which lets CleanupStaleSnapshots match the files.
                _filePrefix = $"tb_sensor_{StableHash(_rtsp)}_";
                // MinValue makes the first snapshot found count as new.
                _lastWriteUtc = DateTime.MinValue;
            }

            // Refresh von Name/Host/Topic/Threshold aus aktuellem CameraEntry 
            // laufende Instanz bleibt aber bestehen
            public void UpdateCameraInfo(CameraEntry cam)
            {
                // Runs on the reload thread while LoopAsync reads these fields. Each field is
                // replaced by a single assignment, so the loop sees either the old or the new
                // value of each.
                _cameraDisplay = BuildCameraDisplay(cam);
                _cameraName = string.IsNullOrWhiteSpace(cam.Name) ? _cameraDisplay : cam.Name;
                _cameraIpOrHost = TryExtractIpOrHost(_rtsp, cam.Host);
                _cameraTopicSegment = MakeSafeTopicSegment(_cameraName ?? _cameraDisplay);
                _changeTriggerFraction = NormalizeThreshold(cam.MqttSensorThresholdPercent);

                try
                {
                    _sensorRois = (cam.SensorRois ?? new()).Select(r => WelbeTia.Models.SensorRoi.CreateNormalized(r.X, r.Y, r.Width, r.Height)).ToList();
                }
                catch { _sensorRois = new(); }
            }

            /// <summary>
            /// Must be called once after construction. If creating the player throws, StopInternal
            /// marks the handle stopped and no loop is left running.
            /// </summary>
            public void Start()
            {
                try
                {
                    _cts = new CancellationTokenSource();
                    lock (_playerSync)
                    {
                        CreatePlayerLocked();
                    }
                    _loop = Task.Run(() => LoopAsync(_cts.Token));
                }
                catch
                {
                    StopInternal();
                }
            }

            /// <summary>
            /// The caller must hold _playerSync. Returns without building anything once the handle
            /// is stopped.
            /// </summary>
            private void CreatePlayerLocked()
            {
                if (_stopped) return;

                _media = new LibVLCSharp.Shared.Media(_libVlc, _rtsp, LibVLCSharp.Shared.FromType.FromLocation);
                _media.AddOption(":no-audio");
                bool decoupled = _useTcp;
                int caching = _networkCachingMs;
                // Clamps caching. For example, 50 becomes 100 and 8000 becomes 5000.
                if (caching < 100) caching = 100;
                if (caching > 5000) caching = 5000;
                if (decoupled)
                {
                    _media.AddOption(":rtsp-tcp");
                }
                _media.AddOption($":network-caching={caching}");
                _media.AddOption($":rtsp-caching={caching}");
                _media.AddOption($":live-caching={caching}");
                _media.AddOption(":file-caching=0");
                _media.AddOption(":avformat-options={fflags=nobuffer|analyzeduration=1000000|probesize=1000000}");
                _media.AddOption(":drop-late-frames");
                _media.AddOption("--no-audio-time-stretch");
                _media.AddOption(":no-video-title-show");
                _media.AddOption(":no-osd");
                _media.AddOption(":intf=dummy");
                _media.AddOption(":vout=dummy");

                // The scene filter writes decoded frames as JPEGs into _sensorDir, named with
                // _filePrefix and scaled to SNAPSHOT_WIDTH. With scene-replace it keeps
                // overwriting one file instead of numbering new ones.
                _media.AddOption(":video-filter=scene");
                _media.AddOption(":scene-format=jpg");
                _media.AddOption(":scene-replace");
                // The Windows path is passed inside an option string, so backslashes are turned
                // into forward slashes.
                _media.AddOption($":scene-path={_sensorDir.Replace("\\", "/")}");
                _media.AddOption($":scene-prefix={_filePrefix}");
                _media.AddOption($":scene-width={SNAPSHOT_WIDTH}");
                _media.AddOption(":scene-time=1");

                _player = new LibVLCSharp.Shared.MediaPlayer(_libVlc);
                // Kein UI, keine Input
                try { _player.Fullscreen = false; } catch { }
                try { _player.EnableKeyInput = false; } catch { }
                try { _player.EnableMouseInput = false; } catch { }

                // Play returns without waiting for the stream. LoopAsync polls IsPlaying to learn
                // whether it started.
                _player.Play(_media);
            }
            // Stream neu starten
            private void RestartPlayer()
            {
                LibVLCSharp.Shared.MediaPlayer? oldPlayer;
                LibVLCSharp.Shared.Media? oldMedia;
                // The old player and media are detached under the lock but stopped and disposed
                // outside it, so a slow Stop does not block StopInternal.
                lock (_playerSync)
                {
                    // After a stop, nothing is swapped or recreated.
                    if (_stopped) return;
                    oldPlayer = _player;
                    _player = null;
                    oldMedia = _media;
                    _media = null;
                }
                try { oldPlayer?.Stop(); } catch { }
                try { oldPlayer?.Dispose(); } catch { }
                try { oldMedia?.Dispose(); } catch { }

                // CreatePlayerLocked checks _stopped again, so a Dispose between the two locks
                // leaves no new player. If creation throws, _player stays null, the loop counts
                // not-playing ticks, and it retries after a longer wait.
                lock (_playerSync)
                {
                    try
                    {
                        CreatePlayerLocked();
                    }
                    catch { }
                }

                // Clears the comparison baseline. The first frame after a reconnect therefore
                // reports zero change rather than a difference against a pre-restart frame.
                _prevGray = null;
                // Logs the tick count from before the caller resets it to zero.
                try { LogService.Add($"VirtualSensor: Stream für '{_cameraName}' neu gestartet (keine Wiedergabe seit {_notPlayingTicks}s)."); } catch { }
            }

            // Hauptschleife auslesen
            // ebaut Stream automatisch wenn nicht sendet
            private async Task LoopAsync(CancellationToken ct)
            {
                try
                {
                    // Gives the stream up to 6 s to start. The result is ignored, and the loop's
                    // own restart logic takes over if it never plays.
                    if (!await WaitForPlayingAsync(TimeSpan.FromSeconds(6), ct).ConfigureAwait(false))
                    {
                        // weiter versuchen
                    }

                    // Each pass waits one second, so ticks and backoff counts are measured in
                    // roughly seconds.
                    while (!ct.IsCancellationRequested)
                    {
                        try
                        {
                            await Task.Delay(1000, ct).ConfigureAwait(false);

                            // Prüfen ob player sendet		
                            bool isPlaying;
                            // _player is read without the lock. A concurrent swap or disposal
                            // reads as not playing through the catch.
                            try { isPlaying = _player?.IsPlaying ?? false; }
                            catch { isPlaying = false; }

                            if (isPlaying)
                            {
                                // Stream läuft 
                                _notPlayingTicks = 0;
                                _restartAfterTicks = RESTART_INITIAL_TICKS;
                            }
                            else
                            {
                                // Ticks hochzählen
                                _notPlayingTicks++;
                                // For example, with _restartAfterTicks at 20, the 20th consecutive
                                // silent second restarts the player, resets the count, and raises
                                // the wait to 40.
                                if (_notPlayingTicks >= _restartAfterTicks)
                                {
                                    RestartPlayer();
                                    _notPlayingTicks = 0;
                                    _restartAfterTicks = Math.Min(RESTART_MAX_TICKS, _restartAfterTicks * 2);
                                    // Skips snapshot processing on the restart tick.
                                    continue;
                                }
                            }

                            // Snapshot path ermitteln
                            string? file = TryGetLatestSceneFile();
                            // With no snapshot file yet, every second tick asks the player for a
                            // fallback snapshot. Meanwhile not-triggered with 0% is published once
                            // per tick.
                            if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
                            {
                                _noSceneTicks++;
                                if (_noSceneTicks >= 2)
                                {
                                    file = TryWriteFallbackSnapshot();
                                    _noSceneTicks = 0;
                                }
                                if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
                                {
                                    // Trigger loeschen
                                    await PublishNotTriggeredAsync(0).ConfigureAwait(false);
                                    continue;
                                }
                            }
                            var fi = new FileInfo(file);
                            // A file no newer than the last processed one means the scene filter
                            // has stalled. The same two-tick fallback applies before the tick is
                            // reported as unchanged.
                            if (fi.LastWriteTimeUtc <= _lastWriteUtc)
                            {
                                // nochmal prüfen
                                _noSceneTicks++;
                                if (_noSceneTicks >= 2)
                                {
                                    var alt = TryWriteFallbackSnapshot();
                                    if (!string.IsNullOrWhiteSpace(alt))
                                    {
                                        file = alt;
                                        fi = new FileInfo(file);
                                    }
                                    _noSceneTicks = 0;
                                }
                                if (fi.LastWriteTimeUtc <= _lastWriteUtc)
                                {
                                    await PublishNotTriggeredAsync(0);
                                    continue;
                                }
                            }

                            // Recorded before decoding. A file that fails to load is not retried
                            // until it is written again, and the exception is absorbed by the
                            // catch below.
                            _lastWriteUtc = fi.LastWriteTimeUtc;

                            // nach grayscale umwandeln
                            var (gray, w, h) = LoadGrayscale(file);
                            // An empty decode publishes nothing for this tick and leaves the
                            // previous frame as the baseline.
                            if (gray == null || gray.Length == 0)
                            {
                                continue;
                            }

                            // Differenz zum letzten frame errechnen
                            double change = 0;
                            // Change stays 0 on the first frame or when the snapshot size differs.
                            // Those ticks publish not-triggered and only set a new baseline.
                            if (_prevGray != null && _prevW == w && _prevH == h)
                            {
                                if (_sensorRois != null && _sensorRois.Count > 0)
                                {
                                    // Differenz nur innerhalb Regionen
                                    change = ComputeChangePercentWithRois(_prevGray, gray, w, h, _sensorRois);
                                }
                                else
                                {
                                    change = ComputeChangePercent(_prevGray, gray, w, h);
                                }
                            }
                            _prevGray = gray;
                            _prevW = w; _prevH = h;

                            // For example, with a threshold of 0.3, a change of 0.35 publishes to
                            // sensor-triggered and 0.25 to sensor-not-triggered.
                            if (change >= _changeTriggerFraction)
                            {
                                // The motion publish is not awaited, so a slow broker does not
                                // delay the next tick. The not-triggered publish is awaited.
                                _ = PublishMotionAsync(change);
                            }
                            else
                            {
                                await PublishNotTriggeredAsync(change);
                            }
                        }
                        catch (OperationCanceledException) { }
                        catch
                        {
                            //fehler ignorieren
                        }
                    }
                }
                catch (OperationCanceledException) { }
                catch { }
            }

            //Player geöffnet warten
            private async Task<bool> WaitForPlayingAsync(TimeSpan timeout, CancellationToken ct)
            {
                // Polls every 100 ms. Cancellation during the delay throws
                // OperationCanceledException, which LoopAsync catches.
                var start = DateTime.UtcNow;
                while (DateTime.UtcNow - start < timeout)
                {
                    if (ct.IsCancellationRequested) return false;
                    if (_player?.IsPlaying == true) return true;
                    await Task.Delay(100, ct).ConfigureAwait(false);
                }
                return _player?.IsPlaying == true;
            }

            // Snapshot als grayscale laden
            private static (byte[]? gray, int W, int H) LoadGrayscale(string path)
            {
                // OnLoad makes BitmapImage read the whole stream during EndInit, so disposing the
                // file stream at the end of the method is safe. Freeze makes the image usable from
                // the loop's thread-pool thread.
                using var fs = File.OpenRead(path);
                var img = new BitmapImage();
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.StreamSource = fs;
                img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                img.EndInit();
                img.Freeze();

                // Converts to 8-bit gray, one byte per pixel.
                var bmpSource = new FormatConvertedBitmap(img, PixelFormats.Gray8, null, 0);
                // Rounds bits up to whole bytes per row. For Gray8 this equals the width, for
                // example 192 bytes for a 192-pixel row, which the change functions rely on.
                int stride = (bmpSource.PixelWidth * bmpSource.Format.BitsPerPixel + 7) / 8;
                int len = stride * bmpSource.PixelHeight;
                var buffer = new byte[len];
                bmpSource.CopyPixels(buffer, stride, 0);
                return (buffer, bmpSource.PixelWidth, bmpSource.PixelHeight);
            }

            /// <summary>
            /// Samples every second pixel in both directions and returns the fraction whose gray
            /// value moved by at least CHANGE_THRESHOLD_BYTE. For a 192×108 frame that is 96×54 =
            /// 5184 samples, so 1556 changed samples give about 0.30.
            /// </summary>
            private static double ComputeChangePercent(byte[] prev, byte[] curr, int w, int h)
            {
                int len = w; // stride = W for Gray8
                long changed = 0;
                long total = 0;
                for (int y = 0; y < h; y += 2)
                {
                    int ry = y * len;
                    for (int x = 0; x < w; x += 2)
                    {
                        int idx = ry + x;
                        int d = curr[idx] - prev[idx];
                        if (d < 0) d = -d;
                        if (d >= CHANGE_THRESHOLD_BYTE) changed++;
                        total++;
                    }
                }
                if (total == 0) return 0;
                return (double)changed / (double)total;
            }

            /// <summary>
            /// Same sampling restricted to each region, with changed and total summed over all
            /// regions. Overlapping regions therefore count shared pixels twice.
            /// </summary>
            private static double ComputeChangePercentWithRois(byte[] prev, byte[] curr, int w, int h, IReadOnlyList<WelbeTia.Models.SensorRoi> rois)
            {
                if (rois == null || rois.Count == 0)
                    return ComputeChangePercent(prev, curr, w, h);

                int len = w; // stride
                long changed = 0;
                long total = 0;
                foreach (var roi in rois)
                {
                    // Region coordinates are clamped to 0–1 and scaled to pixels. For example,
                    // X=0.5, Y=0.25, Width=0.5, Height=0.5 on 192×108 gives x0=96, y0=27, rw=96,
                    // rh=54, covering columns 96–191 and rows 27–80.
                    int x0 = (int)Math.Round(Math.Max(0, Math.Min(1, roi.X)) * w);
                    int y0 = (int)Math.Round(Math.Max(0, Math.Min(1, roi.Y)) * h);
                    // Width is limited to 1−X so the region cannot extend past the right edge.
                    // Height is limited the same way against the bottom.
                    int rw = (int)Math.Round(Math.Max(0, Math.Min(1 - roi.X, roi.Width)) * w);
                    int rh = (int)Math.Round(Math.Max(0, Math.Min(1 - roi.Y, roi.Height)) * h);
                    // Regions that round to zero pixels are skipped. If every region does, total
                    // stays 0 and the result is 0.
                    if (rw <= 0 || rh <= 0) continue;
                    int yEnd = Math.Min(h, y0 + rh);
                    int xEnd = Math.Min(w, x0 + rw);
                    for (int y = y0; y < yEnd; y += 2)
                    {
                        int ry = y * len;
                        for (int x = x0; x < xEnd; x += 2)
                        {
                            int idx = ry + x;
                            int d = curr[idx] - prev[idx];
                            if (d < 0) d = -d;
                            if (d >= CHANGE_THRESHOLD_BYTE) changed++;
                            total++;
                        }
                    }
                }
                if (total == 0) return 0;
                return (double)changed / (double)total;
            }

            private Task PublishNotTriggeredAsync(double change)
            {
                try
                {
                    // The topic is a fixed prefix, the camera's sanitized segment and a suffix.
                    // The payload reads, for example, "Garage | change=12.5%".
                    var topic = $"/talmevik/camera-viewer/{_cameraTopicSegment ?? "camera"}/sensor-not-triggered";
                    // Clamps to 0–1 before converting to a percentage, so the payload always shows
                    // 0.0–100.0.
                    double pct = Math.Max(0, Math.Min(1, change)) * 100.0;
                    var payload = $"{(_cameraName ?? _cameraDisplay)} | change={pct:0.0}%";
                    return _mqtt.PublishAsync(topic, payload ?? "camera");
                }
                catch { return Task.CompletedTask; }
            }

            /// <summary>
            /// Built the same way as PublishNotTriggeredAsync, but with the sensor-triggered
            /// suffix.
            /// </summary>
            private Task PublishMotionAsync(double change)
            {
                try
                {
                    var topic = $"/talmevik/camera-viewer/{_cameraTopicSegment ?? "camera"}/sensor-triggered";
                    double pct = Math.Max(0, Math.Min(1, change)) * 100.0;
                    var payload = $"{(_cameraName ?? _cameraDisplay)} | change={pct:0.0}%";
                    return _mqtt.PublishAsync(topic, payload ?? "camera");
                }
                catch { return Task.CompletedTask; }
            }

            /// <summary>
            /// Picks the most recently written file with this stream's prefix. That can be the
            /// scene filter's output or the fallback snapshot. Unreadable files are skipped, and
            /// any directory error returns null.
            /// </summary>
            private string? TryGetLatestSceneFile()
            {
                try
                {
                    var files = Directory.GetFiles(_sensorDir, _filePrefix + "*.jpg");
                    if (files == null || files.Length == 0) return null;
                    string? latest = null;
                    DateTime latestTime = DateTime.MinValue;
                    foreach (var f in files)
                    {
                        try
                        {
                            var t = File.GetLastWriteTimeUtc(f);
                            if (t > latestTime)
                            {
                                latestTime = t; latest = f;
                            }
                        }
                        catch { }
                    }
                    return latest;
                }
                catch { return null; }
            }

            // Fallback falls snapshots nicht erstellt werden
            private string? TryWriteFallbackSnapshot()
            {
                try
                {
                    // Works on a local copy of the player, so a concurrent restart or stop does
                    // not change the reference midway.
                    var p = _player;
                    if (p == null) return null;
                    // A fixed name, so each fallback overwrites the last. It matches the prefix
                    // pattern, so TryGetLatestSceneFile finds it.
                    var filename = _filePrefix + "fallback.jpg";
                    var outPath = Path.Combine(_sensorDir, filename);
                    bool ok = false;
                    try
                    {
                        // LibVLCSharp v3 TakeSnapshot-Überladung (uint-Parameter, 'string filePath')
                        ok = p.TakeSnapshot(0, outPath, (uint)SNAPSHOT_WIDTH, 0);
                    }
                    catch { ok = false; }
                    // A failed or throwing snapshot yields null. The loop then reports the tick as
                    // unchanged.
                    if (!ok)
                    {
                        return null;
                    }
                    return outPath;
                }
                catch { return null; }
            }

            /// <summary>
            /// Uses the first non-blank value in this order: name, configured host, host part of
            /// the RTSP URL, the raw URL if it doesn't parse, then "camera".
            /// </summary>
            private static string BuildCameraDisplay(CameraEntry cam)
            {
                if (!string.IsNullOrWhiteSpace(cam.Name)) return cam.Name;
                if (!string.IsNullOrWhiteSpace(cam.Host)) return cam.Host;
                if (!string.IsNullOrWhiteSpace(cam.RtspUrl))
                {
                    try { var u = new Uri(cam.RtspUrl); return u.Host; }
                    catch { return cam.RtspUrl; }
                }
                return "camera";
            }

            /// <summary>
            /// Produces a lowercase MQTT topic segment of letters, digits, '-' and '_'. For
            /// example, "Tür #2" becomes "Tuer--2", then "Tuer-2", then "tuer-2". A result with
            /// nothing left becomes "camera".
            /// </summary>
            private static string MakeSafeTopicSegment(string s)
            {
                if (string.IsNullOrWhiteSpace(s)) return "camera";
                // German umlauts and ß are transliterated first so they survive the ASCII filter
                // below as letters rather than dashes.
                s = s.Replace("Ä", "Ae").Replace("Ö", "Oe").Replace("Ü", "Ue")
                     .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss");
                s = new string(s.Select(ch => char.IsWhiteSpace(ch) ? '-' : ch).ToArray());
                var sb = new System.Text.StringBuilder(s.Length);
                foreach (var ch in s)
                {
                    if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9') || ch == '-' || ch == '_')
                        sb.Append(ch);
                    else
                        sb.Append('-');
                }
                var result = sb.ToString();
                while (result.Contains("--")) result = result.Replace("--", "-");
                result = result.Trim('-');
                if (string.IsNullOrWhiteSpace(result)) result = "camera";
                return result.ToLowerInvariant();
            }

            /// <summary>
            /// Prefers the host in the RTSP URL over the configured host. An IP literal is returned
            /// in normalized form. A name is resolved by a blocking DNS lookup to its first IPv4
            /// address, and the name itself is returned if there is none or the lookup fails.
            /// </summary>
            private static string TryExtractIpOrHost(string rtsp, string hostFromCam)
            {
                string host = hostFromCam ?? "";
                try
                {
                    if (Uri.TryCreate(rtsp, UriKind.Absolute, out var u))
                        host = string.IsNullOrWhiteSpace(u.Host) ? host : u.Host;
                }
                catch { }

                if (string.IsNullOrWhiteSpace(host))
                    return "camera";

                try
                {
                    if (System.Net.IPAddress.TryParse(host, out var ip))
                        return ip.ToString();
                    var addrs = System.Net.Dns.GetHostAddresses(host);
                    foreach (var a in addrs)
                    {
                        if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            return a.ToString();
                    }
                }
                catch { }

                return host;
            }

            /// <summary>
            /// Converts a configured percentage to a fraction after clamping to 0–100. For example,
            /// 5 gives 0.05 and 150 gives 1.0, while null returns the default fraction 0.3
            /// unchanged.
            /// </summary>
            private static double NormalizeThreshold(double? percent)
            {
                if (percent is null)
                    return DEFAULT_CHANGE_PERCENT_TRIGGER;
                double p = percent.Value;
                if (p < 0) p = 0;
                if (p > 100) p = 100;
                return p / 100.0;
            }

            public void Dispose()
            {
                StopInternal();
            }

            /// <summary>
            /// Marks the handle stopped and detaches player and media under the lock, then cancels
            /// the loop. Releasing the resources is deferred until the loop task finishes, so the
            /// loop never touches a disposed player or token source.
            /// </summary>
            private void StopInternal()
            {
                LibVLCSharp.Shared.MediaPlayer? p1;
                LibVLCSharp.Shared.Media? p2;
                lock (_playerSync)
                {
                    _stopped = true;
                    p1 = _player;
                    _player = null;
                    p2 = _media;
                    _media = null;
                }

                var ctsLocal = _cts; _cts = null;
                var loopLocal = _loop; _loop = null;

                try { ctsLocal?.Cancel(); } catch { }

                // Stops and disposes the detached player and media and the token source. Each step
                // is guarded so one failure doesn't skip the rest.
                void disposeResources()
                {
                    try { p1?.Stop(); } catch { }
                    try { p1?.Dispose(); } catch { }
                    try { p2?.Dispose(); } catch { }
                    try { ctsLocal?.Dispose(); } catch { }
                }

                if (loopLocal != null)
                {
                    // Runs the cleanup after the loop ends, whether it ended by cancellation or
                    // otherwise. Dispose therefore returns without waiting for it.
                    _ = loopLocal.ContinueWith(_ => disposeResources(), TaskScheduler.Default);
                }
                else
                {
                    // With no loop (Start never ran or failed early), the cleanup still runs, on
                    // the thread pool.
                    _ = Task.Run(disposeResources);
                }
            }
        }
    }
}
