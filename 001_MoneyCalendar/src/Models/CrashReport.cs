using System.Text.Json;
using System.Text.Json.Serialization;


namespace Money_Calendar.Models
{
    /// <summary>
    /// Crash report.
    /// </summary>
    public sealed class CrashReport
    {
        /// <summary>
        /// Caps the inner-exception chain. The loop runs for depth 0 through this value, so at most
        /// six entries are written.
        /// </summary>
        private const int MaxInnerDepth = 5;


        /// <summary>
        /// Build crash dump.
        /// </summary>
        /// <param name="exception">Exception.</param>
        /// <returns>Data.</returns>
        public static string BuildDump(Exception exception)
        {
            var crashReportDump = new List<DumpItem>();

            var current = exception;
            // Walks from the outer exception inward through InnerException. It stops at null or
            // after MaxInnerDepth + 1 items. For an AggregateException only the first inner
            // exception is followed.
            for(int i=0; current != null && i <= MaxInnerDepth; current = current.InnerException, i++)
            {
                // An exception that was never thrown has a null StackTrace, which becomes an empty
                // string so every item carries both fields.
                crashReportDump.Add(new DumpItem
                {
                    Message = current.Message,
                    Stack = current.StackTrace ?? ""
                });            
            }

            // Produces a JSON array of message/stack objects, outermost exception first, named by
            // the JsonPropertyName attributes.
            return JsonSerializer.Serialize(crashReportDump);
        }


        /// <summary>
        /// Dump item.
        /// </summary>
        public sealed class DumpItem
        {
            /// <summary>
            /// Exception message.
            /// </summary>
            [JsonPropertyName("message")]
            public string Message { get; set; } = "";

            /// <summary>
            /// Stack.
            /// </summary>
            [JsonPropertyName("stack")]
            public string Stack { get; set; } = "";
        }


        /// <summary>
        /// Code product name.
        /// </summary>
        [JsonPropertyName("product_code_name")]
        public string ProductCodeName { get; set; } = "";

        /// <summary>
        /// Application version.
        /// </summary>
        [JsonPropertyName("version")]
        public string AppVersion { get; set; } = "";

        /// <summary>
        /// Application language.
        /// </summary>
        [JsonPropertyName("lang")]
        public string AppLanguage { get; set; } = "";

        /// <summary>
        /// Activation ID.
        /// </summary>
        [JsonPropertyName("activation_id")]
        public string ActivationId { get; set; } = "";

        /// <summary>
        /// System information.
        /// </summary>
        [JsonPropertyName("os")]
        public string OsInfo { get; set; } = "";

        /// <summary>
        /// Message.
        /// </summary>
        [JsonPropertyName("message")]
        public string ReportMessage { get; set; } = "";

        /// <summary>
        /// Crash dump.
        /// </summary>
        [JsonPropertyName("dump")]
        public string CrashDump { get; set; } = "";

        /// <summary>
        /// Additional information.
        /// </summary>
        [JsonPropertyName("add_info")]
        public string AddInfo { get; set; } = "";
    }
}
