/*
 * Describes one update entry read from the update server's JSON. It holds a version, a release
 * time in Unix milliseconds exposed as a nullable DateTimeOffset, a changelog link and a list of
 * downloadable packages, each with its own URL, size, hash and raw release time.
 */
using System.Text.Json.Serialization;


namespace Money_Calendar.Models
{
    /// <summary>
    /// Application update from the update server.
    /// </summary>
    public sealed class AppUpdate
    {
        /// <summary>
        /// Version.
        /// </summary>
        [JsonPropertyName("name")]
        public string Version { get; set; } = "";

        /// <summary>
        /// Release date in milliseconds since Unix epoch.
        /// </summary>
        [JsonPropertyName("release_date")]
        public long ReleaseDateMilliseconds { get; set; }

        /// <summary>
        /// Release date.
        /// </summary>
        [JsonIgnore]
        public DateTimeOffset? ReleaseDate
        {
            get
            {
                // Zero, a negative value or a missing field (default 0) gives null rather than the
                // epoch itself. 86400000 gives one day after the epoch at offset zero.
                if(ReleaseDateMilliseconds <= 0)
                {
                    return null;
                }
                return DateTimeOffset.FromUnixTimeMilliseconds(ReleaseDateMilliseconds);
            }
        }


        /// <summary>
        /// ChangeLog.
        /// </summary>
        [JsonPropertyName("changelog_url")]
        public string ChangelogUrl { get; set; } = "";

        /// <summary>
        /// Download packages.
        /// </summary>
        [JsonPropertyName("packages")]
        public List<AppUpdatePackage> Packages { get; set; } = [];
    }

    public class AppUpdatePackage
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("url")]
        public string Url { get; set; } = "";

        /// <summary>
        /// Unlike AppUpdate, the package keeps its release time as raw Unix milliseconds with no
        /// converted property.
        /// </summary>
        [JsonPropertyName("release_date")]
        public long ReleaseDate { get; set; } = 0;

        [JsonPropertyName("file_size")]
        public long FileSize { get; set; } = 0;

        [JsonPropertyName("changelog_url")]
        public string ChangelogUrl { get; set; } = "";

        [JsonPropertyName("file_hash")]
        public string FileHash { get; set; } = "";
    }
}
