/*
 * Shows one category as a tile with its name, a thumbnail and a record button, kept current from
 * two sources: PropertyChanged on the bound CategoryEntry and RecordingStateChanged from the
 * recording service. Those feed Refresh and UpdateRecordIcon. Refresh also copies an image kept
 * outside the per-user images folder into that folder and points the model at the copy. Recording
 * state is recomputed by scanning the main window view model's SavedCameras for cameras assigned
 * to the category. Subscriptions are added on Loaded or when Category changes, and removed on
 * Unloaded. The open, settings and delete handlers raise bubbling routed events.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MaterialDesignThemes.Wpf;
using WelbeTia.Models;
using WelbeTia.Services;
using WelbeTia.ViewModels;
using System.IO;

namespace WelbeTia.Controls
{
    public partial class CategoryTile : UserControl
    {
        /// <summary>
        /// The CategoryEntry that currently has OnCategoryPropertyChanged attached, or null when
        /// nothing is hooked. Every path that subscribes first checks or clears this field, so one
        /// entry is never hooked twice.
        /// </summary>
        private INotifyPropertyChanged? _subscribedCategory;

        public CategoryTile()
        {
            InitializeComponent();
            // Subscriptions are made on Loaded and dropped on Unloaded, so the recording service
            // and the model keep no handler pointing at a tile that has left the tree.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Assigning Category through binding or code runs OnCategoryChanged. That callback moves
        /// the PropertyChanged subscription to the new value and refreshes the tile.
        /// </summary>
        public static readonly DependencyProperty CategoryProperty =
            DependencyProperty.Register(nameof(Category), typeof(CategoryEntry), typeof(CategoryTile), new PropertyMetadata(null, OnCategoryChanged));

        public CategoryEntry Category
        {
            get => (CategoryEntry)GetValue(CategoryProperty);
            set => SetValue(CategoryProperty, value);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Subscribe to CategoryEntry property changes if not already subscribed.
            try
            {
                // OnCategoryChanged may already have subscribed before the tile loaded. Unloaded
                // clears the field, so this hooks the entry only after a reload or when nothing is
                // hooked yet.
                if (_subscribedCategory == null && Category is INotifyPropertyChanged inpc)
                {
                    _subscribedCategory = inpc;
                    inpc.PropertyChanged += OnCategoryPropertyChanged;
                }
            }
            catch { }

            try
            {
                // Removing the handler first keeps it attached at most once, even when Loaded
                // fires several times without an Unloaded in between.
                RecordingService.Instance.RecordingStateChanged -= OnRecordingStateChanged;
                RecordingService.Instance.RecordingStateChanged += OnRecordingStateChanged;
            }
            catch { }

            Refresh();
        }

        /// <summary>
        /// The URL and flag are ignored: any change triggers a full recount for this tile's
        /// category, because the icon shows the combined state of all its cameras.
        /// </summary>
        private void OnRecordingStateChanged(string rtsp, bool active)
        {
            try
            {
                // BeginInvoke queues the update on this tile's dispatcher, so the icon is touched
                // on the UI thread whichever thread raised the event.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { UpdateRecordIcon(); } catch { }
                }));
            }
            catch { }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            try { RecordingService.Instance.RecordingStateChanged -= OnRecordingStateChanged; }
            catch { }

            try
            {
                // Clearing the field lets the next Loaded subscribe again if the tile is put back
                // into the tree.
                if (_subscribedCategory != null)
                {
                    _subscribedCategory.PropertyChanged -= OnCategoryPropertyChanged;
                    _subscribedCategory = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Static callback for the Category dependency property. It casts back to the tile because
        /// WPF passes only the DependencyObject.
        /// </summary>
        private static void OnCategoryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not CategoryTile tile) return;

            try
            {
                // Unsubscribe from old category
                if (tile._subscribedCategory != null)
                {
                    // This detaches the stored entry rather than e.OldValue. The two match because
                    // the field is only ever set from the current Category.
                    tile._subscribedCategory.PropertyChanged -= tile.OnCategoryPropertyChanged;
                    tile._subscribedCategory = null;
                }

                // Subscribe to new category
                if (e.NewValue is INotifyPropertyChanged inpc)
                {
                    tile._subscribedCategory = inpc;
                    inpc.PropertyChanged += tile.OnCategoryPropertyChanged;
                }
            }
            catch { }

            // Refresh runs even when the new value is null. That clears the name, shows the
            // placeholder and turns the record icon gray.
            tile.Refresh();
        }

        /// <summary>
        /// Fills the name and thumbnail from Category. As a side effect it relocates an image file
        /// that lives outside the app images folder. The finally block still updates the record
        /// icon when an earlier step throws.
        /// </summary>
        private void Refresh()
        {
            try
            {
                CategoryNameText.Text = Category?.Name ?? string.Empty;
                var path = Category?.ImagePath;
                // Ensure images are stored locally under %AppData%\CameraViewer\images
                try
                {
                    var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    var targetDir = Path.Combine(Path.Combine(appData, "CameraViewer"), "images");
                    // CreateDirectory does nothing when the folder already exists, so it can run
                    // on every refresh.
                    Directory.CreateDirectory(targetDir);

                    if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    {
                        var src = path;
                        // Case-insensitive prefix test, matching Windows path rules. A file
                        // already under the images folder is used in place and never copied again.
                        var inTarget = src.StartsWith(targetDir, StringComparison.OrdinalIgnoreCase);
                        var legacyDir = Path.Combine(appData, "WelbeTia", "images");
                        // Files in the older per-app images folder are copied like any outside
                        // file and then deleted below.
                        var inLegacy = src.StartsWith(legacyDir, StringComparison.OrdinalIgnoreCase);
                        if (!inTarget)
                        {
                            var ext = Path.GetExtension(src);
                            if (string.IsNullOrWhiteSpace(ext)) ext = ".png";
                            // The copy is named after the category, not after the source file.
                            // Example: category "Front Door" with source C:\pics\a.jpg gives
                            // Front_Door.jpg. Spaces and invalid file-name characters become
                            // underscores, and an empty name falls back to image.
                            var baseName = Category?.Name ?? "image";
                            // sanitize
                            baseName = new string(baseName.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray()).Replace(' ', '_');
                            if (string.IsNullOrWhiteSpace(baseName)) baseName = "image";
                            var dest = Path.Combine(targetDir, baseName + ext);
                            int n = 1;
                            // Picks the first free name by appending _1, _2 and so on, for example
                            // Front_Door.jpg, then Front_Door_1.jpg. After 1000 tries the loop
                            // stops on Front_Door_1000 even if that file exists. File.Copy without
                            // overwrite then throws into the catch, and the old path stays in use.
                            while (File.Exists(dest)) { dest = Path.Combine(targetDir, baseName + "_" + n + ext); n++; if (n > 1000) break; }
                            try
                            {
                                // Ensure copy doesn't throw if already identical
                                if (!string.Equals(Path.GetFullPath(src), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                                {
                                    File.Copy(src, dest, overwrite: false);
                                }
                                path = dest;
                                // Update model to local
                                if (Category != null) Category.ImagePath = dest;
                                // Remove legacy copies to prevent orphan references on other PCs
                                if (inLegacy)
                                {
                                    // Reached only after a successful copy, since an exception in
                                    // File.Copy jumps past this to the catch.
                                    try { File.Delete(src); } catch { }
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
                // Try to load thumbnail as BitmapImage to control caching and decoding
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    try
                    {
                        // With OnLoad caching, EndInit reads and decodes the whole file. A missing
                        // or unreadable image therefore throws here and falls through to the
                        // placeholder branch.
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.CacheOption = BitmapCacheOption.OnLoad; // ensure file is locked no longer after load
                        bmp.UriSource = new Uri(path, UriKind.RelativeOrAbsolute);
                        bmp.EndInit();
                        // Freezing makes the bitmap read-only, so WPF can share it across threads
                        // without tracking changes.
                        bmp.Freeze();
                        CategoryImage.Source = bmp;
                        CategoryImage.Visibility = Visibility.Visible;
                        PlaceholderText.Visibility = Visibility.Collapsed;
                    }
                    catch
                    {
                        CategoryImage.Source = null;
                        CategoryImage.Visibility = Visibility.Collapsed;
                        PlaceholderText.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    // An empty path, or a file that no longer exists, shows the placeholder text
                    // instead of an image.
                    CategoryImage.Source = null;
                    CategoryImage.Visibility = Visibility.Collapsed;
                    PlaceholderText.Visibility = Visibility.Visible;
                }
            }
            catch { }
            finally
            {
                try { UpdateRecordIcon(); } catch { }
            }
        }

        /// <summary>
        /// Sets the button tooltip and icon color to one of three states: gray when the category
        /// has no cameras, red when at least one camera is recording, white otherwise.
        /// </summary>
        private void UpdateRecordIcon()
        {
            try
            {
                // Query current state on the calling thread (safe to read static service)
                var (isAnyRecording, hasAnyCamera) = GetCategoryRecordingState();

                // Off the UI thread, the state computed above is captured and applied through
                // InvokeAsync. Both branches set the same values.
                if (!Dispatcher.CheckAccess())
                {
                    _ = Dispatcher.InvokeAsync(() =>
                    {
                        if (RecordButton == null || RecordIcon == null) return;
                        if (!hasAnyCamera)
                        {
                            RecordButton.ToolTip = "No cameras in this category";
                            RecordIcon.Foreground = Brushes.Gray;
                        }
                        else if (isAnyRecording)
                        {
                            RecordButton.ToolTip = "Recording in progress (click to stop)";
                            RecordIcon.Foreground = Brushes.Red;
                        }
                        else
                        {
                            RecordButton.ToolTip = "Start recording for this category";
                            RecordIcon.Foreground = Brushes.White;
                        }
                    });
                    return;
                }

                if (RecordButton == null || RecordIcon == null) return;
                if (!hasAnyCamera)
                {
                    RecordButton.ToolTip = "No cameras in this category";
                    RecordIcon.Foreground = Brushes.Gray;
                }
                else if (isAnyRecording)
                {
                    RecordButton.ToolTip = "Recording in progress (click to stop)";
                    RecordIcon.Foreground = Brushes.Red;
                }
                else
                {
                    RecordButton.ToolTip = "Start recording for this category";
                    RecordIcon.Foreground = Brushes.White;
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns (any camera recording, any camera assigned) for this tile's category. Both are
        /// false when there is no main window view model or no Category. Example: camera A
        /// (CategoryName "Garage", recording) and camera B (CategoryNames contains "garage", idle)
        /// give (true, true).
        /// </summary>
        private (bool isAnyRecording, bool hasAnyCamera) GetCategoryRecordingState()
        {
            try
            {
                var (vm, _) = GetVmAndWindow();
                if (vm == null || Category == null) return (false, false);
                var catName = Category.Name;
                bool any = false;
                bool anyCam = false;
                foreach (var c in vm.SavedCameras)
                {
                    // A failure on one camera skips only that camera; the scan goes on with the
                    // rest.
                    try
                    {
                        bool assigned = false;
                        // A camera belongs to the category if its single CategoryName, or any
                        // entry in CategoryNames, matches the category name, ignoring case.
                        if (!string.IsNullOrWhiteSpace(c.CategoryName) && string.Equals(c.CategoryName, catName, StringComparison.OrdinalIgnoreCase))
                            assigned = true;
                        if (!assigned && c.CategoryNames != null)
                        {
                            for (int i = 0; i < c.CategoryNames.Count && !assigned; i++)
                            {
                                if (string.Equals(c.CategoryNames[i], catName, StringComparison.OrdinalIgnoreCase)) assigned = true;
                            }
                        }
                        if (!assigned) continue;
                        anyCam = true;
                        var rtspRaw = c.RtspUrl;
                        // Cameras without an RTSP URL still count as assigned but never count as
                        // recording.
                        if (!string.IsNullOrWhiteSpace(rtspRaw) && RecordingService.Instance.IsRecording(rtspRaw)) any = true;
                    }
                    catch { }
                }
                return (any, anyCam);
            }
            catch { return (false, false); }
        }

        private static (MainViewModel? vm, MainWindow? win) GetVmAndWindow()
        {
            // Both values are null when no MainWindow is open, and vm is null when that window's
            // DataContext is not a MainViewModel.
            var win = Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault();
            var vm = win?.DataContext as MainViewModel;
            return (vm, win);
        }

        /// <summary>
        /// Toggles recording for the whole category. If no assigned camera is recording it starts
        /// all of them, otherwise it stops all of them. Example: with three cameras and one
        /// recording, a click stops all three rather than starting the other two.
        /// </summary>
        private void OnRecordCategoryClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                var (vm, _) = GetVmAndWindow();
                if (vm == null || Category == null) return;
                var catName = Category.Name;
                var (isAnyRecording, hasAnyCamera) = GetCategoryRecordingState();
                // With no camera to record, the click only refreshes the icon, which then shows
                // the gray state.
                if (!hasAnyCamera) { UpdateRecordIcon(); return; }

                // Membership uses the same CategoryName and CategoryNames rules as
                // GetCategoryRecordingState, so the click acts on the cameras that were counted.
                if (!isAnyRecording)
                {
                    // start for all cameras in this category
                    foreach (var c in vm.SavedCameras)
                    {
                        try
                        {
                            bool assigned = false;
                            if (!string.IsNullOrWhiteSpace(c.CategoryName) && string.Equals(c.CategoryName, catName, StringComparison.OrdinalIgnoreCase))
                                assigned = true;
                            if (!assigned && c.CategoryNames != null)
                            {
                                for (int i = 0; i < c.CategoryNames.Count && !assigned; i++)
                                {
                                    if (string.Equals(c.CategoryNames[i], catName, StringComparison.OrdinalIgnoreCase)) assigned = true;
                                }
                            }
                            if (!assigned) continue;
                            var rtspRaw = c.RtspUrl;
                            if (string.IsNullOrWhiteSpace(rtspRaw)) continue;
                            // The recording base name falls back from the camera name to its host,
                            // and then to the URL itself.
                            var baseName = string.IsNullOrWhiteSpace(c.Name) ? (c.Host ?? rtspRaw) : c.Name!;
                            RecordingService.Instance.TryStart(rtspRaw, baseName);
                        }
                        catch { }
                    }
                }
                else
                {
                    // stop for all cameras that belong to this category
                    foreach (var c in vm.SavedCameras)
                    {
                        try
                        {
                            bool assigned = false;
                            if (!string.IsNullOrWhiteSpace(c.CategoryName) && string.Equals(c.CategoryName, catName, StringComparison.OrdinalIgnoreCase))
                                assigned = true;
                            if (!assigned && c.CategoryNames != null)
                            {
                                for (int i = 0; i < c.CategoryNames.Count && !assigned; i++)
                                {
                                    if (string.Equals(c.CategoryNames[i], catName, StringComparison.OrdinalIgnoreCase)) assigned = true;
                                }
                            }
                            if (!assigned) continue;
                            var rtspRaw = c.RtspUrl;
                            if (string.IsNullOrWhiteSpace(rtspRaw)) continue;
                            RecordingService.Instance.Stop(rtspRaw);
                        }
                        catch { }
                    }
                }

                // Updates the icon at once instead of waiting for RecordingStateChanged.
                UpdateRecordIcon();
            }
            catch { }
        }

        /// <summary>
        /// Raises OpenRequested with the tile as its source. Nothing happens when Category is null.
        /// </summary>
        private void OnOpenCategory(object sender, RoutedEventArgs e)
        {
            if (Category != null)
            {
                try
                {
                    RaiseEvent(new RoutedEventArgs(OpenRequestedEvent, this));
                }
                catch { }
            }
        }

        /// <summary>
        /// Overload for mouse-button handlers. It forwards fresh RoutedEventArgs, since the handler
        /// above uses only Category.
        /// </summary>
        private void OnOpenCategory(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Allow clicking on the image or title text to open the category
            OnOpenCategory(sender, new RoutedEventArgs());
        }

        private void OnOpenCategorySettings(object sender, RoutedEventArgs e)
        {
            if (Category != null)
            {
                try
                {
                    RaiseEvent(new RoutedEventArgs(SettingsRequestedEvent, this));
                }
                catch { }
            }
        }

        private void OnDeleteCategory(object sender, RoutedEventArgs e)
        {
            if (Category != null)
            {
                try
                {
                    RaiseEvent(new RoutedEventArgs(DeleteRequestedEvent, this));
                }
                catch { }
            }
        }

        /// <summary>
        /// CLR wrapper over the routed event, so XAML and code can attach handlers with ordinary
        /// event syntax.
        /// </summary>
        public event RoutedEventHandler OpenRequested
        {
            add => AddHandler(OpenRequestedEvent, value);
            remove => RemoveHandler(OpenRequestedEvent, value);
        }

        /// <summary>
        /// Bubbling lets an ancestor attach one handler for many tiles and read the sending tile
        /// from e.Source.
        /// </summary>
        public static readonly RoutedEvent OpenRequestedEvent =
            EventManager.RegisterRoutedEvent(nameof(OpenRequested), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CategoryTile));

        /// <summary>
        /// SettingsRequested and DeleteRequested follow the same pattern. The tile only announces
        /// the request and leaves editing or removal to the handler.
        /// </summary>
        public event RoutedEventHandler SettingsRequested
        {
            add => AddHandler(SettingsRequestedEvent, value);
            remove => RemoveHandler(SettingsRequestedEvent, value);
        }

        public static readonly RoutedEvent SettingsRequestedEvent =
            EventManager.RegisterRoutedEvent(nameof(SettingsRequested), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CategoryTile));

        public event RoutedEventHandler DeleteRequested
        {
            add => AddHandler(DeleteRequestedEvent, value);
            remove => RemoveHandler(DeleteRequestedEvent, value);
        }

        public static readonly RoutedEvent DeleteRequestedEvent =
            EventManager.RegisterRoutedEvent(nameof(DeleteRequested), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CategoryTile));

        /// <summary>
        /// Any property change on the entry, whatever its name, triggers a full Refresh, including
        /// the image relocation check.
        /// </summary>
        private void OnCategoryPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Refresh when the assigned CategoryEntry raises PropertyChanged (e.g., ImagePath changed after settings saved)
            try
            {
                Refresh();
            }
            catch { }
        }
    }
}
