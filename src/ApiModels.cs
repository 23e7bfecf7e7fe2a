namespace Prilebex.Launcher.Bridge.Models;

public sealed record ProfileDto(string Name, string? GameVersion, string? Description);

public sealed record ProfileInfoDto(
    string? GameVersion,
    string? ModLoaderType,
    string? ForgeVersion,
    string? LaunchVersion,
    int RecommendedRam,
    string? JvmArguments,
    string? GameArguments,
    List<FileDto>? Files,
    List<ServerDto>? Servers,
    List<string>? WhiteListFiles,
    List<string>? WhiteListFolders);

public sealed record SignInUser(string? Login, string? UserUuid, string AccessToken);

/// <summary>Ok false with RequiresTwoFactor means the account waits for its second-step code.</summary>
public sealed record SignInResult(bool Ok, string Message, bool RequiresTwoFactor, SignInUser? User);

public sealed record TokenInfo(string? Name, string? Uuid, string? AccessToken);

public sealed record HeartbeatResult(bool Ok, bool Banned, string? Reason);

/// <summary>SkinUrl may be a path on the backend host or an absolute address.</summary>
public sealed record AccountSummary(string? Username, long BalanceKopecks, double BalanceRubles, string? SkinUrl);
