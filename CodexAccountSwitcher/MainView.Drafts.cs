/*
 * Members that only the older click handlers of MainView.RoutingRules.cs call, written for the
 * account service behind Api: an account action with its progress text, the analysis, token,
 * diagnostics and budget-settings requests, the clean-up of a sign-in still running at exit, the
 * update flag the lifecycle tick clears, and the clamp for the desktop-control settings read from
 * the vault.
 */
using System;
using System.Threading.Tasks;

namespace CodexAccountSwitcher {
    public sealed partial class MainView {
        /// <summary>
        /// Cleared by the lifecycle tick before the update is presented again.
        /// </summary>
        bool softwareUpdateAvailable;
        /// <summary>
        /// Runs the account-service call as a manual operation: the progress text is shown first,
        /// then the call runs off the window thread; a failure becomes the status message.
        /// </summary>
        Task RunAccountAction(Func<object> apiCall, string progressText) {
            return RunManual(() => { Status(progressText); return Task.Run(apiCall); });
        }
        Task Analysis() { return Api.BrowsePost<object>("Analysis", new { }); }
        Task Token() { return Api.BrowsePost<object>("Token", new { }); }
        Task Diagnostics() { return Api.BrowsePost<object>("Diagnostics", new { }); }
        Task SaveBudgetSettings() { return Api.BrowsePost<object>("SaveBudgetSettings", new { }); }
        /// <summary>
        /// A sign-in still running is cancelled, so its login session ends its helper and deletes
        /// its temporary folder.
        /// </summary>
        void CleanupLogin() { if (cancellation != null) cancellation.Cancel(); }
        /// <summary>
        /// A stored value is kept within minimum and maximum; without one the fallback is used.
        /// </summary>
        static double Bounded(double? value, double fallback, double minimum, double maximum) {
            return value == null ? fallback : Math.Max(minimum, Math.Min(maximum, value.Value));
        }
    }
}
