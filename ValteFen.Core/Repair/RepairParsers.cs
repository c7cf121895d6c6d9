using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ValteFen.Core.Repair;

/// <summary>
/// Reads repair tools' own words back into intents – the repair-side counterpart of
/// <c>ToolParsers</c>.
/// </summary>
public static partial class RepairParsers
{
    // -- SFC ---------------------------------------------------------------

    // WHY these are regex-free and literal: the markers come out of a console respelled for
    // the system language, and a pattern wired to one spelling is exactly what would let a
    // French machine report "verdict unknown" forever while actually sitting healthy.

    /// <summary>What an SFC run found, as one verdict per run.</summary>
    public static SfcVerdict Sfc(string output)
    {
        // Curly apostrophes become straight and NULs are dropped so the literal French markers
        // still match; lowercasing makes every check case-blind.
        string text = output
            .Replace('’', '\'')
            .Replace("\0", "")
            .ToLowerInvariant();

        // Checks run from worst verdict to best, so output carrying both a failure and a success
        // marker is never read as healthy.
        if (text.Contains("could not perform") || text.Contains("n'a pas pu effectuer"))
        {
            return SfcVerdict.CouldNotRun;
        }

        if (text.Contains("unable to fix") || text.Contains("n'a pas pu réparer"))
        {
            return SfcVerdict.NotRepaired;
        }

        if (text.Contains("successfully repaired")
            || (text.Contains("corrompus") && text.Contains("réparé")))
        {
            return SfcVerdict.Repaired;
        }

        if (text.Contains("did not find any integrity violations")
            || text.Contains("aucune violation"))
        {
            return SfcVerdict.NoViolation;
        }

        return SfcVerdict.Unknown;
    }

    // -- Shared readers -----------------------------------------------------

    /// <summary>
    /// A percentage out of a line of tool output, or null.
    /// </summary>
    /// <remarks>
    /// Prefers the number written next to a percent sign over any number – a DISM line reads
    /// "[=====    ] 48.2%", and taking the first number anywhere would read the progress
    /// bar's empty cells. Clamped because output is external text: a 100.1 is not something
    /// the bar should chase.
    /// </remarks>
    public static double? Percent(string line)
    {
        Match match = PercentPattern().Match(line);
        // A French decimal comma becomes a point for the invariant parse: "48,2 %" gives 48.2, and
        // "250%" clamps to 100.
        return match.Success
            && double.TryParse(match.Groups[1].Value.Replace(',', '.'),
               NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            ? Math.Clamp(value, 0, 100)
            : null;
    }

    /// <summary>
    /// Up to three digits before the sign; "pour cent" covers French output.
    /// </summary>
    [GeneratedRegex(@"(\d{1,3}(?:[.,]\d+)?)\s*(?:%|percent|pour\s*cent)", RegexOptions.IgnoreCase)]
    private static partial Regex PercentPattern();
}
