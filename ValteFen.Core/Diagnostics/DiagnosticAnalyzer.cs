/*
 * Turns a MachineSnapshot into a flat list of Finding records, each with a stable id, a category,
 * a severity, a French title and explanation, and usually a suggestion plus a target. Analyze
 * calls one private check per area in a fixed order, and each check only reads the snapshot and
 * appends to the shared list. No check reads another's findings, so the order of calls only
 * decides the order of the output. The date passed in is the only clock any check uses. Small
 * helpers format durations, cache sizes and French lists, and the Fr culture supplies French month
 * names and comma decimals.
 */
using System.Globalization;
using System.Linq;
using ValteFen.Core.Drivers;
using ValteFen.Core.Network;
using ValteFen.Core.Protection;
using ValteFen.Core.Safety;
using ValteFen.Core.Software;
using ValteFen.Core.SystemInfo;

namespace ValteFen.Core.Diagnostics;

/// <summary>
/// Transforms the raw facts about a machine into understandable findings,
/// each with an explanation and a concrete suggestion.
/// </summary>
public static class DiagnosticAnalyzer
{
    /// <summary>
    /// Bytes in one gibibyte (1024³). Every "Go" figure shown to the user is divided by this, so a
    /// drive reporting 1073741824 bytes free shows as 1 Go.
    /// </summary>
    private const ulong GiB = 1073741824UL;

    /// <summary>Runs every check. <paramref name="today"/> keeps the analyzer deterministic.</summary>
    public static IReadOnlyList<Finding> Analyze(MachineSnapshot s, DateTime today)
    {
        // One list is shared by every check below; each appends zero or more findings and never
        // removes any.
        var findings = new List<Finding>();

        // The call order fixes the order of findings in the result. System comes first, so OS,
        // activation and restore-point findings lead the list, and heat comes last.
        System(s, today, findings);
        Memory(s, findings);
        Storage(s, findings);
        Processor(s, findings);
        Graphics(s, today, findings);
        Battery(s, findings);
        Startup(s, findings);
        Devices(s, findings);
        Security(s, today, findings);
        Browsers(s, findings);
        Unwanted(s, findings);
        Backups(s, findings);
        Stability(s, findings);
        Connectivity(s, findings);
        Heat(s, findings);

        // The mutable list is returned through the read-only interface, and callers get exactly
        // what the checks appended, in order.
        return findings;
    }

    /// <summary>
    /// Emits one finding per sensor reading flagged IsHot. Readings not flagged hot produce
    /// nothing, and there is no "temperature OK" finding.
    /// </summary>
    private static void Heat(MachineSnapshot s, List<Finding> f)
    {
        // The id is built from the lowercased component name, so two hot readings for the same
        // component would share an id.
        foreach (var t in s.Temperatures.Where(t => t.IsHot))
        {
            // A null LoadPercent fails the pattern, so a hot reading with unknown load is treated
            // as under load and gets Info rather than Warning. For example, 85 °C at 12 % load
            // counts as idle and gives a Warning.
            bool idle = t.LoadPercent is < 30;

            // Readings from the graphics sensor go under Graphics and all others under System. The
            // message template also switches with idle so the text matches the severity.
            f.Add(new Finding(
                "heat." + t.Component.ToLowerInvariant(),
                t.Source == TemperatureSource.Graphics ? FindingCategory.Graphics : FindingCategory.System,
                idle ? Severity.Warning : Severity.Info,
                idle ? $"{t.Component} chaude au repos ({t.Celsius:0} °C)"
                     : $"{t.Component} très chaude ({t.Celsius:0} °C)",
                idle
                    ? "Sans effort particulier, la température devrait rester sous 60 °C : poussière dans les ventilateurs ou pâte thermique sèche."
                    : "La chaleur fait baisser les performances et use les composants plus vite.",
                "Faire nettoyer l'intérieur du PC et vérifier les ventilateurs.",
                FindingTarget.Technician));
        }
    }

    /// <summary>
    /// Reports blue screens, unexpected shutdowns, frequently crashing apps, an all-clear, and the
    /// typical boot time, all from the optional stability report.
    /// </summary>
    private static void Stability(MachineSnapshot s, List<Finding> f)
    {
        var report = s.Stability;
        // Without a stability report no stability or boot finding is produced at all, not even the
        // Ok ones.
        if (report is null) return;

        // Groups are ordered by size and then by their latest date, so the group with the most
        // crashes wins and a tie in size goes to the group that crashed most recently.
        if (report.BlueScreens.Count > 0)
        {
            // The most frequent failure, and of that one the most recent instance.
            var worst = report.BlueScreens
                .GroupBy(b => b.Code)
                .OrderByDescending(g => g.Count())
                .ThenByDescending(g => g.Max(b => b.Date))
                .First()
                .First();

            // Info carries the name, explanation, advice and cause used below; the cause chooses
            // where the suggestion sends the user.
            var info = worst.Info;
            // For example, 4 blue screens split 3 and 1 give the title "4 écrans bleus" and
            // Critical, while 2 blue screens stay a Warning.
            int count = report.BlueScreens.Count;

            // Three or more blue screens of any code make it Critical. The "le plus fréquent" wording
            // depends on the total count, not on the size of the chosen group.
            f.Add(new Finding(
                "stability.blue-screens",
                FindingCategory.Stability,
                count >= 3 ? Severity.Critical : Severity.Warning,
                count == 1 ? $"1 écran bleu ces {report.Days} derniers jours"
                           : $"{count} écrans bleus ces {report.Days} derniers jours",
                $"{(count > 1 ? "Le plus fréquent" : "Le")} {worst.Date.ToString("d MMMM", Fr)} : "
                    + $"{info.Name} ({worst.CodeText}). {info.Explanation}",
                info.Advice,
                info.Cause switch
                {
                    CrashCause.Driver or CrashCause.Graphics => FindingTarget.Drivers,
                    CrashCause.SystemFiles or CrashCause.Disk => FindingTarget.Repair,
                    _ => FindingTarget.Technician,
                }));
        }

        // Two or more unexpected shutdowns give a Warning and exactly one gives an Info with its
        // date. Both use the same id, so only one shutdown finding can appear.
        int shutdowns = report.UnexpectedShutdowns.Count;
        if (shutdowns >= 2)
        {
            f.Add(new Finding(
                "stability.shutdowns",
                FindingCategory.Stability,
                Severity.Warning,
                $"{report.UnexpectedShutdowns.Count} arrêts brutaux ces {report.Days} derniers jours",
                "Le PC s'est éteint sans passer par l'arrêt normal : coupure de courant, bouton maintenu enfoncé, blocage complet, surchauffe ou alimentation défaillante.",
                "Si ce n'est pas volontaire, faire vérifier la température et l'alimentation du PC.",
                FindingTarget.Technician));
        }
        else if (shutdowns == 1)
        {
            // The single-shutdown finding has no suggestion or target, so it only informs.
            f.Add(new Finding(
                "stability.shutdowns",
                FindingCategory.Stability,
                Severity.Info,
                $"1 arrêt brutal ces {report.Days} derniers jours",
                $"Le {report.UnexpectedShutdowns[0].ToString("d MMMM", Fr)}, le PC s'est éteint sans passer par l'arrêt normal (coupure de courant, bouton maintenu ou blocage)."));
        }

        // Only apps with at least 5 crashes count, and at most the first three in the report's own
        // order are shown. The id uses the lowercased app name.
        foreach (var app in report.AppCrashes.Where(a => a.Total >= 5).Take(3))
        {
            f.Add(new Finding(
                "stability.app." + app.App.ToLowerInvariant(),
                FindingCategory.Stability,
                Severity.Info,
                $"{app.App} a planté {app.Total} fois",
                $"Plantages ou blocages en {report.Days} jours, dernier le {app.Last.ToString("d MMMM", Fr)}.",
                "Mettre à jour ce logiciel, ou le réinstaller si le problème continue.",
                FindingTarget.Software));
        }

        // IsStable is decided by the report itself. This Ok finding does not check the shutdown or
        // crash counts above.
        if (report.IsStable)
        {
            f.Add(new Finding(
                "stability.ok",
                FindingCategory.Stability,
                Severity.Ok,
                "Aucun écran bleu ni arrêt brutal",
                $"Windows a fonctionné sans plantage ces {report.Days} derniers jours."));
        }

        // Boot time is reported independently of crashes. FormatDuration gives "42 s" below a
        // minute and "1 min 12 s" for 72 seconds; whole minutes come from truncating TotalMinutes.
        if (report.TypicalBootDuration is { } d)
        {
            // Thresholds: 90 s or more is a Warning, 60 to 89 s is an Info, and under 60 s is Ok.
            // The slow cases share the id "stability.boot-slow", so exactly one boot finding is
            // produced.
            if (d.TotalSeconds >= 90)
                f.Add(new Finding(
                    "stability.boot-slow",
                    FindingCategory.Startup,
                    Severity.Warning,
                    "Démarrage lent (" + FormatDuration(d) + ")",
                    "Durée habituelle entre le lancement de Windows et un Bureau utilisable.",
                    "Retirer des programmes au démarrage ; avec un disque dur, passer à un SSD.",
                    FindingTarget.Startup));
            else if (d.TotalSeconds >= 60)
                f.Add(new Finding(
                    "stability.boot-slow",
                    FindingCategory.Startup,
                    Severity.Info,
                    "Démarrage un peu long (" + FormatDuration(d) + ")",
                    "Durée habituelle entre le lancement de Windows et un Bureau utilisable.",
                    "Passer en revue les programmes au démarrage.",
                    FindingTarget.Startup));
            else
                f.Add(new Finding(
                    "stability.boot-ok",
                    FindingCategory.Startup,
                    Severity.Ok,
                    "Démarrage en " + FormatDuration(d),
                    "Windows est prêt rapidement après l'allumage."));
        }
    }

