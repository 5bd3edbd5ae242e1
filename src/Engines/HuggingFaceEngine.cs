/*
 * Sends one chat-completion request to a HuggingFace OpenAI-compatible endpoint and returns the
 * first choice's content. GenerateTextAsync picks the model and key, builds the URL with
 * GetChatCompletionsEndpoint and posts once, with no retry, tools or rate limiting. On success it
 * records key usage; on a 401 or 403 it marks a pooled key dead.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using Galvaza.Shared.AI.Models;
using Galvaza.Shared.AI.Settings;
using Galvaza.Shared.Json;
using Microsoft.Extensions.Logging;

namespace Galvaza.Shared.AI.Engines;

/// <summary>
/// High-performance cloud AI engine backed by HuggingFace Inference Providers.
/// Supports text generation.
/// </summary>
public sealed class HuggingFaceEngine : AiEngineBase
{
    public HuggingFaceEngine(
        AiEngineSettings settings,
        HttpClient? httpClient = null,
        ILogger? logger = null)
        : base(settings, httpClient, logger)
    {
    }

    /// <inheritdoc />
    public override string Name => "HuggingFace";

    /// <inheritdoc />
    public override AiCapabilities Capabilities => AiCapabilities.TextGeneration;

    /// <inheritdoc />
    public override async Task<AiResponse> GenerateTextAsync(
        AiRequest request,
        CancellationToken cancellationToken = default)
    {
        // Any non-blank request model is used as it stands, with no name check.
        var model = !string.IsNullOrWhiteSpace(request.Model)
            ? request.Model
            : Settings.GetEffectiveModel();

        AiKeyInfo? keyInfo = Settings.SelectKey(preferFree: true);
        // A pooled key comes first, then the configured ApiKey, then the HF_TOKEN environment
        // variable. Only a pooled key is counted or marked dead.
        var apiKey = keyInfo?.Key ?? Settings.ApiKey ?? Environment.GetEnvironmentVariable("HF_TOKEN");

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return AiResponse.Fail("No valid HuggingFace token found in settings or HF_TOKEN environment variable.", Name, model);
        }

        // The model is passed in because a base ending in /models gets the model name embedded in
        // the path.
        var endpoint = GetChatCompletionsEndpoint(Settings.EndpointUrl, model);

        var messages = new List<object>();

        foreach (var message in request.GetEffectiveMessages())
        {
            // Role and content are sent as they stand; images on messages are dropped.
            messages.Add(new
            {
                role = message.Role,
                content = message.Content
            });
        }

        // Only these four fields are sent, so TopP and ResponseSchema on the request have no
        // effect here.
        var payload = new Dictionary<string, object?>
        {
            ["model"] = model,
            ["messages"] = messages,
            ["temperature"] = request.Temperature,
            ["max_tokens"] = request.MaxTokens
        };

        var jsonPayload = payload.SaveAsJson(JSonHelper.Settings);

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, endpoint);

        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        httpRequest.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

        try
        {
            using var response = await HttpClient.SendAsync(httpRequest, cancellationToken);
            var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                // Increment usage count on success
                if (keyInfo is not null)
                {
                    keyInfo.UsageCount++;
                    keyInfo.LastUsedUtc = DateTime.UtcNow;
                }

                var root = JsonNode.Parse(responseJson);
            // Only the first choice is read. Missing fields give empty content and a null finish
            // reason instead of a failure.
            var choice = root?["choices"]?[0];

            var content = choice?["message"]?["content"]?.ToString()
                          ?? string.Empty;

            var finishReason = choice?["finish_reason"]?.ToString();

            await SaveScratchFileAsync(
                $"hf_response_{Guid.NewGuid():N}.json",
                responseJson,
                "HuggingFace response",
                cancellationToken);

            return new AiResponse
            {
                Content = content,
                EngineName = Name,
                ModelUsed = model,
                IsSuccess = true,
                FinishReason = finishReason
            };
        }

            // Keys from ApiKey or HF_TOKEN are never marked dead. Any non-success status returns a
            // failure that carries the raw body.
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            {
                if (keyInfo is not null)
                {
                    Settings.MarkKeyDead(keyInfo.Key);
                }
            }

            return AiResponse.Fail(
                $"HuggingFace API error ({response.StatusCode}): {responseJson}",
                Name,
                model);
        }
        catch (OperationCanceledException)
        {
            // Every OperationCanceledException is rethrown, whether or not the caller's token was
            // cancelled, so an HttpClient timeout reaches the caller as an exception.
            throw;
        }
        catch (Exception ex)
        {
            // Send failures and a response body that is not valid JSON become a failed AiResponse
            // instead of throwing.
            return AiResponse.Fail($"HuggingFace exception: {ex.Message}", Name, model);
        }
    }

    /// <summary>
    /// A blank setting uses the default router base, which ends in /v1 and so just gets
    /// /chat/completions appended. A base ending in /models with model org/name becomes
    /// base/models/org%2Fname/v1/chat/completions. A bare host gets /v1/chat/completions, and a
    /// full completions URL is kept as it is.
    /// </summary>
    private static string GetChatCompletionsEndpoint(string? configuredEndpoint, string model)
    {
        var endpoint = (string.IsNullOrWhiteSpace(configuredEndpoint)
            ? "https://router.huggingface.co/v1"
            : configuredEndpoint).TrimEnd('/');

        if (endpoint.EndsWith("/v1/chat/completions", StringComparison.OrdinalIgnoreCase))
            return endpoint;

        if (endpoint.EndsWith("/models", StringComparison.OrdinalIgnoreCase))
            return endpoint + "/" + Uri.EscapeDataString(model) + "/v1/chat/completions";

        if (!endpoint.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
            return endpoint + "/v1/chat/completions";

        return endpoint + "/chat/completions";
    }
}
