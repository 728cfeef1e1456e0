/*
 * Checks LicenseKey: generated keys are already in canonical form, Normalize accepts typed
 * variants of a key, and it rejects corrupted or foreign keys.
 */
namespace ObneVia.Licensing.Tests;

public class LicenseKeyTests
{
    /// <summary>
    /// The 32 key characters: the digits and the capitals without I, L, O and U.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    [Fact]
    public void GeneratedKeyIsInCanonicalForm()
    {
        var key = LicenseKey.Generate();

        Assert.Matches("^AVNT(-[0-9A-HJKMNP-TV-Z]{5}){4}$", key);
        Assert.Equal(key, LicenseKey.Normalize(key));
    }

    [Fact]
    public void TypedKeyIsNormalised()
    {
        // Exactly one check character completes a body; this body holds 0 and 1 for the look-alikes.
        var key = Alphabet.Select(c => LicenseKey.Normalize("0101ABCDEFGHJKMNPQR" + c)).Single(k => k is not null)!;

        Assert.Equal("AVNT-0101A-BCDEF-GHJKM-NPQR", key[..^1]);
        Assert.Equal(key, LicenseKey.Normalize("AVNT" + key[5..].Replace("-", "")));
        Assert.Equal(key, LicenseKey.Normalize(" " + key.ToLowerInvariant() + " "));
        Assert.Equal(key, LicenseKey.Normalize(key.Replace("AVNT-0101", "AVNT-OIol")));
    }

    [Fact]
    public void TypoOrForeignKeyIsRefused()
    {
        var body = LicenseKey.Generate()[5..].Replace("-", "");
        for (int i = 0; i < body.Length; i++)
        {
            // Replaces one character with its successor in the alphabet, wrapping Z to 0, so every
            // position gets a one-character typo that the check character must catch.
            var typo = body[..i] + Alphabet[(Alphabet.IndexOf(body[i]) + 1) % Alphabet.Length] + body[(i + 1)..];
            Assert.Null(LicenseKey.Normalize(typo));
        }

        Assert.Null(LicenseKey.Normalize(""));
        // A body one character too long, a wrong prefix and a character outside the alphabet are
        // each refused.
        Assert.Null(LicenseKey.Normalize(body + "0"));
        Assert.Null(LicenseKey.Normalize("ABCD" + body));
        Assert.Null(LicenseKey.Normalize("U" + body[1..]));
    }
}
