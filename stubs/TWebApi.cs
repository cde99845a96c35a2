// Stand-in for the maker's TWebApi library (not published): the request and result types, helpers
// and the Basic authentication filter that this project calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TLibs;

namespace TWebApi
{
    public static class TService
    {
        public static void log(string text) => Console.Error.WriteLine(DateTime.Now.ToString("s") + " " + text);
    }

    /// <summary>The pieces' JSON requests and answers, and the one handler of their errors.</summary>
    public static class TWebUtil
    {
        public static readonly Jil.Options JsonOptions = Jil.Options.ISO8601ExcludeNulls;

        /// <summary>RequestParam.Type: 0 text, 1 int, 2 unsigned int, 3 decimal, 4 date and time.</summary>
        public static readonly MySql.Data.MySqlClient.MySqlDbType[] SqlDataTypes =
            { MySql.Data.MySqlClient.MySqlDbType.VarChar, MySql.Data.MySqlClient.MySqlDbType.Int32, MySql.Data.MySqlClient.MySqlDbType.UInt32, MySql.Data.MySqlClient.MySqlDbType.Decimal, MySql.Data.MySqlClient.MySqlDbType.DateTime };

        public static readonly Func<string, object>[] ParamValue =
        {
            s => s,
            s => int.Parse(s, CultureInfo.InvariantCulture),
            s => uint.Parse(s, CultureInfo.InvariantCulture),
            s => decimal.Parse(s, CultureInfo.InvariantCulture),
            s => DateTime.Parse(s, CultureInfo.InvariantCulture),
        };

        public static async Task<T> RequestJson<T>(this HttpRequestMessage request) => JsonConvert.DeserializeObject<T>(await request.Content.ReadAsStringAsync(), new MySqlParameterConverter());

        /// <summary>A MySqlParameter as {"ParameterName": "@Id", "Value": 5}.</summary>
        class MySqlParameterConverter : JsonConverter<MySql.Data.MySqlClient.MySqlParameter>
        {
            public override MySql.Data.MySqlClient.MySqlParameter ReadJson(JsonReader reader, Type objectType, MySql.Data.MySqlClient.MySqlParameter existing, bool hasExisting, JsonSerializer serializer)
            {
                JObject o = JObject.Load(reader);
                return new MySql.Data.MySqlClient.MySqlParameter((string)o["ParameterName"], ((JValue)o["Value"])?.Value);
            }

            public override void WriteJson(JsonWriter writer, MySql.Data.MySqlClient.MySqlParameter value, JsonSerializer serializer) => throw new NotSupportedException();
        }

        public static IHttpActionResult OkJson(object data) => new TJsonResult(HttpStatusCode.OK, Jil.JSON.Serialize(data, JsonOptions));

        /// <summary>Every error: 400 with {"Message": ...}.</summary>

        public static IHttpActionResult Error(Exception ex) =>
            new TJsonResult(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(new { Message = (ex is AggregateException a ? a.InnerException : ex).Message }));

        public static IHttpActionResult ServerError(Exception ex) => Error(ex);

        public static IHttpActionResult NotFound() => new TJsonResult(HttpStatusCode.NotFound, "null");
    }

    public static class ResponseExtensions
    {
        public static readonly Jil.Options SettingsPrettyPrint = Jil.Options.ISO8601PrettyPrint;
    }

    public class TJsonResult : IHttpActionResult
    {
        readonly HttpStatusCode status;
        readonly string json;
        public TJsonResult(HttpStatusCode status, string json) { this.status = status; this.json = json; }

        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
    }

    /// <summary>Request bodies: JSON objects become JObject, arrays of strings string[], other values as they are.</summary>
    public static class TJson
    {
        public static T Deserialize<T>(string text) => JsonConvert.DeserializeObject<T>(text);

        public static object Deserialize(string text)
        {
            JToken t = JsonConvert.DeserializeObject<JToken>(text);
            if (t is JArray a && a.All(x => x.Type == JTokenType.String))
                return a.Select(x => (string)x).ToArray();
            return t is JValue v ? v.Value : t;
        }
    }

    /// <summary>
    /// The cipher that client and server share: AES-256-CBC, key = SHA-256 of the appSetting CipherKey,
    /// a random 16-byte IV before the cipher text; text travels as Base64 (UTF-8 inside).
    /// </summary>
    public static class Security
    {
        static byte[] Key => SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(TApp.Setting("CipherKey") ?? ""));

