using System;
using System.Text.Json.Serialization;


namespace Money_Calendar.Licensing
{
    /// <summary>
    /// Информация об активации.
    /// </summary>
    public class LicenseInfo
    {
        /// <summary>
        /// Информация о пользователе.
        /// </summary>
        public class UserInfo
        {
            /// <summary>
            /// Электронная почта.
            /// </summary>
            [JsonPropertyName("email")]
            public string Email { get; set; } = "";

            /// <summary>
            /// Имя.
            /// </summary>
            [JsonPropertyName("name")]
            public string Name { get; set; } = "";
        }

        /// <summary>
        /// Активен ли продукт.
        /// </summary>
        [JsonPropertyName("is_active")]
        public bool IsActive { get; set; }

        /// <summary>
        /// Код активированной лицензии.
        /// </summary>
        [JsonPropertyName("type")]
        public string LicenseType { get; set; } = "";

        /// <summary>
        /// Имя ПК.
        /// </summary>
        [JsonPropertyName("machine")]
        public string MachineName { get; set; } = "";

        /// <summary>
        /// Версия продукта.
        /// </summary>
        [JsonPropertyName("version")]
        public string Version { get; set; } = "";

        /// <summary>
        /// Информация о пользователе.
        /// </summary>
        [JsonPropertyName("user")]
        public UserInfo User { get; set; } = new UserInfo();

        /// <summary>
        /// Дата начала действия активации.
        /// </summary>
        [JsonPropertyName("date_start")]
        public long DateStart { get; set; }

        /// <summary>
        /// Дата окончания действия активации.
        /// </summary>
        [JsonPropertyName("date_finish")]
        public long DateFinish { get; set; }

        /// <summary>
        /// Количество компьютеров, на которых можно использовать данную лицензию.
        /// </summary>
        [JsonPropertyName("devices")]
        public int DeviceCount { get; set; }
    }
}
