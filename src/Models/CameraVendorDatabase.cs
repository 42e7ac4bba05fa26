/*
 * Shapes the vendor catalogue: each vendor owns RTSP path templates, and each template names the
 * camera models it applies to. CameraVendorSqliteService stores a template's Models as a JSON
 * array in one column.
 */
using System.Collections.Generic;

namespace WelbeTia.Models
{
    /// <summary>Camera vendor catalogue (camera-vendors.json / SQLite): vendors with their RTSP path templates.</summary>
    public sealed class CameraVendorDatabase
    {
        public List<CameraVendor> Vendors { get; set; } = new();
    }

    public sealed class CameraVendor
    {
        public string Name { get; set; } = string.Empty;
        public List<RtspTemplate> Templates { get; set; } = new();
    }

    public sealed class RtspTemplate
    {
        public List<string> Models { get; set; } = new();
        public string Path { get; set; } = string.Empty;
    }
}
