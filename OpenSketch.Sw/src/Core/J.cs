/*
 * Reads values out of a parsed command, held as string-keyed dictionaries of objects, and builds
 * result dictionaries and lists. Each keyed reader goes through Get, which yields null for a null
 * dictionary, a null key or a missing key, so the reader falls back to its default. Numbers pass
 * through AsNum, which accepts the common numeric types and invariant-culture numeric strings. V3
 * and Pt convert points to and from three-item lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenSketch.Sw.Core
{
    // Reads a parsed command and builds results. Every reader takes a null dictionary as empty, and a
    // number may arrive as double, int or long.
    public static class J
    {
        // Pairs whose value is null are left out, so `cond ? (object)true : null` means "only when".
        public static Dictionary<string, object> O(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            // Keys and values alternate, and a trailing key without a value is dropped: O("a", 1,
            // "b") gives {a: 1}. A repeated key keeps its last non-null value.
            for (int i = 0; i + 1 < kv.Length; i += 2)
                if (kv[i + 1] != null) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        public static List<object> L(params object[] items) => new List<object>(items);

        static object Get(Dictionary<string, object> d, string key) =>
            d != null && key != null && d.TryGetValue(key, out var v) ? v : null;

        public static bool Has(Dictionary<string, object> d, string key) => Get(d, key) != null;

        /// <summary>
        /// Numbers are formatted with the invariant culture, so 1.5 gives "1.5" on any machine.
        /// </summary>
        public static string Str(Dictionary<string, object> d, string key, string def = null) =>
            Get(d, key) switch { null => def, string s => s, IConvertible c => c.ToString(System.Globalization.CultureInfo.InvariantCulture), var o => o.ToString() };

        static double? AsNum(object o) => o switch
        {
            double x => x, int x => x, long x => x, float x => x, decimal x => (double)x,
            string s when double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) => x,
            _ => null,
        };

        public static double Num(Dictionary<string, object> d, string key, double def) => AsNum(Get(d, key)) ?? def;
        /// <summary>
        /// Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public static int Int(Dictionary<string, object> d, string key, int def) => AsNum(Get(d, key)) is double x ? (int)Math.Round(x) : def;

        /// <summary>
        /// "true" and "false" strings are parsed first; any other string that parses as a number
        /// counts, so "1" gives true and "0" gives false.
        /// </summary>
        public static bool Bool(Dictionary<string, object> d, string key, bool def = false) => Get(d, key) switch
        {
            bool b => b,
            string s when bool.TryParse(s, out var b) => b,
            var o when AsNum(o) is double x => x != 0,
            _ => def,
        };

        public static Dictionary<string, object> Obj(object value) => value as Dictionary<string, object>;
        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key) => Obj(Get(d, key));

        /// <summary>
        /// A List&lt;object&gt; is returned as the same instance, while an object[] is copied into
        /// a new list.
        /// </summary>
        public static List<object> Arr(Dictionary<string, object> d, string key) => Get(d, key) switch
        {
            List<object> l => l,
            object[] a => a.ToList(),
            _ => null,
        };

        // A lone string counts as a list of one; missing gives an empty list.
        public static List<string> Strs(Dictionary<string, object> d, string key) => Get(d, key) switch
        {
            string s => new List<string> { s },
            System.Collections.IEnumerable e => e.Cast<object>().Where(o => o != null).Select(o => Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture)).ToList(),
            _ => new List<string>(),
        };

        // A list of three numbers.
        public static Vec3? V3(object value)
        {
            // Only List<object>, object[] and double[] are accepted; any other value yields null.
            var l = value switch { List<object> x => x, object[] a => a.ToList(), double[] a => a.Cast<object>().ToList(), _ => null };
            if (l == null || l.Count != 3) return null;
            var n = l.Select(AsNum).ToList();
            // One unreadable item rejects the whole point, so [1, "x", 3] gives null.
            if (n.Any(x => x == null)) return null;
            return new Vec3(n[0].Value, n[1].Value, n[2].Value);
        }
        public static Vec3? V3(Dictionary<string, object> d, string key) => V3(Get(d, key));

        // A rounded list of three numbers that V3 reads back.
        public static List<object> Pt(Vec3 p, int digits = 6) =>
            L(Math.Round(p.X, digits), Math.Round(p.Y, digits), Math.Round(p.Z, digits));
    }
}
