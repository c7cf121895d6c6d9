/*
 * Builds and checks license keys shaped as the prefix followed by four dash-separated groups of
 * five characters, where the 20-character body is 18 random alphabet characters and then a
 * 2-character checksum taken from SHA-256. Generate and FromRandomPart produce that canonical
 * form, Normalize maps user input back to it or returns null, and Hash gives a lowercase hex
 * digest of the canonical string.
 */
using System.Security.Cryptography;
using System.Text;

namespace ValteFen.Licensing;

/// <summary>
/// Format d'affichage et checksum des clés de licence.
/// </summary>
public static class LicenseKey
{
    public const string Prefix = "RALLAFEN";
    public const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    const int RandomLength = 18;
    /// <summary>
    /// The body is the 18 random characters plus the 2 checksum characters.
    /// </summary>
    const int BodyLength = 20;

    /// <summary>Nouvelle clé aléatoire.</summary>
    public static string Generate()
    {
        Span<char> chars = stackalloc char[RandomLength];
        for (var i = 0; i < RandomLength; i++)
        {
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        }
        return FromRandomPart(new string(chars));
    }

    /// <summary>Format canonique affiché depuis les 18 caractères aléatoires.</summary>
    public static string FromRandomPart(string random)
    {
        // Characters outside the 32-symbol alphabet would produce keys that Normalize later
        // rejects.
        if (random.Length != RandomLength || !random.All(Alphabet.Contains))
        {
            throw new ArgumentException("Partie aléatoire invalide", nameof(random));
        }
        return Format(random + Checksum(random));
    }

    /// <summary>Normalise une saisie (casse, préfixe, séparateurs autres) et vérifie le
    /// format + checksum ; null si invalide.</summary>
    public static string? Normalize(string? input)
    {
        if (input is null || input.Length > 64)
        {
            return null;
        }
        var sb = new StringBuilder(24);
        foreach (var ch in input.ToUpperInvariant())
        {
            if (ch is (>= 'A' and <= 'Z') or (>= '0' and <= '9'))
            {
                sb.Append(ch);
            }
        }
        // Dashes, spaces and other symbols were dropped above, so only the 8 prefix letters plus
        // 20 body characters may remain.
        if (sb.Length != Prefix.Length + BodyLength || !sb.ToString().StartsWith(Prefix, StringComparison.Ordinal))
        {
            return null;
        }
        var body = sb.ToString(Prefix.Length, BodyLength);
        if (!body.All(Alphabet.Contains))
        {
            return null;
        }
        var random = body[..RandomLength];
        // The checksum is recomputed from the first 18 characters and compared in fixed time; a
        // match yields the regrouped canonical key.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Checksum(random)),
            Encoding.ASCII.GetBytes(body[RandomLength..])) ? Format(body) : null;
    }

    /// <summary>Empreinte SHA-256 hexadécimale de la clé canonique.</summary>
    public static string Hash(string canonicalKey)
    {
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.ASCII.GetBytes(canonicalKey)));
    }

    static string Checksum(string random)
    {
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes($"{Prefix}-{random}"));
        // Les 10 bits de poids fort de hash[0] * 256 + hash[1].
        var value = (hash[0] << 2) | (hash[1] >> 6);
        // The value ranges from 0 to 1023, so its high and low 5 bits each index the 32-character
        // alphabet; hash bytes 0xFF and 0xC0 give 1023, which becomes "ZZ".
        return $"{Alphabet[value >> 5]}{Alphabet[value & 31]}";
    }

    static string Format(string body)
    {
        return $"{Prefix}-{body[..5]}-{body.Substring(5, 5)}-{body.Substring(10, 5)}-{body.Substring(15, 5)}";
    }
}

public sealed record ActivationResult(bool Success, string Message);
