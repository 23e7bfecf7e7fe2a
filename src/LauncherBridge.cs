/*
 * Connects a UI layer to local storage, a backend API client and a game launcher, and keeps one
 * shared picture of the session, the settings and the launch progress. Sign-in stores a BridgeUser
 * and saves it as a session. Later calls restore that session lazily: once from storage alone,
 * then once by checking the token with the backend. LaunchAsync claims the launch and prepares it
 * in the foreground, then syncs files, builds the process and waits for the game on a background
 * task. Every progress change goes through UpdateProgress into one record guarded by _sync, tagged
 * with the launch's own token source so that late callbacks from an older launch are dropped.
 */
using System.Diagnostics;
using CmlLib.Core.Auth;
using Prilebex.Launcher.Bridge.Models;

namespace Prilebex.Launcher.Bridge;

/// <summary>
/// Dispose stops the heartbeat timer, cancels the current launch token and stops the game launcher.
/// It leaves the running-game marker in storage, so a game that is still running can be picked up
/// again by the next instance.
/// </summary>
public sealed class LauncherBridge : IDisposable
{
    private readonly LauncherStorage _storage;
    private readonly PrilebexApiClient _api;
    private readonly GameLauncher _launcher;
    /// <summary>
    /// Cached copy of the stored settings, replaced by GetSettingsAsync and UpdateSettingsAsync.
    /// Its InstallationDirectory is the root under which GetGameDir places every profile directory.
    /// </summary>
    private LauncherSettings _settings;
    /// <summary>
    /// Last profile list fetched for _user. It is emptied on logout and when the backend rejects
    /// the saved token.
    /// </summary>
    private List<ProfileDto> _profiles = new();
    /// <summary>
    /// Null means no one is signed in. Logout can clear it from a heartbeat thread-pool callback as
    /// well as from UI calls.
    /// </summary>
    private BridgeUser? _user;
    /// <summary>
    /// Start state: neither launching nor running, all counters zero, stage "idle". After this it
    /// is only ever replaced as a whole, with with-expressions taken under _sync.
    /// </summary>
    private LauncherProgress _progress = new(false, false, 0, 0, 0, 0L, "Готов", "idle", 0L, "", 0L, 0, 0, 0L, 0L);
    /// <summary>
    /// Makes the storage-only session read in RestoreSessionLocalAsync happen at most once.
    /// </summary>
    private bool _localRestoreDone;
    /// <summary>
    /// Set before the backend token check starts, so TryRestoreSessionAsync validates the saved
    /// token at most once per bridge instance.
    /// </summary>
    private bool _networkValidateDone;
    private bool _backgroundSyncStarted;
    /// <summary>
    /// Starts out optimistic. It is set false only by the startup API check, and set back to true
    /// by any heartbeat that answers Ok.
    /// </summary>
    private bool _backendOnline = true;
    /// <summary>
    /// Token source of the current launch. Its reference identity also serves as the operation tag
    /// that UpdateProgress and ReleaseLaunchOperation compare against.
    /// </summary>
    private CancellationTokenSource? _launchCts;
    /// <summary>
    /// True from the moment LaunchAsync claims a launch until ReleaseLaunchOperation runs for that
    /// same operation.
    /// </summary>
    private bool _launchOperationActive;
    /// <summary>
    /// A stop was requested for the current launch. While the operation is active, this forces the
    /// stage to "cancelling" and blocks process.Start.
    /// </summary>
    private bool _launchStopping;
    /// <summary>
    /// True only while StopGame runs its cancel-and-kill phase. During that time it rejects new
    /// launches, mod toggles and repeated stops.
    /// </summary>
    private bool _stopInProgress;
    private readonly object _sync = new();
    private readonly System.Threading.Timer _heartbeatTimer;
    /// <summary>
    /// One-shot ban text. GetStateAsync hands it out once and then clears it.
    /// </summary>
    private string? _banMessage;

    // Лог модов/игры — буфер строк (stdout+stderr запущенного процесса) для просмотра в лаунчере.
    private const int MaxGameLogLines = 1000;
    /// <summary>
    /// Guards only _gameLog. It is kept apart from _sync so that busy log output never waits on
    /// progress updates.
    /// </summary>
    private readonly object _logSync = new();
    private readonly List<string> _gameLog = new();
    /// <summary>
    /// Game process found through the running-game marker left by an earlier launcher instance.
    /// StopGame kills it.
    /// </summary>
    private Process? _adoptedGame;

    public LauncherBridge(LauncherStorage storage)
    {
        _storage = storage;
        _api = new PrilebexApiClient(LauncherConstants.BackendHost);
        _launcher = new GameLauncher(LauncherConstants.BackendHost);
        // Blocks the constructor until the settings are loaded, because the installation directory
        // is needed immediately.
        _settings = storage.GetSettingsAsync().GetAwaiter().GetResult();
        // Каталог данных лаунчера гарантированно есть до первого запуска.
        try { Directory.CreateDirectory(_settings.InstallationDirectory); } catch { /* неважно */ }
        // Runs before the timer is created, so a game that is already running shows as running in
        // the very first progress read.
        TryAdoptRunningGame();
        // First fires after 15 seconds, then every 45 seconds, on a thread-pool thread. Each tick
        // is a no-op while no one is signed in.
        _heartbeatTimer = new System.Threading.Timer(_ => SendHeartbeat(), null,
            TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(45));
    }

