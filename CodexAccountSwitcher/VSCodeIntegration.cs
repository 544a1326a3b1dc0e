/*
 * Ends a retiring VS Code host: a ManagedBridge wrapper that paused its backend for an account
 * switch (state "quiesced", backend gone) and keeps waiting to be resumed. Its record lies in
 * storage\integrations\vscode\runtimes, written by the wrapper. Ending the wrapper lets VS Code
 * start a fresh one the next time it needs Codex; while the VS Code window that owns the wrapper
 * is still open it is left alone, because reloading that window resumes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace CodexAccountSwitcher {
    /// <summary>
    /// Terminated: a retiring host was ended. AlreadyGone: no retiring host runs. Busy: a host
    /// still runs a backend or reports no pause, so it may be working. Cancelled: the host is kept
    /// because its VS Code window is still open, or because no runtimes owner may end it.
    /// </summary>
    internal enum RuntimeTerminationResult { Terminated, AlreadyGone, Busy, Cancelled }

    internal static class RecoveryKey {
        /// <summary>
        /// The key the recovery steps are keyed with: a copy of the local secret, which must hold
        /// at least 32 bytes.
        /// </summary>
        internal static byte[] Load(byte[] secret) {
            if (secret == null || secret.Length < 32) throw new UserError("安全性設定已損壞，請先開啟主工具。");
            return (byte[])secret.Clone();
        }

        /// <summary>
        /// Writes a secret to path encrypted for the current Windows user, the form Credentials.Read
        /// reads back.
        /// </summary>
        internal static void SaveSecret(string path, byte[] secret) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, ProtectedData.Protect(secret, null, DataProtectionScope.CurrentUser));
        }
    }

    internal static class VSCodeIntegration {
        /// <summary>
        /// Reads every runtime record whose wrapper still runs. Any wrapper with a live backend or
        /// a state other than "quiesced" makes the result Busy; otherwise a wrapper whose VS Code
        /// window is still open makes it Cancelled. Only then are the retiring wrappers ended, each
        /// matched again by pid and start time right before it is killed. leaseOwner is the
        /// process that owns the runtimes (0 when there are none), and recovery runs only under
        /// it. key and saveSecret are the caller's recovery credentials; ending a wrapper needs
        /// neither, so nothing is written with them.
        /// </summary>
        internal static Task<RuntimeTerminationResult> TerminateRetiringHostAsync(string storage, int leaseOwner, byte[] key, Action<string, byte[]> saveSecret) {
            return Task.Run(() => {
                if (leaseOwner <= 0) return RuntimeTerminationResult.Cancelled;
                string directory = Path.Combine(storage, "integrations", "vscode", "runtimes");
                if (!Directory.Exists(directory)) return RuntimeTerminationResult.AlreadyGone;
                ManagedRuntimeRecord[] hosts = Directory.GetFiles(directory, "*.json").Take(64)
                    .Select(path => { try { return Json.Decode<ManagedRuntimeRecord>(File.ReadAllText(path, Encoding.UTF8)); } catch (Exception) { return null; } })
                    .Where(record => record != null && record.Kind == "vscode-stdio" && ManagedRuntimeClient.SameProcess(record.WrapperPid, record.WrapperStartedUtc))
                    .ToArray();
                if (hosts.Length == 0) return RuntimeTerminationResult.AlreadyGone;
                if (hosts.Any(record => record.State != "quiesced" || ManagedRuntimeClient.SameProcess(record.BackendPid, record.BackendStartedUtc)))
                    return RuntimeTerminationResult.Busy;
                if (hosts.Any(record => ManagedRuntimeClient.SameProcess(record.OwnerPid, record.OwnerStartedUtc)))
                    return RuntimeTerminationResult.Cancelled;
                bool ended = false;
                foreach (ManagedRuntimeRecord record in hosts) {
                    using (Process wrapper = Process.GetProcessById(record.WrapperPid)) {
                        // The handle is open before the second check, so the pid cannot pass to
                        // another process between the check and the kill.
                        IntPtr handle = wrapper.Handle;
                        if (!ManagedRuntimeClient.SameProcess(record.WrapperPid, record.WrapperStartedUtc)) continue;
                        wrapper.Kill();
                        wrapper.WaitForExit(5000);
                        ended = true;
                    }
                }
                return ended ? RuntimeTerminationResult.Terminated : RuntimeTerminationResult.AlreadyGone;
            });
        }
    }
}
