/*
 * Brings a game folder in line with a file manifest and then launches the game through CmlLib.
 * DownloadManifestAsync first checks every manifest entry against the disk: whitelisted user
 * files, disabled optional mods, cached hashes, and finally a full SHA-1 check. It then downloads
 * whatever is left with up to four parallel workers, and deletes unlisted files only inside the
 * managed directories. BuildProcessAsync can first install a mod loader through
 * EnsureModLoaderInstalledAsync (a vanilla install, then the installer jar run headless). It then
 * installs and builds the game process, keeping it in _process for Stop. WriteServersDat and
 * EnsureBrandingPack are side writes that log their errors instead of throwing.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.Installers;
using CmlLib.Core.ProcessBuilder;

namespace Prilebex.Launcher.Bridge;

public sealed class GameLauncher
{
    /// <summary>
    /// Used when the caller passes no managedDirs; files not listed in the manifest are deleted
    /// only inside these subtrees.
    /// </summary>
    private static readonly string[] DefaultManagedDirs = { "mods" };

    /// <summary>
    /// Relative paths of user-owned files: an existing copy counts as present without hashing and
    /// is never pruned. They are compared case-insensitively after NormalizeRel.
    /// </summary>
    private static readonly string[] DefaultWhitelistFiles =
    {
        "options.txt", "optionsof.txt", "optionsshaders.txt", "servers.dat",
        "usercache.json", "usernamecache.json", "realms_persistence.json", "hotbar.nbt",
        "launcher_profiles.json",
    };

    /// <summary>
    /// Folder prefixes whose whole subtree is protected the same way. BuildWhitelist stores them
    /// with a trailing slash, so "config" matches "config/a.json" but not "configs/a.json".
    /// </summary>
    private static readonly string[] DefaultWhitelistFolders =
    {
        "saves", "screenshots", "logs", "crash-reports", "resourcepacks", "shaderpacks", "config",
    };

    /// <summary>
    /// All trailing slashes are trimmed in the constructor, so the path that ResolveUrl appends
    /// never produces a double slash.
    /// </summary>
    private readonly string _host;
    /// <summary>
    /// A single client serves both the manifest downloads and the installer download. Its 30-minute
    /// timeout bounds a whole request, while the separate stall timeout is handed to the
    /// downloader.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Null until the first BuildProcessAsync call; after that it holds the most recently built
    /// process, which Stop kills.
    /// </summary>
    private Process? _process;
    private readonly TimeSpan _downloadStallTimeout;

    public GameLauncher(string host, TimeSpan? downloadStallTimeout = null)
    {
        _host = host.TrimEnd('/');
        // The stall timeout defaults to 30 seconds when none is given.
        _downloadStallTimeout = downloadStallTimeout ?? TimeSpan.FromSeconds(30);
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
    }

    /// <summary>
    /// Maps a CmlLib installer task name to a stage key and a UI label by case-insensitive
    /// substring tests, in order; the first match wins. For example, "jre-legacy/x.jar" hits "jre"
    /// and becomes java even though it ends in ".jar". A null or empty name gives an empty pair,
    /// which callers treat as "keep the current stage". An unmatched name falls back to client.
    /// </summary>
    private static (string stage, string label) ClassifyInstall(string? name)
    {
        string n = (name ?? string.Empty).ToLowerInvariant();
        if (n.Length == 0) return (string.Empty, string.Empty);
        if (n.Contains("java") || n.Contains("jre") || n.Contains("jdk") || n.Contains("runtime") || n.Contains("jvm"))
            return ("java", "Установка Java");
        if (n.Contains("asset")) return ("assets", "Скачивание ресурсов");
        if (n.Contains("native")) return ("natives", "Распаковка библиотек");
        if (n.Contains("librar") || n.EndsWith(".jar")) return ("libraries", "Скачивание библиотек");
        return ("client", "Файлы игры");
    }

    /// <summary>
    /// Totals of zero are sent when a count is not known. Byte-only updates from
    /// EnsureModLoaderInstalledAsync arrive with an empty stage and message.
    /// </summary>
    public delegate void InstallProgress(string stage, string message, int done, int total, long doneBytes, long totalBytes);

    /// <summary>
    /// done rises by one for each file that is reused or downloaded. The last cleanup call passes a
    /// size of 0 and a message in place of a path.
    /// </summary>
    public delegate void ProgressCallback(int done, int total, long fileSize, string name);

    /// <summary>
    /// For example, "\\mods\\a.jar " becomes "mods/a.jar". Only leading slashes are removed; "."
    /// and ".." segments stay.
    /// </summary>
    private static string NormalizeRel(string p) =>
        p.Replace('\\', '/').Trim().TrimStart('/');

    /// <summary>
    /// Splits on whitespace, where single or double quotes group text and are removed, and there
    /// are no escapes. For example, -Dx="a b" 'c' gives [-Dx=a b, c]. An unclosed quote swallows
    /// the rest of the line into the last token. An empty "" adds no token.
    /// </summary>
    private static List<string> Tokenize(string commandLine)
    {
        var list = new List<string>();
        var cur = new System.Text.StringBuilder();
        char quote = '\0';
        foreach (char ch in commandLine)
        {
            // Inside a quote, whitespace and the other quote character are kept literally.
            if (quote != '\0')
            {
                if (ch == quote) quote = '\0';
                else cur.Append(ch);
                continue;
            }
            // A quote that opens in the middle of a token joins onto the text before it with no
            // separator.
            if (ch == '"' || ch == '\'') { quote = ch; continue; }
            if (char.IsWhiteSpace(ch))
            {
                if (cur.Length > 0) { list.Add(cur.ToString()); cur.Clear(); }
                continue;
            }
            cur.Append(ch);
        }
        // Flushes the final token, which has no trailing whitespace to end it.
        if (cur.Length > 0) list.Add(cur.ToString());
        return list;
    }

    /// Whitelist = default user-data paths (files + folders protected from deletion
    /// and never overwritten by the modpack) merged with extras.
    private static (HashSet<string> files, List<string> folders) BuildWhitelist(
        IReadOnlyCollection<string>? extraFiles, IReadOnlyCollection<string>? extraFolders)
    {
        // A case-insensitive set, so "Options.txt" on disk matches "options.txt".
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string f in DefaultWhitelistFiles)
            files.Add(NormalizeRel(f));
        if (extraFiles is not null)
            foreach (string f in extraFiles)
                if (!string.IsNullOrWhiteSpace(f)) files.Add(NormalizeRel(f));

        var folders = new List<string>();
        // Strips trailing slashes and then appends exactly one, removing case-insensitive
        // duplicates. A blank entry or "/" normalizes to empty and is skipped, so no entry can
        // whitelist the whole root.
        void AddFolder(string d)
        {
            string n = NormalizeRel(d).TrimEnd('/');
            if (n.Length > 0 && !folders.Contains($"{n}/", StringComparer.OrdinalIgnoreCase))
                folders.Add($"{n}/");
        }
        foreach (string d in DefaultWhitelistFolders) AddFolder(d);
        if (extraFolders is not null)
            foreach (string d in extraFolders)
                if (!string.IsNullOrWhiteSpace(d)) AddFolder(d);

        return (files, folders);
    }

    /// <summary>
    /// True on an exact file match, or when the path starts with any folder prefix;
    /// "saves/W/level.dat" matches "saves/". The folders are scanned linearly.
    /// </summary>
    private static bool IsWhitelisted(string relative, HashSet<string> files, List<string> folders)
    {
        string key = NormalizeRel(relative);
        if (files.Contains(key)) return true;
        foreach (string folder in folders)
            if (key.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Path-traversal guard: the resolved target must stay inside the game folder.</summary>
    private static bool IsInsideRoot(string root, string fullPath)
    {
        // GetRelativePath gives "." for the root itself, and ".." or a "../" prefix for paths
        // outside it. On another drive it returns a rooted path. All of these are rejected, so the
        // root itself is never a valid target. A name such as "..foo" is still allowed, because
        // only ".." followed by a separator counts as escaping.
        string rel = Path.GetRelativePath(root, fullPath);
        return rel != "."
            && rel != ".."
            && !rel.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal)
            && !rel.StartsWith("../", StringComparison.Ordinal)
            && !Path.IsPathRooted(rel);
    }

    /// Downloads only files whose contents changed.
    public async Task DownloadManifestAsync(
        string gameDir,
        IReadOnlyList<FileDto> files,
        ProgressCallback onProgress,
        CancellationToken ct,
        IReadOnlyCollection<string>? managedDirs = null,
        IReadOnlyCollection<string>? whitelistFiles = null,
        IReadOnlyCollection<string>? whitelistFolders = null,
        Action<ManifestDownloadProgress>? onTransferProgress = null,
        bool verifyAllFiles = false)
    {
        // Honors a cancellation that arrives before anything touches the disk.
        ct.ThrowIfCancellationRequested();
        // An absolute root keeps every later GetFullPath target and every lookup in the expected
        // set in the same form.
        string root = Path.GetFullPath(gameDir);
        ContainedGamePath.Ensure(root, root);
        Directory.CreateDirectory(root);

        // total counts every manifest entry, reused ones included, so done reaches total only
        // after both reuse and download.
        int total = files.Count;
        int done = 0;
        int reused = 0;          // kept on disk without downloading
        int checkedFiles = 0;
        // Built once and shared by the check loop and by pruning, so both treat exactly the same
        // paths as user-owned.
        var (wlFiles, wlFolders) = BuildWhitelist(whitelistFiles, whitelistFolders);
        // Save is called in the finally block on success and on failure alike, so hashes already
        // verified before a cancel are not lost.
        var hashCache = HashCache.Load(root);
        // Holds absolute target paths, and pruning keeps exactly these. expectedOptionalBases lets
        // the pruner also keep "X.disabled" when X is optional.
        var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var expectedOptionalBases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Filled only during the check loop and only read during the parallel phase, so indexing
        // it without a lock is fine.
        var toDownload = new List<(FileDto file, string relative, string target)>();
        // Guards the byte counters, done, lastReport, currentStage and onProgress calls against
        // the four workers.
        object sync = new();
        var clock = Stopwatch.StartNew();
        // Starting at -100 lets the very first unforced report through the 100 ms throttle.
        long lastReport = -100;
        long networkBytes = 0, resumedBytes = 0, usefulBytes = 0, totalBytes = 0;
        string currentStage = "checking";
        // Unforced calls are throttled to one per 100 ms; with calls at 0, 40 and 120 ms, those at
        // 0 and 120 fire. currentStage is updated even when throttled, so the catch block reports
        // the right stage. The count sent is checkedFiles while checking and done afterwards. The
        // lock is re-entrant, so the download callback can call this while already holding sync.
        void Report(string stage, string message, bool force = false)
        {
            lock (sync)
            {
                currentStage = stage;
                if (!force && clock.ElapsedMilliseconds - lastReport < 100) return;
                lastReport = clock.ElapsedMilliseconds;
                onTransferProgress?.Invoke(new ManifestDownloadProgress(
                    stage, stage == "checking" ? checkedFiles : done, total, usefulBytes,
                    totalBytes, reused, toDownload.Count, message, networkBytes, resumedBytes));
            }
        }

        try
        {
            Report("checking", "Проверка файлов сборки", true);
            foreach (FileDto file in files)
            {
                ct.ThrowIfCancellationRequested();

                if (string.IsNullOrWhiteSpace(file.Directory) || string.IsNullOrWhiteSpace(file.Hash))
                    throw new InvalidDataException("В манифесте отсутствует путь или SHA-1 файла.");
                // Backslashes are turned into slashes, so Windows-style entries resolve on any OS.
                string relative = file.Directory.Replace('\\', '/');
                string target = Path.GetFullPath(Path.Combine(root, relative));
                // Never write outside the game folder (path-traversal guard).
                if (!IsInsideRoot(root, target))
                    throw new IOException("Путь файла вне папки игры.");
                // Recomputed from the canonical target, so "mods/../mods/a.jar" becomes
                // "mods/a.jar" for the whitelist, reserved-path and cache-key checks.
                relative = Path.GetRelativePath(root, target).Replace('\\', '/');
                // The reserved path would make file-to-directory conflicts capable of
                // removing the only verified copy of a downloaded file. Reject such a
                // manifest instead of either overwriting it or silently skipping it.
                if (relative.Split('/')[0].Equals(VerifiedFileDownloader.PartialDirectory, StringComparison.OrdinalIgnoreCase) ||
                    relative.Equals(".prilebex-hashcache.json", StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Манифест использует служебный путь загрузчика.");
                ContainedGamePath.Ensure(root, target);
                // Duplicates are found on the absolute path, case-insensitively, so "Mods/A.jar"
                // and "mods/a.jar" collide.
                if (!expected.Add(target))
                    throw new InvalidDataException($"Повторяющийся путь в манифесте: {relative}");
                if (file.IsOptional) expectedOptionalBases.Add(target);

                // The order of the branches matters: a whitelisted file is counted before any
                // hashing, so its content is never compared.
                if (IsWhitelisted(relative, wlFiles, wlFolders) && File.Exists(target))
                {
                    // User-owned zone (saves, screenshots, options, servers.dat…):
                    // an existing user's file is never verified or overwritten — configs
                    // and worlds survive every modpack update.
                    reused++;
                    done++;
                    onProgress(done, total, file.Size, relative);
                }
                else if (file.IsOptional && File.Exists(target + ".disabled") && !File.Exists(target))
                {
                    // An optional mod the user disabled (renamed to .disabled) counts as present.
                    reused++;
                    done++;
                    onProgress(done, total, file.Size, relative);
                }
                else if (File.Exists(target) && await FileMatchesAsync(
                        target, relative, file.Hash, hashCache, ct, verifyAllFiles))
                {
                    reused++;
                    done++;
                    onProgress(done, total, file.Size, relative);
                }
                else
                {
                    // Missing or mismatched files are queued here and fetched after the whole
                    // check finishes.
                    toDownload.Add((file, relative, target));
                }
                checkedFiles++;
                Report("checking", relative);
            }
            Report("checking", "Проверка файлов завершена", true);
            // Counts only files still to download, with negative sizes clamped to 0, so
            // usefulBytes climbs toward this value.
            totalBytes = toDownload.Sum(item => Math.Max(0, item.file.Size));
            Report("modpack", toDownload.Count > 0 ? "Скачивание сборки" : "Файлы сборки актуальны", true);

            // A few concurrent HTTP streams pay off on many SSD-bound mods.
            using var downloader = new VerifiedFileDownloader(_http, _downloadStallTimeout);
            // Starts at -1 so the first Interlocked.Increment yields index 0; each index is
            // claimed by exactly one worker.
            int next = -1;
            // Starts min(4, count) workers; with nothing to download there are none and WhenAll
            // completes at once. WhenAll waits for every worker and then rethrows a failure.
            await Task.WhenAll(Enumerable.Range(0, Math.Min(4, toDownload.Count)).Select(async _ =>
            {
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    int i = Interlocked.Increment(ref next);
                    if (i >= toDownload.Count) break;
                    var item = toDownload[i];
                    // The callback's bytes is a running total for this file, so only the increase
                    // since the last call is added. Calls with 100 and then 250 add 100 and then
                    // 150.
                    long present = 0;
                    await downloader.DownloadAsync(
                        root, ResolveUrl(item.file), item.target, item.file.Hash, item.file.Size,
                        (bytes, received, resumed, force) =>
                        {
                            lock (sync)
                            {
                                usefulBytes += bytes - present;
                                present = bytes;
                                // received and resumed are added as given, as per-call amounts.
                                networkBytes += received;
                                resumedBytes += resumed;
                                Report("modpack", item.relative, force);
                            }
                        }, ct);
                    // Records the hash after a successful download, so the next run can skip
                    // hashing this file.
                    hashCache.Update(item.relative, item.target, item.file.Hash);

                    // The increment and the callback share one lock, so callers see done rise one
                    // step at a time.
                    lock (sync)
                    {
                        done++;
                        onProgress(done, total, item.file.Size, item.relative);
                        Report("modpack", item.relative, true);
                    }
                }
            }));
            // Catches a cancel that lands after the last worker has finished, before pruning
            // deletes anything.
            ct.ThrowIfCancellationRequested();

            // Prune stale files only in directories the manifest owns; user zone
            // and config are never deleted regardless.
            Report("cleanup", "Очистка устаревших файлов", true);
            // Reached only after every download succeeded; any exception skips pruning, so a
            // partial run deletes nothing.
            int pruned = PruneManagedDirectories(root, managedDirs ?? DefaultManagedDirs, expected,
                expectedOptionalBases, wlFiles, wlFolders, ct);
            ct.ThrowIfCancellationRequested();
            VerifiedFileDownloader.PruneCompletedPartials(root, ct);
            Report("cleanup", pruned > 0 ? $"Удалено устаревших файлов: {pruned}" : "Файлы сборки готовы", true);

            // An extra callback with done equal to total reports how many files were removed.
            if (pruned > 0)
                onProgress(total, total, 0, $"Очистка: удалено лишних файлов — {pruned}");
        }
        catch
        {
            // Reports the stage that was active when the failure happened, then rethrows the
            // original exception.
            Report(currentStage, ct.IsCancellationRequested ? "Загрузка отменена" : "Загрузка прервана", true);
            throw;
        }
        finally
        {
            hashCache.Save();
        }
    }

    /// <summary>
    /// A cache hit returns true without reading the file; verifyAllFiles forces a full hash. A
    /// computed match is written to the cache so a later run can hit it. A mismatch is not
    /// recorded.
    /// </summary>
    private static async Task<bool> FileMatchesAsync(string target, string relative,
        string expectedHash, HashCache cache, CancellationToken ct, bool verifyAllFiles = false)
    {
        if (!verifyAllFiles && cache.TryGetVerified(relative, target, expectedHash))
            return true;
        if (!await Sha1MatchesAsync(target, expectedHash, ct)) return false;
        cache.Update(relative, target, expectedHash);
        return true;
    }

    /// <summary>
    /// Walks each managed tree depth-first with an explicit stack, so deep trees need no recursion.
    /// It skips unsafe paths, the partial-download folder, whitelisted paths, expected files and
    /// "X.disabled" when X is optional. Directories are descended but never deleted. Unreadable
    /// folders and undeletable files are passed over silently. It returns the number of files
    /// deleted.
    /// </summary>
    private static int PruneManagedDirectories(
        string root,
        IReadOnlyCollection<string> managedDirs,
        HashSet<string> expected,
        HashSet<string> expectedOptionalBases,
        HashSet<string> whitelistFiles,
        List<string> whitelistFolders,
        CancellationToken ct)
    {
        int pruned = 0;
        foreach (string dir in managedDirs)
        {
            ct.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(dir)) continue;
            // Resolved the same way as manifest entries; a directory outside the root, or equal to
            // it, is skipped.
            string managed = Path.GetFullPath(Path.Combine(root, dir.Replace('\\', '/')));
            if (!IsInsideRoot(root, managed) || !ContainedGamePath.IsSafe(root, managed) ||
                !Directory.Exists(managed)) continue;

            var pending = new Stack<string>();
            pending.Push(managed);
            while (pending.TryPop(out string? current))
            {
                ct.ThrowIfCancellationRequested();
                if (!ContainedGamePath.IsSafe(root, current)) continue;
                string[] entries;
                try { entries = Directory.GetFileSystemEntries(current); }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                foreach (string path in entries)
                {
                    ct.ThrowIfCancellationRequested();
                    if (!ContainedGamePath.IsSafe(root, path)) continue;
                    string relative = NormalizeRel(Path.GetRelativePath(root, path));
                    if (relative.Split('/')[0].Equals(VerifiedFileDownloader.PartialDirectory, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // The whitelist is checked before directories are pushed, so protected folders
                    // are never even descended.
                    if (IsWhitelisted(relative, whitelistFiles, whitelistFolders)) continue;
                    if (Directory.Exists(path)) { pending.Push(path); continue; }
                    if (expected.Contains(path)) continue;
                    // For example, when mods/opt.jar is optional, mods/opt.jar.disabled is kept.
                    if (path.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase) &&
                        expectedOptionalBases.Contains(path[..^".disabled".Length])) continue;
                    try
                    {
                        ct.ThrowIfCancellationRequested();
                        ContainedGamePath.Ensure(root, path);
                        File.Delete(path);
                        pruned++;
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }
        return pruned;
    }

    /// <summary>
    /// A URL in the manifest wins; otherwise the file is fetched from the host by its hash.
    /// </summary>
    private string ResolveUrl(FileDto file) => string.IsNullOrWhiteSpace(file.Url) ? $"{_host}/api/v1/file/{file.Hash}" : file.Url!;

    /// <summary>
    /// In this class it is called only for the installer jar, with no expected hash. The body is
    /// written to a ".part" file next to the target, and the target is replaced only after a
    /// complete write. On any failure, cancel included, the temp file is removed and the error
    /// rethrown.
    /// </summary>
    private async Task DownloadFileAsync(string url, string target, CancellationToken ct,
        string? expectedHash = null)
    {
        // ResponseHeadersRead streams the body instead of buffering it; a non-success status
        // throws before any temp file is created.
        using var res = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();

        // Write to a temp file, then rename — never leave a half-downloaded jar behind.
        string temp = target + ".part";
        try
        {
            // The streams are disposed at the end of this block, so the file is closed before it
            // is hashed and moved.
            await using (var fs = File.Create(temp))
            await using (var httpStream = await res.Content.ReadAsStreamAsync(ct))
            {
                await httpStream.CopyToAsync(fs, ct);
            }

            if (expectedHash is not null && !await Sha1MatchesAsync(temp, expectedHash, ct))
                throw new InvalidOperationException("контрольная сумма не совпала");
            // The existing target is deleted first because File.Move without overwrite throws when
            // the destination exists.
            if (File.Exists(target)) File.Delete(target);
            File.Move(temp, target);
        }
        catch
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Convert.ToHexString yields uppercase, and the comparison ignores case, so the manifest may
    /// use either case. Cancellation is rethrown; any other error, such as a missing or locked
    /// file, returns false and so leads to a re-download.
    /// </summary>
    private static async Task<bool> Sha1MatchesAsync(string path, string expected, CancellationToken ct)
    {
        try
        {
            await using var stream = File.OpenRead(path);
            using var sha = SHA1.Create();
            byte[] hash = await sha.ComputeHashAsync(stream, ct);
            string actual = Convert.ToHexString(hash);
            return actual.Equals(expected, StringComparison.OrdinalIgnoreCase);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Подготовка, установка и запуск Майнкрафта одним шагом (ядро CmlLib).
    /// Если выбран загрузчик (Forge/NeoForge), перед запуском он устанавливается сам.
    /// </summary>
    public async Task<Process> BuildProcessAsync(
        string gameDir,
        string gameVersion,
        string modLoaderType,
        string loaderVersion,
        string launchVersion,
        MSession session,
        int ramMb,
        bool fullScreen,
        int width,
        int height,
        string jvmArguments,
        string gameArguments,
        string serverIp,
        int serverPort,
        InstallProgress report,
        CancellationToken ct)
    {
        var mcPath = new MinecraftPath(gameDir);
        var launcher = new MinecraftLauncher(mcPath);

        var option = new MLaunchOption
        {
            Session = session,
            MaximumRamMb = ramMb,
            FullScreen = fullScreen,
            ScreenWidth = width,
            ScreenHeight = height,
        };
        // A blank IP leaves the server unset; a port of 0 or less becomes 25565.
        if (!string.IsNullOrWhiteSpace(serverIp))
        {
            option.ServerIp = serverIp;
            option.ServerPort = serverPort > 0 ? serverPort : 25565;
        }
        // Each token becomes one argument, so a quoted group with spaces stays a single argument.
        if (!string.IsNullOrWhiteSpace(jvmArguments))
            option.ExtraJvmArguments = Tokenize(jvmArguments).Select(arg => new MArgument(arg)).ToList();
        if (!string.IsNullOrWhiteSpace(gameArguments))
            option.ExtraGameArguments = Tokenize(gameArguments).Select(arg => new MArgument(arg)).ToList();

        // A loader type without a launchVersion falls back to a vanilla launch.
        bool useLoader = !string.IsNullOrWhiteSpace(modLoaderType)
                         && !modLoaderType.Equals("Vanilla", StringComparison.OrdinalIgnoreCase)
                         && !string.IsNullOrWhiteSpace(launchVersion);

        // With a loader, launchVersion is used. Otherwise gameVersion is used, and if it is blank,
        // launchVersion or "".
        string versionToLaunch = useLoader ? launchVersion! : (!string.IsNullOrWhiteSpace(gameVersion) ? gameVersion : (launchVersion ?? ""));

        // Загрузчик — отдельная версия (NeoForge/Forge/Fabric). Сам по себе Java и базовые
        // ассеты он не скачивает: без ванили сначала ставим её (Java + assets + libraries),
        // затем запускаем установщик загрузчика. Если версия загрузчика уже установлена —
        // установщик не трогается.
        if (useLoader)
        {
            // An empty loaderVersion throws inside only when the loader version is not already
            // installed.
            await EnsureModLoaderInstalledAsync(gameDir, launcher, modLoaderType!, gameVersion, loaderVersion ?? string.Empty,
                launchVersion!, report, ct);
        }

        // Подготовка базовых файлов игры (client/libraries/natives/assets) — ванила.
        report("client", "Подготовка файлов игры", 0, 0, 0, 0);
        // This state is shared by both progress handlers, so every report carries the latest
        // stage, task counts and byte counts together.
        string curStage = "client", curLabel = "Файлы игры";
        int curDone = 0, curTotal = 0;
        long curDoneBytes = 0, curTotalBytes = 0;

        void FireVanilla() => report(curStage, curLabel, curDone, curTotal, curDoneBytes, curTotalBytes);

        void ApplyInstall(InstallerProgressChangedEventArgs e)
        {
            // An unclassified name keeps the previous stage and label, and task counts change only
            // when a total is known.
            var (stage, label) = ClassifyInstall(e.Name);
            if (stage.Length > 0)
            {
                curStage = stage;
                curLabel = label;
            }

            if (e.TotalTasks > 0)
            {
                curTotal = e.TotalTasks;
                curDone = e.ProgressedTasks;
            }

            FireVanilla();
        }

        void ApplyBytes(ByteProgress e)
        {
            curDoneBytes = e.ProgressedBytes;
            curTotalBytes = e.TotalBytes;
            FireVanilla();
        }

        var vanillaInstallProgress = new Progress<InstallerProgressChangedEventArgs>(ApplyInstall);
        var vanillaByteProgress = new Progress<ByteProgress>(ApplyBytes);

        // Installs whatever is missing for versionToLaunch, then builds the process with the
        // launch options.
        var process = await launcher.InstallAndBuildProcessAsync(
            versionToLaunch, option,
            vanillaInstallProgress, vanillaByteProgress,
            ct);
        // Sends the last task total as both done and total to show a full bar.
        report("starting", "Запуск игры", curTotal, curTotal, 0, 0);
        // Kept so that Stop can kill it later.
        _process = process;
        return process;
    }

    /// <summary>
    /// The presence of versions/&lt;launchVersion&gt;/&lt;launchVersion&gt;.json is the only
    /// installed marker; if it exists, this returns without any network access. Otherwise it
    /// installs vanilla gameVersion, locates Java, downloads the installer to the temp folder and
    /// runs it headless. It then requires the marker file to exist.
    /// </summary>
    private async Task EnsureModLoaderInstalledAsync(
        string gameDir,
        MinecraftLauncher launcher,
        string modLoaderType,
        string gameVersion,
        string loaderVersion,
        string launchVersion,
        InstallProgress report,
        CancellationToken ct)
    {
        string versionJson = Path.Combine(gameDir, "versions", launchVersion, launchVersion + ".json");
        if (File.Exists(versionJson)) return;

        if (string.IsNullOrWhiteSpace(loaderVersion))
            throw new InvalidOperationException("Не указана версия загрузчика (поле «Версия загрузчика» в профиле).");

        // Шаг 1: без ванилы Forge/NeoForge упадёт с «не удалось найти Java».
        report("client", "Установка Java и базовых файлов", 0, 0, 0, 0);
        var vanillaProgress = new Progress<InstallerProgressChangedEventArgs>(e =>
        {
            var (stage, label) = ClassifyInstall(e.Name);
            report(stage.Length > 0 ? stage : "client",
                label.Length > 0 ? label : "Установка базовых файлов",
                e.ProgressedTasks, e.TotalTasks, 0, 0);
        });
        var vanillaBytes = new Progress<ByteProgress>(e =>
            report(string.Empty, string.Empty, 0, 0, e.ProgressedBytes, e.TotalBytes));
        // Installs the base gameVersion, not launchVersion.
        await launcher.InstallAsync(gameVersion, vanillaProgress, vanillaBytes, ct);

        var gameInfo = await launcher.GetVersionAsync(gameVersion, ct);
        // The Java path comes from the version info, with the default path as a fallback; the
        // result must be an existing file.
        string javaPath = launcher.GetJavaPath(gameInfo);
        if (string.IsNullOrWhiteSpace(javaPath) || !File.Exists(javaPath))
            javaPath = launcher.GetDefaultJavaPath();
        if (string.IsNullOrWhiteSpace(javaPath) || !File.Exists(javaPath))
            throw new InvalidOperationException("Не удалось найти Java для установки загрузчика.");

        // Шаг 2: установщик Forge/NeoForge (запускается в headless-режиме).
        string url = ResolveLoaderInstallerUrl(modLoaderType, gameVersion, loaderVersion);

        report("loader", $"Скачивание установщика {modLoaderType} {loaderVersion}", 0, 0, 0, 0);
        // Named from the loader type and version in the temp folder, and deleted in the finally
        // block once the installer has been started.
        string installerJar = Path.Combine(Path.GetTempPath(), $"prilebex-{modLoaderType.ToLowerInvariant()}-{loaderVersion}-installer.jar");
        await DownloadFileAsync(url, installerJar, ct);

        string profilesPath = Path.Combine(gameDir, "launcher_profiles.json");
        // A minimal profiles file is written only when none exists; an existing one is left as is.
        if (!File.Exists(profilesPath))
            await File.WriteAllTextAsync(profilesPath, "{\"profiles\":{},\"selectedProfile\":\"\",\"clientToken\":\"\"}", ct);

        report("loader", $"Установка {modLoaderType} {loaderVersion}", 0, 0, 0, 0);

        // stderr is captured for the failure message; stdout is not redirected.
        var psi = new ProcessStartInfo
        {
            FileName = javaPath,
            RedirectStandardError = true,
            RedirectStandardOutput = false,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ArgumentList passes each argument separately, so a gameDir containing spaces needs no
        // quoting.
        psi.ArgumentList.Add("-jar");
        psi.ArgumentList.Add(installerJar);
        psi.ArgumentList.Add("--install-client");
        psi.ArgumentList.Add(gameDir);

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Не удалось запустить установщик загрузчика.");
        try
        {
            // stderr is read to the end before waiting for exit, so a full pipe cannot stall the
            // installer. The exit code is not checked; success is judged by the version JSON.
            string stderr = await proc.StandardError.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);
            if (!File.Exists(versionJson))
            {
                // The last non-blank stderr line is appended; "a\nb\n\n" gives "b".
                string? tail = stderr.Split('\n').LastOrDefault(l => l.Trim().Length > 0)?.Trim();
                throw new InvalidOperationException($"Установка {modLoaderType} не создала версию {launchVersion}. {tail ?? ""}");
            }
        }
        catch (OperationCanceledException)
        {
            // On cancel, the installer and its child processes are killed before rethrowing.
            try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
            throw;
        }
        finally
        {
            try { File.Delete(installerJar); } catch { }
        }
    }

    /// <summary>URL канонического установщика Forge/NeoForge для выбранного лоадера.</summary>
    private static string ResolveLoaderInstallerUrl(string modLoaderType, string gameVersion, string loaderVersion)
    {
        // NeoForge URLs use only the loader version. Forge URLs join the game and loader versions,
        // so 1.20.1 and 47.2.0 give forge-1.20.1-47.2.0-installer.jar. Any other type throws.
        if (modLoaderType.Equals("NeoForge", StringComparison.OrdinalIgnoreCase))
            return $"https://maven.neoforged.net/releases/net/neoforged/neoforge/{loaderVersion}/neoforge-{loaderVersion}-installer.jar";
        if (modLoaderType.Equals("Forge", StringComparison.OrdinalIgnoreCase))
            return $"https://maven.minecraftforge.net/net/minecraftforge/forge/{gameVersion}-{loaderVersion}/forge-{gameVersion}-{loaderVersion}-installer.jar";

        throw new InvalidOperationException($"Автоустановка загрузчика «{modLoaderType}» не поддерживается — положите файлы клиента в папку профиля вручную.");
    }

    public void Stop()
    {
        // Does nothing when no process was built or it has already exited; errors from Kill are
        // ignored.
        try { if (_process is { HasExited: false }) _process.Kill(entireProcessTree: true); }
        catch { }
    }

    /// <summary>
    /// Writes <c>servers.dat</c> (NBT) so server entries appear in the in-game
    /// Multiplayer list. Best-effort: a failure here must not block launching the game.
    /// </summary>
    public void WriteServersDat(string gameDir, IReadOnlyList<ServerDto> servers)
    {
        try
        {
            // A null or empty list leaves servers.dat untouched.
            if (servers is null || servers.Count == 0) return;
            var list = new fNbt.NbtList("servers", fNbt.NbtTagType.Compound);
            var ips = new HashSet<string>();
            foreach (var s in servers)
            {
                if (string.IsNullOrWhiteSpace(s.Ip)) continue;
                // A port of 0 or 25565 writes the bare IP; otherwise, for example, host h with
                // port 25566 becomes "h:25566".
                string ip = (s.Port == 0 || s.Port == 25565) ? s.Ip : $"{s.Ip}:{s.Port}";
                var entry = new fNbt.NbtCompound();
                // A blank name becomes "Server".
                entry.Add(new fNbt.NbtString("name", string.IsNullOrWhiteSpace(s.Name) ? "Server" : s.Name));
                entry.Add(new fNbt.NbtString("ip", ip));
                list.Add(entry);
                ips.Add(ip);
            }
            // If every entry had a blank IP, the existing file is left unchanged.
            if (list.Count == 0) return;

            // The servers the user added in game follow the profile's; a saved entry with a profile
            // server's address is that server's entry from an earlier launch and is replaced.
            string path = Path.Combine(gameDir, "servers.dat");
            // Saved entries are copied after the profile's entries. Those whose ip exactly equals
            // a profile ip are dropped, and a missing ip counts as "". An unreadable existing file
            // throws into the catch block, so nothing is rewritten.
            if (File.Exists(path) && new fNbt.NbtFile(path).RootTag.Get<fNbt.NbtList>("servers") is { } saved)
                foreach (fNbt.NbtCompound entry in saved)
                    if (!ips.Contains(entry.Get<fNbt.NbtString>("ip")?.Value ?? ""))
                        list.Add(new fNbt.NbtCompound(entry));

            // Written as an unnamed root compound, uncompressed.
            var root = new fNbt.NbtCompound("");
            root.Add(list);
            Directory.CreateDirectory(gameDir);
            new fNbt.NbtFile(root).SaveToFile(path, fNbt.NbtCompression.None);
        }
        catch (Exception ex)
        {
            // Only logged to stderr, so launching continues.
            Console.Error.WriteLine("[servers.dat] " + ex.Message);
        }
    }

    /// <summary>
    /// Ставит брендовый ресурс-пак, вшитый в сборку лаунчера, и один раз прописывает
    /// его в options.txt юзера — дальше юзер может выключать его как обычный ресурс-пак.
    /// </summary>
    public void EnsureBrandingPack(string gameDir)
    {
        try
        {
            string packsDir = Path.Combine(gameDir, "resourcepacks");
            Directory.CreateDirectory(packsDir);
            string dest = Path.Combine(packsDir, "prilebex-branding.zip");

            // The pack is rewritten from the embedded resource on every call. A missing resource
            // returns before the marker step, so options.txt is not touched.
            using (Stream? pack = typeof(GameLauncher).Assembly.GetManifestResourceStream("prilebex-branding.zip"))
            {
                if (pack is null) return;
                using (FileStream fs = File.Create(dest))
                    pack.CopyTo(fs);
            }

            // Однократно помечаем «применившимся»: при первом запуске пак включается
            // сразу, но если юзер потом выключит его в «Ресурс-паках» — это его
            // решение, больше не возвращаем.
            string marker = Path.Combine(gameDir, ".prilebex-branding");
            // The marker limits the options.txt edit to the first successful call. If writing the
            // marker fails, the next call tries again, and EnableResourcePack returns early when
            // the entry is already present.
            if (!File.Exists(marker))
            {
                EnableResourcePack(gameDir, "file/prilebex-branding.zip");
                try { File.WriteAllText(marker, "1"); } catch { }
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[branding] " + ex.Message);
        }
    }

    /// <summary>Дописывает запись в resourcePacks options.txt, сохраняя порядок
    /// и не трогая остальное (для нового options.txt — редкий крайний случай).</summary>
    private static void EnableResourcePack(string gameDir, string entry)
    {
        string path = Path.Combine(gameDir, "options.txt");
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        string quoted = "\"" + entry + "\"";
        // Only the first line beginning with "resourcePacks:" is edited; every other line is kept
        // as is.
        int idx = lines.FindIndex(l => l.StartsWith("resourcePacks:", StringComparison.Ordinal));
        if (idx >= 0)
        {
            // A substring match counts as already enabled, and the file is not rewritten.
            if (lines[idx].Contains(entry, StringComparison.Ordinal)) return;
            string cur = lines[idx]["resourcePacks:".Length..].Trim();
            // JSON-массив: ["file/a","file/b"].
            string inner = cur.Length >= 2 && cur.StartsWith('[') && cur.EndsWith(']')
                ? cur[1..^1].Trim() : "";
            var items = inner.Length > 0
                ? inner.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList()
                : new List<string>();
            items.Add(quoted);
            lines[idx] = "resourcePacks:[" + string.Join(",", items) + "]";
        }
        else
        {
            // A missing key is appended as a new last line; for a new file, this is its only line.
            lines.Add("resourcePacks:[" + quoted + "]");
        }
        // The whole file is rewritten from the edited line list.
        File.WriteAllLines(path, lines);
    }
}
