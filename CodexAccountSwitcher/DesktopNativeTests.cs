/*
 * Checks, against the running test process and a short-lived PowerShell child, that DesktopNative
 * accepts a process identity only while its start instant, executable path, parent and session all
 * still match a live process, and that Shutdown refuses any identity failing that match. Register
 * passes each named test body to the supplied callback, and the bodies share only the private
 * Check and Copy helpers. Copy gives every case its own DesktopProcessIdentity, so one mutation
 * never leaks into the next. The last test confirms that DesktopPackageTarget.Resolve refuses an
 * ordinary unpackaged executable.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace CodexAccountSwitcher
{
    public static class DesktopNativeTests
    {
        /// <summary>
        /// Any false condition throws, so a test body stops at its first broken expectation.
        /// </summary>
        private static void Check(bool condition, string message) { if (!condition) throw new Exception(message); }
        /// <summary>
        /// Copies all five identity fields, so each case mutates its own instance and the captured
        /// identity stays intact for later comparisons.
        /// </summary>
        private static DesktopProcessIdentity Copy(DesktopProcessIdentity value)
        { return new DesktopProcessIdentity { Pid = value.Pid, StartedUtc = value.StartedUtc, ExecutablePath = value.ExecutablePath, ParentPid = value.ParentPid, SessionId = value.SessionId }; }
        public static void Register(Action<string, Action> test)
        {
            test("Desktop native identity rejects stale times paths parents and sessions before shutdown", () =>
            {
                using (Process current = Process.GetCurrentProcess())
                {
                    // The running test process is the one live identity sure to exist, so Same
                    // must accept its freshly read identity before any negative case means
                    // anything.
                    DesktopProcessIdentity identity = DesktopNative.Identity(current.Id);
                    Check(identity != null && DesktopNative.Same(identity), "The current user's native process identity was unavailable.");
                    Check(identity.SessionId == current.SessionId, "The native session differs from the current Windows session.");
                    DesktopProcessIdentity equivalent = Copy(identity);
                    // Timestamp equality must be instant based, not an exact string comparison.
                    var parsed = DateTimeOffset.Parse(identity.StartedUtc, CultureInfo.InvariantCulture);
                    // Writes the same instant at a +08:00 offset, so the round-trip string changes
                    // but the moment does not, and Same must still match.
                    equivalent.StartedUtc = parsed.ToOffset(TimeSpan.FromHours(8)).ToString("o");
                    Check(DesktopNative.Same(equivalent), "Equivalent UTC creation identities were rejected.");
                    foreach (string change in new[] { "time", "path", "parent", "session" })
                    {
                        DesktopProcessIdentity changed = Copy(identity);
                        // One tick is 100 nanoseconds, the smallest step DateTimeOffset can hold,
                        // so even a minimal start-time drift must be rejected.
                        if (change == "time") changed.StartedUtc = DateTimeOffset.Parse(identity.StartedUtc, CultureInfo.InvariantCulture).AddTicks(1).ToString("o");
                        if (change == "path") changed.ExecutablePath += ".not-the-process";
                        if (change == "parent") changed.ParentPid += 1;
                        if (change == "session") changed.SessionId += 1;
                        Check(!DesktopNative.Same(changed), "Tampered native identity was accepted: " + change);
                        // The target here is the test process itself, so a shutdown that got
                        // through would end the run; the check needs both a failed result and a
                        // process that is still running.
                        Check(!DesktopNative.Shutdown(changed).Success && !current.HasExited, "A stale identity reached shutdown: " + change);
                    }
                }
            });
            test("Desktop native ancestry binds the actual parent and stops accepting an exited child", () =>
            {
                // PowerShell is taken by full path from the System folder rather than by a
                // search-path lookup.
                string powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
                // The child blocks on ReadLine, so it stays alive until its redirected standard
                // input is closed; the redirections also keep it off the test console.
                using (Process parent = Process.GetCurrentProcess())
                using (Process child = Process.Start(new ProcessStartInfo(powerShell, "-NoLogo -NoProfile -NonInteractive -Command \"[Console]::ReadLine() | Out-Null\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    try
                    {
                        DesktopProcessIdentity parentIdentity = DesktopNative.Identity(parent.Id);
                        DesktopProcessIdentity childIdentity = DesktopNative.Identity(child.Id);
                        Check(childIdentity != null && DesktopNative.IsDescendant(childIdentity, parentIdentity), "The owned child was not bound to its actual parent.");
                        DesktopProcessIdentity changedParent = Copy(childIdentity);
                        changedParent.ParentPid += 1;
                        // Only ParentPid differs from a genuine child identity, so a passing
                        // IsDescendant here would mean the stored parent field is not checked
                        // against the live process.
                        Check(!DesktopNative.IsDescendant(changedParent, parentIdentity), "A supplied parent PID replaced native ancestry evidence.");
                        // Closing input ends ReadLine, which lets the child exit with code 0
                        // within the five-second wait.
                        child.StandardInput.Close();
                        Check(child.WaitForExit(5000) && child.ExitCode == 0, "The synthetic child did not exit normally.");
                        // childIdentity was captured while the child was alive, and after exit it
                        // must fail both the liveness check and the ancestry check.
                        Check(!DesktopNative.Same(childIdentity) && !DesktopNative.IsDescendant(childIdentity, parentIdentity), "An exited process was treated as a live descendant.");
                    }
                    finally
                    {
                        // Runs when an earlier check threw while the child still waited on input,
                        // so the child is released instead of left running, and the wait stays
                        // bounded.
                        if (!child.HasExited) { child.StandardInput.Close(); child.WaitForExit(5000); }
                    }
                }
            });
            test("Desktop managed target resolution rejects an ordinary unpackaged executable", () =>
            {
                using (Process current = Process.GetCurrentProcess())
                {
                    bool rejected = false;
                    // The test host's own executable is a plain file outside any installed
                    // package; only a UserError counts as rejection, and any other exception
                    // propagates and fails the test.
                    try { DesktopPackageTarget.Resolve(current.MainModule.FileName); }
                    catch (UserError) { rejected = true; }
                    Check(rejected, "An unpackaged helper was accepted as an installed Desktop package.");
                }
            });
        }
    }
}
