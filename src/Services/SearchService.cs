using Torveto.Data;
using Torveto.Models;

namespace Torveto.Services;

/// <summary>
/// Hybrid search: fuse vector similarity + FTS5 keyword + structured (time/category)
/// + relation graph, then confidence-gate and have Torveto compose the reply.
/// </summary>
public class SearchService
{
    /// <summary>
    /// Scores at or above this count as a confident match; the gate compares fused scores against
    /// it.
    /// </summary>
    public const double ThresholdConfident = 0.35;
    /// <summary>
    /// Scores between this and ThresholdConfident form the uncertain band; below it nothing
    /// qualifies.
    /// </summary>
    public const double ThresholdMaybe = 0.15;

    private readonly ItemRepository _repo;
    private readonly VectorStore _vectors;
    private readonly AiService _ai;

    public SearchService(ItemRepository repo, VectorStore vectors, AiService ai)
    {
        _repo = repo; _vectors = vectors; _ai = ai;
    }

    /// <summary>
    /// Does nothing; callers may invoke it freely.
    /// </summary>
    public void InvalidateCache() { }

    public sealed record Reference(Item Item, string ChunkId, int ChunkIndex, string MatchedText, double Score);

    /// <summary>
    /// QueryType defaults to "fact" and References to null when a caller omits them.
    /// </summary>
    public sealed record Result(string Answer, List<Item> Sources, bool Confident,
        List<Reference>? References = null, string QueryType = "fact");
}
