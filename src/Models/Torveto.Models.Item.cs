/*
 * Models an item stored in a table where some properties have columns of their own and the rest
 * travel together in one JSON meta column. The static options remove the column-backed properties
 * from the JSON contract, so MetaToJson writes only the others. FromMetaJson reads with the same
 * options, so it sets only those and leaves the column properties at constructor defaults for the
 * caller to fill. HasFile and SearchText are computed from other properties and are likewise kept
 * out of meta.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Torveto.Models;

public class Item
{
    /// <summary>
    /// ListJson serves both the tags column and the meta column. Its modifier leaves every type
    /// except Item untouched, so TagsToJson writes a plain JSON array.
    /// </summary>
    private static readonly JsonSerializerOptions ListJson;

    public string? Id
    {
        get;
        set
        {
            field = value;
        }
    }

    public string? Title
    {
        get;
        set
        {
            field = value;
        }
    }

    public string? Content
    {
        get;
        set
        {
            field = value;
        }
    }

    public string? Summary
    {
        get;
        set
        {
            field = value;
        }
    }

    public List<string>? Tags
    {
        get;
        set
        {
            field = value;
        }
    }

    public List<string>? People
    {
        get;
        set
        {
            field = value;
        }
    }

    public string? EventDate
    {
        get;
        set
        {
            field = value;
        }
    }

    public string? Todo
    {
        get;
        set
        {
            field = value;
        }
    }

    public string? FileName
    {
        get;
        set
        {
            field = value;
        }
    }

    public string? StoredName
    {
        get;
        set
        {
            field = value;
        }
    }

    public string? MimeType
    {
        get;
        set
        {
            field = value;
        }
    }

    public string? Status
    {
        get;
        set
        {
            field = value;
        }
    }

    public string? ContentType
    {
        get;
        set
        {
            field = value;
        }
    }

    public string? SourceType
    {
        get;
        set
        {
            field = value;
        }
    }

    public string? IndexStatus
    {
        get;
        set
        {
            field = value;
        }
    }

    public DateTime? IndexedAt
    {
        get;
        set
        {
            field = value;
        }
    }

    public string? IndexError
    {
        get;
        set
        {
            field = value;
        }
    }

    public DateTime CreatedAt
    {
        get;
        set
        {
            field = value;
        }
    }

    public DateTime UpdatedAt
    {
        get;
        set
        {
            field = value;
        }
    }

    public string? Origin
    {
        get;
        set
        {
            field = value;
        }
    }

    public string? SourceId
    {
        get;
        set
        {
            field = value;
        }
    }

    public string? UserId
    {
        get;
        set
        {
            field = value;
        }
    }

    public bool HasFile
    {
        // True when either a stored name or a file path is set; for example, StoredName null with
        // FilePath "a.jpg" gives true. Empty strings count as unset.
        get => !string.IsNullOrEmpty(StoredName) || !string.IsNullOrEmpty(FilePath);
    }

    public string? SearchText
    {
        // Joins the non-blank parts with newlines, with tags joined by spaces: Title "A", Summary
        // null, Content " " and Tags ["x","y"] give "A\nx y". An empty tag list joins to "" and
        // drops out, and when nothing is left the result is null rather than empty.
        get => string.Join("\n", new[] { Title, Summary, Content, Tags is null ? null : string.Join(" ", Tags) }
            .Where(s => !string.IsNullOrWhiteSpace(s))) is { Length: > 0 } text ? text : null;
    }

    // Columns of the item table (ItemRepository).
    public string? SourceHash { get; set; }
    public string? Type { get; set; }
    public bool BurnAfterReading { get; set; }
    public DateTime? RemindedAt { get; set; }
    public string? Path { get; set; }
    public bool Done { get; set; }

    // Kept in the item's meta JSON (MetaToJson).
    public string? FilePath { get; set; }
    public string? Thumb { get; set; }
    public ItemKind Kind { get; set; }
    public string? Reminder { get; set; }
    public DateTime? Due { get; set; }
    public string? Category { get; set; }
    public string? AppleEventid { get; set; }
    public string? AppleCalendarId { get; set; }
    public string? Time { get; set; }
    public string? Until { get; set; }
    public string? Location { get; set; }
    public string? Recurrence { get; set; }
    public bool Deleted { get; set; }
    public DateTime? DeletedAt { get; set; }
    public bool Starred { get; set; }
    public bool P2p { get; set; }
    public long Seq { get; set; }
    public string? RemindedJson { get; set; }
    public string? ProjectName { get; set; }
    public string? ChecklistJson { get; set; }
    public string? Links { get; set; }
    public string? AttachmentsJson { get; set; }

    /// <summary>The tags column: a JSON array, "[]" when Tags is null.</summary>
    public string TagsToJson() => JsonSerializer.Serialize(Tags ?? new List<string>(), ListJson);

    /// <summary>
    /// The meta column: every property that has no column of its own and is not at its default,
    /// or null when there is none. The same item always gives the same text.
    /// </summary>
    public string? MetaToJson()
    {
        // Defaults are omitted, so false flags, a zero Seq, null strings and Kind at its zero
        // value leave no key. A fresh Item therefore gives {}, and so null, because IndexStatus
        // and both timestamps are column properties.
        var json = JsonSerializer.Serialize(this, ListJson);
        return json == "{}" ? null : json;
    }

    /// <summary>
    /// Reverse of MetaToJson; the caller sets the column-backed properties. Meta that does not parse
    /// gives an item with defaults.
    /// </summary>
    public static Item FromMetaJson(string? meta)
    {
        if (string.IsNullOrEmpty(meta)) return new Item();
        // Deserialize runs the parameterless constructor first, so IndexStatus "pending" and the
        // current UTC timestamps survive, and keys of column properties are skipped. The literal
        // null falls back through ??, while only JsonException is caught and any other exception
        // propagates.
        try { return JsonSerializer.Deserialize<Item>(meta, ListJson) ?? new Item(); }
        catch (JsonException) { return new Item(); }
    }

    /// <summary>JSON names of the properties that ItemRepository stores in columns, not in meta.</summary>
    private static readonly HashSet<string> ColumnNames = new()
    {
        "id", "content", "type", "burnAfterReading", "remindedAt", "createdAt", "updatedAt", "sourceHash",
        "title", "tags", "indexStatus", "indexError", "path", "done", "userId", "hasFile", "searchText",
    };

    public Item()
    {
        // The index_status column is NOT NULL and starts at 'pending'.
        IndexStatus = "pending";
        // Both timestamps take the same instant, so a new item starts with CreatedAt equal to
        // UpdatedAt.
        CreatedAt = UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Static field initializers, ColumnNames among them, run before this body. The modifier runs
    /// only when the Item contract is first built, so the set is ready by then.
    /// </summary>
    static Item()
    {
        ListJson = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new JsonStringEnumConverter() },
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers =
                {
                    ti =>
                    {
                        if (ti.Type != typeof(Item)) return;
                        // Property names here already have the camel-case policy applied, which is
                        // why ColumnNames holds camelCase names. ToList copies the matches first,
                        // so removing them does not alter the sequence being enumerated.
                        foreach (var p in ti.Properties.Where(p => ColumnNames.Contains(p.Name)).ToList())
                            ti.Properties.Remove(p);
                    }
                }
            }
        };
    }
}
