namespace ObneVia.Licensing;

/// <summary>The edition the editor runs as. Pro needs a licence that verifies.</summary>
public enum Edition
{
    /// <summary>
    /// The only edition LicenseManager.Fixed accepts.
    /// </summary>
    Free,
    Pro,
}
