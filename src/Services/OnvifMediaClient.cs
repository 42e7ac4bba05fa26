/*
 * Talks to an ONVIF camera by posting hand-built SOAP 1.2 envelopes to a single endpoint,
 * BaseAddress, and reading the replies with XPath that ignores namespaces.
 * GetMainAndSubStreamUrisAsync drives the main flow. GetProfilesAsync lists each profile's token,
 * name and encoder resolution. A main and a sub profile are then chosen by name or by resolution.
 * Each chosen token goes through TryGetStreamUriAsync to GetStreamUriAsync to get an RTSP URI.
 * GetDeviceInformationAsync is a separate call that turns any failure into nulls, and all
 * instances share one HttpClient while attaching optional Basic credentials to each request.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Threading.Tasks;

namespace WelbeTia.Services
{
    /// <summary>Lightweight ONVIF Media GetStreamUri client (SOAP over HTTP/S).
    /// Returns the main stream and, where available, a sub-stream from the camera's profiles.</summary>
    public sealed class OnvifMediaClient
    {
        /// <summary>
        /// Static, so every instance reuses one client and its connections; the 5-second timeout
        /// makes each SOAP call end with an exception instead of waiting indefinitely on an
        /// unresponsive camera.
        /// </summary>
        private static readonly HttpClient _sharedHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        private readonly HttpClient _http;
        private readonly string? _authToken;

        public OnvifMediaClient(string hostOrXAddr, string username, string password)
        {
            _http = _sharedHttpClient;

            if (!hostOrXAddr.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // Common path for many vendors; falls back safely if different.
                hostOrXAddr = $"http://{hostOrXAddr}/onvif/device_service";
            }
            // The Uri constructor throws UriFormatException if the resulting string is not an
            // absolute URI, so a malformed host fails here at construction rather than on the
            // first request.
            BaseAddress = new Uri(hostOrXAddr);

            // A blank username leaves _authToken null, and every request then goes out without an
            // Authorization header, even if a password was given.
            if (!string.IsNullOrWhiteSpace(username))
            {
                // The Basic credential is built once, as "user:password" encoded to UTF-8 and then
                // to Base64, and reused on every request.
                _authToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
            }
        }

        public Uri BaseAddress { get; }

        /// <summary>
        /// Get the RTSP stream URI for a specific ONVIF profile.
        /// </summary>
        public async Task<string?> GetStreamUriAsync(string profileToken = "")
        {
            // The profile token is XML-escaped before insertion so characters such as < or &
            // cannot break the envelope; an empty token yields an empty ProfileToken element,
            // which is what both fallbacks send.
            var xml = $@"<?xml version=""1.0"" encoding=""utf-8""?>
<s:Envelope xmlns:s=""http://www.w3.org/2003/05/soap-envelope"">
  <s:Body>
    <GetStreamUri xmlns=""http://www.onvif.org/ver10/media/wsdl"">
      <StreamSetup>
        <Stream xmlns=""http://www.onvif.org/ver10/schema"">RTP-Unicast</Stream>
        <Transport xmlns=""http://www.onvif.org/ver10/schema"">
          <Protocol>RTSP</Protocol>
        </Transport>
      </StreamSetup>
      <ProfileToken>{System.Security.SecurityElement.Escape(profileToken ?? string.Empty)}</ProfileToken>
    </GetStreamUri>
  </s:Body>
</s:Envelope>";

            using var content = new StringContent(xml, Encoding.UTF8, "application/soap+xml");
            // Credentials are set on the request rather than on DefaultRequestHeaders because the
            // HttpClient is shared by every instance and may be carrying other cameras' requests.
            using var req = new HttpRequestMessage(HttpMethod.Post, BaseAddress) { Content = content };
            if (!string.IsNullOrWhiteSpace(_authToken))
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", _authToken);

            using var resp = await _http.SendAsync(req).ConfigureAwait(false);
            // A non-2xx status throws HttpRequestException; TryGetStreamUriAsync catches it, while
            // direct callers of this method receive it.
            resp.EnsureSuccessStatusCode();
            var text = await resp.Content.ReadAsStringAsync();

            var doc = new XmlDocument();
            doc.LoadXml(text);
            // Takes the first element named Uri in any namespace, trimmed; a reply without one
            // returns null, while a body that is not XML makes LoadXml throw.
            return doc.SelectSingleNode("//*[local-name()='Uri']")?.InnerText?.Trim();
        }

        /// <summary>
        /// Returns (mainRtspUrl, subRtspUrl) from GetProfiles.
        /// Main = profile named "main"/"primary", else highest resolution profile;
        /// Sub = profile named "sub"/"extra"/"secondary", else lowest resolution profile.
        /// Falls back to (defaultRtsp, null) if parsing fails.
        /// </summary>
        public async System.Threading.Tasks.Task<(string? main, string? sub)> GetMainAndSubStreamUrisAsync()
        {
            try
            {
                // Any exception from the profile request or its parsing goes to the catch below,
                // which switches to the single-stream request.
                var profiles = await GetProfilesAsync();
                if (profiles == null || profiles.Count == 0)
                {
                    // fallback: single stream
                    var def = await GetStreamUriAsync("");
                    return (def, null);
                }
                // Sort by area descending (profiles without resolution go last)
                var sorted = profiles.OrderByDescending(p => p.Area).ToList();
                string? mainUri = null, subUri = null;

                // Matching takes the first profile in device order whose lowercased name plus
                // token contains a keyword, e.g. Name "MainStream" and Token "Profile_1" give
                // "mainstream profile_1", which contains "main"; one profile can match both
                // searches.
                var mainProfile = profiles.FirstOrDefault(p =>
                    (p.Name + " " + p.Token).ToLowerInvariant().Contains("main") ||
                    (p.Name + " " + p.Token).ToLowerInvariant().Contains("primary"));
                var subProfile = profiles.FirstOrDefault(p =>
                    (p.Name + " " + p.Token).ToLowerInvariant().Contains("sub") ||
                    (p.Name + " " + p.Token).ToLowerInvariant().Contains("extra") ||
                    (p.Name + " " + p.Token).ToLowerInvariant().Contains("secondary"));

                var mainToken = mainProfile?.Token;
                var subToken  = subProfile?.Token;

                // A matched profile whose stream request fails leaves null here, which lets the
                // resolution-based choices below run.
                if (!string.IsNullOrEmpty(mainToken))
                    mainUri = await TryGetStreamUriAsync(mainToken);
                // If no sub profile is found by name, the smallest-area profile is tried only when
                // there are at least two profiles, so a single-profile camera gets a null sub
                // stream unless that profile's name matched.
                if (!string.IsNullOrEmpty(subToken))
                    subUri = await TryGetStreamUriAsync(subToken);

                // Main stream fallback = first (highest-res) profile
                if (mainUri == null && sorted[0].Token != null)
                    mainUri = await TryGetStreamUriAsync(sorted[0].Token);

                // If no sub stream by name, use last (lowest-res) profile
                if (subUri == null && sorted.Count > 1 && sorted[^1].Token != null)
                    subUri = await TryGetStreamUriAsync(sorted[^1].Token);

                // This is the last attempt for main: the first profile in the device's own order,
                // used when both the name match and the largest-area profile produced no URI.
                if (mainUri == null && profiles[0].Token != null)
                    mainUri = await TryGetStreamUriAsync(profiles[0].Token);
                return (mainUri, subUri);
            }
            catch
            {
                // This fallback request is not wrapped in a try, so if the plain GetStreamUri call
                // also fails, its exception reaches the caller.
                var def = await GetStreamUriAsync("");
                return (def, null);
            }
        }

        /// <summary>
        /// Sends GetDeviceInformation ONVIF SOAP request and returns (Manufacturer, Model).
        /// </summary>
        public async System.Threading.Tasks.Task<(string? manufacturer, string? model)> GetDeviceInformationAsync()
        {
            // Network errors, a non-2xx status and unparsable XML all end in (null, null), so
            // device errors are reported as nulls rather than exceptions.
            try
            {
                var soapBody = $@"<?xml version=""1.0"" encoding=""utf-8""?>
<s:Envelope xmlns:s=""http://www.w3.org/2003/05/soap-envelope"">
  <s:Body>
    <GetDeviceInformation xmlns=""http://www.onvif.org/ver10/device/wsdl"" />
  </s:Body>
</s:Envelope>";
                using var content = new StringContent(soapBody, Encoding.UTF8, "application/soap+xml");
                using var req = new HttpRequestMessage(HttpMethod.Post, BaseAddress) { Content = content };
                if (!string.IsNullOrWhiteSpace(_authToken))
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", _authToken);
                using var resp = await _http.SendAsync(req);
                if (!resp.IsSuccessStatusCode) return (null, null);
                var text = await resp.Content.ReadAsStringAsync();
                // Parse <Manufacturer> and <Model> from SOAP response
                var doc = new System.Xml.XmlDocument();
                doc.LoadXml(text);
                // Each field is the first matching element anywhere in the reply, regardless of
                // namespace; a missing element gives null for that field only.
                var mfr   = doc.SelectSingleNode("//*[local-name()='Manufacturer']")?.InnerText?.Trim();
                var model = doc.SelectSingleNode("//*[local-name()='Model']")?.InnerText?.Trim();
                return (mfr, model);
            }
            catch { return (null, null); }
        }

        // Internal helper: parses GetProfiles response into list of (token, name, width, height)
        private async System.Threading.Tasks.Task<System.Collections.Generic.List<ProfileInfo>> GetProfilesAsync()
        {
            const string profilesBody = @"<?xml version=""1.0"" encoding=""utf-8""?>
<s:Envelope xmlns:s=""http://www.w3.org/2003/05/soap-envelope"">
  <s:Body>
    <GetProfiles xmlns=""http://www.onvif.org/ver10/media/wsdl""/>
  </s:Body>
</s:Envelope>";
            using var content = new StringContent(profilesBody, Encoding.UTF8, "application/soap+xml");
            using var req = new HttpRequestMessage(HttpMethod.Post, BaseAddress) { Content = content };
            if (!string.IsNullOrWhiteSpace(_authToken))
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", _authToken);
            using var resp = await _http.SendAsync(req);
            // Unlike GetDeviceInformationAsync, failures here throw, and
            // GetMainAndSubStreamUrisAsync relies on that to fall back to a single stream.
            resp.EnsureSuccessStatusCode();
            var text = await resp.Content.ReadAsStringAsync();

            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(text);
            var list = new System.Collections.Generic.List<ProfileInfo>();

            // ONVIF GetProfiles returns <Profiles token="...">
            var nodes = doc.SelectNodes("//*[local-name()='Profiles']");
            // An empty list makes the caller request a single stream with an empty profile token.
            if (nodes == null) return list;
            foreach (System.Xml.XmlNode node in nodes)
            {
                // A profile that throws while being read is skipped, and the remaining profiles
                // are still collected.
                try
                {
                    // A missing token attribute gives an empty string rather than null; Name is
                    // read only as a direct child of the profile.
                    var token = node.Attributes?["token"]?.InnerText ?? string.Empty;
                    var nameNode = node.SelectSingleNode("*[local-name()='Name']");
                    var name = nameNode?.InnerText ?? string.Empty;
                    // Try to read resolution from VideoEncoderConfiguration nested in profile
                    int width = 0, height = 0;
                    // The resolution is searched at any depth under the profile, but only inside a
                    // VideoEncoderConfiguration element.
                    var resW = node.SelectSingleNode(".//*[local-name()='VideoEncoderConfiguration']/*[local-name()='Resolution']/*[local-name()='Width']")?.InnerText;
                    var resH = node.SelectSingleNode(".//*[local-name()='VideoEncoderConfiguration']/*[local-name()='Resolution']/*[local-name()='Height']")?.InnerText;
                    // TryParse sets the out value to 0 when the text is null or not an integer, so
                    // a profile without a readable resolution gets Area 0 and sorts last.
                    int.TryParse(resW, out width);
                    int.TryParse(resH, out height);
                    list.Add(new ProfileInfo { Token = token, Name = name, Width = width, Height = height });
                }
                catch { }
            }
            return list;
        }

        private async System.Threading.Tasks.Task<string?> TryGetStreamUriAsync(string token)
        {
            try
            {
                // Turns any failure for one profile into null so GetMainAndSubStreamUrisAsync can
                // move on to its next candidate.
                return await GetStreamUriAsync(token);
            }
            catch
            {
                return null;
            }
        }

        private sealed class ProfileInfo
        {
            public string Token { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public int Width { get; set; }
            public int Height { get; set; }
            /// <summary>
            /// Area is 0 unless both sides are positive, e.g. 1920 by 1080 gives 2073600 while 1920
            /// by 0 gives 0, which keeps profiles without a resolution at the end of the descending
            /// sort.
            /// </summary>
            public int Area => (Width > 0 && Height > 0) ? Width * Height : 0;
        }


    }
}
