/*
 * Exercises AiManager end to end against the stub provider configured by LoadStubSettings, whose
 * text replies echo the prompt behind the model name in brackets. Most tests call through Ask,
 * which holds the manager to the named engine so the reply's EngineName and content come from that
 * engine alone. Other tests cover typed JSON output, images on messages, tool calls, image
 * generation, engine lookup, fallback between engines, and model settings copied onto the request.
 * Some tests change the settings object before building the manager, because the manager reads
 * from it.
 */
using System.Text.Json.Nodes;
using Galvaza.Shared.AI.Engines;
using Galvaza.Shared.AI.Models;
using Galvaza.Shared.AI.Services;
using Galvaza.Shared.AI.Settings;
using Galvaza.Shared.AI.Tools;
using static Galvaza.Shared.AI.Tests.TestEnvironment;

namespace Galvaza.Shared.AI.Tests;

/// <summary>
/// The jobs a caller runs through AiManager, against the providers' stand-in.
/// </summary>
public class ManagerTests
{
    /// <summary>
    /// Target type for structured output. The dictionary-typed Tags lets a test check how a
    /// dictionary appears in the generated response schema.
    /// </summary>
    public sealed class Item
    {
        public string Name { get; set; } = string.Empty;

        public int Count { get; set; }

        public Dictionary<string, int> Tags { get; set; } = [];
    }

    /// <summary>
    /// Each call builds a new manager over freshly loaded settings, so tool registrations and
    /// settings changes do not carry from one test to another.
    /// </summary>
    private static AiManager Manager() => new(LoadStubSettings(StubUrl));

    /// <summary>
    /// Restricting to the preferred engine stops a fallback from hiding a failure, so the result
    /// always comes from the engine under test.
    /// </summary>
    private static Task<AiResponse> Ask(AiManager manager, string engine, AiRequest request) =>
        manager.GenerateTextAsync(request, engine, restrictToPreferredEngine: true);

    /// <summary>
    /// One case per provider wire format; each reply should be the model in brackets followed by
    /// the prompt.
    /// </summary>
    [Theory]
    [InlineData("ChatGPT")]
    [InlineData("OpenRouter")]
    [InlineData("DeepSeek")]
    [InlineData("Mistral")]
    [InlineData("HuggingFace")]
    [InlineData("Anthropic")]
    [InlineData("Gemini")]
    [InlineData("Ollama")]
    [InlineData("Cohere")]
    public async Task TextReplyCarriesThePromptOnEachWireFormat(string engine)
    {
        var reply = await Ask(Manager(), engine, new AiRequest { Prompt = "hello " + engine });

        Assert.True(reply.IsSuccess, reply.ErrorMessage);
        Assert.Equal(engine, reply.EngineName);
        // For example, Ollama answering with llama3.2 gives "[llama3.2] hello Ollama".
        Assert.Equal($"[{reply.ModelUsed}] hello {engine}", reply.Content);
    }

    [Fact]
    public async Task StructuredOutputFillsTheType()
    {
        // The echoed reply has the model prefix and the word "make" before the JSON, so the typed
        // parse must pick out the object inside the text.
        var typed = await Manager().GenerateTextAsync<Item>(new AiRequest { Prompt = """make {"Name":"pen","Count":3}""" }, "Ollama", true);
        var engine = new DeepSeekEngine(LoadStubSettings(StubUrl).DeepSeek);
        // Lower-case keys here still fill Name and Count, so property matching on this path
        // ignores case.
        var request = new AiRequest { Prompt = """make {"name":"cup","count":2}""" };
        var fromEngine = await engine.GenerateJsonAsync<Item>(request);

        Assert.True(typed.IsSuccess, typed.ErrorMessage);
        Assert.Equal(("pen", 3), (typed.Value!.Name, typed.Value.Count));
        Assert.True(fromEngine.IsSuccess, fromEngine.ErrorMessage);
        Assert.Equal(("cup", 2), (fromEngine.Value!.Name, fromEngine.Value.Count));
        // GenerateJsonAsync writes a ResponseSchema onto the request it was given, and the Tags
        // dictionary appears in that schema as type "object".
        Assert.Equal("object", (string?)request.ResponseSchema!["properties"]!["Tags"]!["type"]);
    }

