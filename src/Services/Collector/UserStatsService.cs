namespace Torveto.Services;

public static class UserStatsService
{
    public static (bool tNow, bool sNow, bool tChanged, bool sChanged) Recompute() =>
        throw new NotImplementedException("issue 8");
}
