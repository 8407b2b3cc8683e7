using System.Text.Json.Serialization;


namespace Money_Calendar.Models
{
    /// <summary>
    /// Feedback report.
    /// </summary>
    public sealed class FeedbackReport
    {
        /// <summary>
        /// Feedback title.
        /// </summary>
        [JsonPropertyName("title")]
        public string FeedbackTitle { get; set; } = "";

        /// <summary>
        /// Feedback description.
        /// </summary>
        [JsonPropertyName("description")]
        public string FeedbackDescription { get; set; } = "";

        /// <summary>
        /// Code product name.
        /// </summary>
        [JsonPropertyName("product_code_name")]
        public string ProductCodeName { get; set; } = "";

        /// <summary>
        /// Product version.
        /// </summary>
        [JsonPropertyName("product_version")]
        public string ProductVersion { get; set; } = "";

        /// <summary>
        /// Feedback tag.
        /// </summary>
        [JsonPropertyName("tag_item")]
        public string FeedbackTagItem { get; set; } = "";

        /// <summary>
        /// Activation ID.
        /// </summary>
        [JsonPropertyName("activation")]
        public string FeedbackActivationId { get; set; } = "";

        /// <summary>
        /// User e-mail.
        /// </summary>
        [JsonPropertyName("user_email")]
        public string FeedbackUserEmail { get; set; } = "";

        /// <summary>
        /// User name.
        /// </summary>
        [JsonPropertyName("user_name")]
        public string FeedbackUserName { get; set; } = "";
    }
}
