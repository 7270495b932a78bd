/*
 * Runs a loopback-only HTTP agent that takes label print jobs from allowed web origins on this
 * machine and passes them to a Brother printer adapter. Startup reads and validates the options.
 * It exits early for a self-test, for a config check, or for a --manage call while another
 * instance holds the named mutex. Otherwise it holds single-instance ownership and listens on the
 * configured loopback address. Each request passes a Host guard, then a loopback, origin and CORS
 * filter, then gets security headers. API calls need the connection code, and print calls also
 * need a verified manifest, deduplicated by job id before printing.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Bravera.BrotherAgent;

// The self-test runs before any configuration is read, so it works even when the options would
// fail validation.
if (args.Contains("--self-test", StringComparer.OrdinalIgnoreCase))
{
    await AgentSelfTest.RunAsync();
    return;
}

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
var options = AgentOptions.FromConfiguration(builder.Configuration);
// Validate throws on a bad host, port, key or origin list, which stops startup before anything
// listens. --validate-config therefore exits normally only when every check passed.
options.Validate();
if (args.Contains("--validate-config", StringComparer.OrdinalIgnoreCase))
{
    return;
}
// When another instance already holds the mutex, --manage only opens that instance's page and
// exits rather than competing for the port. The handle is only a presence probe, so it is disposed
// at once.
if (args.Contains("--manage", StringComparer.OrdinalIgnoreCase)
    && Mutex.TryOpenExisting("Local\\Bravera.BrotherAgent", out var runningInstance))
{
    runningInstance.Dispose();
    OpenBrowser(options.ManagementUrl);
    return;
}

// The using declaration keeps this object alive until the top-level code finishes, including the
// whole app.Run.
using var singleInstance = new SingleInstance("Local\\Bravera.BrotherAgent");

builder.WebHost.ConfigureKestrel(server =>
{
    server.Listen(options.ListenAddress, options.ListenPort);
    // 256 * 1024 = 262144 bytes is the cap for print request and renewal form bodies.
    server.Limits.MaxRequestBodySize = 256 * 1024;
});
builder.Services.AddSingleton(options);
builder.Services.AddSingleton<ConnectionCodeStore>();
builder.Services.AddSingleton<AgentManagementPage>();
builder.Services.AddSingleton<ManifestVerifier>();
builder.Services.AddSingleton<JobStore>();
// The match is case-insensitive: "FAKE" also selects the fake adapter. Any other value, including
// the default "bpac", builds the b-PAC adapter from the options.
IPrinterAdapter printerAdapter = options.Adapter.Equals("fake", StringComparison.OrdinalIgnoreCase)
    ? new FakePrinterAdapter()
    : new BpacPrinterAdapter(options);
builder.Services.AddSingleton(printerAdapter);

var app = builder.Build();
// Order matters: the Host guard runs first, then the loopback and origin filter, then the header
// middleware. Requests rejected by the first two get a bare 403 without the security headers.
app.UseMiddleware<AgentHostGuard>();
app.Use(async (context, next) =>
{
    // A missing remote address is treated the same as a non-loopback one and gets 403.
    if (context.Connection.RemoteIpAddress is null || !IPAddress.IsLoopback(context.Connection.RemoteIpAddress))
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        return;
    }
    // Trailing slashes are removed to match how ParseOrigins stores origins, and both sets compare
    // case-insensitively. A request without an Origin header skips this check and gets no CORS
    // headers.
    var origin = context.Request.Headers.Origin.ToString().TrimEnd('/');
    if (!string.IsNullOrEmpty(origin))
    {
        if (!options.AllowedOrigins.Contains(origin) && !options.ManagementOrigins.Contains(origin))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }
        context.Response.Headers.AccessControlAllowOrigin = origin;
        context.Response.Headers.Vary = "Origin";
        context.Response.Headers.AccessControlAllowHeaders = "Content-Type, X-Bravera-Agent-Key";
        context.Response.Headers.AccessControlAllowMethods = "GET, POST, OPTIONS";
    }
    // Preflight requests end here with 204 and never reach an endpoint, so they need no connection
    // code.
    if (context.Request.Method == "OPTIONS")
    {
        context.Response.StatusCode = StatusCodes.Status204NoContent;
        return;
    }
    await next();
});
app.Use(async (context, next) =>
{
    context.Response.Headers["X-Content-Type-Options"] = "nosniff";
    context.Response.Headers["Referrer-Policy"] = "same-origin";
    context.Response.Headers["Cache-Control"] = "no-store";
    context.Response.Headers["Content-Security-Policy"] =
        "default-src 'none'; style-src 'unsafe-inline'; script-src 'unsafe-inline'; form-action 'self'; base-uri 'none'; frame-ancestors 'none'";
    await next();
});

// Health needs no code and returns fixed values without querying the printer.
app.MapGet("/v1/health", () => Results.Ok(new { status = "ready", ok = true, printer = "Brother QL-1100" }));

app.MapGet("/v1/status", async (HttpContext context, ConnectionCodeStore codes, IPrinterAdapter printer) =>
{
    if (!IsAuthorized(context, codes))
    {
        return Unauthorized();
    }
    // RequestAborted cancels the printer query if the client disconnects.
    var printerStatus = await printer.GetStatusAsync(context.RequestAborted);
    return Results.Ok(new { status = printerStatus.Status, message = printerStatus.Message, printer = "Brother QL-1100" });
});

// This endpoint only checks the code, so a client can test a pasted code without printing.
app.MapPost("/v1/connect", (HttpContext context, ConnectionCodeStore codes) =>
    IsAuthorized(context, codes) ? Results.Ok(new { status = "connected" }) : Unauthorized());

app.MapPost("/v1/print", async (
    HttpContext context,
    PrintRequest request,
    ConnectionCodeStore codes,
    ManifestVerifier verifier,
    JobStore store,
    IPrinterAdapter printer) =>
{
    if (!IsAuthorized(context, codes))
    {
        return Unauthorized();
    }
    PrintManifest manifest;
    try
    {
        // Only ManifestException is turned into a 422 that carries its message; other exceptions
        // propagate.
        manifest = verifier.Verify(request.ManifestToken);
    }
    catch (ManifestException exception)
    {
        return Results.Json(new { error = "invalid_manifest", message = exception.Message }, statusCode: StatusCodes.Status422UnprocessableEntity);
    }
    // A non-null result means this job id is already known. Its stored result is returned
    // unchanged, so a retried manifest does not print again.
    var previous = await store.ClaimAsync(manifest.JobId);
    if (previous is not null)
    {
        return Results.Ok(previous);
    }
    var result = await printer.PrintAsync(manifest, context.RequestAborted);
    // Saving after printing is what lets later claims of the same job id find this result.
    await store.SaveAsync(result);
    return Results.Ok(result);
});

// The page takes no connection code and shows the current one; only the Host guard and the
// loopback filter protect it.
app.MapGet("/", async (ConnectionCodeStore codes, AgentManagementPage page, IPrinterAdapter printer, CancellationToken cancellationToken) =>
{
    var printerStatus = await printer.GetStatusAsync(cancellationToken);
    return Results.Content(page.Render(codes.Current, printerStatus), "text/html; charset=utf-8");
});

app.MapPost("/manage/renew", async (HttpContext context, ConnectionCodeStore codes, AgentManagementPage page, IPrinterAdapter printer) =>
{
    // A missing Origin becomes an empty string, which is never in the set, so form posts without
    // an Origin header are refused.
    var origin = context.Request.Headers.Origin.ToString().TrimEnd('/');
    if (!options.ManagementOrigins.Contains(origin))
    {
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    }
    var form = await context.Request.ReadFormAsync();
    // FixedTimeEquals returns false when the lengths differ. The nonce belongs to the singleton
    // page, so a page rendered by an earlier process always fails here.
    if (!CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(form["nonce"].ToString()),
            Encoding.UTF8.GetBytes(page.RenewalNonce)))
    {
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    }
    // After renewal, browsers paired with the old code must be given the new one.
    var renewedCode = codes.Renew();
    var printerStatus = await printer.GetStatusAsync(context.RequestAborted);
    return Results.Content(page.Render(renewedCode, printerStatus, true), "text/html; charset=utf-8");
});

// The page opens automatically when the store reports WasCreated or when --manage is given, unless
// --no-open is also present.
if (app.Services.GetRequiredService<ConnectionCodeStore>().WasCreated
    || args.Contains("--manage", StringComparer.OrdinalIgnoreCase))
{
    if (!args.Contains("--no-open", StringComparer.OrdinalIgnoreCase))
    {
        // Registering on ApplicationStarted opens the browser only once the server is listening.
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            try
            {
                OpenBrowser(options.ManagementUrl);
            }
            catch (Exception exception)
            {
                // A failed browser launch is only logged, and the agent keeps running.
                app.Logger.LogWarning("Impossible d’ouvrir la page locale de l’agent : {Message}", exception.Message);
            }
        });
    }
}

app.Run();

// A missing header reaches IsValid as an empty string.
static bool IsAuthorized(HttpContext context, ConnectionCodeStore codes) =>
    codes.IsValid(context.Request.Headers["X-Bravera-Agent-Key"].ToString());

static IResult Unauthorized() =>
    Results.Json(new { error = "unauthorized", message = "Connexion à l’agent requise." }, statusCode: StatusCodes.Status401Unauthorized);

// UseShellExecute lets the operating system's default handler open the URL.
static void OpenBrowser(string url) =>
    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

namespace Bravera.BrotherAgent
{
/// <summary>
/// Host and port come from environment variables first, then configuration. The other settings read
/// environment variables in their initializers, with fixed defaults. ListenAddress calls
/// IPAddress.Parse, which throws on a bad host, so Validate must run before Kestrel reads it.
/// </summary>
public sealed class AgentOptions
{
    public string ListenHost { get; init; } = "";
    public int ListenPort { get; init; }
    public IPAddress ListenAddress => IPAddress.Parse(ListenHost);
    public string ManagementOrigin => new UriBuilder(Uri.UriSchemeHttp, ListenHost, ListenPort).Uri.GetLeftPart(UriPartial.Authority);
    public string ManagementUrl => ManagementOrigin + "/";
    /// <summary>
    /// Each access builds a new one-element set.
    /// </summary>
    public HashSet<string> ManagementOrigins => new(StringComparer.OrdinalIgnoreCase) { ManagementOrigin };
    public string ManifestSecret { get; init; } = Environment.GetEnvironmentVariable("BRAVERA_MANIFEST_SECRET") ?? "";
    public string ManifestPublicKeyPath { get; init; } =
        Environment.GetEnvironmentVariable("BRAVERA_MANIFEST_PUBLIC_KEY")
        ?? Path.Combine(AppContext.BaseDirectory, "manifest-public-key.pem");
    /// <summary>
    /// FromConfiguration's initializer replaces this default, so ParseOrigins runs twice for
    /// options built there.
    /// </summary>
    public HashSet<string> AllowedOrigins { get; init; } = ParseOrigins(null);
    public string Adapter { get; init; } =
        Environment.GetEnvironmentVariable("BRAVERA_AGENT_ADAPTER") ?? "bpac";
    public string PrinterName { get; init; } =
        Environment.GetEnvironmentVariable("BRAVERA_BROTHER_PRINTER") ?? "Brother QL-1100";
    public string TemplatePath { get; init; } =
        Environment.GetEnvironmentVariable("BRAVERA_BPAC_TEMPLATE")
        ?? Path.Combine(AppContext.BaseDirectory, "templates", "bravera-62x30.lbx");
    public string SellerTemplatePath { get; init; } =
        Environment.GetEnvironmentVariable("BRAVERA_BPAC_SELLER_TEMPLATE")
        ?? Path.Combine(AppContext.BaseDirectory, "templates", "bravera-vendeur-62x30.lbx");
    public string StatePath { get; init; } =
        Environment.GetEnvironmentVariable("BRAVERA_AGENT_STATE")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraveraBrotherAgent", "jobs.json");
    public string ConnectionCodePath { get; init; } =
        Environment.GetEnvironmentVariable("BRAVERA_AGENT_CODE_PATH")
        ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BraveraBrotherAgent",
            "connection-code.dat");

    /// <summary>
    /// Only an exact, case-sensitive "seller_container" selects the seller template; every other
    /// kind uses the default template.
    /// </summary>
    public string TemplatePathFor(string labelKind) =>
        labelKind == "seller_container" ? SellerTemplatePath : TemplatePath;

    public static AgentOptions FromConfiguration(IConfiguration configuration)
    {
        var portValue = Environment.GetEnvironmentVariable("BRAVERA_AGENT_LISTEN_PORT")
            ?? configuration["BraveraAgent:ListenPort"];
        return new AgentOptions
        {
            ListenHost = Environment.GetEnvironmentVariable("BRAVERA_AGENT_LISTEN_HOST")
                ?? configuration["BraveraAgent:ListenHost"] ?? "",
            ListenPort = int.TryParse(portValue, out var port) ? port : 0,
            AllowedOrigins = ParseOrigins(configuration["BraveraAgent:DevelopmentAllowedOrigins"])
        };
    }

    private static HashSet<string> ParseOrigins(string? configuredFallback)
    {
        var mappedPath = Environment.GetEnvironmentVariable("BRAVERA_ALLOWED_ORIGINS_PATH")
            ?? Path.Combine(AppContext.BaseDirectory, "allowed-origins.txt");
        var source = File.Exists(mappedPath)
            ? File.ReadAllText(mappedPath)
            : Environment.GetEnvironmentVariable("BRAVERA_ALLOWED_ORIGINS") ?? configuredFallback ?? "";
        return source.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(origin => origin.TrimEnd('/'))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
    public void Validate()
    {
        if (!IPAddress.TryParse(ListenHost, out var address) || !IPAddress.IsLoopback(address))
        {
            throw new InvalidOperationException("BraveraAgent:ListenHost doit être une adresse IP de boucle locale.");
        }
        if (ListenPort is < 1 or > 65535)
        {
            throw new InvalidOperationException("BraveraAgent:ListenPort doit être compris entre 1 et 65535.");
        }
        // Startup needs either an existing public key file or a secret of at least 32 characters.
        // When the file exists, it must also pass the checks below.
        if (!File.Exists(ManifestPublicKeyPath) && ManifestSecret.Length < 32)
        {
            throw new InvalidOperationException(
                "La clé publique de vérification Bravera est absente. Réinstalle l’agent avec le paquet fourni par l’organisation.");
        }
        if (File.Exists(ManifestPublicKeyPath))
        {
            try
            {
                using var key = ECDsa.Create();
                key.ImportFromPem(File.ReadAllText(ManifestPublicKeyPath));
                // The key must be 256 bits on the NIST P-256 curve. Throwing
                // CryptographicException routes a wrong key to the same message as an unreadable
                // one.
                if (key.KeySize != 256 || key.ExportParameters(false).Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
                {
                    throw new CryptographicException();
                }
            }
            catch (CryptographicException)
            {
                throw new InvalidOperationException(
                    "La clé publique de vérification Bravera doit être une clé ECDSA P-256 valide.");
            }
        }
        if (AllowedOrigins.Count == 0)
        {
            throw new InvalidOperationException("Au moins une origine web doit être autorisée.");
        }
        foreach (var origin in AllowedOrigins)
        {
            if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)
                || uri.AbsolutePath != "/" || uri.Query.Length > 0 || uri.Fragment.Length > 0
                || uri.UserInfo.Length > 0 || uri.Scheme is not ("http" or "https"))
            {
                throw new InvalidOperationException("Origine web invalide : " + origin);
            }
        }
    }
}
/// <summary>
/// Accepts only requests whose Host header names the listen address or localhost with the listen
/// port; any other Host value gets 403.
/// </summary>
public sealed class AgentHostGuard
{
    private readonly RequestDelegate next;
    private readonly HashSet<string> allowedAuthorities;

    public AgentHostGuard(RequestDelegate next, AgentOptions options)
    {
        this.next = next;
        var managementAuthority = new Uri(options.ManagementOrigin).Authority;
        var localhostAuthority = new UriBuilder(
            Uri.UriSchemeHttp,
            "localhost",
            options.ListenPort
        ).Uri.Authority;
        allowedAuthorities = new(StringComparer.OrdinalIgnoreCase) { managementAuthority, localhostAuthority };
        if (options.ListenPort == 80) {
            allowedAuthorities.Add(managementAuthority + ":80");
            allowedAuthorities.Add(localhostAuthority + ":80");
        }
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // A missing Host header is compared as an empty string and refused.
        if (!allowedAuthorities.Contains(context.Request.Host.Value ?? ""))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }
        await next(context);
    }
}

public sealed class AgentManagementPage
{
    /// <summary>
    /// 24 random bytes give a 48-character hex nonce, created once per page instance.
    /// </summary>
    public string RenewalNonce { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    public string Render(
        string connectionCode,
        AgentPrinterStatus printer,
        bool renewed = false
    ) {
        // The code and the status message are HTML-encoded before interpolation. The renewal
        // notice is fixed markup, and the hex nonce contains no characters that need encoding.
        var code = WebUtility.HtmlEncode(connectionCode);
        var status = WebUtility.HtmlEncode(printer.Message);
        var renewedMessage = renewed
            ? "<p class=\"ok\" role=\"status\">Le code a été renouvelé. Reconnecte Bravera avec ce nouveau code.</p>"
            : string.Empty;
        // With $$, only {{...}} interpolates, so the single braces in the CSS stay literal. The
        // inline style and script rely on the 'unsafe-inline' sources allowed by the
        // Content-Security-Policy header.
        return $$"""
        <!doctype html><html lang="fr"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
        <title>Agent d’impression Bravera</title><style>
        :root{font-family:system-ui,sans-serif;color:#172033;background:#f5f7fb}body{max-width:720px;margin:0 auto;padding:32px 20px}
        main{background:white;border:1px solid #d9dfeb;border-radius:16px;padding:28px;box-shadow:0 8px 30px #25304a12}
        h1{margin-top:0}code{display:block;padding:16px;background:#eef2f8;border-radius:10px;overflow-wrap:anywhere;font-size:1.05rem}
        .row{display:flex;gap:10px;flex-wrap:wrap;margin-top:14px}
        button{font:inherit;padding:10px 16px;border:1px solid #8792a8;border-radius:8px;background:white;cursor:pointer}
        .primary{background:#244dc5;color:white;border-color:#244dc5}
        .danger{color:#a01818}
        .ok{padding:12px;background:#e7f7ed;color:#145b2d;border-radius:8px}
        .hint{color:#536078}
        .state{font-weight:650}</style></head>
        <body><main><h1>Agent d’impression Bravera</h1><p class="state">Agent démarré — {{status}}</p>{{renewedMessage}}
        <h2>Code de connexion de l’étiqueteuse</h2><p>Ce code autorise l’application Bravera ouverte sur ce PC à communiquer avec l’agent. Il ne vient pas de Brother et n’est pas inscrit sur l’étiqueteuse.</p>
        <code id="code">{{code}}</code><div class="row"><button class="primary" id="copy" type="button">Copier le code</button></div>
        <p class="hint">Dans Bravera, ouvre les réglages d’impression, choisis la Brother QL-1100, puis colle ce code. L’association ne sera demandée qu’une fois pour ce navigateur et cet utilisateur.</p>
        <form method="post" action="/manage/renew" onsubmit="return confirm('Renouveler le code ? Bravera devra être reconnecté dans chaque navigateur associé.');"><input type="hidden" name="nonce" value="{{RenewalNonce}}"><button class="danger" type="submit">Renouveler le code</button></form>
        </main><script>document.getElementById('copy').onclick=async()=>{await navigator.clipboard.writeText(document.getElementById('code').textContent);document.getElementById('copy').textContent='Code copié';};</script></body></html>
        """;
    }
}

/// <summary>
/// Status is the short state value sent by /v1/status, and Message is the text shown on the page
/// and in status responses.
/// </summary>
public sealed record AgentPrinterStatus(string Status, string Message);

}
