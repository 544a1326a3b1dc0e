/*
 * The quota page's helpers: they read the bridge's pools through BridgeQuotaReader and keep that
 * reading, bound to the account in auth.json, with its day stamp in the quota cache; the reset
 * editor's helpers fingerprint a file, the roster, and name an account's stored credential.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace CodexAccountSwitcher
{
    public static partial class Files
    {
        /// <summary>
        /// Lowercase hex SHA-256 of the roster's account ids in list order, as the JSON array of
        /// them.
        /// </summary>
        public static string Fingerprint(IEnumerable<Account> accounts)
        {
            using (SHA256 hash = SHA256.Create())
                return Hex(hash.ComputeHash(Encoding.UTF8.GetBytes(Json.Encode(accounts.Select(account => account.Id).ToArray()))));
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the file's bytes.
        /// </summary>
        public static string FileFingerprint(string path)
        {
            using (SHA256 hash = SHA256.Create())
                return Hex(hash.ComputeHash(File.ReadAllBytes(path)));
        }

        private static string Hex(byte[] digest)
        {
            return BitConverter.ToString(digest).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// The stored login of account id that the roster's reset script keeps under home.
        /// </summary>
        public static string CredentialPath(string home, string id)
        {
            return Path.Combine(home, "credentials", id + ".json");
        }

        /// <summary>
        /// The cached bridge reading: the account in auth.json when it was taken, and its pools.
        /// </summary>
        private sealed class BridgeQuotaBody
        {
            public string Account { get; set; }
            public BridgeQuotaData[] Pools { get; set; }
        }

        /// <summary>
        /// Asks the bridge for its overview (quota --overview through BridgeQuotaReader, which finds
        /// the bridge under the project folder itself) and keeps, in this order, the gemini and the
        /// claude_gpt pool from the first line the bridge gives for each, with no values for a pool
        /// it leaves out. The reading is saved in the quota cache under "bridge-quota" for the
        /// account in home's auth.json, and today's UTC date as the account-quota-cache-day stamp,
        /// so the page's once-a-day forced refresh stops after this read.
        /// </summary>
        internal static BridgeQuotaData[] ReadBridgeQuota(string projectRoot, string home)
        {
            QuotaLine[] lines = BridgeQuotaReader.ReadAsync(CancellationToken.None).GetAwaiter().GetResult().SelectMany(card => card.Lines).ToArray();
            BridgeQuotaData[] pools = new[] { "gemini", "claude_gpt" }.Select(pool =>
            {
                QuotaLine line = lines.FirstOrDefault(l => l.Pool == pool);
                return new BridgeQuotaData { Pool = pool, Remaining = line?.Remaining, ReportedResetAt = line?.ReportedReset };
            }).ToArray();
            Cache.Write("bridge-quota", Encoding.UTF8.GetBytes(Json.Encode(new BridgeQuotaBody { Account = ConnectionState.CurrentAccount(home).Id, Pools = pools })));
            Cache.Write("account-quota-cache-day-timestamp", Encoding.UTF8.GetBytes(DateTime.UtcNow.ToString("u").Substring(0, 10)));
            return pools;
        }

        /// <summary>
        /// The pools of a cached bridge reading.
        /// </summary>
        internal static BridgeQuotaData[] ParseBridgeQuota(byte[] body)
        {
            return Json.Decode<BridgeQuotaBody>(Encoding.UTF8.GetString(body)).Pools;
        }

        /// <summary>
        /// The cached bridge reading when it was taken for accountId, otherwise none (an empty
        /// body).
        /// </summary>
        internal static byte[] LimitBridgeQuotaBody(byte[] body, string accountId)
        {
            return body.Length > 0 && Json.Decode<BridgeQuotaBody>(Encoding.UTF8.GetString(body)).Account == accountId ? body : new byte[0];
        }

        /// <summary>
        /// The stamp saved under name in the quota cache, or "" when there is none. The cache folder
        /// is the program's, so it serves every home.
        /// </summary>
        internal static string ReadTimestamp(string home, string name)
        {
            return Encoding.UTF8.GetString(Cache.Read(name, false));
        }

        /// <summary>
        /// When the body under key was last saved in the quota cache.
        /// </summary>
        internal static DateTimeOffset ReadTimestampAt(string home, string key)
        {
            return new DateTimeOffset(File.GetLastWriteTimeUtc(Path.Combine(Cache.Folder, key)));
        }
    }
}
