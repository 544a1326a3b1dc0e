/*
 * What the older click handlers of MainView.RoutingRules.cs call: Api, the account service they
 * were written for, Dialog for their yes/no questions, and ProtectionHost for the operation number
 * and the lifecycle message they show. No account service runs beside this program, so every Api
 * request fails with a message saying so; there is also no server or job of it to stop.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace CodexAccountSwitcher {
    internal sealed class ResumeResponse {
        public bool Ok { get; set; }
    }

    internal sealed class LogoutResponse {
    }

    internal static class Api {
        static UserError Unavailable(string command) { return new UserError("此版本沒有帳號服務，無法執行「" + command + "」。"); }

        internal static object SwitchAuto() { throw Unavailable("SwitchAuto"); }
        internal static object Launch() { throw Unavailable("Launch"); }
        internal static object Jump() { throw Unavailable("Jump"); }
        internal static T Browse<T>(string command, object body) { throw Unavailable(command); }
        internal static Task<T> BrowsePost<T>(string command, object body) { return Task.Run(new Func<T>(() => { throw Unavailable(command); })); }
        internal static Task<T> Post<T>(string command, object body) { return Task.Run(new Func<T>(() => { throw Unavailable(command); })); }
        internal static void StopJobs() { }
        internal static void StopServerAndWait() { }

        /// <summary>
        /// False when the program runs from a release\vX.Y.Z folder, the layout an installed
        /// release has; true otherwise.
        /// </summary>
        internal static bool RunningFromSource {
            get {
                DirectoryInfo folder = new DirectoryInfo(Installation.Directory.TrimEnd('\\', '/'));
                return !(Regex.IsMatch(folder.Name, @"^v\d+\.\d+\.\d+$", RegexOptions.IgnoreCase)
                    && folder.Parent != null && string.Equals(folder.Parent.Name, "release", StringComparison.OrdinalIgnoreCase));
            }
        }
    }

    internal static class Dialog {
        /// <summary>
        /// Yes/No question owned by the window; No is the default, so only an explicit Yes
        /// confirms.
        /// </summary>
        internal static Task<bool> Confirm(Window owner, string title, string message) {
            return Task.FromResult(MessageBox.Show(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes);
        }
    }

    internal static class ProtectionHost {
        static long currentOperation;
        /// <summary>
        /// Number of the operation under way; an inspection started under one number stops counting
        /// once another has begun.
        /// </summary>
        internal static long CurrentOperation { get { return Interlocked.Read(ref currentOperation); } }
        internal static bool IsCurrentOperation(long expectedOperation) { return CurrentOperation == expectedOperation; }
        /// <summary>
        /// The lifecycle message waiting to be shown, or null.
        /// </summary>
        internal static string Pending { get; set; }
        /// <summary>
        /// Lifecycle messages come only from this process, which keeps Pending current itself, so
        /// there is nothing to read again.
        /// </summary>
        internal static Task RefreshLifecycleState() { return Task.FromResult(0); }
        /// <summary>
        /// Hands the waiting message to show and clears it; nothing happens while none waits.
        /// </summary>
        internal static void DispatchLifecyclePending(Action<string> show) {
            string text = Pending;
            if (text == null) return;
            Pending = null;
            show(text);
        }
    }
}
