/*
 * Lets the user gather network cameras into a grid, pick an RTSP URL template from a searchable
 * model database, and return the ticked devices with a group name and credentials. Devices arrive
 * either through SetDevices, whose collection is watched for later additions, or from subnet scans
 * whose hits pass through AddOrMergeDevice, which merges by IP and starts background enrichment
 * (reverse DNS, HTTP page title, MAC and vendor). Each device's PropertyChanged is hooked once so
 * the selection summary follows its IsSelected flag, and OnClosed releases those hooks and the
 * collection subscription. RTSP previews are rebuilt from the device's own template, else the
 * picked one, whenever the credentials, the auth checkbox or a template change. After
 * OnAddSelected sets DialogResult to true, the caller reads Result, SelectedCategory, Username,
 * Password and UseAuth.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using WelbeTia.Models;
using WelbeTia.Services;

namespace WelbeTia.Views
{
    public partial class DiscoveryDialog : Window
    {
        /// <summary>
        /// Label that heads the group combo; OnAddSelected turns a choice of it into a null
        /// SelectedCategory.
        /// </summary>
        private const string NoCategoryLabel = "(No tile)";

        /// <summary>
        /// Source for the scan in progress, set by RunScanAsync and cleared in its finally block,
        /// so Stop, Add and OnClosed cancel only a live scan.
        /// </summary>
        private CancellationTokenSource _scanCts;
        /// <summary>
        /// 0 while idle and 1 while a scan runs; RunScanAsync flips it with Interlocked, so a
        /// second click during a scan returns at once.
        /// </summary>
        private int _scanRunning;

        private enum ScanKind { LocalSubnet, AllRanges }

        /// <summary>
        /// One client with a two-second timeout serves every title fetch, so a host that never
        /// answers on port 80 is given up on after about two seconds.
        /// </summary>
        private static readonly HttpClient _sharedHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };

        private readonly SubnetScanService _scanService = new SubnetScanService();
        private readonly CameraRtspDatabaseService _rtspDb = new CameraRtspDatabaseService();

        // --- view state ---
        private IList<OnvifDeviceInfo> _devices;
        /// <summary>
        /// Filtered view over _devices that the grid binds to; FilterDevice runs for each item
        /// whenever the view is refreshed.
        /// </summary>
        private ICollectionView _devicesView;
        /// <summary>
        /// Template chosen for one particular device, which BuildRtspForDevice prefers over
        /// _pickedTemplate. Keys are device objects, so a merged duplicate hit keeps using the
        /// entry of the existing object.
        /// </summary>
        private readonly Dictionary<WelbeTia.Models.OnvifDeviceInfo,
            CameraRtspDatabaseService.RtspDbEntry> _perDeviceTemplate =
                new Dictionary<WelbeTia.Models.OnvifDeviceInfo,
                    CameraRtspDatabaseService.RtspDbEntry>();
        /// <summary>
        /// Last model picked from the suggestions: the fallback template for devices without one of
        /// their own, and the template Apply copies to ticked devices.
        /// </summary>
        private CameraRtspDatabaseService.RtspDbEntry _pickedTemplate;

        // --- per-device hook bookkeeping ---
        private readonly HashSet<WelbeTia.Models.OnvifDeviceInfo> _hooked =
            new HashSet<WelbeTia.Models.OnvifDeviceInfo>();
        /// <summary>
        /// Kept so that OnClosed unsubscribes from the same collection SetDevices subscribed to.
        /// </summary>
        private INotifyCollectionChanged _observedCollection;

        /// <summary>
        /// Handlers are wired before the count and summary updates run; with no list set yet, these
        /// show "0 devices" and an empty summary.
        /// </summary>
        public DiscoveryDialog()
        {
            InitializeComponent();

            // Pre-fill typical credentials automatically.
            UserBox.Text = "admin";
            PassBox.Password = "123456";

            // Auth starts on, matching UseAuth's default of true.
            AuthRequired.IsChecked = true;

            SearchBox.TextChanged += OnSearchTextChanged;
            // Only a double-click or Enter commits a suggestion; moving the selection alone
            // changes nothing.
            SearchSuggest.MouseDoubleClick += (_, __) => PickSuggestion();
            SearchSuggest.KeyDown += OnSuggestKeyDown;
            SearchSuggest.SelectionChanged += (_, __) =>
            {
                // Intentionally do NOT auto-fill the box.
            };

            // Re-runs FilterDevice over every device; does nothing before a list exists.
            FilterBox.TextChanged += (_, __) => _devicesView?.Refresh();
            DevicesGrid.SelectionChanged += OnDeviceSelectionChanged;
            // Any auth or credential change rebuilds every preview, since the URL embeds the user
            // name and password.
            AuthRequired.Checked += (_, __) => RefreshPreviews();
            AuthRequired.Unchecked += (_, __) => RefreshPreviews();
            UserBox.TextChanged += (_, __) => RefreshPreviews();
            PassBox.PasswordChanged += (_, __) => RefreshPreviews();

            UpdateFoundCount();
            UpdateSelectionSummary();
        }

        /// <summary>
        /// Chosen group name, or null for the no-tile entry; set only by OnAddSelected.
        /// </summary>
        public string SelectedCategory { get; private set; }

        // ============================================================
        // Public bindables used by MainWindow.Onvif.cs
        // ============================================================
        public IReadOnlyList<OnvifDeviceInfo> Result { get; private set; } = new List<OnvifDeviceInfo>();
        public string Username { get; private set; }
        public string Password { get; private set; }
        public bool UseAuth { get; private set; } = true;
        public CameraRtspDatabaseService.RtspDbEntry SelectedRtspTemplate { get; private set; }

        /// <summary>
        /// Fires when the user clicks the ONVIF Discover button.
        /// </summary>
        public event Action DiscoverRequested;

        /// <summary>
        /// Fills the group combo with the given names, preceded by the
        /// "no tile" entry, and preselects one if it is present.
        /// </summary>
        public void SetCategories(IEnumerable<string> categoryNames, string preselect = null)
        {
            // Null input yields only the no-tile entry. Blank and duplicate names are dropped and
            // the rest sorted, e.g. {"Yard", "", "Gate", "Yard"} becomes ["(No tile)", "Gate",
            // "Yard"].
            List<string> sorted = categoryNames?
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct()
                .OrderBy(n => n)
                .ToList()
                ?? new List<string>();
            sorted.Insert(0, NoCategoryLabel);
            CategoryCombo.ItemsSource = sorted;
            // A preselect that is blank or not in the list falls through to the no-tile entry at
            // index 0.
            if (!string.IsNullOrWhiteSpace(preselect) && sorted.Contains(preselect))
            {
                CategoryCombo.SelectedItem = preselect;
                return;
            }
            CategoryCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Hand the dialog the device list discovered from the network. We
        /// observe the collection so newly-arrived hits pop into the list as
        /// they're discovered.
        /// </summary>
        public void SetDevices(IEnumerable<OnvifDeviceInfo> devices)
        {
            // An IList is used as it is, so an ObservableCollection the caller keeps filling stays
            // live; any other sequence is copied once into a new collection, and later changes to
            // the source are not seen.
            _devices = devices as IList<OnvifDeviceInfo> ?? new ObservableCollection<OnvifDeviceInfo>(devices);
            _devicesView = CollectionViewSource.GetDefaultView(_devices);
            _devicesView.Filter = FilterDevice;
            DevicesGrid.ItemsSource = _devicesView;
            foreach (var device in _devices)
            {
                HookDevice(device);
            }

            // Only a collection that raises change events is watched; a plain list shows just the
            // devices present now.
            if (_devices is INotifyCollectionChanged obs)
            {
                _observedCollection = obs;
                obs.CollectionChanged += OnDevicesCollectionChanged;
            }

            UpdateFoundCount();
        }

        /// <summary>
        /// Builds the RTSP URL for a device from its assigned (or the picked)
        /// template and the given credentials; falls back to a bare rtsp://host.
        /// </summary>
        public string BuildRtspForDevice(OnvifDeviceInfo device, string user, string pass)
        {
            string host = device.IpAddress ?? device.XAddrs.FirstOrDefault() ?? device.EndpointAddress ?? string.Empty;
            if (Uri.TryCreate(host, UriKind.Absolute, out var uri))
                host = uri.Host;
            // With no usable host the URL is empty, which the preview shows as a dash.
            if (string.IsNullOrWhiteSpace(host)) return string.Empty;

            // A device's own template wins over the picked one; with neither, the plain URL below
            // is built.
            var template = _perDeviceTemplate.TryGetValue(device, out var pt) ? pt : _pickedTemplate;
            if (template != null)
            {
                // A template that fails to build falls through to the plain URL, so the preview is
                // not left empty.
                try
                {
                    return _rtspDb.BuildRtspUri(template, host, user, pass);
                }
                catch { }
            }

            if (!string.IsNullOrWhiteSpace(user))
                return $"rtsp://{Uri.EscapeDataString(user)}:{Uri.EscapeDataString(pass ?? string.Empty)}@{host}";
            return "rtsp://" + host;
        }

        private void HookDevice(OnvifDeviceInfo d)
        {
            // The set makes hooking idempotent, so a device met in SetDevices and again in a
            // change event or a merge is subscribed only once; null is ignored.
            if (d == null || !_hooked.Add(d)) return;
            d.PropertyChanged += OnDevicePropertyChanged;
        }

        private void OnDevicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only changes to IsSelected affect the summary; Invoke runs the update on the UI
            // thread whatever thread raised the change.
            if (e.PropertyName != nameof(OnvifDeviceInfo.IsSelected)) return;
            Dispatcher.Invoke(UpdateSelectionSummary);
        }

        private void OnDevicesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // New items are hooked before the counts refresh; removed items keep their hook until
            // OnClosed.
            if (e.NewItems != null)
                foreach (OnvifDeviceInfo d in e.NewItems)
                    HookDevice(d);
            Dispatcher.Invoke(() =>
            {
                UpdateFoundCount();
                UpdateSelectionSummary();
            });
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stops any running scan and removes every handler this window added, so the device
            // objects handed back to the caller no longer reference it.
            try { _scanCts?.Cancel(); } catch { }
            try
            {
                if (_observedCollection != null)
                    _observedCollection.CollectionChanged -= OnDevicesCollectionChanged;
            }
            catch { }
            _observedCollection = null;

            foreach (var d in _hooked)
            {
                try { d.PropertyChanged -= OnDevicePropertyChanged; } catch { }
            }
            _hooked.Clear();

            base.OnClosed(e);
        }

        private void OnDiscoverOnvif(object sender, RoutedEventArgs e)
        {
            // Discovery itself is left to the subscriber; the dialog only raises the event.
            DiscoverRequested?.Invoke();
        }

        private void OnScanLocalSubnet(object sender, RoutedEventArgs e)
        {
            // Not awaited; RunScanAsync catches its own failures and restores the UI.
            _ = RunScanAsync(ScanKind.LocalSubnet);
        }

        private void OnScanAllRanges(object sender, RoutedEventArgs e)
        {
            // Shows the private subnets that would be scanned and asks for confirmation; with no
            // subnets it stops here with a notice.
            var subnets = _scanService.DescribeLocalSubnets();
            if (subnets.Count == 0)
            {
                MessageBox.Show(this,
                    "No active private IPv4 network found.",
                    "Scan all networks",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var result = MessageBox.Show(this,
                "Scan all local networks?\n\n" + string.Join("\n", subnets),
                "Scan all networks",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
                _ = RunScanAsync(ScanKind.AllRanges);
        }

        private void OnStopScan(object sender, RoutedEventArgs e)
        {
            try { _scanCts?.Cancel(); } catch { }
        }

        private async Task RunScanAsync(ScanKind kind)
        {
            // The compare-exchange lets only one scan run; a call while the flag is 1 returns
            // without touching the UI.
            if (Interlocked.CompareExchange(ref _scanRunning, 1, 0) != 0) return;

            // The local reference lets the finally block dispose this scan's source even after
            // _scanCts is cleared.
            var cts = new CancellationTokenSource();
            _scanCts = cts;

            SetScanningUi(true);

            // A scan started before SetDevices creates and binds an empty list so AddOrMergeDevice
            // has somewhere to add hits; this list is not subscribed to, and AddOrMergeDevice
            // refreshes the count itself.
            if (_devices == null)
            {
                _devices = new ObservableCollection<OnvifDeviceInfo>();
                _devicesView = CollectionViewSource.GetDefaultView(_devices);
                _devicesView.Filter = FilterDevice;
                DevicesGrid.ItemsSource = _devicesView;
            }

            try
            {
                // Time the scan service waits for each probed host to answer.
                TimeSpan perHostWait = TimeSpan.FromMilliseconds(600);

                if (kind == ScanKind.LocalSubnet)
                {
                    // This scan reports no per-address progress, so "Scanning …" from
                    // SetScanningUi stays until it ends.
                    await _scanService.ScanLocalClassCStreamAsync(
                        perHostWait,
                        AddOrMergeDevice,
                        cts.Token);
                    return;
                }

                await _scanService.ScanAllLocalSubnetsStreamAsync(
                    perHostWait,
                    ip => Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ScanProgressText.Text = $"Scanning {ip} …";
                    })),
                    AddOrMergeDevice,
                    cts.Token);
            }
            catch
            {
                // Stop or scan failure ends the scan quietly.
            }
            finally
            {
                // The token tells a stop apart from a normal end; a failure without a stop still
                // reads "Scan finished." The flag is reset last so a new scan cannot start before
                // the UI and the source are cleaned up.
                SetScanningUi(false);
                ScanProgressText.Text = cts.IsCancellationRequested ? "Scan stopped." : "Scan finished.";
                _scanCts = null;
                cts.Dispose();
                Interlocked.Exchange(ref _scanRunning, 0);
            }
        }

        private void SetScanningUi(bool scanning)
        {
            // Can be called from any thread; off the UI thread it posts itself back to the
            // dispatcher.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => SetScanningUi(scanning)));
                return;
            }

            // During a scan Stop is the only one of these four buttons enabled.
            BtnStop.IsEnabled = scanning;
            BtnScanSubnet.IsEnabled = !scanning;
            BtnScanAll.IsEnabled = !scanning;
            BtnDiscover.IsEnabled = !scanning;

            ScanProgress.IsIndeterminate = scanning;
            // Hidden rather than Collapsed keeps the bar's space in the layout.
            ScanProgress.Visibility = scanning ? Visibility.Visible : Visibility.Hidden;

            if (scanning) ScanProgressText.Text = "Scanning …";
        }

        private void AddOrMergeDevice(OnvifDeviceInfo d)
        {
            // All work is posted to the dispatcher so the list changes on the UI thread whatever
            // thread calls this. Hits are matched by IP ignoring case; a device without an IP
            // never matches and is added as new.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var existing = _devices.FirstOrDefault(x =>
                    !string.IsNullOrWhiteSpace(x.IpAddress)
                    && string.Equals(x.IpAddress, d.IpAddress, StringComparison.OrdinalIgnoreCase));

                if (existing == null)
                {
                    HookDevice(d);
                    _devices.Add(d);
                    // Enrichment runs in the background and writes its results back through the
                    // dispatcher.
                    _ = EnrichDeviceAsync(d);
                }
                else
                {
                    // A merge adds only unseen XAddrs and fills the endpoint address only when it
                    // is missing, then re-runs enrichment on the existing object.
                    foreach (var x in d.XAddrs)
                        if (!existing.XAddrs.Contains(x)) existing.XAddrs.Add(x);
                    if (string.IsNullOrWhiteSpace(existing.EndpointAddress) && !string.IsNullOrWhiteSpace(d.EndpointAddress))
                        existing.EndpointAddress = d.EndpointAddress;
                    _ = EnrichDeviceAsync(existing);
                }

                UpdateFoundCount();
            }));
        }

        private bool FilterDevice(object o)
        {
            // Non-device items are hidden and an empty filter shows every device; otherwise the
            // trimmed text must appear, ignoring case, in the IP, host name, manufacturer, model
            // or page title, e.g. "cam" matches a title "IPCam Login".
            if (!(o is OnvifDeviceInfo d)) return false;
            string q = FilterBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(q)) return true;
            return Has(d.IpAddress, q) || Has(d.Hostname, q) || Has(d.Manufacturer, q)
                || Has(d.Model, q) || Has(d.HttpTitle, q);
        }

        private static bool Has(string s, string q)
        {
            return !string.IsNullOrWhiteSpace(s) && s.Contains(q, StringComparison.OrdinalIgnoreCase);
        }

        private void OnSelectAll(object sender, RoutedEventArgs e)
        {
            if (_devicesView == null) return;
            // Walks the view, so only devices that pass the current filter are ticked.
            foreach (var d in _devicesView.Cast<OnvifDeviceInfo>())
                d.IsSelected = true;
            UpdateSelectionSummary();
        }

        private void OnClearSelection(object sender, RoutedEventArgs e)
        {
            if (_devices == null) return;
            // Walks the full list, so devices hidden by the filter are unticked too.
            foreach (var d in _devices)
                d.IsSelected = false;
            UpdateSelectionSummary();
        }

        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            var query = SearchBox.Text;
            // Suggestions need at least two non-blank characters; the database is asked for up to
            // 40 hits, and the list hides when none come back.
            if (string.IsNullOrWhiteSpace(query) || query.Trim().Length < 2)
            {
                SearchSuggest.Visibility = Visibility.Collapsed;
                SearchSuggest.ItemsSource = null;
                return;
            }

            var hits = _rtspDb.Search(query, 40);
            if (hits.Count == 0)
            {
                SearchSuggest.ItemsSource = null;
                SearchSuggest.Visibility = Visibility.Collapsed;
                return;
            }

            SearchSuggest.ItemsSource = hits;
            SearchSuggest.Visibility = Visibility.Visible;
        }

        private void OnSuggestKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                PickSuggestion();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                SearchSuggest.Visibility = Visibility.Collapsed;
                e.Handled = true;
            }
        }

        private void PickSuggestion()
        {
            // Does nothing unless a suggestion is highlighted.
            if (!(SearchSuggest.SelectedItem is CameraRtspDatabaseService.RtspDbEntry hit)) return;

            // The pick becomes both the fallback template and the exposed SelectedRtspTemplate.
            _pickedTemplate = hit;
            SelectedRtspTemplate = hit;

            SearchBox.Text = hit.Vendor + " - " + hit.Model;
            // Collapse after setting the text: the text change re-runs OnSearchTextChanged, which
            // can reopen the list.
            SearchSuggest.Visibility = Visibility.Collapsed;

            // Only the focused row gets the template as its own; other devices keep their
            // assignments.
            if (Focused is OnvifDeviceInfo d)
            {
                _perDeviceTemplate[d] = hit;
                // Trimmed so an empty vendor or model leaves no stray space.
                d.AssignedModel = (hit.Vendor + " " + hit.Model).Trim();
                UpdatePreviewFor(d);
            }
        }

        private void OnApplyTemplateToSelected(object sender, RoutedEventArgs e)
        {
            if (_pickedTemplate == null)
            {
                MessageBox.Show(this,
                    "Please search and pick a camera model first.",
                    "No model selected",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            if (_devices == null) return;

            // Targets the ticked devices, or the focused row when none are ticked; each device
            // stores the template itself, so a later pick does not change it.
            var checkedList = _devices.Where(d => d.IsSelected).ToList();
            if (checkedList.Count == 0 && Focused != null) checkedList.Add(Focused);

            foreach (var d in checkedList)
            {
                _perDeviceTemplate[d] = _pickedTemplate;
                d.AssignedModel = (_pickedTemplate.Vendor + " " + _pickedTemplate.Model).Trim();
                UpdatePreviewFor(d);
            }
            UpdateSelectionSummary();
        }

        private void OnClearTemplate(object sender, RoutedEventArgs e)
        {
            // Clears the fallback and the search text, but only the focused device loses its own
            // template; other devices keep building from theirs.
            _pickedTemplate = null;
            SelectedRtspTemplate = null;
            SearchBox.Text = string.Empty;
            if (Focused is OnvifDeviceInfo d)
            {
                _perDeviceTemplate.Remove(d);
                d.AssignedModel = null;
                UpdatePreviewFor(d);
            }
        }

        /// <summary>
        /// Close the dialog by returning the ticked devices, the chosen group
        /// and the credentials.
        /// </summary>
        private void OnAddSelected(object sender, RoutedEventArgs e)
        {
            // Every ticked device counts, including those the filter hides.
            var picked = (_devices ?? new List<OnvifDeviceInfo>()).Where(d => d.IsSelected).ToList();
            if (picked.Count == 0)
            {
                MessageBox.Show(this,
                    "No devices checked. Tick the 'Add' box for the cameras you want to add.",
                    "Nothing selected",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            Result = picked;
            var category = CategoryCombo.SelectedItem as string;
            // The no-tile label maps to null; an empty selection is also null through the as cast.
            SelectedCategory = string.Equals(category, NoCategoryLabel) ? null : category;
            UseAuth = AuthRequired.IsChecked == true;
            // With auth off both values are null; with auth on, a blank user name becomes "admin".
            var (u, p) = CurrentCreds();
            Username = u;
            Password = p;

            // Asks a running scan to stop before the window closes.
            try { _scanCts?.Cancel(); } catch { }

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// The grid's current row, distinct from the IsSelected tick that decides what gets added.
        /// </summary>
        private OnvifDeviceInfo Focused => DevicesGrid.SelectedItem as OnvifDeviceInfo;

        private void OnDeviceSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var d = Focused;
            if (d == null)
            {
                DetailHeader.Text = "No device selected";
                DetailSub.Text = "";
                RtspPreviewBox.Text = "—";
                return;
            }

            // The header uses the host name, then the IP, then "Camera"; the line below joins the
            // non-blank IP, manufacturer, model and MAC.
            DetailHeader.Text = !string.IsNullOrWhiteSpace(d.Hostname)
                ? d.Hostname
                : (d.IpAddress ?? "Camera");

            var bits = new List<string>();
            if (!string.IsNullOrWhiteSpace(d.IpAddress)) bits.Add(d.IpAddress);
            if (!string.IsNullOrWhiteSpace(d.Manufacturer)) bits.Add(d.Manufacturer);
            if (!string.IsNullOrWhiteSpace(d.Model)) bits.Add(d.Model);
            if (!string.IsNullOrWhiteSpace(d.MacAddress)) bits.Add(d.MacAddress);
            DetailSub.Text = string.Join("  ·  ", bits);

            UpdatePreviewFor(d);
        }

        // --- helpers ---------------------------------------------------
        private (string user, string pass) CurrentCreds()
        {
            if (AuthRequired.IsChecked != true) return (null, null);
            // The user name is trimmed but the password is used exactly as typed.
            var u = string.IsNullOrWhiteSpace(UserBox.Text) ? "admin" : UserBox.Text.Trim();
            var p = PassBox.Password ?? string.Empty;
            return (u, p);
        }

        /// <summary>Refresh the RTSP URL for a single device using its
        /// currently-assigned template and the current auth values.</summary>
        private void UpdatePreviewFor(OnvifDeviceInfo d)
        {
            var (u, p) = CurrentCreds();
            string url = BuildRtspForDevice(d, u, p);
            // Stored on the device for the grid, and copied to the detail box only when the device
            // is the focused row.
            d.RtspPreview = url;
            if (ReferenceEquals(d, Focused))
            {
                RtspPreviewBox.Text = string.IsNullOrWhiteSpace(url) ? "—" : url;
            }
        }

        /// <summary>Refresh every device's URL preview after an auth change.</summary>
        private void RefreshPreviews()
        {
            if (_devices == null) return;
            // Each device is rebuilt with its own template and the current credentials.
            foreach (var d in _devices) UpdatePreviewFor(d);
            UpdateSelectionSummary();
        }

        /// <summary>
        /// Fills in host name (reverse DNS), web page title and MAC address /
        /// vendor for a device, each step best-effort.
        /// </summary>
        private async Task EnrichDeviceAsync(OnvifDeviceInfo device)
        {
            if (device == null) return;

            // The three steps each have their own try, so one failed lookup does not skip the
            // others. After ConfigureAwait(false) the code may continue off the UI thread, so
            // every write to the device goes through Dispatcher.Invoke.
            try
            {
                var ip = device.IpAddress;
                if (!string.IsNullOrWhiteSpace(ip) && IPAddress.TryParse(ip, out _))
                {
                    try
                    {
                        var entry = await Dns.GetHostEntryAsync(ip).ConfigureAwait(false);
                        if (!string.IsNullOrWhiteSpace(entry.HostName))
                            Dispatcher.Invoke(() => { device.Hostname = entry.HostName; });
                    }
                    catch { }
                }
            }
            catch { }

            try
            {
                var ip = device.IpAddress;
                if (!string.IsNullOrWhiteSpace(ip))
                {
                    var title = await TryFetchHttpTitlePort80(ip).ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(title))
                        Dispatcher.Invoke(() => { device.HttpTitle = title; });
                }
            }
            catch { }

            try
            {
                var ip = device.IpAddress;
                if (!string.IsNullOrWhiteSpace(ip))
                {
                    var mac = new ArpService().TryGetMac(ip);
                    if (!string.IsNullOrWhiteSpace(mac))
                    {
                        // The vendor is looked up only when a MAC was found, and it fills the
                        // manufacturer only when that is empty.
                        var vendor = new OuiVendorService().TryGetVendorByMac(mac);
                        Dispatcher.Invoke(() =>
                        {
                            device.MacAddress = mac;
                            if (string.IsNullOrWhiteSpace(device.Manufacturer) && !string.IsNullOrWhiteSpace(vendor))
                                device.Manufacturer = vendor;
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Fetches the root page over plain HTTP on the default port; the status code is not
        /// checked, and any error, including the timeout, yields null.
        /// </summary>
        private static async Task<string> TryFetchHttpTitlePort80(string host)
        {
            try
            {
                using var resp = await _sharedHttpClient.GetAsync("http://" + host + "/", HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
                return ExtractTitle(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Finds the first "&lt;title", skips to its closing '&gt;' so attributes are passed over,
        /// takes the text up to "&lt;/title&gt;", then trims it and decodes entities, e.g.
        /// "&lt;title lang=en&gt; Cam &amp;amp; NVR &lt;/title&gt;" gives "Cam &amp; NVR"; if any
        /// part is missing the result is null.
        /// </summary>
        private static string ExtractTitle(string html)
        {
            try
            {
                if (string.IsNullOrEmpty(html)) return null;
                int start = html.IndexOf("<title", StringComparison.OrdinalIgnoreCase);
                if (start < 0) return null;
                start = html.IndexOf('>', start);
                if (start < 0) return null;
                int end = html.IndexOf("</title>", start, StringComparison.OrdinalIgnoreCase);
                if (end < 0) return null;
                return WebUtility.HtmlDecode(html.Substring(start + 1, end - (start + 1)).Trim());
            }
            catch
            {
                return null;
            }
        }

        private void UpdateFoundCount()
        {
            int count = _devices?.Count ?? 0;
            // Singular only for exactly one; zero reads "0 devices".
            FoundCountText.Text = count == 1 ? "1 device" : $"{count} devices";
        }

        private void UpdateSelectionSummary()
        {
            // Counts ticked devices across the whole list, including those the filter hides; zero
            // clears the text.
            int count = _devices?.Count(d => d.IsSelected) ?? 0;
            SelectionSummary.Text = count switch
            {
                0 => "",
                1 => "1 camera will be added",
                _ => $"{count} cameras will be added"
            };
        }
    }
}
