/*
 * Runs a loopback DNS resolver that, for each UDP query, lets the current policy choose between a
 * synthesized block answer, the filtered upstream or the direct upstream. Start binds an IPv4
 * socket and, when possible, an IPv6 socket on the same port, and runs a receive loop for each.
 * Each datagram is handled without being awaited, so one slow upstream does not stall later
 * queries. UpdatePolicy swaps the policy reference while the loops run, and the volatile field
 * lets handlers read the newest one.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace ObbeTra.Service;

public sealed class DnsForwarder : IDisposable
{
    private readonly ILogger _log;
    private readonly IPEndPoint _filteredUpstream;
    private readonly IPEndPoint _directUpstream;
    private readonly List<UdpClient> _servers = new();
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Filtering stays disabled until UpdatePolicy supplies a policy.
    /// </summary>
    private volatile PolicyContent _policy = new() { Enabled = false };

    public int Port { get; private set; }

    public DnsForwarder(ILogger log, IPAddress filteredUpstream, IPAddress directUpstream)
    {
        _log = log;
        _filteredUpstream = new IPEndPoint(filteredUpstream, 53);
        _directUpstream = new IPEndPoint(directUpstream, 53);
    }

    public void UpdatePolicy(PolicyContent policy) => _policy = policy;

    /// <summary>
    /// Calling Start again does nothing while sockets exist. Port 0 lets the OS choose, and the
    /// bound port is read back so the IPv6 socket uses the same one.
    /// </summary>
    public void Start(int port = 53)
    {
        if (_servers.Count > 0)
        {
            return;
        }
        _cts = new CancellationTokenSource();
        var v4 = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        Port = ((IPEndPoint)v4.Client.LocalEndPoint!).Port;
        AddServer(v4);
        try
        {
            AddServer(new UdpClient(new IPEndPoint(IPAddress.IPv6Loopback, Port)));
        }
        catch (Exception ex)
        {
            // Failing to bind IPv6 is only logged; the resolver keeps serving on IPv4.
            _log.LogDebug(ex, "IPv6 loopback DNS bind skipped.");
        }
        _log.LogInformation("Local DNS resolver listening on loopback:{Port} ({Count} socket(s)).", Port, _servers.Count);
    }

    private void AddServer(UdpClient server)
    {
        _servers.Add(server);
        // _cts is created in Start before any server is added, so the token exists when the loop
        // begins.
        _ = Task.Run(() => ServeLoopAsync(server, _cts!.Token));
    }

    private async Task ServeLoopAsync(UdpClient server, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try
            {
                received = await server.ReceiveAsync(ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "DNS receive error.");
                // Other receive errors are logged and the loop keeps listening.
                continue;
            }
            _ = HandleAsync(server, received, ct);
        }
    }

    private async Task HandleAsync(UdpClient server, UdpReceiveResult req, CancellationToken ct)
    {
        try
        {
            // A query whose question cannot be read is forwarded to the direct upstream without a
            // policy check.
            var action = WebAction.ForwardDirect;
            if (DnsMessage.TryReadQuestion(req.Buffer, out var domain, out var qtype))
            {
                action = WebFilterDecision.Decide(domain, _policy);
            }

            if (action == WebAction.Block)
            {
                var blocked = DnsMessage.BuildBlockResponse(req.Buffer, qtype);
                await server.SendAsync(blocked, blocked.Length, req.RemoteEndPoint);
                return;
            }

            var upstream = action == WebAction.ForwardFiltered ? _filteredUpstream : _directUpstream;
            var response = await RelayAsync(req.Buffer, upstream, ct);
            // A null response means the upstream failed or did not answer in time; the client gets
            // no reply.
            if (response is not null)
            {
                await server.SendAsync(response, response.Length, req.RemoteEndPoint);
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "DNS handle error.");
        }
    }

    /// <summary>
    /// Each query uses a fresh socket, so the only answer it can receive belongs to this query;
    /// waiting ends after 4 seconds or when the resolver stops.
    /// </summary>
    private static async Task<byte[]?> RelayAsync(byte[] query, IPEndPoint upstream, CancellationToken ct)
    {
        using var client = new UdpClient(upstream.AddressFamily);
        try
        {
            await client.SendAsync(query, query.Length, upstream);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(4));
            var answer = await client.ReceiveAsync(timeout.Token);
            return answer.Buffer;
        }
        catch
        {
            return null;
        }
    }

    public async Task StopAsync()
    {
        try
        {
            _cts?.Cancel();
        }
        catch
        {
        }
        foreach (var server in _servers)
        {
            server.Dispose();
        }
        // Clearing the list lets a later Start bind new sockets.
        _servers.Clear();
        await Task.CompletedTask;
    }

    public void Dispose()
    {
        try
        {
            _cts?.Cancel();
        }
        catch
        {
        }
        foreach (var server in _servers)
        {
            server.Dispose();
        }
        _servers.Clear();
        _cts?.Dispose();
    }
}
