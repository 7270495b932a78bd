/*
 * Turns a signed token into a PrintManifest and rejects any failure with ManifestException. The
 * signature is checked first, against the raw payload segment. Only then is the payload
 * base64url-decoded, deserialized with case-sensitive property names and passed through Validate,
 * which enforces the time window, label count, label kind, physical profile and per-label field
 * limits.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Bravera.BrotherAgent;

public sealed class ManifestVerifier
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = false };
    private readonly AgentOptions options;

    public ManifestVerifier(AgentOptions options)
    {
        this.options = options;
    }

    public PrintManifest Verify(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new ManifestException("Manifeste absent.");
        }
        var parts = token.Split('.');
        try
        {
            // Three segments with es256 in the middle select ECDSA, using the PEM public key read
            // from disk on each call. Two segments select HMAC-SHA256, but only when the
            // configured secret has at least 32 characters. Any other shape is rejected as
            // malformed.
            if (parts.Length == 3 && parts[1] == "es256")
            {
                if (!File.Exists(options.ManifestPublicKeyPath))
                {
                    throw new ManifestException("Clé publique Bravera absente.");
                }
                using var key = ECDsa.Create();
                key.ImportFromPem(File.ReadAllText(options.ManifestPublicKeyPath));
                var valid = key.VerifyData(Encoding.ASCII.GetBytes(parts[0]), Base64UrlDecode(parts[2]), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
                if (!valid)
                {
                    throw new ManifestException("Signature invalide.");
                }
            }
            else if (parts.Length == 2 && options.ManifestSecret.Length >= 32)
            {
                var supplied = Base64UrlDecode(parts[1]);
                var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(options.ManifestSecret), Encoding.ASCII.GetBytes(parts[0]));
                // A supplied MAC of the wrong length simply compares unequal.
                if (!CryptographicOperations.FixedTimeEquals(supplied, expected))
                {
                    throw new ManifestException("Signature invalide.");
                }
            }
            else
            {
                throw new ManifestException("Manifeste mal formé.");
            }
        }
        catch (FormatException)
        {
            throw new ManifestException("Signature mal formée.");
        }
        catch (CryptographicException)
        {
            throw new ManifestException("Signature invalide.");
        }
        PrintManifest manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<PrintManifest>(Base64UrlDecode(parts[0]), JsonOptions) ?? throw new ManifestException("Manifeste vide.");
        }
        catch (JsonException)
        {
            throw new ManifestException("Manifeste JSON invalide.");
        }
        Validate(manifest);
        return manifest;
    }

    private static void Validate(PrintManifest value)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (value.Version != 1 || value.Purpose != "bravera-brother-print")
        {
            throw new ManifestException("Version ou usage du manifeste invalide.");
        }
        // The manifest must not be expired, may be issued at most 30 seconds ahead of now, and may
        // live at most 900 seconds. For example, a manifest issued at 1000 and expiring at 1950 is
        // refused because 950 > 900.
        if (value.ExpiresAt < now || value.IssuedAt > now + 30 || value.ExpiresAt - value.IssuedAt > 900)
        {
            throw new ManifestException("Manifeste expiré.");
        }
        if (!Guid.TryParse(value.JobId, out _))
        {
            throw new ManifestException("Identifiant de tâche invalide.");
        }
        if (value.Labels.Count is < 1 or > 300)
        {
            throw new ManifestException("Une tâche doit contenir de 1 à 300 étiquettes.");
        }
        // Each label kind allows exactly one template filename, which is checked together with the
        // rest of the profile below.
        var expectedTemplate = value.LabelKind switch
        {
            "item" => "bravera-62x30.lbx",
            "seller_container" => "bravera-vendeur-62x30.lbx",
            _ => throw new ManifestException("Type d’étiquette inconnu."),
        };
        if (value.Profile.PrinterModel != "Brother QL-1100" ||
            value.Profile.ProfileId != "betckey-62mm-continuous-30mm" ||
            value.Profile.MediaWidthMm != 62 ||
            value.Profile.LabelLengthMm != 30 ||
            value.Profile.ResolutionDpi != 300 ||
            value.Profile.TemplateFilename != expectedTemplate)
        {
            throw new ManifestException("Profil physique non autorisé.");
        }
        // Seller-container labels are checked against seller fields only and return early,
        // skipping the item checks.
        if (value.LabelKind == "seller_container")
        {
            foreach (var label in value.Labels)
            {
                // For seller code TEST, the QR value must be exactly VENDEURTEST.
                if (string.IsNullOrWhiteSpace(label.SellerCode) || label.SellerCode.Length > 30 ||
                    label.SellerCode.Any(char.IsControl) || label.QrValue != "VENDEUR" + label.SellerCode)
                {
                    throw new ManifestException("Code vendeur invalide.");
                }
                if (label.SellerName.Length > 255 || label.ContainerIndex.Length > 20)
                {
                    throw new ManifestException("Contenu d’étiquette hors limites.");
                }
            }
            return;
        }
        foreach (var label in value.Labels)
        {
            // An item label's QR value must equal its item code exactly.
            if (string.IsNullOrWhiteSpace(label.ItemCode) || label.ItemCode.Length > 40 || label.ItemCode.Any(char.IsControl) || label.QrValue != label.ItemCode)
            {
                throw new ManifestException("Code article invalide.");
            }
            if (label.Title.Length > 255 || label.Price.Length > 20 || label.Sizing.Length > 120 || label.Color.Length > 80 || label.Brand.Length > 120 || label.Description.Length > 1000)
            {
                throw new ManifestException("Contenu d’étiquette hors limites.");
            }
        }
    }

    private static byte[] Base64UrlDecode(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Restores the '=' padding removed by the encoder: a 43-character segment gets (4 - 3) % 4
        // = 1 '=', and a 44-character one gets none.
        padded += new string('=', (4 - padded.Length % 4) % 4);
        return Convert.FromBase64String(padded);
    }
}

public sealed class ManifestException : Exception
{
    public ManifestException(string message) : base(message)
    {
    }
}

/// <summary>
/// Request body that carries the token, read from the JSON property manifest_token.
/// </summary>
public sealed record PrintRequest([property: System.Text.Json.Serialization.JsonPropertyName("manifest_token")] string ManifestToken);
