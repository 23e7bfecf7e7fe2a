/*
 * Immutable description of one mod entry, with an enabled flag and a local path.
 */
namespace Prilebex.Launcher.Bridge;    

public sealed record LauncherModDto(
    string Name, 
    string FileName, 
    string Title, 
    string Description,
    string Type,
    bool Enabled, 
    string LocalPath
);
