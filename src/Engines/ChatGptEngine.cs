namespace Galvaza.Shared.AI.Engines;

using Settings;

/// <summary>
/// AI Engine implementation for the OpenAI ChatGPT chat completions API.
/// </summary>
public sealed class ChatGptEngine : OpenAiCompatibleEngine
{
	/// <summary>
	/// Initializes a new instance of the <see cref="ChatGptEngine" /> class.
	/// </summary>
	/// <param name="settings">The engine settings.</param>
	/// <param name="httpClient">Optional shared HTTP client.</param>
	/// <param name="logger">Optional logger.</param>
	public ChatGptEngine(AiEngineSettings settings, HttpClient? httpClient = null, global::Microsoft.Extensions.Logging.ILogger? logger = null) : base(settings, httpClient, logger)
	{
	}

	/// <inheritdoc/>
	public override string Name => "ChatGPT";
}
