using System.Collections;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Resources;
using System.Text.Json;
using System.Xml.Linq;
using WelbeTia.Models;
using WelbeTia.Services;

namespace WelbeTia.Tests;

// Job 1: the start loads config.xml and opens the main window.
public class ConfigTests
{
    private static string ConfigPath => Path.Combine(TestPaths.AppDataDir, "config.xml");

    private static void RemoveConfigFiles()
    {
        foreach (var f in Directory.GetFiles(TestPaths.AppDataDir, "config.xml*")) File.Delete(f);
    }

    private static AppConfig SampleConfig() => new()
    {
        MuteAudio = true,
        EnableSilentLiveSync = false,
        DefaultUseTcp = false,
        MqttHost = "broker.local",
        MqttPort = 1884,
        DefaultGridRows = 3,
        DefaultGridColumns = 3,
        RecordingBaseDirectory = "/rec",
        DashboardRtspUris = { "rtsp://cam1/11" },
        Categories = { new CategoryEntry { Name = "Room 1", GridRows = 2, GridColumns = 3, MqttHost = "room1" } },
        Cameras =
        {
            new CameraEntry
            {
                Name = "Cam 1", Host = "cam1", RtspUrl = "rtsp://cam1/11", SubstreamRtspUrl = "rtsp://cam1/12",
                CategoryNames = { "Room 1" }, EnableMqttSensor = true, MqttSensorThresholdPercent = 2.5, UseTcp = false,
                SensorRois = { SensorRoi.CreateNormalized(0.1, 0.2, 0.3, 0.4) }
            }
        }
    };

    [Fact]
    public void SavedConfigLoadsBackEqual_AndMissingFileGivesEmptyConfig()
    {
        RemoveConfigFiles();
        var service = new ConfigService();
        var empty = service.Load();
        Assert.Empty(empty.Cameras);
        Assert.True(empty.EnableSilentLiveSync);

        var saved = SampleConfig();
        service.Save(saved);
        var loaded = new ConfigService().Load();

        Assert.Equal(JsonSerializer.Serialize(saved), JsonSerializer.Serialize(loaded));
    }

    [Fact]
    public void UnreadableConfig_FallsBackToBackup_OrStartsEmptyWithoutOne()
    {
        RemoveConfigFiles();
        var service = new ConfigService();
        service.Save(SampleConfig());
        service.Save(SampleConfig()); // the second save keeps the first as config.xml.bak
        File.WriteAllText(ConfigPath, "<AppConfig><Cameras>broken");

        var recovered = new ConfigService().Load();

        Assert.Equal("Cam 1", Assert.Single(recovered.Cameras).Name);
        Assert.Contains("Sicherung", ConfigService.LoadWarning);
        Assert.Contains(Directory.GetFiles(TestPaths.AppDataDir), f => Path.GetFileName(f).StartsWith("config.xml.defekt-"));

        // Without a backup (and with the broken file kept once more) the app starts empty.
        File.Delete(ConfigPath + ".bak");
        foreach (var kept in Directory.GetFiles(TestPaths.AppDataDir, "config.xml.defekt-*")) File.Delete(kept);
        var empty = new ConfigService().Load();
        Assert.Empty(empty.Cameras);
    }

    // App.xaml's StartupUri is resolved against the application's root: the page must be stored under that name.
    [Fact]
    public void BuiltProgram_HoldsTheStartPageAndEveryWindowAndUserControl()
    {
        var src = Path.Combine(TestPaths.RepoRoot, "src");
        var dll = Directory.GetFiles(Path.Combine(src, "bin"), "CameraViewer.dll", SearchOption.AllDirectories).First();
        var pages = ReadCompiledPages(dll);

        var startupUri = XDocument.Load(Path.Combine(src, "App.xaml")).Root!.Attribute("StartupUri")!.Value;
        Assert.Contains(Path.ChangeExtension(startupUri, ".baml").ToLowerInvariant(), pages);

        var declared = Directory.GetFiles(src, "*.xaml", SearchOption.AllDirectories)
            .Where(f => !f.Contains("/obj/") && !f.Contains("/bin/"))
            .Where(f => XDocument.Load(f).Root!.Name.LocalName is "Window" or "UserControl")
            .Select(f => Path.ChangeExtension(Path.GetRelativePath(src, f), ".baml").Replace('\\', '/').ToLowerInvariant())
            .ToList();
        Assert.True(declared.Count >= 10);
        Assert.All(declared, page => Assert.Contains(page, pages));
    }

    private static HashSet<string> ReadCompiledPages(string assemblyPath)
    {
        using var pe = new PEReader(File.OpenRead(assemblyPath));
        var metadata = pe.GetMetadataReader();
        var resource = metadata.ManifestResources.Select(metadata.GetManifestResource)
            .Single(r => metadata.GetString(r.Name).EndsWith(".g.resources"));
        var block = pe.GetSectionData(pe.PEHeaders.CorHeader!.ResourcesDirectory.RelativeVirtualAddress + (int)resource.Offset).GetReader();
        var bytes = block.ReadBytes(block.ReadInt32());
        using var reader = new ResourceReader(new MemoryStream(bytes));
        return reader.Cast<DictionaryEntry>().Select(e => (string)e.Key).ToHashSet();
    }
}
