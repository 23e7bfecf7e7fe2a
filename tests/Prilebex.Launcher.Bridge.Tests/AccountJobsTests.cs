using System.Text.Json.Nodes;
using Xunit;

namespace Prilebex.Launcher.Bridge.Tests;

/// <summary>The jobs that talk to the backend's stand-in: sign-in, session, profiles, account, mods, ban.</summary>
[Collection("backend")]
public class AccountJobsTests(BackendFixture backend)
{
    /// <summary>
    /// Every test in the "backend" collection shares one fixture and xUnit runs them one after
    /// another, so data edited by an earlier test stays in place unless edited again.
    /// </summary>
    private Task<BridgeProcess> SignedIn(string? home = null)
    {
        backend.Edit(_ => { });
        return backend.SignIn(home);
    }

    [Fact]
    public async Task Sign_in_checks_the_password_and_the_second_step_and_saves_the_session()
    {
        backend.Edit(_ => { });
        string home = Paths.NewTemp();
        using (var bridge = new BridgeProcess(backend.Url, home))
        {
            // The refusal text is compared word for word, so rewording the bridge's message breaks
            // these tests.
            JsonNode wrong = await bridge.Post("/api/auth/login", new { login = "demo", password = "nope", twoFactorCode = "" });
            Assert.False((bool)wrong["ok"]!);
            Assert.Equal("Неверный логин или пароль", (string)wrong["message"]!);

            // A right password on an account with a second step gives requiresTwoFactor and no
            // session yet. The same call with the code completes the sign-in.
            JsonNode first = await bridge.Post("/api/auth/login", new { login = "secure", password = "secure123", twoFactorCode = "" });
            Assert.True((bool)first["requiresTwoFactor"]!);
            JsonNode second = await bridge.Post("/api/auth/login", new { login = "secure", password = "secure123", twoFactorCode = "424242" });
            Assert.True((bool)second["ok"]!);
            Assert.Equal("secure", (string)second["user"]!["name"]!);
        }

        // A new process over the same home can only know the user from what sign-in saved to disk.
        using var restarted = new BridgeProcess(backend.Url, home);
        Assert.Equal("secure", (string)(await restarted.Get("/api/state"))["user"]!["name"]!);
    }

    [Fact]
    public async Task Sign_in_by_token_takes_a_live_token_and_refuses_a_made_up_one()
    {
        string token;
        // The first bridge is disposed before its token is used, so the token outlives the process
        // that got it.
        using (var signedIn = await SignedIn())
            token = (string)(await signedIn.Get("/api/state"))["user"]!["accessToken"]!;
        using var bridge = new BridgeProcess(backend.Url);

        // A made-up token gets its own message, not the wrong-password one.
        JsonNode madeUp = await bridge.Post("/api/auth/token", new { accessToken = "made-up" });
        Assert.False((bool)madeUp["ok"]!);
        Assert.Equal("Сессия недействительна", (string)madeUp["message"]!);
        JsonNode live = await bridge.Post("/api/auth/token", new { accessToken = token });
        Assert.True((bool)live["ok"]!);
        Assert.Equal("demo", (string)live["user"]!["name"]!);
    }

    [Fact]
    public async Task Sign_out_erases_the_session_for_the_next_start()
    {
        string home = Paths.NewTemp();
        using (var bridge = await SignedIn(home: home))
        {
            Assert.True((bool)(await bridge.Post("/api/auth/logout", new { }))["ok"]!);
            // Logout deletes session.json at once, not only when the process ends.
            Assert.False(File.Exists(Path.Combine(bridge.Storage, "session.json")));
        }
        using var restarted = new BridgeProcess(backend.Url, home);
        Assert.Null((await restarted.Get("/api/state"))["user"]);
    }

