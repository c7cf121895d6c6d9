/*
 * Covers the maintenance planner's decision to run, its choice of tweaks to reapply and of new
 * problems, and the care summary text. Everything runs against a fixed Now, so day counts and the
 * dates in the messages are exact. The reapply test applies real hosts tweaks through the action
 * rig, then rewrites the hosts text to undo them, and lets TweaksToReapply consult the engine's
 * history and current state.
 */
using ValteFen.Core.Actions;
using ValteFen.Core.Diagnostics;
using ValteFen.Core.Maintenance;
using ValteFen.Core.Reports;
using ValteFen.Core.Settings;
using Xunit;

namespace ValteFen.Tests;

public sealed class MaintenanceTests
{
    /// <summary>
    /// The dates shown in the summary (03/05, 10/05) are read from this clock at UTC+2.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 5, 6, 14, 0, 0, TimeSpan.FromHours(2));

    [Theory]
    [InlineData(5, null, 10, false, false)]   // ValteFen started 5 minutes ago
    [InlineData(30, 3, 10, false, false)]     // not due before 7 days
    [InlineData(30, null, 10, false, true)]   // never run: due at once, PC idle
    [InlineData(30, 8, 1, false, false)]      // one day late and the user is busy
    [InlineData(30, 10, 0, false, true)]      // three days late: activity no longer matters
    [InlineData(30, 12, 10, true, false)]     // on battery, only five days late
    [InlineData(30, 15, 0, true, true)]       // on battery, eight days late
    public void Runs_when_due_idle_and_on_mains_unless_long_overdue(
        int uptimeMinutes, int? lastRunDaysAgo, int idleMinutes, bool onBattery, bool expected)
    {
        DateTimeOffset? lastRun = lastRunDaysAgo is { } days ? Now.AddDays(-days) : null;

        // With a 7-day interval, 10 days ago means 3 days late. The rows put the point where
        // activity stops mattering between 1 and 3 days late, and the point where battery stops
        // mattering between 5 and 8 days late.
        Assert.Equal(expected, MaintenancePlanner.ShouldRun(Now, lastRun, 7,
            TimeSpan.FromMinutes(uptimeMinutes), TimeSpan.FromMinutes(idleMinutes), onBattery));
    }

    [Fact]
    public void Care_summary_tells_the_last_and_next_run_and_the_space_freed()
    {
        var settings = new AppSettings
        {
            MaintenanceEnabled = true,
            LastMaintenance = new DateTimeOffset(2026, 5, 3, 3, 0, 0, TimeSpan.FromHours(2)),
            LastMaintenanceSummary = "Nettoyage fait, 2 optimisations remises en place.",
        };
        // The tweak entry frees no bytes, and the other two free 1 GiB each, for 2 Go in total.
        // The freed text is dated from the first entry that freed bytes, 21/04, not from the
        // earlier tweak entry.
        var activity = new List<ActivityEntry>
        {
            new(new DateTimeOffset(2026, 4, 20, 10, 0, 0, TimeSpan.FromHours(2)), ActivityCategory.Tweaks, "Optimisations"),
            new(new DateTimeOffset(2026, 4, 21, 10, 0, 0, TimeSpan.FromHours(2)), ActivityCategory.Cleanup, "Nettoyage", null, 1L << 30),
            new(new DateTimeOffset(2026, 5, 3, 3, 0, 0, TimeSpan.FromHours(2)), ActivityCategory.Maintenance, "Maintenance", null, 1L << 30),
        };

        var care = CareSummary.Build(settings, activity, Now);
        // With maintenance off and no activity, there is no freed text.
        var off = CareSummary.Build(settings with { MaintenanceEnabled = false }, [], Now);

        Assert.True(care.Enabled);
        Assert.Equal("Entretien automatique activé (chaque semaine)", care.Title);
        // The next run is the last run on 03/05 plus 7 days, which gives 10/05. The stored summary
        // is lowercased at its start after the colon.
        Assert.Equal("Dernière maintenance le 03/05 : nettoyage fait, 2 optimisations remises en place. Prochaine vers le 10/05.", care.Text);
        Assert.Equal("2 Go libérés par ValteFen sur ce PC depuis le 21/04/2026.", care.FreedText);
        Assert.False(off.Enabled);
        Assert.Null(off.FreedText);
        // Five days later is 11/05, past the 10/05 due date, so the text switches to "Prochaine
        // dès que".
        Assert.Contains("Prochaine dès que", CareSummary.Build(settings, [], Now.AddDays(5)).Text);
    }

    [Fact]
    public async Task Reapplies_only_the_app_tweaks_no_longer_in_place()
    {
        using var rig = new ActionRig();
        var undone = ActionRig.Tweak("telemetry", new HostsEntryOperation("0.0.0.0 a.example", true));
        var kept = ActionRig.Tweak("ads", new HostsEntryOperation("0.0.0.0 b.example", true));
        var startup = ActionRig.Tweak("startup.UserRun.Helper", new HostsEntryOperation("0.0.0.0 c.example", true));
        var never = ActionRig.Tweak("never", new HostsEntryOperation("0.0.0.0 d.example", true));
        // Only three tweaks are applied and recorded; "never" stays out of the history.
        await rig.Engine.ApplyAsync("Optimisations", [undone, kept, startup], RestorePointPolicy.None);
        // A Windows update puts the hosts file back, keeping only one line.
        rig.Hosts.Text = "0.0.0.0 b.example\r\n";

        var again = MaintenancePlanner.TweaksToReapply(rig.Engine.History(), [undone, kept, startup, never],
            rig.Engine.GetState, rig.Engine.IsSupported);

        // ads is still in the hosts text. The "startup." tweak is skipped even though its line is
        // gone, and "never" was never applied, so only telemetry comes back.
        Assert.Equal(["telemetry"], again.Select(t => t.Id));
    }

    [Fact]
    public void New_problems_are_the_important_ones_not_yet_reported_most_severe_first()
    {
        Finding F(string id, Severity severity) => new(id, FindingCategory.System, severity, id, "");
        var problems = new[] { F("a", Severity.Warning), F("b", Severity.Info), F("c", Severity.Critical), F("d", Severity.Critical) };

        // d was already reported and b is only Info, so c (Critical) comes out ahead of a
        // (Warning).
        Assert.Equal(["c", "a"], MaintenancePlanner.NewProblems(problems, ["d"]).Select(p => p.Id));
    }
}
