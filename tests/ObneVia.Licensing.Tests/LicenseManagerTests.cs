/*
 * Checks LicenseManager against a throwaway temporary folder and FakeServer. It stays free without
 * a licence, takes its server address from licensing.json and refuses malformed keys without a
 * request. It reports a server refusal as its Problem and raises Changed. It grants no Pro edition
 * for a token signed by an untrusted key, whether the token is found on disk or returned by
 * activation.
 */
using System.Net;
using System.Security.Cryptography;

namespace ObneVia.Licensing.Tests;

public sealed class LicenseManagerTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a fresh folder, which Dispose deletes with its contents, so token
    /// and settings files never carry over between tests.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("obnevia-licensing-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void FreeWithoutALicence()
    {
        using var license = LicenseManager.CreateDefault(_folder);

        Assert.False(license.IsPro);
        Assert.Null(license.Claims);
        Assert.Null(license.Problem);
        Assert.False(license.NeedsCheck);
        Assert.Throws<ArgumentOutOfRangeException>(() => LicenseManager.Fixed(Edition.Pro));
    }

    [Fact]
    public async Task ServerAddressIsASetting()
    {
        // Clears the variable so that only the folder's settings decide whether a server is
        // configured.
        Environment.SetEnvironmentVariable("OBNEVIA_LICENSE_SERVER", null);
        using var unset = LicenseManager.CreateDefault(_folder);
        // Written after the first manager is created, so only the second one sees it.
        File.WriteAllText(Path.Combine(_folder, "licensing.json"), """{"server": "http://127.0.0.1:5089/licences"}""");
        using var set = LicenseManager.CreateDefault(_folder);

        Assert.Null(unset.StoreAddress(LicenseApi.BuyPath));
        Assert.Equal(new LicenseActionResult(false, "No licence server is configured."), await unset.ActivateAsync(LicenseKey.Generate()));
        // The configured path is kept, and the store path is appended beneath it.
        Assert.Equal(new Uri("http://127.0.0.1:5089/licences/buy"), set.StoreAddress(LicenseApi.BuyPath));
    }

    [Fact]
    public async Task MalformedKeyIsRefusedWithoutAskingTheServer()
    {
        var server = new FakeServer(_ => throw new InvalidOperationException("The server was asked."));
        using var license = new LicenseManager(_folder, FakeServer.Address, server);

        var result = await license.ActivateAsync("AVNT-12345-67890");

        Assert.False(result.Succeeded);
        // The handler counts the call before throwing, so zero calls shows the key was rejected
        // before any request was made.
        Assert.Equal(0, server.Calls);
    }

    [Fact]
    public async Task RefusedActivationLeavesItFreeWithTheServersMessage()
    {
        var server = new FakeServer(_ => FakeServer.Json(
            HttpStatusCode.NotFound, new LicenseError(LicenseErrorCodes.UnknownKey, "This licence key is unknown.")));
        using var license = new LicenseManager(_folder, FakeServer.Address, server);
        int changes = 0;
        license.Changed += (_, _) => changes++;
        var key = LicenseKey.Generate();

        // The key is typed in lowercase without dashes, yet the request body holds the canonical
        // form along with the machine id.
        var result = await license.ActivateAsync(key.ToLowerInvariant().Replace("-", ""));

        Assert.Equal(new LicenseActionResult(false, "This licence key is unknown."), result);
        Assert.False(license.IsPro);
        Assert.Equal("This licence key is unknown.", license.Problem);
        Assert.Equal(1, changes);
        Assert.Contains(key, server.LastBody);
        Assert.Contains(LicenseManager.MachineId, server.LastBody);
    }

    [Fact]
    public async Task TokenThatDoesNotVerifyIsNotPro()
    {
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var token = Tokens.Sign(stranger, Tokens.Claims(LicenseManager.MachineId));
        var tokenPath = Path.Combine(_folder, "license.token");
        // CreateDefault looks for a cached token at license.token in the folder.
        File.WriteAllText(tokenPath, token);

        using var cached = LicenseManager.CreateDefault(_folder);
        // Deleted after the cached manager has loaded it, so the later check shows the
        // unverifiable token from activation was not written to disk.
        File.Delete(tokenPath);
        using var issued = new LicenseManager(_folder, FakeServer.Address,
            new FakeServer(_ => FakeServer.Json(HttpStatusCode.OK, new LicenseResponse(token))));
        var result = await issued.ActivateAsync(LicenseKey.Generate());

        Assert.False(cached.IsPro);
        Assert.Null(cached.Claims);
        Assert.NotNull(cached.Problem);
        Assert.False(result.Succeeded);
        Assert.False(issued.IsPro);
        Assert.False(File.Exists(tokenPath));
    }
}
