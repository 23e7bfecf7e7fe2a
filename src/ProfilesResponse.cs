/*
 * Response record whose Data is typed as object, so it can hold any payload or null.
 */
namespace Prilebex.Launcher.Bridge;    

public sealed record ProfilesResponse(
    bool Ok,
    object? Data,
    string? Message);
