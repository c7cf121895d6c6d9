using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ValteFen.Core.Repair;

/// <summary>Résultat d'un outil externe (DISM, SFC, …).</summary>
public sealed record CommandResult(int ExitCode, string Output);

/// <summary>
/// Lance un programme Windows et récupère sa sortie.
/// </summary>
public sealed class WindowsCommandRunner : ICommandRunner
{
    /// <summary>
    /// Runs once before first use; without the provider, GetEncoding fails for OEM code pages on
    /// .NET.
    /// </summary>
    static WindowsCommandRunner()
    {
        // Donne accès aux pages de codes OEM utilisées par les outils en ligne de commande.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public async Task<CommandResult> RunAsync(string executable, string arguments, Action<string>? onLine = null, CancellationToken ct = default)
    {
        // A bare name is resolved against the system directory and never through PATH.
        string path = Path.IsPathRooted(executable) ? executable : Path.Combine(Environment.SystemDirectory, executable);
        using var process = Process.Start(new ProcessStartInfo(path, arguments)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Environment.SystemDirectory,
        }) ?? throw new InvalidOperationException(executable + " n'a pas pu démarrer");

        // Cancelling kills the whole process tree, which disposing the process would not do. A
        // process that has already exited is ignored.
        using var registration = ct.Register(() =>
        {
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
        });

        // Standard error is drained and discarded so the tool cannot block on a full pipe.
        Task error = process.StandardError.BaseStream.CopyToAsync(Stream.Null, ct);

        // La sortie est lue par blocs et chaque ligne complète est transmise à mesure.
        // L'encodage est choisi au premier bloc : UTF-16 s'il contient un octet nul, sinon la page de codes OEM.
        var raw = new MemoryStream();
        byte[] buffer = new byte[4096];
        Decoder? decoder = null;
        var pending = new StringBuilder();
        int read;
        while ((read = await process.StandardOutput.BaseStream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            // All bytes are kept for the final Decode, whether or not lines are streamed.
            raw.Write(buffer, 0, read);
            if (onLine is null) continue;
            // The encoding is chosen once, from the first chunk; the decoder keeps its state, so a
            // character split across two chunks is still decoded correctly.
            decoder ??= (buffer.AsSpan(0, read).Contains((byte)0) ? Encoding.Unicode : OemEncoding).GetDecoder();
            var chars = new char[decoder.GetCharCount(buffer, 0, read)];
            decoder.GetChars(buffer, 0, read, chars, 0);
            foreach (char c in chars)
            {
                // CR and LF both end a line; "\r\n" gives a single line and blank lines are never
                // reported.
                if (c is '\n' or '\r')
                {
                    if (pending.Length > 0) { onLine(pending.ToString()); pending.Clear(); }
                }
                else if (c != '\0')
                {
                    pending.Append(c);
                }
            }
        }

        // The last line may have no line terminator.
        if (onLine is not null && pending.Length > 0) onLine(pending.ToString());

        await process.WaitForExitAsync(ct).ConfigureAwait(false);
        await error.ConfigureAwait(false);
        return new CommandResult(process.ExitCode, Decode(raw.ToArray()));
    }

    private static Encoding OemEncoding => Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);

    /// <summary>
    /// Décode la sortie complète : UTF-16 si plus d'un quart des octets sont nuls, sinon UTF-8 strict,
    /// avec la page de codes OEM en repli.
    /// </summary>
    internal static string Decode(byte[] bytes)
    {
        // For example, "AB" in UTF-16 is 41 00 42 00: 2 zero bytes out of 4 is more than 4 / 4 =
        // 1, so the text is read as UTF-16 and its BOM is removed.
        if (bytes.Length >= 2 && bytes.Count(b => b == 0) > bytes.Length / 4)
            return Encoding.Unicode.GetString(bytes).TrimStart('\uFEFF');
        // Strict UTF-8 throws on invalid bytes, which triggers the OEM fallback.
        try { return new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { return OemEncoding.GetString(bytes); }
    }
}
