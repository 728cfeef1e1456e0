/*
 * Checks that LicenseVerifier opens a token only when the signature matches its key, the claims
 * name the given machine and the body is the signed one. It also checks that the built-in Server
 * verifier rejects a token signed with a test key.
 */
using System.Security.Cryptography;

namespace ObneVia.Licensing.Tests;

public class LicenseVerifierTests
{
    [Fact]
    public void OpensOnlyATokenSignedForThisComputer()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var verifier = new LicenseVerifier(key);
        var claims = Tokens.Claims("this computer");
        var token = Tokens.Sign(key, claims).Split('.');
        var other = Tokens.Sign(key, claims with { Licensee = "Someone else" }).Split('.');

        Assert.Equal(claims, verifier.Open(string.Join('.', token), "this computer"));
        Assert.Null(verifier.Open(string.Join('.', token), "another computer"));
        // Puts another token's body under this token's header and signature.
        Assert.Null(verifier.Open(string.Join('.', token[0], other[1], token[2]), "this computer"));
        Assert.Null(LicenseVerifier.Server.Open(string.Join('.', token), "this computer"));
    }
}
