namespace ObbeTra.Service;

/// <summary>Whether a session the server ended is still this PC's session.</summary>
public static class SessionEnd
{
    /// <summary>True when the rejected token is still the current one (the PC was not re-paired meanwhile).</summary>
    public static bool IsCurrent(string rejectedToken, string currentToken)
        => string.Equals(rejectedToken, currentToken, StringComparison.Ordinal);
}
