// Stand-in for the iOS SDK (AudioToolbox): not Apple's code; only what a recorder's settings name.
namespace AudioToolbox;

/// <summary>Audio data formats (four-character codes).</summary>
public enum AudioFormatType
{
    LinearPCM = 0x6C70636D,
}
