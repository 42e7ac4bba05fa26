/*
 * Produces a per-machine identifier made of dash-separated groups of four uppercase hex digits. It
 * prefers the Windows MachineGuid registry value. Failing that, it hashes network adapter
 * addresses together with basic system facts, and as a last resort a hash of the machine name
 * alone. Every path ends in FormatHex, so callers get a non-empty string of at most 32 hex digits.
 * LicenseService compares this value with the one inside signed tokens, so any change in how it is
 * built invalidates existing activations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace WelbeTia.Services
{
    public sealed class HardwareIdService : IHardwareIdService
    {
        public string GetHardwareId()
        {
            try
            {
                var machineGuid = ReadMachineGuid();
                if (!string.IsNullOrWhiteSpace(machineGuid))
                {
                    // A MachineGuid in the usual 36-character dashed form loses its dashes and any
                    // braces here, leaving 32 uppercase hex digits that FormatHex regroups into
                    // eight blocks of four.
                    var normalized = NormalizeHex(machineGuid);
                    return FormatHex(normalized);
                }
            }
            catch
            {
                // Ignorieren – Fallback unten
            }

            // Fallback: deterministische Fingerabdruck-Signatur aus stabilen Systemmerkmalen
            try
            {
                var parts = new List<string>();

                try
                {
                    // Only adapters that are up and are neither loopback nor tunnel count.
                    // Distinct plus OrderBy make enumeration order irrelevant, but an adapter
                    // going down or coming up changes the fallback identifier.
                    var macs = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                        .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                      && nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                        .Select(nic => nic.GetPhysicalAddress()?.ToString())
                        .Where(addr => !string.IsNullOrWhiteSpace(addr))
                        .Select(addr => addr!.Trim().ToUpperInvariant())
                        .Distinct()
                        .OrderBy(addr => addr)
                        .ToArray();

                    if (macs.Length > 0)
                        parts.AddRange(macs);
                }
                catch
                {
                    // Ignorieren – Rest reicht noch als Fallback
                }

                // The OS version string is part of the hash, so an OS update that changes it also
                // changes the fallback identifier.
                parts.Add(Environment.MachineName);
                parts.Add(Environment.OSVersion.VersionString);
                parts.Add(Environment.ProcessorCount.ToString());

                // Blank parts are dropped before joining with '|', so an empty machine name adds
                // no separator.
                var raw = string.Join("|", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
                var hex = ComputeSha256Hex(raw);
                return FormatHex(hex);
            }
            catch
            {
                // Letzter Notanker – niemals leer zurückgeben
                var emergency = ComputeSha256Hex("UNKNOWN:" + Environment.MachineName);
                return FormatHex(emergency);
            }
        }

        private static string? ReadMachineGuid()
        {
            try
            {
                // The 64-bit registry view is read first so that a 32-bit process on 64-bit
                // Windows sees the native key; the 32-bit view is the second try.
                using var k = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                using var sub = k.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                var v = sub?.GetValue("MachineGuid") as string;
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            catch { }

            try
            {
                using var k = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
                using var sub = k.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                var v = sub?.GetValue("MachineGuid") as string;
                if (!string.IsNullOrWhiteSpace(v)) return v;
            }
            catch { }

            return null;
        }

        private static string ComputeSha256Hex(string input)
        {
            using var sha = SHA256.Create();
            var bytes = Encoding.UTF8.GetBytes(input);
            var hash = sha.ComputeHash(bytes);
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        private static string NormalizeHex(string hex)
        {
            var sb = new StringBuilder(hex.Length);
            foreach (var ch in hex)
            {
                if (Uri.IsHexDigit(ch))
                    sb.Append(char.ToUpperInvariant(ch));
            }
            return sb.ToString();
        }

        private static string FormatHex(string hex)
		{
			// Example: a 64-character SHA-256 hex string is cut to its first 32 characters, and a
			// dash before every fourth character gives 8 groups and 39 characters in total.
			var trimmed = hex.Length > 32 ? hex[..32] : hex;
			var sb = new StringBuilder(trimmed.Length + trimmed.Length / 4);
			for (int i = 0; i < trimmed.Length; i++)
			{
				if (i > 0 && i % 4 == 0) sb.Append('-');
				sb.Append(trimmed[i]);
			}
			return sb.ToString();
		}
	}
}
