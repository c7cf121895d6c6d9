using Microsoft.Win32;
using ValteFen.Core.Actions;
using ValteFen.Core.Protection;
using Xunit;
using RegistryHive = ValteFen.Core.Actions.RegistryHive;

namespace ValteFen.Tests;

public sealed class ProtectionTests : IDisposable
{
    private const string Chrome = @"SOFTWARE\Policies\Google\Chrome";
    private readonly ActionRig _rig = new();
    private readonly string _temp = Directory.CreateTempSubdirectory("valtefen-protection-").FullName;

    public void Dispose()
    {
        // The rig is released before the temporary folder is deleted.
        _rig.Dispose();
        Directory.Delete(_temp, true);
    }

    [Fact]
    public async Task Imposed_policies_are_removed_through_the_engine_and_come_back_on_undo()
    {
        var reader = new FakeRegistryReader();
        // The scanner reads only this fake reader while the engine changes the rig's registry, so
        // both are seeded with the same two values.
        reader.Keys[(RegistryHive.HKLM, Chrome)] =
            [new("HomepageLocation", "http://accueil.exemple"), new("HomepageIsNewTabPage", "0")];
        _rig.Registry.Set(new(RegistryHive.HKLM, Chrome, "HomepageLocation"), RegistryValueKind.String, "http://accueil.exemple");
        _rig.Registry.Set(new(RegistryHive.HKLM, Chrome, "HomepageIsNewTabPage"), RegistryValueKind.DWord, 0);
        var operations = BrowserPolicyScanner.RemovalOperations(BrowserPolicyScanner.Scan(reader));
        // Both removal operations go into a single change, so one undo restores them together.
        var change = ActionRig.Tweak("browser-policies", [.. operations]);

        var result = await _rig.Engine.ApplyAsync("Réglages imposés retirés", [change]);

        Assert.True(result.AllSucceeded);
        Assert.Equal(2, operations.Count);
        Assert.Empty(_rig.Registry.Values);
        // Undo restores both values, and the homepage comes back with its original text.
        Assert.Equal(2, _rig.Engine.Undo(result.SessionId!.Value).Restored);
        Assert.Equal("http://accueil.exemple", _rig.Registry.Read(new(RegistryHive.HKLM, Chrome, "HomepageLocation")).Data!.Value.GetString());
        Assert.Equal(2, _rig.Registry.Values.Count);
    }

    [Fact]
    public async Task A_suspicious_hosts_line_is_commented_out_and_put_back_on_undo()
    {
        // The third line sends a bank's host name to an arbitrary address, separated by a tab.
        const string hosts = "# hosts\r\n127.0.0.1 localhost\r\n1.2.3.4\twww.banque.fr\r\n";
        _rig.Hosts.Text = hosts;
        var line = Assert.Single(HostsFile.Parse(hosts), e => e.IsSuspicious).Line;
        // False asks for the line to be deactivated rather than deleted.
        var change = ActionRig.Tweak("hosts-entries", new HostsEntryOperation(line, false));

        var result = await _rig.Engine.ApplyAsync("Lignes hosts désactivées", [change], RestorePointPolicy.BestEffort);

        Assert.True(result.AllSucceeded);
        // Deactivation prefixes the line with a tagged comment and keeps its tab and CRLF
        // unchanged.
        Assert.Equal("# hosts\r\n127.0.0.1 localhost\r\n# [ValteFen] 1.2.3.4\twww.banque.fr\r\n", _rig.Hosts.Text);
        Assert.DoesNotContain(HostsFile.Parse(_rig.Hosts.Text), e => e.IsSuspicious);
        Assert.Equal(1, _rig.Engine.UndoAll().Restored);
        Assert.Equal(hosts, _rig.Hosts.Text);
    }

