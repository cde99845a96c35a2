// Stand-in for the Jil JSON library (not served here): the members this project calls,
// handing the work on to Newtonsoft.Json.
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Jil
{
    public enum DateTimeFormat { ISO8601 }

    public class Options
    {
        public static readonly Options Default = new Options();
        public static readonly Options ISO8601 = new Options();
        public static readonly Options ISO8601ExcludeNulls = new Options(excludeNulls: true);
        public static readonly Options ISO8601ExcludeNullsIncludeInheritedCamelCase = new Options(excludeNulls: true, camelCase: true);
        public static readonly Options ISO8601PrettyPrint = new Options(prettyPrint: true);

        public Options(bool prettyPrint = false, bool excludeNulls = false, bool jsonp = false, DateTimeFormat dateFormat = DateTimeFormat.ISO8601,
            bool includeInherited = true, bool camelCase = false)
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

        public static void Serialize<T>(T data, TextWriter output, Options options = null) => output.Write(Serialize(data, options));

        public static T Deserialize<T>(string text, Options options = null) => JsonConvert.DeserializeObject<T>(text, (options ?? Options.Default).Settings);

        public static object Deserialize(string text, Type type, Options options = null) => JsonConvert.DeserializeObject(text, type, (options ?? Options.Default).Settings);

        public static dynamic DeserializeDynamic(string text, Options options = null) => JsonConvert.DeserializeObject(text, (options ?? Options.Default).Settings);
    }
}
