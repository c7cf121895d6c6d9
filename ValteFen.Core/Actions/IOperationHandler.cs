/*
 * Contract for one kind of operation: recognise it, capture prior state as JSON, apply it, restore
 * that capture, and check support or application.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace ValteFen.Core.Actions;

public interface IOperationHandler
{
    bool CanHandle(Operation operation);
    JsonElement Capture(Operation operation);
    void Apply(Operation operation);
    void Restore(Operation operation, JsonElement before);
    bool IsApplied(Operation operation);
    bool IsSupported(Operation operation);
}
