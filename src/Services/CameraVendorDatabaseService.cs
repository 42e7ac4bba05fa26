/*
 * Looks up RTSP templates per camera vendor from camera-vendors.json beside the executable, loaded
 * on first use. GetVendor matches the vendor name case-insensitively. FindTemplates narrows that
 * vendor's templates by model through FilterByModel. A missing file or a null JSON result gives a
 * default-constructed CameraVendorDatabase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using WelbeTia.Models;

namespace WelbeTia.Services
{
    public sealed class CameraVendorDatabaseService : ICameraVendorDatabaseService
    {
        private readonly Lazy<CameraVendorDatabase> _dbLazy;

        public CameraVendorDatabaseService()
        {
            // Read or parse errors surface from the first GetDatabase call. This Lazy mode caches
            // such an exception, so later calls rethrow it.
            _dbLazy = new Lazy<CameraVendorDatabase>(LoadDatabase);
        }

        public CameraVendorDatabase GetDatabase()
        {
            return _dbLazy.Value;
        }

        public CameraVendor? GetVendor(string vendorName)
        {
            if (string.IsNullOrWhiteSpace(vendorName))
            {
                return null;
            }

            // When vendor names repeat, the first one in file order wins.
            return GetDatabase()
                .Vendors
                .FirstOrDefault(v => string.Equals(v.Name, vendorName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// As an iterator, nothing runs until the result is enumerated. An unknown or blank vendor
        /// yields an empty sequence.
        /// </summary>
        public IEnumerable<RtspTemplate> FindTemplates(string vendorName, string? model = null)
        {
            var vendor = GetVendor(vendorName);
            if (vendor is null)
            {
                yield break;
            }

            foreach (var item in FilterByModel(vendor.Templates, model))
            {
                yield return item;
            }
        }

        // Without a model all templates; with one, those that list no model, that model, or "Other".
        internal static IEnumerable<RtspTemplate> FilterByModel(IEnumerable<RtspTemplate> templates, string? model)
        {
            var query = templates;
            // Example: model " X1 " is trimmed to "X1". A template listing X1 and X2 is kept, one
            // listing only X3 is dropped, and one with no models is kept. The filter is deferred
            // until enumeration.
            if (!string.IsNullOrWhiteSpace(model))
            {
                var m = model.Trim();
                query = query.Where(t =>
                    t.Models.Count == 0 ||
                    t.Models.Any(x => x.Equals(m, StringComparison.OrdinalIgnoreCase)) ||
                    t.Models.Any(x => x.Equals("Other", StringComparison.OrdinalIgnoreCase)));
            }
            return query;
        }

        private static CameraVendorDatabase LoadDatabase()
        {
            // The file is looked up in the application's base directory, not the current working
            // directory.
            var path = Path.Combine(AppContext.BaseDirectory, "camera-vendors.json");
            if (!File.Exists(path))
            {
                return new CameraVendorDatabase();
            }

            var json = File.ReadAllText(path);
            // Matching property names case-insensitively lets a JSON key such as "vendors" bind to
            // Vendors.
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            };

            return JsonSerializer.Deserialize<CameraVendorDatabase>(json, options) ?? new CameraVendorDatabase();
        }
    }
}
