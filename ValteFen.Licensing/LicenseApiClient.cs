namespace ValteFen.Licensing;

using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

/// <summary>
/// Résultat d'un appel de demande de clé. <see cref="Payload"/> est non nul SSI
/// <see cref="Error"/> vaut <see cref="LicenseCallError.None"/> (invariant tenu par tous les
/// chemins de sortie de <see cref="LicenseApiClient"/>).
/// </summary>
public sealed record LicenseCallResult(LicenseCallError Error, LicensePayload? Payload, TimeSpan Validity)
{
    /// <summary>
    /// A null Payload and zero validity keep the invariant that Payload is set only when Error is
    /// None.
    /// </summary>
    public static LicenseCallResult Failed(LicenseCallError error) => new(error, null, TimeSpan.Zero);
}

/// <summary>Résultat d'un appel catalogue ; <see cref="Tweaks"/> est le tableau brut du payload vérifié.</summary>
public sealed record CatalogResult(LicenseCallError Error, CatalogLevel Level, string Version, JsonElement Tweaks)
{
    /// <summary>
    /// FetchFullCatalogAsync also returns this with Error None. In that case Level is Public,
    /// Version is empty and Tweaks is an undefined element, so Error alone does not mean Tweaks is
    /// usable.
    /// </summary>
    public static CatalogResult Failed(LicenseCallError error) => new(error, CatalogLevel.Public, "", default);
}

/// <summary>
/// Client HTTP des endpoints catalogue/licence de l'API ; chaque réponse est une enveloppe
/// signée, vérifiée avant lecture.
/// </summary>
public sealed class LicenseApiClient
{
    // Défense en profondeur : aucune licence ne peut durer plus d'une semaine.
    static readonly TimeSpan MaxValidity = TimeSpan.FromDays(7);

    readonly HttpClient http;
    readonly LicensingOptions options;

    public LicenseApiClient(HttpClient http, LicensingOptions options)
    {
        this.http = http;
        this.options = options;
    }

    /// <summary>POST /v1/license : demande d'activation.</summary>
    public async Task<LicenseCallResult> CheckAsync(string canonicalKey, string hwid, string appVersion, CancellationToken ct = default)
    {
        // Each call gets a fresh nonce that the signed payload must echo. A response recorded from
        // an earlier call then fails IsBoundTo.
        var nonce = NewNonce();
        var (error, bytes) = await PostSignedAsync("v1/license", canonicalKey, hwid, nonce, appVersion, ct).ConfigureAwait(false);
        if (bytes is null)
        {
            return LicenseCallResult.Failed(error);
        }
        var payload = LicensePayload.TryParse(bytes);
        // The type must match the endpoint, so a validly signed release or catalog payload cannot
        // pass as an activation.
        if (payload is null || payload.Type != "license" || !IsBoundTo(payload, nonce, hwid, out var validity))
        {
            return LicenseCallResult.Failed(LicenseCallError.InvalidResponse);
        }
        return new LicenseCallResult(LicenseCallError.None, payload, validity);
    }

    /// <summary>POST /v1/license/release : libère le slot de cette machine.</summary>
    public async Task<LicenseCallResult> ReleaseAsync(string canonicalKey, string hwid, string appVersion, CancellationToken ct = default)
    {
        var nonce = NewNonce();
        var (error, bytes) = await PostSignedAsync("v1/license/release", canonicalKey, hwid, nonce, appVersion, ct).ConfigureAwait(false);
        if (bytes is null)
        {
            return LicenseCallResult.Failed(error);
        }
        var payload = LicensePayload.TryParse(bytes);
        if (payload is null || payload.Type != "release" || !IsBoundTo(payload, nonce, hwid, out var validity))
        {
            return LicenseCallResult.Failed(LicenseCallError.InvalidResponse);
        }
        return new LicenseCallResult(LicenseCallError.None, payload, validity);
    }

    /// <summary>POST /v1/catalog : catalogue complet, servi seulement si le statut du payload
    /// signé est ok.</summary>
    public async Task<CatalogResult> FetchFullCatalogAsync(string canonicalKey, string hwid, string appVersion, CancellationToken ct = default)
    {
        var nonce = NewNonce();
        var (error, bytes) = await PostSignedAsync("v1/catalog", canonicalKey, hwid, nonce, appVersion, ct).ConfigureAwait(false);
        if (bytes is null)
        {
            return CatalogResult.Failed(error);
        }
        var payload = LicensePayload.TryParse(bytes);
        if (payload is null || payload.Type != "catalog" || !IsBoundTo(payload, nonce, hwid, out _))
        {
            return CatalogResult.Failed(LicenseCallError.InvalidResponse);
        }
        // Statut autre que ok : pas de catalogue complet, sans erreur signalée.
        if (payload.ParsedStatus != LicenseServerStatus.Active)
        {
            // The status was not ok, so Error is None but the result carries no catalog.
            return CatalogResult.Failed(LicenseCallError.None);
        }
        // The same verified bytes are parsed again here. The type is checked again and level must
        // be "full".
        return ReadCatalog(bytes, expectedLevel: "full", CatalogLevel.Full);
    }

