using System.Text.Json;
using ValteFen.Core.Protection;

namespace ValteFen.Core.Actions;

/// <summary>
/// Désactive (met en commentaire) ou rétablit une ligne du fichier hosts ; l'état capturé dit si
/// la ligne était active avant.
/// </summary>
public sealed class HostsOperationHandler : IOperationHandler
{
    private readonly IHostsStore _hosts;

    public HostsOperationHandler(IHostsStore hosts) => _hosts = hosts;

    public bool CanHandle(Operation operation) => operation is HostsEntryOperation;

    public bool IsSupported(Operation operation) => operation is HostsEntryOperation && _hosts.Exists;

    public JsonElement Capture(Operation operation)
        => JsonSerializer.SerializeToElement(HostsFile.IsActive(_hosts.Read(), ((HostsEntryOperation)operation).Line));

    public void Apply(Operation operation)
    {
        var op = (HostsEntryOperation)operation;
        Set(op.Line, op.Active);
    }

    public void Restore(Operation operation, JsonElement before)
        => Set(((HostsEntryOperation)operation).Line, before.GetBoolean());

    public bool IsApplied(Operation operation)
        => operation is HostsEntryOperation op && HostsFile.IsActive(_hosts.Read(), op.Line) == op.Active;

    // SetActive returns the same text when the file already reads that way; the file is then
    // left untouched.
    private void Set(string line, bool active)
    {
        var text = _hosts.Read();
        var next = HostsFile.SetActive(text, line, active);
        if (!ReferenceEquals(next, text))
            _hosts.Write(next);
    }
}