    /// <summary>French rendering of a duration: « 42 s », or « 1 min 12 s ».</summary>
    public static string FormatDuration(TimeSpan d)
        => d.TotalSeconds < 60 ? $"{d.TotalSeconds:0} s" : $"{(int)d.TotalMinutes} min {d.Seconds:00} s";

    /// <summary>
    /// Looks at physical adapters only. A wired link slower than gigabit is flagged, and Wi-Fi
    /// signal is assessed only on a machine with no wired adapter.
    /// </summary>
    private static void Connectivity(MachineSnapshot s, List<Finding> f)
    {
        // Adapters flagged virtual are dropped first, so neither the Ethernet choice nor the Wi-Fi
        // choice below can land on one.
        var adapters = s.Connections.Where(c => !c.IsVirtual).ToList();
        // Only the first wired adapter in snapshot order is examined; any other wired adapter is
        // ignored.
        var ethernet = adapters.FirstOrDefault(c => !c.IsWireless);

        // A speed of 0 is excluded by the pattern, so only a known link of 100 Mbit/s or less is
        // flagged. For example, 100_000_000 / 1_000_000 shows as "100 Mbit/s".
        if (ethernet is { SpeedBitsPerSecond: > 0 and <= 100_000_000 })
        {
            f.Add(new Finding(
                "network.ethernet-100",
                FindingCategory.Network,
                Severity.Info,
                $"Câble réseau limité à {ethernet.SpeedBitsPerSecond / 1_000_000} Mbit/s",
                "La plupart des cartes réseau et des box gèrent 1 Gbit/s : un câble ancien ou abîmé, ou une prise défectueuse, bride la connexion.",
                "Changer le câble Ethernet (catégorie 5e ou 6) ou essayer une autre prise de la box.",
                FindingTarget.Technician));
        }

        // The Wi-Fi check is skipped whenever any wired adapter exists, even if that adapter
        // produced no finding above.
        if (ethernet is null)
        {
            var wifi = adapters.FirstOrDefault(c => c.IsWireless);
            // A Wi-Fi adapter with no signal value, or no Wi-Fi adapter at all, produces nothing.
            if (wifi?.WifiSignalPercent is { } signal)
            {
                // Below 40 % is weak: under 25 % is a Warning and 25 to 39 % is an Info. At 40 %
                // or more the check reports Ok.
                if (signal < 40)
                    f.Add(new Finding(
                        "network.wifi-weak",
                        FindingCategory.Network,
                        signal < 25 ? Severity.Warning : Severity.Info,
                        $"Signal Wi-Fi faible ({signal} %)",
                        "Internet peut être lent ou se couper par moments.",
                        "Rapprocher le PC de la box, ou utiliser un câble Ethernet, un répéteur ou des prises CPL.",
                        FindingTarget.Network));
                else
                    f.Add(new Finding(
                        "network.wifi-ok",
                        FindingCategory.Network,
                        Severity.Ok,
                        $"Bon signal Wi-Fi ({signal} %)",
                        "Connexion sans fil stable."));
            }
        }
    }

