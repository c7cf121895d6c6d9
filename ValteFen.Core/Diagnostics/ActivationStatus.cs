using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ValteFen.Core.Diagnostics;

/// <summary>Activation Windows - État de l'activation d'un poste.</summary>
/// <param name="State">L'état de l'activation.</param>
/// <param name="KmsServer">Le serveur KMS déclaré, quand l'activation est en volume.</param>
public sealed record ActivationStatus(ActivationState State, string? KmsServer)
{
    /// <summary>Etiquette francaise de l'activation.</summary>
    public string Label => State switch
    {
        ActivationState.Activated => KmsServer is null ? "Activé"
            : $"Activé par un serveur d'entreprise (KMS : {KmsServer})",
        ActivationState.NotActivated => "Non activé",
        ActivationState.Tampered => "Licence altérée",
        _ => "Inconnu",
    };
}

/// <summary>
/// Lecture de l'activation Windows, sans privilège élevé.
/// <para>
/// <c>SLIsGenuineLocal</c> (<c>slwga.dll</c>) répond immédiatement, sans
/// connexion Internet.
/// </para>
/// <para>
/// Le serveur KMS est lu dans le registre.
/// </para>
/// </summary>
public static class ActivationReader
{
    /// <summary>L'application Windows elle-même, clé de la table SoftwareLicensingProduct.</summary>
    private static readonly Guid WindowsAppId = new("55c92734-d682-4d71-983e-d6ec3f16059f");

    // Renvoie un HRESULT : 0 en cas de succès.
    [DllImport("slwga.dll", ExactSpelling = true)]
    private static extern int SLIsGenuineLocal(ref Guid appId, out uint genuineState,
                                            nint uiOptions);

    /// <summary>Lit l'activation courante. Jamais d'exception : l'inconnu est un état.</summary>
    public static ActivationStatus Read()
    {
        // A static readonly field cannot be passed by ref, hence the local copy.
        var id = WindowsAppId;
        ActivationState state;
        try
        {
            // Any nonzero HRESULT ignores raw and yields Unknown.
            state = SLIsGenuineLocal(ref id, out var raw, 0) == 0
                ? Decode(raw) : ActivationState.Unknown;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            state = ActivationState.Unknown; // slwga absente : SKU très allégé
        }
        // The KMS server is read whatever the state; Label shows it only when the state is
        // Activated.
        return new(state, ReadKmsServer());
    }

    // GenuineState : 0 activé, 1 non activé, 2 licence altérée, le reste inconnu.
    internal static ActivationState Decode(uint genuineState) => genuineState switch
    {
        0 => ActivationState.Activated,
        1 => ActivationState.NotActivated,
        2 => ActivationState.Tampered,
        _ => ActivationState.Unknown,
    };

    /// <summary>
    /// Le serveur KMS déclaré dans le registre, <see langword="null"/> s'il n'y
    /// en a pas ou si la clé est illisible.
    /// </summary>
    private static string? ReadKmsServer()
    {
        try
        {
            // The 64-bit view keeps a 32-bit process from being redirected to WOW6432Node, where
            // this value would not be found.
            using var view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = view.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SoftwareProtectionPlatform");
            // A missing key or a non-string value gives null through the as cast.
            var raw = key?.GetValue("KeyManagementServiceName") as string;
            // An empty value is treated as no server, so Label shows plain activation.
            return raw is { Length: > 0 } ? raw.Trim() : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
            or UnauthorizedAccessException or IOException) { return null; }
    }
}
