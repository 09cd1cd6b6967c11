namespace Torveto.Services;

public static class RuntimeLog
{
    public static void Info(string message) => throw new NotImplementedException("issue 8");
    public static void Warn(string message) => throw new NotImplementedException("issue 8");
    public static void Error(string message, Exception ex) => throw new NotImplementedException("issue 8");
}
