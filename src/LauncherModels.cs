namespace Prilebex.Launcher.Bridge;

/// <summary>
/// Single source of truth for every value that can ever change the launcher's identity
/// or its network target. All are read from environment variables at process start.
/// </summary>
public static class LauncherConstants
{
    /// <summary>
    /// The pattern rejects both an unset variable and an empty one, so exporting an empty value
    /// still yields the default.
    /// </summary>
    public static readonly string ProjectName = Environment.GetEnvironmentVariable("PRILEBEX_PROJECT_NAME") is { Length: > 0 } project
        ? project
        : "prilebex";

    /// <summary>Base URL of the backend.</summary>
    public static readonly string BackendHost = Environment.GetEnvironmentVariable("PRILEBEX_BACKEND_HOST") is { Length: > 0 } backend
        ? backend
        : "https://prilebex.example";

    /// <summary>
    /// An unset, unparsable or out-of-range value (0, negative, 65536 or more) falls back to 56973,
    /// so the port is always a valid TCP port.
    /// </summary>
    public static readonly int BridgePort = int.TryParse(Environment.GetEnvironmentVariable("PRILEBEX_BRIDGE_PORT"), out var port) && port is > 0 and < 65536
        ? port
        : 56973;

    /// <summary>
    /// Loopback only, so the bridge is reached from this machine; the port is fixed once at start.
    /// </summary>
    public static string BridgeUrl => $"http://127.0.0.1:{BridgePort}";
}

public sealed record LauncherSettings(int GameWidth, int GameHeight, bool FullScreen, bool DynamicRam, int RamMb, string InstallationDirectory, string Language, bool AutoConnect = true);
public sealed record LoginRequest(string Login, string Password, string TwoFactorCode);
public sealed record TokenLoginRequest(string AccessToken);
public sealed record LauncherSession(string AccessToken, DateTime SavedAt, string? Name = null, string? Uuid = null);
public sealed record LaunchRequest(string ProfileName, LauncherSettings Settings, bool RepairOnly = false);
public sealed record ToggleModRequest(string ProfileName, string Name, bool Enabled);