    /// <summary>
    /// Reattaches to a game left running by a previous launcher instance, using the stored PID and
    /// process start time. If the marker is stale or the process is gone, the marker is cleared
    /// instead.
    /// </summary>
    private void TryAdoptRunningGame()
    {
        var marker = _storage.GetRunningGameMarker();
        if (marker == null) return;
        try
        {
            // Throws when no such process exists. The outer catch then clears the marker.
            var proc = Process.GetProcessById(marker.Pid);
            // Проверяем, что PID не переиспользован — StartTime должен совпасть.
            var started = new DateTime(marker.StartTimeUtcTicks, DateTimeKind.Utc);
            // Allows up to 10 seconds of drift. A marker start of T against a process start of T+4
            // s is accepted, while T+11 s is treated as a reused PID and the marker is dropped.
            if (Math.Abs((proc.StartTime.ToUniversalTime() - started).TotalSeconds) > 10)
            {
                _storage.ClearRunningGameMarker();
                return;
            }

            _adoptedGame = proc;
            // Untagged update, so it always applies. StartedAtUtcMs comes from the marker rather
            // than from the current time.
            UpdateProgress(isRunning: true, isLaunching: false, percent: 100, stage: "running",
                message: "Игра запущена", startedAtUtcMs: new DateTimeOffset(started).ToUnixTimeMilliseconds());

            // Fire-and-forget watcher. When the adopted game exits, it clears the marker and
            // resets the progress to idle.
            Task.Run(async () =>
            {
                // Failures while waiting are swallowed so that the cleanup below still runs.
                try { await proc.WaitForExitAsync(); } catch { }
                _adoptedGame = null;
                _storage.ClearRunningGameMarker();
                UpdateProgress(isRunning: false, isLaunching: false, percent: 0, resetBytes: true, stage: "idle", message: "Готов");
            });
        }
        catch
        {
            _storage.ClearRunningGameMarker();
        }
    }

    private void SendHeartbeat()
    {
        // The token is read once, before Task.Run, so a logout during the call cannot change which
        // token the request sends.
        var token = _user?.AccessToken;
        if (string.IsNullOrWhiteSpace(token)) return;
        _ = Task.Run(async () =>
        {
            try
            {
                var hb = await _api.HeartbeatAsync(token);
                // A reply that is not Ok leaves _backendOnline as it was. Only the startup check
                // ever sets it to false.
                if (hb.Ok) _backendOnline = true;
                if (hb.Banned)
                {
                    // A blank reason falls back to a generic text. The stored message surfaces
                    // through the next GetStateAsync, after Logout has ended the session.
                    _banMessage = string.IsNullOrWhiteSpace(hb.Reason) ? "Доступ заблокирован" : hb.Reason;
                    Logout();
                }
            }
            catch { /* сеть — не критично */ }
        });
    }

    /// <summary>
    /// Returns a fixed "Healthy" status with the project name. It does not probe the backend or the
    /// storage.
    /// </summary>
    public BridgeHealth GetHealth()
    {
        return new BridgeHealth(
            "Healthy",
            string.Empty,
            LauncherConstants.ProjectName,
            string.Empty);
    }

    public async Task<BridgeState> GetStateAsync()
    {
        // Restores the session from storage only, then starts the one-time backend checks without
        // waiting for them, so the first state may show a user whose token has not been validated
        // yet.
        await RestoreSessionLocalAsync();
        StartBackgroundSync();
        // Read and clear, so a ban message is reported to exactly one state request.
        var ban = _banMessage;
        _banMessage = null;
        return new BridgeState(LauncherConstants.BackendHost, LauncherConstants.ProjectName, _backendOnline, _settings, ToUserDto(), ban ?? string.Empty);
    }

    /// <summary>
    /// Trusts the stored session without asking the backend. Both the token and the name are
    /// required, so a session with a token but no name leaves _user null.
    /// </summary>
    private async Task RestoreSessionLocalAsync()
    {
        if (_user != null || _localRestoreDone) return;
        _localRestoreDone = true;
        try
        {
            var session = await _storage.GetSessionAsync();
            if (!string.IsNullOrWhiteSpace(session?.AccessToken) && !string.IsNullOrWhiteSpace(session?.Name))
                _user = new BridgeUser(session.Name!, session.Uuid ?? string.Empty, session.AccessToken);
        }
        catch
        {
            // лаунчер можно открыть без входа
        }
    }

    /// <summary>
    /// Runs once per bridge instance. It first probes the API's reachability, then validates the
    /// saved token; any failure is swallowed.
    /// </summary>
    private void StartBackgroundSync()
    {
        if (_backgroundSyncStarted) return;
        _backgroundSyncStarted = true;
        _ = Task.Run(async () =>
        {
            try { _backendOnline = await _api.CheckApiAsync(); }
            catch { _backendOnline = false; }
            try { await TryRestoreSessionAsync(); }
            catch { /* лаунчер можно открыть без входа */ }
        });
    }

    public async Task<LauncherSettings> GetSettingsAsync()
    {
        // Reloads from storage on every call, which also refreshes the cached _settings.
        _settings = await _storage.GetSettingsAsync();
        return _settings;
    }

    public async Task<LauncherSettings> UpdateSettingsAsync(LauncherSettings settings)
    {
        // Keeps whatever SaveSettingsAsync returns. Unlike in the constructor, a failure to create
        // the directory propagates to the caller.
        _settings = await _storage.SaveSettingsAsync(settings);
        Directory.CreateDirectory(_settings.InstallationDirectory);
        return _settings;
    }

    public async Task<AuthResponse> LoginAsync(LoginRequest request)
    {
        // Sends the machine HWID and the optional two-factor code along with the credentials.
        var result = await _api.SignInAsync(request.Login, request.Password, SystemProbe.GetHwid(), request.TwoFactorCode);
        if (!result.Ok || result.User == null)
            return new AuthResponse(false, result.RequiresTwoFactor, result.Message, null, []);

        // When the server returns no login, the name typed by the user is used instead.
        var user = new BridgeUser(
            string.IsNullOrWhiteSpace(result.User.Login) ? request.Login : result.User.Login!,
            result.User.UserUuid ?? string.Empty,
            result.User.AccessToken);

        await CompleteAuthAsync(user);
        return new AuthResponse(true, false, result.Message, ToUserDto(), []);
    }

