 /*
  * Self-tests for UsageSession that run each lookup against a helper executable beside the test
  * binary, using a per-test temporary storage directory. Register adds one named case per
  * behaviour through the supplied callback, and each case wraps its body in Fixture, which creates
  * and later deletes the directory. Most cases drive ReadAsync and then call CheckClean, which
  * confirms that the session's "usage-*" subdirectories are gone and that any helper process
  * recorded in the pid file has exited. ExpectError adds one more check: a UserError was raised
  * and its message leaks no token marker and no storage path.
  */
 using System;
using System.IO;
using System.Threading;

namespace CodexAccountSwitcher
{
    public static class UsageSessionTests
    {
        static void Check(bool condition, string message) { if (!condition) throw new Exception(message); }
        /// <summary>
        /// Builds the account from an auth document made by SelfTests.Auth, passing the scenario
        /// name through unchanged, so each case picks its helper behaviour by name alone.
        /// </summary>
        static Account TestAccount(string scenario)
        {
            return Account.Parse(SelfTests.Auth("usage-test", scenario, "usage@example.com", "plus", "fake-refresh-do-not-send"));
        }
        static void Fixture(Action<string> action)
        {
            // The full temp path is normalised to end in exactly one separator, so the prefix
            // check in the cleanup cannot match a sibling folder that merely starts with the same
            // name.
            string parent = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The "N" format gives 32 hex digits with no hyphens, so every run gets a fresh
            // directory name that is also easy to pattern-match.
            string storage = Path.Combine(parent, "codex-usage-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(storage);
            try { action(storage); }
            finally
            {
                // Before the recursive delete, the path is resolved again and must sit under the
                // temp root and carry the test prefix; otherwise it throws rather than delete
                // anything else.
                string full = Path.GetFullPath(storage);
                if (!full.StartsWith(parent, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(full).StartsWith("codex-usage-tests-", StringComparison.Ordinal))
                    throw new Exception("Unexpected test cleanup directory.");
                if (Directory.Exists(full)) Directory.Delete(full, true);
            }
        }
        static void CheckClean(string storage)
        {
            // A storage directory that no longer exists counts as clean; otherwise it must hold no
            // "usage-*" subdirectory.
            Check(!Directory.Exists(storage) || Directory.GetDirectories(storage, "usage-*").Length == 0, "The isolated usage directory was not removed.");
            string pidFile = Path.Combine(storage, "fake-usage.pid");
            if (!File.Exists(pidFile)) return;
            // The pid file holds the helper's process id as plain text, and a malformed value
            // makes int.Parse throw, which fails the test.
            int pid = int.Parse(File.ReadAllText(pidFile));
            bool exited;
            // GetProcessById throws ArgumentException when no process has that id, which counts as
            // exited; a live process gets up to 3000 ms to finish.
            try { using (var process = System.Diagnostics.Process.GetProcessById(pid)) exited = process.HasExited || process.WaitForExit(3000); }
            catch (ArgumentException) { exited = true; }
            Check(exited, "The isolated usage process did not exit.");
        }
        static UserError ExpectError(string fake, string storage, string scenario)
        {
            UserError error = null;
            // The 10-second token bounds a helper that never answers, and only UserError is
            // caught, so any other exception, including cancellation, fails the case.
            using (var session = new UsageSession())
            using (var cancellation = new CancellationTokenSource(10000))
            {
                try { session.ReadAsync(fake, storage, TestAccount(scenario), cancellation.Token).GetAwaiter().GetResult(); }
                catch (UserError expected) { error = expected; }
            }
            // These checks run after the session and token are disposed, so the message and the
            // cleanup are judged once the lookup has fully ended.
            Check(error != null, "Expected a public usage error.");
            Check(error.Message.IndexOf("rawserversecret", StringComparison.OrdinalIgnoreCase) < 0 &&
                  error.Message.IndexOf("fake-access", StringComparison.OrdinalIgnoreCase) < 0 &&
                  error.Message.IndexOf("fake-refresh-do-not-send", StringComparison.OrdinalIgnoreCase) < 0 &&
                  error.Message.IndexOf(storage, StringComparison.OrdinalIgnoreCase) < 0, "A usage error exposed private process details.");
            CheckClean(storage);
            return error;
        }

        /// <summary>
        /// Each call to test passes a display name and a body; the runner behind the callback
        /// decides how the body is run and reported.
        /// </summary>
        public static void Register(Action<string, Action> test)
        {
            string fake = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FakeUsageCodex.exe");
            test("Usage JSON-RPC test helper is available", () => Check(File.Exists(fake), "FakeUsageCodex.exe must be built beside the test executable."));
            // When the helper is missing, only the availability case is registered and it fails;
            // the cases that need the helper are skipped.
            if (!File.Exists(fake)) return;
            test("Usage lookup reads both allowances with an isolated process and no refresh token", () => Fixture(delegate(string storage)
            {
                string[] names = { "CODEX_HOME", "CODEX_SQLITE_HOME", "OPENAI_API_KEY", "CODEX_API_KEY", "CODEX_ACCESS_TOKEN", "OPENAI_BASE_URL", "OPENAI_IDENTITY_TOKEN_FILE", "OPENAI_FEDERATION_RULE_ID" };
                // Values are saved before anything is overwritten, and the finally block restores
                // them; passing a saved null to SetEnvironmentVariable removes the variable again.
                var oldValues = new System.Collections.Generic.Dictionary<string, string>(); foreach (string name in names) oldValues[name] = Environment.GetEnvironmentVariable(name);
                string currentHome = Path.Combine(storage, "current-home"); Directory.CreateDirectory(currentHome);
                string auth = Path.Combine(currentHome, "auth.json"), config = Path.Combine(currentHome, "config.toml");
                File.WriteAllText(auth, "synthetic-current-auth-must-remain-untouched"); File.WriteAllText(config, "synthetic-current-config-must-remain-untouched");
                AccountUsage usage;
                try
                {
                    // Every listed variable gets a junk inherited value, then the two home
                    // variables point at a populated home, so the lookup must ignore the caller's
                    // environment and home.
                    foreach (string name in names) Environment.SetEnvironmentVariable(name, "synthetic-inherited-value");
                    Environment.SetEnvironmentVariable("CODEX_HOME", currentHome); Environment.SetEnvironmentVariable("CODEX_SQLITE_HOME", currentHome);
                    using (var session = new UsageSession())
                    using (var cancellation = new CancellationTokenSource(10000)) usage = session.ReadAsync(fake, storage, TestAccount("success"), cancellation.Token).GetAwaiter().GetResult();
                    // The expected 60 and 25 are exact double comparisons against what the helper
                    // returns for the "success" scenario.
                    Check(usage.FiveHour != null && usage.FiveHour.RemainingPercent == 60d, "Incorrect five-hour allowance.");
                    Check(usage.Weekly != null && usage.Weekly.RemainingPercent == 25d, "Incorrect weekly allowance.");
                    Check(usage.FiveHour.ResetsAt.HasValue && usage.Weekly.ResetsAt.HasValue, "Reset times were not retained.");
                    // The home files must still hold their original text, which shows the lookup
                    // wrote its credentials elsewhere.
                    Check(File.ReadAllText(auth) == "synthetic-current-auth-must-remain-untouched" && File.ReadAllText(config) == "synthetic-current-config-must-remain-untouched", "The current home was changed.");
                    CheckClean(storage);
                }
                finally { foreach (var pair in oldValues) Environment.SetEnvironmentVariable(pair.Key, pair.Value); }
            }));
            test("Usage RPC errors do not expose server messages or tokens", () => Fixture(delegate(string storage) { ExpectError(fake, storage, "rpc-error-with-secret"); }));
            test("Rejected usage login requests a new login without exposing server messages", () => Fixture(delegate(string storage)
            {
                UserError error = ExpectError(fake, storage, "login-error-with-secret");
                // Beyond hiding the server text, the message must contain the phrase the app uses
                // to ask the user to sign in again.
                Check(error.Message.Contains("重新登入"), "Rejected login did not request a new login.");
            }));
            test("Usage refresh requests require a new login without sending a refresh token", () => Fixture(delegate(string storage)
            {
                UserError error = ExpectError(fake, storage, "refresh-request");
                Check(error.Message.Contains("重新登入"), "Expired credentials did not request a new login.");
            }));
            test("Usage for a different account is rejected", () => Fixture(delegate(string storage) { ExpectError(fake, storage, "wrong-account"); }));
            test("An invalid usage account identifier cannot bypass the account check", () => Fixture(delegate(string storage) { ExpectError(fake, storage, "invalid-account-id"); }));
            test("Unknown server requests are answered without blocking usage lookup", () => Fixture(delegate(string storage)
            {
                AccountUsage usage;
                using (var session = new UsageSession())
                using (var cancellation = new CancellationTokenSource(10000)) usage = session.ReadAsync(fake, storage, TestAccount("unknown-server-request"), cancellation.Token).GetAwaiter().GetResult();
                // The helper sends a request the client does not recognise; the lookup must still
                // end with the same values as the success case instead of stalling.
                Check(usage.FiveHour != null && usage.FiveHour.RemainingPercent == 60d && usage.Weekly != null && usage.Weekly.RemainingPercent == 25d, "The server request interrupted the usage response.");
                CheckClean(storage);
            }));
            test("Malformed usage protocol output fails safely and cleans up", () => Fixture(delegate(string storage) { ExpectError(fake, storage, "malformed"); }));
            test("An exited usage server fails safely and cleans up", () => Fixture(delegate(string storage) { ExpectError(fake, storage, "eof"); }));
            test("Cancelling usage lookup terminates its process and removes temporary files", () => Fixture(delegate(string storage)
            {
                using (var session = new UsageSession())
                {
                    bool observed, cancelled;
                    using (var cancellation = new CancellationTokenSource(10000))
                    {
                        // ReadAsync is started without waiting so that cancellation can be
                        // triggered while the helper is still running.
                        var pending = session.ReadAsync(fake, storage, TestAccount("wait"), cancellation.Token);
                        string pidFile = Path.Combine(storage, "fake-usage.pid");
                        // The wait ends after at most 5 s, either when the helper has written its
                        // pid file or when the task has already finished; the outcome is checked
                        // only after the task has been awaited.
                        observed = SpinWait.SpinUntil(() => File.Exists(pidFile) || pending.IsCompleted, 5000);
                        cancellation.Cancel(); cancelled = false;
                        // Only OperationCanceledException counts as honouring the token;
                        // TaskCanceledException derives from it and is also accepted.
                        try { pending.GetAwaiter().GetResult(); } catch (OperationCanceledException) { cancelled = true; }
                        Check(observed && File.Exists(pidFile), "The fake usage process never reached its waiting state.");
                        Check(cancelled, "The usage lookup ignored cancellation.");
                    }
                }
                // Cleanup is checked after the session is disposed, so the helper process must be
                // gone and its directory removed by then.
                CheckClean(storage);
            }));
            test("A missing usage CLI creates no temporary directory", () => Fixture(delegate(string root)
            {
                // The fixture root exists, but this subpath is never created by the test, so any
                // directory found at it afterwards was made by the lookup.
                string storage = Path.Combine(root, "not-created");
                using (var session = new UsageSession())
                {
                    bool rejected = false;
                    try { session.ReadAsync(Path.Combine(root, "missing.exe"), storage, TestAccount("success"), CancellationToken.None).GetAwaiter().GetResult(); }
                    catch (UserError) { rejected = true; }
                    // A UserError alone is not enough: the storage path must also be absent,
                    // showing that the executable was checked before any directory was created.
                    Check(rejected && !Directory.Exists(storage), "A missing CLI created usage storage.");
                }
            }));
        }
    }
}
