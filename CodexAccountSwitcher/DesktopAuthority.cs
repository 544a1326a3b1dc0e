/*
 * The desktop authority: a lease that one Codex Roster process at a time holds while it changes
 * the Codex desktop (starts, stops or takes it over). The lease is a file opened without sharing,
 * so a second holder waits until the first closes it; the file names the holder. CN holds the
 * messages a refused lease reports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace CodexAccountSwitcher {
    /// <summary>
    /// Who is to end a desktop that was launched: Roster, which launched it under the lease, or
    /// the user.
    /// </summary>
    internal enum CodexShutdownOwnership { User, Roster }

    internal static class CN {
        internal const string switchSaveAndLoginBelongToDifferentCodexRosterInstances = "切換、保存與登入屬於不同的 Codex Roster 執行個體，已停止操作。";
        internal const string codexDesktopChangedDuringTransitionForceSwitchCanceled = "Codex 桌面在切換期間已變更，已取消強制切換。";
    }

    internal static class Desktop {
        /// <summary>
        /// Who ends the desktop launched when the window started, as the last lease reported it;
        /// null until then.
        /// </summary>
        internal static CodexShutdownOwnership? StartupOwnerLaunch { get; private set; }
        internal static void RememberStartupOwnerLaunch(CodexShutdownOwnership owner) { StartupOwnerLaunch = owner; }

        internal sealed class DesktopMutationLease {
            internal FileStream File;
            /// <summary>
            /// The process holding the lease.
            /// </summary>
            internal DesktopProcessIdentity Holder;
            /// <summary>
            /// Throws once the lease file is closed or the holder is no longer the process it was.
            /// </summary>
            internal void EnsureAlive() {
                if (File == null || !File.CanWrite || !DesktopNative.Same(Holder)) throw new UserError("桌面控制權已失效，已停止變更 Codex 桌面。");
            }
        }

        internal static class DesktopAuthority {
            internal static string DefaultPath {
                get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexAccountSwitcher", "integrations", "desktop", "authority.lease"); }
            }

            /// <summary>
            /// Opens the lease file without sharing, retrying every 100 ms until timeout, and
            /// writes the holder (ownerTag, executable, start time, pid and the desktop it is for)
            /// into it. The holder must be the process isSelf accepts. action runs while the file is
            /// held; afterwards rememberOwner, when given, learns that Roster ends what it launched.
            /// The file is closed whatever happens.
            /// </summary>
            internal static T Use<T>(string desktopExecutable, string authorityPath, TimeSpan timeout,
                Func<DesktopMutationLease, T> action, string executable, Func<DesktopProcessIdentity, bool> authorized,
                Func<DesktopProcessIdentity, bool> isSelf, string ownerTag, string selfExecutable, string selfStart,
                object reserved, object reservedOwner, bool recordHolder, Action<CodexShutdownOwnership> rememberOwner) {
                Directory.CreateDirectory(Path.GetDirectoryName(authorityPath));
                Stopwatch waited = Stopwatch.StartNew();
                FileStream file = null;
                while (file == null) {
                    try { file = new FileStream(authorityPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                    catch (IOException) {
                        if (waited.Elapsed >= timeout) throw new UserError("另一個 Codex Roster 正在變更 Codex 桌面，請稍後再試。");
                        Thread.Sleep(100);
                    }
                }
                DesktopMutationLease lease = new DesktopMutationLease { File = file };
                try {
                    using (Process current = Process.GetCurrentProcess()) lease.Holder = DesktopNative.Identity(current.Id);
                    if (lease.Holder == null || !isSelf(lease.Holder)) throw new UserError(CN.switchSaveAndLoginBelongToDifferentCodexRosterInstances);
                    if (recordHolder) {
                        byte[] holder = new UTF8Encoding(false).GetBytes(Json.Encode(new { owner = ownerTag, executable = selfExecutable, started = selfStart, pid = lease.Holder.Pid, desktop = desktopExecutable }));
                        file.SetLength(0); file.Write(holder, 0, holder.Length); file.Flush(true);
                    }
                    T result = action(lease);
                    if (rememberOwner != null) rememberOwner(CodexShutdownOwnership.Roster);
                    return result;
                } finally {
                    file.Dispose();
                    if (lease.Holder != null) ProcessInspector.DisposeIdentity(lease.Holder);
                }
            }
        }
    }
}
