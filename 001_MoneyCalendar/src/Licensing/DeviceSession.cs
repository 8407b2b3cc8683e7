using System;
using System.Text.Json.Serialization;

namespace Money_Calendar.Licensing
{
    /// <summary>
    /// Сеанс устройства.
    /// </summary>
    public class DeviceSession
    {
        /// <summary>
        /// Идентификатор сеанса.
        /// </summary>
        [JsonPropertyName("id")]
        public Guid Id { get; set; } = Guid.Empty;

        /// <summary>
        /// Дата обновления информации о сеансе.
        /// </summary>
        [JsonPropertyName("date")]
        public long DateMilliseconds { get; set; }

        /// <summary>
        /// Returns the UTC clock time with Kind Unspecified, not converted to local time. A value
        /// of 0 gives 1970-01-01 rather than null, and an out-of-range value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        [JsonIgnore]
        public DateTime? Date => DateTimeOffset.FromUnixTimeMilliseconds(DateMilliseconds).DateTime;

        /// <summary>
        /// Имя компьютера.
        /// </summary>
        [JsonPropertyName("machine")]
        public string MachineName { get; set; } = "";

        /// <summary>
        /// IP-адрес.
        /// </summary>
        [JsonPropertyName("ip")]
        public string IpAddress { get; set; } = "";

        /// <summary>
        /// Версия.
        /// </summary>
        [JsonPropertyName("version")]
        public string Version { get; set; } = "";

        /// <summary>
        /// Тип приложения.
        /// </summary>
        [JsonPropertyName("platform")]
        public string Platform { get; set; } = "";
    }
}
