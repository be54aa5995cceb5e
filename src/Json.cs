using System;
using System.Collections.Generic;

namespace ObmeTia
{
    internal static class Json
    {
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer Serializer = new System.Web.Script.Serialization.JavaScriptSerializer{ MaxJsonLength = 16777216, RecursionLimit = 100 };
        public static string Encode(object value)
        {
            lock (Serializer) { return Serializer.Serialize(value); }
        }
        public static Dictionary<string, object> Object(string value)
        {
            lock (Serializer) { return Serializer.Deserialize<Dictionary<string, object>>(value); }
        }
        public static string S(IDictionary<string, object> d, string key, string fallback = "")
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return fallback;
            return Convert.ToString(v);
        }
        public static long L(IDictionary<string, object> d, string key, long fallback = 0)
        {
            object v; long l;
            if (d == null || !d.TryGetValue(key, out v) || v == null || !long.TryParse(Convert.ToString(v), out l)) return fallback;
            return l;
        }
        public static bool B(IDictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return false;
            return v is bool ? (bool)v : Convert.ToString(v) == "1" || Convert.ToString(v).Equals("true", StringComparison.OrdinalIgnoreCase);
        }
        public static Dictionary<string, object> D(object value) { return value as Dictionary<string, object>; }
        public static Dictionary<string, object> From(string value) { return string.IsNullOrWhiteSpace(value) ? new Dictionary<string, object>() : Object(value); }
        public static string S(object value) { return Convert.ToString(value) ?? ""; }
        public static string S(string json, string key, string fallback = "")
        {
            try { return S(Object(json), key, fallback); } catch (ArgumentException) { return fallback; } catch (InvalidOperationException) { return fallback; }
        }
        public static int I(IDictionary<string, object> d, string key, int fallback = 0) { return (int)L(d, key, fallback); }
        public static Dictionary<string, object> O(IDictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? D(v) : null;
        }
        public static object[] A(IDictionary<string, object> d, string key)
        {
            object v;
            if (d != null && d.TryGetValue(key, out v))
            {
                var array = v as object[];
                if (array != null) return array;
                var list = v as System.Collections.ArrayList;
                if (list != null) return list.ToArray();
            }
            return new object[0];
        }
    }
}
