// Stand-in for the licence server (licensing.example), which cannot be reached here. It listens on
// loopback and answers every activation with a refusal; it never hands out a token.
// Run: dotnet run --project stubs/LicenseServer [http://127.0.0.1:8765/], then set
// CAMERAVIEWER_LICENSE_SERVER=http://127.0.0.1:8765 for the Camera Viewer.
using System.Net;
using System.Text;

namespace LicenseServer
{
    public static class RefusingLicenseServer
    {
        private const string Refusal = "{\"status\":\"error\",\"code\":\"invalid_key\",\"message\":\"Licence key not accepted.\"}";

        /// <summary>Starts answering on <paramref name="prefix"/> (e.g. http://127.0.0.1:8765/) until the listener is closed.</summary>
        public static HttpListener Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch { return; }
                    var body = Encoding.UTF8.GetBytes(Refusal);
                    context.Response.ContentType = "application/json";
                    context.Response.StatusCode = 403;
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
            return listener;
        }

        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8765/";
            using var listener = Start(prefix);
            Console.WriteLine("Refusing licence server on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
