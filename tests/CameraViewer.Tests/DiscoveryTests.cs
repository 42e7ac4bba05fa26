using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using WelbeTia.Models;
using WelbeTia.Services;

namespace WelbeTia.Tests;

// Job 3: discovering cameras. The network parts run only inside the namespace of tests/run.sh,
// where 192.168.213.1/24 is the only address besides loopback.
public class DiscoveryTests
{
    private const string VethAddress = "192.168.213.1";

    [Fact]
    public async Task SubnetSweep_FindsTheListenerOnceWithItsDeviceServiceXAddr()
    {
        using var camera = new TestHttpServer(VethAddress, 8080, _ => "<html/>");
        var found = new List<OnvifDeviceInfo>();

        await new SubnetScanService().ScanLocalClassCStreamAsync(TimeSpan.FromMilliseconds(600), d => { lock (found) found.Add(d); }, CancellationToken.None);

        var device = Assert.Single(found);
        Assert.Equal($"http://{VethAddress}:8080/onvif/device_service", Assert.Single(device.XAddrs));
        Assert.Equal(VethAddress, device.IpAddress);
    }

    private static string ProbeMatch(string messageId, string endpoint, string xaddrs) => $@"<?xml version=""1.0"" encoding=""UTF-8""?>
<s:Envelope xmlns:s=""http://www.w3.org/2003/05/soap-envelope"" xmlns:a=""http://schemas.xmlsoap.org/ws/2004/08/addressing"" xmlns:d=""http://schemas.xmlsoap.org/ws/2005/04/discovery"">
  <s:Header><a:RelatesTo>{messageId}</a:RelatesTo><a:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/ProbeMatches</a:Action></s:Header>
  <s:Body><d:ProbeMatches><d:ProbeMatch>
    <a:EndpointReference><a:Address>{endpoint}</a:Address></a:EndpointReference>
    <d:Types>dn:NetworkVideoTransmitter</d:Types>
    <d:Scopes>onvif://www.onvif.org/name/FakeCam</d:Scopes>
    <d:XAddrs>{xaddrs}</d:XAddrs>
  </d:ProbeMatch></d:ProbeMatches></s:Body>
</s:Envelope>";

    [Fact]
    public async Task WsDiscovery_ReportsEachCameraOnce_SkipsMalformedAnswers_AndEndsAtTimeout()
    {
        using var fake = new UdpClient(AddressFamily.InterNetwork);
        fake.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        fake.Client.Bind(new IPEndPoint(IPAddress.Any, 3702));
        fake.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"), IPAddress.Parse(VethAddress));
        var probes = new List<string>();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                UdpReceiveResult probe;
                try { probe = await fake.ReceiveAsync(); } catch { return; }
                var text = Encoding.UTF8.GetString(probe.Buffer);
                lock (probes) probes.Add(text);
                var messageId = Regex.Match(text, "<a:MessageID>(.*?)</a:MessageID>").Groups[1].Value;
                var answer = Encoding.UTF8.GetBytes(ProbeMatch(messageId, "urn:uuid:fake-cam", $"http://{VethAddress}/onvif/device_service http://[fe80::1]/onvif/device_service"));
                await fake.SendAsync(Encoding.UTF8.GetBytes("<not-xml"), probe.RemoteEndPoint);
                await fake.SendAsync(answer, probe.RemoteEndPoint);
                await fake.SendAsync(answer, probe.RemoteEndPoint);
            }
        });

        var found = new List<OnvifDeviceInfo>();
        var watch = System.Diagnostics.Stopwatch.StartNew();
        await new OnvifDiscoveryService().ProbeStreamAsync(TimeSpan.FromSeconds(2), d => { lock (found) found.Add(d); }, CancellationToken.None);
        watch.Stop();

        Assert.InRange(watch.Elapsed, TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(10));
        Assert.Contains("NetworkVideoTransmitter", Assert.Single(probes));
        var device = Assert.Single(found);
        Assert.Equal("urn:uuid:fake-cam", device.EndpointAddress);
        Assert.Equal(2, device.XAddrs.Count);
        Assert.Equal(VethAddress, device.IpAddress);
    }

    private const string DeviceInformation = @"<s:Envelope xmlns:s=""http://www.w3.org/2003/05/soap-envelope""><s:Body>
