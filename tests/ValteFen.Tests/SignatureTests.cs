using System.Text;
using System.Text.Json;
using ValteFen.Licensing;
using Xunit;

namespace ValteFen.Tests;

public sealed class SignatureTests
{
    // RFC 8032 §7.1, TEST 1 (empty message) and TEST 2 (one byte 0x72): public key, message, signature.
    public static TheoryData<string, string, string> Rfc8032 => new()
    {
        {
            "d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a",
            "",
            "e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b"
        },
        {
            "3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c",
            "72",
            "92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00"
        },
    };

    static byte[] Envelope(byte[] payload, byte[] sig) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        payload = Convert.ToBase64String(payload),
        sig = Convert.ToBase64String(sig),
    });

    [Theory]
    [MemberData(nameof(Rfc8032))]
    public void Envelope_accepts_the_RFC_8032_vectors_and_rejects_a_changed_byte(string publicKey, string message, string signature)
    {
        var key = Convert.ToBase64String(Convert.FromHexString(publicKey));
        var data = Convert.FromHexString(message);
        var sig = Convert.FromHexString(signature);
        var verifier = new SignedEnvelopeVerifier(key);

        Assert.Equal(data, verifier.Verify(Envelope(data, sig)));

        var changed = (byte[])sig.Clone();
        changed[10] ^= 0x01;
        Assert.Null(verifier.Verify(Envelope(data, changed)));
        Assert.False(Ed25519.Verify(key, [.. data, 0x00], sig));
    }

    [Theory]
    [InlineData("{\"payload\":\"AA==\"}")]
    [InlineData("{\"payload\":\"AA==\",\"sig\":5}")]
    [InlineData("{\"payload\":\"AA==\",\"sig\":\"pas du base64\"}")]
    [InlineData("{\"payload\":\"AA==\",\"sig\":\"AA==\"}")]
    [InlineData("pas du json")]
    public void Envelope_rejects_malformed_input_without_throwing(string envelope)
    {
        var verifier = new SignedEnvelopeVerifier(LicensingOptions.ProductionPublicKey);
        Assert.Null(verifier.Verify(Encoding.UTF8.GetBytes(envelope)));
    }

    [Fact]
    public void UpdateFeed_is_accepted_only_with_a_key_a_readable_signature_and_the_signed_bytes()
    {
        var seed = Enumerable.Range(100, 32).Select(i => (byte)i).ToArray();
        var key = Ed25519.PublicKeyFromSeed(seed);
        var feed = Encoding.UTF8.GetBytes("{\"version\":\"1.2.0\"}\n");
        var sig = Convert.ToBase64String(Ed25519.Sign(seed, feed));

        Assert.Null(UpdateFeedVerifier.Check(feed, sig + "\r\n", key));
        Assert.Equal("Mises à jour désactivées : clé de publication absente.", UpdateFeedVerifier.Check(feed, sig, " "));
        Assert.Equal("Mise à jour refusée : signature illisible.", UpdateFeedVerifier.Check(feed, "%%", key));
        feed[^1] = (byte)'\r';
        Assert.StartsWith("Mise à jour refusée : la liste des versions", UpdateFeedVerifier.Check(feed, sig, key));
    }
}
