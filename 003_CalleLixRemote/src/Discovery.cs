using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace CalleLix.Remote;

/// <summary>Merkezin keşif yanıtı: sunucu adı, sürüm, HTTPS bağlantı noktası, bilgisayar adı.</summary>
public sealed record DiscoveryReply(string Server, string Version, int Port, string MachineName);

/// <summary>Ağda bulunan merkez: Url adres alanına yazılır, Label kullanıcıya gösterilir.</summary>
public sealed record DiscoveredServer(string Url, string Label);

/// <summary>
/// Yerel ağda merkez bulma (UDP): kasa bir arama paketi yayınlar, merkez DiscoveryReply ile yanıtlar.
/// </summary>
public static class Discovery
{
    private static readonly byte[] Probe = Encoding.ASCII.GetBytes("CALLELIX-MERKEZ-ARA");

    /// <summary>Merkezde: <paramref name="port"/> üzerindeki arama paketlerini iptal edilene dek yanıtlar.</summary>
    public static async Task RespondAsync(int port, DiscoveryReply reply, CancellationToken ct)
    {
        byte[] answer = JsonSerializer.SerializeToUtf8Bytes(reply, RpcJson.Options);
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, port));
        try
        {
            while (true)
            {
                UdpReceiveResult r = await udp.ReceiveAsync(ct);
                // Anything but the probe is ignored.
                if (r.Buffer.AsSpan().SequenceEqual(Probe))
                    await udp.SendAsync(answer, r.RemoteEndPoint, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    /// <summary>
    /// Kasada: arama paketini <paramref name="address"/> adresine (varsayılan: yayın) gönderir ve
    /// <paramref name="timeout"/> boyunca gelen yanıtları toplar.
    /// </summary>
    public static async Task<IReadOnlyList<DiscoveredServer>> FindAsync(TimeSpan timeout, int port, IPAddress? address = null)
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
        await udp.SendAsync(Probe, new IPEndPoint(address ?? IPAddress.Broadcast, port));
        var found = new List<DiscoveredServer>();
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            while (true)
            {
                UdpReceiveResult r = await udp.ReceiveAsync(cts.Token);
                DiscoveryReply? reply;
                try { reply = JsonSerializer.Deserialize<DiscoveryReply>(r.Buffer, RpcJson.Options); }
                catch (JsonException) { continue; }
                if (reply is null) continue;
                string host = r.RemoteEndPoint.Address.ToString();
                string url = $"https://{host}:{reply.Port}";
                // A centre that answers twice is listed once.
                if (found.All(f => f.Url != url))
                    found.Add(new DiscoveredServer(url, $"{reply.MachineName} ({host}:{reply.Port}, {reply.Server} {reply.Version})"));
            }
        }
        catch (OperationCanceledException) { }
        return found;
    }
}
