/*
 * Tests the RecordingService singleton, using a short local MPEG-TS clip as the stream.
 * MakeClipAsync writes a tiny BMP and has LibVLC transcode it into a clip of a chosen length.
 * Setup points AppConfigProvider at a fresh recordings folder and queues RecordingStateChanged
 * events. Each test unsubscribes its handler in finally, because the singleton outlives the test.
 * The cases check that a recording starts, ends when its source ends, is named after the camera,
 * and can be stopped singly or all at once.
 */
using System.Collections.Concurrent;
using LibVLCSharp.Shared;
using WelbeTia.Models;
using WelbeTia.Services;

namespace WelbeTia.Tests;

// Job 7: recording a camera or a whole category. The "camera" is a local MPEG-TS clip that LibVLC makes.
public class RecordingServiceTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    // A 16x16 blue 24-bit BMP, turned by LibVLC into an MPEG-2 clip of the given length.
    private static async Task<string> MakeClipAsync(string dir, int seconds)
    {
        var image = Path.Combine(dir, "frame.bmp");
        // Three bytes per pixel give 16 * 16 * 3 = 768 bytes, and a row of 48 bytes is already a
        // multiple of 4, so no row padding is needed.
        const int side = 16, pixelBytes = side * side * 3;
        using (var w = new BinaryWriter(File.Create(image)))
        {
            // File header: the "BM" signature, total size 54 + 768, a reserved zero and the pixel
            // offset of 54, which is the 14-byte file header plus the 40-byte info header.
            w.Write((byte)'B'); w.Write((byte)'M'); w.Write(54 + pixelBytes); w.Write(0); w.Write(54);
            // Info header: its own size of 40, width, height, one plane and 24 bits per pixel.
            w.Write(40); w.Write(side); w.Write(side); w.Write((short)1); w.Write((short)24);
            // No compression, the pixel data size, a horizontal and vertical resolution, and zero
            // palette counts.
            w.Write(0); w.Write(pixelBytes); w.Write(2835); w.Write(2835); w.Write(0); w.Write(0);
            // BMP stores each pixel as blue, green, red, so 200, 0, 0 is a blue pixel.
            for (int i = 0; i < side * side; i++) { w.Write((byte)200); w.Write((byte)0); w.Write((byte)0); }
        }

        var clip = Path.Combine(dir, "clip.ts");
        using var media = new Media(VlcProvider.Instance, image, FromType.FromPath);
        // The still image plays for the given number of seconds and then the media ends, which
        // also ends the transcode.
        media.AddOption($":image-duration={seconds}");
        // The doubled braces are escapes in the interpolated string, producing the literal braces
        // of the sout chain: MPEG-2 at 10 fps, muxed as TS into the clip file.
        media.AddOption($":sout=#transcode{{vcodec=mp2v,vb=200,fps=10}}:std{{access=file,mux=ts,dst=\"{clip}\"}}");
        using var player = new MediaPlayer(media);
        var ended = new TaskCompletionSource();
        player.EndReached += (_, _) => ended.TrySetResult();
        // TrySet lets whichever event fires first decide the outcome and ignores the other.
        player.EncounteredError += (_, _) => ended.TrySetException(new InvalidOperationException("clip not made"));
        player.Play();
        await ended.Task.WaitAsync(Wait);
        Assert.True(new FileInfo(clip).Length > 0);
        // The clip is returned as a file URI, which then serves as the stream address passed to
        // TryStart.
        return new Uri(clip).AbsoluteUri;
    }

    private static (string Folder, BlockingCollection<(string, bool)> Events, Action<string, bool> Handler) Setup()
    {
        var folder = Path.Combine(TestPaths.NewTempDir(), "recordings");
        // The recording folder comes from the static configuration. The last test shows that a
        // configuration without a folder stops TryStart.
        AppConfigProvider.Current = new AppConfig { RecordingBaseDirectory = folder };
        var events = new BlockingCollection<(string, bool)>();
        Action<string, bool> handler = (rtsp, active) => events.Add((rtsp, active));
        RecordingService.Instance.RecordingStateChanged += handler;
        return (folder, events, handler);
    }

    private static void AwaitEvent(BlockingCollection<(string, bool)> events, string rtsp, bool active)
    {
        Assert.True(events.TryTake(out var e, Wait), $"no recording event for {rtsp}");
        Assert.Equal((rtsp, active), e);
    }

    [Fact]
    public async Task RecordsTheStreamIntoTheFolder_UntilItEnds()
    {
        var (folder, events, handler) = Setup();
        try
        {
            var clip = await MakeClipAsync(TestPaths.NewTempDir(), 2);

            Assert.True(RecordingService.Instance.TryStart(clip, "Room 1: Cam/1"));
            // The upper-cased address checks that IsRecording matches addresses regardless of
            // case.
            Assert.True(RecordingService.Instance.IsRecording(clip.ToUpperInvariant()));
            AwaitEvent(events, clip, true);

            // The 2-second clip runs out on its own, so a false event arrives without any Stop
            // call.
            AwaitEvent(events, clip, false); // the clip ended by itself
            Assert.False(RecordingService.Instance.IsRecording(clip));
            var file = Assert.Single(Directory.GetFiles(folder));
            // The name "Room 1: Cam/1" has its colon and slash turned into underscores, and more
            // text follows the prefix.
            Assert.StartsWith("Room 1_ Cam_1_", Path.GetFileName(file));
            Assert.True(new FileInfo(file).Length > 0);
        }
        finally
        {
            RecordingService.Instance.RecordingStateChanged -= handler;
        }
    }

    [Fact]
    public async Task Stop_AndStopAll_EndRecordings()
    {
        var (folder, events, handler) = Setup();
        try
        {
            var dir = TestPaths.NewTempDir();
            // A 20-second clip keeps all three recordings running until they are stopped.
            var first = await MakeClipAsync(dir, 20);
            // Copies of the same clip give three distinct addresses for the service to track.
            var second = first.Replace("clip.ts", "clip2.ts");
            File.Copy(new Uri(first).LocalPath, new Uri(second).LocalPath);
            var third = first.Replace("clip.ts", "clip3.ts");
            File.Copy(new Uri(first).LocalPath, new Uri(third).LocalPath);

            foreach (var clip in new[] { first, second, third })
            {
                Assert.True(RecordingService.Instance.TryStart(clip, "cam"));
                AwaitEvent(events, clip, true);
            }

            RecordingService.Instance.Stop(first);
            AwaitEvent(events, first, false);
            Assert.False(RecordingService.Instance.IsRecording(first));
            Assert.True(RecordingService.Instance.IsRecording(second));

            RecordingService.Instance.StopAll(TimeSpan.FromSeconds(5));
            Assert.False(RecordingService.Instance.IsRecording(second));
            Assert.False(RecordingService.Instance.IsRecording(third));
            // The start events and first's stop event were already taken, so exactly the two stop
            // events from StopAll remain.
            Assert.Equal(2, events.Count);
        }
        finally
        {
            RecordingService.Instance.RecordingStateChanged -= handler;
        }
    }

    [Fact]
    public void WithoutFolder_TryStartFails_AndRecordsNothing()
    {
        // A bare AppConfig has no recording folder set.
        AppConfigProvider.Current = new AppConfig();
        Assert.False(RecordingService.Instance.TryStart("rtsp://127.0.0.1:1/none", "cam"));
        Assert.False(RecordingService.Instance.IsRecording("rtsp://127.0.0.1:1/none"));
    }
}
