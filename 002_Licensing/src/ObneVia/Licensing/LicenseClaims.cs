namespace ObneVia.Licensing;

/// <summary>
/// What a signed licence says: who holds it, under which key, for which
/// computer, and for how long. Read from the token by the local verifier, so
/// the editor only ever holds claims the licence server signed.
/// </summary>
public sealed record LicenseClaims(
    string Licensee,
    string LicenseKey,
    string MachineId,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt);
