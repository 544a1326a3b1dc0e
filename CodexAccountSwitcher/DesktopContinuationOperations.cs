/*
 * Holds caller-supplied delegates, one per step, for other code to invoke around a switch; nothing
 * here orders or runs them, and any unassigned field stays null.
 */
using System;
using System.Management;
using System.Web.Script.Serialization;

namespace CodexAccountSwitcher
{
    /// <summary>
    /// Each step is a public field, so it is replaced by assigning a new delegate.
    /// </summary>
    public sealed class DesktopContinuationOperations
    {
        public Func<bool> Enabled;
        public Func<string> ReadCurrentId;
        /// <summary>
        /// Returns a checkpoint of the type the other steps take as their first argument.
        /// </summary>
        public Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<DesktopContinuationCheckpoint>> Capture;
        public Func<DesktopContinuationCheckpoint,
            System.Threading.CancellationToken,
            System.Threading.Tasks.Task> BeforeInterrupt;
        public Func<DesktopContinuationCheckpoint, string,
            System.Threading.CancellationToken,
            System.Threading.Tasks.Task> BindRestore;
        public Func<DesktopContinuationCheckpoint,
            System.Threading.CancellationToken,
            System.Threading.Tasks.Task> Interrupt;
        public Func<DesktopContinuationCheckpoint,
            System.Threading.CancellationToken,
            System.Threading.Tasks.Task> WaitStopped;
        /// <summary>
        /// Also takes an Account and returns a checkpoint, which may differ from the one passed in.
        /// </summary>
        public Func<DesktopContinuationCheckpoint, Account,
            System.Threading.CancellationToken,
            System.Threading.Tasks.Task<DesktopContinuationCheckpoint>> PrepareAfterRestore;
        public Func<DesktopContinuationCheckpoint,
            System.Threading.CancellationToken,
            System.Threading.Tasks.Task> Open;
        /// <summary>
        /// The only step that both takes and returns a string.
        /// </summary>
        public Func<DesktopContinuationCheckpoint, string,
            System.Threading.CancellationToken,
            System.Threading.Tasks.Task<string>> Start;
        public Func<DesktopContinuationCheckpoint, string,
            System.Threading.CancellationToken,
            System.Threading.Tasks.Task> Release;
        /// <summary>
        /// Synchronous, unlike the task-returning steps above it.
        /// </summary>
        public Action<string> Status;
    }
}
