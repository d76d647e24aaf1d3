using System.Text.Json;

namespace ObbeTra.Service;

/// <summary>
/// The child's app requests saved while offline, persisted so they outlive a restart; the worker sends
/// them once the API answers. Shared by the worker and the web-session pipe server, so every member locks.
/// </summary>
public sealed class AppRequestQueue
{
    private readonly string _path;
    private readonly List<Entry> _entries;
    private readonly Lock _gate = new();

    public AppRequestQueue(string? path = null)
    {
        _path = path ?? Path.Combine(Path.GetDirectoryName(AgentConfig.ConfigPath)!, "app-requests.json");
        try { _entries = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(_path), DevicePolicy.JsonOptions) ?? []; }
        catch { _entries = []; }
    }

    public bool IsEmpty { get { lock (_gate) return _entries.Count == 0; } }

    public IReadOnlyList<Entry> Pending() { lock (_gate) return _entries.ToList(); }

    /// <summary>Saves the request; false when it can't be saved.</summary>
    public bool Enqueue(string childId, string appRef, DateTime nowLocal)
    {
        lock (_gate)
        {
            var entry = new Entry(childId, appRef, nowLocal);
            _entries.Add(entry);
            if (Save()) return true;
            _entries.Remove(entry);
            return false;
        }
    }

    public void Remove(string appRef) => Change(() => _entries.RemoveAll(e => e.Ref == appRef));

    public void RemoveOtherChildren(string childId) => Change(() => _entries.RemoveAll(e => e.ChildId != childId));

    public void Clear() => Change(_entries.Clear);

    private void Change(Action change)
    {
        lock (_gate)
        {
            change();
            Save();
        }
    }

    private bool Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_entries, DevicePolicy.JsonOptions));
            return true;
        }
        catch { return false; }
    }

    public sealed record Entry(string ChildId, string Ref, DateTime RequestedAt);
}
