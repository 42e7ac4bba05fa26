using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using WelbeTia.Models;

namespace WelbeTia.Services
{
    // Streaming subnet sweep. ONVIF discovery (UDP multicast/broadcast tricks) fails on many
    // networks; a plain unicast HTTP sweep of the local subnet finds cameras on the common
    // ONVIF ports and emits each one the instant its ONVIF service port answers, so the user
    // can add a device while the sweep keeps running.
    public sealed class SubnetScanService
    {
        /// <summary>
        /// Upper bound on hosts probed at once. Each host opens one request per candidate port, so
        /// up to 250 requests (50 × 5) can be in flight.
        /// </summary>
        private const int MaxParallelHosts = 50;
        private const int MinPrefixLength = 22; // cap the sweep at /22 (1022 hosts) for safety

        /// <summary>
        /// One IPv4 network from a local interface address, held as a host-order uint with the host
        /// bits cleared.
        /// </summary>
        private sealed class LocalSubnet
        {
            public required uint Network { get; init; }
            public required int PrefixLength { get; init; }
            /// <summary>True when the interface also carries a default gateway, i.e. it is a
            /// real LAN/Wi-Fi interface rather than a static/virtual address.</summary>
            public required bool HasGateway { get; init; }
            /// <summary>Hyper-V / WSL / VPN / tunnel / loopback adapters.</summary>
            public required bool IsVirtual { get; init; }

            public IEnumerable<string> EnumerateHosts()
            {
                var hostBits = 32 - PrefixLength;
                // A /31 or /32 has no network or broadcast address to drop, so every address is
                // returned.
                if (hostBits <= 1)
                {
                    for (uint i = 0; i < (1 << hostBits); i++) yield return ToIp(Network + i);
                    yield break;
                }

                var count = 1u << hostBits;
                for (uint i = 1; i < count - 1; i++) yield return ToIp(Network + i); // skip network + broadcast
            }

            public override string ToString() => $"{ToIp(Network)}/{PrefixLength}";
        }

        // Ports an ONVIF device is usually reachable on (most brands use 80).
        static readonly int[] CandidatePorts = { 80, 8000, 8080, 8899, 10080 };

        /// <summary>
        /// One client serves every probe so connections are reused. Per-request cancellation
        /// tokens, not the client's Timeout, bound each probe.
        /// </summary>
        static readonly HttpClient _sharedHttpClient = new HttpClient();

        /// <summary>
        /// Sweeps only the first subnet in GetLocalSubnets' order. With no up, private IPv4
        /// interface it returns a completed task and onFound is never called.
        /// </summary>
        public Task ScanLocalClassCStreamAsync(
            TimeSpan timeoutPerHost,
            Action<OnvifDeviceInfo> onFound,
            CancellationToken ct)
        {
            var subnet = GetLocalSubnets().FirstOrDefault();
            if (subnet == null) return Task.CompletedTask;

            var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var locker = new object();
            return ScanIpsAsync(subnet.EnumerateHosts(), timeoutPerHost, null, onFound, emitted, locker, ct);
        }

        public Task ScanAllLocalSubnetsStreamAsync(
            TimeSpan timeoutPerHost,
            Action<string>? onProgress,
            Action<OnvifDeviceInfo> onFound,
            CancellationToken ct)
        {
            var subnets = GetLocalSubnets();
            // Lazily merges all subnets and drops addresses already yielded, so a subnet reported
            // by two adapters is probed once.
            IEnumerable<string> Hosts()
            {
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var subnet in subnets)
                    foreach (var ip in subnet.EnumerateHosts())
                        if (seen.Add(ip)) yield return ip;
            }

            var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var locker = new object();
            return ScanIpsAsync(Hosts(), timeoutPerHost, onProgress, onFound, emitted, locker, ct);
        }

        public IReadOnlyList<string> DescribeLocalSubnets()
            => GetLocalSubnets().Select(s => s.ToString()).ToList();

