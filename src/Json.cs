/*
 * Thin helpers over JavaScriptSerializer. Parse yields nested dictionaries, and each typed getter
 * reads one key, returning the fallback when the key is absent, its value is null or the object
 * itself is null.
 */
using System;
using System.Web.Script.Serialization;
using JsonObject = System.Collections.Generic.Dictionary<string, object>;

namespace Bririlix
{
    // A missing key or object gives the fallback.
    static class Json
    {
        public static JsonObject Parse(string text) => new JavaScriptSerializer().Deserialize<JsonObject>(text);

        public static string Write(object value) => new JavaScriptSerializer().Serialize(value);

        public static bool Has(JsonObject o, string key) => o != null && o.ContainsKey(key) && o[key] != null;

        public static JsonObject Obj(JsonObject o, string key) => Has(o, key) ? o[key] as JsonObject : null;

        public static string Str(JsonObject o, string key, string fallback) => Has(o, key) ? Convert.ToString(o[key]) : fallback;

        public static int Int(JsonObject o, string key, int fallback) => Has(o, key) ? Convert.ToInt32(o[key]) : fallback;

        /// <summary>
        /// The value is cast rather than converted, so a JSON string such as "true" throws
        /// InvalidCastException.
        /// </summary>
        public static bool Bool(JsonObject o, string key, bool fallback) => Has(o, key) ? (bool)o[key] : fallback;
    }
}
