// Stand-in for the Jil JSON library (not served here): the members this project calls,
// handing the work on to Newtonsoft.Json.
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Jil
{
    public class Options
    {
        /// <summary>
        /// Default writes dates in ISO 8601 form in this stub, unlike Jil, whose default writes
        /// Newtonsoft-style /Date(...)/ milliseconds.
        /// </summary>
        public static readonly Options Default = new Options();
        public static readonly Options ISO8601 = new Options();
        public static readonly Options ISO8601ExcludeNulls = new Options(excludeNulls: true);
        public static readonly Options ISO8601ExcludeNullsIncludeInheritedCamelCase = new Options(excludeNulls: true, camelCase: true);
        public static readonly Options ISO8601PrettyPrint = new Options(prettyPrint: true);

        public Options(bool prettyPrint = false, bool excludeNulls = false, bool camelCase = false)
        {
            Settings = new JsonSerializerSettings
            {
                Formatting = prettyPrint ? Formatting.Indented : Formatting.None,
                NullValueHandling = excludeNulls ? NullValueHandling.Ignore : NullValueHandling.Include,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                ContractResolver = camelCase ? new CamelCasePropertyNamesContractResolver() : new DefaultContractResolver(),
            };
        }

        public JsonSerializerSettings Settings { get; }
    }

    public static class JSON
    {
        public static string Serialize<T>(T data, Options options = null) => JsonConvert.SerializeObject(data, (options ?? Options.Default).Settings);
    }
}
