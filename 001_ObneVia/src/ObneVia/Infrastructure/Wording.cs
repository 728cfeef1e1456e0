namespace ObneVia.Infrastructure;

/// <summary>The small sentences the interface repeats.</summary>
public static class Wording
{
    /// <param name="plural">Only for the handful of words the simple "s" gets wrong.</param>
    public static string Count(this int count, string noun, string? plural = null)
        => $"{count:N0} {(count == 1 ? noun : plural ?? noun + "s")}";
}
