using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ValteFen.Core.Protection;

/// <summary>
/// One entry of the hosts file. The names on one line are kept together: the file maps
/// names to addresses, and splitting them would misstate it. Only entries that name at
/// least one host outside the reserved set are kept.
/// </summary>
public sealed record HostsEntry(string Line, string Address, IReadOnlyList<string> Hosts, HostsEntryKind Kind)
{
    /// <summary>
    /// True for the reading that changes what the user sees — a host answered somewhere
    /// else, or a security product cut off from its own updates. A name sent nowhere is
    /// noted but not graded.
    /// </summary>
    public bool IsSuspicious => Kind is HostsEntryKind.BlocksProtection or HostsEntryKind.Redirect;
}

/// <summary>
/// Parses and edits hosts-file text. Everything after <c>#</c> is a comment; an entry is an
/// address followed by at least one name.
/// </summary>
public static class HostsFile
{
    /// <summary>Where Windows keeps the file.</summary>
    public static string DefaultPath =>
        Path.Combine(Environment.SystemDirectory, @"drivers\etc\hosts");

    /// <summary>
    /// What this program writes in front of a line it disables. Putting the line back is
    /// removing this text, which is what makes the two reversible in a file the user also
    /// edits by hand.
    /// </summary>
    public const string DisabledPrefix = "# [ValteFen] ";