    /// <summary>GET /v1/catalog/public : catalogue public (aucune licence requise ; le corps est
    /// quand même une enveloppe signée, vérifiée).</summary>
    public async Task<CatalogResult> FetchPublicCatalogAsync(CancellationToken ct = default)
    {
        byte[] bytes;
        try
        {
            bytes = await http.GetByteArrayAsync(new Uri(options.ApiBaseUrl, "v1/catalog/public"), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is HttpRequestException || ex is TaskCanceledException) && !ct.IsCancellationRequested)
        {
            return CatalogResult.Failed(LicenseCallError.Network);
        }
        // Only the signature, type and level are checked. This GET sends no nonce or HWID for the
        // payload to echo.
        var body = Verify(bytes);
        return body is null
            ? CatalogResult.Failed(LicenseCallError.InvalidResponse)
            : ReadCatalog(body, expectedLevel: "public", CatalogLevel.Public);
    }

    /// <summary>tweaks[] + version d'un payload catalogue, dans le niveau attendu (level doit
    /// valoir <paramref name="expectedLevel"/>).</summary>
    static CatalogResult ReadCatalog(byte[] json, string expectedLevel, CatalogLevel level)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.GetProperty("type").GetString() != "catalog"
                || root.GetProperty("level").GetString() != expectedLevel
                || root.GetProperty("tweaks").ValueKind != JsonValueKind.Array)
            {
                return CatalogResult.Failed(LicenseCallError.InvalidResponse);
            }
            // Clone is required because the document is disposed when the using block ends, which
            // would invalidate the original element.
            return new CatalogResult(
                LicenseCallError.None,
                level,
                root.GetProperty("version").GetString() ?? "",
                root.GetProperty("tweaks").Clone());
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return CatalogResult.Failed(LicenseCallError.InvalidResponse);
        }
    }

    /// <summary>Version + anti-rejeu + liaison HWID (statut ok) + durée bornée.</summary>
    static bool IsBoundTo(LicensePayload payload, string nonce, string hwid, out TimeSpan validity)
    {
        // Timestamps are in seconds. For example, IssuedAt 1000 and ExpiresAt 605800 give 604800
        // s, exactly seven days, the largest span accepted. A negative span is rejected.
        validity = TimeSpan.FromSeconds(payload.ExpiresAt - payload.IssuedAt);
        return payload.Version == 1
               && payload.Nonce == nonce
               && (payload.ParsedStatus != LicenseServerStatus.Active || payload.Hwid == hwid)
               && validity >= TimeSpan.Zero
               && validity <= MaxValidity;
    }

    async Task<(LicenseCallError Error, byte[]? Body)> PostSignedAsync(string path, string key, string hwid, string nonce, string appVersion, CancellationToken ct)
    {
        // Without a configured key no response could be verified, so no request is sent.
        if (string.IsNullOrEmpty(options.PublicKeyBase64))
        {
            return (LicenseCallError.InvalidResponse, null);
        }
        byte[] bytes;
        try
        {
            using var response = await http.PostAsJsonAsync(
                new Uri(options.ApiBaseUrl, path),
                new { key, hwid, nonce, app_version = appVersion },
                ct).ConfigureAwait(false);
            bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is HttpRequestException || ex is TaskCanceledException) && !ct.IsCancellationRequested)
        {
            return (LicenseCallError.Network, null);
        }
        // Le statut HTTP n'est pas examiné : seul le corps signé fait foi.
        var body = Verify(bytes);
        return body is null ? (LicenseCallError.InvalidResponse, null) : (LicenseCallError.None, body);
    }

    /// <summary>
    /// A new verifier is built from the configured key on every call. A null result means the
    /// envelope was rejected.
    /// </summary>
    byte[]? Verify(byte[] body)
    {
        return !string.IsNullOrEmpty(options.PublicKeyBase64) ? new SignedEnvelopeVerifier(options.PublicKeyBase64).Verify(body) : null;
    }

    /// <summary>
    /// 16 random bytes give 32 lowercase hex characters.
    /// </summary>
    static string NewNonce() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
}
