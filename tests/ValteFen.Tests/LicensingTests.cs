/*
 * Tests the licence client and manager against an in-process HttpMessageHandler that either throws
 * or answers with an Ed25519-signed envelope made from the test seed. Both Client and Manager are
 * given the public key derived from that seed, so a payload signed with any other seed fails
 * verification. The activation theory swaps the payload's nonce placeholder for the nonce read
 * from the real request body, so the binding checks run on genuine round trips. LicenseManager
 * persists to a file in the temporary folder, and each refusal test checks that the file is never
 * created.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using ValteFen.Licensing;
using ValteFen.Licensing.Hardware;
using Xunit;

namespace ValteFen.Tests;

// The server stand-in only ever refuses: every payload it signs carries a refusal status, and no
// test reaches LicenseState.Active. The base address is 127.0.0.1 and the handler answers in place.
public sealed class LicensingTests : IDisposable
{
    // Test-only signing seed; its public key is configured in place of the production key.
    static readonly byte[] Seed = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
    static readonly string Hwid = new('a', 64);
    /// <summary>
    /// Built from a fixed random part, so it passes the format and checksum checks; the
    /// normalisation test strips its prefix and dashes to recover the body.
    /// </summary>
    static readonly string WellFormedKey = LicenseKey.FromRandomPart("23456789ABCDEFGHJK");
    const string InvalidAnswer = "Réponse du serveur invalide";

    readonly string _dir = Directory.CreateTempSubdirectory("lic-").FullName;
    string StorePath => Path.Combine(_dir, "licence.dat");

    public void Dispose() => Directory.Delete(_dir, true);

    sealed class Server(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Counts requests, so tests can prove that a malformed key or a missing stored key never
        /// reaches the network.
        /// </summary>
        public int Calls;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Calls++;
            // A delegate that throws makes the send itself fail, which is how an unreachable
            // server is simulated.
            return answer(request);
        }
    }

    static HttpResponseMessage Envelope(string payloadJson, byte[]? seed = null)
    {
        var payload = Encoding.UTF8.GetBytes(payloadJson);
        // The signature covers the exact UTF-8 payload bytes; both payload and sig travel as
        // base64 fields of a JSON object.
        var sig = Ed25519.Sign(seed ?? Seed, payload);
        return new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(JsonSerializer.Serialize(new
            {
                payload = Convert.ToBase64String(payload),
                sig = Convert.ToBase64String(sig),
            })),
        };
    }

    static async Task<string> NonceOf(HttpRequestMessage request)
        => (await request.Content!.ReadFromJsonAsync<JsonElement>()).GetProperty("nonce").GetString()!;

    static LicenseApiClient Client(Server server) => new(new HttpClient(server), new LicensingOptions
    {
        ApiBaseUrl = new Uri("http://127.0.0.1/"),
        PublicKeyBase64 = Ed25519.PublicKeyFromSeed(Seed),
    });

    /// <summary>
    /// The hardware id delegate always returns the same 64-character id with one source, and
    /// "1.0.0" is passed through as the app version.
    /// </summary>
    LicenseManager Manager(Server server) => new(
        Client(server),
        new LicenseStore(StorePath),
        new LicensingOptions { ApiBaseUrl = new Uri("http://127.0.0.1/"), PublicKeyBase64 = Ed25519.PublicKeyFromSeed(Seed) },
        () => new HardwareId(Hwid, ["uuid"]),
        "1.0.0");

    [Fact]
    public async Task Start_without_stored_key_ends_free_and_raises_StateChanged()
    {
        // The server throws if it is ever reached; Calls staying at 0 proves the start made no
        // request.
        var server = new Server(_ => throw new InvalidOperationException("aucun appel attendu"));
        using var manager = Manager(server);
        var raised = 0;
        manager.StateChanged += (_, _) => raised++;

        await manager.StartAsync();

        Assert.Equal(LicenseState.Free, manager.State);
        Assert.False(manager.IsLicensed);
        Assert.Null(manager.StoredKey);
        // StateChanged fires exactly once, when the state settles at Free.
        Assert.Equal(1, raised);
        Assert.Equal(0, server.Calls);
    }

    [Fact]
    public async Task Activate_refuses_a_malformed_key_without_a_call_and_a_key_the_server_cannot_confirm()
    {
        var server = new Server(_ => throw new HttpRequestException("connexion refusée"));
        using var manager = Manager(server);

        // Refused by the local key check, before any request is made.
        var malformed = await manager.ActivateAsync("RALLAFEN-12345");
        Assert.False(malformed.Success);
        Assert.StartsWith("Clé mal saisie", malformed.Message);
        Assert.Equal(0, server.Calls);

        // A well-formed key makes one call. The thrown HttpRequestException becomes the connection
        // message, and nothing is stored.
        var unreachable = await manager.ActivateAsync(WellFormedKey);
        Assert.False(unreachable.Success);
        Assert.Equal("Impossible de joindre le serveur de licences. Vérifiez la connexion Internet.", unreachable.Message);
        Assert.Equal(1, server.Calls);
        Assert.False(manager.IsLicensed);
        Assert.False(File.Exists(StorePath));
    }

    [Fact]
    public async Task Release_without_stored_key_is_refused()
    {
        var server = new Server(_ => throw new InvalidOperationException("aucun appel attendu"));
        using var manager = Manager(server);

        var result = await manager.ReleaseAsync();

        Assert.False(result.Success);
        Assert.Equal("Aucune licence sur ce PC.", result.Message);
        Assert.Equal(0, server.Calls);
    }

    [Fact]
    public async Task Catalog_answers_whose_signature_does_not_verify_are_rejected()
    {
        // The signing seed differs from the configured key's, so both catalogue calls fail
        // verification even though the payload is well formed.
        var otherSeed = Enumerable.Repeat((byte)7, 32).ToArray();
        var server = new Server(_ => Task.FromResult(Envelope(
            """{"v":1,"type":"catalog","status":"revoked","level":"public","version":"1","tweaks":[]}""", otherSeed)));
        var client = Client(server);

        var full = await client.FetchFullCatalogAsync(WellFormedKey, Hwid, "1.0.0");
        var pub = await client.FetchPublicCatalogAsync();

        Assert.Equal(CatalogResult.Failed(LicenseCallError.InvalidResponse), full);
        Assert.Equal(CatalogResult.Failed(LicenseCallError.InvalidResponse), pub);
        Assert.Equal(2, server.Calls);
    }

    [Theory]
    [InlineData("public", LicenseCallError.None)]
    [InlineData("full", LicenseCallError.InvalidResponse)]
    public async Task Public_catalog_is_read_only_at_its_own_level(string level, LicenseCallError expected)
    {
        var client = Client(new Server(_ => Task.FromResult(Envelope(
            $$"""{"type":"catalog","level":"{{level}}","version":"2026.1","tweaks":[{"id":"t1"}]}"""))));

        var result = await client.FetchPublicCatalogAsync();

        Assert.Equal(expected, result.Error);
        if (expected == LicenseCallError.None)
        {
            Assert.Equal("2026.1", result.Version);
            Assert.Equal(1, result.Tweaks.GetArrayLength());
        }
    }

    // Signed refusals go through the real verify → parse → binding path; {n} is the request's
    // nonce. A null expectation means the answer must be rejected as invalid.
    [Theory]
    [InlineData("""{"v":1,"type":"license","status":"revoked","nonce":"{n}","iat":10,"exp":10}""", LicenseServerStatus.Revoked)]
    [InlineData("""{"v":1,"type":"license","status":"rate_limited","nonce":"{n}","iat":10,"exp":604810}""", LicenseServerStatus.RateLimited)]
    [InlineData("""{"v":1,"type":"license","status":"Revoked","nonce":"{n}","iat":10,"exp":10}""", LicenseServerStatus.Unknown)]
    [InlineData("""{"v":1,"type":"license","status":"revoked","nonce":"rejoué","iat":10,"exp":10}""", null)]
    [InlineData("""{"v":2,"type":"license","status":"revoked","nonce":"{n}","iat":10,"exp":10}""", null)]
    [InlineData("""{"v":1,"type":"release","status":"revoked","nonce":"{n}","iat":10,"exp":10}""", null)]
    [InlineData("""{"v":1,"type":"license","status":"revoked","nonce":"{n}","iat":10,"exp":604811}""", null)]
    [InlineData("""{"v":1,"type":"license","status":"revoked","nonce":"{n}","iat":10,"exp":9}""", null)]
    [InlineData("null", null)]
    [InlineData("[1]", null)]
    public async Task Activation_answer_must_be_bound_to_the_request(string payload, LicenseServerStatus? denial)
    {
        // The rows set the rules. Status names match case-sensitively, so "Revoked" becomes
        // Unknown. The nonce must echo the request's, v must be 1, and type must be license. exp
        // may not precede iat (9 < 10 fails) and may reach 604800 seconds after it (604810 passes,
        // 604811 fails). A JSON null and an array are rejected outright.
        var server = new Server(async request => Envelope(payload.Replace("{n}", await NonceOf(request))));
        using var manager = Manager(server);

        var result = await manager.ActivateAsync(WellFormedKey);

        Assert.False(result.Success);
        if (denial is null)
        {
            Assert.StartsWith(InvalidAnswer, result.Message);
        }
        else
        {
            // A validly signed refusal yields exactly the DescribeDenial message for its status.
            Assert.Equal(LicenseManager.DescribeDenial(denial), result.Message);
        }
        Assert.False(manager.IsLicensed);
        Assert.False(File.Exists(StorePath));
    }

    /// <summary>
    /// BadRequest and a null status share the generic "could not be verified" message.
    /// </summary>
    [Theory]
    [InlineData(LicenseServerStatus.InvalidKey, "n'existe pas")]
    [InlineData(LicenseServerStatus.Revoked, "désactivée")]
    [InlineData(LicenseServerStatus.HwidMismatch, "autre PC")]
    [InlineData(LicenseServerStatus.TransferLimit, "3 fois")]
    [InlineData(LicenseServerStatus.RateLimited, "Trop de tentatives")]
    [InlineData(LicenseServerStatus.BadRequest, "n'a pas pu être vérifiée")]
    [InlineData(null, "n'a pas pu être vérifiée")]
    public void DescribeDenial_gives_the_message_of_each_refusal(LicenseServerStatus? status, string fragment)
        => Assert.Contains(fragment, LicenseManager.DescribeDenial(status));

    [Fact]
    public void LicenseKey_normalises_typing_and_checks_the_checksum()
    {
        // Keeps only the body characters of the key, dropping the prefix and every dash.
        var body = WellFormedKey["RALLAFEN-".Length..].Replace("-", "");

        // Normalising trims, uppercases and accepts a space after the prefix.
        Assert.Equal(WellFormedKey, LicenseKey.Normalize($"  rallafen {body.ToLowerInvariant()} "));
        // An underscore after the prefix and dots between four-character groups also normalise to
        // the dashed form.
        Assert.Equal(WellFormedKey, LicenseKey.Normalize("RALLAFEN_" + string.Join('.', body.Chunk(4).Select(c => new string(c)))));
        // A changed random character, swapped checksum characters, no prefix, a letter outside the
        // alphabet, and an input past the length cap are all refused.
        Assert.Null(LicenseKey.Normalize(WellFormedKey.Replace("23456", "33456")));
        Assert.Null(LicenseKey.Normalize("RALLAFEN" + body[..18] + body[19] + body[18]));
        Assert.Null(LicenseKey.Normalize(body));
        Assert.Null(LicenseKey.Normalize(WellFormedKey.Replace('2', 'O')));
        Assert.Null(LicenseKey.Normalize(WellFormedKey + new string('-', 40)));
    }
}
