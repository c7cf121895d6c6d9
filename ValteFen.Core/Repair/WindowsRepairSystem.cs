/*
 * Carries out machine-level repair work: service start types and stop/start, directory and file
 * deletion, registry reads and deletes, fixed-drive listing, and launching programs. Service
 * configuration and registry access are passed through to the injected IServiceConfig and
 * IRegistry. Service control runs on the thread pool, and each wait for a service state is bounded
 * by a 30-second timeout. RestartExplorerAsync kills the Explorer processes in the current session
 * and polls for a new one. If none appears, it asks UnelevatedLauncher to start Explorer with a
 * duplicated token taken from a shell process in that same session, then polls again.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using ValteFen.Core.Actions;
using ValteFen.Core.Safety;

namespace ValteFen.Core.Repair;

/// <summary>
/// Talks to the machine. Most operations need the process to be
/// elevated. Explorer runs as the interactive user, so it is restarted
/// within this process's session and, when none comes back by itself,
/// started with the token of one of that session's shell hosts.
/// </summary>
public sealed class WindowsRepairSystem : IRepairSystem
{
    /// <summary>
    /// Bounds each WaitForStatus call; when it expires, the TimeoutException is caught and the
    /// method returns false.
    /// </summary>
    private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(30);

    private readonly IServiceConfig services;
    private readonly IRegistry registry;

    public WindowsRepairSystem(IServiceConfig services, IRegistry registry)
    {
        this.services = services;
        this.registry = registry;
    }

    public string WindowsDirectory =>
        Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    public bool RunsAsSessionUser =>
        SessionUser.Current.IsProcessUser;

    public ServiceStartType? GetStartType(string service) =>
        services.GetStartType(service);

    public void SetStartType(string service, ServiceStartType startType) =>
        services.SetStartType(service, startType);

    /// <summary>
    /// A service that is already stopped returns true without any action. Failures such as a
    /// missing service, a timeout or a Win32 error give false. The token only stops the task from
    /// starting; it does not interrupt the blocking wait.
    /// </summary>
    public Task<bool> StopServiceAsync(string service, CancellationToken ct) =>
        Task.Run(() =>
        {
            using var controller = new ServiceController(service);
            try
            {
                if (controller.Status == ServiceControllerStatus.Stopped)
                    return true;

                // A stop that is already pending is not reissued; the wait below simply covers it.
                if (controller.Status != ServiceControllerStatus.StopPending)
                    controller.Stop();

                controller.WaitForStatus(
                    ServiceControllerStatus.Stopped,
                    ServiceTimeout);
                return true;
            }
            catch (Exception ex) when (ex is InvalidOperationException
                or System.ServiceProcess.TimeoutException
                or Win32Exception)
            {
                return false;
            }
        }, ct);

    /// <summary>
    /// Mirrors StopServiceAsync: a service that is already running returns true, and a start that
    /// is already pending is only awaited.
    /// </summary>
    public Task<bool> StartServiceAsync(string service, CancellationToken ct) =>
        Task.Run(() =>
        {
            using var controller = new ServiceController(service);
            try
            {
                if (controller.Status == ServiceControllerStatus.Running)
                    return true;

                if (controller.Status != ServiceControllerStatus.StartPending)
                    controller.Start();

                controller.WaitForStatus(
                    ServiceControllerStatus.Running,
                    ServiceTimeout);
                return true;
            }
            catch (Exception ex) when (ex is InvalidOperationException
                or System.ServiceProcess.TimeoutException
                or Win32Exception)
            {
                return false;
            }
        }, ct);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public void MoveDirectory(string from, string to) =>
        Directory.Move(from, to);

    /// <summary>
    /// Recursive, so the contents go too. Unlike DeleteFilesIn, exceptions here reach the caller.
    /// </summary>
    public void DeleteDirectory(string path) =>
        Directory.Delete(path, recursive: true);

    /// <summary>
    /// Only top-level files are touched; subdirectories stay. A file that fails with IOException or
    /// UnauthorizedAccessException is skipped, so 10 files with 2 locked returns 8. Other
    /// exceptions, including ones from enumeration, propagate.
    /// </summary>
    public int DeleteFilesIn(string directory)
    {
        int deleted = 0;
        foreach (string file in Directory.EnumerateFiles(directory))
        {
            try
            {
                File.Delete(file);
                deleted++;
            }
            catch (Exception ex) when (ex is IOException
                or UnauthorizedAccessException)
            {
                // Locked files stay.
            }
        }

        return deleted;
    }

    public RegistryValueState ReadRegistry(RegistryLocation location) =>
        registry.Read(location);

    public void DeleteRegistryValue(RegistryLocation location) =>
        registry.DeleteValue(location);

    /// <summary>
    /// The &amp;&amp; short-circuit checks IsReady before DriveFormat, which throws on a drive that
    /// is not ready. Names are trimmed, so "C:\" becomes "C:".
    /// </summary>
    public IReadOnlyList<string> FixedDrives() =>
        [.. DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed
                && d.IsReady
                && d.DriveFormat is "NTFS" or "ReFS")
            .Select(d => d.Name.TrimEnd('\\'))];

    /// <summary>
    /// Kills every Explorer instance in this process's session, leaving
    /// other sessions untouched, and waits for a new one to appear.
    /// If none does, Explorer is started with the token of one of the
    /// session's shell hosts and awaited once more.
    /// </summary>
    public async Task<bool> RestartExplorerAsync(CancellationToken ct)
    {
        // This session scopes both the kill and the wait, so other users' Explorers are
        // unaffected.
        int session = System.Diagnostics.Process.GetCurrentProcess().SessionId;

        var before = System.Diagnostics.Process.GetProcessesByName("explorer")
            .Where(p => p.SessionId == session)
            .ToList();
        // The old IDs are recorded so that only a new process counts as a restart. An instance
        // whose Kill failed is still alive but is never counted as new.
        var oldIds = before.Select(p => p.Id).ToHashSet();

        foreach (var process in before)
        {
            using (process)
            {
                try
                {
                    // A failed kill, for example because the process already exited or access was
                    // denied, is ignored and the restart continues.
                    process.Kill();
                }
                catch (Exception ex) when (ex is InvalidOperationException
                    or Win32Exception)
                {
                }
            }
        }

        // The first wait lasts at most 20 polls of 500 ms, about 10 seconds.
        if (await WaitForExplorerAsync(session, oldIds, ct).ConfigureAwait(false))
            return true;

        // No Explorer came back on its own: start one with the token of
        // a shell host in this session.
        UnelevatedLauncher.TryStart(Path.Combine(WindowsDirectory, "explorer.exe"), session);
        // The launcher's result is ignored; only this second wait decides the outcome, so the
        // whole restart can take about 20 seconds.
        return await WaitForExplorerAsync(session, oldIds, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Each poll waits 500 ms before it checks. It returns true on the first Explorer in the
    /// session whose ID is not in oldIds. Cancellation surfaces as an exception from Task.Delay
    /// rather than as false.
    /// </summary>
    private static async Task<bool> WaitForExplorerAsync(int session,
        HashSet<int> oldIds, CancellationToken ct)
    {
        for (int attempt = 0; attempt < 20; attempt++)
        {
            await Task.Delay(500, ct).ConfigureAwait(false);
            var all = System.Diagnostics.Process.GetProcessesByName("explorer");
            bool found = all.Any(p => p.SessionId == session && !oldIds.Contains(p.Id));
            // Every returned Process object is disposed, including those from other sessions.
            foreach (var process in all)
                process.Dispose();

            if (found)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Opens a file through Explorer, so it starts under Explorer's
    /// identity.
    /// </summary>
    public void LaunchAsUser(string path)
    {
        // The path is quoted so that spaces do not split it into several arguments for
        // explorer.exe.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
            Path.Combine(WindowsDirectory, "explorer.exe"), "\"" + path + "\"")
        {
            UseShellExecute = true,
        });
    }

    public void Launch(string path)
    {
        // Shell execution opens documents through their associated program. The process runs with
        // this process's identity, unlike LaunchAsUser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
        {
            UseShellExecute = true,
        });
    }
}

/// <summary>
/// Starts a program under the token of an interactive, already-running
/// user process. Shell components (the shell host, CTF, the task host)
/// run as the session's user, so their token names that logon.
/// </summary>
internal static class UnelevatedLauncher
{
    public static bool TryStart(string path, int sessionId)
    {
        // The array order sets the preference: every sihost in the session is tried before ctfmon,
        // then taskhostw. The first success ends the search.
        foreach (string name in new[] { "sihost", "ctfmon", "taskhostw" })
        {
            foreach (var process in System.Diagnostics.Process.GetProcessesByName(name))
            {
                // The using block disposes the current Process even when continue or return leaves
                // the block.
                using (process)
                {
                    if (process.SessionId != sessionId)
                        continue;

                    if (TryStartWithTokenOf(process.Id, path))
                        return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Steps run in order: open the process with limited query access, open its token, duplicate it
    /// as a primary token, then create the process. Any failed step returns false.
    /// </summary>
    private static bool TryStartWithTokenOf(int processId, string path)
    {
        IntPtr process = OpenProcess(ProcessQueryLimitedInformation,
            inheritHandle: false, processId);
        // A zero handle means OpenProcess failed, for example when access is denied or the process
        // has exited.
        if (process == IntPtr.Zero)
            return false;

        IntPtr token = IntPtr.Zero;
        IntPtr primary = IntPtr.Zero;
        try
        {
            if (!OpenProcessToken(process, TokenAccess, out token))
                return false;

            if (!DuplicateTokenEx(token, MaximumAllowed, IntPtr.Zero,
                    SecurityImpersonation, TokenPrimary, out primary))
                return false;

            // cb must hold the structure's size. The desktop names the interactive window
            // station's default desktop so the new process's window can appear there.
            var startup = new StartupInfo
            {
                cb = Marshal.SizeOf<StartupInfo>(),
                lpDesktop = @"winsta0\default",
            };

            // Quoting keeps a path with spaces as the one path it is.
            var command = new System.Text.StringBuilder("\"" + path + "\"");

            // A null application name makes the program come from the quoted command line. The
            // profile flag loads the user's profile, and the working directory is the file's
            // folder.
            if (!CreateProcessWithTokenW(primary, LogonWithProfile, null,
                    command, 0, IntPtr.Zero, Path.GetDirectoryName(path),
                    ref startup, out var information))
                return false;

            // The new process's handles are not needed; closing them leaves the process running.
            CloseHandle(information.hThread);
            CloseHandle(information.hProcess);
            return true;
        }
        finally
        {
            // Token handles are closed only if they were obtained; the process handle is always
            // valid by this point.
            if (primary != IntPtr.Zero) CloseHandle(primary);
            if (token != IntPtr.Zero) CloseHandle(token);
            CloseHandle(process);
        }
    }

    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenAccess = 0x0B;
    private const uint MaximumAllowed = 0x02000000;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const uint LogonWithProfile = 0x00000001;

    /// <summary>
    /// The sequential Unicode layout follows the native STARTUPINFOW field order; fields left unset
    /// stay zero or null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars;
        public int dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    /// <summary>
    /// Filled by CreateProcessWithTokenW; only the two handles are used, and only to close them.
    /// </summary>
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inheritHandle,
        int processId);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access,
        out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr existingToken,
        uint access, IntPtr attributes, int impersonationLevel,
        int tokenType, out IntPtr newToken);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessWithTokenW(IntPtr token,
        uint logonFlags, string? applicationName,
        System.Text.StringBuilder commandLine, uint creationFlags,
        IntPtr environment, string? currentDirectory,
        ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
