// Stand-in for the mod loader's TomlTypeConverter: setting values to and from their text in the .cfg file.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType.IsEnum) return value.ToString();
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            if (value is IConvertible) return Convert.ToString(value, CultureInfo.InvariantCulture);
            throw new NotSupportedException("No conversion for settings of type " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            // Any IConvertible type is read here, where BepInEx converts only its registered types
            // (and Unity's Color and vectors, which this stub lacks).
            if (typeof(IConvertible).IsAssignableFrom(valueType)) return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
            throw new NotSupportedException("No conversion for settings of type " + valueType);
        }

        // One setting is one line, so backslashes and line breaks are written as escapes.
        private static string Escape(string text)
        {
            return text.Replace("\\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t");
        }

        private static string Unescape(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c != '\\' || i + 1 >= text.Length)
                {
                    sb.Append(c);
                    continue;
                }
                var next = text[++i];
                sb.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next == 't' ? '\t' : next);
            }
            return sb.ToString();
        }
    }
}
