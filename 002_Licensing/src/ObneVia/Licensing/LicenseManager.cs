using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObneVia.Licensing;

/// <summary>
/// The editor's licence: which edition runs, and why Pro is not active when
/// it is not.
///
/// Joins the key format, the server client and the local verifier: a typed
/// key is normalised and sent to the licence server with this computer's id,
/// and the signed token that comes back is kept in the settings folder. Only
/// a token the verifier opens, issued to this computer and not expired, makes
/// <see cref="IsPro"/> true. A refusal that ends the licence deletes the
/// token; a server out of reach keeps it.
/// </summary>
public sealed class LicenseManager : IDisposable
{
    /// <summary>The setting naming the licence server: {"server": "https://…/"}.</summary>
    private const string SettingsFile = "licensing.json";

    /// <summary>Names the licence server in place of the settings file.</summary>
    private const string ServerVariable = "OBNEVIA_LICENSE_SERVER";

    /// <summary>The signed token, as the server issued it.</summary>
    private const string TokenFile = "license.token";

    /// <summary>
    /// Shown both as the result message and as the problem.
    /// </summary>
    private const string NoServer = "No licence server is configured.";

    private readonly string? _folder;
    private readonly Uri? _server;
    private readonly HttpClient? _http;
    private readonly LicenseClient? _client;
    /// <summary>
    /// Guards the swap in Update, so a single change raises Changed once.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>The claims of the cached token, expired or not; null when none is held.</summary>
    private LicenseClaims? _cached;
    private string? _problem;

    /// <summary>
    /// A manager keeping its token in <paramref name="folder"/> and asking
    /// <paramref name="server"/>; without a server it can only stay as it is.
    /// </summary>
    internal LicenseManager(string? folder, Uri? server, HttpMessageHandler? handler = null)
    {
        _folder = folder;
        _server = server;
        // Without a server there is no HttpClient and no client, so every server action returns
        // NoServer or does nothing.
        if (server is not null)
        {
            _http = handler is null ? new HttpClient() : new HttpClient(handler);
            _http.BaseAddress = server;
            // Bounds each request to the licence server to 20 seconds.
            _http.Timeout = TimeSpan.FromSeconds(20);
            _client = new LicenseClient(_http);
        }

        var tokenPath = folder is null ? null : Path.Combine(folder, TokenFile);
        if (tokenPath is not null && File.Exists(tokenPath))
        {
            // A saved token is kept even when it has expired, because renewing it needs its key.
            // IsPro checks expiry separately.
            _cached = LicenseVerifier.Server.Open(File.ReadAllText(tokenPath), MachineId);
            // IsPro reads the _cached value just set, so this order matters.
            _problem = _cached is null ? "The saved licence is not valid on this computer."
                : !IsPro ? "The licence has expired and could not be renewed yet."
                : null;
        }
    }

    /// <summary>Raised when <see cref="IsPro"/>, <see cref="Problem"/> or <see cref="Claims"/> change; may be off the UI thread.</summary>
    public event EventHandler? Changed;

    /// <summary>Whether a verified, unexpired licence for this computer is held.</summary>
    public bool IsPro => _cached is { } claims && DateTimeOffset.UtcNow < claims.ExpiresAt;

    /// <summary>Why Pro is not active, in words to show; null when nothing went wrong.</summary>
    public string? Problem => _problem;

    /// <summary>The licence in force; null unless <see cref="IsPro"/>.</summary>
    public LicenseClaims? Claims => IsPro ? _cached : null;

    /// <summary>
    /// Whether the cached licence is due for a refresh: half its lifetime has
    /// passed, and there is a server to ask.
    /// </summary>
    public bool NeedsCheck =>
        _client is not null
        && _cached is { } claims
        && DateTimeOffset.UtcNow >= claims.IssuedAt + (claims.ExpiresAt - claims.IssuedAt) / 2;

