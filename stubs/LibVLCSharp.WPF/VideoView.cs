// Stand-in for LibVLCSharp.WPF (not served by the NuGet registry here): a VideoView that hands a native
// child window to its MediaPlayer, so LibVLC draws the video into it.
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF
{
    /// <summary>Shows the video of <see cref="MediaPlayer"/>; shows nothing while it has no player or its Opacity is 0.</summary>
    public class VideoView : HwndHost
    {
        public static readonly DependencyProperty MediaPlayerProperty = DependencyProperty.Register(
            nameof(MediaPlayer), typeof(MediaPlayer), typeof(VideoView),
            new PropertyMetadata(null, (d, e) => ((VideoView)d).OnMediaPlayerChanged(e.OldValue as MediaPlayer)));

        private IntPtr _hwnd;

        static VideoView()
        {
            OpacityProperty.OverrideMetadata(typeof(VideoView), new UIPropertyMetadata(1.0, (d, _) => ((VideoView)d).UpdateShown()));
        }

        public MediaPlayer? MediaPlayer
        {
            get => (MediaPlayer?)GetValue(MediaPlayerProperty);
            set => SetValue(MediaPlayerProperty, value);
        }

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            _hwnd = CreateWindowEx(0, "static", string.Empty, WS_CHILD | WS_CLIPCHILDREN, 0, 0, 0, 0,
                hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            OnMediaPlayerChanged(null);
            return new HandleRef(this, _hwnd);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            if (MediaPlayer != null && MediaPlayer.Hwnd == hwnd.Handle) MediaPlayer.Hwnd = IntPtr.Zero;
            DestroyWindow(hwnd.Handle);
            _hwnd = IntPtr.Zero;
        }

        private void OnMediaPlayerChanged(MediaPlayer? old)
        {
            if (_hwnd == IntPtr.Zero) return;
            // A player handed on to another view keeps that view's window.
            if (old != null && old.Hwnd == _hwnd) old.Hwnd = IntPtr.Zero;
            if (MediaPlayer != null) MediaPlayer.Hwnd = _hwnd;
            UpdateShown();
        }

        private void UpdateShown()
        {
            if (_hwnd != IntPtr.Zero) ShowWindow(_hwnd, MediaPlayer != null && Opacity > 0 ? SW_SHOW : SW_HIDE);
        }

        private const int WS_CHILD = 0x40000000;
        private const int WS_CLIPCHILDREN = 0x02000000;
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
            int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hwnd, int command);
    }
}
