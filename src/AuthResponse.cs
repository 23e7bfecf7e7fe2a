/*
 * Positional record holding an outcome flag, a two-factor flag, a message, and an optional user
 * and details.
 */
namespace Prilebex.Launcher.Bridge;    

public sealed record AuthResponse(
    bool Ok,
    bool RequiresTwoFactor,
    string Message,
    LauncherUserDto? User,
    IEnumerable<string>? Details);
