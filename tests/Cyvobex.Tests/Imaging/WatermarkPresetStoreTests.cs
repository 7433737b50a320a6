/*
 * Checks that WatermarkPresetStore keeps presets in a JSON file that a new store on the same path
 * reads back. An unreadable file is reported through LastError and copied to a ".corrupt" file
 * beside it before the next write replaces it. Each test uses its own temporary folder, removed on
 * Dispose.
 */
using Cyvobex.Core.Editing;

namespace Cyvobex.Tests.Imaging;

public sealed class WatermarkPresetStoreTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("cyvobex-presets-").FullName;
    private string FilePath => Path.Combine(dir, "watermark-presets.json");

    public void Dispose() => Directory.Delete(dir, recursive: true);

    [Fact]
    public void PresetsSurviveARestart()
    {
        // The name is stored trimmed, as the read-back below checks.
        var store = new WatermarkPresetStore(FilePath);
        store.Add(" Signature ", new WatermarkSettings
        {
            Enabled = true,
            Layers = [new WatermarkLayer { Kind = WatermarkLayerKind.Image, ImagePath = @"C:\logo.png", Anchor = WatermarkAnchor.TopCenter, Opacity = 40 }],
        });
        store.Add("Text", new WatermarkSettings { Enabled = true, Layers = [new WatermarkLayer { Text = "© me" }] });
        // Removes the "Text" preset by its Id, so only "Signature" must survive.
        store.Remove(store.Presets[1].Id);

        var read = new WatermarkPresetStore(FilePath);
        Assert.Null(read.LastError);
        var preset = Assert.Single(read.Presets);
        Assert.Equal("Signature", preset.Name);
        // The Id is persisted, not regenerated on reading.
        Assert.Equal(store.Presets[0].Id, preset.Id);
        var layer = Assert.Single(preset.Settings.Layers);
        Assert.Equal((WatermarkLayerKind.Image, WatermarkAnchor.TopCenter, 40.0, @"C:\logo.png"),
            (layer.Kind, layer.Anchor, layer.Opacity, layer.ImagePath));
    }

    [Fact]
    public void DamagedFileIsReportedAndKeptAsideOnTheNextWrite()
    {
        File.WriteAllText(FilePath, "{ not json");

        var store = new WatermarkPresetStore(FilePath);
        Assert.StartsWith("read:", store.LastError);
        Assert.Empty(store.Presets);

        // The first write clears LastError and moves the damaged text to .corrupt before saving
        // the new preset.
        store.Add("New", new WatermarkSettings());
        Assert.Null(store.LastError);
        Assert.Equal("{ not json", File.ReadAllText(FilePath + ".corrupt"));
        Assert.Single(new WatermarkPresetStore(FilePath).Presets);

        // a preset that does not read is kept aside too, not dropped by the next write
        File.WriteAllText(FilePath, "{\"presets\":[5]}");
        // Valid JSON whose preset entry is not an object also counts as a read error.
        store = new WatermarkPresetStore(FilePath);
        Assert.StartsWith("read:", store.LastError);
        store.Add("Other", new WatermarkSettings());
        // The second damaged text replaces the earlier .corrupt copy.
        Assert.Equal("{\"presets\":[5]}", File.ReadAllText(FilePath + ".corrupt"));
    }
}
