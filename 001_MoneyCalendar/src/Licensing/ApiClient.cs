/*
 * Wraps one HttpClient for calls to a JSON web service at a fixed base address. Each verb method
 * joins the base address and an endpoint path, sends the request, throws for a non-success status
 * and returns the body as an unparsed string. Default headers apply to every later request, and
 * Dispose releases the client.
 */
using System.Net.Http;
using System.Text;

using System.Threading.Tasks;


namespace Money_Calendar.Licensing
{
    public class ApiClient : IDisposable
    {
        public ApiClient(string baseUrl)
        {
            // Request URLs are built by plain concatenation, so a base ending in "/api" plus
            // "/activate" gives ".../api/activate". The caller supplies the slash.
            _baseUrl = baseUrl ?? throw new ArgumentNullException(nameof(baseUrl));
            _httpClient = new HttpClient();
            // Set once here, this User-Agent goes out with every request.
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Money Calendar v.1.0 (money_calendar:windows)");
        }

        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        /// <summary>
        /// Получение данных методом GET.
        /// </summary>
        /// <param name="endpointUrl">URL-адрес.</param>
        /// <returns>Результат.</returns>
        public async Task<string> GetStringAsync(string endpointUrl)
        {
            HttpResponseMessage response = await _httpClient.GetAsync(_baseUrl + endpointUrl);
            // Throws HttpRequestException for any status outside 200–299, so the body is read only
            // on success. The other verb methods follow the same rule.
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Добавление объекта методом POST.
        /// </summary>
        /// <param name="endpointUrl">URL-адрес.</param>
        /// <param name="jsonContent">Параметры.</param>
        /// <returns>Результат.</returns>
        public async Task<string> PostJsonAsync(string endpointUrl, string jsonContent)
        {
            // The JSON text is sent as given, as UTF-8 with an application/json content type.
            var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            HttpResponseMessage response = await _httpClient.PostAsync(_baseUrl + endpointUrl, content);
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Обновление данных методом PUT.
        /// </summary>
        /// <param name="endpointUrl">URL-адрес.</param>
        /// <param name="jsonContent">Параметры.</param>
        /// <returns>Результат.</returns>
        public async Task<string> PutJsonAsync(string endpointUrl, string jsonContent)
        {
            var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            HttpResponseMessage response = await _httpClient.PutAsync(_baseUrl + endpointUrl, content);
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsStringAsync();
        }

        public async Task<string> DeleteStringAsync(string endpointUrl)
        {
            HttpResponseMessage response = await _httpClient.DeleteAsync(_baseUrl + endpointUrl);
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsStringAsync();
        }

        public void AddDefaultHeader(string headerName, string headerValue)
        {
            // Changes the shared default headers, so it affects every later request, not just the
            // next one.
            _httpClient.DefaultRequestHeaders.Add(headerName, headerValue);
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }
    }
}
