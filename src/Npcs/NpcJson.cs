using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace PeonsPeasants.Npcs
{
    /// <summary>
    /// The plain JSON the NPC, placed and routes files are read with: objects come back as
    /// dictionaries, arrays as lists, every number as a double.
    /// </summary>
    internal static class NpcJson
    {
        // Dates and big numbers are left as the text wrote them: a string stays a string.
        internal static object Parse(string json)
        {
            using (var reader = new JsonTextReader(new StringReader(json ?? "")) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
            {
                if (!reader.Read()) throw new FormatException("the text holds no JSON");
                object value = Value(reader);
                if (reader.Read()) throw new FormatException("more text after the JSON at line " + reader.LineNumber);
                return value;
            }
        }

        private static object Value(JsonTextReader r)
        {
            switch (r.TokenType)
            {
                case JsonToken.StartObject:
                    var obj = new Dictionary<string, object>(StringComparer.Ordinal);
                    while (Next(r) && r.TokenType != JsonToken.EndObject)
                    {
                        string key = (string)r.Value;
                        Next(r);
                        // A key given twice keeps its last value.
                        obj[key] = Value(r);
                    }
                    return obj;
                case JsonToken.StartArray:
                    var list = new List<object>();
                    while (Next(r) && r.TokenType != JsonToken.EndArray) list.Add(Value(r));
                    return list;
                case JsonToken.Integer:
                case JsonToken.Float:
                    return Convert.ToDouble(r.Value, CultureInfo.InvariantCulture);
                case JsonToken.String:
                case JsonToken.Boolean:
                    return r.Value;
                case JsonToken.Null:
                    return null;
                default:
                    throw new FormatException("unexpected " + r.TokenType + " at line " + r.LineNumber);
            }
        }

        // A text cut short ends in an error, never in a part quietly left out.
        private static bool Next(JsonTextReader r)
        {
            if (!r.Read()) throw new FormatException("the JSON ends before it is closed");
            return true;
        }

        // Anything that is not an object reads as an empty one, and anything not an array as an
        // empty list, so a missing part is simply empty.
        internal static Dictionary<string, object> Obj(object o)
            => o as Dictionary<string, object> ?? new Dictionary<string, object>(StringComparer.Ordinal);

        internal static List<object> Arr(object o) => o as List<object> ?? new List<object>();

        // A value of another type than asked for gives the default.
        internal static string Str(Dictionary<string, object> o, string key, string def)
            => o != null && o.TryGetValue(key, out object v) && v is string s ? s : def;

        internal static double Num(Dictionary<string, object> o, string key, double def)
            => o != null && o.TryGetValue(key, out object v) && v is double d ? d : def;

        internal static int Int(Dictionary<string, object> o, string key, int def)
            => o != null && o.TryGetValue(key, out object v) && v is double d ? (int)d : def;

        internal static bool Bool(Dictionary<string, object> o, string key, bool def)
            => o != null && o.TryGetValue(key, out object v) && v is bool b ? b : def;
    }
}
