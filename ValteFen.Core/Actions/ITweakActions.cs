using Microsoft.Win32;
using System.Text.Json;

namespace ValteFen.Core.Actions;

/// <summary>Seam pour l'hibernation.</summary>
public interface IHibernation
{
    bool IsSupported { get; }
    bool IsEnabled { get; }
    void SetEnabled(bool enabled);
}

/// <summary>Seam pour les modes de gestion de l'alimentation.</summary>
public interface IPowerApi
{
    Guid GetActiveScheme();
    void SetActiveScheme(Guid scheme);
    bool SchemeExists(Guid scheme);
    /// <summary>
    /// Null means no AC value could be read; this seam covers AC values only.
    /// </summary>
    uint? ReadAcValue(Guid scheme, Guid subgroup, Guid setting);
    void WriteAcValue(Guid scheme, Guid subgroup, Guid setting, uint value);
}

/// <summary>Seam données pour l'éditeur hosts.</summary>
public interface IHostsStore
{
    string Read();
    void Write(string text);
    /// <summary>
    /// Lets callers tell a missing hosts file apart from an empty one before calling Read.
    /// </summary>
    bool Exists { get; }
}
