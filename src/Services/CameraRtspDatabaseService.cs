/*
 * Provides RTSP URL templates for camera models, read once from an embedded CSV resource, and
 * turns a chosen template into a full URI. The first access to Entries or Search runs LoadEntries
 * through the Lazy. Unparseable lines are skipped, and a failure while reading leaves a partial or
 * empty list rather than throwing. BuildRtspUri then combines an entry's scheme, port and path
 * with the host and credentials, filling the path placeholders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace WelbeTia.Services
{
    public sealed class CameraRtspDatabaseService
    {
        // Entry parsed from camera_rtsp_urls.csv columns: vendor, model, protocol, port, path, slug
        private readonly Lazy<List<RtspDbEntry>> _entries;

        public CameraRtspDatabaseService()
        {
            // The constructor does no I/O. The default Lazy mode builds the list once, even when
            // several threads ask for it at the same time.
            _entries = new Lazy<List<RtspDbEntry>>(LoadEntries);
        }

        public IReadOnlyList<RtspDbEntry> Entries => _entries.Value;

        public IReadOnlyList<RtspDbEntry> Search(string query, int limit = 20)
        {
            // A blank query returns at once without touching Entries, so it never triggers the
            // load.
            if (string.IsNullOrWhiteSpace(query)) return Array.Empty<RtspDbEntry>();
            var q = query.Trim();
            // Matching is a case-insensitive substring test on vendor, model or slug, so "cam"
            // matches a vendor "ACam". Results keep file order and are cut at limit; a limit of
            // zero or less gives an empty list.
            return Entries
                .Where(e => e.Protocol.Equals("rtsp", StringComparison.OrdinalIgnoreCase))
                .Where(e => e.Vendor.Contains(q, StringComparison.OrdinalIgnoreCase)
                         || e.Model.Contains(q, StringComparison.OrdinalIgnoreCase)
                         || e.Slug.Contains(q, StringComparison.OrdinalIgnoreCase))
                .Take(limit)
                .ToList();
        }

        public string BuildRtspUri(RtspDbEntry entry, string host, string username, string password)
        {
            var scheme = string.IsNullOrWhiteSpace(entry.Protocol) ? "rtsp" : entry.Protocol.Trim().TrimEnd(':', '/');
            // Credentials go into the userinfo part only when a username is given, each fully
            // percent-encoded. For example "a b" and "p@ss" become "a%20b:p%40ss@".
            var authPart = string.IsNullOrWhiteSpace(username) ? string.Empty : Uri.EscapeDataString(username) + ":" + Uri.EscapeDataString(password ?? string.Empty) + "@";
            var portPart = entry.Port.HasValue ? ":" + entry.Port.Value : string.Empty;
            var path = entry.PathTemplate ?? string.Empty;

            var base64 = string.Empty;
            // This is base64 of "username:password", the form used by HTTP Basic auth, and it
            // fills the [AUTH] placeholder.
            try { base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)); } catch { }

            // Replace simple placeholders
            path = path
                .Replace("[USERNAME]", EscapeUrlBreakingChars(username))
                .Replace("[PASSWORD]", EscapeUrlBreakingChars(password))
                .Replace("[CHANNEL]", "1")
                .Replace("[AUTH]", EscapeUrlBreakingChars(base64));

            if (!path.StartsWith("/")) path = "/" + path;
            return $"{scheme}://{authPart}{host}{portPart}{path}";
        }

        /// <summary>
        /// Encodes only characters that would end or split a URL component inside the path:
        /// percent, ampersand, hash, question mark, slash, at sign and space. Everything else,
        /// including ':', passes through, so "a/b c" becomes "a%2Fb%20c". Percent is encoded too,
        /// so that a literal '%' is not read as the start of an escape.
        /// </summary>
        private static string EscapeUrlBreakingChars(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;

            var sb = new StringBuilder(value.Length + 8);
            foreach (var ch in value)
            {
                switch (ch)
                {
                    case '%': sb.Append("%25"); break;
                    case '&': sb.Append("%26"); break;
                    case '#': sb.Append("%23"); break;
                    case '?': sb.Append("%3F"); break;
                    case '/': sb.Append("%2F"); break;
                    case '@': sb.Append("%40"); break;
                    case ' ': sb.Append("%20"); break;
                    default: sb.Append(ch); break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// A single parsed CSV row. ToString gives "Vendor - Model", or only the vendor when the
        /// model is blank.
        /// </summary>
        public sealed class RtspDbEntry
        {
            public string Vendor { get; set; } = string.Empty;
            public string Model { get; set; } = string.Empty;
            public string Protocol { get; set; } = "rtsp";
            public int? Port { get; set; }
            public string PathTemplate { get; set; } = string.Empty;
            public string Slug { get; set; } = string.Empty;

            public override string ToString()
            {
                return string.IsNullOrWhiteSpace(Model) ? Vendor : Vendor + " - " + Model;
            }
        }

        /// <summary>
        /// Reads the first manifest resource whose name ends with camera_rtsp_urls.csv, one line at
        /// a time. Each line sits in its own try block, so one bad row is dropped without stopping
        /// the rest.
        /// </summary>
        private static List<RtspDbEntry> LoadEntries()
        {
            // The 16,000 capacity is only a preallocation; a larger file still grows the list.
            var list = new List<RtspDbEntry>(16_000);

            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var resName = assembly.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith("camera_rtsp_urls.csv", StringComparison.OrdinalIgnoreCase));
                if (resName == null) return list;

                using var stream = assembly.GetManifestResourceStream(resName);
                if (stream == null) return list;
                using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);

                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        if (line.StartsWith("#")) continue; // header or comment

                        var cols = SplitCsv(line);
                        // Rows with fewer than five columns are dropped. A sixth column, when
                        // present, becomes the slug.
                        if (cols.Length < 5) continue; // expect at least vendor,model,protocol,port,path

                        var vendor = cols[0].Trim();
                        var model = cols[1].Trim();
                        var proto = cols[2].Trim();
                        var portStr = cols[3].Trim();
                        var path = cols[4].Trim();
                        var slug = cols.Length > 5 ? cols[5].Trim() : string.Empty;

                        // A row must name a vendor or a model. A row with both blank is skipped.
                        if (string.IsNullOrWhiteSpace(vendor) && string.IsNullOrWhiteSpace(model)) continue;

                        // Only keep RTSP entries
                        var scheme = string.IsNullOrWhiteSpace(proto) ? "rtsp" : proto.ToLowerInvariant(); // default rtsp
                        int? port = null;
                        if (!string.IsNullOrWhiteSpace(portStr))
                        {
                            var first = portStr.ToLowerInvariant();
                            if (first.Contains("://"))
                            {
                                // cut the value at the scheme separator
                                first = first.Substring(0, first.IndexOf("://", StringComparison.Ordinal));
                            }

                            // A numeric value is the port
                            if (int.TryParse(first, out var parsed))
                            {
                                port = parsed;
                            }
                            else
                            {
                                // otherwise the value is taken as the scheme
                                scheme = first;
                            }
                        }

                        // Only include RTSP-like schemes
                        if (!scheme.Equals("rtsp", StringComparison.OrdinalIgnoreCase)) continue;

                        // Only rows whose final scheme is rtsp reach this point. The scheme is
                        // stored lowercased.
                        list.Add(new RtspDbEntry
                        {
                            Vendor = vendor,
                            Model = model,
                            Protocol = scheme,
                            Port = port,
                            PathTemplate = path,
                            Slug = slug
                        });
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
                // swallow
            }

            // Returns whatever was collected, which is an empty list if the resource is absent.
            return list;
        }

        /// <summary>
        /// Quotes are not handled, and empty fields are kept, so "a,,rtsp,,/p" still yields five
        /// columns.
        /// </summary>
        private static string[] SplitCsv(string line)
        {
            // Simple split by commas
            return line.Split(',');
        }
    }
}
