/*
 * Runs an end-to-end check of the agent's local pieces and throws InvalidOperationException at the
 * first mismatch, printing the success line only after every check passes. It first tests the Host
 * guard on its own. It then points the state, connection-code and public-key locations at fresh
 * temporary files through environment variables, signs manifests with a throwaway ECDSA key and
 * passes them through ManifestVerifier. The same options then drive the fake printer adapter, the
 * JobStore claim/save cycle, ConnectionCodeStore persistence and renewal, and the single-instance
 * lock, so each step depends on the environment set at the start.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Bravera.BrotherAgent;

public static class AgentSelfTest
{
    public static async Task RunAsync()
    {
        await TestHostGuardAsync();

        // A new GUID in each file name keeps repeated or concurrent runs from reading each other's
        // state, code or key files.
        var statePath = Path.Combine(Path.GetTempPath(), $"bravera-agent-self-test-{Guid.NewGuid():N}.json");
        var codePath = Path.Combine(Path.GetTempPath(), $"bravera-agent-self-test-{Guid.NewGuid():N}.dat");
        var publicKeyPath = Path.Combine(Path.GetTempPath(), $"bravera-agent-self-test-{Guid.NewGuid():N}.pem");
        Environment.SetEnvironmentVariable("BRAVERA_AGENT_STATE", statePath);
        Environment.SetEnvironmentVariable("BRAVERA_AGENT_CODE_PATH", codePath);
        Environment.SetEnvironmentVariable("BRAVERA_MANIFEST_PUBLIC_KEY", publicKeyPath);
        // Clearing BRAVERA_AGENT_KEY makes ConnectionCodeStore generate a random code instead of
        // importing an inherited one.
        Environment.SetEnvironmentVariable("BRAVERA_AGENT_KEY", null);
        // The fake adapter's result is checked further down against this same "printed" status.
        Environment.SetEnvironmentVariable("BRAVERA_FAKE_RESULT", "printed");
        // A throwaway P-256 key signs the test manifests. Only its public half is written, as PEM,
        // to the file the verifier loads through ManifestPublicKeyPath.
        using var signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        File.WriteAllText(publicKeyPath, signingKey.ExportSubjectPublicKeyInfoPem());
        var options = new AgentOptions();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The manifest is issued now and expires 60 seconds later, so it fits the verifier's
        // window: IssuedAt is not past now + 30, and the 60-second lifetime is under the
        // 900-second limit.
        var manifest = new PrintManifest(
            1,
            "bravera-brother-print",
            Guid.NewGuid().ToString(),
            1,
            now,
            now + 60,
            new LabelProfile("betckey-62mm-continuous-30mm", "Brother QL-1100", 62, 30, 300, "bravera-62x30.lbx"),
            [new LabelData("TEST-001", "TEST-001", "Test", "1,00 €", "", "", "", "", "", "", "")],
            "item");
        // The signature covers the ASCII bytes of the base64url payload text rather than the raw
        // JSON and uses DER encoding, which is what ManifestVerifier checks for an es256 token.
        var payload = Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(manifest));
        var signature = signingKey.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        var verifier = new ManifestVerifier(options);
        // Comparing the returned JobId proves that the token was both accepted and decoded back
        // into this same manifest.
        if (verifier.Verify($"{payload}.es256.{Base64UrlEncode(signature)}").JobId != manifest.JobId)
        {
            throw new InvalidOperationException("La vérification ECDSA DER a échoué.");
        }
        // The seller-container manifest must name the seller template and carry a QR value of
        // VENDEUR followed by the seller code, or Validate rejects it.
        var vendorManifest = new PrintManifest(
            1,
            "bravera-brother-print",
            Guid.NewGuid().ToString(),
            1,
            now,
            now + 60,
            new LabelProfile("betckey-62mm-continuous-30mm", "Brother QL-1100", 62, 30, 300, "bravera-vendeur-62x30.lbx"),
            [new LabelData("", "VENDEURTEST", "", "", "", "", "", "", "TEST", "Test VENDEUR", "Sac 1 / 2")],
            "seller_container");
        var vendorPayload = Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(vendorManifest));
        var vendorSignature = signingKey.SignData(Encoding.ASCII.GetBytes(vendorPayload), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        if (verifier.Verify($"{vendorPayload}.es256.{Base64UrlEncode(vendorSignature)}").LabelKind != "seller_container")
        {
            throw new InvalidOperationException("La vérification d’un manifeste de contenants a échoué.");
        }

        var fake = new FakePrinterAdapter();
        var result = await fake.PrintAsync(manifest, CancellationToken.None);
        if (result.Status != "printed" || result.PrintedCount != 1)
        {
            throw new InvalidOperationException("Le faux adaptateur a échoué.");
        }
        if ((await new FakePrinterAdapter().GetStatusAsync(CancellationToken.None)).Status != "ready")
        {
            throw new InvalidOperationException("L’état du faux adaptateur a échoué.");
        }

        // The first claim of a new job returns null and records an interrupted placeholder.
        // SaveAsync then overwrites that placeholder, so the second claim must return the saved
        // printed result rather than allow a reprint.
        var store = new JobStore(options);
        if (await store.ClaimAsync(manifest.JobId) is not null)
        {
            throw new InvalidOperationException("La première tâche ne doit pas être déjà connue.");
        }
        await store.SaveAsync(result);
        if ((await store.ClaimAsync(manifest.JobId))?.Status != "printed")
        {
            throw new InvalidOperationException("L’idempotence locale a échoué.");
        }

        var codeStore = new ConnectionCodeStore(options);
        var firstCode = codeStore.Current;
        // Thirty-two random bytes give 44 base64 characters, one of them '=' padding, so a
        // generated code is 43 characters long. A second store built on the same options must read
        // the same code back from the file.
        if (firstCode.Length != 43 || new ConnectionCodeStore(options).Current != firstCode)
        {
            throw new InvalidOperationException("La persistance du code de connexion a échoué.");
        }
        // After Renew, the old code must stop validating, not merely differ from the new one.
        var renewedCode = codeStore.Renew();
        if (renewedCode == firstCode || codeStore.IsValid(firstCode))
        {
            throw new InvalidOperationException("Le renouvellement du code de connexion a échoué.");
        }

        var singleInstanceName = $"Local\\Bravera.BrotherAgent.SelfTest.{Guid.NewGuid():N}";
        // The second SingleInstance is created while the first is still held. If it does not
        // throw, the explicit throw below carries a message without "déjà démarré", so it escapes
        // the filtered catch and fails the test.
        using (new SingleInstance(singleInstanceName))
        {
            try
            {
                using var second = new SingleInstance(singleInstanceName);
                throw new InvalidOperationException("Le double lancement n’a pas été refusé.");
            }
            catch (InvalidOperationException exception) when (exception.Message.Contains("déjà démarré"))
            {
            }
        }

        File.Delete(statePath);
        File.Delete(codePath);
        File.Delete(publicKeyPath);
        Console.WriteLine("Self-test agent Brother: OK");
    }

    /// <summary>
    /// Produces unpadded base64url, the alphabet that ManifestVerifier decodes.
    /// </summary>
    private static string Base64UrlEncode(byte[] value) => Convert.ToBase64String(value)
        .TrimEnd('=')
        .Replace('+', '-')
        .Replace('/', '_');

    /// <summary>
    /// Each case is a listen endpoint, with hosts that must pass and hosts that must be refused.
    /// Every host is tried on six paths, with and without an Origin, and with three methods, so the
    /// outcome must depend on the Host header alone; the first case gives 14 × 6 × 2 × 3 = 504
    /// requests. On port 80 a host with no port is accepted, while on 17654 that bare form is
    /// refused.
    /// </summary>
    private static async Task TestHostGuardAsync()
    {
        (string Host, int Port, string[] Accepted, string[] Rejected)[] cases =
        [
            ("127.0.0.1", 17654, ["127.0.0.1:17654", "localhost:17654", "LOCALHOST:17654"], ["evil.example:17654", "localhost.evil.example:17654", "127.0.0.1.evil.example:17654", "127.0.0.1:17655", "127.0.0.1", "localhost", "127.0.0.2:17654", "[::1]:17654", "127.0.0.1:bad", "evil.example@127.0.0.1:17654", ""]),
            ("::1", 24567, ["[::1]:24567", "localhost:24567"], ["evil.example:24567", "[::1]:17654", "127.0.0.1:24567", "[::1]"]),
            ("127.0.0.1", 80, ["127.0.0.1", "localhost", "127.0.0.1:80", "localhost:80"], ["evil.example", "localhost:17654", ""]),
        ];
        foreach (var (listenHost, listenPort, accepted, rejected) in cases)
        {
            var options = new AgentOptions { ListenHost = listenHost, ListenPort = listenPort };
            var paths = new[] { "/", "/v1/health", "/v1/status", "/v1/connect", "/v1/print", "/manage/renew" };
            foreach (var path in paths)
                foreach (var host in accepted.Concat(rejected))
                    foreach (var origin in new[] { "", "https://bravera.example" })
                        foreach (var method in new[] { "GET", "POST", "OPTIONS" })
                        {
                            var called = false;
                            // Each request gets a fresh guard and flag. The inner delegate sets
                            // 204 only when it is reached, so an accepted host needs called true
                            // with 204, and a refused one needs called false with 403.
                            var guard = new AgentHostGuard(context => { called = true; context.Response.StatusCode = StatusCodes.Status204NoContent; return Task.CompletedTask; }, options);
                            var context = new DefaultHttpContext();
                            context.Request.Host = new HostString(host);
                            context.Request.Path = path;
                            context.Request.Method = method;
                            context.Request.Headers.Origin = origin;
                            await guard.InvokeAsync(context);
                            var expected = accepted.Contains(host);
                            if (called != expected || context.Response.StatusCode != (expected ? StatusCodes.Status204NoContent : StatusCodes.Status403Forbidden))
                            {
                                throw new InvalidOperationException($"Contrôle Host incorrect : {host}, {path}, {method}.");
                            }
                        }
        }
    }
}
