/*
 * The saved accounts and settings, kept in one file, accounts.dpapi, inside the vault folder
 * (normally %LOCALAPPDATA%\CodexAccountSwitcher). The file holds the JSON of VaultData encrypted
 * with DPAPI for the current Windows user, so no token or e-mail is readable on disk. Loading never
 * writes: unreadable contents throw and stay in place. Save replaces the whole file atomically and
 * does not touch Data, so a failed save leaves memory as it was. The account list is in priority
 * order: new accounts go to the end and only Move changes their order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CodexAccountSwitcher
{
    public sealed class VaultData
    {
        /// <summary>
        /// Format version of the decrypted document; always 1.
        /// </summary>
        public int Version { get; set; }
        public List<Account> Accounts { get; set; }
        /// <summary>
        /// The auth.json text that was active before the last switch, so it can be restored.
        /// </summary>
        public string PreviousAuth { get; set; }
        /// <summary>
        /// Automatic monitoring and interrupting running work are both opt-in and start false.
        /// </summary>
        public bool AutoMonitorEnabled { get; set; }
        public bool AllowInterrupt { get; set; }
        /// <summary>
        /// Null until the user chooses; readers treat null as on.
        /// </summary>
        public bool? AutoContinueDesktop { get; set; }
        /// <summary>
        /// The conversation the resume button asks to reopen; null when none is stored.
        /// </summary>
        public string CurrentSessionId { get; set; }
        /// <summary>
        /// Desktop-control settings, null until set: the reader falls back to its defaults, keeps
        /// each number within its range and treats a null retry switch as on.
        /// </summary>
        public double? DesktopResponseTimeoutSeconds { get; set; }
        public double? DesktopRetryIntervalSeconds { get; set; }
        public int? DesktopMaximumRetryAttempts { get; set; }
        public bool? DesktopAutomaticRetryEnabled { get; set; }
        public double? DesktopWindowAnimationMilliseconds { get; set; }
    }

    public sealed class Vault
    {
        private const string FileName = "accounts.dpapi";
        private readonly string path;

        public string Directory { get; private set; }
        /// <summary>
        /// SwitchService puts back an earlier copy when its save fails.
        /// </summary>
        public VaultData Data { get; internal set; }

        /// <summary>
        /// A missing file gives an empty version-1 vault; the folder is only created by Save.
        /// </summary>
        public Vault(string directory)
        {
            Directory = directory;
            path = Path.Combine(directory, FileName);
            if (!File.Exists(path)) { Data = new VaultData { Version = 1, Accounts = new List<Account>() }; return; }
            byte[] clear = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            try
            {
                // The strict decoder throws on invalid UTF-8 instead of substituting characters.
                VaultData data = Json.Decode<VaultData>(new UTF8Encoding(false, true).GetString(clear));
                if (data == null || data.Version != 1) throw new InvalidDataException("The account vault has an unknown format.");
                if (data.Accounts == null) data.Accounts = new List<Account>();
                Data = data;
            }
            finally { Array.Clear(clear, 0, clear.Length); }
        }

        public void Save()
        {
            byte[] clear = Encoding.UTF8.GetBytes(Json.Encode(Data));
            try
            {
                byte[] protectedBytes = ProtectedData.Protect(clear, null, DataProtectionScope.CurrentUser);
                Files.PrivateDirectory(Directory);
                Files.AtomicWrite(path, protectedBytes, null);
            }
            finally { Array.Clear(clear, 0, clear.Length); }
        }

        /// <summary>
        /// Adds the login, or updates the saved entry with the same Id in place, so its position
        /// is kept. A null label keeps the earlier one. The entry is no longer a pending login
        /// afterwards; a caller adding a new browser login sets PendingLogin on the result. Does
        /// not save.
        /// </summary>
        public Account Upsert(string auth, string label)
        {
            Account parsed = Account.Parse(auth);
            string saved = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            Account existing = Data.Accounts.FirstOrDefault(account => account.Id == parsed.Id);
            if (existing == null)
            {
                parsed.Label = label;
                parsed.SavedAt = saved;
                Data.Accounts.Add(parsed);
                return parsed;
            }
            existing.Auth = parsed.Auth;
            existing.Email = parsed.Email;
            existing.Plan = parsed.Plan;
            existing.Workspace = parsed.Workspace;
            if (label != null) existing.Label = label;
            existing.SavedAt = saved;
            existing.PendingLogin = false;
            return existing;
        }

        /// <summary>
        /// Removes the account and, when the recovery copy belongs to it, the recovery copy too,
        /// then saves.
        /// </summary>
        public void Remove(string id)
        {
            Data.Accounts.RemoveAll(account => account.Id == id);
            if (Data.PreviousAuth != null && Account.Parse(Data.PreviousAuth).Id == id) Data.PreviousAuth = null;
            Save();
        }

        /// <summary>
        /// Moves the account one place up (-1) or down (+1) and saves. Returns false without
        /// saving for an unknown or null id and at either end of the list. Any other offset throws
        /// ArgumentOutOfRangeException. A failed save swaps the two entries back before the error
        /// goes on.
        /// </summary>
        public bool Move(string id, int offset)
        {
            if (offset != -1 && offset != 1) throw new ArgumentOutOfRangeException("offset");
            int index = Data.Accounts.FindIndex(account => account.Id == id);
            if (id == null || index < 0) return false;
            int other = index + offset;
            if (other < 0 || other >= Data.Accounts.Count) return false;
            Swap(index, other);
            try { Save(); }
            catch { Swap(index, other); throw; }
            return true;
        }

        private void Swap(int first, int second)
        {
            Account account = Data.Accounts[first];
            Data.Accounts[first] = Data.Accounts[second];
            Data.Accounts[second] = account;
        }
    }
}
