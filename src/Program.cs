/*
 * Runs a small hand-written HTTP/1.1 server on the loopback interface that exposes a
 * LauncherBridge as JSON endpoints. Main accepts connections and hands each one to HandleClient
 * without waiting. HandleClient reads one request, checks the Host header, answers preflights,
 * requires the bearer nonce on everything except GET /health, and then dispatches by method and
 * path. Send closes each connection after one response. GET /api/events is the exception:
 * WriteEvents keeps that connection open as a server-sent event stream.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Prilebex.Launcher.Bridge;

internal class Program
{
    private static async Task Main(string[] args)
    {
        JsonSerializerOptions jsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };

        int port = LauncherConstants.BridgePort;
        // If the variable is unset or blank, a fresh 32-byte random nonce is used as 64 hex
        // characters and printed so the client can learn it.
        string bridgeNonce = Environment.GetEnvironmentVariable("PRILEBEX_BRIDGE_NONCE");
        if (string.IsNullOrWhiteSpace(bridgeNonce))
        {
            byte[] nonceBytes = RandomNumberGenerator.GetBytes(32);
            bridgeNonce = Convert.ToHexString(nonceBytes);
            Console.WriteLine($"prilebex bridge generated nonce: {bridgeNonce}");
        }
        LauncherStorage storage = new();
        using LauncherBridge bridge = new(storage);
        using CancellationTokenSource stop = new();

        TcpListener listener = new(IPAddress.Loopback, port);
        // Setting Cancel keeps Ctrl+C from killing the process; cancelling the token and stopping
        // the listener ends the pending accept and the loop, after which the bridge is disposed.
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            eventArgs.Cancel = true;
            stop.Cancel();
            listener.Stop();
        };

        listener.Start();
        Console.WriteLine($"prilebex bridge listening on http://127.0.0.1:{port}");

        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(stop.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (SocketException) when (stop.IsCancellationRequested)
            {
                break;
            }

            // Clients are not awaited, so a long-lived event stream does not block further
            // accepts.
            _ = Task.Run(async () =>
            {
                await HandleClient(client, bridge, jsonOptions, bridgeNonce);
            }, stop.Token);
        }
    }

    internal static async Task HandleClient(TcpClient client, LauncherBridge bridge, JsonSerializerOptions jsonOptions, string nonce)
    {
        // The using on the client closes the socket when this method returns, so each connection
        // serves exactly one request.
        await using NetworkStream stream = client.GetStream();
        using TcpClient connection = client;
        object response = null;
        int statusCode = 200;
        string allowOrigin = null;

        try
        {
            MiniRequest request = await ReadRequest(stream);
            // This is computed before any check, so 403, 401 and 500 replies also carry CORS
            // headers for loopback origins. If ReadRequest throws, it stays null.
            allowOrigin = Origin(request);

            if (!HostAllowed(request.Headers))
            {
                await Send(stream, 403, new { ok = false, message = "Forbidden host" }, jsonOptions, allowOrigin);
                return;
            }

            // Preflights are answered without the nonce because browsers send them without the
            // Authorization header.
            if (request.Method == "OPTIONS")
            {
                await Send(stream, 204, new { ok = true }, jsonOptions, allowOrigin);
                return;
            }

            if (!(request is { Method: "GET", Path: "/health" }) && !Authorized(request, nonce))
            {
                await Send(stream, 401, new { ok = false, message = "Unauthorized" }, jsonOptions, allowOrigin);
                return;
            }

            // The event stream is handled before the switch because it produces no single response
            // object.
            if (request is { Method: "GET", Path: "/api/events" })
            {
                await WriteEvents(stream, bridge, jsonOptions, allowOrigin);
                return;
            }

            // The matches are exact. ReadRequest has already upper-cased the method and removed
            // the query and trailing slash, so GET /api/state/?x=1 reaches the state case.
            switch (request.Method, request.Path)
            {
                case ("GET", "/health"):
                    response = bridge.GetHealth();
                    break;
                case ("GET", "/api/state"):
                    response = await bridge.GetStateAsync();
                    break;
                case ("POST", "/api/auth/login"):
                    response = await bridge.LoginAsync(Body<LoginRequest>(request.Body, jsonOptions));
                    break;
                case ("POST", "/api/auth/token"):
                    response = await bridge.LoginByTokenAsync(Body<TokenLoginRequest>(request.Body, jsonOptions));
                    break;
                case ("POST", "/api/auth/logout"):
                    response = bridge.Logout();
                    break;
                case ("GET", "/api/profiles"):
                    response = await bridge.GetProfilesAsync();
                    break;
                case ("GET", "/api/account/summary"):
                    response = await bridge.GetAccountSummaryAsync();
                    break;
                case ("GET", "/api/settings"):
                    response = await bridge.GetSettingsAsync();
                    break;
                case ("PUT", "/api/settings"):
                    response = await bridge.UpdateSettingsAsync(Body<LauncherSettings>(request.Body, jsonOptions));
                    break;
                case ("GET", "/api/progress"):
                    response = bridge.GetProgress();
                    break;
                case ("GET", "/api/logs"):
                    response = bridge.GetGameLogs();
                    break;
                case ("POST", "/api/launch"):
                    response = await bridge.LaunchAsync(Body<LaunchRequest>(request.Body, jsonOptions));
                    break;
                case ("POST", "/api/launch/stop"):
                    response = bridge.StopGame();
                    break;
                case ("POST", "/api/mods/toggle"):
                    response = await bridge.ToggleModAsync(Body<ToggleModRequest>(request.Body, jsonOptions));
                    break;
                default:
                    response = await TryRead(request.Method, request.Path, bridge);
                    break;
            }

            // A null result from TryRead means no route matched. statusCode never changes, so
            // every result is sent as 200.
            if (response == null)
            {
                await Send(stream, 404, new { ok = false, message = "Not found" }, jsonOptions, allowOrigin);
                return;
            }

            await Send(stream, statusCode, response, jsonOptions, allowOrigin);
        }
        catch (Exception ex)
        {
            // Malformed JSON, a bad request line or a bridge exception all become a 500 whose
            // message is the exception text.
            await Send(stream, 500, new { ok = false, message = ex.Message }, jsonOptions, allowOrigin);
        }
    }

    /// <summary>
    /// Ticks run every 500 ms. Progress is sent whenever its JSON changes, state is checked every
    /// tenth tick (about 5 s), and a ping comment goes out every thirtieth tick. Tick 0 sends all
    /// three, so a new client gets the current progress and state at once.
    /// </summary>
    internal static async Task WriteEvents(NetworkStream stream, LauncherBridge bridge, JsonSerializerOptions jsonOptions, string allowOrigin)
    {
        List<string> headers =
        [
            "HTTP/1.1 200 OK",
            "Content-Type: text/event-stream; charset=utf-8",
            "Cache-Control: no-cache",
        ];
        if (allowOrigin != null)
        {
            headers.Add($"Access-Control-Allow-Origin: {allowOrigin}");
            headers.Add("Vary: Origin");
            headers.Add("Access-Control-Allow-Headers: Authorization, Content-Type");
        }
        headers.Add("Connection: keep-alive");
        // The two empty entries end the header block with a blank line. No Content-Length is sent,
        // so the body lasts until the socket closes.
        headers.Add(string.Empty);
        headers.Add(string.Empty);

        // Any exception, typically a write to a disconnected client, ends the stream silently, and
        // HandleClient then disposes the socket.
        try
        {
            await stream.WriteAsync(Encoding.ASCII.GetBytes(string.Join("\r\n", headers)));

            var lastProgress = string.Empty;
            var lastState = string.Empty;
            var tick = 0;
            while (true)
            {
                // Comparing the serialized strings detects a change in any field without needing
                // equality on the progress type.
                var progress = JsonSerializer.Serialize(bridge.GetProgress(), jsonOptions);
                if (progress != lastProgress)
                {
                    lastProgress = progress;
                    await SendEvent(stream, "progress", progress);
                }
                if (tick % 10 == 0)
                {
                    var state = JsonSerializer.Serialize(await bridge.GetStateAsync(), jsonOptions);
                    if (state != lastState)
                    {
                        lastState = state;
                        await SendEvent(stream, "state", state);
                    }
                }
                if (tick % 30 == 0)
                {
                    await stream.WriteAsync(Encoding.UTF8.GetBytes(": ping\n\n"));
                }
                tick++;
                await Task.Delay(500);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Unindented JSON escapes newlines inside strings, so the payload stays on one data line.
    /// </summary>
    internal static async Task SendEvent(NetworkStream stream, string eventName, string json)
        => await stream.WriteAsync(Encoding.UTF8.GetBytes($"event: {eventName}\ndata: {json}\n\n"));

    /// <summary>
    /// Prefixes are matched case-insensitively, unlike the switch. For example, GET
    /// /api/mods/My%20Pack calls GetModsAsync with "My Pack".
    /// </summary>
    internal static async Task<object> TryRead(string method, string path, LauncherBridge bridge)
    {
        if (method == "GET" && path.StartsWith("/api/textures/", StringComparison.OrdinalIgnoreCase))
        {
            string suffix = path.Substring("/api/textures/".Length);
            // The rest of the path is percent-decoded and passed on as one name, so
            // slashes encoded in it survive as one segment.
            string userName = Uri.UnescapeDataString(suffix);
            return await bridge.GetTextureAsync(userName);
        }

        // Trailing slashes are trimmed, so GET /api/mods/ becomes /api/mods, misses this prefix
        // and gets 404.
        if (method == "GET" && path.StartsWith("/api/mods/", StringComparison.OrdinalIgnoreCase))
        {
            string suffix = path.Substring("/api/mods/".Length);
            string profileName = Uri.UnescapeDataString(suffix);
            return await bridge.GetModsAsync(profileName);
        }

        return null;
    }

    /// <summary>
    /// Only "Bearer &lt;token&gt;" is accepted, with the scheme compared case-insensitively and
    /// surrounding spaces trimmed from the token.
    /// </summary>
    internal static bool Authorized(MiniRequest request, string nonce)
    {
        if (!request.Headers.TryGetValue("Authorization", out string auth) || string.IsNullOrWhiteSpace(auth))
        {
            return false;
        }

        const string prefix = "Bearer ";
        if (!auth.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string supplied = auth.Substring(prefix.Length).Trim();
        byte[] suppliedBytes = Encoding.UTF8.GetBytes(supplied);
        byte[] expectedBytes = Encoding.UTF8.GetBytes(nonce);
        // FixedTimeEquals returns false at once when the lengths differ, so a token of the wrong
        // length fails.
        return CryptographicOperations.FixedTimeEquals(suppliedBytes, expectedBytes);
    }

    internal static string Origin(MiniRequest request)
    {
        if (!request.Headers.TryGetValue("Origin", out string origin) || string.IsNullOrWhiteSpace(origin))
        {
            return null;
        }
        if (origin == "null")
        {
            return "null";
        }
        if (Uri.TryCreate(origin, UriKind.Absolute, out Uri uri) &&
            (uri.IsLoopback || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)))
        {
            return origin;
        }
        return null;
    }

    /// <summary>
    /// A missing Host header passes. Otherwise the port is stripped: "[::1]:8080" splits at ']'
    /// into "[::1", which trims to "::1". The comparison is case-sensitive.
    /// </summary>
    internal static bool HostAllowed(IReadOnlyDictionary<string, string> headers)
    {
        if (!headers.TryGetValue("Host", out string host) || string.IsNullOrWhiteSpace(host))
        {
            return true;
        }

        string name = (host.StartsWith('[') ? host.Split(']', 2)[0] : host.Split(':', 2)[0]).Trim().Trim('[', ']');
        return name == "127.0.0.1" || name == "localhost" || name == "::1";
    }

    internal static T Body<T>(string body, JsonSerializerOptions jsonOptions)
    {
        // A JSON null body makes the serializer return null, which becomes an exception here; an
        // empty body makes the serializer itself throw.
        T value = JsonSerializer.Deserialize<T>(body, jsonOptions);
        return value ?? throw new InvalidOperationException("Invalid request body");
    }

    internal static async Task<MiniRequest> ReadRequest(NetworkStream stream)
    {
        byte[] buffer = new byte[8192];
        using MemoryStream raw = new();

        int headerEnd = -1;
        while (headerEnd < 0)
        {
            int read = await stream.ReadAsync(buffer, 0, buffer.Length);
            if (read == 0)
            {
                throw new IOException("Client closed connection");
            }

            raw.Write(buffer, 0, read);
            // This counts every byte read so far, including any body bytes that arrived with the
            // headers.
            if (raw.Length > 64 * 1024)
            {
                throw new InvalidOperationException("Request headers too large");
            }

            // GetBuffer avoids a copy, and rescanning from the start finds a terminator that is
            // split across two reads.
            headerEnd = FindHeaderEnd(raw.GetBuffer(), (int)raw.Length);
        }

        byte[] rawBytes = raw.ToArray();
        // headerEnd points at the first \r of the terminator, so the terminator is excluded. The
        // HTTP version is ignored.
        string[] headerLines = Encoding.ASCII.GetString(rawBytes, 0, headerEnd).Split("\r\n");
        string[] requestLine = headerLines[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (requestLine.Length < 2)
        {
            throw new InvalidOperationException("Invalid request line");
        }

        Dictionary<string, string> headers = new(StringComparer.OrdinalIgnoreCase);
        int contentLength = 0;
        foreach (string line in headerLines.Skip(1))
        {
            int separator = line.IndexOf(':');
            if (separator <= 0)
            {
                continue;
            }
            string name = line.Substring(0, separator).Trim();
            string value = line.Substring(separator + 1).Trim();
            // A repeated header keeps its last value. An unparsable Content-Length becomes 0,
            // which means an empty body.
            headers[name] = value;
            if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
            {
                _ = int.TryParse(value, out contentLength);
            }
        }

        if (contentLength < 0 || contentLength > 32 * 1024 * 1024)
        {
            throw new InvalidOperationException("Invalid request body length");
        }

        // This skips the four terminator bytes. Bytes already read past them are the start of the
        // body.
        int bodyOffset = headerEnd + 4;
        using MemoryStream body = new();
        if (rawBytes.Length > bodyOffset)
        {
            body.Write(rawBytes, bodyOffset, rawBytes.Length - bodyOffset);
        }

        while (body.Length < contentLength)
        {
            // Each read asks for at most the remaining length. If the client closes early, the
            // shorter body is used as it is.
            int read = await stream.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, contentLength - (int)body.Length)));
            if (read == 0)
            {
                break;
            }
            body.Write(buffer, 0, read);
        }

        // For example, /api/settings/?a=1 becomes /api/settings, and a bare / trims to empty and
        // is restored below.
        string path = requestLine[1].Split('?', 2)[0].TrimEnd('/');
        if (string.IsNullOrEmpty(path))
        {
            path = "/";
        }

        return new MiniRequest(
            requestLine[0].ToUpperInvariant(),
            path,
            Encoding.UTF8.GetString(body.ToArray()),
            headers);
    }

    internal static int FindHeaderEnd(byte[] bytes, int length)
    {
        for (int i = 3; i < length; i++)
        {
            if (bytes[i - 3] == '\r' && bytes[i - 2] == '\n' && bytes[i - 1] == '\r' && bytes[i] == '\n')
            {
                return i - 3;
            }
        }

        return -1;
    }

    internal static async Task Send(NetworkStream stream, int statusCode, object value, JsonSerializerOptions jsonOptions, string allowOrigin)
    {
        // A 204 reply has no body even though a value is passed. Headers and payload are written
        // separately, and the JSON content type is sent either way.
        byte[] payload = statusCode == 204 ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, jsonOptions));
        List<string> headers =
        [
            $"HTTP/1.1 {statusCode} {StatusLine(statusCode)}",
            "Content-Type: application/json; charset=utf-8",
            $"Content-Length: {payload.Length}",
        ];
        if (allowOrigin != null)
        {
            headers.Add($"Access-Control-Allow-Origin: {allowOrigin}");
            headers.Add("Vary: Origin");
            headers.Add("Access-Control-Allow-Headers: Authorization, Content-Type");
            headers.Add("Access-Control-Allow-Methods: GET,POST,PUT,OPTIONS");
        }
        headers.Add("Connection: close");
        headers.Add(string.Empty);
        headers.Add(string.Empty);

        string headerString = string.Join("\r\n", headers);

        await stream.WriteAsync(Encoding.ASCII.GetBytes(headerString));

        if (payload.Length > 0)
        {
            await stream.WriteAsync(payload);
        }
    }

    /// <summary>
    /// Codes that are not listed get the phrase OK.
    /// </summary>
    internal static string StatusLine(int statusCode)
    {
        return statusCode switch
        {
            200 => "OK",
            204 => "No Content",
            401 => "Unauthorized",
            403 => "Forbidden",
            404 => "Not Found",
            500 => "Internal Server Error",
            _ => "OK"
        };
    }
}
