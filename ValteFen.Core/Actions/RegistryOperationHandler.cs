using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValteFen.Core.Safety;
using Microsoft.Win32;

namespace ValteFen.Core.Actions;

/// <summary>
/// État d'une valeur de registre avant modification : existence de la clé et de la valeur,
/// type et données conservées en JSON pour être restaurées avec le même type que l'original.
/// </summary>
public sealed record RegistryValueState(
    [property: JsonPropertyName("keyExisted")] bool KeyExisted,
    [property: JsonPropertyName("exists")] bool Exists,
    [property: JsonPropertyName("kind")] RegistryValueKind? Kind,
    [property: JsonPropertyName("data")] JsonElement? Data)
{
    /// <summary>Même valeur technique (kind + data), avec normalisation DWORD/QWORD négatifs (cf. <see cref="RegistryData.Canonical"/>).</summary>
    public bool SameValueAs(RegistryValueKind kind, JsonElement data) =>
        Exists && Kind == kind && Data is JsonElement current
        && RegistryData.Canonical(current, kind) == RegistryData.Canonical(data, kind);
}

/// <summary>Conversions entre valeurs JSON et valeurs natives du registre.</summary>
public static class RegistryData
{
    public static object ToNative(RegistryValueKind kind, JsonElement data) => kind switch
    {
        // DWord (32-bit) accepté signé ou non signé, y compris 0xFFFFFFFF ; QWord (64-bit) idem sur 64 bits.
        RegistryValueKind.DWord => unchecked((int)(data.TryGetInt32(out int dword) ? (uint)dword : data.GetUInt32())),
        RegistryValueKind.QWord => unchecked((long)(data.TryGetInt64(out long qword) ? (ulong)qword : data.GetUInt64())),
        RegistryValueKind.String or RegistryValueKind.ExpandString => data.GetString() ?? "",
        RegistryValueKind.MultiString => data.EnumerateArray().Select(e => e.GetString() ?? "").ToArray(),
        RegistryValueKind.Binary => Convert.FromBase64String(data.GetString() ?? ""),
        _ => throw new NotSupportedException($"Type de valeur non pris en charge : {kind}"),
    };

    public static JsonElement FromNative(RegistryValueKind kind, object? value) => kind switch
    {
        RegistryValueKind.DWord => JsonSerializer.SerializeToElement(unchecked((uint)(int)value!)),
        RegistryValueKind.QWord => JsonSerializer.SerializeToElement(unchecked((ulong)(long)value!)),
        RegistryValueKind.String or RegistryValueKind.ExpandString => JsonSerializer.SerializeToElement((string)value!),
        RegistryValueKind.MultiString => JsonSerializer.SerializeToElement((string[])value!),
        RegistryValueKind.Binary => JsonSerializer.SerializeToElement(Convert.ToBase64String((byte[])value!)),
        _ => throw new NotSupportedException($"Type de valeur non pris en charge : {kind}"),
    };

    /// <summary>
    /// Forme canonique pour COMPARER deux valeurs : un DWORD/QWORD écrit en négatif (Int32/Int64)
    /// est ramené à sa forme non signée, sinon deux valeurs identiques seraient vues comme différentes.
    /// Ne sert qu'à la comparaison ; l'écriture/la sauvegarde gardent les valeurs natives du registre.
    /// </summary>
    public static string Canonical(JsonElement data, RegistryValueKind kind = RegistryValueKind.DWord)
    {
        if (data.ValueKind == JsonValueKind.Number)
        {
            // Outside a QWORD, Int32 is tried first, so -1 becomes "4294967295". A negative that
            // only fits Int64, or any negative QWORD, becomes its 64-bit unsigned form.
            if (kind != RegistryValueKind.QWord && data.TryGetInt32(out int i) && i < 0)
            {
                return unchecked((uint)i).ToString();
            }

            if (data.TryGetInt64(out long l) && l < 0)
            {
                return unchecked((ulong)l).ToString();
            }
        }

        // Strings compare by their decoded text (serialised again, so "\u00E7" matches "ç") and
        // arrays element by element, so spacing does not count. Other values and non-negative
        // numbers compare by their raw JSON text.
        return data.ValueKind switch
        {
            JsonValueKind.String => JsonSerializer.Serialize(data.GetString()),
            JsonValueKind.Array => "[" + string.Join(",", data.EnumerateArray().Select(e => Canonical(e, kind))) + "]",
            _ => data.GetRawText(),
        };
    }
}

/// <summary>
/// Écrit ou supprime une valeur de registre ; l'état capturé est un <see cref="RegistryValueState"/>,
/// qui dit aussi si la clé existait, pour la retirer à l'annulation si elle a été créée.
/// </summary>
public sealed class RegistryOperationHandler : IOperationHandler
{
    private readonly IRegistry _registry;

