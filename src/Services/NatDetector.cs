using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace MinecraftConnectTool.Services;

public enum NatType
{
    /// <summary>No server answered.</summary>
    Blocked,
    /// <summary>The mapped address is one of this machine's own: no NAT.</summary>
    Open,
    /// <summary>Every server saw the same mapped address and port.</summary>
    Cone,
    /// <summary>Servers saw different mapped addresses or ports.</summary>
    Symmetric,
    /// <summary>One server alone answered.</summary>
    Undetermined,
}

/// <summary>
/// Tells the NAT type from the addresses that STUN servers map one local socket to.
/// </summary>
public static class NatDetector
{
    public const int MaxBackupServers = 10;
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// Asks the primary server, then up to ten backups picked at random, all from one socket, and
    /// returns the mapped addresses in the order they came. Each step goes to the log.
    /// </summary>
    public static async Task<List<IPEndPoint>> QueryServersAsync(string primary, IEnumerable<string> backups, Action<string> log)
    {
        var servers = new List<string> { primary };
        servers.AddRange(backups.OrderBy(_ => Random.Shared.Next()).Take(MaxBackupServers));
        var answers = new List<IPEndPoint>();
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        log($"本地端口: {((IPEndPoint)socket.Client.LocalEndPoint!).Port}");
        foreach (string server in servers)
        {
            try
            {
                var mapped = await StunClient.QueryAsync(socket, await ResolveAsync(server), Timeout);
                answers.Add(mapped);
                log($"{server} -> {mapped}");
            }
            catch (OperationCanceledException)
            {
                log($"{server} -> 超时");
            }
            catch (Exception ex) when (ex is SocketException or FormatException or ArgumentException)
            {
                log($"{server} -> 失败: {ex.Message}");
            }
        }
        return answers;
    }

    public static NatType Classify(IReadOnlyList<IPEndPoint> answers, ICollection<IPAddress> localAddresses)
    {
        if (answers.Count == 0) return NatType.Blocked;
        if (localAddresses.Contains(answers[0].Address)) return NatType.Open;
        if (answers.Count == 1) return NatType.Undetermined;
        return answers.All(a => a.Equals(answers[0])) ? NatType.Cone : NatType.Symmetric;
    }

    public static HashSet<IPAddress> LocalAddresses() => NetworkInterface.GetAllNetworkInterfaces()
        .SelectMany(i => i.GetIPProperties().UnicastAddresses)
        .Select(a => a.Address)
        .ToHashSet();

    /// <summary>"host:port" to an IPv4 end point.</summary>
    private static async Task<IPEndPoint> ResolveAsync(string server)
    {
        int colon = server.LastIndexOf(':');
        string host = colon < 0 ? server : server[..colon];
        int port = colon < 0 ? 3478 : int.Parse(server[(colon + 1)..]);
        if (!IPAddress.TryParse(host, out var address))
        {
            address = (await Dns.GetHostAddressesAsync(host)).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                ?? throw new SocketException((int)SocketError.HostNotFound);
        }
        return new IPEndPoint(address, port);
    }
}
