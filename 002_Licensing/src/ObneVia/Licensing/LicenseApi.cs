using System.Text.Json;

namespace ObneVia.Licensing;

/// <summary>
/// The wire of the Obnevo licence server: three paths, and the JSON they
/// speak. Kept to constants so the server and the editor cannot drift apart.
///
/// Errors travel as small JSON bodies rather than bare status codes, so the
/// editor can say what went wrong - "this key is unknown" and "this computer
/// is not activated" are different mistakes with different fixes - without
/// parsing prose. <see cref="LicenseResponse"/> is the other half of that
/// contract: on success the body carries the signed token.
/// </summary>
public static class LicenseApi
{
    /// <summary>Exchanges a key and a machine for a signed licence.</summary>
    public const string ActivatePath = "api/v1/licenses/activate";

    /// <summary>Issues a fresh token for a machine that already holds one.</summary>
    public const string RefreshPath = "api/v1/licenses/refresh";

    /// <summary>Frees a machine's seat, and so stops it refreshing.</summary>
    public const string DeactivatePath = "api/v1/licenses/deactivate";

    /// <summary>The store's page for purchasing a licence.</summary>
    public const string BuyPath = "buy";

    /// <summary>The store's page for managing a purchase.</summary>
    public const string ManagePath = "manage";

    /// <summary>
    /// JSON web defaults for the licence server: camelCase names, matched
    /// case-insensitively, shared by every request and response.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

/// <summary>
/// What the editor tells the licence server about itself: which key, and
/// which computer. The server keys a seat count on the machine, so a key
/// can run on a limited number of computers.
///
/// MachineId identifies the computer and is supplied by the caller;
/// MachineName and AppVersion are optional labels.
/// </summary>
public sealed record ActivationRequest(
    string LicenseKey,
    string MachineId,
    string? MachineName = null,
    string? AppVersion = null);

/// <summary>What is needed to release a machine's seat on a licence.</summary>
public sealed record DeactivationRequest(string LicenseKey, string MachineId);

/// <summary>
/// The signed licence the server issues: the token itself, which the local
/// verifier opens. Wrapped rather than sent bare because a bare JSON string
/// is not a body the contract could grow - the next field would need a new
/// shape on both sides.
/// </summary>
public sealed record LicenseResponse(string Token);

/// <summary>A failed request, as the server words it.</summary>
/// <remarks>
/// Code is the stable part - <see cref="LicenseErrorCodes"/> - and what
/// the editor branches on; Message is wording the server may change at
/// will, and is only ever shown.
/// </remarks>
public sealed record LicenseError(string Code, string Message);

/// <summary>The stable error codes the licence server may return.</summary>
public static class LicenseErrorCodes
{
    /// <summary>The request body was missing a field, or malformed.</summary>
    public const string InvalidRequest = "invalid_request";

    /// <summary>The key was never issued.</summary>
    public const string UnknownKey = "unknown_key";

    /// <summary>The licence exists but is paused.</summary>
    public const string Inactive = "inactive";

    /// <summary>The licence was refunded or charged back.</summary>
    public const string Revoked = "revoked";

    /// <summary>The key is valid but its seats are all taken.</summary>
    public const string TooManyComputers = "too_many_computers";

    /// <summary>
    /// The key is fine but this machine holds no seat on it - activation
    /// was never completed, or the seat has since been released.
    /// </summary>
    public const string NotActivated = "not_activated";

    /// <summary>
    /// Whether the code closes the editor's licence for good.
    ///
    /// An answer that says the key is unknown, paused or revoked, or that
    /// this machine holds no seat, is the server refusing the licence - not
    /// the server being out of reach - so a cached licence should not be
    /// held against it.
    /// </summary>
    public static bool EndsLicense(string code) =>
        code is UnknownKey or Inactive or Revoked or NotActivated;
}

/// <summary>
/// How an activation or refresh ended.
///
/// Token is present exactly when the request succeeded; for activate and
/// refresh it is the signed licence, for a successful deactivate it is empty,
/// as there is nothing to return.
/// The two outcomes stay together as data rather than being split into
/// exceptions, so the caller states a result exhaustively instead of
/// pattern-matching on failures after the fact.
/// </summary>
public sealed record LicenseResult(string? Token, LicenseError? Error)
{
    /// <summary>Whether the request went through.</summary>
    public bool Succeeded => Token is not null;

    /// <summary>A result carrying the licence the server minted.</summary>
    public static LicenseResult Success(string token) => new(token, null);

    /// <summary>A result carrying the code and wording of the refusal.</summary>
    public static LicenseResult Failure(string code, string message) =>
        new(null, new LicenseError(code, message));
}

/// <summary>
/// The licence server could not be reached, or answered nonsense.
///
/// The one outcome that is NOT the server refusing a key - offline, a
/// timeout, or a broken response fall here rather than into
/// <see cref="LicenseResult"/>. The distinction is the whole point: a
/// machine with a cached licence may stay valid without the network, so
/// this has to propagate as an exception rather than be folded into a
/// failed result that could not say why.
/// </summary>
public sealed class LicenseServerUnavailableException : Exception
{
    /// <summary>
    /// Carries the wording to BE SHOWN and the failure behind it.
    ///
    /// Message is the sentence the editor puts in front of the user, so it
    /// is written here and nothing downstream restates it.
    /// </summary>
    public LicenseServerUnavailableException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