    [Fact]
    public async Task ReplyThatIsNotJsonFailsWithTheContent()
    {
        var settings = LoadStubSettings(StubUrl);
        // "plain words" carries no JSON, so both the manager path and the direct engine path must
        // fail and quote the raw reply in their error.
        var typed = await new AiManager(settings).GenerateTextAsync<Item>(new AiRequest { Prompt = "plain words" }, "Anthropic", true);
        var fromEngine = await new AnthropicEngine(settings.Anthropic).GenerateJsonAsync<Item>(new AiRequest { Prompt = "other words" });

        Assert.False(typed.IsSuccess);
        Assert.Contains("Response content: [claude-3-5-haiku-20241022] plain words", typed.ErrorMessage);
        Assert.False(fromEngine.IsSuccess);
        Assert.Contains("Response content: [claude-3-5-haiku-20241022] other words", fromEngine.ErrorMessage);
    }

    [Theory]
    [InlineData("Anthropic")]
    [InlineData("Gemini")]
    [InlineData("Ollama")]
    public async Task ImageOnAMessageReachesTheProvider(string engine)
    {
        // A 7-byte file; the reply's "(1 image(s), 7 bytes)" suffix shows the file was read and
        // sent with the message.
        var image = TempFile(".png", [137, 80, 78, 71, 1, 2, 3]);
        var request = new AiRequest { Messages = [new AiMessage { Role = "user", Content = "what is this", Images = [image] }] };

        var reply = await Ask(Manager(), engine, request);

        Assert.True(reply.IsSuccess, reply.ErrorMessage);
        Assert.EndsWith("what is this (1 image(s), 7 bytes)", reply.Content);
    }

    [Fact]
    public async Task GroqSwitchesToItsVisionModelForImages()
    {
        var image = TempFile(".jpg", [1, 2, 3, 4]);
        // An image on the message makes Groq replace the requested model with its vision model, as
        // the ModelUsed assertion shows.
        var request = new AiRequest { Model = "openai/gpt-oss-120b", Messages = [new AiMessage { Content = "look", Images = [image] }] };

        var reply = await Ask(Manager(), "Groq", request);

        Assert.True(reply.IsSuccess, reply.ErrorMessage);
        Assert.Equal("qwen/qwen3.8-27b", reply.ModelUsed);
        Assert.Equal("[qwen/qwen3.8-27b] look (1 image(s), 4 bytes)", reply.Content);
    }

    [Theory]
    [InlineData("Groq")]
    [InlineData("Gemini")]
    public async Task RegisteredToolRunsAndItsResultEndsInTheReply(string engine)
    {
        var manager = Manager();
        // The tool is registered on the manager, and the request carries no registry of its own.
        // The handler builds its result from the "word" argument that the model supplies.
        manager.ToolRegistry.Register(new AiTool
        {
            Name = "lookup",
            Description = "Looks a word up.",
            Parameters = JsonNode.Parse("""{"type":"object","properties":{"word":{"type":"string"}}}""")!.AsObject(),
            Handler = (arguments, _) => Task.FromResult($"meaning of {arguments["word"]}")
        });

        // The reply ends with the tool's result, so the tool call, its execution and the follow-up
        // request all took place.
        var reply = await Ask(manager, engine, new AiRequest { Prompt = "tea", EnableTools = true });

        Assert.True(reply.IsSuccess, reply.ErrorMessage);
        Assert.EndsWith("] tea (tool result: meaning of tea)", reply.Content);
    }

    [Fact]
    public async Task ImagenPredictSavesEachRequestedImage()
    {
        // Asking for two images should give two images and save each one; every saved file must
        // match the bytes of the first image.
        var reply = await Manager().GenerateImageAsync(new AiImageRequest { Prompt = "a cat", Model = "imagen-4.0-generate-001", NumberOfImages = 2 }, "Imagen");

        Assert.True(reply.IsSuccess, reply.ErrorMessage);
        Assert.Equal(2, reply.Images.Count);
        Assert.All(reply.SavedPaths, path => Assert.Equal(reply.Images[0], File.ReadAllBytes(path)));
        // Checks the leading bytes of the returned image.
        Assert.Equal([137, 80, 78, 71], reply.Images[0][..4]);
    }

