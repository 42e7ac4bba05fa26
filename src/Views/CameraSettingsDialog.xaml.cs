/*
 * Edits one camera's settings in a modal window: the constructor keeps the source entry, OnLoaded
 * copies its values into the controls and builds category checkboxes, and OnOk turns the edited
 * controls into a new ResultEntry. Sensor regions live in a working list that only
 * OnEditSensorArea replaces, and OnOk copies that list into the result. Categories come from the
 * MainViewModel found through the window, its owner or the application's main window. The numbers
 * are limited on input: network caching is clamped to 50..10000 ms and the threshold is kept
 * within 0..100.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WelbeTia.Models;
using WelbeTia.ViewModels;

namespace WelbeTia.Views
{
    public partial class CameraSettingsDialog : Window
    {
        /// <summary>
        /// Source camera. OnOk falls back to it for a blank RTSP URL and an out-of-range threshold,
        /// and OnEditSensorArea takes its connection fields from it.
        /// </summary>
        private readonly CameraEntry _initial;

        public CameraEntry? ResultEntry { get; private set; }

        public CameraSettingsDialog(CameraEntry initial)
        {
            InitializeComponent();
            _initial = initial;
            // The controls are filled on Loaded rather than here, so an Owner or DataContext set
            // after construction is already in place when categories are resolved.
            Loaded += OnLoaded;
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Each settings group below has its own try, so a failure in one group still
                // leaves the other controls filled.
                NameBox.Text = _initial.Name ?? string.Empty;
                HostBox.Text = _initial.Host ?? string.Empty;
                UserBox.Text = _initial.Username ?? string.Empty;
                PassBox.Password = _initial.Password ?? string.Empty;
                RtspBox.Text = _initial.RtspUrl ?? string.Empty;
                RtspSubBox.Text = _initial.SubstreamRtspUrl ?? string.Empty;
                // Playback settings
                try { RtspTcpToggle.IsChecked = _initial.UseTcp; } catch { }
                try { NetworkCachingBox.Text = _initial.NetworkCachingMs?.ToString() ?? string.Empty; } catch { }
                // MQTT sensor settings
                try { MqttSensorCheck.IsChecked = _initial.EnableMqttSensor ?? false; } catch { }
                // Sensor regions — initialise with a copy of the camera's saved ROIs.
                try
                {
                    // CreateNormalized builds new SensorRoi objects, so edits to the working list
                    // never change the items in _initial's list.
                    _sensorRois = (_initial.SensorRois ?? new List<SensorRoi>())
                        .Select(r => SensorRoi.CreateNormalized(r.X, r.Y, r.Width, r.Height))
                        .ToList();
                }
                catch { _sensorRois = new List<SensorRoi>(); }
                // Threshold slider: clamp into 0..100 and update display on change.
                try
                {
                    // A missing or out-of-range saved threshold falls back to 30: a saved 150
                    // shows 30.0 %, while a saved 45 shows 45.0 %.
                    var initialThreshold = (_initial.MqttSensorThresholdPercent.HasValue
                                            && _initial.MqttSensorThresholdPercent.Value >= 0d
                                            && _initial.MqttSensorThresholdPercent.Value <= 100d)
                                            ? _initial.MqttSensorThresholdPercent.Value
                                            : 30d;
                    MqttThresholdSlider.Value = initialThreshold;
                    MqttThresholdValue.Text = $"{initialThreshold:0.0} %";
                    MqttThresholdSlider.ValueChanged += (s, ev) =>
                    {
                        try { MqttThresholdValue.Text = $"{MqttThresholdSlider.Value:0.0} %"; }
                        catch { }
                    };
                }
                catch { }
                try
                {
                    // Determine full category list from the parent (MainWindow) if available.
                    var main = this.DataContext as MainViewModel;
                    // The view model is looked up in order: this window's DataContext, then the
                    // owner MainWindow's, then the application main window's. If none is found, no
                    // category checkboxes are shown.
                    if (main == null)
                    {
                        main = (this.Owner as MainWindow)?.DataContext as MainViewModel
                               ?? (System.Windows.Application.Current?.MainWindow?.DataContext as MainViewModel);
                    }

                    // Build selected-names set from existing CategoryNames / CategoryName.
                    var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // A non-empty CategoryNames list takes priority. The single CategoryName is
                    // read only when that list is null or empty.
                    if (_initial.CategoryNames != null && _initial.CategoryNames.Count > 0)
                    {
                        foreach (var n in _initial.CategoryNames.Where(n => !string.IsNullOrWhiteSpace(n)))
                            selected.Add(n);
                    }
                    else if (!string.IsNullOrWhiteSpace(_initial.CategoryName))
                    {
                        selected.Add(_initial.CategoryName!);
                    }

                    _choices.Clear();
                    // Only categories known to the view model get a checkbox, and a saved name
                    // missing from that list is absent from the result after OK. Matching ignores
                    // case, so a saved "garage" checks "Garage".
                    if (main != null)
                    {
                        foreach (var c in main.Categories)
                        {
                            if (c == null || string.IsNullOrWhiteSpace(c.Name)) continue;
                            _choices.Add(new CategoryChoice { Name = c.Name, IsSelected = selected.Contains(c.Name) });
                        }
                    }
                    CategoryChecks.ItemsSource = _choices;
                }
                catch { }
            }
            catch { }
        }

        // Category choices for an extended-mode (multi-select) UI via checkboxes
        private System.Collections.ObjectModel.ObservableCollection<CategoryChoice> _choices = new();
        // Working copy of the camera's sensor regions, edited via the sub-dialog.
        private List<SensorRoi> _sensorRois = new();

        /// <summary>
        /// Has no change notification. OnOk reads IsSelected directly from these objects, so a
        /// checkbox change counts only if the list UI writes it back here.
        /// </summary>
        private sealed class CategoryChoice
        {
            public string Name { get; set; } = string.Empty;
            public bool IsSelected { get; set; }
        }

        private void OnOk(object? sender, RoutedEventArgs e)
        {
            // The order follows the view model's category list. Distinct compares names with case.
            var selected = _choices.Where(c => c.IsSelected).Select(c => c.Name).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();

            // A blank user, password or substream becomes null, and a password of only spaces
            // counts as blank. A blank main RTSP URL keeps the saved one.
            ResultEntry = new CameraEntry
            {
                Name = NameBox.Text?.Trim(),
                Host = HostBox.Text?.Trim(),
                Username = string.IsNullOrWhiteSpace(UserBox.Text) ? null : UserBox.Text!.Trim(),
                Password = string.IsNullOrWhiteSpace(PassBox.Password) ? null : PassBox.Password,
                RtspUrl = string.IsNullOrWhiteSpace(RtspBox.Text) ? _initial.RtspUrl : RtspBox.Text!.Trim(),
                SubstreamRtspUrl = string.IsNullOrWhiteSpace(RtspSubBox.Text) ? null : RtspSubBox.Text!.Trim(),
                UseTcp = RtspTcpToggle.IsChecked,
                NetworkCachingMs = ParseNetworkCaching(NetworkCachingBox.Text),
                EnableMqttSensor = MqttSensorCheck.IsChecked ?? false,
                MqttSensorThresholdPercent = (MqttThresholdSlider.Value >= 0d && MqttThresholdSlider.Value <= 100d)
                    ? (double?)MqttThresholdSlider.Value
                    : _initial.MqttSensorThresholdPercent,
                SensorRois = _sensorRois?.ToList() ?? new List<SensorRoi>()
            };

            // Apply extended categories into the CameraEntry (both new and legacy fields)
            ResultEntry.CategoryName = selected.Count > 0 ? selected[0] : null;
            // The legacy single field gets the first checked category in list order, or null when
            // none is checked.
            ResultEntry.CategoryNames = selected;
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Open the sensor-region tool. Cancel leaves the working regions untouched.
        /// </summary>
        private void OnEditSensorArea(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Build a temp camera from the saved connection fields plus the current working regions.
                var tempCamera = new CameraEntry
                {
                    Name = _initial.Name,
                    Host = _initial.Host,
                    Username = _initial.Username,
                    Password = _initial.Password,
                    RtspUrl = _initial.RtspUrl,
                    SubstreamRtspUrl = _initial.SubstreamRtspUrl,
                    UseTcp = _initial.UseTcp,
                    NetworkCachingMs = _initial.NetworkCachingMs,
                    SensorRois = _sensorRois?.ToList() ?? new List<SensorRoi>()
                };
                // The temporary camera uses the saved connection fields from _initial, not the
                // text boxes, so unsaved host or URL edits are not seen by the region tool. Only
                // the regions reflect work done in this dialog.
                var dlg = new SensorAreaDialog(tempCamera) { Owner = this };
                if (dlg.ShowDialog() == true)
                {
                    // Returned regions are rebuilt as new objects. Cancel or any exception leaves
                    // _sensorRois as it was.
                    _sensorRois = dlg.ResultRois?.Select(r => SensorRoi.CreateNormalized(r.X, r.Y, r.Width, r.Height)).ToList()
                                  ?? new List<SensorRoi>();
                }
            }
            catch { }
        }

        /// <summary>
        /// Blank or non-integer text gives null. Integers are clamped into 50..10000: "20" becomes
        /// 50, "25000" becomes 10000 and " 300 " becomes 300.
        /// </summary>
        private static int? ParseNetworkCaching(string? text)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(text)) return null;
                if (int.TryParse(text.Trim(), out var v))
                {
                    if (v < 50) v = 50;
                    if (v > 10000) v = 10000;
                    return v;
                }
            }
            catch { }
            return null;
        }
    }
}
