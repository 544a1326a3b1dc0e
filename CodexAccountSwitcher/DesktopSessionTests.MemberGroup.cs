/*
 * Registers self-tests for the account-switch continuation group and its member backends through
 * the supplied test callback. Each test builds its own fixture and drives one DesktopRuntimeHost
 * or DesktopNative routine. Fixtures include a transaction, a navigation claim table with a
 * controllable clock, a named-pipe broker fixture, or a Harness of fake members. Results are
 * asserted with Check, and Rejected wraps calls the test expects to be refused. Clocks are local
 * variables captured by delegates, so a test moves time by assigning to them between calls.
 * Threaded tests pair ManualResetEventSlim signals and release the held lock in finally blocks, so
 * a failed Check cannot leave a worker blocked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace CodexAccountSwitcher {
    public static partial class DesktopSessionTests {
        /// <summary>
        /// Every test is registered under a descriptive name and gets its own fixtures, so the
        /// tests do not depend on the order in which the callback runs them.
        /// </summary>
        static void RegisterMemberGroupTests(Action<string, Action> test) {

            // The first three rejection checks run while the owner keeps the transaction frozen.
            // Setting Frozen to false near the end is what flips the outcome for the last
            // request.
            test("Desktop continuation group rejects frozen requests without blocking later callbacks on admission", delegate() {
                var transaction = new DesktopSessionTransaction();
                int replies = 0;
                using (var held = new ManualResetEventSlim(false))
                using (var release = new ManualResetEventSlim(false)) {
                    // A background owner takes transaction.Admission and keeps it until release is
                    // set, imitating a long quiesce. The lockTaken flag ensures Monitor.Exit runs
                    // only if Enter actually acquired the lock.
                    var owner = System.Threading.Tasks.Task.Run(delegate() {
                        bool lockTaken = false;
                        object gate = transaction.Admission;
                        try {
                            System.Threading.Monitor.Enter(gate, ref lockTaken);
                            transaction.Frozen = true;
                            held.Set();
                            release.Wait();
                        } finally {
                            if (lockTaken) System.Threading.Monitor.Exit(gate);
                        }
                    });
                    // The probe must start only after the owner really holds the lock, otherwise a
                    // blocking implementation would pass by accident.
                    Check(held.Wait(2000), "The synthetic quiesce did not retain its admission barrier.");
                    try {
                        var request = new Dictionary<string, object> {
                {"id", "ordinary-read"}, {"method", "config/read"}
            };
                        // Rejection runs on its own task so the bounded Wait can detect blocking.
                        // If RejectFrozenFrontend waited on Admission, the one-second wait would
                        // time out because the owner keeps the lock until the finally block.
                        var waiter = System.Threading.Tasks.Task.Run<bool>(delegate() {
                            return DesktopRuntimeHost.RejectFrozenFrontend(transaction, request,
                                delegate(object ignoredId) { System.Threading.Interlocked.Increment(ref replies); });
                        });
                        // A request carrying an id must be refused and answered exactly once, so
                        // the counter moves from 0 to 1.
                        Check(waiter.Wait(1000) && waiter.Result && replies == 1,
                              "A frozen request waited for the long transaction lock before rejection.");

                        // A message with an id and a result but no method is a reply to a backend
                        // call, not new frontend work. It must pass through, return false and add
                        // no reply.
                        var callback = new Dictionary<string, object> {
                {"id", "backend-callback"}, {"result", new { }}
            };
                        Check(!DesktopRuntimeHost.RejectFrozenFrontend(transaction, callback,
                            delegate(object ignoredId) { replies++; }),
                              "An existing backend callback was treated as new frozen work.");
                        // A method with no id is a notification. It is still refused (true), but
                        // the counter must stay at 1 because there is no id to answer.
                        var notification = new Dictionary<string, object> { { "method", "initialized" } };
                        Check(DesktopRuntimeHost.RejectFrozenFrontend(transaction, notification,
                            delegate(object ignoredId) { replies++; }) && replies == 1,
                              "A method-only notification invented a reply or passed the frozen barrier.");
                    } finally {
                        // Release happens in finally so the owner task exits and frees Admission
                        // even when one of the checks above throws.
                        release.Set();
                        Check(owner.Wait(2000), "The synthetic admission owner did not finish.");
                    }
                    // With the owner gone and the transaction unfrozen, a numeric-id request
                    // returns false. Refusing it is left to the normal locked admission path, not
                    // to this early filter.
                    transaction.Frozen = false;
                    var defaultRequest = new Dictionary<string, object> { { "id", 1 }, { "method", "config/read" } };
                    Check(!DesktopRuntimeHost.RejectFrozenFrontend(transaction, defaultRequest,
                        delegate(object ignoredId) { replies++; }),
                          "Unfrozen work was rejected before its normal locked admission check.");
                }
            });

            // Unlike the first test, the request here is already queued for Admission when the
            // freeze happens. The routine must notice the flag change while it waits.
            test("Desktop continuation group observes freezing while waiting for admission without entering the long lock", delegate() {
                var transaction = new DesktopSessionTransaction();
                int replies = 0;
                using (var held = new ManualResetEventSlim(false))
                using (var release = new ManualResetEventSlim(false)) {
                    var owner = System.Threading.Tasks.Task.Run(delegate() {
                        bool lockTaken = false;
                        object gate = transaction.Admission;
                        try {
                            System.Threading.Monitor.Enter(gate, ref lockTaken);
                            held.Set();
                            release.Wait();
                        } finally {
                            if (lockTaken) System.Threading.Monitor.Exit(gate);
                        }
                    });
                    Check(held.Wait(2000), "The synthetic owner did not hold admission.");
                    try {
                        var request = new Dictionary<string, object> {
                {"id", "queued-read"}, {"method", "config/read"}
            };
                        // EnterFrontendAdmission returns true while holding transaction.Admission,
                        // so the caller owns the exit. The task releases the lock itself when
                        // admitted, otherwise the monitor would stay held by a finished thread.
                        var waiter = System.Threading.Tasks.Task.Run<bool>(delegate() {
                            bool admitted = DesktopRuntimeHost.EnterFrontendAdmission(transaction, request,
                                delegate(object ignoredId) { System.Threading.Interlocked.Increment(ref replies); });
                            if (admitted) System.Threading.Monitor.Exit(transaction.Admission);
                            return admitted;
                        });
                        // After 100 ms the queued request must still be waiting, because the owner
                        // has not released the lock.
                        Check(!waiter.Wait(100), "The queued request entered another owner's admission lock.");
                        // The freeze is set while the owner still holds the lock, so the waiter
                        // can only finish by observing the flag, not by acquiring Admission.
                        transaction.Frozen = true;
                        // Within one second the waiter must return false and send exactly one
                        // reply, even though the lock is still owned by the synthetic quiesce.
                        Check(waiter.Wait(1000) && !waiter.Result && replies == 1,
                              "A request already waiting for admission blocked the callback reader after freezing.");
                    } finally {
                        release.Set();
                        Check(owner.Wait(2000), "The synthetic admission owner did not finish.");
                    }
                }
            });

            test("Desktop continuation group keeps the same rollout binding across local DOS and verbatim metadata", delegate() {
                // Both checkpoints share every field except RolloutPath, so the outcome of
                // SameContinuation depends only on how the rollout paths are compared.
                var original = new DesktopContinuationCheckpoint {
                    SessionId = Guid.NewGuid().ToString("N"), Generation = 1, ThreadId = Guid.NewGuid().ToString("D"),
                    TurnId = Guid.NewGuid().ToString("D"), Home = Path.GetTempPath(), Cwd = Path.GetTempPath(),
                    RuntimeWorkspaceRoots = new string[0],
                    RolloutPath = Path.Combine(Path.GetTempPath(),
                        "same-fixture-rollout.jsonl")
                };
                // A JSON round trip yields a separate checkpoint object with the same field
                // values, which the test then edits.
                var verbatim = Json.Decode<DesktopContinuationCheckpoint>(Json.Encode(original));
                // The code prepends two backslashes, a question mark and one more backslash,
                // giving the extended-length form of the same path. For example, a temp path
                // ending in same-fixture-rollout.jsonl becomes that path behind this prefix, and
                // must still count as the same rollout.
                verbatim.RolloutPath = new string('\\', 2) + "?\\" + verbatim.RolloutPath;
                Check(DesktopRuntimeHost.SameContinuation(original, verbatim),
                      "A restored equivalent namespace changed the original rollout binding.");
                // A different file name in the same directory must break the binding, so the
                // comparison is not directory-only.
                verbatim.RolloutPath = Path.Combine(Path.GetTempPath(),
                    "different-fixture-rollout.jsonl");
                Check(!DesktopRuntimeHost.SameContinuation(original, verbatim),
                      "Another rollout file inherited a retired continuation binding.");
            });

            // The clock starts at 0 and the same operation, thread and turn are reused across
            // three brokers, so the claim table carries state between the steps.
            test("Desktop continuation group navigates only the bound original chat after positive broker readiness", delegate() {
                long now = 0;
                var app = DesktopNative.Identity(Process.GetCurrentProcess().Id);
                var claims = new DesktopContinuationNavigationClaims(
                    delegate() { return now; });
                string operation = Guid.NewGuid().ToString("N");
                string thread = Guid.NewGuid().ToString("D");
                string turn = Guid.NewGuid().ToString("D");
                var readinessClaims = 0;
                // The unready fixture must fail navigation before the readiness delegate runs. A
                // readinessClaims value of 0 proves the retry budget was not consumed, and Calls
                // of 0 proves no tool request was sent.
                using (var unready = new NavigationBrokerFixture(false, false, null)) {
                    Check(!DesktopNative.NavigateOriginalConversation(unready.Path, app,
                            app.ExecutablePath, thread, turn,
                            delegate(CancellationToken token) {
                                readinessClaims++;
                                return claims.TryClaim(operation, app);
                            }, 10000) && readinessClaims == 0 && unready.Calls == 0,
                          "An unready broker consumed the navigation attempt or invoked a tool.");
                }
                // At now = 0 the first claim succeeds and the ready broker must see exactly one
                // tool call.
                using (var ready = new NavigationBrokerFixture(true, false, null)) {
                    Check(DesktopNative.NavigateOriginalConversation(ready.Path, app,
                            app.ExecutablePath, thread, turn,
                            delegate(CancellationToken token) {
                                return claims.TryClaim(operation, app);
                            }, 10000) && ready.Calls == 1,
                          "The verified broker did not acknowledge the bound navigation.");
                    // The last request is decoded down to its params and arguments. The method,
                    // tool, namespace and fixed host and caller fields must match exactly. The
                    // arguments map must hold only the threadId. The encoded request must not
                    // contain the fixed conversation text, so navigation never posts a chat
                    // message.
                    var observed = ready.Requests.Last();
                    var observedParams = Json.Map(observed, "params");
                    var observedArguments = Json.Map(observedParams, "arguments");
                    Check(Json.Str(observed, "method") == "tools/call"
                          && Json.Str(observedParams, "tool") == "navigate_to_codex_page"
                          && Json.Str(observedParams, "namespace") == "codex_app"
                          && Json.Str(observedParams, "threadId") == thread
                          && Json.Str(observedParams, "turnId") == turn
                          && Json.Str(observedParams, "hostId") == "local"
                          && Json.Str(observedParams, "callerSource") == "codex"
                          && observedArguments.Count == 1
                          && Json.Str(observedArguments, "threadId") == thread
                          && !Json.Encode(observed).Contains("繼續執行"),
                          "Navigation changed the original binding or sent a conversation message.");
                }
                // Right after the successful claim at time 0, the operation counts as attempted,
                // and both CanAttempt and a second TryClaim at the same instant refuse it.
                Check(claims.WasAttempted(operation, app) && !claims.CanAttempt(operation, app)
                      && !claims.TryClaim(operation, app),
                      "A group generation change bypassed the route retry interval.");
                // The claim was taken at 0, so 1999 ms is still inside the minimum interval and
                // 2000 ms is the first instant a retry is admitted.
                now = 1999;
                Check(!claims.TryClaim(operation, app), "A route retry was admitted before the monotonic interval.");
                now = 2000;
                // The retry at 2000 ms goes to a fresh ready broker and must succeed with one
                // call, showing a route can be redelivered after the interval.
                using (var redelivered = new NavigationBrokerFixture(true, false, null)) {
                    Check(DesktopNative.NavigateOriginalConversation(redelivered.Path, app,
                            app.ExecutablePath, thread, turn,
                            delegate(CancellationToken token) {
                                return claims.TryClaim(operation, app);
                            }, 10000) && redelivered.Calls == 1,
                          "The same bound route could not be redelivered after its early listener was absent.");
                }
                // Passing with a matching id and email proves the happy path does not throw. The
                // rejections that follow cover a different expected id, an account with neither
                // field, and an account with only the email.
                DesktopRuntimeHost.RequireContinuationTarget(new Account {
                    Id = "synthetic-target", Email = "target@example.com"
                }, "synthetic-target", "target@example.com");
                Check(Rejected(() => DesktopRuntimeHost.RequireContinuationTarget(
                        new Account { Id = "synthetic-target" }, "other-target", "target@example.com"))
                      && Rejected(() => DesktopRuntimeHost.RequireContinuationTarget(
                        new Account(), "synthetic-target", "target@example.com"))
                      && Rejected(() => DesktopRuntimeHost.RequireContinuationTarget(
                        new Account { Email = "target@example.com" }, "synthetic-target",
                        "target@example.com")),
                      "A different target identity authorized original-chat navigation.");
            });

            // Starting at 1000 and stepping 2000 ms per loop, claims land at 1000, 3000 and so on
            // up to 15000, which is eight claims. The loop leaves the clock at 17000.
            test("Desktop continuation group bounds navigation retries by monotonic interval operation and App birth", delegate() {
                long now = 1000;
                var claims = new DesktopContinuationNavigationClaims(
                    delegate() { return now; });
                var app = DesktopNative.Identity(Process.GetCurrentProcess().Id);
                string operation = Guid.NewGuid().ToString("N");
                for (int attempt = 0; attempt < 8; attempt++) {
                    Check(claims.CanAttempt(operation, app) && claims.TryClaim(operation, app),
                          "An allowed bounded route attempt was rejected.");
                    // A second claim at the same clock value must fail, so one interval never
                    // admits two attempts.
                    Check(!claims.TryClaim(operation, app), "Two route attempts shared one monotonic interval.");
                    now += 2000;
                }
                // Jumping to 77000 is far past any interval, yet the ninth attempt is still
                // refused, so the eight-attempt cap is absolute per operation and App identity.
                now += 60000;
                Check(!claims.CanAttempt(operation, app) && !claims.TryClaim(operation, app),
                      "A route retry exceeded the eight-attempt cap.");
                // A new operation id gets its own counter, even for the same App identity.
                Check(claims.TryClaim(Guid.NewGuid().ToString("N"), app),
                      "A separate operation inherited another operation's retry budget.");
                // The copied identity differs only by one tick of StartedUtc. Claims are keyed on
                // process birth as well as pid and path, so this counts as a different App.
                var restartedApp = new DesktopProcessIdentity {
                    Pid = app.Pid,
                    ExecutablePath = app.ExecutablePath,
                    StartedUtc = DateTimeOffset.Parse(app.StartedUtc).AddTicks(1).ToString("o")
                };
                // The restarted identity claims at 77000, starting a fresh budget for the same
                // operation id.
                Check(claims.TryClaim(operation, restartedApp),
                      "A new App birth inherited an old process's retry budget.");
                // Moving the clock back to 67000 gives a negative elapsed time since the claim at
                // 77000. That must not be treated as an elapsed interval.
                now -= 10000;
                Check(!claims.CanAttempt(operation, restartedApp),
                      "A backwards test clock bypassed the monotonic interval.");
            });

            // The lost-acknowledgement fixture accepts the request but never confirms it. The test
            // retires the operation in its own catch block and then rethrows, so Rejected still
            // sees the failure.
            test("Desktop continuation group never retries navigation after its write acknowledgement is lost", delegate() {
                long now = 0;
                var app = DesktopNative.Identity(Process.GetCurrentProcess().Id);
                var claims = new DesktopContinuationNavigationClaims(
                    delegate() { return now; });
                string operation = Guid.NewGuid().ToString("N");
                string thread = Guid.NewGuid().ToString("D");
                string turn = Guid.NewGuid().ToString("D");
                using (var lost = new NavigationBrokerFixture(true, true, null)) {
                    Check(Rejected(delegate() {
                        try {
                            DesktopNative.NavigateOriginalConversation(lost.Path, app, app.ExecutablePath,
                                thread, turn, delegate(CancellationToken token) {
                                    return claims.TryClaim(operation, app);
                                }, 1000);
                        } catch {
                            claims.Retire(operation, app);
                            throw;
                        }
                    }) && lost.Calls == 1 && claims.WasAttempted(operation, app),
                          "A lost acknowledgement did not retire the written navigation.");
                }
                // At 10000 ms the 2000 ms interval has long passed. Even so, both CanAttempt and
                // TryClaim must be refused outright through Rejected rather than just return
                // false, because a retired operation may never be retried.
                now = 10000;
                Check(Rejected(() => claims.CanAttempt(operation, app))
                      && Rejected(() => claims.TryClaim(operation, app)),
                      "A failed navigation was retried after its interval elapsed.");
            });

            test("Desktop continuation group requires the exact inner navigation acknowledgement", delegate() {
                // The helper wraps the given contentItems in a parsed response with id 2 and
                // success true. The only thing that varies between cases is the inner content.
                Func<object, Dictionary<string, object>> branded = delegate(object content) {
                    return ManagedBridge.Parse(Json.Encode(new { id = 2, result = new { success = true, contentItems = content } }));
                };
                // The accepted form is exactly one content item whose type is inputText and whose
                // text is the JSON object with navigated set to true and nothing else.
                Check(DesktopNative.AcknowledgedOriginalNavigation(branded(new[] {
                    new { type = "inputText", text = "{\"navigated\":true}" }
                })), "The pinned successful route acknowledgement was rejected.");
                // Each case changes one thing: null or empty content, the wrong item type,
                // navigated false, an extra key, text that is not JSON, or a second item. Any one
                // of these must make the acknowledgement fail.
                foreach (object content in new object[] {
                    null,
                    new object[0],
                    new[] { new { type = "text", text = "{\"navigated\":true}" } },
                    new[] { new { type = "inputText", text = "{\"navigated\":false}" } },
                    new[] {
                        new { type = "inputText", text = "{\"navigated\":true,\"extra\":true}" }
                    },
                    new[] { new { type = "inputText", text = "not JSON" } },
                    new[] {
                        new { type = "inputText", text = "{\"navigated\":true}" },
                        new { type = "inputText", text = "extra" }
                    }
                }) {
                    Check(!DesktopNative.AcknowledgedOriginalNavigation(branded(content)),
                          "A malformed or unrelated inner result was represented as navigation success.");
                }
                var app = DesktopNative.Identity(Process.GetCurrentProcess().Id);
                // The broker answers with a wrapper whose success is true but that has no content
                // items. The readiness delegate always returns true, so only the acknowledgement
                // check can make this navigation throw after its single call.
                using (var falseAck = new NavigationBrokerFixture(true, false,
                    new { id = 2, result = new { success = true } })) {
                    Check(Rejected(delegate() {
                        DesktopNative.NavigateOriginalConversation(falseAck.Path, app, app.ExecutablePath,
                            Guid.NewGuid().ToString("D"), Guid.NewGuid().ToString("D"),
                            delegate(CancellationToken token) { return true; }, 10000);
                    }) && falseAck.Calls == 1,
                          "The native route path accepted a wrapper success without the fixed tool acknowledgement.");
                }
            });

            test("Desktop continuation group keeps its relay endpoint private and preserves ordinary App transport selection", delegate() {
                // The start info is seeded with the App's own transport variables, a stale private
                // endpoint and one unrelated variable. This lets one call show what is removed,
                // replaced and kept.
                var start = new ProcessStartInfo();
                start.EnvironmentVariables["CODEX_APP_SERVER_WS_URL"] = "ws://unrelated.invalid/rpc";
                start.EnvironmentVariables["CODEX_APP_SERVER_FORCE_CLI"] = "1";
                start.EnvironmentVariables["CAS_DESKTOP_RELAY_ENDPOINT"] = "ws://old-private.invalid/rpc";
                start.EnvironmentVariables["CAS_TEST_UNRELATED"] = "preserved";
                var cliPath = Path.Combine(Path.GetTempPath(), "fixture-owned-DesktopAppRelay.exe");
                // Deliberately synthetic credential material: this test inspects only the local process start.
                var endpoint = new Uri("ws://switcher:synthetic-private-credential@127.0.0.1:12345/rpc");
                // Afterwards the App's websocket URL and force-CLI switches must be gone. The
                // private endpoint variable must hold the new endpoint's AbsoluteUri, the CLI path
                // must point at the relay executable, and the unrelated variable must be
                // unchanged.
                DesktopRuntimeHost.ConfigureRelayTransport(start, endpoint, cliPath);
                Check(start.EnvironmentVariables["CODEX_APP_SERVER_WS_URL"] == null
                      && start.EnvironmentVariables["CODEX_APP_SERVER_FORCE_CLI"] == null
                      && start.EnvironmentVariables["CAS_DESKTOP_RELAY_ENDPOINT"] == endpoint.AbsoluteUri
                      && start.EnvironmentVariables["CODEX_CLI_PATH"] == cliPath
                      && start.EnvironmentVariables["CAS_TEST_UNRELATED"] == "preserved",
                      "The managed relay globally overrode hosted/SSH App routing or inherited a stale public endpoint.");
                // The private endpoint variable must be on the list of per-session variables that
                // environment cleanup removes from a foreign session.
                Check(DesktopSessionFiles.EphemeralEnvironment("CAS_DESKTOP_RELAY_ENDPOINT"),
                      "The private relay endpoint escaped foreign-session environment cleanup.");
            });

            test("Desktop continuation group requires a verified chat broker only for captured App-tool capabilities", delegate() {
                // With no config at all, no capability is captured, and the call must not throw
                // even though the broker is not verified.
                var noCapability = ContinuationAdmission.ProjectFrontendContext(
                    new Dictionary<string, object>(), null);
                DesktopRuntimeHost.RequireContinuationBroker(noCapability, false);
                // The config key names the App tools plugin's enabled_tools list. With two tools
                // enabled, an unverified broker must be refused and a verified one accepted.
                var exactCapability = new Dictionary<string, object> {
                    {
                        "plugins.codex-app-tools@openai-bundled.mcp_servers.codex_app.enabled_tools",
                        new string[] { "read_thread", "send_message_to_thread" }
                    }
                };
                var captured = ContinuationAdmission.ProjectFrontendContext(
                    new Dictionary<string, object> { { "config", exactCapability } }, null);
                Check(Rejected(delegate() { DesktopRuntimeHost.RequireContinuationBroker(captured, false); }),
                      "A null or unverified chat broker was represented as ready for captured App tools.");
                DesktopRuntimeHost.RequireContinuationBroker(captured, true);
                // Emptying the tools list in place and projecting again means no tools are
                // captured, so an unverified broker is acceptable once more.
                exactCapability["plugins.codex-app-tools@openai-bundled.mcp_servers.codex_app.enabled_tools"] = new string[0];
                DesktopRuntimeHost.RequireContinuationBroker(
                    ContinuationAdmission.ProjectFrontendContext(
                        new Dictionary<string, object> { { "config", exactCapability } }, null), false);
                // A raw string in place of a projected context is refused even with a verified
                // broker, so the capability argument is checked independently of broker state.
                Check(Rejected(delegate() { DesktopRuntimeHost.RequireContinuationBroker("{}", true); }),
                      "A verified broker allowed malformed capability authority.");
            });

            test("Desktop continuation group accepts only an exact bounded relay greeting before any RPC", delegate() {
                const string localPrefix = @"\\.\pipe\codex-app-tools-";
                var pipeName = localPrefix + Guid.NewGuid().ToString("D");
                // Only the exact shape is accepted: the greeting type, version 1, and
                // appToolsPipePath as a string or null. A null path returns null rather than
                // failing.
                Check(DesktopRuntimeHost.ParseRelayGreeting(ManagedBridge.Encode(
                          new { type = "switcherDesktopRelay", version = 1, appToolsPipePath = pipeName })) == pipeName
                      && DesktopRuntimeHost.ParseRelayGreeting(ManagedBridge.Encode(
                          new { type = "switcherDesktopRelay", version = 1, appToolsPipePath = (string)null })) == null,
                      "The exact normal relay greeting was rejected.");
                // The failure cases are an ordinary initialize RPC, version 2, an extra property,
                // a missing path property, and a numeric path. Each must throw.
                object[] failures = new object[] {
                    new { id = 1, method = "initialize", @params = new { } },
                    new { type = "switcherDesktopRelay", version = 2, appToolsPipePath = pipeName },
                    new { type = "switcherDesktopRelay", version = 1, appToolsPipePath = pipeName, extra = "forbidden" },
                    new { type = "switcherDesktopRelay", version = 1 },
                    new { type = "switcherDesktopRelay", version = 1, appToolsPipePath = 123 }
                };
                foreach (object malformed in failures)
                    Check(Rejected(delegate() {
                        DesktopRuntimeHost.ParseRelayGreeting(ManagedBridge.Encode(malformed));
                    }), "An old RPC or malformed greeting created a backend.");
                // The invalid names cover a remote server prefix, nested components with either
                // slash, a relative name, an empty name, a dot-dot name, a 129-character name,
                // non-ASCII text, and an embedded NUL. Only a flat local pipe name is allowed.
                foreach (var invalid in new[] {
                    @"\\server\pipe\remote", @"\\.\pipe\nested\broker", @"\\.\pipe\nested/broker", "relative",
                    @"\\.\pipe\", @"\\.\pipe\..", @"\\.\pipe\" + new string('a', 129), @"\\.\pipe\非ASCII",
                    @"\\.\pipe\bad" + '\0'
                })
                    Check(Rejected(delegate() {
                        DesktopRuntimeHost.ParseRelayGreeting(ManagedBridge.Encode(
                            new { type = "switcherDesktopRelay", version = 1, appToolsPipePath = invalid }));
                    }), "A non-local or unbounded pipe name was accepted.");
                // A 2049-character input is refused although it is only whitespace, so the size
                // limit is applied before any JSON decoding.
                Check(Rejected(delegate() {
                    DesktopRuntimeHost.ParseRelayGreeting(new string(' ', 2049));
                }), "An oversized greeting reached JSON decoding.");
            });

            test("Desktop continuation group proves native broker ownership without sending a tool RPC", delegate() {
                var own = DesktopNative.Identity(Process.GetCurrentProcess().Id);
                Check(own != null, "Synthetic App identity was unavailable.");
                // The test process hosts the pipe itself, so its own identity is the expected
                // owner of the server end.
                string pipeName = "codex-app-tools-test-" + Guid.NewGuid().ToString("N");
                string path = @"\\.\pipe\" + pipeName;
                using (var pipe = new System.IO.Pipes.NamedPipeServerStream(pipeName,
                    System.IO.Pipes.PipeDirection.InOut, 1, System.IO.Pipes.PipeTransmissionMode.Byte,
                    System.IO.Pipes.PipeOptions.Asynchronous)) {
                    // The connection wait runs before verification so it can confirm the probe
                    // really reached this server.
                    var connected = System.Threading.Tasks.Task.Factory.FromAsync(pipe.BeginWaitForConnection,
                        pipe.EndWaitForConnection, null);
                    // VerifyAppToolsPipe must return an identity equal to this process and must
                    // have connected within the 2000 ms allowed.
                    var observed = DesktopNative.VerifyAppToolsPipe(path, own, own.ExecutablePath, 2000);
                    Check(DesktopNative.Equal(observed, own) && connected.Wait(2000),
                          "The native server did not belong to the exact live synthetic App.");
                    // Once the probe closes, ReadByte returns -1. This shows the probe connected
                    // and disconnected without writing a single byte of protocol.
                    var read = System.Threading.Tasks.Task.Run(() => pipe.ReadByte());
                    Check(read.Wait(2000) && read.Result == -1,
                          "The ownership probe sent protocol or tool bytes to the App broker.");
                }
                // The stale copy matches in pid and path, but its start time is five days earlier.
                // It must be rejected because the live process's birth differs.
                var stale = Json.Decode<DesktopProcessIdentity>(Json.Encode(own));
                stale.StartedUtc = DateTime.UtcNow.AddDays(-5).ToString("o");
                Check(Rejected(delegate() { DesktopNative.VerifyAppToolsPipe(path, stale, own.ExecutablePath, 100); }),
                      "A stale App creation identity authorized a broker.");

                // The parent process supplies a real, separate live identity to claim as owner of
                // a pipe that this process actually serves.
                var parent = DesktopNative.Identity(own.ParentPid);
                Check(parent != null && !DesktopNative.Equal(parent, own),
                      "The synthetic unowned server fixture lacked a separate live owner.");
                string foreignName = "codex-app-tools-unowned-" + Guid.NewGuid().ToString("N");
                using (var foreign = new System.IO.Pipes.NamedPipeServerStream(foreignName,
                    System.IO.Pipes.PipeDirection.InOut, 1, System.IO.Pipes.PipeTransmissionMode.Byte,
                    System.IO.Pipes.PipeOptions.Asynchronous)) {
                    // Verification connects (the connected wait must succeed) but must still fail.
                    // The server's actual owner is this process, not the parent named as expected
                    // owner, so the check is not based on the pipe name.
                    var connected = System.Threading.Tasks.Task.Factory.FromAsync(foreign.BeginWaitForConnection,
                        foreign.EndWaitForConnection, null);
                    Check(Rejected(delegate() {
                        DesktopNative.VerifyAppToolsPipe(@"\\.\pipe\" + foreignName, parent, parent.ExecutablePath, 2000);
                    }) && connected.Wait(2000),
                          "An unrelated process's pipe was represented as the managed App broker.");
                }
            });

            test("Desktop continuation group derives backend runtime environment only from its verified package", delegate() {
                // The fixture builds a package layout under a unique temp directory, with the CLI
                // directly in resources and node.exe under resources/cua_node/bin.
                string appRoot = Path.Combine(Path.GetTempPath(), "CodexAccountSwitcher-runtime-env-" + Guid.NewGuid().ToString("N"));
                string resources = Path.Combine(appRoot, "resources");
                string node = Path.Combine(resources, "cua_node", "bin", "node.exe");
                string cli = Path.Combine(resources, "codex.exe");
                Directory.CreateDirectory(Path.GetDirectoryName(node));
                File.WriteAllBytes(node, new byte[1]);
                File.WriteAllBytes(cli, new byte[1]);
                try {
                    string pipePath = @"\\.\pipe\codex-app-tools-" +
                                      Guid.NewGuid().ToString("D");
                    // The environment has exactly six entries. Node, resources and CLI paths are
                    // all derived from the CLI location, and the pipe path is the given one.
                    // Caller-supplied values cannot replace the bundled runtime.
                    var environment = DesktopRuntimeHost.ManagedBackendEnvironment(
                        new DesktopPackageTarget { CliExecutable = cli }, pipePath);
                    Check(environment.Count == 6 &&
                          environment["CODEX_APP_TOOLS_PIPE_PATH"] == pipePath &&
                          environment["CODEX_CLI_PATH"] == cli &&
                          environment["CODEX_MCP_NODE_PATH"] == node &&
                          environment["CODEX_BROWSER_USE_NODE_PATH"] == node &&
                          environment["CODEX_ELECTRON_RESOURCES_PATH"] == resources,
                          "Arbitrary caller environment replaced a verified bundled runtime.");
                    Check(environment["CODEX_INTERNAL_ORIGINATOR_OVERRIDE"] == "Codex Desktop",
                          "The backend did not preserve the pinned App's fixed desktop originator.");
                    // With a null pipe path, the key must still be present with a null value
                    // rather than omitted, so an inherited old broker path is cleared instead of
                    // kept.
                    var early = DesktopRuntimeHost.ManagedBackendEnvironment(
                        new DesktopPackageTarget { CliExecutable = cli }, null);
                    Check(early.ContainsKey("CODEX_APP_TOOLS_PIPE_PATH") &&
                          early["CODEX_APP_TOOLS_PIPE_PATH"] == null,
                          "An early member could inherit an old App broker.");
                } finally {
                    // Before the recursive delete, appRoot must sit directly in the temp
                    // directory. TrimEnd is needed because GetTempPath ends with a separator and
                    // GetDirectoryName does not.
                    Check(string.Equals(Path.GetDirectoryName(Path.GetFullPath(appRoot)),
                              Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar),
                              StringComparison.OrdinalIgnoreCase),
                          "The synthetic runtime cleanup escaped its intended temporary directory.");
                    Directory.Delete(appRoot, true);
                }
            });

            test("Desktop continuation group preserves only pinned App backend startup choices", delegate() {
                // The order is checked as well as the content, because SequenceEqual compares
                // element by element.
                var expected = new string[] {
                    "-c", "features.code_mode_host=true", "app-server", "--stdio", "--analytics-default-enabled",
                    "-c", "plugins.codex-app-tools@openai-bundled.mcp_servers.codex_app.enabled=true"
                };
                string[] arguments = DesktopRuntimeHost.ManagedBackendArguments();
                Check(arguments.SequenceEqual(expected),
                      "The managed CLI omitted a pinned App runtime choice or accepted an unverified option.");
                // Changing the returned array must not affect the next call, so each call has to
                // produce an array that earlier callers cannot have changed.
                arguments[0] = "changed-caller-array";
                Check(DesktopRuntimeHost.ManagedBackendArguments().SequenceEqual(expected),
                      "A caller mutated future backend startup choices.");
            });

            test("Desktop continuation group verifies disabled App commands against the exact live primary identity", delegate() {
                var own = DesktopNative.Identity(Process.GetCurrentProcess().Id);
                // The live executable path written with forward slashes must still match, so
                // separators are normalized before the comparison.
                Check(own != null && DesktopRuntimeHost.VerifyDisabledAppCommand(
                              own.ExecutablePath.Replace('\\', '/'), own, own.ExecutablePath),
                      "The exact live App executable was not recognized for a disabled built-in command.");
                // Refused cases are a relative path, a different file, a null identity, and an
                // expected executable that differs from the live one. Each must return false
                // rather than throw.
                Check(!DesktopRuntimeHost.VerifyDisabledAppCommand("relative-app.exe",
                          own, own.ExecutablePath) && !DesktopRuntimeHost.VerifyDisabledAppCommand(
                              Path.Combine(Path.GetTempPath(), "different-app.exe"), own, own.ExecutablePath)
                      && !DesktopRuntimeHost.VerifyDisabledAppCommand(own.ExecutablePath, null,
                          own.ExecutablePath) && !DesktopRuntimeHost.VerifyDisabledAppCommand(
                              own.ExecutablePath, own, Path.Combine(Path.GetTempPath(), "different-app.exe")),
                      "A relative, different, missing or unverified App identity authorized its command.");
                // A start time ten days earlier makes the identity stale even though pid and path
                // match.
                var stale = Json.Decode<DesktopProcessIdentity>(Json.Encode(own));
                stale.StartedUtc = DateTime.UtcNow.AddDays(-10).ToString("o");
                Check(!DesktopRuntimeHost.VerifyDisabledAppCommand(own.ExecutablePath, stale,
                    own.ExecutablePath), "A stale process creation identity authorized its command.");
            });

            test("Desktop continuation group waits only for positively read-only transient peer requests", delegate() {
                // Waiting is allowed only when the peer is known, has no active turns and no
                // background terminals, has at least one pending request, and the pending method
                // is read-only (the second argument).
                var safe = new Dictionary<string, object> {
                    {"known", true}, {"activeTurns", 0}, {"backgroundTerminals", 0}, {"pendingRequests", 1}
                };
                Check(DesktopRuntimeHost.MayWaitForReadOnlyPeer(safe, true), "A known idle helper's ordinary UI query could not be waited for.");
                Check(!DesktopRuntimeHost.MayWaitForReadOnlyPeer(safe, false), "An unknown pending method received a read-only wait exemption.");
                // Each busy field is set to 1 and then reset to 0, so every later check starts
                // again from the safe baseline.
                foreach (string busy in new[] { "activeTurns", "backgroundTerminals" }) {
                    safe[busy] = 1;
                    Check(!DesktopRuntimeHost.MayWaitForReadOnlyPeer(safe, true), "Busy peer work received a read-only wait exemption.");
                    safe[busy] = 0;
                }
                safe["known"] = false;
                Check(!DesktopRuntimeHost.MayWaitForReadOnlyPeer(safe, true), "Unknown work received a read-only wait exemption.");
                safe["known"] = true;
                // With nothing pending there is no query to wait for, so the exemption must not
                // apply to an idle peer.
                safe["pendingRequests"] = 0;
                Check(!DesktopRuntimeHost.MayWaitForReadOnlyPeer(safe, true), "An idle peer was mistaken for a pending query.");
            });

            test("Desktop member group prepares every backend before EOF and closes all before its App", delegate() {
                // Admitting two members gives generation 2. A successful close must prepare and
                // commit each member once and perform a single App shutdown, leaving the stage
                // quiesced.
                var first = new Member(); var second = new Member();
                var harness = new Harness(new[] { first, second });
                Check(harness.Session.Generation == 2 && harness.Session.Members.Count == 2 && harness.Close(),
                      "Independent owned connections did not form a quiescible group.");
                Check(first.PrepareCalls == 1 && second.PrepareCalls == 1 && first.CommitCalls == 1
                      && second.CommitCalls == 1 && harness.Shutdowns == 1 && harness.Session.Stage == "quiesced",
                      "A member was omitted from the account-switch shutdown proof.");
            });

            test("Desktop member group shares one bounded normal runtime shutdown budget", delegate() {
                // The first member spends 6000 ms of the shared clock. The second member's budget
                // must then be at most 4000 ms, so it gets what remains of one group deadline
                // rather than a fresh one.
                long now = 1000;
                var first = new BoundedMember(); var second = new BoundedMember();
                var harness = new Harness(new Member[] { first, second });
                harness.Session.MonotonicMilliseconds = delegate() { return now; };
                first.OnBoundedCommit = delegate(Func<bool> allowed, int budget) {
                    Check(allowed() && budget <= (int)DesktopRuntimeHost.NormalRuntimeShutdownBudget.TotalMilliseconds,
                          "The first backend received the whole cleanup budget.");
                    now += 4000;
                    first.Commit();
                    Check(allowed(), "The group deadline was not observed before the next backend.");
                    now += 2000;
                    return first.Status();
                };
                second.OnBoundedCommit = delegate(Func<bool> allowed, int budget) {
                    // The second member uses 5000 ms and reports the runtime still present. The
                    // close must fail, leave the session frozen in recoveryRequired, and never
                    // shut down the App.
                    Check(allowed() && budget <= 4000, "The second backend received an unbounded or regrown deadline.");
                    second.CommitCalls++;
                    now += 5000;
                    return new Dictionary<string, object> {
                        {"known", true}, {"runtimeGone", false}, {"activeTurns", 0},
                        {"backgroundTerminals", 0},
                        {"pendingRequests", 0}
                    };
                };
                Check(!harness.Close() && first.CommitCalls == 1 && second.CommitCalls == 1
                      && !second.Gone && harness.Shutdowns == 0 && harness.Session.Stage == "recoveryRequired"
                      && harness.Session.Frozen, "Unconfirmed runtime cleanup exceeded the shared deadline or authorized App/auth shutdown.");
            });

            test("Desktop member group deadline before EOF unprepares without closing anything", delegate() {
                // Preparation pushes the clock to 90000 ms, past the budget, before any EOF is
                // sent.
                long now = 0;
                var member = new Member();
                var harness = new Harness(new[] { member });
                harness.Session.MonotonicMilliseconds = delegate() { return now; };
                member.OnPrepare = delegate() { now = 90000; };
                // Because no EOF was committed, the member is unprepared once and never committed.
                // The session is left unfrozen, so this expiry is fully recoverable.
                Check(!harness.Close() && member.CommitCalls == 0 && member.UnprepareCalls == 1
                      && harness.Shutdowns == 0 && !harness.Session.Frozen && !harness.Session.EofCommitted,
                      "An expired preparation budget sent EOF or retained an unnecessary shutdown barrier.");
            });

            test("Desktop member group does not close its App after cancellation during runtime confirmation", delegate() {
                var member = new BoundedMember(); var harness = new Harness(new Member[] { member });
                // The caller disconnects after the member commits and exits. The cancellation must
                // win even though the backend confirmed a clean exit.
                member.OnBoundedCommit = delegate(Func<bool> allowed, int budget) {
                    Check(allowed(), "The initial confirmed caller was rejected.");
                    member.Commit(); harness.Connected = false;
                    Check(!allowed(), "Caller cancellation was ignored by runtime confirmation.");
                    return member.Status();
                };
                // A positive exit does not make up for the lost caller. No App shutdown happens,
                // and the session stays frozen in recoveryRequired.
                Check(!harness.Close() && member.Gone && member.CommitCalls == 1 && harness.Shutdowns == 0
                      && harness.Session.Frozen && harness.Session.Stage == "recoveryRequired",
                      "Positive backend exit0 overrode cancellation and closed its App.");
            });

            // Each blocking state registers a separate test.
            foreach (string blockingState in new[] { "unknown", "pending", "background", "active" }) {
                test("Desktop member group blocks " + blockingState + " account helper before any backend EOF", delegate() {
                    var safe = new Member(); var busy = new Member();
                    if (blockingState == "unknown") busy.Known = false;
                    else if (blockingState == "pending") busy.Pending = 1;
                    else if (blockingState == "background") busy.Background = 1;
                    else busy.Turns = 1;
                    // The idle member comes first, so the test proves the check covers every
                    // member before any EOF. Neither member may be committed or closed.
                    var harness = new Harness(new[] { safe, busy });
                    Check(!harness.Close() && safe.CommitCalls == 0 && busy.CommitCalls == 0
                          && harness.Shutdowns == 0 && !safe.Gone && !busy.Gone,
                          "The first idle connection concealed unsafe work in another owned backend.");
                });
            }

            test("Desktop continuation group requires a unique positive frontend chat owner", delegate() {
                var first = new Member(); var second = new Member();
                var group = new[] { first, second };
                // When no member claims the chat the result is null, not a guessed first or last
                // member. One claimant is returned by reference, and two claimants throw.
                Check(DesktopRuntimeHost.UniqueContinuationOwner(group,
                          delegate(Member member) { return false; }) == null,
                      "A first or last backend was guessed to own the chat.");
                Check(ReferenceEquals(DesktopRuntimeHost.UniqueContinuationOwner(group,
                          delegate(Member member) { return ReferenceEquals(member, first); }), first),
                      "A unique positive chat owner was not selected.");
                Check(Rejected(delegate() {
                    DesktopRuntimeHost.UniqueContinuationOwner(group,
                        delegate(Member member) { return true; });
                }), "Two chat-bearing members were silently disambiguated.");
            });

            test("Desktop group live connection bound and frozen admission preserve existing members", delegate() {
                var harness = new Harness(new Member[0]);
                var members = new List<Member>();
                // Sixteen members fill the group. The seventeenth is refused, and the member count
                // stays at 16.
                for (int index = 0; index < 16; index++) {
                    var member = new Member();
                    Check(harness.Session.Admit(member), "A bounded owned group member was rejected.");
                    members.Add(member);
                }
                Check(!harness.Session.Admit(new Member())
                      && harness.Session.Members.Count == 16,
                      "An unbounded family of backends was admitted.");
                // Once a member is positively gone its slot is reused. The seventeenth successful
                // admission brings the generation to 17.
                members[0].Gone = true;
                Check(harness.Session.Admit(new Member()) && harness.Session.Generation == 17,
                      "A positive retired member did not release a bounded slot.");
                // A frozen group refuses new members even when a slot is free.
                harness.Session.Frozen = true;
                Check(!harness.Session.Admit(new Member()), "Frozen group admission accepted a late connection.");
            });

            test("Desktop Local Work uses only its verified independent CLI and preserves the explicit block policy", delegate() {
                string verified = Path.Combine(Path.GetTempPath(), "fixture-verified-codex.exe");
                var start = new ProcessStartInfo();
                // With the variable removed, the helper writes the verified CLI path.
                start.EnvironmentVariables.Remove("CODEX_TPP_LOCAL_EXECUTOR_CLI_PATH");
                DesktopRuntimeHost.ConfigureIndependentLocalWorkCli(start, verified, false);
                Check(start.EnvironmentVariables["CODEX_TPP_LOCAL_EXECUTOR_CLI_PATH"] == verified,
                      "Local Work inherited the App JSON-RPC relay.");
                // A user value that names the same file with forward slashes counts as a match and
                // is left exactly as written.
                string alternateSpelling = verified.Replace('\\', '/');
                start.EnvironmentVariables["CODEX_TPP_LOCAL_EXECUTOR_CLI_PATH"] = alternateSpelling;
                DesktopRuntimeHost.ConfigureIndependentLocalWorkCli(start, verified, false);
                Check(start.EnvironmentVariables["CODEX_TPP_LOCAL_EXECUTOR_CLI_PATH"] == alternateSpelling,
                      "A matching explicit user override was rewritten.");
                // A value naming a different executable must make the helper throw and must stay
                // unchanged.
                string foreign = Path.Combine(Path.GetTempPath(), "fixture-external-runtime.exe");
                start.EnvironmentVariables["CODEX_TPP_LOCAL_EXECUTOR_CLI_PATH"] = foreign;
                Check(Rejected(delegate() {
                    DesktopRuntimeHost.ConfigureIndependentLocalWorkCli(start, verified, false);
                }) && start.EnvironmentVariables["CODEX_TPP_LOCAL_EXECUTOR_CLI_PATH"] == foreign,
                      "An unsupported external runtime was overwritten or represented as controlled.");
                // With the block-policy flag set, the same foreign value is left untouched and no
                // exception is raised.
                DesktopRuntimeHost.ConfigureIndependentLocalWorkCli(start, verified, true);
                Check(start.EnvironmentVariables["CODEX_TPP_LOCAL_EXECUTOR_CLI_PATH"] == foreign,
                      "The helper changed the dedicated block policy's refusal path.");
            });
        }
    }
}
