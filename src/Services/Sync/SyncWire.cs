/*
 * Defines the JSON shapes that sync sends and receives for items, chat messages, files and the
 * profile, with each property bound to a snake_case name. SyncService builds WireItem and
 * WireProfile when it gathers local changes, and reads WireItem and WireFile when it applies a
 * server response, converting times to UTC both ways. Nullable fields left out of the JSON stay
 * null, while bools and seq default to false and 0.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Torveto.Services.Sync;

/// <summary>
/// ApplyItem copies Label to the title and Notes to the content, falling back to Label and then to
/// an empty string, so an item with only a label gets it as both. An item pushed from a tombstone
/// carries only Id, Deleted and DeletedAt.
/// </summary>
public sealed class WireItem
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("apple_event_id")] public string? AppleEventid { get; set; }
    [JsonPropertyName("apple_calendar_id")] public string? AppleCalendarId { get; set; }
    [JsonPropertyName("category")] public string? Category { get; set; }
    [JsonPropertyName("label")] public string? Label { get; set; }
    [JsonPropertyName("time")] public string? Time { get; set; }
    [JsonPropertyName("until")] public string? Until { get; set; }
    [JsonPropertyName("location")] public string? Location { get; set; }
    [JsonPropertyName("notes")] public string? Notes { get; set; }
    [JsonPropertyName("recurrence")] public string? Recurrence { get; set; }
    [JsonPropertyName("created_at")] public DateTime? CreatedAt { get; set; }
    /// <summary>
    /// When this is absent, ApplyItem stamps the row with CreatedAt instead, and with the current
    /// time when that is absent too.
    /// </summary>
    [JsonPropertyName("updated_at")] public DateTime? UpdatedAt { get; set; }
    [JsonPropertyName("deleted")] public bool Deleted { get; set; }
    [JsonPropertyName("deleted_at")] public DateTime? DeletedAt { get; set; }
    [JsonPropertyName("done")] public bool Done { get; set; }
    [JsonPropertyName("starred")] public bool Starred { get; set; }
    [JsonPropertyName("p2p")] public bool P2p { get; set; }
    [JsonPropertyName("seq")] public long Seq { get; set; }
    [JsonPropertyName("reminded")] public string? Reminded { get; set; }
    /// <summary>
    /// ApplyItem stores this value in the item's ProjectName.
    /// </summary>
    [JsonPropertyName("project_id")] public string? ProjectId { get; set; }
    [JsonPropertyName("checklist_json")] public string? ChecklistJson { get; set; }
    [JsonPropertyName("links_json")] public string? LinksJson { get; set; }
    [JsonPropertyName("attachments_json")] public string? AttachmentsJson { get; set; }
}

/// <summary>
/// For a local message, SyncBlobSupport gives null for all three bubble fields.
/// </summary>
public sealed class WireChat
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("role")] public string Role { get; set; } = "";
    [JsonPropertyName("content")] public string Content { get; set; } = "";
    [JsonPropertyName("client_msg")] public string? ClientMsg { get; set; }
    [JsonPropertyName("created_at")] public DateTime? CreatedAt { get; set; }
    [JsonPropertyName("updated_at")] public DateTime? UpdatedAt { get; set; }
    [JsonPropertyName("deleted")] public bool Deleted { get; set; }
    [JsonPropertyName("deleted_at")] public DateTime? DeletedAt { get; set; }
    [JsonPropertyName("seq")] public long Seq { get; set; }
    [JsonPropertyName("bubble_mode")] public string? BubbleMode { get; set; }
    [JsonPropertyName("bubble_tap")] public string? BubbleTap { get; set; }
    [JsonPropertyName("bubble_alert")] public string? BubbleAlert { get; set; }
}

/// <summary>
/// ApplyFile first deletes any local file with the same id and stops there when Deleted is set.
/// Otherwise it writes the DataB64 bytes under the id plus Ext, so id a1 with Ext png becomes
/// a1.png in the uploads folder; with no DataB64, only the row is stored.
/// </summary>
public sealed class WireFile
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("mime")] public string? Mime { get; set; }
    /// <summary>
    /// Gather fills this only for files no larger than MaxFileBytes that still fit the round's
    /// budget.
    /// </summary>
    [JsonPropertyName("data_b64")] public string? DataB64 { get; set; }
    [JsonPropertyName("blob_path")] public string? BlobPath { get; set; }
    [JsonPropertyName("blob_sha256")] public string? BlobSha256 { get; set; }
    [JsonPropertyName("blob_size")] public long? BlobSize { get; set; }
    [JsonPropertyName("ext")] public string? Ext { get; set; }
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("created_at")] public DateTime? CreatedAt { get; set; }
    [JsonPropertyName("updated_at")] public DateTime? UpdatedAt { get; set; }
    [JsonPropertyName("deleted")] public bool Deleted { get; set; }
    [JsonPropertyName("deleted_at")] public DateTime? DeletedAt { get; set; }
    [JsonPropertyName("seq")] public long Seq { get; set; }
    [JsonPropertyName("special")] public string? Special { get; set; }
}

/// <summary>
/// Gather sends Setting, TimezoneOffset and UserLetter only when the local profile has UpdatedAtSeq
/// 0 and a setting; otherwise the request carries no profile.
/// </summary>
public sealed class WireProfile
{
    [JsonPropertyName("updated_at_seq")] public long UpdatedAtSeq { get; set; }
    [JsonPropertyName("setting")] public JsonObject? Setting { get; set; }
    [JsonPropertyName("timezone_offset")] public int? TimezoneOffset { get; set; }
    [JsonPropertyName("user_letter")] public string? UserLetter { get; set; }
    [JsonPropertyName("learned_patterns_json")] public string? LearnedPatternsJson { get; set; }
}
