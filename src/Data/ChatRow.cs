/*
 * Holds one chat message for sync as a mutable record; Id, Role and Content start as empty strings
 * rather than null.
 */
using System;

namespace Torveto.Data;

/// <summary>
/// One chat message as sync carries it.
/// </summary>
public sealed record ChatRow
{
    public string Id { get; set; } = "";
    public string Role { get; set; } = "";
    public string Content { get; set; } = "";
    public string? ClientMsg { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool Deleted { get; set; }
    public DateTime? DeletedAt { get; set; }
    public long Seq { get; set; }
}
