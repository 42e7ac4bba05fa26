using System;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;

namespace WelbeTia.Services
{
    /// <summary>
    /// One MQTT broker connection (MQTTnet). <see cref="Configure"/> connects in the background and keeps
    /// retrying a lost connection until the broker is reconfigured or the service is disposed.
    /// </summary>
    public sealed class MqttService : IDisposable
    {
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

        private readonly object _sync = new();
        private IMqttClient? _client;
        private CancellationTokenSource? _cts;
        private string? _host;
        private int _port;
        private bool _disposed;

        public event Action<bool>? ConnectionStateChanged;

        /// <summary>Connects to host:port; an empty host means no broker. Never blocks and never throws.</summary>
        public void Configure(string? host, int port)
        {
            try
            {
                host = host?.Trim();
                bool wasConnected;
                lock (_sync)
                {
                    if (_disposed) return;
                    // A running loop for the same host and port is kept, so repeated Configure
                    // calls never drop a working connection. The host compares case-insensitively.
                    if (_cts != null && string.Equals(host, _host, StringComparison.OrdinalIgnoreCase) && port == _port) return;

                    // The event is raised outside the lock, so a handler that calls back into this
                    // service cannot deadlock on _sync.
                    wasConnected = StopConnection();
                    _host = host;
                    _port = port;
                }
                // The old connection is dropped on purpose: said here, before the new one can come up.
                if (wasConnected) RaiseConnectionState(false);
                if (string.IsNullOrEmpty(host)) return;
                lock (_sync)
                {
                    // Another Configure or Dispose may have run between the two locks. Connect
                    // only if this call's host and port are still current and no loop has started
                    // since.
                    if (!_disposed && _cts == null && host == _host && port == _port) Connect(host, port);
                }
            }
            catch (Exception ex)
            {
                try { LogService.Add("MqttService.Configure: " + ex.Message); } catch { }
            }
        }

        // Caller holds _sync.
        private void Connect(string host, int port)
        {
            var cts = new CancellationTokenSource();
            var client = new MqttClientFactory().CreateMqttClient();
            client.DisconnectedAsync += e =>
            {
                // A lost connection of the current broker; a dropped old one was said by Configure.
                if (e.ClientWasConnected && ReferenceEquals(client, _client)) RaiseConnectionState(false);
                return Task.CompletedTask;
            };
            _cts = cts;
            _client = client;
            // The loop runs on the thread pool, so Configure never waits on the network. Each loop
            // owns its client and disposes it when cancelled.
            _ = Task.Run(() => KeepConnectedAsync(client, host, port, cts.Token));
        }

        /// <summary>Publishes while connected; otherwise completes without doing anything.</summary>
        public async Task PublishAsync(string topic, string payload)
        {
            // Read _client once, so a concurrent StopConnection cannot null it between the check
            // and the publish.
            var client = _client;
            if (client == null || !client.IsConnected) return;
            try
            {
                var message = new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).Build();
                await client.PublishAsync(message, CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _disposed = true;
                StopConnection();
            }
        }

        private async Task KeepConnectedAsync(IMqttClient client, string host, int port, CancellationToken ct)
        {
            var options = new MqttClientOptionsBuilder().WithTcpServer(host, port).Build();
            while (!ct.IsCancellationRequested)
            {
                if (!client.IsConnected)
                {
                    try
                    {
                        await client.ConnectAsync(options, ct).ConfigureAwait(false);
                        // A client dropped by Configure or Dispose while connecting is not said to be connected.
                        if (ReferenceEquals(client, _client)) RaiseConnectionState(true);
                    }
                    catch { }
                }
                // The delay also runs while connected, so a lost connection is retried within
                // about two seconds. Cancellation cuts the wait short and ends the loop.
                try { await Task.Delay(RetryDelay, ct).ConfigureAwait(false); } catch (OperationCanceledException) { }
            }

            // Disconnect and dispose happen here, after cancellation, not in StopConnection.
            try { if (client.IsConnected) await client.DisconnectAsync().ConfigureAwait(false); } catch { }
            client.Dispose();
        }

        // Caller holds _sync: ends the running connection loop, which disconnects its client.
        // Returns whether that client was connected.
        private bool StopConnection()
        {
            // Read before cancelling, while the client still reflects the live state.
            var wasConnected = _client?.IsConnected == true;
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
            _client = null;
            return wasConnected;
        }

        private void RaiseConnectionState(bool connected)
        {
            // Handler exceptions are swallowed so they cannot break Configure or the connection
            // loop.
            try { ConnectionStateChanged?.Invoke(connected); } catch { }
        }
    }
}
