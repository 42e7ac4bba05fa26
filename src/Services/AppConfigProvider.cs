/*
 * Holds one process-wide AppConfig behind a lock and notifies subscribers when it changes.
 * Assigning Current swaps the stored object, raises Changed, and raises both MQTT events only when
 * the host or port differs from the previous config. The two Raise methods fire events for the
 * current config without replacing it.
 */
using System;
using WelbeTia.Models;

namespace WelbeTia.Services
{
    public static class AppConfigProvider
    {
        private static readonly object _sync = new();
        private static AppConfig _current = new();

        public static event Action<AppConfig>? Changed;
        public static event Action<string>? MqttHostChanged;
        public static event Action<string?, int?>? MqttConfigChanged;

        public static AppConfig Current
        {
            get
            {
                lock (_sync) return _current;
            }
            set
            {
                // Save old values before replacing config so we can detect MQTT change
                string? oldHost;
                int? oldPort;
                lock (_sync)
                {
                    oldHost = _current.MqttHost;
                    oldPort = _current.MqttPort;
                    // A null assignment is stored as a fresh default AppConfig, so Current never
                    // returns null.
                    _current = value ?? new AppConfig();
                }

                RaiseChanged();

                // Example: changing only the port from 1883 to 8883 still raises both MQTT events,
                // which pass the unchanged host.
                if (oldHost != _current.MqttHost || oldPort != _current.MqttPort)
                {
                    try { MqttHostChanged?.Invoke(_current.MqttHost); } catch { }
                    try { MqttConfigChanged?.Invoke(_current.MqttHost, _current.MqttPort); } catch { }
                }
            }
        }

        public static void RaiseMqttConfigChanged()
        {
            AppConfig current;
            // The reference is copied under the lock and the handlers run after it is released, so
            // subscribers run without holding _sync.
            lock (_sync) current = _current;
            try { MqttHostChanged?.Invoke(current.MqttHost); } catch { }
            try { MqttConfigChanged?.Invoke(current.MqttHost, current.MqttPort); } catch { }
        }

        // Force raising the broad Changed event
        public static void RaiseChanged()
        {
            AppConfig current;
            lock (_sync) current = _current;
            // A handler that throws is swallowed here, so raising the event never fails the
            // caller.
            try { Changed?.Invoke(current); } catch { }
        }
    }
}
