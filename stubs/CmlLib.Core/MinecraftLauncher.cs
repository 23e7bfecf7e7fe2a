// Stand-in for the CmlLib.Core library (not served by NuGet here), written from the bridge's calls
// in GameLauncher. The game's servers can't be reached, so it downloads nothing: a version is
// installed when versions/<id>/<id>.json exists under the game folder, and the process it builds
// runs that JSON's mainClass with the machine's java.
using System.Diagnostics;
using System.Text.Json;
using CmlLib.Core.Installers;
using CmlLib.Core.ProcessBuilder;

namespace CmlLib.Core;

public sealed class MinecraftPath
{
    public MinecraftPath(string basePath) => BasePath = Path.GetFullPath(basePath);

    internal string BasePath { get; }

    internal string VersionJson(string id) => Path.Combine(BasePath, "versions", id, id + ".json");
}

/// <summary>A version read from its JSON file: what the stand-in needs to start it.</summary>
public sealed record MinecraftVersion(string Id, string MainClass);

public sealed record ByteProgress(long ProgressedBytes, long TotalBytes);

public sealed class MinecraftLauncher
{
    private readonly MinecraftPath _path;

    public MinecraftLauncher(MinecraftPath path) => _path = path;

    public Task InstallAsync(string version, IProgress<InstallerProgressChangedEventArgs>? fileProgress,
        IProgress<ByteProgress>? byteProgress, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var json = new FileInfo(_path.VersionJson(version));
        // CmlLib downloads a missing version here. This stub throws instead.
        if (!json.Exists)
            throw new InvalidOperationException($"Version {version} is not installed: {json.FullName} is missing.");
        fileProgress?.Report(new InstallerProgressChangedEventArgs(version, 1, 1));
        byteProgress?.Report(new ByteProgress(json.Length, json.Length));
        return Task.CompletedTask;
    }

    public async Task<MinecraftVersion> GetVersionAsync(string version, CancellationToken ct = default)
    {
        await using FileStream stream = File.OpenRead(_path.VersionJson(version));
        using JsonDocument json = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        string mainClass = json.RootElement.TryGetProperty("mainClass", out var value) ? value.GetString() ?? "" : "";
        if (mainClass.Length == 0)
            throw new InvalidDataException($"Version {version} names no mainClass.");
        return new MinecraftVersion(version, mainClass);
    }

    /// <summary>
    /// The version is ignored here. CmlLib resolves the Java runtime the version asks for.
    /// </summary>
    public string GetJavaPath(MinecraftVersion version) => GetDefaultJavaPath();

    /// <summary>JAVA_HOME's java, else the first java on PATH, else the bare name.</summary>
    public string GetDefaultJavaPath()
    {
        string name = OperatingSystem.IsWindows() ? "java.exe" : "java";
        var folders = new List<string>();
        if (Environment.GetEnvironmentVariable("JAVA_HOME") is { Length: > 0 } home)
            folders.Add(Path.Combine(home, "bin"));
        folders.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        return folders.Select(folder => Path.Combine(folder, name)).FirstOrDefault(File.Exists) ?? name;
    }

    public async Task<Process> InstallAndBuildProcessAsync(string version, MLaunchOption option,
        IProgress<InstallerProgressChangedEventArgs>? fileProgress, IProgress<ByteProgress>? byteProgress,
        CancellationToken ct = default)
    {
        await InstallAsync(version, fileProgress, byteProgress, ct);
        MinecraftVersion info = await GetVersionAsync(version, ct);

        var start = new ProcessStartInfo
        {
            FileName = GetJavaPath(info),
            WorkingDirectory = _path.BasePath,
            UseShellExecute = false,
        };
        var args = start.ArgumentList;
        args.Add($"-Xmx{option.MaximumRamMb}m");
        foreach (MArgument argument in option.ExtraJvmArguments)
            args.Add(argument.Value);
        args.Add("-cp");
        args.Add(string.Join(Path.PathSeparator, ClassPath(version)));
        args.Add(info.MainClass);

        var session = option.Session ?? Auth.MSession.CreateOfflineSession("Player");
        args.Add("--username"); args.Add(session.Username);
        args.Add("--uuid"); args.Add(session.UUID);
        args.Add("--accessToken"); args.Add(session.AccessToken);
        args.Add("--version"); args.Add(version);
        args.Add("--gameDir"); args.Add(_path.BasePath);
        if (option.FullScreen)
        {
            args.Add("--fullscreen");
        }
        else
        {
            args.Add("--width"); args.Add(option.ScreenWidth.ToString());
            args.Add("--height"); args.Add(option.ScreenHeight.ToString());
        }
        if (!string.IsNullOrWhiteSpace(option.ServerIp))
        {
            args.Add("--server"); args.Add(option.ServerIp);
            args.Add("--port"); args.Add(option.ServerPort.ToString());
        }
        foreach (MArgument argument in option.ExtraGameArguments)
            args.Add(argument.Value);

        return new Process { StartInfo = start };
    }

    /// <summary>
    /// CmlLib takes the libraries the version JSON lists. This stub puts every jar under libraries
    /// on the classpath.
    /// </summary>
    private IEnumerable<string> ClassPath(string version)
    {
        yield return Path.Combine(_path.BasePath, "versions", version, version + ".jar");
        string libraries = Path.Combine(_path.BasePath, "libraries");
        if (!Directory.Exists(libraries)) yield break;
        foreach (string jar in Directory.EnumerateFiles(libraries, "*.jar", SearchOption.AllDirectories).Order())
            yield return jar;
    }
}