    public async Task<AuthResponse> LoginByTokenAsync(TokenLoginRequest request)
    {
        var token = await _api.CheckTokenAsync(request.AccessToken);
        if (token == null)
            return new AuthResponse(false, false, "Сессия недействительна", null, []);

        // The backend may return a replacement token. If it does, that token is stored; otherwise
        // the token that was submitted is kept.
        var effectiveToken = string.IsNullOrWhiteSpace(token.AccessToken) ? request.AccessToken : token.AccessToken!;
        var user = new BridgeUser(
            token.Name ?? string.Empty,
            token.Uuid ?? string.Empty,
            effectiveToken);

        await CompleteAuthAsync(user);
        // The message is "OK" only when the server returned a name; otherwise it is empty.
        return new AuthResponse(true, false, token.Name != null ? "OK" : string.Empty, ToUserDto(), []);
    }

    /// <summary>
    /// Also called from the heartbeat thread and from LaunchAsync when a ban is found. It does not
    /// touch the progress or a running game.
    /// </summary>
    public AuthResponse Logout()
    {
        _user = null;
        _profiles = [];
        _storage.ClearSession();
        return new AuthResponse(true, false, "Сессия завершена", null, []);
    }

    /// <summary>
    /// Validates the saved session at most once, then fetches a fresh list and caches it in
    /// _profiles. API exceptions are turned into the response message.
    /// </summary>
    public async Task<ProfilesResponse> GetProfilesAsync()
    {
        await TryRestoreSessionAsync();
        if (_user == null)
            return new ProfilesResponse(false, null, "Нужно войти в аккаунт");
        try
        {
            _profiles = await _api.GetProfilesAsync(_user.AccessToken);
            return new ProfilesResponse(true, _profiles, string.Empty);
        }
        catch (Exception ex)
        {
            return new ProfilesResponse(false, null, ex.Message);
        }
    }

    public async Task<TextureResponse> GetTextureAsync(string userName)
    {
        // Only the signed-in user's own skin is fetched. Success means that a URL came back.
        if (_user == null) return new TextureResponse(false, string.Empty);
        var url = await _api.GetOwnSkinAsync(_user.AccessToken);
        return new TextureResponse(url != null, url ?? string.Empty);
    }

    public async Task<AccountSummaryResponse> GetAccountSummaryAsync()
    {
        // Unlike GetProfilesAsync, exceptions from the summary call are not caught here and reach
        // the caller.
        await TryRestoreSessionAsync();
        if (_user == null) return new AccountSummaryResponse(false, string.Empty);
        var summary = await _api.GetAccountSummaryAsync(_user.AccessToken);
        if (summary == null) return new AccountSummaryResponse(false, _user.Name);
        // An absolute skin URL is kept as it is, while a relative one gets the backend host in
        // front. For example, "/skins/a.png" becomes BackendHost + "/skins/a.png".
        var url = string.IsNullOrWhiteSpace(summary.SkinUrl)
            ? null
            : summary.SkinUrl!.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? summary.SkinUrl
                : LauncherConstants.BackendHost + summary.SkinUrl;
        return new AccountSummaryResponse(
            true,
            string.IsNullOrWhiteSpace(summary.Username) ? _user.Name : summary.Username,
            summary.BalanceKopecks,
            summary.BalanceRubles,
            url);
    }

