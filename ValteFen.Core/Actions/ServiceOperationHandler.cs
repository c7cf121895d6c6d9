/*
 * Handles service start-type operations through an IServiceConfig. Capture stores the current
 * start type as a ServiceStartupState JSON element, Apply sets the requested type, and Restore
 * deserializes that element and sets it back. Apply and Restore check the name against ValidName
 * before touching the service, while Capture does not. IsApplied compares the live start type with
 * the requested one, so an unknown service (null) never counts as applied.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ValteFen.Core.Actions;

/// <summary>État du démarrage d'un service : type de démarrage avant application (durable).</summary>
public sealed record ServiceStartupState([property: JsonPropertyName("startType")] ServiceStartType StartType);

/// <summary>Capture, application et restauration du type de démarrage d'un service.</summary>
public sealed partial class ServiceOperationHandler : IOperationHandler
{
    private readonly IServiceConfig _services;

    public ServiceOperationHandler(IServiceConfig services) => _services = services;

    public bool CanHandle(Operation operation) => operation is ServiceStartupOperation;

    /// <summary>
    /// The name must be valid and the service present with a start type Capture can read.
    /// </summary>
    public bool IsSupported(Operation operation)
        => operation is ServiceStartupOperation op && ValidName().IsMatch(op.Service)
           && _services.GetStartType(op.Service) != null;

    public JsonElement Capture(Operation operation)
    {
        var op = (ServiceStartupOperation)operation;
        // Throwing here keeps a null start type out of the journal, since Restore could not
        // rebuild anything from it.
        var current = _services.GetStartType(op.Service)
            ?? throw new InvalidOperationException($"Service « {op.Service} » introuvable");
        return JsonSerializer.SerializeToElement(new ServiceStartupState(current));
    }

    public void Apply(Operation operation)
    {
        var op = (ServiceStartupOperation)operation;
        EnsureValid(op.Service);
        _services.SetStartType(op.Service, op.StartType);
    }

    public void Restore(Operation operation, JsonElement before)
    {
        var op = (ServiceStartupOperation)operation;
        EnsureValid(op.Service);
        var state = JsonSerializer.Deserialize<ServiceStartupState>(before)
            ?? throw new InvalidDataException("État illisible");
        _services.SetStartType(op.Service, state.StartType);
    }

    public bool IsApplied(Operation operation)
        => operation is ServiceStartupOperation op && _services.GetStartType(op.Service) == op.StartType;

    private static void EnsureValid(string name)
    {
        if (!ValidName().IsMatch(name))
            throw new ArgumentException($"Nom de service invalide : {name}");
    }

    /// <summary>
    /// Accepts 1 to 80 characters of letters, digits, underscore, dot or hyphen, with spaces
    /// allowed only inside: "Windows Update" matches, " wuauserv" does not.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_.\-](?:[A-Za-z0-9_.\- ]{0,78}[A-Za-z0-9_.\-])?$")]
    internal static partial Regex ValidName();
}
