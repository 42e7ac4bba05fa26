/*
 * Records unexpected failures and UI freezes as plain-text key=value report files under the
 * application data folder. RegisterGlobalHandlers hooks the dispatcher, app-domain and
 * unobserved-task events, and each of those handlers funnels into WriteCrashReport. A background
 * hang monitor pings the UI dispatcher and writes a hang report when the ping goes unanswered.
 * Both report kinds share BuildBaseReportHeader and WriteReportToFile, which serializes writes on
 * one lock and prunes old files per prefix. Each step catches its own exceptions, so reporting
 * cannot raise a second failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace WelbeTia.Services
{
    public static class CrashReportService
    {
        private static readonly object _sync = new();
        private static string _crashDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CameraViewer", "crash-reports");
        /// <summary>
        /// Starts at DateTime.MinValue, so the first detected hang always passes the two-minute
        /// throttle.
        /// </summary>
        private static DateTime _lastHangReportUtc;
        private static volatile bool _hangMonitorRunning;

        public static void Initialize()
        {
            try { Directory.CreateDirectory(_crashDir); } catch { }
        }

        /// <summary>
        /// A null dispatcher only skips the UI hook and the hang monitor; the domain and task
        /// handlers are still attached. A second call subscribes the handlers again, so every
        /// failure would be reported twice; only the hang monitor guards against repeat starts.
        /// </summary>
        public static void RegisterGlobalHandlers(Dispatcher appDispatcher)
        {
            try
            {
                if (appDispatcher != null)
                {
                    appDispatcher.UnhandledException += OnDispatcherUnhandledException;
                    StartHangMonitor(appDispatcher);
                }
                AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
                TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            }
            catch { }
        }

        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            try { WriteCrashReport("dispatcher_unhandled", e.Exception); } catch { }
            // Marking the exception handled keeps the application running after a UI-thread
            // exception instead of letting it terminate.
            try { e.Handled = true; } catch { }
        }

        private static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // ExceptionObject need not be an Exception, so ex can be null; WriteCrashReport
                // then writes only the header lines.
                var ex = e.ExceptionObject as Exception;
                WriteCrashReport(e.IsTerminating ? "domain_unhandled_terminating" : "domain_unhandled", ex);
            }
            catch { }
        }

        private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                WriteCrashReport("task_unobserved", e.Exception);
                e.SetObserved();
            }
            catch { }
        }

		/// <summary>
		/// Startet einen Hintergrundthread, der regelmäßig prüft, ob der UI-Thread noch
		/// reagiert. Reagiert er in ~8 s nicht, wird ein Hang-Bericht geschrieben – das
		/// sind genau die "hängt sich auf"-Fälle, die als blanker Task-Manager-Absturz
		/// ohne Spur enden.
		/// </summary>
		public static void StartHangMonitor(Dispatcher dispatcher)
		{
			try
			{
				if (dispatcher == null) return;
				// The flag turns repeat calls into no-ops; it is reset only when creating or
				// starting the thread fails.
				if (_hangMonitorRunning) return;
				_hangMonitorRunning = true;
				var t = new Thread(() => HangMonitorLoop(dispatcher)) { IsBackground = true, Name = "HangMonitor" };
				t.Start();
			}
			catch { _hangMonitorRunning = false; }
		}

		private static async void HangMonitorLoop(Dispatcher dispatcher)
		{
			using var evt = new ManualResetEventSlim(false);
			while (_hangMonitorRunning)
			{
				try
				{
					evt.Reset();
					var start = DateTime.UtcNow;
					// Priorität ContextIdle: der Ping läuft erst, wenn der UI-Thread seine
					// übrige Arbeit erledigt hat.
					dispatcher.BeginInvoke(() => { try { evt.Set(); } catch { } }, DispatcherPriority.ContextIdle);
					// If the ContextIdle callback has not run within 8 s, the UI thread counts as
					// hung; the reported delay is measured from when the ping was queued.
					if (!evt.Wait(TimeSpan.FromSeconds(8)))
					{
						var now = DateTime.UtcNow;
						// Schutz gegen Berichtsfluten: höchstens ein Hang-Bericht alle zwei Minuten.
						if (now - _lastHangReportUtc > TimeSpan.FromMinutes(2))
						{
							// Example: hangs detected at 0:00 and 1:30 produce only one report; a
							// later hang is reported once more than two minutes have passed since
							// 0:00.
							_lastHangReportUtc = now;
							WriteHangReport(now - start);
						}
					}
				}
				catch { }
				finally
				{
					// The 3 s pause follows every check, so a responsive UI is probed about every
					// 3 s and a hung one about every 11 s.
					try { await Task.Delay(3000).ConfigureAwait(false); } catch { }
				}
			}
		}

		private static void WriteHangReport(TimeSpan delay)
		{
			try
			{
				var sb = BuildBaseReportHeader("hang_detected");
				sb.AppendLine($"ui_dispatcher_delay_ms={delay.TotalMilliseconds:F0}");
				WriteReportToFile(sb, "hang");
			}
			catch { }
		}

		/// <summary>Geteilte Kopfzeilen für Crash-/Hang-Berichte (Produkt, Versionen, OS, Speicher).</summary>
		private static StringBuilder BuildBaseReportHeader(string kind)
		{
			var sb = new StringBuilder(512);
			try
			{
				var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
				var asmName = asm.GetName();
				string exePath = Environment.ProcessPath;
				var fileInfo = !string.IsNullOrWhiteSpace(exePath) ? FileVersionInfo.GetVersionInfo(exePath) : null;
				var proc = Process.GetCurrentProcess();
				sb.AppendLine($"timestamp={DateTime.UtcNow:O}");
				sb.AppendLine($"kind={kind}");
				sb.AppendLine($"product={asmName.Name}");
				sb.AppendLine($"assembly_version={asmName.Version}");
				sb.AppendLine($"file_version={fileInfo?.FileVersion}");
				sb.AppendLine($"informational_version={fileInfo?.ProductVersion}");
				sb.AppendLine($"os_version={Environment.OSVersion}");
				sb.AppendLine($"process_id={proc.Id}");
				// WorkingSet64 is in bytes; integer division by 1048576 gives whole MiB, e.g.
				// 314572800 bytes becomes 300.
				sb.AppendLine($"memory_workingset_mb={proc.WorkingSet64 / (1024 * 1024)}");
				sb.AppendLine($"cpu_count={Environment.ProcessorCount}");
			}
			catch { }
			return sb;
		}

		private static void WriteReportToFile(StringBuilder sb, string prefix)
		{
			try
			{
				lock (_sync)
				{
					Directory.CreateDirectory(_crashDir);
					// Local time down to milliseconds in the name keeps two reports from the same
					// second in separate files.
					string name = $"{prefix}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.log";
					string full = Path.Combine(_crashDir, name);
					File.WriteAllText(full, sb.ToString(), Encoding.UTF8);
					// Pruning uses the prefix pattern, so crash and hang reports each get their
					// own limit of 50.
					LogService.PruneOldFiles(_crashDir, prefix + "_*.log", 50);
				}
			}
			catch { }
		}

		private static void WriteCrashReport(string kind, Exception ex)
		{
			try
			{
				var sb = BuildBaseReportHeader(kind);
				if (ex != null)
				{
					sb.AppendLine($"exception_type={ex.GetType().FullName}");
					sb.AppendLine($"exception_message={ex.Message}");
					sb.AppendLine("stacktrace=");
					// ex.ToString() adds inner exceptions and the full stack trace to the type and
					// message lines above.
					sb.AppendLine(ex.ToString());
				}

				WriteReportToFile(sb, "crash");
			}
			catch { }
		}
	}
}