        /// <summary>
        /// Completes normally on cancellation and on any failure, so awaiting the sweep never
        /// throws. Results arrive only through onFound.
        /// </summary>
        private static async Task ScanIpsAsync(
            IEnumerable<string> ips,
            TimeSpan timeoutPerHost,
            Action<string>? onProgress,
            Action<OnvifDeviceInfo> onFound,
            HashSet<string> emitted,
            object locker,
            CancellationToken ct)
        {
            try
            {
                var po = new ParallelOptions { MaxDegreeOfParallelism = MaxParallelHosts, CancellationToken = ct };
                await Parallel.ForEachAsync(ips, po, async (ip, token) =>
                {
                    // A throwing progress callback must not stop this host's probe.
                    try { onProgress?.Invoke(ip); } catch { }
                    await ProbeHostAsync(ip, timeoutPerHost, emitted, locker, onFound, token).ConfigureAwait(false);
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch { }
        }

        private static async Task ProbeHostAsync(
            string ip,
            TimeSpan timeoutPerHost,
            HashSet<string> emitted,
            object locker,
            Action<OnvifDeviceInfo> onFound,
            CancellationToken ct)
        {
            if (ct.IsCancellationRequested) return;

            // One deadline covers all ports of this host. It is linked to the sweep token, so
            // stopping the sweep also cancels in-flight probes.
            using var hostCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            hostCts.CancelAfter(timeoutPerHost);

            // ToList starts every port probe now, so they run concurrently.
            var probes = CandidatePorts
                .Select(port => ProbePortAsync(ip, port, hostCts.Token))
                .ToList();

            // Emit on the first port that answers like an ONVIF device instead of waiting for
            // every port to time out — the common case (port 80 open) resolves in one roundtrip.
            while (probes.Count > 0)
            {
                var done = await Task.WhenAny(probes).ConfigureAwait(false);
                probes.Remove(done);
                var hit = await done.ConfigureAwait(false);
                if (hit == null) continue;

                // Cancels the remaining ports' requests; their results are ignored once this
                // method returns.
                try { hostCts.Cancel(); } catch { }

                lock (locker)
                {
                    // The emitted set is shared by the whole sweep, so each address is reported at
                    // most once.
                    if (!emitted.Add(ip)) return;

                    var info = new OnvifDeviceInfo
                    {
                        EndpointAddress = "urn:" + ip,
                        Scopes = null,
                        Types = null
                    };
                    info.XAddrs.Add(hit);

                    // onFound runs on a pool thread while the lock is held, so callbacks never
                    // overlap and a slow callback delays other hosts. Its exceptions are
                    // swallowed.
                    try { onFound(info); } catch { }
                }
                return;
            }
        }

        private static async Task<string?> ProbePortAsync(string ip, int port, CancellationToken ct)
        {
            var url = $"http://{ip}:{port}/onvif/device_service";

            // Refused connections, protocol errors, the host deadline and cancellation all become
            // null, meaning no answer on this port.
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                // Only the headers are awaited; the body is never read.
                using var resp = await _sharedHttpClient
                    .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                    .ConfigureAwait(false);

                // Any HTTP response (even 401/404) means ONVIF-style HTTP stack exists here.
                return url;
            }
            catch { return null; }
        }

        private static string ToIp(uint value)
        {
            // Converts host order to a dotted quad with the highest byte first, so 0xC0A80105
            // becomes 192.168.1.5.
            return $"{(value >> 24) & 255}.{(value >> 16) & 255}.{(value >> 8) & 255}.{value & 255}";
        }

        private static uint ToUInt(IPAddress ip)
        {
            var b = ip.GetAddressBytes();
            // GetAddressBytes is in network (big-endian) order, so byte 0 lands in the top bits.
            // Expects a 4-byte IPv4 address.
            return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }

        /// <summary>
        /// Expects IPv4 bytes. Only these three ranges are swept, so public and link-local
        /// addresses never become subnets.
        /// </summary>
        private static bool IsPrivate(byte[] b)
        {
            if (b[0] == 10) return true; // 10.0.0.0/8
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true; // 172.16.0.0/12
            return b[0] == 192 && b[1] == 168; // 192.168.0.0/16
        }

        /// <summary>
        /// Hyper-V / WSL / VPN / tunnel / loopback adapters. Their addresses live in the same
        /// RFC1918 ranges as home LANs, so scanning one sweeps the hypervisor's network (or a
        /// VPN's) instead of the real one — and typically finds nothing.
        /// </summary>
        private static bool LooksVirtual(NetworkInterface ni)
        {
            switch (ni.NetworkInterfaceType)
            {
                case NetworkInterfaceType.Ppp:
                case NetworkInterfaceType.Tunnel:
                case NetworkInterfaceType.Loopback:
                    return true;
            }

            // Lower-cased substring match on description plus name, so a broad marker such as
            // "virtual" flags any adapter containing it. The result only affects ordering and
            // never drops a subnet.
            string text = (ni.Description + " " + ni.Name).ToLowerInvariant();
            string[] markers =
            {
                "hyper-v", "vethernet", "virtualbox", "vmware", "virtual", "tap-", "tap ",
                "wireguard", "vpn", "wsl", "docker", "loopback", "tailscale", "zerotier",
            };
            return markers.Any(text.Contains);
        }

        private static List<LocalSubnet> GetLocalSubnets()
        {
            var subnets = new List<LocalSubnet>();

            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // A failure on one adapter skips only that adapter.
                    try
                    {
                        if (ni.OperationalStatus != OperationalStatus.Up) continue; // skip disconnected adapters
                        if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

                        var props = ni.GetIPProperties();
                        var hasGateway = props.GatewayAddresses.Any(
                            g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));

                        foreach (var addr in props.UnicastAddresses)
                        {
                            if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                            if (!IsPrivate(addr.Address.GetAddressBytes())) continue;

                            var ip = ToUInt(addr.Address);
                            var prefix = addr.PrefixLength;
                            // A missing or out-of-range prefix falls back to /24.
                            if (prefix <= 0 || prefix > 32) prefix = 24;
                            if (prefix < MinPrefixLength) prefix = MinPrefixLength;

                            var mask = prefix == 0 ? 0u : 0xFFFFFFFFu << (32 - prefix);
                            var network = ip & mask;

                            // Several addresses in one network add a single entry, keeping the
                            // flags of the first interface seen.
                            if (subnets.Any(s => s.Network == network && s.PrefixLength == prefix)) continue;

                            subnets.Add(new LocalSubnet
                            {
                                Network = network,
                                PrefixLength = prefix,
                                HasGateway = hasGateway,
                                IsVirtual = LooksVirtual(ni)
                            });
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // Real adapters with a gateway first, virtual adapters last — the single-subnet sweep
            // picks just the first entry, so this decides which network gets scanned.
            return subnets.OrderBy(s => s.IsVirtual).ThenByDescending(s => s.HasGateway).ToList();
        }
    }
}
