/*
 * Calls the bridge Program's request parser and its access checks directly. Parse connects a
 * loopback socket pair and starts ReadRequest on the server end before any bytes arrive. It then
 * writes the given parts 50 ms apart, so the parser meets them in separate reads. The other tests
 * build MiniRequest values with case-insensitive header names to check Authorized, HostAllowed and
 * Origin.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Prilebex.Launcher.Bridge.Tests;

public class ProgramRulesTests
{
    private static async Task<MiniRequest> Parse(params string[] parts)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        using TcpClient server = await listener.AcceptTcpClientAsync();
        // The listener stops once the one connection is accepted, and the accepted socket stays
        // open.
        listener.Stop();
        var reading = Program.ReadRequest(server.GetStream());
        foreach (string part in parts)
        {
            await client.GetStream().WriteAsync(Encoding.UTF8.GetBytes(part));
            await Task.Delay(50);
        }
        return await reading;
    }

    [Fact]
    public async Task ReadRequest_finds_headers_split_across_reads_and_reads_the_body_to_its_length()
    {
        // The method is lowercase, the path has a trailing slash and a query, a header name is
        // split mid-word, and the blank line is split between "\r" and "\n". The parse must still
        // give POST, /api/state and the 5-byte body.
        MiniRequest request = await Parse("post /api/state/?x=1 HTTP/1.1\r\nhost: 127.0.0.1\r\nContent-Le",
            "ngth: 5\r\n\r", "\nhel", "lo");

        Assert.Equal("POST", request.Method);
        Assert.Equal("/api/state", request.Path);
        Assert.Equal("hello", request.Body);
        Assert.Equal("127.0.0.1", request.Headers["Host"]);
    }

    [Fact]
    public async Task ReadRequest_maps_the_root_to_a_slash_and_refuses_a_body_past_32_MiB()
    {
        Assert.Equal("/", (await Parse("GET /?q HTTP/1.1\r\n\r\n")).Path);
        // 40 000 000 bytes is over 32 MiB (33 554 432 bytes), so the read throws without any body
        // being sent.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Parse("POST / HTTP/1.1\r\nContent-Length: 40000000\r\n\r\n"));
    }

    private static MiniRequest WithHeaders(params (string, string)[] headers) =>
        new("GET", "/", "", headers.ToDictionary(h => h.Item1, h => h.Item2, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// The Bearer scheme is matched without regard to case, and extra spaces around the token are
    /// accepted. A shorter token or a Basic header fails.
    /// </summary>
    [Theory]
    [InlineData("Bearer secret", true)]
    [InlineData("bearer  secret ", true)]
    [InlineData("Bearer secre", false)]
    [InlineData("Basic secret", false)]
    public void Authorized_compares_the_bearer_with_the_nonce(string header, bool expected) =>
        Assert.Equal(expected, Program.Authorized(WithHeaders(("authorization", header)), "secret"));

    [Fact]
    public void Authorized_refuses_a_request_without_the_header() =>
        Assert.False(Program.Authorized(WithHeaders(), "secret"));

    [Theory]
    [InlineData("localhost:8080", true)]
    [InlineData("[::1]:5000", true)]
    [InlineData("127.0.0.1.evil.example", false)]
    public void HostAllowed_takes_loopback_names_only(string host, bool expected) =>
        Assert.Equal(expected, Program.HostAllowed(WithHeaders(("Host", host)).Headers));

    /// <summary>
    /// Loopback origins and the literal "null" are echoed as given, while a foreign or unparseable
    /// origin gives null.
    /// </summary>
    [Theory]
    [InlineData("http://localhost:3000", "http://localhost:3000")]
    [InlineData("http://127.0.0.1:8080", "http://127.0.0.1:8080")]
    [InlineData("null", "null")]
    [InlineData("https://evil.example", null)]
    [InlineData("not a url", null)]
    public void Origin_is_echoed_for_loopback_callers_only(string origin, string? expected) =>
        Assert.Equal(expected, Program.Origin(WithHeaders(("Origin", origin))));
}
