namespace ObneVia.Licensing;

/// <summary>Result of a licensing action, shown in a toast.</summary>
public sealed record LicenseActionResult(bool Succeeded, string Message);
