/*
 * Assertion helpers for the self-checks: Check throws its message when false, and Rejected reports
 * whether an action threw.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;

namespace CodexAccountSwitcher
{
    public static partial class DesktopSessionTests
    {
        private static void Check(bool value, string message)
        {
            if (!value) throw new Exception(message);
        }

        private static bool Rejected(Action operation)
        {
            // Any exception type counts as a rejection.
            try { operation(); return false; }
            catch { return true; }
        }
    }
}
