namespace Torveto.Data;

/// <summary>
/// A synced file: its content travels inline (DataB64) or as a blob reference.
/// </summary>
public sealed record FileRow
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Mime { get; set; }
    public string? Ext { get; set; }
    public long Size { get; set; }
    public string? DataB64 { get; set; }
    public string? BlobPath { get; set; }
    public string? BlobSha256 { get; set; }
    public long? BlobSize { get; set; }
    public string? SpecialName { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool Deleted { get; set; }
    public DateTime? DeletedAt { get; set; }
    public long Seq { get; set; }
}
