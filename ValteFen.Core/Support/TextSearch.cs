using System.Globalization;
using System.Text;

namespace ValteFen.Core.Support;

/// <summary>Recherche rapide : sans accents, insensible à la casse, multi-mots (tous les mots doivent être présents).</summary>
public static class TextSearch
{
    public static IReadOnlyList<T> Find<T>(IEnumerable<T> items, string query, Func<T, string> title, Func<T, string> keywords, int max = 8)
    {
        // The query goes through the same normalization as the items, so punctuation splits words.
        // A blank query returns nothing.
        var words = Normalize(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return [];
        return items
            .Select(item =>
            {
                var titleText = Normalize(title(item));
                var allText = titleText + " " + Normalize(keywords(item));
                if (!words.All(w => ContainsWordStart(allText, w))) return (item, rank: -1);
                // Le titre commence par le premier mot recherché, puis tous les mots sont dans le titre, puis simple occurrence.
                var rank = titleText.StartsWith(words[0], StringComparison.Ordinal) ? 0 : words.All(w => ContainsWordStart(titleText, w)) ? 1 : 2;
                return (item, rank);
            })
            .Where(r => r.rank >= 0)
            .OrderBy(r => r.rank)
            .Take(max)
            .Select(r => r.item)
            .ToList();
    }

    public static string Normalize(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var builder = new StringBuilder(text.Length);
        // FormD splits accented letters into a base letter plus a combining mark, and the mark is
        // skipped below, so "é" becomes "e".
        var decomposed = text.Normalize(NormalizationForm.FormD);
        foreach (var c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            // Every non-alphanumeric character becomes a space, and runs are collapsed below. For
            // example, "Wi-Fi  5" becomes "wi fi 5".
            builder.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
        }
        return string.Join(' ', builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Le mot commence un mot du texte (« video » trouve « vidéo », « lent » trouve « lente »).</summary>
    private static bool ContainsWordStart(string text, string word)
    {
        // Every occurrence is checked because the first hit may sit inside a word.
        for (var i = text.IndexOf(word, StringComparison.Ordinal); i >= 0; i = text.IndexOf(word, i + 1, StringComparison.Ordinal))
        {
            if (i == 0 || text[i - 1] == ' ') return true;
        }
        return false;
    }
}
