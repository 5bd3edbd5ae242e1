using Galvaza.Shared.AI.Engines;
using Galvaza.Shared.AI.Helpers;
using Galvaza.Shared.AI.Models;
using Galvaza.Shared.AI.Settings;
using Galvaza.Shared.AI.Tools;
using Galvaza.Shared.Json;
using Microsoft.Extensions.Logging;
using System.Data.Common;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Galvaza.Shared.AI.Services;

/// <summary>
/// Central manager for registering and accessing multiple AI engines.
/// Singleton per application, configurable via <see cref="AiSettings"/>.
/// Available on all platforms (Linux, Android, Windows, Mac).
/// </summary>
public sealed class AiManager
{
    /// <summary>
    /// Keys compare case-insensitively, so lookups by engine name ignore casing; the same name
    /// cannot be held twice in different casings.
    /// </summary>
    private readonly Dictionary<string, IAiEngine> _engines;

    /// <summary>Global application settings.</summary>
    public AiSettings Settings { get; }
    /// <summary>
    /// The parameters are not used; the registry always starts empty.
    /// </summary>
    private static AiToolRegistry CreateToolRegistry(DbConnection dbConn, IUserCallbackHandler handler)
    {
        return new AiToolRegistry();
    }

    /// <summary>Gets the default registry of AI tools.</summary>
    public AiToolRegistry ToolRegistry { get; }

    /// <summary>Gets or sets the handler for user callbacks.</summary>
    public IUserCallbackHandler? UserCallbackHandler { get; set; }
    /// <summary>Default singleton instance.</summary>
    public static AiManager Instance { get; } = new(null, null, null);

    #region Constructor

    /// <summary>
    /// Initializes the AI manager with registered engines.
    /// Engines are registered based on configured API keys.
    /// </summary>
    /// <param name="settings">Optional custom settings. If null, <see cref="AiSettings.CreateDefault"/> is used.</param>
    /// <param name="toolRegistry">Optional custom tool registry.</param>
    /// <param name="dbConn">Database connection for system tools.</param>
    public AiManager(AiSettings? settings = null, AiToolRegistry? toolRegistry = null, DbConnection? dbConn = null)
    {
        // The logger is created before anything else so later construction steps can log.
        Logger = AiServiceLocator.CreateLogger<AiManager>();
        Settings = settings ?? AiSettings.CreateDefault();
        // UserCallbackHandler is still null at this point because property setters run only after
        // the constructor, so the registry never sees a handler set later.
        ToolRegistry = toolRegistry ?? CreateToolRegistry(dbConn!, UserCallbackHandler!);

        _engines = CreateDefaultEngines(Settings);
    }

    private ILogger Logger { get; }

    /// <summary>
    /// Creates the default set of AI engines based on the provided settings.
    /// </summary>
    private static Dictionary<string, IAiEngine> CreateDefaultEngines(AiSettings settings)
    {
        var engines = new Dictionary<string, IAiEngine>(StringComparer.OrdinalIgnoreCase)
        {
            ["Groq"] = new GroqEngine(settings.Groq),
            ["Gemini"] = new GeminiEngine(settings.Gemini),
            ["Imagen"] = new ImagenEngine(settings.Imagen),
            ["ChatGPT"] = new ChatGptEngine(settings.ChatGPT),
            ["Copilot"] = new CopilotEngine(settings.Copilot),
            ["Anthropic"] = new AnthropicEngine(settings.Anthropic),
            ["Ollama"] = new OllamaEngine(settings.Ollama),
            ["DeepSeek"] = new DeepSeekEngine(settings.DeepSeek),
            ["Mistral"] = new MistralEngine(settings.Mistral),
            ["HuggingFace"] = new HuggingFaceEngine(settings.HuggingFace),
            ["Perplexity"] = new PerplexityEngine(settings.Perplexity),
        };

        // Add additional custom engines (Cohere or OpenAI-compatible ones)
        foreach (var engineSettings in settings.AdditionalEngines.Values)
        {
            // Cohere is matched by name first; any other extra engine is built only when
            // IsOpenAiCompatible is true, and the rest are dropped.
            IAiEngine? engine = engineSettings.EngineName.Equals("Cohere", StringComparison.OrdinalIgnoreCase)
                ? new CohereEngine(engineSettings)
                : engineSettings.IsOpenAiCompatible == true
                    ? new OpenAiCompatibleEngine(engineSettings)
                    : null;

            if (engine != null)
            {
                // TryAdd keeps the built-in engine when an extra one reuses its name, so "groq" in
                // AdditionalEngines cannot replace Groq.
                engines.TryAdd(engineSettings.EngineName, engine);
            }
        }

        return engines;
    }
    #endregion
    #region Public Properties & Engine Management

