// Stand-in for the iOS SDK (AVFoundation): not Apple's code; only the members this app calls.
using AudioToolbox;
using Foundation;

namespace AVFoundation;

/// <summary>Keys of an audio settings dictionary.</summary>
public static class AVAudioSettings
{
    public static NSString AVFormatIDKey { get; } = new("AVFormatIDKey");
    public static NSString AVSampleRateKey { get; } = new("AVSampleRateKey");
    public static NSString AVNumberOfChannelsKey { get; } = new("AVNumberOfChannelsKey");
    public static NSString AVLinearPCMBitDepthKey { get; } = new("AVLinearPCMBitDepthKey");
    public static NSString AVLinearPCMIsBigEndianKey { get; } = new("AVLinearPCMIsBigEndianKey");
    public static NSString AVLinearPCMIsFloatKey { get; } = new("AVLinearPCMIsFloatKey");
}

/// <summary>How a recorder should record; unset values take the recorder's defaults.</summary>
public class AudioSettings
{
    public AudioSettings()
    {
    }

    /// <summary>
    /// Copies just these six keys into properties and drops the dictionary, whereas the platform
    /// class keeps the whole dictionary and reads each key from it.
    /// </summary>
    public AudioSettings(NSDictionary dictionary)
    {
        if (dictionary[AVAudioSettings.AVFormatIDKey] is NSNumber f) Format = (AudioFormatType)f.Int32Value;
        if (dictionary[AVAudioSettings.AVSampleRateKey] is NSNumber r) SampleRate = r.FloatValue;
        if (dictionary[AVAudioSettings.AVNumberOfChannelsKey] is NSNumber c) NumberChannels = c.Int32Value;
        if (dictionary[AVAudioSettings.AVLinearPCMBitDepthKey] is NSNumber b) LinearPcmBitDepth = b.Int32Value;
        if (dictionary[AVAudioSettings.AVLinearPCMIsBigEndianKey] is NSNumber e) LinearPcmBigEndian = e.BoolValue;
        if (dictionary[AVAudioSettings.AVLinearPCMIsFloatKey] is NSNumber fl) LinearPcmFloat = fl.BoolValue;
    }

    public AudioFormatType? Format { get; set; }

    public float? SampleRate { get; set; }

    public int? NumberChannels { get; set; }

    public int? LinearPcmBitDepth { get; set; }

    public bool? LinearPcmBigEndian { get; set; }

    public bool? LinearPcmFloat { get; set; }
}
