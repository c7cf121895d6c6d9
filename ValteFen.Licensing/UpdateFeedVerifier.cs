using System.Text.Json;

namespace ValteFen.Licensing;

/// <summary>
/// Vérification signée du flux de mises à jour : signature Ed25519 détachée
/// (base64) portant sur les octets EXACTS du flux, contrôlée AVANT toute
/// désérialisation.
/// </summary>
public static class UpdateFeedVerifier
{
    /// <summary>
    /// Vérifie la signature du flux. Renvoie null si la signature est valide,
    /// sinon la raison du refus (diagnostic à afficher à l'utilisateur).
    /// </summary>
    public static string? Check(byte[] feed, string signatureBase64, string publicKeyBase64)
    {
        // A blank key rejects every feed instead of skipping verification.
        if (string.IsNullOrWhiteSpace(publicKeyBase64))
        {
            // Obligatoire : pas de confiance aveugle au réseau.
            return "Mises à jour désactivées : clé de publication absente.";
        }

        byte[] signature;
        try
        {
            // Trim tolerates surrounding whitespace, such as a trailing newline in a signature
            // file.
            signature = Convert.FromBase64String(signatureBase64.Trim());
        }
        catch (FormatException)
        {
            return "Mise à jour refusée : signature illisible.";
        }

        // The feed is checked as received. Any byte change, line endings included, fails
        // verification.
        return Ed25519.Verify(publicKeyBase64, feed, signature)
            ? null
            : "Mise à jour refusée : la liste des versions n'est pas signée par Welberex Welnovex.";
    }
}
