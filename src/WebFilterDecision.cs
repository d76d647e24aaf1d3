namespace ObbeTra.Service;

/// <summary>The web-filtering rule for one domain.</summary>
public static class WebFilterDecision
{
    /// <summary>Filtering off: direct. Equal to or under a blocked domain: block. Under an allowed
    /// domain: direct. Else the filtered upstream. Case-insensitive; a trailing dot is ignored.</summary>
    public static WebAction Decide(string domain, PolicyContent content)
    {
        if (!content.Enabled) return WebAction.ForwardDirect;
        if (content.BlockedDomains.Any(d => IsUnder(domain, d))) return WebAction.Block;
        if (content.AllowedDomains.Any(d => IsUnder(domain, d))) return WebAction.ForwardDirect;
        return WebAction.ForwardFiltered;
    }

    private static bool IsUnder(string domain, string parent)
    {
        domain = domain.TrimEnd('.');
        parent = parent.TrimEnd('.');
        return parent.Length > 0
            && (domain.Equals(parent, StringComparison.OrdinalIgnoreCase)
                || domain.EndsWith("." + parent, StringComparison.OrdinalIgnoreCase));
    }
}
