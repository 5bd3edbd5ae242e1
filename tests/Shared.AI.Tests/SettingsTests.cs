/*
 * Tests the AI library's settings layer against real files under the temporary config home and, in
 * one case, against a loopback stub server. Each file test writes its own uniquely named JSON file
 * and calls AiSettings.Load, and sometimes Save. It then checks both the returned object and the
 * file left on disk. The key tests build AiEngineSettings in memory and call SelectKey directly,
 * while availability is read through a fresh ChatGptEngine built around each settings object. The
 * refused-key test goes through AiManager, so the failed request must write the Dead kind back
 * into the same settings instance the test holds.
 */
using Galvaza.Shared.AI.Engines;
using Galvaza.Shared.AI.Models;
using Galvaza.Shared.AI.Services;
using Galvaza.Shared.AI.Settings;
using static Galvaza.Shared.AI.Tests.TestEnvironment;

namespace Galvaza.Shared.AI.Tests;

/// <summary>
/// The settings file, the key pool and engine availability.
/// </summary>
public class SettingsTests
{
    [Fact]
    public void LoadOfMissingFileWritesTheDefaults()
    {
        // The subfolder is new, so Load has to create the missing directory as well as the file.
        var path = Path.Combine(ConfigHome, Guid.NewGuid().ToString("N"), "settings.json");

        var settings = AiSettings.Load(path);

        Assert.True(File.Exists(path));
        Assert.Equal("gemini-3.8-flash", settings.Gemini.GetEffectiveModel());
        // A second Load reads back the file the first call wrote, which shows the defaults were
        // saved and not only returned.
        Assert.Equal("gpt-4o-mini", AiSettings.Load(path).ChatGPT.PreferredModel);
    }

    [Fact]
    public void LoadMovesTheApiKeyIntoTheSelectedPoolAndMergesModels()
    {
        var path = TempFile(".json");
        File.WriteAllText(path, """
            {"Mistral": {"EngineName": "Mistral", "ApiKey": "k1", "Models": ["my-model", "open-mistral-nemo"], "RemovedModels": ["mistral-large-latest"]}}
            """);

        var mistral = AiSettings.Load(path).Mistral;

        var key = Assert.Single(mistral.Keys);
        Assert.Equal(("Default", "k1", AiKeyKind.Paid), (key.Name, key.Key, key.Kind));
        Assert.Equal("Default", mistral.SelectedKeyName);
        Assert.Null(mistral.ApiKey);
        // Expected list: mistral-large-latest, named in RemovedModels, is absent, and my-model,
        // which only the file adds, comes last.
        Assert.Equal(["mistral-small-latest", "open-mistral-nemo", "my-model"], mistral.Models);
    }

    [Fact]
    public void LoadOfABrokenFileFailsAndLeavesItAlone()
    {
        var path = TempFile(".json");
        const string broken = """{"Mistral": {"ApiKey": "k1", "Models": [}}""";
        File.WriteAllText(path, broken);

        Assert.Throws<InvalidDataException>(() => AiSettings.Load(path));
        // A throw must leave the text untouched, unlike the missing-file case, where defaults are
        // written.
        Assert.Equal(broken, File.ReadAllText(path));
    }

    [Fact]
    public void SaveThenLoadKeepsUnknownProperties()
    {
        var path = TempFile(".json");
        File.WriteAllText(path, """{"Theme": "dark", "PreferFreeEngines": false}""");

        AiSettings.Load(path).Save(path);
        var reloaded = AiSettings.Load(path);

        // GetRawText keeps the JSON quotes, so the unknown string survives a save as raw JSON
        // rather than being dropped.
        Assert.Equal("\"dark\"", reloaded.ExtensionData["Theme"].GetRawText());
        Assert.False(reloaded.PreferFreeEngines);
    }

    [Fact]
    public async Task RefusedKeyIsMarkedDeadAndTheEngineBecomesUnavailable()
    {
        var settings = LoadStubSettings(GoodKeyStubUrl);
        var manager = new AiManager(settings);

        var reply = await manager.GenerateTextAsync(new AiRequest { Prompt = "hi" }, "ChatGPT", true);

        Assert.False(reply.IsSuccess);
        Assert.Equal(AiKeyKind.Dead, settings.ChatGPT.Keys.Single(key => key.Key == "stub-chatgpt").Kind);
        Assert.False(manager.GetEngine("ChatGPT")!.IsAvailable);
    }

    [Fact]
    public void SelectKeyRotatesLiveKeysAndHonoursTheSelection()
    {
        var settings = new AiEngineSettings
        {
            Keys =
            [
                new AiKeyInfo { Name = "Paid", Key = "p", Kind = AiKeyKind.Paid },
                new AiKeyInfo { Name = "Recent", Key = "r", LastUsedUtc = DateTime.UtcNow },
                new AiKeyInfo { Name = "Older", Key = "o", LastUsedUtc = DateTime.UtcNow.AddHours(-1) },
                new AiKeyInfo { Name = "Gone", Key = "g", Kind = AiKeyKind.Dead },
                new AiKeyInfo { Name = "Blank", Key = " " }
            ]
        };

        // With preferFree set, the paid key is passed over and the dead and blank keys are
        // skipped. Of the two free keys, the one used an hour ago wins over the one used just now.
        Assert.Equal("Older", settings.SelectKey(preferFree: true)!.Name);
        Assert.Equal("Paid", settings.SelectKey(preferFree: false)!.Name);
        // The lowercase name still selects Recent, so name matching ignores case.
        settings.SelectedKeyName = "recent";
        Assert.Equal("Recent", settings.SelectKey(true)!.Name);
        settings.SelectedKeyName = "Gone";
        // A selected dead key gives null instead of falling back to another live key.
        Assert.Null(settings.SelectKey(true));
    }

    [Fact]
    public void AvailabilityFollowsSelectedKeyPoolSingleKeyAndEndpoint()
    {
        // Pool() returns a fresh list on each call, so no case shares key objects with another.
        static bool Available(AiEngineSettings settings) => new ChatGptEngine(settings).IsAvailable;
        static List<AiKeyInfo> Pool() => [new AiKeyInfo { Name = "Gone", Key = "g", Kind = AiKeyKind.Dead }, new AiKeyInfo { Name = "Live", Key = "l" }];

        // A selected key counts alone; when it is dead, only a free or localhost endpoint helps.
        Assert.True(Available(new() { SelectedKeyName = "Live", Keys = Pool() }));
        Assert.False(Available(new() { SelectedKeyName = "Gone", Keys = Pool(), EndpointUrl = "https://api.example" }));
        Assert.True(Available(new() { SelectedKeyName = "Gone", Keys = Pool(), EndpointUrl = "http://localhost:8080" }));
        // A pool decides alone, even when a single key is set.
        Assert.True(Available(new() { Keys = Pool() }));
        Assert.False(Available(new() { Keys = [Pool()[0]], ApiKey = "k" }));
        // The single key, unless it is a placeholder.
        Assert.True(Available(new() { ApiKey = "k" }));
        Assert.False(Available(new() { ApiKey = " YOUR_API_KEY " }));
        // An endpoint alone serves free engines only; a disabled engine is never available.
        Assert.False(Available(new() { EndpointUrl = "https://api.example" }));
        Assert.True(Available(new() { EndpointUrl = "https://api.example", IsFree = true }));
        Assert.False(Available(new() { ApiKey = "k", IsEnabled = false }));
    }
}
