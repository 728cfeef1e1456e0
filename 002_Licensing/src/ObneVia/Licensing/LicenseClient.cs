using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace ObneVia.Licensing;

/// <summary>
/// Talks to the Obnevo licence server: turning a licence key into a signed
/// token, and minting a fresh one for a machine that already holds one.
///
/// Two ways of saying no, kept apart deliberately:
/// <list type="bullet">
/// <item><description>The server ANSWERED with a refusal - an unknown key, a
///     lost seat - and comes back as a <see cref="LicenseResult"/>.</description></item>
/// <item><description>The server could not be ASKED at all - offline, timed
///     out, an error of its own - and throws
///     <see cref="LicenseServerUnavailableException"/> so the caller can fall
///     back to a cached token instead.</description></item>
/// </list>
/// Folding the second into the first would let a client with a perfectly
/// good cached licence be refused for the sole crime of not being online.
/// </summary>
public sealed class LicenseClient
{
    /// <summary>Must carry its BaseAddress already.</summary>
    private readonly HttpClient _http;

    /// <summary>
    /// Binds the client to a preconfigured <see cref="HttpClient"/>.
    ///
    /// The base address and timeout are configured once, where the client
    /// is registered - that is the whole reason it is passed in rather than
    /// constructed here.
    /// </summary>
    public LicenseClient(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// The first activation: exchanges a key and a machine for a signed
    /// licence, spending one of the key's seats.
    /// </summary>
    public Task<LicenseResult> ActivateAsync(
        ActivationRequest request, CancellationToken cancellationToken = default)
        => SendAsync(LicenseApi.ActivatePath, request, cancellationToken);

    /// <summary>
    /// Asks for a fresh token on a machine that already holds one.
    ///
    /// Same request
    /// shape as activation - the machine that already holds the licence
    /// proves which it is the same way.
    /// </summary>
    public Task<LicenseResult> RefreshAsync(
        ActivationRequest request, CancellationToken cancellationToken = default)
        => SendAsync(LicenseApi.RefreshPath, request, cancellationToken);

    /// <summary>
    /// Releases this machine's seat on a key, so another machine can have it.
    ///
    /// Throws <see cref="InvalidOperationException"/> when the server
    /// refused (an unknown key or a machine that was never activated): the
    /// caller asked for a release, so a refusal is an error it must look
    /// at, not a result it can shrug off.
    /// </summary>
    public async Task DeactivateAsync(
        DeactivationRequest request, CancellationToken cancellationToken = default)
    {
        // No token comes back, so the answer's only job is the refusal.
        var result = await SendAsync(LicenseApi.DeactivatePath, request, cancellationToken, expectToken: false);
        if (result.Error is { } error)
        {
            // Only refusals reach this point; unreachable-server exceptions have already left
            // SendAsync unchanged.
            throw new InvalidOperationException(error.Message);
        }
    }

    /// <summary>
    /// Posts a body and sorts the server's reply into the two ways of
    /// saying no kept apart.
    ///
    /// EnsureSuccessStatusCode is not
    /// used: its exception carries a useless status message and erases the
    /// body, and the body is where the server said WHY.
    /// </summary>
    /// <param name="expectToken">
    /// Whether the server owes a token on success. True for activate and
    /// refresh; false for deactivate, whose success carries nothing to read.
    /// </param>
    private async Task<LicenseResult> SendAsync<T>(
        string path, T body, CancellationToken cancellationToken, bool expectToken = true)
    {
        // This is declared outside the try so that the using block below, not the try, owns the
        // response.
        HttpResponseMessage response;
        try
        {
            // The relative path resolves against the HttpClient's BaseAddress.
            response = await _http.PostAsJsonAsync(path, body, LicenseApi.Json, cancellationToken);
        }
        catch (HttpRequestException error)
        {
            // This covers failures before any answer, such as DNS or a refused connection.
            throw new LicenseServerUnavailableException(
                "The licence server could not be reached.", error);
        }
        catch (TaskCanceledException error) when (!cancellationToken.IsCancellationRequested)
        {
            // The client's own timeout lands here; a caller cancelling
            // deliberately does not, and is left to see its own exception.
            throw new LicenseServerUnavailableException(
                "The licence server did not answer in time.", error);
        }

        // Disposing here covers every path below, including the throws for 429 and 5xx, so no
        // branch leaks the response.
        using (response)
        {
            // Rate limiting is the server holding back, not refusing the key.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                throw new LicenseServerUnavailableException(
                    "Too many attempts. Wait a minute, then try again.");
            }

            // Any status of 500 or above counts as the server failing, not refusing, so a cached
            // licence keeps its offline grace. This check must stay ahead of IsSuccessStatusCode
            // and the refusal path, or a 503 would turn into a refusal code.
            if ((int)response.StatusCode >= 500)
            {
                throw new LicenseServerUnavailableException(
                    $"The licence server had a problem ({(int)response.StatusCode}).");
            }

            if (response.IsSuccessStatusCode)
            {
                if (!expectToken)
                {
                    // An empty string is still non-null, so Succeeded reads true; only deactivate
                    // takes this branch.
                    return LicenseResult.Success(string.Empty);
                }

                // A malformed 200 is the server generating nonsense, not the
                // caller being refused: keep it in the unavailable bucket so
                // offline grace still applies.
                var token = await ReadAsync<LicenseResponse>(response, cancellationToken);
                // An empty token is treated like a missing body; otherwise Succeeded would report
                // a licence with nothing for the verifier to open.
                return token is { Token: { Length: > 0 } t }
                    ? LicenseResult.Success(t)
                    : throw new LicenseServerUnavailableException(
                        "The licence server sent an unexpected answer.");
            }

            // A refusal without a readable code still gets a code, so the
            // caller always has something to branch on.
            var error = await ReadAsync<LicenseError>(response, cancellationToken);
            // Any 4xx other than 429 ends here as a result, never an exception. For example, a 404
            // with an HTML body has no code, so it becomes invalid_request with the message "The
            // licence server refused the request (404)."
            return error is { Code: { Length: > 0 } }
                ? LicenseResult.Failure(error.Code, error.Message)
                : LicenseResult.Failure(
                    LicenseErrorCodes.InvalidRequest,
                    $"The licence server refused the request ({(int)response.StatusCode}).");
        }
    }

    /// <summary>
    /// Reads a JSON body, returns null when there is none or it does not
    /// parse. The caller decides what null means - a successful activation
    /// without a token is a broken response, while a refusal with no body
    /// still leaves an actionable code to show the user.
    /// </summary>
    private static async Task<T?> ReadAsync<T>(
        HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // Text that is not JSON, or a body of the wrong shape, lands in the catch below and
            // becomes default.
            return await response.Content.ReadFromJsonAsync<T>(LicenseApi.Json, cancellationToken);
        }
        catch (Exception error) when (error is JsonException or NotSupportedException)
        {
            // Deliberately narrow. Content reading raises OTHER things too -
            // a dropped connection or a cancellation among them - and only
            // these two are known to mean "the body did not parse".
            // Catching everything would also pave over OutOfMemoryException.
            return default;
        }
    }
}
