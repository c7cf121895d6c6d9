using System.Windows.Media;
using ValteFen.Core.Startup;

namespace ValteFen.App.ViewModels;

/// <summary>Ligne d'un démarrage ordinaire, habillée pour l'écran.</summary>
public sealed class StartupRow
{
    /// <summary>
    /// No null check here: every property reads through Entry, so a null entry fails only when the
    /// screen first reads a property.
    /// </summary>
    public StartupRow(StartupEntry entry)
    {
        Entry = entry;
    }

    /// <summary>
    /// Properties are recomputed on every read, but the class raises no change notification, so a
    /// change to the entry shows only once the row is rebuilt.
    /// </summary>
    public StartupEntry Entry { get; }

    public string Name => Entry.DisplayName;

    /// <summary>Ce qu'elle fait, dit simplement (donnée du catalogue).</summary>
    public string Details => Entry.Details;

    /// <summary>Pourquoi ValteFen la classe ainsi.</summary>
    public string Reason => Entry.Reason;

    /// <summary>
    /// Also gates IsRecommendedToDisable: a Disable or Broken entry that is already disabled stays out
    /// of that group.
    /// </summary>
    public bool IsEnabled => Entry.Item.Enabled;

    /// <summary>S'applique-t-elle à tout le monde ou seulement à ce compte ?</summary>
    public string Scope => Entry.Item.Source switch
    {
        StartupSource.UserStartupFolder or StartupSource.UserRun => "Cet utilisateur",
        _ => "Tous les utilisateurs",
    };

    /// <summary>Le programme en arrière-plan reste accessible depuis les Détails.</summary>
    public string Command => Entry.Item.Command;

    /// <summary>Étiquette d'impact en français.</summary>
    public string VerdictLabel => Entry.Verdict switch
    {
        StartupVerdict.Disable => "Désactivable sans risque",
        StartupVerdict.Optional => "Selon votre usage",
        StartupVerdict.Keep => "À garder",
        StartupVerdict.Unknown => "À vérifier",
        StartupVerdict.Broken => "Entrée orpheline",
        _ => "À vérifier",
    };

    /// <summary>Couleur de l'étiquette (lecture statique → figée en gel).</summary>
    public Brush VerdictBrush => Entry.Verdict switch
    {
        StartupVerdict.Disable or StartupVerdict.Broken => Palette.Green,
        StartupVerdict.Optional => Palette.Blue,
        StartupVerdict.Keep => Palette.Grey,
        _ => Palette.Orange,
    };

    /// <summary>
    /// Vrai pour le groupe « Désactivables sans risque » : actif et jugé
    /// désactivable tel quel, ou entrée orpheline (lance un programme
    /// désormais absent — son signalement explique lui-même ce qui la rend
    /// sûre). Pilote la repliure en tête de liste par défaut.
    /// </summary>
    public bool IsRecommendedToDisable =>
        IsEnabled && Entry.Verdict is StartupVerdict.Disable or StartupVerdict.Broken;
}
