/*
 * Lists the Codex programs of this session that an automatic switch waits for before it changes
 * the login. The list comes from the same process inspection the switch blockers use.
 */
using System.Collections.Generic;
using System.Linq;

namespace CodexAccountSwitcher {
    internal static class Proc {
        /// <summary>
        /// Every Codex process of this session except the Integration coordinators
        /// (DesktopRuntimeHost, ManagedBridge), which keep running while the programs they manage
        /// are paused. An unreadable process list throws the inspection's UserError.
        /// </summary>
        internal static List<ProcessBlocker> Codex() {
            return ProcessInspector.Inspect().Where(process => process.Kind != "Integration").ToList();
        }
    }
}
