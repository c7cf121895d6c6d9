/*
 * Exercises the support helpers: keyword search over feature entries, the on-disk error journal
 * and the technician mailto link. Each journal test writes under its own temporary directory,
 * which Dispose removes with everything in it.
 */
using ValteFen.Core.Support;
using Xunit;

namespace ValteFen.Tests;

public sealed class SupportTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("valtefen-support-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Entries as FeatureSearch lists them: title, screen, keywords.</summary>
    private static readonly (string Title, string Screen, string Keywords)[] Features =
    [
        ("Changer de DNS", "Réseau", "dns cloudflare quad9 google chiffré navigation plus rapide"),
        ("Réinitialiser le réseau", "Réparation", "internet ne marche plus pas de connexion cache dns"),
        ("Écrans bleus et plantages", "Réparation", "bsod écran bleu plante redémarre tout seul"),
        ("Réseau et Wi-Fi", "Réseau", "internet wifi signal ethernet câble vitesse lente connexion"),
    ];

    // Called as FeatureSearch.Find calls it: the screen name goes in with the keywords.
    private static IEnumerable<string> Find(string query) =>
        TextSearch.Find(Features, query, e => e.Title, e => $"{e.Screen} {e.Keywords}", 8).Select(e => e.Title);

    [Fact]
    public void Typed_problem_finds_features_title_first_without_accents_or_case()
    {
        // Both title matches come before "Changer de DNS", which matches only through its screen
        // name. "Écrans bleus" is left out because its screen is "Réparation".
        Assert.Equal(["Réseau et Wi-Fi", "Réinitialiser le réseau", "Changer de DNS"], Find("RESEAU"));
    }

    [Theory]
    [InlineData("   ")]                 // a blank query finds nothing
    [InlineData("cran")]                // inside a word ("écran") does not count
    [InlineData("ecran connexion")]     // every word must be found in the same entry
    public void Search_matches_only_word_starts_of_every_word(string query)
    {
        // "ecran" is in one entry and "connexion" is only in two others, so no single entry holds
        // both words.
        Assert.Empty(Find(query));
    }

    [Fact]
    public void Recorded_errors_are_read_back_and_counted_for_the_support_page()
    {
        // The "sous" folder does not exist yet, and the read-back below only passes if Record
        // creates it.
        var journal = new ErrorJournal(Path.Combine(_dir, "sous", "journal-erreurs.log"));

        journal.Record("Erreur fatale", new InvalidOperationException("Disque introuvable"));
        journal.Record("Mise à jour", "Mise à jour refusée : flux non signé.");

        var text = journal.ReadRecent(8000);
        Assert.Contains("] Erreur fatale", text);
        Assert.Contains("System.InvalidOperationException: Disque introuvable", text);
        // An entry is a header line ending with its title, followed by the message on the next
        // line.
        Assert.Contains("] Mise à jour" + Environment.NewLine + "Mise à jour refusée : flux non signé.", text);
        // Both entries were stamped just now, so a window of 30 days back counts 2 and a start one
        // minute ahead counts 0.
        Assert.Equal(2, journal.CountSince(DateTime.Now.AddDays(-30)));
        Assert.Equal(0, journal.CountSince(DateTime.Now.AddMinutes(1)));
    }

    [Fact]
    public void A_journal_that_cannot_be_written_is_skipped_silently()
    {
        // A plain file named as a folder makes the journal path impossible to create.
        var blocker = Path.Combine(_dir, "fichier");
        File.WriteAllText(blocker, "");
        var journal = new ErrorJournal(Path.Combine(blocker, "journal-erreurs.log"));

        journal.Record("Erreur fatale", new InvalidOperationException("boom"));

        Assert.Equal("", journal.ReadRecent());
        Assert.Equal(0, journal.CountSince(DateTime.MinValue));
    }

    [Fact]
    public void A_full_journal_is_rotated_before_the_new_entry()
    {
        var path = Path.Combine(_dir, "journal-erreurs.log");
        // The file holds 614,400 one-byte characters, enough to trigger rotation.
        File.WriteAllText(path, new string('x', 600 * 1024));
        var journal = new ErrorJournal(path);

        journal.Record("Erreur dans l'interface", "nouvelle");

        // The old file moves intact to the ".ancien" name, and the new entry starts a file of its
        // own.
        Assert.Equal(600 * 1024, new FileInfo(path + ".ancien").Length);
        Assert.Equal(1, journal.CountSince(DateTime.MinValue));
        Assert.DoesNotContain("x", journal.ReadRecent());
    }

    [Fact]
    public void Mail_to_the_technician_escapes_subject_and_body()
    {
        var link = SupportContact.MailtoLink("ValteFen : demande d'assistance", "Bonjour Jean,\n\nPC lent & écran noir");

        // Space becomes %20, ':' becomes %3A, apostrophe %27, comma %2C, newline %0A and '&' %26.
        // The 'é' becomes its two UTF-8 bytes, %C3%A9.
        Assert.Equal($"mailto:{SupportContact.Email}?subject=ValteFen%20%3A%20demande%20d%27assistance"
            + "&body=Bonjour%20Jean%2C%0A%0APC%20lent%20%26%20%C3%A9cran%20noir", link);
    }

    [Fact]
    public void Mail_body_is_cut_to_1500_characters()
    {
        var link = SupportContact.MailtoLink("s", new string('a', 1600));

        // The 1,600 characters are cut to exactly 1,500, with nothing added after them.
        Assert.EndsWith("&body=" + new string('a', 1500), link);
    }
}
