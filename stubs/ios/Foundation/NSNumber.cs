// Stand-in for the iOS SDK (Foundation): not Apple's code; only the members this app calls.
using System.Globalization;

namespace Foundation;

/// <summary>A boxed number or boolean; equal by value.</summary>
public class NSNumber : NSObject
{
    /// <summary>
    /// Every value, 64-bit integers included, is held as a double, so integers past 2^53 lose
    /// precision: FromInt64(9007199254740993) reads back 9007199254740992, where Foundation's
    /// NSNumber keeps the long exactly.
    /// </summary>
    private readonly double _value;
    private readonly bool _isBool;
    private readonly bool _isInteger;

    private NSNumber(double value, bool isBool, bool isInteger)
    {
        _value = value;
        _isBool = isBool;
        _isInteger = isInteger;
    }

    public static NSNumber FromBoolean(bool value) => new(value ? 1 : 0, true, true);

    public static NSNumber FromInt32(int value) => new(value, false, true);

    public static NSNumber FromInt64(long value) => new(value, false, true);

    public static NSNumber FromFloat(float value) => new(value, false, false);

    public static NSNumber FromDouble(double value) => new(value, false, false);

    public bool BoolValue => _value != 0;

    public int Int32Value => (int)_value;

    public long Int64Value => (long)_value;

    public float FloatValue => (float)_value;

    public double DoubleValue => _value;

    public override string Description =>
        _isBool || _isInteger
            ? ((long)_value).ToString(CultureInfo.InvariantCulture)
            : _value.ToString("R", CultureInfo.InvariantCulture);

    public static implicit operator NSNumber(int value) => FromInt32(value);

    public static implicit operator NSNumber(long value) => FromInt64(value);

    public static implicit operator NSNumber(float value) => FromFloat(value);

    public static implicit operator NSNumber(double value) => FromDouble(value);

    public static implicit operator NSNumber(bool value) => FromBoolean(value);

    public override bool Equals(object? obj) => obj is NSNumber other && other._value.Equals(_value);

    public override int GetHashCode() => _value.GetHashCode();
}
