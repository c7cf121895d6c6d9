using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ValteFen.Core.Safety;

namespace ValteFen.Core.Memory;

/// <summary>Bilan d'une optimisation : état après coup et ce qui a été rendu disponible.</summary>
/// <param name="AvailableGainBytes">Mémoire disponible gagnée (jamais négative).</param>
/// <param name="TrimmedProcesses">Nombre d'applications dont la mémoire de travail a été allégée.</param>
/// <param name="CacheReleasedBytes">Cache en attente (standby) vidé ; 0 s'il n'a pas pu l'être.</param>
/// <param name="Warning">Ce qui n'a pas pu être fait, à montrer à l'utilisateur ; null si tout s'est bien passé.</param>
public sealed record OptimizationResult(
    MemoryStats After,
    long AvailableGainBytes,
    int TrimmedProcesses,
    long CacheReleasedBytes,
    string? Warning);

/// <summary>
/// Lecture de la mémoire physique et optimisation : la mémoire de travail des applications est
/// rendue à Windows (elle reviendra d'elle-même si l'application en a besoin), puis le cache en
/// attente est vidé quand les droits le permettent.
/// </summary>
public sealed class MemoryOptimizer
{
    private const int SystemMemoryListInformation = 80;
    private const int MemoryPurgeStandbyList = 4;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint ProcessSetQuota = 0x0100;
    private const uint TokenAdjustPrivileges = 0x20;
    private const uint TokenQuery = 0x08;
    private const uint SePrivilegeEnabled = 0x2;
    private const int ErrorNotAllAssigned = 1300;

    /// <summary>
    /// Enabled once: a privilege stays enabled for the process, and one it does not hold never
    /// comes later (that takes a new, elevated process).
    /// </summary>
    private static readonly Lazy<bool> ProfilePrivilege = new(EnableProfilePrivilege);

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    /// <summary>TOKEN_PRIVILEGES à un seul privilège : le LUID suit le compteur sans alignement sur 8.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivileges
    {
        public uint PrivilegeCount;
        public long Luid;
        public uint Attributes;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    [DllImport("ntdll.dll")]
    private static extern unsafe int NtQuerySystemInformation(int infoClass, void* info, int length, out int returned);

    [DllImport("ntdll.dll")]
    private static extern unsafe int NtSetSystemInformation(int infoClass, void* info, int length);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", EntryPoint = "K32EmptyWorkingSet")]
    private static extern bool EmptyWorkingSet(nint process);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? system, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(nint token, bool disableAll, ref TokenPrivileges state,
        int length, nint previous, nint returned);

    /// <summary>État actuel de la mémoire ; Win32Exception si Windows refuse la lecture.</summary>
    public MemoryStats ReadStats() => Read();

    internal static MemoryStats Read()
    {
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        if (!GlobalMemoryStatusEx(ref status))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        // The standby and free counts need a privilege only an administrator holds; without it
        // they stay unknown.
        var lists = ReadLists();
        return new MemoryStats(status.TotalPhys, status.AvailPhys, status.MemoryLoad, lists?.Standby, lists?.Free);
    }

    /// <summary>Les plus gros consommateurs, regroupés par nom de programme (un navigateur compte une fois).</summary>
    public IReadOnlyList<(string Name, long WorkingSetBytes)> TopProcesses(int count)
    {
        var processes = Process.GetProcesses();
        try
        {
            return processes
                .Select(p =>
                {
                    // A process that exits while being read counts as empty.
                    try { return (Name: p.ProcessName, WorkingSetBytes: p.WorkingSet64); }
                    catch (InvalidOperationException) { return (Name: "", WorkingSetBytes: 0L); }
                })
                .Where(p => p.WorkingSetBytes > 0)
                .GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => (Name: g.Key, WorkingSetBytes: g.Sum(p => p.WorkingSetBytes)))
                .OrderByDescending(p => p.WorkingSetBytes)
                .Take(count)
                .ToList();
        }
        finally
        {
            foreach (var p in processes) p.Dispose();
        }
    }

