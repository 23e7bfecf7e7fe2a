namespace Prilebex.Launcher.Bridge;

/// <summary>
/// One parsed HTTP request; Headers is the case-insensitive map that Program.ReadRequest builds.
/// </summary>
public sealed record MiniRequest(
    string Method,
    string Path,
    string Body,
    IReadOnlyDictionary<string, string> Headers);
