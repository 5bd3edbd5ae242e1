// The library's short example: asks one engine, named by the caller, through AiManager.
// dotnet run --project example -- <settings.json> <engine> "<prompt>"
using Galvaza.Shared.AI.Models;
using Galvaza.Shared.AI.Services;
using Galvaza.Shared.AI.Settings;

var manager = new AiManager(AiSettings.Load(args[0]));
var engineName = args[1];

if (manager.GetEngine(engineName) is { } engine && engine.Capabilities.HasFlag(AiCapabilities.ImageGeneration))
{
    var images = await manager.GenerateImageAsync(new AiImageRequest { Prompt = args[2] }, engineName);
    Console.WriteLine(images.IsSuccess
        ? $"{images.EngineName} ({images.ModelUsed}): {string.Join(", ", images.SavedPaths)}"
        : $"{images.EngineName} failed: {images.ErrorMessage}");
    return;
}

var reply = await manager.GenerateTextAsync(new AiRequest { Prompt = args[2] }, engineName, restrictToPreferredEngine: true);
Console.WriteLine(reply.IsSuccess
    ? $"{reply.EngineName} ({reply.ModelUsed}): {reply.Content}"
    : $"{reply.EngineName} failed: {reply.ErrorMessage}");
