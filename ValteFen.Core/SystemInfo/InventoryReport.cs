/*
 * Turns a collected SystemInventory into French, human-readable text. Sections builds titled lists
 * of label and value pairs in a fixed order: Windows, processor, board, memory, graphics, network,
 * battery, then temperatures. It skips any section whose source is absent or whose list ends up
 * empty. ToText prints a dated header, then those same sections, then a disk block assembled from
 * DiskSubtitle, DiskMetrics and VolumeText. The private helpers convert bytes, hours, megahertz
 * and bit rates into short strings. The only shared state is the read-only fr-FR culture, so the
 * methods can be called in any order.
 */
using System.Globalization;
using System.Text;
using ValteFen.Core.Diagnostics;

namespace ValteFen.Core.SystemInfo;

/// <summary>
/// The inventory of the machine rendered as readable sections. One file feeds
/// both the screen and the copied text, so the two cannot drift apart.
/// </summary>
///
/// <remarks>
/// Units and jargon are translated HERE rather than in the view, because the
/// screen and the copied text need the same words: Windows reports memory in
/// bytes and drive power-on time in hours. Nobody reads hours as years, and the
/// reader then cannot tell a four-year drive from a ten-year one.
/// </remarks>
public static class InventoryReport
{
    /// <summary>
    /// Used for most number and date formatting, so decimals print with a comma and "N0" groups
    /// thousands with the French separator rather than a comma.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    public static IReadOnlyList<InfoSection> Sections(SystemInventory inventory)
    {
        var sections = new List<InfoSection>();

        if (inventory.Windows is { } w)
        {
            // Trim removes the stray space when DisplayVersion is empty, leaving just the name.
            var items = new List<InfoItem> { new("Système", $"{w.Name} {w.DisplayVersion}".Trim()) };
            // A zero revision drops the suffix: build 19045 with revision 3803 gives "19045.3803",
            // with revision 0 just "19045".
            items.Add(new InfoItem("Version", w.Revision > 0 ? $"{w.Build}.{w.Revision}" : w.Build.ToString(Fr)));
            items.Add(new InfoItem("Activation", w.Activation?.Label ?? "Non lue"));
            items.Add(new InfoItem("Nom du PC", w.ComputerName));
            items.Add(new InfoItem("Allumé depuis", Duration(w.Uptime)));
            items.Add(new InfoItem("Démarrage", Firmware(w)));
            // The TPM reading has three states: null means it could not be read, an empty string
            // means it was read and nothing was found, and anything else is a version string.
            items.Add(new InfoItem("Puce TPM",
                w.TpmVersion switch
                {
                    null => "Non lue (droits administrateur requis)",
                    "" => "Aucune puce détectée",
                    _ => $"TPM {w.TpmVersion}"
                }));

            // Windows 11 readiness, shown only on builds older than Windows 11.
            if (w.Build > 0 && w.Build < 22000)
            {
                // When no disk is flagged as the system disk, a size of 0 is passed on to the
                // evaluation.
                var primaryDisk = inventory.Disks.FirstOrDefault(d => d.IsSystemDisk);
                var primaryDiskBytes = primaryDisk?.SizeBytes ?? 0;

                var assessment = ValteFen.Core.Diagnostics.Windows11.Evaluate(
                    processor: inventory.Processor?.Name,
                    memoryBytes: inventory.Memory?.TotalBytes ?? 0,
                    systemDiskBytes: primaryDiskBytes,
                    firmware: w.Firmware,
                    tpmVersion: w.TpmVersion);

                items.Add(new InfoItem("Windows 11", assessment.Label));
            }

            // The backup row appears only when backup data was collected; collected data with
            // nothing found reads "Aucune détectée".
            if (inventory.Backup is { } backup)
            {
                items.Add(new InfoItem("Sauvegarde", backup.HasAny ? backup.Summary : "Aucune détectée"));
            }

            // This section always holds at least its fixed rows, so Add never drops it.
            Add(InfoSectionKind.Windows, "Windows", items);
        }

        if (inventory.Processor is { } cpu)
        {
            // Levels reported as 0 are omitted: L1 0, L2 512 and L3 16384 give "L2 512 Ko · L3 16
            // Mo", and an empty result suppresses the cache row.
            var cache = string.Join(" · ",
                new (string Level, uint Kb)[]
                {
                    ("L1", cpu.L1CacheKb), ("L2", cpu.L2CacheKb), ("L3", cpu.L3CacheKb)
                }.Where(c => c.Kb != 0).Select(c => $"{c.Level} {Cache(c.Kb)}"));

            var items = new List<InfoItem>
            {
                new("Modèle", cpu.Name),
                new("Cœurs / threads", $"{cpu.Cores} cœurs / {cpu.Threads} threads"),
            };
            if (cpu.MaxSpeedMhz > 0)
            {
                // Converts MHz to GHz with two decimals, so 3600 becomes "3,60 GHz".
                items.Add(new InfoItem("Fréquence de base", (cpu.MaxSpeedMhz / 1000.0).ToString("0.00", Fr) + " GHz"));
            }
            if (cpu.Socket.Length > 0)
            {
                items.Add(new InfoItem("Socket", cpu.Socket));
            }

            if (cache.Length > 0)
            {
                items.Add(new InfoItem("Mémoire cache", cache + " (gérée automatiquement par le processeur)"));
            }
            // Virtualization is nullable; null omits the row instead of claiming either state.
            if (cpu.VirtualizationEnabled is { } virt)
            {
                items.Add(new InfoItem("Virtualisation", virt ? "Activée dans le BIOS" : "Désactivée dans le BIOS"));
            }

            Add(InfoSectionKind.Processor, "Processeur", items);
        }

        if (inventory.Board is { } board)
        {
            var items = new List<InfoItem>();

            // The system maker and model name the machine the user actually
            // sees; when both are blank the PC is most likely self-assembled.
            var computer = $"{board.SystemManufacturer} {board.SystemModel}".Trim();
            items.Add(new InfoItem("Ordinateur", computer.Length > 0 ? computer : "PC assemblé"));

            // The board row is optional, unlike the computer row above it, which always appears
            // with a fallback.
            var boardName = $"{board.BoardManufacturer} {board.BoardProduct}".Trim();
            if (boardName.Length > 0)
            {
                items.Add(new InfoItem("Carte mère", boardName));
            }

            var bios = $"{board.BiosVendor} {board.BiosVersion}".Trim();
            // The BIOS row appears if either the vendor and version text or the date exists; the
            // date alone yields a value beginning with " du ".
            if (bios.Length > 0 || board.BiosDate != null)
            {
                items.Add(new InfoItem("BIOS",
                    bios + (board.BiosDate is { } d ? " du " + d.ToString("dd/MM/yyyy", Fr) : "")));
            }

            Add(InfoSectionKind.Board, "Carte mère et BIOS", items);
        }

        if (inventory.Memory is { } memory)
        {
            var items = new List<InfoItem>
            {
                new("Total", $"{Size(memory.TotalBytes)} ({memory.LoadPercent} % utilisés en ce moment)"),
            };
            if (memory.Slots is { } slots)
            {
                // Adds the plural "s" only above one module: 2 modules in 4 slots reads "2
                // utilisés sur 4". A null slot count omits the row.
                items.Add(new InfoItem("Emplacements", $"{memory.Modules.Count} utilisé{(memory.Modules.Count > 1 ? "s" : "")} sur {slots}"));
            }

            foreach (var module in memory.Modules)
            {
                // Each module gets its own row, labelled by its locator or the generic "Barrette"
                // when the locator is blank.
                items.Add(new InfoItem(module.Locator.Length > 0 ? module.Locator : "Barrette", Module(module)));
            }

            Add(InfoSectionKind.Memory, "Mémoire (RAM)", items);
        }

        // Graphics and network come from lists, so an empty list produces no section through Add.
        Add(InfoSectionKind.Graphics, "Carte graphique",
            inventory.Gpus.Select(g => new InfoItem(g.Name, Gpu(g))).ToList());

        Add(InfoSectionKind.Network, "Réseau",
            inventory.Network.Select(n => new InfoItem(n.Name,
                $"{(n.Wireless ? "Wi-Fi" : "Ethernet")}"
                + (n.SpeedBitsPerSecond > 0 ? " · " + Speed(n.SpeedBitsPerSecond) : ""))).ToList());

        if (inventory.Battery is { } battery)
        {
            var items = new List<InfoItem>
            {
                new("Capacité d'origine", battery.DesignCapacity.ToString("N0", Fr) + " mWh"),
                new("Capacité actuelle", $"{battery.FullChargeCapacity.ToString("N0", Fr)} mWh (usure {battery.WearPercent} %)"),
            };
            // Cycle count is the clearest usage measure on a battery — how many
            // times it has been charged and drained, and it is what drives wear.
            if (battery.CycleCount is { } cycles)
            {
                items.Add(new InfoItem("Cycles de charge", cycles.ToString("N0", Fr)));
            }
            Add(InfoSectionKind.Battery, "Batterie", items);
        }

        Add(InfoSectionKind.Temperatures, "Températures",
            inventory.Temperatures.Select(t => new InfoItem(t.Component, TemperatureText(t))).ToList());

        return sections;

        // Local helper that captures the sections list; it is the single place where empty item
        // lists are filtered out.
        void Add(InfoSectionKind kind, string title, List<InfoItem> items)
        {
            if (items.Count > 0)
            {
                sections.Add(new InfoSection(kind, title, items));
            }
        }
    }

