// Stand-in for the support framework's common utilities (IXVEVO.SupportFramework.Common.Utilities):
// the debug log, URL validation and JSON reading that the agent and the launcher call.
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace IXVEVO.SupportFramework.Common.Utilities
{
    /// <summary>
    /// Debug log: on when the environment variable SELVONIA_DEBUG_LOG names a file; each message is
    /// appended there with a time stamp.
    /// </summary>
    public static class DebugLog
    {
        public const string LogFileVariable = "SELVONIA_DEBUG_LOG";
        private static readonly object _lock = new object();

        public enum IndentType
        {
            None
        }

        public static bool IsDebug
        {
            get { return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(LogFileVariable)); }
        }

        public static void LogDebugMessage(string message)
        {
            LogDebugMessage(message, IndentType.None);
        }

        public static void LogDebugMessage(string message, IndentType indent)
        {
            string file = Environment.GetEnvironmentVariable(LogFileVariable);
            if (string.IsNullOrEmpty(file))
            {
                return;
            }
            lock (_lock)
            {
                File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
        }
    }

    public static class FieldValidator
    {
        /// <summary>
        /// A well-formed absolute http or https URL without a query.
        /// </summary>
        public static bool IsValidURL(string url)
        {
            Uri uri;
            return IsHttpUrl(url, out uri) && string.IsNullOrEmpty(uri.Query);
        }

        /// <summary>
        /// A well-formed absolute http or https URL with a query.
        /// </summary>
        public static bool IsValidURLWithQuery(string url)
        {
            Uri uri;
            return IsHttpUrl(url, out uri) && !string.IsNullOrEmpty(uri.Query);
        }

        private static bool IsHttpUrl(string url, out Uri uri)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }

    public static class JsonHelper
    {
        /// <summary>
        /// Null for text that can't be read as T.
        /// </summary>
        public static T JsonDeserialize<T>(string json) where T : class
        {
            try
            {
                return new JavaScriptSerializer().Deserialize<T>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
