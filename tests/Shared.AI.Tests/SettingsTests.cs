using Galvaza.Shared.AI.Settings;

namespace Galvaza.Shared.AI.Tests;

public class SettingsTests
{
    [Fact]
    public void LoadOfMissingFileWritesDefaults()
    {
        var path = Path.Combine(TestEnvironment.ConfigHome, Guid.NewGuid().ToString("N"), "settings.json");

        var settings = AiSettings.Load(path);

        Assert.True(File.Exists(path));
        Assert.Equal("gemini-3.8-flash", settings.Gemini.GetEffectiveModel());
        Assert.Equal("gpt-4o-mini", AiSettings.Load(path).ChatGPT.PreferredModel);
    }
}