    [Fact]
    public void Scan_finds_a_forced_extension_a_proxy_a_redirect_and_an_outside_store_extension()
    {
        var reader = new FakeRegistryReader();
        // A forced-install entry holds the extension id, then an update address after the
        // semicolon; only the id is reported.
        reader.Keys[(RegistryHive.HKLM, Chrome + @"\ExtensionInstallForcelist")] =
            [new("1", "abcdefghijklmnopabcdefghijklmnop;https://maj.exemple/update.xml")];
        // A proxy enabled on the loopback address is reported as local.
        reader.Keys[(RegistryHive.HKCU, ProxyReader.SettingsKey)] = [new("ProxyEnable", "1"), new("ProxyServer", "127.0.0.1:8888")];
        var profile = Directory.CreateDirectory(Path.Combine(_temp, "Roaming", "Mozilla", "Firefox", "Profiles", "x1.default")).FullName;
        // Of the two add-ons, only the one installed from outside the official store is reported.
        File.WriteAllText(Path.Combine(profile, "extensions.json"), """
            {"addons":[
              {"type":"extension","location":"app-profile","id":"pub@exemple","defaultLocale":{"name":"Coupons"},"version":"1.0",
               "sourceURI":"https://coupons.exemple/pub.xpi","active":true},
              {"type":"extension","location":"app-profile","id":"ublock@exemple","defaultLocale":{"name":"Bloqueur"},"version":"2.0",
               "sourceURI":"https://addons.mozilla.org/firefox/downloads/ublock.xpi","active":true}]}
            """);

        // The blocking line is not suspicious, while the line sending a search site to another
        // address is reported as a redirect.
        var report = BrowserProtectionScanner.Scan(reader, "0.0.0.0 pub.exemple\n5.6.7.8 www.google.com\n",
            Directory.CreateDirectory(Path.Combine(_temp, "Local")).FullName, Path.Combine(_temp, "Roaming"));

        var policy = Assert.Single(report.Policies);
        Assert.Equal((PolicyKind.ForcedExtension, "abcdefghijklmnopabcdefghijklmnop"), (policy.Kind, policy.Value));
        Assert.True(report.Proxy.IsLocal);
        Assert.Equal(HostsEntryKind.Redirect, Assert.Single(report.SuspiciousHosts).Kind);
        var extension = Assert.Single(report.SuspiciousExtensions);
        Assert.Equal(("Coupons", ExtensionOrigin.OutsideStore), (extension.Name, extension.Origin));
        Assert.False(report.IsClean);
    }

    [Fact]
    public void A_localized_extension_name_skips_a_locale_whose_message_is_not_text()
    {
        var version = Directory.CreateDirectory(Path.Combine(_temp, "Default", "Extensions", "abcdefghijklmnopabcdefghijklmnop", "1.0_0")).FullName;
        // The manifest name is a message placeholder resolved from the locale files.
        File.WriteAllText(Path.Combine(version, "manifest.json"), """{"name":"__MSG_appName__","version":"1.0"}""");
        // The first locale's message is a JSON number, the second a string, so the reader must
        // pass over the first to find text.
        foreach (var (locale, message) in new[] { ("fr", "42"), ("en", "\"Promo\"") })
        {
            Directory.CreateDirectory(Path.Combine(version, "_locales", locale));
            File.WriteAllText(Path.Combine(version, "_locales", locale, "messages.json"), """{"appName":{"message":""" + message + "}}");
        }

        var extension = Assert.Single(BrowserExtensionReader.ReadChromiumProfile("Chrome", "Default", Path.Combine(_temp, "Default")));

        Assert.Equal("Promo", extension.Name);
    }

    [Theory]
    [InlineData("127.0.0.1 windowsupdate.com", HostsEntryKind.BlocksProtection)]
    [InlineData("0.0.0.0 pub.exemple", HostsEntryKind.Block)]
    [InlineData("192.168.1.10 nas.maison", HostsEntryKind.Local)]
    [InlineData("8.8.8.8 imprimante", HostsEntryKind.Local)]
    [InlineData("8.8.8.8 www.microsoft.com # commentaire", HostsEntryKind.Redirect)]
    public void Hosts_lines_are_classified(string line, HostsEntryKind kind)
        => Assert.Equal(kind, Assert.Single(HostsFile.Parse(line)).Kind);

    [Fact]
    public void Hosts_lines_naming_only_reserved_hosts_or_commented_out_are_not_entries()
        => Assert.Empty(HostsFile.Parse("127.0.0.1 localhost\n::1 localhost ip6-loopback\n# 1.2.3.4 a.fr\nnot-an-ip b.fr"));

    [Fact]
    public void Putting_back_a_line_missing_from_the_file_appends_it_with_the_files_line_ending()
    {
        // Text with no line ending gets LF before and after the appended line; text using CRLF
        // gets CRLF.
        Assert.Equal("a b\n1.2.3.4 x.fr\n", HostsFile.SetActive("a b", "1.2.3.4 x.fr", true));
        Assert.Equal("\r\n1.2.3.4 x.fr\r\n", HostsFile.SetActive("\r\n", "1.2.3.4 x.fr", true));
        // Disabling a line that is not there leaves the very same text.
        const string text = "1.2.3.4 y.fr";
        // Assert.Same checks reference identity, so no new string is built when nothing changes.
        Assert.Same(text, HostsFile.SetActive(text, "1.2.3.4 x.fr", false));
    }
}