    /// <summary>
    /// Registers an additional AI engine backend.
    /// </summary>
    public void RegisterEngine(IAiEngine engine)
    {
        ArgumentNullException.ThrowIfNull(engine);
        // Unlike the constructor, this overwrites an existing engine with the same name.
        _engines[engine.Name] = engine;
    }

    /// <summary>
    /// Gets the engine with the given name, or the best available text engine.
    /// </summary>
    public IAiEngine? GetEngine(string? engineName = null)
    {
        // An unknown name falls through to the default choice instead of returning null.
        if (!string.IsNullOrWhiteSpace(engineName) && _engines.TryGetValue(engineName, out var specific))
        {
            return specific;
        }

        // Default: best available text engine
        var candidates = GetOrderedTextEngines().ToList();
        // When nothing is available the first candidate is still returned, so callers must check
        // IsAvailable themselves; null comes back only when no text engine exists.
        return candidates.FirstOrDefault(e => e.IsAvailable) ?? candidates.FirstOrDefault();
    }

    /// <summary>
    /// Gets all engines that meet specific capability requirements.
    /// </summary>
    public IEnumerable<IAiEngine> GetEnginesWithCapabilities(AiCapabilities requiredCapabilities)
    {
        // Every required flag must be present; passing no flags matches all engines.
        var candidates = _engines.Values
            .Where(e => (e.Capabilities & requiredCapabilities) == requiredCapabilities);

        // With free engines preferred, a free but unavailable engine sorts ahead of a paid
        // available one; the callers then pick the first available entry.
        if (Settings.PreferFreeEngines)
        {
            return candidates
                .OrderByDescending(e => e.IsFree)
                .ThenByDescending(e => e.IsAvailable);
        }

        return candidates
            .OrderByDescending(e => e.IsAvailable);
    }

    /// <summary>
    /// Gets a single engine matching specific capability requirements.
    /// </summary>
    public IAiEngine? GetEngineWithCapabilities(AiCapabilities requiredCapabilities, string? preferredEngineName = null)
    {
        // The preferred engine is returned without checking IsAvailable, as long as its
        // capabilities match.
        if (!string.IsNullOrWhiteSpace(preferredEngineName) && _engines.TryGetValue(preferredEngineName, out var preferred) &&
            (preferred.Capabilities & requiredCapabilities) == requiredCapabilities)
        {
            return preferred;
        }

        // The sequence is enumerated twice; the second pass only runs when no engine is available.
        return GetEnginesWithCapabilities(requiredCapabilities).FirstOrDefault(e => e.IsAvailable)
               ?? GetEnginesWithCapabilities(requiredCapabilities).FirstOrDefault();
    }

    #endregion
    #region Public Methods
    /// <summary>
    /// Gets all registered engines suitable for text generation.
    /// </summary>
    public IEnumerable<IAiEngine> GetOrderedTextEngines()
    {
        // Imagen is excluded by name only, so every other engine counts as a text engine whatever
        // its capabilities.
        var candidates = _engines.Values.Where(e => !string.Equals(e.Name, "Imagen", StringComparison.OrdinalIgnoreCase));

        if (Settings.PreferFreeEngines)
        {
            return candidates
                .OrderByDescending(e => e.IsFree)
                .ThenByDescending(e => e.IsAvailable);
        }

        return candidates
            .OrderByDescending(e => e.IsAvailable);
    }

    /// <summary>
    /// Generates a text response using the active or best available engine.
    /// </summary>
    /// <param name="request">The request parameters.</param>
    /// <param name="preferredEngineName">Optional specific engine name to use.</param>
    /// <param name="restrictToPreferredEngine">If true, only the preferred engine will be used and no fallback occurs. Defaults to false.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task<AiResponse> GenerateTextAsync(
        AiRequest request,
        string? preferredEngineName = null,
        bool restrictToPreferredEngine = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Model settings come only from the preferred engine and are written into the request, so
        // fallback engines receive the same temperature, token and safety values.
        ApplyModelSettings(request, preferredEngineName);

