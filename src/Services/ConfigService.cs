using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using WelbeTia.Models;
using WelbeTia.Services;

namespace WelbeTia.Services
{
    /// <summary>
    /// Reads and writes config.xml in the CameraViewer folder under roaming application data. A
    /// .bak copy and recovery paths keep an unreadable file from being silently replaced.
    /// </summary>
    public sealed class ConfigService
    {
        private readonly string _filePath;
        private static readonly object _saveSync = new();
        /// <summary>
        /// Static, so the flag set in Load is seen by whichever instance later calls Save. The
        /// first Save clears it.
        /// </summary>
        private static bool _mainFileWasUnreadable;

        public ConfigService()
        {
            string appDataRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string oldDir      = Path.Combine(appDataRoot, "WelbeTia");
            string dir         = Path.Combine(appDataRoot, "CameraViewer");

            // Einmalige Migration: Konfiguration aus dem alten Ordner übernehmen.
            try
            {
                // Moves only when the new folder does not exist yet, so an existing CameraViewer
                // folder is never merged into or replaced.
                if (Directory.Exists(oldDir) && !Directory.Exists(dir))
                {
                    Directory.Move(oldDir, dir);
                }
            }
            catch
            {
                // Wenn die Migration nicht gelingt, bleibt die Konfiguration
                // im alten Ordner – kein Datenverlust, nur kein Auto-Import.
            }

            // Must come after the move attempt. Creating the folder first would make the Exists
            // check above true and skip the migration.
            Directory.CreateDirectory(dir);
            _filePath = Path.Combine(dir, "config.xml");

            // Alte Config-Datei aus dem Programmordner in den Datenordner
            // übernehmen – nur wenn dort noch keine config.xml liegt.
            try
            {
                string legacy = Path.Combine(AppContext.BaseDirectory, "config.xml");
                // A config.xml already in the data folder wins. The copy from the program folder
                // is taken only when none exists there.
                if (File.Exists(legacy) && !File.Exists(_filePath))
                {
                    File.Copy(legacy, _filePath);
                }
            }
            catch
            {
                // Wenn die Migration nicht gelingt, bleibt die alte Datei
                // einfach im Programmordner – kein Datenverlust.
            }
        }

        /// <summary>
        /// Wird beim Laden gesetzt, wenn config.xml nicht gelesen und auch nicht gesichert
        /// werden konnte. Speichern ist dann für diese Sitzung gesperrt, damit die vorhandene
        /// Konfiguration nicht überschrieben wird.
        /// </summary>
        public static bool SavesBlocked { get; private set; }

        /// <summary>
        /// Hinweistext (DE) über einen Ladevorgang mit Ausweichlösung, z. B. "letzte
        /// Sicherung geladen" oder "Konfiguration defekt, Start ohne Kameras".
        /// </summary>
        public static string? LoadWarning { get; private set; }

        /// <summary>
        /// Holds the previous config.xml, which Save copies here just before each replace.
        /// </summary>
        private string BackupPath => _filePath + ".bak";

        public AppConfig Load()
        {
            // With no main file and no readable backup, a default config is returned and no
            // warning is set.
            if (!File.Exists(_filePath))
            {
                // Hauptdatei fehlt ganz: Falls ein Backup existiert, daraus den letzten
                // gültigen Stand laden (z. B. nach Absturz zwischen Move und Backup).
                if (File.Exists(BackupPath) && TryDeserialize(BackupPath, out var fromBackup, out _))
                {
                    LoadWarning = "config.xml fehlte – die letzte Sicherung (" + BackupPath + ") wurde geladen.";
                    return fromBackup;
                }

                return new AppConfig();
            }

            // Antivirus/Windows-Defender sperrt die Datei beim ersten Öffnen manchmal
            // kurz – einige Wiederholungsversuche, bevor aufgegeben wird.
            Exception? lastError = null;
            // Five reads with a 300 ms pause after each failed read, so up to about 1.5 s of
            // waiting, since the pause also follows the last attempt.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                if (TryDeserialize(_filePath, out var config, out lastError))
                    return config;

                // Nur bei echten Lesefehlern (gesperrt/kurzzeitig nicht erreichbar) erneut
                // versuchen – ein klar defektes XML ist auch nach vielen Versuchen defekt.
                if (lastError is not (IOException or UnauthorizedAccessException))
                    break;
                Thread.Sleep(300);
            }

            // Hauptdatei ist nicht lesbar (defekt, gerade gesperrt oder unvollständig).
            try { LogService.Add("ConfigService: config.xml konnte nicht geladen werden: " + lastError?.GetType().Name + ": " + lastError?.Message); } catch { }

