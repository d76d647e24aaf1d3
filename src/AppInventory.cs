using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ObbeTra.Service;

/// <summary>The apps running on this PC that a parent may be offered to allow or block.</summary>
public static class AppInventory
{
    /// <summary>System processes never offered, reported or closed.</summary>
    public static readonly IReadOnlySet<string> CriticalAllowlist = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "explorer.exe", "winlogon.exe", "wininit.exe", "csrss.exe", "smss.exe", "services.exe", "lsass.exe",
        "svchost.exe", "dwm.exe", "fontdrvhost.exe", "logonui.exe", "userinit.exe", "sihost.exe", "taskhostw.exe",
        "ctfmon.exe", "conhost.exe", "runtimebroker.exe", "searchhost.exe", "startmenuexperiencehost.exe",
        "shellexperiencehost.exe", "lockapp.exe", "spoolsv.exe", "audiodg.exe", "msmpeng.exe",
    };

    /// <summary>The service's own exe name.</summary>
    public static readonly string Self = Path.GetFileName(Environment.ProcessPath ?? "");

    /// <summary>The Windows folder with a trailing slash; empty off Windows.</summary>
    public static readonly string WindowsDirWithSlash = Environment.GetFolderPath(Environment.SpecialFolder.Windows) is { Length: > 0 } dir
        ? dir.TrimEnd('\\') + "\\" : "";

    /// <summary>False for an empty exe, the service itself, a critical process or one under the Windows
    /// folder; an app from the Store's WindowsApps folder only with a friendly name.</summary>
    public static bool IsOfferable(string exe, string friendlyName, string exePath, string self,
        IReadOnlySet<string> criticalAllowlist, string windowsDirWithSlash)
    {
        if (string.IsNullOrWhiteSpace(exe)) return false;
        if (exe.Equals(self, StringComparison.OrdinalIgnoreCase) || criticalAllowlist.Contains(exe)) return false;
        if (windowsDirWithSlash.Length > 0 && exePath.StartsWith(windowsDirWithSlash, StringComparison.OrdinalIgnoreCase))
            return false;
        if (exePath.Contains(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase))
            return !string.IsNullOrWhiteSpace(friendlyName);
        return true;
    }

    /// <summary>The running offerable apps, one per exe name.</summary>
    public static IReadOnlyList<AppSummary> Collect()
    {
        var apps = new Dictionary<string, AppSummary>(StringComparer.OrdinalIgnoreCase);
        foreach (var app in Running())
        {
            if (!apps.ContainsKey(app.Exe))
                apps[app.Exe] = new AppSummary(app.Exe, app.FriendlyName, IsInstalled(app.ExePath));
        }
        return apps.Values.ToList();
    }

    /// <summary>Each running process that is offerable (and whose exe name the filter takes), with its exe
    /// name, description and path; the process is disposed once the caller moves on.</summary>
    public static IEnumerable<(Process Process, string Exe, string FriendlyName, string ExePath)> Running(
        Func<string, bool>? exeFilter = null)
    {
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                string path;
                try { path = process.MainModule?.FileName ?? ""; }
                catch { path = ""; }   // exited, or not ours to read
                var exe = Path.GetFileName(path);
                if (exeFilter is not null && !exeFilter(exe)) continue;
                var friendlyName = Describe(path);
                if (IsOfferable(exe, friendlyName, path, Self, CriticalAllowlist, WindowsDirWithSlash))
                    yield return (process, exe, friendlyName, path);
            }
        }
    }

    private static string Describe(string path)
    {
        try { return path.Length == 0 ? "" : FileVersionInfo.GetVersionInfo(path).FileDescription?.Trim() ?? ""; }
        catch { return ""; }
    }

    /// <summary>Installed: a standard user can't write the app's folder (unreadable rules: false).</summary>
    private static bool IsInstalled(string exePath)
    {
        if (!OperatingSystem.IsWindows() || Path.GetDirectoryName(exePath) is not { Length: > 0 } dir) return false;
        var rules = DirectoryWritability.ReadRules(dir);
        return rules is not null && !DirectoryWritability.IsWritable(rules, OwnerSid(dir));
    }

    [SupportedOSPlatform("windows")]
    private static string OwnerSid(string dir)
    {
        try { return new DirectoryInfo(dir).GetAccessControl(AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier))?.Value ?? ""; }
        catch { return ""; }
    }
}
