/*
 * Checks when automatic memory optimization fires, from license, the auto switch, the 15 %
 * threshold and time since the last run, and that the top consumers read from live processes come
 * one per program, largest first.
 */
using ValteFen.Core.Memory;
using ValteFen.Core.Settings;
using Xunit;

namespace ValteFen.Tests;

public class MemoryTests
{
    private const ulong GiB = 1UL << 30;

    /// <summary>
    /// The rows with minutes show that a run 10 minutes ago allows another while one 9 minutes ago
    /// blocks it; an unlicensed copy or disabled auto mode never triggers.
    /// </summary>
    [Theory]
    // 1.5 of 20 GiB available is 7.5 %, under the 15 % threshold.
    [InlineData(true, true, 1.5, null, true)]
    [InlineData(true, true, 1.5, 10, true)]
    [InlineData(true, true, 1.5, 9, false)]
    [InlineData(false, true, 1.5, null, false)]
    [InlineData(true, false, 1.5, null, false)]
    // Exactly 15 % available does not trigger: the test is strictly below.
    [InlineData(true, true, 3.0, null, false)]
    public void Automatic_optimization_decision(bool licensed, bool autoEnabled, double availableGiB, int? minutesSinceLast, bool expected)
    {
        var now = new DateTimeOffset(2026, 5, 4, 12, 0, 0, TimeSpan.Zero);
        var stats = new MemoryStats(20 * GiB, (ulong)(availableGiB * GiB), 90, null, null);
        var settings = new AppSettings { RamAutoEnabled = autoEnabled, RamThresholdPercent = 15 };

        // A null minutes value means no earlier run; otherwise the last run is placed that many
        // minutes before now.
        Assert.Equal(expected, MemoryMonitor.ShouldAutoOptimize(stats, settings, licensed,
            minutesSinceLast is { } m ? now.AddMinutes(-m) : null, now));
    }

    [Fact]
    public void Largest_consumers_are_grouped_by_program_largest_first()
    {
        var top = new MemoryOptimizer().TopProcesses(3);

        Assert.InRange(top.Count, 1, 3);
        Assert.Equal(top.OrderByDescending(p => p.WorkingSetBytes).Select(p => p.Name), top.Select(p => p.Name));
        // Names are compared ignoring case, so processes of one program must have been merged into
        // a single entry.
        Assert.Equal(top.Count, top.Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count());
        Assert.All(top, p => Assert.True(p.WorkingSetBytes > 0));
    }
}
