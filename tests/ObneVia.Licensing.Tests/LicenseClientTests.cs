/*
 * Checks how LicenseClient turns HTTP answers into results: a token on success, the server's
 * LicenseError on refusal, and an InvalidRequest code for a 400 with no body. Unreachable,
 * throttled and failing servers, and a 200 without a token, all give
 * LicenseServerUnavailableException. Deactivation either returns quietly or throws an
 * InvalidOperationException carrying the server's message.
 */
using System.Net;

namespace ObneVia.Licensing.Tests;

public class LicenseClientTests
{
    private static readonly ActivationRequest Request = new(LicenseKey.Generate(), "machine");

    [Fact]
    public async Task ActivationReturnsTheToken()
    {
        var server = new FakeServer(_ => FakeServer.Json(HttpStatusCode.OK, new LicenseResponse("signed")));

        var result = await FakeServer.Client(server).ActivateAsync(Request);

        Assert.Equal(LicenseResult.Success("signed"), result);
        // The base address ends in a slash, so AbsolutePath is the API path with a single leading
        // slash.
        Assert.Equal("/" + LicenseApi.ActivatePath, server.LastPath);
    }

    [Fact]
    public async Task RefusalComesBackWithItsCode()
    {
        var refusal = new LicenseError(LicenseErrorCodes.NotActivated, "This computer is not activated.");
        var refused = FakeServer.Client(new FakeServer(_ => FakeServer.Json(HttpStatusCode.Forbidden, refusal)));
        var bare = FakeServer.Client(new FakeServer(_ => new HttpResponseMessage(HttpStatusCode.BadRequest)));

        Assert.Equal(refusal, (await refused.RefreshAsync(Request)).Error);
        // A 400 with no body still yields an error, and the client supplies the InvalidRequest
        // code itself.
        Assert.Equal(LicenseErrorCodes.InvalidRequest, (await bare.ActivateAsync(Request)).Error?.Code);
    }

    [Theory]
    [InlineData(0)] // unreachable
    [InlineData(429)]
    [InlineData(503)]
    [InlineData(200)] // no token in the body
    public async Task ServerThatCannotBeAskedThrows(int status)
    {
        // Status 0 makes the handler throw the way a network failure would. Other statuses answer
        // with an empty JSON object, which holds neither a token nor an error.
        var client = FakeServer.Client(new FakeServer(_ => status == 0
            ? throw new HttpRequestException("offline")
            : FakeServer.Json((HttpStatusCode)status, new { })));

        await Assert.ThrowsAsync<LicenseServerUnavailableException>(() => client.ActivateAsync(Request));
    }

    [Fact]
    public async Task ReleaseSucceedsOrThrowsOnRefusal()
    {
        var release = new DeactivationRequest(Request.LicenseKey, Request.MachineId);
        var server = new FakeServer(_ => new HttpResponseMessage(HttpStatusCode.OK));
        var refused = FakeServer.Client(new FakeServer(_ => FakeServer.Json(
            HttpStatusCode.NotFound, new LicenseError(LicenseErrorCodes.UnknownKey, "Unknown key."))));

        await FakeServer.Client(server).DeactivateAsync(release);
        // Deactivation returns no result, so a refusal surfaces as an exception whose message is
        // the server's message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => refused.DeactivateAsync(release));

        Assert.Equal("/" + LicenseApi.DeactivatePath, server.LastPath);
        Assert.Equal("Unknown key.", error.Message);
    }
}
