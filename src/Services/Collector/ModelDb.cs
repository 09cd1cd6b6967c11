namespace Torveto.Services.Providers;

public static class ModelDb
{
    public static double CharsPerToken => throw new NotImplementedException("issue 8");
    public static double ClassifierFactor => throw new NotImplementedException("issue 8");
    public static string CurrentModel => throw new NotImplementedException("issue 8");
    public static string CurrentLang => throw new NotImplementedException("issue 8");
}
