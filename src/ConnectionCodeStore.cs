/*
 * Keeps the agent's connection code in a file encrypted with Windows DPAPI for the current user.
 * The code is loaded once in the constructor, or created from BRAVERA_AGENT_KEY or random bytes
 * when no usable file exists. Current and Renew share a lock around the in-memory code, and Renew
 * persists the new code before returning it.
 */
using System.Security.Cryptography;
using System.Text;

namespace Bravera.BrotherAgent;

public sealed class ConnectionCodeStore
{
    private readonly AgentOptions options;
    private readonly object gate = new();
    /// <summary>
    /// Extra DPAPI entropy: the file decrypts only when these same bytes are supplied again by the
    /// same Windows user.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Bravera.BrotherAgent.ConnectionCode.v1");
    private string code;

    public ConnectionCodeStore(AgentOptions options)
    {
        this.options = options;
        (code, WasCreated) = LoadOrCreate();
    }

    public bool WasCreated { get; }

    public string Current
    {
        get { lock (gate) return code; }
    }

    public bool IsValid(string supplied)
    {
        // Hashing both sides gives two 32-byte arrays, so FixedTimeEquals always compares equal
        // lengths and its timing does not depend on the supplied length. A null input is treated
        // as empty and cannot match a code of 32 or more characters.
        var expected = SHA256.HashData(Encoding.UTF8.GetBytes(Current));
        var actual = SHA256.HashData(Encoding.UTF8.GetBytes(supplied ?? string.Empty));
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    public string Renew()
    {
        lock (gate)
        {
            code = Generate();
            Persist(code);
            return code;
        }
    }

    private (string Code, bool Created) LoadOrCreate()
    {
        if (File.Exists(options.ConnectionCodePath))
        {
            try
            {
                var protectedBytes = File.ReadAllBytes(options.ConnectionCodePath);
                var data = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                var stored = Encoding.UTF8.GetString(data);
                // A decrypted code shorter than 32 characters is not returned. Control falls
                // through to import or generate a replacement, which then overwrites the file.
                if (stored.Length >= 32)
                {
                    return (stored, false);
                }
            }
            catch (CryptographicException)
            {
                // A file that will not decrypt stops startup instead of being silently replaced by
                // a new code.
                throw new InvalidOperationException("Le code de connexion local est illisible. Supprime le fichier de code puis redémarre l’agent pour en créer un nouveau.");
            }
        }

        // With no usable file, a non-empty BRAVERA_AGENT_KEY is imported once; otherwise a random
        // code is generated.
        var legacyOrEnvironment = Environment.GetEnvironmentVariable("BRAVERA_AGENT_KEY")?.Trim();
        var generated = string.IsNullOrEmpty(legacyOrEnvironment);
        var value = generated ? Generate() : legacyOrEnvironment!;
        if (value.Length < 32)
        {
            throw new InvalidOperationException("L’ancien BRAVERA_AGENT_KEY doit contenir au moins 32 caractères.");
        }
        Persist(value);
        return (value, generated);
    }

    private void Persist(string value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(options.ConnectionCodePath) ?? throw new InvalidOperationException("Chemin du code de connexion invalide."));
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
        // The code is written to a .tmp file and then moved over the target, so the stored code is
        // replaced in one step and a failed write leaves the previous file in place.
        var temporary = options.ConnectionCodePath + ".tmp";
        File.WriteAllBytes(temporary, data);
        File.Move(temporary, options.ConnectionCodePath, true);
        File.SetAttributes(options.ConnectionCodePath, File.GetAttributes(options.ConnectionCodePath) | FileAttributes.Hidden);
    }

    private static string Generate()
    {
        var bytes = RandomNumberGenerator.GetBytes(32);
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
