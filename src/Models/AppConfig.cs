/*
 * Collects every persisted setting in one object: saved cameras, dashboard streams, categories,
 * and global playback, MQTT, grid, panel and recording options. Nullable values stay null while
 * unset so each reader applies its own fallback, and the lists start empty rather than null.
 */
using System.Collections.Generic;

namespace WelbeTia.Models
{
    /// <summary>Persisted application settings (config.xml, via XmlSerializer).</summary>
    public sealed class AppConfig
    {
        public List<CameraEntry> Cameras { get; set; } = new();
        public List<string> DashboardRtspUris { get; set; } = new();
        public List<CategoryEntry> Categories { get; set; } = new();

        public bool MuteAudio { get; set; }
        public bool DisableHardwareDecoding { get; set; }
        public bool EnableSilentLiveSync { get; set; } = true;
        public bool? EnableLowLatencyFlags { get; set; }
        /// <summary>
        /// When recording, a camera's own UseTcp wins, then this value, then TCP on; caching falls
        /// back the same way from the camera to DefaultNetworkCachingMs, then 600 ms.
        /// </summary>
        public bool? DefaultUseTcp { get; set; }
        public int? DefaultNetworkCachingMs { get; set; }
        public string? MqttHost { get; set; }
        public int? MqttPort { get; set; }
        public string? PreferredHardwareDecoder { get; set; }
        public string? PreferredVideoOutput { get; set; }
        public int? DefaultGridRows { get; set; }
        public int? DefaultGridColumns { get; set; }
        public bool? IsRootControlPanelCollapsed { get; set; }
        /// <summary>
        /// RecordingService.TryStart refuses to record while this is null or whitespace.
        /// </summary>
        public string? RecordingBaseDirectory { get; set; }

        public int? SilentLiveSyncProactiveIntervalSec { get; set; }
        public int? SilentLiveSyncDriftEventsThreshold { get; set; }
        public int? SilentLiveSyncStabilityMs { get; set; }
        public int? SilentLiveSyncSwapCooldownSec { get; set; }
        public int? MaxConcurrentStandbyWarmups { get; set; }
    }
}
