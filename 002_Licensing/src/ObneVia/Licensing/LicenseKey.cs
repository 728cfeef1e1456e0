using System.Security.Cryptography;
using System.Text;

namespace ObneVia.Licensing;

/// <summary>
/// The licence key format, shared by everything that mints or prints one
/// and read by anything that accepts one.
/// </summary>
/// <remarks>
/// A key is AVNT plus four groups of five - twenty characters of Crockford
/// base32 - and the last character is a check, so a typo is rejected where it
/// is typed instead of after a round trip to the server. The grouping keeps
/// the key readable; the alphabet keeps it unambiguous to humans.
/// </remarks>
public static class LicenseKey
{
    /// <summary>
    /// The prefix is outside the twenty body characters, so a canonical key is 4 + 4 * 6 = 28
    /// characters long.
    /// </summary>
    public const string Prefix = "AVNT";

    /// <summary>
    /// Crockford base32: 0-9 and A-Z, less the four that read as other
    /// glyphs. No I, O, U, or L.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// Nineteen value characters plus one check character.
    /// </summary>
    private const int BodyLength = 20;
    private const int GroupLength = 5;

    /// <summary>Generates a new key.</summary>
    public static string Generate()
    {
        var chars = new char[BodyLength];
        // 19 is BodyLength - 1: every position except the check character.
        for (int i = 0; i < 19; i++)
        {
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        }

        // The check covers only the first 19 characters and is stored as the last.
        chars[^1] = CheckCharacter(chars.AsSpan(0, 19));
        return Format(chars);
    }

    /// <summary>
    /// Normalises anything a person might have typed or pasted into canonical
    /// form: AVNT-XXXXX-XXXXX-XXXXX-XXXXX, uppercase, hyphenated, cleaned. Null
    /// if the key is malformed, or is not ours.
    /// </summary>
    /// <remarks>
    /// Accepts the key with or without its prefix and with or without the
    /// hyphens, because people copy them around. Returning null rather than
    /// throwing lets the caller ask again instead of reporting a failure.
    /// </remarks>
    public static string? Normalize(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return null;
        }

        var sb = new StringBuilder(input.Length);
        foreach (char ch in input.Trim().ToUpperInvariant())
        {
            if (ch != '-' && !char.IsWhiteSpace(ch))
            {
                sb.Append(ch);
            }
        }
        var cleaned = sb.ToString();

        // Accept the prefix glued or written with its hyphen - the grouped form
        // is how keys are written - and return the canonical hyphenated form.
        if (cleaned.Length == Prefix.Length + BodyLength
            && cleaned.StartsWith(Prefix, StringComparison.Ordinal))
        {
            // The prefix is stripped only when the length proves it is there, because a
            // 20-character body may itself begin with these letters.
            cleaned = cleaned[Prefix.Length..];
        }

        if (cleaned.Length != BodyLength)
        {
            return null;
        }

        var body = new char[BodyLength];
        for (int i = 0; i < BodyLength; i++)
        {
            char ch = cleaned[i];

            // Crockford's rule for glyphs that look alike: a person reading a
            // key back may give I or L for 1, or O for 0.
            if (ch is 'I' or 'L')
            {
                // These are mapped before the alphabet check, so they pass as the digits they
                // resemble. U is not mapped and fails.
                ch = '1';
            }
            else if (ch == 'O')
            {
                ch = '0';
            }

            if (Alphabet.IndexOf(ch) < 0)
            {
                return null;
            }

            body[i] = ch;
        }

        // Recomputes the check from the first 19 characters and rejects the key if the last one
        // does not match.
        if (CheckCharacter(body.AsSpan(0, 19)) != body[^1])
        {
            return null;
        }

        return Format(body);
    }

    /// <summary>
    /// The last five characters of the key, for showing which key is meant
    /// without showing all of it.
    /// </summary>
    public static string Hint(string key) => key.Length <= GroupLength ? key : key[^GroupLength..];

    /// <summary>
    /// A check character over the 19 value characters. Deliberately the
    /// simplest thing that catches a mistyped character - this is a typo
    /// guard, not security, so there is no reason to reach for anything
    /// stronger.
    /// </summary>
    private static char CheckCharacter(ReadOnlySpan<char> body)
    {
        // Each position contributes its own index weight, so swapping two
        // characters changes the sum instead of merely reordering it.
        int weighted = 0;
        for (int i = 0; i < body.Length; i++)
        {
            // The weights are the odd numbers 1, 3, ... 37, and each has no common factor with 32,
            // so changing any single character always changes the result mod 32. For example,
            // values 1 and 2 in the first two places give 1*1 + 2*3 = 7 so far.
            weighted += Alphabet.IndexOf(body[i]) * (2 * i + 1);
        }

        // The sum is never negative and stays far below int range, so the remainder indexes the
        // alphabet directly.
        return Alphabet[weighted % Alphabet.Length];
    }

    private static string Format(ReadOnlySpan<char> body)
    {
        var sb = new StringBuilder(Prefix);
        // Four groups, starting at body indices 0, 5, 10 and 15.
        for (int i = 0; i < BodyLength; i += GroupLength)
        {
            sb.Append('-');
            sb.Append(body.Slice(i, GroupLength));
        }

        return sb.ToString();
    }
}
