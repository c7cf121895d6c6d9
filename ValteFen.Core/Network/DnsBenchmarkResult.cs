namespace ValteFen.Core.Network;

/// <param name="Median">Temps médian de réponse ; <c>null</c> si le serveur n'a jamais répondu.</param>
public sealed record DnsBenchmarkResult(
    string Server, string Label, TimeSpan? Median, int Answered, int Sent)
{
    /// <summary>Vrai si au moins une réponse est revenue.</summary>
    public bool Reachable => Answered > 0;
}
