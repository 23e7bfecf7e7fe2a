/*
 * Drives full launch jobs through a signed-in bridge process against the shared backend, checking
 * progress by polling /api/progress and the log through /api/logs. SignedIn rewrites the Demo
 * profile's JVM arguments in backend.json before signing in. Those arguments set how many seconds
 * the game runs and which exit code it gives, which is how each test picks a clean exit, a
 * failure, or a long run to stop or adopt. The assertions then look at the game folder the bridge
 * fills under its storage, at servers.dat and options.txt, and at the running-game.json marker.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Prilebex.Launcher.Bridge.Tests;

/// <summary>Launching the example profile, whose game is the stand-in that java runs from source.</summary>
[Collection("backend")]
public class LaunchJobsTests(BackendFixture backend)
{
    private Task<BridgeProcess> SignedIn(string jvmArguments, string? home = null)
    {
        // Edit always starts from the example backend.json, so only this one change is in effect.
        // The backend is shared across the collection, so every test here sets the arguments it
        // needs.
        backend.Edit(data => BackendFixture.Profile(data, "Demo")["jvmArguments"] = jvmArguments);
        return backend.SignIn(home);
    }

    private static async Task Launch(BridgeProcess bridge, bool repairOnly = false)
    {
        JsonNode answer = await bridge.Post("/api/launch", new { profileName = "Demo", repairOnly });
        // If ok is false, the test fails with the whole answer as its message.
        Assert.True((bool)answer["ok"]!, answer.ToJsonString());
    }

    private static bool Is(JsonNode progress, string stage) => (string)progress["stage"]! == stage;

    private string BackendFile(string relative) => Path.Combine(backend.Data, "profiles", "Demo", relative);

    // servers.dat as the game keeps it: a root compound with the list "servers" of server compounds.
    private static byte[] ServersDat(params string[] entries) =>
        Encoding.Latin1.GetBytes($"\n\0\0\t\0\u0007servers\n\0\0\0{(char)entries.Length}{string.Concat(entries)}\0");

    /// <summary>
    /// The entry expected from the Demo profile, with a name and an ip only.
    /// </summary>
    private const string ProfileServer = "\b\0\u0004name\0\u000dPrilebex Demo\b\0\u0002ip\0\u0009localhost\0";

    /// <summary>
    /// An entry the user added, with an extra acceptTextures byte tag. The launch must keep it byte
    /// for byte, after the profile's own entry.
    /// </summary>
    private const string OwnServer = "\b\0\u0004name\0\u0002Me\b\0\u0002ip\0\u0008own.host\u0001\0\u000eacceptTextures\u0001\0";

    [Fact]
    public async Task Launch_syncs_the_files_writes_servers_and_branding_and_runs_the_game()
    {
        // Three seconds is long enough to observe the running stage before the game exits on its
        // own.
        using var bridge = await SignedIn("-Dstandin.seconds=3");
        string game = bridge.GameDir("Demo");
        string servers = Path.Combine(game, "servers.dat");
        Directory.CreateDirectory(game);
        // servers.dat is seeded with only the user's server before the first launch.
        File.WriteAllBytes(servers, ServersDat(OwnServer));

        await Launch(bridge);
        await bridge.WaitProgress(p => Is(p, "running"));
        // The waits come in order: running first, then idle with the finished message once the
        // game has exited.
        await bridge.WaitProgress(p => Is(p, "idle") && (string)p["message"]! == "Готов");

        Assert.Equal(File.ReadAllText(BackendFile("mods/required-mod.jar")), File.ReadAllText(Path.Combine(game, "mods", "required-mod.jar")));
        // The profile's server is placed ahead of the user's entry, and the user's entry survives
        // unchanged.
        Assert.Equal(ServersDat(ProfileServer, OwnServer), File.ReadAllBytes(servers));
        Assert.True(File.Exists(Path.Combine(game, "resourcepacks", "prilebex-branding.zip")));
        // options.txt did not exist before the launch, so resourcePacks holds the branding pack
        // alone.
        Assert.Contains("resourcePacks:[\"file/prilebex-branding.zip\"]", File.ReadAllLines(Path.Combine(game, "options.txt")));
        // The logged command line must carry the signed-in user's name and the profile's server.
        string log = string.Join("\n", (await bridge.Get("/api/logs"))["lines"]!.AsArray().Select(l => (string)l!));
        Assert.Contains("--username demo", log);
        Assert.Contains("--server localhost", log);

        // A second launch fetches only what changed on the backend.
        string optional = Path.Combine(game, "mods", "optional-mod.jar");
        // The optional mod's write time is kept to show that the second launch leaves unchanged
        // files alone.
        DateTime untouched = File.GetLastWriteTimeUtc(optional);
        // Appending two characters changes the backend copy's size and hash, so the second launch
        // has to fetch it again.
        File.AppendAllText(BackendFile("mods/required-mod.jar"), "v2");
        try
        {
            await Launch(bridge);
            await bridge.WaitProgress(p => Is(p, "running"));
            // A late install report must not take the progress back to loading while the game runs.
            await Task.Delay(500);
            JsonNode running = await bridge.Get("/api/progress");
            Assert.True(Is(running, "running") && !(bool)running["isLaunching"]!, running.ToJsonString());
            await bridge.WaitProgress(p => Is(p, "idle") && (string)p["message"]! == "Готов");
            Assert.EndsWith("v2", File.ReadAllText(Path.Combine(game, "mods", "required-mod.jar")));
            Assert.Equal(ServersDat(ProfileServer, OwnServer), File.ReadAllBytes(servers));
            Assert.Equal(untouched, File.GetLastWriteTimeUtc(optional));
        }
        finally
        {
            // Dropping the last two characters removes the "v2" added above, so the other tests
            // sharing the fixture see the original file.
            File.WriteAllText(BackendFile("mods/required-mod.jar"), File.ReadAllText(BackendFile("mods/required-mod.jar"))[..^2]);
        }
    }

    [Fact]
    public async Task A_game_that_exits_non_zero_ends_in_error_with_its_code()
    {
        // Zero seconds and exit code 3 make the game end at once with code 3, and the error
        // message must carry that code.
        using var bridge = await SignedIn("-Dstandin.seconds=0 -Dstandin.exit=3");

        await Launch(bridge);

        await bridge.WaitProgress(p => Is(p, "error"));
        Assert.Contains("код 3", (string)(await bridge.Get("/api/progress"))["message"]!);
    }

    [Fact]
    public async Task Repair_restores_a_changed_file_and_starts_no_game()
    {
        using var bridge = await SignedIn("");
        await Launch(bridge, repairOnly: true);
        // The repaired stage with isLaunching false marks a finished repair.
        await bridge.WaitProgress(p => Is(p, "repaired") && !(bool)p["isLaunching"]!);
        string mod = Path.Combine(bridge.GameDir("Demo"), "mods", "required-mod.jar");
        // Same size and time as before, so only hashing again finds the change.
        DateTime time = File.GetLastWriteTimeUtc(mod);
        File.WriteAllText(mod, new string('x', (int)new FileInfo(mod).Length));
        File.SetLastWriteTimeUtc(mod, time);

        await Launch(bridge, repairOnly: true);

        await bridge.WaitProgress(p => Is(p, "repaired") && !(bool)p["isLaunching"]!);
        Assert.Equal(File.ReadAllText(BackendFile("mods/required-mod.jar")), File.ReadAllText(mod));
        // An empty log shows that repairOnly started no game.
        Assert.Empty((await bridge.Get("/api/logs"))["lines"]!.AsArray());
    }

    [Fact]
    public async Task A_partial_download_is_resumed_with_a_range_request()
    {
        using var bridge = await SignedIn("");
        string game = Path.GetFullPath(bridge.GameDir("Demo"));
        byte[] content = File.ReadAllBytes(BackendFile("mods/required-mod.jar"));
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(content));
        // The partial path is derived from the game root, the target and the expected hash.
        // Seeding it with the first 30 bytes lets the bridge resume from byte 30.
        string partial = VerifiedFileDownloader.PartialPath(game, Path.Combine(game, "mods", "required-mod.jar"), hash);
        Directory.CreateDirectory(Path.GetDirectoryName(partial)!);
        File.WriteAllBytes(partial, content[..30]);

        await Launch(bridge, repairOnly: true);

        await bridge.WaitProgress(p => Is(p, "repaired"));
        JsonNode progress = await bridge.Get("/api/progress");
        // resumedBytes counts the 30 seeded bytes, so only the rest of the profile should count as
        // network bytes.
        Assert.Equal(30, (long)progress["resumedBytes"]!);
        // Every file of the profile came over the network but the 30 bytes the partial held.
        long profileBytes = Directory.GetFiles(BackendFile(""), "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
        Assert.Equal(profileBytes - 30, (long)progress["networkBytes"]!);
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(game, "mods", "required-mod.jar")));
    }

    [Fact]
    public async Task Stop_ends_the_running_game()
    {
        // Sixty seconds keeps the game alive well past the stop call, so its exit can only come
        // from the stop.
        using var bridge = await SignedIn("-Dstandin.seconds=60");
        await Launch(bridge);
        await bridge.WaitProgress(p => Is(p, "running"));
        // The marker in the bridge's storage records the game's process id, which the test opens
        // to watch that process end.
        var marker = JsonNode.Parse(File.ReadAllText(Path.Combine(bridge.Storage, "running-game.json")))!;
        using Process game = Process.GetProcessById((int)marker["pid"]!);

        Assert.True((bool)(await bridge.Post("/api/launch/stop", new { }))["ok"]!);

        await bridge.WaitProgress(p => Is(p, "idle") && !(bool)p["isRunning"]!);
        // The wait is bounded at 10 000 ms; a false result would mean the game outlived the stop.
        Assert.True(game.WaitForExit(10_000));
    }

    [Fact]
    public async Task Events_stream_progress_and_state()
    {
        using var bridge = await SignedIn("");
        // ResponseHeadersRead returns once the headers arrive. The open event stream can then be
        // read line by line instead of being buffered to an end that does not come.
        using var response = await bridge.Http.GetAsync("/api/events", HttpCompletionOption.ResponseHeadersRead);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());

        var events = new List<string>();
        // Only "event: " lines are counted, and other lines are skipped. The loop ends after two
        // names or at the end of the stream.
        while (events.Count < 2 && await reader.ReadLineAsync() is { } line)
            if (line.StartsWith("event: ")) events.Add(line["event: ".Length..]);

        // The stream must open with a progress event followed by a state event.
        Assert.Equal(["progress", "state"], events);
    }

    [Fact]
    public async Task A_restarted_bridge_adopts_the_running_game_until_it_exits()
    {
        string home = Paths.NewTemp();
        // Disposing the first bridge kills only its own process, not its process tree, so the
        // six-second game keeps running.
        using (var first = await SignedIn("-Dstandin.seconds=6", home))
        {
            await Launch(first);
            await first.WaitProgress(p => Is(p, "running"));
        }

        // The new bridge shares the home folder, so it finds the running-game.json marker and
        // reports isRunning without launching anything.
        using var restarted = new BridgeProcess(backend.Url, home);
        JsonNode progress = await restarted.Get("/api/progress");
        Assert.True((bool)progress["isRunning"]!);
        await restarted.WaitProgress(p => Is(p, "idle") && !(bool)p["isRunning"]!);
        // Once the adopted game exits, the marker must be removed.
        Assert.False(File.Exists(Path.Combine(restarted.Storage, "running-game.json")));
    }

    [Fact]
    public async Task A_loader_profile_launches_the_loader_version_it_ships()
    {
        const string loader = "1.20.1-forge-47.2.0";
        string versions = Path.Combine(backend.Data, "profiles", "Loader", "versions", loader);
        Directory.CreateDirectory(versions);
        File.Copy(BackendFile("versions/1.20.1/StandInGame.java"), Path.Combine(versions, "StandInGame.java"), true);
        // The $$ raw string makes single braces literal JSON. mainClass points at the source file
        // copied into the version folder.
        File.WriteAllText(Path.Combine(versions, loader + ".json"), $$"""{"id":"{{loader}}","mainClass":"versions/{{loader}}/StandInGame.java"}""");
        backend.Edit(data =>
        {
            // The Demo profile is cloned through a JSON round trip, so the changes below leave
            // Demo itself intact.
            var profile = JsonNode.Parse(BackendFixture.Profile(data, "Demo").ToJsonString())!;
            profile["name"] = "Loader";
            profile["modLoaderType"] = "Forge";
            profile["forgeVersion"] = "47.2.0";
            profile["launchVersion"] = loader;
            profile["jvmArguments"] = "-Dstandin.seconds=0";
            data["profiles"]!.AsArray().Add(profile);
        });
        using var bridge = await backend.SignIn();

        Assert.True((bool)(await bridge.Post("/api/launch", new { profileName = "Loader" }))["ok"]!);

        await bridge.WaitProgress(p => Is(p, "idle") && (string)p["message"]! == "Готов");
        // The first log line carries the launch command, which must name the loader version id.
        Assert.Contains($"--version {loader}", (string)(await bridge.Get("/api/logs"))["lines"]![0]!);
    }
}
