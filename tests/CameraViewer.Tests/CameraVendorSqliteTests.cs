using System.Text.Json;
using WelbeTia.Models;
using WelbeTia.Services;

namespace WelbeTia.Tests;

// Job 12: the shipped camera-vendors.json is migrated into SQLite at start.
[Collection("camera-vendors.json")]
public class CameraVendorSqliteTests
{
    [Fact]
    public void AppMigration_SeedsTheShippedCatalogueThatANewInstanceReads()
    {
        var first = new CameraVendorSqliteService();
        File.Delete(first.DatabasePath);

        // The steps of App.OnStartup.
        first.EnsureCreated();
        Assert.Empty(first.GetVendors());
        var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "camera-vendors.json"));
        first.SeedFromJson(JsonSerializer.Deserialize<CameraVendorDatabase>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!);

        var second = new CameraVendorSqliteService();
        second.EnsureCreated();
        // The catalogue holds the vendors and RTSP paths of camera_rtsp_urls.csv.
        var csv = new CameraRtspDatabaseService().Entries.Select(e => (e.Vendor, e.PathTemplate)).OrderBy(x => x);
        Assert.Equal(csv, second.GetVendors().SelectMany(v => v.Templates.Select(t => (v.Name, t.Path))).OrderBy(x => x));
        Assert.Equal(new[] { "Tapo" }, second.GetVendor("tp-link")!.Templates[0].Models);
        Assert.Equal(new[] { "/stream1" }, second.FindTemplates("TP-Link", "tapo").Select(t => t.Path));
        Assert.Empty(second.FindTemplates("TP-Link", "C200"));
        Assert.Equal(2, second.FindTemplates("Hikvision", "DS-2CD2043").Count());
        Assert.Empty(second.FindTemplates("Vivotek"));
        Assert.Null(second.GetVendor("Vivotek"));
    }
}
