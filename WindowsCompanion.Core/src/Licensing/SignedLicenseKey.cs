/*
 * Checks offline license keys made of three dot-separated parts: the prefix, a canonical base64url
 * payload and a 64-byte signature. The signature is verified with a P-256 public key over SHA-256
 * before the payload JSON is parsed and held to an exact property set. Failures return false with
 * an error code instead of throwing. RequireProperties is also used by LocalLicenseService to
 * validate its state file.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace WindowsCompanion.Core.Licensing;

/// <summary>Offline WC1 key: "WC1." + base64url(UTF-8 JSON) + "." + base64url(IEEE-P1363 signature).</summary>
public static class SignedLicenseKey
{
    public const string Prefix = "WC1";
    public const int MaximumLength = 4096;

    public static bool TryVerify(string licenseKey, string productId, string publicKeyPem,
        out string? error)
    {
        // The default code stays in place for every key failure; only public-key problems change
        // it, and success clears it.
        error = "InvalidLicenseKey";
        // The length limit applies before trimming, so surrounding whitespace counts toward 4096.
        if (licenseKey == null || licenseKey.Length > MaximumLength) return false;
        var parts = licenseKey.Trim().Split('.');
        if (parts.Length != 3 || parts[0] != Prefix) return false;
        try
        {
            // The key parts are decoded before the public key is checked, so a malformed key
            // reports InvalidLicenseKey even when the public key is also bad.
            var payload = Decode(parts[1]);
            var signature = Decode(parts[2]);
            // A P-256 signature in IEEE P1363 form is two 32-byte integers, so exactly 64 bytes
            // are required.
            if ((uint)payload.Length > 2048 || payload.Length == 0 || signature.Length != 64)
                return false;
            using var key = ECDsa.Create();
            try
            {
                // Only a PEM block labeled "PUBLIC KEY" of at most 8192 characters is accepted.
                if (publicKeyPem == null || publicKeyPem.Length > 8192 || !PemEncoding.TryFind(
                        publicKeyPem.AsSpan(), out var pem)
                    || !publicKeyPem.AsSpan()[pem.Label].SequenceEqual("PUBLIC KEY".AsSpan()))
                {
                    error = "InvalidPublicKey"; return false;
                }
                key.ImportFromPem(publicKeyPem.AsSpan());
                // Keys on any curve other than NIST P-256 are rejected by comparing curve OIDs.
                if (key.ExportParameters(false).Curve.Oid.Value !=
                    ECCurve.NamedCurves.nistP256.Oid.Value)
                {
                    error = "InvalidPublicKey"; return false;
                }
            }
            catch (Exception ex) when (ex is ArgumentException or CryptographicException)
            {
                error = "InvalidPublicKey"; return false;
            }
            // The signature covers the raw payload bytes, so unsigned JSON is never parsed.
            if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) return false;
            using var json = JsonDocument.Parse(payload, new() { MaxDepth = 4 });
            var root = json.RootElement;
            RequireProperties(root, "version", "productId", "licenseId", "entitlement");
            // GetString on a non-string value throws InvalidOperationException, which the outer
            // catch turns into false. Only version 1, this product, a hyphenated GUID and
            // "perpetual" pass.
            if (!root.GetProperty("version").TryGetInt32(out var version) || version != 1 ||
                root.GetProperty("productId").GetString() != productId ||
                !Guid.TryParseExact(root.GetProperty("licenseId").GetString(), "D", out _) ||
                root.GetProperty("entitlement").GetString() != "perpetual") return false;
            error = null; return true;
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or
            CryptographicException or JsonException or InvalidOperationException or
            InvalidDataException) { return false; }
    }

    /// <summary>
    /// Each property must appear in names and only once, so a count equal to names.Length proves
    /// none is missing, provided names itself has no duplicates.
    /// </summary>
    internal static void RequireProperties(JsonElement root, params string[] names)
    {
        if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Expected an object.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject())
        {
            if (!names.Contains(property.Name, StringComparer.Ordinal) || !seen.Add(property.Name))
                throw new InvalidDataException("Unknown or duplicate property.");
        }
        if (seen.Count != names.Length) throw new InvalidDataException("Missing property.");
    }

    private static byte[] Decode(string value)
    {
        // Only the base64url alphabet is allowed; '=', '+' and '/' are rejected.
        if (value.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'))
            throw new FormatException("Invalid encoding.");
        // Padding restores a multiple of four: a length of 6 gets "==", and a length of 7 gets
        // "=". A length leaving remainder 1 gets "===", which FromBase64String rejects.
        var bytes = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/')
            + new string('=', (4 - value.Length % 4) % 4));
        // Canonical base64url only: never accept padding or alternate unused bits.
        if (Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_') != value)
            throw new FormatException("Noncanonical encoding.");
        return bytes;
    }
}
