/*
 * Declares immutable positional records that describe bridge results. Every record except the
 * progress snapshot carries an Ok flag. The progress snapshot's trailing members default to
 * "idle", zero or empty, so a constructor call may omit them.
 */
namespace Prilebex.Launcher.Bridge;

public sealed record TextureResponse(bool Ok, string SkinUrl, object? Data = null);
public sealed record AccountSummaryResponse(bool Ok, string Username, long BalanceKopecks = 0, double BalanceRubles = 0, string? SkinUrl = null);
public sealed record LaunchResponse(bool Ok, string Message);
public sealed record GameLogsResponse(bool Ok, IReadOnlyList<string> Lines, bool IsRunning);
public sealed record LauncherProgress(
    bool IsRunning,
    bool IsLaunching,
    int Percent,
    int LoadedFiles,
    int MaxFiles,
    long DownloadedBytes,
    string Message,
    string Stage = "idle",
    long TotalBytes = 0,
    string ErrorFile = "",
    long StartedAtUtcMs = 0,
    int ReusedFiles = 0,
    int DownloadFiles = 0,
    long NetworkBytes = 0,
    long ResumedBytes = 0);
