namespace ObbeTra.Service;

/// <summary>What the DNS forwarder does with one query.</summary>
public enum WebAction
{
    /// <summary>
    /// Allowed domains, and every query while content filtering is off.
    /// </summary>
    ForwardDirect,
    ForwardFiltered,
    /// <summary>
    /// Blocked domains win even over an allowed parent domain.
    /// </summary>
    Block,
}
