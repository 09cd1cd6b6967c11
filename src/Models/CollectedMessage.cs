/*
 * Holds one collected message in the shape it is serialized to JSON, plus AnalysisResult, which
 * carries a category, a confidence, tags and extracted entities. Every stored property of
 * CollectedMessage pins its JSON key to its own name, so serializer options with a naming policy
 * leave the keys unchanged. MessageId, Content and Author only forward to Id, Body and From, and
 * the serializer skips them. Both constructors create their strings and collections up front, so
 * callers can read or append without null checks.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Torveto.Models;

public class CollectedMessage
{
    /// <summary>
    /// The key is written as "Id" even though MessageId reads and writes the same value, and
    /// MessageId itself never appears in the JSON.
    /// </summary>
    [JsonPropertyName("Id")]
    public string Id
    {
        get;
        set
        {
            field = value;
        }
    }

    [JsonPropertyName("Type")]
    public MessageType Type
    {
        get;
        set
        {
            field = value;
        }
    }

    [JsonPropertyName("Source")]
    public string Source
    {
        get;
        set
        {
            field = value;
        }
    }

    [JsonPropertyName("SourceId")]
    public string? SourceId
    {
        get;
        set
        {
            field = value;
        }
    }

    [JsonPropertyName("From")]
    public string From
    {
        get;
        set
        {
            field = value;
        }
    }

    [JsonPropertyName("To")]
    public string To
    {
        get;
        set
        {
            field = value;
        }
    }

    [JsonPropertyName("Subject")]
    public string? Subject
    {
        get;
        set
        {
            field = value;
        }
    }

    [JsonPropertyName("Body")]
    public string Body
    {
        get;
        set
        {
            field = value;
        }
    }

    /// <summary>
    /// OccurredAt and CollectedAt keep whatever offset they were given, since nothing here converts
    /// them to UTC.
    /// </summary>
    [JsonPropertyName("OccurredAt")]
    public DateTimeOffset OccurredAt
    {
        get;
        set
        {
            field = value;
        }
    }

    [JsonPropertyName("CollectedAt")]
    public DateTimeOffset CollectedAt
    {
        get;
        set
        {
            field = value;
        }
    }

    [JsonPropertyName("Status")]
    public MessageStatus Status
    {
        get;
        set
        {
            field = value;
        }
    }

    /// <summary>
    /// Attachments, Tags, Entities and Metadata are created empty by the constructor, so a new
    /// message serializes them as [] or {} instead of null.
    /// </summary>
    [JsonPropertyName("Attachments")]
    public List<string> Attachments
    {
        get;
        set
        {
            field = value;
        }
    }

    [JsonPropertyName("Category")]
    public MessageCategory Category
    {
        get;
        set
        {
            field = value;
        }
    }

    [JsonPropertyName("Tags")]
    public List<string> Tags
    {
        get;
        set
        {
            field = value;
        }
    }

    [JsonPropertyName("Entities")]
    public Dictionary<string, List<string>> Entities
    {
        get;
        set
        {
            field = value;
        }
    }

    [JsonPropertyName("Metadata")]
    public Dictionary<string, string> Metadata
    {
        get;
        set
        {
            field = value;
        }
    }

    /// <summary>
    /// ISO 8601 text of when the message was sent; the collector rewrites it to UTC.
    /// </summary>
    [JsonPropertyName("TimestampUtc")]
    public string TimestampUtc { get; set; } = "";

    /// <summary>
    /// "pending" until the message has been analysed.
    /// </summary>
    [JsonPropertyName("AnalysisStatus")]
    public string AnalysisStatus { get; set; } = "pending";

    /// <summary>Another name for Id; not stored on its own.</summary>
    [JsonIgnore]
    public string MessageId { get => Id; set => Id = value; }

    /// <summary>Another name for Body; not stored on its own.</summary>
    [JsonIgnore]
    public string Content { get => Body; set => Body = value; }

    /// <summary>Another name for From; not stored on its own.</summary>
    [JsonIgnore]
    public string Author { get => From; set => From = value; }

    /// <summary>
    /// The chained assignment sets all five non-nullable strings to empty. Subject and SourceId
    /// stay null, the two timestamps stay at default(DateTimeOffset), and the enums stay at their
    /// zero values.
    /// </summary>
    public CollectedMessage()
    {
        Id = Source = From = To = Body = "";
        Attachments = new();
        Tags = new();
        Entities = new();
        Metadata = new();
    }
}

public class AnalysisResult
{
    public MessageCategory Category
    {
        get;
        set
        {
            field = value;
        }
    }

    /// <summary>
    /// Confidence is a plain double, and nothing here limits its range.
    /// </summary>
    public double Confidence
    {
        get;
        set
        {
            field = value;
        }
    }

    public List<string> Tags
    {
        get;
        set
        {
            field = value;
        }
    }

    public Dictionary<string, List<string>> Entities
    {
        get;
        set
        {
            field = value;
        }
    }

    /// <summary>
    /// What the rule-based analyzer's patterns found, keyed like Entities.
    /// </summary>
    public Dictionary<string, List<string>> RuleBasedExtraction { get; set; } = new();

    /// <summary>
    /// Only the two collections are created here. Category stays at its zero value and Confidence
    /// at 0 until a caller sets them.
    /// </summary>
    public AnalysisResult()
    {
        Tags = new();
        Entities = new();
    }
}