    /// <summary>
    /// Checks antivirus state, firewall, UAC, Windows Update and a pending reboot from the optional
    /// security section. Each nullable flag is acted on only when it is known.
    /// </summary>
    private static void Security(MachineSnapshot s, DateTime today, List<Finding> f)
    {
        var sec = s.Security;
        // A null Security section skips every security finding below, including the Ok ones.
        if (sec is null) return;

        // A null antivirus list means unknown and produces nothing. An empty list means none is
        // registered and falls into the Critical case with its own wording.
        if (sec.Antiviruses is { } products)
        {
            // "Active" means Enabled. Disabled products are ignored below, except that their names
            // are listed when none at all is active.
            var active = products.Where(a => a.Enabled).ToList();

            // With products present but none enabled, their names are joined with commas, for
            // example "A, B : protection en temps réel désactivée."
            if (active.Count == 0)
            {
                f.Add(new Finding(
                    "security.no-antivirus",
                    FindingCategory.Security,
                    Severity.Critical,
                    "Aucun antivirus actif",
                    products.Count == 0
                        ? "Aucun antivirus n'est déclaré à Windows : le PC n'est pas protégé en temps réel."
                        : string.Join(", ", products.Select(a => a.Name)) + " : protection en temps réel désactivée.",
                    "Réactiver la protection en temps réel dans Sécurité Windows (ou dans l'antivirus installé).",
                    FindingTarget.WindowsSecurity));
            }
            else
            {
                // Each enabled but out-of-date product gets its own Warning, with the product name
                // in the id. Defender is sent to Windows Update, and any other product to Windows
                // Security.
                foreach (var a in active.Where(a => !a.UpToDate))
                    f.Add(new Finding(
                        "security.antivirus-outdated." + a.Name,
                        FindingCategory.Security,
                        Severity.Warning,
                        "Antivirus pas à jour : " + a.Name,
                        "Ses définitions de virus sont périmées : les menaces récentes ne sont pas reconnues.",
                        "Lancer la mise à jour de l'antivirus (ou vérifier que son abonnement est actif).",
                        a.IsDefender ? FindingTarget.WindowsUpdate : FindingTarget.WindowsSecurity));

                // Defender is excluded from this count, so Defender plus one third-party product
                // does not trigger the "several antiviruses" warning; only two or more
                // non-Defender products do.
                var thirdParty = active.Where(a => !a.IsDefender).ToList();
                // The Ok finding needs fewer than two third-party products and every active
                // product up to date. active[0] is the first enabled product in list order, which
                // may be Defender.
                if (thirdParty.Count >= 2)
                    f.Add(new Finding(
                        "security.several-antiviruses",
                        FindingCategory.Security,
                        Severity.Warning,
                        $"{thirdParty.Count} antivirus actifs en même temps",
                        string.Join(", ", thirdParty.Select(a => a.Name))
                            + " : deux antivirus se gênent, ralentissent le PC et peuvent bloquer des fichiers.",
                        "N'en garder qu'un seul (Microsoft Defender suffit pour la plupart des usages).",
                        FindingTarget.Technician));
                else if (active.All(a => a.UpToDate))
                    f.Add(new Finding(
                        "security.antivirus-ok",
                        FindingCategory.Security,
                        Severity.Ok,
                        "Protégé par " + active[0].Name,
                        "Protection en temps réel active et à jour."));
            }
        }

        // Written as "is false" so that a null (unknown) firewall state produces nothing.
        if (sec.FirewallEnabled is false)
            f.Add(new Finding(
                "security.firewall-off",
                FindingCategory.Security,
                Severity.Warning,
                "Pare-feu désactivé",
                "Le PC accepte des connexions entrantes non filtrées, dangereux sur un Wi-Fi public.",
                "Réactiver le pare-feu dans Sécurité Windows.",
                FindingTarget.WindowsSecurity));

        // The UAC checks are exclusive: a fully disabled UAC is reported, else an enabled UAC that
        // does not prompt administrators. Null values match neither pattern.
        if (sec.UacEnabled is false)
            f.Add(new Finding(
                "security.uac-off",
                FindingCategory.Security,
                Severity.Warning,
                "Contrôle de compte d'utilisateur désactivé",
                "N'importe quel programme, y compris un logiciel malveillant, obtient tous les droits sur Windows sans rien demander.",
                "Réactiver le contrôle de compte d'utilisateur au niveau par défaut, puis redémarrer.",
                FindingTarget.UacSettings));
        else if (sec is { UacEnabled: true, UacPromptsAdministrators: false })
            f.Add(new Finding(
                "security.uac-silent",
                FindingCategory.Security,
                Severity.Warning,
                "Droits administrateur accordés sans confirmation",
                "Le contrôle de compte d'utilisateur ne demande plus rien aux administrateurs : un programme peut modifier Windows à votre insu.",
                "Remettre le contrôle de compte d'utilisateur au niveau par défaut.",
                FindingTarget.UacSettings));

        // The update checks form a chain: a disabled service wins, then a blocking policy, and
        // only when neither is set is the age of the last update judged. So one finding at most
        // comes from this chain.
        if (sec.WindowsUpdateServiceDisabled == true)
            f.Add(new Finding(
                "security.windows-update-disabled",
                FindingCategory.Security,
                Severity.Critical,
                "Windows Update est désactivé",
                "Le service des mises à jour a été désactivé (souvent par un logiciel « d'optimisation ») : plus aucun correctif de sécurité n'est installé.",
                "Réactiver Windows Update.",
                FindingTarget.Repair));
        else if (sec.AutomaticUpdatesBlockedByPolicy == true)
            f.Add(new Finding(
                "security.windows-update-policy",
                FindingCategory.Security,
                Severity.Warning,
                "Mises à jour automatiques bloquées",
                "Une stratégie empêche Windows d'installer ses mises à jour automatiquement.",
                "Réactiver les mises à jour automatiques.",
                FindingTarget.Repair));
        else if (sec.LastUpdateInstalled is { } last)
        {
            // The age is measured from midnight of the last install date and truncated. With 45.7
            // days it shows 45 and gives the Info case; 60 or more gives a Warning, and under 40
            // gives Ok.
            int days = (int)(today - last.Date).TotalDays;
            if (days >= 60)
                f.Add(new Finding(
                    "security.updates-late",
                    FindingCategory.Security,
                    Severity.Warning,
                    $"Aucune mise à jour de Windows depuis {days} jours",
                    $"Dernière installation réussie le {last.ToString("d MMMM yyyy", Fr)} : des correctifs de sécurité mensuels manquent.",
                    "Ouvrir Windows Update et installer les mises à jour.",
                    FindingTarget.WindowsUpdate));
            else if (days >= 40)
                f.Add(new Finding(
                    "security.updates-late",
                    FindingCategory.Security,
                    Severity.Info,
                    $"Dernière mise à jour de Windows il y a {days} jours",
                    "Le correctif de sécurité du mois n'est peut-être pas encore installé.",
                    "Vérifier Windows Update.",
                    FindingTarget.WindowsUpdate));
            else
                f.Add(new Finding(
                    "security.updates-ok",
                    FindingCategory.Security,
                    Severity.Ok,
                    "Windows à jour",
                    $"Dernière mise à jour installée le {last.ToString("d MMMM yyyy", Fr)}."));
        }

        // A pending reboot is reported on its own, regardless of the update chain above, and
        // carries no target.
        if (sec.RebootPending)
            f.Add(new Finding(
                "security.reboot-pending",
                FindingCategory.Security,
                Severity.Info,
                "Redémarrage en attente",
                "Des mises à jour sont installées mais ne seront actives qu'après un redémarrage.",
                "Redémarrer le PC dès que possible.",
                FindingTarget.None));
    }

