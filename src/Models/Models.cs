/*
 * Shared model types: enums for a message's category, status and type and for the kind of a query,
 * plus the RrfFusion default constant. MessageCategory and MessageType serialize to JSON as their
 * member names; MessageStatus and QueryKind carry no such converter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torveto.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MessageCategory
{
    Uncategorized,
    Todo,
    Schedule,
    Verification,
    Finance,
    Logistics,
    Work,
    Personal,
    Promotion,
    Done,
    Info
}

public enum MessageStatus
{
    Collected,
    Uploaded,
    Failed
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MessageType
{
    Email,
    MeetingRecord,
    SMS,
    WeChat,
    Feishu,
    MeetingNote,
    Text,
    Image,
    Video,
    Voice,
    File,
    Link
}

public static class RrfFusion
{
    public const int DefaultK = 60;
}

public enum QueryKind
{
    Fact,
    Semantic,
    Time,
    Relation,
    Task,
    Overview
}