    /// <summary>
    /// This computer's id for the licence server: a hash of the computer and
    /// user names, stable across starts and saying nothing of either.
    /// </summary>
    internal static string MachineId { get; } = Convert.ToHexStringLower(
        SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "\\" + Environment.UserName)));

    /// <summary>
    /// A manager that stays free: no server, no token. Only
    /// <see cref="Edition.Free"/> can be fixed, as Pro needs a licence that verifies.
    /// </summary>
    public static LicenseManager Fixed(Edition edition) => edition == Edition.Free
        ? new LicenseManager(null, null)
        : throw new ArgumentOutOfRangeException(nameof(edition), edition, "Only the free edition can be fixed.");

    /// <summary>
    /// The manager for this user: its token kept in <paramref name="settingsFolder"/>,
    /// its server named by OBNEVIA_LICENSE_SERVER or by licensing.json in that folder.
    /// </summary>
    public static LicenseManager CreateDefault(string settingsFolder) =>
        new(settingsFolder, ReadServer(settingsFolder));

    /// <summary>
    /// A page of the store beside the licence server, such as
    /// <see cref="LicenseApi.BuyPath"/>; null when no server is configured.
    /// </summary>
    public Uri? StoreAddress(string path) => _server is null ? null : new Uri(_server, path);

    /// <summary>Activates a typed key on this computer.</summary>
    public async Task<LicenseActionResult> ActivateAsync(string typedKey, CancellationToken cancellationToken = default)
    {
        // Normalised first, so a typo is rejected without a trip to the server.
        var key = LicenseKey.Normalize(typedKey);
        if (key is null)
        {
            return new LicenseActionResult(false, "That is not a valid licence key. Check it and try again.");
        }

        if (_client is null)
        {
            return Fail(NoServer);
        }

        LicenseResult result;
        try
        {
            result = await _client.ActivateAsync(Request(key), cancellationToken);
        }
        catch (LicenseServerUnavailableException error)
        {
            return Fail(error.Message);
        }

        // A refusal leaves any licence already held in place; only the problem text may change.
        if (result.Error is { } refusal)
        {
            return Fail(refusal.Message);
        }

        // Accept also rejects a token that has already expired when it arrives.
        return Accept(result.Token!) is { } claims
            ? new LicenseActionResult(true, $"ObneVia Pro is active, licensed to {claims.Licensee}.")
            : Fail("The licence server's answer could not be verified.");
    }

    /// <summary>
    /// Asks for a fresh token for the cached licence. A refusal that ends the
    /// licence deletes it; a server out of reach keeps it.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Nothing to renew without a cached licence, but an expired one still qualifies.
        if (_client is null || _cached is not { } cached)
        {
            return;
        }

        LicenseResult result;
        try
        {
            result = await _client.RefreshAsync(Request(cached.LicenseKey), cancellationToken);
        }
        catch (LicenseServerUnavailableException error)
        {
            // The server is out of reach, so the token stays. While Pro is still active, the
            // problem text is left as it was.
            Fail(error.Message);
            return;
        }

        if (result.Error is { } refusal)
        {
            // Only refusals whose codes end the licence delete the token; any other refusal leaves
            // it in place.
            if (LicenseErrorCodes.EndsLicense(refusal.Code))
            {
                End(refusal.Message);
            }

            return;
        }

        if (Accept(result.Token!) is null)
        {
            Fail("The licence server's answer could not be verified.");
        }
    }

    /// <summary>Releases this computer's seat, and drops the licence here.</summary>
    public async Task<LicenseActionResult> DeactivateAsync(CancellationToken cancellationToken = default)
    {
        if (_cached is not { } cached)
        {
            return new LicenseActionResult(false, "This computer holds no licence.");
        }

        if (_client is null)
        {
            return new LicenseActionResult(false, NoServer);
        }

        try
        {
            // The seat is released on the server before the local token is deleted, so if this
            // call fails the licence stays here.
            await _client.DeactivateAsync(new DeactivationRequest(cached.LicenseKey, MachineId), cancellationToken);
        }
        catch (Exception error) when (error is LicenseServerUnavailableException or InvalidOperationException)
        {
            return new LicenseActionResult(false, error.Message);
        }

        End(null);
        return new LicenseActionResult(true, "This computer's licence has been released.");
    }

    public void Dispose() => _http?.Dispose();

    /// <summary>
    /// The version is null when the entry assembly or its version cannot be read.
    /// </summary>
    private static ActivationRequest Request(string key) => new(
        key, MachineId, Environment.MachineName, Assembly.GetEntryAssembly()?.GetName().Version?.ToString());

    /// <summary>Keeps a token that verifies and is current; null, keeping nothing, otherwise.</summary>
    private LicenseClaims? Accept(string token)
    {
        var claims = LicenseVerifier.Server.Open(token, MachineId);
        // The verifier lets expired tokens through, so expiry is checked here.
        if (claims is null || claims.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            return null;
        }

        if (_folder is not null)
        {
            // The token is written before Update, so Changed handlers find it already on disk.
            Directory.CreateDirectory(_folder);
            File.WriteAllText(Path.Combine(_folder, TokenFile), token);
        }

        Update(claims, null);
        return claims;
    }

    /// <summary>Keeps the licence as it is; the message becomes the problem unless Pro is active.</summary>
    private LicenseActionResult Fail(string message)
    {
        // While Pro is active the existing problem is kept, so a failed renewal does not show as
        // an error.
        Update(_cached, IsPro ? _problem : message);
        return new LicenseActionResult(false, message);
    }

    /// <summary>Deletes the cached licence: the editor is free from here on.</summary>
    private void End(string? problem)
    {
        if (_folder is not null)
        {
            // File.Delete does not throw when the file is absent.
            File.Delete(Path.Combine(_folder, TokenFile));
        }

        Update(null, problem);
    }

    private void Update(LicenseClaims? cached, string? problem)
    {
        bool changed;
        lock (_gate)
        {
            // Record equality: a token renewed with identical claims counts as no change.
            changed = cached != _cached || problem != _problem;
            _cached = cached;
            _problem = problem;
        }

        if (changed)
        {
            // Raised outside the lock, on the calling thread, so handlers must move to the UI
            // thread themselves.
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The licence server's address: OBNEVIA_LICENSE_SERVER, else the server
    /// in licensing.json; null when neither names an http(s) address.
    /// </summary>
    private static Uri? ReadServer(string folder)
    {
        // The environment variable wins. The file is read only when the variable is unset or
        // blank.
        var address = Environment.GetEnvironmentVariable(ServerVariable);
        var file = Path.Combine(folder, SettingsFile);
        if (string.IsNullOrWhiteSpace(address) && File.Exists(file))
        {
            try
            {
                address = JsonSerializer.Deserialize<LicensingSettings>(File.ReadAllText(file), LicenseApi.Json)?.Server;
            }
            catch (JsonException)
            {
                // A malformed file counts as no server.
                address = null;
            }
        }

        // A trailing slash, so the API's relative paths land under the address.
        return !string.IsNullOrWhiteSpace(address)
            && Uri.TryCreate(address.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https"
            ? uri
            : null;
    }

    /// <summary>The shape of licensing.json.</summary>
    private sealed record LicensingSettings(string? Server);
}
