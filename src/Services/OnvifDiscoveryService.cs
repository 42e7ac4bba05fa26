/*
 * Finds ONVIF video devices on the local networks by sending one WS-Discovery Probe from each up
 * IPv4 interface and listening for ProbeMatch replies. Each interface gets its own UDP socket; all
 * sockets are read in parallel and share one set of seen keys, so a device reaches the callback
 * once even if it answers on several interfaces or repeats itself. Replies are parsed regardless
 * of namespace prefix, and malformed datagrams are ignored. The call returns only when the timeout
 * elapses or the token is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using WelbeTia.Models;

namespace WelbeTia.Services
{
    /// <summary>ONVIF WS-Discovery: multicasts a Probe for NetworkVideoTransmitters and streams back each device that answers.</summary>
    public sealed class OnvifDiscoveryService
    {
        private static readonly IPEndPoint MulticastEndpoint = new(IPAddress.Parse("239.255.255.250"), 3702);

        /// <summary>
        /// {0} takes a fresh GUID per call, giving each probe its own MessageID.
        /// </summary>
        private const string ProbeTemplate = @"<?xml version=""1.0"" encoding=""utf-8""?>
<s:Envelope xmlns:s=""http://www.w3.org/2003/05/soap-envelope"" xmlns:a=""http://schemas.xmlsoap.org/ws/2004/08/addressing"" xmlns:d=""http://schemas.xmlsoap.org/ws/2005/04/discovery"" xmlns:dn=""http://www.onvif.org/ver10/network/wsdl"">
  <s:Header>
    <a:MessageID>uuid:{0}</a:MessageID>
    <a:To s:mustUnderstand=""true"">urn:schemas-xmlsoap-org:ws:2005:04:discovery</a:To>
    <a:Action s:mustUnderstand=""true"">http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe</a:Action>
  </s:Header>
  <s:Body>
    <d:Probe>
      <d:Types>dn:NetworkVideoTransmitter</d:Types>
    </d:Probe>
  </s:Body>
</s:Envelope>";

        /// <summary>
        /// Sends the probe from every up, non-loopback IPv4 interface and reports each endpoint not seen
        /// before through <paramref name="onDevice"/> until the timeout or the token ends.
        /// </summary>
        public async Task ProbeStreamAsync(TimeSpan timeout, Action<OnvifDeviceInfo> onDevice, CancellationToken ct)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Receive loops watch this linked token, so either the caller's cancellation or the
            // timeout ends the search.
            cts.CancelAfter(timeout);

            var probe = Encoding.UTF8.GetBytes(string.Format(ProbeTemplate, Guid.NewGuid()));
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var clients = new List<UdpClient>();
            try
            {
                foreach (var local in GetLocalIPv4Addresses())
                {
                    try
                    {
                        // Port 0 lets the system choose a local port; the client joins the list
                        // before any setup, so the finally block disposes it even if setup or
                        // sending throws.
                        var client = new UdpClient(new IPEndPoint(local, 0));
                        clients.Add(client);
                        // Sends the multicast out of this interface rather than the default one.
                        client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, local.GetAddressBytes());
                        await client.SendAsync(probe, probe.Length, MulticastEndpoint).ConfigureAwait(false);
                    }
                    catch { }
                }

                // Replies come back to the socket that sent the probe, so every client is read;
                // this await lasts until the token ends even if all devices answered early.
                await Task.WhenAll(clients.Select(c => ReceiveAsync(c, seen, onDevice, cts.Token))).ConfigureAwait(false);
            }
            finally
            {
                foreach (var c in clients) c.Dispose();
            }
        }

        private static async Task ReceiveAsync(UdpClient client, HashSet<string> seen, Action<OnvifDeviceInfo> onDevice, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                UdpReceiveResult result;
                // A socket error loses only that read; the loop keeps listening.
                try { result = await client.ReceiveAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                catch (SocketException) { continue; }

                foreach (var device in ParseProbeMatches(result.Buffer))
                {
                    // Replies without an endpoint address are keyed by their space-joined XAddrs.
                    var key = device.EndpointAddress ?? string.Join(" ", device.XAddrs);
                    // The set is shared by receive loops running at the same time.
                    lock (seen)
                    {
                        if (!seen.Add(key)) continue;
                    }
                    // Because of ConfigureAwait(false) the callback may run on a thread-pool
                    // thread; its exceptions are swallowed so listening continues.
                    try { onDevice(device); } catch { }
                }
            }
        }

        private static List<OnvifDeviceInfo> ParseProbeMatches(byte[] buffer)
        {
            var devices = new List<OnvifDeviceInfo>();
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(Encoding.UTF8.GetString(buffer));
                // local-name() ignores namespace prefixes, so replies binding the discovery
                // namespace to any prefix still match.
                var matches = doc.SelectNodes("//*[local-name()='ProbeMatch']");
                if (matches == null) return devices;
                foreach (XmlNode match in matches)
                {
                    var device = new OnvifDeviceInfo
                    {
                        EndpointAddress = Text(match, "*[local-name()='EndpointReference']/*[local-name()='Address']"),
                        Types = Text(match, "*[local-name()='Types']"),
                        Scopes = Text(match, "*[local-name()='Scopes']")
                    };
                    var xaddrs = Text(match, "*[local-name()='XAddrs']");
                    if (xaddrs != null)
                        device.XAddrs.AddRange(xaddrs.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
                    // A match with neither endpoint nor address is dropped.
                    if (device.EndpointAddress != null || device.XAddrs.Count > 0)
                        devices.Add(device);
                }
            }
            catch (XmlException) { }
            return devices;
        }

        private static string? Text(XmlNode node, string xpath)
        {
            // Missing nodes and whitespace-only text both give null.
            var text = node.SelectSingleNode(xpath)?.InnerText?.Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        private static IEnumerable<IPAddress> GetLocalIPv4Addresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                .ToList();
        }
    }
}
