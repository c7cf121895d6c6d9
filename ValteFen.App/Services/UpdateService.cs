using System.Security.Cryptography;
using ValteFen.Core.Support;
using ValteFen.Licensing;

namespace ValteFen.App.Services;

/// <summary>Où en est la mise à jour de l'application.</summary>
public enum UpdateState
{
    /// <summary>Pas de version plus récente prête (un échec, hors réseau absent, est noté dans le journal d'erreurs).</summary>
    Idle,
    /// <summary>Une version plus récente est téléchargée : elle s'installe à la fermeture ou au redémarrage.</summary>
    ReadyToRestart,
}

/// <summary>
/// Mises à jour de l'application : lit un flux signé (signature Ed25519 détachée, vérifiée par
/// <see cref="UpdateFeedVerifier"/> avant toute lecture), télécharge l'installeur d'une version
/// plus récente et le lance à la fermeture de l'application, ou tout de suite sur demande.
/// </summary>
public sealed class UpdateService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;
    private readonly ErrorJournal _journal;
    private readonly LicensingOptions _options;
    private string? _installer;

    public UpdateService(HttpClient http, ErrorJournal journal, LicensingOptions options)
    {
        _http = http;
        _journal = journal;
        _options = options;
    }

    public event EventHandler? Changed;

    public UpdateState State { get; private set; }

    /// <summary>Version téléchargée qui attend d'être installée.</summary>
    public string? PendingVersion { get; private set; }

    /// <summary>Checks once in the background; the result comes through <see cref="Changed"/>.</summary>
    public void Start() => _ = CheckAsync();

    private async Task CheckAsync()
    {
        try
        {
            // The version list (JSON) sits on the licence server, its base64 signature at the same
            // address followed by ".sig", signed with the key that signs the licence responses.
            var feedUrl = new Uri(_options.ApiBaseUrl, "v1/update");
            var feed = await _http.GetByteArrayAsync(feedUrl);
            var signature = await _http.GetStringAsync(feedUrl + ".sig");
            // The signature covers the exact bytes received, so it is checked before parsing.
            if (UpdateFeedVerifier.Check(feed, signature, _options.PublicKeyBase64) is { } refusal)
            {
                _journal.Record("Mise à jour", refusal);
                return;
            }

            var entry = JsonSerializer.Deserialize<FeedEntry>(feed, JsonOptions);
            if (entry is null || !System.Version.TryParse(entry.Version, out var offered)
                || offered <= System.Version.Parse(AppInfo.Version))
            {
                return;
            }

            // The installer is trusted through the hash that the signed feed gives for it.
            var installer = await _http.GetByteArrayAsync(entry.Url);
            if (!Convert.ToHexString(SHA256.HashData(installer)).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                _journal.Record("Mise à jour", $"Mise à jour refusée : l'installeur de la version {entry.Version} ne correspond pas au flux signé.");
                return;
            }

            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValteFen", "Updates");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, $"ValteFen-{offered}-setup.exe");
            await File.WriteAllBytesAsync(path, installer);

            _installer = path;
            PendingVersion = entry.Version;
            State = UpdateState.ReadyToRestart;
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Offline, as for the licence and the catalogue: nothing is journaled, the next start checks again.
        }
        catch (Exception ex)
        {
            // A failed check only waits for the next start.
            _journal.Record("Recherche de mise à jour", ex);
        }
    }

    /// <summary>Launches the staged installer, once; called when the application quits.</summary>
    public void ApplyOnExit()
    {
        if (State != UpdateState.ReadyToRestart || _installer is null)
        {
            return;
        }

        var installer = _installer;
        _installer = null;
        try
        {
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true })?.Dispose();
        }
        catch (Win32Exception ex)
        {
            // Prompt refused or file gone: the update is offered again at the next start.
            _journal.Record("Installation de la mise à jour", ex);
        }
    }

    /// <summary>Quits now, which launches the installer (<see cref="ApplyOnExit"/>).</summary>
    public void RestartToApply()
    {
        if (State == UpdateState.ReadyToRestart && Application.Current is App app)
        {
            app.ExitApplication();
        }
    }

    private sealed record FeedEntry(string Version, string Url, string Sha256);
}
