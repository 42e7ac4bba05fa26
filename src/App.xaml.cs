/*
 * Sets up logging and native dependencies for a WPF camera viewer before any window opens. The
 * constructor creates a logs folder under AppData, writes a bootstrap line and points LogService
 * there, falling back to exe-directory logging if that fails. It then sends three kinds of
 * unhandled exception to the log. OnStartup runs in a fixed order: crash reporting, the config
 * folder move, LibVLC path setup and initialization, logging again, then a one-time SQLite seed.
 * The seed step logs failures without stopping, but a LibVLC failure shuts the app down.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace WelbeTia;

public partial class App : Application
{
	public App()
	{
		try
		{
			var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			var logDir = Path.Combine(appData, "CameraViewer", "logs");
			// A failure here is swallowed, so the bootstrap write and SetLogDirectory below can
			// fail on their own and reach the fallback.
			try { Directory.CreateDirectory(logDir); } catch { }
			// Bootstrap log -ilk satır buraya yazılsın ki kesinlikle bir iz kalsın
			try { File.AppendAllText(Path.Combine(logDir, "bootstrap.log"), $"[{DateTime.Now:O}] log started (bootstrap)\r\n"); } catch { }
			try
			{
				// If this throws, the catch below switches logging to the executable's folder
				// instead.
				Services.LogService.SetLogDirectory(logDir, true);
				Services.LogService.Add("log started");
			}
			catch
			{
				// Fallback: %AppData% yerine uygulama çalıştığı klasörde logs.
				try
				{
					Services.LogService.EnableExeDirectoryLogging();
					Services.LogService.Add("log started (fallback exe/logs)");
				}
				catch { }
			}

			// Each handler wraps its own logging in try/catch, so a failing logger cannot throw
			// again from inside an exception handler.
			DispatcherUnhandledException += (s, e) => { try { Services.LogService.Add(e.Exception); } catch { } };
			AppDomain.CurrentDomain.UnhandledException += (s, e) => { try { if (e.ExceptionObject is Exception ex2) Services.LogService.Add(ex2); } catch { } };
			TaskScheduler.UnobservedTaskException += (s, e) => { try { Services.LogService.Add(e.Exception); } catch { } };
		}
		catch { }
	}

	protected override void OnStartup(StartupEventArgs e)
	{
		Services.CrashReportService.Initialize();
		Services.CrashReportService.RegisterGlobalHandlers(Dispatcher);

		AppDomain.CurrentDomain.FirstChanceException += (s, exArgs) => { };
		// Migrate old config folder names to the current name.
		try
		{
			var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			var oldDir = Path.Combine(appData, "WelbeTia");
			var newDir = Path.Combine(appData, "CameraViewer");
			// The move happens only when the new folder is absent, so existing CameraViewer data
			// is never overwritten and the old folder stays if both exist.
			if (Directory.Exists(oldDir) && !Directory.Exists(newDir))
				Directory.Move(oldDir, newDir);
		}
		catch { }

		// LibVLC native library path setup — prepend win-x64/win-x86 so the exe
		// can find libvlc.dll and plugins from the libvlc folder.
		try
		{
			// A 64-bit process uses win-x64; any other uses win-x86.
			var vlcBase = Path.Combine(AppContext.BaseDirectory, "libvlc", Environment.Is64BitProcess ? "win-x64" : "win-x86");
			if (Directory.Exists(vlcBase))
			{
				var currentPath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
				// Entries are compared case-insensitively, so an existing entry that differs only
				// in letter case is not added a second time.
				if (!currentPath.Split(';').Any(p => string.Equals(p, vlcBase, StringComparison.OrdinalIgnoreCase)))
				{
					Environment.SetEnvironmentVariable("PATH", vlcBase + ";" + currentPath);
				}
				var pluginsPath = Path.Combine(vlcBase, "plugins");
				if (Directory.Exists(pluginsPath))
				{
					Environment.SetEnvironmentVariable("VLC_PLUGIN_PATH", pluginsPath);
				}
			}
		}
		catch { }

		try
		{
			// This runs after the PATH and VLC_PLUGIN_PATH changes so the native library and
			// plugins can be found.
			LibVLCSharp.Shared.Core.Initialize(null);
			// Warm up VLC singleton on background thread.
			Task.Run(() => { try { _ = Services.VlcProvider.Instance; } catch { } });
		}
		catch (Exception ex)
		{
			System.Windows.MessageBox.Show("LibVLC initialization failed: " + ex.Message + "\nPlease ensure 'libvlc' folder with 'win-x64' and 'plugins' exists next to the executable.", "Startup error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
			Shutdown();
		    // Returning here skips base.OnStartup, the logging setup and the catalog seed.
		    return;
		}
		base.OnStartup(e);

		try
		{
			var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			var logDir = Path.Combine(appData, "CameraViewer", "logs");
			Services.LogService.SetLogDirectory(logDir, removeExeDirectory: true);
			Services.LogService.Add("Application startup");
		}
		catch (Exception ex)
		{
			// Use what we have; maybe exe dir fallback was enabled already.
			try { Services.LogService.Add(ex); } catch { }
		}

		// Migrate legacy camera catalog into SQLite (one-time, no delete).
		try
		{
			var sqlite = new Services.CameraVendorSqliteService();
			sqlite.EnsureCreated();
			var existing = sqlite.GetVendors();
			// Seeding runs only while the table is empty, so later starts skip it, and the JSON
			// file is never deleted.
			if (!existing.Any())
			{
				var jsonPath = Path.Combine(AppContext.BaseDirectory, "camera-vendors.json");
				if (File.Exists(jsonPath))
				{
					var json = File.ReadAllText(jsonPath);
					// A null deserialization result becomes an empty database, so SeedFromJson
					// never receives null.
					var db = System.Text.Json.JsonSerializer.Deserialize<Models.CameraVendorDatabase>(json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new Models.CameraVendorDatabase();
					sqlite.SeedFromJson(db);
				}
			}
		}
		catch (Exception ex) { Services.LogService.Add(ex); }
	}
}
