using System.Text;
using System.Text.Json.Nodes;
using Galvaza.Shared.AI.Models;
using Galvaza.Shared.AI.Settings;
using Galvaza.Shared.Json;
using Microsoft.Extensions.Logging;

namespace Galvaza.Shared.AI.Engines;

/// <summary>
/// Google AI image generation engine.
/// Defaults target the officially documented Imagen predict API; selecting a Gemini image
/// model automatically switches to the compatible generateContent image modality.
/// </summary>
public sealed class ImagenEngine : AiEngineBase
{
public ImagenEngine(
AiEngineSettings settings,
HttpClient? httpClient = null,
ILogger? logger = null)
: base(settings, httpClient, logger)
{
}

public override string Name => "Imagen";

public override AiCapabilities Capabilities => AiCapabilities.ImageGeneration;

public override async Task<AiResponse> GenerateTextAsync(
    AiRequest request,
    CancellationToken cancellationToken = default)
{
    return await Task.FromResult(AiResponse.Fail(
        "Imagen is an image generation engine, not a text generation engine.",
        Name,
        ""));
}

public override async Task<AiImageResponse> GenerateImageAsync(
    AiImageRequest request,
    CancellationToken cancellationToken = default)
{
    // An explicit request model wins over the configured one; the "models/" prefix is stripped
    // because the endpoint below already ends in the models path, so "models/imagen-x" would
    // otherwise produce ".../models/models/imagen-x".
    string model = !string.IsNullOrWhiteSpace(request.Model) ? request.Model : Settings.GetEffectiveModel();
    model = model.Trim();
    if (model.StartsWith("models/", StringComparison.OrdinalIgnoreCase))
        model = model[7..];

    AiKeyInfo? keyInfo = Settings.SelectKey(false);
    if (keyInfo is null || string.IsNullOrWhiteSpace(keyInfo.Key))
    {
        return AiImageResponse.Fail("No valid API key found for Imagen.", Name, model);
    }

    // The model name alone decides the API shape: names starting with "gemini" use generateContent
    // with an image response modality, everything else uses the Imagen predict body.
    bool isGeminiImageModel = model.StartsWith("gemini", StringComparison.OrdinalIgnoreCase);
    string baseUrl = Settings.EndpointUrl?.TrimEnd('/') ?? "https://generativelanguage.googleapis.com/v1beta/models";
    string endpoint = $"{baseUrl}/{model}:{(isGeminiImageModel ? "generateContent" : "predict")}?key={keyInfo.Key}";

    Dictionary<string, object> requestBody;
	// Reference images are only sent through the Gemini parts list, so an Imagen model with one
	// fails before any request is made rather than silently dropping the image.
	if (request.ReferenceImage is { Length: > 0 } && !isGeminiImageModel)
	{
		return AiImageResponse.Fail(
			"The selected Imagen model does not support reference images. Select a Gemini image model to generate a pose-matched character template.",
			Name,
			model);
	}
	if (!isGeminiImageModel)
	{
		requestBody = new Dictionary<string, object>
		{
			["instances"] = new[] { new { prompt = request.Prompt } },
			["parameters"] = CreateImagenParameters(request)
		};
	}
	else
	{
		requestBody = new Dictionary<string, object>
		{
			["contents"] = new[]
			{
				new Dictionary<string, object>
				{
					["parts"] = CreateParts(request)
				}
			},
			["generationConfig"] = new Dictionary<string, object>
			{
				["responseModalities"] = new[] { "IMAGE" },
				["imageConfig"] = CreateImageConfig(request)
			}
		};
	}

    string jsonPayload = JSonHelper.SaveAsJson(requestBody, JSonHelper.Settings);
    using var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

    try
    {
        using HttpResponseMessage response = await HttpClient.PostAsync(endpoint, content, cancellationToken);
        string responseJson = await response.Content.ReadAsStringAsync(cancellationToken);

        if (response.IsSuccessStatusCode)
        {
            // Usage is recorded only on a successful status, so failed calls never count against a
            // key.
            keyInfo.UsageCount++;
            keyInfo.LastUsedUtc = DateTime.UtcNow;

            var generatedImages = new List<byte[]>();
            var savedPaths = new List<string>();
            var root = JsonNode.Parse(responseJson);

			var predictions = root?["predictions"]?.AsArray();
			var candidates = root?["candidates"]?.AsArray();

			// Both reply shapes are read regardless of which endpoint was called; images from
			// Gemini candidates come first, then Imagen predictions.
			if (candidates is not null)
			{
				int partIndex = 0;
				foreach (var part in candidates.SelectMany(candidate =>
					candidate?["content"]?["parts"]?.AsArray() ?? []))
				{
					// Both camelCase and snake_case field names are accepted for the inline image
					// payload.
					JsonNode? inlineData = part?["inlineData"] ?? part?["inline_data"];
					string? data = inlineData?["data"]?.ToString();
					if (string.IsNullOrWhiteSpace(data))
						continue;

					// Malformed base64 throws FormatException here, which the general catch turns
					// into a failure response.
					byte[] imageData = Convert.FromBase64String(data);
					generatedImages.Add(imageData);
					savedPaths.Add(await SaveScratchFileAsync(
						$"imagen_{Guid.NewGuid():N}_{partIndex}.png",
						imageData,
						"Generated image",
						cancellationToken));
					// The index advances only for parts that carried image data, so file suffixes
					// stay contiguous; the GUID keeps names unique across calls.
					partIndex++;
				}
			}

			if (predictions is not null)
			{
				int predictionIndex = 0;
				foreach (var prediction in predictions)
				{
					string? data = prediction?["bytesBase64Encoded"]?.ToString();
					if (string.IsNullOrWhiteSpace(data))
						continue;

					byte[] imageData = Convert.FromBase64String(data);
					generatedImages.Add(imageData);
					savedPaths.Add(await SaveScratchFileAsync(
						$"imagen_{Guid.NewGuid():N}_{predictionIndex}.png",
						imageData,
						"Generated Imagen image",
						cancellationToken));
					predictionIndex++;
				}
			}

			// A success status with no images is treated as a refusal: the prompt block reason and
			// each candidate's finish reason and safety ratings are joined with " | " into the
			// failure message.
			if (generatedImages.Count == 0)
			{
				var diagnostics = new List<string>();
				string? blockReason = root?["promptFeedback"]?["blockReason"]?.ToString();
				if (!string.IsNullOrWhiteSpace(blockReason))
					diagnostics.Add($"prompt block reason: {blockReason}");

				IEnumerable<string>? candidateDiagnostics =
				    root?["candidates"]?.AsArray()
				        .Select(candidate => candidate is null
				            ? null
				            : new
				            {
				                FinishReason = candidate["finishReason"]?.ToString(),
				                SafetyRatings = candidate["safetyRatings"]?.ToJsonString()
				            })
				        .Where(candidate => candidate is not null)
				        .Select(candidate => $"finish reason: {candidate!.FinishReason ?? "unknown"}; " +
				            $"safety ratings: {candidate.SafetyRatings ?? "not provided"}");
				if (candidateDiagnostics is not null)
					diagnostics.AddRange(candidateDiagnostics);
				// Guarantees the message never ends with an empty diagnostic list.
				if (diagnostics.Count == 0)
					diagnostics.Add("The provider returned no image payload or filtering diagnostics.");

				return AiImageResponse.Fail(
					$"Imagen returned no image data. {string.Join(" | ", diagnostics)}",
					Name,
					model);
			}

            return AiImageResponse.Success(generatedImages, Name, model, savedPaths);
        }
        else
        {
            return AiImageResponse.Fail($"Imagen API error ({response.StatusCode}): {responseJson}", Name, model);
        }
    }
    catch (OperationCanceledException)
    {
        throw;
    }
    catch (Exception ex)
    {
        return AiImageResponse.Fail($"Imagen exception: {ex.Message}", Name, model);
    }
}

/// <summary>
/// The prompt text is always the first part; the reference image, when present, follows it and is
/// always labelled as PNG.
/// </summary>
private static List<object> CreateParts(AiImageRequest request)
{
    var parts = new List<object> { new Dictionary<string, object> { ["text"] = request.Prompt } };
    if (request.ReferenceImage is { Length: > 0 } referenceImage)
    {
        parts.Add(new Dictionary<string, object>
        {
            ["inline_data"] = new Dictionary<string, string>
            {
                ["mime_type"] = "image/png",
                ["data"] = Convert.ToBase64String(referenceImage)
            }
        });
    }
    return parts;
}

private static Dictionary<string, object> CreateImagenParameters(AiImageRequest request)
{
    var parameters = new Dictionary<string, object>
    {
        ["sampleCount"] = request.NumberOfImages,
        ["aspectRatio"] = GetAspectRatio(request.Width, request.Height),
        ["outputOptions"] = new { mimeType = "image/png" }
    };
    // The size is sent only when given, leaving the provider default otherwise.
    if (!string.IsNullOrWhiteSpace(request.ImageSize))
        parameters["sampleImageSize"] = request.ImageSize;
    return parameters;
}

private static Dictionary<string, string> CreateImageConfig(AiImageRequest request)
{
    var config = new Dictionary<string, string>
    {
        ["aspectRatio"] = GetAspectRatio(request.Width, request.Height)
    };
    if (!string.IsNullOrWhiteSpace(request.ImageSize))
        config["imageSize"] = request.ImageSize;
    return config;
}

/// <summary>
/// Maps width/height to the nearest supported ratio by thresholds; e.g. 1024x768 gives 1.33, so
/// "4:3", and 768x1024 gives 0.75, so "3:4". A zero height yields infinity or NaN; NaN fails every
/// test and returns "1:1".
/// </summary>
private static string GetAspectRatio(int width, int height)
{
    double ratio = width / (double)height;
    if (ratio >= 1.7) return "16:9";
    if (ratio >= 1.2) return "4:3";
    if (ratio <= 0.6) return "9:16";
    if (ratio <= 0.8) return "3:4";
    return "1:1";
}
}