    /// <summary>
    /// Names Windows itself uses. Dropping them is what keeps an installed machine's own
    /// hosts file from reading as hostile.
    /// </summary>
    static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "localhost", "localhost.localdomain", "local", "broadcasthost",
        "ip6-localhost", "ip6-loopback", "ip6-localnet", "ip6-mcastprefix",
        "ip6-allnodes", "ip6-allrouters", "ip6-allhosts", "0.0.0.0",
    };

    public static IReadOnlyList<HostsEntry> Parse(string text)
    {
        var entries = new List<HostsEntry>();
        // Splitting on '\n' and trimming '\r' reads LF and CRLF files alike. Line keeps the text
        // without its ending.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var beforeComment = line;
            var hash = beforeComment.IndexOf('#');
            if (hash >= 0) beforeComment = beforeComment[..hash];

            var tokens = beforeComment.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 2 || !IPAddress.TryParse(tokens[0], out var address)) continue;

            var hosts = tokens.Skip(1).Where(h => !Reserved.Contains(h)).ToList();
            if (hosts.Count == 0) continue; // the standard block only names the Reserved set

            // The address is stored as written, not in IPAddress's canonical form.
            entries.Add(new HostsEntry(line, tokens[0], hosts, Classify(address, hosts)));
        }
        return entries;
    }

    static readonly string[] ProtectionDomains =
    [
        // Windows Update, and the delivery path that follows it.
        "windowsupdate.com", "windowsupdate.microsoft.com", "update.microsoft.com",
        "download.microsoft.com", "delivery.mp.microsoft.com", "definitionupdates.microsoft.com",
        // Microsoft Defender Antivirus.
        "wdcp.microsoft.com", "wdcpalt.microsoft.com",
        // SmartScreen.
        "smartscreen.microsoft.com", "smartscreen-prod.microsoft.com",
        "urs.microsoft.com", "go.microsoft.com",
        // Third-party protection software.
        "malwarebytes.com", "mbamupdates.com",
        "avast.com", "avg.com",
        "kaspersky.com", "kaspersky-labs.com",
        "bitdefender.com", "bitdefender.net",
        "eset.com", "eset.net",
        "norton.com", "symantec.com",
        "mcafee.com", "trendmicro.com", "sophos.com", "avira.com",
        "f-secure.com", "emsisoft.com", "drweb.com", "pandasecurity.com",
        "virustotal.com", "hitmanpro.com", "superantispyware.com", "zemana.com",
    ];

    // An exact name or a subdomain of one, so "notmicrosoft.com" is not the same host as
    // "microsoft.com".
    internal static bool IsProtectionDomain(string host) =>
        ProtectionDomains.Any(d =>
            host.Equals(d, StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase));

    // Loopback and the unspecified addresses send a name nowhere.
    static bool IsBlackHole(IPAddress a) =>
        IPAddress.IsLoopback(a) || a.Equals(IPAddress.Any) || a.Equals(IPAddress.IPv6Any);

    static bool IsPrivate(IPAddress a)
    {
        if (a.AddressFamily == AddressFamily.InterNetworkV6)
            return a.IsIPv6LinkLocal || a.IsIPv6SiteLocal || a.IsIPv6UniqueLocal;

        var b = a.GetAddressBytes();
        return b[0] == 10
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168)
            || (b[0] == 169 && b[1] == 254)
            || (b[0] == 100 && b[1] >= 64 && b[1] <= 127);
    }

    // ---- editing ----
    //
    // The file is edited line by line, so the rest of the file — comments, other hosts,
    // the user's own additions — stays the bytes it was.

    /// <summary>
    /// Whether <paramref name="line"/> is in the file as an entry that is not commented out.
    /// </summary>
    public static bool IsActive(string text, string line) =>
        SplitLines(text).Any(l => !l.text.TrimStart().StartsWith('#') && Normalize(l.text) == Normalize(line));

    /// <summary>
    /// The file with <paramref name="line"/> disabled or put back, the rest of it unchanged.
    /// Returns the text it was given when the file already reads that way, so running an
    /// action twice is quiet.
    /// </summary>
    public static string SetActive(string text, string line, bool active)
    {
        var target = Normalize(line);
        var lines = SplitLines(text);
        var changed = false;
        var output = new StringBuilder(text.Length + 64);

        foreach (var (content, ending) in lines)
        {
            var next = content;
            // Only uncommented lines are disabled, matched after Normalize so spacing differences
            // still match. Every matching line is disabled, duplicates included.
            if (!active && !content.TrimStart().StartsWith('#') && Normalize(content) == target)
                next = DisabledPrefix + content;
            else if (active && content.StartsWith(DisabledPrefix, StringComparison.Ordinal) &&
                     Normalize(content[DisabledPrefix.Length..]) == target)
                next = content[DisabledPrefix.Length..];

            changed |= next != content;
            output.Append(next).Append(ending);
        }

        // Re-enabling an entry that is not in the file puts the entry there. Writing
        // something that was never in the file to stop restoring it would be the worse
        // surprise, so the other direction does nothing.
        if (active && !changed && !IsActive(text, line))
        {
            // New lines use CRLF when the file has any CRLF or is empty, otherwise LF.
            var ending = text.Contains("\r\n", StringComparison.Ordinal) || text.Length == 0 ? "\r\n" : "\n";
            // A last line without a newline gets one first, so the entry starts on its own line.
            if (text.Length > 0 && !text.EndsWith('\n')) output.Append(ending);
            output.Append(line).Append(ending);
            changed = true;
        }

        // Returning the same string when nothing changed lets a caller skip writing the file.
        return changed ? output.ToString() : text;
    }

    // Every line keeps its own ending, so a file with no trailing newline keeps it and a
    // CRLF file stays CRLF throughout — the edit is the only thing that changes.
    static List<(string text, string ending)> SplitLines(string text)
    {
        var lines = new List<(string, string)>();
        var start = 0;
        // Empty text yields no lines, and a trailing newline does not add an empty last line.
        while (start < text.Length)
        {
            var newline = text.IndexOf('\n', start);
            if (newline < 0)
            {
                lines.Add((text[start..], ""));
                break;
            }
            // "newline > start" keeps an empty line from reading the character before it, or index
            // -1. Example: "a\r\nb" gives ("a", "\r\n") and ("b", "").
            var end = newline > start && text[newline - 1] == '\r' ? newline - 1 : newline;
            lines.Add((text[start..end], text[end..(newline + 1)]));
            start = newline + 1;
        }
        return lines;
    }

    internal static HostsEntryKind Classify(IPAddress address, IReadOnlyList<string> hosts)
    {
        // A black-holed protection domain cuts off updates. Any other black-holed name is only a
        // block and is not graded.
        if (IsBlackHole(address))
            return hosts.Any(IsProtectionDomain) ? HostsEntryKind.BlocksProtection : HostsEntryKind.Block;

        return IsPrivate(address) || hosts.All(h => !h.Contains('.')) ? HostsEntryKind.Local : HostsEntryKind.Redirect;
    }

    /// <summary>
    /// Collapses runs of spaces and tabs to single spaces and trims the ends. Case and any trailing
    /// comment stay part of the text.
    /// </summary>
    public static string Normalize(string line) =>
        string.Join(' ', line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
}
