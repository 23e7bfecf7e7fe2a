/*
 * Downloads a file into a resumable partial file, checks its size and SHA-1 against manifest
 * values, and then moves it over the target. PartialPath names each partial file from the target's
 * relative path and the expected hash. DownloadAsync reuses any bytes already in that file, asks
 * the server for the rest with a Range request, and retries transient failures up to three
 * attempts. PruneCompletedPartials deletes leftover partial files whose names follow the
 * PartialPath pattern.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Prilebex.Launcher.Bridge;

internal sealed class VerifiedFileDownloader : IDisposable
{
    internal const string PartialDirectory = ".prilebex-downloads";

    /// <summary>
    /// Shared with the caller, who keeps ownership; Dispose does not close it.
    /// </summary>
    private HttpClient http;
    /// <summary>
    /// Idle limit for connecting and for each single read, not for the whole download.
    /// </summary>
    private TimeSpan stallTimeout;

    public VerifiedFileDownloader(HttpClient http, TimeSpan stallTimeout)
    {
        this.http = http;
        this.stallTimeout = stallTimeout;
    }

    /// <summary>
    /// The HttpClient belongs to the caller and stays open; nothing else is held.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// The scope is the uppercase SHA-256 hex of the relative path (64 characters) and the hash is
    /// lowercased (40 characters), giving a 110-character name. Two targets with the same content
    /// get separate partial files, and the hash's letter case cannot change the name.
    /// </summary>
    internal static string PartialPath(string root, string target, string hash)
    {
        string relative = Path.GetRelativePath(root, target);
        string scope = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(relative)));
        return Path.Combine(root, PartialDirectory, scope + "-" + hash.ToLowerInvariant() + ".part");
    }

    /// <summary>
    /// Deletes every .part entry whose name matches the PartialPath layout, whether finished or
    /// not; other files are left alone. IO and access errors are skipped, and only cancellation
    /// propagates.
    /// </summary>
    internal static void PruneCompletedPartials(string root, CancellationToken ct)
    {
        string directory = Path.Combine(root, PartialDirectory);
        if (!ContainedGamePath.IsSafe(root, directory) || !Directory.Exists(directory))
        {
            return;
        }

        string[] directoryEntries;
        try
        {
            directoryEntries = Directory.GetFiles(directory, "*.part");
        }
        catch (IOException)
        {
            // Стартовое обслуживание не должно блокировать проверку уже установленных файлов.
            return;
        }
        catch (UnauthorizedAccessException)
        {
            // Ограниченная папка частичных файлов не должна блокировать запуск.
            return;
        }

        foreach (string entry in directoryEntries)
        {
            ct.ThrowIfCancellationRequested();
            string name = Path.GetFileName(entry);
            // 64 + 1 + 40 + 5 = 110; Uri.IsHexDigit accepts both letter cases, so uppercase scopes
            // and lowercase hashes both pass.
            if (name.Length != 64 + 1 + 40 + ".part".Length || name[64] != '-' ||
                !name[..64].All(Uri.IsHexDigit) || !name.Substring(65, 40).All(Uri.IsHexDigit) ||
                !ContainedGamePath.IsSafe(root, entry))
            {
                continue;
            }
            try
            {
                ct.ThrowIfCancellationRequested();
                ContainedGamePath.Ensure(root, entry);
                File.Delete(entry);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
                // Защищённые записи остаются для следующей проверки, но текущий просмотр и запуск не блокируются.
            }
        }
    }

    internal async Task DownloadAsync(string root, string url, string target, string expectedHash,
        long expectedSize, Action<long, long, long, bool> progress, CancellationToken ct)
    {
        // Rejected before any path or file work, since the hash becomes part of the partial file's
        // name.
        if (expectedHash.Length != 40 || !expectedHash.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("Некорректная контрольная сумма SHA-1 в манифесте.");
        }
        string part = PartialPath(root, target, expectedHash);
        ContainedGamePath.Ensure(root, target);
        ContainedGamePath.Ensure(root, part);
        Directory.CreateDirectory(Path.GetDirectoryName(part)!);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        bool reportedResume = false;

        // Attempts are counted from 1; transient errors retry after 250 ms and then 500 ms, and a
        // third failure propagates.
        for (int attempt = 1; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                ContainedGamePath.Ensure(root, part);
                await using FileStream output = new(part, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.None, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
                // A partial file longer than the manifest size cannot be a prefix of the right
                // file, so it is emptied.
                if (expectedSize > 0 && output.Length > expectedSize)
                {
                    output.SetLength(0);
                }
                // Bytes kept from an earlier run; the third progress value carries them only on
                // the first report.
                long offset = output.Length;
                progress(offset, 0, reportedResume ? 0 : offset, true);
                reportedResume = true;

                // Накапливаем SHA-1 по мере записи: один проход диска вместо двух.
                using IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
                byte[] buffer = new byte[64 * 1024];
                int existing;
                // Hashes the existing prefix from position 0, which also leaves the stream at its
                // end so new bytes are appended.
                while ((existing = await output.ReadAsync(buffer, ct)) > 0)
                {
                    sha.AppendData(buffer, 0, existing);
                }
                // A full-size partial file with the right hash is installed without any request; a
                // wrong one is emptied. Matches has already reset the hash state in that case.
                if (expectedSize > 0 && offset == expectedSize)
                {
                    if (Matches(sha, expectedHash))
                    {
                        await output.DisposeAsync();
                        Install(root, part, target, ct);
                        progress(offset, 0, 0, true);
                        break;
                    }
                    output.SetLength(0);
                    output.Position = 0;
                    offset = 0;
                    progress(0, 0, 0, true);
                }

                // Таймаут покрывает и установку соединения: подвисший сервер не оставляет запуск без конца.
                using CancellationTokenSource operation = CancellationTokenSource.CreateLinkedTokenSource(ct);
                operation.CancelAfter(stallTimeout);
                using HttpRequestMessage request = new(HttpMethod.Get, url);
                // Кэш-файл должен иметь тот же поток байтов, что и SHA-1 из манифеста: прозрачная
                // транспортная компрессия исказила бы и частичную докачку, и установленный файл.
                request.Headers.AcceptEncoding.ParseAdd("identity");
                if (offset > 0)
                {
                    request.Headers.Range = new RangeHeaderValue(offset, null);
                }
                using HttpResponseMessage response = await http.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, operation.Token);
                // A 416 on a resume empties the file and throws InvalidDataException, which
                // IsTransient treats as retryable, so the next attempt starts from 0.
                if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && offset > 0)
                {
                    output.SetLength(0);
                    progress(0, 0, 0, true);
                    throw new InvalidDataException("Сервер отклонил диапазон; загрузка начнётся заново.");
                }
                response.EnsureSuccessStatusCode();

                if (response.StatusCode == HttpStatusCode.PartialContent)
                {
                    ContentRangeHeaderValue? range = response.Content.Headers.ContentRange;
                    // Example: offset 1000 and size 5000 require bytes 1000-4999/5000 and, if a
                    // Content-Length is sent, 4000 bytes.
                    if (range == null || range.Unit != "bytes" || range.From != offset ||
                        range.To is null || range.Length is null || range.To != range.Length - 1 ||
                        (expectedSize > 0 && range.Length != expectedSize) ||
                        (response.Content.Headers.ContentLength is long contentLength &&
                         contentLength != range.To - range.From + 1))
                    {
                        output.SetLength(0);
                        progress(0, 0, 0, true);
                        throw new InvalidDataException("Сервер вернул неверный диапазон файла.");
                    }
                }
                else if (response.StatusCode == HttpStatusCode.OK)
                {
                    // A 200 answer to a Range request carries the whole body, so the prefix and
                    // its hash state are dropped before writing.
                    if (offset > 0)
                    {
                        output.SetLength(0);
                        output.Position = 0;
                        offset = 0;
                        _ = sha.GetHashAndReset();
                        progress(0, 0, 0, true);
                    }
                }
                else
                {
                    throw new HttpRequestException("Неожиданный статус загрузки", null, response.StatusCode);
                }

                long position = offset;
                await using Stream input = await response.Content.ReadAsStreamAsync(operation.Token);
                while (true)
                {
                    // Таймаут относится к простою, а не к общей длительности большого файла.
                    operation.CancelAfter(stallTimeout);
                    int read = await input.ReadAsync(buffer, operation.Token);
                    // Disarmed after the read so that time spent writing to disk is not counted as
                    // a stall.
                    operation.CancelAfter(Timeout.InfiniteTimeSpan);
                    if (read == 0)
                    {
                        break;
                    }
                    progress(position, read, 0, false);
                    // Checked before writing, so no bytes past the manifest size ever reach the
                    // partial file.
                    if (expectedSize > 0 && position + read > expectedSize)
                    {
                        output.SetLength(0);
                        progress(0, 0, 0, true);
                        throw new InvalidDataException("Размер скачанного файла превышает манифест.");
                    }
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    sha.AppendData(buffer, 0, read);
                    position += read;
                    progress(position, 0, 0, false);
                }
                // A short body throws IOException and keeps the written bytes, so the next attempt
                // resumes from there.
                if (expectedSize > 0 && position != expectedSize)
                {
                    throw new IOException("Загрузка файла прервана до ожидаемого размера.");
                }
                if (!Matches(sha, expectedHash))
                {
                    output.SetLength(0);
                    progress(0, 0, 0, true);
                    throw new InvalidDataException("Контрольная сумма не совпала.");
                }
                await output.FlushAsync(ct);
                // The stream is opened with FileShare.None, so it must be closed before File.Move
                // can take the file.
                await output.DisposeAsync();
                Install(root, part, target, ct);
                progress(position, 0, 0, true);
                break;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (OperationCanceledException exception) when (attempt == 3)
            {
                throw new TimeoutException("Сервер не передаёт файл. Повторите загрузку позже.", exception);
            }
            catch (Exception exception) when (IsTransient(exception) && attempt < 3)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(250 * attempt), ct);
            }
        }
    }

    /// <summary>
    /// GetHashAndReset empties the hash state, so each IncrementalHash can be checked only once per
    /// pass.
    /// </summary>
    private static bool Matches(IncrementalHash sha, string expected) =>
        Convert.ToHexString(sha.GetHashAndReset()).Equals(expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Retries IO, data and cancellation errors, HTTP errors with no status such as connection
    /// failures, and 408, 429 and 5xx responses. Other 4xx statuses fail at once.
    /// </summary>
    private static bool IsTransient(Exception e) =>
        e is IOException or InvalidDataException or OperationCanceledException ||
        e is HttpRequestException { StatusCode: null or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests } or
             HttpRequestException { StatusCode: >= HttpStatusCode.InternalServerError };

    /// <summary>
    /// Both paths are passed to ContainedGamePath.Ensure again just before the move, and overwrite
    /// is on, so an existing target is replaced.
    /// </summary>
    private static void Install(string root, string part, string target, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        ContainedGamePath.Ensure(root, target);
        // Проверяем ссылочно-доверенную часть и под целевым файлом, и под самим частичным объектом.
        ContainedGamePath.Ensure(root, part);
        ct.ThrowIfCancellationRequested();
        File.Move(part, target, true);
    }
}
