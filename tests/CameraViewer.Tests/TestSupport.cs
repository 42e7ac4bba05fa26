/*
 * Shared helpers for the tests: a minimal HTTP responder, a loopback port prober, and paths for
 * the app-data folder, the repository root and throwaway temp folders.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

// Tests share %AppData%/CameraViewer and the static configuration, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelbeTia.Tests;

/// <summary>A small HTTP responder for the tests: answers every request with what <c>respond</c> returns for its body.
/// With <c>basicAuth</c> set, a request without that Basic token gets 401.</summary>
internal sealed class TestHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public TestHttpServer(string host, int port, Func<string, string> respond, string? basicAuth = null)
    {
        Url = $"http://{host}:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The accept loop runs on a background task. Dispose closes the listener, GetContextAsync
        // then throws, and the catch ends the loop.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch { return; }
                // The header must equal "Basic " plus the token exactly, and any other value or no
                // header gets 401.
                if (basicAuth != null && context.Request.Headers["Authorization"] != "Basic " + basicAuth)
                {
                    context.Response.StatusCode = 401;
                    context.Response.Close();
                    continue;
                }
                using var reader = new StreamReader(context.Request.InputStream);
                // The request body is read as text, and the string that respond returns is sent
                // back as UTF-8 bytes.
                var body = Encoding.UTF8.GetBytes(respond(await reader.ReadToEndAsync()));
                // Every reply is labelled as SOAP XML, whatever respond returned.
                context.Response.ContentType = "application/soap+xml";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    public string Url { get; }

    public static int FreePort()
    {
        // Binding port 0 lets the system pick a free loopback port. The probe is stopped at once
        // so the caller can bind that number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}

internal static class TestPaths
{
    /// <summary>
    /// The folder is created on every read if it is missing, so callers can write into it directly.
    /// </summary>
    public static string AppDataDir =>
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CameraViewer")).FullName;

    public static string RepoRoot
    {
        get
        {
            // Walks up from the output folder until a parent holds src/CameraViewer.csproj. If
            // none does, Parent becomes null at the root and the loop throws.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "CameraViewer.csproj"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }

    public static string NewTempDir()
    {
        // The "N" format gives 32 hex digits without hyphens, so each call gets a new folder.
        // These folders are not deleted here.
        var dir = Path.Combine(Path.GetTempPath(), "cv-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
