/*
 * Stand-in for BepInEx's TomlTypeConverter (BepInEx.Configuration), internal here. The real class
 * turns setting values into the text written after "Key = " in the config file and back, with a
 * converter per supported type. The types kept are the ones plug-ins here bind: bool, int, float,
 * string and every enum, converted the way BepInEx does.
 */
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    internal static class TomlTypeConverter
    {
        internal static bool CanConvert(Type type)
        {
            return type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(string) || type.IsEnum;
        }

        /// <summary>
        /// bool as "true"/"false", numbers in invariant culture, enums by name, strings escaped.
        /// </summary>
        internal static string ConvertToString(object value, Type type)
        {
            if (type == typeof(bool))
            {
                return ((bool)value).ToString().ToLowerInvariant();
            }
            if (type == typeof(int))
            {
                return ((int)value).ToString(NumberFormatInfo.InvariantInfo);
            }
            if (type == typeof(float))
            {
                return ((float)value).ToString(NumberFormatInfo.InvariantInfo);
            }
            if (type == typeof(string))
            {
                return Escape((string)value);
            }
            if (type.IsEnum)
            {
                return value.ToString();
            }
            throw new InvalidOperationException("Cannot convert from type " + type);
        }

        /// <summary>
        /// Throws FormatException (or similar) for text that does not parse; enum names are
        /// matched ignoring case, as in BepInEx.
        /// </summary>
        internal static object ConvertToValue(string text, Type type)
        {
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (type == typeof(int))
            {
                return int.Parse(text, NumberFormatInfo.InvariantInfo);
            }
            if (type == typeof(float))
            {
                return float.Parse(text, NumberFormatInfo.InvariantInfo);
            }
            if (type == typeof(string))
            {
                return Unescape(text);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            throw new InvalidOperationException("Cannot convert to type " + type);
        }

        // A string value must stay on its one "Key = Value" line, so line breaks, tabs, quotes and
        // the backslash itself are written as backslash escapes.
        private static string Escape(string text)
        {
            if (text == null)
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\\"); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\t': sb.Append(@"\t"); break;
                    case '"': sb.Append("\\\""); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string text)
        {
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char next = text[++i];
                switch (next)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    // \\ and \" and any unknown escape keep the escaped character itself.
                    default: sb.Append(next); break;
                }
            }
            return sb.ToString();
        }
    }
}
