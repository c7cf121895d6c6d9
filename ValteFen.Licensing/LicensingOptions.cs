namespace ValteFen.Licensing;

// Points de réglage du module de licence. Valeurs de production embarquées ici
// pour éviter tout oubli côté consommateur.
public sealed class LicensingOptions
{
    /// <summary>
    /// Clé publique Ed25519 brute (32 octets) encodée en base64, servant à
    /// vérifier les réponses signées par le serveur.
    /// PUBLIQUE : distribuée volontairement. La clé privée reste sur le serveur.
    /// </summary>
    public const string ProductionPublicKey = "B5Xd96V2VOeoFtUqlskMLH7QU7YeH7ud8N54vcMuf6I=";

    /// <summary>Endpoint public de l'API de licences.</summary>
    public const string ProductionApiBaseUrl = "https://api.licences.example/index.php/";

    /// <summary>URL de base des endpoints de licence (terminée par "/").</summary>
    public required Uri ApiBaseUrl { get; init; }

    /// <summary>
    /// Clé publique Ed25519 brute (32 octets) en base64 pour vérifier les enveloppes signées.
    /// </summary>
    public required string PublicKeyBase64 { get; init; }

    /// <summary>Configuration par défaut pour la production (URL de production + clé publique).</summary>
    public static LicensingOptions Create()
    {
        // The trailing slash on the base URL matters. When a relative endpoint is resolved against
        // a base without it, the last segment is replaced instead of appended to.
        // RevalidationInterval keeps its default of 6 hours.
        return new LicensingOptions
        {
            ApiBaseUrl = new Uri(ProductionApiBaseUrl),
            PublicKeyBase64 = ProductionPublicKey,
        };
    }

    /// <summary>Intervalle entre deux revalidations périodiques.</summary>
    public TimeSpan RevalidationInterval { get; init; } = TimeSpan.FromHours(6);
}
