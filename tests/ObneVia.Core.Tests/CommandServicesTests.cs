using System.Security.Cryptography;
using ObneVia.Core.Services;

namespace ObneVia.Core.Tests;

/// <summary>The Core services behind the window's commands that the other test files do not reach.</summary>
public sealed class CommandServicesTests
{
    [Fact]
    public void DigitalIdFileLoadsBackWithItsKeyOnlyWithItsPassword()
    {
        // A fresh GUID in the name keeps test runs from sharing the file, and the finally block
        // deletes it even when an assertion fails.
        var path = Path.Combine(Path.GetTempPath(), $"obnevia-{Guid.NewGuid():N}.pfx");
        try
        {
            using var created = DigitalSignatureService.CreateSelfSignedCertificate("Ada Lovelace", "ada@example.org", "Engines", 2);
            DigitalSignatureService.SavePfx(created, path, "secret");

            using var loaded = DigitalSignatureService.LoadPfx(path, "secret");
            Assert.Equal(created.Thumbprint, loaded.Thumbprint);
            // The loaded certificate must carry its private key, because Sign refuses a
            // certificate without one.
            Assert.True(loaded.HasPrivateKey);
            Assert.Contains("CN=Ada Lovelace", loaded.Subject);
            // Certificate signing tells the user to check the password on exactly this exception.
            Assert.ThrowsAny<CryptographicException>(() => DigitalSignatureService.LoadPfx(path, "wrong"));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
