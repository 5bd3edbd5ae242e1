namespace Galvaza.Shared.AI.Tools;

/// <summary>
/// Handler that the host application hands to <see cref="Services.AiManager"/> for callbacks to
/// the user.
/// </summary>
public interface IUserCallbackHandler
{
}
