using Torveto.Data;
using Torveto.Models;
using Torveto.Services.Collector;

namespace Torveto.Services.Sync;

public sealed partial class SyncService
{
    public EventBus? EventBus { get; set; }
    public CollectorService? Collector { get; set; }

    public bool IsLocked() => throw new NotImplementedException("issue 9");
    public void Unlock() => throw new NotImplementedException("issue 9");
    public byte[]? GetKey() => throw new NotImplementedException("issue 9");

    public Task SyncNowAsync(CancellationToken ct = default) => throw new NotImplementedException("issue 9");

    private static DateTime? ParseIso(DateTime? value) => throw new NotImplementedException("issue 9");
    private static DateTime? ParseIso(string? value) => throw new NotImplementedException("issue 9");
    private static DateTime FmtIso(DateTime? value) => throw new NotImplementedException("issue 9");

    private static string BuildTorvetoError(string code, string detail) => throw new NotImplementedException("issue 9");
}

public static class SyncBlobSupport
{
    public static (string? BubbleMode, string? BubbleTap, string? BubbleAlert) ExtractChat(ChatRow row) =>
        throw new NotImplementedException("issue 9");

    public static void ApplyChat(ref ChatRow row, string? bubbleMode, string? bubbleTap, string? bubbleAlert) =>
        throw new NotImplementedException("issue 9");
}

public static class AttachmentSync
{
    public static string? ToSync(string? attachmentsJson) => throw new NotImplementedException("issue 9");
}

public static class RecordRelations
{
    public static string? Normalize(string relationType) => throw new NotImplementedException("issue 9");
}
