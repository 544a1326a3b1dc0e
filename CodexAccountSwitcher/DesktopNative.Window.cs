/*
 * The process helpers only the window uses: finding the running Codex App to talk to, showing its
 * window, and ending a leftover backend whose identity is still proven. They read identities with
 * the same kernel calls as the rest of DesktopNative.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace CodexAccountSwitcher {
    internal static partial class DesktopNative {
        const int ShowRestore = 9;
        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr window, int command);
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr window);

        /// <summary>
        /// Visible top-level windows of the process the identity names; empty when it is stale.
        /// </summary>
        static List<IntPtr> AppWindows(DesktopProcessIdentity app) {
            return Same(app) ? VisibleWindows(app.Pid) : new List<IntPtr>();
        }

        internal static bool HasAppWindow(DesktopProcessIdentity app) { return AppWindows(app).Count > 0; }

        /// <summary>
        /// Restores and raises the first visible window of the App; false when it has none.
        /// </summary>
        internal static bool TryShowApp(DesktopProcessIdentity app) {
            List<IntPtr> windows = AppWindows(app);
            if (windows.Count == 0) return false;
            ShowWindow(windows[0], ShowRestore);
            return SetForegroundWindow(windows[0]);
        }

        /// <summary>
        /// The one windowed Codex App of this session, held open through its Lifetime handle: an
        /// executable inside the given package's folder, or, without a package name, inside any
        /// Codex package folder. Null when none or more than one runs.
        /// </summary>
        internal static DesktopProcessIdentity ConnectRunning(string packageFullName = null) {
            string root = packageFullName == null ? null : PackagePath(packageFullName).TrimEnd('\\') + "\\";
            DesktopProcessIdentity[] apps = Snapshot().Where(process => (root == null
                    ? process.ExecutablePath.IndexOf("\\OpenAI.Codex_", StringComparison.OrdinalIgnoreCase) >= 0
                    : process.ExecutablePath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                && HasAppWindow(process)).ToArray();
            if (apps.Length != 1) return null;
            DesktopProcessIdentity held = Identity(apps[0].Pid);
            if (held != null && Equal(held, apps[0])) return held;
            if (held != null) held.Lifetime.Dispose();
            return null;
        }

        /// <summary>
        /// True only when the process is proven gone: its held handle is signalled, or its pid now
        /// names no process or one that started at another time.
        /// </summary>
        internal static bool ConfirmedExited(DesktopProcessIdentity identity) {
            if (identity == null) return false;
            if (identity.Lifetime != null && !identity.Lifetime.IsClosed) return WaitForSingleObject(identity.Lifetime, 0) == 0;
            try {
                using (Process process = Process.GetProcessById(identity.Pid)) {
                    DesktopProcessIdentity now = Read(identity.Pid, false);
                    return process.HasExited || (now != null && !Equal(now, identity));
                }
            } catch (ArgumentException) { return true; }
        }

        /// <summary>
        /// Ends the process only while its identity is still proven, and waits up to 5 seconds for
        /// it to go; false when the identity is stale or the process did not end.
        /// </summary>
        internal static bool TerminateVerified(DesktopProcessIdentity actor) {
            if (!Same(actor)) return false;
            using (Process process = Process.GetProcessById(actor.Pid)) {
                IntPtr handle = process.Handle;
                if (!Same(actor)) return false;
                process.Kill();
                return process.WaitForExit(5000);
            }
        }
    }
}