    public RegistryOperationHandler(IRegistry registry) => _registry = registry;

    public bool CanHandle(Operation operation) => operation is RegistrySetValue or RegistryDeleteValue;

    /// <summary>Only the value kinds RegistryData can convert are supported.</summary>
    public bool IsSupported(Operation operation) => operation switch
    {
        RegistrySetValue set => set.Kind is RegistryValueKind.DWord or RegistryValueKind.QWord
            or RegistryValueKind.String or RegistryValueKind.ExpandString
            or RegistryValueKind.MultiString or RegistryValueKind.Binary,
        RegistryDeleteValue => true,
        _ => false,
    };

    public JsonElement Capture(Operation operation)
        => JsonSerializer.SerializeToElement(_registry.Read(Target(operation)));

    public void Apply(Operation operation)
    {
        switch (operation)
        {
            case RegistrySetValue set:
                _registry.Write(set.Target, set.Kind, set.Value);
                break;
            case RegistryDeleteValue delete:
                _registry.DeleteValue(delete.Target);
                break;
            default:
                throw new NotSupportedException(operation.GetType().Name);
        }
    }

    /// <summary>
    /// A value that existed is written back with its own kind; one that did not is deleted, and a
    /// key the change created goes too when nothing else is left in it.
    /// </summary>
    public void Restore(Operation operation, JsonElement before)
    {
        var target = Target(operation);
        var state = JsonSerializer.Deserialize<RegistryValueState>(before)
            ?? throw new InvalidDataException("État illisible");
        if (state is { Exists: true, Kind: RegistryValueKind kind, Data: JsonElement data })
        {
            _registry.Write(target, kind, data);
            return;
        }

        _registry.DeleteValue(target);
        if (!state.KeyExisted)
            _registry.DeleteKeyIfEmpty(target);
    }

    public bool IsApplied(Operation operation) => operation switch
    {
        RegistrySetValue set => _registry.Read(set.Target).SameValueAs(set.Kind, set.Value),
        RegistryDeleteValue delete => !_registry.Read(delete.Target).Exists,
        _ => false,
    };

    private static RegistryLocation Target(Operation operation) => operation switch
    {
        RegistrySetValue set => set.Target,
        RegistryDeleteValue delete => delete.Target,
        _ => throw new NotSupportedException(operation.GetType().Name),
    };
}

/// <summary>
/// Accès au registre : HKLM en vue 64 bits, sinon la ruche de l'utilisateur de session.
/// </summary>
public sealed class WindowsRegistry : IRegistry
{
    /// <summary>
    /// HKLM is always opened in the 64-bit view, whatever the process bitness. Every other hive
    /// goes to the session user's hive.
    /// </summary>
    private static RegistryKey Base(RegistryHive hive, bool writable = false) => hive == RegistryHive.HKLM
        ? RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64)
        : SessionUser.Current.OpenRegistry(writable);

    public RegistryValueState Read(RegistryLocation location)
    {
        using RegistryKey hive = Base(location.Hive);
        using RegistryKey? key = hive.OpenSubKey(location.Key);
        if (key == null)
        {
            // KeyExisted false records that the key itself was absent. This differs from a missing
            // value in an existing key.
            return new(false, false, null, null);
        }

        // ExpandString data stays unexpanded, so writing it back keeps the %VAR% text rather than
        // the expanded path.
        object? value = key.GetValue(location.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (value == null)
        {
            return new(true, false, null, null);
        }

        RegistryValueKind kind = key.GetValueKind(location.Name);
        return new(true, true, kind, RegistryData.FromNative(kind, value));
    }

    public void Write(RegistryLocation location, RegistryValueKind kind, JsonElement data)
    {
        using RegistryKey hive = Base(location.Hive, true);
        using RegistryKey key = hive.CreateSubKey(location.Key, true)!;
        key.SetValue(location.Name, RegistryData.ToNative(kind, data), kind);
    }

    public void DeleteValue(RegistryLocation location)
    {
        using RegistryKey hive = Base(location.Hive, true);
        using RegistryKey? key = hive.OpenSubKey(location.Key, true);
        // A missing key or a missing value is a no-op, not an error.
        key?.DeleteValue(location.Name, false);
    }

    public void DeleteKeyIfEmpty(RegistryLocation location)
    {
        using var hive = Base(location.Hive, true);
        using var key = hive.OpenSubKey(location.Key);
        // Only a key with no values and no subkeys is removed. Anything else is left in place.
        if (key == null || key.ValueCount > 0 || key.SubKeyCount > 0)
        {
            return;
        }

        // The handle is closed before the key is deleted. DeleteSubKey with false does not throw
        // if the key is already gone.
        key.Dispose();
        hive.DeleteSubKey(location.Key, false);
    }
}
