/*
 * Describes one saved camera: credentials, main and substream RTSP addresses, category membership,
 * ONVIF endpoint, motion-sensor options with their areas, and per-camera transport settings.
 * RecordingService picks the entry whose main or substream address matches the URL being recorded,
 * ignoring case.
 */
using System.Collections.Generic;

namespace WelbeTia.Models
{
    /// <summary>A saved camera with its streams, categories and motion-sensor settings.</summary>
    public sealed class CameraEntry
    {
        public string? Name { get; set; }
        public string? Host { get; set; }
        public string? Username { get; set; }
        public string? Password { get; set; }
        public string? RtspUrl { get; set; }
        public string? SubstreamRtspUrl { get; set; }
        public string? CategoryName { get; set; }
        public List<string> CategoryNames { get; set; } = new();
        public string? OnvifXAddr { get; set; }
        public string? OnvifProfileToken { get; set; }

        public bool? EnableMqttSensor { get; set; }
        public double? MqttSensorThresholdPercent { get; set; }
        public List<SensorRoi> SensorRois { get; set; } = new();

        /// <summary>
        /// Null defers to AppConfig.DefaultUseTcp.
        /// </summary>
        public bool? UseTcp { get; set; }
        public int? NetworkCachingMs { get; set; }
    }
}
