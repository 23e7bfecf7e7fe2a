/*
 * Immutable record of four strings, compared by value like any record.
 */
namespace Prilebex.Launcher.Bridge;    

public sealed record BridgeHealth(
    string Status,
    string Host,
    string Project,
    string InstallationDirectory);
