using System.Text.Json.Serialization;


namespace Money_Calendar.Licensing
{
    /// <summary>
    /// Результат операции.
    /// </summary>
    /// <typeparam name="T">Тип данных.</typeparam>
    public class ApiResponse<T>
    {
        /// <summary>
        /// Результат операции.
        /// </summary>
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        /// <summary>
        /// Данные.
        /// </summary>
        [JsonPropertyName("data")]
        public T? Data { get; set; }

        /// <summary>
        /// Текст ошибки.
        /// </summary>
        [JsonPropertyName("error")]
        public string Error { get; set; } = "";
    }
}
