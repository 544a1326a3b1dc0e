/*
 * Switches the Codex login by replacing <home>\auth.json with a saved login. PrepareAsync does
 * everything that can be cancelled: it checks that no credential process runs, reads the current
 * login, refuses a changed source, prepares the sidebar projects the target account should inherit
 * (ProjectSidebar.Prepare) and backs local history up (LocalCodexSnapshot.Save). It returns the
 * commit step, which the caller runs later. The commit checks the processes and auth.json again,
 * writes the sidebar (ProjectSidebar.Commit), stores the outgoing login in the vault as
 * PreviousAuth and as its account entry, and only then replaces auth.json, checking one last time
 * just before the swap that the file has not changed; when a later step refuses, the sidebar is
 * put back (ProjectSidebar.Restore). Apply does both steps at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher
{
    public sealed class SwitchService
    {
        private readonly Vault vault;
        private readonly string home;
        private readonly Func<bool> running;

        /// <summary>
        /// running reports whether a process that uses the credentials is still running; it is
        /// asked at the start, during the history backup, before the commit and inside the sidebar
        /// write.
        /// </summary>
        public SwitchService(Vault vault, string home, Func<bool> running)
        {
            this.vault = vault;
            this.home = home;
            this.running = running;
        }

        public void Apply(string targetAuth, bool restore, string expectedSourceId)
        {
            PrepareAsync(targetAuth, restore, expectedSourceId, CancellationToken.None, null).GetAwaiter().GetResult()();
        }

        /// <summary>
        /// expectedSourceId, when given, must be the Id of the login in auth.json (a refreshed
        /// token of the same login passes). When the target is the login already active, its saved
        /// copy is installed only when it is a pending new login of exactly this text, or when
        /// restore is set; otherwise the newer active token is kept and the commit does nothing.
        /// </summary>
        public async Task<Action> PrepareAsync(string targetAuth, bool restore, string expectedSourceId, CancellationToken token, IProgress<int> progress)
        {
            token.ThrowIfCancellationRequested();
            ConfirmQuiet();
            Account target = Account.Parse(targetAuth);
            string authPath = Path.Combine(home, "auth.json");
            string sourceAuth = Files.ReadAuth(authPath);
            Account source = sourceAuth == null ? null : Account.Parse(sourceAuth);
            if (expectedSourceId != null && (source == null || source.Id != expectedSourceId)) throw Changed();
            if (!restore && source != null && source.Id == target.Id)
            {
                Account saved = vault.Data.Accounts.FirstOrDefault(account => account.Id == target.Id);
                if (saved == null || !saved.PendingLogin || saved.Auth != targetAuth) return delegate { };
            }
            string sqliteHome = LocalCodexSnapshot.SqliteHome(home);
            ProjectSidebar sidebar = ProjectSidebar.Prepare(home, sourceAuth, targetAuth, sqliteHome);
            await Task.Run(() => LocalCodexSnapshot.Save(home, sqliteHome, vault.Directory, ConfirmQuiet, token, progress), token).ConfigureAwait(false);
            return delegate { Commit(authPath, source, sourceAuth, targetAuth, sidebar); };
        }

        private void Commit(string authPath, Account source, string sourceAuth, string targetAuth, ProjectSidebar sidebar)
        {
            ConfirmQuiet();
            if (Files.ReadAuth(authPath) != sourceAuth) throw Changed();
            if (sidebar != null) sidebar.Commit(ConfirmQuiet);
            try
            {
                if (source != null)
                {
                    // A newer pending login saved for the outgoing account is kept; the active file
                    // is still recorded as PreviousAuth. A failed save puts the earlier data back.
                    string before = Json.Encode(vault.Data);
                    try
                    {
                        Account saved = vault.Data.Accounts.FirstOrDefault(account => account.Id == source.Id);
                        if (saved == null || !saved.PendingLogin) vault.Upsert(sourceAuth, null);
                        vault.Data.PreviousAuth = sourceAuth;
                        vault.Save();
                    }
                    catch
                    {
                        vault.Data = Json.Decode<VaultData>(before);
                        throw;
                    }
                }
                Files.AtomicWrite(authPath, Encoding.UTF8.GetBytes(targetAuth), delegate {
                    if (Files.ReadAuth(authPath) != sourceAuth) throw Changed();
                });
            }
            catch
            {
                // A refused switch leaves the sidebar as it found it.
                if (sidebar != null) sidebar.Restore();
                throw;
            }
        }

        private void ConfirmQuiet()
        {
            if (running()) throw new UserError("Codex 仍在使用登入資料。請完全結束 Codex 後再切換帳號。");
        }

        private static UserError Changed()
        {
            return new UserError("Codex 登入資料剛剛改變，已取消切換。請重新整理後再試一次。");
        }
    }
}
