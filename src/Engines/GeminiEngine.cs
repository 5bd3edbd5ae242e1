/*
 * Calls the Gemini generateContent API and runs a tool-calling loop around it. GenerateTextAsync
 * turns non-system messages and local images into a Gemini contents array. On each iteration it
 * rebuilds the request body from a clone of that array plus generation config, safety settings,
 * the system instruction and tool schemas. When the reply holds function calls and tools are
 * enabled, it appends the model turn and a user turn of tool results to contents and loops again.
 * Otherwise it joins the text parts and returns. The contents array is the only state that grows
 * across iterations, and the key is chosen once, before the loop.
 */
namespace Galvaza.Shared.AI.Engines;

using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Models;
using Settings;
using Tools;
using Json;

/// <summary>
/// AI Engine implementation for Google Gemini.
/// </summary>
public sealed class GeminiEngine : AiEngineBase
{
	/// <summary>
	/// Initializes a new instance of the <see cref="GeminiEngine" /> class.
	/// </summary>
	/// <param name="settings">The engine settings.</param>
	/// <param name="httpClient">Optional shared HTTP client.</param>
	/// <param name="logger">Optional logger.</param>
	public GeminiEngine(AiEngineSettings settings, HttpClient? httpClient = null, ILogger? logger = null) : base(settings, httpClient, logger)
	{
	}

	/// <inheritdoc/>
	public override string Name => "Gemini";

	/// <inheritdoc/>
	public override AiCapabilities Capabilities =>
			AiCapabilities.TextGeneration |
			AiCapabilities.Vision |
			AiCapabilities.ToolCalling |
			AiCapabilities.StructuredJson;

	/// <summary>
	/// Resolves a category's threshold with an exact key lookup first, then a case-insensitive
	/// match.
	/// </summary>
	private static JsonObject CreateSafetySetting(IReadOnlyDictionary<string, string> settings, string category)
	{
		var threshold = settings.TryGetValue(category, out var configured)
				? configured
				: settings.FirstOrDefault(setting => string.Equals(setting.Key, category, StringComparison.OrdinalIgnoreCase)).Value;

		// A missing or blank threshold becomes "BLOCK_NONE". For example, {"HARM_CATEGORY_X": ""}
		// yields threshold "BLOCK_NONE".
		return new JsonObject { ["category"] = category, ["threshold"] = string.IsNullOrWhiteSpace(threshold) ? "BLOCK_NONE" : threshold };
	}

