/*
 * Runs the built agent end to end through TestAgent and checks it from outside over HTTP and the
 * command line. The areas covered are the self-test and config switches, the connection code shown
 * on the page, print verification and replay, code renewal, the browser origin and host gate, and
 * single-instance start. Each test starts its own agent on a free port in a private folder.
 * Between restarts, that folder keeps the state file and the connection-code file.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

// Every agent holds the same named single-instance mutex, so no two tests may run one at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bravera.BrotherAgent.Tests;

public sealed class AgentTests : IDisposable
{
    /// <summary>
    /// Two item labels, so a successful item print must report printed_count 2.
    /// </summary>
    private static readonly object[] ItemLabels =
    [
        new { item_code = "ART-001", qr_value = "ART-001", title = "Robe", price = "12,00 €" },
        new { item_code = "ART-002", qr_value = "ART-002", title = "Veste", price = "30,00 €" },
    ];
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own agent, folder
    /// and port, and Dispose tears them down.
    /// </summary>
    private readonly TestAgent agent = new();

    public void Dispose() => agent.Dispose();

    [Fact]
    public async Task SelfTestPasses()
    {
        var (exitCode, output) = await agent.RunAsync("--self-test");

        Assert.Equal(0, exitCode);
        Assert.Contains("Self-test agent Brother: OK", output);
    }

    [Fact]
    public async Task ValidateConfigAcceptsGoodSettingsAndRefusesNonLoopbackHost()
    {
        // The default settings from TestAgent point the agent at the loopback address and must
        // pass; only the overridden listen host below makes validation fail.
        Assert.Equal(0, (await agent.RunAsync("--validate-config")).ExitCode);

        agent.Environment["BRAVERA_AGENT_LISTEN_HOST"] = "0.0.0.0";
        var (exitCode, output) = await agent.RunAsync("--validate-config");

        Assert.NotEqual(0, exitCode);
        Assert.Contains("boucle locale", output);
    }

    [Fact]
    public async Task StartServesHealthAndPageWithCode()
    {
        await agent.StartAsync();

        using var health = JsonDocument.Parse(await agent.Http.GetStringAsync("/v1/health"));
        Assert.Equal("ready", health.RootElement.GetProperty("status").GetString());
        // The code is read from the page by TestAgent.CodeIn, which returns an empty string when
        // the page holds no code element, so a missing code fails here as length 0.
        Assert.Equal(43, TestAgent.CodeIn(await agent.PageAsync()).Length);
    }

    [Fact]
    public async Task ConnectAcceptsOnlyThePageCodeAndKeepsItAcrossRestart()
    {
        await agent.StartAsync();
        var code = await agent.CodeAsync();

        var connected = await agent.SendAsync(HttpMethod.Post, "/v1/connect", code);
        Assert.Equal(HttpStatusCode.OK, connected.StatusCode);
        Assert.Contains("connected", await connected.Content.ReadAsStringAsync());
        // Appending one character is enough to be refused, so only the exact code is accepted.
        Assert.Equal(HttpStatusCode.Unauthorized, (await agent.SendAsync(HttpMethod.Post, "/v1/connect", code + "x")).StatusCode);

        agent.Stop();
        // The code file lives in the test folder, which Stop leaves in place, so the restarted
        // agent must accept the same code.
        await agent.StartAsync();
        Assert.Equal(HttpStatusCode.OK, (await agent.SendAsync(HttpMethod.Post, "/v1/connect", code)).StatusCode);
    }

    [Fact]
    public async Task StatusReportsTheFakeAdapterState()
    {
        await agent.StartAsync();
        Assert.Equal("ready", await StatusAsync());

        agent.Stop();
        // Environment is copied into the process only at launch, so this change takes effect only
        // after the restart.
        agent.Environment["BRAVERA_FAKE_RESULT"] = "paper_empty";
        await agent.StartAsync();
        Assert.Equal("paper_empty", await StatusAsync());
    }

    [Fact]
    public async Task PrintVerifiesManifestsAndNeverPrintsTwice()
    {
        await agent.StartAsync();
        var code = await agent.CodeAsync();
        var token = agent.Es256(TestAgent.Manifest("item", ItemLabels));

        var first = await (await agent.PrintAsync(code, token)).Content.ReadAsStringAsync();
        using (var result = JsonDocument.Parse(first))
        {
            Assert.Equal("printed", result.RootElement.GetProperty("status").GetString());
            Assert.Equal(2, result.RootElement.GetProperty("printed_count").GetInt32());
        }
        // Sending the same token again must give a byte-identical answer, and the state file must
        // still hold one top-level entry, so the job was recorded once and not printed again.
        Assert.Equal(first, await (await agent.PrintAsync(code, token)).Content.ReadAsStringAsync());
        using (var state = JsonDocument.Parse(File.ReadAllText(agent.StatePath)))
        {
            Assert.Single(state.RootElement.EnumerateObject());
        }

        // Seller labels are signed with the shared secret (two-part token) rather than the P-256
        // key (three-part token), so both signature forms are exercised.
        var seller = agent.Hmac(TestAgent.Manifest("seller_container",
            [new { qr_value = "VENDEURV12", seller_code = "V12", seller_name = "Vendeur 12", container_index = "Sac 1 / 2" }]));
        Assert.Contains("\"printed\"", await (await agent.PrintAsync(code, seller)).Content.ReadAsStringAsync());

        var otherPayload = agent.Es256(TestAgent.Manifest("item", ItemLabels)).Split('.')[0];
        // This keeps the first token's ".es256.signature" tail but swaps in the payload of a
        // different manifest with a new job_id, so the signature no longer matches.
        var tampered = otherPayload + token[token.IndexOf('.')..];
        // Issued 120 seconds ago with a 60-second lifetime, so it expired 60 seconds before the
        // request.
        var expired = agent.Es256(TestAgent.Manifest("item", ItemLabels, age: 120));
        foreach (var refused in new[] { tampered, expired })
        {
            var response = await agent.PrintAsync(code, refused);
            Assert.Equal(422, (int)response.StatusCode);
            Assert.Contains("invalid_manifest", await response.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task RenewNeedsThePageNonceAndOriginAndRetiresTheOldCode()
    {
        await agent.StartAsync();
        var page = await agent.PageAsync();
        var oldCode = TestAgent.CodeIn(page);
        // The nonce is pulled from the page's hidden form field as uppercase hex.
        var nonce = Regex.Match(page, "name=\"nonce\" value=\"([0-9A-F]+)\"").Groups[1].Value;
        Assert.Equal("same-origin", (await agent.Http.GetAsync("/")).Headers.GetValues("Referrer-Policy").Single());

        // A nonce of the right length but the wrong value is refused, even from the page's own
        // origin.
        Assert.Equal(HttpStatusCode.Forbidden, (await RenewAsync(new string('0', nonce.Length), agent.PageOrigin)).StatusCode);
        // The right nonce from the browser app's allowed origin is still refused: renewal needs
        // the agent page's own origin.
        Assert.Equal(HttpStatusCode.Forbidden, (await RenewAsync(nonce, TestAgent.AllowedOrigin)).StatusCode);

        var renewed = await RenewAsync(nonce, agent.PageOrigin);
        var newCode = TestAgent.CodeIn(await renewed.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, renewed.StatusCode);
        Assert.NotEqual(oldCode, newCode);
        Assert.Equal(newCode, await agent.CodeAsync());
        // After renewal the old code no longer connects.
        Assert.Equal(HttpStatusCode.Unauthorized, (await agent.SendAsync(HttpMethod.Post, "/v1/connect", oldCode)).StatusCode);
    }

    [Fact]
    public async Task BrowserGateAllowsOnlyTheAllowedOriginAndTheAgentsHost()
    {
        await agent.StartAsync();

        var allowed = await agent.SendAsync(HttpMethod.Get, "/v1/health", origin: TestAgent.AllowedOrigin);
        Assert.Equal(HttpStatusCode.OK, allowed.StatusCode);
        Assert.Equal(TestAgent.AllowedOrigin, allowed.Headers.GetValues("Access-Control-Allow-Origin").Single());
        // A preflight from the allowed origin gets 204 No Content.
        Assert.Equal(HttpStatusCode.NoContent, (await agent.SendAsync(HttpMethod.Options, "/v1/print", origin: TestAgent.AllowedOrigin)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await agent.SendAsync(HttpMethod.Get, "/v1/health", origin: "https://evil.example")).StatusCode);
        // A foreign Host header is refused even with no Origin header.
        Assert.Equal(HttpStatusCode.Forbidden, (await agent.SendAsync(HttpMethod.Get, "/v1/health", host: "evil.example")).StatusCode);
    }

    [Fact]
    public async Task ManageOpensTheRunningAgentsPageAndASecondStartIsRefused()
    {
        var opened = Path.Combine(agent.Folder, "opened");
        var bin = Directory.CreateDirectory(Path.Combine(agent.Folder, "bin")).FullName;
        // Scripts a fake xdg-open, put first on PATH, that writes the URL it is given to the
        // "opened" file.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        agent.Environment["PATH"] = bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        await agent.StartAsync();

        var (exitCode, output) = await agent.RunAsync("--manage");
        Assert.Equal(0, exitCode);
        // "--manage" must reach the agent already running rather than start a second listener.
        Assert.DoesNotContain("Now listening", output);
        // Polls for the script's file every 100 ms, for up to 50 tries (about 5 seconds).
        for (var wait = 0; wait < 50 && !File.Exists(opened); wait++) await Task.Delay(100);
        Assert.Equal(agent.PageOrigin + "/", File.ReadAllText(opened).Trim());

        var second = await agent.RunAsync("--no-open");
        Assert.NotEqual(0, second.ExitCode);
        // The running agent still holds the instance name, so a second start fails with the
        // message SingleInstance throws.
        Assert.Contains("déjà démarré", second.Output);
    }

    private async Task<string?> StatusAsync()
    {
        // Uses the page's current code as the agent key.
        var response = await agent.SendAsync(HttpMethod.Get, "/v1/status", await agent.CodeAsync());
        using var status = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return status.RootElement.GetProperty("status").GetString();
    }

    private Task<HttpResponseMessage> RenewAsync(string nonce, string origin) => agent.SendAsync(
        HttpMethod.Post, "/manage/renew", content: new FormUrlEncodedContent([new("nonce", nonce)]), origin: origin);
}
