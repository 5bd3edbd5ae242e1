/*
 * Talks to any provider that serves the chat completions format, naming itself by the settings'
 * EngineName unless a subclass overrides Name. GenerateTextAsync resolves the model and key from
 * the shared settings, posts the effective messages and sampling options to EndpointUrl plus
 * "/chat/completions", and reads the first choice. Key use, dead keys and errors are handled as
 * described at each step below.
 */
namespace Galvaza.Shared.AI.Engines;

using System.Net.Http.Headers;
using System.Text;
using Models;
using Settings;
using Json;

/// <summary>
/// AI Engine implementation for any provider that serves the OpenAI chat completions API.
/// </summary>
public class OpenAiCompatibleEngine : AiEngineBase
{
	/// <summary>
	/// Initializes a new instance of the <see cref="OpenAiCompatibleEngine" /> class.
	/// </summary>
	/// <param name="settings">The engine settings.</param>
	/// <param name="httpClient">Optional shared HTTP client.</param>
	/// <param name="logger">Optional logger.</param>
	public OpenAiCompatibleEngine(AiEngineSettings settings, HttpClient? httpClient = null, global::Microsoft.Extensions.Logging.ILogger? logger = null) : base(settings, httpClient, logger)
	{
	}

	/// <inheritdoc/>
	public override string Name => Settings.EngineName;

	/// <inheritdoc/>
	public override AiCapabilities Capabilities =>
			AiCapabilities.TextGeneration |
			AiCapabilities.StructuredJson;

	/// <inheritdoc/>
	public override async Task<AiResponse> GenerateTextAsync(AiRequest request,
		CancellationToken cancellationToken = default)
	{
		// A request's non-blank Model overrides the configured choice, which is the preferred
		// model, then the first listed model.
		var model = !string.IsNullOrWhiteSpace(request.Model) ? request.Model : Settings.GetEffectiveModel();

		var keyInfo = Settings.SelectKey(IsFree);
		// A null SelectKey result, meaning no live pooled key or a dead or missing selected key,
		// falls back to the loose ApiKey.
		var apiKey = keyInfo?.Key ?? Settings.ApiKey;

		if (string.IsNullOrWhiteSpace(apiKey))
		{
			return AiResponse.Fail($"No valid {Name} API key found in settings.", Name, model);
		}

		var endpoint = Settings.EndpointUrl?.TrimEnd('/') + "/chat/completions";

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

		// top_p is sent only when it is set, so the provider keeps its own default otherwise;
		// temperature and max_tokens are always sent.
		if (request.TopP.HasValue)
		{
			body["top_p"] = request.TopP.Value;
		}

		if (request.ResponseSchema != null)
		{
			// Any non-null schema switches on JSON-object mode.
			body["response_format"] = new { type = "json_object" };
		}

		var requestBody = JSonHelper.SaveAsJson(body, JSonHelper.Settings);

		using var httpRequest = new HttpRequestMessage(HttpMethod.Post, endpoint);
		httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
		httpRequest.Content = new StringContent(requestBody, Encoding.UTF8, "application/json");

		try
		{
			using var response = await HttpClient.SendAsync(httpRequest, cancellationToken);
			var res = await response.Content.ReadAsStringAsync(cancellationToken);
			if (response.IsSuccessStatusCode)
			{
				if (keyInfo != null)
				{
					keyInfo.UsageCount++;
					keyInfo.LastUsedUtc = DateTime.UtcNow;
				}
				// Only the first choice is read; no choices, or a null content as in a tool-call
				// reply, gives empty text.
				var resNode = System.Text.Json.Nodes.JsonNode.Parse(res)?["choices"]?[0];
				var text = resNode?["message"]?["content"]?.ToString() ?? string.Empty;
				var finishReason = resNode?["finish_reason"]?.ToString();
				// The scratch file name embeds the lowercased engine name, e.g.
				// "chatgpt_response_<guid>.json" for ChatGPT.
				await SaveScratchFileAsync($"{Name.ToLowerInvariant()}_response_{Guid.NewGuid():N}.json", res, $"{Name} response", cancellationToken);
				return new AiResponse { Content = text, EngineName = Name, ModelUsed = model, IsSuccess = true, FinishReason = finishReason };
			}

			if ((int)response.StatusCode is 401 or 403)
			{
				if (keyInfo != null)
				{
					// Every pool entry holding that key string is marked dead, so a duplicate
					// entry is skipped too.
					Settings.MarkKeyDead(keyInfo.Key);
				}
			}

			return AiResponse.Fail($"{Name} API error ({response.StatusCode}): {res}", Name, model);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			// Caller cancellation escapes; the OperationCanceledException from a timeout fails the
			// filter and is reported as a failed response.
			throw;
		}
		catch (Exception ex)
		{
			return AiResponse.Fail($"{Name} exception: {ex.Message}", Name, model);
		}
	}
}