    /// <summary>
    /// Summarises browser tampering: imposed policies, a system proxy, hosts-file redirections or
    /// blocks, and extensions from outside any store, then an all-clear.
    /// </summary>
    private static void Browsers(MachineSnapshot s, List<Finding> f)
    {
        var br = s.Browsers;
        // Without browser data no browser finding is produced, including the Ok one.
        if (br is null) return;

        // 1. Browser policies: force-installed extensions, homepage, startup pages,
        //    new tab page, search engine or proxy imposed on the browser.
        if (br.Policies.Count > 0)
        {
            // One phrase per policy kind, ordered by the enum's numeric order. Only forced
            // extensions are counted; several homepage policies still give one "page d'accueil
            // imposée". The default arm labels any other kind as a proxy.
            var parts = br.Policies
                .GroupBy(p => p.Kind)
                .OrderBy(g => g.Key)
                .Select(g => g.Key switch
                {
                    PolicyKind.ForcedExtension => g.Count() == 1
                        ? "une extension installée d'office"
                        : $"{g.Count()} extensions installées d'office",
                    PolicyKind.Homepage => "page d'accueil imposée",
                    PolicyKind.StartupPages => "pages imposées au lancement",
                    PolicyKind.NewTabPage => "page « Nouvel onglet » imposée",
                    PolicyKind.SearchEngine => "moteur de recherche imposé",
                    _ => "proxy imposé",
                });

            // The title lists the distinct browsers with JoinFr, for example "Chrome et Edge". The
            // explanation capitalises only the first letter of the comma-joined phrases.
            f.Add(new Finding(
                "security.browser-policies",
                FindingCategory.Security,
                Severity.Warning,
                $"Réglages imposés à {JoinFr(br.Policies.Select(p => p.Browser).Distinct().ToList())}",
                $"{Capitalize(string.Join(", ", parts))}, avec la mention « Géré par votre organisation » : technique habituelle"
                    + " des logiciels publicitaires. C'est normal seulement sur un PC fourni par un employeur ou une école.",
                "Retirer ces réglages (annulable), puis désinstaller le logiciel qui les a posés.",
                FindingTarget.Browsers));
        }

        // 2. Proxy routing every browser.
        if (br.Proxy is { IsSet: true } proxy)
        {
            // Fires only when the proxy reports IsSet, and shows its Target as given.
            f.Add(new Finding(
                "security.proxy",
                FindingCategory.Security,
                Severity.Warning,
                "Connexion Internet redirigée par un proxy",
                $"Les pages visitées passent par {proxy.Target}. Sans raison connue (entreprise, contrôle parental,"
                    + " antivirus), c'est le signe d'un logiciel publicitaire qui espionne ou modifie la navigation.",
                "Vérifier le réglage du proxy et le couper s'il n'a pas été voulu.",
                FindingTarget.Browsers));
        }

        // 3. Only sites sent to an address other than their own are flagged on
        //    their own. Blocking those that protect the PC is a separate, clearer
        //    warning: the hosts file is also legitimate for developers and admins.
        var redirected = br.SuspiciousHosts.Where(h => h.Kind == HostsEntryKind.Redirect).ToList();
        // Host names from all redirect entries are merged and de-duplicated without regard to
        // case, so "Example.com" and "example.com" count once.
        if (redirected.Count > 0)
        {
            // For example, five distinct hosts give "5 sites redirigés", and Sample shows the
            // first three followed by an ellipsis.
            var hosts = redirected.SelectMany(h => h.Hosts).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            f.Add(new Finding(
                "security.hosts-redirect",
                FindingCategory.Security,
                Severity.Warning,
                hosts.Count == 1 ? "Un site redirigé par le fichier hosts" : $"{hosts.Count} sites redirigés par le fichier hosts",
                $"{Sample(hosts)} : ces adresses mènent vers un autre serveur que le vrai site (faux site possible), quel que soit le DNS utilisé.",
                "Désactiver ces lignes (annulable), sauf si vous les avez ajoutées vous-même.",
                FindingTarget.Browsers));
        }

        // Within blocking entries, only host names that HostsFile.IsProtectionDomain accepts are
        // kept. An entry of that kind with no such name produces no finding.
        var blocked = br.SuspiciousHosts
            .Where(h => h.Kind == HostsEntryKind.BlocksProtection)
            .SelectMany(h => h.Hosts.Where(HostsFile.IsProtectionDomain))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Redirect and protection-block findings are independent, so a hosts file can raise both.
        if (blocked.Count > 0)
        {
            f.Add(new Finding(
                "security.hosts-protection",
                FindingCategory.Security,
                Severity.Warning,
                "Mises à jour ou antivirus bloqués par le fichier hosts",
                $"{Sample(blocked)} : Windows Update, Microsoft Defender ou l'antivirus ne peuvent plus joindre leurs serveurs.",
                "Désactiver ces lignes (annulable).",
                FindingTarget.Browsers));
        }

        // 4. Extensions installed outside any store, and thus never vetted.
        var sideloaded = br.SuspiciousExtensions;
        // With one extension the title names it; otherwise it shows the count. The explanation
        // lists distinct "name (browser)" pairs through Sample.
        if (sideloaded.Count > 0)
            f.Add(new Finding(
                "security.extensions",
                FindingCategory.Security,
                Severity.Info,
                sideloaded.Count == 1 ? "Extension hors boutique : " + sideloaded[0].Name : $"{sideloaded.Count} extensions hors boutique officielle",
                Sample(sideloaded.Select(e => e.Name + " (" + e.Browser + ")").Distinct().ToList())
                    + ". Installées sans passer par la boutique du navigateur, elles n'ont été vérifiées ni par Google, ni par Microsoft, ni par Mozilla.",
                "Retirer celles qui ne vous disent rien, depuis la page des extensions du navigateur.",
                FindingTarget.Browsers));

        // IsClean is decided by the browser data itself and is not derived from the findings
        // above.
        if (br.IsClean)
            f.Add(new Finding(
                "security.browsers-ok",
                FindingCategory.Security,
                Severity.Ok,
                "Navigateurs sans réglage imposé",
                "Ni stratégie imposée, ni proxy, ni redirection dans le fichier hosts."));
    }

    /// <summary>
    /// Reports an existing backup as Ok, or a missing backup whose severity depends on disk health.
    /// </summary>
    private static void Backups(MachineSnapshot s, List<Finding> f)
    {
        var b = s.Backup;
        if (b is null) return;

        // When any backup is found, the method returns early and the disk assessment below is
        // never run.
        if (b.HasAny)
        {
            f.Add(new Finding(
                "backup.found",
                FindingCategory.Storage,
                Severity.Ok,
                "Sauvegarde en place",
                b.Summary + ". Vérifiez de temps en temps qu'elle fonctionne encore."));
            return;
        }

        // Uses the same disk assessment as Storage. Any disk marked Watch or Replace raises a
        // missing backup to Critical.
        bool ageing = s.Disks.Any(d =>
        {
            // This calls the same assessment Storage uses, so a disk flagged Watch or Replace
            // there also raises a missing backup here. For example, one Watch disk with no backup
            // gives Critical and the extra wear sentence.
            var a = DiskHealthAnalyzer.Assess(d.Health, d.Media, d.Reliability).Verdict;
            return a is DiskVerdict.Watch or DiskVerdict.Replace;
        });

        f.Add(new Finding(
            "backup.none",
            FindingCategory.Storage,
            ageing ? Severity.Critical : Severity.Warning,
            "Aucune sauvegarde détectée",
            "Ni OneDrive pour les documents, ni Historique des fichiers, ni logiciel de sauvegarde : une panne de disque,"
                + " un vol ou un rançongiciel, et photos et documents sont perdus." + (ageing ? " Un disque de ce PC montre déjà des signes d'usure." : ""),
            "Mettre en place une sauvegarde automatique (disque externe ou stockage en ligne) : votre technicien peut s'en charger.",
            FindingTarget.Technician));
    }

    /// <summary>
    /// Splits detected unwanted programs into serious ones, reported as a Security Warning, and
    /// superfluous ones, reported as a System Info.
    /// </summary>
    private static void Unwanted(MachineSnapshot s, List<Finding> f)
    {
        // Every entry in UnwantedPrograms is read through its Unwanted details, and IsSerious
        // alone decides which of the two findings it joins.
        var serious = s.UnwantedPrograms.Where(p => p.Unwanted!.IsSerious).ToList();
        // A single program is named in the title and its own Reason is the explanation. Several
        // programs use a count, up to three names and a shared generic sentence.
        if (serious.Count > 0)
            f.Add(new Finding(
                "software.unwanted",
                FindingCategory.Security,
                Severity.Warning,
                serious.Count == 1 ? "Logiciel indésirable : " + serious[0].Name : $"{serious.Count} logiciels indésirables",
                serious.Count == 1
                    ? serious[0].Unwanted!.Reason
                    : Sample(serious.Select(p => p.Name).ToList()) + " : logiciels publicitaires ou faux logiciels de réparation,"
                      + " souvent installés sans le vouloir avec un logiciel gratuit.",
                "Les désinstaller, puis vérifier les navigateurs (réglages imposés, extensions).",
                FindingTarget.UnwantedPrograms));

        // Every entry that is not serious lands here, so the two findings together cover the whole
        // list once.
        var extras = s.UnwantedPrograms.Where(p => !p.Unwanted!.IsSerious).ToList();
        if (extras.Count > 0)
            f.Add(new Finding(
                "software.extra",
                FindingCategory.System,
                Severity.Info,
                extras.Count == 1 ? "Logiciel superflu : " + extras[0].Name : $"{extras.Count} logiciels superflus",
                extras.Count == 1
                    ? extras[0].Unwanted!.Reason
                    : Sample(extras.Select(p => p.Name).ToList()) + " : optimiseurs qui font doublon ou logiciels installés en bonus avec un autre.",
                "Les désinstaller s'ils ne servent pas.",
                FindingTarget.UnwantedPrograms));
    }

    /// <summary>Up to three names, with an ellipsis when there are more.</summary>
    private static string Sample(IReadOnlyList<string> items)
        => items.Count > 3 ? string.Join(", ", items.Take(3)) + "…" : JoinFr(items);

    /// <summary>
    /// French list join: no items give an empty string, one gives the item, and more give "A, B et
    /// C". Sample uses this for three or fewer items, and for four or more it instead gives "A, B,
    /// C…".
    /// </summary>
    private static string JoinFr(IReadOnlyList<string> items) => items.Count switch
    {
        0 => "",
        1 => items[0],
        _ => string.Join(", ", items.Take(items.Count - 1)) + " et " + items[^1],
    };

