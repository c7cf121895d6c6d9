using System.Text.Encodings.Web;
using System.Text.Json;

namespace ValteFen.Core.Network;

/// <summary>Réglage du chiffrement DNS (DoH) d’un serveur.</summary>
public sealed record DohServer(string ServerAddress, string DohTemplate, bool AutoUpgrade, bool AllowFallbackToUdp);

/// <summary>État d’origine du chiffrement DNS d’un serveur avant le premier changement.</summary>
public sealed record DohOriginal(bool Existed, string? Template, bool AutoUpgrade, bool AllowFallbackToUdp);
