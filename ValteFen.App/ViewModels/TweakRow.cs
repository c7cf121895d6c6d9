/*
 * Wraps one tweak definition with its detected state for display, deriving status text, colour,
 * restart hint, and whether it may be selected. A row starts selected only when it is selectable
 * and marked recommended. Every change to IsSelected calls the callback supplied by the owner, so
 * the owner can react to the selection.
 */
using System.Windows.Media;
using ValteFen.Core.Actions;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ValteFen.App.ViewModels;

public sealed partial class TweakRow : ObservableObject
{
    private readonly Action _selectionChanged;

    public TweakRow(
        TweakDefinition tweak,
        TweakState? state,
        bool supported,
        bool changedByApp,
        Action selectionChanged)
    {
        Tweak = tweak;
        // A null state becomes the default TweakState; HasState keeps the distinction, which is
        // why IsApplied, CanSelect and StateText check it first.
        State = state.GetValueOrDefault();
        HasState = state.HasValue;
        IsSupported = supported;
        ChangedByApp = changedByApp;
        _selectionChanged = selectionChanged;

        // The callback must already be stored: setting true here goes through the generated setter
        // and fires OnIsSelectedChanged during construction.
        IsSelected = CanSelect && tweak.Recommended;
    }

    public bool HasState { get; }

    public bool IsSupported { get; }

    public TweakDefinition Tweak { get; }

    public TweakState State { get; }

    public bool ChangedByApp { get; }

    public string Title => Tweak.Title;

    public string Description => Tweak.Description;

    public string Category => Tweak.Category ?? "Autres réglages";

    public string? Note => Tweak.Note;

    public bool IsApplied => HasState && State == TweakState.Applied;

    public bool CanUndo => ChangedByApp;

    /// <summary>
    /// Unknown state, unsupported on this PC, or already applied all make the row unselectable.
    /// </summary>
    public bool CanSelect => HasState && IsSupported && State != TweakState.Applied;

    public string? RecommendationText => Tweak.Badge;

    /// <summary>
    /// An unsupported tweak still shows its state if the app changed it; for example, supported and
    /// Applied but not changed by the app gives "Déjà en place".
    /// </summary>
    public string StateText => (IsSupported || ChangedByApp)
        ? State switch
        {
            _ when !HasState => "État inconnu",
            TweakState.Applied => ChangedByApp ? "Appliqué" : "Déjà en place",
            TweakState.Partial => "Partiellement appliqué",
            _ => "Non appliqué"
        }
        : "Non disponible sur ce PC";

    public Brush StateBrush => State switch
    {
        TweakState.Applied => Palette.Green,
        TweakState.Partial => Palette.Orange,
        _ => Palette.Grey
    };

    public string? RestartText => Tweak.Restart switch
    {
        RestartRequirement.Explorer => "Visible après redémarrage de l'Explorateur",
        RestartRequirement.SignOut => "Visible après déconnexion",
        RestartRequirement.Reboot => "Visible après redémarrage",
        _ => null
    };

    [ObservableProperty]
    private bool isSelected;

    partial void OnIsSelectedChanged(bool value) => _selectionChanged();
}
