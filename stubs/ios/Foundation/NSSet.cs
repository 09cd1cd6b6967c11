// Stand-in for the iOS SDK (Foundation): not Apple's code; only the members this app calls.
using System.Collections;

namespace Foundation;

/// <summary>An unordered set of distinct objects.</summary>
public class NSSet<T> : NSObject, IEnumerable<T> where T : class
{
    private readonly List<T> _items = new();

    public NSSet(params T[] objs)
    {
        foreach (var o in objs)
            if (o is not null && !_items.Contains(o)) _items.Add(o);
    }

    internal T[] ToArray() => _items.ToArray();

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public override string Description => "{(" + string.Join(", ", _items) + ")}";
}
