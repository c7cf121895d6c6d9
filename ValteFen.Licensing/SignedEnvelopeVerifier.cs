using System.Security.Cryptography;
using System.Text.Json;

namespace ValteFen.Licensing;

// Vérification CÔTÉ POSTE du format d'enveloppe signé serveur :
//   { "payload": "<base64 du JSON du payload>", "sig": "<base64 de la signature Ed25519>" }
// La signature porte sur les OCTETS EXACTS du payload, base64-decodés : le JSON
// n'est jamais re-sérialisé pour signature, il est posé tel quel (piège de
// canonicalisation évité).
public sealed class SignedEnvelopeVerifier
{
    private readonly string _publicKeyBase64;

    /// <param name="publicKeyBase64">Clé publique Ed25519 brute (32 octets) encodée en base64.</param>
    public SignedEnvelopeVerifier(string publicKeyBase64)
    {
        // Input that is not valid base64 throws FormatException here, before the length check.
        var der = Convert.FromBase64String(publicKeyBase64);
        // Clé Ed25519 brute : exactement 32 octets
        if (der.Length != Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters.KeySize)
        {
            throw new ArgumentException("Clé publique Ed25519 invalide", nameof(publicKeyBase64));
        }

        // Kept in base64 form because Ed25519.Verify takes the key as this string.
        _publicKeyBase64 = publicKeyBase64;

        // keyid = 16 premiers caractères hex (minuscules) de l'empreinte
        // SHA-256 de la clé : stable tant que la clé ne tourne pas.
        KeyId = Convert.ToHexStringLower(SHA256.HashData(der))[..16];
    }

    /// <summary>
    /// 16 hex characters are the first 8 bytes of the SHA-256 digest.
    /// </summary>
    public string KeyId { get; }

    /// <summary>
    /// Vérifie l'enveloppe signée et retourne les octets EXACTS du payload
    /// (désérialisables ensuite via LicensePayload.TryParse) si la signature
    /// Ed25519 est valide.
    /// Retourne null si l'enveloppe est malformée (JSON invalide / champs
    /// manquants ou non textuels / base64 invalide) OU si la signature est
    /// invalide. L'appelant (couche licence) reste en "non licencié" dans
    /// tous les cas de null.
    /// </summary>
    public byte[]? Verify(ReadOnlySpan<byte> envelopeJson)
    {
        string? payloadB64;
        string? sigB64;

        try
        {
            using var doc = JsonDocument.Parse(envelopeJson.ToArray());
            // GetProperty throws KeyNotFoundException when the field is absent, and GetString
            // throws InvalidOperationException for non-string values. A JSON null yields null and
            // is handled just below.
            payloadB64 = doc.RootElement.GetProperty("payload").GetString();
            sigB64 = doc.RootElement.GetProperty("sig").GetString();
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null; // JSON malformé, propriété absente ou non-chaîne
        }

        if (payloadB64 is null || sigB64 is null)
        {
            return null;
        }

        byte[] payload;
        byte[] sig;
        try
        {
            // The payload bytes returned are exactly the ones verified; they are never re-encoded
            // in between.
            payload = Convert.FromBase64String(payloadB64);
            sig = Convert.FromBase64String(sigB64);
        }
        catch (FormatException)
        {
            return null; // base64 invalide
        }

        // Only the signature is checked here. Status, hwid, nonce and expiry are left to the
        // callers.
        return Ed25519.Verify(_publicKeyBase64, payload, sig)
            ? payload
            : null;
    }
}
