/*
 * Keeps at most one recording per RTSP URL, each a LibVLC player whose stream output copies the
 * stream into a timestamped .ts file in the configured folder. The active dictionary decides what
 * is recording: TryStart adds an entry, and StopCore, reached from Stop, StopAll, stream end or
 * error, removes it and disposes the player off the calling thread. Each successful add and each
 * removal raises RecordingStateChanged.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LibVLCSharp.Shared;

namespace WelbeTia.Services
{
    /// <summary>
    /// Records camera streams without re-encoding into MPEG-TS files under
    /// <see cref="Models.AppConfig.RecordingBaseDirectory"/>. Streams are told apart case-insensitively.
    /// </summary>
    public sealed class RecordingService
    {
        private static readonly Lazy<RecordingService> _lazy = new(() => new RecordingService());
        public static RecordingService Instance => _lazy.Value;

        /// <summary>
        /// Runs of these characters collapse into one underscore in SafeFileName: Cam:1 becomes
        /// Cam_1 and a??b becomes a_b.
        /// </summary>
        private static readonly char[] UnsafeFileNameChars = Path.GetInvalidFileNameChars().Concat(":*?\"<>|\\/").ToArray();

        private readonly ConcurrentDictionary<string, Recording> _active = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>(rtsp, active): raised on every start and stop, also when the stream ends or fails by itself.</summary>
        public event Action<string, bool>? RecordingStateChanged;

        public bool IsRecording(string rtsp) => _active.ContainsKey(rtsp);

        /// <summary>Starts recording <paramref name="rtsp"/>; false when no recording folder is set or it cannot be created.</summary>
        public bool TryStart(string rtsp, string baseName)
        {
            if (string.IsNullOrWhiteSpace(rtsp)) return false;
            // Starting a URL that is already recording counts as success.
            if (IsRecording(rtsp)) return true;

            var config = AppConfigProvider.Current;
            var folder = config.RecordingBaseDirectory;
            if (string.IsNullOrWhiteSpace(folder)) return false;
            try { Directory.CreateDirectory(folder); }
            catch (Exception ex)
            {
                LogService.Add($"Recording: folder '{folder}' cannot be created: {ex.Message}");
                return false;
            }

            // Example: baseName Gate/East gives Gate_East_ followed by the local date and time,
            // then .ts.
            var file = Path.Combine(folder, $"{SafeFileName(baseName)}_{DateTime.Now:yyyyMMdd_HHmmss}.ts");
            var cam = config.Cameras.FirstOrDefault(c =>
                string.Equals(c.RtspUrl, rtsp, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.SubstreamRtspUrl, rtsp, StringComparison.OrdinalIgnoreCase));

            var media = new Media(VlcProvider.Instance, rtsp, FromType.FromLocation);
            // Precedence is camera, then AppConfig default, then a fixed fallback: TCP on, 600 ms
            // caching.
            if (cam?.UseTcp ?? config.DefaultUseTcp ?? true) media.AddOption(":rtsp-tcp");
            media.AddOption($":network-caching={cam?.NetworkCachingMs ?? config.DefaultNetworkCachingMs ?? 600}");
            media.AddOption($":sout=#std{{access=file,mux=ts,dst=\"{file.Replace("\\", "/")}\"}}");

            var recording = new Recording(new MediaPlayer(media), media);
            // Another thread may have started the same URL since the IsRecording check; the later
            // one discards its own player and still reports success.
            if (!_active.TryAdd(rtsp, recording))
            {
                recording.Dispose();
                return true;
            }

            // The stream ended or failed by itself. LibVLC must not be stopped from its own event thread.
            recording.Player.EndReached += (_, _) => Task.Run(() => StopCore(rtsp, recording));
            recording.Player.EncounteredError += (_, _) => Task.Run(() => StopCore(rtsp, recording));

            // Listeners see active before Play runs; if Play fails, StopCore removes the entry and
            // raises inactive.
            RaiseStateChanged(rtsp, true);
            if (!recording.Player.Play())
            {
                StopCore(rtsp, recording);
                return false;
            }
            LogService.Add($"Recording started: {file}");
            return true;
        }

        public void Stop(string rtsp)
        {
            if (_active.TryGetValue(rtsp, out var recording)) StopCore(rtsp, recording);
        }

        /// <summary>Stops every recording, waiting at most <paramref name="timeout"/> for the files to be closed.</summary>
        public void StopAll(TimeSpan timeout)
        {
            var stopping = _active.ToArray().Select(kv => StopCore(kv.Key, kv.Value)).ToArray();
            // Recordings still closing after the timeout keep disposing in the background.
            try { Task.WaitAll(stopping, timeout); } catch { }
        }

        private Task StopCore(string rtsp, Recording recording)
        {
            // Removes the entry only while it still maps to this exact recording, so a second stop
            // is a no-op and a late end event of an old recording cannot stop a newer one on the
            // same URL.
            if (!_active.TryRemove(new(rtsp, recording))) return Task.CompletedTask;
            RaiseStateChanged(rtsp, false);
            // Disposal runs on the thread pool rather than the caller's thread; StopAll waits on
            // the returned task.
            return Task.Run(recording.Dispose);
        }

        private void RaiseStateChanged(string rtsp, bool active)
        {
            try { RecordingStateChanged?.Invoke(rtsp, active); } catch { }
        }

        private static string SafeFileName(string baseName)
        {
            var safe = string.Join("_", (baseName ?? string.Empty).Split(UnsafeFileNameChars, StringSplitOptions.RemoveEmptyEntries)).Trim();
            // An empty name, or one made only of unsafe characters, becomes camera.
            return safe.Length == 0 ? "camera" : safe;
        }

        private sealed record Recording(MediaPlayer Player, Media Media) : IDisposable
        {
            public void Dispose()
            {
                try { Player.Stop(); } catch { }
                Player.Dispose();
                Media.Dispose();
            }
        }
    }
}
