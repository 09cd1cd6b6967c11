/*
 * Gives the meeting temp folder under the data directory, creating it first.
 */
namespace Torveto.Services;

public static class AppPaths
{
    /// <summary>会记的临时文件夹（识别失败的音频也放在这里）。</summary>
    public static string MeetingTempDirectory =>
        Directory.CreateDirectory(Path.Combine(App.DataDir, "meeting-tmp")).FullName;
}
