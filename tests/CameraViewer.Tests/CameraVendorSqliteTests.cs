using System.Text.Json;
using WelbeTia.Models;
using WelbeTia.Services;

namespace WelbeTia.Tests;

// Job 12: the legacy camera-vendors.json is migrated into SQLite at start.
public class CameraVendorSqliteTests
{
    [Fact]
    public void AppMigration_SeedsVendorsThatANewInstanceReads()
    {
        var first = new CameraVendorSqliteService();
        File.Delete(first.DatabasePath);

        // The steps of App.OnStartup.
        first.EnsureCreated();
        Assert.Empty(first.GetVendors());
        var json = """
            { "Vendors": [
                { "Name": "Hikvision", "Templates": [ { "Models": [], "Path": "/Streaming/Channels/101" } ] },
                { "Name": "INSTAR", "Templates": [ { "Models": ["IN-9408"], "Path": "/11" }, { "Models": ["IN-8015"], "Path": "/8015" }, { "Models": ["Other"], "Path": "/12" } ] } ] }
            """;
        first.SeedFromJson(JsonSerializer.Deserialize<CameraVendorDatabase>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!);

        var second = new CameraVendorSqliteService();
        second.EnsureCreated();
        Assert.Equal(new[] { "Hikvision", "INSTAR" }, second.GetVendors().Select(v => v.Name));
        Assert.Equal(new[] { "IN-9408" }, second.GetVendor("instar")!.Templates[0].Models);
        Assert.Equal(3, second.FindTemplates("INSTAR").Count());
        Assert.Equal(new[] { "/11", "/12" }, second.FindTemplates("instar", "IN-9408").Select(t => t.Path));
        Assert.Empty(second.FindTemplates("Axis"));
        Assert.Null(second.GetVendor("Axis"));
    }
}