    /// <summary>Allège les applications puis vide le cache en attente, hors du fil de l'interface.</summary>
    public Task<OptimizationResult> OptimizeAsync() => Task.Run(Optimize);

    private static OptimizationResult Optimize()
    {
        var before = Read();

        int trimmed = 0;
        var processes = Process.GetProcesses();
        try
        {
            foreach (var p in processes)
            {
                // The idle and system processes can never be opened.
                if (p.Id is 0 or 4) continue;
                var handle = OpenProcess(ProcessQueryLimitedInformation | ProcessSetQuota, false, p.Id);
                // Without administrator rights, other users' processes and services refuse access
                // and are simply left alone.
                if (handle == 0) continue;
                try
                {
                    if (EmptyWorkingSet(handle)) trimmed++;
                }
                finally
                {
                    CloseHandle(handle);
                }
            }
        }
        finally
        {
            foreach (var p in processes) p.Dispose();
        }

        // The trimmed pages move to the standby list, so the cache is measured only after the
        // trim, just before it is purged.
        var standbyBefore = ReadLists()?.Standby;
        long released = 0;
        string? warning = null;
        if (PurgeStandbyList())
        {
            var standbyAfter = ReadLists()?.Standby;
            if (standbyBefore is { } s0 && standbyAfter is { } s1 && s0 > s1)
            {
                released = (long)(s0 - s1);
            }
        }
        else
        {
            warning = Elevation.IsAdministrator()
                ? "Windows a refusé de vider le cache de la mémoire."
                : "Le cache de la mémoire n'a pas été vidé : ValteFen doit être lancé en administrateur pour cela.";
        }

        var after = Read();
        return new OptimizationResult(
            after,
            Math.Max(0, (long)after.AvailableBytes - (long)before.AvailableBytes),
            trimmed,
            released,
            warning);
    }

    /// <summary>Pages en attente (standby) et libres, en octets ; null si Windows refuse la lecture.</summary>
    private static unsafe (ulong Standby, ulong Free)? ReadLists()
    {
        if (!ProfilePrivilege.Value) return null;
        // SYSTEM_MEMORY_LIST_INFORMATION, in pages: zero, free, modified, modified-no-write, bad,
        // then the standby list by its eight priorities, the repurposed counts by priority, and
        // the modified pages bound for the page file.
        var info = stackalloc nuint[22];
        if (NtQuerySystemInformation(SystemMemoryListInformation, info, 22 * sizeof(nuint), out _) != 0)
        {
            return null;
        }
        ulong standby = 0;
        for (int i = 5; i < 13; i++) standby += info[i];
        var page = (ulong)Environment.SystemPageSize;
        return (standby * page, ((ulong)info[0] + info[1]) * page);
    }

    private static unsafe bool PurgeStandbyList()
    {
        if (!ProfilePrivilege.Value) return false;
        int command = MemoryPurgeStandbyList;
        return NtSetSystemInformation(SystemMemoryListInformation, &command, sizeof(int)) == 0;
    }

    /// <summary>
    /// Les listes de la mémoire ne se lisent et ne se vident qu'avec le privilège
    /// SeProfileSingleProcessPrivilege, que seul un administrateur détient.
    /// </summary>
    private static bool EnableProfilePrivilege()
    {
        using var self = Process.GetCurrentProcess();
        if (!OpenProcessToken(self.Handle, TokenAdjustPrivileges | TokenQuery, out var token))
        {
            return false;
        }
        try
        {
            if (!LookupPrivilegeValue(null, "SeProfileSingleProcessPrivilege", out var luid)) return false;
            var state = new TokenPrivileges { PrivilegeCount = 1, Luid = luid, Attributes = SePrivilegeEnabled };
            // The call succeeds even when the privilege is not held; only the last error tells.
            return AdjustTokenPrivileges(token, false, ref state, 0, 0, 0)
                   && Marshal.GetLastWin32Error() != ErrorNotAllAssigned;
        }
        finally
        {
            CloseHandle(token);
        }
    }
}