    /// <summary>
    /// Uppercases only the first character and leaves the rest as is. An empty string is returned
    /// unchanged, so indexing never happens on it.
    /// </summary>
    private static string Capitalize(string text)
        => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>
    /// Each device is reported separately with its own explanation and advice, and its name is part
    /// of the id.
    /// </summary>
    private static void Devices(MachineSnapshot s, List<Finding> f)
    {
        // Only actual errors become findings, disabled devices are left out.
        foreach (var d in s.ProblemDevices.Where(d => !d.IsDisabled))
            f.Add(new Finding(
                "device.error." + d.Name,
                FindingCategory.System,
                Severity.Warning,
                "Périphérique en erreur : " + d.Name,
                d.Explanation,
                d.Advice,
                FindingTarget.Drivers));
    }

    /// <summary>
    /// Covers the Windows version and its support window, activation, uptime, restore points and
    /// BIOS age.
    /// </summary>
    private static void System(MachineSnapshot s, DateTime today, List<Finding> f)
    {
        // Builds from 1 to 21999 are treated as Windows 10. A build of 0 or less matches neither
        // branch, so no OS finding is produced.
        if (s.Os.Build is > 0 and < 22000)
        {
            // The drive size for the Windows 11 check comes from the system disk, falling back to
            // the system drive's total, and then to 0 when neither is known.
            var disk = s.Disks.FirstOrDefault(d => d.IsSystemDisk);
            ulong driveBytes = disk?.SizeBytes ?? s.SystemDrive?.TotalBytes ?? 0;

            // Evaluate receives CPU name, memory, drive size, firmware and TPM version and returns
            // a verdict with a label and any BIOS settings needed.
            var check = Windows11.Evaluate(s.Cpu?.Name, s.TotalMemoryBytes, driveBytes, s.Firmware, s.TpmVersion);
            // today.Date drops the time of day, so on the cut-off date itself the Windows 10
            // finding is still a Warning; it becomes Critical only from the next day.
            bool expired = today.Date > Windows11.Windows10EsuEnd;

            f.Add(new Finding(
                "os.win10",
                FindingCategory.System,
                expired ? Severity.Critical : Severity.Warning,
                expired ? "Windows 10 ne reçoit plus de mises à jour de sécurité"
                        : "Windows 10 : plus de mises à jour de sécurité après le 13 octobre 2026",
                (expired ? "Les mises à jour de sécurité étendues se sont arrêtées le 13 octobre 2026 : chaque nouvelle faille reste ouverte. "
                         : "Le support de Windows 10 a pris fin le 14 octobre 2025 ; les mises à jour de sécurité étendues s'arrêtent le 13 octobre 2026. ")
                + $"Windows 11 sur ce PC : {char.ToLowerInvariant(check.Label[0])}{check.Label[1..]}.",
                check.Verdict switch
                {
                    Win11Verdict.Compatible =>
                        "Passer à Windows 11 : mise à niveau gratuite depuis Windows Update, fichiers et applications conservés.",
                    Win11Verdict.AfterBiosSettings =>
                        "Faire le réglage du BIOS (" + string.Join(", ", check.BiosSettings) + ") puis passer à Windows 11 gratuitement : à confier à votre technicien.",
                    Win11Verdict.Incompatible =>
                        "Ce PC ne peut pas passer à Windows 11 : prévoir son remplacement, ou ne plus l'utiliser pour la banque et les achats en ligne.",
                    _ =>
                        "Vérifier la compatibilité avec Windows 11 (application « Contrôle d'intégrité du PC ») ou demander à votre technicien.",
                },
                FindingTarget.Technician));
        }
        else if (s.Os.Build >= 22000)
        {
            // Trim removes the trailing space when DisplayVersion is empty.
            string osName = (s.Os.Name + " " + s.Os.DisplayVersion).Trim();
            // Null means the build is not in the known table; that case falls through to the Ok
            // finding below.
            var endOfService = WindowsEndOfServicing(s.Os);

            // Expired is strictly after the end date. Within 45 days before it, an Info is given;
            // for example, an end 30 days away gives "os.version-ending". The second pattern
            // variable has its own name because the first is still in scope.
            if (endOfService is { } end && today > end)
                f.Add(new Finding(
                    "os.version-expired",
                    FindingCategory.System,
                    Severity.Warning,
                    $"{osName} n'est plus mis à jour",
                    $"Cette version de Windows ne reçoit plus de correctifs de sécurité depuis le {end.ToString("d MMMM yyyy", Fr)}.",
                    "Installer la dernière version de Windows 11 depuis Windows Update (gratuit, fichiers et applications conservés).",
                    FindingTarget.None));
            else if (endOfService is { } end2 && (end2 - today).TotalDays <= 45)
                f.Add(new Finding(
                    "os.version-ending",
                    FindingCategory.System,
                    Severity.Info,
                    $"{osName} : fin des mises à jour le {end2.ToString("d MMMM yyyy", Fr)}",
                    "Après cette date, cette version ne recevra plus de correctifs de sécurité.",
                    "Installer la dernière version de Windows 11 depuis Windows Update.",
                    FindingTarget.None));
            else
                f.Add(new Finding(
                    "os.ok",
                    FindingCategory.System,
                    Severity.Ok,
                    osName,
                    "Version de Windows prise en charge."));
        }

        // Only NotActivated, Tampered and Activated produce a finding; any other state, or null
        // activation data, produces none.
        if (s.Activation is { } act)
        {
            switch (act.State)
            {
                case ActivationState.NotActivated:
                case ActivationState.Tampered:
                    f.Add(new Finding(
                        "os.not-activated",
                        FindingCategory.System,
                        Severity.Warning,
                        act.State == ActivationState.Tampered ? "Licence de Windows altérée" : "Windows n'est pas activé",
                        "Le filigrane « Activer Windows » reste affiché et la personnalisation (fond d'écran, couleurs) est bloquée."
                            + " Les mises à jour de sécurité continuent.",
                        "Activer Windows avec une clé de produit ou une licence numérique (Paramètres > Système > Activation).",
                        FindingTarget.Activation));
                    break;

                case ActivationState.Activated:
                    // A KMS server on an Enterprise, Education or Server edition counts as normal
                    // and takes the plain "activated" path.
                    if (act.KmsServer is { } kms && !IsBusinessEdition(s.Os))
                    {
                        f.Add(new Finding(
                            "os.kms",
                            FindingCategory.System,
                            Severity.Info,
                            "Windows activé par un serveur d'entreprise (KMS)",
                            "Serveur d'activation : " + kms + ". Normal sur un PC d'entreprise ; sur un PC personnel,"
                                + " c'est la trace d'un outil d'activation non officiel, souvent accompagné de logiciels malveillants.",
                            "Sur un PC personnel : acheter une licence Windows et faire contrôler le PC.",
                            FindingTarget.Technician));
                    }
                    else
                    {
                        f.Add(new Finding(
                            "os.activated",
                            FindingCategory.System,
                            Severity.Ok,
                            "Windows activé",
                            "Licence de Windows valide."));
                    }
                    break;
            }
        }

        // TotalDays is truncated in the title, so 9.8 days shows as "9 jours"; anything under 7
        // days produces nothing.
        if (s.Uptime.TotalDays >= 7)
            f.Add(new Finding(
                "os.uptime",
                FindingCategory.System,
                Severity.Info,
                $"Pas de redémarrage depuis {(int)s.Uptime.TotalDays} jours",
                "Un arrêt avec le « démarrage rapide » de Windows ne remet pas le système à zéro.",
                "Redémarrer le PC (et non l'arrêter) pour finir les mises à jour et repartir sur une mémoire propre.",
                FindingTarget.None));

        // Other protection states produce no finding.
        switch (s.SystemProtection)
        {
            case ProtectionStatus.Disabled:
                f.Add(new Finding(
                    "restore.disabled",
                    FindingCategory.System,
                    Severity.Warning,
                    "Points de restauration désactivés",
                    "Windows ne crée aucun point de restauration : après une mise à jour ou une installation qui tourne mal,"
                        + " impossible de revenir en arrière.",
                    "Activer la protection du système (Windows réserve quelques Go sur le disque).",
                    FindingTarget.RestorePoints));
                break;
            case ProtectionStatus.DisabledByPolicy:
                f.Add(new Finding(
                    "restore.policy",
                    FindingCategory.System,
                    Severity.Info,
                    "Points de restauration désactivés par une stratégie",
                    "Une stratégie de groupe (souvent sur les PC d'entreprise) empêche Windows de créer des points de restauration.",
                    "Voir avec l'administrateur du PC.",
                    FindingTarget.Technician));
                break;
            case ProtectionStatus.Enabled:
                f.Add(new Finding(
                    "restore.ok",
                    FindingCategory.System,
                    Severity.Ok,
                    "Points de restauration activés",
                    "Windows peut revenir à un état antérieur en cas de problème."));
                break;
        }

        // 365 × 5 = 1825 days with no leap days, so the threshold lands a day or two before five
        // calendar years. Only the BIOS year is shown.
        if (s.BiosDate is { } bios && today - bios > TimeSpan.FromDays(365 * 5))
            f.Add(new Finding(
                "bios.old",
                FindingCategory.System,
                Severity.Info,
                $"BIOS ancien ({bios.Year})",
                "Les mises à jour du BIOS corrigent des problèmes de stabilité, de compatibilité et de sécurité.",
                "Vérifier sur le site du fabricant s'il existe une version plus récente (opération délicate : à confier à un technicien).",
                FindingTarget.Technician));
    }

