// Stand-in for the iOS SDK (Security): not Apple's code; only the members this app calls.
using System.Text.Json;
using Foundation;
using ObjCRuntime;

namespace Security;

/// <summary>Kinds of keychain item.</summary>
public enum SecKind
{
    GenericPassword,
}

/// <summary>When a keychain item can be read.</summary>
public enum SecAccessible
{
    Invalid = 0,
    WhenUnlocked,
    AfterFirstUnlock,
    WhenUnlockedThisDeviceOnly,
    AfterFirstUnlockThisDeviceOnly,
}

/// <summary>Result codes of keychain calls.</summary>
public enum SecStatusCode
{
    Success = 0,
    Param = -50,
    DuplicateItem = -25299,
    ItemNotFound = -25300,
    MissingEntitlement = -34018,
}

/// <summary>A keychain item, or a query for one (unset fields match anything).</summary>
public class SecRecord : IDisposable
{
    public SecRecord(SecKind secKind) => Kind = secKind;

    internal SecKind Kind { get; }

    public string? Service { get; set; }

    public string? Account { get; set; }

    public string? Label { get; set; }

    public NSData? ValueData { get; set; }

    public NSData? Generic { get; set; }

    public SecAccessible Accessible { get; set; }

    /// <summary>
    /// Empty in this stub; Xamarin's SecRecord frees its native attribute dictionary here.
    /// </summary>
    public void Dispose()
    {
    }
}

/// <summary>
/// The keychain, kept in a JSON file of the stand-in's own: $IOS_STUB_HOME/keychain.json, else
/// $HOME/.ios-stub/keychain.json. Items are keyed by service and account. When IOS_STUB_DENY names
/// keychain every call answers MissingEntitlement, as on a build without the keychain entitlement.
/// </summary>
public static class SecKeyChain
{
    private static readonly object Gate = new();

    public static SecRecord? QueryAsRecord(SecRecord query, out SecStatusCode result)
    {
        lock (Gate)
        {
            if (Denied(out result)) return null;
            var item = Load().FirstOrDefault(i => Matches(i, query));
            result = item is null ? SecStatusCode.ItemNotFound : SecStatusCode.Success;
            return item?.ToRecord();
        }
    }

    public static SecStatusCode Add(SecRecord record)
    {
        lock (Gate)
        {
            if (Denied(out var denied)) return denied;
            var items = Load();
            if (items.Any(i => i.Service == record.Service && i.Account == record.Account))
                return SecStatusCode.DuplicateItem;
            items.Add(Item.From(record));
            return Save(items);
        }
    }

    public static SecStatusCode Remove(SecRecord record)
    {
        lock (Gate)
        {
            if (Denied(out var denied)) return denied;
            var items = Load();
            return items.RemoveAll(i => Matches(i, record)) == 0 ? SecStatusCode.ItemNotFound : Save(items);
        }
    }

    public static SecStatusCode Update(SecRecord query, SecRecord newAttributes)
    {
        lock (Gate)
        {
            if (Denied(out var denied)) return denied;
            var items = Load();
            var hits = items.Where(i => Matches(i, query)).ToList();
            if (hits.Count == 0) return SecStatusCode.ItemNotFound;
            // No uniqueness check follows the change, so an update can leave two items with the
            // same service and account; the real keychain refuses such an update with
            // DuplicateItem.
            foreach (var i in hits)
            {
                if (newAttributes.Service is not null) i.Service = newAttributes.Service;
                if (newAttributes.Account is not null) i.Account = newAttributes.Account;
                if (newAttributes.Label is not null) i.Label = newAttributes.Label;
                if (newAttributes.ValueData is not null) i.Value = Convert.ToBase64String(newAttributes.ValueData.ToArray());
                if (newAttributes.Generic is not null) i.Generic = Convert.ToBase64String(newAttributes.Generic.ToArray());
                if (newAttributes.Accessible != SecAccessible.Invalid) i.Accessible = newAttributes.Accessible.ToString();
            }
            return Save(items);
        }
    }

    private static bool Denied(out SecStatusCode code)
    {
        code = Host.Denies("keychain") ? SecStatusCode.MissingEntitlement : SecStatusCode.Success;
        return code != SecStatusCode.Success;
    }

    /// <summary>
    /// Only service and account filter here: a label, data or accessibility set in the query is
    /// ignored, while the real keychain matches every attribute the query gives; an empty query
    /// matches every item.
    /// </summary>
    private static bool Matches(Item i, SecRecord q) =>
        (q.Service is null || q.Service == i.Service) && (q.Account is null || q.Account == i.Account);

    private static string FilePath => Path.Combine(Host.StubHome, "keychain.json");

    private static List<Item> Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<Item>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[ios] keychain file unreadable ({FilePath}): {ex.Message}");
            return new();
        }
    }

    private static SecStatusCode Save(List<Item> items)
    {
        // A failed write throws an exception here, where the real keychain calls return a status
        // code instead.
        Directory.CreateDirectory(Host.StubHome);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, FilePath, overwrite: true);
        return SecStatusCode.Success;
    }

    private sealed class Item
    {
        public string? Service { get; set; }
        public string? Account { get; set; }
        public string? Label { get; set; }
        public string? Value { get; set; }
        public string? Generic { get; set; }
        public string? Accessible { get; set; }

        public static Item From(SecRecord r) => new()
        {
            Service = r.Service,
            Account = r.Account,
            Label = r.Label,
            Value = r.ValueData is null ? null : Convert.ToBase64String(r.ValueData.ToArray()),
            Generic = r.Generic is null ? null : Convert.ToBase64String(r.Generic.ToArray()),
            Accessible = r.Accessible == SecAccessible.Invalid ? null : r.Accessible.ToString(),
        };

        public SecRecord ToRecord() => new(SecKind.GenericPassword)
        {
            Service = Service,
            Account = Account,
            Label = Label,
            ValueData = Value is null ? null : NSData.FromArray(Convert.FromBase64String(Value)),
            Generic = Generic is null ? null : NSData.FromArray(Convert.FromBase64String(Generic)),
            Accessible = Enum.TryParse<SecAccessible>(Accessible, out var a) ? a : SecAccessible.Invalid,
        };
    }
}
