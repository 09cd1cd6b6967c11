namespace Torveto.Services.Providers;

public static class SimpleLocalProvider
{
    public static string Abstract(string text, int maxLength) => throw new NotImplementedException("issue 8");
}
