/*
 * Snapshot record pairing settings with an optional user; callers may omit Message and get its
 * default.
 */
namespace Prilebex.Launcher.Bridge;    

public sealed record BridgeState(
    string Host,
    string Project,
    bool BackendOnline,
    LauncherSettings Settings,
    LauncherUserDto? User,
    string Message = "");
