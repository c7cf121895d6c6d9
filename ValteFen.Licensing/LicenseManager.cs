using System.Diagnostics;
using ValteFen.Licensing.Hardware;

namespace ValteFen.Licensing;

// Orchestration de la licence côté poste : état gratuit / actif / refusé,
// revalidation périodique TTL et tolérance hors-ligne.
//
// Distinction CRITIQUE : un refus CONFIRMÉ du serveur (clé révoquée,
// hwid_mismatch...) révoque tout de suite ; un serveur injoignable ne fait que
// mettre en pause — le poste reste actif jusqu'au terme de la validité du jeton
// déjà détenu (compté sur Stopwatch : insensible à un changement d'heure).
public sealed class LicenseManager : IDisposable
{
    private readonly LicenseApiClient _api;
    private readonly LicenseStore _store;
    private readonly LicensingOptions _options;
    private readonly Func<HardwareId> _hardwareId;
    private readonly string _appVersion;

    /// <summary>
    /// The gate makes Refresh, Activate and Release run one at a time. A timer tick therefore
    /// cannot interleave with a manual activation or release and overwrite the state or the stored
    /// key partway through.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Validity deadlines are offsets on this monotonic stopwatch, not wall-clock times. Moving the
    /// system clock neither extends nor shortens the grace period.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private Timer? _timer;

    private HardwareId? _hwid; // calcul différé : pas de travail au constructeur
    private LicenseState _state = LicenseState.Checking;
    /// <summary>
    /// Zero means no token is held. The stopwatch never reads below zero, so an Active state reads
    /// as Unreachable until a server "active" reply sets a later deadline.
    /// </summary>
    private TimeSpan _validUntil = TimeSpan.Zero;

    public LicenseManager(
        LicenseApiClient api,
        LicenseStore store,
        LicensingOptions options,
        Func<HardwareId> hardwareId,
        string appVersion)
    {
        _api = api;
        _store = store;
        _options = options;
        _hardwareId = hardwareId;
        _appVersion = appVersion;
    }

    public event EventHandler? StateChanged;

    public LicenseState State
    {
        // Expiry is worked out on read, not stored. _state stays Active past the deadline and only
        // this getter reports Unreachable, so nothing has to downgrade it. Example: a 24 h TTL
        // granted at elapsed 2 h gives a deadline of 26 h, and from 26 h on State reads
        // Unreachable.
        get
            => _state == LicenseState.Active && _clock.Elapsed >= _validUntil
                ? LicenseState.Unreachable
                : _state;
    }

    /// <summary>Dernier refus du serveur ; null = aucun refus confirmé.</summary>
    public LicenseServerStatus? LastServerStatus { get; private set; }

    /// <summary>Clé normalisée stockée sur ce poste ; null = version gratuite.</summary>
    public string? StoredKey { get; private set; }

    /// <summary>
    /// Computed on first access, then reused for the life of the manager.
    /// </summary>
    public HardwareId HardwareId => _hwid ??= _hardwareId();

    /// <summary>Logiciel utilisable (inclut la tolérance hors-ligne).</summary>
    public bool IsLicensed => State == LicenseState.Active;

    /// <summary>Première vérification puis revalidation TTL périodique.</summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        // The first check finishes before the timer is created. If it throws, no periodic
        // revalidation is started.
        await RefreshAsync(ct).ConfigureAwait(false);

