/*
 * Contract for a SQLite-backed vendor store at DatabasePath. EnsureCreated prepares the store,
 * SeedFromJson fills it from a CameraVendorDatabase, and the getters query vendors and RTSP
 * templates.
 */
using System.Collections.Generic;
using WelbeTia.Models;

namespace WelbeTia.Services
{
    public interface ICameraVendorSqliteService
    {
        string DatabasePath { get; }
        void EnsureCreated();
        void SeedFromJson(CameraVendorDatabase seedData);
        IEnumerable<CameraVendor> GetVendors();
        CameraVendor? GetVendor(string name);
        IEnumerable<RtspTemplate> FindTemplates(string vendorName, string? model = null);
    }
}
