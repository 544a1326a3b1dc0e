/*
 * Stores each continuation request as a DPAPI-encrypted JSON ticket, one file per operation, under
 * storage\integrations\continuation. Every public call runs inside a machine-wide mutex keyed to
 * the user and directory. Inside the lock, the call checks the directory chain, reads and fully
 * validates the affected tickets, applies one allowed state change, and writes the result back.
 * Version 1 tickets begin at Captured with two different accounts. Version 2 tickets begin at
 * WaitingForQuota on a single account, and ClaimQuotaWait later moves them into the same Captured
 * → Stopped → Quiesced → AccountApplied → Restored → Sending → Continued chain. Every failure
 * surfaces as a UserError, so no message is sent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace CodexAccountSwitcher {
    public sealed class ContinuationTicketStore {
        /// <summary>
        /// Cap on the UTF-8 plaintext of one ticket, in bytes. WriteCore checks it before
        /// encrypting and ReadCore checks it again after decrypting.
        /// </summary>
        private const int MaximumClearBytes = 32768;
        /// <summary>
        /// Cap on how many ticket files may exist. The same number is also reused as the maximum
        /// character length for thread, turn, model and similar identifiers.
        /// </summary>
        private const int MaximumFiles = 256;
        /// <summary>
        /// Extra DPAPI entropy passed to both Protect and Unprotect. Changing these bytes makes
        /// every existing ticket fail to decrypt, and ReadCore then reports it as unverifiable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CodexAccountSwitcher/continuation/v1");
        /// <summary>
        /// Whitelist checked by ValidateTicket. The order of this array plays no part in
        /// transitions, which MarkState and the other mutators encode explicitly.
        /// </summary>
        private static readonly string[] States = new[] {
            "WaitingForQuota", "Captured", "Stopped", "Quiesced", "AccountApplied",
            "Restored", "Sending", "Continued", "NeedsAttention", "Cancelled"
        };
        private readonly string directory;
        private readonly string storage;
        private readonly string home;
        private readonly string mutexName;
        /// <summary>
        /// Injectable clock used for CreatedUtc and UpdatedUtc, so tests can control time and can
        /// move it backwards.
        /// </summary>
        private readonly Func<DateTimeOffset> utcNow;

        public ContinuationTicketStore(string storage, string home)
            : this(storage, home, () => DateTimeOffset.UtcNow) {
        }

        /// <summary>
        /// Both paths are canonicalised once here. The stored home is later compared,
        /// case-insensitively, with every checkpoint's Home.
        /// </summary>
        internal ContinuationTicketStore(string storage, string home, Func<DateTimeOffset> utcNow) {
            if (utcNow == null) { throw new ArgumentNullException("utcNow"); }
            this.utcNow = utcNow;
            this.home = CanonicalPath(home);
            this.storage = CanonicalPath(storage);
            this.directory = Path.Combine(this.storage, "integrations", "continuation");
            string user;
            // The current user's SID string feeds the mutex name, so different users never share a
            // lock.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) { user = identity.User.Value; }
            using (SHA256 hash = SHA256.Create()) {
                // The Global\ prefix makes the lock visible across sessions. Hashing SID + newline
                // + upper-cased directory means differently cased spellings of the same directory
                // give the same 64-hex-digit name for one user.
                this.mutexName = "Global\\CodexAccountSwitcher.Continuation." + BitConverter.ToString(
                    hash.ComputeHash(Encoding.UTF8.GetBytes(user + "\n" + this.directory.ToUpperInvariant()))).Replace("-", "");
            }
        }

        /// <summary>
        /// Creates a version 1 ticket for an account switch. It runs entirely under the lock, so
        /// the duplicate scan and the write cannot interleave with another process.
        /// </summary>
        public ContinuationTicket Create(
            string sourceAccountId, string targetAccountId, DesktopContinuationCheckpoint checkpoint) {
            return Locked(() => {
                EnsureDirectory();
                ValidateCheckpoint(checkpoint);
                RequireText(sourceAccountId, 1024);
                RequireText(targetAccountId, 1024);
                // Version 1 requires two distinct accounts, matching the rule ValidateTicket
                // enforces on every later read.
                if (sourceAccountId == targetAccountId) { throw Invalid(); }
                string[] files = TicketFiles();
                // Uses >= so the 256th existing file blocks a new one; TicketFiles itself only
                // throws above 256.
                if (files.Length >= MaximumFiles) { throw new UserError("續聊記錄已達上限，請先檢查先前操作。"); }
                // Every existing ticket is decrypted and validated, so one unreadable file blocks
                // creation entirely.
                foreach (string file in files) {
                    ContinuationTicket existing = ReadCore(Path.GetFileNameWithoutExtension(file));
                    // Only one ticket may exist per thread and turn pair in any state, including
                    // Cancelled and Continued.
                    if (existing.Checkpoint.ThreadId == checkpoint.ThreadId
                        && existing.Checkpoint.TurnId == checkpoint.TurnId) {
                        throw new UserError("這個回合已有續聊記錄，請先確認原對話；不會重複建立自動續聊要求。");
                    }
                }
                // Round-trip "o" text is used because ReadRecovery sorts CreatedUtc ordinally and
                // AdvanceTimestamp parses it back with the same format.
                string timestamp = utcNow().ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
                ContinuationTicket ticket = new ContinuationTicket {
                    Version = 1, OperationId = Guid.NewGuid().ToString("N"),
                    SourceAccountId = sourceAccountId, TargetAccountId = targetAccountId,
                    Checkpoint = Copy(checkpoint), State = "Captured",
                    CreatedUtc = timestamp, UpdatedUtc = timestamp
                };
                // Passes false, so the write fails if a file with this OperationId already exists.
                WriteCore(ticket, false);
                return ticket;
            });
        }

        public ContinuationTicket Read(string operationId) {
            return Locked(() => { EnsureDirectory(); return ReadCore(operationId); });
        }

        /// <summary>
        /// Creates a version 2 ticket parked at WaitingForQuota. Source and target are the same
        /// account until ClaimQuotaWait picks a target, and only checkpoints whose turn failed
        /// qualify.
        /// </summary>
        public ContinuationTicket CreateQuotaWait(
            string sourceAccountId, DesktopContinuationCheckpoint checkpoint) {
            return Locked(() => {
                EnsureDirectory();
                ValidateCheckpoint(checkpoint);
                RequireText(sourceAccountId, 1024);
                if (checkpoint.OriginalTurnStatus != "failed") { throw Invalid(); }
                string[] files = TicketFiles();
                foreach (string file in files) {
                    ContinuationTicket existing = ReadCore(Path.GetFileNameWithoutExtension(file));
                    if (existing.Checkpoint.ThreadId == checkpoint.ThreadId
                        && existing.Checkpoint.TurnId == checkpoint.TurnId) {
                        // An identical retry returns the existing ticket and its OperationId
                        // instead of failing. Any other ticket for the same turn is treated as a
                        // duplicate.
                        if (existing.Version == 2 && existing.State == "WaitingForQuota"
                            && existing.SourceAccountId == sourceAccountId
                            && SameCheckpoint(existing.Checkpoint, checkpoint)) {
                            return existing;
                        }
                        throw new UserError("這個回合已有續聊記錄，請先確認原對話；不會重複建立自動續聊要求。");
                    }
                    // Only one quota wait may exist across all threads. This runs after the
                    // same-turn test, so an identical retry is still answered first.
                    if (existing.State == "WaitingForQuota") {
                        throw new UserError("已有另一個對話正在等待額度，已停止新增自動續聊要求。");
                    }
                }
                // The limit is checked after the scan, so an identical retry still succeeds even
                // when the store holds 256 files.
                if (files.Length >= MaximumFiles) { throw new UserError("續聊記錄已達上限，請先檢查先前操作。"); }
                string timestamp = utcNow().ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
                ContinuationTicket ticket = new ContinuationTicket {
                    Version = 2, OperationId = Guid.NewGuid().ToString("N"),
                    SourceAccountId = sourceAccountId, TargetAccountId = sourceAccountId,
                    Checkpoint = Copy(checkpoint), State = "WaitingForQuota",
                    CreatedUtc = timestamp, UpdatedUtc = timestamp
                };
                WriteCore(ticket, false);
                return ticket;
            });
        }

        /// <summary>
        /// Moves a waiting version 2 ticket to Captured with the chosen target account. It returns
        /// false when the caller's copy or the stored ticket is no longer waiting, and throws when
        /// any fixed field differs from disk.
        /// </summary>
        public bool ClaimQuotaWait(ContinuationTicket ticket, string targetAccountId) {
            return Locked(() => {
                EnsureDirectory();
                ValidateTicket(ticket);
                RequireText(targetAccountId, 1024);
                if (ticket.Version != 2 || ticket.State != "WaitingForQuota") { return false; }
                ContinuationTicket current = ReadCore(ticket.OperationId);
                // Compares the fields that never change. TargetAccountId is left out here because
                // Binding checks it once the stored state is known to be waiting.
                if (current.Version != ticket.Version
                    || current.SourceAccountId != ticket.SourceAccountId
                    || current.CreatedUtc != ticket.CreatedUtc
                    || !SameCheckpoint(current.Checkpoint, ticket.Checkpoint)) { throw Invalid(); }
                // Another process already claimed or cancelled this wait, so the caller has lost
                // the race and does nothing.
                if (current.State != "WaitingForQuota") { return false; }
                if (Binding(current) != Binding(ticket)) { throw Invalid(); }
                current.TargetAccountId = targetAccountId;
                // From here the ticket follows the normal chain. Version 2 allows source and
                // target to be equal once it has left WaitingForQuota.
                current.State = "Captured";
                AdvanceTimestamp(current);
                WriteCore(current, true);
                // Copies the new target, state and timestamp into the caller's object so its
                // Binding matches disk for later calls.
                Synchronize(ticket, current);
                return true;
            });
        }

        /// <summary>
        /// Same checks and race handling as ClaimQuotaWait, but it moves the ticket to Cancelled
        /// without changing the target.
        /// </summary>
        public bool CancelQuotaWait(ContinuationTicket ticket) {
            return Locked(() => {
                EnsureDirectory();
                ValidateTicket(ticket);
                if (ticket.Version != 2 || ticket.State != "WaitingForQuota") { return false; }
                ContinuationTicket current = ReadCore(ticket.OperationId);
                if (current.Version != ticket.Version
                    || current.SourceAccountId != ticket.SourceAccountId
                    || current.CreatedUtc != ticket.CreatedUtc
                    || !SameCheckpoint(current.Checkpoint, ticket.Checkpoint)) { throw Invalid(); }
                if (current.State != "WaitingForQuota") { return false; }
                if (Binding(current) != Binding(ticket)) { throw Invalid(); }
                current.State = "Cancelled";
                AdvanceTimestamp(current);
                WriteCore(current, true);
                Synchronize(ticket, current);
                return true;
            });
        }

        /// <summary>
        /// Compares two checkpoints by their JSON encoding. A null on either side counts as
        /// different, never as equal.
        /// </summary>
        internal static bool SameCheckpoint(
            DesktopContinuationCheckpoint left, DesktopContinuationCheckpoint right) {
            return left != null && right != null && Json.Encode(left) == Json.Encode(right);
        }

        /// <summary>
        /// Leaves out the two final states only. NeedsAttention and WaitingForQuota tickets are
        /// still returned as pending.
        /// </summary>
        public IList<ContinuationTicket> ReadPending() {
            return ReadRecovery().Where(ticket => ticket.State != "Continued" && ticket.State != "Cancelled").ToList();
        }

        /// <summary>
        /// Returns every ticket oldest first, ordering by CreatedUtc text, which holds because it
        /// is always written in "o" format. A single invalid file makes the whole call throw.
        /// </summary>
        public IList<ContinuationTicket> ReadRecovery() {
            return Locked<IList<ContinuationTicket>>(() => {
                EnsureDirectory();
                return TicketFiles().Select(file => ReadCore(Path.GetFileNameWithoutExtension(file)))
                    .OrderBy(ticket => ticket.CreatedUtc, StringComparer.Ordinal).ToList();
            });
        }

        /// <summary>
        /// Allows only one step along Captured → Stopped → Quiesced → AccountApplied → Restored.
        /// Repeating the current state does nothing, while skipping a step (for example Stopped →
        /// AccountApplied) or starting from any other state throws.
        /// </summary>
        public void MarkState(ContinuationTicket ticket, string nextState) {
            Mutate(ticket, current => {
                if (current.State == nextState) { return; }
                string expected = current.State == "Captured" ? "Stopped"
                    : current.State == "Stopped" ? "Quiesced"
                    : current.State == "Quiesced" ? "AccountApplied"
                    : current.State == "AccountApplied" ? "Restored"
                    : null;
                if (expected != nextState) { throw Invalid(); }
                current.State = nextState;
            });
        }

        /// <summary>
        /// Claims the right to send exactly once: only Restored moves to Sending and returns true.
        /// Tickets already sending or finished return false, so a second caller never sends again.
        /// </summary>
        public bool TryBeginSend(ContinuationTicket ticket) {
            bool claimed = false;
            Mutate(ticket, current => {
                if (current.State == "Sending" || current.State == "Continued"
                    || current.State == "NeedsAttention" || current.State == "Cancelled") {
                    return;
                }
                if (current.State != "Restored") { throw Invalid(); }
                current.State = "Sending"; claimed = true;
            });
            return claimed;
        }

        public void Complete(ContinuationTicket ticket, string newTurnId) {
            // The new turn id must be non-blank text of at most 256 characters with no control
            // characters.
            RequireText(newTurnId, MaximumFiles);
            Mutate(ticket, current => {
                // Repeating Complete with the same turn id after success is a no-op.
                if (current.State == "Continued" && current.NewTurnId == newTurnId) { return; }
                // Completion needs a claimed send, and the new turn must differ from the
                // checkpointed turn; ValidateTicket enforces the same rule on Continued.
                if (current.State != "Sending" || current.Checkpoint.TurnId == newTurnId) { throw Invalid(); }
                current.NewTurnId = newTurnId; current.State = "Continued";
            });
        }

        /// <summary>
        /// Flags any ticket that is not already Continued or Cancelled, including one still
        /// WaitingForQuota, and leaves those two final states alone.
        /// </summary>
        public void MarkNeedsAttention(ContinuationTicket ticket) {
            Mutate(ticket, current => {
                if (current.State == "Continued" || current.State == "Cancelled") { return; }
                current.State = "NeedsAttention";
            });
        }

        public void Cancel(ContinuationTicket ticket) {
            // Waiting tickets are routed through CancelQuotaWait, whose false result on a lost
            // race is ignored here.
            if (ticket != null && ticket.State == "WaitingForQuota") {
                CancelQuotaWait(ticket);
                return;
            }
            Mutate(ticket, current => {
                if (current.State == "Continued" || current.State == "Cancelled"
                    || current.State == "NeedsAttention") { return; }
                // A ticket caught in Sending is never marked Cancelled; it is moved to
                // NeedsAttention instead.
                current.State = current.State == "Sending" ? "NeedsAttention" : "Cancelled";
            });
        }

        /// <summary>
        /// Shared read-modify-write used by the state methods. The change delegate sees the ticket
        /// as stored on disk, not the caller's copy, and any exception it throws aborts the call
        /// without writing anything.
        /// </summary>
        private void Mutate(ContinuationTicket ticket, Action<ContinuationTicket> change) {
            Locked<bool>(() => {
                EnsureDirectory();
                ValidateTicket(ticket);
                ContinuationTicket current = ReadCore(ticket.OperationId);
                // The caller's ticket must match the stored one on every fixed field, so a stale
                // or forged object cannot drive a change.
                if (Binding(current) != Binding(ticket)) { throw Invalid(); }
                // The JSON snapshot taken here lets a no-op change skip the write and leave
                // UpdatedUtc untouched.
                string before = Json.Encode(current);
                change(current);
                // Checked again after the change, so a delegate cannot write a state or field
                // combination that reads would later reject.
                ValidateTicket(current);
                if (Json.Encode(current) != before) { AdvanceTimestamp(current); WriteCore(current, true); }
                // Runs even when nothing changed, so the caller's copy always ends up matching
                // disk.
                Synchronize(ticket, current);
                return true;
            });
        }

        /// <summary>
        /// Builds the identity used to detect stale or tampered copies: the fields Mutate never
        /// changes. TargetAccountId is included, which is why ClaimQuotaWait compares the other
        /// fields separately before it changes the target.
        /// </summary>
        private static string Binding(ContinuationTicket ticket) {
            return Json.Encode(new {
                ticket.Version, ticket.OperationId, ticket.SourceAccountId,
                ticket.TargetAccountId, ticket.Checkpoint, ticket.CreatedUtc
            });
        }

        /// <summary>
        /// Copies only the fields that mutations may change; the Binding fields are already known
        /// to match.
        /// </summary>
        private static void Synchronize(ContinuationTicket destination, ContinuationTicket source) {
            destination.TargetAccountId = source.TargetAccountId;
            destination.State = source.State;
            destination.NewTurnId = source.NewTurnId;
            destination.UpdatedUtc = source.UpdatedUtc;
        }

        /// <summary>
        /// Keeps UpdatedUtc from moving backwards. If the clock reads earlier than the previous
        /// value, the previous value is kept, which also keeps updated ≥ created as ValidateTicket
        /// requires.
        /// </summary>
        private void AdvanceTimestamp(ContinuationTicket current) {
            DateTimeOffset previous = DateTimeOffset.ParseExact(
                current.UpdatedUtc, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            DateTimeOffset now = utcNow().ToUniversalTime();
            current.UpdatedUtc = (now < previous ? previous.ToUniversalTime() : now)
                .ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Deep-copies the checkpoint by a JSON round trip.
        /// </summary>
        private static DesktopContinuationCheckpoint Copy(DesktopContinuationCheckpoint checkpoint) {
            return Json.Decode<DesktopContinuationCheckpoint>(Json.Encode(checkpoint));
        }

        /// <summary>
        /// Opens or creates the named mutex for each call, granting access only to the current user
        /// and LocalSystem. It waits up to 10 seconds, then fails with a UserError rather than
        /// blocking forever.
        /// </summary>
        private T Locked<T>(Func<T> action) {
            bool createdNew; bool acquired = false;
            MutexSecurity security = new MutexSecurity();
            security.AddAccessRule(new MutexAccessRule(WindowsIdentity.GetCurrent().User, MutexRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), MutexRights.FullControl, AccessControlType.Allow));
            using (Mutex mutex = new Mutex(false, mutexName, out createdNew, security)) {
                try {
                    // An abandoned mutex is still acquired by this thread, so the work proceeds
                    // and the finally block releases it.
                    try { acquired = mutex.WaitOne(10000); } catch (AbandonedMutexException) { acquired = true; }
                    if (!acquired) { throw new UserError("另一個續聊操作尚未完成，已停止本次送出。"); }
                    return action();
                } finally { if (acquired) { mutex.ReleaseMutex(); } }
            }
        }

        /// <summary>
        /// The ancestor chain is checked before anything is created, then each level is verified or
        /// created from the storage root downward.
        /// </summary>
        private void EnsureDirectory() {
            CheckAncestors(directory);
            EnsurePrivateDirectory(storage);
            EnsurePrivateDirectory(Path.Combine(storage, "integrations"));
            EnsurePrivateDirectory(directory);
        }

        /// <summary>
        /// An existing path must be a directory and pass VerifyPrivate; a missing one is created
        /// with CreatePrivate. Any other error from GetAttributes propagates.
        /// </summary>
        private static void EnsurePrivateDirectory(string path) {
            bool exists = true;
            try { if ((File.GetAttributes(path) & FileAttributes.Directory) == 0) { throw Invalid(); } }
            catch (FileNotFoundException) { exists = false; }
            catch (DirectoryNotFoundException) { exists = false; }
            if (exists) { DesktopSessionFiles.VerifyPrivate(path, false); } else { DesktopSessionFiles.CreatePrivate(path); }
        }

        /// <summary>
        /// Walks from the ticket directory up to the drive root. Missing components are skipped,
        /// but any existing component that is a reparse point or a file is rejected.
        /// </summary>
        private static void CheckAncestors(string path) {
            string current = Path.GetFullPath(path);
            while (current != null) {
                try {
                    FileAttributes attributes = File.GetAttributes(current);
                    if ((attributes & FileAttributes.ReparsePoint) != 0
                        || (attributes & FileAttributes.Directory) == 0) { throw Invalid(); }
                } catch (FileNotFoundException) {
                } catch (DirectoryNotFoundException) {
                }
                DirectoryInfo parent = Directory.GetParent(current);
                current = parent == null ? null : parent.FullName;
            }
        }

        /// <summary>
        /// Lists only top-level *.dpapi files, and every file name must be a 32-hex-digit id, so a
        /// stray file blocks all operations.
        /// </summary>
        private string[] TicketFiles() {
            DesktopSessionFiles.VerifyPrivate(directory, false);
            string[] files = Directory.GetFiles(directory, "*.dpapi", SearchOption.TopDirectoryOnly);
            if (files.Length > MaximumFiles) { throw new UserError("續聊記錄已達上限，請先檢查先前操作。"); }
            foreach (string file in files) { RequireId(Path.GetFileNameWithoutExtension(file)); }
            return files;
        }

        private string TicketPath(string id) {
            RequireId(id);
            return Path.Combine(directory, id + ".dpapi");
        }

        /// <summary>
        /// Reads the plain JSON envelope {Version:1, Ciphertext}, then unwraps it. The limits are
        /// 64 KiB for the envelope text, 48 KiB for the ciphertext and 32 KiB for the plaintext.
        /// The plaintext is checked twice, first for its exact key set and types and then as a
        /// typed ticket.
        /// </summary>
        private ContinuationTicket ReadCore(string id) {
            string path = TicketPath(id);
            string text = DesktopSessionFiles.ReadPrivateText(path);
            if (Encoding.UTF8.GetByteCount(text) > 64 * 1024) { throw Invalid(); }
            Dictionary<string, object> raw = Json.Object(text);
            RequireKeys(raw, "Version", "Ciphertext");
            // This Version is the envelope format, always 1, separate from the ticket's own
            // Version of 1 or 2.
            if (!IsInt(raw["Version"]) || Convert.ToInt32(raw["Version"], CultureInfo.InvariantCulture) != 1
                || !(raw["Ciphertext"] is string)) { throw Invalid(); }
            byte[] protectedBytes = null; byte[] unprotected = null;
            try {
                protectedBytes = Convert.FromBase64String((string)raw["Ciphertext"]);
                if (protectedBytes.Length == 0 || protectedBytes.Length > 48 * 1024) { throw Invalid(); }
                unprotected = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                if (unprotected.Length == 0 || unprotected.Length > MaximumClearBytes) { throw Invalid(); }
                // This decoder throws on invalid UTF-8 rather than substituting characters.
                string clear = new UTF8Encoding(false, true).GetString(unprotected);
                ValidateRawTicket(Json.Object(clear));
                ContinuationTicket ticket = Json.Decode<ContinuationTicket>(clear);
                ValidateTicket(ticket);
                // A ticket whose content names a different operation than its file name is
                // rejected, so a file copied under another name cannot be used.
                if (ticket.OperationId != id) { throw Invalid(); }
                return ticket;
            } catch (UserError) { throw; } catch (Exception) {
                throw new UserError("續聊記錄無法驗證，已保留原檔且不會送出訊息。");
            } finally {
                // The decrypted bytes are zeroed on every path.
                if (unprotected != null) { Array.Clear(unprotected, 0, unprotected.Length); }
            }
        }

        /// <summary>
        /// A new ticket must not collide with any existing file or directory, while a replacement
        /// is first checked with VerifyPrivate. The flow is encrypt, wrap, size-check, verify the
        /// directory, write atomically, then verify the written file.
        /// </summary>
        private void WriteCore(ContinuationTicket ticket, bool replacing) {
            ValidateTicket(ticket);
            string path = TicketPath(ticket.OperationId);
            if (replacing) { DesktopSessionFiles.VerifyPrivate(path, true); }
            else if (File.Exists(path) || Directory.Exists(path)) { throw Invalid(); }
            // The plaintext bytes are zeroed in the finally block, including when the size check
            // throws.
            byte[] clear = Encoding.UTF8.GetBytes(Json.Encode(ticket));
            try {
                if (clear.Length > MaximumClearBytes) { throw Invalid(); }
                byte[] wrapped = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser);
                byte[] file = Encoding.UTF8.GetBytes(Json.Encode(new { Version = 1, Ciphertext = Convert.ToBase64String(wrapped) }));
                if (file.Length > 64 * 1024) { throw Invalid(); }
                DesktopSessionFiles.VerifyPrivate(directory, false);
                Files.AtomicWrite(path, file, null);
                DesktopSessionFiles.VerifyPrivate(path, true);
            } finally { Array.Clear(clear, 0, clear.Length); }
        }

        /// <summary>
        /// Whole-ticket rules shared by reads, writes and Mutate.
        /// </summary>
        private void ValidateTicket(ContinuationTicket ticket) {
            if (ticket == null || (ticket.Version != 1 && ticket.Version != 2)) { throw Invalid(); }
            RequireId(ticket.OperationId);
            RequireText(ticket.SourceAccountId, 1024);
            RequireText(ticket.TargetAccountId, 1024);
            // Version 1 must use two different accounts and can never be in WaitingForQuota.
            if (!States.Contains(ticket.State) || (ticket.Version == 1
                    && (ticket.SourceAccountId == ticket.TargetAccountId
                        || ticket.State == "WaitingForQuota"))) { throw Invalid(); }
            // Version 2 only exists for failed turns, and while it waits, target must equal
            // source.
            if (ticket.Version == 2) {
                if (ticket.Checkpoint == null || ticket.Checkpoint.OriginalTurnStatus != "failed"
                    || (ticket.State == "WaitingForQuota"
                        && ticket.SourceAccountId != ticket.TargetAccountId)) { throw Invalid(); }
            }
            ValidateCheckpoint(ticket.Checkpoint);
            DateTimeOffset created, updated;
            // Both timestamps must parse in round-trip "o" form, and UpdatedUtc may not be earlier
            // than CreatedUtc.
            if (!DateTimeOffset.TryParseExact(ticket.CreatedUtc, "o", CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out created)
                || !DateTimeOffset.TryParseExact(ticket.UpdatedUtc, "o", CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out updated) || updated < created) { throw Invalid(); }
            // NewTurnId is present only in Continued and must differ from the original turn; in
            // every other state it must be null.
            if (ticket.State == "Continued") {
                RequireText(ticket.NewTurnId, MaximumFiles);
                if (ticket.NewTurnId == ticket.Checkpoint.TurnId) { throw Invalid(); }
            } else if (ticket.NewTurnId != null) { throw Invalid(); }
        }

        private void ValidateCheckpoint(DesktopContinuationCheckpoint checkpoint) {
            // Generation must be positive, and SessionId must be an id in the same 32-hex-digit
            // form as OperationId.
            if (checkpoint == null || checkpoint.Generation <= 0) { throw Invalid(); }
            RequireId(checkpoint.SessionId);
            RequireText(checkpoint.ThreadId, MaximumFiles);
            RequireText(checkpoint.TurnId, MaximumFiles);
            // The checkpoint must belong to the home this store was built for, compared
            // case-insensitively after canonicalisation.
            if (!string.Equals(CanonicalPath(checkpoint.Home), home, StringComparison.OrdinalIgnoreCase)) { throw Invalid(); }
            CanonicalPath(checkpoint.Cwd);
            OptionalPath(checkpoint.UiProfile);
            OptionalPath(checkpoint.SqliteHome);
            ContinuationAdmission.CanonicalRolloutPath(checkpoint.RolloutPath);
            RequireText(checkpoint.Model, MaximumFiles);
            if (checkpoint.ModelProvider != null) { RequireText(checkpoint.ModelProvider, MaximumFiles); }
            if (checkpoint.Effort != null && !new[] {
                    "none", "minimal", "low", "medium", "high", "xhigh", "max", "ultra"}.Contains(checkpoint.Effort)) {
                throw Invalid();
            }
            if (!new[] { "inProgress", "interrupted", "failed" }.Contains(checkpoint.OriginalTurnStatus)) {
                throw Invalid();
            }
            ValidatePermissions(checkpoint.PermissionsJson);
            ContinuationAdmission.ValidateFrontendContextJson(checkpoint.FrontendContextJson);
            // The frontend context is accepted only when merging its own "environments" entry with
            // Cwd gives the same result that validating the text returns.
            if (ContinuationAdmission.MergeFrontendEnvironment(checkpoint.FrontendContextJson,
                    Json.Object(checkpoint.FrontendContextJson)["environments"],
                    checkpoint.Cwd)
                != ContinuationAdmission.ValidateFrontendContextJson(checkpoint.FrontendContextJson)) {
                throw Invalid();
            }
            // Workspace roots: a non-null list of at most 64 entries that stay distinct after
            // canonicalisation, so C:\Work and c:\work\ count as duplicates.
            if (checkpoint.RuntimeWorkspaceRoots == null || checkpoint.RuntimeWorkspaceRoots.Length > 64) {
                throw Invalid();
            }
            HashSet<string> roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string root in checkpoint.RuntimeWorkspaceRoots) {
                if (!roots.Add(CanonicalPath(root))) { throw Invalid(); }
            }
        }

        /// <summary>
        /// Checks the decrypted JSON before typed decoding. It requires the exact key sets for the
        /// ticket and its checkpoint, so any missing or extra property is rejected instead of being
        /// silently dropped.
        /// </summary>
        private static void ValidateRawTicket(Dictionary<string, object> raw) {
            RequireKeys(raw, "Version", "OperationId", "SourceAccountId", "TargetAccountId", "Checkpoint",
                "State", "Message", "NewTurnId", "CreatedUtc", "UpdatedUtc");
            // Message must be present and equal one fixed literal.
            if (!IsInt(raw["Version"]) || !object.Equals(raw["Message"], "繼續執行")) { throw Invalid(); }
            foreach (string key in new[] { "OperationId", "SourceAccountId", "TargetAccountId", "State", "CreatedUtc", "UpdatedUtc" }) {
                if (!(raw[key] is string)) { throw Invalid(); }
            }
            if (raw["NewTurnId"] != null && !(raw["NewTurnId"] is string)) { throw Invalid(); }
            Dictionary<string, object> checkpoint = raw["Checkpoint"] as Dictionary<string, object>;
            RequireKeys(checkpoint, "SessionId", "Generation", "ThreadId", "TurnId", "Home", "UiProfile", "SqliteHome",
                "Cwd", "Model", "ModelProvider", "Effort", "OriginalTurnStatus", "PermissionsJson",
                "RuntimeWorkspaceRoots", "RolloutPath", "FrontendContextJson");
            if (!IsInt(checkpoint["Generation"])) { throw Invalid(); }
            foreach (string key in new[] { "SessionId", "ThreadId", "TurnId", "Home", "Cwd", "Model", "OriginalTurnStatus", "RolloutPath", "FrontendContextJson" }) {
                if (!(checkpoint[key] is string)) { throw Invalid(); }
            }
            // These checkpoint fields may be null, but if present they must be strings.
            foreach (string key in new[] { "UiProfile", "SqliteHome", "ModelProvider", "Effort", "PermissionsJson" }) {
                if (checkpoint[key] != null && !(checkpoint[key] is string)) { throw Invalid(); }
            }
            IList roots = checkpoint["RuntimeWorkspaceRoots"] as IList;
            if (roots == null || roots.Count > 64 || roots.Cast<object>().Any(root => !(root is string))) { throw Invalid(); }
        }

        /// <summary>
        /// Permissions JSON is optional and at most 16 KiB. It may hold only the four known
        /// top-level keys, each checked against fixed value sets, and a null value for any key is
        /// accepted.
        /// </summary>
        private static void ValidatePermissions(string text) {
            if (text == null) { return; }
            if (Encoding.UTF8.GetByteCount(text) > 16 * 1024) { throw Invalid(); }
            Dictionary<string, object> values = Json.Object(text);
            if (values == null || values.Keys.Any(key => !new[] {
                    "approvalPolicy", "approvalsReviewer", "sandbox", "permissions" }.Contains(key))) { throw Invalid(); }
            object value;
            if (values.TryGetValue("approvalPolicy", out value) && value != null) {
                if (value is string) {
                    // approvalPolicy is either one of three words or an object holding only
                    // "granular", whose known flags must all be booleans.
                    if (!new[] { "untrusted", "on-request", "never" }.Contains((string)value)) { throw Invalid(); }
                } else {
                    Dictionary<string, object> policy = value as Dictionary<string, object>;
                    RequireKeys(policy, "granular");
                    Dictionary<string, object> granular = policy["granular"] as Dictionary<string, object>;
                    if (granular == null || granular.Keys.Any(key => !new[] {
                            "sandbox_approval", "rules", "skill_approval", "mcp_elicitations", "request_permissions" }.Contains(key))
                        || granular.Values.Any(item => !(item is bool))) { throw Invalid(); }
                }
            }
            if (values.TryGetValue("approvalsReviewer", out value) && value != null && (!(value is string)
                || !new[] { "user", "auto_review", "guardian_subagent" }.Contains((string)value))) { throw Invalid(); }
            if (values.TryGetValue("permissions", out value) && value != null) {
                Dictionary<string, object> profile = value as Dictionary<string, object>;
                // permissions needs an "id" and may also hold "extends"; no other keys are
                // allowed.
                if (profile == null || !profile.ContainsKey("id") || profile.Keys.Any(key => key != "id" && key != "extends")) {
                    throw Invalid();
                }
                RequireText(profile["id"] as string, MaximumFiles);
                if (profile.TryGetValue("extends", out value) && value != null) { RequireText(value as string, MaximumFiles); }
            }
            if (values.TryGetValue("sandbox", out value) && value != null) {
                Dictionary<string, object> sandbox = value as Dictionary<string, object>;
                if (sandbox == null || !sandbox.ContainsKey("type") || sandbox.Keys.Any(key => !new[] {
                        "type", "writableRoots", "networkAccess", "excludeSlashTmp", "excludeTmpdirEnvVar" }.Contains(key))) {
                    throw Invalid();
                }
                string type = sandbox["type"] as string;
                if (!new[] { "readOnly", "workspaceWrite", "dangerFullAccess", "externalSandbox" }.Contains(type)) { throw Invalid(); }
                foreach (string name in new[] { "excludeSlashTmp", "excludeTmpdirEnvVar" }) {
                    if (sandbox.TryGetValue(name, out value) && !(value is bool)) { throw Invalid(); }
                }
                // networkAccess must be a boolean. Only for externalSandbox may it instead be the
                // string "restricted" or "enabled".
                if (sandbox.TryGetValue("networkAccess", out value) && !(value is bool)
                    && (type != "externalSandbox" || !(value is string) || !new[] { "restricted", "enabled" }.Contains((string)value))) {
                    throw Invalid();
                }
                if (sandbox.TryGetValue("writableRoots", out value)) {
                    IList roots = value as IList;
                    if (roots == null || roots.Count > 64) { throw Invalid(); }
                    // Each writable root must canonicalise; a non-string entry becomes null and
                    // fails in RequireText.
                    foreach (object root in roots) { CanonicalPath(root as string); }
                }
            }
        }

        /// <summary>
        /// Returns a full path with trailing separators removed unless it is the root itself, so
        /// C:\Work\ becomes C:\Work while C:\ stays. The root must be at least three characters and
        /// must not end in ':', so C:\x and \\server\share\x pass but C:x and \x throw.
        /// </summary>
        private static string CanonicalPath(string value) {
            RequireText(value, 4096);
            string root = Path.GetPathRoot(value);
            if (!Path.IsPathRooted(value) || string.IsNullOrEmpty(root) || root.Length < 3 || root.EndsWith(":", StringComparison.Ordinal)) { throw Invalid(); }
            string full = Path.GetFullPath(value);
            string floor = Path.GetPathRoot(full);
            return full.Length != floor.Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
        }

        private static void OptionalPath(string value) { if (value != null) { CanonicalPath(value); } }
        /// <summary>
        /// Accepts only the 32-hex-digit Guid "N" form, which is how Create generates OperationId.
        /// </summary>
        private static void RequireId(string value) { Guid id; if (value == null || !Guid.TryParseExact(value, "N", out id)) { throw Invalid(); } }
        /// <summary>
        /// Rejects null, blank, over-long or control-character text, so no identifier can contain a
        /// newline.
        /// </summary>
        private static void RequireText(string value, int maximum) {
            if (string.IsNullOrWhiteSpace(value) || value.Length > maximum || value.Any(char.IsControl)) { throw Invalid(); }
        }
        /// <summary>
        /// Only a boxed int counts, so long or floating-point JSON numbers are rejected.
        /// </summary>
        private static bool IsInt(object value) { return value is int; }
        /// <summary>
        /// Requires exactly these keys: the counts must match and each key must be present, and a
        /// null dictionary fails.
        /// </summary>
        private static void RequireKeys(Dictionary<string, object> raw, params string[] keys) {
            if (raw == null || raw.Count != keys.Length || keys.Any(key => !raw.ContainsKey(key))) { throw Invalid(); }
        }
        /// <summary>
        /// Returns one shared message for every validation failure, so the text never reveals which
        /// check failed.
        /// </summary>
        private static UserError Invalid() { return new UserError("續聊記錄格式、身分或狀態不符，已停止自動送出。"); }
    }
}
