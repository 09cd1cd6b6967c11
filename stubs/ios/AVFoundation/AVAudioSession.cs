// Stand-in for the iOS SDK (AVFoundation): not Apple's code; only the members this app calls.
using Foundation;
using ObjCRuntime;

namespace AVFoundation;

/// <summary>What the app means to do with audio.</summary>
public enum AVAudioSessionCategory
{
    SoloAmbient,
    Playback,
    Record,
    PlayAndRecord,
}

/// <summary>Refinements of an audio session category.</summary>
[Flags]
public enum AVAudioSessionCategoryOptions : ulong
{
    MixWithOthers = 1,
    DuckOthers = 2,
    AllowBluetooth = 4,
    DefaultToSpeaker = 8,
}

/// <summary>The microphone permission as the person has answered so far.</summary>
public enum AVAudioSessionRecordPermission : ulong
{
    Undetermined = 1970168948,
    Denied = 1684369017,
    Granted = 1735552628,
}

/// <summary>The app's audio session, and the microphone permission.</summary>
public class AVAudioSession : NSObject
{
    private static readonly AVAudioSession Shared = new();
    private readonly object _gate = new();
    private bool? _micGranted;

    private AVAudioSession()
    {
    }

    public static AVAudioSession SharedInstance() => Shared;

    internal AVAudioSessionCategory Category { get; private set; } = AVAudioSessionCategory.SoloAmbient;

    internal bool IsActive { get; private set; }

    public NSError? SetCategory(AVAudioSessionCategory category)
    {
        Category = category;
        return null;
    }

    public NSError? SetCategory(AVAudioSessionCategory category, AVAudioSessionCategoryOptions options)
    {
        Category = category;
        return null;
    }

    public bool SetActive(bool active, out NSError? outError)
    {
        IsActive = active;
        outError = null;
        return true;
    }

    public NSError? SetActive(bool active)
    {
        SetActive(active, out var error);
        return error;
    }

    /// <summary>
    /// Asks for the microphone: the first time shows the prompt (with Info.plist's usage text), which the
    /// person allows unless IOS_STUB_DENY names microphone; later calls answer with that choice.
    /// </summary>
    public Task<bool> RequestRecordPermissionAsync() => Task.Run(() => MicrophoneGranted);

    /// <summary>The microphone answer so far, without asking.</summary>
    public AVAudioSessionRecordPermission RecordPermission
    {
        get
        {
            lock (_gate)
                return _micGranted switch
                {
                    true => AVAudioSessionRecordPermission.Granted,
                    false => AVAudioSessionRecordPermission.Denied,
                    null => AVAudioSessionRecordPermission.Undetermined,
                };
        }
    }

    /// <summary>The microphone answer, asking first when nobody has asked yet.</summary>
    internal bool MicrophoneGranted
    {
        get
        {
            lock (_gate)
            {
                if (_micGranted is { } known) return known;
                var usage = Host.Info.GetString("NSMicrophoneUsageDescription");
                if (string.IsNullOrWhiteSpace(usage))
                {
                    Host.Say("crash: the app asked for the microphone without NSMicrophoneUsageDescription in Info.plist "
                             + "(iOS ends the app here)");
                    return false;
                }
                var allow = !Host.Denies("microphone");
                Host.Say($"permission prompt: \"{Host.AppName}\" Would Like to Access the Microphone — {usage} → "
                         + (allow ? "Allow" : "Don't Allow"));
                _micGranted = allow;
                return allow;
            }
        }
    }
}
