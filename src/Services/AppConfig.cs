using System.Text.Json;

namespace Torveto.Services;

/// <summary>
/// No property has an initializer, so anything System.Text.Json leaves out of the input keeps its
/// type default. Strings stay null rather than empty, bools stay false, and ints stay 0. Readers
/// must handle null and zero themselves.
/// Load fills in the BuildDefaults values and AiRetryPolicy.
/// </summary>
public class AppConfig
{
    /// <summary>The settings file in the data directory: this type as plain JSON.</summary>
    public const string FileName = "settings.json";

    /// <summary>
    /// Reads dataDir/settings.json; a missing file gives the defaults, and a field the file leaves
    /// out (or sets to null) takes its default.
    /// </summary>
    public static AppConfig Load(string dataDir)
    {
        var path = Path.Combine(dataDir, FileName);
        var c = File.Exists(path) ? JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path)) : null;
        c ??= new AppConfig();
        c.ApiKey ??= BuildDefaults.ApiKey;
        c.BaseUrl ??= BuildDefaults.BaseUrl;
        c.Model ??= BuildDefaults.Model;
        c.EmbeddingModel ??= BuildDefaults.EmbeddingModel;
        c.MeetingSttModel ??= BuildDefaults.SttModel;
        c.SpeechBaseUrl ??= BuildDefaults.SpeechBaseUrl;
        c.AiRetryPolicy ??= new AiRetryPolicy();
        return c;
    }

    public bool AiEnabled { get; set; }
    public double AiTemperature { get; set; }
    public AiRetryPolicy AiRetryPolicy { get; set; }
    public bool EmbeddingEnabled { get; set; }
    /// <summary>0 leaves the dimensions out of embedding requests.</summary>
    public int EmbeddingDimensions { get; set; }
    public bool VisionEnabled { get; set; }
    /// <summary>Stored device id, used when the keychain cannot give one.</summary>
    public string DeviceId { get; set; }

    public string ApiKey { get; set; }
    public string BaseUrl { get; set; }
    public string Model { get; set; }
    public string EmbeddingModel { get; set; }
    public string EmbeddingBaseUrl { get; set; }
    public string EmbeddingApiKey { get; set; }
    public bool AiUseProxy { get; set; }
    public string AiProxyBaseUrl { get; set; }

    public string AuthServerUrl { get; set; }
    /// <summary>The account service's P-256 public key (base64 SubjectPublicKeyInfo) that session JWTs verify against.</summary>
    public string AuthPublicKey { get; set; }
    /// <summary>Cloud relay base URL; empty means BuildDefaults.RelayBase (HostBridge).</summary>
    public string RelayBase { get; set; }
    public bool SyncEnabled { get; set; }
    /// <summary>
    /// A value of 0 is what an absent setting produces, so any timer built from it needs a guard.
    /// </summary>
    public int SyncIntervalMinutes { get; set; }

    public string VisionBaseUrl { get; set; }
    public string VisionModel { get; set; }
    public string VisionApiKey { get; set; }

    public bool ReminderEnabled { get; set; }
    public bool ProactiveChat { get; set; }
    public bool AutoTidy { get; set; }
    public int ReminderIntervalMinutes { get; set; }

    public string MeetingFolder { get; set; }
    public string MeetingPattern { get; set; }
    public bool MeetingRecursive { get; set; }

    public string SmsFolder { get; set; }
    public bool SmsDeleteAfterProcess { get; set; }
    /// <summary>Folders where WeChat, QQ and Telegram leave their chat exports (*.jsonl).</summary>
    public string WeChatFolder { get; set; }
    public string QqFolder { get; set; }
    public string TelegramFolder { get; set; }
    public int CollectIntervalMinutes { get; set; }
    public bool AutoCollect { get; set; }

    public string MeetingSttModel { get; set; }
    public string MeetingLanguage { get; set; }
    public int MeetingSegmentSeconds { get; set; }
    public int MeetingSummarizeEvery { get; set; }
    public int MeetingSampleRate { get; set; }
    public int MicrophoneDeviceNumber { get; set; }
    /// <summary>会记用实时（WebSocket 流式）识别，否则按段识别。</summary>
    public bool MeetingStreaming { get; set; }
    /// <summary>Dashscope speech recognition WebSocket endpoint (both meeting paths).</summary>
    public string SpeechBaseUrl { get; set; }

    /// <summary>
    /// This key and the other key and token properties are plain strings in this type, so
    /// serializing it writes them out as well.
    /// </summary>
    public string ResendApiKey { get; set; }
    public string ResendFrom { get; set; }

    public bool AutoCuaEnabled { get; set; }
    public string AutoCuaEndpoint { get; set; }
    public string AutoCuaToken { get; set; }
    public string AutoCuaProvider { get; set; }
    public string AutoCuaModel { get; set; }
    public string AutoCuaApiKey { get; set; }
    public bool AutoCuaAutoStart { get; set; }
    public string AutoCuaPython { get; set; }
    public string AutoCuaSidecarPath { get; set; }
}

public class AiRetryPolicy
{
    /// <summary>Time limit of one AI request attempt.</summary>
    public int RequestTimeoutSeconds { get; set; } = 60;
}
