/*
 * Grabs one frame by playing the stream into a dummy video output with VLC's scene filter, which
 * writes frames as PNG files into a private temporary folder, then polling that folder until a
 * readable file appears. The first PNG that loads becomes a frozen BitmapImage; cancellation ends
 * the wait with null, and the player and folder are torn down either way.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using LibVLCSharp.Shared;

namespace WelbeTia.Services
{
    /// <summary>Takes one frame of a stream for the sensor-area editor, without opening a window.</summary>
    public static class SnapshotService
    {
        public static async Task<BitmapImage?> CaptureAsync(string rtsp, bool preferTcp, int cachingMs, CancellationToken ct)
        {
            // A new folder per call keeps concurrent captures from reading each other's files.
            var dir = Path.Combine(Path.GetTempPath(), "CameraViewer-snapshot-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var media = new Media(VlcProvider.Instance, rtsp, FromType.FromLocation);
            var player = new MediaPlayer(media);
            try
            {
                media.AddOption(":no-audio");
                if (preferTcp) media.AddOption(":rtsp-tcp");
                media.AddOption($":network-caching={cachingMs}");
                media.AddOption(":vout=dummy");
                media.AddOption(":video-filter=scene");
                media.AddOption(":scene-format=png");
                media.AddOption(":scene-replace");
                media.AddOption($":scene-path={dir.Replace("\\", "/")}");
                media.AddOption(":scene-prefix=snapshot");
                media.AddOption(":scene-ratio=1");
                player.Play();

                // There is no timeout of its own: the caller's token is what bounds the wait.
                while (!ct.IsCancellationRequested)
                {
                    try { await Task.Delay(200, ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
                    var file = Directory.GetFiles(dir, "snapshot*.png").FirstOrDefault();
                    if (file == null) continue;
                    try
                    {
                        var image = new BitmapImage();
                        image.BeginInit();
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        // Reading the bytes first and loading with OnLoad leaves the file
                        // unlocked; Freeze lets any thread, including the UI thread, use the
                        // image.
                        image.StreamSource = new MemoryStream(File.ReadAllBytes(file));
                        image.EndInit();
                        image.Freeze();
                        return image;
                    }
                    catch { /* the frame is still being written: try again */ }
                }
                return null;
            }
            finally
            {
                // Runs on the thread pool because stopping LibVLC can block; the whole temporary
                // folder is deleted with it.
                await Task.Run(() =>
                {
                    try { player.Stop(); } catch { }
                    player.Dispose();
                    media.Dispose();
                    try { Directory.Delete(dir, true); } catch { }
                }).ConfigureAwait(false);
            }
        }
    }
}