	/// <inheritdoc/>
	public override async Task<AiResponse> GenerateTextAsync(AiRequest request,
		CancellationToken cancellationToken = default)
	{
		var model = !string.IsNullOrWhiteSpace(request.Model) ? request.Model : Settings.GetEffectiveModel();

		// Unlike the DeepSeek engine, there is no fallback to Settings.ApiKey or an environment
		// variable, so a missing key fails immediately.
		var keyInfo = Settings.SelectKey(true);
		if (keyInfo == null || string.IsNullOrWhiteSpace(keyInfo.Key))
		{
			Logger.LogWarning("[Gemini] No valid API key found in settings.");
			return AiResponse.Fail("No valid Gemini API key found in settings.", Name, model);
		}

		// The model goes into the path and the key goes into the query, for example
		// ".../v1beta/models/{model}:generateContent?key=...".
		var endpoint = $"{Settings.EndpointUrl?.TrimEnd('/') ?? "https://generativelanguage.googleapis.com/v1beta"}/models/{model}:generateContent?key={keyInfo.Key}";

		var messages = request.GetEffectiveMessages();
		var contents = new JsonArray();

		foreach (var message in messages)
		{
			// System messages are dropped here. System text reaches Gemini only through
			// request.SystemInstruction further down.
			if (message.Role == "system")
			{
				continue;
			}

			var parts = new JsonArray { new JsonObject { ["text"] = message.Content } };

			foreach (var imagePath in message.Images)
			{
				// Image paths that do not exist are skipped without an error.
				if (File.Exists(imagePath))
				{
					var bytes = await File.ReadAllBytesAsync(imagePath, cancellationToken);
					parts.Add(new JsonObject
					{
						["inlineData"] = new JsonObject
						{
							["mimeType"] = imagePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg",
							["data"] = Convert.ToBase64String(bytes)
						}
					});
				}
			}

			contents.Add(new JsonObject
			{
				["role"] = message.Role == "assistant" ? "model" : "user",
				["parts"] = parts
			});
		}

		var toolsEnabled = request.EnableTools && request.ToolRegistry?.Tools.Any() == true;
		// Without tools there is a single request. With tools there are at most 10, and if the
		// tenth reply still asks for functions, the loop ends at the failure after it.
		int maxToolIterations = toolsEnabled ? 10 : 1;
		var lastRawResponse = string.Empty;

		try
		{
			for (int iteration = 0; iteration < maxToolIterations; iteration++)
			{
				// Checks between rounds. The exception thrown here matches the rethrow filter
				// below.
				cancellationToken.ThrowIfCancellationRequested();

				var generationConfig = new JsonObject
				{
					["temperature"] = request.Temperature,
					["maxOutputTokens"] = request.MaxTokens
				};

				if (request.TopP.HasValue)
				{
					generationConfig["topP"] = request.TopP.Value;
				}

				if (request.ResponseSchema != null)
				{
					generationConfig["responseMimeType"] = "application/json";
					// DeepClone is needed because a System.Text.Json node can have only one
					// parent. Attaching the same schema, contents or tool schemas to a new body on
					// each iteration would throw.
					generationConfig["responseSchema"] = request.ResponseSchema.DeepClone();
				}

				var body = new JsonObject
				{
					["contents"] = contents.DeepClone(),
					["generationConfig"] = generationConfig
				};

				if (request.SafetySettings.Count > 0)
				{
					// One safety entry is built for each configured category key.
					body["safetySettings"] = new JsonArray(request.SafetySettings
						.Select(setting => CreateSafetySetting(request.SafetySettings, setting.Key))
						.ToArray());
				}

				if (!string.IsNullOrWhiteSpace(request.SystemInstruction))
				{
					body["systemInstruction"] = new JsonObject
					{
						["parts"] = new JsonArray { new JsonObject { ["text"] = request.SystemInstruction } }
					};
				}

				if (toolsEnabled && request.ToolRegistry != null)
				{
					body["tools"] = request.ToolRegistry.ExportGeminiToolSchemas().DeepClone();
				}

				using var content = new StringContent(body.ToJsonString(JSonHelper.Settings), Encoding.UTF8, "application/json");
				using var response = await HttpClient.PostAsync(endpoint, content, cancellationToken);
				lastRawResponse = await response.Content.ReadAsStringAsync(cancellationToken);

				Logger.LogDebug("[Gemini] Response payload ({StatusCode}) received for iteration {Iteration}.", response.StatusCode, iteration + 1);

				if (!response.IsSuccessStatusCode)
				{
					// Check if key is dead (e.g. API_KEY_INVALID error in response)
					if ((int)response.StatusCode is 400 or 401 or 403)
					{
						// The key is marked dead only when the body contains API_KEY_INVALID.
						// Other 400, 401 or 403 replies fail without touching the key.
						if (lastRawResponse.Contains("API_KEY_INVALID", StringComparison.OrdinalIgnoreCase))
						{
							Logger.LogWarning("[Gemini] API Key '{KeyName}' invalid or dead. Marking as dead.", keyInfo.Name);
							Settings.MarkKeyDead(keyInfo.Key);
						}
					}

					Logger.LogError("[Gemini] API Error ({StatusCode}): {RawResponse}", response.StatusCode, lastRawResponse);
					return AiResponse.Fail($"Gemini API error ({response.StatusCode}): {lastRawResponse}", Name, model);
				}

				// Key usage metrics on success
				keyInfo.UsageCount++;
				// Usage is counted once per successful HTTP call, so a tool loop with three rounds
				// adds three.
				keyInfo.LastUsedUtc = DateTime.UtcNow;

				var root = JsonNode.Parse(lastRawResponse);
				var candidate = root?["candidates"]?[0];
				var responseContent = candidate?["content"] as JsonObject;
				var responseParts = responseContent?["parts"] as JsonArray;
				// Gathers functionCall objects from every part of the first candidate, or an empty
				// array when there are no parts.
				var functionCalls = responseParts?
						.OfType<JsonObject>()
						.Where(part => part["functionCall"] is JsonObject)
						.Select(part => part["functionCall"]!.AsObject())
						.ToArray() ?? [];
				var finishReason = candidate?["finishReason"]?.ToString();

				// Function calls are ignored when tools are disabled, and the reply falls through
				// to text extraction.
				if (functionCalls.Length > 0 && toolsEnabled)
				{
					// Role: model step
					contents.Add(responseContent!.DeepClone());

					var functionResponseParts = new JsonArray();
					foreach (var functionCall in functionCalls)
					{
						var functionName = functionCall["name"]?.GetValue<string>() ?? string.Empty;
						var arguments = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
						if (functionCall["args"] is JsonObject argsObj)
						{
							foreach (var item in argsObj)
							{
								// Arrays are kept as cloned nodes. Every other value, including
								// objects and numbers, becomes its string form, so {"count":3}
								// yields a string node "3".
								if (item.Value is JsonArray array)
								{
									arguments[item.Key] = array.DeepClone();
								}
								else
								{
									arguments[item.Key] = (JsonNode?)item.Value?.ToString();
								}
							}
						}

						var toolCallReq = new AiToolCallRequest
						{
							CallId = Guid.NewGuid().ToString("N"),
							ToolName = functionName,
							Arguments = arguments
						};

						// Tool calls run one at a time, in the order the reply lists them, and
						// each result becomes a functionResponse part.
						var toolCallRes = await request.ToolRegistry!.ExecuteToolCallAsync(toolCallReq, cancellationToken);

						// Append Gemini function response per tool result
						functionResponseParts.Add(new JsonObject
						{
							["functionResponse"] = new JsonObject
							{
								["name"] = functionName,
								["response"] = new JsonObject
								{
									["result"] = toolCallRes.Result
								}
							}
						});
					}

					// Role: user (function output step)
					contents.Add(new JsonObject
					{
						["role"] = "user",
						["parts"] = functionResponseParts
					});

					// The next iteration sends the grown contents, with the model turn and the
					// tool results, back to Gemini.
					continue;
				}

				// Parts without a "text" field contribute an empty string, so only the text parts
				// are joined.
				var text = responseParts == null
						? string.Empty
						: string.Concat(responseParts.OfType<JsonObject>().Select(part => part["text"]?.GetValue<string>() ?? string.Empty));

				if (string.IsNullOrWhiteSpace(text))
				{
					// Blank text counts as a failure. The prompt block reason is included when
					// Gemini reports one.
					var blockReason = root?["promptFeedback"]?["blockReason"]?.ToString();
					var details = !string.IsNullOrWhiteSpace(blockReason)
							? $"Gemini returned no candidate text (prompt block reason: {blockReason}; finish reason: {finishReason})."
							: $"Gemini returned no candidate text (finish reason: {finishReason}).";
					Logger.LogWarning("[Gemini] Generation returned no text. {Details}", details);
					return AiResponse.Fail(details, Name, model);
				}

				// Only the final text reply is saved as a scratch file; intermediate tool rounds
				// are not.
				await SaveScratchFileAsync($"gemini_response_{Guid.NewGuid():N}.json", lastRawResponse, "Gemini text generation response", cancellationToken);
				return new AiResponse { Content = text, EngineName = Name, ModelUsed = model, IsSuccess = true, FinishReason = finishReason };
			}

			// Reached only when every iteration ended with function calls.
			return AiResponse.Fail("Gemini tool execution loop exceeded maximum iterations.", Name, model);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception ex)
		{
			// Network, parse and tool exceptions are logged and returned as a failed response
			// instead of propagating.
			Logger.LogError(ex, "[Gemini] Exception during text generation.");
			return AiResponse.Fail($"Gemini exception: {ex.Message}", Name, model);
		}
	}
}
