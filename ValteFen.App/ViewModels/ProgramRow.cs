/*
 * Presents an installed program for display. It derives a details line, an uninstall permission,
 * and the unwanted-software label, reason and brush from the wrapped InstalledProgram.
 */
using ValteFen.App.Services;
using ValteFen.Core.Software;
using ValteFen.Licensing;

namespace ValteFen.App.ViewModels;

/// <summary>Programme installé, prêt à afficher.</summary>
public sealed record ProgramRow(InstalledProgram Program)
{
    public string Name => Program.Name;
    /// <summary>
    /// Null or blank parts are dropped before joining. For example, a program with a publisher and
    /// a positive size but no version or date shows only those two parts.
    /// </summary>
    public string Details => string.Join(" · ",
        new[]
        {
            Program.Publisher,
            Program.Version is { Length: > 0 } v ? $"version {v}" : null,
            Program.InstallDate is { } d ? $"installé le {d:dd/MM/yyyy}" : null,
            Program.SizeBytes > 0 ? Bytes.Format(Program.SizeBytes) : null
        }.Where(s => !string.IsNullOrWhiteSpace(s)));
    public string? KeepReason => Program.KeepReason;
    /// <summary>
    /// Any keep reason blocks uninstalling.
    /// </summary>
    public bool CanUninstall => KeepReason is null;
    /// <summary>
    /// Read once when the row is built, unlike the neighbouring properties, which read Program on
    /// each access.
    /// </summary>
    public UnwantedMatch? Unwanted { get; } = Program.Unwanted;
    public string? UnwantedLabel => Unwanted?.Label;
    public string? UnwantedReason => Unwanted?.Reason;

    /// <summary>Rouge pour un logiciel indésirable grave, orange pour une simple
    /// suggestion de désinstallation.</summary>
    public System.Windows.Media.Brush UnwantedBrush =>
        Unwanted?.IsSerious is true ? Palette.Red : Palette.Orange;
}
