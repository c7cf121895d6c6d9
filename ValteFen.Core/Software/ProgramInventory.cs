using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using ValteFen.Core.Safety;
using Microsoft.Win32;

namespace ValteFen.Core.Software;

/// <summary>Programme installé lu dans le registre Windows, avec sa config de désinstallation.</summary>
public sealed record InstalledProgram(
    string Name, string Publisher, string Version, DateTime? InstallDate, long SizeBytes,
    string UninstallCommand, bool IsMsi, string KeyName, ProgramScope Scope,
    bool Wow64 = false, string? InstallLocation = null)
{
    /// <summary>Raison d'épargner ce logiciel (null s'il peut être retiré).</summary>
    public string? KeepReason => ProgramInventory.KeepReason(Name);
    /// <summary>
    /// Recomputed from Name on every read and not stored, so it never takes part in record
    /// equality.
    /// </summary>
    public UnwantedMatch? Unwanted => UnwantedSoftwareRules.Default.Match(Name);
}

public sealed record CommandLine(string FileName, string Arguments);

/// <summary>
/// Lists the programmes Windows knows about, reading the same uninstall registry it uses.
/// </summary>
public static partial class ProgramInventory
{
    /// <summary>
    /// The 64-bit view is opened explicitly, so this path reads the native entries and the
    /// WOW6432Node path must be named separately to reach 32-bit ones.
    /// </summary>
    private const string UninstallPath =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string UninstallPath32 =
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    // GUID of an MSI product, {12345678-ABCD-...}.
    [GeneratedRegex(@"^\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}$")]
    private static partial Regex ProductCode();

    /// <summary>
    /// Only a name that starts with one of these words counts, so "Office Update Tool" is kept and
    /// "Update for Office" is dropped.
    /// </summary>
    [GeneratedRegex(@"^(Mise à jour|Update|Security Update|Hotfix|Correctif)\b", RegexOptions.IgnoreCase)]
    private static partial Regex UpdateName();

    /// <summary>
    /// The whole word "driver" or "pilote", optionally plural, so "Drivers Pack" matches and
    /// "Screwdriver" does not.
    /// </summary>
    [GeneratedRegex(@"\b(driver|pilote)s?\b", RegexOptions.IgnoreCase)]
    private static partial Regex DriverName();

