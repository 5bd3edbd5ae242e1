using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Threading;
using Galvaza.Shared.AI.Models;
using Galvaza.Shared.AI.Settings;
using Microsoft.Extensions.Logging;
using Serilog.Extensions.Logging;

namespace Galvaza.Shared.AI.Engines;

/// <summary>
/// Abstract base implementation providing shared infrastructure for AI engines.
/// </summary>
public abstract class AiEngineBase : IAiEngine
{
    /// <summary>
    /// Gets the unique engine identifier name.
    /// </summary>
    public abstract string Name { get; }

    /// <summary>
    /// Gets the capabilities supported by the engine.
    /// </summary>
    public abstract AiCapabilities Capabilities { get; }

    /// <summary>
    /// Executes text generation completion against the AI provider.
    /// </summary>
    public abstract Task<AiResponse> GenerateTextAsync(AiRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Initializes a new instance of the <see cref="AiEngineBase"/> class.
    /// </summary>
    /// <param name="settings">Engine configuration settings.</param>
    /// <param name="httpClient">The HTTP client to use.</param>
    protected AiEngineBase(AiEngineSettings settings, HttpClient? httpClient = null, ILogger? logger = null)
    {
        // The fallback client gets a five-minute timeout because model responses can be slow; an
        // injected client keeps its own setting.
        HttpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        // Without an injected logger, a Serilog-backed logger is created with a category that
        // includes the engine name.
        Logger = logger ?? new SerilogLoggerFactory().CreateLogger($"Galvaza.Shared.AI.{settings.EngineName}");
        Settings = settings;
    }

    /// <summary>
    /// Gets the shared HTTP client instance.
    /// </summary>
    protected HttpClient HttpClient { get; }

    /// <summary>
    /// Gets the logger instance.
    /// </summary>
    protected ILogger Logger { get; }

    /// <summary>
    /// Gets a value indicating whether this engine runs locally or is free.
    /// </summary>
    public bool IsFree => Settings.IsFree;

    /// <summary>
    /// Gets a value indicating whether this engine is available.
    /// </summary>
    public virtual bool IsAvailable => Settings.IsEnabled && HasValidKeyOrEndpoint();

    /// <summary>
    /// Gets the engine settings.
    /// </summary>
    public AiEngineSettings Settings { get; }

    /// <summary>
    /// Checks if the engine has a valid API key or endpoint configured.
    /// </summary>
    protected virtual bool HasValidKeyOrEndpoint()
    {
        // 1. Check for a specifically selected key in the pool
        if (!string.IsNullOrWhiteSpace(Settings.SelectedKeyName))
        {
            // When a key is explicitly selected, only that key counts; other keys in the pool are
            // not consulted.
            AiKeyInfo? selectedKey = Settings.SelectKey(IsFree);
            if (selectedKey != null && IsValidKeyString(selectedKey.Key))
            {
                return true;
            }

            // If a key was explicitly selected but is dead or missing, fallback to endpoint if local/free
            return !string.IsNullOrWhiteSpace(Settings.EndpointUrl) && (IsFree || Settings.EndpointUrl.Contains("localhost"));
        }

        // 2. Check if any live keys exist in the key pool
        if (Settings.Keys.Count > 0)
        {
            // With a non-empty pool, the single ApiKey and the endpoint are never checked, even if
            // every pooled key is dead.
            return Settings.Keys.Any(k => k.Kind != AiKeyKind.Dead && IsValidKeyString(k.Key));
        }

        // 3. Check the single key setting
        if (IsValidKeyString(Settings.ApiKey))
        {
            return true;
        }

        // 4. Check for localhost endpoints
        if (!string.IsNullOrWhiteSpace(Settings.EndpointUrl))
        {
            if (IsFree || Settings.EndpointUrl.Contains("localhost"))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks if a key string is non-empty and not a placeholder.
    /// </summary>
    protected static bool IsValidKeyString(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        // Surrounding whitespace is ignored so a padded placeholder is still rejected.
        string trimmed = key.Trim();

        // Ignore common placeholder values
        if (trimmed == "******" ||
            trimmed.Equals("YOUR_API_KEY", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("YOUR_KEY", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Executes text generation completion, deserializing the response into a strongly typed C# object.
    /// </summary>
    public virtual async Task<AiResponse<T>> GenerateJsonAsync<T>(AiRequest request, CancellationToken cancellationToken = default) where T : new()
    {
        Logger.LogInformation("[{EngineName}] Starting structured JSON generation for type {TypeName}...", Name, typeof(T).Name);

        // Inject type schema if a custom schema has not already been provided in the request
        if (request.ResponseSchema == null)
        {
            // This assigns into the caller's request object, so a reused request keeps the schema
            // for the first T.
            request.ResponseSchema = Helpers.SchemaHelper.GetSchemaFor<T>();
        }

        // Availability is not checked here; a missing key shows up as a failed response from the
        // engine.
        AiResponse response = await GenerateTextAsync(request, cancellationToken);

        if (!response.IsSuccess)
        {
            Logger.LogWarning("[{EngineName}] Structured JSON request failed for type {TypeName}: {ErrorMessage}", Name, typeof(T).Name, response.ErrorMessage);
            // Failures keep the engine and model names from the inner response so callers can tell
            // which provider failed.
            return AiResponse<T>.Fail(
                response.ErrorMessage ?? "Request failed.",
                response.EngineName,
                response.ModelUsed);
        }

        try
        {
            T deserialized = Shared.Json.JSonHelper.LoadFromJson<T>(response.Content);

            Logger.LogInformation("[{EngineName}] Successfully deserialized response into type {TypeName}.", Name, typeof(T).Name);
            return AiResponse<T>.Success(
                deserialized,
                response.Content,
                response.EngineName,
                response.ModelUsed);
        }
        catch (Exception ex)
        {
            // The raw content is logged and also put into the error message to help diagnose
            // schema mismatches.
            Logger.LogError(ex, "[{EngineName}] Failed to deserialize response into type {TypeName}. Content: {Content}", Name, typeof(T).Name, response.Content);
            return AiResponse<T>.Fail(
                $"Failed to deserialize AI response content to type '{typeof(T).Name}': {ex.Message}. Response content: {response.Content}",
                response.EngineName,
                response.ModelUsed);
        }
    }

    /// <summary>
    /// Executes image generation completion against the AI provider.
    /// </summary>
    public virtual Task<AiImageResponse> GenerateImageAsync(AiImageRequest request, CancellationToken cancellationToken = default)
    {
        // Engines without image support get a failed response rather than an exception.
        return Task.FromResult(AiImageResponse.Fail($"Image generation is not supported by engine '{Name}'.", Name, ""));
    }

    /// <summary>
    /// Saves a text scratch file for AI-generated artifacts to the configured local scratch directory.
    /// </summary>
    protected Task<string> SaveScratchFileAsync(
        string fileName,
        string content,
        string purpose,
        CancellationToken cancellationToken = default)
    {
        // The engine name is passed through so saved scratch files can be grouped by provider.
        return Scratch.AiScratchManager.SaveScratchFileAsync(Name, fileName, content, purpose, null, cancellationToken);
    }

    /// <summary>
    /// Saves a binary scratch file for AI-generated artifacts to the configured local scratch directory.
    /// </summary>
    protected Task<string> SaveScratchFileAsync(
        string fileName,
        byte[] bytes,
        string purpose,
        CancellationToken cancellationToken = default)
    {
        return Scratch.AiScratchManager.SaveScratchFileAsync(Name, fileName, bytes, purpose, null, cancellationToken);
    }
}
