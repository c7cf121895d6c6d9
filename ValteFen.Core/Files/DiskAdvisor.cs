/*
 * Attaches advice (a label, a French explanation, a target and a keep flag) to a disk path. The
 * constructor fills two ordered tables from the machine's known locations. The first holds
 * full-path patterns: their placeholders are expanded and they are split into segments. The second
 * holds bare-name patterns, which can be limited to files or to folders. For tries the path table
 * first, then matches the path's last segment against the name table, and returns the first hit or
 * null.
 */
using System.IO.Enumeration;

namespace ValteFen.Core.Files;

public sealed class DiskAdvisor
{
    /// <summary>
    /// Shared instance built from DiskLocations.Current when the type is first used; the public
    /// constructor allows instances for other locations.
    /// </summary>
    public static DiskAdvisor Current { get; } = new(DiskLocations.Current);

    /// <summary>
    /// Path patterns stored already split into segments and checked in insertion order; a '*'
    /// segment, as after {Users}, matches any single folder name.
    /// </summary>
    private readonly List<(string[] Pattern, DiskAdvice Value)> _paths = [];
    /// <summary>
    /// Last-segment patterns: File null accepts files and folders, true accepts only files, false
    /// only folders.
    /// </summary>
    private readonly List<(string Pattern, bool? File, DiskAdvice Value)> _names = [];

