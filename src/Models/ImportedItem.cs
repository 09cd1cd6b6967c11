namespace Torveto.Models;

/// <summary>
/// One entry of a workspace's item list (WorkspaceStore), made from a collected message or seeded
/// by a migration.
/// </summary>
public class ImportedItem
{
    public string? Id { get; set; }
    public string? AgentId { get; set; }
    public string? TimestampUtc { get; set; }
    public string? MessageSummary { get; set; }
    public string? ShortSummary { get; set; }
    public string? Intent { get; set; }
    public string? Domain { get; set; }
    public double Confidence { get; set; }
    public string? AnalysisStatus { get; set; }
    public string Source { get; set; } = "";
    /// <summary>Set on entries a migration wrote, so later runs can tell them apart.</summary>
    public string? MigratedBy { get; set; }
    public Observation[] Observations { get; set; } = [];
}

/// <summary>
/// One observed feature of an imported item and its value.
/// </summary>
public class Observation
{
    public string Feature { get; set; } = "";
    public string Value { get; set; } = "";
}
