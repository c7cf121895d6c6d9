using System.Security.Cryptography;
using System.Text;

namespace ValteFen.Licensing;

// Persistance locale de la clé de licence (DPAPI LocalMachine).
//
// Le fichier ne contient qu'une clé CONFIRMÉE par le serveur (status "active") :
// ce module ne stocke pas l'enveloppe entière.
public sealed class LicenseStore
{
    // Changer cette valeur rend illisibles les clés déjà stockées (la clé doit
    // alors être ressaisie).
    private static readonly byte[] Entropy = "RALLAFEN-store-v1"u8.ToArray();

    private readonly string _filePath;

    public LicenseStore(string filePath) => _filePath = filePath;

    /// <summary>
    /// Emplacement de production : %ProgramData%\ValteFen\licence.dat.
    /// /!\ "C:\ProgramData" n'est PAS un chemin stable : on passe toujours par
    /// l'API, jamais par le lecteur système en dur.
    /// </summary>
    public static LicenseStore Default() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "ValteFen",
        "licence.dat"));

    public string Load()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return null;
            }

            var data = File.ReadAllBytes(_filePath);
            // LocalMachine scope lets any account on this PC decrypt the file. On another machine
            // Unprotect throws CryptographicException, which is caught below and treated as no
            // licence.
            var plaintext = ProtectedData.Unprotect(data, Entropy, DataProtectionScope.LocalMachine);
            // Re-normalising turns a stored value that no longer matches the key format into null,
            // so the PC falls back to the free version.
            return LicenseKey.Normalize(Encoding.ASCII.GetString(plaintext));
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
        {
            return null; // illisible (autre machine, corruption, droits) : licence absente
        }
    }

    /// <summary>Stocke une clé déjà normalisée (pas de re-normalisation ici).</summary>
    public void Save(string canonicalKey)
    {
        // Creates the folder on first save; this does nothing if it already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        var data = ProtectedData.Protect(
            Encoding.ASCII.GetBytes(canonicalKey),
            Entropy,
            DataProtectionScope.LocalMachine);
        // Replaces any previous key entirely. Unlike in Load, exceptions here reach the caller.
        File.WriteAllBytes(_filePath, data);
    }

    public void Delete()
    {
        // A missing file is not an error, so deleting twice does no harm.
        if (File.Exists(_filePath))
        {
            File.Delete(_filePath);
        }
    }
}
