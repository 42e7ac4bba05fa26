/*
 * Stores and verifies a device-bound license. LicenseInfo is persisted as license.xml in the
 * application data folder. Its Token holds base64 JSON matching LicenseTokenPayload, and Signature
 * holds an ECDSA signature over those bytes. ValidateToken accepts a token only if the signature
 * verifies against the embedded public key and the payload's hardware id, major version and key
 * match this machine, this build and the stored key. ActivateAsync posts name, key and hardware id
 * to the server, runs the returned token through the same check and saves it only if it passes.
 * Network, parsing, verification and save failures come back as LicenseActivationResult codes.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace WelbeTia.Services
{
    /// <summary>
    /// XmlSerializer writes and reads the public settable properties, so adding or renaming one
    /// changes the license.xml format.
    /// </summary>
    public sealed class LicenseInfo
    {
        public string? CompanyName { get; set; }
        public string? LicenseKey { get; set; }
        public string? HardwareId { get; set; }

        // Signiertes Aktivierungs-Token (Gerätebindung)
        public string? Token { get; set; }
        public string? Signature { get; set; }

        // Nutzerzahl für diese Lizenz (im Token signiert, vom Server vergeben)
        public int Seats { get; set; }

        // Alt-Pfad-Migration: Name/Key vorhanden, aber noch kein Token
        [XmlIgnore]
        public bool NeedsMigration =>
            !string.IsNullOrWhiteSpace(CompanyName) &&
            !string.IsNullOrWhiteSpace(LicenseKey) &&
            string.IsNullOrWhiteSpace(Token);
    }

    /// <summary>Vom Server signierter und ausgelieferter Token-Payload (gekürzte Feldnamen).</summary>
    public sealed class LicenseTokenPayload
    {
        /// <summary>
        /// ValidateToken checks only Major, HardwareId and Key; ActivateAsync additionally reads
        /// Company and Seats. V and ActivatedAt are carried along unchecked.
        /// </summary>
        [JsonPropertyName("v")] public int V { get; set; }
        [JsonPropertyName("key")] public string? Key { get; set; }
        [JsonPropertyName("hwid")] public string? HardwareId { get; set; }
        [JsonPropertyName("company")] public string? Company { get; set; }
        [JsonPropertyName("major")] public int Major { get; set; }
        [JsonPropertyName("seats")] public int Seats { get; set; }
        [JsonPropertyName("activated_at")] public string? ActivatedAt { get; set; }
    }

    /// <summary>
    /// Success is true only after verification and saving have both passed. ErrorCode holds one of
    /// these constants, a code sent by the server, or "server_error". Seats and Used echo the
    /// server's response fields.
    /// </summary>
    public sealed class LicenseActivationResult
    {
        public const string NetworkError = "network_error";
        public const string InvalidResponse = "invalid_response";
        public const string SaveFailed = "save_failed";

        public bool Success { get; init; }
        public string? ErrorCode { get; init; }
        public string? Message { get; init; }
        public int Seats { get; init; }
        public int Used { get; init; }

        public bool IsNetworkError => ErrorCode == NetworkError;
    }

    public sealed class LicenseService
    {
        /// <summary>
        /// One client is shared by all instances; the 15 s timeout surfaces as an exception that
        /// ActivateAsync maps to NetworkError.
        /// </summary>
        private static readonly HttpClient _sharedHttpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
        /// <summary>
        /// The version is computed once on first access; Lazy's default mode makes that first
        /// computation thread-safe.
        /// </summary>
        private static readonly Lazy<string> _appVersion = new(ReadAppVersion);

        public const string ServerBaseUrl = "https://licensing.example";
        public const string PricingUrl = "https://licensing.example/#pricing";

        // Öffentlicher Schlüssel zur Prüfung der vom Server signierten Aktivierungs-Token.
        private const string PublicKeyPem = @"-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEH+hfZPVpom7oZ8OsQHrp99FOHG+3
nezOEu5WBYGuCX/v6bQmwKfCvzRgYZN3O9wo+Bu77tJLP4HYKYataVRDBA==
-----END PUBLIC KEY-----";

        public static string AppVersion => _appVersion.Value;

        public static int AppMajor
        {
            get
            {
                // Example: "2.3.1" gives 2. A head that does not parse falls back to 1.
                var head = AppVersion.Split('.')[0];
                return int.TryParse(head, out var n) ? n : 1;
            }
        }

        private static string ReadAppVersion()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                if (info == null)
                    info = asm.GetName().Version?.ToString() ?? string.Empty;

                // Takes the first run of two to four dot-separated numbers, e.g. "3.1.0+build.7"
                // gives "3.1.0"; without a match the result is "1.0.0".
                var match = Regex.Match(info, @"\b\d+(?:\.\d+){1,3}\b");
                if (match.Success)
                    return match.Value;
            }
            catch { /* Fallback unten */ }
            return "1.0.0";
        }

        private static string GetLicensePath()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CameraViewer");
            // The folder is created on every path lookup, so Save works on a first run before
            // anything exists.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "license.xml");
        }

        public LicenseInfo Load()
        {
            try
            {
                var path = GetLicensePath();
                // A missing or unreadable file yields an empty LicenseInfo, which always fails
                // validation because Token is blank.
                if (!File.Exists(path)) return new LicenseInfo();

                var ser = new XmlSerializer(typeof(LicenseInfo));
                using var fs = File.OpenRead(path);
                return (LicenseInfo)ser.Deserialize(fs)!;
            }
            catch
            {
                // Datei defekt o. ä.
            }
            return new LicenseInfo();
        }

        public void Save(LicenseInfo info)
        {
            var path = GetLicensePath();
            var ser = new XmlSerializer(typeof(LicenseInfo));

            // Erst nach .tmp schreiben, dann mit File.Move(overwrite: true) ersetzen –
            // kein Zwischenzustand, in dem license.xml fehlt.
            var tmpPath = path + ".tmp";
            // If serialization throws, the exception reaches the caller and the existing
            // license.xml stays as it was; only the .tmp file may be left behind.
            using (var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None))
                ser.Serialize(fs, info);
            File.Move(tmpPath, path, overwrite: true);
        }

        /// <summary>Verifiziert ein Token gegen unseren Public Key und prüft, ob es an dieses Gerät/diese App-Version gebunden ist.</summary>
        public LicenseTokenPayload? Validate(LicenseInfo? info)
            => info is null ? null : ValidateToken(info.Token, info.Signature, info.LicenseKey);

        /// <summary>Offline-Prüfung: gültig = Token signiert, an dieses Gerät und diese App-Version gebunden.</summary>
        public bool IsValid(LicenseInfo? info) => Validate(info) is not null;

        private static LicenseTokenPayload? ValidateToken(string? token, string? signature, string? licenseKey)
        {
            try
            {
                // All three values are required; the stored key is checked against the signed one
                // further down.
                if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(signature) || string.IsNullOrWhiteSpace(licenseKey))
                    return null;

                // The decoded token bytes are exactly what was signed and are parsed as JSON
                // afterwards, so the payload cannot be altered without breaking the signature.
                var payloadBytes = Convert.FromBase64String(token.Trim());
                var sigBytes = Convert.FromBase64String(signature.Trim());

                using var ecdsa = ECDsa.Create();
                ecdsa.ImportFromPem(PublicKeyPem);
                // The signature is expected as a DER sequence over a SHA-256 hash of the payload
                // bytes.
                if (!ecdsa.VerifyData(payloadBytes, sigBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                    return null;

                var payload = JsonSerializer.Deserialize<LicenseTokenPayload>(payloadBytes);
                if (payload == null) return null;

                var hwid = new HardwareIdService().GetHardwareId();
                // Comparison is trimmed and case-insensitive; a token issued for another machine's
                // identifier is rejected here.
                if (!string.Equals((payload.HardwareId ?? string.Empty).Trim(), hwid.Trim(), StringComparison.OrdinalIgnoreCase))
                    return null;

                // A major version change rejects every existing token, e.g. a payload with major 2
                // fails in a build whose AppMajor is 3, so reactivation is needed.
                if (payload.Major != AppMajor)
                    return null;

                // Token-Wiederverwendung verhindern: gespeicherter Key muss zum signierten Key passen
                if (!string.Equals((payload.Key ?? string.Empty).Trim(), licenseKey.Trim(), StringComparison.OrdinalIgnoreCase))
                    return null;

                return payload;
            }
            catch { /* JSON/Base64 defekt o. ä. */ }
            return null;
        }

        /// <summary>Geräteweite Aktivierung gegen den Server. Bei Erfolg wird Token/Signatur/Seats sofort gespeichert.</summary>
        public async System.Threading.Tasks.Task<LicenseActivationResult> ActivateAsync(
            string name, string key, System.Threading.CancellationToken cancellationToken = default)
        {
            name = (name ?? string.Empty).Trim();
            // The uppercased key is what gets sent, checked against the payload and stored, so the
            // case a user types makes no difference.
            key = (key ?? string.Empty).Trim().ToUpperInvariant();

            var hwid = new HardwareIdService().GetHardwareId();
            string body;
            try
            {
                var json = JsonSerializer.Serialize(new { name, key, hardware_id = hwid, major = AppMajor, version = AppVersion });
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                // An environment variable can replace the base URL. HTTP error statuses do not
                // throw here; their body is still read and parsed below.
                using var response = await _sharedHttpClient.PostAsync($"{Environment.GetEnvironmentVariable("CAMERAVIEWER_LICENSE_SERVER") ?? ServerBaseUrl}/license_activate.php", content, cancellationToken)
                                                            .ConfigureAwait(false);
                body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any exception, including the client timeout or cancellation through
                // cancellationToken, is reported as NetworkError with the exception's message.
                return new LicenseActivationResult { ErrorCode = LicenseActivationResult.NetworkError, Message = ex.Message };
            }

            string? status, token, sig, code, msg;
            int seats = 0, used = 0;
            try
            {
                // Only malformed JSON lands in the catch; missing or wrongly typed fields come
                // back as null or 0 from GetString and GetInt.
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                status = GetString(root, "status");
                token = GetString(root, "token");
                sig = GetString(root, "signature");
                code = GetString(root, "code");
                msg = GetString(root, "message");
                seats = GetInt(root, "seats");
                used = GetInt(root, "used");
            }
            catch
            {
                return new LicenseActivationResult { ErrorCode = LicenseActivationResult.InvalidResponse, Message = "Ungültige Antwort vom Lizenzserver." };
            }

            // Any status other than "ok" (compared case-insensitively), including a missing one,
            // counts as a refusal; the server's code is passed on, or "server_error" if it sent
            // none.
            if (!string.Equals(status, "ok", StringComparison.OrdinalIgnoreCase))
            {
                return new LicenseActivationResult { ErrorCode = code ?? "server_error", Message = msg, Seats = seats, Used = used };
            }

            // Serverantwort als authentisch prüfen – dieselbe Signatur/HWID/Major-Verifikation wie beim Lesen der gespeicherten Lizenz.
            var payload = ValidateToken(token, sig, key);
            // Because the check uses this machine's identifier and the normalized key, a response
            // issued for another device or key is rejected before anything is written.
            if (payload == null)
            {
                return new LicenseActivationResult
                {
                    ErrorCode = LicenseActivationResult.InvalidResponse,
                    Message = "Die Antwort des Lizenzservers konnte nicht verifiziert werden.",
                    Seats = seats, Used = used
                };
            }

            try
            {
                // Nothing is written before this point, so every earlier failure leaves the
                // existing license.xml untouched. The company name from the signed payload wins
                // over the typed name, and the payload's seats win over the response field when
                // they are positive.
                Save(new LicenseInfo
                {
                    CompanyName = string.IsNullOrWhiteSpace(payload.Company) ? name : payload.Company!.Trim(),
                    LicenseKey = key,
                    HardwareId = hwid,
                    Token = token,
                    Signature = sig,
                    Seats = payload.Seats > 0 ? payload.Seats : seats
                });
            }
            catch (Exception ex)
            {
                return new LicenseActivationResult { ErrorCode = LicenseActivationResult.SaveFailed, Message = ex.Message, Seats = seats, Used = used };
            }

            // Seats and Used here are the unsigned response fields, not the payload's seat count
            // stored above.
            return new LicenseActivationResult { Success = true, Seats = seats, Used = used };
        }

        /// <summary>
        /// Returns null when the root is not an object or the property is absent or not a JSON
        /// string.
        /// </summary>
        private static string? GetString(JsonElement root, string name) =>
            root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
                ? e.GetString()
                : null;

        /// <summary>
        /// A non-number, a fraction or a value outside the int range, e.g. 3000000000, yields 0.
        /// </summary>
        private static int GetInt(JsonElement root, string name) =>
            root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n)
                ? n
                : 0;
    }
}
