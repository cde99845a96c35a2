using System.IO;
using TLibs;

namespace PayrollServer
{
    public static class DbConfig
    {
        /// <summary>The connection that Application_Start configured (from Web.config).</summary>
        public static TConnection GetConnectionToOwner() => new TConnection();

        /// <summary>An uploaded file's name without any client path.</summary>
        public static string FixImageFileName(string fileName) => Path.GetFileName(fileName.Replace('\\', '/'));

        /// <summary>A hidden string: answers a marker naming the entry, never its value.</summary>
        public static string QQ(int n) => "QQ(" + n + ")";
    }

    /// <summary>Named messages.</summary>
    public static class QQ
    {
        public const string InvalidParameter = "Invalid parameter";
        public const string Required = "Required";
        public const string PpMustHaveSpecificLength = "The password must have 8 to 64 characters.";
        public const string PpMustHaveLettersAndNumbers = "The password must have letters and numbers.";
        public const string PpNotSame = "The new password and its retype are not the same.";
        public const string Import = "Import";
    }

    public static class QQAssistant
    {
        public const string FormatNotSupported = "The format is not supported.";
    }
}
