/*
 * Holds an immutable set of optional search filters: a date range, limits on content type, source
 * type, tag, project and event, and a to-do flag, written as a record with explicit backing
 * fields. The positional constructor, the private copy constructor and Deconstruct all take the
 * eight values in the same order. IsEmpty reports whether no filter is set at all.
 */
using System;

namespace Torveto.Models;

public sealed record SearchFilters
{
    private readonly string _contentType;

    private readonly string _sourceType;

    private readonly string _tag;

    private readonly bool _todoOnly;

    private readonly string _projectId;

    private readonly string _eventId;

    public DateTime? From
    {
        get;
        init
        {
            field = value;
        }
    }

    public DateTime? To
    {
        get;
        init
        {
            field = value;
        }
    }

    public string? ContentType
    {
        get => _contentType;
        init
        {
            _contentType = value;
        }
    }

    public string? SourceType
    {
        get => _sourceType;
        init
        {
            _sourceType = value;
        }
    }

    public string? Tag
    {
        get => _tag;
        init
        {
            _tag = value;
        }
    }

    public bool TodoOnly
    {
        get => _todoOnly;
        init
        {
            _todoOnly = value;
        }
    }

    public string? ProjectId
    {
        get => _projectId;
        init
        {
            _projectId = value;
        }
    }

    public string? EventId
    {
        get => _eventId;
        init
        {
            _eventId = value;
        }
    }

    /// <summary>
    /// Empty strings count as unset but whitespace does not, so Tag "" gives true and Tag " " gives
    /// false. Record equality still compares the fields themselves, which means filters with Tag
    /// null and Tag "" are both empty yet not equal.
    /// </summary>
    public bool IsEmpty
    {
        get => From is null && To is null && string.IsNullOrEmpty(ContentType) && string.IsNullOrEmpty(SourceType)
            && string.IsNullOrEmpty(Tag) && !TodoOnly && string.IsNullOrEmpty(ProjectId) && string.IsNullOrEmpty(EventId);
    }

    public SearchFilters(DateTime? From = default, DateTime? To = default, string? ContentType = default, string? SourceType = default, string? Tag = default, bool TodoOnly = false, string? ProjectId = default, string? EventId = default)
    {
        this.From = From;
        this.To = To;
        this.ContentType = ContentType;
        this.SourceType = SourceType;
        this.Tag = Tag;
        this.TodoOnly = TodoOnly;
        this.ProjectId = ProjectId;
        this.EventId = EventId;
    }

    /// <summary>
    /// A with expression calls this constructor, which copies the backing fields directly so that
    /// all eight values are cloned before the expression applies its own init setters.
    /// </summary>
    private SearchFilters(SearchFilters original)
    {
        From = original.From;
        To = original.To;
        _contentType = original._contentType;
        _sourceType = original._sourceType;
        _tag = original._tag;
        _todoOnly = original._todoOnly;
        _projectId = original._projectId;
        _eventId = original._eventId;
    }

    /// <summary>
    /// Lets a filter be split with var (from, to, ...) = filters, in constructor order.
    /// </summary>
    public void Deconstruct(out DateTime? From, out DateTime? To, out string? ContentType, out string? SourceType, out string? Tag, out bool TodoOnly, out string? ProjectId, out string? EventId)
    {
        From = this.From;
        To = this.To;
        ContentType = this.ContentType;
        SourceType = this.SourceType;
        Tag = this.Tag;
        TodoOnly = this.TodoOnly;
        ProjectId = this.ProjectId;
        EventId = this.EventId;
    }
}
