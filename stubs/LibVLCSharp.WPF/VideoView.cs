// Stand-in for LibVLCSharp.WPF (not served by the NuGet registry here): a VideoView that is an ordinary WPF
// element with no native window. It asks its player's LibVLC for 32-bit BGRA frames through the video
// callbacks and draws each frame itself, letterboxed, in whichever view holds that player at that moment.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace LibVLCSharp.WPF
{
    /// <summary>Draws the video of <see cref="MediaPlayer"/>; draws nothing while it has no player.</summary>
    public class VideoView : FrameworkElement
    {
        public static readonly DependencyProperty MediaPlayerProperty = DependencyProperty.Register(
            nameof(MediaPlayer), typeof(MediaPlayer), typeof(VideoView),
            new PropertyMetadata(null, (d, e) => ((VideoView)d).OnMediaPlayerChanged((MediaPlayer?)e.OldValue, (MediaPlayer?)e.NewValue)));

        // One frame buffer per player, set up when a view first gets that player and kept while it lives.
        private static readonly ConditionalWeakTable<MediaPlayer, Frames> PlayerFrames = new();

        private WriteableBitmap? _bitmap;

        public MediaPlayer? MediaPlayer
        {
            get => (MediaPlayer?)GetValue(MediaPlayerProperty);
            set => SetValue(MediaPlayerProperty, value);
        }

        private void OnMediaPlayerChanged(MediaPlayer? old, MediaPlayer? player)
        {
            if (old != null && PlayerFrames.TryGetValue(old, out var oldFrames) && oldFrames.View == this) oldFrames.View = null;
            if (player != null) PlayerFrames.GetValue(player, p => new Frames(p)).View = this;
            _bitmap = null;
            InvalidateVisual();
        }

        private void Show(Frames frames)
        {
            lock (frames)
            {
                if (frames.View != this || frames.Buffer == IntPtr.Zero) return;
                if (_bitmap == null || _bitmap.PixelWidth != frames.Width || _bitmap.PixelHeight != frames.Height)
                {
                    _bitmap = new WriteableBitmap(frames.Width, frames.Height, 96, 96, PixelFormats.Bgr32, null);
                    InvalidateVisual();
                }
                _bitmap.WritePixels(new Int32Rect(0, 0, frames.Width, frames.Height), frames.Buffer, frames.Pitch * frames.Height, frames.Pitch);
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (_bitmap == null) return;
            double scale = Math.Min(ActualWidth / _bitmap.PixelWidth, ActualHeight / _bitmap.PixelHeight);
            double width = _bitmap.PixelWidth * scale, height = _bitmap.PixelHeight * scale;
            dc.DrawRectangle(Brushes.Black, null, new Rect(RenderSize));
            dc.DrawImage(_bitmap, new Rect((ActualWidth - width) / 2, (ActualHeight - height) / 2, width, height));
        }

        private sealed unsafe class Frames
        {
            public VideoView? View; // the view that holds the player now
            public IntPtr Buffer;
            public int Width, Height, Pitch;
            private int _queued; // a frame waits on the view's dispatcher

            public Frames(MediaPlayer player)
            {
                player.SetVideoFormatCallbacks(Format, Cleanup);
                player.SetVideoCallbacks(Lock, null, Display);
            }

            private uint Format(ref IntPtr opaque, IntPtr chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines)
            {
                Marshal.Copy(Encoding.ASCII.GetBytes("RV32"), 0, chroma, 4);
                lock (this)
                {
                    Width = (int)width;
                    Height = (int)height;
                    Pitch = (Width * 4 + 31) & ~31;
                    Buffer = (IntPtr)NativeMemory.AlignedAlloc((nuint)(Pitch * Height), 32);
                }
                pitches = (uint)Pitch;
                lines = height;
                return 1;
            }

            private void Cleanup(ref IntPtr opaque)
            {
                lock (this)
                {
                    NativeMemory.AlignedFree((void*)Buffer);
                    Buffer = IntPtr.Zero;
                }
            }

            private IntPtr Lock(IntPtr opaque, IntPtr planes)
            {
                Marshal.WriteIntPtr(planes, Buffer);
                return IntPtr.Zero;
            }

            private void Display(IntPtr opaque, IntPtr picture)
            {
                var view = View;
                if (view == null || Interlocked.Exchange(ref _queued, 1) == 1) return;
                view.Dispatcher.InvokeAsync(() => { _queued = 0; view.Show(this); });
            }
        }
    }
}
