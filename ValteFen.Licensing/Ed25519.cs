namespace ValteFen.Licensing;

using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

/// <summary>
/// Primitives Ed25519 (RFC 8032, déterministe) : dérivation de clé publique, signature et
/// vérification, adossées aux classes managées de BouncyCastle.
/// </summary>
public static class Ed25519
{
    /// <summary>
    /// Sign expects a 32-byte seed. The same seed and data always yield the same 64-byte signature.
    /// </summary>
    public const int SeedSize = 32;
    public const int SignatureSize = 64;

    /// <summary>Clé publique base64 associée à une seed Ed25519 (32 octets).</summary>
    public static string PublicKeyFromSeed(byte[] seed)
    {
        var privateKey = new Ed25519PrivateKeyParameters(seed);
        return Convert.ToBase64String(privateKey.GeneratePublicKey().GetEncoded());
    }

    /// <summary>Signe <paramref name="data"/> avec la seed Ed25519 (32 octets), déterministe.</summary>
    public static byte[] Sign(byte[] seed, byte[] data)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(seed));
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    /// <summary>
    /// Bad base64 and a key or signature of the wrong length return false rather than throwing.
    /// </summary>
    public static bool Verify(string publicKeyBase64, byte[] data, byte[] signature)
    {
        try
        {
            var pub = Convert.FromBase64String(publicKeyBase64);
            // Sizes are checked before the key reaches BouncyCastle, so a short or long input
            // gives false instead of an exception.
            if (pub.Length != Ed25519PublicKeyParameters.KeySize || signature.Length != SignatureSize)
            {
                return false;
            }
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(pub));
            verifier.BlockUpdate(data, 0, data.Length);
            return verifier.VerifySignature(signature);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
