/*
 * What the quota page reads about the bridge's own pools besides the cards: BridgeQuotaData is one
 * pool's remaining share and reset times; Cache holds bridge bodies saved under a key in the
 * program's private cache folder, and the secret file the roster's reset script is given;
 * ConnectionState turns the age of a saved body into a caption and reads the account of auth.json.
 */
using System;
using System.IO;

namespace CodexAccountSwitcher
{
    public sealed class BridgeQuotaData
    {
        public string Pool { get; set; }
        public double? Remaining { get; set; }
        public string ReportedResetAt { get; set; }
        public DateTimeOffset? BucketResetTime { get; set; }
    }

    internal static class Cache
    {
        internal static readonly string Folder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexAccountSwitcher", "cache");

        /// <summary>
        /// The secret file handed to the roster's reset script with -Secret.
        /// </summary>
        internal static string SecretPath { get { return System.IO.Path.Combine(Folder, "secret"); } }

        /// <summary>
        /// Set while the last bridge read was cut short; the quota page then does not force a
        /// second full read the same day.
        /// </summary>
        internal static bool BridgeReadInterrupted { get; set; }

        /// <summary>
        /// The body saved under key, or an empty array when none is saved. With today set, a body
        /// last written on an earlier UTC day counts as none.
        /// </summary>
        internal static byte[] Read(string key, bool today)
        {
            string file = System.IO.Path.Combine(Folder, key);
            if (!File.Exists(file) || today && File.GetLastWriteTimeUtc(file).Date != DateTime.UtcNow.Date) return new byte[0];
            return File.ReadAllBytes(file);
        }

        /// <summary>
        /// Saves body under key, replacing the body saved before.
        /// </summary>
        internal static void Write(string key, byte[] body)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(System.IO.Path.Combine(Folder, key), body);
        }
    }

    internal static class ConnectionState
    {
        /// <summary>
        /// "剛剛更新" under a minute, then whole minutes, hours or days ago.
        /// </summary>
        internal static string CacheAge(TimeSpan age)
        {
            if (age < TimeSpan.FromMinutes(1)) return "剛剛更新";
            if (age < TimeSpan.FromHours(1)) return (int)age.TotalMinutes + " 分鐘前更新";
            if (age < TimeSpan.FromDays(1)) return (int)age.TotalHours + " 小時前更新";
            return (int)age.TotalDays + " 天前更新";
        }

        /// <summary>
        /// The login in home's auth.json; an account without an Id when there is none or it
        /// cannot be read, so callers compare against a null Id.
        /// </summary>
        internal static Account CurrentAccount(string home)
        {
            try { return Account.Parse(Files.ReadAuth(System.IO.Path.Combine(home, "auth.json"))); }
            catch (Exception) { return new Account(); }
        }
    }
}
