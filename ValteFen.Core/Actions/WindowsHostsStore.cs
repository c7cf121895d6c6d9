using System.IO;
using System.Text;
using ValteFen.Core.Protection;

namespace ValteFen.Core.Actions;

/// <summary>
/// Le fichier hosts de Windows, lu et écrit en Latin-1 : chaque octet garde sa valeur, quelle que
/// soit la langue des commentaires.
/// </summary>
public sealed class WindowsHostsStore : IHostsStore
{
    public bool Exists => File.Exists(HostsFile.DefaultPath);

    public string Read() => Encoding.Latin1.GetString(File.ReadAllBytes(HostsFile.DefaultPath));

    public void Write(string text) => File.WriteAllBytes(HostsFile.DefaultPath, Encoding.Latin1.GetBytes(text));
}
