// Replacement for the SimpleJSON library, which no registry serves: only the members this project
// calls. Parsing is handed on to Newtonsoft.Json.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SimpleJSON
{
    public static class JSONDecoder
    {
        public static JObject Decode(string json)
        {
            // Strings stay strings: no date recognition.
            var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
            return new JObject(JToken.ReadFrom(reader));
        }
    }

    /// <summary>
    /// One JSON value: object, array or primitive.
    /// </summary>
    public class JObject
    {
        private readonly JToken _token;

        internal JObject(JToken token)
        {
            _token = token;
        }

        /// <summary>
        /// The member with this key, or null when there is none.
        /// </summary>
        public JObject this[string key]
        {
            get
            {
                var member = (_token as Newtonsoft.Json.Linq.JObject)?[key];
                return member == null ? null : new JObject(member);
            }
        }

        public List<JObject> ArrayValue => _token.Children().Select(t => new JObject(t)).ToList();

        public Dictionary<string, JObject> ObjectValue =>
            ((Newtonsoft.Json.Linq.JObject)_token).Properties().ToDictionary(p => p.Name, p => new JObject(p.Value));

        public static explicit operator bool(JObject o) => o._token.Value<bool>();

        public static explicit operator string(JObject o) => o?._token.Value<string>();

        public static explicit operator float(JObject o) => o._token.Value<float>();

        public static explicit operator int(JObject o) => o._token.Value<int>();
    }
}