        // Ensure our tool registry is attached if tools are enabled
        if (request.EnableTools && request.ToolRegistry == null)
        {
            request.ToolRegistry = ToolRegistry;
        }

        // Determine candidate engine order
        List<IAiEngine> candidates;
        if (!string.IsNullOrWhiteSpace(preferredEngineName) && _engines.TryGetValue(preferredEngineName, out var preferredEngine))
        {
            if (restrictToPreferredEngine)
            {
                // Restricted mode with an unknown name is not honoured here; it falls to the full
                // list below.
                candidates = [preferredEngine];
            }
            else
            {
                // Put preferred engine first, followed by other available text engines as fallback
                candidates = [preferredEngine];
                // Removing by name keeps the preferred engine from being tried twice.
                candidates.AddRange(GetOrderedTextEngines().Where(e => !string.Equals(e.Name, preferredEngineName, StringComparison.OrdinalIgnoreCase)));
            }
        }
        else
        {
            candidates = [.. GetOrderedTextEngines()];
        }

        Logger.LogInformation("[AiManager] GenerateTextAsync starting. PreferredEngine: '{PreferredEngine}', Candidate order: [{Candidates}]",
            preferredEngineName ?? "Default",
            string.Join(", ", candidates.Select(c => c.Name)));

        AiResponse? lastResponse = null;
        AiResponse? preferredResponse = null;

        foreach (var engine in candidates)
        {
            // Unavailable engines are skipped without a response, so a list of only unavailable
            // engines ends in the generic failure.
            if (!engine.IsAvailable)
            {
                Logger.LogDebug("[AiManager] Candidate engine '{EngineName}' is not available. Skipping.", engine.Name);
                continue;
            }

            Logger.LogInformation("[AiManager] Executing text generation with engine '{EngineName}'...", engine.Name);

            // Exceptions from an engine are not caught here; they end the whole loop instead of
            // moving to the next engine.
            var response = await engine.GenerateTextAsync(request, cancellationToken);

            if (response.IsSuccess)
            {
                Logger.LogInformation("[AiManager] Text generation succeeded using engine '{EngineName}' with model '{ModelUsed}'.", engine.Name, response.ModelUsed);
                return response;
            }

            Logger.LogWarning("[AiManager] Engine '{EngineName}' failed: {ErrorMessage}. Trying next candidate engine...", engine.Name, response.ErrorMessage);
            lastResponse = response;

            // The preferred engine's error is remembered so callers see why their chosen engine
            // failed rather than the last fallback's message.
            if (!string.IsNullOrWhiteSpace(preferredEngineName) && string.Equals(engine.Name, preferredEngineName, StringComparison.OrdinalIgnoreCase))
            {
                preferredResponse = response;
            }
        }

