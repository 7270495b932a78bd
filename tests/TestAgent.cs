/*
 * Starts the built agent as a child process, with its own temporary folder, port and settings, and
 * gives the tests the means to talk to it and to sign manifests for it. The constructor reserves a
 * port, writes the public key and fills Environment. Launch copies that dictionary into each new
 * process, so settings must be changed before StartAsync or RunAsync. StartAsync keeps one
 * long-lived agent, which Stop ends; RunAsync runs a one-shot command to its exit. Es256 and Hmac
 * sign with the key and secret created for this instance, which the agent finds through
 * Environment.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Bravera.BrotherAgent.Tests;

/// <summary>
/// Runs the built agent as a process with the fake adapter, in a temporary folder of its own, and
/// signs manifests for it with a fresh P-256 key and secret.
/// </summary>
public sealed class TestAgent : IDisposable
{
    public const string AllowedOrigin = "https://app.example";
    /// <summary>
    /// Single throws when the test assembly has no "AgentPath" metadata entry, or more than one.
    /// </summary>
    private static readonly string AgentPath = typeof(TestAgent).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(attribute => attribute.Key == "AgentPath").Value!;
    private readonly ECDsa signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    /// <summary>
    /// 24 random bytes give a 48-character hex secret.
    /// </summary>
    private readonly string secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    /// <summary>
    /// The agent started by StartAsync, or null when none is running.
    /// </summary>
    private Process? running;

    public TestAgent()
    {
        var port = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the system choose a free loopback port, and the listener is released at once
        // so the agent can bind it.
        port.Start();
        Port = ((IPEndPoint)port.LocalEndpoint).Port;
        port.Stop();
        // Folder is already set here, since property initializers run before the constructor body.
        File.WriteAllText(Path.Combine(Folder, "public-key.pem"), signingKey.ExportSubjectPublicKeyInfoPem());
        Environment = new()
        {
            ["BRAVERA_AGENT_ADAPTER"] = "fake",
            ["BRAVERA_AGENT_STATE"] = StatePath,
            ["BRAVERA_AGENT_CODE_PATH"] = Path.Combine(Folder, "connection-code.dat"),
            ["BRAVERA_AGENT_LISTEN_PORT"] = Port.ToString(),
            ["BRAVERA_ALLOWED_ORIGINS"] = AllowedOrigin,
            ["BRAVERA_MANIFEST_SECRET"] = secret,
            ["BRAVERA_MANIFEST_PUBLIC_KEY"] = Path.Combine(Folder, "public-key.pem"),
            // Keeps the stand-in's key ring in this folder rather than in the user's own.
            ["XDG_DATA_HOME"] = Path.Combine(Folder, "data"),
        };
        // Requests use relative paths against the agent's loopback origin.
        Http = new HttpClient { BaseAddress = new Uri(PageOrigin) };
    }

    public int Port { get; }
    public string Folder { get; } = Directory.CreateTempSubdirectory("bravera-agent-test-").FullName;
    public string StatePath => Path.Combine(Folder, "jobs.json");
    public string PageOrigin => $"http://127.0.0.1:{Port}";
    public Dictionary<string, string> Environment { get; }
    public HttpClient Http { get; }

    /// <summary>Runs the agent with these switches until it exits.</summary>
    public async Task<(int ExitCode, string Output)> RunAsync(params string[] arguments)
    {
        using var process = Launch(arguments);
        // Both streams are read concurrently before waiting, so the child never blocks on a full
        // pipe; stdout comes before stderr in the result.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        // If the agent has not exited after 60 seconds, the wait throws
        // OperationCanceledException.
        await process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
        return (process.ExitCode, await output + await errors);
    }

    /// <summary>Starts the agent and waits until /v1/health answers.</summary>
    public async Task StartAsync()
    {
        running = Launch(["--no-open"]);
        // Standard output is drained in the background, while standard error is kept to report why
        // the agent stopped.
        running.BeginOutputReadLine();
        // Up to 150 tries, 200 ms apart: about 30 seconds plus request time.
        for (var attempt = 0; attempt < 150; attempt++)
        {
            if (running.HasExited)
            {
                throw new InvalidOperationException("Agent stopped: " + await running.StandardError.ReadToEndAsync());
            }
            try
            {
                (await Http.GetAsync("/v1/health")).EnsureSuccessStatusCode();
                return;
            }
            catch (HttpRequestException)
            {
                // EnsureSuccessStatusCode also throws HttpRequestException, so a refused
                // connection and a non-success answer both lead to a retry.
                await Task.Delay(200);
            }
        }
        throw new TimeoutException("The agent did not answer /v1/health.");
    }

    public void Stop()
    {
        // Kills the whole process tree; does nothing when no agent is running.
        running?.Kill(true);
        running?.WaitForExit();
        running?.Dispose();
        running = null;
    }

    public async Task<string> PageAsync() => await Http.GetStringAsync("/");

    public async Task<string> CodeAsync() => CodeIn(await PageAsync());

    public static string CodeIn(string page) => Regex.Match(page, "<code id=\"code\">([^<]*)</code>").Groups[1].Value;

    public Task<HttpResponseMessage> SendAsync(
        HttpMethod method, string path, string? key = null, HttpContent? content = null, string? origin = null, string? host = null)
    {
        var request = new HttpRequestMessage(method, path) { Content = content };
        // The connection code travels in this header.
        if (key is not null) request.Headers.Add("X-Bravera-Agent-Key", key);
        if (origin is not null) request.Headers.Add("Origin", origin);
        // Overriding Host lets a test present a foreign host name on the loopback connection.
        if (host is not null) request.Headers.Host = host;
        return Http.SendAsync(request);
    }

    public Task<HttpResponseMessage> PrintAsync(string key, string token) =>
        SendAsync(HttpMethod.Post, "/v1/print", key, JsonContent(new { manifest_token = token }));

    /// <summary>A manifest issued <paramref name="age"/> seconds ago that lives for 60 seconds.</summary>
    public static object Manifest(string kind, object[] labels, long age = 0)
    {
        // For example, age 120 gives issued_at = now - 120 and expires_at = now - 60.
        var issuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - age;
        return new
        {
            version = 1,
            purpose = "bravera-brother-print",
            job_id = Guid.NewGuid().ToString(),
            event_id = 1,
            issued_at = issuedAt,
            expires_at = issuedAt + 60,
            profile = new
            {
                profile_id = "betckey-62mm-continuous-30mm",
                printer_model = "Brother QL-1100",
                media_width_mm = 62,
                label_length_mm = 30,
                resolution_dpi = 300,
                template_filename = kind == "item" ? "bravera-62x30.lbx" : "bravera-vendeur-62x30.lbx",
            },
            labels,
            label_kind = kind,
        };
    }

    public string Es256(object manifest)
    {
        var payload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(manifest));
        // Signs the ASCII text of the encoded payload, not the raw JSON bytes, with a DER-encoded
        // ECDSA signature.
        var signature = signingKey.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return $"{payload}.es256.{Base64Url(signature)}";
    }

    public string Hmac(object manifest)
    {
        var payload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(manifest));
        // The HMAC key is the UTF-8 bytes of the hex string itself, not the bytes it spells out.
        return $"{payload}.{Base64Url(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.ASCII.GetBytes(payload)))}";
    }

    /// <summary>
    /// Example: bytes FB FF give "+/8=" in Base64, which becomes "-_8".
    /// </summary>
    public static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static StringContent JsonContent(object value) => new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");

    public void Dispose()
    {
        // The agent is stopped first, because it still uses files in the folder that is deleted
        // next.
        Stop();
        Http.Dispose();
        signingKey.Dispose();
        Directory.Delete(Folder, true);
    }

    private Process Launch(string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(AgentPath);
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        // Settings are copied at launch, so later changes to Environment need a new process.
        foreach (var (name, value) in Environment) start.Environment[name] = value;
        return Process.Start(start)!;
    }
}
