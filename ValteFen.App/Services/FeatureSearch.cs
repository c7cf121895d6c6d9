/*
 * Maps a client's own words for a problem to the screen that handles it. Each FeatureEntry pairs a
 * display title and its screen name with the page type to open, some keyword text and, for the
 * software screen only, a tab. Find narrows the fixed Entries list to the ClientPages set when
 * simple display is on, then passes the candidates to the shared TextSearch matcher. The matcher
 * receives the title through one selector and the screen name joined with the keywords through
 * another. Entries and ClientPages are static readonly and built once, so each call varies only by
 * the query and the display flag.
 */
using ValteFen.Core.Support;
using ValteFen.App.ViewModels;
using ValteFen.App.Views.Pages;

namespace ValteFen.App.Services;

/// <summary>
/// One reachable feature, found by typing a problem instead of by knowing where the
/// screens are. A feature that is not listed here cannot be found at all.
/// </summary>
public sealed record FeatureEntry(
    string Title, string Screen, Type Page, string Keywords, SoftwareTab? Tab = null)
{
    /// <summary>
    /// The screen name is appended only when it differs from the title, so an entry that is itself
    /// a screen is not named twice: ("Nettoyage", "Nettoyage") gives "Nettoyage", while ("Vider la
    /// corbeille", "Nettoyage") gives "Vider la corbeille · Nettoyage".
    /// </summary>
    public override string ToString() => Title == Screen ? Title : $"{Title} · {Screen}";
}

/// <summary>
/// What a client can reach by their own words for the problem rather than by the
/// name the application gave the screen. In simple mode only the screens in
/// <see cref="ClientPages"/> are offered.
/// </summary>
public static class FeatureSearch
{
    /// <summary>
    /// The simple-mode filter runs before any matching, so a screen outside ClientPages cannot be
    /// returned even when the query is its exact title; the result is whatever TextSearch.Find
    /// returns for the remaining entries.
    /// </summary>
    public static IReadOnlyList<FeatureEntry> Find(string query, bool simpleDisplay)
    {
        // Filtering is by page type, not by entry, so every entry that targets an allowed page is
        // kept. In simple mode that leaves eight entries: the Dashboard entry, four Cleanup
        // entries, the Maintenance entry, and the Support and License entries. The Where is
        // deferred and is evaluated only when TextSearch enumerates the candidates.
        IEnumerable<FeatureEntry> candidates = simpleDisplay
            ? Entries.Where(e => ClientPages.Contains(e.Page))
            : Entries;
        // The screen name is placed in the second text alongside the keywords, so a query such as
        // "Réparation" can be matched against the Screen value of all nine Repair entries, even
        // those whose titles do not contain that word.
        return ValteFen.Core.Support.TextSearch.Find(candidates, query, e => e.Title, e => $"{e.Screen} {e.Keywords}", 8);
    }

    /// <summary>The screens offered in simple mode.</summary>
    internal static readonly HashSet<Type> ClientPages =
    [
        typeof(DashboardPage), typeof(CleanupPage), typeof(MaintenancePage),
        typeof(SupportPage), typeof(LicensePage)
    ];

