using System.Text.Json.Serialization;

namespace ValteFen.Licensing;

// Payload du jeton de licence ValteFen.
// Les valeurs de "type" (individual, workshop...) et de "status" sont des chaînes
// libres venant du serveur : pas d'enum côté poste, pour qu'une valeur future
// ne casse jamais la désérialisation (inconnue = traitée comme non-valide).
public sealed record LicensePayload(
    [property: JsonPropertyName("v")] int Version,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("nonce")] string Nonce,
    [property: JsonPropertyName("hwid")] string Hwid,
    [property: JsonPropertyName("iat")] long IssuedAt,
    [property: JsonPropertyName("exp")] long ExpiresAt)
{
    /// <summary>
    /// Matching is ordinal and case-sensitive. "Active" or " active" maps to Unknown, which Apply
    /// treats as a confirmed denial.
    /// </summary>
    public LicenseServerStatus ParsedStatus => Status switch
    {
        "active" => LicenseServerStatus.Active,
        "invalid_key" => LicenseServerStatus.InvalidKey,
        "revoked" => LicenseServerStatus.Revoked,
        "hwid_mismatch" => LicenseServerStatus.HwidMismatch,
        "rate_limited" => LicenseServerStatus.RateLimited,
        "bad_request" => LicenseServerStatus.BadRequest,
        "released" => LicenseServerStatus.Released,
        "transfer_limit" => LicenseServerStatus.TransferLimit,
        _ => LicenseServerStatus.Unknown,
    };

    /// <summary>
    /// JSON du payload (octets EXACTS signés, désérialisés). Renvoie null si
    /// les octets ne sont pas un payload valide ; ne lève jamais.
    /// </summary>
    internal static LicensePayload? TryParse(byte[] json)
    {
        try
        {
            // A JSON null literal returns null without throwing, the same outcome as malformed
            // input. Absent fields are not rejected; they bind to default values.
            return System.Text.Json.JsonSerializer.Deserialize<LicensePayload>(json);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
