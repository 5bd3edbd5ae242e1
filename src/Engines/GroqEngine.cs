/*
 * Sends chat-completion requests to Groq's OpenAI-compatible endpoint and keeps posting while the
 * model asks for tool calls. GenerateTextAsync first picks a model: the vision model when any
 * message carries images, else the requested model if IsGroqModel accepts it, else the settings
 * default. It then turns the messages into JSON, inlining local images through GetImageUrlAsync.
 * Every post waits on a static rate limiter that all GroqEngine instances share. Tool calls run
 * through the request's registry, and their results are appended to messagesList, so each later
 * post carries the whole conversation so far.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Serilog.Extensions.Logging;
using Galvaza.Shared.AI.Helpers;
using Galvaza.Shared.AI.Models;
using Galvaza.Shared.AI.Settings;
using Galvaza.Shared.AI.Tools;
using Galvaza.Shared.BackgroundService;
using Galvaza.Shared.Json;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Galvaza.Shared.AI.Engines;

/// <summary>
/// High-performance cloud AI engine backed by the Groq API.
/// Supports text, multimodal vision (automatic model switching), and OpenAI-compatible tools.
/// </summary>
public sealed class GroqEngine : AiEngineBase
{
    /// <summary>
    /// Any request in which at least one effective message carries an image uses this model,
    /// overriding the model named by the request or the settings.
    /// </summary>
    private const string VisionModel = "qwen/qwen3.8-27b";

    /// <summary>
    /// Shared Groq rate limiter: 20 calls per 1-minute window.
    /// </summary>
    private static readonly GroqRateLimiter RateLimiter = new(maxRequestsPerWindow: 20, windowDuration: TimeSpan.FromMinutes(1));

    public GroqEngine(Settings.AiEngineSettings settings, HttpClient? httpClient = null, ILogger? logger = null)
        : base(settings, httpClient, logger)
    {
    }

    /// <inheritdoc />
    public override string Name => "Groq";

    /// <inheritdoc />
    public override AiCapabilities Capabilities =>
        AiCapabilities.TextGeneration |
        AiCapabilities.Vision |
        AiCapabilities.ToolCalling |
        AiCapabilities.StructuredJson;

    /// <inheritdoc />
    public override async Task<AiResponse> GenerateTextAsync(
        AiRequest request,
        CancellationToken cancellationToken = default)
    {
        var requestedModel = request.Model;
        var messages = request.GetEffectiveMessages();
        var hasImages = messages.Any(message => message.Images.Count > 0);

        // The model is chosen by precedence. Images force VisionModel. Otherwise a requested name
        // is kept only if IsGroqModel accepts it, so 'llama-x' is kept while 'foo-model' falls
        // back to the settings model unless the settings list it.
        var model = hasImages
            ? VisionModel
            : IsGroqModel(requestedModel)
                ? requestedModel!
                : Settings.GetEffectiveModel();
                
        // VisionModel is neither blank nor this name, so this substitution only affects text-only
        // requests.
        if (string.IsNullOrWhiteSpace(model) || string.Equals(model, "llama-3.3-70b-versatile", StringComparison.OrdinalIgnoreCase))
        {
            model = "openai/gpt-oss-120b";
        }

        // A key from the settings' key pool comes first, then the single ApiKey, then the
        // GROQ_API_KEY environment variable. Only a pooled key (non-null keyInfo) gets usage
        // tracking or can later be marked dead.
        AiKeyInfo? keyInfo = Settings.SelectKey(preferFree: true);
        var apiKey = keyInfo?.Key ?? Settings.ApiKey ?? Environment.GetEnvironmentVariable("GROQ_API_KEY");

        // A missing key fails before any image is read, any limiter slot is taken or any network
        // call is made.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            Logger.LogWarning("[Groq] No valid Groq API key found in settings or GROQ_API_KEY environment variable.");
            return AiResponse.Fail("No valid Groq API key found in settings or GROQ_API_KEY environment variable.", Name, model);
        }

        Logger.LogInformation("[Groq] Requesting text generation using model '{Model}'. Prompt length: {Length} chars.", model, request.Prompt?.Length ?? 0);

        // groq endpoint: https://api.groq.com/openai/v1/chat/completions
        var baseUrl = Settings.EndpointUrl?.TrimEnd('/') ?? "https://api.groq.com/openai/v1";
        // Trailing slashes are trimmed from a configured base so that joining it with
        // '/chat/completions' gives a single slash.
        var endpoint = $"{baseUrl}/chat/completions";

        // Build the messages array as JsonObject and JsonArray (case-correct JSON keys)
        var messagesList = new List<JsonObject>();

        // Roles are lowercased. A message without images sends its content as a plain string, with
        // null becoming empty. A message with images sends an array of parts: one text part if the
        // content is not blank, then one image_url part per image, in order.
        foreach (var msg in messages)
        {
            var msgObj = new JsonObject
            {
                ["role"] = msg.Role.ToLowerInvariant()
            };

            if (msg.Images.Count == 0)
            {
                msgObj["content"] = msg.Content ?? string.Empty;
            }
            else
            {
                var contentArray = new JsonArray();

                if (!string.IsNullOrWhiteSpace(msg.Content))
                {
                    contentArray.Add(new JsonObject
                    {
                        ["type"] = "text",
                        ["text"] = msg.Content
                    });
                }

                foreach (var imgPath in msg.Images)
                {
                    // Images are resolved one by one before anything is sent. A missing file or an
                    // unsupported extension throws here, outside the try block below, so the
                    // exception reaches the caller instead of becoming a failed AiResponse.
                    var imageUrl = await GetImageUrlAsync(imgPath, cancellationToken);
                    contentArray.Add(new JsonObject
                    {
                        ["type"] = "image_url",
                        ["image_url"] = new JsonObject
                        {
                            ["url"] = imageUrl
                        }
                    });
                }

                msgObj["content"] = contentArray;
            }

            messagesList.Add(msgObj);
        }


        // Prepare tool schemas if registry is provided
        JsonArray? toolsArray = null;
        // Schemas are exported once and reused on every iteration. They are sent only when the
        // request enables tools and the registry holds at least one tool.
        if (request.EnableTools && request.ToolRegistry is not null && request.ToolRegistry.Tools.Any())
        {
            toolsArray = request.ToolRegistry.ExportOpenAiFunctionSchemas();
        }

        // Each post increments the counter unless it is a fallback retry, which gives the
        // increment back. So at most ten posts can return tool calls before the failure at the end
        // of the method.
        const int maxToolIterations = 10;
        var currentIteration = 0;

        while (currentIteration < maxToolIterations)
        {
            currentIteration++;

            // Wait for rate limiter token
            await RateLimiter.WaitAsync(cancellationToken);

            // The payload is rebuilt on every iteration from messagesList, which by then holds the
            // assistant tool-call messages and tool results from earlier rounds. Serialising and
            // reparsing gives fresh nodes, because a System.Text.Json node can belong to only one
            // parent.
            var payload = new JsonObject
            {
                ["model"] = model,
                ["messages"] = JsonNode.Parse(messagesList.SaveAsJson(JSonHelper.Compact))?.AsArray() ?? new JsonArray(),
                ["temperature"] = request.Temperature
            };

            // Vision models prefer max_completion_tokens
            var tokenKey = hasImages ? "max_completion_tokens" : "max_tokens";
            // The value is request.MaxTokens either way; only the property name changes when
            // images are present.
            payload[tokenKey] = request.MaxTokens;

            if (request.TopP.HasValue)
            {
                payload["top_p"] = request.TopP.Value;
            }

            // Inject tools if supported
            if (toolsArray is not null && toolsArray.Count > 0)
            {
                // toolsArray is reused on each iteration, and a node can be attached to only one
                // parent, so each payload gets its own copy.
                payload["tools"] = toolsArray.DeepClone();

            }

            // Structured JSON outputs
            if (request.ResponseSchema is not null)
            {
                // Only JSON-object mode is requested. The schema itself is not placed in the
                // payload.
                payload["response_format"] = new JsonObject
                {
                    ["type"] = "json_object"
                };
            }

            var jsonPayload = payload.ToJsonString(JSonHelper.Settings);
            // Payloads with images can hold whole base64 images, so only the image count is logged
            // for them. Text payloads are logged in full at debug level.
            if (hasImages)
            {
                Logger.LogDebug(
                    "[Groq] Sending multimodal request (Iter {Iter}) with {ImageCount} image(s); payload omitted from logs.",
                    currentIteration,
                    messages.Sum(message => message.Images.Count));
            }
            else
            {
                Logger.LogDebug("[Groq] Outgoing Request Payload (Iter {Iter}):\n{JsonPayload}", currentIteration, jsonPayload);
            }

            // A request message is built on each pass because HttpClient will not send the same
            // HttpRequestMessage twice. The using disposes it when the iteration ends.
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, endpoint);
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            httpRequest.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

            try
            {
                using var response = await HttpClient.SendAsync(httpRequest, cancellationToken);
                var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);

                // Usage is counted per successful HTTP call, so a generation that takes three tool
                // rounds plus a final answer adds four to UsageCount.
                if (response.IsSuccessStatusCode)
                {
                    // Increment usage count on success
                    if (keyInfo is not null)
                    {
                        keyInfo.UsageCount++;
                        keyInfo.LastUsedUtc = DateTime.UtcNow;
                    }

                    var root = JsonNode.Parse(responseJson);
                    // Only the first choice is read. A missing choices array or message gives
                    // empty content instead of an error.
                    var choice = root?["choices"]?[0];
                    var message = choice?["message"];

                    var content = message?["content"]?.ToString() ?? string.Empty;
                    var finishReason = choice?["finish_reason"]?.ToString();

                    // Check for tool calls in the response
                    var toolCalls = message?["tool_calls"]?.AsArray();

                    // Tool calls are acted on only when a registry exists. Without one, the
                    // response is returned as final with whatever content it had.
                    if (toolCalls is not null && toolCalls.Count > 0 && request.ToolRegistry is not null)
                    {
                        Logger.LogInformation("[Groq] Model requested {Count} tool call(s) (Iteration {Iter}).", toolCalls.Count, currentIteration);
                        ConsoleLog.Instance.WriteLine($"\n🔧 [AI TOOL CALL ({Name})]: Executing {toolCalls.Count} tool call(s)...");

                        // Append the assistant's tool-call message to messages
                        var assistantMessage = new JsonObject
                        {
                            ["role"] = "assistant",
                            ["content"] = message?["content"]?.ToString(),
                            ["tool_calls"] = toolCalls.DeepClone()
                        };
                        // The assistant message carrying tool_calls goes into the history before
                        // the tool results, so each tool message's tool_call_id matches a call
                        // recorded earlier in the conversation.
                        messagesList.Add(assistantMessage);

                        // Execute each tool call
                        foreach (var tc in toolCalls)
                        {
                            // A call without an id gets a random one so that its tool message
                            // still has a tool_call_id. Missing arguments are treated as an empty
                            // object.
                            var callId = tc?["id"]?.ToString() ?? Guid.NewGuid().ToString("N");
                            var functionName = tc?["function"]?["name"]?.ToString() ?? string.Empty;
                            var argumentsJson = tc?["function"]?["arguments"]?.ToString() ?? "{}";

                            // Parse arguments as dictionary; arguments that are not a JSON object
                            // give an error result instead of running the tool.
                            string? argumentsError = null;
                            var argsDict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                            try
                            {
                                // Parse throws on malformed text, and AsObject throws when the
                                // text is an array or a scalar; both cases land in the catch. A
                                // JSON null yields an empty dictionary with no error. Arrays are
                                // kept as cloned nodes and every other value becomes its string
                                // form, so {"n":5,"tags":["a"]} gives n = "5" and tags as a
                                // JsonArray.
                                var argsNode = JsonNode.Parse(argumentsJson)?.AsObject();
                                if (argsNode is not null)
                                {
                                    foreach (var kvp in argsNode)
                                    {
                                        argsDict[kvp.Key] = kvp.Value is JsonArray arr ? arr.DeepClone() : kvp.Value?.ToString();
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                argumentsError = $"Error: the arguments of tool '{functionName}' are not a JSON object: {ex.Message}";
                            }

                            Logger.LogInformation("[Groq] Executing tool '{ToolName}' with args: {Args}", functionName, argumentsJson);
                            ConsoleLog.Instance.WriteLine($"   * Executing '{functionName}' ({argumentsJson})");

                            var toolCallRequest = new AiToolCallRequest
                            {
                                CallId = callId,
                                ToolName = functionName,
                                Arguments = argsDict
                            };

                            // When the arguments are bad, the tool is not run and the error text
                            // goes back to the model as the tool's result for the next round.
                            var toolResult = argumentsError is null
                                ? await request.ToolRegistry.ExecuteToolCallAsync(toolCallRequest, cancellationToken)
                                : new AiToolCallResult { Result = argumentsError };

                            Logger.LogInformation("[Groq] Tool '{ToolName}' completed. Result length: {Length} chars.", functionName, toolResult.Result.Length);
                            // The console shows at most the first 250 characters, while the
                            // conversation receives the full result.
                            ConsoleLog.Instance.WriteLine($"     -> Tool result: {toolResult.Result[..Math.Min(250, toolResult.Result.Length)]}");

                            // Append the tool result message to the conversation
                            var toolResultMsg = new JsonObject
                            {
                                ["role"] = "tool",
                                ["tool_call_id"] = callId,
                                ["name"] = functionName,
                                ["content"] = toolResult.Result
                            };
                            messagesList.Add(toolResultMsg);
                        }

                        // Loop to next iteration
                        continue;
                    }


                    Logger.LogInformation(
                        "[Groq] Generation succeeded using model '{Model}'. Content length: {Length} chars, FinishReason: {FinishReason}.",
                        model, content.Length, finishReason);

                    Logger.LogDebug("[Groq] Response Content:\n{Content}", content);

                    // Only the final response body is written to a scratch file; tool-call rounds
                    // are not saved.
                    await SaveScratchFileAsync(
                        $"groq_response_{Guid.NewGuid():N}.json",
                        responseJson,
                        "Groq response",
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

                // Retry logic for TPM/413 limits using high-TPM mixtral-8x7b-32768
                if (!hasImages &&
                    (response.StatusCode == System.Net.HttpStatusCode.RequestEntityTooLarge ||
                     response.StatusCode == System.Net.HttpStatusCode.TooManyRequests ||
                     responseJson.Contains("rate_limit_exceeded", StringComparison.OrdinalIgnoreCase) ||
                     responseJson.Contains("RequestEntityTooLarge", StringComparison.OrdinalIgnoreCase) ||
                     responseJson.Contains("tokens per minute", StringComparison.OrdinalIgnoreCase)))
                {
                    // The fallback runs only once, since a request that is already on mixtral
                    // skips this block, which stops endless retries.
                    if (!string.Equals(model, "mixtral-8x7b-32768", StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.LogWarning(
                            "[Groq] Rate limit or TPM capacity exceeded for model '{Model}'. Retrying automatically with high-TPM model 'mixtral-8x7b-32768'...",
                            model);

                        // The retry sends the same conversation, tool rounds and results
                        // included, with the same key and settings; it waits on the limiter again
                        // and does not use up a tool round.
                        model = "mixtral-8x7b-32768";
                        currentIteration--;
                        continue;
                    }
                }

                // This point is reached by any non-success response that does not take the
                // fallback, including limit errors on image requests. On a 401 or 403 only a
                // pooled key is marked dead; a key from ApiKey or the environment is left alone.
                // The call fails either way.
                if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                {
                    if (keyInfo is not null)
                    {
                        Logger.LogWarning("[Groq] API Key '{KeyName}' dead/unauthorized. Marking key as dead.", keyInfo.Name);
                        Settings.MarkKeyDead(keyInfo.Key);
                    }
                }

                Logger.LogError("[Groq] API Error ({StatusCode}): {RawJson}", response.StatusCode, responseJson);
                // The raw response body goes into the failure message, so callers see the
                // service's own error text.
                return AiResponse.Fail($"Groq API error ({response.StatusCode}): {responseJson}", Name, model);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation of the caller's token is rethrown. An
                // OperationCanceledException raised without that token being cancelled, such as an
                // HttpClient timeout, falls to the general handler and becomes a failed response.
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[Groq] Exception during text generation.");
                // Exceptions thrown by a tool during ExecuteToolCallAsync, or by parsing the
                // response, also end up here and end the whole generation with a failure.
                return AiResponse.Fail($"Groq exception: {ex.Message}", Name, model);
            }
        }

        // This is reached only when the tenth counted post still returned tool calls.
        return AiResponse.Fail("Groq tool execution loop exceeded maximum iterations.", Name, model);
    }

    /// <summary>
    /// Turns an image reference into a URL the API accepts. Data URIs and absolute http or https
    /// URLs are returned as they are. Any other value is treated as a local file path and inlined
    /// as a base64 data URI.
    /// </summary>
    private static async Task<string> GetImageUrlAsync(string imagePath, CancellationToken cancellationToken)
    {
        if (imagePath.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
            return imagePath;

        // A path such as C:\img.png parses as an absolute file URI, so the scheme check is what
        // keeps local paths out of this branch.
        if (Uri.TryCreate(imagePath, UriKind.Absolute, out var uri) &&
            uri.Scheme is "http" or "https")
        {
            return uri.ToString();
        }

        if (!File.Exists(imagePath))
            throw new FileNotFoundException("The image attached to the Groq request was not found.", imagePath);

        // The MIME type comes from the extension alone, not the file's bytes. For example,
        // photo.JPG maps to image/jpeg after lowercasing, while .bmp throws NotSupportedException.
        var mimeType = Path.GetExtension(imagePath).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            _ => throw new NotSupportedException(
                $"Groq image analysis does not support the image format '{Path.GetExtension(imagePath)}'.")
        };

        // The whole file is read into memory, and base64 adds about a third, so a 3 MB image
        // becomes about 4 MB of payload text.
        var bytes = await File.ReadAllBytesAsync(imagePath, cancellationToken);
        var base64 = Convert.ToBase64String(bytes);

        return $"data:{mimeType};base64,{base64}";
    }

    /// <summary>
    /// Decides whether a requested model name is kept. A name listed in the settings' Models is
    /// accepted; otherwise it must start with one of the prefixes, compared case-insensitively. For
    /// example, 'Llama-3-8b' passes on the 'llama' prefix, while 'my-model' passes only if Models
    /// lists it.
    /// </summary>
    private bool IsGroqModel(string? model)
    {
        if (string.IsNullOrWhiteSpace(model))
            return false;

        if (Settings.Models is { Count: > 0 } &&
            Settings.Models.Contains(model, StringComparer.OrdinalIgnoreCase))
        {
            return true;
        }

        return model.StartsWith("openai/", StringComparison.OrdinalIgnoreCase) ||
               model.StartsWith("gpt-oss", StringComparison.OrdinalIgnoreCase) ||
               model.StartsWith("llama", StringComparison.OrdinalIgnoreCase) ||
               model.StartsWith("mixtral", StringComparison.OrdinalIgnoreCase) ||
               model.StartsWith("gemma", StringComparison.OrdinalIgnoreCase) ||
               model.StartsWith("groq", StringComparison.OrdinalIgnoreCase) ||
               model.StartsWith("qwen", StringComparison.OrdinalIgnoreCase) ||
               model.StartsWith("deepseek", StringComparison.OrdinalIgnoreCase);
    }
}
