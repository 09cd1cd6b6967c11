namespace Torveto.Services;

/// <summary>构建时默认设置常量。</summary>
public static class BuildDefaults
{
    /// <summary>
    /// Empty key means a key must be supplied at runtime.
    /// </summary>
    public const string ApiKey = "";
    public const string BaseUrl = "https://workspace-placeholder.example/compatible-mode/v1";
    public const string Model = "qwen3.8-omni-flash";
    public const string EmbeddingModel = "qwen3.7-text-embedding";
    public const string SttModel = "qwen-audio-3.1-asr-flash-message";
    public const string SpeechBaseUrl = "wss://workspace-placeholder.example/api-ws/v1/inference";
    /// <summary>
    /// Cloud relay the shell loads first; a run points the RelayBase setting at its own relay.
    /// </summary>
    public const string RelayBase = "https://relay-placeholder.example";
}
