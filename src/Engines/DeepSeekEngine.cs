/*
 * Sends one chat request to the DeepSeek chat completions API and turns the reply into an
 * AiResponse. GenerateTextAsync picks a model and an API key, builds a JSON body from the
 * request's effective messages and sampling options, and posts it with a bearer token. On success
 * it records key usage, reads the first choice's text and finish reason, and saves the raw reply
 * as a scratch file. Authorization failures mark the selected key dead, other errors and
 * exceptions become failed responses, and only the caller's cancellation is rethrown.
 */
namespace Galvaza.Shared.AI.Engines;

using System.Net.Http.Headers;
using System.Text;
using Models;
using Settings;
using Json;

/// <summary>
/// AI Engine implementation for DeepSeek chat completions.
/// </summary>
public sealed class DeepSeekEngine : AiEngineBase
{
	/// <summary>
	/// Initializes a new instance of the <see cref="DeepSeekEngine" /> class.
	/// </summary>
	/// <param name="settings">The engine settings.</param>
	/// <param name="httpClient">Optional shared HTTP client.</param>
	/// <param name="logger">Optional logger.</param>
	public DeepSeekEngine(AiEngineSettings settings, HttpClient? httpClient = null, Microsoft.Extensions.Logging.ILogger? logger = null) : base(settings, httpClient, logger)
	{
	}

	/// <inheritdoc/>
	public override string Name => "DeepSeek";

	/// <inheritdoc/>
	public override AiCapabilities Capabilities =>
			AiCapabilities.TextGeneration |
			AiCapabilities.StructuredJson |
			AiCapabilities.Reasoning;

	/// <inheritdoc/>
	public override async Task<AiResponse> GenerateTextAsync(AiRequest request,
		CancellationToken cancellationToken = default)
	{
		// A non-blank model on the request takes priority over the settings' effective model.
		var model = !string.IsNullOrWhiteSpace(request.Model) ? request.Model : Settings.GetEffectiveModel();

		var keyInfo = Settings.SelectKey(false);
		// Keys are tried in order: the selected key, then Settings.ApiKey, then the environment
		// variable. keyInfo stays null for the last two, so usage tracking and dead-key marking
		// below only apply to a key chosen by SelectKey.
		var apiKey = keyInfo?.Key ?? Settings.ApiKey ?? Environment.GetEnvironmentVariable("DEEPSEEK_API_KEY");

		if (string.IsNullOrWhiteSpace(apiKey))
		{
			return AiResponse.Fail("No valid DeepSeek API key found in settings or DEEPSEEK_API_KEY environment variable.", Name, model);
		}

		var endpoint = (Settings.EndpointUrl?.TrimEnd('/') ?? "https://api.deepseek.com") + "/chat/completions";

		var messages = new List<object>();
		foreach (var msg in request.GetEffectiveMessages())
		{
			// Only role and content are copied into each message object.
			messages.Add(new { role = msg.Role, content = msg.Content });
		}

		var body = new Dictionary<string, object?>
		{
			["model"] = model,
			["messages"] = messages,
			["temperature"] = request.Temperature,
			["max_tokens"] = request.MaxTokens
		};

		// top_p is added only when it is set.
		if (request.TopP.HasValue)
		{
			body["top_p"] = request.TopP.Value;
		}

		// Only JSON mode is requested here; the schema itself is not sent to DeepSeek.
		if (request.ResponseSchema != null)
		{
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
				// Only the first choice is read. Missing fields give empty text and a null finish
				// reason rather than a failure.
				var choice = System.Text.Json.Nodes.JsonNode.Parse(res)?["choices"]?[0];
				var text = choice?["message"]?["content"]?.ToString() ?? string.Empty;
				var finishReason = choice?["finish_reason"]?.ToString();
				await SaveScratchFileAsync($"deepseek_response_{Guid.NewGuid():N}.json", res, "DeepSeek response", cancellationToken);
				return new AiResponse { Content = text, EngineName = Name, ModelUsed = model, IsSuccess = true, FinishReason = finishReason };
			}

			// Only 401 and 403 retire the key; any other error status leaves it usable.
			if ((int)response.StatusCode is 401 or 403)
			{
				if (keyInfo != null)
				{
					Settings.MarkKeyDead(keyInfo.Key);
				}
			}

			return AiResponse.Fail($"DeepSeek API error ({response.StatusCode}): {res}", Name, model);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			// The filter means an OperationCanceledException raised while the caller's token is
			// not cancelled goes to the general catch below.
			throw;
		}
		catch (Exception ex)
		{
			// Network, parse and timeout exceptions all become a failed response instead of
			// propagating; only the caller's cancellation propagates.
			return AiResponse.Fail($"DeepSeek exception: {ex.Message}", Name, model);
		}
	}
}
