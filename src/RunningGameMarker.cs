namespace Prilebex.Launcher.Bridge;

/// <summary>
/// Written when a game starts, so a restarted bridge can find the game again by its PID and start time.
/// </summary>
public sealed record RunningGameMarker(int Pid, long StartTimeUtcTicks, string ProfileName);