        Logger.LogError("[AiManager] All candidate engines failed. PreferredEngine: '{PreferredEngine}'.", preferredEngineName ?? "All");
        // Order of precedence: preferred engine's failure, then the last failure, then a generic
        // message.
        return preferredResponse ?? lastResponse ?? AiResponse.Fail("No available AI engine could fulfill the request.", preferredEngineName ?? "All");
    }

    private void ApplyModelSettings(AiRequest request, string? preferredEngineName)
    {
        if (string.IsNullOrWhiteSpace(preferredEngineName) || !_engines.TryGetValue(preferredEngineName, out var engine))
        {
            return;
        }

        // Determine the model we are about to use
        var model = string.IsNullOrWhiteSpace(request.Model) ? engine.Settings.GetEffectiveModel() : request.Model;
        if (string.IsNullOrWhiteSpace(model) || engine.Settings.ModelSettings == null)
        {
            return;
        }

        // Look for model settings
        var modelSettings = engine.Settings.ModelSettings
           .FirstOrDefault(entry => entry.Key.Equals(model, StringComparison.OrdinalIgnoreCase))
           .Value;

        if (modelSettings == null)
        {
            return;
        }

        // Apply properties from model settings
        if (modelSettings.Temperature.HasValue)
        {
            request.Temperature = modelSettings.Temperature.Value;
        }

        if (modelSettings.MaxTokens.HasValue)
        {
            request.MaxTokens = modelSettings.MaxTokens.Value;
        }

        if (modelSettings.TopP.HasValue)
        {
            request.TopP = modelSettings.TopP.Value;
        }

        // Safety settings are copied into a new case-insensitive dictionary, so the request does
        // not share the settings' instance.
        if (modelSettings.SafetySettings.Count > 0)
        {
            // This replaces any safety settings already on the request rather than merging.
            request.SafetySettings = new Dictionary<string, string>(modelSettings.SafetySettings, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Generates a structured response by attempting to parse the AI output into <typeparamref name="T"/>.
    /// </summary>
    /// <typeparam name="T">The type to deserialize the AI response into.</typeparam>
    /// <param name="request">The request parameters.</param>
    /// <param name="preferredEngineName">Optional specific engine name to use.</param>
    /// <param name="restrictToPreferredEngine">If true, only the preferred engine will be used and no fallback occurs. Defaults to false.</param>
    public async Task<AiResponse<T>> GenerateTextAsync<T>(
        AiRequest request,
        string? preferredEngineName = null,
        bool restrictToPreferredEngine = false,
        CancellationToken cancellationToken = default)
        where T : new()
    {
        // Automatically populate response schema if not specified
        request.ResponseSchema ??= SchemaHelper.GetSchemaFor<T>();

        var rawResponse = await GenerateTextAsync(request, preferredEngineName, restrictToPreferredEngine, cancellationToken);

        if (!rawResponse.IsSuccess)
        {
            return AiResponse<T>.Fail(rawResponse.ErrorMessage ?? "Request failed.", rawResponse.EngineName, rawResponse.ModelUsed);
        }

        string content = rawResponse.Content;

        try
        {
            // Try deserializing the JSON string into type T
            var parsedData = content.LoadFromJson<T>();
            // The raw text is returned alongside the parsed value so callers can inspect it.
            return AiResponse<T>.Success(parsedData, content, rawResponse.EngineName, rawResponse.ModelUsed);
        }
        catch (Exception ex)
        {
            // The full reply is included in the error message, which can make it long.
            return AiResponse<T>.Fail(
                $"Failed to deserialize AI response content to type '{typeof(T).Name}': {ex.Message}. Response content: {content}",
                rawResponse.EngineName,
                rawResponse.ModelUsed);
        }
    }

    /// <summary>
    /// Generates an image using available image engines.
    /// </summary>
    /// <param name="request">The request parameters.</param>
    /// <param name="preferredEngineName">Optional specific engine name to use.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task<AiImageResponse> GenerateImageAsync(
        AiImageRequest request,
        string? preferredEngineName = null,
        CancellationToken cancellationToken = default)
    {
        var candidates = new List<IAiEngine>();

        // Add specific preferred image engine if requested
        if (!string.IsNullOrWhiteSpace(preferredEngineName) && _engines.TryGetValue(preferredEngineName, out var preferredEngine))
        {
            // The preferred engine is tried first even when it has no image capability.
            candidates.Add(preferredEngine);
        }

        // Add specialized image engines
        if (_engines.TryGetValue("Imagen", out var imagen) && !candidates.Contains(imagen)) candidates.Add(imagen);
        if (_engines.TryGetValue("Gemini", out var gemini) && !candidates.Contains(gemini)) candidates.Add(gemini);
        if (_engines.TryGetValue("ChatGPT", out var chatGpt) && !candidates.Contains(chatGpt)) candidates.Add(chatGpt);

        AiImageResponse? lastResponse = null;

        foreach (var engine in candidates)
        {
            if (!engine.IsAvailable)
            {
                continue;
            }

            // Exceptions from an engine are not caught and stop the remaining candidates.
            var response = await engine.GenerateImageAsync(request, cancellationToken);

            if (response.IsSuccess)
            {
                return response;
            }

            lastResponse = response;
        }

        return lastResponse ?? AiImageResponse.Fail("No available AI engine could fulfill the image generation request.", preferredEngineName ?? "All");
    }
    #endregion
}