<tds:GetDeviceInformationResponse xmlns:tds=""http://www.onvif.org/ver10/device/wsdl"">
<tds:Manufacturer>INSTAR</tds:Manufacturer><tds:Model>IN-9408</tds:Model></tds:GetDeviceInformationResponse></s:Body></s:Envelope>";

    private static string Profile(string token, string name, int width, int height) => $@"
<trt:Profiles token=""{token}""><tt:Name>{name}</tt:Name><tt:VideoEncoderConfiguration>
<tt:Resolution><tt:Width>{width}</tt:Width><tt:Height>{height}</tt:Height></tt:Resolution></tt:VideoEncoderConfiguration></trt:Profiles>";

    private static string Respond(string request, string profiles, string uriTag = "Uri")
    {
        if (request.Contains("GetDeviceInformation")) return DeviceInformation;
        var body = request.Contains("GetProfiles")
            ? $"<trt:GetProfilesResponse>{profiles}</trt:GetProfilesResponse>"
            : $"<trt:GetStreamUriResponse><trt:MediaUri xmlns=\"http://www.onvif.org/ver10/schema\"><{uriTag}>rtsp://cam/{Regex.Match(request, "<ProfileToken>(.*?)</ProfileToken>").Groups[1].Value}</{uriTag}></trt:MediaUri></trt:GetStreamUriResponse>";
        return $@"<s:Envelope xmlns:s=""http://www.w3.org/2003/05/soap-envelope"" xmlns:trt=""http://www.onvif.org/ver10/media/wsdl"" xmlns:tt=""http://www.onvif.org/ver10/schema""><s:Body>{body}</s:Body></s:Envelope>";
    }

    [Fact]
    public async Task OnvifClient_ReadsDeviceInformation_AndPicksMainAndSubProfiles()
    {
        var named = Profile("tokA", "Profile_Sub", 640, 360) + Profile("tokB", "MainStream", 1920, 1080);
        using (var camera = new TestHttpServer("127.0.0.1", TestHttpServer.FreePort(), r => Respond(r, named)))
        {
            var client = new OnvifMediaClient(camera.Url + "onvif/device_service", string.Empty, string.Empty);
            Assert.Equal(("INSTAR", "IN-9408"), await client.GetDeviceInformationAsync());
            Assert.Equal(("rtsp://cam/tokB", "rtsp://cam/tokA"), await client.GetMainAndSubStreamUrisAsync());
        }

        // No names to go by: the highest resolution is the main stream, the lowest the sub stream.
        // This camera asks every request for its credentials and writes the Uri with the schema prefix.
        var unnamed = Profile("p1", "A", 640, 360) + Profile("p2", "B", 2560, 1440) + Profile("p3", "C", 1280, 720);
        using (var camera = new TestHttpServer("127.0.0.1", TestHttpServer.FreePort(), r => Respond(r, unnamed, "tt:Uri"), Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:secret"))))
        {
            var client = new OnvifMediaClient(camera.Url + "onvif/device_service", "admin", "secret");
            Assert.Equal(("INSTAR", "IN-9408"), await client.GetDeviceInformationAsync());
            Assert.Equal(("rtsp://cam/p2", "rtsp://cam/p1"), await client.GetMainAndSubStreamUrisAsync());
        }
    }

    [Fact]
    public void RtspDatabase_FindsShippedRows_AndBuildsUrisWithEscapedCredentials()
    {
        var db = new CameraRtspDatabaseService();
        var instar = db.Search("instar");
        Assert.NotEmpty(instar);
        Assert.All(instar, e => Assert.Equal("rtsp", e.Protocol));

        var uri = db.BuildRtspUri(instar[0], "192.0.2.10", "ad@min", "p:ss/w");
        Assert.StartsWith("rtsp://ad%40min:p%3Ass%2Fw@192.0.2.10:554/", uri);

        var xmeye = db.Search("xmeye").Single();
        Assert.Equal("rtsp://u:p%26q@cam:554/user=u&password=p%26q&channel=1&stream=0.sdp", db.BuildRtspUri(xmeye, "cam", "u", "p&q"));
    }

    [Fact]
    public void OuiVendor_MapsKnownPrefix_AndNothingForUnknown()
    {
        var oui = new OuiVendorService();
        Assert.Equal("HIKVISION", oui.TryGetVendorByMac("bc-30-5b-12-34-56"));
        Assert.Null(oui.TryGetVendorByMac("00:00:00:00:00:01"));
    }
}
