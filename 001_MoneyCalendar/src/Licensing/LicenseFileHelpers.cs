using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Money_Calendar.Licensing
{
    public static class Md5Hasher
    {
        /// <summary>
        /// Lower-case hex of the MD5 of the text's UTF-8 bytes.
        /// </summary>
        public static string ComputeMd5Hex(string text) =>
            Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    public static class StringRepeater
    {
        /// <summary>
        /// Repeats the text, or cuts it, to exactly length characters; an empty text gives spaces.
        /// </summary>
        public static string RepeatToLength(string text, int length)
        {
            if (string.IsNullOrEmpty(text)) return new string(' ', length);
            var sb = new StringBuilder(length);
            while (sb.Length < length) sb.Append(text);
            return sb.ToString(0, length);
        }
    }

    /// <summary>
    /// AES over the UTF-16 bytes of the text, keyed by the UTF-16 bytes of the 16-character key.
    /// The result is Base64 of the random IV followed by the cipher text, so it fits a text file.
    /// </summary>
    public static class CryptoHelper
    {
        public static string EncryptUnicodeText(string text, string key)
        {
            using var aes = Aes.Create();
            aes.Key = Encoding.Unicode.GetBytes(key);
            var cipher = aes.EncryptCbc(Encoding.Unicode.GetBytes(text), aes.IV);
            return Convert.ToBase64String([.. aes.IV, .. cipher]);
        }

        public static string DecryptUnicodeText(string text, string key)
        {
            var data = Convert.FromBase64String(text.Trim());
            using var aes = Aes.Create();
            aes.Key = Encoding.Unicode.GetBytes(key);
            return Encoding.Unicode.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }
    }

    public static class AppDataPaths
    {
        /// <summary>
        /// The licence file, beside the program's settings and data.
        /// </summary>
        public static string LicenseFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MoneyCalendar", "license.dat");

        public static void EnsureDirectory(string dir) => Directory.CreateDirectory(dir);

        /// <summary>
        /// Deleting a file that does not exist is no error.
        /// </summary>
        public static void DeleteFile(string path)
        {
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