    /// <summary>
    /// Works in two phases. The foreground phase checks the session and the ban status, saves the
    /// settings and fetches the profile info. The background task then syncs files, builds and
    /// starts the process, and waits for the game to exit. Only the first phase's failures are
    /// reported in the returned response.
    /// </summary>
    public async Task<LaunchResponse> LaunchAsync(LaunchRequest request)
    {
        ProfileInfoDto? info;
        CancellationTokenSource operationCts;
        CancellationToken ct;
        // Checking and claiming happen under one lock, so two concurrent calls cannot both start a
        // launch, and a stop or a running game rejects new ones.
        lock (_sync)
        {
            if (_stopInProgress || _launchOperationActive || _progress.IsLaunching || _progress.IsRunning)
                return new LaunchResponse(false, "Игра уже запускается");
            // Every counter and ErrorFile is cleared here, so nothing from the previous attempt
            // shows in the new one.
            _progress = _progress with { IsLaunching = true, Percent = 0, LoadedFiles = 0, MaxFiles = 0,
                DownloadedBytes = 0, TotalBytes = 0, ReusedFiles = 0, DownloadFiles = 0,
                NetworkBytes = 0, ResumedBytes = 0, Stage = "preparing", Message = "Подготовка профиля", ErrorFile = "" };
            _launchOperationActive = true;
            _launchStopping = false;
            _launchCts = operationCts = new CancellationTokenSource();
            ct = operationCts.Token;
        }
        // Decides who owns the cleanup. The finally below releases the operation unless
        // preparation handed it over to the background task.
        var prepared = false;
        BridgeUser user;
        LauncherSettings settings;
        string gameDir;
        try
        {
            await TryRestoreSessionAsync();
            var current = _user;
            if (current == null)
            {
                UpdateProgress(isLaunching: false, stage: "idle", message: "Нужно войти в аккаунт", operation: operationCts);
                return new LaunchResponse(false, "Нужно войти в аккаунт");
            }
            user = current;

            // Проверка бана до запуска (бан мог появиться уже после входа).
            var preHb = await _api.HeartbeatAsync(user.AccessToken, ct);
            if (preHb.Banned)
            {
                var ban = string.IsNullOrWhiteSpace(preHb.Reason) ? "Доступ заблокирован" : preHb.Reason!;
                _banMessage = ban;
                UpdateProgress(isRunning: false, isLaunching: false, stage: "idle", message: ban, operation: operationCts);
                Logout();
                return new LaunchResponse(false, ban);
            }

            // Settings sent with the request are saved before they are used. Without them, the
            // stored settings are reloaded.
            settings = request.Settings == null
                ? await GetSettingsAsync()
                : await UpdateSettingsAsync(request.Settings);

            info = await _api.GetProfileInfoAsync(request.ProfileName, user.AccessToken, ct);
            if (info == null)
            {
                UpdateProgress(isLaunching: false, stage: "error", message: "Профиль не найден", operation: operationCts);
                return new LaunchResponse(false, "Профиль не найден");
            }

            // Throws for an invalid profile name. The general catch below reports that as an
            // error.
            gameDir = GetGameDir(request.ProfileName);
            // StopGame may have cancelled during one of the awaits above without any call
            // throwing, so this is checked before the work is handed off.
            if (ct.IsCancellationRequested)
            {
                UpdateProgress(isLaunching: false, stage: "idle", message: "Отменено", operation: operationCts);
                return new LaunchResponse(false, "Отменено");
            }
            prepared = true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            UpdateProgress(isLaunching: false, stage: "idle", message: "Загрузка остановлена. Можно продолжить.", operation: operationCts);
            return new LaunchResponse(false, "Отменено");
        }
        catch (Exception ex)
        {
            UpdateProgress(isRunning: false, isLaunching: false, resetBytes: true, stage: "error", message: ex.Message, operation: operationCts);
            return new LaunchResponse(false, ex.Message);
        }
        finally
        {
            if (!prepared)
                ReleaseLaunchOperation(operationCts);
        }

        // With dynamic RAM, the profile's recommendation is passed as both arguments. Otherwise
        // the user's RamMb is clamped against that recommendation.
        var ram = settings.DynamicRam ? SystemProbe.ClampRam(info.RecommendedRam, info.RecommendedRam) : SystemProbe.ClampRam(settings.RamMb, info.RecommendedRam);
        var gameVersion = info.GameVersion ?? string.Empty;
        var modLoaderType = info.ModLoaderType ?? "Vanilla";
        var loaderVersion = info.ForgeVersion;
        var launchVersion = info.LaunchVersion;
        var jvm = string.IsNullOrWhiteSpace(info.JvmArguments) ? null : info.JvmArguments;
        var gameArgs = string.IsNullOrWhiteSpace(info.GameArguments) ? null : info.GameArguments;
        // A missing file list is treated as an empty one.
        var files = info.Files ?? [];
        var servers = info.Servers;
        var whitelistFiles = info.WhiteListFiles;
        var whitelistFolders = info.WhiteListFolders;
        var userName = user.Name;
        // Used for the crash-report search when the launch fails before the game process starts.
        var launchStartedUtc = DateTime.UtcNow;

        // Not awaited. LaunchAsync returns as soon as this task is scheduled, and its results
        // reach the UI only through _progress.
        _ = Task.Run(async () =>
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                UpdateProgress(isRunning: false, isLaunching: true, stage: "checking", message: "Проверка файлов сборки", operation: operationCts);
                // The per-file callback is a no-op. Progress comes from onTransferProgress, and
                // repair mode asks for every file to be verified.
                await _launcher.DownloadManifestAsync(gameDir, files, (_, _, _, _) => { }, ct,
                    whitelistFiles: whitelistFiles, whitelistFolders: whitelistFolders,
                    onTransferProgress: p =>
                    {
                        // Percent is based on bytes during the "modpack" stage when the total is
                        // known, and on file counts otherwise. For example, 50 of 200 MB gives 25,
                        // and 3 of 12 files also gives 25; the clamp keeps the byte-based value
                        // between 0 and 100.
                        UpdateProgress(
                            percent: p.TotalBytes > 0 && p.Stage == "modpack"
                                ? (int)Math.Clamp(p.DownloadedBytes * 100.0 / p.TotalBytes, 0, 100)
                                : p.TotalFiles > 0 ? p.DoneFiles * 100 / p.TotalFiles : 0,
                            loadedFiles: p.DoneFiles,
                            maxFiles: p.TotalFiles,
                            downloadedBytesAbsolute: p.DownloadedBytes,
                            totalBytes: p.TotalBytes,
                            reusedFiles: p.ReusedFiles,
                            downloadFiles: p.DownloadFiles,
                            networkBytes: p.NetworkBytes,
                            resumedBytes: p.ResumedBytes,
                            stage: p.Stage,
                            message: p.Message,
                            operation: operationCts);
                    }, verifyAllFiles: request.RepairOnly);

                ct.ThrowIfCancellationRequested();
                // Repair mode ends once the files are synced. No process is built, and the stage
                // becomes "repaired".
                if (request.RepairOnly)
                {
                    UpdateProgress(isRunning: false, isLaunching: false, percent: 100, stage: "repaired",
                        message: "Файлы сборки проверены и восстановлены. Можно играть.", operation: operationCts);
                    return;
                }

                // Writes the server list and the branding pack into the game directory before the
                // process is built.
                _launcher.WriteServersDat(gameDir, servers);
                _launcher.EnsureBrandingPack(gameDir);
                // Resets the counters and byte totals so that the client-install phase starts from
                // zero.
                UpdateProgress(isLaunching: true, percent: 0, loadedFiles: 0, maxFiles: 0, resetBytes: true, stage: "client", message: "Подготовка запуска", operation: operationCts);
                // Offline session under the account name, with "Player" used when the name is
                // blank.
                var session = MSession.CreateOfflineSession(string.IsNullOrWhiteSpace(userName) ? "Player" : userName);
                // With auto-connect, prefers the default server that has an IP, then the first
                // server with any IP. Without a server, the port passed is 0.
                var serverToJoin = settings.AutoConnect
                    ? (servers?.FirstOrDefault(s => s.IsDefault && !string.IsNullOrWhiteSpace(s.Ip))
                        ?? servers?.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.Ip)))
                    : null;
                // The using statement disposes the Process object when this task ends, after the
                // game has exited.
                using var process = await _launcher.BuildProcessAsync(gameDir, gameVersion, modLoaderType, loaderVersion, launchVersion, session, ram,
                    settings.FullScreen, settings.GameWidth, settings.GameHeight, jvm, gameArgs,
                    serverToJoin?.Ip, serverToJoin?.Port ?? 0,
                    new GameLauncher.InstallProgress((stage, message, done, total, doneBytes, totalBytes) =>
                    {
                        // Много мелких файлов мода: считаем по объёму байт, иначе прогресс застревает.
                        var percent = totalBytes > 0 ? (int)(doneBytes * 100.0 / totalBytes)
                            : total > 0 ? (int)(done * 100.0 / total) : (int?)null;
                        // Progress<T> reports later on the thread pool; one that lands after the game
                        // started must not set the install stage again.
                        lock (_sync)
                        {
                            if (_progress.IsRunning) return;
                            // Counts and totals are passed only when they are positive, so a
                            // callback without totals does not zero out figures already shown.
                            UpdateProgress(isRunning: null, isLaunching: true, percent: percent,
                                stage: stage.Length > 0 ? stage : null, message: message.Length > 0 ? message : null, operation: operationCts,
                                loadedFiles: total > 0 ? done : null, maxFiles: total > 0 ? total : null,
                                downloadedBytesAbsolute: totalBytes > 0 ? doneBytes : null, totalBytes: totalBytes > 0 ? totalBytes : null);
                        }
                    }),
                    ct);

