/*
 * Holds the state behind a camera dashboard and turns it into the tile lists the view displays. It
 * discovers cameras on the network, merges duplicate reports and fills in their details, and flags
 * discovered devices that match saved cameras. DashboardRtspUris is the one ordered list of tiles.
 * RecomputeVisibleCollections derives VisibleDashboardRtspUris (the tiles of the selected
 * category) and VisibleRootItems (categories, then uncategorized cameras), capped at rows ×
 * columns of the chosen layout. Changes to the source collections restart a 200 ms timer, so a
 * burst of edits leads to one recompute. Background work sends its results back through the WPF
 * dispatcher, and bound collections are changed only on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelbeTia.Models;
using WelbeTia.Services;
using System.Net.Http;
using System.Net;
using System.Collections.Concurrent;

namespace WelbeTia.ViewModels {
    public sealed class MainViewModel : INotifyPropertyChanged {
        private bool _isDiscovering;
        private CancellationTokenSource? _cts;
        private bool _isFocused;
        private string? _focusedUri;
        private string? _selectedUri;
        private CategoryEntry? _selectedCategory;
        private System.Windows.Threading.DispatcherTimer? _recomputeDebounceTimer;

        // Grid layout selection
        public sealed record GridLayout(string Name, int Rows, int Columns) {
            /// <summary>
            /// Records compare by value, so layouts built with the same name and size count as
            /// equal in the != and Equals checks below. Names read columns × rows: "3 x 2" is Rows
            /// 2, Columns 3, which gives 6 tiles.
            /// </summary>
            public override string ToString() => Name;
        }
        private GridLayout _selectedGridLayout;
        public GridLayout SelectedGridLayout {
            get => _selectedGridLayout;
            set {
                // The field is assigned before TryPersistCategoryLayout runs, because that method
                // reads _selectedGridLayout rather than the value passed in. At root scope
                // TryPersistCategoryLayout returns at once, so only _rootGridLayout is updated
                // there.
                if (value != _selectedGridLayout) {
                    _selectedGridLayout = value;
                    // If currently at root scope (no category), persist root override immediately
                    if (_selectedCategory == null) {
                        _rootGridLayout = value;
                    }
                    // If inside a category, persist layout per-category immediately
                    TryPersistCategoryLayout();
                    OnPropertyChanged(nameof(SelectedGridLayout));
                    RecomputeVisibleCollections();
                }
            }
        }

        // ONVIF discovery
        private readonly OnvifDiscoveryService _discoveryService = new();
        // Subnet fallback probe for RTSP when ONVIF WS-Discovery is blocked
        private readonly SubnetScanService _subnetScan = new();
        /// <summary>
        /// DiscoveredDevices is cleared and refilled by DiscoverAsync. Every change to it happens
        /// inside Dispatcher.Invoke callbacks, on the UI thread.
        /// </summary>
        public ObservableCollection<OnvifDeviceInfo> DiscoveredDevices { get; } = new();
        public ObservableCollection<string> DashboardRtspUris { get; } = new();
        public ObservableCollection<CameraEntry> SavedCameras { get; } = new();
        public ObservableCollection<CategoryEntry> Categories { get; } = new();
        public ObservableCollection<GridLayout> GridLayouts { get; } = new() {
            new GridLayout("2 x 2", 2, 2),
            new GridLayout("3 x 2", 2, 3),
            new GridLayout("3 x 3", 3, 3),
            new GridLayout("4 x 4", 4, 4),
            new GridLayout("5 x 4", 4, 5),
            new GridLayout("5 x 5", 5, 5),
            new GridLayout("6 x 6", 6, 6),
            new GridLayout("7 x 7", 7, 7),
            new GridLayout("8 x 8", 8, 8),
        };

        // Filtered dashboard tiles based on selected category and grid layout
        public ObservableCollection<string> VisibleDashboardRtspUris { get; } = new();
        // Mixed items for root scope (no category selected): categories + uncategorized cameras
        public ObservableCollection<object> VisibleRootItems { get; } = new();

        /// <summary>
        /// Field initializers run before this body, so _rootGridLayout is null until it is set
        /// here. The DispatcherTimer attaches to the dispatcher of the thread that builds this
        /// object, so the object has to be created on the UI thread.
        /// </summary>
        public MainViewModel() {
            // Initialize layout defaults before attaching handlers
            _selectedGridLayout = GridLayouts[0]; // default 2 x 2
            _rootGridLayout = _selectedGridLayout;

            // Initialize debounce timer on main thread
            _recomputeDebounceTimer = new System.Windows.Threading.DispatcherTimer {
                Interval = TimeSpan.FromMilliseconds(200),
                IsEnabled = false
            };
            // Each DebouncedRecompute call stops the timer and starts it again, so the interval
            // restarts every time. The tick stops the timer so it fires once. For example, changes
            // at 0, 50 and 120 ms produce a single recompute at about 320 ms.
            _recomputeDebounceTimer.Tick += (s, e) => {
                _recomputeDebounceTimer!.Stop();
                RecomputeVisibleCollections();
            };

            // Wire change handlers
            DashboardRtspUris.CollectionChanged += (_, __) => DebouncedRecompute();
            // A change to the saved cameras can alter category membership and which discovered
            // devices count as saved, so both the recompute and the saved-marking pass are
            // triggered.
            SavedCameras.CollectionChanged += (_, __) => {
                DebouncedRecompute();
                TryMarkSavedInDiscovered();
            };
            Categories.CollectionChanged += (_, __) => DebouncedRecompute();

            // Initial compute so root scope shows cameras immediately
            RecomputeVisibleCollections();
        }

        /// <summary>
        /// The null-conditional calls let this run safely before the timer exists. The constructor
        /// creates the timer before wiring any handler that calls this method.
        /// </summary>
        internal void DebouncedRecompute() {
            _recomputeDebounceTimer?.Stop();
            _recomputeDebounceTimer?.Start();
        }

        public bool IsDiscovering {
            get => _isDiscovering;
            set { if (value != _isDiscovering) { _isDiscovering = value; OnPropertyChanged(nameof(IsDiscovering)); } }
        }

        public bool IsFocused {
            get => _isFocused;
            set { if (value != _isFocused) { _isFocused = value; OnPropertyChanged(nameof(IsFocused)); } }
        }

        public string? FocusedUri {
            get => _focusedUri;
            set { if (value != _focusedUri) { _focusedUri = value; OnPropertyChanged(nameof(FocusedUri)); } }
        }

        public string? SelectedUri {
            get => _selectedUri;
            set { if (value != _selectedUri) { _selectedUri = value; OnPropertyChanged(nameof(SelectedUri)); } }
        }

        /// <summary>
        /// ReferenceEquals is used, so a different CategoryEntry object with the same values still
        /// counts as a new selection.
        /// </summary>
        public CategoryEntry? SelectedCategory {
            get => _selectedCategory;
            set {
                if (!ReferenceEquals(value, _selectedCategory)) {
                    _selectedCategory = value;
                    OnPropertyChanged(nameof(SelectedCategory));
                    OnPropertyChanged(nameof(IsInCategory));
                    // Adjust grid layout preference for the selected category
                    ApplyCategoryPreferredLayout();
                    // This runs after ApplyCategoryPreferredLayout, so the tiles are cut to the
                    // size of the layout just restored.
                    RecomputeVisibleCollections();
                }
            }
        }

        /// <summary>
        /// Bindings learn about changes to this computed property only through the extra
        /// notification raised in the SelectedCategory setter.
        /// </summary>
        public bool IsInCategory => _selectedCategory != null;

        // Store the last chosen grid layout while at root scope
        private GridLayout _rootGridLayout = null!;

        /// <summary>
        /// This assigns the field directly rather than going through SelectedGridLayout. As a
        /// result no layout is written back to the category, _rootGridLayout stays as it was, and
        /// the caller does the one recompute. If the category stores rows and columns that match an
        /// entry in GridLayouts, that layout is used. If the stored size matches no entry, the
        /// current layout stays. If the category stores no size, or no category is selected, the
        /// last root layout (_rootGridLayout) comes back.
        /// </summary>
        private void ApplyCategoryPreferredLayout() {
            try {
                if (_selectedCategory?.GridRows is int r && _selectedCategory?.GridColumns is int c) {
                    var match = GridLayouts.FirstOrDefault(g => g.Rows == r && g.Columns == c);
                    if (match != null && !Equals(match, _selectedGridLayout)) {
                        _selectedGridLayout = match;
                        OnPropertyChanged(nameof(SelectedGridLayout));
                    }
                } else {
                    // Switching to root scope: restore last chosen root layout if different
                    if (!Equals(_selectedGridLayout, _rootGridLayout)) {
                        _selectedGridLayout = _rootGridLayout;
                        OnPropertyChanged(nameof(SelectedGridLayout));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the current layout's size into the selected category, so
        /// ApplyCategoryPreferredLayout can restore it next time. Nothing happens at root scope, or
        /// when the stored size already matches. A category with rows 3 and columns 3 that switches
        /// to "4 x 4" stores 4 and 4.
        /// </summary>
        private void TryPersistCategoryLayout() {
            try {
                if (_selectedCategory == null) return;
                if (_selectedGridLayout == null) return;
                if (_selectedCategory.GridRows == _selectedGridLayout.Rows &&
                    _selectedCategory.GridColumns == _selectedGridLayout.Columns) {
                    return; // no change
                }
                _selectedCategory.GridRows = _selectedGridLayout.Rows;
                _selectedCategory.GridColumns = _selectedGridLayout.Columns;
                try {
                    System.Windows.Application.Current?.Dispatcher.Invoke(() => { });
                } catch { }
            }
            catch { }
        }

        /// <summary>
        /// A second call while one is running returns at once. The 12-second token is shared by
        /// both probes. The WS-Discovery probe gets 8 seconds, and the subnet scan gets a 600 ms
        /// argument. Both stream results through callbacks rather than returning lists. An
        /// exception from either task reaches the caller through WhenAll, after the finally block
        /// has reset IsDiscovering and disposed the token source.
        /// </summary>
        public async Task DiscoverAsync() {
            if (IsDiscovering) return;
            IsDiscovering = true;
            _cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            try {
                // Clearing here, on the calling thread, means devices from an earlier run are
                // dropped before the first callback adds new ones.
                DiscoveredDevices.Clear();
                // Progressive callback updates UI per device and start marker per device
                var wsTask = _discoveryService.ProbeStreamAsync(TimeSpan.FromSeconds(8), onDevice: d => {
                    // The callbacks run on probe threads, so the lookup, merge and add run
                    // synchronously on the UI thread. This also keeps the check-then-add steps
                    // from the two probes from interleaving.
                    System.Windows.Application.Current.Dispatcher.Invoke(() => {
                        // Merge devices by IP or shared XAddr to avoid duplicates from multiple probes
                        var key = d.IpAddress ?? d.XAddrs.FirstOrDefault() ?? d.EndpointAddress;
                        var existing = !string.IsNullOrWhiteSpace(key)
                            ? DiscoveredDevices.FirstOrDefault(x =>
                                (d.IpAddress != null && string.Equals(x.IpAddress, d.IpAddress, StringComparison.OrdinalIgnoreCase)) ||
                                (x.XAddrs.Count > 0 && d.XAddrs.Count > 0 && string.Equals(x.XAddrs[0], d.XAddrs[0], StringComparison.OrdinalIgnoreCase)))
                            : null;
                        // Both new and merged reports go on to enrichment. A device reported by
                        // both probes is therefore enriched more than once, and each run
                        // overwrites the device's fields again.
                        var target = existing ?? d;
                        if (existing == null) {
                            DiscoveredDevices.Add(d);
                        }
                        else {
                            // Merge new info into existing item
                            foreach (var x in d.XAddrs)
                                if (!existing.XAddrs.Contains(x)) existing.XAddrs.Add(x);
                            // On a merge, XAddrs are added only if they are not already present,
                            // and the endpoint address is filled only when it is blank. Existing
                            // values are never replaced.
                            if (string.IsNullOrWhiteSpace(existing.EndpointAddress) && !string.IsNullOrWhiteSpace(d.EndpointAddress))
                                existing.EndpointAddress = d.EndpointAddress;
                        }
                        // Start enrichment and save-marking for this target (existing or new)
                        StartEnrichmentAndMarkFor(target);
                    });
                }, ct: _cts.Token);

                // Fallback probe of the local class C range
                var scanTask = _subnetScan.ScanLocalClassCStreamAsync(TimeSpan.FromMilliseconds(600), onFound: d => {
                    // This is the same merge as the WS-Discovery callback. The two paths therefore
                    // fold a device found by both probes into one entry, whichever probe reports
                    // it first.
                    System.Windows.Application.Current.Dispatcher.Invoke(() => {
                        var key = d.IpAddress ?? d.XAddrs.FirstOrDefault() ?? d.EndpointAddress;
                        var existing = !string.IsNullOrWhiteSpace(key)
                            ? DiscoveredDevices.FirstOrDefault(x =>
                                (d.IpAddress != null && string.Equals(x.IpAddress, d.IpAddress, StringComparison.OrdinalIgnoreCase)) ||
                                (x.XAddrs.Count > 0 && d.XAddrs.Count > 0 && string.Equals(x.XAddrs[0], d.XAddrs[0], StringComparison.OrdinalIgnoreCase)))
                            : null;
                        var target = existing ?? d;
                        if (existing == null) {
                            DiscoveredDevices.Add(d);
                        }
                        else {
                            foreach (var x in d.XAddrs)
                                if (!existing.XAddrs.Contains(x)) existing.XAddrs.Add(x);
                            if (string.IsNullOrWhiteSpace(existing.EndpointAddress) && !string.IsNullOrWhiteSpace(d.EndpointAddress))
                                existing.EndpointAddress = d.EndpointAddress;
                        }
                        // Start enrichment and save-marking for this target
                        StartEnrichmentAndMarkFor(target);
                    });
                }, ct: _cts.Token);

                // Finishes only when both probes end, either on their own timeouts or through the
                // 12-second token.
                await Task.WhenAll(wsTask, scanTask);
            }
            finally {
                IsDiscovering = false;
                _cts?.Dispose();
                _cts = null;
            }
        }

        // Shared DNS cache and HttpClient to avoid socket starvation
        private static readonly ConcurrentDictionary<string, System.Net.IPAddress[]> _dnsCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both fields are static, so all instances share them. The cache keeps each resolved name
        /// for the life of the process. A lookup that throws adds nothing, because GetOrAdd stores
        /// a value only when the factory returns. The 2-second timeout applies to every title
        /// request.
        /// </summary>
        private static readonly HttpClient _sharedHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };

        // Starts ONVIF device info and HTTP title enrichment for a specific device target.
        private void StartEnrichmentAndMarkFor(OnvifDeviceInfo device) {
            // The enrichment task is not awaited. The saved-marking call at the end runs right
            // away, not after enrichment.
            try {
                _ = Task.Run(async () => {
                    // Primary: PTR from IP
                    try {
                        var ip = device.IpAddress;
                        // Reverse DNS runs only for a literal IP address. A non-blank IpAddress
                        // that does not parse is copied to Hostname as it is.
                        if (!string.IsNullOrWhiteSpace(ip) && IPAddress.TryParse(ip, out var parsed)) {
                            try {
                                var hostEntry = await Dns.GetHostEntryAsync(ip).ConfigureAwait(false);
                                if (!string.IsNullOrWhiteSpace(hostEntry.HostName)) {
                                    var name = hostEntry.HostName;
                                    // Every write to the device is sent back through
                                    // Dispatcher.Invoke, so property change notifications are
                                    // raised on the UI thread.
                                    System.Windows.Application.Current.Dispatcher.Invoke(() => device.Hostname = name);
                                }
                            } catch { }
                        } else if (!string.IsNullOrWhiteSpace(ip)) {
                            var name = ip!;
                            System.Windows.Application.Current.Dispatcher.Invoke(() => device.Hostname = name);
                        }
                    }
                    catch { }

                    // HTTP title
                    try {
                        var ip = device.IpAddress;
                        if (!string.IsNullOrWhiteSpace(ip)) {
                            var title = await TryFetchHttpTitle(ip).ConfigureAwait(false);
                            if (!string.IsNullOrWhiteSpace(title)) {
                                System.Windows.Application.Current.Dispatcher.Invoke(() => device.HttpTitle = title);
                            }
                        }
                    }
                    catch { }

                    // MAC → vendor resolution using ARP and local OUI
                    try {
                        // The vendor found from the MAC prefix fills Manufacturer only when it is
                        // still blank. The ONVIF step below runs later and overwrites Manufacturer
                        // whenever it gets a non-blank value, so the ONVIF answer wins.
                        var ip = device.IpAddress;
                        if (!string.IsNullOrWhiteSpace(ip)) {
                            var arp = new ArpService();
                            var mac = arp.TryGetMac(ip);
                            if (!string.IsNullOrWhiteSpace(mac)) {
                                var oui = new OuiVendorService();
                                var vend = oui.TryGetVendorByMac(mac);
                                System.Windows.Application.Current.Dispatcher.Invoke(() => {
                                    device.MacAddress = mac;
                                    if (string.IsNullOrWhiteSpace(device.Manufacturer) && !string.IsNullOrWhiteSpace(vend))
                                        device.Manufacturer = vend;
                                });
                            }
                        }
                    }
                    catch { }

                    // ONVIF device information (manufacturer/model)
                    try {
                        // The first XAddr is preferred as the ONVIF endpoint. When the device has
                        // none, the bare IP is passed instead. The query is made with empty
                        // credentials.
                        var endpoint = device.XAddrs.FirstOrDefault() ?? device.IpAddress;
                        if (!string.IsNullOrWhiteSpace(endpoint)) {
                            var media = new OnvifMediaClient(endpoint, string.Empty, string.Empty);
                            var (mfg, model) = await media.GetDeviceInformationAsync().ConfigureAwait(false);
                            if (!string.IsNullOrWhiteSpace(mfg)) {
                                var m = mfg!;
                                System.Windows.Application.Current.Dispatcher.Invoke(() => device.Manufacturer = m);
                            }
                            if (!string.IsNullOrWhiteSpace(model)) {
                                var mo = model!;
                                System.Windows.Application.Current.Dispatcher.Invoke(() => device.Model = mo);
                            }
                        }
                    }
                    catch { }
                }).ConfigureAwait(false);

                // Mark-as-saved emphasis update (idempotent)
                TryMarkSavedInDiscovered();
            }
            catch { }
        }

        internal static string? ExtractHost(string? value) {
            if (string.IsNullOrWhiteSpace(value)) return null;
            if (Uri.TryCreate(value, UriKind.Absolute, out var u)) return u.Host;
            return value;
        }

        private static async Task<string?> TryFetchHttpTitle(string host) {
            try {
                foreach (var scheme in new[] { "http", "https" }) {
                    try {
                        var url = $"{scheme}://{host}/";
                        // The response status is not checked, so the body of any response that
                        // arrives is searched for a title.
                        using var resp = await _sharedHttpClient.GetAsync(url, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
                        var html = await resp.Content.ReadAsStringAsync();
                        var title = ExtractTitle(html);
                        if (!string.IsNullOrWhiteSpace(title)) return title;
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Takes the text between the first '&gt;' after "&lt;title" and the next "&lt;/title&gt;",
        /// trims it and decodes HTML entities. For example, "&lt;TITLE lang=en&gt; Cam &amp;amp;
        /// NVR &lt;/title&gt;" gives "Cam &amp; NVR". A tag that is missing or not closed gives
        /// null.
        /// </summary>
        private static string? ExtractTitle(string html) {
            try {
                if (string.IsNullOrEmpty(html)) return null;
                var idx = html.IndexOf("<title", StringComparison.OrdinalIgnoreCase);
                if (idx < 0) return null;
                var start = html.IndexOf('>', idx);
                if (start < 0) return null;
                var end = html.IndexOf("</title>", start, StringComparison.OrdinalIgnoreCase);
                if (end < 0) return null;
                var title = html.Substring(start + 1, end - (start + 1)).Trim();
                return WebUtility.HtmlDecode(title);
            }
            catch { return null; }
        }

        // Marks discovered devices as saved when their host/IP or any xaddr host matches a saved camera.
        // Re-entrancy protected: if a marking task is already running, we mark dirty and return.
        private int _markSavedState = 0; // 0=idle, 1=running, 2=dirty

        /// <summary>
        /// _markSavedState is 0 when idle, 1 while a pass runs, and 2 when another pass is
        /// requested during a run. A call made off the UI thread posts itself to the dispatcher and
        /// returns, so the collection snapshots below are taken on the UI thread.
        /// </summary>
        private void TryMarkSavedInDiscovered() {
            try {
                var disp = System.Windows.Application.Current?.Dispatcher;
                if (disp != null && !disp.CheckAccess()) { disp.InvokeAsync(TryMarkSavedInDiscovered); return; }
                // Debounce repeated calls: if running, mark dirty and return; if the run ended meanwhile, start anew
                var prev = Interlocked.CompareExchange(ref _markSavedState, 1, 0);
                // Trace of the guard. From 1, the second exchange sets 2 and the call returns.
                // From 2, it stays 2 and the call returns. If the pass ended between the checks
                // and the state is 0 again, the third exchange claims it and this call runs.
                if (prev != 0 && (Interlocked.CompareExchange(ref _markSavedState, 2, 1) != 0 || Interlocked.CompareExchange(ref _markSavedState, 1, 0) != 0)) return;

                if (AppConfigProvider.Current == null) { Interlocked.Exchange(ref _markSavedState, 0); return; }

                // Each saved camera gives up to four candidates: its Host, and the hosts of its
                // main URL, substream URL and ONVIF address. Blank entries are skipped later.
                var camHosts = new System.Collections.Generic.List<string?>();
                foreach (var cam in SavedCameras.ToList()) {
                    try {
                        camHosts.Add(cam.Host);
                        camHosts.Add(ExtractHost(cam.RtspUrl));
                        camHosts.Add(ExtractHost(cam.SubstreamRtspUrl));
                        camHosts.Add(ExtractHost(cam.OnvifXAddr));
                    }
                    catch { }
                }

                // Snapshots are taken so the background task never reads the live collections. A
                // device added after this point is picked up only by a later pass.
                var devices = DiscoveredDevices.ToList();

                // Offload DNS lookups and comparisons to background to keep UI thread responsive.
                Task.Run(() => {
                    try {
                        var camHostSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var h in camHosts) {
                            if (string.IsNullOrWhiteSpace(h)) continue;
                            // Literal addresses are normalized through IPAddress.ToString so they
                            // compare equal to the device's address. Names are resolved, through
                            // the cache, to their IPv4 addresses only.
                            if (System.Net.IPAddress.TryParse(h, out var ip)) camHostSet.Add(ip.ToString());
                            else {
                                try {
                                    var addrs = _dnsCache.GetOrAdd(h!, hh => System.Net.Dns.GetHostAddresses(hh));
                                    foreach (var a in addrs) if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) camHostSet.Add(a.ToString());
                                }
                                catch { }
                            }
                        }

                        var computeFlags = new System.Collections.Generic.List<(OnvifDeviceInfo dev, bool hit)>();
                        foreach (var dev in devices) {
                            try {
                                var ip = dev.IpAddress;
                                if (string.IsNullOrWhiteSpace(ip)) {
                                    computeFlags.Add((dev, false));
                                    continue;
                                }
                                // The device's address is its parsed literal, or the first IPv4
                                // address its name resolves to. A device with no address, or one
                                // that cannot be resolved, is never marked as saved.
                                string? devIp = null;
                                if (System.Net.IPAddress.TryParse(ip, out var ia)) devIp = ia.ToString();
                                else {
                                    try {
                                        var addrs = _dnsCache.GetOrAdd(ip, hh => System.Net.Dns.GetHostAddresses(hh));
                                        foreach (var a in addrs) if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) { devIp = a.ToString(); break; }
                                    }
                                    catch { }
                                }

                                var isHit = !string.IsNullOrWhiteSpace(devIp) && camHostSet.Contains(devIp!);
                                computeFlags.Add((dev, isHit));
                            }
                            catch { computeFlags.Add((dev, false)); }
                        }

                        // Apply UI updates on dispatcher
                        System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() => {
                            // Every device in the snapshot gets IsSaved set, so a device whose
                            // saved camera was removed goes back to false.
                            foreach (var (dev, isHit) in computeFlags) {
                                try { dev.IsSaved = isHit; } catch { }
                            }
                        });
                    }
                    catch { }
                    finally {
                        // The state is reset once the work is queued. If a request arrived during
                        // the pass, one more pass is posted to the dispatcher, so the latest saved
                        // cameras are always applied in the end.
                        var next = Interlocked.Exchange(ref _markSavedState, 0);
                        if (next == 2) System.Windows.Application.Current?.Dispatcher?.InvokeAsync(TryMarkSavedInDiscovered);
                    }
                });
            }
            catch { try { Interlocked.Exchange(ref _markSavedState, 0); } catch { } }
        }

        /// <summary>
        /// Blank or duplicate URIs are ignored. The add also fires CollectionChanged, which starts
        /// a debounced recompute, but the direct call updates the tiles right away.
        /// </summary>
        public void AddRtspToDashboard(string rtspUri) {
            if (string.IsNullOrWhiteSpace(rtspUri)) return;
            if (!DashboardRtspUris.Contains(rtspUri)) {
                DashboardRtspUris.Add(rtspUri);
                RecomputeVisibleCollections();
            }
        }

        /// <summary>
        /// No duplicate check is made here. The collection handler does the recompute and
        /// saved-marking.
        /// </summary>
        public void SaveCamera(WelbeTia.Models.CameraEntry entry) {
            if (entry == null) return;
            SavedCameras.Add(entry);
        }

        /// <summary>
        /// An exact match on either the main or the substream URL returns the main URL, or the
        /// input when the main URL is blank. Otherwise the host is compared with each camera's
        /// Host, ignoring case, or with the hosts of its URLs, matching case exactly. A host match
        /// counts only when the camera has a main URL. With no match the input is returned
        /// unchanged.
        /// </summary>
        public string GetMainStreamFor(string rtspOrHost) {
            try {
                // If caller provided a saved cameras URL (sub or main) find saved entry and return RtspUrl (main)
                var saved = SavedCameras.FirstOrDefault(c => string.Equals(c.SubstreamRtspUrl, rtspOrHost, StringComparison.OrdinalIgnoreCase) || string.Equals(c.RtspUrl, rtspOrHost, StringComparison.OrdinalIgnoreCase));
                if (saved != null) return string.IsNullOrWhiteSpace(saved.RtspUrl) ? rtspOrHost : saved.RtspUrl;

                // Otherwise try match by host
                var host = ExtractHost(rtspOrHost);
                if (!string.IsNullOrWhiteSpace(host)) {
                    var entry = SavedCameras.FirstOrDefault(c =>
                        string.Equals(c.Host, host, StringComparison.OrdinalIgnoreCase) ||
                        (!string.IsNullOrWhiteSpace(c.RtspUrl) && ExtractHost(c.RtspUrl) == host) ||
                        (!string.IsNullOrWhiteSpace(c.SubstreamRtspUrl) && ExtractHost(c.SubstreamRtspUrl) == host));
                    if (entry != null && !string.IsNullOrWhiteSpace(entry.RtspUrl)) return entry.RtspUrl;
                }
            }
            catch { }
            return rtspOrHost;
        }

        /// <summary>
        /// This is the mirror of GetMainStreamFor. An exact match returns the substream URL, then
        /// falls back to the main URL, then to the input. A host match counts only when the camera
        /// has a substream. For example, a camera saved with only a main URL gives its main URL
        /// back.
        /// </summary>
        public string GetSubStreamFor(string rtspOrHost) {
            try {
                // Try direct match to saved camera (if input was main or substream)
                var saved = SavedCameras.FirstOrDefault(c =>
                    string.Equals(c.RtspUrl, rtspOrHost, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(c.SubstreamRtspUrl, rtspOrHost, StringComparison.OrdinalIgnoreCase));
                if (saved != null) return string.IsNullOrWhiteSpace(saved.SubstreamRtspUrl) ? (saved.RtspUrl ?? rtspOrHost) : saved.SubstreamRtspUrl!;

                // Fallback: try match by host
                var host = ExtractHost(rtspOrHost);
                if (!string.IsNullOrWhiteSpace(host)) {
                    var entry = SavedCameras.FirstOrDefault(c =>
                        string.Equals(c.Host, host, StringComparison.OrdinalIgnoreCase) ||
                        (!string.IsNullOrWhiteSpace(c.RtspUrl) && ExtractHost(c.RtspUrl) == host) ||
                        (!string.IsNullOrWhiteSpace(c.SubstreamRtspUrl) && ExtractHost(c.SubstreamRtspUrl) == host));
                    if (entry != null && !string.IsNullOrWhiteSpace(entry.SubstreamRtspUrl)) return entry.SubstreamRtspUrl!;
                }
            }
            catch { }
            return rtspOrHost;
        }

        /// <summary>
        /// At root scope the first rows × columns dashboard entries are taken, whatever their
        /// categories. In a category, only the URIs that belong to it are taken, up to the same
        /// limit. Each tile shows the substream URL when one is known, to keep the grid light.
        /// </summary>
        private IReadOnlyList<string> GetVisibleUrisForActiveContext() {
            int rows = _selectedGridLayout.Rows;
            int cols = _selectedGridLayout.Columns;
            int needed = rows * cols;

            if (_selectedCategory == null) {
                // No category → show all uncategorized tiles
                var allUris = new System.Collections.Generic.List<string>(needed);
                foreach (var uri in DashboardRtspUris.Take(needed)) allUris.Add(GetSubStreamFor(uri));
                return allUris;
            }

            var uris = new System.Collections.Generic.List<string>(needed);
            foreach (var uri in DashboardRtspUris) {
                if (IsUriInCategory(uri, _selectedCategory.Name)) {
                    uris.Add(GetSubStreamFor(uri));
                    if (uris.Count >= needed) break;
                }
            }
            return uris;
        }

        /// <summary>
        /// Returns positions in DashboardRtspUris that line up one-to-one with the tiles of
        /// GetVisibleUrisForActiveContext. MoveCameraInActiveScope uses them to turn a tile
        /// position into a real index.
        /// </summary>
        internal IReadOnlyList<int> GetVisibleDashboardIndices() {
            int rows = _selectedGridLayout.Rows;
            int cols = _selectedGridLayout.Columns;
            int needed = rows * cols;

            var indices = new System.Collections.Generic.List<int>(needed);
            if (_selectedCategory == null) {
                // No category → include all tiles up to grid size, regardless of assigned categories
                for (int i = 0; i < DashboardRtspUris.Count && indices.Count < needed; i++) indices.Add(i);
                return indices;
            }
            for (int i = 0; i < DashboardRtspUris.Count; i++) {
                var uri = DashboardRtspUris[i];
                if (IsUriInCategory(uri, _selectedCategory!.Name)) {
                    indices.Add(i);
                }
                if (indices.Count >= needed) break;
            }
            return indices;
        }

        /// <summary>
        /// The URI is first mapped to its main stream, so a substream tile finds the same saved
        /// camera. It matches on the single CategoryName or on any entry in CategoryNames, ignoring
        /// case. A URI with no saved camera belongs to no category.
        /// </summary>
        private bool IsUriInCategory(string uri, string categoryName) {
            if (string.IsNullOrWhiteSpace(categoryName)) return false;
            try {
                var main = GetMainStreamFor(uri);
                var entry = SavedCameras.FirstOrDefault(c =>
                    string.Equals(c.RtspUrl, main, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(c.SubstreamRtspUrl, main, StringComparison.OrdinalIgnoreCase));
                if (entry == null) return false;
                if (string.Equals(entry.CategoryName, categoryName, StringComparison.OrdinalIgnoreCase)) return true;
                if (entry.CategoryNames != null && entry.CategoryNames.Any(n => string.Equals(n, categoryName, StringComparison.OrdinalIgnoreCase))) return true;
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// CategoryNames[0] takes priority over CategoryName. A camera counts as uncategorized only
        /// when both are empty or blank, or when it is not saved at all.
        /// </summary>
        private string? GetCategoryNameForUri(string uri) {
            try {
                var main = GetMainStreamFor(uri);
                var entry = SavedCameras.FirstOrDefault(c =>
                    string.Equals(c.RtspUrl, main, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(c.SubstreamRtspUrl, main, StringComparison.OrdinalIgnoreCase));
                if (entry != null) {
                    if (entry.CategoryNames != null && entry.CategoryNames.Count > 0) return entry.CategoryNames[0];
                    return entry.CategoryName;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Categories fill the first slots, then uncategorized cameras fill what is left. For
        /// example, on a 2 x 2 grid with 3 categories the result is those 3 plus the first
        /// uncategorized camera. With 4 or more categories, no cameras are shown.
        /// </summary>
        private IReadOnlyList<object> GetVisibleRootItems() {
            int rows = _selectedGridLayout.Rows;
            int cols = _selectedGridLayout.Columns;
            int needed = rows * cols;
            var items = new System.Collections.Generic.List<object>(needed);

            foreach (var cat in Categories) {
                items.Add(cat);
                if (items.Count >= needed) return items;
            }
            foreach (var uri in DashboardRtspUris) {
                if (string.IsNullOrWhiteSpace(GetCategoryNameForUri(uri))) {
                    items.Add(GetSubStreamFor(uri));
                    if (items.Count >= needed) break;
                }
            }
            return items;
        }

        /// <summary>
        /// Uses the same slot arithmetic as GetVisibleRootItems. With 3 categories on a 2 x 2 grid,
        /// placedCats is 3 and one slot is left, so at most one index is returned. The list holds
        /// DashboardRtspUris positions for the camera tiles only.
        /// </summary>
        internal IReadOnlyList<int> GetVisibleRootUncategorizedIndices() {
            int rows = _selectedGridLayout.Rows;
            int cols = _selectedGridLayout.Columns;
            int needed = rows * cols;
            int placedCats = System.Math.Min(Categories.Count, needed);
            int slotsForUncategorized = System.Math.Max(0, needed - placedCats);
            var list = new System.Collections.Generic.List<int>(slotsForUncategorized);
            if (slotsForUncategorized <= 0) return list;
            for (int i = 0; i < DashboardRtspUris.Count && list.Count < slotsForUncategorized; i++) {
                var uri = DashboardRtspUris[i];
                if (string.IsNullOrWhiteSpace(GetCategoryNameForUri(uri))) list.Add(i);
            }
            return list;
        }

        /// <summary>
        /// In a category, positions count the visible camera tiles. At root scope they count only
        /// the uncategorized camera tiles, not the category tiles in front of them. For example,
        /// with visible indices [1, 4, 6], a move from 0 to 2 becomes Move(1, 6). Out-of-range
        /// positions are ignored.
        /// </summary>
        public void MoveCameraInActiveScope(int fromVisibleIndex, int toVisibleIndex) {
            try {
                if (fromVisibleIndex == toVisibleIndex) return;

                if (_selectedCategory != null) {
                    var visibleList = GetVisibleDashboardIndices();
                    if (fromVisibleIndex < 0 || fromVisibleIndex >= visibleList.Count) return;
                    if (toVisibleIndex < 0 || toVisibleIndex >= visibleList.Count) return;
                    var realFrom = visibleList[fromVisibleIndex];
                    var realTo = visibleList[toVisibleIndex];
                    if (realFrom == realTo) return;
                    DashboardRtspUris.Move(realFrom, realTo);
                }
                else {
                    var rootList = GetVisibleRootUncategorizedIndices();
                    if (fromVisibleIndex < 0 || fromVisibleIndex >= rootList.Count) return;
                    if (toVisibleIndex < 0 || toVisibleIndex >= rootList.Count) return;
                    var realFrom = rootList[fromVisibleIndex];
                    var realTo = rootList[toVisibleIndex];
                    if (realFrom == realTo) return;
                    DashboardRtspUris.Move(realFrom, realTo);
                }

                // The Move also starts a debounced recompute. This direct call makes the reordered
                // tiles appear at once.
                RecomputeVisibleCollections();
            }
            catch { }
        }

        /// <summary>
        /// Both visible collections are rebuilt in every call, whatever the scope, so switching
        /// scope needs no extra work.
        /// </summary>
        public void RecomputeVisibleCollections() {
            try {
                var desired = GetVisibleUrisForActiveContext();
                ApplyOrderWithMoves(VisibleDashboardRtspUris, desired);

                var desiredRoot = GetVisibleRootItems();
                ApplyOrderWithMoves(VisibleRootItems, desiredRoot);
            }
            catch { }
        }

        /// <summary>
        /// Changes the target in place rather than replacing it, so tiles that stay keep their
        /// bound items, for example a stream that is already playing. Items not in the desired list
        /// are removed. Each desired position is then filled by moving a later match forward,
        /// inserting, or appending.
        /// </summary>
        private static void ApplyOrderWithMoves<T>(ObservableCollection<T> target, IReadOnlyList<T> desired) {
            // Remove items not desired
            for (int i = target.Count - 1; i >= 0; i--) {
                // Removal runs backwards so RemoveAt does not shift the items still to be checked.
                var item = target[i];
                bool keep = false;
                for (int d = 0; d < desired.Count; d++) {
                    if (Equals(item, desired[d])) { keep = true; break; }
                }
                if (!keep) target.RemoveAt(i);
            }
            // Ensure order using Move operations (keeps items live/playing)
            for (int i = 0; i < desired.Count; i++) {
                // Trace: target [A, B, C] and desired [C, A, D]. Removal leaves [A, C]. At
                // position 0, Move(1, 0) gives [C, A]. Position 1 already matches. Position 2 is
                // past the end, so D is appended, giving [C, A, D].
                var want = desired[i];
                if (i >= target.Count) {
                    target.Add(want);
                    continue;
                }
                if (!Equals(target[i], want)) {
                    int currentIndex = -1;
                    for (int j = i + 1; j < target.Count; j++) {
                        if (Equals(target[j], want)) { currentIndex = j; break; }
                    }
                    if (currentIndex >= 0) {
                        target.Move(currentIndex, i);
                    }
                    else {
                        target.Insert(i, want);
                    }
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the name only when no argument is given. Every caller in this
        /// class passes nameof explicitly, including those that raise notifications for other
        /// properties.
        /// </summary>
        internal void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
