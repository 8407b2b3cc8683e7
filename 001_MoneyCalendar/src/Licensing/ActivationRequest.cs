using System.Text.Json.Serialization;


namespace Money_Calendar.Licensing
{
    /// <summary>
    /// Запрос активации лицензии.
    /// </summary>
    public class ActivationRequest
    {
        public ActivationRequest(string app, string email, string activationKey, string version)
        {
            this.App = app;
            // The key is trimmed and upper-cased with the current culture, so a key typed in any
            // case matches. A null key throws NullReferenceException.
            this.ActivationKey = activationKey.Trim().ToUpper();
            // The email is trimmed and lower-cased the same way, and a null email throws too.
            this.Email = email.Trim().ToLower();
            // Always the local computer name; no parameter can set it.
            MachineName = System.Environment.MachineName;
            this.Version = version;
        }

        /// <summary>
        /// Код продукта.
        /// </summary>
        [JsonPropertyName("app")]
        public string App { get; set; } = "";

        /// <summary>
        /// Код лицензионного ключа.
        /// </summary>
        [JsonPropertyName("key")]
        public string ActivationKey { get; set; } = "";

        /// <summary>
        /// Электронная почта.
        /// </summary>
        [JsonPropertyName("email")]
        public string Email { get; set; } = "";

        /// <summary>
        /// Имя ПК, на котором осуществляется активация.
        /// </summary>
        [JsonPropertyName("machine")]
        public string MachineName { get; set; } = "";

        /// <summary>
        /// Версия продукта.
        /// </summary>
        [JsonPropertyName("version")]
        public string Version { get; set; } = "";
    }
}
