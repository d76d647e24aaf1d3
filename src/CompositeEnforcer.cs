using Microsoft.Extensions.Logging;

namespace ObbeTra.Service;

/// <summary>Applies and tears down every layer in order; a layer that throws is logged and the others still run.</summary>
public sealed class CompositeEnforcer : IPolicyEnforcer
{
    private readonly IPolicyEnforcer[] _layers;
    private readonly ILogger<CompositeEnforcer> _log;

    public CompositeEnforcer(IPolicyEnforcer[] layers, ILogger<CompositeEnforcer> log)
    {
        _layers = layers;
        _log = log;
    }

    public Task ApplyAsync(DevicePolicy policy, CancellationToken ct)
        => EachLayer(layer => layer.ApplyAsync(policy, ct), "apply");

    public Task TeardownAsync(CancellationToken ct)
        => EachLayer(layer => layer.TeardownAsync(ct), "teardown");

    private async Task EachLayer(Func<IPolicyEnforcer, Task> step, string what)
    {
        foreach (var layer in _layers)
        {
            try
            {
                await step(layer);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "{Layer} {What} failed; the other layers still run.", layer.GetType().Name, what);
            }
        }
    }
}
