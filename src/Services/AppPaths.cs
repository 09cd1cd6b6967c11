namespace Torveto.Services;

public static class AppPaths
{
    /// <summary>会记的临时文件夹（识别失败的音频也放在这里）。</summary>
    public static string MeetingTempDirectory => throw new NotImplementedException("issue 6");
}
