using System;

namespace Torveto.Data;

/// <summary>
/// Keeps the stored timestamp text beside its parsed UTC value.
/// </summary>
public sealed record ChatRow(string Id, string Role, string Content, DateTime CreatedAtUtc, string CreatedAtRaw);
