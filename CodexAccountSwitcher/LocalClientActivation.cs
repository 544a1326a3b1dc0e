/*
 * Lets the Codex desktop app this window connects to bring its own window to the front: Windows
 * only lets the process that has the foreground hand that right on.
 */
using System.Runtime.InteropServices;

namespace CodexAccountSwitcher {
    internal static class LocalClientActivation {
        const int AnyProcess = -1;
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool AllowSetForegroundWindow(int processId);

        /// <summary>
        /// True when Windows accepted that any process may take the foreground next; false when
        /// this window is not in the foreground itself and so has no right to pass on.
        /// </summary>
        internal static bool AllowForegroundActivation() { return AllowSetForegroundWindow(AnyProcess); }
    }
}
