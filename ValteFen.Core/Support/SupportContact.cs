/*
 * Holds fixed support and licence details and builds mailto links from them. Subject and body are
 * escaped, and the body is cut to its first 1500 characters before escaping.
 */
namespace ValteFen.Core.Support;

/// <summary>Coordonnées du support.</summary>
public static class SupportContact
{
    public const string Name = "Jean Exemple";
    public const string Email = "contact@support.example";
    public const string Phone = "01 02 03 04 05";
    public const string PhoneUri = "tel:+33102030405";
    public const string Website = "https://support.example";
    public const string LicensePrice = "30 €";

    public static string MailtoLink(string subject, string body) =>
        $"mailto:{Email}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body.Length > 1500 ? body[..1500] : body)}";

    public static string LicenseRequestLink() => MailtoLink("Licence ValteFen",
        $"Bonjour {Name.Split(' ')[0]},\n\nJe souhaite obtenir une licence ValteFen ({LicensePrice}, à vie) pour mon PC.\n\nMerci,\n");
}
