// Stand-in for the real backend, a sign-in and distribution service that can't be had here. It serves
// the /api/v1 routes that the bridge's PrilebexApiClient calls, from a data folder (--data): backend.json
// with the users and profiles, and profiles/<name>/ with each profile's files. Both are read on each
// request, so an edit shows at once. Tokens are handed out at sign-in and kept in memory until the
// stand-in stops.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string dataDir = Path.GetFullPath(app.Configuration["data"] ?? "data");
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var tokens = new ConcurrentDictionary<string, string>();

BackendData Data() => JsonSerializer.Deserialize<BackendData>(File.ReadAllText(Path.Combine(dataDir, "backend.json")), json)
    ?? new BackendData([], []);

User? Find(string? login) => Data().Users.FirstOrDefault(u => string.Equals(u.Login, login, StringComparison.OrdinalIgnoreCase));

// The user a request's bearer token was handed to, or null for a missing or unknown token.
User? Caller(HttpRequest request)
{
    string header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && tokens.TryGetValue(header["Bearer ".Length..].Trim(), out var login) ? Find(login) : null;
}

string ProfileDir(string name) => Path.Combine(dataDir, "profiles", name);

IEnumerable<string> FilesOf(string dir) =>
    Directory.Exists(dir) ? Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Order() : [];

string Sha1(string path)
{
    using var stream = File.OpenRead(path);
    return Convert.ToHexString(SHA1.HashData(stream)).ToLowerInvariant();
}

var api = app.MapGroup("/api/v1");

api.MapGet("/health", () => Results.Ok(new { status = "ok" }));

api.MapPost("/auth/signin", (SignInRequest body) =>
{
    var user = Find(body.Login);
    if (user == null || user.Password != body.Password)
        return Results.Json(new { message = "Неверный логин или пароль", requiresTwoFactor = false }, statusCode: 401);
    if (!string.IsNullOrEmpty(user.TwoFactorCode))
    {
        if (string.IsNullOrWhiteSpace(body.TwoFactorCode))
            return Results.Json(new { message = "Введите код подтверждения", requiresTwoFactor = true }, statusCode: 401);
        if (body.TwoFactorCode.Trim() != user.TwoFactorCode)
            return Results.Json(new { message = "Неверный код подтверждения", requiresTwoFactor = false }, statusCode: 401);
    }
    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    tokens[token] = user.Login;
    return Results.Ok(new { message = "Вход выполнен", user = new { login = user.Login, userUuid = user.Uuid, accessToken = token } });
});

api.MapPost("/auth/token", (TokenRequest body) =>
    tokens.TryGetValue(body.AccessToken ?? "", out var login) && Find(login) is { } user
        ? Results.Ok(new { name = user.Login, uuid = user.Uuid, accessToken = body.AccessToken })
        : Results.Json(new { message = "Сессия недействительна" }, statusCode: 401));

api.MapPost("/heartbeat", (HttpRequest request) =>
    Caller(request) is { } user
        ? Results.Ok(new { ok = true, banned = user.Banned, reason = user.BanReason })
        : Results.Unauthorized());

api.MapGet("/profiles", (HttpRequest request) =>
    Caller(request) == null
        ? Results.Unauthorized()
        : Results.Ok(Data().Profiles.Select(p => new { name = p.Name, gameVersion = p.GameVersion, description = p.Description })));

api.MapGet("/profiles/{name}", (string name, HttpRequest request) =>
{
    if (Caller(request) == null) return Results.Unauthorized();
    var profile = Data().Profiles.FirstOrDefault(p => p.Name == name);
    if (profile == null) return Results.NotFound();
    string dir = ProfileDir(profile.Name);
    var files = FilesOf(dir).Select(path =>
    {
        string relative = Path.GetRelativePath(dir, path).Replace('\\', '/');
        var optional = profile.OptionalMods?.GetValueOrDefault(relative);
        return new
        {
            directory = relative,
            hash = Sha1(path),
            size = new FileInfo(path).Length,
            isOptional = optional != null,
            isMod = relative.StartsWith("mods/"),
            url = "",
            title = optional?.Title,
            description = optional?.Description,
        };
    });
    return Results.Ok(new
    {
        profile.GameVersion, profile.ModLoaderType, profile.ForgeVersion, profile.LaunchVersion, profile.RecommendedRam,
        profile.JvmArguments, profile.GameArguments, files, profile.Servers, profile.WhiteListFiles, profile.WhiteListFolders,
    });
});

api.MapGet("/account/summary", (HttpRequest request) =>
    Caller(request) is { } user
        ? Results.Ok(new { username = user.Login, balanceKopecks = user.BalanceKopecks, balanceRubles = user.BalanceKopecks / 100.0, skinUrl = user.Skin ?? "" })
        : Results.Unauthorized());

api.MapGet("/account/skin", (HttpRequest request) =>
{
    if (Caller(request) is not { } user) return Results.Unauthorized();
    if (string.IsNullOrWhiteSpace(user.Skin)) return Results.NotFound();
    string url = user.Skin.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? user.Skin : $"{request.Scheme}://{request.Host}{user.Skin}";
    return Results.Ok(new { url });
});

// Any profile's file with this SHA-1; the file result answers Range requests with 206.
api.MapGet("/file/{sha1}", (string sha1) =>
{
    string? path = FilesOf(Path.Combine(dataDir, "profiles")).FirstOrDefault(p => Sha1(p).Equals(sha1, StringComparison.OrdinalIgnoreCase));
    return path == null ? Results.NotFound() : Results.File(path, "application/octet-stream", enableRangeProcessing: true);
});

app.Run();

record SignInRequest(string? Login, string? Password, string? Hwid, string? TwoFactorCode);
record TokenRequest(string? AccessToken);
record OptionalMod(string? Title, string? Description);
record Server(string? Name, string Ip, int Port, bool IsDefault);
record User(string Login, string Password, string Uuid, string? TwoFactorCode, bool Banned, string? BanReason, long BalanceKopecks, string? Skin);
record Profile(string Name, string? Description, string? GameVersion, string? ModLoaderType, string? ForgeVersion, string? LaunchVersion,
    int RecommendedRam, string? JvmArguments, string? GameArguments, List<Server>? Servers, List<string>? WhiteListFiles,
    List<string>? WhiteListFolders, Dictionary<string, OptionalMod>? OptionalMods);
record BackendData(List<User> Users, List<Profile> Profiles);
