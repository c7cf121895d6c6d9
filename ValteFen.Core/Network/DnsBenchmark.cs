using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ValteFen.Core.Network;

/// <summary>Construction et analyse d'un paquet DNS « standard query » (format filaire DNS).</summary>
public static class DnsPacket
{
    /// <summary>Construit un paquet DNS « standard query » pour un nom de domaine.</summary>
    public static byte[] BuildQuery(ushort id, string domain)
    {
        // En-tête : attend une réponse récursive, une question, rien d'autre.
        var bytes = new List<byte>
        {
            (byte)(id >> 8), (byte)id,
            0x01, 0x00, // indicateurs
            0x00, 0x01, // qdcount = 1
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        };
        // The trailing dot is dropped so "example.com." gives no empty final label. Any other
        // empty label, as in "a..b" or an empty domain, throws.
        foreach (var label in domain.TrimEnd('.').Split('.'))
        {
            var value = System.Text.Encoding.ASCII.GetBytes(label);
            if (value.Length == 0 || value.Length > 63)
            {
                throw new ArgumentException($"Nom de domaine invalide : {domain}");
            }
            bytes.Add((byte)value.Length);
            bytes.AddRange(value);
        }
        bytes.AddRange([0x00, 0x00, 0x01, 0x00, 0x01]); // fin du nom, type A, classe IN
        return [.. bytes];
    }

    /// <summary>
    /// A reply with no answer records fails this check, so the probe keeps waiting until its
    /// timeout and reports no timing.
    /// </summary>
    public static bool IsValidAnswer(ReadOnlySpan<byte> response, ushort id) =>
        response.Length >= 12
        && response[0] == (byte)(id >> 8) && response[1] == (byte)id
        && (response[2] & 0x80) != 0                   // QR : c'est une réponse
        && (response[3] & 0x0F) == 0                   // RCODE = 0 : aucune erreur
        && (response[6] << 8 | response[7]) > 0;       // ancount > 0 : il y a des données
}

/// <summary>Requête DNS sur UDP port 53, avec chronométrage.</summary>
public sealed class UdpDnsProbe : IDnsProbe
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

    public async Task<TimeSpan?> QueryAsync(string server, string domain,
        CancellationToken ct = default)
    {
        if (!IPAddress.TryParse(server, out var address))
        {
            return null;
        }

        // The random id ties the reply to this query. Stray datagrams with another id are skipped.
        var id = (ushort)Random.Shared.Next(1, 65535);
        var query = DnsPacket.BuildQuery(id, domain);

        // The socket family follows the server address, so IPv6 servers are reached over IPv6.
        using var udp = new UdpClient(address.AddressFamily);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 2 second limit covers the send and every receive in the loop together, not each
        // receive.
        timeout.CancelAfter(Timeout);
        try
        {
            udp.Connect(address, 53);
            // Timing starts after Connect, so only the exchange itself is measured.
            var watch = Stopwatch.StartNew();
            await udp.SendAsync(query, timeout.Token).ConfigureAwait(false);

            // Un autre paquet pourrait arriver par le même port hôte : on ignore
            // tout ce qui ne correspond pas à cette requête.
            UdpReceiveResult response;
            do
            {
                response = await udp.ReceiveAsync(timeout.Token).ConfigureAwait(false);
            } while (!DnsPacket.IsValidAnswer(response.Buffer, id));
            return watch.Elapsed;
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException)
        {
            // Cancellation by the caller propagates. Only the internal timeout or a socket error
            // yields null.
            ct.ThrowIfCancellationRequested();
            return null; // délai dépassé : serveur injoignable, pas une erreur
        }
    }
}

/// <summary>Mesure la rapidité de plusieurs serveurs DNS et départage les candidats.</summary>
public sealed class DnsBenchmark(IDnsProbe probe)
{
    /// <summary>
    /// Questions envoyées : mélange de sites très fréquentés pour que la mesure
    /// reflète l'usage réel.
    /// </summary>
    public static readonly string[] Domains =
        ["www.google.com", "fr.wikipedia.org", "www.lemonde.fr", "www.youtube.com"];

    public async Task<IReadOnlyList<DnsBenchmarkResult>> RunAsync(
        IReadOnlyList<(string Address, string Label)> servers,
        int rounds = 3, IProgress<int>? progress = null,
        CancellationToken ct = default)
    {
        // Duplicate addresses are dropped case-insensitively, and the first label is kept.
        IReadOnlyList<(string Address, string Label)> list =
            [.. servers.DistinctBy(s => s.Address, StringComparer.OrdinalIgnoreCase)];
        var timings = list.ToDictionary(
            s => s.Address, _ => new List<TimeSpan>(), StringComparer.OrdinalIgnoreCase);
        var sent = 0;
        // For example, 3 rounds × 4 domains × 5 servers = 60 queries.
        var total = rounds * Domains.Length * list.Count;

        for (var round = 0; round < rounds; round++)
        {
            // Servers take turns on each domain, so a passing slowdown is spread over all of them.
            foreach (var domain in Domains)
            {
                foreach (var (server, _) in list)
                {
                    // C'est la mesure elle-même qu'on chronomètre : les requêtes
                    // partent une à une, sans recouvrement.
                    var elapsed = await probe.QueryAsync(server, domain, ct)
                        .ConfigureAwait(false);
                    if (elapsed is { } t)
                    {
                        timings[server].Add(t);
                    }
                    // Integer percentage, e.g. query 7 of 60 reports 11.
                    progress?.Report(100 * ++sent / total);
                }
            }
        }

        // Queries sent to each server, e.g. 3 × 4 = 12.
        var perServer = rounds * Domains.Length;
        // Servers that never answered sort last. OrderBy is stable, so ties keep the input order.
        return [.. list
            .Select(s => new DnsBenchmarkResult(
                s.Address, s.Label, Median(timings[s.Address]), timings[s.Address].Count, perServer))
            .OrderBy(r => r.Median ?? TimeSpan.MaxValue)];
    }

    /// <summary>
    /// Détecte un résolveur local ou un filtre anormalement dominant. Sur un
    /// Wi-Fi normal, aucun serveur résolvant des sites mondiaux ne peut répondre
    /// en moins de 2 ms ; un serveur public médian sous ce seuil signale donc
    /// un filtre interceptant la circulation DNS.
    /// </summary>
    public static bool LooksIntercepted(
        IEnumerable<DnsBenchmarkResult> results,
        IEnumerable<string> publicServers)
    {
        var publicSet = publicServers.ToHashSet();
        // A null median never passes the comparison, so unreachable servers never count. Server
        // names match by exact text.
        return results.Any(r => publicSet.Contains(r.Server)
            && r.Median?.TotalMilliseconds < 2);
    }

    internal static TimeSpan? Median(List<TimeSpan> values)
    {
        if (values.Count == 0)
        {
            return null;
        }
        // Four values of 10, 20, 30 and 40 ms give (20 + 30) / 2 = 25 ms.
        var ordered = values.Order().ToList();
        return ordered.Count % 2 == 1
            ? ordered[ordered.Count / 2]
            // Moyenne des deux centraux plutôt que le plus grand : ainsi deux
            // mesures « lentes » sur un échantillon pair ne disqualifient
            // pas un serveur par ailleurs rapide.
            : (ordered[ordered.Count / 2 - 1] + ordered[ordered.Count / 2]) / 2;
    }
}
