/*
 * Converts between JSON text and plain .NET values. Parse walks a JsonDocument recursively into
 * nested dictionaries, lists, doubles, strings, bools and nulls. Write serialises such a tree back
 * into a UTF-8 string through Utf8JsonWriter, so numbers that Parse produces come back as doubles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace XmlAgrZones;

/// <summary>JSON без типов: объект — Dictionary&lt;string, object&gt;, массив — List&lt;object&gt;,
/// число — double, а также bool, string и null.</summary>
public static class Json
{
    public static object Parse(string text)
    {
        // Trailing commas and comments are accepted. The document is disposed on return, so Value
        // must copy everything into new objects before then.
        using var doc = JsonDocument.Parse(text, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        return Value(doc.RootElement);
    }

    static object Value(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                var d = new Dictionary<string, object>();
                // A duplicate property name keeps its last value because the indexer overwrites
                // the earlier one.
                foreach (var p in e.EnumerateObject()) d[p.Name] = Value(p.Value);
                return d;
            case JsonValueKind.Array:
                var l = new List<object>();
                foreach (var x in e.EnumerateArray()) l.Add(Value(x));
                return l;
            case JsonValueKind.String: return e.GetString();
            // Every number becomes a double, so integers beyond 2^53 lose their exact value.
            case JsonValueKind.Number: return e.GetDouble();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            default: return null;
        }
    }

    /// <summary>Словари, списки, строки, числа, bool и null; NaN и бесконечности — null.</summary>
    public static string Write(object value, bool indented)
    {
        using var ms = new MemoryStream();
        // Relaxed escaping leaves Cyrillic and other non-ASCII text unescaped. The inner using
        // disposes, and so flushes, the writer before the stream is read below.
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = indented, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            Write(w, value);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    static void Write(Utf8JsonWriter w, object v)
    {
        switch (v)
        {
            case null: w.WriteNullValue(); break;
            // Strings are matched before IEnumerable because a string is also enumerable and would
            // otherwise be written as an array of characters.
            case string s: w.WriteStringValue(s); break;
            case bool b: w.WriteBooleanValue(b); break;
            case double or float or decimal:
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                if (double.IsNaN(d) || double.IsInfinity(d)) w.WriteNullValue(); else w.WriteNumberValue(d);
                break;
            // Integers are written as long; a ulong above long.MaxValue makes Convert.ToInt64
            // throw OverflowException.
            case int or long or short or byte or uint or ulong: w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture)); break;
            // IDictionary is tested before IEnumerable because a dictionary is also enumerable and
            // would otherwise become an array of entries. Keys are written as invariant strings.
            case IDictionary m:
                w.WriteStartObject();
                foreach (DictionaryEntry kv in m) { w.WritePropertyName(Convert.ToString(kv.Key, CultureInfo.InvariantCulture)); Write(w, kv.Value); }
                w.WriteEndObject();
                break;
            case IEnumerable l:
                w.WriteStartArray();
                foreach (object x in l) Write(w, x);
                w.WriteEndArray();
                break;
            // Any other value, such as a DateTime or an enum, is written as its invariant string.
            default: w.WriteStringValue(Convert.ToString(v, CultureInfo.InvariantCulture)); break;
        }
    }
}
