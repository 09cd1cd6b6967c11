// Stand-in for the iOS SDK (Foundation): not Apple's code; only the members this app calls.
namespace Foundation;

/// <summary>An immutable string; equal by value, so it works as a dictionary key.</summary>
public class NSString : NSObject
{
    private readonly string _value;

    public NSString(string str) => _value = str ?? throw new ArgumentNullException(nameof(str));

    public override string Description => _value;

    public static implicit operator string?(NSString? str) => str?._value;

    public static explicit operator NSString?(string? str) => str is null ? null : new NSString(str);

    public override bool Equals(object? obj) => obj is NSString other && other._value == _value;

    public override int GetHashCode() => _value.GetHashCode();
}

/// <summary>Text encodings used to turn NSData into strings and back.</summary>
public enum NSStringEncoding : ulong
{
    UTF8 = 4,
}