    // ================================================================
    // Translations of raw readings into plain words.
    // ================================================================

    /// <summary>
    /// One sensor reading, stated the way it is meant — with the fan speed and
    /// the load it was reporting at.
    ///
    /// Together they turn a bare number into a diagnostic: a high reading with
    /// the fan at 0 % is normal (quiet at idle); the same reading with the fan
    /// at 100 % means the cooler cannot keep up.
    ///
    /// Exposed so the screen and the copied text cannot drift apart.
    /// </summary>
    public static string TemperatureText(TemperatureReading t)
    {
        // Celsius is rounded to a whole degree.
        var parts = new List<string> { $"{t.Celsius.ToString("0", Fr)} °C" };
        if (t.LoadPercent is { } load)
        {
            parts.Add($"charge {load} %");
        }
        if (t.FanPercent is { } fan)
        {
            // A fan at exactly 0 % gets the reassuring idle wording instead of a bare "0 %".
            parts.Add(fan == 0 ? "ventilateur arrêté (normal au repos)" : $"ventilateur {fan} %");
        }

        var text = string.Join(" · ", parts);
        // The cleaning advice is appended only when the reading is flagged hot.
        return t.IsHot ? text + " — trop chaud : nettoyage de la poussière conseillé" : text;
    }

    /// <summary>
    /// For example, a 500 GB NVMe SSD holding Windows gives "466 Go · SSD NVMe · disque de
    /// Windows"; unknown media reads "Disque" and an unknown bus adds nothing.
    /// </summary>
    public static string DiskSubtitle(DiskDetails disk) =>
        $"{Size(disk.SizeBytes)} · "
        + (disk.Media switch { DiskMedia.Ssd => "SSD", DiskMedia.Hdd => "Disque dur", _ => "Disque" })
        + (disk.Bus switch { DiskBus.Nvme => " NVMe", DiskBus.Sata => " SATA", DiskBus.Usb => " USB", _ => "" })
        + (disk.IsSystemDisk ? " · disque de Windows" : "");

