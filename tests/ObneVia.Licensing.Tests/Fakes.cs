/*
 * Test doubles for the licensing tests. FakeServer is plugged in as the HttpMessageHandler of a
 * LicenseClient; it counts each request and keeps its path and body, then hands the request to the
 * test's answer function. Tokens builds compact ES256 tokens over LicenseClaims with any ECDsa
 * key, so tests can give the verifier and the manager both trusted and untrusted tokens.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObneVia.Licensing.Tests;

/// <summary>A licence server in memory: answers every request with what the test says.</summary>
internal sealed class FakeServer(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public static readonly Uri Address = new("http://localhost/");

    /// <summary>
    /// Incremented before the answer function runs, so a test can show that no request was sent
    /// even when its answer would throw.
    /// </summary>
    public int Calls { get; private set; }

    public string? LastPath { get; private set; }

    public string? LastBody { get; private set; }

    public static HttpResponseMessage Json(HttpStatusCode status, object body) =>
        new(status) { Content = JsonContent.Create(body, options: LicenseApi.Json) };

    public static LicenseClient Client(FakeServer server) =>
        new(new HttpClient(server) { BaseAddress = Address });

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Calls++;
        LastPath = request.RequestUri?.AbsolutePath;
        // Read here because the request is gone once SendAsync returns; null when the request has
        // no content.
        LastBody = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        return answer(request);
    }
}

/// <summary>Tokens signed by a key the test makes and throws away, which the editor does not trust.</summary>
internal static class Tokens
{
    public static LicenseClaims Claims(string machineId) => new(
        "Test Licensee", LicenseKey.Generate(), machineId, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(30));

    public static string Sign(ECDsa key, LicenseClaims claims)
    {
        var header = Base64Url.EncodeToString("""{"alg":"ES256","typ":"JWT"}"""u8);
        var body = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims, LicenseApi.Json));
        // ECDsa.SignData gives the fixed-length r||s signature that ES256 uses. It signs the ASCII
        // bytes of the header and body joined by a dot.
        var signature = key.SignData(Encoding.ASCII.GetBytes(header + "." + body), HashAlgorithmName.SHA256);
        return $"{header}.{body}.{Base64Url.EncodeToString(signature)}";
    }
}