    public DiskAdvisor(DiskLocations locations)
    {
        // Alias for Cleanup, passed positionally by most entries below.
        DiskAdviceTarget clean = DiskAdviceTarget.Cleanup;

        void paths(string template, string label, string text,
                   DiskAdviceTarget target = DiskAdviceTarget.None, bool keep = false)
        {
            // Each location loses its trailing backslash so a drive root such as C:\ becomes C:;
            // e.g. {Drive}\hiberfil.sys expands to C:\hiberfil.sys and is stored as the segments
            // C: and hiberfil.sys.
            string expanded = template.Replace("{Drive}", locations.SystemDrive.TrimEnd('\\'))
                                      .Replace("{Windows}", locations.Windows.TrimEnd('\\'))
                                      .Replace("{ProgramData}", locations.ProgramData.TrimEnd('\\'))
                                      .Replace("{ProgramFilesX86}", locations.ProgramFilesX86.TrimEnd('\\'))
                                      .Replace("{ProgramFiles}", locations.ProgramFiles.TrimEnd('\\'))
                                      .Replace("{Users}", locations.Users.TrimEnd('\\'));
            // Splitting once here lets For compare segment by segment without re-expanding
            // templates.
            _paths.Add((Split(expanded), new DiskAdvice(label, text, target, keep)));
        }

        // Name patterns are stored as given, with no placeholder expansion, and apply under any
        // folder on any drive.
        void names(string pattern, bool? file, string label, string text,
                   DiskAdviceTarget target = DiskAdviceTarget.None, bool keep = false)
            => _names.Add((pattern, file, new DiskAdvice(label, text, target, keep)));

        paths("{Drive}\\hiberfil.sys", "Fichier de veille prolongée",
            "Mémoire enregistrée pour la veille prolongée et le démarrage rapide. À retirer depuis " +
            "Optimisations > Performance (« Veille prolongée »), jamais à la main.",
            DiskAdviceTarget.Tweaks, keep: true);
        paths("{Drive}\\pagefile.sys", "Mémoire virtuelle",
            "Indispensable à Windows, qui en règle la taille tout seul. Ne pas le supprimer.", keep: true);
        paths("{Drive}\\swapfile.sys", "Mémoire virtuelle des applications",
            "Indispensable à Windows. Ne pas le supprimer.", keep: true);
        paths("{Drive}\\Windows.old", "Ancienne installation de Windows",
            "Gardée après une mise à jour majeure pour revenir en arrière. Supprimable depuis Nettoyage si Windows fonctionne bien depuis.",
            clean);
        paths("{Drive}\\$WINDOWS.~BT", "Restes de mise à niveau de Windows",
            "Fichiers d'une mise à niveau de Windows. Retirés par le nettoyage de l'ancienne installation de Windows.", clean);
        paths("{Drive}\\NVIDIA", "Restes d'installation du pilote NVIDIA",
            "Fichiers extraits à l'installation du pilote : supprimables depuis Nettoyage.", clean);
        paths("{Drive}\\AMD", "Restes d'installation du pilote AMD",
            "Fichiers extraits à l'installation du pilote : supprimables depuis Nettoyage.", clean);

        paths("{Windows}\\WinSxS", "Composants de Windows",
            "Indispensable. La taille affichée est exagérée : beaucoup de ces fichiers sont partagés avec " +
            "System32. Nettoyage > « Nettoyage des composants de Windows » retire les anciennes versions.",
            clean, keep: true);
        paths("{Windows}\\SoftwareDistribution", "Mises à jour de Windows",
            "Mises à jour téléchargées. Nettoyage > « Téléchargements de Windows Update » retire celles déjà installées.", clean);
        paths("{Windows}\\Installer", "Fichiers d'installation des programmes",
            "Indispensables pour réparer, mettre à jour ou désinstaller les programmes. Ne jamais les supprimer à la main.",
            keep: true);
        paths("{Windows}\\System32\\DriverStore", "Pilotes installés",
            "Indispensable. Nettoyage > « Anciens pilotes en double » retire les anciennes versions gardées par Windows.", clean, keep: true);
        paths("{Windows}\\Temp", "Fichiers temporaires de Windows",
            "Supprimables depuis Nettoyage.", clean);
        paths("{Windows}\\Logs", "Journaux de Windows",
            "Les anciens journaux sont supprimables depuis Nettoyage.", clean);
        paths("{Windows}\\LiveKernelReports", "Rapports de plantage",
            "Copies de la mémoire après un incident. Supprimables depuis Nettoyage (rapports d'erreurs).", clean);
        paths("{Windows}\\Minidump", "Fichiers de plantage",
            "Supprimables depuis Nettoyage (rapports d'erreurs).", clean);
        paths("{Windows}\\MEMORY.DMP", "Copie de la mémoire après un écran bleu",
            "Supprimable depuis Nettoyage (rapports d'erreurs).", clean);
        paths("{Windows}\\assembly", "Bibliothèques .NET Framework",
            "Indispensables aux programmes .NET, régénérées par Windows. Ne pas les supprimer à la main.", keep: true);
        // For requires equal segment counts, so this entry matches only the Windows folder itself;
        // the deeper Windows entries above never compete with it, and an unlisted subfolder such
        // as System32 falls through to the name table.
        paths("{Windows}", "Windows",
            "Le système lui-même, dont la taille affichée est exagérée : des fichiers partagés entre plusieurs " +
            "dossiers sont comptés plusieurs fois. Ne rien y supprimer à la main : Nettoyage retire ce qui peut l'être.",
            keep: true);

        paths("{ProgramData}\\Package Cache", "Copies d'installation",
            "Gardées par les installateurs (Visual Studio, Visual C++…) pour réparer et désinstaller. " +
            "Ne pas les supprimer à la main.", keep: true);
        paths("{ProgramData}\\Microsoft\\Windows\\WER", "Rapports d'erreurs",
            "Supprimables depuis Nettoyage.", clean);
        paths("{ProgramData}", "Données partagées des programmes",
            "Réglages et données des programmes pour tous les comptes. Ne pas supprimer à la main : " +
            "désinstallez plutôt le programme concerné.", keep: true);
        paths("{ProgramFiles}", "Programmes installés",
            "Désinstallez ceux qui ne servent plus depuis Logiciels.", DiskAdviceTarget.Software, keep: true);
        paths("{ProgramFilesX86}", "Programmes installés (32 bits)",
            "Désinstallez ceux qui ne servent plus depuis Logiciels.", DiskAdviceTarget.Software, keep: true);

        // The '*' segment stands for any account folder, so this matches Temp under every
        // account's AppData\Local.
        paths("{Users}\\*\\AppData\\Local\\Temp", "Fichiers temporaires",
            "Supprimables depuis Nettoyage.", clean);
        paths("{Users}\\*\\AppData\\Local\\CrashDumps", "Fichiers de plantage",
            "Supprimables depuis Nettoyage (rapports d'erreurs).", clean);
        paths("{Users}\\*\\AppData\\Local\\D3DSCache", "Cache des shaders",
            "Se reconstruit tout seul. Supprimable depuis Nettoyage.", clean);
        paths("{Users}\\*\\AppData\\Local\\NVIDIA", "Cache NVIDIA",
            "Surtout des caches de shaders, supprimables depuis Nettoyage.", clean);
        paths("{Users}\\*\\AppData\\Local\\Google\\Chrome", "Google Chrome",
            "Profils, historique et cache. Le cache se vide depuis Nettoyage, sans toucher aux mots de passe ni à l'historique.", clean);
        paths("{Users}\\*\\AppData\\Local\\Microsoft\\Edge", "Microsoft Edge",
            "Profils, historique et cache. Le cache se vide depuis Nettoyage, sans toucher aux mots de passe ni à l'historique.", clean);
        paths("{Users}\\*\\AppData\\Local\\BraveSoftware", "Brave",
            "Profils, historique et cache. Le cache se vide depuis Nettoyage, sans toucher aux mots de passe ni à l'historique.", clean);
        paths("{Users}\\*\\AppData\\Local\\Packages", "Applications du Microsoft Store",
            "Données des applications du Store (Photos, WhatsApp, jeux…). Désinstallez celles qui ne servent plus depuis Logiciels.",
            DiskAdviceTarget.Software);
        paths("{Users}\\*\\AppData\\Local\\Docker", "Docker",
            "Images et disques virtuels de Docker : à réduire depuis Docker (« Clean up »), jamais à la main.", keep: true);
        // Only the AppData folder itself matches here; deeper folders not listed above get no path
        // advice.
        paths("{Users}\\*\\AppData", "Données des applications",
            "Réglages, caches et données des applications de ce compte. Ouvrez-le pour voir laquelle prend de la " +
            "place ; ne supprimez rien sans savoir à quoi il sert.");
        paths("{Users}\\*\\Downloads", "Téléchargements",
            "Souvent plein d'installateurs déjà utilisés et de fichiers oubliés. Faites le tri avec Gros fichiers et doublons.",
            DiskAdviceTarget.Files);
        foreach ((string folder, string label) in new[]
                 { ("Documents", "Documents"), ("Pictures", "Images"), ("Videos", "Vidéos"),
                   ("Music", "Musique"), ("Desktop", "Bureau") })
        {
            // The doubled braces in the interpolated string leave a literal {Users} placeholder
            // for paths to expand, e.g. {Users}\*\Pictures labelled Images.
            paths($"{{Users}}\\*\\{folder}", label,
                "Fichiers personnels : ValteFen n'y touche jamais. Gros fichiers et doublons aide à retrouver les copies inutiles.",
                DiskAdviceTarget.Files);
        }
        // The trailing * matches any folder name that starts with OneDrive.
        paths("{Users}\\*\\OneDrive*", "OneDrive",
            "Fichiers OneDrive gardés sur ce PC. Clic droit > « Libérer de l'espace » les garde en ligne seulement, sans les supprimer.");
        // The accounts root itself, one segment shallower than every per-account pattern above.
        paths("{Users}", "Comptes utilisateurs",
            "Fichiers et données de chaque compte de ce PC.");

        // With null for the kind, the recycle bin matches whether the caller reports it as a file
        // or a folder.
        names("$Recycle.Bin", null, "Corbeille",
            "Fichiers supprimés, encore récupérables. Elle se vide depuis Nettoyage.", clean);
        names("System Volume Information", false, "Points de restauration et données système",
            "Géré par Windows, illisible même en administrateur. L'espace des points de restauration se règle dans la protection du système.",
            DiskAdviceTarget.RestorePoints, keep: true);
        names("WindowsApps", false, "Applications du Microsoft Store",
            "À désinstaller depuis Logiciels, jamais à la main.", DiskAdviceTarget.Software, keep: true);
        // Each game-library folder name becomes its own folder-only entry sharing one advice text.
        foreach (string library in new[] { "steamapps", "SteamLibrary", "Epic Games", "Riot Games",
                                           "XboxGames", "Ubisoft Game Launcher", "EA Games" })
        {
            names(library, false, "Jeux",
                "Désinstallez les jeux terminés depuis leur lanceur (Steam, Epic, Xbox…) : ils se réinstallent " +
                "quand vous voulez.");
        }
        // Extension patterns are file-only, so a folder named like disk.vhdx gets no advice from
        // them.
        foreach (string disk in new[] { "*.vhdx", "*.vhd", "*.vmdk", "*.vdi" })
        {
            names(disk, true, "Disque virtuel",
                "Disque d'une machine virtuelle, de WSL ou de Docker. À réduire depuis le logiciel concerné, jamais en le supprimant.",
                keep: true);
        }
        names("*.iso", true, "Image disque (ISO)",
            "Souvent un installateur déjà utilisé : supprimable si vous n'en avez plus besoin.", DiskAdviceTarget.Files);
        names("*.dmp", true, "Fichier de plantage",
            "Copie de la mémoire après un incident. Supprimable si le problème est réglé.");
    }

