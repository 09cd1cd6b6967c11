// Stand-in for the iOS SDK (Foundation): not Apple's code; only the members this app calls.
using System.Text;

namespace Foundation;

/// <summary>An immutable block of bytes.</summary>
public class NSData : NSObject
{
    private readonly byte[] _bytes;

    private NSData(byte[] bytes) => _bytes = bytes;

    public static NSData FromArray(byte[] buffer) => new((byte[])buffer.Clone());

    public static NSData FromString(string s) => new(Encoding.UTF8.GetBytes(s));

    public static NSData FromString(string s, NSStringEncoding encoding) => FromString(s);

    public byte[] ToArray() => (byte[])_bytes.Clone();

    /// <summary>The bytes read as UTF-8 text.</summary>
    public override string ToString() => Encoding.UTF8.GetString(_bytes);

    public string ToString(NSStringEncoding encoding) => ToString();

    public override string Description => $"{{length = {_bytes.Length}}}";
}
