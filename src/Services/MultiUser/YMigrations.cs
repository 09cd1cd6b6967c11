namespace Torveto.Services;

public static class YMigrations
{
    public static void Run() => throw new NotImplementedException("issue 7");
}
