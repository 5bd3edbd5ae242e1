// Stand-in for the AI providers' HTTP APIs, which can't be reached here: OpenAI-compatible chat
// completions, Anthropic messages, Gemini generateContent, Imagen predict, Ollama chat and Cohere v2
// chat. It is not a model: every answer is computed from the request it is sent.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ProviderStub;

/// <summary>
/// Builds the stand-in server. Each POST is answered by the path's ending, whatever its prefix.
/// </summary>
public static class StubServer
{
    /// <summary>
    /// Creates the server. <c>--keys a,b</c> limits the accepted keys; without it every non-blank
    /// key is accepted.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var keys = (app.Configuration["keys"] ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet();

        // Matching is by the ending of the path only, so any prefix works and one server fits
        // every engine's base URL; the real services each serve fixed routes.
        app.MapPost("/{**path}", async (HttpContext context) =>
        {
            var path = context.Request.Path.Value ?? string.Empty;
            var body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject ?? [];
            var isGoogle = path.EndsWith(":generateContent") || path.EndsWith(":predict");
            var key = ReadKey(context.Request);
            // Without --keys any non-blank key is accepted, unlike the real providers, which
            // accept only keys they issued; /api/chat skips the check, as a local Ollama server
            // needs no key.
            if (!path.EndsWith("/api/chat") && (string.IsNullOrWhiteSpace(key) || (keys.Count > 0 && !keys.Contains(key))))
            {
                return isGoogle
                    ? Reply(new JsonObject { ["error"] = new JsonObject { ["code"] = 400, ["message"] = "API key not valid.", ["status"] = "INVALID_ARGUMENT", ["details"] = new JsonArray(new JsonObject { ["reason"] = "API_KEY_INVALID" }) } }, 400)
                    : Reply(new JsonObject { ["error"] = new JsonObject { ["type"] = "authentication_error", ["message"] = "Invalid API key." } }, 401);
            }

            JsonNode? reply = path switch
            {
                _ when path.EndsWith("/chat/completions") => OpenAi(body),
                _ when path.EndsWith("/messages") => Anthropic(body),
                _ when path.EndsWith(":generateContent") => Gemini(path[(path.LastIndexOf('/') + 1)..path.LastIndexOf(':')], body),
                _ when path.EndsWith(":predict") => Imagen(body),
                _ when path.EndsWith("/api/chat") => Ollama(body),
                _ when path.EndsWith("/chat") => Cohere(body),
                _ => null
            };
            return reply is null ? Results.NotFound() : Reply(reply, 200);
        });
        return app;
    }

    /// <summary>
    /// What a request asks, read from any of the wire formats.
    /// </summary>
    private sealed class Ask
    {
        public string Model = string.Empty;
        public string Prompt = string.Empty;
        public readonly List<byte[]> Images = [];
        public string? ToolResult;
        public JsonNode? Tool;
        public bool Json;
    }

    private static JsonNode OpenAi(JsonObject body)
    {
        var ask = new Ask { Model = Str(body["model"]), Json = Str(body["response_format"]?["type"]) == "json_object", Tool = body["tools"]?[0]?["function"] };
        foreach (var entry in Items(body["messages"]))
        {
            if (Str(entry?["role"]) == "tool")
            {
                ask.ToolResult = Str(entry?["content"]);
            }
            else if (Str(entry?["role"]) == "user")
            {
                Read(entry?["content"], ask);
            }
        }

        var message = new JsonObject { ["role"] = "assistant", ["content"] = null };
        var arguments = ToolArguments(ask);
        if (arguments is null)
        {
            message["content"] = Text(ask);
        }
        else
        {
            message["tool_calls"] = new JsonArray(new JsonObject
            {
                ["id"] = "call_" + Guid.NewGuid().ToString("N"),
                ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = Str(ask.Tool?["name"]), ["arguments"] = arguments.ToJsonString() }
            });
        }

        return new JsonObject
        {
            ["object"] = "chat.completion",
            ["model"] = ask.Model,
            ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = arguments is null ? "stop" : "tool_calls" })
        };
    }

    private static JsonNode Anthropic(JsonObject body)
    {
        var ask = ReadUserMessages(body, new Ask { Model = Str(body["model"]) });
        return new JsonObject
        {
            ["type"] = "message",
            ["role"] = "assistant",
            ["model"] = ask.Model,
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = Text(ask) }),
            ["stop_reason"] = "end_turn"
        };
    }

    private static JsonNode Gemini(string model, JsonObject body)
    {
        var config = body["generationConfig"];
        var ask = new Ask { Model = model, Json = Str(config?["responseMimeType"]) == "application/json", Tool = body["tools"]?[0]?["functionDeclarations"]?[0] };
        foreach (var content in Items(body["contents"]).Where(content => Str(content?["role"]) != "model"))
        {
            Read(content?["parts"], ask);
            foreach (var response in Items(content?["parts"]).Where(item => item?["functionResponse"] is not null))
            {
                ask.ToolResult = Str(response?["functionResponse"]?["response"]?["result"]);
            }
        }

        JsonObject part;
        var arguments = ToolArguments(ask);
        if (Items(config?["responseModalities"]).Any(modality => Str(modality) == "IMAGE"))
        {
            part = new JsonObject { ["inlineData"] = new JsonObject { ["mimeType"] = "image/png", ["data"] = Png(Str(config?["imageConfig"]?["aspectRatio"]), ask) } };
        }
        else if (arguments is not null)
        {
            part = new JsonObject { ["functionCall"] = new JsonObject { ["name"] = Str(ask.Tool?["name"]), ["args"] = arguments } };
        }
        else
        {
            part = new JsonObject { ["text"] = Text(ask) };
        }

        return new JsonObject
        {
            ["candidates"] = new JsonArray(new JsonObject
            {
                ["content"] = new JsonObject { ["role"] = "model", ["parts"] = new JsonArray(part) },
                ["finishReason"] = "STOP"
            })
        };
    }

    private static JsonNode Imagen(JsonObject body)
    {
        var ask = new Ask { Prompt = Str(body["instances"]?[0]?["prompt"]) };
        // This Imagen route returns sampleCount copies of one image rather than distinct images.
        var count = (int?)body["parameters"]?["sampleCount"] ?? 1;
        var image = Png(Str(body["parameters"]?["aspectRatio"]), ask);
        return new JsonObject
        {
            ["predictions"] = new JsonArray(Enumerable.Range(0, count)
                .Select(_ => (JsonNode)new JsonObject { ["bytesBase64Encoded"] = image, ["mimeType"] = "image/png" })
                .ToArray())
        };
    }

    private static JsonNode Ollama(JsonObject body)
    {
        var ask = ReadUserMessages(body, new Ask { Model = Str(body["model"]), Json = Str(body["format"]) == "json" });
        return new JsonObject
        {
            ["model"] = ask.Model,
            ["created_at"] = DateTime.UtcNow.ToString("O"),
            ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = Text(ask) },
            ["done"] = true
        };
    }

    private static JsonNode Cohere(JsonObject body)
    {
        var ask = ReadUserMessages(body, new Ask { Model = Str(body["model"]) });
        return new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = Text(ask) }) },
            ["finish_reason"] = "COMPLETE"
        };
    }

    /// <summary>
    /// Reads the user messages of a body whose messages carry role and content, and Ollama's
    /// images.
    /// </summary>
    private static Ask ReadUserMessages(JsonObject body, Ask ask)
    {
        foreach (var message in Items(body["messages"]).Where(message => Str(message?["role"]) == "user"))
        {
            Read(message?["content"], ask);
            ask.Images.AddRange(Items(message?["images"]).Select(image => Convert.FromBase64String(Str(image))));
        }

        return ask;
    }

    /// <summary>
    /// Takes a message's text as the prompt and collects its images: a plain string, or parts
    /// with text, data URIs, base64 sources or inline data.
    /// </summary>
    private static void Read(JsonNode? content, Ask ask)
    {
        if (content is JsonValue)
        {
            ask.Prompt = Str(content);
            return;
        }

        var text = new StringBuilder();
        foreach (var part in Items(content))
        {
            text.Append(Str(part?["text"]));
            var data = Str(part?["image_url"]?["url"] ?? part?["source"]?["data"] ?? part?["inlineData"]?["data"] ?? part?["inline_data"]?["data"]);
            if (data.StartsWith("data:"))
            {
                data = data[(data.IndexOf(',') + 1)..];
            }

            if (data.Length > 0 && !data.StartsWith("http"))
            {
                ask.Images.Add(Convert.FromBase64String(data));
            }
        }

        if (text.Length > 0)
        {
            ask.Prompt = text.ToString();
        }
    }

    /// <summary>
    /// The arguments of a call of the offered tool, each parameter given the prompt; null once a
    /// tool result is in the conversation or when no tool is offered.
    /// </summary>
    private static JsonObject? ToolArguments(Ask ask)
    {
        // A real model decides whether to call a tool, but the stub always calls the first offered
        // tool until a tool result arrives, passing the prompt for every parameter.
        if (ask.Tool is null || ask.ToolResult is not null)
        {
            return null;
        }

        var arguments = new JsonObject();
        foreach (var (name, _) in ask.Tool["parameters"]?["properties"] as JsonObject ?? [])
        {
            arguments[name] = ask.Prompt;
        }

        return arguments;
    }

    private static string Text(Ask ask)
    {
        if (ask.Json)
        {
            // JSON mode returns the outermost brace span of the prompt when it parses as an
            // object, else {"text": prompt}; real models write their own JSON.
            var start = ask.Prompt.IndexOf('{');
            var end = ask.Prompt.LastIndexOf('}');
            try
            {
                if (start >= 0 && end > start && JsonNode.Parse(ask.Prompt[start..(end + 1)]) is JsonObject written)
                {
                    return written.ToJsonString();
                }
            }
            catch (System.Text.Json.JsonException)
            {
            }

            return new JsonObject { ["text"] = ask.Prompt }.ToJsonString();
        }

        // Text replies echo the prompt behind the model name, with notes on images and tool
        // results, rather than generated text.
        var text = $"[{ask.Model}] {ask.Prompt}";
        if (ask.Images.Count > 0)
        {
            text += $" ({ask.Images.Count} image(s), {ask.Images.Sum(image => image.Length)} bytes)";
        }

        if (ask.ToolResult is not null)
        {
            text += $" (tool result: {ask.ToolResult})";
        }

        return text;
    }

    /// <summary>
    /// A base64 PNG of the aspect ratio ("16:9"; 1:1 when blank), its longer side 128 pixels,
    /// filled with a colour derived from the prompt and the reference images.
    /// </summary>
    private static string Png(string aspectRatio, Ask ask)
    {
        // The picture is one flat colour hashed from the prompt and images, its longer side 128
        // pixels, e.g. "16:9" gives 128 by 72; real image models draw the prompt.
        var ratio = aspectRatio.Split(':');
        var (across, down) = ratio.Length == 2 ? (double.Parse(ratio[0]), double.Parse(ratio[1])) : (1d, 1d);
        var width = (int)(128 * across / Math.Max(across, down));
        var height = (int)(128 * down / Math.Max(across, down));
        var colour = SHA256.HashData(ask.Images.Aggregate(Encoding.UTF8.GetBytes(ask.Prompt), (all, image) => [.. all, .. image]));

        var rows = new byte[height * (1 + (3 * width))];
        for (var index = 0; index < rows.Length; index++)
        {
            var column = index % (1 + (3 * width));
            rows[index] = column == 0 ? (byte)0 : colour[(column - 1) % 3];
        }

        using var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(rows);
        }

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        header[9] = 2;

        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        WriteChunk(png, "IHDR", header);
        WriteChunk(png, "IDAT", compressed.ToArray());
        WriteChunk(png, "IEND", []);
        return Convert.ToBase64String(png.ToArray());
    }

    private static void WriteChunk(Stream png, string type, byte[] data)
    {
        byte[] typed = [.. Encoding.ASCII.GetBytes(type), .. data];
        var crc = 0xFFFFFFFFu;
        foreach (var value in typed)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
        }

        var number = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(typed);
        BinaryPrimitives.WriteUInt32BigEndian(number, ~crc);
        png.Write(number);
    }

    private static string? ReadKey(HttpRequest request)
    {
        var authorization = request.Headers.Authorization.ToString();
        if (authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return authorization["Bearer ".Length..].Trim();
        }

        return request.Headers["x-api-key"].FirstOrDefault() ?? request.Query["key"].FirstOrDefault();
    }

    private static IResult Reply(JsonNode reply, int statusCode) =>
        Results.Content(reply.ToJsonString(), "application/json", Encoding.UTF8, statusCode);

    private static IEnumerable<JsonNode?> Items(JsonNode? node) => node as JsonArray ?? [];

    private static string Str(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : node?.ToJsonString() ?? string.Empty;
}
