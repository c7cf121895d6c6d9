namespace ValteFen.Core.Network;
/// <summary>
/// Asks a DNS server to resolve a name and reports how long it took.
/// </summary>
public interface IDnsProbe
{
    /// <summary>
    /// The time the server took, or null if it did not answer.
    /// </summary>
    Task<TimeSpan?> QueryAsync(string server, string domain, CancellationToken ct = default);
}