    [Fact]
    public async Task State_tells_whether_the_backend_answers()
    {
        using var online = await SignedIn();
        // Nothing listens on a port that was just found free, so this bridge has an unreachable
        // backend.
        using var offline = new BridgeProcess($"http://127.0.0.1:{Paths.FreePort()}");

        await online.Get("/api/state");
        // The online flag may not be settled on the first request, so this polls until it turns
        // false.
        await Paths.Eventually(async () => (bool)(await offline.Get("/api/state"))["backendOnline"]! == false);
        JsonNode state = await online.Get("/api/state");
        Assert.True((bool)state["backendOnline"]!);
        Assert.Equal(backend.Url, (string)state["host"]!);
        Assert.Equal("demo", (string)state["user"]!["name"]!);
    }

    [Fact]
    public async Task Profiles_are_the_backends_and_need_a_sign_in()
    {
        using var bridge = await SignedIn();
        Assert.Equal("Demo", (string)(await bridge.Get("/api/profiles"))["data"]![0]!["name"]!);

        // After logout, profiles are refused even though the same process fetched them a moment
        // ago.
        await bridge.Post("/api/auth/logout", new { });
        JsonNode signedOut = await bridge.Get("/api/profiles");
        Assert.False((bool)signedOut["ok"]!);
        Assert.Equal("Нужно войти в аккаунт", (string)signedOut["message"]!);
    }

    [Fact]
    public async Task Account_summary_gives_the_balance_and_an_absolute_skin_address()
    {
        using var bridge = await SignedIn();

        JsonNode summary = await bridge.Get("/api/account/summary");

        Assert.Equal("demo", (string)summary["username"]!);
        // The balance comes in kopecks and is divided by 100: 12345 kopecks are 123.45 roubles.
        Assert.Equal(12345, (long)summary["balanceKopecks"]!);
        Assert.Equal(123.45, (double)summary["balanceRubles"]!);
        // The backend's skin path is prefixed with backend.Url to make an absolute address.
        Assert.Equal(backend.Url + "/skins/demo.png", (string)summary["skinUrl"]!);
    }

    [Fact]
    public async Task Own_skin_is_the_address_or_ok_false_without_one()
    {
        using (var bridge = await SignedIn())
        {
            JsonNode skin = await bridge.Get("/api/textures/demo");
            Assert.True((bool)skin["ok"]!);
            Assert.Equal(backend.Url + "/skins/demo.png", (string)skin["skinUrl"]!);
        }
        // An empty skin string counts as no skin. This test signs in through backend.SignIn rather
        // than SignedIn, which makes its own Edit call first.
        backend.Edit(data => BackendFixture.User(data, "demo")["skin"] = "");
        using var noSkin = await backend.SignIn();
        Assert.False((bool)(await noSkin.Get("/api/textures/demo"))["ok"]!);
    }

    [Fact]
    public async Task Optional_mods_are_listed_and_toggled_by_renaming()
    {
        using var bridge = await SignedIn();
        string mod = Path.Combine(bridge.GameDir("Demo"), "mods", "optional-mod.jar");

        JsonNode listed = (await bridge.Get("/api/mods/Demo"))["data"]![0]!;
        Assert.Equal("optional-mod", (string)listed["name"]!);
        Assert.Equal("Миникарта", (string)listed["title"]!);
        Assert.True((bool)listed["enabled"]!);

        // The toggle renames the file, so it must exist on disk first. The listing above reported
        // it enabled before the file existed.
        Directory.CreateDirectory(Path.GetDirectoryName(mod)!);
        File.WriteAllText(mod, "mod");
        Assert.True((bool)(await bridge.Post("/api/mods/toggle", new { profileName = "Demo", name = "optional-mod", enabled = false }))["ok"]!);
        // Disabling appends ".disabled" to the file name and enabling removes it; only one of the
        // two names exists at a time.
        Assert.True(File.Exists(mod + ".disabled") && !File.Exists(mod));
        Assert.False((bool)(await bridge.Get("/api/mods/Demo"))["data"]![0]!["enabled"]!);

        await bridge.Post("/api/mods/toggle", new { profileName = "Demo", name = "optional-mod", enabled = true });
        Assert.True(File.Exists(mod) && !File.Exists(mod + ".disabled"));
    }

