using ObneVia.Licensing;

namespace ObneVia.Licensing.Tests;

public class LicenseKeyTests
{
    [Fact]
    public void Placeholder() => Assert.NotNull(typeof(LicenseKey));
}
