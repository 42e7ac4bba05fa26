using System.Collections.Generic;
using System.Text.Json;
using WelbeTia.Models;

namespace WelbeTia.Services
{
    /// <summary>
    /// Interface for loading and querying the camera vendor/RTSP database.
    /// </summary>
    public interface ICameraVendorDatabaseService
    {
        /// <summary>
        /// Load the complete vendor database.
        /// </summary>
        CameraVendorDatabase GetDatabase();

        /// <summary>
        /// Find a specific vendor by name.
        /// </summary>
        CameraVendor? GetVendor(string vendorName);

        /// <summary>
        /// Find RTSP templates for a vendor, optionally filtering by model.
        /// </summary>
        IEnumerable<RtspTemplate> FindTemplates(string vendorName, string? model = null);
    }
}
