namespace Torveto.Services;

/// <summary>
/// The collector's diagnostics, written to the app log with their level in front.
/// </summary>
public static class RuntimeLog
{
    public static void Info(string message) => App.LogInfo(message);
    public static void Warn(string message) => App.LogInfo("WARN " + message);
    public static void Error(string message, Exception ex) => App.LogInfo($"ERROR {message}: {ex.Message}");
}
