/*
 * Checks engine rules by driving one engine at a time against a ScriptedHandler, which is given a
 * sequence of status and body pairs to reply with and records each request it receives in
 * Requests. Each test builds settings with Settings, creates the engine over handler.Client(),
 * makes one call, and then checks the reply together with the recorded bodies or URLs. The
 * recorded JSON bodies are parsed with JsonNode to read fields such as model, messages and
 * parameters.aspectRatio. The Gemini key test goes through AiManager with settings loaded for
 * GoodKeyStubUrl rather than a scripted handler.
 */
using System.Net;
using System.Text.Json.Nodes;
using Galvaza.Shared.AI.Engines;
using Galvaza.Shared.AI.Models;
using Galvaza.Shared.AI.Services;
using Galvaza.Shared.AI.Settings;
using Galvaza.Shared.AI.Tools;
using static Galvaza.Shared.AI.Tests.TestEnvironment;

namespace Galvaza.Shared.AI.Tests;

/// <summary>
/// Engine rules that need replies the stand-in never gives, or a look at what was sent.
/// </summary>
public class EngineRuleTests
{
    /// <summary>
    /// A chat-completions reply with content "done" and finish_reason "stop". It serves as the
    /// final successful answer in the Groq tests, and the HuggingFace test reuses it.
    /// </summary>
    private const string GroqReply = """{"choices":[{"message":{"content":"done"},"finish_reason":"stop"}]}""";

    /// <summary>
    /// Gives an engine a key, one model and an endpoint; the Gemini and Imagen tests also set a
    /// Keys list on the returned object before use.
    /// </summary>
    private static AiEngineSettings Settings(string name, string model) =>
        new() { EngineName = name, ApiKey = "k", Models = [model], EndpointUrl = "https://provider.example/v1" };

    [Fact]
    public async Task GroqRetriesOnceWithMixtralWhenRateLimited()
    {
        // The first request gets 429 and the second succeeds, so the reply can only succeed if the
        // engine retries after the rate limit.
        var handler = new ScriptedHandler((HttpStatusCode.TooManyRequests, "{}"), (HttpStatusCode.OK, GroqReply));

        var reply = await new GroqEngine(Settings("Groq", "llama3-8b-8192"), handler.Client()).GenerateTextAsync(new AiRequest { Prompt = "hi" });

        Assert.True(reply.IsSuccess, reply.ErrorMessage);
        Assert.Equal("mixtral-8x7b-32768", reply.ModelUsed);
        // Reading the model field of each recorded body shows exactly two calls: the configured
        // model first, then the single retry on mixtral.
        Assert.Equal(["llama3-8b-8192", "mixtral-8x7b-32768"], handler.Requests.Select(request => (string?)JsonNode.Parse(request.Body)!["model"]));

        // After a tool round, the retry sends the same conversation and the tool does not run again.
        var toolRuns = 0;
        var registry = new AiToolRegistry();
        registry.Register(new AiTool { Name = "clock", Handler = (_, _) => Task.FromResult($"noon {++toolRuns}") });
        // Three replies in order: a tool call for clock, then 429 on the follow-up that carries
        // the tool result, then success on the retry.
        var toolHandler = new ScriptedHandler(
            (HttpStatusCode.OK, """{"choices":[{"message":{"tool_calls":[{"id":"c","function":{"name":"clock","arguments":"{}"}}]}}]}"""),
            (HttpStatusCode.TooManyRequests, "{}"),
            (HttpStatusCode.OK, GroqReply));
        var conversation = new AiRequest { Messages = [new AiMessage { Content = "hi" }, new AiMessage { Role = "assistant", Content = "hello" }, new AiMessage { Content = "time?" }], EnableTools = true, ToolRegistry = registry };

        var toolReply = await new GroqEngine(Settings("Groq", "llama3-8b-8192"), toolHandler.Client()).GenerateTextAsync(conversation);

        Assert.True(toolReply.IsSuccess, toolReply.ErrorMessage);
        // The tool ran once, so the retry resent the existing conversation and did not replay the
        // tool round.
        Assert.Equal(1, toolRuns);
        var sent = toolHandler.Requests.Select(request => JsonNode.Parse(request.Body)!["messages"]!.ToJsonString()).ToList();
        // sent[1] is the rate-limited request and sent[2] its retry; equal message arrays mean the
        // retry carries the same history, and "noon 1" shows that history includes the tool
        // result.
        Assert.Equal(sent[1], sent[2]);
        Assert.Contains("noon 1", sent[2]);
    }

    [Fact]
    public async Task GroqToolLoopStopsAfterTenRounds()
    {
        // Every reply asks for the "again" tool, so the loop can only end at the engine's limit.
        // The test expects ten requests to be sent before the error is returned.
        var handler = new ScriptedHandler((HttpStatusCode.OK, """
            {"choices":[{"message":{"tool_calls":[{"id":"c","function":{"name":"again","arguments":"{}"}}]}}]}
            """));
        var registry = new AiToolRegistry();
        registry.Register(new AiTool { Name = "again", Handler = (_, _) => Task.FromResult("more") });

        var reply = await new GroqEngine(Settings("Groq", "llama3-8b-8192"), handler.Client())
            .GenerateTextAsync(new AiRequest { Prompt = "loop", EnableTools = true, ToolRegistry = registry });

        Assert.Equal("Groq tool execution loop exceeded maximum iterations.", reply.ErrorMessage);
        // Ten recorded requests means the limit counts calls to the model, and no eleventh call is
        // made after the last tool round.
        Assert.Equal(10, handler.Requests.Count);
    }

