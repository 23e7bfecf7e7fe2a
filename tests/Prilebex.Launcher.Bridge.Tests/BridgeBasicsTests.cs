/*
 * Starts a bridge process pointed at a loopback port where nothing listens, so only the jobs that
 * never reach the backend are checked. These are the health answer, the host, token and
 * cross-origin rules with their status codes, and settings written by one bridge process and read
 * back by a second one that shares its home folder.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Prilebex.Launcher.Bridge.Tests;

/// <summary>The jobs that need no backend: health, the access rules and settings.</summary>
public class BridgeBasicsTests
{
    /// <summary>
    /// A free port is picked and released, so any call the bridge makes to the backend finds no
    /// listener.
    /// </summary>
    private static string NoBackend() => $"http://127.0.0.1:{Paths.FreePort()}";

    [Fact]
    public async Task Health_answers_without_a_token()
    {
        using var bridge = new BridgeProcess(NoBackend());
        // This client copies the address but not the bearer header that bridge.Http carries, so it
        // speaks as a caller without a token.
        using var anonymous = new HttpClient { BaseAddress = bridge.Http.BaseAddress };

        JsonNode health = JsonNode.Parse(await anonymous.GetStringAsync("/health"))!;

        Assert.Equal("Healthy", (string)health["status"]!);
        Assert.Equal("prilebex", (string)health["project"]!);
    }

    [Fact]
    public async Task Access_rules_answer_401_403_204_404_and_500()
    {
        using var bridge = new BridgeProcess(NoBackend());
        using var anonymous = new HttpClient { BaseAddress = bridge.Http.BaseAddress };

        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/state")).StatusCode);
        var wrong = new HttpRequestMessage(HttpMethod.Get, "/api/state") { Headers = { { "Authorization", "Bearer nope" } } };
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.SendAsync(wrong)).StatusCode);

        // A Host header that is not a loopback name is refused with 403, even on /health, which
        // otherwise answers without a token.
        var foreign = new HttpRequestMessage(HttpMethod.Get, "/health") { Headers = { Host = "evil.example" } };
        Assert.Equal(HttpStatusCode.Forbidden, (await anonymous.SendAsync(foreign)).StatusCode);

        // The preflight carries no token and still gets 204, and the loopback origin is echoed
        // back in Access-Control-Allow-Origin.
        var preflight = new HttpRequestMessage(HttpMethod.Options, "/api/state") { Headers = { { "Origin", "http://localhost:3000" } } };
        HttpResponseMessage options = await anonymous.SendAsync(preflight);
        Assert.Equal(HttpStatusCode.NoContent, options.StatusCode);
        Assert.Equal("http://localhost:3000", options.Headers.GetValues("Access-Control-Allow-Origin").Single());

        Assert.Equal(HttpStatusCode.NotFound, (await bridge.Http.GetAsync("/api/nothing")).StatusCode);
        // Malformed JSON in the login body must come back as a 500 answer that carries a non-empty
        // message field.
        HttpResponseMessage broken = await bridge.Http.PostAsync("/api/auth/login", new StringContent("{broken"));
        Assert.Equal(HttpStatusCode.InternalServerError, broken.StatusCode);
        Assert.False(string.IsNullOrEmpty((string?)JsonNode.Parse(await broken.Content.ReadAsStringAsync())!["message"]));
    }

    [Fact]
    public async Task Settings_put_are_kept_across_a_restart_and_their_folder_made()
    {
        string home = Paths.NewTemp();
        string install = Path.Combine(home, "games");
        var settings = new LauncherSettings(1600, 900, true, false, 3072, install, "en", false);
        // The first bridge is disposed, which kills its process, before the second starts on the
        // same home, so the read can only come from what was saved to disk.
        using (var bridge = new BridgeProcess(NoBackend(), home))
            Assert.Equal(HttpStatusCode.OK, (await bridge.Http.PutAsync("/api/settings", BridgeProcess.Body(settings))).StatusCode);

        using var restarted = new BridgeProcess(NoBackend(), home);
        var saved = await restarted.Http.GetFromJsonAsync<LauncherSettings>("/api/settings", Json.Camel);

        Assert.Equal(settings, saved);
        // The install folder did not exist before the PUT, so saving the settings must create it.
        Assert.True(Directory.Exists(install));
    }
}
