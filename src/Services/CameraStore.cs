using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using WelbeTia.Models;

namespace WelbeTia.Services
{
    /// <summary>
    /// Persists the camera list as JSON in the user's roaming AppData folder.
    /// </summary>
    public sealed class CameraStore
    {
        private readonly string _filePath;

        public CameraStore()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var oldFolder = Path.Combine(appData, "WelbeTia");
            var folder = Path.Combine(appData, "CameraViewer");

            try
            {
                // Rename old data folder to new name if it still exists
                if (Directory.Exists(oldFolder) && !Directory.Exists(folder))
                    Directory.Move(oldFolder, folder);
            }
            catch
            {
                // Ignore rename failures
            }

            Directory.CreateDirectory(folder);
            _filePath = Path.Combine(folder, "cameras.json");

            // If no user cameras file exists, seed from a bundled cameras.json beside the EXE (if present).
            try
            {
                // Seeding happens only when no user file exists. overwrite: false keeps a file
                // that appeared in between.
                if (!File.Exists(_filePath))
                {
                    var exeFolder = AppContext.BaseDirectory;
                    var seed = Path.Combine(exeFolder, "cameras.json");
                    if (File.Exists(seed))
                        File.Copy(seed, _filePath, overwrite: false);
                }
            }
            catch
            {
                // ignore seed errors
            }
        }

        public List<CameraEntry> Load()
        {
            try
            {
                if (!File.Exists(_filePath))
                    return new List<CameraEntry>();

                var json = File.ReadAllText(_filePath);
                // A missing, unreadable or malformed file, or JSON "null", all give an empty list.
                return JsonSerializer.Deserialize<List<CameraEntry>>(json) ?? new List<CameraEntry>();
            }
            catch
            {
                return new List<CameraEntry>();
            }
        }

        public void Save(IEnumerable<CameraEntry> entries)
        {
            var json = JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true });

            // Write via a temp file and move it into place
            lock (_saveLock)
            {
                // Write to a temp file, then move it over the target, so the file holds either the
                // old or the complete new content, never a partial write.
                var tmp = _filePath + ".tmp";
                File.WriteAllText(tmp, json);
                File.Move(tmp, _filePath, overwrite: true);
            }
        }

        /// <summary>
        /// Static, so saves from every CameraStore instance are serialized by one lock.
        /// </summary>
        private static readonly object _saveLock = new();
    }
}