    [Fact]
    public async Task GeminiImageModelSendsTheReferenceImage()
    {
        var manager = Manager();
        // The same prompt is sent without and with a reference image. Only the second switches to
        // the Gemini image model, and it returns different bytes.
        var plain = await manager.GenerateImageAsync(new AiImageRequest { Prompt = "a pose" }, "Imagen");
        var referenced = await manager.GenerateImageAsync(new AiImageRequest { Prompt = "a pose", ReferenceImage = [9, 9, 9] }, "Imagen");

        Assert.True(referenced.IsSuccess, referenced.ErrorMessage);
        Assert.Equal("gemini-3.1-flash-image", referenced.ModelUsed);
        Assert.Equal(referenced.Images.Single(), File.ReadAllBytes(referenced.SavedPaths.Single()));
        Assert.NotEqual(plain.Images.Single(), referenced.Images.Single());
    }

    [Fact]
    public void EnginesAreChosenByNameDefaultAndCapability()
    {
        var manager = Manager();
        // A different engine type registered under the existing name "Ollama" replaces the
        // built-in one, as the Same check below shows.
        var replacement = new OpenAiCompatibleEngine(new AiEngineSettings { EngineName = "Ollama" });

        // A lower-case name still finds the Ollama engine. With no name, the manager gives Groq.
        // Asking by capability returns an engine that has every flag requested, and a preferred
        // name is honoured when that engine qualifies.
        Assert.IsType<OllamaEngine>(manager.GetEngine("ollama"));
        Assert.Equal("Groq", manager.GetEngine()!.Name);
        Assert.IsType<ImagenEngine>(manager.GetEngineWithCapabilities(AiCapabilities.ImageGeneration));
        Assert.Equal("Gemini", manager.GetEngineWithCapabilities(AiCapabilities.Vision | AiCapabilities.ToolCalling, "Gemini")!.Name);
        manager.RegisterEngine(replacement);
        Assert.Same(replacement, manager.GetEngine("Ollama"));
    }

    [Fact]
    public async Task FailingPreferredEngineFallsBackUnlessRestricted()
    {
        // The stand-in refuses ChatGPT's key; Ollama needs none.
        var fallback = await new AiManager(LoadStubSettings(GoodKeyStubUrl, "ChatGPT", "Ollama"))
            .GenerateTextAsync(new AiRequest { Prompt = "hi" }, "ChatGPT");
        // Restricted to ChatGPT, the manager does not fall back, so the refused key comes back as
        // an Unauthorized failure.
        var restricted = await Ask(new AiManager(LoadStubSettings(GoodKeyStubUrl, "ChatGPT", "Ollama")), "ChatGPT", new AiRequest { Prompt = "hi" });
        var allFailing = await new AiManager(LoadStubSettings(GoodKeyStubUrl, "ChatGPT", "Anthropic"))
            .GenerateTextAsync(new AiRequest { Prompt = "hi" }, "ChatGPT");

        Assert.Equal(("Ollama", "[llama3.2] hi"), (fallback.EngineName, fallback.Content));
        Assert.False(restricted.IsSuccess);
        Assert.Equal("ChatGPT", restricted.EngineName);
        Assert.Contains("Unauthorized", restricted.ErrorMessage);
        // When the fallbacks fail too, the preferred engine's error is the one returned.
        Assert.Equal("ChatGPT", allFailing.EngineName);
    }

    [Fact]
    public async Task PreferredEngineModelSettingsReachTheRequest()
    {
        var settings = LoadStubSettings(StubUrl);
        // The upper-case model key and the lower-case safety category still apply, so both lookups
        // ignore case; the category is read back as "HARASSMENT".
        settings.ChatGPT.ModelSettings["GPT-4O-MINI"] = new AiModelSettings { MaxTokens = 77, TopP = 0.5, SafetySettings = { ["harassment"] = "BLOCK_ALL" } };
        var request = new AiRequest { Prompt = "hi" };

        await new AiManager(settings).GenerateTextAsync(request, "ChatGPT", true);

        // The manager copies the model settings onto the caller's own request object, so the
        // values are read from request afterwards.
        Assert.Equal((77, 0.5), (request.MaxTokens, request.TopP));
        Assert.Equal("BLOCK_ALL", request.SafetySettings["HARASSMENT"]);
    }

    [Fact]
    public async Task NoAvailableEngineGivesTheGenericFailure()
    {
        var settings = LoadStubSettings(StubUrl);
        // With every engine disabled, no engine is tried and the manager returns its generic
        // error.
        foreach (var engine in settings.GetAllEngineSettings())
        {
            engine.IsEnabled = false;
        }

        var reply = await new AiManager(settings).GenerateTextAsync(new AiRequest { Prompt = "hi" });

        Assert.False(reply.IsSuccess);
        Assert.Equal("No available AI engine could fulfill the request.", reply.ErrorMessage);
    }
}