    [Fact]
    public async Task GeminiMarksAnInvalidKeyDead()
    {
        // Settings loaded for GoodKeyStubUrl, whose replies reject this Gemini key with
        // API_KEY_INVALID.
        var settings = LoadStubSettings(GoodKeyStubUrl);

        var reply = await new AiManager(settings).GenerateTextAsync(new AiRequest { Prompt = "hi" }, "Gemini", true);

        Assert.Contains("API_KEY_INVALID", reply.ErrorMessage);
        // The manager works on the same settings instance, so the key's Kind changing to Dead can
        // be read back from settings.
        Assert.Equal(AiKeyKind.Dead, settings.Gemini.Keys.Single().Kind);
    }

    [Fact]
    public async Task GeminiEmptyReplyNamesTheBlockReason()
    {
        // A 200 reply with no candidates but with a promptFeedback.blockReason; the engine has to
        // fail and name the reason in its error.
        var handler = new ScriptedHandler((HttpStatusCode.OK, """{"promptFeedback":{"blockReason":"SAFETY"}}"""));
        var settings = Settings("Gemini", "gemini-3.8-flash");
        settings.Keys = [new AiKeyInfo { Name = "Default", Key = "k" }];

        var reply = await new GeminiEngine(settings, handler.Client()).GenerateTextAsync(new AiRequest { Prompt = "hi" });

        Assert.False(reply.IsSuccess);
        Assert.Contains("prompt block reason: SAFETY", reply.ErrorMessage);
    }

    [Fact]
    public async Task ImagenModelRefusesAReferenceImageBeforeAnyRequest()
    {
        var handler = new ScriptedHandler((HttpStatusCode.OK, "{}"));
        var settings = Settings("Imagen", "imagen-4.0-generate-001");
        settings.Keys = [new AiKeyInfo { Name = "Default", Key = "k" }];

        // The Imagen model rejects the reference image up front. The empty Requests list shows the
        // engine made no HTTP call.
        var reply = await new ImagenEngine(settings, handler.Client()).GenerateImageAsync(new AiImageRequest { Prompt = "x", ReferenceImage = [1] });

        Assert.Contains("does not support reference images", reply.ErrorMessage);
        Assert.Empty(handler.Requests);
    }

    /// <summary>
    /// Width and height pick the ratio sent. For example, 1000×1000 gives 1:1, and 540×960 gives
    /// 9:16 because 540/960 = 0.5625 = 9/16.
    /// </summary>
    [Theory]
    [InlineData(1920, 1080, "16:9")]
    [InlineData(1024, 768, "4:3")]
    [InlineData(1000, 1000, "1:1")]
    [InlineData(768, 1024, "3:4")]
    [InlineData(540, 960, "9:16")]
    public async Task ImagenAspectRatioFollowsWidthAndHeight(int width, int height, string ratio)
    {
        var handler = new ScriptedHandler((HttpStatusCode.OK, """{"predictions":[{"bytesBase64Encoded":"AQID"}]}"""));
        var settings = Settings("Imagen", "imagen-4.0-generate-001");
        settings.Keys = [new AiKeyInfo { Name = "Default", Key = "k" }];

        await new ImagenEngine(settings, handler.Client()).GenerateImageAsync(new AiImageRequest { Prompt = "x", Width = width, Height = height });

        // Reads parameters.aspectRatio from the only request sent.
        Assert.Equal(ratio, (string?)JsonNode.Parse(handler.Requests.Single().Body)!["parameters"]!["aspectRatio"]);
    }

    /// <summary>
    /// Endpoint forms: a base ending in /models/ gets the URL-escaped model id (org/model becomes
    /// org%2Fmodel) plus /v1/chat/completions; a /v1 base gets /chat/completions; a full
    /// completions URL is kept; and a bare host gets /v1/chat/completions.
    /// </summary>
    [Theory]
    [InlineData("https://hf.example/models/", "https://hf.example/models/org%2Fmodel/v1/chat/completions")]
    [InlineData("https://hf.example/v1", "https://hf.example/v1/chat/completions")]
    [InlineData("https://hf.example/v1/chat/completions", "https://hf.example/v1/chat/completions")]
    [InlineData("https://hf.example", "https://hf.example/v1/chat/completions")]
    public async Task HuggingFaceEndpointShapesTheChatCompletionsUrl(string endpoint, string expected)
    {
        var handler = new ScriptedHandler((HttpStatusCode.OK, GroqReply));
        var settings = Settings("HuggingFace", "org/model");
        settings.EndpointUrl = endpoint;

        await new HuggingFaceEngine(settings, handler.Client()).GenerateTextAsync(new AiRequest { Prompt = "hi" });

        // OriginalString compares the exact text that was built, so the escaped %2F in the first
        // case is checked as written.
        Assert.Equal(expected, handler.Requests.Single().Uri.OriginalString);
    }
}
