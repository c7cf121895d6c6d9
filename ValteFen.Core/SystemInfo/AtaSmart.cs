using ValteFen.Core.Diagnostics;

namespace ValteFen.Core.SystemInfo;

public sealed record SmartAttribute(byte Id, byte Current, byte Worst, byte Threshold, ulong Raw)
{
    /// <summary>
    /// Un disque encore utilisable peut régresser jusqu'à son seuil constructeur.
    /// On prend donc en compte le SEUIL, jamais le pire passé, sinon un disque
    /// sain généreusement réglé serait déclaré mourant pour toujours.
    /// </summary>
    public bool IsFailing => Threshold is > 0 and < 254 && Current <= Threshold;
}

public static class AtaSmart
{
    // Pas de 12 octets et 30 entrées : structure imposée par la norme ACS-2,
    // elle ne dépend d'aucune marque de disque.
    private const int EntrySize = 12;
    private const int MaxEntries = 30;

    // Identifiants « durée de vie restante » selon les fabricants : le premier
    // présent avec une valeur plausible l'emporte.
    private static readonly byte[] LifeRemainingIds = [0xB1, 0xE7, 0xE9, 0xCA, 0xA9, 0xAD];

    private static readonly Dictionary<byte, string> Names = new()
    {
        [0x01] = "taux d'erreurs de lecture", [0x03] = "temps de démarrage du moteur",
        [0x05] = "secteurs réalloués", [0x07] = "erreurs de positionnement", [0x0A] = "reprises de rotation",
        [0xB1] = "usure des cellules", [0xC4] = "réallocations", [0xC5] = "secteurs instables",
        [0xC6] = "secteurs illisibles", [0xE7] = "durée de vie restante", [0xE9] = "usure des cellules"
    };

    /// <summary>
    /// Lit le secteur SMART READ DATA : 2 octets de version, puis 30 entrées de 12 octets
    /// (identifiant, 2 octets d'état, valeur courante, pire valeur, 6 octets de brut, réservé).
    /// Le secteur des seuils suit le même pas (identifiant, seuil, 10 octets réservés) ; un
    /// attribut sans seuil lu garde un seuil à 0, qui ne déclenche jamais d'alerte.
    /// </summary>
    public static IReadOnlyList<SmartAttribute> Parse(byte[] data, byte[] thresholds)
    {
        var limits = new Dictionary<byte, byte>();
        for (int i = 0; i < MaxEntries && 2 + (i + 1) * EntrySize <= thresholds.Length; i++)
        {
            var entry = thresholds.AsSpan(2 + i * EntrySize, EntrySize);
            if (entry[0] != 0) limits.TryAdd(entry[0], entry[1]);
        }

        var attributes = new List<SmartAttribute>();
        for (int i = 0; i < MaxEntries && 2 + (i + 1) * EntrySize <= data.Length; i++)
        {
            var entry = data.AsSpan(2 + i * EntrySize, EntrySize);
            // Identifiant 0 : emplacement vide.
            if (entry[0] == 0) continue;
            ulong raw = 0;
            for (int b = 5; b >= 0; b--) raw = raw << 8 | entry[5 + b];
            attributes.Add(new SmartAttribute(entry[0], entry[3], entry[4], limits.GetValueOrDefault(entry[0]), raw));
        }
        return attributes;
    }

    public static ValteFen.Core.Diagnostics.DiskReliability ToReliability(
        IReadOnlyList<SmartAttribute> attributes, ValteFen.Core.Diagnostics.DiskMedia media, string model)
    {
        // If an id appears more than once, the first entry wins.
        SmartAttribute? Find(byte id) => attributes.FirstOrDefault(a => a.Id == id);

        // Seuls les 32 bits bas du brut sont retenus pour les compteurs.
        ulong? Low32(byte id) => Find(id)?.Raw & 0xFFFF_FFFF;

        uint? temperature = null;
        // 0xC2 is tried before 0xBE, and only the low raw byte counts. A value of 0 or 100+ falls
        // through to the next id.
        foreach (var id in new byte[] { 0xC2, 0xBE })
        {
            var value = Find(id)?.Raw & 0xFF;
            if (value is > 0 and < 100) { temperature = (uint)(Find(id)!.Raw & 0xFF); break; }
        }

        uint? wear = null;
        // Le pourcentage déjà calculé par le disque vaut mieux qu'un compteur brut.
        if (media != ValteFen.Core.Diagnostics.DiskMedia.Hdd)
        {
            // Array order sets priority. Missing ids and a Current of 0 or above 100 are skipped.
            // For example, Current 93 gives wear 7.
            var life = LifeRemainingIds
                .Select(Find).FirstOrDefault(a => a is { Current: > 0 and <= 100 });
            wear = life is null ? null : (uint?)(100 - life.Current);
        }

        // Quantité réelle de données écrites par l'hôte, mesurée par le
        // disque lui-même.
        // Chiffre propre au firmware Samsung (compteur « Host Writes ») : un
        // autre constructeur y inscrirait autre chose, d'où le filtre de modèle.
        ulong? bytesWritten = null;
        // Non-Samsung models always leave bytes written null.
        if (model.Contains("Samsung", StringComparison.OrdinalIgnoreCase))
        {
            // A raw value of 0 means unknown. For example, raw 2,000,000 sectors gives
            // 1,024,000,000 bytes.
            var hostWrites = Find(0xF1);
            // Les secteurs de 512 octets restent l'unité d'interface retenue.
            bytesWritten = hostWrites is { Raw: > 0 } ? SmartMath.Multiply(hostWrites.Raw, 512UL) : null;
        }

        // Warnings follow attribute order. Unnamed ids show as two hex digits, e.g. 0xBB becomes
        // "attribut BB".
        var problems = attributes.Where(a => a.IsFailing)
            .Select(a => "seuil de défaillance SMART atteint : " + Names.GetValueOrDefault(a.Id, $"attribut {a.Id:X2}"))
            .ToList();

        // Zero becomes null. Low32 already fits in 32 bits, so the cast drops nothing.
        static uint? AsUInt(ulong? value) => value is > 0UL ? (uint)value.Value : null;

        // Sector counts keep a reported 0 instead of mapping it to null, unlike hours and cycles.
        return new DiskReliability(
            temperature,
            null,
            wear,
            AsUInt(Low32(0x09)),
            null,
            null,
            AsUInt(Low32(0x0C)),
            bytesWritten,
            null,
            Low32(0x05),
            Low32(0xC5),
            Low32(0xC6),
            null,
            problems);
    }
}