    [Fact]
    public async Task A_ban_refuses_the_launch_and_shows_its_reason_once()
    {
        using var bridge = await SignedIn();
        // The ban is set after sign-in, so the launch is the first call to meet it.
        backend.Edit(data => { BackendFixture.User(data, "demo")["banned"] = true; BackendFixture.User(data, "demo")["banReason"] = "Нарушение правил"; });

        JsonNode launch = await bridge.Post("/api/launch", new { profileName = "Demo" });

        Assert.False((bool)launch["ok"]!);
        Assert.Equal("Нарушение правил", (string)launch["message"]!);
        // The first state after the ban carries the reason and no user. The next one has an empty
        // message, so the reason is shown once.
        JsonNode state = await bridge.Get("/api/state");
        Assert.Equal("Нарушение правил", (string)state["message"]!);
        Assert.Null(state["user"]);
        Assert.Equal("", (string)(await bridge.Get("/api/state"))["message"]!);
    }

    [Fact]
    public async Task The_heartbeat_signs_a_banned_user_out()
    {
        using var bridge = await SignedIn();
        backend.Edit(data => BackendFixture.User(data, "demo")["banned"] = true);

        // The first heartbeat goes out 15 seconds after the start.
        await Paths.Eventually(async () => (string?)(await bridge.Get("/api/state"))["message"] == "Доступ заблокирован", 40);
        Assert.Null((await bridge.Get("/api/state"))["user"]);
        // A sign-out by the heartbeat also deletes the saved session.
        Assert.False(File.Exists(Path.Combine(bridge.Storage, "session.json")));
    }

    /// <summary>
    /// Writes session.json where a bridge started with this home keeps its storage, so that bridge
    /// starts with this session.
    /// </summary>
    private static string SavedSession(string token)
    {
        string home = Paths.NewTemp();
        string storage = Path.Combine(home, ".config", "prilebex");
        Directory.CreateDirectory(storage);
        File.WriteAllText(Path.Combine(storage, "session.json"), $$"""{"accessToken":"{{token}}","savedAt":"2026-01-01T00:00:00Z","name":"ghost"}""");
        return home;
    }

    [Fact]
    public async Task A_saved_session_is_erased_when_rejected_and_kept_when_the_backend_is_away()
    {
        backend.Edit(_ => { });
        using (var rejected = new BridgeProcess(backend.Url, SavedSession("unknown-token")))
        {
            // The backend is reachable and rejects the token, so the bridge treats the user as
            // signed out and erases the file.
            Assert.Equal("Нужно войти в аккаунт", (string)(await rejected.Get("/api/profiles"))["message"]!);
            Assert.False(File.Exists(Path.Combine(rejected.Storage, "session.json")));
        }

        // With the backend unreachable the token cannot be judged, so the session is kept and the
        // user name is read from the file.
        using var offline = new BridgeProcess($"http://127.0.0.1:{Paths.FreePort()}", SavedSession("kept-token"));
        JsonNode profiles = await offline.Get("/api/profiles");
        // Only asserts that the refusal is not the sign-in one; the exact offline message is not
        // pinned.
        Assert.NotEqual("Нужно войти в аккаунт", (string)profiles["message"]!);
        Assert.Equal("ghost", (string)(await offline.Get("/api/state"))["user"]!["name"]!);
        Assert.True(File.Exists(Path.Combine(offline.Storage, "session.json")));
    }

    [Fact]
    public async Task An_unknown_profile_is_not_found()
    {
        using var bridge = await SignedIn();
        Assert.Equal("Профиль не найден", (string)(await bridge.Post("/api/launch", new { profileName = "Missing" }))["message"]!);
    }
}
