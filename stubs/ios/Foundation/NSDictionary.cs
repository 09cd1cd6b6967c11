// Stand-in for the iOS SDK (Foundation): not Apple's code; only the members this app calls.
using System.Collections;

namespace Foundation;

/// <summary>An immutable key/value map; NSString and NSNumber keys compare by value.</summary>
public class NSDictionary : NSObject, IEnumerable<KeyValuePair<NSObject, NSObject>>
{
    internal readonly Dictionary<NSObject, NSObject> Items = new();

    public NSDictionary()
    {
    }

    public static NSDictionary FromObjectAndKey(NSObject obj, NSObject key)
    {
        var d = new NSDictionary();
        d.Items[key] = obj;
        return d;
    }

    public static NSDictionary FromObjectsAndKeys(NSObject[] objects, NSObject[] keys)
    {
        if (objects.Length != keys.Length) throw new ArgumentException("objects and keys differ in length");
        var d = new NSDictionary();
        for (int i = 0; i < keys.Length; i++) d.Items[keys[i]] = objects[i];
        return d;
    }

    public bool TryGetValue(NSObject key, out NSObject? value) => Items.TryGetValue(key, out value);

    public NSObject? this[NSObject key] => Items.TryGetValue(key, out var v) ? v : null;

    public NSObject? this[NSString key] => this[(NSObject)key];

    public NSObject? this[string key] => this[(NSObject)new NSString(key)];

    public IEnumerator<KeyValuePair<NSObject, NSObject>> GetEnumerator() => Items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Prints every pair on one line, e.g. { a = 1; }, whereas Foundation's description puts each
    /// pair on its own indented line.
    /// </summary>
    public override string Description =>
        "{" + string.Concat(Items.Select(kv => $" {kv.Key.Description} = {kv.Value.Description};")) + " }";
}
