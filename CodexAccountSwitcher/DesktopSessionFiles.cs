/*
 * File and field helpers of the desktop integration folder
 * (%LOCALAPPDATA%\CodexAccountSwitcher\integrations\desktop and the session folders below it).
 * Folders are created private to the current Windows user in the manner of
 * ManagedBridge.PrivateDirectory, and every read first proves that the folder or file is still
 * owned by that user with no other user allowed in. JSON is written through Files.AtomicWrite, so a
 * reader sees either the old or the new file, never half of one. The readers turn config.json,
 * launch.json and session.json into the typed records after checking the fields whose type matters
 * for control, and the field readers (Text, Flag, Count, Quiet) read the replies the protocol code
 * passes around as dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CodexAccountSwitcher {
    internal static class DesktopSessionFiles {
        /// <summary>
        /// Private metadata files are small; anything larger is refused before it is decoded.
        /// </summary>
        const int MaxPrivateBytes = 128 * 1024;

        /// <summary>
        /// Same creation and check as ManagedBridge.PrivateDirectory: the folder is owned by the
        /// current user, inherits nothing and grants only that user. An existing folder is accepted
        /// only when it is already private.
        /// </summary>
        internal static void CreatePrivate(string path) { ManagedBridge.PrivateDirectory(path); }

        /// <summary>
        /// isFile is true for a file and false for a folder. The path must exist as that kind, must
        /// not be or sit under a reparse point, must be owned by the current user, and no allow
        /// rule may name another identity except LocalSystem. Any failure throws IOException.
        /// </summary>
        internal static void VerifyPrivate(string path, bool isFile) {
            string full = Path.GetFullPath(path);
            ManagedBridge.EnsureNoReparsePoint(isFile ? Path.GetDirectoryName(full) : full);
            FileAttributes attributes = File.GetAttributes(full);
            if ((attributes & FileAttributes.ReparsePoint) != 0 || ((attributes & FileAttributes.Directory) != 0) == isFile) throw new IOException("Desktop integration path has an unexpected type.");
            if (isFile) VerifySecurity(File.GetAccessControl(full));
            else VerifySecurity(Directory.GetAccessControl(full));
        }

        static void VerifySecurity(FileSystemSecurity security) {
            SecurityIdentifier user = WindowsIdentity.GetCurrent().User;
            if (!user.Equals(security.GetOwner(typeof(SecurityIdentifier)))) throw new IOException("Desktop integration data is not owned by this Windows user.");
            SecurityIdentifier localSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                if (rule.AccessControlType == AccessControlType.Allow && !rule.IdentityReference.Equals(user) && !rule.IdentityReference.Equals(localSystem))
                    throw new IOException("Desktop integration data is not private to this Windows user.");
        }

        /// <summary>
        /// Reads a private file as strict UTF-8. The ACL is checked on the open handle, so the bytes
        /// read are those of the checked file. The file is shared for reading, writing and deletion,
        /// so an atomic replacement by a writer is never blocked; an open that meets such a
        /// replacement midway is tried again a few times.
        /// </summary>
        internal static string ReadPrivateText(string path) {
            string full = Path.GetFullPath(path);
            ManagedBridge.EnsureNoReparsePoint(Path.GetDirectoryName(full));
            for (int attempt = 0; ; attempt++) {
                FileStream stream;
                try { stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
                catch (FileNotFoundException) { throw; }
                catch (DirectoryNotFoundException) { throw; }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < 20) { Thread.Sleep(5); continue; }
                using (stream) {
                    if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new IOException("A reparse point is not supported for integration files.");
                    VerifySecurity(stream.GetAccessControl());
                    if (stream.Length > MaxPrivateBytes) throw new IOException("Desktop integration file is too large.");
                    byte[] bytes = new byte[(int)stream.Length];
                    int offset = 0;
                    while (offset < bytes.Length) {
                        int count = stream.Read(bytes, offset, bytes.Length - offset);
                        if (count == 0) break;
                        offset += count;
                    }
                    if (offset != bytes.Length) throw new IOException("Desktop integration file changed while it was read.");
                    try { return new UTF8Encoding(false, true).GetString(bytes); }
                    catch (ArgumentException) { throw new IOException("Desktop integration file is not valid UTF-8."); }
                }
            }
        }

        internal static T Read<T>(string path) { return new JavaScriptSerializer().Deserialize<T>(ReadPrivateText(path)); }

        /// <summary>
        /// Writes the value as JSON into a private file through Files.AtomicWrite. A dictionary is
        /// written as given; for a typed record, an unset nullable property (bool? or int? holding
        /// null) is left out, so readers see it as absent rather than as an explicit null.
        /// </summary>
        internal static void Write(string path, object value) {
            string full = Path.GetFullPath(path);
            ManagedBridge.EnsureNoReparsePoint(Path.GetDirectoryName(full));
            object content = value;
            if (value != null && !(value is IDictionary<string, object>)) {
                Dictionary<string, object> fields = ManagedBridge.Parse(ManagedBridge.Encode(value));
                foreach (PropertyInfo property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    if (Nullable.GetUnderlyingType(property.PropertyType) != null && property.GetIndexParameters().Length == 0 && property.GetValue(value, null) == null) fields.Remove(property.Name);
                content = fields;
            }
            Files.AtomicWrite(full, new UTF8Encoding(false).GetBytes(ManagedBridge.Encode(content)));
        }

        /// <summary>
        /// config.json: Enabled, ControlRequested and BlockLocalWork may be missing (older files),
        /// but a present value must be a JSON boolean; null, strings, numbers, arrays and objects
        /// are refused instead of being read loosely.
        /// </summary>
        internal static DesktopIntegrationConfiguration ReadConfiguration(string path) {
            string text = ReadPrivateText(path);
            Dictionary<string, object> raw = ManagedBridge.Parse(text);
            if (raw == null) throw new IOException("Invalid desktop configuration.");
            foreach (string name in new[] { "Enabled", "ControlRequested", "BlockLocalWork" }) RequireOptionalBool(raw, name);
            return new JavaScriptSerializer().ConvertToType<DesktopIntegrationConfiguration>(raw);
        }

        /// <summary>
        /// launch.json: BlockLocalWork is false when a legacy file omits it, and must be a JSON
        /// boolean when present.
        /// </summary>
        internal static DesktopHostSpecification ReadSpecification(string path) {
            Dictionary<string, object> raw = ManagedBridge.Parse(ReadPrivateText(path));
            if (raw == null) throw new IOException("Invalid desktop launch specification.");
            RequireOptionalBool(raw, "BlockLocalWork");
            return new JavaScriptSerializer().ConvertToType<DesktopHostSpecification>(raw);
        }

        static void RequireOptionalBool(Dictionary<string, object> raw, string name) {
            object value;
            if (raw.TryGetValue(name, out value) && !(value is bool)) throw new IOException("Invalid desktop integration field: " + name + ".");
        }

        /// <summary>
        /// Reads session.json without rewriting it. A historic record that says quiesced but has
        /// lost its Known and Idle proof is read as recoveryRequired with reason
        /// desktopQuiescenceProofLost, keeping every other flag as saved; the result must then pass
        /// ValidateSnapshot. CatalogWrittenUtc is the file's last write time.
        /// </summary>
        internal static DesktopSessionState ReadSnapshot(string path) {
            string text = ReadPrivateText(path);
            DateTime written = File.GetLastWriteTimeUtc(path);
            Dictionary<string, object> raw = ManagedBridge.Parse(text);
            if (raw == null) throw new IOException("Invalid desktop session record.");
            object state;
            if (raw.TryGetValue("State", out state) && Equals(state, "quiesced") && !(Equals(Value(raw, "Known"), true) && Equals(Value(raw, "Idle"), true))) {
                raw["State"] = "recoveryRequired";
                raw["Reason"] = "desktopQuiescenceProofLost";
                raw["Known"] = false;
                raw["Idle"] = false;
            }
            ValidateSnapshot(raw);
            DesktopSessionState result = new JavaScriptSerializer().ConvertToType<DesktopSessionState>(raw);
            result.CatalogWrittenUtc = written;
            return result;
        }

        /// <summary>
        /// Every field of the record must be present with its exact JSON type; only TransportReady,
        /// Reason and BackendExitCode may be missing, and the last two may be null. Counts are
        /// non-negative integers. Idle needs Known and zero counts, a backend exit code cannot
        /// stand with a known idle state, and quiesced needs both exit proofs.
        /// </summary>
        internal static void ValidateSnapshot(Dictionary<string, object> snapshot) {
            if (snapshot == null) throw new IOException("Desktop session record is missing.");
            foreach (string name in new[] { "ProtocolVersion", "Generation", "ActiveTurns", "PendingRequests", "BackgroundTerminals" })
                if (!(Value(snapshot, name) is int) || (int)snapshot[name] < 0) throw Invalid(name);
            foreach (string name in new[] { "Known", "Idle", "ControlEnabled", "AllBackendsExited", "AppExitConfirmed", "RecoveryAccepted", "OwnerExitCleanup" })
                if (!(Value(snapshot, name) is bool)) throw Invalid(name);
            foreach (string name in new[] { "SessionId", "Home", "PipeName", "State" })
                if (!(Value(snapshot, name) is string)) throw Invalid(name);
            if (!(Value(snapshot, "Host") is Dictionary<string, object>)) throw Invalid("Host");
            if (!snapshot.ContainsKey("App") || (snapshot["App"] != null && !(snapshot["App"] is Dictionary<string, object>))) throw Invalid("App");
            object[] actors = Value(snapshot, "OwnedActors") as object[];
            if (actors == null || actors.Any(actor => !(actor is Dictionary<string, object>))) throw Invalid("OwnedActors");
            if (snapshot.ContainsKey("TransportReady") && !(snapshot["TransportReady"] is bool)) throw Invalid("TransportReady");
            if (Value(snapshot, "Reason") != null && !(snapshot["Reason"] is string)) throw Invalid("Reason");
            if (Value(snapshot, "BackendExitCode") != null && !(snapshot["BackendExitCode"] is int)) throw Invalid("BackendExitCode");
            bool known = (bool)snapshot["Known"], idle = (bool)snapshot["Idle"];
            if (idle && (!known || (int)snapshot["ActiveTurns"] != 0 || (int)snapshot["PendingRequests"] != 0 || (int)snapshot["BackgroundTerminals"] != 0)) throw Invalid("Idle");
            if (known && idle && Value(snapshot, "BackendExitCode") != null) throw Invalid("BackendExitCode");
            if ((string)snapshot["State"] == "quiesced" && (!(bool)snapshot["AllBackendsExited"] || !(bool)snapshot["AppExitConfirmed"])) throw Invalid("State");
        }

        static object Value(Dictionary<string, object> value, string name) { object item; return value != null && value.TryGetValue(name, out item) ? item : null; }
        static IOException Invalid(string name) { return new IOException("Invalid desktop session field: " + name + "."); }

        /// <summary>
        /// A string field, or null when the dictionary is null or the field is missing or not a
        /// string.
        /// </summary>
        internal static string Text(Dictionary<string, object> value, string name) { return Value(value, name) as string; }
        /// <summary>
        /// Only a JSON true counts; a missing field, a null dictionary or any other value is false.
        /// </summary>
        internal static bool Flag(Dictionary<string, object> value, string name) { return Equals(Value(value, name), true); }
        /// <summary>
        /// An integer field, or -1 when it is missing or not an integer, so callers can test for a
        /// positive pid or clamp with Math.Max.
        /// </summary>
        internal static int Count(Dictionary<string, object> value, string name) { object item = Value(value, name); return item is int ? (int)item : -1; }
        /// <summary>
        /// True only for a reply that is known and idle with no turns, requests or terminals.
        /// </summary>
        internal static bool Quiet(Dictionary<string, object> value) {
            return Flag(value, "known") && Flag(value, "idle") && Count(value, "activeTurns") == 0 && Count(value, "pendingRequests") == 0 && Count(value, "backgroundTerminals") == 0;
        }

        /// <summary>
        /// Full path without trailing separators (a bare drive root keeps its own), for
        /// case-insensitive comparison; null or empty stays null.
        /// </summary>
        internal static string Canonical(string path) {
            if (string.IsNullOrEmpty(path)) return null;
            string full = Path.GetFullPath(path), root = Path.GetPathRoot(full);
            return full.Length == root.Length ? full : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        internal static bool IdentityEquals(DesktopProcessIdentity left, DesktopProcessIdentity right) { return DesktopNative.Equal(left, right); }

        /// <summary>
        /// The current value of a data-location variable such as CODEX_ELECTRON_USER_DATA_PATH or
        /// CODEX_SQLITE_HOME, which the managed App must keep using; empty counts as unset.
        /// </summary>
        internal static string CapturePath(string name) {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// Variables that belong to the context of another session or transport (a relay endpoint
        /// and launch proof, an App server URL or forced CLI, a thread, an App tools pipe, a VS Code
        /// host) and so must not reach a newly launched App. Data locations and preferences such as
        /// CODEX_HOME, CODEX_SQLITE_HOME or CODEX_MODEL are kept.
        /// </summary>
        internal static bool EphemeralEnvironment(string key) {
            if (string.IsNullOrEmpty(key)) return false;
            if (key.StartsWith("CAS_DESKTOP_", StringComparison.OrdinalIgnoreCase) || key.StartsWith("VSCODE_", StringComparison.OrdinalIgnoreCase)) return true;
            return new[] { "CODEX_THREAD_ID", "CODEX_APP_SERVER_WS_URL", "CODEX_APP_SERVER_FORCE_CLI", "CODEX_CLI_PATH", "CODEX_APP_TOOLS_PIPE_PATH" }
                .Contains(key, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The App's own transport switches must not redirect a managed launch: an App server URL
        /// or a forced CLI refuses, and a CLI override is accepted only when it names the package's
        /// bundled CLI.
        /// </summary>
        internal static void ValidateExternalStartup(DesktopPackageTarget target) {
            string cli = Environment.GetEnvironmentVariable("CODEX_CLI_PATH");
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CODEX_APP_SERVER_WS_URL")) || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CODEX_APP_SERVER_FORCE_CLI"))
                || (!string.IsNullOrEmpty(cli) && !SamePath(cli, target.CliExecutable)))
                throw new UserError("偵測到外部 Codex 連線或 CLI 設定，已停止受管啟動；請移除這些環境變數後再試。");
        }

        /// <summary>
        /// With Local Work blocked nothing is checked, because the block replaces the variable. An
        /// explicit override must otherwise name the verified CLI (any spelling of the same path).
        /// </summary>
        internal static void ValidateLocalWorkCliOverride(string explicitOverride, string cliExecutable, bool blockLocalWork) {
            if (blockLocalWork || string.IsNullOrWhiteSpace(explicitOverride)) return;
            if (!SamePath(explicitOverride, cliExecutable)) throw new UserError("Local Work 指定了其他 Codex 執行檔，已停止受管啟動。");
        }

        static bool SamePath(string left, string right) {
            try { return !string.IsNullOrEmpty(right) && string.Equals(Canonical(left), Canonical(right), StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// No recorded bootstrap is valid (nothing to exclude). A recorded one needs a pid, a
        /// readable creation time, the host executable path and the given Windows session.
        /// </summary>
        internal static bool ValidBootstrap(DesktopProcessIdentity bootstrap, string executablePath, int sessionId) {
            if (bootstrap == null) return true;
            DateTimeOffset started;
            return bootstrap.Pid > 0 && bootstrap.SessionId == sessionId && DateTimeOffset.TryParse(bootstrap.StartedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out started)
                && SamePath(bootstrap.ExecutablePath, executablePath);
        }
    }
}
