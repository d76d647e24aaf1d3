using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace ObbeTra.Service;

/// <summary>
/// NETWORK layer: web filtering via loopback DNS blocking + protocol bypass prevention.
/// DNS interception on loopback, adapter DNS repointed at loopback, browser DoH disabled
/// via policy, QUIC/DoH blocked at the firewall. Windows only.
///
/// Teardown points adapters back at DHCP and removes the firewall rules and browser
/// policy values that Apply set.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class NetworkEnforcer : IPolicyEnforcer, IDisposable
{
    // Upstream resolvers handed to the DNS forwarder: the filtered one and the
    // direct one (settings Dns:FilteredUpstream and Dns:DirectUpstream override them).
    private const string FilteredUpstream = "185.228.168.168";
    private const string DirectUpstream = "185.228.168.10";

    // Canonical DoH endpoints blocked at the firewall (both address families:
    // browsers happily use either), so browsers can't bypass loopback DNS via DoH.
    private static readonly string[] DohEndpoints =
    [
        "1.1.1.1", "1.0.0.1",               // Cloudflare
        "8.8.8.8", "8.8.4.4",               // Google
        "9.9.9.9", "149.112.112.112",       // Quad9
        "208.67.222.222", "208.67.220.220", // OpenDNS
        "94.140.14.14", "94.140.15.15",     // AdGuard
    ];

    private static readonly string[] DohEndpoints6 =
    [
        "2606:4700:4700::1111", "2606:4700:4700::1001",  // Cloudflare
        "2001:4860:4860::8888", "2001:4860:4860::8844",  // Google
        "2620:fe::fe", "2620:fe::9",                     // Quad9
        "2620:119:35::35", "2620:119:53::53",            // OpenDNS
        "2a10:50c0::ad1:ff", "2a10:50c0::ad2:ff",        // AdGuard
    ];

    // Chromium engines whose machine policy the agent sets on Apply and
    // removes on Teardown.
    private static readonly string[] ChromiumDohPolicyKeys =
    [
        @"SOFTWARE\Policies\Microsoft\Edge",
        @"SOFTWARE\Policies\Google\Chrome",
        @"SOFTWARE\Policies\BraveSoftware\Brave",
        @"SOFTWARE\Policies\Vivaldi",
        @"SOFTWARE\Policies\Opera Software\Opera",
        @"SOFTWARE\Policies\Chromium",
    ];

    /// <summary>
    /// Firewall rules are found and deleted only by these names. A rule added under a different
    /// name is never removed by RemoveFirewallRules.
    /// </summary>
    private const string QuicRule = "Obdanor Block QUIC (UDP 443)";
    private const string DohRule = "Obdanor Block DoH endpoints";
    private const string DohRule6 = "Obdanor Block DoH endpoints (IPv6)";

    private readonly ILogger<NetworkEnforcer> _log;
    private readonly DnsForwarder _forwarder;
    // Unknown (null) until this run applies or tears down: adapters, rules and policies set
    // before a restart stay in place, so the first Teardown reverts them.
    private bool? _networkConfigured;

    public NetworkEnforcer(ILogger<NetworkEnforcer> log, IConfiguration config)
    {
        _log = log;
        // IPAddress.Parse throws on a malformed setting, so a bad Dns:* value fails construction.
        _forwarder = new DnsForwarder(log, IPAddress.Parse(config["Dns:FilteredUpstream"] ?? FilteredUpstream),
            IPAddress.Parse(config["Dns:DirectUpstream"] ?? DirectUpstream));
    }

    public Task ApplyAsync(DevicePolicy policy, CancellationToken ct)
    {
        // DNS forwarder runs regardless of whether filtering is already configured.
        _forwarder.Start(53);
        // The policy is pushed on every Apply, so content changes reach the forwarder even when
        // the network setup is skipped below.
        _forwarder.UpdatePolicy(policy.Content);

        // Runs on every Apply, outside the flag, so an adapter that came up since the last Apply
        // is also pointed at loopback.
        PointAdaptersAtLoopback();

        // != true lets null (unknown after a restart) re-add rules and policies. AddFirewallRules
        // deletes first, so this never stacks duplicates.
        if (_networkConfigured != true)
        {
            AddFirewallRules();
            DisableBrowserDoh();
            _networkConfigured = true;
            _log.LogInformation("Web filtering active: loopback DNS + DoH disabled + QUIC/DoH firewalled.");
        }

        return Task.CompletedTask;
    }

    public async Task TeardownAsync(CancellationToken ct)
    {
        // != false includes null, so the first Teardown after a restart reverts whatever an
        // earlier run configured.
        if (_networkConfigured != false)
        {
            RevertAdapters();
            RemoveFirewallRules();
            EnableBrowserDoh();
            _networkConfigured = false;
        }

        // The forwarder stops whether or not filtering was configured.
        await _forwarder.StopAsync();
        _log.LogInformation("Web filtering torn down: DNS back to DHCP, rules and browser policies removed.");
    }

    /// <summary>
    /// Enumerate network interfaces that are not loopback/tunnel and (when
    /// <paramref name="onlyUp"/>) operationally up — the only ones the blocker
    /// manages.
    /// </summary>
    private IEnumerable<string> ManageableAdapters(bool onlyUp)
    {
        // Names containing a double quote are excluded because the name is embedded in quotes on
        // the netsh command line.
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                && (!onlyUp || n.OperationalStatus == OperationalStatus.Up)
                && !n.Name.Contains('"'))
            .Select(n => n.Name);
    }

    private void PointAdaptersAtLoopback()
    {
        foreach (var name in ManageableAdapters(onlyUp: true))
        {
            // Both families are repointed, so IPv6 DNS cannot reach a resolver other than the
            // loopback forwarder.
            Netsh($"interface ipv4 set dnsservers name=\"{name}\" static 127.0.0.1 primary");
            Netsh($"interface ipv6 set dnsservers name=\"{name}\" static ::1 primary");
        }
    }

    private void RevertAdapters()
    {
        // Revert every manageable adapter (not just the ones up now), so an
        // adapter that went up between Apply and Teardown also gets restored to DHCP.
        foreach (var name in ManageableAdapters(onlyUp: false))
        {
            // Switching to dhcp discards any static DNS servers the adapter had before Apply.
            Netsh($"interface ipv4 set dnsservers name=\"{name}\" dhcp");
            Netsh($"interface ipv6 set dnsservers name=\"{name}\" dhcp");
        }
    }

    private void AddFirewallRules()
    {
        RemoveFirewallRules(); // idempotent: never stack duplicates across restarts
        // Blocks outbound UDP 443 to every host, which stops QUIC/HTTP3 and leaves browsers on
        // TCP.
        Netsh($"advfirewall firewall add rule name=\"{QuicRule}\" dir=out action=block protocol=UDP remoteport=443");
        Netsh($"advfirewall firewall add rule name=\"{DohRule}\" dir=out action=block protocol=TCP " +
              $"remoteport=443 remoteip={string.Join(',', DohEndpoints)}");
        Netsh($"advfirewall firewall add rule name=\"{DohRule6}\" dir=out action=block protocol=TCP " +
              $"remoteport=443 remoteip={string.Join(',', DohEndpoints6)}");
    }

    private void RemoveFirewallRules()
    {
        // Deleting a rule that doesn't exist makes netsh report an error, which nothing reads, so
        // removal is repeatable.
        Netsh($"advfirewall firewall delete rule name=\"{QuicRule}\"");
        Netsh($"advfirewall firewall delete rule name=\"{DohRule}\"");
        Netsh($"advfirewall firewall delete rule name=\"{DohRule6}\"");
    }

    private void DisableBrowserDoh()
    {
        foreach (var path in ChromiumDohPolicyKeys)
            SetPolicy(path, "DnsOverHttpsMode", "off");

        // Firefox keeps DoH under its own machine-policy node ("DNSOverHTTPS").
        SetPolicyDword(@"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS", "Enabled", 0);
        // Locked=1 also stops the user from re-enabling DoH in Firefox's own settings.
        SetPolicyDword(@"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS", "Locked", 1);
    }

    private void EnableBrowserDoh()
    {
        foreach (var path in ChromiumDohPolicyKeys)
            DeleteValue(path, "DnsOverHttpsMode");

        // Only the values are deleted. The policy keys themselves remain.
        DeleteValue(@"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS", "Enabled");
        DeleteValue(@"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS", "Locked");
    }

    private void SetPolicy(string subkey, string name, string value)
    {
        try
        {
            // CreateSubKey opens the key or creates it. Writing under HKLM needs elevation, and
            // any failure is logged only at Debug.
            using var key = Registry.LocalMachine.CreateSubKey(subkey);
            key?.SetValue(name, value, RegistryValueKind.String);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Registry set {Key}\\{Name} failed.", subkey, name);
        }
    }

    private void SetPolicyDword(string subkey, string name, int value)
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(subkey);
            key?.SetValue(name, value, RegistryValueKind.DWord);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Registry set {Key}\\{Name} failed.", subkey, name);
        }
    }

    private void DeleteValue(string subkey, string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(subkey, writable: true);
            // A missing key gives null and a missing value is ignored, so reverting something
            // never set is a no-op.
            key?.DeleteValue(name, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Registry delete {Key}\\{Name} failed.", subkey, name);
        }
    }

    private void Netsh(string args)
    {
        try
        {
            var psi = new ProcessStartInfo("netsh", args)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var p = Process.Start(psi);
            // Waits at most 15 s. The exit code is not read, so callers cannot tell netsh success
            // from failure.
            p?.WaitForExit(15000);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "netsh {Args} failed.", args);
        }
    }

    /// <summary>
    /// Only the forwarder is released. Adapter, firewall and registry changes persist until
    /// TeardownAsync.
    /// </summary>
    public void Dispose() => _forwarder.Dispose();
}
