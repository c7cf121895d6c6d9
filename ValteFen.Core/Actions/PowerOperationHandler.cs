using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValteFen.Core.Actions;

/// <summary>
/// État brut sauvegardé : on mémorise le GUID du plan actif et la valeur secteur
/// avant modification, pour pouvoir la réécrire.
/// </summary>
public sealed record PowerSettingState(
    [property: JsonPropertyName("scheme")] Guid Scheme,
    [property: JsonPropertyName("ac")] uint AcValue);

/// <summary>
/// Gère à la fois :
///  - le choix du plan d'alimentation (PowerSchemeOperation),
///  - les réglages avancés GUID/GUID/index (PowerSettingOperation).
/// </summary>
public sealed class PowerOperationHandler : IOperationHandler
{
    private readonly IPowerApi _power;

    public PowerOperationHandler(IPowerApi power)
    {
        _power = power;
    }

    public bool CanHandle(Operation operation) =>
        operation is PowerSchemeOperation || operation is PowerSettingOperation;

    /// <summary>
    /// A scheme must exist on this PC; a setting must be readable in the active scheme, as Capture
    /// requires.
    /// </summary>
    public bool IsSupported(Operation operation) => operation switch
    {
        PowerSchemeOperation scheme => _power.SchemeExists(scheme.Scheme),
        PowerSettingOperation setting => _power.ReadAcValue(_power.GetActiveScheme(), setting.Subgroup, setting.Setting) != null,
        _ => false,
    };

    /// <summary>
    /// Records the currently active scheme. For a setting, it also records that scheme's AC index.
    /// A setting missing from the active scheme throws here, so no state is stored that Restore
    /// could not write back.
    /// </summary>
    public JsonElement Capture(Operation operation)
    {
        Guid active = _power.GetActiveScheme();

        switch (operation)
        {
            case PowerSchemeOperation:
                // Only the previously active scheme is stored. Restore reactivates it.
                return JsonSerializer.SerializeToElement(new PowerSchemeState(active));

            case PowerSettingOperation setting:
                uint? value = _power.ReadAcValue(active, setting.Subgroup, setting.Setting);
                if (value == null)
                {
                    throw new InvalidOperationException("Réglage d'alimentation absent sur ce PC");
                }
                return JsonSerializer.SerializeToElement(new PowerSettingState(active, value.Value));

            default:
                throw new NotSupportedException(operation.GetType().Name);
        }
    }

    public void Apply(Operation operation)
    {
        switch (operation)
        {
            case PowerSchemeOperation scheme:
                if (!_power.SchemeExists(scheme.Scheme))
                {
                    throw new InvalidOperationException("Ce plan d'alimentation n'existe pas sur ce PC.");
                }
                _power.SetActiveScheme(scheme.Scheme);
                break;

            case PowerSettingOperation setting:
                // Le réglage est écrit dans le plan actif courant, puis ce plan est réactivé
                // pour que la nouvelle valeur prenne effet.
                Guid active = _power.GetActiveScheme();
                // The write goes to the active scheme only. Other plans keep their value.
                _power.WriteAcValue(active, setting.Subgroup, setting.Setting, setting.AcValue);
                _power.SetActiveScheme(active);
                break;

            default:
                throw new NotSupportedException(operation.GetType().Name);
        }
    }

    public void Restore(Operation operation, JsonElement before)
    {
        switch (operation)
        {
            case PowerSchemeOperation:
                PowerSchemeState scheme = JsonSerializer.Deserialize<PowerSchemeState>(before)
                    ?? throw new InvalidDataException("État illisible");
                _power.SetActiveScheme(scheme.Scheme);
                break;

            case PowerSettingOperation setting:
                PowerSettingState state = JsonSerializer.Deserialize<PowerSettingState>(before)
                    ?? throw new InvalidDataException("État illisible");
                // Writes into the scheme captured before the change, which is the one Apply wrote
                // into, even if another scheme is active now. Reactivation happens only when that
                // scheme is still active.
                _power.WriteAcValue(state.Scheme, setting.Subgroup, setting.Setting, state.AcValue);
                // Si le plan d'origine est toujours actif, on le réactive pour appliquer la valeur.
                if (_power.GetActiveScheme() == state.Scheme)
                {
                    _power.SetActiveScheme(state.Scheme);
                }
                break;

            default:
                throw new NotSupportedException(operation.GetType().Name);
        }
    }

    public bool IsApplied(Operation operation)
    {
        switch (operation)
        {
            case PowerSchemeOperation scheme:
                return _power.GetActiveScheme() == scheme.Scheme;

            case PowerSettingOperation setting:
                uint? value = _power.ReadAcValue(_power.GetActiveScheme(), setting.Subgroup, setting.Setting);
                // A missing setting reads as null, and null never equals the target. A missing
                // setting therefore counts as not applied.
                return value == setting.AcValue;

            default:
                // Unlike the other methods, an unknown operation reports false instead of
                // throwing.
                return false;
        }
    }
}
