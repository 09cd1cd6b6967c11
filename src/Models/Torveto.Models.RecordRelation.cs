using System;
using System.Runtime.CompilerServices;

namespace Torveto.Models;

public class RecordRelation
{
    /// <summary>
    /// Backing field for EventId; it is declared non-nullable while the property is nullable, so
    /// code reading the field must handle that difference.
    /// </summary>
    private string _eventId;

    public string RelationId
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    public string? UserId
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    /// <summary>
    /// A relation is directed from FromRecordId to ToRecordId; swapping them changes the meaning
    /// for types like derived_from and continues.
    /// </summary>
    public string FromRecordId
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    public string ToRecordId
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    /// <summary>相关、来源、延续、矛盾、归属</summary>
    public string RelationType
    {
        // Values are expected to be one of the RelationTypes constants.
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    public string? ProjectId
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    public string? EventId
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    public DateTime CreatedAt
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    public DateTime UpdatedAt
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    public DateTime? DeletedAt
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public RecordRelation()
    {
    }
}

/// <summary>
/// Stored strings for RelationType; renaming a value here breaks relations already saved under the
/// old string.
/// </summary>
public static class RelationTypes
{
    public const string RelatedTo = "related_to";

    public const string DerivedFrom = "derived_from";

    public const string Continues = "continues";

    public const string Contradicts = "contradicts";

    public const string BelongsTo = "belongs_to";

    /// <summary>
    /// Readonly only fixes the reference; the array's elements can still be overwritten by any
    /// caller.
    /// </summary>
    public static readonly string[] All;

    [MethodImpl(MethodImplOptions.NoInlining)]
    static RelationTypes()
    {
    }
}