        public static byte[] Encrypt(byte[] data)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                aes.GenerateIV();
                using (ICryptoTransform enc = aes.CreateEncryptor())
                    return aes.IV.Concat(enc.TransformFinalBlock(data, 0, data.Length)).ToArray();
            }
        }

        public static byte[] Decrypt(byte[] data)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                aes.IV = data.Take(16).ToArray();
                using (ICryptoTransform dec = aes.CreateDecryptor())
                    return dec.TransformFinalBlock(data, 16, data.Length - 16);
            }
        }

        public static sbyte[] Encrypt(string text) => (sbyte[])(Array)Encrypt(Encoding.UTF8.GetBytes(text));

        public static string Decrypt(string text) => Encoding.UTF8.GetString(Decrypt(Convert.FromBase64String(text)));

        public static string Decrypt(sbyte[] data) => Encoding.UTF8.GetString(Decrypt((byte[])(Array)data));
    }

    /// <summary>HTTP Basic credentials checked against the user table named by the appSettings UserTable and UserPpField.</summary>
    public class BasicAuthenticationFilter : AuthorizationFilterAttribute
    {
        public override Task OnAuthorizationAsync(HttpActionContext context, CancellationToken cancellationToken)
        {
            AuthenticationHeaderValue auth = context.Request.Headers.Authorization;
            string[] cred = auth?.Scheme == "Basic" && auth.Parameter != null ? Encoding.UTF8.GetString(Convert.FromBase64String(auth.Parameter)).Split(new[] { ':' }, 2) : null;
            string table = TApp.Setting("UserTable"), pp = TApp.Setting("UserPpField");
            if (cred == null || cred.Length != 2 || Convert.ToInt64(new TConnection().Scalar($"SELECT COUNT(*) FROM {table} WHERE Code=?Cc AND {pp}=SHA2(?Pp,256)",
                    new MySql.Data.MySqlClient.MySqlParameter("?Cc", cred[0]), new MySql.Data.MySqlClient.MySqlParameter("?Pp", cred[1]))) == 0)
            {
                context.Response = context.Request.CreateResponse(HttpStatusCode.Unauthorized, "Unauthorized.");
                context.Response.Headers.WwwAuthenticate.Add(new AuthenticationHeaderValue("Basic", "realm=\"PayrollServer\""));
            }
            return Task.CompletedTask;
        }
    }

    public static class TWebExtensions
    {
        static readonly Regex Name = new Regex("^[A-Za-z_][A-Za-z0-9_]*$");

        public static bool IsName(this string s) => s != null && Name.IsMatch(s);

        public static bool IsQualifiedName(this string s) => s != null && s.Split('.').Length <= 2 && s.Split('.').All(IsName);

        public static bool IsNonWhiteSpaceString(this string s) => !string.IsNullOrWhiteSpace(s);

        public static bool IsPassword(this string s) => s.Any(char.IsLetter) && s.Any(char.IsDigit);

        public static bool IsDate(this string s) => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

        /// <summary>"pay_config" gives "Pay Config".</summary>
        public static string TableTitle(this string s) => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s.Substring(s.IndexOf('.') + 1).Replace('_', ' '));

        public static string ToStr(this object o) => Convert.ToString(o, CultureInfo.InvariantCulture) ?? "";

        public static int ToInt(this object o) => o == null || o is DBNull ? 0 : Convert.ToInt32(o, CultureInfo.InvariantCulture);

        /// <summary>A date as its yyyymmdd number.</summary>
        public static int ToInt(this DateTime d) => CompilerServices.YmdInt(d);

        public static string LowVal(this string s) => s?.ToLowerInvariant();

        public static string ToBase64(this byte[] data) => Convert.ToBase64String(data);

        /// <summary>Reads up to three fields of a url-encoded form.</summary>
        public static async Task<TPair> ReadAsFormDataAsync(this HttpContent content, string n0, string n1, string n2)
        {
            var form = await content.ReadAsFormDataAsync();
            return new TPair { S0 = form[n0], S1 = form[n1], S2 = form[n2] };
        }

        public static void CleanupTempFiles(this HttpContent content) { }
    }

    public class TPair
    {
        public string S0, S1, S2;
    }

    public static class TDate
    {
        public static string NowToStr() => DateTime.Now.ToString("yyyyMMddHHmmss");
    }

    public static class TDateTime
    {
        public static int ToInt(string date) => DateTime.Parse(date, CultureInfo.InvariantCulture).ToInt();
    }

    public static class TFile
    {
        /// <summary>The name before its first dot: "a.logo.png" gives "a".</summary>
        public static string GetFileNameWithoutDotAndExtension(string path) => Path.GetFileName(path).Split('.')[0];

        public static string GetExtensionNoDot(string path) => Path.GetExtension(path).TrimStart('.');
    }

    /// <summary>A file kept in memory; MemFile is its content.</summary>
    public class TMemoryFile : MemoryStream
    {
        public TMemoryFile(string name, byte[] data) { Name = name; if (data != null) Write(data, 0, data.Length); }
        public string Name { get; }
        public byte[] MemFile => ToArray();
    }

    /// <summary>Writes a zip archive into a stream, over System.IO.Compression.</summary>
    public class ZipStorer : IDisposable
    {
        public enum Compression { Store, Deflate }
        readonly ZipArchive zip;
        ZipStorer(Stream s) { zip = new ZipArchive(s, ZipArchiveMode.Create, true); }
        public static ZipStorer Create(Stream stream) => new ZipStorer(stream);

        /// <summary>
        /// The comment argument is ignored in this stub, unlike ZipStorer, which stores it as the
        /// entry's comment in the zip archive.
        /// </summary>
        public void AddFile(Compression method, string path, string nameInZip, string comment)
        {
            ZipArchiveEntry e = zip.CreateEntry(nameInZip.Replace('\\', '/'), method == Compression.Store ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
            using (Stream s = e.Open())
            using (FileStream f = File.OpenRead(path))
                f.CopyTo(s);
        }

        public void Dispose() => zip.Dispose();
    }
}