        // ??= keeps the existing timer if StartAsync is called again. The first tick comes one
        // interval later, because a check has just run.
        _timer ??= new Timer(
            static state => _ = ((LicenseManager)state!).RefreshAsync(),
            this,
            _options.RevalidationInterval,
            _options.RevalidationInterval);
    }

    /// <summary>Revalidation du poste (repasse en version gratuite sans clé stockée).</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The store is re-read on every refresh, so a key file written or deleted outside this
            // instance is taken into account.
            var key = _store.Load();
            StoredKey = key;
            if (key is null)
            {
                SetState(LicenseState.Free, null);
                return;
            }

            var result = await _api.CheckAsync(key, HardwareId.Hash, _appVersion, ct)
                .ConfigureAwait(false);
            if (result.Payload is null)
            {
                // Serveur injoignable / réponse perdue : on ne dégrade l'état
                // que si le jeton détenu est expiré (tolérance hors-ligne).
                if (!IsLicensed)
                {
                    SetState(LicenseState.Unreachable, null);
                }
                return;
            }

            Apply(result);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Saisie manuelle de la clé par l'admin. Ne stocke la clé que si le
    /// serveur confirme (status "active").
    /// </summary>
    public async Task<ActivationResult> ActivateAsync(string input, CancellationToken ct = default)
    {
        // Normalisation happens before taking the gate, so a badly typed key costs no server call.
        var key = LicenseKey.Normalize(input);
        if (key is null)
        {
            return new ActivationResult(
                false,
                "Clé mal saisie : vérifiez chaque caractère (format RALLAFEN-XXXXX-XXXXX-XXXXX-XXXXX).");
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var result = await _api.CheckAsync(key, HardwareId.Hash, _appVersion, ct)
                .ConfigureAwait(false);

            if (result.Payload is null)
            {
                return new ActivationResult(
                    false,
                    result.Error == LicenseCallError.Network
                        ? "Impossible de joindre le serveur de licences. Vérifiez la connexion Internet."
                        : "Réponse du serveur invalide. Réessayez plus tard ou contactez Welberex Welnovex.");
            }

            // Only "active" persists the key. Any other status returns without calling Apply, so a
            // failed activation leaves the current licence state as it was.
            if (result.Payload.ParsedStatus == LicenseServerStatus.Active)
            {
                _store.Save(key); // ne persiste jamais une clé non confirmée
                StoredKey = key;
                Apply(result);
                return new ActivationResult(true, "Licence activée sur ce PC. Merci !");
            }

            // Constat confirmé par le serveur : pas de tolérance hors-ligne ici.
            return new ActivationResult(false, DescribeDenial(result.Payload.ParsedStatus));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Transfert volontaire de la licence (libère ce poste). Après le succès,
    /// le poste repasse immédiatement en version gratuite : on efface la clé
    /// stockée et on annule la tolérance hors-ligne.
    /// </summary>
    public async Task<ActivationResult> ReleaseAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Uses the key cached by the last Refresh or Activate, not a fresh read of the store.
            var key = StoredKey;
            if (key is null)
            {
                return new ActivationResult(false, "Aucune licence sur ce PC.");
            }

            var result = await _api.ReleaseAsync(key, HardwareId.Hash, _appVersion, ct)
                .ConfigureAwait(false);

            if (result.Payload is null)
            {
                return new ActivationResult(
                    false,
                    result.Error == LicenseCallError.Network
                        ? "Impossible de joindre le serveur de licences : vérifiez la connexion Internet. La licence reste active sur ce PC."
                        : "Réponse du serveur invalide. La licence reste active sur ce PC.");
            }

            var status = result.Payload.ParsedStatus;
            if (status == LicenseServerStatus.Released)
            {
                _store.Delete();
                StoredKey = null;
                // Reset so that no deadline from the released key survives into a later
                // activation.
                _validUntil = TimeSpan.Zero;
                SetState(LicenseState.Free, null);
                return new ActivationResult(
                    true,
                    "Licence libérée. Saisissez maintenant la même clé dans ValteFen sur le nouveau PC. Ce PC repasse en version gratuite.");
            }

            // Refus confirmé (non autorisé, clé inconnue...) : on garde la licence.
            return new ActivationResult(false, DescribeDenial(status));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Message utilisateur pour un refus confirmé (actif exclu).</summary>
    public static string DescribeDenial(LicenseServerStatus? status) => status switch
    {
        LicenseServerStatus.InvalidKey
            => "Cette clé n'existe pas. Vérifiez la saisie ou contactez Welberex Welnovex.",
        LicenseServerStatus.Revoked
            => "Cette clé a été désactivée. Contactez Welberex Welnovex.",
        LicenseServerStatus.HwidMismatch
            => "Cette clé est utilisée sur un autre PC. Sur l'ancien PC : Licence > « Transférer vers un autre PC ». S'il ne fonctionne plus, la clé se libère toute seule après 30 jours sans utilisation, ou contactez Welberex Welnovex (page Assistance).",
        LicenseServerStatus.TransferLimit
            => "Cette clé a déjà changé de PC 3 fois cette année. Contactez Welberex Welnovex (page Assistance).",
        LicenseServerStatus.RateLimited
            => "Trop de tentatives. Réessayez dans une heure.",
        _ => "La licence n'a pas pu être vérifiée. Contactez Welberex Welnovex.",
    };

    private void Apply(LicenseCallResult result)
    {
        // Every caller checks Payload for null before calling Apply; the ! relies on that.
        var status = result.Payload!.ParsedStatus;

        if (status == LicenseServerStatus.Active)
        {
            // Example: a 72 h validity received at elapsed 5 h gives a deadline of 77 h.
            _validUntil = _clock.Elapsed + result.Validity; // TTL fourni par le serveur
            SetState(LicenseState.Active, status);
            return;
        }

        // Any status other than Active and RateLimited, Unknown included, falls through to Denied
        // below.
        if (status == LicenseServerStatus.RateLimited)
        {
            // Voie trop chargée ≠ refus : on ne coupe pas un poste déjà licencié.
            if (!IsLicensed)
            {
                SetState(LicenseState.Unreachable, status);
            }
            return;
        }

        // Refus confirmé : révocation immédiate (pas de tolérance hors-ligne).
        _validUntil = TimeSpan.Zero;
        SetState(LicenseState.Denied, status);
    }

    private void SetState(LicenseState state, LicenseServerStatus? status)
    {
        // This compares against the derived State. Once grace has run out, State already reads
        // Unreachable, so setting Unreachable explicitly raises no event, while renewing to Active
        // does.
        var changed = State != state || LastServerStatus != status;
        _state = state;
        LastServerStatus = status;

        if (changed)
        {
            // Raised while the gate is held and possibly on a thread-pool thread. A handler that
            // blocks waiting on RefreshAsync, ActivateAsync or ReleaseAsync never completes.
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Dispose()
    {
        // The timer is disposed first, so no new tick starts against a disposed gate.
        _timer?.Dispose();
        _gate.Dispose();
    }
}
