using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Torveto.Services;

/// <summary>
/// Local store of embeddings, kept per item as a list of text chunks.
/// </summary>
public class VectorStore
{
    /// <summary>Max characters per indexed chunk.</summary>
    public const int MaxChunkChars = 200;
    /// <summary>Pieces shorter than this merge into the previous chunk.</summary>
    public const int MinChunkChars = 6;
    /// <summary>
    /// Splits after sentence-ending punctuation, after a comma only when spaces follow, and after
    /// line breaks; lookbehinds keep the delimiter on the preceding piece.
    /// </summary>
    private static readonly Regex SentenceSplit = new(
        @"(?<=[。！？!?…])|(?<=[，,][ \u3000]+)|(?<=[\r\n])",
        RegexOptions.Compiled);
    /// <summary>
    /// Matches text that already ends in punctuation or a line break, so no separator needs adding
    /// when joining pieces.
    /// </summary>
    private static readonly Regex SentenceEnd = new(@"[。！？!?…，,；;：:\r\n]$", RegexOptions.Compiled);

    private readonly string _dir;
    /// <summary>
    /// One semaphore per key, created on first use and never removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    public VectorStore(string dataDir) { _dir = dataDir; }

    private class ChunkEntry
    {
        public string ChunkId { set; get; }
        public int ChunkIndex { set; get; }
        public string Text { set; get; }
        public float[] Vector { set; get; }
        public string EmbeddingModel { set; get; }
        public int EmbeddingVersion { set; get; }
    }

    public sealed record SearchHit(string RecordId, string ChunkId, int ChunkIndex,
        string Text, double Score, string EmbeddingModel, int EmbeddingVersion);

    private class StoreFile
    {
        public Dictionary<string, List<ChunkEntry>> Items { set; get; }
    }

    /// <summary>Migrate a store to the current format: legacy entries
    /// become a single chunk_index 0 "general".</summary>
    private static void Normalize(StoreFile store)
    {
        // Throws if Items is null, so a file lacking it must be handled before this call.
        foreach (var list in store.Items.Values)
            foreach (var e in list)
            {
                if (e.ChunkId == null) e.ChunkId = "general";
                // Entries with a vector but no text are legacy; they get empty text, index 0, and
                // a blank model at version 0, marking them as unversioned.
                if (e.Text == null && e.Vector != null)
                {
                    e.Text = "";
                    e.ChunkIndex = 0;
                    e.EmbeddingModel = "";
                    e.EmbeddingVersion = 0;
                }
            }
    }
}
