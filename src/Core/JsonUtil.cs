/*
 * Thin helpers over Newtonsoft's JObject. ReadObject accepts exactly one JSON value and returns it
 * only when it is an object. Write produces indented LF text. TryInt and TryNumber check the token
 * type before converting, so numeric-looking strings are refused.
 */
namespace EventRewards.Core
{
    /// <summary>Тонкие обёртки над Newtonsoft.Json для чистого ядра (LINQ-токены).</summary>
    internal static class JsonUtil
    {
        public static Newtonsoft.Json.Linq.JObject ReadObject(string json)
        {
            Newtonsoft.Json.JsonTextReader reader;
            // A null argument is read as empty text instead of failing at the StringReader.
            using (reader = new Newtonsoft.Json.JsonTextReader(new System.IO.StringReader(json ?? "")))
            {
                // Keeps date-like strings as String tokens. Otherwise a message resembling a date
                // would fail the String type checks.
                reader.DateParseHandling = Newtonsoft.Json.DateParseHandling.None;
                var obj = Newtonsoft.Json.Linq.JToken.ReadFrom(reader) as Newtonsoft.Json.Linq.JObject;
                // A second value after the first, as in "{} {}", makes the whole input invalid;
                // trailing whitespace does not.
                if (reader.Read()) throw new Newtonsoft.Json.JsonReaderException("Лишние данные после JSON");
                return obj;
            }
        }

        /// <summary>JSON для человека: отступы + «\n» в концах строк, финальный перевод.</summary>
        public static string Write(Newtonsoft.Json.Linq.JObject obj)
        {
            var sw = new System.IO.StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            // Forces LF line endings in the indented output regardless of platform.
            sw.NewLine = "\n";
            using (var jw = new Newtonsoft.Json.JsonTextWriter(sw))
            {
                jw.Formatting = Newtonsoft.Json.Formatting.Indented;
                jw.Indentation = 2;
                obj.WriteTo(jw);
            }
            // Ends the file with a newline.
            return sw.ToString() + "\n";
        }

        public static bool TryInt(Newtonsoft.Json.Linq.JToken token, out long value)
        {
            value = 0;
            if (token == null || token.Type != Newtonsoft.Json.Linq.JTokenType.Integer)
                return false;
            value = Newtonsoft.Json.Linq.Extensions.Value<long>(token);
            return true;
        }

        public static bool TryNumber(Newtonsoft.Json.Linq.JToken token, out double value)
        {
            value = 0;
            if (token == null || (token.Type != Newtonsoft.Json.Linq.JTokenType.Integer
                && token.Type != Newtonsoft.Json.Linq.JTokenType.Float))
                return false;
            // Integer tokens are widened to double here.
            value = Newtonsoft.Json.Linq.Extensions.Value<double>(token);
            return true;
        }
    }
}
