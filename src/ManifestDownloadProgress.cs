namespace Prilebex.Launcher.Bridge;

/// <summary>
/// One report of GameLauncher.DownloadManifestAsync; DownloadedBytes counts useful bytes of the
/// files being fetched, NetworkBytes what came over the wire and ResumedBytes what partials held.
/// </summary>
public sealed record ManifestDownloadProgress(
    string Stage,
    int DoneFiles,
    int TotalFiles,
    long DownloadedBytes,
    long TotalBytes,
    int ReusedFiles,
    int DownloadFiles,
    string Message,
    long NetworkBytes,
    long ResumedBytes);
