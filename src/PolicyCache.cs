using System.Text.Json;

namespace ObbeTra.Service;

/// <summary>The last polled policy, kept beside the agent config so a block survives an offline reboot.</summary>
public sealed class PolicyCache(string? path = null)
{
    private readonly string _path = path
        ?? Path.Combine(Path.GetDirectoryName(AgentConfig.ConfigPath)!, "policy.json");

    /// <summary>The cached policy; null when there is none or it can't be read.</summary>
    public DevicePolicy? Load()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<DevicePolicy>(File.ReadAllText(_path), DevicePolicy.JsonOptions)
                : null;
        }
        catch { return null; }
    }

    public void Save(DevicePolicy policy)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(policy, DevicePolicy.JsonOptions));
        }
        catch { /* best-effort: the next poll saves again */ }
    }

    public void Clear()
    {
        try { if (File.Exists(_path)) File.Delete(_path); }
        catch { /* best-effort */ }
    }
}
