// Stand-in for BepInEx.Configuration: how setting values are written to and read from the .cfg file.
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// This stub's CanConvert gives false for Vector2, Vector3, Vector4 and Quaternion, which
        /// are not IConvertible and have no converter here, unlike BepInEx, which stores them as
        /// JSON.
        /// </summary>
        public static bool CanConvert(Type type)
            => type == typeof(string) || type == typeof(Color) || type.IsEnum || typeof(IConvertible).IsAssignableFrom(type);

        public static string ConvertToString(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value ?? string.Empty);
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(Color)) return ToHex((Color)value);
            if (type.IsEnum) return value.ToString();
            if (value is float f) return f.ToString("R", Invariant);
            if (value is double d) return d.ToString("R", Invariant);
            return Convert.ToString(value, Invariant);
        }

        public static object ConvertToValue(string value, Type type)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (type == typeof(string)) return Unescape(value);
            if (type == typeof(bool)) return bool.Parse(value);
            if (type == typeof(Color)) return FromHex(value);
            if (type.IsEnum) return Enum.Parse(type, value, true);
            return Convert.ChangeType(value, type, Invariant);
        }

        // "RRGGBBAA", as the engine's html colour strings.
        static string ToHex(Color c)
            => Byte(c.r).ToString("X2") + Byte(c.g).ToString("X2") + Byte(c.b).ToString("X2") + Byte(c.a).ToString("X2");

        static int Byte(float v) => (int)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f);

        static Color FromHex(string text)
        {
            string hex = text.Trim().TrimStart('#');
            if (hex.Length != 6 && hex.Length != 8) throw new FormatException("Not a hex colour: " + text);
            float Part(int i) => int.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, Invariant) / 255f;
            return new Color(Part(0), Part(1), Part(2), hex.Length == 8 ? Part(3) : 1f);
        }

        static string Escape(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\\"); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\t': sb.Append(@"\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        static string Unescape(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 >= text.Length) { sb.Append(c); continue; }
                char next = text[++i];
                sb.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next == 't' ? '\t' : next);
            }
            return sb.ToString();
        }
    }
}
