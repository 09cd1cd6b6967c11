namespace Torveto.Services;

public static class DaySummaryFile
{
    public static void RebuildAll() => throw new NotImplementedException("issue 8");
}