    public static IReadOnlyList<InfoItem> DiskMetrics(DiskDetails disk)
    {
        var items = new List<InfoItem>();

        // Without reliability data the disk gets an empty metric list, and callers print nothing
        // for it.
        if (disk.Reliability is not { } r)
        {
            return items;
        }

        if (r.TemperatureC is { } temp)
        {
            items.Add(new InfoItem("Température",
                r.TemperatureMaxC is { } max && max > temp
                    ? $"{temp} °C (maximum relevé {max} °C)"
                    : $"{temp} °C"));
        }

        if (r.WearPercent is { } wear)
        {
            // A spinning disk has no cells to wear out, so a wear figure there
            // would only mislead.
            if (disk.Media != DiskMedia.Hdd)
            {
                // The row shows LifeRemainingPercent next to the wear figure it accompanies.
                items.Add(new InfoItem("Santé restante", $"{r.LifeRemainingPercent} % (usure {wear} % de la durée de vie prévue)"));
            }
        }

        if (r.AvailableSparePercent is { } spare)
        {
            items.Add(new InfoItem("Réserve de secours", $"{spare} %"));
        }

        // Zero byte counters are skipped, as are missing ones.
        if (r.BytesWritten is { } written && written > 0)
        {
            items.Add(new InfoItem("Données écrites", Size(written)));
        }

        if (r.BytesRead is { } read && read > 0)
        {
            items.Add(new InfoItem("Données lues", Size(read)));
        }

        if (r.PowerOnHours is { } hours)
        {
            // Hours are easy to compare between drives but hard to FEEL:
            // 10 342 h means nothing until you know it is just over a year.
            items.Add(new InfoItem("Durée d'utilisation",
                $"{hours.ToString("N0", Fr)} h (≈ {(hours / 24.0 / 365.0).ToString("0.#", Fr)} an{(hours >= 24u * 365 * 2 ? "s" : "")} allumé)"));
        }

        if (r.StartStopCycles is { } cycles)
        {
            items.Add(new InfoItem("Mises en route", cycles.ToString("N0", Fr)));
        }

        // Sector counts are shown for every non-SSD disk, including unknown media. The row appears
        // if any of the three counters was read, and missing ones print as 0.
        if (disk.Media != DiskMedia.Ssd)
        {
            var sectors = r.ReallocatedSectors ?? r.PendingSectors ?? r.UncorrectableSectors;
            if (sectors is not null)
            {
                items.Add(new InfoItem("Secteurs défectueux",
                    $"{r.ReallocatedSectors ?? 0} réalloué(s), {r.PendingSectors ?? 0} instable(s), {r.UncorrectableSectors ?? 0} illisible(s)"));
            }
        }

        if (r.ReadErrorsUncorrected is not null || r.WriteErrorsUncorrected is not null)
        {
            // Read and write uncorrected errors are summed, with a missing side counted as 0; a
            // total of zero reads "Aucune".
            var errors = (r.ReadErrorsUncorrected ?? 0) + (r.WriteErrorsUncorrected ?? 0);
            items.Add(new InfoItem("Erreurs non corrigées", errors == 0 ? "Aucune" : errors.ToString("N0", Fr)));
        }

        return items;
    }

    public static string VolumeText(VolumeDetails volume) =>
        $"{volume.Letter}{(volume.Label.Length > 0 ? " « " + volume.Label + " »" : "")}"
        + $" — {Size(volume.FreeBytes)} libres sur {Size(volume.TotalBytes)}";

    public static string ToText(SystemInventory inventory)
    {
        var text = new StringBuilder();
        // The quoted 'à' is a literal inside the date pattern, giving for example "05/03/2024 à
        // 14:07".
        text.AppendLine($"ValteFen — Informations système du {inventory.CollectedAt.ToString("dd/MM/yyyy 'à' HH:mm", Fr)}");

        // Calls Sections so the copied text carries exactly the rows shown on screen.
        foreach (var section in Sections(inventory))
        {
            text.AppendLine().AppendLine($"[{section.Title}]");
            foreach (var item in section.Items)
            {
                text.AppendLine($"{item.Label} : {item.Value}");
            }
        }

        // Disks are not part of Sections and are appended only here, each followed by indented
        // metrics and volume lines.
        if (inventory.Disks.Count > 0)
        {
            text.AppendLine().AppendLine("[Disques]");
            foreach (var disk in inventory.Disks)
            {
                var verdict = disk.Assessment;
                // The verdict reasons follow a dash, separated by commas, only when there are any.
                text.AppendLine($"{disk.Model} ({DiskSubtitle(disk)}) : {verdict.Label}"
                    + (verdict.Reasons.Count > 0 ? " — " + string.Join(", ", verdict.Reasons) : ""));

                foreach (var metric in DiskMetrics(disk))
                {
                    text.AppendLine($"  {metric.Label} : {metric.Value}");
                }

                foreach (var volume in disk.Volumes)
                {
                    text.AppendLine("  " + VolumeText(volume));
                }
            }
        }

        return text.ToString();
    }

    // ================================================================

    private const double GiB = 1024.0 * 1024 * 1024;

    /// <summary>
    /// Chooses the unit from a binary size. At 1024 GiB or more it prints To with one decimal, at
    /// 100 GiB or more whole Go, at 1 GiB or more Go with one decimal, and below that whole Mo. So
    /// 1e12 bytes gives "931 Go", 2e12 gives "1,8 To", and 512 MiB gives "512 Mo".
    /// </summary>
    public static string Size(ulong bytes)
    {
        var gib = bytes / GiB;
        return gib >= 1024 ? (gib / 1024).ToString("0.#", Fr) + " To" : gib >= 100 ? gib.ToString("0", Fr) + " Go" : gib >= 1 ? gib.ToString("0.#", Fr) + " Go" : (bytes / 1024.0 / 1024).ToString("0", Fr) + " Mo";
    }

    /// <summary>
    /// Seconds are dropped: 1 day 5 hours gives "1 j 5 h", 3 hours 7 minutes gives "3 h 07 min",
    /// and 42 minutes gives "42 min".
    /// </summary>
    private static string Duration(TimeSpan span) =>
        span.TotalDays >= 1
            ? $"{(int)span.TotalDays} j {span.Hours} h"
            : span.TotalHours >= 1 ? $"{(int)span.TotalHours} h {span.Minutes:00} min"
            : $"{span.Minutes} min";

    /// <summary>
    /// An unknown Secure Boot state leaves just "UEFI" with no claim about it.
    /// </summary>
    private static string Firmware(WindowsDetails w) =>
        w.Firmware switch
        {
            FirmwareMode.Uefi => "UEFI" + (w.SecureBoot is { } s ? (s ? ", démarrage sécurisé activé" : ", démarrage sécurisé désactivé") : ""),
            FirmwareMode.Bios => "BIOS ancien mode (Legacy)",
            _ => "Inconnu",
        };

    /// <summary>
    /// Below 1024 KB whole kilobytes, above that megabytes with one decimal: 512 gives "512 Ko" and
    /// 1536 gives "1,5 Mo".
    /// </summary>
    private static string Cache(uint kb) =>
        kb < 1024 ? $"{kb} Ko" : (kb / 1024.0).ToString("0.#", Fr) + " Mo";

    private static string Module(MemoryModuleDetails module)
    {
        // Codes not listed map to null, and the module text then omits the type.
        var type = module.MemoryType switch
        {
            20 => "DDR",
            21 => "DDR2",
            24 => "DDR3",
            26 => "DDR4",
            27 => "LPDDR",
            28 => "LPDDR2",
            29 => "LPDDR3",
            30 => "LPDDR4",
            // SMBIOS "DDR5" (34) and "LPDDR5" (35).
            34 => "DDR5",
            35 => "LPDDR5",
            _ => null,
        };

        var parts = new List<string> { Size(module.CapacityBytes) };
        if (type is not null)
        {
            // The type joins the size in the first part, such as "16 Go DDR4", rather than
            // becoming a separate part.
            parts[0] += " " + type;
        }

        if (module.ConfiguredSpeedMhz > 0)
        {
            // A module sold as "6000 MHz" that the machine reads back as 4800 is
            // limited rather than faulty, so the gap is worth stating here.
            parts.Add(module.RatedSpeedMhz > module.ConfiguredSpeedMhz + 100
                ? $"{module.ConfiguredSpeedMhz} MHz (prévue pour {module.RatedSpeedMhz} MHz)"
                : $"{module.ConfiguredSpeedMhz} MHz");
        }

        // Trim keeps a lone manufacturer or part number from carrying a stray space, and an empty
        // result adds nothing.
        var made = $"{module.Manufacturer} {module.PartNumber}".Trim();
        if (made.Length > 0)
        {
            parts.Add(made);
        }

        return string.Join(" · ", parts);
    }

    private static string Gpu(GpuDetails gpu)
    {
        var parts = new List<string>();
        if (gpu.MemoryBytes is { } vram)
        {
            parts.Add(Size(vram) + " de mémoire vidéo");
        }

        if (gpu.DriverVersion.Length > 0)
        {
            parts.Add($"pilote {gpu.DriverVersion}"
                + (gpu.DriverDate is { } d ? " du " + d.ToString("dd/MM/yyyy", Fr) : ""));
        }

        if (gpu.Display is not null)
        {
            parts.Add(gpu.Display);
        }

        // An em dash stands in when the GPU has no memory, driver or display detail.
        return parts.Count == 0 ? "—" : string.Join(" · ", parts);
    }

    /// <summary>
    /// From 1 Gbit/s up, one decimal is shown (2.5e9 gives "2,5 Gbit/s"); below that, integer
    /// division truncates, so 866.7e6 gives "866 Mbit/s".
    /// </summary>
    private static string Speed(long bitsPerSecond) =>
        bitsPerSecond >= 1_000_000_000
            ? (bitsPerSecond / 1e9).ToString("0.#", Fr) + " Gbit/s"
            : $"{bitsPerSecond / 1_000_000} Mbit/s";
}
