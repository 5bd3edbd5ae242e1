/*
 * Registers the AI settings, the tool registry, eleven engine singletons and the AiManager
 * coordinator in a service collection. Each engine is added three ways: as its concrete type,
 * under a string key as IAiEngine, and as one member of the IAiEngine collection. The keyed and
 * collection forms both forward to the concrete registration, so all three resolve to one shared
 * instance. Because everything uses TryAdd, the first registration of each service wins; a second
 * call with another database connection or callback handler leaves the first AiManager
 * registration in place.
 */
using System;
using System.Data.Common;
using Galvaza.Shared.AI.Engines;
using Galvaza.Shared.AI.Settings;
using Galvaza.Shared.AI.Tools;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Galvaza.Shared.AI.Services;

/// <summary>
/// Extension methods to easily register AI services in the .NET DI container during app startup.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers AI settings, engines, tool registry and orchestrator manager (with the optional database connection) into DI.
    /// Safe to call multiple times; core service registrations use TryAdd* semantics.
    /// </summary>
    public static IServiceCollection AddGalvazaAi(this IServiceCollection services, DbConnection? dbConnection = null, IUserCallbackHandler? userCallbackHandler = null)
    {
        // A null collection throws ArgumentNullException before any settings are loaded.
        ArgumentNullException.ThrowIfNull(services);

        // 1. Load settings once on startup
        AiSettings settings = AiSettings.Load();
        // AiSettings.Load runs on every call, even when an earlier registration makes this TryAdd
        // a no-op. The engine factories below capture this loaded instance, whereas AiManager
        // resolves AiSettings from the container.
        services.TryAddSingleton(settings);

        // 2. Register tool registry singleton
        AiToolRegistry registry = new AiToolRegistry();
        // The registry is created eagerly, and it is discarded when an AiToolRegistry is already
        // registered.
        services.TryAddSingleton(registry);

        // 3. Register all engines as concrete singletons
        services.TryAddSingleton<GeminiEngine>(sp => new GeminiEngine(settings.Gemini, sp.GetService<System.Net.Http.HttpClient>(), sp.GetService<Microsoft.Extensions.Logging.ILogger<GeminiEngine>>()));
        // Each engine factory passes its own section of the captured settings. HttpClient and the
        // typed logger are fetched with GetService, so an engine receives null for either one when
        // it is not registered. A factory runs on the first resolve, not here.
        services.TryAddSingleton<ImagenEngine>(sp => new ImagenEngine(settings.Imagen, sp.GetService<System.Net.Http.HttpClient>(), sp.GetService<Microsoft.Extensions.Logging.ILogger<ImagenEngine>>()));
        services.TryAddSingleton<ChatGptEngine>(sp => new ChatGptEngine(settings.ChatGPT, sp.GetService<System.Net.Http.HttpClient>(), sp.GetService<Microsoft.Extensions.Logging.ILogger<ChatGptEngine>>()));
        services.TryAddSingleton<CopilotEngine>(sp => new CopilotEngine(settings.Copilot, sp.GetService<System.Net.Http.HttpClient>(), sp.GetService<Microsoft.Extensions.Logging.ILogger<CopilotEngine>>()));
        services.TryAddSingleton<GroqEngine>(sp => new GroqEngine(settings.Groq, sp.GetService<System.Net.Http.HttpClient>(), sp.GetService<Microsoft.Extensions.Logging.ILogger<GroqEngine>>()));
        services.TryAddSingleton<AnthropicEngine>(sp => new AnthropicEngine(settings.Anthropic, sp.GetService<System.Net.Http.HttpClient>(), sp.GetService<Microsoft.Extensions.Logging.ILogger<AnthropicEngine>>()));
        services.TryAddSingleton<OllamaEngine>(sp => new OllamaEngine(settings.Ollama, sp.GetService<System.Net.Http.HttpClient>(), sp.GetService<Microsoft.Extensions.Logging.ILogger<OllamaEngine>>()));
        services.TryAddSingleton<DeepSeekEngine>(sp => new DeepSeekEngine(settings.DeepSeek, sp.GetService<System.Net.Http.HttpClient>(), sp.GetService<Microsoft.Extensions.Logging.ILogger<DeepSeekEngine>>()));
        services.TryAddSingleton<MistralEngine>(sp => new MistralEngine(settings.Mistral, sp.GetService<System.Net.Http.HttpClient>(), sp.GetService<Microsoft.Extensions.Logging.ILogger<MistralEngine>>()));
        services.TryAddSingleton<HuggingFaceEngine>(sp => new HuggingFaceEngine(settings.HuggingFace, sp.GetService<System.Net.Http.HttpClient>(), sp.GetService<Microsoft.Extensions.Logging.ILogger<HuggingFaceEngine>>()));
        services.TryAddSingleton<PerplexityEngine>(sp => new PerplexityEngine(settings.Perplexity, sp.GetService<System.Net.Http.HttpClient>(), sp.GetService<Microsoft.Extensions.Logging.ILogger<PerplexityEngine>>()));

        // 4. Register keyed IAiEngine for each singleton
        services.TryAddKeyedSingleton<IAiEngine>("Gemini", (sp, _) => sp.GetRequiredService<GeminiEngine>());
        // Keys are plain strings matched by equality, so the exact spelling such as "ChatGPT" is
        // required; each key returns the same singleton as the concrete type.
        services.TryAddKeyedSingleton<IAiEngine>("Imagen", (sp, _) => sp.GetRequiredService<ImagenEngine>());
        services.TryAddKeyedSingleton<IAiEngine>("ChatGPT", (sp, _) => sp.GetRequiredService<ChatGptEngine>());
        services.TryAddKeyedSingleton<IAiEngine>("Copilot", (sp, _) => sp.GetRequiredService<CopilotEngine>());
        services.TryAddKeyedSingleton<IAiEngine>("Groq", (sp, _) => sp.GetRequiredService<GroqEngine>());
        services.TryAddKeyedSingleton<IAiEngine>("Anthropic", (sp, _) => sp.GetRequiredService<AnthropicEngine>());
        services.TryAddKeyedSingleton<IAiEngine>("Ollama", (sp, _) => sp.GetRequiredService<OllamaEngine>());
        services.TryAddKeyedSingleton<IAiEngine>("DeepSeek", (sp, _) => sp.GetRequiredService<DeepSeekEngine>());
        services.TryAddKeyedSingleton<IAiEngine>("Mistral", (sp, _) => sp.GetRequiredService<MistralEngine>());
        services.TryAddKeyedSingleton<IAiEngine>("HuggingFace", (sp, _) => sp.GetRequiredService<HuggingFaceEngine>());
        services.TryAddKeyedSingleton<IAiEngine>("Perplexity", (sp, _) => sp.GetRequiredService<PerplexityEngine>());

        // 5. Categorized IAiEngine collections
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IAiEngine, GeminiEngine>(sp => sp.GetRequiredService<GeminiEngine>()));
        // TryAddEnumerable skips a pair of service type and implementation type that is already
        // present, so repeated calls do not duplicate engines. Resolving IEnumerable<IAiEngine>
        // yields the eleven engines in this order.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IAiEngine, ImagenEngine>(sp => sp.GetRequiredService<ImagenEngine>()));
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IAiEngine, ChatGptEngine>(sp => sp.GetRequiredService<ChatGptEngine>()));
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IAiEngine, CopilotEngine>(sp => sp.GetRequiredService<CopilotEngine>()));
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IAiEngine, GroqEngine>(sp => sp.GetRequiredService<GroqEngine>()));
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IAiEngine, AnthropicEngine>(sp => sp.GetRequiredService<AnthropicEngine>()));
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IAiEngine, OllamaEngine>(sp => sp.GetRequiredService<OllamaEngine>()));
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IAiEngine, DeepSeekEngine>(sp => sp.GetRequiredService<DeepSeekEngine>()));
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IAiEngine, MistralEngine>(sp => sp.GetRequiredService<MistralEngine>()));
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IAiEngine, HuggingFaceEngine>(sp => sp.GetRequiredService<HuggingFaceEngine>()));
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IAiEngine, PerplexityEngine>(sp => sp.GetRequiredService<PerplexityEngine>()));

        // 6. Register the AI Orchestration Coordinator
        services.TryAddSingleton(sp => new AiManager(
            sp.GetRequiredService<AiSettings>(),
            sp.GetRequiredService<AiToolRegistry>(),
            dbConnection) { UserCallbackHandler = userCallbackHandler });

        // Returns the same collection so that further registrations can be chained.
        return services;
    }
}
