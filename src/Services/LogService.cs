using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace WelbeTia.Services
{
    /// <summary>
    /// Application log. <see cref="Add(string)"/> only queues the line (CameraPlayer logs on every
    /// player event); a background thread writes the queue to the log file of the current log directory.
    /// </summary>
    public static class LogService
    {
        private static readonly ConcurrentQueue<string> _pending = new();
        private static readonly AutoResetEvent _signal = new(false);
        private static readonly object _writeSync = new();
        private static string? _logDirectory;
        private static string? _exeLogDirectory;
        private static Thread? _writer;

        public static void Add(string message)
        {
            _pending.Enqueue($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}");
            EnsureWriter();
            _signal.Set();
        }

        public static void Add(Exception ex) => Add(ex.GetType().FullName + ": " + ex.Message + Environment.NewLine + ex.StackTrace);

        /// <summary>Writes to <paramref name="dir"/> from now on; with <paramref name="removeExeDirectory"/> the
        /// log kept beside the exe (see <see cref="EnableExeDirectoryLogging"/>) is moved there.</summary>
        public static void SetLogDirectory(string dir, bool removeExeDirectory)
        {
            Directory.CreateDirectory(dir);
            lock (_writeSync)
            {
                WritePending();
                _logDirectory = dir;
                if (removeExeDirectory && _exeLogDirectory != null && !SamePath(_exeLogDirectory, dir))
                {
                    foreach (var file in Directory.GetFiles(_exeLogDirectory, "*.log"))
                    {
                        File.AppendAllText(Path.Combine(dir, Path.GetFileName(file)), File.ReadAllText(file));
                        File.Delete(file);
                    }
                    try { Directory.Delete(_exeLogDirectory); } catch { }
                    _exeLogDirectory = null;
                }
            }
        }

        /// <summary>Fallback when %AppData% is not writable: log to "logs" beside the exe.</summary>
        public static void EnableExeDirectoryLogging()
        {
            var dir = Path.Combine(AppContext.BaseDirectory, "logs");
            Directory.CreateDirectory(dir);
            lock (_writeSync)
            {
                _exeLogDirectory = dir;
                _logDirectory = dir;
            }
        }

        /// <summary>Writes out every queued line.</summary>
        public static void Flush()
        {
            lock (_writeSync) WritePending();
        }

        /// <summary>Deletes all but the newest <paramref name="keep"/> files in <paramref name="dir"/> that match <paramref name="pattern"/>.</summary>
        public static void PruneOldFiles(string dir, string pattern, int keep)
        {
            if (!Directory.Exists(dir)) return;
            var old = new DirectoryInfo(dir).GetFiles(pattern)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ThenByDescending(f => f.Name, StringComparer.Ordinal)
                .Skip(Math.Max(0, keep));
            foreach (var file in old)
            {
                try { file.Delete(); } catch { }
            }
        }

        private static void EnsureWriter()
        {
            if (_writer != null) return;
            lock (_writeSync)
            {
                if (_writer != null) return;
                _writer = new Thread(WriterLoop) { IsBackground = true, Name = "LogWriter" };
                _writer.Start();
            }
        }

        private static void WriterLoop()
        {
            while (true)
            {
                _signal.WaitOne(TimeSpan.FromSeconds(1));
                try { Flush(); } catch { }
            }
        }

        // Caller holds _writeSync. Lines stay queued until a log directory is known.
        private static void WritePending()
        {
            if (_logDirectory == null || _pending.IsEmpty) return;
            var sb = new StringBuilder();
            while (_pending.TryDequeue(out var line)) sb.AppendLine(line);
            File.AppendAllText(Path.Combine(_logDirectory, $"CameraViewer_{DateTime.Now:yyyyMMdd}.log"), sb.ToString());
        }

        private static bool SamePath(string a, string b) =>
            string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }
}
