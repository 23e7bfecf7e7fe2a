/*
 * Shared helpers run the bridge and the backend as separate dotnet processes on free loopback
 * ports. Paths finds the repository folder by its stubs folder, makes temp folders, and through
 * StartDotnet launches a process and blocks until its health address answers. BridgeProcess gives
 * each bridge its own home, port and nonce through environment variables, plus a client that
 * already carries the bearer token. BackendFixture copies the example data and is shared by every
 * class in the "backend" collection, with Edit rewriting backend.json from the first copy. Both
 * types kill their processes when disposed.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Prilebex.Launcher.Bridge.Tests;

internal static class Paths
{
    public static string Root { get; } = FindRoot();

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return dir.FullName;
    }

    public static string NewTemp()
    {
        // Each call names a new folder by a GUID, so tests running in parallel get separate
        // folders.
        string path = Path.Combine(Path.GetTempPath(), "prilebex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static int FreePort()
    {
        // Port 0 lets the system choose a port; the listener stops at once, and only the number is
        // kept for a process started next.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static void CopyDirectory(string from, string to)
    {
        foreach (string file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            // Relative paths are kept, so the tree under from is rebuilt under to, overwriting any
            // files already there.
            string target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }

    /// <summary>Starts dotnet with the arguments, drains its output, and waits until the address answers.</summary>
    public static Process StartDotnet(string healthUrl, int seconds, IReadOnlyDictionary<string, string> environment, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        foreach (var (name, value) in environment) start.Environment[name] = value;
        Process process = Process.Start(start)!;
        // Reading both streams asynchronously keeps a full pipe buffer from blocking the child
        // process.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        using var http = new HttpClient();
        Eventually(async () =>
        {
            // A refused connection counts as not up yet, and any other exception ends the wait.
            try { return (await http.GetAsync(healthUrl)).IsSuccessStatusCode; }
            catch (HttpRequestException) { return false; }
        }, seconds).GetAwaiter().GetResult();
        return process;
    }

    public static async Task Eventually(Func<Task<bool>> condition, int seconds = 30)
    {
        var clock = Stopwatch.StartNew();
        while (!await condition())
        {
            // The time is checked only after a false result, so a condition that is true at once
            // passes at once; otherwise it is polled every 200 ms.
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "condition not met in time");
            await Task.Delay(200);
        }
    }
}

/// <summary>The bridge as a user starts it: its own process, with its own storage folder.</summary>
public sealed class BridgeProcess : IDisposable
{
    /// <summary>
    /// The bridge gets this value through PRILEBEX_BRIDGE_NONCE, and the client below sends it as
    /// its bearer token.
    /// </summary>
    public const string Nonce = "test-nonce";
    private readonly Process _process;
    private readonly HttpClient _http;

    public BridgeProcess(string backendHost, string? home = null)
    {
        // Passing an existing home lets a second bridge reuse the first one's storage, as the
        // restart tests do.
        Home = home ?? Paths.NewTemp();
        int port = Paths.FreePort();
        var environment = new Dictionary<string, string>
        {
            ["HOME"] = Home,
            ["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config"),
            ["PRILEBEX_BACKEND_HOST"] = backendHost,
            ["PRILEBEX_BRIDGE_PORT"] = port.ToString(),
            ["PRILEBEX_BRIDGE_NONCE"] = Nonce,
            // One thread pool worker, as on a busy machine: CmlLib's Progress<T> reports then
            // run after the launch has gone on, which the launch test needs to see a late one.
            ["DOTNET_PROCESSOR_COUNT"] = "1",
        };
        _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        _http.DefaultRequestHeaders.Authorization = new("Bearer", Nonce);
        _process = Paths.StartDotnet($"{_http.BaseAddress}health", 30, environment,
            Path.Combine(AppContext.BaseDirectory, "Prilebex.Launcher.Bridge.dll"));
    }

    public string Home { get; }

    public string Storage => Path.Combine(Home, ".config", "prilebex");

    public string GameDir(string profile) => Path.Combine(Storage, "game data", profile);

    public HttpClient Http => _http;

    public async Task<JsonNode> Get(string path) => await Read(await _http.GetAsync(path));

    public async Task<JsonNode> Post(string path, object body) => await Read(await _http.PostAsync(path, Body(body)));

    // The bridge reads a body by its Content-Length, so the JSON goes out whole, not chunked.
    public static StringContent Body(object body) => new(JsonSerializer.Serialize(body, Json.Camel));

    private static async Task<JsonNode> Read(HttpResponseMessage response) =>
        JsonNode.Parse(await response.Content.ReadAsStringAsync())!;

    /// <summary>
    /// Polls progress every 200 ms until the condition holds, failing after 60 seconds by default.
    /// </summary>
    public Task WaitProgress(Func<JsonNode, bool> condition, int seconds = 60) =>
        Paths.Eventually(async () => condition(await Get("/api/progress")), seconds);

    public void Dispose()
    {
        // An InvalidOperationException from Kill or WaitForExit is ignored, so the client is still
        // disposed.
        try { _process.Kill(); _process.WaitForExit(); } catch (InvalidOperationException) { }
        _http.Dispose();
    }
}

/// <summary>The backend's stand-in on a free loopback port, with a copy of the example data.</summary>
public sealed class BackendFixture : IDisposable
{
    private readonly Process _process;

    public BackendFixture()
    {
        Data = Paths.NewTemp();
        Paths.CopyDirectory(Path.Combine(Paths.Root, "stubs", "backend", "example"), Data);
        Url = $"http://127.0.0.1:{Paths.FreePort()}";
        // dotnet run builds the backend project before starting it, so the health wait allows 180
        // seconds. --urls and --data point it at the chosen port and the copied data.
        _process = Paths.StartDotnet(Url + "/api/v1/health", 180, new Dictionary<string, string>(),
            "run", "--project", Path.Combine(Paths.Root, "stubs", "backend"), "--", "--urls", Url, "--data", Data);
        // Read only after the backend answers, and kept as the base that every Edit starts from.
        Original = File.ReadAllText(DataFile);
    }

    public string Data { get; }

    public string Url { get; }

    private string DataFile => Path.Combine(Data, "backend.json");

    private string Original { get; }

    /// <summary>Starts from the example's backend.json and applies the change to it.</summary>
    public void Edit(Action<JsonNode> change)
    {
        // Each edit starts from Original, so earlier edits are replaced rather than stacked.
        JsonNode data = JsonNode.Parse(Original)!;
        change(data);
        File.WriteAllText(DataFile, data.ToJsonString());
    }

    /// <summary>A bridge of its own, with the example's user signed in.</summary>
    public async Task<BridgeProcess> SignIn(string? home = null)
    {
        var bridge = new BridgeProcess(Url, home);
        // The example user's credentials from the copied data, with an empty two-factor code.
        JsonNode answer = await bridge.Post("/api/auth/login", new { login = "demo", password = "demo123", twoFactorCode = "" });
        Assert.True((bool)answer["ok"]!, answer.ToJsonString());
        return bridge;
    }

    public static JsonNode User(JsonNode data, string login) => data["users"]!.AsArray().First(u => (string)u!["login"]! == login)!;

    public static JsonNode Profile(JsonNode data, string name) => data["profiles"]!.AsArray().First(p => (string)p!["name"]! == name)!;

    public void Dispose()
    {
        // The whole process tree is killed, because dotnet run starts the backend as a child
        // process.
        try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
    }
}

/// <summary>
/// Every class marked [Collection("backend")] shares one BackendFixture, and xUnit does not run
/// those classes in parallel with each other.
/// </summary>
[CollectionDefinition("backend")]
public sealed class BackendCollection : ICollectionFixture<BackendFixture>
{
}

internal static class Json
{
    /// <summary>
    /// camelCase names match the bridge's JSON and are used both to send bodies and to read
    /// settings back.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Camel = new() { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase };
}
