/*
 * Registry seam that reads a value's state at a location, writes typed JSON data there, and
 * deletes values or empty keys.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace ValteFen.Core.Actions;

public interface IRegistry
{
    RegistryValueState Read(RegistryLocation location);
    void Write(RegistryLocation location, RegistryValueKind kind, JsonElement data);
    void DeleteValue(RegistryLocation location);
    void DeleteKeyIfEmpty(RegistryLocation location);
}
