/*
 * Maps a MAC address to a vendor name through a case-insensitive table keyed by the first six
 * letters or digits of the address. The constructor fills the table once, first from a built-in
 * list and then from an optional oui-prefixes.csv beside the application, whose entries override
 * built-in ones. After construction, lookups only read the table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WelbeTia.Services
{
    public sealed class OuiVendorService : IOuiVendorService
    {
        private readonly Dictionary<string, string> _prefixToVendor = new(StringComparer.OrdinalIgnoreCase);

        public OuiVendorService()
        {
            LoadEmbeddedOui();
        }

        public string? TryGetVendorByMac(string macAddress)
        {
            if (string.IsNullOrWhiteSpace(macAddress))
                return null;

            // Separators are stripped and the result is uppercased, so "aa:bb:cc:dd:ee:ff" and
            // "AA-BB-CC-DD-EE-FF" both become "AABBCCDDEEFF" with prefix "AABBCC"; fewer than six
            // letters or digits gives null.
            var normalized = new string(macAddress.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            if (normalized.Length < 6)
                return null;

            var prefix = normalized.Substring(0, 6);
            return _prefixToVendor.TryGetValue(prefix, out var vendor) ? vendor : null;
        }

        private void LoadEmbeddedOui()
        {
            // Minimal prefix set.
            try
            {
                // Seed a few known prefixes
                var builtIn = new (string Prefix, string Vendor)[]
                {
                    ("001565", "Axis Communications AB"),
                    ("BC305B", "HIKVISION"),
                    ("A44C11", "Dahua Technology"),
                    ("383C9C", "Ubiquiti Networks"),
                    ("2CF7F1", "TP-Link"),
                    ("F44E05", "Reolink")
                };

                foreach (var entry in builtIn)
                {
                    // The table is empty at this point, so this check only makes the first entry
                    // win if the built-in list repeats a prefix.
                    if (!_prefixToVendor.ContainsKey(entry.Prefix))
                        _prefixToVendor[entry.Prefix] = entry.Vendor;
                }

                // Optional extension file beside the app: oui-prefixes.csv (Prefix,Vendor)
                var extensionPath = Path.Combine(AppContext.BaseDirectory, "oui-prefixes.csv");
                if (File.Exists(extensionPath))
                {
                    var lines = File.ReadAllLines(extensionPath);
                    foreach (var line in lines)
                    {
                        try
                        {
                            // Splitting into at most two parts keeps commas inside the vendor
                            // name, e.g. "aabbcc, Name, Inc." gives prefix "AABBCC" and vendor
                            // "Name, Inc.".
                            var parts = line.Split(',', 2);
                            var prefix = parts[0].Trim().ToUpperInvariant();
                            var vendor = parts.Length > 1 ? parts[1].Trim() : string.Empty;
                            // Only prefixes of exactly six characters that have a vendor are kept,
                            // so a prefix written with separators such as "AA:BB:CC" is ignored;
                            // the assignment replaces any earlier entry, including a built-in one.
                            if (prefix.Length == 6 && !string.IsNullOrWhiteSpace(vendor))
                                _prefixToVendor[prefix] = vendor;
                        }
                        catch { }
                    }
                }
            }
            catch
            {
                // Continue with whatever prefixes were loaded.
            }
        }
    }
}
