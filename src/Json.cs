/*
 * Thin helpers over JavaScriptSerializer for loosely typed JSON. ParseObject turns text into
 * nested Dictionary<string, object> and lists, and the typed getters each pull one key out of such
 * a dictionary. Every getter goes through Get, which turns a null dictionary or a missing key into
 * null. Lookups can therefore be chained through absent objects and end in empty defaults rather
 * than exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace SBGModLauncher
{
    /// <summary>Чтение и запись JSON через JavaScriptSerializer из .NET Framework.</summary>
    static class Json
    {
        static JavaScriptSerializer Serializer()
        {
            // Each call gets a new serializer with the length cap raised to the maximum, so large
            // documents are not rejected by the default limit.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        public static Dictionary<string, object> ParseObject(string json)
        {
            // DeserializeObject yields a dictionary only for a JSON object, so an array, a scalar
            // or null fails the cast and is rejected.
            var root = Obj(Serializer().DeserializeObject(json));
            if (root == null) throw new FormatException("Ожидался объект JSON");
            return root;
        }

        public static string Write(object value)
        {
            return Serializer().Serialize(value);
        }

        public static Dictionary<string, object> Obj(object value)
        {
            return value as Dictionary<string, object>;
        }

        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key)
        {
            return Obj(Get(d, key));
        }

        public static IEnumerable<object> Arr(Dictionary<string, object> d, string key)
        {
            var list = Get(d, key) as IList;
            // A missing key or a value that is not a list gives an empty sequence, never null.
            return list == null ? Enumerable.Empty<object>() : list.Cast<object>();
        }

        public static string Str(Dictionary<string, object> d, string key)
        {
            // A missing key becomes an empty string through Convert.ToString.
            return Convert.ToString(Get(d, key), CultureInfo.InvariantCulture);
        }

        public static long Long(Dictionary<string, object> d, string key)
        {
            object v = Get(d, key);
            // A missing key gives 0. A value that cannot be converted, such as non-numeric text,
            // throws.
            return v == null ? 0 : Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }

        public static bool Bool(Dictionary<string, object> d, string key)
        {
            // Only a real JSON true counts; the string "true" or a number gives false.
            return Get(d, key) is bool b && b;
        }

        public static List<string> StrList(Dictionary<string, object> d, string key)
        {
            return Arr(d, key).Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)).ToList();
        }

        static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }
    }
}
