using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;

namespace Torveto.Models;

public class CollectedMessage
{
    /// <summary>
    /// Wire names match the property names, so renaming a C# property keeps the stored JSON
    /// readable; changing the string breaks existing data.
    /// </summary>
    [JsonPropertyName("Id")]
    public string Id
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    [JsonPropertyName("Type")]
    public MessageType Type
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    [JsonPropertyName("Source")]
    public string Source
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    /// <summary>
    /// Nullable because not every source supplies its own identifier, unlike the required Source.
    /// </summary>
    [JsonPropertyName("SourceId")]
    public string? SourceId
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    [JsonPropertyName("From")]
    public string From
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    [JsonPropertyName("To")]
    public string To
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    /// <summary>
    /// Nullable because not every message type has a subject line.
    /// </summary>
    [JsonPropertyName("Subject")]
    public string? Subject
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    [JsonPropertyName("Body")]
    public string Body
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    /// <summary>
    /// DateTimeOffset keeps the sender's offset, so two messages sent at the same instant from
    /// different zones compare equal.
    /// </summary>
    [JsonPropertyName("OccurredAt")]
    public DateTimeOffset OccurredAt
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    /// <summary>
    /// Separate from OccurredAt, so ordering by collection time stays distinct from when the
    /// message was sent.
    /// </summary>
    [JsonPropertyName("CollectedAt")]
    public DateTimeOffset CollectedAt
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    [JsonPropertyName("Status")]
    public MessageStatus Status
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    [JsonPropertyName("Attachments")]
    public List<string> Attachments
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    [JsonPropertyName("Category")]
    public MessageCategory Category
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    [JsonPropertyName("Tags")]
    public List<string> Tags
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    /// <summary>
    /// Each key maps to a list, so one entity kind can hold several values for a single message.
    /// </summary>
    [JsonPropertyName("Entities")]
    public Dictionary<string, List<string>> Entities
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    [JsonPropertyName("Metadata")]
    public Dictionary<string, string> Metadata
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public CollectedMessage()
    {
    }
}

/// <summary>
/// Carries an analysis outcome whose category, tags and entities match the shapes used on
/// CollectedMessage, so they can be copied across field for field.
/// </summary>
public class AnalysisResult
{
    public MessageCategory Category
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    /// <summary>
    /// Double confidence travels with the category, so callers can weigh or ignore a low-confidence
    /// result.
    /// </summary>
    public double Confidence
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    public List<string> Tags
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    public Dictionary<string, List<string>> Entities
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AnalysisResult()
    {
    }
}
