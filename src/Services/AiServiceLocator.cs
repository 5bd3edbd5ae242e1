using Microsoft.Extensions.Logging;
using Serilog.Extensions.Logging;

namespace Galvaza.Shared.AI.Services;

/// <summary>
/// Creates the library's loggers when no dependency injection container supplies them.
/// </summary>
public static class AiServiceLocator
{
    /// <summary>
    /// Creates a Serilog-backed logger whose category is <typeparamref name="T"/>.
    /// </summary>
    public static ILogger<T> CreateLogger<T>() => new SerilogLoggerFactory().CreateLogger<T>();
}
