/*
 * Holds the configuration of every AI engine and reads it from and writes it to one JSON file.
 * Load reads the file, or creates it with defaults when it is absent, and then calls
 * RestoreProviderDefaults. That method compares each engine with a fresh default instance. It
 * fills in missing endpoints and models, moves a lone ApiKey into the named key list, and repairs
 * the selected key and preferred model. Any engine not in the fixed list goes in
 * AdditionalEngines, and GetAllEngineSettings hands both groups to the repair loop as one
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.Json;
using Galvaza.Shared.Json;

namespace Galvaza.Shared.AI.Settings;

public sealed class AiSettings
{
    [JsonPropertyName("PreferFreeEngines")]
    public bool PreferFreeEngines { get; set; } = true;

    /// <summary>
    /// Each built-in engine starts from its own factory, so an engine section missing from the file
    /// keeps these defaults after deserialization.
    /// </summary>
    [JsonPropertyName("Gemini")]
    public AiEngineSettings Gemini { get; set; } = CreateDefaultGemini();

    [JsonPropertyName("Imagen")]
    public AiEngineSettings Imagen { get; set; } = CreateDefaultImagen();

    [JsonPropertyName("ChatGPT")]
    public AiEngineSettings ChatGPT { get; set; } = CreateDefaultChatGPT();

    [JsonPropertyName("Copilot")]
    public AiEngineSettings Copilot { get; set; } = CreateDefaultCopilot();

    [JsonPropertyName("Groq")]
    public AiEngineSettings Groq { get; set; } = CreateDefaultGroq();

    [JsonPropertyName("Anthropic")]
    public AiEngineSettings Anthropic { get; set; } = CreateDefaultAnthropic();

    [JsonPropertyName("Ollama")]
    public AiEngineSettings Ollama { get; set; } = CreateDefaultOllama();

    [JsonPropertyName("DeepSeek")]
    public AiEngineSettings DeepSeek { get; set; } = CreateDefaultDeepSeek();

    [JsonPropertyName("Mistral")]
    public AiEngineSettings Mistral { get; set; } = CreateDefaultMistral();

    [JsonPropertyName("HuggingFace")]
    public AiEngineSettings HuggingFace { get; set; } = CreateDefaultHuggingFace();

    [JsonPropertyName("Perplexity")]
    public AiEngineSettings Perplexity { get; set; } = CreateDefaultPerplexity();

    [JsonPropertyName("AdditionalEngines")]
    public Dictionary<string, AiEngineSettings> AdditionalEngines { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// File properties that match no member are kept here and written back by Save, so unknown
    /// sections survive a load and save cycle.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement> ExtensionData { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gets a list of all engine configurations including built-in and additional ones.
    /// </summary>
    public IEnumerable<AiEngineSettings> GetAllEngineSettings()
    {
        // Runs on the first enumeration step, not at the call, because this is an iterator. The
        // eleven built-ins always come first in this fixed order, followed by custom engines in
        // dictionary order.
        AdditionalEngines ??= new Dictionary<string, AiEngineSettings>(StringComparer.OrdinalIgnoreCase);
        yield return Gemini;
        yield return Imagen;
        yield return ChatGPT;
        yield return Copilot;
        yield return Groq;
        yield return Anthropic;
        yield return Ollama;
        yield return DeepSeek;
        yield return Mistral;
        yield return HuggingFace;
        yield return Perplexity;

        foreach (var engine in AdditionalEngines.Values)
        {
            yield return engine;
        }
    }

    /// <summary>
    /// Points to a folder under the user's roaming application data folder, which the platform
    /// resolves per user.
    /// </summary>
    public static string DefaultSettingsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Galvaza",
        "AI");

    public static string DefaultSettingsFilePath => Path.Combine(DefaultSettingsDirectory, "settings.json");

    /// <summary>
    /// Settings of the standard file, as <see cref="Load"/> gives them.
    /// </summary>
    public static AiSettings CreateDefault() => Load();

    /// <summary>
    /// Loads settings from the standard JSON file, or creates a new default file if missing.
    /// </summary>
    public static AiSettings Load(string? customFilePath = null)
    {
        // A custom path replaces the default for both the existence check and the save below.
        var filePath = customFilePath ?? DefaultSettingsFilePath;

        // On first run a default file is written at once, and Save creates the folder, so the next
        // call reads from disk.
        if (!File.Exists(filePath))
        {
            var defaultSettings = new AiSettings();
            defaultSettings.Save(filePath);
            return defaultSettings;
        }

        try
        {
            var json = File.ReadAllText(filePath);
            // A null result from deserialization falls back to full defaults rather than failing.
            var settings = JSonHelper.LoadFromJson<AiSettings>(json) ?? new AiSettings();
            // Runs before the Groq rules, so the Models list seen below has already been merged
            // with the defaults and filtered by RemovedModels.
            settings.RestoreProviderDefaults();
            // Either of these two preferred Groq models, in any letter case, is switched to the
            // model set below.
            if (string.Equals(settings.Groq.PreferredModel, "llama-3.3-70b-versatile", StringComparison.OrdinalIgnoreCase)
                || string.Equals(settings.Groq.PreferredModel, "llama-3.1-8b-instant", StringComparison.OrdinalIgnoreCase))
            {
                settings.Groq.PreferredModel = "openai/gpt-oss-120b";
            }

            // A model the user put in RemovedModels is never added back here.
            if (!settings.Groq.Models.Contains("openai/gpt-oss-120b", StringComparer.OrdinalIgnoreCase)
                && !settings.Groq.RemovedModels.Contains("openai/gpt-oss-120b", StringComparer.OrdinalIgnoreCase))
            {
                settings.Groq.Models.Insert(0, "openai/gpt-oss-120b");
            }

            return settings;
        }
        catch (Exception ex)
        {
            // A file that cannot be read or parsed is reported, not replaced by defaults that a
            // later save would write over the user's keys and engines.
            throw new InvalidDataException($"The settings file '{filePath}' could not be loaded: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Fills missing endpoints, models and key selections from the built-in defaults.
    /// </summary>
    public void RestoreProviderDefaults()
    {
        // A fresh instance supplies default values without touching the live engines, because each
        // factory call builds new lists.
        var defaults = new AiSettings();
        AdditionalEngines ??= new Dictionary<string, AiEngineSettings>(StringComparer.OrdinalIgnoreCase);
        // Rebuilding the dictionary puts back the case-insensitive comparer, which deserialization
        // may not keep, and this holds even when the loaded dictionary was empty.
        AdditionalEngines = new Dictionary<string, AiEngineSettings>(AdditionalEngines, StringComparer.OrdinalIgnoreCase);
        ExtensionData ??= new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);

        foreach (var (key, engine) in AdditionalEngines)
        {
            if (engine == null)
            {
                // Load wraps this exception with the file path, so a null custom entry stops the
                // load instead of being skipped.
                throw new InvalidDataException($"Custom engine '{key}' has an empty settings object.");
            }

            if (string.IsNullOrWhiteSpace(engine.EngineName))
            {
                // The dictionary key fills a blank name. This lets the default lookup and the
                // OpenRouter check below match custom entries by name.
                engine.EngineName = key;
            }
        }

        foreach (var engine in GetAllEngineSettings())
        {
            // The match is by name only, so a custom engine named like a built-in, such as "groq",
            // also gets that built-in's endpoint and models.
            var defaultEngine = defaults.GetAllEngineSettings()
                .FirstOrDefault(candidate => candidate.EngineName.Equals(engine.EngineName, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(engine.EndpointUrl) && defaultEngine != null)
            {
                engine.EndpointUrl = defaultEngine.EndpointUrl;
            }

            if (!engine.IsOpenAiCompatible.HasValue
                && engine.EngineName.Equals("OpenRouter", StringComparison.OrdinalIgnoreCase))
            {
                engine.IsOpenAiCompatible = true;
            }

            // A HuggingFace endpoint equal to this models URL, with any trailing slash ignored, is
            // replaced by the default endpoint.
            if (engine.EngineName.Equals("HuggingFace", StringComparison.OrdinalIgnoreCase)
                && defaultEngine != null
                && (engine.EndpointUrl?.TrimEnd('/').Equals(
                    "https://api-inference.huggingface.co/models",
                    StringComparison.OrdinalIgnoreCase) ?? false))
            {
                engine.EndpointUrl = defaultEngine.EndpointUrl;
            }

            // Null entries are dropped here, so the key lambdas below can read key.Kind and
            // key.Name without a null check.
            engine.Keys = (engine.Keys ?? []).Where(key => key != null).ToList();
            engine.RemovedModels = (engine.RemovedModels ?? [])
                .Where(model => !string.IsNullOrWhiteSpace(model))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // A usable single ApiKey is moved into the Keys list. Without that move, the key would
            // be lost when ApiKey is cleared below.
            if (IsConfiguredKey(engine.ApiKey))
            {
                // This looks for the current selection before any key is added, so a valid
                // existing selection survives the move.
                var selectedKey = engine.Keys.FirstOrDefault(key =>
                    key.Kind != AiKeyKind.Dead
                    && IsConfiguredKey(key.Key)
                    && key.Name.Equals(engine.SelectedKeyName, StringComparison.OrdinalIgnoreCase));
                // Matching is by exact key text, so the same key already stored under some name is
                // reused and not added twice.
                var activeKey = engine.Keys.FirstOrDefault(key =>
                    key.Kind != AiKeyKind.Dead && key.Key == engine.ApiKey);
                if (activeKey == null)
                {
                    var keyName = "Default";
                    // Picks the first free name. If "Default" and "Default 2" exist, the loop
                    // tries "Default", then "Default 2", and stops at "Default 3".
                    for (var index = 2; engine.Keys.Any(key => key.Name.Equals(keyName, StringComparison.OrdinalIgnoreCase)); index++)
                    {
                        keyName = $"Default {index}";
                    }

                    engine.Keys.Add(new AiKeyInfo
                    {
                        Name = keyName,
                        Key = engine.ApiKey,
                        Kind = engine.IsFree ? AiKeyKind.Free : AiKeyKind.Paid
                    });
                    activeKey = engine.Keys[^1];
                }

                if (selectedKey == null)
                {
                    engine.SelectedKeyName = activeKey.Name;
                }

                // Clearing the key means the next save stores it only in Keys, and later loads
                // skip this move.
                engine.ApiKey = null;
            }

            // Default models come first, so Distinct keeps their spelling and order. Defaults
            // [a,b], user list [B,c] and removed [a] give [a,b,B,c], then [b,B,c] after filtering,
            // and [b,c] in the end.
            engine.Models = (defaultEngine?.Models ?? [])
                .Concat(engine.Models ?? [])
                .Where(model => !string.IsNullOrWhiteSpace(model)
                    && !engine.RemovedModels.Contains(model, StringComparer.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            engine.ObsoleteModels = (engine.ObsoleteModels ?? [])
                .Where(model => !string.IsNullOrWhiteSpace(model))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A removed preferred model is cleared first. The next step then fills it from the
            // default only if the default is not removed as well.
            if (engine.RemovedModels.Contains(engine.PreferredModel, StringComparer.OrdinalIgnoreCase))
            {
                engine.PreferredModel = string.Empty;
            }

            if (string.IsNullOrWhiteSpace(engine.PreferredModel)
                && defaultEngine != null
                && !engine.RemovedModels.Contains(defaultEngine.PreferredModel, StringComparer.OrdinalIgnoreCase))
            {
                engine.PreferredModel = defaultEngine.PreferredModel;
            }

            // The preferred model is placed at the front when the list lacks it, so a custom
            // preferred model stays selectable.
            if (!string.IsNullOrWhiteSpace(engine.PreferredModel)
                && !engine.Models.Contains(engine.PreferredModel, StringComparer.OrdinalIgnoreCase))
            {
                engine.Models.Insert(0, engine.PreferredModel);
            }

            // Only keys that are not Dead and hold a usable value count. A blank SelectedKeyName
            // is left blank even when such keys exist.
            var configuredKeys = engine.Keys
                .Where(key => key.Kind != AiKeyKind.Dead && IsConfiguredKey(key.Key))
                .ToArray();
            if (!string.IsNullOrWhiteSpace(engine.SelectedKeyName)
                && !configuredKeys.Any(key => key.Name.Equals(engine.SelectedKeyName, StringComparison.OrdinalIgnoreCase)))
            {
                // A stale selection moves to the first usable key, or to the empty string when
                // there is none.
                engine.SelectedKeyName = configuredKeys.FirstOrDefault()?.Name ?? string.Empty;
            }
        }
    }

    /// <summary>
    /// Rejects blank text, six asterisks, and two literal key texts compared case-insensitively, so
    /// such values are never moved into Keys or counted as selectable.
    /// </summary>
    private static bool IsConfiguredKey(string? key)
    {
        return !string.IsNullOrWhiteSpace(key)
            && key != "******"
            && !key.Equals("YOUR_API_KEY", StringComparison.OrdinalIgnoreCase)
            && !key.Equals("YOUR_KEY", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Saves the current settings to the standard JSON file.
    /// </summary>
    public void Save(string? customFilePath = null)
    {
        var filePath = customFilePath ?? DefaultSettingsFilePath;
        
        // A bare file name gives an empty folder, so no folder is created and the file is written
        // relative to the current directory.
        var folder = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrWhiteSpace(folder) && !Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }

        var json = JSonHelper.SaveAsJson(this, JSonHelper.Settings);
        // The whole file is overwritten, including any changes made on disk since it was loaded.
        File.WriteAllText(filePath, json);
    }

    /// <summary>
    /// Each factory returns a new object on every call. This gives property initializers and the
    /// defaults instance in RestoreProviderDefaults separate lists.
    /// </summary>
    private static AiEngineSettings CreateDefaultGemini() => new()
    {
        EngineName = "Gemini",
        IsEnabled = true,
        IsFree = true,
        EndpointUrl = "https://generativelanguage.googleapis.com/v1beta",
        Models =
        [
            "gemini-3.8-flash",
            "gemini-3.7-flash",
            "gemini-3.6-flash",
            "gemini-3.6-flash-lite"
        ],
        PreferredModel = "gemini-3.8-flash"
    };

    private static AiEngineSettings CreateDefaultImagen() => new()
    {
        EngineName = "Imagen",
        IsEnabled = true,
        IsFree = false,
        EndpointUrl = "https://generativelanguage.googleapis.com/v1beta/models",
        Models =
        [
            "gemini-3.1-flash-image",
            "gemini-3-pro-image",
            "gemini-2.5-flash-image",
            "imagen-4.0-generate-001",
            "imagen-3.0-generate-002"
        ],
        PreferredModel = "gemini-3.1-flash-image"
    };

    private static AiEngineSettings CreateDefaultChatGPT() => new()
    {
        EngineName = "ChatGPT",
        IsEnabled = true,
        IsFree = false,
        EndpointUrl = "https://api.openai.com/v1",
        Models = ["gpt-4o", "gpt-4o-mini", "gpt-4-turbo", "o1", "o3-mini"],
        PreferredModel = "gpt-4o-mini"
    };

    /// <summary>
    /// This is the only built-in factory that presets a key entry. FromEntry keeps the Paid kind,
    /// because the name "Default" carries no prefix.
    /// </summary>
    private static AiEngineSettings CreateDefaultCopilot() => new()
    {
        EngineName = "Copilot",
        IsEnabled = true,
        IsFree = false,
        EndpointUrl = "https://api.githubcopilot.com",
        Models = ["gpt-4o", "claude-3.5-sonnet", "o1"],
        PreferredModel = "gpt-4o",
        Keys = new List<AiKeyInfo> { AiKeyInfo.FromEntry("Default", "<GITHUB_TOKEN>", AiKeyKind.Paid) }
    };

    /// <summary>
    /// The first model and the preferred model match the Groq model that Load puts in place of the
    /// two older preferred names.
    /// </summary>
    private static AiEngineSettings CreateDefaultGroq() => new()
    {
        EngineName = "Groq",
        IsEnabled = true,
        IsFree = true,
        EndpointUrl = "https://api.groq.com/openai/v1",
        Models =
        [
            "openai/gpt-oss-120b",
            "qwen/qwen3.8-27b",
            "llama-3.1-8b-instant",
            "llama3-70b-8192",
            "llama3-8b-8192",
            "mixtral-8x7b-32768",
            "gemma2-9b-it",
            "deepseek-r1-distill-llama-70b"
        ],
        PreferredModel = "openai/gpt-oss-120b"
        };

    private static AiEngineSettings CreateDefaultAnthropic() => new()
    {
        EngineName = "Anthropic",
        IsEnabled = true,
        IsFree = false,
        EndpointUrl = "https://api.anthropic.com/v1",
        Models = ["claude-3-5-sonnet-20241022", "claude-3-5-haiku-20241022", "claude-3-opus-20240229"],
        PreferredModel = "claude-3-5-haiku-20241022"
    };

    private static AiEngineSettings CreateDefaultOllama() => new()
    {
        EngineName = "Ollama",
        IsEnabled = true,
        IsFree = true,
        EndpointUrl = "http://ai-server.example",
        Models = ["llama3.2", "deepseek-r1", "mistral", "qwen2.5"],
        PreferredModel = "llama3.2"
    };

    private static AiEngineSettings CreateDefaultDeepSeek() => new()
    {
        EngineName = "DeepSeek",
        IsEnabled = true,
        IsFree = false,
        EndpointUrl = "https://api.deepseek.com",
        Models = ["deepseek-chat", "deepseek-coder", "deepseek-reasoner"],
        PreferredModel = "deepseek-chat"
    };

    private static AiEngineSettings CreateDefaultMistral() => new()
    {
        EngineName = "Mistral",
        IsEnabled = true,
        IsFree = true,
        EndpointUrl = "https://api.mistral.ai/v1",
        Models = ["mistral-small-latest", "mistral-large-latest", "open-mistral-nemo"],
        PreferredModel = "mistral-small-latest"
    };

    /// <summary>
    /// This router endpoint is the value RestoreProviderDefaults writes over the models URL it
    /// replaces.
    /// </summary>
    private static AiEngineSettings CreateDefaultHuggingFace() => new()
    {
        EngineName = "HuggingFace",
        IsEnabled = true,
        IsFree = true,
        EndpointUrl = "https://router.huggingface.co/v1",
        Models = ["meta-llama/Llama-3.2-3B-Instruct", "mistralai/Mistral-7B-Instruct-v0.2"],
        PreferredModel = "meta-llama/Llama-3.2-3B-Instruct"
    };

    /// <summary>
    /// Perplexity is the last built-in returned by GetAllEngineSettings, and custom engines follow
    /// it.
    /// </summary>
    private static AiEngineSettings CreateDefaultPerplexity() => new()
    {
        EngineName = "Perplexity",
        IsEnabled = true,
        IsFree = false,
        EndpointUrl = "https://api.perplexity.ai",
        Models = ["sonar", "sonar-pro", "sonar-reasoning"],
        PreferredModel = "sonar"
    };
}
