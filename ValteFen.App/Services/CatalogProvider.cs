using System.Text.Json;
using ValteFen.Core.Actions;
using ValteFen.Licensing;

namespace ValteFen.App.Services;

/// <summary>The server catalogue the App runs: the free basic set when there is
/// no key, the full signed set once licensing validates one. Fetched from the
/// server on every refresh.</summary>
public sealed class CatalogProvider : ITweakSource
{
    /// <summary>
    /// Serialises refreshes so a licence-triggered reload and a manual one cannot interleave and
    /// mix one load's Tweaks with another's Level or Error.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Current definitions; empty when the catalogue is not loaded.</summary>
    public IReadOnlyList<TweakDefinition> Tweaks { get; private set; } = [];

    /// <summary>Raised when the load finishes.</summary>
    public event EventHandler? Changed;

    /// <summary>Which set was loaded; null while empty.</summary>
    public CatalogLevel? Level { get; private set; }

    /// <summary>Why the catalogue could not be loaded — what a page shows instead of nothing. Only set together with an empty list.</summary>
    public string? Error { get; private set; }

    /// <summary>True once the full signed catalogue — not the free set — was loaded.</summary>
    public bool IsFullCatalog => Level == CatalogLevel.Full;

    public CatalogProvider(LicenseApiClient api, LicenseManager license)
    {
        _api = api;
        _license = license;
        // Refetches only when the licence change moves the wanted level. The handler does not
        // await; subscribers learn the outcome through Changed.
        license.StateChanged += (_, _) => { if (Level != DesiredLevel) _ = RefreshAsync(); };
    }

    private CatalogLevel DesiredLevel => _license.IsLicensed ? CatalogLevel.Full : CatalogLevel.Public;
    private readonly LicenseApiClient _api;
    private readonly LicenseManager _license;

    /// <summary>
    /// Fetches the catalogue matching the current state — public when there is
    /// no key, otherwise the full set signed for this key — falling back to the
    /// public one when the full set could not be fetched.
    /// </summary>
    public async Task RefreshAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // With no key this starts as a failure whose Error is None. It relies on its Tweaks
            // not being an array, so the next check still fetches the public set.
            var result = CatalogResult.Failed(LicenseCallError.None);
            if (_license.IsLicensed && _license.StoredKey is { } key)
                result = await _api.FetchFullCatalogAsync(key, _license.HardwareId.Hash, AppInfo.Version).ConfigureAwait(false);

            // A call can succeed and still return no array, so both conditions decide the public
            // fallback.
            if (result.Error != LicenseCallError.None || result.Tweaks.ValueKind != JsonValueKind.Array)
                result = await _api.FetchPublicCatalogAsync().ConfigureAwait(false);

            if (result.Error == LicenseCallError.None && result.Tweaks.ValueKind == JsonValueKind.Array)
            {
                Tweaks = TweakCatalog.Parse(result.Tweaks);
                // Level comes from the result, not DesiredLevel, so a full-set fallback is
                // recorded as Public.
                Level = result.Level;
                Error = null;
            }
            else
            {
                Tweaks = [];
                Level = null;
                Error = result.Error == LicenseCallError.Network
                    ? "Impossible de joindre le serveur : la liste des optimisations nécessite une connexion Internet."
                    : "Le serveur a renvoyé une réponse invalide. Réessayez plus tard.";
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException)
        {
            // The page must say the catalogue was unreadable rather than claim the server is unreachable.
            Tweaks = [];
            Level = null;
            Error = "Catalogue des optimisations illisible. Réessayez plus tard.";
        }
        finally
        {
            _gate.Release();
        }

        // Raised after the gate is released, so a handler that calls RefreshAsync again does not
        // block on the non-reentrant semaphore. It is raised on success and on handled failures
        // alike.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
