namespace Torveto;

/// <summary>
/// Apple Watch companion hook for iOS.
///
/// Full WatchConnectivity push (mirroring the desktop CompanionServer delta
/// protocol) needs the Watch target plus Swift/ObjC WC bindings that are not
/// wired into the Uno iOS project yet. Until then this is an explicit no-op;
/// SceneDelegate calls Start() whenever the scene becomes active.
/// </summary>
public sealed class WatchBridge
{
    /// <summary>
    /// Every caller shares this single instance; Start currently does nothing, so it is harmless to
    /// call repeatedly.
    /// </summary>
    public static readonly WatchBridge Instance = new();
    public void Start() { }
}
