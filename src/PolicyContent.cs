namespace ObbeTra.Service;

/// <summary>What the policy restricts.</summary>
public sealed class PolicyContent
{
    /// <summary>Web filtering on.</summary>
    public bool Enabled { get; init; }

    public bool BlockInstall { get; init; }

    public IReadOnlyList<string> BlockedDomains { get; init; } = [];

    public IReadOnlyList<string> AllowedDomains { get; init; } = [];

    public IReadOnlyList<string> BlockedApps { get; init; } = [];
}
