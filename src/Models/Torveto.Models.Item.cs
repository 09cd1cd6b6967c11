using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Runtime.CompilerServices;

namespace Torveto.Models;

public class Item
{
    /// <summary>
    /// One shared options instance, because System.Text.Json caches metadata per options object and
    /// building new options on each call repeats that work.
    /// </summary>
    private static readonly JsonSerializerOptions ListJson;

    public string? Id
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    public string? Title
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    public string? Content
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    public string? Summary
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    /// <summary>
    /// Nullable lists, so null and an empty list stay distinguishable.
    /// </summary>
    public List<string>? Tags
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    public List<string>? People
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    public string? EventDate
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    public string? Todo
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    public string? FileName
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    public string? StoredName
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    public string? MimeType
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    public string? Status
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    public string? ContentType
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    public string? SourceType
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    public string? IndexStatus
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    /// <summary>
    /// Null while the item has not been indexed; IndexStatus and IndexError describe the outcome
    /// alongside it.
    /// </summary>
    public DateTime? IndexedAt
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    public string? IndexError
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    /// <summary>
    /// Plain DateTime without an offset, unlike CollectedMessage, so converting between the two
    /// must pick a time zone.
    /// </summary>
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

    public string? Origin
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        set
        {
        }
    }

    public string? SourceId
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
    /// Get-only, so callers read it but cannot set it directly.
    /// </summary>
    public bool HasFile
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    /// <summary>
    /// Get-only and nullable, so searches over items must handle a null value.
    /// </summary>
    public string? SearchText
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Item()
    {
    }

    /// <summary>
    /// Static constructor runs once, before the first use of Item, so ListJson is ready before any
    /// instance needs it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static Item()
    {
    }
}
