using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObneVia.Licensing;

/// <summary>
/// The local verifier: opens the signed token the licence server issues, and
/// gives its claims only when the signature holds and the token names this
/// computer.
/// </summary>
/// <remarks>
/// A token is a compact JWS signed with ES256 (ECDSA P-256 over SHA-256):
/// header, claims and signature, each base64url, joined by dots; the claims
/// are <see cref="LicenseClaims"/> in the server's JSON. The verifier holds the
/// server's public key only. Expiry is left to the caller, which still needs
/// an expired licence's key to renew it.
/// </remarks>
internal sealed class LicenseVerifier
{
    /// <summary>The public half of the key the licence server signs with.</summary>
    private const string ServerKey = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEaM/oDPzn8YoBdoHLfQzl/BjLQ5cy
        o8J+tyu1KN/Voq+lcrRTQgyUADPmmVAU4K5nANsHrRitLZyA1dDOHah+YQ==
        -----END PUBLIC KEY-----
        """;

    private readonly ECDsa _key;

    internal LicenseVerifier(ECDsa key)
    {
        _key = key;
    }

    /// <summary>The verifier for tokens the licence server signed.</summary>
    public static LicenseVerifier Server { get; } = FromPem(ServerKey);

    /// <summary>
    /// The token's claims, or null when it is malformed, its signature does
    /// not hold, or it was issued to another computer.
    /// </summary>
    public LicenseClaims? Open(string token, string machineId)
    {
        // A compact JWS has exactly three dot-separated parts.
        var parts = token.Trim().Split('.');
        if (parts.Length != 3)
        {
            return null;
        }

        try
        {
            // The signature covers the header and claims exactly as they are encoded, so it is
            // verified before anything is decoded.
            var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            // VerifyData takes the signature as r and s joined, 64 bytes for P-256, which is the
            // form JWS uses.
            if (!_key.VerifyData(signed, Base64Url.DecodeFromChars(parts[2]), HashAlgorithmName.SHA256))
            {
                return null;
            }

            var claims = JsonSerializer.Deserialize<LicenseClaims>(Base64Url.DecodeFromChars(parts[1]), LicenseApi.Json);
            // Licensee and LicenseKey are checked because the JSON may leave them out despite the
            // non-nullable record. Expiry is not checked here.
            return claims is { Licensee: not null, LicenseKey: not null } && claims.MachineId == machineId
                ? claims
                : null;
        }
        catch (Exception error) when (error is FormatException or JsonException or CryptographicException)
        {
            // Bad base64url, bad JSON and key errors all count as no licence.
            return null;
        }
    }

    private static LicenseVerifier FromPem(string pem)
    {
        // Built once for the static Server property and kept for the life of the process.
        var key = ECDsa.Create();
        key.ImportFromPem(pem);
        return new LicenseVerifier(key);
    }
}
