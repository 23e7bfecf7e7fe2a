namespace Prilebex.Launcher.Bridge;

/// <summary>
/// A server of a profile; a Port of 0 means the game's default.
/// </summary>
public sealed record ServerDto(
    string? Name,
    string Ip,
    int Port,
    bool IsDefault);
