namespace ValteFen.Core.Legal;

/// <summary>
/// Les textes juridiques embarqués avec l'application : le contrat affiché au premier
/// lancement, son numéro de version, les adresses du site, le texte de renonciation au
/// droit de rétractation et le résumé de la politique de confidentialité. Un seul
/// endroit pour tout ce qui relève du droit, pour ne jamais noter une version et en
/// montrer une autre.
/// </summary>
public static class LegalTexts
{
    /// <summary>
    /// Monte de chaque fois que le texte du contrat change de fond.
    /// </summary>
    public const string EulaVersion = "2026-09-19";

    /// <summary>
    /// These are const values, so the compiler copies them into every assembly that uses them.
    /// Changing one means rebuilding those assemblies.
    /// </summary>
    public const string PrivacyUrl = "https://pc-care.example/confidentialite";
    public const string TermsOfSaleUrl = "https://pc-care.example/cgv";

    /// <summary>Renonciation au droit de rétractation, acceptée à l'activation de la licence.</summary>
    public const string WithdrawalWaiver = "Je demande l'accès immédiat à la version complète et je renonce expressément à mon droit de rétractation de 14 jours dès l'activation de la licence.";

    /// <summary>
    /// Le résumé en clair de la politique de confidentialité.
    /// </summary>
    public const string PrivacySummary = "Pour vérifier la licence, seuls la clé et un identifiant irréversible de ce PC sont envoyés au serveur. Aucune statistique, aucun fichier ni historique ne quitte l'ordinateur : le diagnostic, les journaux et les rapports restent ici.";

    /// <summary>
    /// Le texte intégral du contrat de licence, lu depuis la ressource embarquée dans
    /// l'assembly : une modification du contrat passe par ce seul fichier de ressource.
    /// </summary>
    public static string Eula()
    {
        // The name must match the embedded resource exactly. If it does not, this throws instead
        // of showing an empty contract.
        using var stream = typeof(LegalTexts).Assembly.GetManifestResourceStream("ValteFen.Core.Legal.contrat-de-licence.txt")
            ?? throw new InvalidOperationException("Contrat de licence introuvable");
        // Without a byte order mark, StreamReader reads UTF-8, so the accents in the contract need
        // a UTF-8 file. Disposing the reader also closes the stream.
        using var reader = new StreamReader(stream);
        // The resource is read again on each call. Nothing is cached.
        return reader.ReadToEnd();
    }
}
