/*
 * Turns plain .NET values into compact JSON text, and reads JSON text back into dictionaries,
 * lists, strings, doubles, bools and null. Write walks a value recursively through a type switch,
 * and Str quotes every string and key. ParseObject drives a recursive-descent reader in which
 * Value, Text, Word, Expect and Space share the text and one index passed by ref, and each leaves
 * that index just past what it consumed. Writing refuses values JSON cannot hold with
 * ArgumentException. Reading reports bad text with a FormatException that carries the index where
 * it went wrong.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace OpenSketch.Sw.Core
{
    // Compact JSON for the link: what commands return, and the commands the server sends.
    public static class Json
    {
        public static string Write(object value)
        {
            var sb = new StringBuilder();
            Write(sb, value);
            return sb.ToString();
        }

        /// <summary>
        /// The order of cases matters. A string and a dictionary are both also IEnumerable, so each
        /// must be matched before the IEnumerable case. Otherwise a string would be written as a
        /// list of chars and a dictionary as a list of DictionaryEntry values, and both would end
        /// in the default throw.
        /// </summary>
        static void Write(StringBuilder sb, object v)
        {
            switch (v)
            {
                case null: sb.Append("null"); break;
                case string s: Str(sb, s); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                case double d:
                    // NaN and the infinities have no JSON form, so they are refused here rather
                    // than written as tokens a reader would reject.
                    if (double.IsNaN(d) || double.IsInfinity(d)) throw new ArgumentException("JSON has no " + d.ToString(CultureInfo.InvariantCulture) + ".");
                    // The round-trip format with the invariant culture gives a '.' decimal point
                    // in any locale, and text that parses back to the same double.
                    sb.Append(d.ToString("R", CultureInfo.InvariantCulture)); break;
                // Integer types and decimal are written by Convert in the invariant culture. A
                // float, sbyte, ushort or char matches no case and reaches the default throw.
                case int or long or short or byte or uint or ulong or decimal:
                    sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); break;
                case IDictionary dict:
                    sb.Append('{');
                    bool first = true;
                    foreach (DictionaryEntry kv in dict)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        // Keys are turned into text, so a non-string key such as 3 is written as
                        // "3".
                        Str(sb, Convert.ToString(kv.Key, CultureInfo.InvariantCulture));
                        sb.Append(':');
                        Write(sb, kv.Value);
                    }
                    sb.Append('}'); break;
                case IEnumerable list:
                    sb.Append('[');
                    bool firstItem = true;
                    foreach (var item in list)
                    {
                        if (!firstItem) sb.Append(',');
                        firstItem = false;
                        Write(sb, item);
                    }
                    sb.Append(']'); break;
                default: throw new ArgumentException("A " + v.GetType().Name + " cannot be written as JSON.");
            }
        }

        static void Str(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // Objects become Dictionary<string, object>, arrays List<object>, numbers double.
        public static Dictionary<string, object> ParseObject(string text)
        {
            int i = 0;
            // A null text is read as empty, and Value then throws 'unexpected end' before text is
            // used again.
            var v = Value(text ?? "", ref i);
            Space(text, ref i);
            // Only whitespace may follow the value, so "{} x" fails here at index 3.
            if (i != text.Length) throw new FormatException("JSON: unexpected text at " + i + ".");
            // The top level must be an object: an array, string or number parses but is refused
            // here.
            return v as Dictionary<string, object> ?? throw new FormatException("JSON: not an object.");
        }

        static void Space(string t, ref int i) { while (i < t.Length && char.IsWhiteSpace(t[i])) i++; }

        static object Value(string t, ref int i)
        {
            Space(t, ref i);
            if (i >= t.Length) throw new FormatException("JSON: unexpected end.");
            char c = t[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                i++; Space(t, ref i);
                // An empty object is closed before the loop, which otherwise demands a key, so
                // "{}" parses while "{,}" does not.
                if (i < t.Length && t[i] == '}') { i++; return d; }
                while (true)
                {
                    Space(t, ref i);
                    if (i >= t.Length || t[i] != '"') throw new FormatException("JSON: a key was expected at " + i + ".");
                    string k = Text(t, ref i);
                    Space(t, ref i);
                    Expect(t, ref i, ':');
                    // A repeated key keeps its last value.
                    d[k] = Value(t, ref i);
                    Space(t, ref i);
                    // After a comma the loop goes back for another key, so a trailing comma as in
                    // {"a":1,} fails with 'a key was expected'.
                    if (i < t.Length && t[i] == ',') { i++; continue; }
                    Expect(t, ref i, '}');
                    return d;
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++; Space(t, ref i);
                if (i < t.Length && t[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Value(t, ref i));
                    Space(t, ref i);
                    // A trailing comma in an array sends ']' to Value, which fails on it as an
                    // unexpected character.
                    if (i < t.Length && t[i] == ',') { i++; continue; }
                    Expect(t, ref i, ']');
                    return l;
                }
            }
            if (c == '"') return Text(t, ref i);
            if (Word(t, ref i, "true")) return true;
            if (Word(t, ref i, "false")) return false;
            if (Word(t, ref i, "null")) return null;
            // A number is taken as any run of sign, digit, point and exponent characters and
            // judged by double.TryParse. Forms JSON forbids, such as +1, .5 or 01, are therefore
            // accepted. Every number comes back as a double, so 3 reads as 3.0. A stray character
            // such as '}' leaves an empty run that fails here.
            int start = i;
            while (i < t.Length && "+-0123456789.eE".IndexOf(t[i]) >= 0) i++;
            if (!double.TryParse(t.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
                throw new FormatException("JSON: unexpected character at " + start + ".");
            return n;
        }

        static bool Word(string t, ref int i, string w)
        {
            // Matches the word ordinally at i without looking at what follows. In [truex], true is
            // read and the x then fails at Expect.
            if (string.CompareOrdinal(t, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        static void Expect(string t, ref int i, char c)
        {
            if (i >= t.Length || t[i] != c) throw new FormatException("JSON: '" + c + "' was expected at " + i + ".");
            i++;
        }

        static string Text(string t, ref int i)
        {
            var sb = new StringBuilder();
            // Steps over the opening quote; callers only come here when t[i] is a quote.
            i++;
            while (true)
            {
                if (i >= t.Length) throw new FormatException("JSON: unterminated string.");
                char c = t[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= t.Length) throw new FormatException("JSON: unterminated string.");
                char e = t[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > t.Length) throw new FormatException("JSON: bad escape.");
                        sb.Append((char)int.Parse(t.Substring(i, 4), NumberStyles.HexNumber)); i += 4; break;
                    // Any other escaped character stands for itself. This covers \", \\ and \/,
                    // and also lets an unknown escape such as \q through as q.
                    default: sb.Append(e); break;
                }
            }
        }
    }
}
