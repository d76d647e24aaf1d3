using System.Text.Json;

namespace ObbeTra.Service;

/// <summary>The child's policy as the service API sends it (camelCase JSON) and the cache keeps it.</summary>
public sealed class DevicePolicy
{
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public bool ProtectionActive { get; init; }

    /// <summary>"teardown" means tear down.</summary>
    public string EnforcementMode { get; init; } = "";

    /// <summary>While offline, the policy is kept until this moment.</summary>
    public DateTimeOffset? TeardownAt { get; init; }

    public bool SignedOut { get; init; }

    public PolicyContent Content { get; init => field = value ?? new(); } = new();
}
