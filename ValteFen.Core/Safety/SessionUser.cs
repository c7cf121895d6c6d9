using System.Security.Principal;
using Microsoft.Win32;

namespace ValteFen.Core.Safety;

/// <summary>
/// The interactive session's user, on whose behalf the service acts.
/// </summary>
/// <remarks>
/// ValteFen may run under another account than the desktop user, so her settings
/// are reached through <c>HKU\&lt;SID&gt;</c> and her folders through her own
/// profile rather than the service's. This type does not create processes.
/// </remarks>
public sealed class SessionUser
{
    /// <summary>
    /// Downloads has no named value under User Shell Folders; it is stored under this known-folder
    /// GUID. Environment.SpecialFolder has no Downloads entry either, so both branches of
    /// PersonalFolders go through KnownFolder.
    /// </summary>
    private const string DownloadsFolderId = "{374DE290-123F-4565-9164-39C4925E467B}";

    // WTS_INFO_CLASS.WTSUserName / WTSDomainName.
    private const int WtsUserName = 5;
    private const int WtsDomainName = 7;

    /// <summary>
    /// -1 asks about the session this process itself runs in.
    /// </summary>
    private const int CurrentSession = -1; // WTS_CURRENT_SESSION

    [System.Runtime.InteropServices.DllImport("wtsapi32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
#pragma warning disable SYSLIB1054
    private static extern bool WTSQuerySessionInformation(nint server, int sessionId,
                                                          int infoClass, out nint buffer, out int bytesReturned);

    [System.Runtime.InteropServices.DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);
#pragma warning restore SYSLIB1054

    /// <summary>
    /// Detection runs once, on the first read of Current. Lazy&lt;T&gt; in its default mode lets
    /// only one thread run it. The result is kept for the life of the process, so a later change of
    /// signed-in user is not seen.
    /// </summary>
    private static readonly Lazy<SessionUser> Detected = new(Detect);

    private SessionUser(string sid, string? name, string profilePath, bool isProcessUser)
    {
        Sid = sid;
        Name = name;
        ProfilePath = profilePath;
        IsProcessUser = isProcessUser;
    }

    /// <summary>The signed-in user, as far as the service can tell. Never null.</summary>
    public static SessionUser Current => Detected.Value;

    /// <summary>Her SID — the key under <c>HKEY_USERS</c> and <c>ProfileList</c>.</summary>
    public string Sid { get; }

    /// <summary><c>DOMAIN\name</c>, or the bare name for a Microsoft account.</summary>
    public string? Name { get; }

    /// <summary>Her profile folder, expanded.</summary>
    public string ProfilePath { get; }

    /// <summary>
    /// True when this <i>is</i> the account ValteFen is running under, i.e. it is the
    /// desktop user. False when the service account and the desktop user differ; then
    /// her folders are resolved through her own registry hive and profile.
    /// </summary>
    public bool IsProcessUser { get; }

    /// <summary>The running account, for display.</summary>
    public static string ProcessUserName
    {
        get
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            return identity.Name;
        }
    }

    /// <summary><c>…\AppData\Local</c>.</summary>
    public string LocalAppData => IsProcessUser
        ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        : KnownFolder("Local AppData", Path.Combine("AppData", "Local"));

    /// <summary><c>…\AppData\Roaming</c>.</summary>
    public string RoamingAppData => IsProcessUser
        ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
        : KnownFolder("AppData", Path.Combine("AppData", "Roaming"));

    /// <summary>Her own temporary folder.</summary>
    public string Temp => IsProcessUser
        ? Path.GetTempPath()
        : Path.Combine(LocalAppData, "Temp");

    /// <summary>Her Startup folder — never the All Users one.</summary>
    public string StartupFolder => IsProcessUser
        ? Environment.GetFolderPath(Environment.SpecialFolder.Startup)
        : KnownFolder("Startup", @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup");

    /// <summary>
    /// Her own personal folders: Desktop, Documents, Downloads, Pictures, Videos, Music.
    /// </summary>
    /// <remarks>
    /// Resolved through the same <c>HKU\&lt;SID&gt;</c> / <c>User Shell Folders</c>
    /// channel as the rest, so a redirected folder is followed rather than assumed to be
    /// under <c>%USERPROFILE%</c>. Folders that do not exist are left out, as are duplicates.
    /// </remarks>
    public IReadOnlyList<string> PersonalFolders => (IsProcessUser
            ? new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                KnownFolder(DownloadsFolderId, "Downloads"),
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
            }
            : new[]
            {
                KnownFolder("Desktop", "Desktop"),
                KnownFolder("Personal", "Documents"),
                KnownFolder(DownloadsFolderId, "Downloads"),
                KnownFolder("My Pictures", "Pictures"),
                KnownFolder("My Video", "Videos"),
                KnownFolder("My Music", "Music"),
            })
        .Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>Her Documents folder.</summary>
    public string Documents => IsProcessUser
        ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        : KnownFolder("Personal", "Documents");

    /// <summary>
    /// Opens the user's <c>HKCU</c> — <c>HKU\&lt;SID&gt;</c> when she is not the running account.
    /// </summary>
    public RegistryKey OpenRegistry(bool writable = false)
    {
        if (IsProcessUser)
        {
            // The 64-bit view is read even when the process is 32-bit, matching the HKU branch
            // below.
            return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
        }

        using RegistryKey users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
        // A missing subkey throws instead of returning null. KnownFolder catches this
        // InvalidOperationException and falls back to the conventional path.
        return users.OpenSubKey(Sid, writable)
               ?? throw new System.InvalidOperationException($"Réglages de la session de {Name} inaccessibles.");
    }

    /// <summary>
    /// Her profile's path for a <c>User Shell Folders</c> entry.
    /// </summary>
    /// <remarks>
    /// The value is <c>REG_EXPAND_SZ</c>; it is read unexpanded and expanded against
    /// <b>her</b> profile. When the entry is missing or unreadable, the conventional
    /// path under her profile is used.
    /// </remarks>
    private string KnownFolder(string valueName, string defaultRelative)
    {
        try
        {
            using RegistryKey hive = OpenRegistry();
            using RegistryKey? folders = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders");
            // The value is read unexpanded because default expansion would fill %USERPROFILE% from
            // the service's environment, not hers. An empty string counts as missing.
            if (folders?.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is string raw
                && raw.Length > 0)
            {
                // For example, "%USERPROFILE%\Desktop" with profile "C:\Users\x" becomes
                // "C:\Users\x\Desktop".
                return ExpandForProfile(raw, ProfilePath);
            }
        }
        catch (Exception ex) when (ex is System.InvalidOperationException or System.UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // fall through to the conventional path
        }

        // This path is built without checking that the folder exists. PersonalFolders filters out
        // folders that don't exist; the other properties return the path as is.
        return Path.Combine(ProfilePath, defaultRelative);
    }

    /// <summary>
    /// Replaces <c>%USERPROFILE%</c> with <b>her</b> profile path, then expands the
    /// remaining variables. Pulled out of <see cref="KnownFolder"/> so the substitution
    /// can be run on its own.
    /// </summary>
    internal static string ExpandForProfile(string raw, string profilePath) =>
        Environment.ExpandEnvironmentVariables(raw.Replace("%USERPROFILE%", profilePath, StringComparison.OrdinalIgnoreCase));

    private static SessionUser Detect()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        string sid = identity.User?.Value ?? "";
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // This is the result of every path below that cannot name a distinct desktop user, so
        // callers always get a usable instance.
        SessionUser serviceUser = new(sid, identity.Name, profile, isProcessUser: true);

        try
        {
            string? sessionName = QuerySession(WtsUserName);
            string? domain = QuerySession(WtsDomainName);
            // No user name means no one is signed in to this session, or the query failed.
            // QuerySession returns null in both cases.
            if (string.IsNullOrEmpty(sessionName))
            {
                return serviceUser;
            }

            // A null domain becomes "", which leaves the account as a bare name, as for a
            // Microsoft account.
            NTAccount account = new(domain ?? "", sessionName);
            string sessionSid = ((SecurityIdentifier)account.Translate(typeof(SecurityIdentifier))).Value;
            // The same SID means the service already runs as the desktop user. The instance keeps
            // IsProcessUser true so the ordinary per-user APIs are used.
            if (sessionSid.Equals(sid, StringComparison.OrdinalIgnoreCase))
            {
                return serviceUser;
            }

            // A SID without an existing profile folder falls back to the service user rather than
            // building paths under a folder that isn't there.
            string? path = ProfilePathOf(sessionSid);
            return path == null ? serviceUser : new SessionUser(sessionSid, account.Value, path, isProcessUser: false);
        }
        catch (Exception ex) when (ex is IdentityNotMappedException or System.SystemException)
        {
            // Query or translation refused; the service's own identity is the best we have.
            return serviceUser;
        }
    }

    /// <summary>Her profile path from <c>ProfileImagePath</c>. Null when the profile no longer exists.</summary>
    private static string? ProfilePathOf(string sid)
    {
        using RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? profile = machine.OpenSubKey($@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{sid}");
        string? raw = profile?.GetValue("ProfileImagePath") as string;
        // Directory.Exists keeps a profile whose folder was deleted from being used.
        return raw != null && Directory.Exists(Environment.ExpandEnvironmentVariables(raw))
            ? Environment.ExpandEnvironmentVariables(raw)
            : null;
    }

    private static string? QuerySession(int infoClass)
    {
        // On failure no buffer was allocated, so there is nothing to free. The returned string is
        // null-terminated, so its byte count is not needed.
        if (!WTSQuerySessionInformation(nint.Zero, CurrentSession, infoClass, out nint buffer, out int _))
        {
            return null;
        }

        try
        {
            return System.Runtime.InteropServices.Marshal.PtrToStringUni(buffer);
        }
        finally
        {
            // The buffer belongs to wtsapi32 and must be released with WTSFreeMemory, even when
            // marshaling throws.
            WTSFreeMemory(buffer);
        }
    }
}
