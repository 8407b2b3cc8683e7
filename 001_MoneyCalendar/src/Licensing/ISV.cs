/*
 * Manages the app's activation: a license record is fetched from a remote API, stored encrypted in
 * a local file, and re-read whenever validity is asked for. Activate posts a receipt, fetches the
 * activation details through GetActivationInfo and writes them to LicenseFilePath. LoadLicense
 * decrypts that file with a key built from the OS user name and drops it when the recorded machine
 * name differs. LicenseFilePath and ApiBaseUrl are static and empty until assigned; with an empty
 * LicenseFilePath no license file is found.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.IO;

namespace Money_Calendar.Licensing
{
    public class LicenseManager
    {
        public static string LicenseFilePath = "";
        public static string ApiBaseUrl = "";

        /// <summary>
        /// Decrypted license, or null when there is no file, it fails to decrypt or parse, or it
        /// names another machine.
        /// </summary>
        public ActivationResponse? License = null;

        private static LicenseManager? instance = null;
        /// <summary>
        /// Creates the instance lazily and loads the license once at creation; later calls return
        /// the same object without reloading.
        /// </summary>
        public static LicenseManager Instance()
        {
            if (instance == null)
            {
                instance = new LicenseManager();
                instance.LoadLicense();
            }
            return instance;
        }

        /// <summary>
        /// DateFinish holds Unix milliseconds, with 0 meaning no end; for example 86,400,000 is one
        /// day after the epoch. The returned DateTime carries UTC clock time with Kind Unspecified,
        /// not local time.
        /// </summary>
        public DateTime? ExpirationDate
        {
            get
            {
                if (License == null || License.Activation.DateFinish == 0) return null;
                DateTimeOffset dtOffset = DateTimeOffset.FromUnixTimeMilliseconds(License.Activation.DateFinish);
                return dtOffset.DateTime;
            }
        }

        public Guid GetActivationId()
        {
            if (License != null) return License.ActivationId;
            return Guid.Empty;
        }

        /// <summary>
        /// Passes the activation id, or Guid.Empty when no license is loaded, to
        /// Md5Hasher.ComputeMd5Hex, so callers get a derived string instead of the raw id.
        /// </summary>
        public string GetActivationIdString()
        {
            if (License != null) return Md5Hasher.ComputeMd5Hex(License.ActivationId.ToString());
            return Md5Hasher.ComputeMd5Hex(Guid.Empty.ToString());
        }

        /// <summary>
        /// License is cleared first, so any failure below (missing file, decrypt or JSON error, all
        /// swallowed) leaves it null. The key comes from Environment.UserName through
        /// StringRepeater.RepeatToLength with length 16, the same way Activate builds it when
        /// writing the file.
        /// </summary>
        public LicenseManager LoadLicense()
        {
            clearLicense();
            try
            {
                if (System.IO.File.Exists(LicenseFilePath))
                {
                    string txt = "";
                    using (StreamReader reader = new StreamReader(LicenseFilePath))
                    {
                        txt = reader.ReadToEnd();
                    }
                    string key = StringRepeater.RepeatToLength(Environment.UserName, 16);

                    License = JsonSerializer.Deserialize<ActivationResponse>(CryptoHelper.DecryptUnicodeText(txt, key));

                    if (License != null && Environment.MachineName != License.Activation.MachineName)
                    {
                        License = null;
                    }
                }
            }
            catch (Exception)
            {
            }
            return this;
        }

        /// <summary>
        /// Reloads the file on every read, so a deleted or replaced file takes effect at once. No
        /// license or an empty id is invalid. LIFETIME in any letter case, or DateFinish 0, is
        /// valid. Otherwise the end instant must be later than now in UTC, and a millisecond value
        /// DateTimeOffset cannot represent counts as invalid.
        /// </summary>
        public bool IsValid
        {
            get
            {
                LoadLicense();
                if (License == null || License.ActivationId == Guid.Empty) return false;
                if (string.Equals("LIFETIME", License.Activation.LicenseType, StringComparison.OrdinalIgnoreCase)) return true;
                // If there's no expiration, it's a lifetime activation
                if (License.Activation.DateFinish == 0) return true;
                try
                {
                    return DateTimeOffset.FromUnixTimeMilliseconds(License.Activation.DateFinish) > DateTimeOffset.UtcNow;
                }
                catch (ArgumentOutOfRangeException)
                {
                    return false;
                }
            }
        }

        private void clearLicense()
        {
            License = null;
        }

        /// <summary>
        /// Memory is cleared before the file is deleted, so the instance holds no license whose
        /// file is gone.
        /// </summary>
        public void RemoveLocalLicense()
        {
            clearLicense();
            AppDataPaths.DeleteFile(LicenseFilePath);
        }

        /// <summary>
        /// Returns Data only when the API reports Success. Any exception is written to the console
        /// and, like an unsuccessful reply, yields null.
        /// </summary>
        public static async Task<LicenseInfo?> GetActivationInfo(Guid activation_id)
        {
            try
            {
                using (ApiClient apiClient = new ApiClient(ApiBaseUrl))
                {
                    var response = JsonSerializer.Deserialize<ApiResponse<LicenseInfo>>(await apiClient.GetStringAsync("/api/v4/activation/" + activation_id.ToString() + "/info"));
                    if (response != null && response.Success)
                    {
                        return response.Data;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message ?? "");
            }
            return null;
        }

        /// <summary>
        /// A null response body gives Pending, a JSON null gives Unknown, and any exception gives
        /// Unknown. On success, Data is read as the activation Guid, its details are fetched, and
        /// the encrypted record is written, giving Finished. Error codes map as follows:
        /// ACTIVATION_LIMIT gives Succeeded with the list of existing device sessions, NOT_FOUND
        /// gives Running, KEY_EXPIRED and UPGRADE_REQUIRED give Failed, and anything else gives
        /// Unknown.
        /// </summary>
        public static async Task<SyncResult?> Activate(string the_receipt, string activation_name, string machine_name, string os_user_name)
        {
            try
            {

                using (ApiClient apiClient = new ApiClient(ApiBaseUrl))
                {
                    // Create the request DTO
                    ActivationRequest request = new ActivationRequest(os_user_name, the_receipt, activation_name, machine_name);
                    string response = await apiClient.PostJsonAsync("/api/v4/activate", JsonSerializer.Serialize(request));

                    if (response == null)
                    {
                        return SyncResult.Create(SyncResult.SyncStatus.Pending, null);
                    }
                    // Parsed first as ApiResponse<object> only to read Success and Error; each
                    // branch then parses the body again with the Data type it needs.
                    var responseForm = JsonSerializer.Deserialize<ApiResponse<object>>(response);

                    if (responseForm == null)
                    {
                        return SyncResult.Create(SyncResult.SyncStatus.Unknown, null);
                    }

                    if (responseForm.Success)
                    {
                        var truel = JsonSerializer.Deserialize<ApiResponse<string>>(response);
                        if (truel != null && !string.IsNullOrEmpty(truel.Data))
                        {
                            // Throws FormatException when Data is not a Guid, which the outer
                            // catch turns into Unknown.
                            Guid actiovation_guid = new Guid(truel.Data);
                            string key_raw = Environment.UserName;
                            string key = StringRepeater.RepeatToLength(key_raw, 16);
                            LicenseInfo? activationInfo = await GetActivationInfo(actiovation_guid);

                            if (activationInfo != null)
                            {
                                // Besides the activation details, the stored record keeps the raw
                                // user name, the roaming AppData path and the processor count.
                                string txt = JsonSerializer.Serialize(new ActivationResponse(){ ActivationId=actiovation_guid
                                    , Activation = activationInfo
                                    , UserName = key_raw, AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), CpuCount = Environment.ProcessorCount});
                                txt = CryptoHelper.EncryptUnicodeText(txt, key);
                                string? dir = System.IO.Path.GetDirectoryName(LicenseFilePath);
                                // When LicenseFilePath has no directory part, nothing is written
                                // and control falls through to return null.
                                if (!string.IsNullOrEmpty(dir))
                                {
                                    AppDataPaths.EnsureDirectory(dir);
                                    AppDataPaths.DeleteFile(LicenseFilePath);
                                    System.IO.File.WriteAllText(LicenseFilePath, txt);
                                    return SyncResult.Finished();
                                }
                            }
                        }
                    }
                    else
                    {
                        if ("ACTIVATION_LIMIT" == responseForm.Error)
                        {
                            var ac = JsonSerializer.Deserialize<ApiResponse<List<DeviceSession>>>(response);
                            return SyncResult.Create(SyncResult.SyncStatus.Succeeded, ac?.Data);
                        }
                        if ("NOT_FOUND" == responseForm.Error)
                        {
                            return SyncResult.Create(SyncResult.SyncStatus.Running, null);
                        }
                        if ("KEY_EXPIRED" == responseForm.Error)
                        {
                            return SyncResult.Create(SyncResult.SyncStatus.Failed, null);
                        }
                        if ("UPGRADE_REQUIRED" == responseForm.Error)
                        {
                            return SyncResult.Create(SyncResult.SyncStatus.Failed, null);
                        }
                        Console.WriteLine(responseForm.Error);
                        return SyncResult.Create(SyncResult.SyncStatus.Unknown, null);
                    }
                }
            }
            catch (Exception)
            {
                return SyncResult.Create(SyncResult.SyncStatus.Unknown, null);
            }
            // Reached only on success when Data is empty, the info lookup returns null, or the
            // path has no directory, so callers get null instead of a status.
            return null;
        }

        /// <summary>
        /// Returns false without a request for an empty id or null activation, the server's boolean
        /// when it reports Success, and null for an unsuccessful reply or any exception.
        /// </summary>
        public static async Task<bool?> DeactivateOnServer(Guid activationId, LicenseInfo activation)
        {
            try
            {
                if (Guid.Empty == activationId || activation == null) return false;
                using (ApiClient apiClient = new ApiClient(ApiBaseUrl))
                {
                    // The deactivation request reuses DeviceSession and fills it from the
                    // activation's start time, machine name and version, with platform fixed to
                    // windows.
                    var request = new DeviceSession
                    { 
                        Id = activationId,
                        DateMilliseconds = activation.DateStart,
                        MachineName = activation.MachineName,
                        Version = activation.Version,
                        Platform = "windows"
                    };

                    var response = JsonSerializer.Deserialize<ApiResponse<bool>>(await apiClient.PostJsonAsync("/api/v4/deactivate", JsonSerializer.Serialize(request)));
                    if (response != null && response.Success)
                    {
                        return response.Data;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Uses the in-memory License without reloading the file. Null means there is no license,
        /// the reply is empty or unsuccessful, or an error occurred, so only true and false come
        /// from the server.
        /// </summary>
        public async Task<bool?> CheckServerStateAsync()
        {
            try
            {
                if (License != null)
                {
                    using (ApiClient apiClient = new ApiClient(ApiBaseUrl))
                    {
                        string getesResponse = await apiClient.GetStringAsync("/api/v4/activation/" + GetActivationId().ToString() + "/state");
                        if (!string.IsNullOrEmpty(getesResponse))
                        {
                            var response = JsonSerializer.Deserialize<ApiResponse<bool>>(getesResponse);

                            if (response != null && response.Success)
                            {
                                return response.Data;
                            }
                        }
                    }
                }
            }
            catch { }
            return null;
        }
    }
}
