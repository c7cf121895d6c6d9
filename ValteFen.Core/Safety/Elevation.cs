using System.Security.Principal;

namespace ValteFen.Core.Safety;

public static class Elevation
{
    public static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // Under UAC a filtered token is not in the Administrators role until the process runs
        // elevated.
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}

/// <summary>
/// Arguments de relance. Le drapeau <c>--wait-for &lt;pid&gt;</c> désigne l'instance précédente,
/// dont l'instance relancée attend la fin.
/// </summary>
public static class RelaunchArguments
{
    /// <summary>Drapeau de relance.</summary>
    public const string Wait = "--wait-for";

    /// <summary>
    /// PID qui suit le premier drapeau de relance ; <see langword="null"/> si le drapeau est
    /// absent ou mal formé.
    /// </summary>
    public static int? PreviousInstance(IReadOnlyList<string> arguments)
    {
        // Only the first occurrence counts. It is matched case-insensitively.
        int i = arguments.ToList().FindIndex(a => a.Equals(Wait, StringComparison.OrdinalIgnoreCase));
        // If the flag is the last argument or is followed by a non-integer, the result is null.
        return i >= 0 && i + 1 < arguments.Count && int.TryParse(arguments[i + 1], out int pid) ? pid : null;
    }

    /// <summary>
    /// Ligne de commande au guillemetage de CreateProcess : un élément vide ou contenant espace,
    /// tabulation ou guillemet est entouré de guillemets, et les barres obliques inverses qui
    /// précèdent un guillemet sont doublées.
    /// </summary>
    public static string ToCommandLine(IEnumerable<string> arguments) =>
        string.Join(' ', arguments.Select(Quote));

    static string Quote(string a)
    {
        // A non-empty argument without space, tab or quote passes unchanged. Backslashes alone
        // never force quoting.
        if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            return a;
        var s = new System.Text.StringBuilder("\"");
        int backslashes = 0;
        foreach (char c in a)
        {
            if (c == '\\')
            {
                backslashes++;
            }
            else
            {
                // Backslashes before a quote are doubled, plus one to escape the quote, e.g. a\"b
                // becomes "a\\\"b". Backslashes elsewhere stay as they are.
                s.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
                backslashes = 0;
            }
        }
        // Trailing backslashes are doubled so the closing quote stays unescaped, e.g. C:\my dir\
        // becomes "C:\my dir\\".
        return s.Append('\\', backslashes * 2).Append('"').ToString();
    }

    /// <summary>
    /// Arguments sans la paire <c>--wait-for &lt;pid&gt;</c>.
    /// </summary>
    public static IEnumerable<string> Forwarded(IReadOnlyList<string> arguments)
    {
        for (int i = 0; i < arguments.Count; i++)
        {
            // Skips the flag and the next argument, even a non-numeric one. Every occurrence is
            // removed.
            if (arguments[i].Equals(Wait, StringComparison.OrdinalIgnoreCase))
                i++;
            else
                yield return arguments[i];
        }
    }
}