    /// <summary>
    /// Returns the first matching advice or null; isFile matters only for the name table, since
    /// path patterns carry no file or folder restriction.
    /// </summary>
    public DiskAdvice? For(string path, bool isFile)
    {
        // Both separator kinds are accepted, so C:/Windows and C:\Windows\ both give the segments
        // C: and Windows.
        string[] parts = Split(path);

        // First hit wins, so insertion order decides between two patterns of the same depth that
        // both match.
        foreach ((string[] pattern, DiskAdvice value) in _paths)
        {
            // Equal length is required, so a pattern advises only that exact depth, never its
            // descendants; each segment pair is wildcard-matched, ignoring case by default.
            if (pattern.Length == parts.Length
                && pattern.Zip(parts).All(pair => FileSystemName.MatchesSimpleExpression(pair.First, pair.Second)))
            {
                return value;
            }
        }

        // A path with no segments leaves an empty name for the name patterns to test.
        string name = parts.Length > 0 ? parts[^1] : "";
        foreach ((string pattern, bool? file, DiskAdvice value) in _names)
        {
            // An entry that requires the other kind is skipped; null accepts both.
            if (file is bool required && required != isFile)
            {
                continue;
            }
            if (FileSystemName.MatchesSimpleExpression(pattern, name))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// RemoveEmptyEntries drops the empty pieces left by doubled, leading or trailing separators.
    /// </summary>
    private static string[] Split(string path) => path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
}
