/*
 * User record whose name, id, token and texture fields may be null, while ExpiredDate may not.
 */
namespace Prilebex.Launcher.Bridge;    

public sealed record LauncherUserDto(
    string? Name,
    string? Uuid,
    string? AccessToken,
    bool IsAuth,
    bool Has2Fa,
    DateTime ExpiredDate,
    string? TextureUrl
);
