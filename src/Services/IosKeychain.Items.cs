/*
 * Stores short strings as generic-password items in the iOS keychain, keyed by account under one
 * shared Service name. GetOrCreate reads with Get and, only when nothing usable is stored, makes a
 * value and writes it with Set. Set deletes the old item, then adds a new one. Get catches
 * exceptions and returns null, so its callers cannot tell a missing item from a failed read.
 */
using Foundation;
using Security;

namespace Torveto.Services;

public static partial class IosKeychain {
    const string DeviceIdAccount = "device_id";

    /// <summary>设备 id 存在 Keychain 里，重装 app 也不变；第一次读时生成。Keychain 不可用时抛出。</summary>
    public static string GetOrCreateDeviceId() => GetOrCreate(DeviceIdAccount, () => Guid.NewGuid().ToString("N"));

    /// <summary>account 的值；第一次读时用 make 生成并写入。Keychain 不可用或写入失败时抛出。</summary>
    public static string GetOrCreate(string account, Func<string> make) {
        // The unavailable flag is checked here because Get would return null, and the code would
        // then try to make and write a new value.
        if (_unavailable) throw new InvalidOperationException("keychain unavailable");
        var existing = Get(account);
        // An empty stored string counts as missing, so a newly made value replaces it.
        if (!string.IsNullOrEmpty(existing)) return existing;
        var id = make();
        var error = Set(account, id);
        // A failed write throws instead of returning the value, so a caller never gets an id that
        // a later read would not find.
        if (error is not null) throw new InvalidOperationException($"keychain set failed: {error.LocalizedDescription}");
        return id;
    }

    public static string? Get(string account) {
        if (_unavailable) return null;
        try {
            var q = new SecRecord(SecKind.GenericPassword) {
                Service = Service,
                Account = account
            };
            var rec = SecKeyChain.QueryAsRecord(q, out var status);
            // Any status other than Success, including item not found, gives null.
            return status == SecStatusCode.Success ? rec?.ValueData?.ToString() : null;
        }
        catch (Exception ex) { LogError($"Get:{account}", ex); return null; }
    }

    /// <summary>写入（先删旧值）；失败时返回带状态码的 NSError。</summary>
    public static NSError? Set(string account, string value) {
        var q = new SecRecord(SecKind.GenericPassword) {
            Service = Service,
            Account = account
        };
        // Removing first keeps Add from meeting an existing item. The result of Remove is ignored,
        // so a missing item is fine.
        SecKeyChain.Remove(q);
        var status = SecKeyChain.Add(new SecRecord(SecKind.GenericPassword) {
            Service = Service,
            Account = account,
            ValueData = NSData.FromString(value)
        });
        // A failure status becomes the NSError code under the TorvetoKeychain domain.
        return status == SecStatusCode.Success ? null : new NSError(new NSString("TorvetoKeychain"), (nint)status);
    }

    private static void LogError(string what, Exception ex) =>
        App.LogInfo($"iOS ios.keychain {what} failed: {ex.Message}");
}