    /// <summary>
    /// Several entries point at the same page so that different wordings of a problem lead to one
    /// screen. For example, nine entries target RepairPage and six target TweaksPage. Only the four
    /// SoftwarePage entries set Tab, each to a different SoftwareTab, and every other entry leaves
    /// it null. A page that has no entry in this list cannot appear in search results.
    /// </summary>
    private static readonly IReadOnlyList<FeatureEntry> Entries =
    [
        // Dashboard
        new("Tableau de bord", "Tableau de bord", typeof(DashboardPage),
            "diagnostic score analyse état du pc problèmes accueil"),

        // Cleanup
        new("Nettoyage", "Nettoyage", typeof(CleanupPage),
            "fichiers temporaires cache espace disque plein miniatures rapports d'erreurs windows update shaders"),
        new("Vider la corbeille", "Nettoyage", typeof(CleanupPage),
            "corbeille supprimer espace"),
        new("Vider le cache des navigateurs", "Nettoyage", typeof(CleanupPage),
            "chrome edge firefox brave opera vivaldi cache internet"),
        new("Supprimer l'ancienne installation de Windows", "Nettoyage", typeof(CleanupPage),
            "windows.old mise à jour précédente espace"),

        // Files, Disk, Startup, RAM
        new("Gros fichiers et doublons", "Gros fichiers", typeof(FilesPage),
            "fichiers volumineux doublons copies photos vidéos films iso"),
        new("Espace disque", "Espace disque", typeof(DiskUsagePage),
            "disque plein place stockage dossiers taille qui prend de la place appdata"),
        new("Programmes au démarrage", "Démarrage", typeof(StartupAppsPage),
            "démarrage lent ouverture de session lancement windows boot tâches planifiées services"),
        new("Mémoire (RAM)", "Mémoire", typeof(RamPage),
            "ram mémoire saturée libérer lent automatique"),

        // Software — one entry per tab, each named properly
        // so "installer" finds Installation rather than just the Logiciels screen.
        new("Mettre à jour les logiciels", "Logiciels", typeof(SoftwarePage),
            "mises à jour logiciels obsolètes winget", Tab: SoftwareTab.Updates),
        new("Installer un logiciel", "Logiciels", typeof(SoftwarePage),
            "installer chrome firefox vlc 7-zip libreoffice anydesk gratuit", Tab: SoftwareTab.Install),
        new("Désinstaller un programme", "Logiciels", typeof(SoftwarePage),
            "programmes installés supprimer désinstaller restes logiciels indésirables publicitaires", Tab: SoftwareTab.Programs),
        new("Applications préinstallées", "Logiciels", typeof(SoftwarePage),
            "candy crush applications windows store fabricant hp dell lenovo asus acer bloatware", Tab: SoftwareTab.WindowsApps),

        // Tweaks
        new("Optimisations", "Optimisations", typeof(TweaksPage),
            "réglages profil sûr performance expert accélérer windows"),
        new("Confidentialité et publicités", "Optimisations", typeof(TweaksPage),
            "télémétrie vie privée publicité suggestions pistage bing"),
        new("Copilot, Recall et IA", "Optimisations", typeof(TweaksPage),
            "intelligence artificielle copilot recall paint bloc-notes widgets"),
        new("Jeux et performances", "Optimisations", typeof(TweaksPage),
            "mode jeu game bar gaming fps plan d'alimentation performances élevées souris"),
        new("Veille prolongée (hiberfil.sys)", "Optimisations", typeof(TweaksPage),
            "hibernation démarrage rapide hiberfil espace"),
        new("Personnaliser Windows", "Optimisations", typeof(TweaksPage),
            "menu contextuel classique barre des tâches à gauche mode sombre explorateur fichiers cachés extensions horloge"),

        // Maintenance + one-off screens
        new("Maintenance automatique", "Maintenance", typeof(MaintenancePage),
            "planifiée chaque semaine automatique entretien régulier"),
        new("Optimisation guidée", "Optimisation guidée", typeof(GuidedPage),
            "tout optimiser en une fois intervention complète assistant un clic"),
        new("Réparation de Windows", "Réparation", typeof(RepairPage),
            "réparer problème bug windows outils"),
        new("Réparer les fichiers système", "Réparation", typeof(RepairPage),
            "sfc dism corrompus windows abîmé"),
        new("Réparer Windows Update", "Réparation", typeof(RepairPage),
            "mises à jour bloquées erreur windows update"),
        new("Écrans bleus et plantages", "Réparation", typeof(RepairPage),
            "bsod écran bleu plante redémarre tout seul stabilité fiabilité arrêt brutal"),
        new("Réinitialiser le réseau", "Réparation", typeof(RepairPage),
            "internet ne marche plus pas de connexion cache dns"),
        new("Réparer l'imprimante", "Réparation", typeof(RepairPage),
            "impression file d'attente spouleur bloquée"),
        new("Vérifier le disque", "Réparation", typeof(RepairPage),
            "chkdsk erreurs disque"),
        new("Optimiser les disques", "Réparation", typeof(RepairPage),
            "trim défragmenter défragmentation ssd disque dur"),
        new("Tester la mémoire", "Réparation", typeof(RepairPage),
            "ram diagnostic mémoire barrette défectueuse"),

        // Drivers, Network, Browsers, Restore, SystemInfo, Report
        new("Pilotes", "Pilotes", typeof(DriversPage),
            "drivers périphériques en erreur gestionnaire carte graphique nvidia amd intel son wi-fi bluetooth sauvegarde"),
        new("Réseau et Wi-Fi", "Réseau", typeof(NetworkPage),
            "internet wifi signal ethernet câble vitesse lente connexion"),
        new("Changer de DNS", "Réseau", typeof(NetworkPage),
            "dns cloudflare quad9 google chiffré navigation plus rapide contrôle parental famille"),
        new("Navigateurs détournés", "Navigateurs", typeof(BrowsersPage),
            "page d'accueil moteur de recherche pirate publicité extensions proxy hosts chrome edge firefox"),
        new("Points de restauration", "Restauration", typeof(RestorePointsPage),
            "restauration revenir en arrière protection du système annuler"),
        new("Infos système", "Infos système", typeof(SystemInfoPage),
            "matériel processeur carte mère bios carte graphique configuration températures chauffe copier les informations"),
        new("Santé des disques", "Infos système", typeof(SystemInfoPage),
            "smart ssd usure disque dur panne température"),
        new("Compatibilité Windows 11", "Infos système", typeof(SystemInfoPage),
            "windows 10 fin de support tpm mise à niveau"),
        new("Batterie", "Infos système", typeof(SystemInfoPage),
            "portable usure autonomie rapport de batterie"),
        new("Rapport d'intervention", "Rapport", typeof(ReportPage),
            "pdf avant après client preuve imprimer"),

        // Support, License
        new("Contacter le technicien", "Assistance", typeof(SupportPage),
            "aide assistance julien téléphone e-mail prise en main à distance assistance rapide"),
        new("Licence", "Licence", typeof(LicensePage),
            "clé activer acheter transférer autre pc"),
    ];
}
