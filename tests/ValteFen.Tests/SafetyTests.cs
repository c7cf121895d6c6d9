using ValteFen.Core.Safety;
using Xunit;

namespace ValteFen.Tests;

public sealed class SafetyTests
{
    [Theory]
    [InlineData(new[] { "--wait-for", "12" }, 12)]
    [InlineData(new[] { "--tray", "--WAIT-FOR", "7", "--wait-for", "9" }, 7)]
    [InlineData(new[] { "--wait-for" }, null)]
    [InlineData(new[] { "--wait-for", "moi" }, null)]
    public void Previous_instance_is_the_pid_after_the_first_flag(string[] arguments, int? pid)
        => Assert.Equal(pid, RelaunchArguments.PreviousInstance(arguments));

    [Fact]
    public void Forwarded_arguments_lose_every_wait_pair()
        => Assert.Equal(["--tray", "x"], RelaunchArguments.Forwarded(["--wait-for", "1", "--tray", "--Wait-For", "moi", "x"]));

    [Theory]
    [InlineData("simple", "simple")]
    [InlineData("", "\"\"")]
    [InlineData(@"C:\mon dossier\", "\"C:\\mon dossier\\\\\"")]
    [InlineData("a\\\"b", "\"a\\\\\\\"b\"")]
    [InlineData(@"C:\sans\espace\", @"C:\sans\espace\")]
    public void Command_line_quotes_as_CreateProcess_reads_it(string argument, string expected)
        => Assert.Equal(expected, RelaunchArguments.ToCommandLine([argument]));
}
