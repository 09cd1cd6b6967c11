/*
 * Holds the default model name for real-time speech recognition.
 */
namespace Torveto.Services;

public static class Constants
{
    /// <summary>实时语音识别的默认模型（名字里必须带 realtime）。</summary>
    public const string QwenRealtimeModel = "qwen3-asr-flash-realtime";
}
