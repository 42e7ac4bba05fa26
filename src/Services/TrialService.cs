using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace WelbeTia.Services
{
    /// <summary>
    /// 14-day trial, counted from the earliest recorded first run.
    ///
    /// • The install date (machine registry), the per-user FirstRun value and the first-run file
    ///   are all read; the earliest of them is the trial start.
    /// • Stored copies can only move the trial start earlier, never later, so deleting a file
    ///   (or a registry value) can only make the trial shorter — never reset it.
    /// • The effective "now" never goes below the last observed time (LastSeen high-water mark),
    ///   so rolling the PC clock back does not extend the trial.
    /// </summary>
    public sealed class TrialService
    {
        public const int TrialDays = 14;
        /// <summary>
        /// Limits LastSeen writes to one per hour per instance, so the stored mark can trail actual
        /// use by up to an hour.
        /// </summary>
        static readonly TimeSpan LastSeenWriteInterval = TimeSpan.FromHours(1);

        const string RegistrySubKey = @"SOFTWARE\FOXTROT BRAVO\EscapeRoomCameraViewer";

        readonly DateTime _firstRunUtc;
        DateTime _lastSeenUtc;
        DateTime _lastSeenWrittenUtc;

        public TrialService()
        {
            var now = DateTime.UtcNow;

            // The machine install date is only read, never written here. It can pull the start
            // earlier but is not restored.
            DateTime? installDate = ReadInstallDate();
            DateTime? userFirstRun = ReadUserValue("FirstRun");
            DateTime? fileFirstRun = ReadFirstRunFile();

            var candidates = new List<DateTime>();
            // Unreadable or unparsable sources count as absent rather than as now.
            foreach (var stored in new[] { installDate, userFirstRun, fileFirstRun })
            {
                if (stored != null) candidates.Add(stored.Value);
            }

            _firstRunUtc = candidates.Count > 0 ? candidates.Min() : now; // nothing recorded yet: start fresh now

            // Heal missing/forged copies so only the genuine floor survives.
            if (userFirstRun == null || userFirstRun.Value > _firstRunUtc)
                WriteUserValue("FirstRun", _firstRunUtc);
            if (fileFirstRun == null || fileFirstRun.Value > _firstRunUtc)
                WriteFirstRunFile(_firstRunUtc);

            // A missing LastSeen starts at MinValue, so the first clock reading always becomes the
            // mark.
            _lastSeenUtc = ReadUserValue("LastSeen") ?? DateTime.MinValue;
            // MinValue makes the call below persist LastSeen whenever the clock is past the stored
            // mark.
            _lastSeenWrittenUtc = DateTime.MinValue;
            GetEffectiveNowUtc(); // folds in the current (possibly tampered) clock and persists it
        }

        public DateTime FirstRunUtc => _firstRunUtc;

        public DateTime ExpiresUtc => _firstRunUtc.AddDays(TrialDays);

        public int DaysLeft
        {
            get
            {
                // Measured from the effective now, so setting the clock back still counts down
                // from the LastSeen mark.
                var remaining = ExpiresUtc - GetEffectiveNowUtc();
                if (remaining <= TimeSpan.Zero) return 0;
                // Any partial day counts as a whole one, so 13.2 days left shows 14. The cap
                // applies if the start lies after the effective now.
                return Math.Min(TrialDays, (int)Math.Ceiling(remaining.TotalDays));
            }
        }

        /// <summary>
        /// True from the exact expiry instant onward, the same moment DaysLeft reaches 0.
        /// </summary>
        public bool IsExpired => GetEffectiveNowUtc() >= ExpiresUtc;

        DateTime GetEffectiveNowUtc()
        {
            var now = DateTime.UtcNow;

            // Backwards clock change: never go below the last observed time.
            if (now > _lastSeenUtc)
            {
                _lastSeenUtc = now;
                // Only forward moves are stored. When the clock is behind the mark, nothing is
                // written and the mark is returned.
                if (now - _lastSeenWrittenUtc >= LastSeenWriteInterval)
                {
                    WriteUserValue("LastSeen", now);
                    _lastSeenWrittenUtc = now;
                }
            }

            return _lastSeenUtc;
        }

        // --- Storage sources --------------------------------------------------------------

        static DateTime? ReadInstallDate()
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    using var sub = baseKey.OpenSubKey(RegistrySubKey);
                    // Reads a date-only value as local midnight, then converts it to UTC. The
                    // 64-bit view is tried first, and the first parsable value wins.
                    if (sub?.GetValue("InstallDate") is string raw &&
                        DateTime.TryParseExact(raw.Trim(), "yyyy-MM-dd",
                            CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
                        return parsed.ToUniversalTime();
                }
                catch { }
            }
            return null;
        }

        static DateTime? ReadUserValue(string name)
        {
            try
            {
                using var sub = Registry.CurrentUser.OpenSubKey(RegistrySubKey);
                return ParseIsoUtc(sub?.GetValue(name) as string);
            }
            catch { }
            return null;
        }

        static void WriteUserValue(string name, DateTime utc)
        {
            try
            {
                using var sub = Registry.CurrentUser.CreateSubKey(RegistrySubKey);
                // Uses the round-trip "o" format, which ParseIsoUtc reads back as the same UTC
                // instant.
                sub?.SetValue(name, utc.ToString("o", CultureInfo.InvariantCulture), RegistryValueKind.String);
            }
            catch { }
        }

        /// <summary>
        /// Per-user roaming AppData, kept apart from the registry copies.
        /// </summary>
        static string GetFirstRunFilePath() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "CameraViewer", ".firstrun");

        static DateTime? ReadFirstRunFile()
        {
            try
            {
                var path = GetFirstRunFilePath();
                if (File.Exists(path)) return ParseIsoUtc(File.ReadAllText(path));
            }
            catch { }
            return null;
        }

        static void WriteFirstRunFile(DateTime utc)
        {
            try
            {
                var path = GetFirstRunFilePath();
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, utc.ToString("o", CultureInfo.InvariantCulture));
            }
            catch { }
        }

        static DateTime? ParseIsoUtc(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // Values without an offset are taken as UTC and values with one are converted, so the
            // result is always UTC.
            return DateTime.TryParse(raw.Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
                ? parsed
                : null;
        }
    }
}
