// Stand-in for BepInEx's AcceptableValueBase and AcceptableValueRange<T>: limits that clamp an entry's value.
using System;
using System.Globalization;

namespace BepInEx.Configuration;

public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType)
    {
        ValueType = valueType;
    }

    public Type ValueType { get; }

    // Brings any value into the acceptable set; the entry applies it on every read from the file and every set.
    public abstract object Clamp(object value);

    // The "# Acceptable value range: ..." comment line written above the entry in the file.
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        if (maxValue.CompareTo(minValue) < 0)
            throw new ArgumentException("minValue has to be lower than maxValue");
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0) return MinValue;
        if (MaxValue.CompareTo(value) < 0) return MaxValue;
        return value;
    }

    public override string ToDescriptionString()
    {
        return "# Acceptable value range: From " + Convert.ToString(MinValue, CultureInfo.InvariantCulture)
            + " to " + Convert.ToString(MaxValue, CultureInfo.InvariantCulture);
    }
}
