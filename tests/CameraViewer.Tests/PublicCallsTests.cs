/*
 * Tests public calls on CameraStore, CameraVendorDatabaseService and VendorCommandService. The
 * class joins the "camera-vendors.json" collection because one test overwrites the vendor file in
 * the output folder and restores it in a finally block.
 */
using System.Text.Json;
using WelbeTia.Models;
using WelbeTia.Services;

namespace WelbeTia.Tests;

// Job 14: public calls that nothing else in src calls yet.
[Collection("camera-vendors.json")]
public class PublicCallsTests
{
    [Fact]
    public void CameraStore_SavesAndLoadsCameras()
    {
        var cameras = new List<CameraEntry>
        {
            new() { Name = "Cam 1", RtspUrl = "rtsp://cam1/11", CategoryNames = { "Room 1" }, SensorRois = { SensorRoi.CreateNormalized(0.5, 0.5, 1, 1) } }
        };
        new CameraStore().Save(cameras);

        var loaded = new CameraStore().Load();

        // Comparing the serialized JSON checks that every field round-trips without needing
        // equality on CameraEntry.
        Assert.Equal(JsonSerializer.Serialize(cameras), JsonSerializer.Serialize(loaded));
        Assert.Equal(0.5, loaded[0].SensorRois[0].Width); // clamped into the frame
    }

    [Fact]
    public void VendorDatabase_FindTemplates_KeepsGenericOtherAndMatchingModel()
    {
        var json = Path.Combine(AppContext.BaseDirectory, "camera-vendors.json");
        // The shipped contents are kept so the finally block can put them back.
        var shipped = File.ReadAllText(json);
        File.WriteAllText(json, """
            { "vendors": [ { "name": "INSTAR", "templates": [
                { "models": [], "path": "/11" },
                { "models": ["IN-9408"], "path": "/9408" },
                { "models": ["IN-8015"], "path": "/8015" },
                { "models": ["Other"], "path": "/other" } ] } ] }
            """);
        try
        {
            var service = new CameraVendorDatabaseService();
            // The vendor name matches regardless of case, and with no model given all four
            // templates come back.
            Assert.Equal(4, service.FindTemplates("instar").Count());
            // With a model, which matches after trimming and regardless of case, the result keeps
            // the template with no models, the matching model and the "Other" entry, and drops the
            // other model's template.
            Assert.Equal(new[] { "/11", "/9408", "/other" }, service.FindTemplates("INSTAR", " in-9408 ").Select(t => t.Path));
            // An unknown vendor yields an empty sequence rather than null.
            Assert.Empty(service.FindTemplates("Axis"));
        }
        finally
        {
            File.WriteAllText(json, shipped);
        }
    }

    [Fact]
    public void VendorCommands_ListInstarCgi_AndNothingForOthers()
    {
        var service = new VendorCommandService();
        var instar = service.GetCommandsForVendor("instar").ToList();
        Assert.Contains(instar, c => c.Name == "getmotorattr" && c.PathAndQueryTemplate.StartsWith("/param.cgi?cmd=getmotorattr"));
        // Each command carries the vendor name in upper case even though it was looked up in lower
        // case.
        Assert.All(instar, c => Assert.Equal("INSTAR", c.Vendor));
        // A vendor with no commands gives an empty list.
        Assert.Empty(service.GetCommandsForVendor("Hikvision"));
    }
}
