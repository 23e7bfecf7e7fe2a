namespace Prilebex.Launcher.Bridge;

/// <summary>
/// One file of a profile's manifest; Directory is its path relative to the game folder and an
/// empty Url means the file is fetched from the backend by its SHA-1.
/// </summary>
public sealed record FileDto(
    string? Directory,
    string Hash,
    long Size,
    bool IsOptional,
    bool IsMod,
    string? Url,
    string? Title,
    string? Description);
