using System;
using System.Text.Json.Serialization;


namespace Money_Calendar.Licensing
{
    /// <summary>
    /// Текущая информация.
    /// </summary>
    public class ActivationResponse
    {
        /// <summary>
        /// Идентификатор активации.
        /// </summary>
        [JsonPropertyName("activation_id")]
        public Guid ActivationId { get; set; } = Guid.Empty;

        /// <summary>
        /// Текущая информация об активации.
        /// </summary>
        [JsonPropertyName("activation")]
        public LicenseInfo Activation { get; set; } = new LicenseInfo();

        /// <summary>
        /// Имя пользователя.
        /// </summary>
        [JsonPropertyName("user_name")]
        public string UserName { get; set; } = "";

        /// <summary>
        /// Количество процессоров.
        /// </summary>
        [JsonPropertyName("cpu_count")]
        public int CpuCount { get; set; }

        /// <summary>
        /// Данные приложения.
        /// </summary>
        [JsonPropertyName("app_data")]
        public string AppData { get; set; } = "";
    }
}
