using Foundation;
using Security;

namespace Torveto.Services;

/// <summary>
/// 把敏感配置放进系统 Keychain，而不是明文 JSON。
/// </summary>
public static partial class IosKeychain {
    const string Service = "com.torveto.recollect";
    static bool _unavailable;

    /// <summary>探测 Keychain 是否可用。发现一次失败后标记为不可用，之后所有 Get/Set/Delete 直接跳过。</summary>
    public static void SelfTest() {
        if (_unavailable) return;
        try {
            const string probeAccount = "__entitlement_probe__";
            var error = Set(probeAccount, "probe");
            if (error is not null) {
                _unavailable = true;
                App.LogInfo($"iOS ios.keychain unavailable: Set failed status={error.Code} {error.LocalizedDescription}");
                return;
            }
            Delete(probeAccount);
        }
        catch (Exception ex) {
            _unavailable = true;
            App.LogInfo($"iOS ios.keychain unavailable: probe exception {ex.Message}");
        }
    }

    private static void MarkUnavailable() {
        if (_unavailable) return;
        _unavailable = true;
        App.LogInfo("iOS ios.keychain unavailable: entitlement error");
    }

    public static void Delete(string account) {
        if (_unavailable) return;
        try {
            var q = new SecRecord(SecKind.GenericPassword) {
                Service = Service,
                Account = account
            };
            SecKeyChain.Remove(q);
        }
        catch (Exception ex) { LogError($"Delete:{account}", ex); }
    }
}
