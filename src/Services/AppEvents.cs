/*
 * Static events carry an ingested item's title and id, and sync state changes; raising either with
 * no subscribers does nothing.
 */
using System;

namespace Torveto.Services;

public static class AppEvents
{
    public static event Action<string, string> ItemIngested;

    public static event Action<bool, string> SyncStateChanged;

    public static void RaiseItemIngested(string title, string id)
    {
        ItemIngested?.Invoke(title, id);
    }

    public static void RaiseSyncState(bool syncing, string detail = "")
    {
        SyncStateChanged?.Invoke(syncing, detail);
    }
}
