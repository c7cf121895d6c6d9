/*
 * Appends timestamped error entries to a log file and reads them back. Default picks a
 * machine-wide folder when a probe write succeeds there, and a per-user folder otherwise. Record,
 * ReadRecent and CountSince share one lock, so writes, rotation and reads within the process do
 * not interleave. Access and I/O failures are swallowed, so these calls do not throw on them.
 */
using System.Globalization;
using System.Text;

namespace ValteFen.Core.Support;

public sealed class ErrorJournal
{
    /// <summary>
    /// 512 KiB (524288 bytes); once the file exceeds this, the next Record rotates it.
    /// </summary>
    private const long MaxBytes = 512 * 1024;
    private readonly Lock _lock = new();

    public ErrorJournal(string filePath)
    {
        FilePath = filePath;
    }

    public string FilePath { get; }

    public static ErrorJournal Default()
    {
        var shared = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValteFen");
        if (CanWrite(shared))
        {
            return new ErrorJournal(Path.Combine(shared, "journal-erreurs.log"));
        }
        var user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValteFen");
        return new ErrorJournal(Path.Combine(user, "journal-erreurs.log"));
    }

    private static bool CanWrite(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            // The process id in the probe name keeps concurrent processes from colliding on the
            // same probe file.
            var probe = Path.Combine(folder, $".essai-{Environment.ProcessId}");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    public void Record(string context, Exception error) => Record(context, error.ToString());

    public void Record(string context, string detail)
    {
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > MaxBytes)
                {
                    // Rotation keeps a single older copy: any previous .ancien file is
                    // overwritten, so at most the current file and one older file exist.
                    File.Move(FilePath, FilePath + ".ancien", overwrite: true);
                }
                // Each entry is a bracketed local time in a fixed 19-character form, the context,
                // the trimmed detail, then a blank line. CountSince relies on this header shape.
                var entry = $"[{DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture)}] {context}{Environment.NewLine}{detail.Trim()}{Environment.NewLine}{Environment.NewLine}";
                File.AppendAllText(FilePath, entry, Encoding.UTF8);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                // Rien à faire pour l'utilisateur.
            }
        }
    }

    public string ReadRecent(int maxChars = 8000)
    {
        lock (_lock)
        {
            try
            {
                if (!File.Exists(FilePath)) return "";
                var text = File.ReadAllText(FilePath, Encoding.UTF8);
                // Keeps the tail, so a 10000-character log read with the default limit returns "…"
                // plus its last 8000 characters.
                return text.Length > maxChars ? "…" + text[^maxChars..] : text;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                return "";
            }
        }
    }

    public int CountSince(DateTime since)
    {
        // int.MaxValue disables truncation so every entry of the current file is seen; the rotated
        // .ancien copy is not read.
        var content = ReadRecent(int.MaxValue);
        var count = 0;
        foreach (var line in content.Split('\n'))
        {
            // Only header lines count: characters 1 to 19 must parse as the stamp. That stamp is
            // local time, so since should be local too.
            if (line.StartsWith('[') && line.Length > 20 && DateTime.TryParseExact(line.AsSpan(1, 19), "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var stamp) && stamp >= since)
            {
                count++;
            }
        }
        return count;
    }
}