    /// <summary>
    /// Used only for the KMS decision. Unlike the servicing table below, it also accepts Server
    /// editions.
    /// </summary>
    private static bool IsBusinessEdition(OsInfo os)
        => os.EditionId.StartsWith("Enterprise", StringComparison.OrdinalIgnoreCase)
        || os.EditionId.StartsWith("Education", StringComparison.OrdinalIgnoreCase)
        || os.EditionId.StartsWith("Server", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// End of servicing of the Windows 11 releases. Home and Pro share a timeline;
    /// Enterprise and Education get one more year. Null for any other build.
    /// </summary>
    internal static DateTime? WindowsEndOfServicing(OsInfo os)
    {
        // Server editions are not "business" here, so they get the Home/Pro dates. The match is on
        // the start of EditionId, without regard to case.
        bool business = os.EditionId.StartsWith("Enterprise", StringComparison.OrdinalIgnoreCase)
            || os.EditionId.StartsWith("Education", StringComparison.OrdinalIgnoreCase);

        // Only builds listed here have an end date; any other build returns null and is treated as
        // supported.
        return os.Build switch
        {
            22000 => business ? new DateTime(2024, 10, 8) : new DateTime(2023, 10, 10), // 21H2
            22621 => business ? new DateTime(2025, 10, 14) : new DateTime(2024, 10, 8), // 22H2
            22631 => business ? new DateTime(2026, 11, 10) : new DateTime(2025, 11, 11), // 23H2
            26100 => business ? new DateTime(2027, 10, 12) : new DateTime(2026, 10, 13), // 24H2
            26200 => business ? new DateTime(2028, 10, 10) : new DateTime(2027, 10, 12), // 25H2
            _ => null,
        };
    }

    /// <summary>
    /// Judges installed RAM size, current memory load, channel layout and module speed, using
    /// module data when present.
    /// </summary>
    private static void Memory(MachineSnapshot s, List<Finding> f)
    {
        // Module capacities are summed with an unsigned accumulator. With no modules reported, the
        // OS total is used instead, and the result is converted to GiB.
        double gb = (s.MemoryModules.Count > 0 ? s.MemoryModules.Aggregate(0UL, (a, m) => a + m.CapacityBytes) : s.TotalMemoryBytes) / (double)GiB;
        double rounded = Math.Round(gb);

        // The thresholds sit below 4 and 8: a total of 3.5 GiB gives Critical "Seulement 4 Go"
        // after rounding, and 6 GiB gives Warning. An unknown total of 0 skips both.
        if (gb > 0 && gb < 3.8)
            f.Add(new Finding(
                "ram.low", FindingCategory.Memory, Severity.Critical,
                $"Seulement {rounded} Go de RAM",
                "Windows 10 et 11 sont très lents sous 4 Go : le disque sert de mémoire de secours en permanence.",
                "Ajouter de la RAM (8 Go minimum, 16 Go conseillés).",
                FindingTarget.Technician));
        else if (gb > 0 && gb < 7.5)
            f.Add(new Finding(
                "ram.medium", FindingCategory.Memory, Severity.Warning,
                $"{rounded} Go de RAM",
                "Suffisant pour la bureautique légère, mais vite saturé avec un navigateur et plusieurs applications.",
                "Passer à 16 Go pour un usage confortable.",
                FindingTarget.Technician));

        // Load findings are independent of the size findings. The 80 to 89 % case has a target but
        // a null suggestion.
        if (s.MemoryLoadPercent >= 90)
            f.Add(new Finding(
                "ram.load.high", FindingCategory.Memory, Severity.Warning,
                $"Mémoire saturée ({s.MemoryLoadPercent} % utilisés)",
                "Quand la RAM est pleine, Windows ralentit fortement.",
                "Fermer les applications inutiles ou utiliser l'optimisation de la mémoire.",
                FindingTarget.Ram));
        else if (s.MemoryLoadPercent >= 80)
            f.Add(new Finding(
                "ram.load", FindingCategory.Memory, Severity.Info,
                $"Mémoire bien remplie ({s.MemoryLoadPercent} % utilisés)",
                "Il reste peu de marge pour ouvrir de nouvelles applications.",
                null,
                FindingTarget.Ram));

        var modules = s.MemoryModules;
        // Without module details the channel, speed and Ok checks cannot run, so the method stops
        // here.
        if (modules.Count == 0) return;

        // Single channel: one module on a board with two or more slots.
        if (modules.Count == 1 && s.MemorySlots is null or >= 2)
        {
            // Null slot count is treated like two or more. A single module in a one-slot board
            // gets neither this nor the mismatch finding.
            f.Add(new Finding(
                "ram.single-channel", FindingCategory.Memory, Severity.Warning,
                "Une seule barrette de RAM (simple canal)",
                "Avec deux barrettes identiques (double canal), la mémoire est plus rapide : gain net sur la carte graphique intégrée et sur de nombreuses applications.",
                "Ajouter une barrette identique à celle en place.",
                FindingTarget.Technician));
        }
        else if (modules.Select(m => m.CapacityBytes).Distinct().Count() > 1)
        {
            // Reached only when there is more than one module, or one module in a single-slot
            // board, where Distinct gives 1 and nothing fires.
            f.Add(new Finding(
                "ram.mismatch", FindingCategory.Memory, Severity.Info,
                "Barrettes de RAM de tailles différentes",
                "Le double canal peut être partiel, ce qui limite les performances de la mémoire.",
                "Idéalement, utiliser des barrettes identiques par paires.",
                FindingTarget.Technician));
        }

        // The slowest configured and slowest rated speeds across modules are compared. The memory
        // type is taken from the first module only.
        uint actual = modules.Min(m => m.ConfiguredSpeedMhz);
        uint rated = modules.Min(m => m.RatedSpeedMhz);
        var type = modules[0].MemoryType;

        // A 100 MHz margin ignores small differences. For example, rated 3200 and running 2666
        // gives 3200 > 2766 and is flagged; a configured speed of 0 skips both speed checks.
        if (actual > 0 && rated > actual + 100)
        {
            f.Add(new Finding(
                "ram.underclocked", FindingCategory.Memory,
                s.Chassis == ChassisKind.Desktop ? Severity.Warning : Severity.Info,
                $"La RAM tourne à {actual} MHz au lieu de {rated} MHz",
                "Les barrettes supportent une vitesse supérieure à celle utilisée.",
                s.Chassis == ChassisKind.Desktop
                    ? "Activer le profil XMP/EXPO dans le BIOS (technicien)."
                    : "Sur un portable, la vitesse est souvent imposée par le fabricant.",
                FindingTarget.Technician));
        }
        else if (s.Chassis == ChassisKind.Desktop && actual > 0 && IsJedecBaseSpeed(type, actual))
        {
            // Desktops only. IsJedecBaseSpeed knows two type codes and returns false for any
            // other, so other types never get this hint. For example, a type-26 module at 2400 MHz
            // is flagged, while one at 3200 is not.
            f.Add(new Finding(
                "ram.xmp", FindingCategory.Memory, Severity.Info,
                $"RAM à la vitesse standard ({actual} MHz)",
                "Si vos barrettes sont vendues pour une vitesse plus élevée, elles ne l'utilisent pas encore.",
                "Vérifier le profil XMP/EXPO dans le BIOS (technicien).",
                FindingTarget.Technician));
        }

        // This Ok finding is independent of the speed findings above, so a balanced but
        // underclocked pair gets both. The title uses the rounded total from the top of the
        // method.
        if (modules.Count >= 2
            && modules.Select(m => m.CapacityBytes).Distinct().Count() == 1)
        {
            f.Add(new Finding(
                "ram.ok", FindingCategory.Memory, Severity.Ok,
                $"{rounded} Go de RAM en double canal{(actual > 0 ? $" à {actual} MHz" : "")}",
                "Configuration mémoire équilibrée."));
        }
    }

    /// <summary>True when the speed is the JEDEC base for the type, which is what boards run by default.</summary>
    private static bool IsJedecBaseSpeed(uint smbiosType, uint mhz) => smbiosType switch
    {
        26 => mhz <= 2666,    // DDR4 base 2666
        34 => mhz <= 4800,    // DDR5 base 4800
        _ => false,
    };

    /// <summary>
    /// Checks the system disk's media, each disk's health, disk maintenance settings, the leftover
    /// Windows.old folder and free space on the system drive.
    /// </summary>
    private static void Storage(MachineSnapshot s, List<Finding> f)
    {
        var system = s.Disks.FirstOrDefault(d => d.IsSystemDisk);
        if (system is not null)
        {
            // Only HDD and SSD media produce a finding; any other media on the system disk gives
            // nothing.
            switch (system.Media)
            {
                case DiskMedia.Hdd:
                    f.Add(new Finding(
                        "disk.system-hdd", FindingCategory.Storage, Severity.Critical,
                        "Windows est installé sur un disque dur mécanique",
                        "C'est la cause n° 1 de lenteur : démarrage, ouverture des applications et mises à jour sont jusqu'à 5 à 10 fois plus lents qu'avec un SSD.",
                        "Remplacer le disque système par un SSD (le gain le plus visible possible).",
                        FindingTarget.Technician));
                    break;
                case DiskMedia.Ssd:
                    f.Add(new Finding(
                        "disk.system-ssd", FindingCategory.Storage, Severity.Ok,
                        system.Bus == DiskBus.Nvme ? "Windows est sur un SSD NVMe" : "Windows est sur un SSD",
                        system.Name));
                    break;
            }
        }

        foreach (var d in s.Disks)
        {
            // Assess returns a verdict, reasons and advice. The reasons are joined into one
            // sentence and its first letter is uppercased below.
            var a = DiskHealthAnalyzer.Assess(d.Health, d.Media, d.Reliability);
            string why = string.Join(", ", a.Reasons);

            // Only Replace and Watch are reported, each with the disk name in the id. Healthy
            // disks produce no per-disk finding.
            if (a.Verdict == DiskVerdict.Replace)
                f.Add(new Finding("disk.unhealthy." + d.Name, FindingCategory.Storage, Severity.Critical,
                    "Disque à remplacer : " + d.Name,
                    char.ToUpperInvariant(why[0]) + why[1..] + ". Des données peuvent être perdues à tout moment.",
                    a.Advice, FindingTarget.Technician));
            else if (a.Verdict == DiskVerdict.Watch)
                f.Add(new Finding("disk.warning." + d.Name, FindingCategory.Storage, Severity.Warning,
                    "Disque à surveiller : " + d.Name,
                    char.ToUpperInvariant(why[0]) + why[1..] + ".",
                    a.Advice, FindingTarget.Technician));
        }

        // Weekly defragmentation for HDDs and the TRIM signal for SSDs: Windows ships
        // with both, but they can have been turned off on this PC.
        var maintenance = s.DiskMaintenance;
        // Both maintenance flags are nullable; only an explicit true or false triggers a finding.
        if (maintenance is not null)
        {
            // TRIM being off matters only if at least one disk is an SSD.
            if (maintenance.TrimDisabled == true
                && s.Disks.Any(d => d.Media == DiskMedia.Ssd))
                f.Add(new Finding(
                    "disk.trim-off", FindingCategory.Storage, Severity.Warning,
                    "TRIM désactivé pour les SSD",
                    "Windows ne signale plus au SSD les fichiers effacés : les écritures ralentissent avec le temps et le SSD s'use plus vite. Souvent coupé par un ancien réglage ou un autre « optimiseur ».",
                    "Lancer « Optimiser les disques » dans Réparation.",
                    FindingTarget.Repair));

            // Severity rises to Warning when an HDD is present, since defragmentation is then lost
            // too.
            if (maintenance.ScheduledOptimizationEnabled == false)
                f.Add(new Finding(
                    "disk.optimize-off", FindingCategory.Storage,
                    s.Disks.Any(d => d.Media == DiskMedia.Hdd) ? Severity.Warning : Severity.Info,
                    "Entretien automatique des disques désactivé",
                    "Windows n'optimise plus ses lecteurs chaque semaine : défragmentation des disques durs et TRIM des SSD.",
                    "Lancer « Optimiser les disques » dans Réparation : l'entretien automatique est réactivé.",
                    FindingTarget.Repair));
        }

        // Leftover from a big update or reinstall, kept to go back to the previous Windows build.
        if (s.PreviousWindows is { Bytes: null or >= (long)GiB } old)
        {
            // The drive is "tight" when under 25 GiB is free, or when free space is under a fifth
            // of the total. For example, 90 GiB free on 500 GiB: 450 < 500, so Warning.
            bool tight = s.SystemDrive is { TotalBytes: > 0 } drive
                && (drive.FreeBytes < 25 * GiB || drive.FreeBytes * 5 < drive.TotalBytes);

            // The size is shown with one optional decimal in French form, for example "12,5 Go".
            // An unknown size gives the generic "(plusieurs Go)" title.
            f.Add(new Finding(
                "disk.windows-old", FindingCategory.Storage,
                tight ? Severity.Warning : Severity.Info,
                old.Bytes is { } size ? $"Ancienne installation de Windows : {(size / (double)GiB).ToString("0.#", Fr)} Go" : "Ancienne installation de Windows (plusieurs Go)",
                "Le dossier Windows.old garde la version précédente de Windows depuis le "
                    + old.Date.ToString("d MMMM yyyy", Fr) + ", pour pouvoir revenir en arrière.",
                "Si Windows fonctionne bien depuis la mise à jour, le supprimer dans Nettoyage (« Ancienne installation de Windows »).",
                FindingTarget.Cleanup));
        }

        // A total of 0 (unknown) skips the space findings entirely.
        var c = s.SystemDrive;
        if (c is { TotalBytes: > 0 })
        {
            double freeGb = c.FreeBytes / (double)GiB;
            double freePercent = 100.0 * c.FreeBytes / c.TotalBytes;
            string detail = $"{freeGb.ToString("0.#", Fr)} Go libres sur {c.Letter} ({freePercent:0} %)";

            // Either limit triggers: under 10 % or under 10 GiB is Critical; under 20 % or under
            // 25 GiB is Warning. For example, 40 GiB free of 256 GiB is 15.6 % and gives Warning.
            if (freePercent < 10 || freeGb < 10)
                f.Add(new Finding("disk.space.critical", FindingCategory.Storage, Severity.Critical,
                    "Disque " + c.Letter + " presque plein",
                    detail + ". Windows manque de place pour ses mises à jour et sa mémoire virtuelle.",
                    "Lancer le nettoyage et déplacer les gros fichiers.", FindingTarget.Cleanup));
            else if (freePercent < 20 || freeGb < 25)
                f.Add(new Finding("disk.space.low", FindingCategory.Storage, Severity.Warning,
                    "Peu d'espace libre sur " + c.Letter,
                    detail + ".",
                    "Lancer le nettoyage.", FindingTarget.Cleanup));
            else
                f.Add(new Finding("disk.space.ok", FindingCategory.Storage, Severity.Ok, detail,
                    "Espace disque suffisant."));
        }
    }

    /// <summary>
    /// Reports a performance cap while on mains power, then an Ok summary of the CPU.
    /// </summary>
    private static void Processor(MachineSnapshot s, List<Finding> f)
    {
        // Skipped on battery, where a lower cap can come from power saving. Below 90 % is flagged,
        // for example 72 % shows as "72 %".
        if (s.CpuPerformanceLimitPercent is { } limit && s.OnAcPower && limit < 90)
        {
            f.Add(new Finding(
                "cpu.throttled", FindingCategory.Processor, Severity.Warning,
                $"Processeur bridé ({limit:0} % de ses performances)",
                "Le processeur est limité, le plus souvent à cause de la chaleur (poussière, pâte thermique sèche) ou d'un mode d'alimentation économique.",
                "Vérifier le mode d'alimentation, puis faire nettoyer l'intérieur du PC.",
                FindingTarget.Technician));
        }

        // A cache size of 0 is left out of the text, so a CPU with unknown caches shows only cores
        // and threads.
        if (s.Cpu is { } cpu)
            f.Add(new Finding(
                "cpu.info", FindingCategory.Processor, Severity.Ok,
                cpu.Name,
                $"{cpu.Cores} cœurs / {cpu.Threads} threads"
                    + (cpu.L2CacheKb > 0 ? ", cache L2 " + FormatCache(cpu.L2CacheKb) : "")
                    + (cpu.L3CacheKb > 0 ? ", cache L3 " + FormatCache(cpu.L3CacheKb) : "")
                    + ". Les caches sont gérés automatiquement par Windows."));
    }

    /// <summary>
    /// Below 1024 KB the size stays in Ko; above it, it is converted to Mo with one optional French
    /// decimal. For example, 1536 gives "1,5 Mo" and 32768 gives "32 Mo".
    /// </summary>
    private static string FormatCache(uint kb) => kb < 1024 ? $"{kb} Ko" : $"{(kb / 1024.0).ToString("0.#", Fr)} Mo";

    private static void Graphics(MachineSnapshot s, DateTime today, List<Finding> f)
    {
        // Each adapter is judged alone by its name. A generic display adapter is flagged first;
        // among vendor names only the driver age is checked, and any other adapter produces
        // nothing.
        foreach (var gpu in s.Gpus)
        {
            // Both the English and the French name of the generic adapter are matched, without
            // regard to case.
            if (gpu.Name.Contains("Basic Display", StringComparison.OrdinalIgnoreCase)
                || gpu.Name.Contains("Carte vidéo de base", StringComparison.OrdinalIgnoreCase))
            {
                f.Add(new Finding(
                    "gpu.no-driver", FindingCategory.Graphics, Severity.Warning,
                    "Aucun pilote de carte graphique installé",
                    "Windows utilise un pilote générique : affichage lent, résolution limitée, pas d'accélération vidéo.",
                    "Installer le pilote du fabricant (NVIDIA, AMD ou Intel).",
                    FindingTarget.Technician));
            }
            else if (gpu.Name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
                || gpu.Name.Contains("AMD", StringComparison.OrdinalIgnoreCase)
                || gpu.Name.Contains("Radeon", StringComparison.OrdinalIgnoreCase)
                || gpu.Name.Contains("Intel", StringComparison.OrdinalIgnoreCase))
            {
                // A null driver date produces nothing. The gpu name is in the id, so two adapters
                // with old drivers give two findings.
                if (gpu.DriverDate is { } date && (today - date).TotalDays > 548) // ~18 months
                {
                    f.Add(new Finding(
                        "gpu.old-driver." + gpu.Name, FindingCategory.Graphics, Severity.Info,
                        $"Pilote graphique ancien ({date:MM/yyyy})",
                        gpu.Name + " : les pilotes récents améliorent les performances en jeu et la stabilité.",
                        "Mettre à jour le pilote depuis le site du fabricant.",
                        FindingTarget.Drivers));
                }
            }
        }
    }

    private static void Battery(MachineSnapshot s, List<Finding> f)
    {
        // Skips when there is no battery, when the design capacity is 0 (which avoids dividing by
        // zero), or when the full-charge capacity is 0.
        if (s.Battery is not { DesignCapacity: > 0 } b || b.FullChargeCapacity == 0) return;

        // Wear is the lost share of design capacity. For example, 35000 of 50000 gives 30 %, an
        // Info, and 40 % or more gives a Warning. A capacity above design makes wear negative and
        // gives nothing.
        double wear = 100.0 * (1.0 - (double)b.FullChargeCapacity / b.DesignCapacity);

        if (wear >= 40)
            f.Add(new Finding(
                "battery.worn", FindingCategory.Battery, Severity.Warning,
                $"Batterie usée à {wear:0} %",
                "L'autonomie est fortement réduite par rapport à une batterie neuve.",
                "Envisager le remplacement de la batterie.",
                FindingTarget.Technician));
        else if (wear >= 20)
            f.Add(new Finding(
                "battery.aging", FindingCategory.Battery, Severity.Info,
                $"Batterie usée à {wear:0} %",
                "Usure normale avec le temps, l'autonomie commence à baisser."));
    }

    private static void Startup(MachineSnapshot s, List<Finding> f)
    {
        // A null count means unknown and produces no startup finding.
        if (s.EnabledStartupItems is { } n)
        {
            // 15 or more is a Warning and 8 to 14 is an Info; otherwise Ok, where "programme"
            // takes an s only above 1.
            if (n >= 15)
                f.Add(new Finding(
                    "startup.many", FindingCategory.Startup, Severity.Warning,
                    $"{s.EnabledStartupItems} programmes au démarrage",
                    "Chaque programme lancé avec Windows rallonge le démarrage et consomme de la mémoire en permanence.",
                    "Désactiver les programmes inutiles au démarrage.",
                    FindingTarget.Startup));
            else if (n >= 8)
                f.Add(new Finding(
                    "startup.some", FindingCategory.Startup, Severity.Info,
                    $"{s.EnabledStartupItems} programmes au démarrage",
                    "Certains ne sont probablement pas nécessaires.",
                    "Passer en revue les programmes au démarrage.",
                    FindingTarget.Startup));
            else
                f.Add(new Finding(
                    "startup.ok", FindingCategory.Startup, Severity.Ok,
                    $"{n} programme{(n > 1 ? "s" : "")} au démarrage",
                    "Démarrage léger."));
        }
    }

    /// <summary>
    /// One shared French culture for every date and decimal shown above, giving month names such as
    /// "mars" and comma decimals such as "12,5".
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
}
