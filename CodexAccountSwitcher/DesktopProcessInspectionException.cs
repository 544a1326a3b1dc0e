/*
 * Raised when the process catalog cannot be read, so a failed inspection is reported as an error
 * and never taken for an empty list of running processes.
 */
using System;

namespace CodexAccountSwitcher {
    internal sealed class DesktopProcessInspectionException : Exception {
        internal DesktopProcessInspectionException(string message) : base(message) { }
    }
}
