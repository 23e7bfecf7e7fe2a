using System.Text.Json;

namespace Prilebex.Launcher.Bridge;

/// <summary>
/// Settings, the session and the running-game marker as JSON files in the launcher's folder
/// (ApplicationData/ProjectName unless another folder is given).
/// </summary>
public sealed class LauncherStorage
{
    /// <summary>
    /// Web defaults read property names case-insensitively and write them in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _directory;

    public LauncherStorage(string? directory = null)
    {
        _directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            LauncherConstants.ProjectName);
    }

    private string SettingsPath => Path.Combine(_directory, "settings.json");
    private string SessionPath => Path.Combine(_directory, "session.json");
    private string MarkerPath => Path.Combine(_directory, "running-game.json");

    /// <summary>
    /// These defaults apply when settings.json is missing or unreadable. Nothing is written until
    /// SaveSettingsAsync is called.
    /// </summary>
    public async Task<LauncherSettings> GetSettingsAsync() =>
        await ReadAsync<LauncherSettings>(SettingsPath)
        ?? new LauncherSettings(1280, 720, false, true, 2048, _directory, "ru");

    public async Task<LauncherSettings> SaveSettingsAsync(LauncherSettings settings)
    {
        await WriteAsync(SettingsPath, settings);
        return settings;
    }

    public Task<LauncherSession?> GetSessionAsync() => ReadAsync<LauncherSession>(SessionPath);

    public Task SaveSessionAsync(LauncherSession session) => WriteAsync(SessionPath, session);

    /// <summary>
    /// File.Delete does not throw for a missing file whose folder exists, so clearing twice does no
    /// harm.
    /// </summary>
    public void ClearSession() => File.Delete(SessionPath);

    public RunningGameMarker? GetRunningGameMarker() => ReadAsync<RunningGameMarker>(MarkerPath).GetAwaiter().GetResult();

    public void SaveRunningGameMarker(RunningGameMarker marker) => WriteAsync(MarkerPath, marker).GetAwaiter().GetResult();

    public void ClearRunningGameMarker() => File.Delete(MarkerPath);

    // A missing or unreadable file reads as nothing saved.
    private static async Task<T?> ReadAsync<T>(string path) where T : class
    {
        try
        {
            await using FileStream stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<T>(stream, Json);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private async Task WriteAsync<T>(string path, T value)
    {
        // The folder is created only on the first write, so reads before any save find no file and
        // return null.
        Directory.CreateDirectory(_directory);
        // A file cut short by an interrupted write fails to parse, and ReadAsync then treats it as
        // nothing saved.
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(value, Json));
    }
}
