using System.Windows.Media;
using ValteFen.Core.Startup;

namespace ValteFen.App.ViewModels;

/// <summary>
/// Ligne d'un élément du mode Expert, déjà habillée pour l'écran.
///
/// Conçue pour la liaison dans le XAML : aucune logique métier ici, que des
/// propriétés en lecture seule.
/// </summary>
public sealed class ExpertRow
{
    /// <summary>
    /// A Broken verdict has no arm of its own here, so it falls to the defaults: label "À
    /// vérifier" and an orange brush, unlike StartupRow.
    /// </summary>
    public ExpertRow(ExpertStartupItem item)
    {
        Item = item;
    }

    /// <summary>L'élément sous-jacent, pour les actions (undo, désactivation).</summary>
    public ExpertStartupItem Item { get; }

    public string Name => Item.DisplayName;

    /// <summary>Déclencheur lisible ; les services s'annoncent comme tels.</summary>
    public string Details => Item.Kind == ExpertItemKind.Service
        ? $"Service Windows · {Item.When}"
        : Item.When;

    /// <summary>Le programme exact que Windows va lancer.</summary>
    public string Executable => Item.Executable;

    /// <summary>Pourquoi ValteFen le classe ainsi.</summary>
    public string Reason => Item.Reason;

    /// <summary>
    /// Read from Item on each access; with no change notification, the screen shows a toggle only
    /// when the row is rebuilt.
    /// </summary>
    public bool IsEnabled => Item.Enabled;

    /// <summary>Étiquette d'impact en français.</summary>
    public string VerdictLabel => Item.Verdict switch
    {
        StartupVerdict.Disable => "Désactivable sans risque",
        StartupVerdict.Optional => "Selon votre usage",
        StartupVerdict.Keep => "À garder",
        StartupVerdict.Unknown => "À vérifier",
        _ => "À vérifier",
    };

    /// <summary>
    /// Couleur de l'étiquette. C'est une lecture statique : un pinceau figé
    /// comparé par valeur, pas par référence (voir <see cref="Palette"/>).
    /// </summary>
    public Brush VerdictBrush => Item.Verdict switch
    {
        StartupVerdict.Disable => Palette.Green,
        StartupVerdict.Optional => Palette.Blue,
        StartupVerdict.Keep => Palette.Grey,
        _ => Palette.Orange,
    };
}
