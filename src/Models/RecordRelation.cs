/*
 * Describes a link from one record to another, with timestamp and soft-delete fields, and lists
 * the relation kinds that RelationType may hold. Id and Kind are aliases that read and write
 * RelationId and RelationType, so a relation can be filled under either pair of names.
 */
using System;

namespace Torveto.Models;

public class RecordRelation
{
    private string _eventId;

    public string RelationId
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

    public string FromRecordId
    {
        get;
        set
        {
            field = value;
        }
    }

    public string ToRecordId
    {
        get;
        set
        {
            field = value;
        }
    }

    /// <summary>相关、来源、延续、矛盾、归属</summary>
    public string RelationType
    {
        get;
        set
        {
            field = value;
        }
    }

    public string? ProjectId
    {
        get;
        set
        {
            field = value;
        }
    }

    /// <summary>
    /// EventId uses an explicit backing field, and like UserId and ProjectId it starts null.
    /// </summary>
    public string? EventId
    {
        get => _eventId;
        set
        {
            _eventId = value;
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

    public DateTime? DeletedAt
    {
        get;
        set
        {
            field = value;
        }
    }

    /// <summary>The wire name of RelationId; both read and write the same value.</summary>
    public string Id
    {
        get => RelationId;
        set => RelationId = value;
    }

    /// <summary>The wire name of RelationType; both read and write the same value.</summary>
    public string Kind
    {
        get => RelationType;
        set => RelationType = value;
    }

    /// <summary>
    /// Deleted and DeletedAt are separate properties, so setting one leaves the other as it was.
    /// </summary>
    public bool Deleted { get; set; }

    /// <summary>
    /// Only the four required strings are set to empty. CreatedAt and UpdatedAt remain
    /// default(DateTime) until a caller sets them.
    /// </summary>
    public RecordRelation()
    {
        RelationId = FromRecordId = ToRecordId = RelationType = "";
    }
}

public static class RelationTypes
{
    public const string RelatedTo = "related_to";

    public const string DerivedFrom = "derived_from";

    public const string Continues = "continues";

    public const string Contradicts = "contradicts";

    public const string BelongsTo = "belongs_to";

    public static readonly string[] All;

    /// <summary>
    /// All holds the five constants in declaration order and is filled once, when the class is
    /// first used.
    /// </summary>
    static RelationTypes()
    {
        All = new[] { RelatedTo, DerivedFrom, Continues, Contradicts, BelongsTo };
    }
}
