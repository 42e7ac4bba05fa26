/*
 * Lets the user mark sensor areas on a still frame from a camera by dragging rectangles over it,
 * and returns them as fractions of the frame. When the window loads, it captures a snapshot from
 * the camera's stream, falling back to the newest saved sensor snapshot file. Only after that does
 * it turn the camera's existing areas into pixel rectangles, because that conversion needs the
 * image size. Rectangles are kept in image pixels and mapped to screen space on each redraw, and
 * mouse drags are mapped back the same way. OnOk divides each rectangle by the image size to build
 * ResultRois.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Linq;
using WelbeTia.Models;
using WelbeTia.Services;

namespace WelbeTia.Views
{
    public partial class SensorAreaDialog : Window
    {
        /// <summary>
        /// The only record of the kept rectangles; the overlay canvas is cleared and rebuilt from
        /// this list on every redraw.
        /// </summary>
        private readonly List<Rect> _drawnRects = new List<Rect>(); // in image pixel coordinates
        private readonly CameraEntry _camera;
        /// <summary>
        /// Built from the camera's list through CreateNormalized; these are returned as they are
        /// when there is no snapshot or when OnOk fails.
        /// </summary>
        private readonly List<SensorRoi> _initialRois;
        /// <summary>
        /// The rubber-band rectangle of a drag in progress, paired with _dragStart; both are null
        /// when no drag is active.
        /// </summary>
        private Rectangle? _currentRectVis;
        private Point? _dragStart;
        /// <summary>
        /// Read by the caller after the dialog closes with a true result.
        /// </summary>
        public IReadOnlyList<SensorRoi> ResultRois { get; private set; } = Array.Empty<SensorRoi>();
        private BitmapImage? _snapshot;

        public SensorAreaDialog(CameraEntry camera)
        {
            InitializeComponent();
            _camera = camera;
            // A null SensorRois list gives an empty list here rather than an exception.
            _initialRois = (camera.SensorRois ?? new List<SensorRoi>()).Select(r => SensorRoi.CreateNormalized(r.X, r.Y, r.Width, r.Height)).ToList();

            this.Loaded += OnLoaded;
            // Screen positions depend on the host's current size, so the overlay is rebuilt
            // whenever the window is resized.
            this.SizeChanged += (s, e) => RedrawOverlay();
        }

        private async void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // The snapshot has to load first, because ApplyInitialRois needs its pixel size to
            // place the stored areas.
            await LoadSnapshotAsync();
            ApplyInitialRois();
            try
            {
                ImageHost.MouseLeave += OnMouseLeave;
            }
            catch { }
        }

        private async Task LoadSnapshotAsync()
        {
            try
            {
                // The substream URL is preferred; without it the main RTSP URL is used, or an
                // empty string if that is null too.
                var source = string.IsNullOrWhiteSpace(_camera.SubstreamRtspUrl) ? _camera.RtspUrl ?? string.Empty : _camera.SubstreamRtspUrl;
                var prefTcp = true;
                var cachingMs = 600;
                try
                {
                    var app = WelbeTia.Services.AppConfigProvider.Current;
                    // Finds the configured camera whose main or substream URL matches the source,
                    // ignoring case, so that its transport and caching settings are used.
                    var cameraEntry = app?.Cameras?.FirstOrDefault(c => (!string.IsNullOrWhiteSpace(c.RtspUrl) && string.Equals(c.RtspUrl, source, StringComparison.OrdinalIgnoreCase)) || (!string.IsNullOrWhiteSpace(c.SubstreamRtspUrl) && string.Equals(c.SubstreamRtspUrl, source, StringComparison.OrdinalIgnoreCase)));
                    // Falls back to the app-wide default, and then to TCP, when neither the camera
                    // entry nor the config gives a value.
                    prefTcp = cameraEntry?.UseTcp ?? app?.DefaultUseTcp ?? true;
                    cachingMs = cameraEntry?.NetworkCachingMs ?? app?.DefaultNetworkCachingMs ?? 600;
                }
                catch { }

                // Allows the capture 6 seconds before the token cancels it.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(6));
                _snapshot = await SnapshotService.CaptureAsync(source, prefTcp, cachingMs, cts.Token);
                // If the snapshot capture failed, try to load the latest saved sensor snapshot
                if (_snapshot == null)
                {
                    try
                    {
                        _snapshot = TryLoadLatestSensorSnapshot(source);
                    }
                    catch { }
                }
                // A null snapshot leaves the preview blank, and the dialog then keeps the initial
                // areas as they are when OK is pressed.
                PreviewImage.Source = _snapshot;
            }
            catch { }
        }

        private static string GetSensorDir()
        {
            try
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // The folder under the user's roaming application data where saved snapshots are
                // looked for.
                return System.IO.Path.Combine(System.IO.Path.Combine(appData, "CameraViewer"), "SensorSnapshots");
            }
            catch
            {
                // If the path cannot be built, the temp folder is searched instead.
                return System.IO.Path.GetTempPath();
            }
        }

        // Try to locate the most recent sensor snapshot file written by the background generator
        private BitmapImage? TryLoadLatestSensorSnapshot(string rtsp)
        {
            try
            {
                var sensorDir = GetSensorDir();
                // Saved files are matched by the stable hash of the stream URL in their name, so a
                // snapshot written under a different URL string is not found.
                var nameHash = VirtualSensorService.StableHash(rtsp);
                var pattern = $"tb_sensor_{nameHash}_";
                var files = Directory.GetFiles(sensorDir, pattern + "*.jpg");
                if (files == null || files.Length == 0) return null;
                // pick newest by last write time
                string? chosen = null;
                DateTime best = DateTime.MinValue;
                foreach (var f in files)
                {
                    try
                    {
                        // Files whose time cannot be read are skipped; the newest readable one
                        // wins.
                        var t = File.GetLastWriteTimeUtc(f);
                        if (t > best) { best = t; chosen = f; }
                    }
                    catch { }
                }
                if (string.IsNullOrWhiteSpace(chosen)) return null;
                using var stream = File.OpenRead(chosen);
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole stream before it is disposed at the end of the method,
                // and IgnoreImageCache makes sure the current file contents are decoded.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = stream;
                bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bi.EndInit();
                // Freezing makes the bitmap read-only, so it can be used on any thread.
                bi.Freeze();
                return bi;
            }
            catch
            {
                return null;
            }
        }

        private void ApplyInitialRois()
        {
            if (_snapshot == null || _initialRois == null || _initialRois.Count == 0)
            {
                RedrawOverlay();
                return;
            }

            var imgPixelW = _snapshot.PixelWidth;
            var imgPixelH = _snapshot.PixelHeight;
            foreach (var roi in _initialRois)
            {
                // convert normalized to image pixel rect
                var px = new Rect(roi.X * imgPixelW, roi.Y * imgPixelH, roi.Width * imgPixelW, roi.Height * imgPixelH);
                // For example, an area of 0.25, 0.5, 0.5, 0.25 on a 640x480 image becomes the
                // pixel rectangle (160, 240, 320, 120).
                _drawnRects.Add(px);
            }

            RedrawOverlay();
        }

        private void RedrawOverlay()
        {
            // Returns early while the named overlay canvas does not exist.
            if (Overlay == null) return;
            Overlay.Children.Clear();
            foreach (var rect in _drawnRects)
            {
                var rectVis = CreateRectVisual(rect);
                Overlay.Children.Add(rectVis);
            }
        }

        /// <summary>
        /// Builds a translucent green rectangle. Hit testing is off, so mouse input passes through
        /// it to the image host.
        /// </summary>
        private Rectangle CreateRectVisual(Rect rect)
        {
            var pos = ToDisplayRect(rect);
            var rectVis = new Rectangle
            {
                Width = Math.Max(0, pos.Width),
                Height = Math.Max(0, pos.Height),
                Fill = new SolidColorBrush(Color.FromArgb(100, 0, 255, 0)),
                Stroke = new SolidColorBrush(Color.FromArgb(220, 0, 255, 0)),
                StrokeThickness = 2,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(rectVis, pos.X);
            Canvas.SetTop(rectVis, pos.Y);
            return rectVis;
        }

        /// <summary>
        /// The image is shown scaled uniformly to fit the host and centred. For example, a 640x480
        /// image in an 800x400 host has scale 0.833 and a 533x400 display with a 133 px left
        /// margin, so the pixel rectangle (160, 240, 320, 120) is drawn at (267, 200, 267, 100).
        /// </summary>
        private Rect ToDisplayRect(Rect imagePixelRect)
        {
            // Without a snapshot or a laid-out host, the rectangle is returned unscaled.
            if (_snapshot == null || PreviewImage == null || ImageHost == null) return imagePixelRect;

            // Current scale factor used to display image inside host
            double imgPixelW = _snapshot.PixelWidth;
            double imgPixelH = _snapshot.PixelHeight;
            double hostW = ImageHost.ActualWidth;
            double hostH = ImageHost.ActualHeight;
            if (imgPixelW <= 0 || imgPixelH <= 0 || hostW <= 0 || hostH <= 0) return imagePixelRect;

            double uniform = Math.Min(hostW / imgPixelW, hostH / imgPixelH);
            double displayW = imgPixelW * uniform;
            double displayH = imgPixelH * uniform;
            double marginX = (hostW - displayW) / 2.0;
            double marginY = (hostH - displayH) / 2.0;

            double x = marginX + imagePixelRect.X * uniform;
            double y = marginY + imagePixelRect.Y * uniform;
            double w = imagePixelRect.Width * uniform;
            double h = imagePixelRect.Height * uniform;
            return new Rect(x, y, w, h);
        }

        /// <summary>
        /// The inverse of ToDisplayRect: host points lose the margins and are divided by the scale,
        /// then ordered into a rectangle clipped to the image. With the example above, a drag from
        /// (100, 50) to (300, 150) gives x from -40 to 200, and after clipping the result is (0,
        /// 60, 200, 120).
        /// </summary>
        private Rect ToImagePixelRect(Point p1, Point p2)
        {
            // An empty rectangle here fails the size check in OnMouseUp, so nothing is added.
            if (_snapshot == null || PreviewImage == null || ImageHost == null) return default(Rect);
            var imgW = (double)_snapshot.PixelWidth;
            var imgH = (double)_snapshot.PixelHeight;
            var hostW = ImageHost.ActualWidth;
            var hostH = ImageHost.ActualHeight;
            var uniform = Math.Min(hostW / imgW, hostH / imgH);
            var displayW = imgW * uniform;
            var displayH = imgH * uniform;
            var left = (hostW - displayW) / 2.0;
            var top = (hostH - displayH) / 2.0;

            var x1 = (p1.X - left) / uniform;
            var y1 = (p1.Y - top) / uniform;
            var x2 = (p2.X - left) / uniform;
            var y2 = (p2.Y - top) / uniform;

            var ix = Math.Min(x1, x2);
            var iy = Math.Min(y1, y2);
            var iw = Math.Abs(x2 - x1);
            var ih = Math.Abs(y2 - y1);

            // clamp
            if (ix < 0) iw += ix;
            // The part that falls before the image is taken off the width and height before the
            // origin is clamped to 0, so the far edge stays where it was.
            if (iy < 0) ih += iy;
            ix = Math.Max(0, Math.Min(imgW, ix));
            iy = Math.Max(0, Math.Min(imgH, iy));
            // Trims any part that runs past the right or bottom edge of the image.
            if (ix + iw > imgW) iw = imgW - ix;
            if (iy + ih > imgH) ih = imgH - iy;

            return new Rect(ix, iy, Math.Max(0, iw), Math.Max(0, ih));
        }

        private void OnMouseDown(object? sender, MouseButtonEventArgs e)
        {
            try
            {
                // The drag is tracked in host coordinates, and the overlay canvas uses the same
                // coordinates when the rubber band is drawn.
                _dragStart = e.GetPosition(ImageHost);
                _currentRectVis = new Rectangle
                {
                    Fill = new SolidColorBrush(Color.FromArgb(100, 0, 255, 0)),
                    Stroke = new SolidColorBrush(Color.FromArgb(220, 0, 255, 0)),
                    StrokeThickness = 2,
                    IsHitTestVisible = false
                };
                Overlay.Children.Add(_currentRectVis);
                // Mouse capture keeps move and up events coming to the host while the button is
                // held.
                try { ImageHost.CaptureMouse(); } catch { }
            }
            catch { }
        }

        private void OnMouseMove(object? sender, MouseEventArgs e)
        {
            if (_dragStart == null || _currentRectVis == null) return;
            try
            {
                var p = e.GetPosition(ImageHost);
                var rect = new Rect(_dragStart.Value, p);
                // Draw in Canvas coordinates (Canvas placed over host)
                var left = Math.Min(_dragStart.Value.X, p.X);
                var top = Math.Min(_dragStart.Value.Y, p.Y);
                var w = Math.Abs(p.X - _dragStart.Value.X);
                var h = Math.Abs(p.Y - _dragStart.Value.Y);

                if (w < 1 || h < 1)
                {
                    // very small drag; ignore
                    w = Math.Max(0, w);
                    h = Math.Max(0, h);
                }
                // Host coordinates are used directly as canvas positions, so the rubber band
                // follows the pointer unscaled.
                Canvas.SetLeft(_currentRectVis, left);
                Canvas.SetTop(_currentRectVis, top);
                _currentRectVis.Width = w;
                _currentRectVis.Height = h;
            }
            catch { }
        }

        private void OnMouseUp(object? sender, MouseButtonEventArgs e)
        {
            if (_dragStart == null || _currentRectVis == null) return;
            try
            {
                var p = e.GetPosition(ImageHost);
                // Convert to image pixels
                var imgRect = ToImagePixelRect(_dragStart.Value, p);
                // A rectangle under 4 image pixels in either dimension is treated as a click or
                // slip and is dropped.
                if (imgRect.Width >= 4 && imgRect.Height >= 4)
                {
                    _drawnRects.Add(imgRect);
                }
                else
                {
                    // remove tiny visual
                    Overlay.Children.Remove(_currentRectVis);
                }
                _currentRectVis = null;
                _dragStart = null;
                try { ImageHost.ReleaseMouseCapture(); } catch { }
                // Rebuilding the overlay replaces the rubber band with a visual built from the
                // clipped pixel rectangle, so a kept rectangle snaps into the image bounds.
                RedrawOverlay();
            }
            catch { }
        }

        private void OnMouseLeave(object? sender, MouseEventArgs e)
        {
            try
            {
                // Leaving the host during a drag throws it away and keeps nothing, unlike a
                // mouse-up.
                if (_dragStart != null)
                {
                    // cancel current drag to avoid sticking
                    if (_currentRectVis != null)
                    {
                        try { Overlay.Children.Remove(_currentRectVis); } catch { }
                    }
                    _currentRectVis = null;
                    _dragStart = null;
                    try { ImageHost.ReleaseMouseCapture(); } catch { }
                }
            }
            catch { }
        }

        private void OnSelectFull(object? sender, RoutedEventArgs e)
        {
            try
            {
                _drawnRects.Clear();
                if (_snapshot != null)
                {
                    // Replaces all drawn areas with one rectangle covering the whole image; this
                    // becomes the single area (0, 0, 1, 1) on OK, not an empty list.
                    _drawnRects.Add(new Rect(0, 0, _snapshot.PixelWidth, _snapshot.PixelHeight));
                }
                RedrawOverlay();
            }
            catch { }
        }

        private void OnClear(object? sender, RoutedEventArgs e)
        {
            // Drawn areas only; the initial areas are untouched and still come back if OK later
            // takes the no-snapshot or error path.
            _drawnRects.Clear();
            RedrawOverlay();
        }

        private void OnOk(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Pixel rectangles cannot be turned into fractions without the image size, so the
                // areas the dialog started with are kept.
                if (_snapshot == null)
                {
                    // no snapshot; return original ROIs unchanged
                    ResultRois = _initialRois.ToList();
                    DialogResult = true;
                    Close();
                    return;
                }

                if (_drawnRects.Count == 0)
                {
                    // empty -> interpret as full frame
                    ResultRois = Array.Empty<SensorRoi>();
                    DialogResult = true;
                    Close();
                    return;
                }

                var imgW = (double)_snapshot.PixelWidth;
                var imgH = (double)_snapshot.PixelHeight;
                var rois = new List<SensorRoi>();
                foreach (var r in _drawnRects)
                {
                    // Dividing by the pixel size gives fractions, e.g. 160 / 640 = 0.25.
                    double x = r.X / imgW;
                    double y = r.Y / imgH;
                    double w = r.Width / imgW;
                    double h = r.Height / imgH;
                    rois.Add(SensorRoi.CreateNormalized(x, y, w, h));
                }

                ResultRois = rois;
            }
            catch
            {
                // Any failure while converting returns the areas the dialog started with rather
                // than a partial list.
                ResultRois = _initialRois.ToList();
            }
            // Each path through OnOk ends with a true dialog result.
            DialogResult = true;
            Close();
        }
    }
}
