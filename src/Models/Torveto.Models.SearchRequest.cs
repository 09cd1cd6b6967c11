using System;
using System.Runtime.CompilerServices;

namespace Torveto.Models;

/// <summary>
/// A record, so two filter sets with the same values compare equal and hash alike.
/// </summary>
public sealed record SearchFilters
{
    private readonly string _contentType;

    private readonly string _sourceType;

    private readonly string _tag;

    private readonly bool _todoOnly;

    private readonly string _projectId;

    private readonly string _eventId;

    /// <summary>
    /// Record equality checks this type as well as the values; the record is sealed, so no subtype
    /// can change it.
    /// </summary>
    private Type EqualityContract
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    public DateTime? From
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        init
        {
        }
    }

    public DateTime? To
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        init
        {
        }
    }

    public string? ContentType
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        init
        {
        }
    }

    public string? SourceType
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        init
        {
        }
    }

    public string? Tag
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        init
        {
        }
    }

    public bool TodoOnly
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        init
        {
        }
    }

    public string? ProjectId
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        init
        {
        }
    }

    public string? EventId
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        init
        {
        }
    }

    /// <summary>
    /// Get-only summary of the filter fields, so callers can test it instead of checking each field
    /// themselves.
    /// </summary>
    public bool IsEmpty
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SearchFilters(DateTime? From = default, DateTime? To = default, string? ContentType = default, string? SourceType = default, string? Tag = default, bool TodoOnly = false, string? ProjectId = default, string? EventId = default)
    {
    }

    /// <summary>
    /// Copy constructor used by with expressions; every field copied here keeps its value in the
    /// copy.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private SearchFilters(SearchFilters original)
    {
    }

    /// <summary>
    /// Parameter order matches the constructor, so positional patterns must list the eight values
    /// in that same order.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deconstruct(out DateTime? From, out DateTime? To, out string? ContentType, out string? SourceType, out string? Tag, out bool TodoOnly, out string? ProjectId, out string? EventId)
    {
    }
}
