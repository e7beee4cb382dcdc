// Stand-in for the mod loader's AcceptableValueRange: a setting limited to Min..Max.
using System;

namespace BepInEx.Configuration
{
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal bounds pass in this stub, unlike BepInEx, which throws unless minValue is
            // lower than maxValue.
            if (maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value)
        {
            return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T))
                + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
        }
    }
}
