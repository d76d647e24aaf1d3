namespace ObbeTra.Service;

/// <summary>One enforcement layer: applies a policy, and tears down what it applied.</summary>
public interface IPolicyEnforcer
{
    Task ApplyAsync(DevicePolicy policy, CancellationToken ct);

    Task TeardownAsync(CancellationToken ct);
}
