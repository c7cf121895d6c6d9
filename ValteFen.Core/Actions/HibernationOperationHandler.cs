using System.IO;
using System.Text.Json;

namespace ValteFen.Core.Actions;

/// <summary>Active ou désactive l'hibernation ; l'état capturé est l'ancien réglage (vrai/faux).</summary>
public sealed class HibernationOperationHandler : IOperationHandler
{
    private readonly IHibernation _hibernation;

    public HibernationOperationHandler(IHibernation hibernation) => _hibernation = hibernation;

    public bool CanHandle(Operation operation) => operation is HibernationOperation;

    public bool IsSupported(Operation operation) => operation is HibernationOperation && _hibernation.IsSupported;

    public JsonElement Capture(Operation operation) => JsonSerializer.SerializeToElement(_hibernation.IsEnabled);

    public void Apply(Operation operation) => Set(((HibernationOperation)operation).Enabled);

    public void Restore(Operation operation, JsonElement before) => Set(before.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => throw new InvalidDataException("État illisible"),
    });

    public bool IsApplied(Operation operation)
        => operation is HibernationOperation h && _hibernation.IsEnabled == h.Enabled;

    // Nothing is written when hibernation already reads the wanted way.
    private void Set(bool enabled)
    {
        if (_hibernation.IsEnabled != enabled)
            _hibernation.SetEnabled(enabled);
    }
}