                // Taken just before the start, so only crash files written during this run are
                // matched.
                var gameStartedUtc = DateTime.UtcNow;

                // Лог модов: перенаправляем stdout+stderr запущенного процесса в буфер.
                lock (_logSync) _gameLog.Clear();
                // Redirection has to be configured before Start. If that fails, the game still
                // starts, just without log capture.
                bool logCapture = TryEnableOutputCapture(process);
                // The stop flag is checked and the process started under the same lock that
                // StopGame uses to set that flag. A stop that arrives first therefore prevents the
                // start, and it takes the cancellation path.
                lock (_sync)
                {
                    ct.ThrowIfCancellationRequested();
                    if (_launchStopping) throw new OperationCanceledException(ct);
                    process.Start();
                }
                // Handlers are attached before the asynchronous reads begin, so no output line
                // arrives without a handler.
                if (logCapture)
                {
                    process.OutputDataReceived += (_, e) => { if (e.Data != null) AppendGameLog(e.Data); };
                    process.ErrorDataReceived += (_, e) => { if (e.Data != null) AppendGameLog(e.Data); };
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                }
                UpdateProgress(isRunning: true, isLaunching: false, percent: 100, resetBytes: true, stage: "running",
                    message: "Игра запущена", startedAtUtcMs: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), operation: operationCts);

                // Records the PID and the process start ticks, which TryAdoptRunningGame compares
                // after a launcher restart.
                try { _storage.SaveRunningGameMarker(new RunningGameMarker(process.Id, process.StartTime.ToUniversalTime().Ticks, request.ProfileName)); }
                catch { /* маркер не критичен */ }

                // Waits without the token, so even after a stop this returns only once the process
                // has actually exited.
                await process.WaitForExitAsync();
                _storage.ClearRunningGameMarker();
                int exitCode;
                // The exit code can be unavailable. In that case -1 is used, which takes the crash
                // branch.
                try { exitCode = process.ExitCode; } catch { exitCode = -1; }
                // After a stop, no final update is made here. ReleaseLaunchOperation writes the
                // stopped message instead.
                if (!ct.IsCancellationRequested)
                {
                    if (exitCode != 0)
                    {
                        // Игра упала — ищем свежий отчёт о сбое.
                        var crash = FindCrashFile(gameDir, gameStartedUtc);
                        var cr = crash.Length > 0 ? $" Отчёт: {Path.GetFileName(crash)}." : "";
                        UpdateProgress(isRunning: false, isLaunching: false, percent: 0, resetBytes: true, stage: "error",
                            message: $"Игра закрылась с ошибкой (код {exitCode}).{cr}", errorFile: crash, operation: operationCts);
                    }
                    else
                    {
                        UpdateProgress(isRunning: false, isLaunching: false, percent: 0, resetBytes: true, stage: "idle", message: "Готов", operation: operationCts);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Tagged with this operation, so it is dropped if a newer launch has already taken
                // over _launchCts.
                UpdateProgress(isRunning: false, isLaunching: false, resetBytes: true, stage: "idle", message: "Отменено", operation: operationCts);
            }
            catch (Exception ex)
            {
                // The game may not have started on this path, so reports since the launch began are
                // considered.
                var reportFile = FindCrashFile(gameDir, launchStartedUtc);
                UpdateProgress(isRunning: false, isLaunching: false, resetBytes: true, stage: "error",
                    message: ex.Message, errorFile: reportFile, operation: operationCts);
            }
            finally
            {
                // Always runs for the background phase, whether it ended by success, error or
                // cancellation.
                ReleaseLaunchOperation(operationCts);
            }
        });

        // Success here means only that the work was started. The outcome shows up later in
        // GetProgress.
        return new LaunchResponse(true, request.RepairOnly ? "Проверка файлов начата" : "Запуск начат");
    }

    /// <summary>
    /// Ends the launch claim, but only if this operation is still the current one. It also
    /// finalises the stopped state and disposes the token source.
    /// </summary>
    private void ReleaseLaunchOperation(CancellationTokenSource operationCts)
    {
        lock (_sync)
        {
            // Поздний cleanup старой операции не должен трогать состояние текущей повторной попытки.
            if (!ReferenceEquals(_launchCts, operationCts))
                return;

            _launchOperationActive = false;
            _launchCts = null;
            // After a stop, the stage stays "cancelling" while StopGame is still in its cancel
            // phase, so the UI keeps showing the stop; otherwise the stage becomes "idle".
            if (_launchStopping || operationCts.IsCancellationRequested)
            {
                _progress = _progress with {
                    IsLaunching = _stopInProgress,
                    IsRunning = false,
                    Stage = _stopInProgress ? "cancelling" : "idle",
                    Message = "Остановлено. Скачанные части сохранятся для следующего запуска."
                };
            }

            // While StopGame is still running, the stopping flag is left for StopGame's own
            // finally block to clear.
            if (!_stopInProgress)
                _launchStopping = false;
        }
        // Disposed outside the lock. StopGame may still hold this source, which is why it catches
        // ObjectDisposedException when it cancels.
        operationCts.Dispose();
    }

    /// <summary>
    /// Cancels the current launch, stops the game launcher and kills an adopted game. The final
    /// state depends on whether the launch task has already released its operation.
    /// </summary>
    public LaunchResponse StopGame()
    {
        CancellationTokenSource? operationCts;
        string finalMessage = "Остановлено";
        lock (_sync)
        {
            // A second stop request made while one is in progress gets the same in-progress
            // message and does nothing else.
            if (_stopInProgress)
                return new LaunchResponse(true, "Завершаем загрузки…");
            _stopInProgress = true;
            _launchStopping = true;
            // The token source is captured under the lock. It is cancelled outside the lock
            // because cancellation callbacks may run synchronously.
            operationCts = _launchCts;
        }
        try
        {
            try { operationCts?.Cancel(); }
            catch (ObjectDisposedException) { /* cleanup прямо завершился */ }
            _launcher.Stop();
            // Игра, подхваченная по маркеру после перезапуска лаунчера.
            try { if (_adoptedGame is { HasExited: false }) _adoptedGame.Kill(true); } catch { /* уже закрыт */ }
        }
        finally
        {
            lock (_sync)
            {
                // If the launch task is still active, the state stays "cancelling" until
                // ReleaseLaunchOperation runs; otherwise it becomes idle right away.
                _progress = _progress with
                {
                    IsLaunching = _launchOperationActive,
                    IsRunning = false,
                    Stage = _launchOperationActive ? "cancelling" : "idle",
                    Message = _launchOperationActive ? "Завершаем загрузки…" : "Остановлено. Можно продолжить."
                };
                _stopInProgress = false;
                if (!_launchOperationActive)
                    _launchStopping = false;
                finalMessage = _progress.Message;
            }
        }
        return new LaunchResponse(true, finalMessage);
    }

    /// <summary>
    /// Returns the current immutable snapshot. Updates replace the record rather than modify it, so
    /// the caller's copy never changes underneath it.
    /// </summary>
    public LauncherProgress GetProgress()
    {
        lock (_sync)
            return _progress;
    }

    public GameLogsResponse GetGameLogs()
    {
        var running = false;
        // The running flag is read under _sync and the log under _logSync, and the two locks are
        // taken one after the other, never nested.
        lock (_sync) running = _progress.IsRunning;
        lock (_logSync)
            return new GameLogsResponse(true, _gameLog.ToArray(), running);
    }

    /// <summary>
    /// Returns false if StartInfo refuses the changes. The game then runs without log capture.
    /// </summary>
    private static bool TryEnableOutputCapture(Process process)
    {
        try
        {
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps only the newest MaxGameLogLines lines. At 1001 lines, the oldest single line is
    /// removed.
    /// </summary>
    private void AppendGameLog(string line)
    {
        lock (_logSync)
        {
            _gameLog.Add(line);
            if (_gameLog.Count > MaxGameLogLines)
                _gameLog.RemoveRange(0, _gameLog.Count - MaxGameLogLines);
        }
    }

    // ---- Моды профиля ----------------------------------------------------------

    public async Task<ProfilesResponse> GetModsAsync(string profileName)
    {
        await TryRestoreSessionAsync();
        if (_user == null)
            return new ProfilesResponse(false, null, "Нужно войти в аккаунт");

        try
        {
            var info = await _api.GetProfileInfoAsync(profileName, _user.AccessToken);
            if (info == null)
                return new ProfilesResponse(false, null, "Профиль не найден");

            var gameDir = GetGameDir(profileName);
            // Lists only optional mod entries that have a path. Mandatory files never show up as
            // switchable.
            var mods = (info.Files ?? [])
                .Where(f => f != null && f.IsMod && f.IsOptional && !string.IsNullOrWhiteSpace(f.Directory))
                .Select(f =>
                {
                    var relative = (f.Directory ?? string.Empty).Replace('\\', '/');
                    var name = Path.GetFileNameWithoutExtension(relative);
                    var enabledPath = ResolveContainedPath(gameDir, relative);
                    var disabledPath = enabledPath + ".disabled";
                    // A mod counts as active unless only the ".disabled" copy exists. One with
                    // neither file yet, not downloaded, is shown as active.
                    var isActive = File.Exists(enabledPath) || !File.Exists(disabledPath);
                    // Null when neither the enabled nor the disabled file exists on disk.
                    var filePath = File.Exists(enabledPath) ? enabledPath : (File.Exists(disabledPath) ? disabledPath : null);
                    var title = string.IsNullOrWhiteSpace(f.Title) ? name : f.Title!;
                    return new LauncherModDto(name, Path.GetFileName(relative), title, f.Description ?? string.Empty, "optional", isActive, filePath);
                })
                .ToList();

            return new ProfilesResponse(true, mods, string.Empty);
        }
        catch (Exception ex)
        {
            return new ProfilesResponse(false, null, ex.Message);
        }
    }

    public async Task<LaunchResponse> ToggleModAsync(ToggleModRequest request)
    {
        await TryRestoreSessionAsync();
        if (_user == null)
            return new LaunchResponse(false, "Нужно войти в аккаунт");

        try
        {
            var info = await _api.GetProfileInfoAsync(request.ProfileName, _user.AccessToken);
            // Matches by file name without extension, ignoring case, so "Foo" matches
            // "mods/foo.jar".
            var mod = (info?.Files ?? []).FirstOrDefault(f =>
                f.IsMod && f.IsOptional &&
                string.Equals(Path.GetFileNameWithoutExtension((f.Directory ?? string.Empty).Replace('\\', '/')),
                    request.Name, StringComparison.OrdinalIgnoreCase));

            if (mod?.Directory == null)
                return new LaunchResponse(false, "Мод не найден");
            // Uses the same lock and the same conditions as LaunchAsync, so a launch cannot begin
            // while files are being renamed.
            lock (_sync)
            {
                if (_stopInProgress || _launchOperationActive || _progress.IsLaunching || _progress.IsRunning)
                    return new LaunchResponse(false, "Остановите игру или загрузку перед изменением модов");
                var gameDir = GetGameDir(request.ProfileName);
                var relative = mod.Directory.Replace('\\', '/');
                var enabledPath = ResolveContainedPath(gameDir, relative);
                var disabledPath = enabledPath + ".disabled";

                // Enabling renames "x.jar.disabled" back to "x.jar", replacing any existing
                // "x.jar". When no disabled copy exists, nothing changes, yet success is still
                // reported.
                if (request.Enabled)
                {
                    if (File.Exists(disabledPath))
                    {
                        if (File.Exists(enabledPath)) File.Delete(enabledPath);
                        File.Move(disabledPath, enabledPath);
                    }
                }
                else
                {
                    // Disabling works the other way round, replacing any older ".disabled" copy.
                    // It too reports success when the enabled file is missing.
                    if (File.Exists(enabledPath))
                    {
                        if (File.Exists(disabledPath)) File.Delete(disabledPath);
                        File.Move(enabledPath, disabledPath);
                    }
                }

                return new LaunchResponse(true, "Мод обновлён");
            }
        }
        catch (Exception ex)
        {
            return new LaunchResponse(false, ex.Message);
        }
    }

    private string GetGameDir(string profileName)
    {
        // Имя профиля приходит с бэкенда: не даём пути выйти за пределы
        // {InstallationDirectory}/game data.
        if (string.IsNullOrWhiteSpace(profileName) || profileName is "." or ".."
            || profileName.IndexOfAny("<>:\"/\\|?*\0".ToCharArray()) >= 0
            || profileName.EndsWith('.') || profileName.EndsWith(' '))
            throw new InvalidOperationException("Недопустимое имя профиля");

        // For example, profile "Main" resolves to InstallationDirectory/game data/Main, and that
        // result goes through the same containment check.
        return ResolveContainedPath(_settings.InstallationDirectory, Path.Combine("game data", profileName));
    }

    /// <summary>
    /// Turns a profile-relative path into a full path that must stay under root. It throws for
    /// rooted paths, drive-like paths, paths that escape through "..", and any existing component
    /// that is a reparse point.
    /// </summary>
    private static string ResolveContainedPath(string root, string relative)
    {
        relative = relative.Replace('\\', '/');
        // Rejects inputs such as "/etc/x" or "C:x" before any combining is done, since either
        // could replace root.
        if (Path.IsPathRooted(relative) || relative.Contains(':'))
            throw new InvalidOperationException("Недопустимый путь файла профиля");

        root = Path.GetFullPath(root);
        var resolved = Path.GetFullPath(Path.Combine(root, relative));
        // The trailing separator stops a sibling from matching. Root "…/Main" must not accept
        // "…/Main2/file".
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        // Case-insensitive on Windows, where the file system usually ignores case; exact
        // everywhere else.
        var comparisonMode = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (!resolved.StartsWith(prefix, comparisonMode))
            throw new InvalidOperationException("Путь выходит за каталог игры");

        // Симлинки/репарс-поинты не дают выйти за prefix лексически, но стоит
        // отклонить и их — даже такая ссылка целиком внутри каталога игры никогда
        // не является легальной записью в обычном профиле.
        var current = root;
        // Walks the path component by component from root. For "mods/a.jar", it checks root/mods
        // and then root/mods/a.jar. Components that do not exist yet are skipped.
        foreach (var part in Path.GetRelativePath(root, resolved).Split(Path.DirectorySeparatorChar))
        {
            current = Path.Combine(current, part);
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("Ссылки за пределы каталога игры не поддерживаются");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }

        return resolved;
    }

    /// <summary>
    /// The expiry is always seven days from the moment of the call, not a value taken from the
    /// server, and the boolean flags are fixed.
    /// </summary>
    private LauncherUserDto? ToUserDto() => _user == null
        ? null
        : new LauncherUserDto(_user.Name, _user.Uuid, _user.AccessToken, true, false, DateTime.UtcNow.AddDays(7), string.Empty);

    /// <summary>
    /// Persists the session before fetching profiles, so the sign-in survives even if the profile
    /// fetch fails.
    /// </summary>
    private async Task CompleteAuthAsync(BridgeUser user)
    {
        _user = user;
        await _storage.SaveSessionAsync(new LauncherSession(user.AccessToken, DateTime.UtcNow, user.Name, user.Uuid));
        await RefreshProfilesAsync();
    }

    private sealed record BridgeUser(string Name, string Uuid, string AccessToken);

    /// <summary>
    /// Errors leave the previous _profiles in place rather than emptying the list.
    /// </summary>
    private async Task RefreshProfilesAsync()
    {
        if (_user == null)
        {
            _profiles = [];
            return;
        }
        try
        {
            _profiles = await _api.GetProfilesAsync(_user.AccessToken);
        }
        catch
        {
            // список профилей не критичен для повторного входа по сохранённой сессии
        }
    }

    /// <summary>
    /// Checks the saved token with the backend at most once. A valid token updates the user and
    /// storage, a rejected one clears the session, and a network failure keeps the stored identity.
    /// </summary>
    private async Task TryRestoreSessionAsync()
    {
        if (_networkValidateDone) return;

        var session = await _storage.GetSessionAsync();
        // With no saved token, the check is marked done without calling the backend.
        if (string.IsNullOrWhiteSpace(session?.AccessToken))
        {
            _networkValidateDone = true;
            return;
        }
        _networkValidateDone = true;

        try
        {
            // Сохранённая сессия — просто токен; сверяем его через бэкенд.
            var token = await _api.CheckTokenAsync(session.AccessToken);
            if (token != null)
            {
                var accessToken = string.IsNullOrWhiteSpace(token.AccessToken) ? session.AccessToken : token.AccessToken!;
                // Non-blank server values take precedence over the stored ones. A server name
                // "Alex" replaces a stored "alex", while a blank server name keeps "alex".
                _user = new BridgeUser(
                    !string.IsNullOrWhiteSpace(token.Name) ? token.Name! : session.Name ?? string.Empty,
                    !string.IsNullOrWhiteSpace(token.Uuid) ? token.Uuid! : session.Uuid ?? string.Empty,
                    accessToken);
                await _storage.SaveSessionAsync(new LauncherSession(accessToken, DateTime.UtcNow, _user.Name, _user.Uuid));
                await RefreshProfilesAsync();
                return;
            }

            // Reached only when the backend answered but did not accept the token.
            _storage.ClearSession();
            _user = null;
            _profiles = [];
        }
        catch
        {
            // For offline use, the stored identity is kept when the backend cannot be reached, but
            // only if a name was saved.
            if (!string.IsNullOrWhiteSpace(session.Name))
            {
                _user = new BridgeUser(session.Name, session.Uuid ?? string.Empty, session.AccessToken);
                await RefreshProfilesAsync();
            }
        }
    }

    /// <summary>
    /// Merges partial changes into _progress: a null argument keeps the current value, and
    /// resetBytes zeroes all byte and file-mix counters. Calls tagged with an operation that is no
    /// longer current are ignored.
    /// </summary>
    private void UpdateProgress(
        bool? isRunning = null,
        bool? isLaunching = null,
        int? percent = null,
        int? loadedFiles = null,
        int? maxFiles = null,
        long downloadedBytesDelta = 0,
        long? downloadedBytesAbsolute = null,
        long? totalBytes = null,
        bool resetBytes = false,
        string? stage = null,
        string? errorFile = null,
        string? message = null,
        long? startedAtUtcMs = null,
        int? reusedFiles = null,
        int? downloadFiles = null,
        long? networkBytes = null,
        long? resumedBytes = null,
        CancellationTokenSource? operation = null)
    {
        lock (_sync)
        {
            // Progress updates tagged with an operation are dropped once that operation's token
            // source is no longer the current _launchCts, so a late callback from a cancelled or
            // superseded launch cannot overwrite the state of a newer one. Untagged calls, those
            // for an adopted game, always apply.
            if (operation != null && !ReferenceEquals(_launchCts, operation)) return;
            _progress = _progress with
            {
                StartedAtUtcMs = startedAtUtcMs ?? (isRunning == false ? 0 : _progress.StartedAtUtcMs),
                IsRunning = isRunning ?? _progress.IsRunning,
                IsLaunching = isLaunching ?? _progress.IsLaunching,
                Percent = percent ?? _progress.Percent,
                LoadedFiles = loadedFiles ?? _progress.LoadedFiles,
                MaxFiles = maxFiles ?? _progress.MaxFiles,
                DownloadedBytes = resetBytes ? 0 : downloadedBytesAbsolute ?? _progress.DownloadedBytes + downloadedBytesDelta,
                TotalBytes = resetBytes ? 0 : totalBytes ?? _progress.TotalBytes,
                ReusedFiles = resetBytes ? 0 : reusedFiles ?? _progress.ReusedFiles,
                DownloadFiles = resetBytes ? 0 : downloadFiles ?? _progress.DownloadFiles,
                NetworkBytes = resetBytes ? 0 : networkBytes ?? _progress.NetworkBytes,
                ResumedBytes = resetBytes ? 0 : resumedBytes ?? _progress.ResumedBytes,
                Stage = _launchStopping && _launchOperationActive ? "cancelling" : (stage ?? _progress.Stage),
                ErrorFile = errorFile ?? (stage is null or "error" ? _progress.ErrorFile : string.Empty),
                Message = message ?? _progress.Message
            };
        }
    }

    // Свежий crash-отчёт игры за период запуска: сначала crash-reports/, иначе logs/latest.log.
    // Пустая строка, если ничего подходящего.
    private static string FindCrashFile(string gameDir, DateTime startedUtc)
    {
        // Five seconds of slack absorb clock and timestamp granularity. A game started at T
        // accepts files written from T-5 s onward.
        var since = startedUtc.AddSeconds(-5);
        try
        {
            var crashDir = Path.Combine(gameDir, "crash-reports");
            if (Directory.Exists(crashDir))
            {
                // Picks the newest .txt report that is recent enough. I/O errors fall through to
                // the log check below.
                var f = new DirectoryInfo(crashDir).GetFiles("*.txt")
                    .Where(f => f.LastWriteTimeUtc >= since)
                    .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
                if (f != null) return f.FullName;
            }
        }
        catch { }
        // Falls back to latest.log only if it was written during this run; otherwise it returns an
        // empty string.
        var latest = Path.Combine(gameDir, "logs", "latest.log");
        return File.Exists(latest) && File.GetLastWriteTimeUtc(latest) >= since ? latest : "";
    }

    public void Dispose()
    {
        // Each step is guarded or independent, so one failure does not skip the others.
        try { _heartbeatTimer.Dispose(); } catch { }
        try { _launchCts?.Cancel(); } catch { }
        _launcher.Stop();
    }
}
