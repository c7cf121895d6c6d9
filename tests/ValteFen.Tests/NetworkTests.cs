/*
 * Exercises the DNS side of the network code against fakes: benchmarking through a scripted probe,
 * switching, restoring and encrypting DNS through a fake PowerShell with a JSON backup store,
 * building and checking raw DNS packets, reading encryption status and parsing netsh Wi-Fi output.
 * Each test gets a fresh temporary folder for the backup file, deleted on dispose, so backups
 * never leak between tests.
 */
using Xunit;
using ValteFen.Core.Apps;
using ValteFen.Core.Network;

namespace ValteFen.Tests;

public sealed class NetworkTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so every test sees its own empty folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("valtefen-network-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>Answers each server after its given delay in ms, or never when null.</summary>
    private sealed class FakeProbe(Dictionary<string, double?> delays) : IDnsProbe
    {
        /// <summary>
        /// Counts every query across all servers; the count also drives the 1 ms jitter below.
        /// </summary>
        public int Queries { get; private set; }

        public Task<TimeSpan?> QueryAsync(string server, string domain, CancellationToken ct = default)
        {
            Queries++;
            // Adding Queries % 2 makes successive answers alternate between the delay and the
            // delay plus 1 ms, so a server's median over an even number of answers falls halfway,
            // e.g. 12.5 ms for 12 and 13.
            return Task.FromResult(delays[server] is { } ms ? TimeSpan.FromMilliseconds(ms + Queries % 2) : (TimeSpan?)null);
        }
    }

    /// <summary>
    /// The fixed id and interface index 12 are what the backup key and the generated scripts are
    /// checked against.
    /// </summary>
    private static NetworkConnection Connection(bool automatic, params string[] dns)
        => new("{4A1B}", 12, "Wi-Fi", "Intel Wi-Fi 6", true, false, 866_000_000, ["192.168.1.20"], ["192.168.1.1"], dns, automatic);

    [Fact]
    public async Task Benchmark_puts_the_fastest_server_first_and_an_answer_under_2_ms_from_a_public_server_means_interception()
    {
        var cloudflare = DnsProviders.All[0].Ipv4[0];
        var google = DnsProviders.All.Single(p => p.Id == "google").Ipv4[0];
        // The router answers in 30 ms, the first provider in 12 ms, and the second server never
        // answers.
        var probe = new FakeProbe(new() { ["192.168.1.1"] = 30, [cloudflare] = 12, [google] = null });
        var progress = new List<int>();

        // The fourth entry repeats an address under another label; the benchmark must probe it
        // once and keep the first label.
        var results = await new DnsBenchmark(probe).RunAsync(
            [("192.168.1.1", "Box"), (cloudflare, "Cloudflare"), (google, "Google"), (cloudflare, "Doublon")],
            rounds: 2, new SyncProgress(progress.Add));

        // Two rounds times every test domain times three distinct servers, proving the duplicate
        // address was not queried.
        Assert.Equal(2 * DnsBenchmark.Domains.Length * 3, probe.Queries);
        // Results are ordered by speed, with the unreachable server last.
        Assert.Equal(["Cloudflare", "Box", "Google"], results.Select(r => r.Label));
        Assert.Equal(TimeSpan.FromMilliseconds(12.5), results[0].Median);
        // Eight queries sent in two rounds means the domain list holds four names, and every one
        // was answered.
        Assert.Equal((8, 8), (results[0].Answered, results[0].Sent));
        Assert.False(results[2].Reachable);
        Assert.Equal(100, progress[^1]);
        var publicServers = DnsProviders.All.SelectMany(p => p.AllAddresses);
        // Real medians of 12.5 and 30 ms do not suggest interception.
        Assert.False(DnsBenchmark.LooksIntercepted(results, publicServers));
        // A public server answering in 1.5 ms is too fast to be genuine and is flagged.
        Assert.True(DnsBenchmark.LooksIntercepted([results[0] with { Median = TimeSpan.FromMilliseconds(1.5) }], publicServers));
        // The router address is not a public server, so even a 1 ms answer is not flagged.
        Assert.False(DnsBenchmark.LooksIntercepted([results[1] with { Median = TimeSpan.FromMilliseconds(1) }], publicServers));
    }

    [Fact]
    public async Task Switching_provider_keeps_the_first_original_and_restoring_brings_it_back_once()
    {
        var store = new DnsBackupStore(Path.Combine(_folder, "ValteFen", "dns-origine.json"));
        var shell = new FakePowerShell();
        var dns = new DnsConfigurator(shell, store);
        var wifi = Connection(false, "192.168.1.1");
        var cloudflare = DnsProviders.All[0];

        // The first switch saves the router address as the original; the second starts from a
        // connection already on the first provider and must not overwrite that backup.
        await dns.SetProviderAsync(wifi, cloudflare);
        await dns.SetProviderAsync(wifi with { DnsServers = cloudflare.Ipv4 }, DnsProviders.All.Single(p => p.Id == "quad9"));

        // The provider's IPv4 and IPv6 addresses are set together, and the catch in the next
        // assertion falls back to IPv4 only.
        Assert.Contains("-InterfaceIndex 12 -ServerAddresses @('1.1.1.1','1.0.0.1','2606:4700:4700::1111','2606:4700:4700::1001')", shell.Scripts[0]);
        Assert.Contains("catch { Set-DnsClientServerAddress -InterfaceIndex 12 -ServerAddresses @('1.1.1.1','1.0.0.1') }", shell.Scripts[0]);
        Assert.Equal(["192.168.1.1"], store.Load()["{4A1B}"].Servers);
        Assert.True(dns.HasOriginal(wifi));

        // The second restore finds no backup left, so only one restore script runs, giving three
        // scripts in total.
        await dns.RestoreOriginalAsync(wifi);
        await dns.RestoreOriginalAsync(wifi);

        Assert.Equal(3, shell.Scripts.Count);
        Assert.Contains("-ServerAddresses @('192.168.1.1') }\ncatch", shell.Scripts[2]);
        Assert.False(dns.HasOriginal(wifi));

        // Encrypted too: the switch to Quad9 already removed the 1.1.1.2 entry created for
        // Cloudflare Sécurité, so removing it again on restore must not stop the script.
        await dns.SetEncryptionAsync(DnsProviders.All.Single(p => p.Id == "cloudflare-security"));
        await dns.SetEncryptionAsync(DnsProviders.All.Single(p => p.Id == "quad9"));
        await dns.SetEncryptionAsync(null);

        Assert.Contains("Remove-DnsClientDohServerAddress -ServerAddress '1.1.1.2' -Confirm:$false -ErrorAction SilentlyContinue\n", shell.Scripts[^1]);
        Assert.False(dns.HasEncryptionOriginal);
    }

    [Fact]
    public async Task An_automatic_original_is_restored_by_reset_and_a_refused_restore_keeps_the_backup()
    {
        var store = new DnsBackupStore(Path.Combine(_folder, "dns-origine.json"));
        var wifi = Connection(true, "192.168.1.1");
        await new DnsConfigurator(new FakePowerShell(), store).SetProviderAsync(wifi, DnsProviders.All[0]);

        // The refused restore surfaces the script's error text, trimmed of its line ending, as the
        // exception message.
        var refusing = new DnsConfigurator(new FakePowerShell(1, "Accès refusé.\r\n"), store);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => refusing.RestoreOriginalAsync(wifi));
        var shell = new FakePowerShell();
        // A later restore through a working shell still finds the backup, which proves the failed
        // attempt kept it.
        await new DnsConfigurator(shell, store).RestoreOriginalAsync(wifi);

        Assert.Equal("Accès refusé.", error.Message);
        // An automatic original is brought back by a reset rather than an address list; the script
        // stops on the first error and ends by clearing the DNS cache.
        Assert.Equal("$ErrorActionPreference = 'Stop'\nSet-DnsClientServerAddress -InterfaceIndex 12 -ResetServerAddresses\nClear-DnsClientCache", Assert.Single(shell.Scripts));
        Assert.Empty(store.Load());
    }

    [Fact]
    public void Query_packet_asks_one_recursive_A_question()
    {
        byte[] query = DnsPacket.BuildQuery(0x1234, "fr.wikipedia.org.");

        byte[] expected = [0x12, 0x34, 0x01, 0x00, 0x00, 0x01, 0, 0, 0, 0, 0, 0, 2, .. "fr"u8, 9, .. "wikipedia"u8, 3, .. "org"u8, 0, 0, 1, 0, 1];
        Assert.Equal(expected, query);
        // Two dots in a row make an empty label, which is refused.
        Assert.Throws<ArgumentException>(() => DnsPacket.BuildQuery(1, "a..b"));
    }

    [Theory]
    [InlineData(0x12, 0x34, 0x81, 0x80, 1, true)]
    [InlineData(0x12, 0x35, 0x81, 0x80, 1, false)]
    [InlineData(0x12, 0x34, 0x01, 0x80, 1, false)]
    [InlineData(0x12, 0x34, 0x81, 0x83, 1, false)]
    [InlineData(0x12, 0x34, 0x81, 0x80, 0, false)]
    public void Only_an_error_free_answer_to_this_query_with_records_counts(int idHigh, int idLow, int flags1, int flags2, int answers, bool valid)
    {
        // Each false row changes one thing from the first: the id's low byte, the first flags
        // byte, the second flags byte, or the answer count down to zero.
        byte[] response = [(byte)idHigh, (byte)idLow, (byte)flags1, (byte)flags2, 0, 1, 0, (byte)answers, 0, 0, 0, 0];
        Assert.Equal(valid, DnsPacket.IsValidAnswer(response, 0x1234));
    }

    [Fact]
    public async Task Encryption_status_is_read_from_the_doh_servers_and_a_failed_read_means_none()
    {
        const string json = """[{"ServerAddress":"1.1.1.1","DohTemplate":"https://cloudflare-dns.com/dns-query","AutoUpgrade":true,"AllowFallbackToUdp":false}]""";
        var store = new DnsBackupStore(Path.Combine(_folder, "dns-origine.json"));
        var wifi = Connection(false, "1.1.1.1", "1.0.0.1");

        var servers = await new DnsConfigurator(new FakePowerShell(output: json + "\r\n"), store).ReadEncryptionAsync();

        // The provider is recognized from the connection's DNS addresses alone.
        Assert.Equal("cloudflare", wifi.DnsProvider.Id);
        Assert.Equal(new DohServer("1.1.1.1", "https://cloudflare-dns.com/dns-query", true, false), Assert.Single(servers));
        // A nonzero exit discards the output even when it is valid JSON.
        Assert.Empty(await new DnsConfigurator(new FakePowerShell(1, "Get-DnsClientDohServerAddress introuvable", json), store).ReadEncryptionAsync());
        // Output that is not JSON yields no servers rather than an exception.
        Assert.Empty(await new DnsConfigurator(new FakePowerShell(output: "Accès refusé"), store).ReadEncryptionAsync());
    }

    [Fact]
    public void Wifi_signal_is_read_per_interface_name_from_netsh()
    {
        // Two interfaces are listed, but only the first carries a Signal line; the second is
        // disconnected.
        const string netsh = "\r\nIl existe 2 interfaces sur le système :\r\n\r\n"
            + "    Nom                    : Wi-Fi\r\n    Description            : Intel(R) Wi-Fi 6 AX201\r\n"
            + "    SSID                   : Livebox-1234\r\n    Signal                 : 94%\r\n    Profil                 : Livebox-1234\r\n\r\n"
            + "    Nom                    : Wi-Fi 2\r\n    État                   : déconnecté\r\n";

        var signals = NetworkReader.ParseWifiSignals(netsh);

        Assert.Equal(94, Assert.Single(signals).Value);
        // The result is keyed by interface name ignoring case.
        Assert.Equal(94, signals["wi-fi"]);
        // A Signal line with no name line before it belongs to no interface and is dropped.
        Assert.Empty(NetworkReader.ParseWifiSignals("    Signal : 80%\r\n"));
    }

    /// <summary>
    /// Reports run inline, unlike Progress&lt;T&gt;, which posts them elsewhere, so the collected
    /// list is complete as soon as the benchmark returns.
    /// </summary>
    private sealed class SyncProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}