            // Tells the next Save not to copy this unreadable file over the .bak, which may hold
            // the last good state.
            _mainFileWasUnreadable = true;

            // Die unlesbare Datei zuerst sichern, ohne eine vorhandene Kopie zu überschreiben.
            string defektPath = _filePath + $".defekt-{DateTime.Now:yyyyMMdd-HHmmss}";
            bool fileBackedUp = false;
            try { File.Copy(_filePath, defektPath, false); fileBackedUp = true; } catch { }

            // Versuch 1: auf das Backup ausweichen – das hält die App funktionsfähig.
            if (File.Exists(BackupPath) && TryDeserialize(BackupPath, out var recovered, out _))
            {
                LoadWarning = "Die Konfiguration (config.xml) war nicht lesbar. Die letzte Sicherung wurde geladen."
                            + (fileBackedUp ? $"\nDie defekte Datei wurde gesichert unter:\n{defektPath}" : "");
                // The backup loaded, but the bad file could not be copied aside. Saves are blocked
                // so the unreadable original stays on disk.
                if (!fileBackedUp) SavesBlocked = true;
                return recovered;
            }

            // Kein Backup verfügbar. Falls die Datei sich nicht sichern ließ (gesperrt), Saves
            // sperren – sonst überschreibt der nächste Save die defekte Datei, ohne dass
            // eine .defekt-<ts>-Kopie existiert.
            if (!fileBackedUp)
            {
                SavesBlocked = true;
                LoadWarning = "Die Konfiguration (config.xml) konnte nicht gelesen werden (gesperrt oder defekt).\n"
                            + "Die App startet ohne Kameras. Änderungen werden in dieser Sitzung NICHT gespeichert, damit die "
                            + "vorhandene Konfiguration erhalten bleibt. Bitte die App neu starten.";
            }
            else
            {
                LoadWarning = "Die Konfiguration (config.xml) war defekt und keine Sicherung verfügbar. Die App startet "
                            + "ohne Kameras.\nDie defekte Datei wurde gesichert unter:\n" + defektPath;
            }
            return new AppConfig();
        }

        /// <summary>
        /// Never throws. On failure config is null and must not be used. A file that deserializes
        /// to null counts as success with a default config.
        /// </summary>
        private static bool TryDeserialize(string path, out AppConfig config, out Exception? error)
        {
            try
            {
                // FileShare.Read fails while another process holds write access. That surfaces as
                // IOException, which Load retries.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                var serializer = new XmlSerializer(typeof(AppConfig));
                config = (AppConfig?)serializer.Deserialize(fs) ?? new AppConfig();
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                config = null!;
                error = ex;
                return false;
            }
        }

        public void Save(AppConfig config)
        {
            // The block lasts for the whole process, since nothing shown resets SavesBlocked.
            if (SavesBlocked)
            {
                // Beim Start konnte config.xml weder gelesen noch gesichert werden – nicht überschreiben.
                try { LogService.Add("ConfigService: Speichern übersprungen – config.xml konnte beim Start nicht gelesen werden."); } catch { }
                return;
            }

            try
            {
                // The lock is static, so saves from any instance are serialized on the shared .tmp
                // path.
                lock (_saveSync)
                {
                    var serializer = new XmlSerializer(typeof(AppConfig));
                    using var ms = new MemoryStream();
                    // Serializing into memory first means a serializer exception touches neither
                    // .tmp nor config.xml.
                    serializer.Serialize(ms, config);
                    ms.Position = 0;

                    string tmpPath = _filePath + ".tmp";
                    using (var fs = File.Create(tmpPath))
                    {
                        ms.CopyTo(fs);
                        // Forces the data to disk before the rename, so the replaced file is not
                        // left empty after a power loss.
                        fs.Flush(flushToDisk: true);
                    }

                    // Erst die neue Datei vollständig nach .tmp schreiben, dann die bisherige
                    // config.xml als Sicherung kopieren und zuletzt die Datei ersetzen.
                    if (_mainFileWasUnreadable)
                    {
                        // Die Hauptdatei war beim Start nicht lesbar: keine Sicherung von ihr
                        // anlegen, damit die .bak den letzten gültigen Stand behält.
                        _mainFileWasUnreadable = false;
                    }
                    else
                    {
                        try
                        {
                            if (File.Exists(_filePath))
                            {
                                // The old file is backed up only after the new content is fully in
                                // .tmp.
                                File.Copy(_filePath, BackupPath, overwrite: true);
                            }
                        }
                        catch
                        {
                            // Sicherung ist optional.
                        }
                    }
                    // Runs inside the lock, so two saves cannot race on the same .tmp.
                    File.Move(tmpPath, _filePath, overwrite: true);
                }
            }
            catch
            {
                throw;
            }
        }
    }
}
