using Xunit;
using PdfSharp.Fonts;
using ValteFen.Core.Diagnostics;
using ValteFen.Core.Reports;

namespace ValteFen.Tests;

public sealed class ReportsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("valtefen-reports-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private static readonly Finding DiskFull = new("disk.full", FindingCategory.Storage, Severity.Critical, "Disque presque plein", "C: est plein", "Libérez de l'espace");
    private static readonly Finding NoBackup = new("backup.none", FindingCategory.System, Severity.Warning, "Aucune sauvegarde", "Rien", null);

    private static DiagnosticReport Report(DateTimeOffset at, ulong freeGb, int startupItems, params Finding[] findings) => new(
        at,
        new MachineSnapshot
        {
            Os = new OsInfo("Windows 11 Famille", "24H2", 26100),
            SystemDrive = new DriveSpace("C:", 100UL << 30, freeGb << 30),
            EnabledStartupItems = startupItems,
            TotalMemoryBytes = 8UL << 30,
            MemoryLoadPercent = 60,
        },
        findings,
        DiagnosticReport.ComputeScore(findings));

    [Fact]
    public async Task Baseline_is_saved_once_and_activity_is_read_back_since_its_date()
    {
        var store = new InterventionStore(Path.Combine(_folder, "etat-de-depart.json"));
        var log = new ActivityLog(Path.Combine(_folder, "activite.json"));
        var changes = 0;
        store.Changed += (_, _) => changes++;

        log.Append(ActivityCategory.Cleanup, "Avant l'état de départ");
        await Task.Delay(20);
        var first = Report(DateTimeOffset.Now, 20, 12, DiskFull);
        await Task.Delay(20);
        store.EnsureBaseline(first);
        store.EnsureBaseline(Report(DateTimeOffset.Now, 40, 5));
        log.Append(ActivityCategory.Cleanup, "Nettoyage", "Fichiers temporaires", 3L << 30);
        log.Append(ActivityCategory.Startup, "Programmes au démarrage désactivés");

        var baseline = store.LoadBaseline()!;
        Assert.Equal(1, changes);
        Assert.Equal(first.CreatedAt, baseline.Date);
        Assert.Equal(first.Score, baseline.Score);
        Assert.Equal(20UL << 30, baseline.SystemDriveFreeBytes);
        Assert.Equal("disk.full", Assert.Single(baseline.Problems).Id);

        var since = log.ReadSince(baseline.Date);
        Assert.Equal(["Nettoyage", "Programmes au démarrage désactivés"], since.Select(e => e.Title));
        Assert.Equal(3L << 30, since[0].BytesFreed);
        Assert.Equal(3, log.ReadSince(DateTimeOffset.MinValue).Count);
    }

    [Fact]
    public void Before_after_pdf_compares_the_two_snapshots()
    {
        GlobalFontSettings.FontResolver ??= new DejaVuFonts();
        var before = HealthSnapshot.From(Report(DateTimeOffset.Now.AddDays(-1), 20, 12, DiskFull, NoBackup));
        var after = HealthSnapshot.From(Report(DateTimeOffset.Now, 40, 5, NoBackup));
        var activities = new List<ActivityEntry> { new(DateTimeOffset.Now, ActivityCategory.Cleanup, "Nettoyage", null, 20L << 30) };

        var report = InterventionReportBuilder.Build(before, after, activities, null, DateTimeOffset.Now);
        var path = Path.Combine(_folder, "rapport.pdf");
        File.WriteAllBytes(path, PdfReportWriter.Render(report, null));

        var rows = report.Comparison.ToDictionary(r => r.Label);
        Assert.Equal(Trend.Better, rows["Score de santé"].Trend);
        Assert.Equal(Trend.Better, rows["Espace libre sur C:"].Trend);
        Assert.Equal(("12", "5", Trend.Better), (rows["Programmes au démarrage"].Before, rows["Programmes au démarrage"].After, rows["Programmes au démarrage"].Trend));
        Assert.Equal(Trend.Same, rows["Mémoire utilisée"].Trend);
        Assert.Equal(Trend.Better, rows["Points à améliorer"].Trend);
        Assert.Equal("disk.full", Assert.Single(report.Fixed).Id);
        Assert.Equal(20L << 30, report.BytesFreed);
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 4));
    }

    /// <summary>DejaVu in place of the Windows fonts the writer looks for.</summary>
    private sealed class DejaVuFonts : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
            new("DejaVuSans" + (isBold, isItalic) switch
            {
                (true, true) => "-BoldOblique",
                (true, false) => "-Bold",
                (false, true) => "-Oblique",
                _ => "",
            });

        public byte[]? GetFont(string faceName) =>
            File.ReadAllBytes(Path.Combine("/usr/share/fonts/truetype/dejavu", faceName + ".ttf"));
    }
}