    /// <summary>
    /// Most alternatives are unanchored, so any name containing them counts, e.g. "max" inside
    /// "Maximus".
    /// </summary>
    [GeneratedRegex(
        @"booster|easy|updater|genius|talent|driverpack|reviver|\bsupport\b|support ?assist|fix|max|\bkit\b|\bcare\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex DriverTool();

    /// <summary>
    /// Names kept back rather than offered to removal. The match is deliberately loose because
    /// these programmes have many editions: "Microsoft Visual C++ 2015-2022 Redistributable
    /// (x64)" names its family among the edition details.
    /// </summary>
    private static readonly (string Needle, string Reason)[] Keep =
    [
        ("ValteFen", "C'est ce logiciel."),
        ("Microsoft Visual C++", "Composant nécessaire à de nombreux logiciels et jeux."),
        ("Microsoft .NET Runtime", "Composant nécessaire à des logiciels."),
        ("Microsoft .NET Framework", "Composant nécessaire à des logiciels."),
        ("Microsoft .NET Host", "Composant nécessaire à des logiciels."),
        ("Microsoft .NET Core Runtime", "Composant nécessaire à des logiciels."),
        ("Windows Desktop Runtime", "Composant nécessaire à des logiciels."),
        ("ASP.NET Core", "Composant nécessaire à des logiciels."),
        ("WebView2", "Composant utilisé par Windows et de nombreuses applications."),
        ("Microsoft Edge", "Navigateur intégré à Windows."),
        ("DirectX", "Composant utilisé par les jeux."),
        ("Microsoft XNA", "Composant utilisé par les jeux."),
        ("Vulkan Run", "Composant utilisé par les jeux."),
        ("Microsoft Update Health Tools", "Composant de Windows Update."),
        ("Windows PC Health Check", "Outil de Microsoft utilisé pour les mises à niveau de Windows."),
        ("Chipset", "Pilote de la carte mère."),
        ("Management Engine", "Composant du processeur Intel."),
    ];

    /// <summary>Why a programme should not be removed, or <c>null</c> when it may be.</summary>
    public static string? KeepReason(string name)
    {
        // On no match FirstOrDefault yields the default tuple, whose Reason is null. The first
        // matching needle wins.
        var reason = Keep.FirstOrDefault(k => name.Contains(k.Needle, StringComparison.OrdinalIgnoreCase)).Reason;
        if (reason is not null)
        {
            return reason;
        }

        // The manufacturer's own driver package, not the driver itself. A desktop carries "Intel
        // Driver & Support Assistant" and "Dell SupportAssist" next to "Intel(R) Wi-Fi 6 AX201
        // Driver 23.50", and the person who clicked Remove asked for the support tool.
        return DriverName().IsMatch(name) && !DriverTool().IsMatch(name)
            ? "Pilote de matériel : à gérer depuis la page Pilotes ou le logiciel du fabricant."
            : null;
    }

    /// <summary>
    /// Every programme Windows knows about. The same programme can be registered in more than
    /// one place, so the same name and version is collapsed.
    /// </summary>
    public static IReadOnlyList<InstalledProgram> Read()
    {
        var all = new List<InstalledProgram>();
        using (var machine = RegistryKey.OpenBaseKey(
                   RegistryHive.LocalMachine, RegistryView.Registry64))
        {
            ReadFrom(machine, UninstallPath, ProgramScope.Machine, wow64: false, all);
            ReadFrom(machine, UninstallPath32, ProgramScope.Machine, wow64: true, all);
        }

        // The user hive is read only at the plain path, with no 32-bit branch.
        using (var user = SessionUser.Current.OpenRegistry(false))
        {
            ReadFrom(user, UninstallPath, ProgramScope.User, wow64: false, all);
        }

        // Name is compared case-insensitively and version exactly, with null versions grouped
        // together. The largest copy wins, so an entry that omits EstimatedSize does not hide the
        // size given by its twin: 0 vs 51,200 KB keeps 52,428,800 bytes. On a tie the first read
        // wins: 64-bit, then 32-bit, then user.
        return all
            .GroupBy(p => (p.Name.ToLowerInvariant(), p.Version))
            .Select(g => g.OrderByDescending(p => p.SizeBytes).First())
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private static void ReadFrom(
        RegistryKey root, string path, ProgramScope scope, bool wow64, List<InstalledProgram> programs)
    {
        using var uninstall = root.OpenSubKey(path);
        // A missing path adds nothing.
        if (uninstall is null)
        {
            return;
        }

        foreach (var keyName in uninstall.GetSubKeyNames())
        {
            try
            {
                using var key = uninstall.OpenSubKey(keyName);
                if (key is null)
                {
                    continue;
                }

                if (FromValues(keyName, key.GetValue, scope, wow64) is { } program)
                {
                    programs.Add(program);
                }
            }
            catch (Exception ex) when (
                ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
                // One unreadable entry does not hide the rest of the list.
            }
        }
    }

    /// <summary>
    /// Builds a programme from uninstall-key values. Returns <c>null</c> for an entry Windows
    /// itself treats as hidden: without a name, marked as a component, or an update rather than
    /// a programme. <paramref name="value"/> is a delegate so the rule can be tested without a
    /// registry key.
    /// </summary>
    internal static InstalledProgram? FromValues(
        string keyName, Func<string, object?> value, ProgramScope scope, bool wow64 = false)
    {
        var name = (value("DisplayName") as string)?.Trim();
        var uninstall = (value("UninstallString") as string)?.Trim();
        var releaseType = value("ReleaseType") as string;
        var parent = value("ParentKeyName") as string;
        // SystemComponent hides an entry only when stored as a DWORD of 1. A string "1" does not
        // hide it. An entry with ParentKeyName belongs to another programme.
        if (string.IsNullOrEmpty(name)
            || string.IsNullOrEmpty(uninstall)
            || value("SystemComponent") is 1
            || !string.IsNullOrEmpty(parent)
            || (releaseType?.Contains("Update", StringComparison.OrdinalIgnoreCase) ?? false)
            || UpdateName().IsMatch(name))
        {
            return null;
        }

        // Anything but eight digits in year, month, day order gives null.
        DateTime? installedOn = value("InstallDate") is string date
            && DateTime.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var parsed)
            ? parsed
            : null;

        // The registry stores this in kilobytes. Some programmes leave it out, so zero here is
        // not "free".
        var size = value("EstimatedSize") is int kilobytes && kilobytes > 0 ? kilobytes : 0;

        // A folder from the uninstall entry, or null when Windows did not record one.
        var location = (value("InstallLocation") as string)?.Trim().Trim('"').TrimEnd('\\');

        // Multiplied as long: 3,000,000 KB × 1024 would overflow int.
        return new InstalledProgram(
            Name: name,
            Publisher: (value("Publisher") as string)?.Trim(),
            Version: (value("DisplayVersion") as string)?.Trim(),
            InstallDate: installedOn,
            SizeBytes: size * 1024L,
            UninstallCommand: uninstall,
            IsMsi: value("WindowsInstaller") is 1 && ProductCode().IsMatch(keyName),
            KeyName: keyName,
            Scope: scope,
            Wow64: wow64,
            InstallLocation: string.IsNullOrEmpty(location) ? null : location);
    }

    /// <summary>
    /// Works out what to run to remove a programme.
    /// </summary>
    /// <remarks>
    /// An MSI product is removed with msiexec. Everything else is run as Windows records
    /// it, because EXE installers each use their own flags and some poorly-behaved ones ignore
    /// the quiet switch. Passing one we do not recognise would leave the installer waiting on a
    /// window nobody can see, so we do not guess.
    /// </remarks>
    public static CommandLine UninstallCommandFor(InstalledProgram program, string systemDirectory)
    {
        if (program.IsMsi)
        {
            return new CommandLine(
                Path.Combine(systemDirectory, "msiexec.exe"), $"/x {program.KeyName}");
        }

        return ParseCommand(program.UninstallCommand, systemDirectory);
    }

    /// <summary>
    /// Reads a single command line of the form <c>"path args"</c>. A bare Windows system file name
    /// is resolved in System32, because a programme's elevated helper is not guaranteed to share
    /// our working directory.
    /// </summary>
    public static CommandLine ParseCommand(string command, string systemDirectory)
    {
        command = command.Trim();
        string path;
        string arguments;
        if (command.StartsWith('"'))
        {
            // Without a closing quote, the whole line is the path and there are no arguments.
            var end = command.IndexOf('"', 1);
            path = end > 0 ? command[1..end] : command.Trim('"');
            arguments = end > 0 ? command[(end + 1)..].Trim() : "";
        }
        else
        {
            // Unquoted, so the path ends at the .exe - otherwise "unins000.exe /SILENT" would be
            // read as one very long file name with no switches.
            var exe = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            var end = exe >= 0 ? exe + ".exe".Length : command.IndexOf(' ');
            // Guards -1 (no ".exe" and no space), making the whole line the path.
            end = end > 0 ? end : command.Length;
            path = command[..end];
            arguments = command[end..].Trim();
        }

        // A bare name such as "MsiExec.exe" becomes System32\MsiExec.exe.
        if (!Path.IsPathRooted(path))
        {
            path = Path.Combine(systemDirectory, path);
        }

        return new CommandLine(path, arguments);
    }

    /// <summary>True while the programme is still registered.</summary>
    public static bool StillInstalled(InstalledProgram program)
    {
        using var root = program.Scope == ProgramScope.User
            ? SessionUser.Current.OpenRegistry(false)
            : RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // Same hive, view and path the entry was read from, so the check finds exactly that key.
        using var key = root.OpenSubKey(
            (program.Wow64 ? UninstallPath32 : UninstallPath) + @"\" + program.KeyName);
        return key is not null;
    }

    /// <summary>
    /// Runs the programme's own uninstaller and waits for it. The uninstaller is started through
    /// the shell, so the operating system asks for permission where one is needed.
    /// </summary>
    public static async Task<bool> UninstallAsync(
        InstalledProgram program, CancellationToken ct = default)
    {
        var command = UninstallCommandFor(program, Environment.SystemDirectory);
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = command.FileName,
            Arguments = command.Arguments,
            UseShellExecute = true,
        }) ?? throw new InvalidOperationException("Le désinstalleur n'a pas pu démarrer.");

        // Cancelling ends only the wait. The uninstaller keeps running.
        await process.WaitForExitAsync(ct).ConfigureAwait(false);

        // Some vendors' uninstallers hand off to a helper and report success straight away, so
        // give the registration a few seconds to go.
        for (var attempt = 0; attempt < 10 && StillInstalled(program); attempt++)
        {
            await Task.Delay(1000, ct).ConfigureAwait(false);
        }

        // False also when the person closed the uninstaller without removing anything.
        return !StillInstalled(program);
    }
}
