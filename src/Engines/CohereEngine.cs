/*
 * Sends a request's conversation to Cohere's v2 chat endpoint and maps the reply to an AiResponse.
 * GenerateTextAsync takes the model and a key from the shared engine settings and posts the JSON
 * body with a bearer key. On success it updates the pooled key's usage and saves the raw reply,
 * while a 401 or 403 marks that key dead. Other errors become failed responses, but cancellation
 * by the caller is rethrown.
 */
namespace Galvaza.Shared.AI.Engines;

using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Models;
using Settings;
using Json;

/// <summary>
/// AI Engine implementation for the Cohere v2 chat API.
/// </summary>
public sealed class CohereEngine : AiEngineBase
{
	/// <summary>
	/// Initializes a new instance of the <see cref="CohereEngine" /> class.
	/// </summary>
	/// <param name="settings">The engine settings.</param>
	/// <param name="httpClient">Optional shared HTTP client.</param>
	/// <param name="logger">Optional logger.</param>
	public CohereEngine(AiEngineSettings settings, HttpClient? httpClient = null, global::Microsoft.Extensions.Logging.ILogger? logger = null) : base(settings, httpClient, logger)
	{
	}

	/// <inheritdoc/>
	public override string Name => "Cohere";

	/// <inheritdoc/>
	public override AiCapabilities Capabilities => AiCapabilities.TextGeneration;

	/// <inheritdoc/>
	public override async Task<AiResponse> GenerateTextAsync(AiRequest request,
		CancellationToken cancellationToken = default)
	{
		// Model order: the request's non-blank Model, then the settings' preferred model, then the
		// first listed model, else an empty string.
		var model = !string.IsNullOrWhiteSpace(request.Model) ? request.Model : Settings.GetEffectiveModel();

		var keyInfo = Settings.SelectKey(IsFree);
		// SelectKey gives null when no pooled key is usable, so the loose ApiKey is the fallback;
		// when both are blank the call fails before any HTTP traffic.
		var apiKey = keyInfo?.Key ?? Settings.ApiKey;

		if (string.IsNullOrWhiteSpace(apiKey))
		{
			return AiResponse.Fail("No valid Cohere API key found in settings.", Name, model);
		}

		var baseUrl = string.IsNullOrWhiteSpace(Settings.EndpointUrl) ? "https://api.cohere.com/v2" : Settings.EndpointUrl.TrimEnd('/');
		var endpoint = baseUrl + "/chat";

		var messages = new List<object>();
		foreach (var msg in request.GetEffectiveMessages())
		{
			messages.Add(new { role = msg.Role, content = msg.Content });
		}

		var body = new Dictionary<string, object?>
		{
			["model"] = model,
			["messages"] = messages,
			["temperature"] = request.Temperature,
			["max_tokens"] = request.MaxTokens
		};

		using var httpRequest = new HttpRequestMessage(HttpMethod.Post, endpoint);
		httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
		httpRequest.Content = new StringContent(JSonHelper.SaveAsJson(body, JSonHelper.Settings), Encoding.UTF8, "application/json");

		try
		{
			using var response = await HttpClient.SendAsync(httpRequest, cancellationToken);
			var res = await response.Content.ReadAsStringAsync(cancellationToken);
			if (response.IsSuccessStatusCode)
			{
				if (keyInfo != null)
				{
					// Usage is tracked only for pooled keys; LastUsedUtc drives SelectKey's
					// least-recently-used choice on later calls.
					keyInfo.UsageCount++;
					keyInfo.LastUsedUtc = DateTime.UtcNow;
				}
				// The reply's message content is a list of typed parts; the text parts are joined.
				var root = JsonNode.Parse(res);
				var parts = root?["message"]?["content"] as JsonArray;
				// Parts lacking "text" add nothing: the parts "Hel", an image part and "lo" give
				// "Hello", and a missing content array gives empty text.
				var text = parts == null ? string.Empty : string.Concat(parts.Select(part => part?["text"]?.ToString() ?? string.Empty));
				var finishReason = root?["finish_reason"]?.ToString();
				await SaveScratchFileAsync($"cohere_response_{Guid.NewGuid():N}.json", res, "Cohere response", cancellationToken);
				return new AiResponse { Content = text, EngineName = Name, ModelUsed = model, IsSuccess = true, FinishReason = finishReason };
			}

			// A refused key is marked dead in the shared settings, so SelectKey skips it from then
			// on; other error statuses leave it live.
			if ((int)response.StatusCode is 401 or 403)
			{
				if (keyInfo != null)
				{
					Settings.MarkKeyDead(keyInfo.Key);
				}
			}

			return AiResponse.Fail($"Cohere API error ({response.StatusCode}): {res}", Name, model);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			// Only the caller's own cancellation propagates; an HttpClient timeout is also an
			// OperationCanceledException, but it fails the when filter and becomes a failed
			// response below.
			throw;
		}
		catch (Exception ex)
		{
			return AiResponse.Fail($"Cohere exception: {ex.Message}", Name, model);
		}
	}
}
