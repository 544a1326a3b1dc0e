/*
 * Runs self-tests for the desktop session client, its private configuration and launch files, the
 * runtime host's authorization checks and the first-enable waiter. Each Register method receives a
 * test callback that takes a name and a body. Every body builds its own temporary state, runs the
 * code under test and asserts through Check, which carries a failure message. Most bodies use
 * RecordFixture for a root, a configuration path, a session directory, a record and a client. They
 * pass DesktopSessionClient delegates that return scripted process lists and package targets, so
 * each test can count inspections and validations. The first-enable tests drive
 * DesktopFirstEnableWaiter.WaitAsync directly with counting inspectors and intervals of a few
 * milliseconds.
 */
using System;
using System.IO;

namespace CodexAccountSwitcher
{
    public static partial class DesktopSessionTests
    {
        /// <summary>
        /// Registers the BlockLocalWork tests. Saving or clearing the preference must never set
        /// Enabled or an authorization generation. Existing authorization and home must survive it,
        /// and malformed values must be rejected without rewriting the file. The runtime host's two
        /// authorization checks must treat a mismatch differently.
        /// </summary>
        private static void RegisterLocalWorkConfigurationTests(Action<string, Action> test)
        {
            test("Desktop local Work preference alone never authorizes control", delegate
            {
                // A GUID in "N" format (32 hex digits with no dashes) gives each run its own
                // directory directly under the temp folder. The cleanup guard in the finally block
                // relies on that placement.
                string root = Path.Combine(Path.GetTempPath(), "CodexAccountSwitcher-localwork-preference-" + Guid.NewGuid().ToString("N"));
                DesktopSessionFiles.CreatePrivate(root);
                DesktopSessionClient client;
                string configuration;
                DesktopIntegrationConfiguration value;
                try
                {
                    // The root is passed for both paths, and the inspector always reports no
                    // blocking processes. No configuration file exists yet, so the client starts
                    // from the missing-file case.
                    client = new DesktopSessionClient(root, root, delegate { return new System.Collections.Generic.List<ProcessBlocker>(); });
                    // Without a saved configuration, both the legacy Enabled flag and the new
                    // preference must read as false.
                    Check(!client.Enabled && !client.BlockLocalWork, "A missing preference changed legacy authorization.");
                    client.SetBlockLocalWork(true);
                    configuration = Path.Combine(root, "integrations", "desktop", "config.json");
                    value = DesktopSessionFiles.ReadConfiguration(configuration);
                    // Four conditions must hold together: the client reports the preference, the
                    // client and the file both stay disabled, and the file has no authorization
                    // generation. A preference written alone therefore carries no control.
                    Check(client.BlockLocalWork && !client.Enabled && !value.Enabled && string.IsNullOrEmpty(value.AuthorizationGeneration), "Saving a preference granted control.");
                    client.SetBlockLocalWork(false);
                    value = DesktopSessionFiles.ReadConfiguration(configuration);
                    // Turning the preference off again must leave the same two authorization
                    // fields unset in the file.
                    Check(!client.BlockLocalWork && !value.Enabled && string.IsNullOrEmpty(value.AuthorizationGeneration), "Clearing a preference granted control.");
                }
                finally
                {
                    // Both GetFullPath calls normalise the paths before comparing. TrimEnd removes
                    // the trailing separator that the temp path carries, so "C:\Temp\" and the
                    // parent "C:\Temp" compare equal.
                    string fullRoot = Path.GetFullPath(root);
                    string expected = Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\');
                    // The recursive delete is reached only if this check passes and
                    // EnsureNoReparsePoint returns. A failing guard throws first and leaves the
                    // directory in place.
                    Check(Path.GetDirectoryName(fullRoot).TrimEnd('\\') == expected, "Unexpected preference cleanup target.");
                    ManagedBridge.EnsureNoReparsePoint(root);
                    Directory.Delete(root, true);
                }
            });

            test("Desktop local Work preference preserves authorization and survives disabling", delegate
            {
                // The identity points at DesktopRuntimeHost.exe in the test's own base directory.
                // It is used both as the record's owner and as the only entry in the fixture's
                // identity list.
                DesktopProcessIdentity catalogIdentity = DeadCatalogIdentity(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DesktopRuntimeHost.exe"));
                using (RecordFixture f = new RecordFixture(catalogIdentity, new[] { catalogIdentity }))
                {
                    // The check below expects the fixture's configuration to be enabled already,
                    // with generation "private-fixture" and home equal to f.Root. Setting the
                    // preference must keep all three.
                    f.Client.SetBlockLocalWork(true);
                    DesktopIntegrationConfiguration value = DesktopSessionFiles.ReadConfiguration(f.Configuration);
                    Check(value.BlockLocalWork && value.Enabled && value.AuthorizationGeneration == "private-fixture" && value.Home == f.Root,
                          "A preference reset existing authorization or home.");
                    // GetAwaiter().GetResult() blocks on the task and rethrows its original
                    // exception rather than an AggregateException, so a failed disable surfaces
                    // directly.
                    f.Client.DisableAsync(System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                    value = DesktopSessionFiles.ReadConfiguration(f.Configuration);
                    // Disabling clears Enabled only. The explicit preference and the generation
                    // must both remain in the file.
                    Check(value.BlockLocalWork && !value.Enabled && value.AuthorizationGeneration == "private-fixture",
                          "Disabling erased the explicit preference or replaced its authorization.");
                }
            });

            test("Desktop local Work configuration accepts a legacy omission and rejects malformed booleans", delegate
            {
                DesktopProcessIdentity catalogIdentity = DeadCatalogIdentity(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DesktopRuntimeHost.exe"));
                using (RecordFixture f = new RecordFixture(catalogIdentity, new[] { catalogIdentity }))
                {
                    // The file is parsed into a raw dictionary so that individual keys can be
                    // removed or replaced with values the typed reader would never produce.
                    var value = ManagedBridge.Parse(DesktopSessionFiles.ReadPrivateText(f.Configuration));
                    // Removing the key reproduces a file written before the preference existed.
                    // Reading it must give false, and the client must stay enabled.
                    value.Remove("BlockLocalWork");
                    DesktopSessionFiles.Write(f.Configuration, value);
                    Check(!DesktopSessionFiles.ReadConfiguration(f.Configuration).BlockLocalWork && f.Client.Enabled,
                          "A legacy omission did not preserve the disabled-by-default option.");

                    // Every candidate is a non-boolean JSON value: null, the string "true", the
                    // integer 1, an empty array and an empty object. The string and the number
                    // would pass a loose truthiness test.
                    foreach (object invalid in new object[] { null, "true", 1, new object[0], new System.Collections.Generic.Dictionary<string, object>() })
                    {
                        value["BlockLocalWork"] = invalid;
                        DesktopSessionFiles.Write(f.Configuration, value);
                        // The snapshot is taken after the malformed value is written. The
                        // comparison below therefore proves that a rejected SetBlockLocalWork left
                        // the malformed file exactly as it was, with no reset to a default.
                        string previous = DesktopSessionFiles.ReadPrivateText(f.Configuration);
                        // Both the reader and the client's setter must reject each malformed
                        // value. A setter that only overwrote the key would hide the bad input.
                        Check(Rejected(delegate { DesktopSessionFiles.ReadConfiguration(f.Configuration); })
                            && Rejected(delegate { f.Client.SetBlockLocalWork(false); }),
                            "A malformed policy was silently accepted or reset.");
                        Check(previous == DesktopSessionFiles.ReadPrivateText(f.Configuration),
                            "A rejected preference changed private configuration.");
                    }
                }
            });

            test("Desktop local Work preference cannot rewrite another home's configuration", delegate
            {
                DesktopProcessIdentity catalogIdentity = DeadCatalogIdentity(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DesktopRuntimeHost.exe"));
                using (RecordFixture f = new RecordFixture(catalogIdentity, new[] { catalogIdentity }))
                {
                    var value = ManagedBridge.Parse(DesktopSessionFiles.ReadPrivateText(f.Configuration));
                    // The stored home now names a subfolder of the root instead of the root the
                    // client was built for.
                    value["Home"] = Path.Combine(f.Root, "other-home");
                    DesktopSessionFiles.Write(f.Configuration, value);
                    string before = DesktopSessionFiles.ReadPrivateText(f.Configuration);
                    // Setting the preference must be rejected for the mismatched home, and the raw
                    // text must match the captured copy, so nothing is written to the other home's
                    // binding.
                    Check(Rejected(delegate { f.Client.SetBlockLocalWork(true); }) && before == DesktopSessionFiles.ReadPrivateText(f.Configuration),
                          "A preference rebound a different home.");
                }
            });

            test("Desktop launch local Work policy is legacy compatible and type checked", delegate
            {
                DesktopProcessIdentity catalogIdentity = DeadCatalogIdentity(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DesktopRuntimeHost.exe"));
                using (RecordFixture f = new RecordFixture(catalogIdentity, new[] { catalogIdentity }))
                {
                    // launch.json lives in the fixture's session directory. This test writes it by
                    // hand, and the managed-open tests later require that it is never created.
                    string path = Path.Combine(f.Directory, "launch.json");
                    // A minimal launch specification with protocol version 1 and FirstEnable
                    // false, at first without any BlockLocalWork key.
                    var value = new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "ProtocolVersion", 1 },
                        { "FirstEnable", false }
                    };
                    DesktopSessionFiles.Write(path, value);
                    // A specification without the key must read as false, matching the
                    // configuration reader's handling of legacy files.
                    Check(!DesktopSessionFiles.ReadSpecification(path).BlockLocalWork, "A legacy launch unexpectedly opted out.");
                    value["BlockLocalWork"] = true;
                    DesktopSessionFiles.Write(path, value);
                    Check(DesktopSessionFiles.ReadSpecification(path).BlockLocalWork, "An explicit launch choice was lost.");

                    // The invalid set mirrors the configuration test, with "false" and 0 in place
                    // of "true" and 1, so falsy-looking non-booleans are covered too.
                    foreach (object invalid in new object[] { null, "false", 0, new object[0], new System.Collections.Generic.Dictionary<string, object>() })
                    {
                        value["BlockLocalWork"] = invalid;
                        DesktopSessionFiles.Write(path, value);
                        Check(Rejected(delegate { DesktopSessionFiles.ReadSpecification(path); }), "A malformed launch choice bypassed validation.");
                    }
                }
            });

            // ConfigurationAuthorizes and RuntimeControlAuthorized are traced through one
            // configuration and one specification that share a generation and a home.
            // ConfigurationAuthorizes also demands equal BlockLocalWork values.
            // RuntimeControlAuthorized ignores that flag but needs a matching generation and
            // Enabled.
            test("Desktop host authorization binds its launch policy to the current explicit choice", delegate
            {
                // The home is only compared as a string between the two objects, and nothing is
                // created at that path.
                string home = Path.Combine(Path.GetTempPath(), "private-policy-fixture");
                DesktopIntegrationConfiguration configuration = new DesktopIntegrationConfiguration
                {
                    ProtocolVersion = 1,
                    Enabled = true,
                    AuthorizationGeneration = "private-fixture",
                    Home = home
                };
                DesktopHostSpecification specification = new DesktopHostSpecification { AuthorizationGeneration = "private-fixture", Home = home };

                // Both sides leave BlockLocalWork at false here, as older configurations and
                // launches without the field do, so the pair matches.
                Check(DesktopRuntimeHost.ConfigurationAuthorizes(configuration, specification), "A matching legacy authorization was rejected.");
                configuration.BlockLocalWork = true;
                // The configuration now says true while the specification says false. The
                // bootstrap check fails, but runtime control of the already-running desktop must
                // continue.
                Check(!DesktopRuntimeHost.ConfigurationAuthorizes(configuration, specification), "A stale or tampered launch bypassed the requested block.");
                Check(DesktopRuntimeHost.RuntimeControlAuthorized(configuration, specification), "Changing a launch preference revoked control of an existing desktop.");
                specification.BlockLocalWork = true;
                // After the specification also says true, the values match and the bootstrap check
                // passes again.
                Check(DesktopRuntimeHost.ConfigurationAuthorizes(configuration, specification), "A matching explicit policy was rejected.");
                configuration.BlockLocalWork = false;
                // The reverse mismatch (configuration false, specification true) behaves the same
                // way: bootstrap refused, runtime control kept.
                Check(!DesktopRuntimeHost.ConfigurationAuthorizes(configuration, specification)
                    && DesktopRuntimeHost.RuntimeControlAuthorized(configuration, specification), "Disabling the block lost existing control or permitted a stale bootstrap.");
                configuration.AuthorizationGeneration = "replacement";
                // A different generation in the configuration must end runtime control, whatever
                // the preference values are.
                Check(!DesktopRuntimeHost.RuntimeControlAuthorized(configuration, specification), "A previous generation retained control after reauthorization.");
                configuration.AuthorizationGeneration = specification.AuthorizationGeneration;
                configuration.BlockLocalWork = true;
                configuration.Enabled = false;
                // The generation and the preference match again, but Enabled is false, and runtime
                // control must still be refused.
                Check(!DesktopRuntimeHost.RuntimeControlAuthorized(configuration, specification), "A matching policy reauthorized disabled control.");
                DesktopSessionState state = new DesktopSessionState { ControlEnabled = false, Reason = "localWorkPolicyChanged" };
                // The remaining checks look for fixed Chinese phrases in Describe's output. The
                // first covers the state left by a policy change, where control is off and the
                // reason is "localWorkPolicyChanged".
                Check(state.Describe().Contains("選項已變更") && state.Describe().Contains("正常 Quit"), "A policy change omitted its normal-restart explanation.");
                state.ControlEnabled = true;
                state.Known = state.Idle = true;
                // With control back on and the desktop known and idle, the description must show
                // the idle state together with the pending-restart wording, not just the policy
                // notice.
                Check(state.Describe().Contains("閒置") && state.Describe().Contains("下次重開"), "A pending preference hid the existing desktop state.");
                state.OwnerExitCleanup = true;
                state.State = "ownerExitCleanup";
                // The owner-exit cleanup state must produce its own wording, separate from the
                // running or idle texts.
                Check(state.Describe().Contains("視窗已退出"), "The stale backend was presented as a still-open App.");
            });
        }

        /// <summary>
        /// Builds a Desktop-kind blocker with the given PID, name and description. The waiter and
        /// client tests use it as a desktop app process that is still running.
        /// </summary>
        private static ProcessBlocker FirstEnableDesktop(int pid)
        {
            return new ProcessBlocker { Pid = pid, Kind = "Desktop", Name = "ChatGPT.exe", Description = "Fixture desktop App or background process" };
        }

        /// <summary>
        /// Registers the tests for OpenManagedAsync and LaunchIfEnabledAsync. Each one checks how
        /// many inspections and validations happened, which progress messages were reported, and
        /// that configuration, account data and session directories are left as they were.
        /// </summary>
        private static void RegisterManagedOpenTests(Action<string, Action> test)
        {
            test("Explicit managed open preserves a live owner during recovery", delegate
            {
                // The identity of the test process itself, so the record's owner is a process that
                // is certainly alive.
                DesktopProcessIdentity self = DesktopNative.Identity(System.Diagnostics.Process.GetCurrentProcess().Id);
                Check(self != null, "Fixture process identity unavailable.");
                using (RecordFixture f = new RecordFixture(self, new[] { self }))
                {
                    // The record claims the live test process as its app, but marks it as under
                    // owner-exit cleanup, with Known and Idle false.
                    f.Record.App = self;
                    f.Record.OwnerExitCleanup = true;
                    f.Record.State = "ownerExitCleanup";
                    f.Record.Known = f.Record.Idle = false;
                    f.Save();

                    int validations = 0;
                    // The inspector reports nothing, and the package validator counts its calls
                    // and returns an empty DesktopPackageTarget.
                    DesktopSessionClient client = new DesktopSessionClient(f.Root, f.Root,
                        delegate { return new System.Collections.Generic.List<ProcessBlocker>(); },
                        delegate(string executable)
                        {
                            validations++;
                            return new DesktopPackageTarget();
                        });
                    // The open must be rejected. The next check then requires exactly one
                    // validation, and DesktopNative.Same(self) must still hold for the test
                    // process.
                    Check(Rejected(delegate { client.OpenManagedAsync("synthetic-app").GetAwaiter().GetResult(); }),
                          "The fixture unexpectedly launched.");
                    Check(validations == 1 && DesktopNative.Same(self), "A live owner was treated as an orphan.");
                }
                // The identity was created outside the fixture, so its Lifetime, when present, is
                // disposed here after the fixture has closed.
                if (self.Lifetime != null) self.Lifetime.Dispose();
            });

            test("Explicit managed open retries backend recovery during its queued wait", delegate
            {
                DesktopProcessIdentity catalogIdentity = DeadCatalogIdentity(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DesktopRuntimeHost.exe"));
                using (RecordFixture f = new RecordFixture(catalogIdentity, new[] { catalogIdentity }))
                using (System.Threading.CancellationTokenSource cancellation = new System.Threading.CancellationTokenSource())
                {
                    // Control is requested before the configuration is captured, so the later
                    // comparison covers only what the open itself might write.
                    f.Client.SetControlRequested(true);
                    string configurationBefore = DesktopSessionFiles.ReadPrivateText(f.Configuration);
                    int attempts = 0;
                    var reports = new System.Collections.Generic.List<string>();
                    bool cancelled = false;
                    // The scripted inspector returns empty on call 1 and a stale backend (PID
                    // 48601) on call 2. On call 3 it cancels the token and returns a desktop app
                    // (PID 48602), and after that it returns empty. Because the cancel happens
                    // inside call 3, a correct client stops with exactly three calls.
                    DesktopSessionClient client = new DesktopSessionClient(f.Root, f.Root,
                        delegate
                        {
                            attempts++;
                            if (attempts == 2)
                            {
                                return new System.Collections.Generic.List<ProcessBlocker>
                                {
                                    new ProcessBlocker { Pid = 48601, Kind = "Desktop", Name = "ChatGPT.exe", Description = "Fixture stale desktop backend" }
                                };
                            }
                            if (attempts == 3)
                            {
                                cancellation.Cancel();
                                return new System.Collections.Generic.List<ProcessBlocker>
                                {
                                    new ProcessBlocker { Pid = 48602, Kind = "Desktop", Name = "ChatGPT.exe", Description = "Fixture stale desktop App" }
                                };
                            }
                            return new System.Collections.Generic.List<ProcessBlocker>();
                        },
                        delegate(string executable)
                        {
                            return new DesktopPackageTarget();
                        });
                    try
                    {
                        // The fourth argument is a callback that completes with true at once, so
                        // the open never waits on it. The reports callback collects every progress
                        // message for the checks below.
                        client.OpenManagedAsync("synthetic-app",
                                                delegate(string message) { reports.Add(message); },
                                                cancellation.Token,
                                                delegate(System.Threading.CancellationToken token) { return System.Threading.Tasks.Task.FromResult(true); }).GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException)
                    {
                        cancelled = true;
                    }
                    // Three things are required: the open was cancelled after exactly three
                    // inspections, some message named the second PID, and some message began with
                    // the fixed Chinese prefix. StartsWith uses ordinal comparison, so culture
                    // rules cannot affect the match.
                    Check(cancelled && attempts == 3
                          && System.Linq.Enumerable.Any(reports, delegate(string message) { return message.Contains("48602"); })
                          && System.Linq.Enumerable.Any(reports, delegate(string message) { return message.StartsWith("已要求結束舊 Codex 後端", StringComparison.Ordinal); }),
                          "The explicit queue did not retry cleanup or skipped confirmation after recovery.");
                    // Cancelling while queued must leave the configuration text exactly as it was
                    // captured after SetControlRequested.
                    Check(configurationBefore == DesktopSessionFiles.ReadPrivateText(f.Configuration), "A cancelled queued open rewrote authorization.");
                }
            });

            test("Explicit managed open preserves a saved off preference before inspecting or validating launch", delegate
            {
                DesktopProcessIdentity catalogIdentity = DeadCatalogIdentity(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DesktopRuntimeHost.exe"));
                using (RecordFixture f = new RecordFixture(catalogIdentity, new[] { catalogIdentity }))
                {
                    // The saved preference is off. An explicit open must respect it rather than
                    // switch control back on.
                    f.Client.SetControlRequested(false);
                    string configurationBefore = DesktopSessionFiles.ReadPrivateText(f.Configuration);
                    int inspections = 0, validations = 0;
                    DesktopSessionClient client = new DesktopSessionClient(f.Root, f.Root,
                        delegate
                        {
                            inspections++;
                            return new System.Collections.Generic.List<ProcessBlocker>();
                        },
                        delegate(string executable)
                        {
                            validations++;
                            return new DesktopPackageTarget();
                        });
                    Check(Rejected(delegate { client.OpenManagedAsync("synthetic-app").GetAwaiter().GetResult(); }),
                          "An explicit open silently re-enabled saved-off desktop control.");
                    // The open is refused before any side effect: no inspection, no validation,
                    // both client flags still false, the configuration unchanged and no
                    // launch.json written.
                    Check(!client.ControlRequested && !client.Enabled && inspections == 0 && validations == 0
                          && configurationBefore == DesktopSessionFiles.ReadPrivateText(f.Configuration)
                          && !File.Exists(Path.Combine(f.Directory, "launch.json")),
                          "A saved-off open probed, authorized, launched, or rewrote configuration.");
                }
            });

            test("Ordinary enabled launch still rejects an unmanaged desktop instead of changing to queued first enable", delegate
            {
                DesktopProcessIdentity catalogIdentity = DeadCatalogIdentity(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DesktopRuntimeHost.exe"));
                using (RecordFixture f = new RecordFixture(catalogIdentity, new[] { catalogIdentity }))
                {
                    f.Client.SetControlRequested(true);
                    string configurationBefore = DesktopSessionFiles.ReadPrivateText(f.Configuration);
                    int validations = 0, reports = 0;
                    // Every inspection reports an unmanaged desktop (PID 48601). Unlike
                    // OpenManagedAsync, this launch path must fail at once rather than queue and
                    // wait.
                    DesktopSessionClient client = new DesktopSessionClient(f.Root, f.Root, delegate
                    {
                        return new System.Collections.Generic.List<ProcessBlocker> { FirstEnableDesktop(48601) };
                    }, delegate(string executable)
                    {
                        validations++;
                        return new DesktopPackageTarget();
                    });
                    string rejection = null;
                    // Only UserError is caught. Any other exception propagates and fails the test,
                    // and a call that returns normally leaves rejection null.
                    try { client.LaunchIfEnabledAsync("synthetic-app", delegate(string message) { reports++; }, System.Threading.CancellationToken.None).GetAwaiter().GetResult(); }
                    catch (UserError error) { rejection = error.Message; }
                    // The error text must contain the fixed Chinese phrase. No validation may run,
                    // no progress message may be sent, and no configuration or launch file may
                    // change.
                    Check(rejection != null && rejection.Contains("未受控") && validations == 0 && reports == 0
                          && configurationBefore == DesktopSessionFiles.ReadPrivateText(f.Configuration)
                          && !File.Exists(Path.Combine(f.Directory, "launch.json")),
                          "The existing launch path stopped rejecting an unmanaged desktop or changed authority.");
                }
            });

            test("Explicit enabled managed open waits for ordinary desktop Quit and cancellation cannot create authority or a session", delegate
            {
                DesktopProcessIdentity catalogIdentity = DeadCatalogIdentity(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DesktopRuntimeHost.exe"));
                using (RecordFixture f = new RecordFixture(catalogIdentity, new[] { catalogIdentity }))
                using (System.Threading.CancellationTokenSource cancellation = new System.Threading.CancellationTokenSource())
                {
                    f.Client.SetControlRequested(true);
                    string configurationBefore = DesktopSessionFiles.ReadPrivateText(f.Configuration);
                    // auth.json in the root holds a marker string. The final check compares it to
                    // confirm that cancellation did not touch account data.
                    string authority = Path.Combine(f.Root, "auth.json");
                    File.WriteAllText(authority, "synthetic-auth-unchanged");
                    // Sessions live beside one another under the parent of the fixture's session
                    // directory. Counting its subdirectories before and after detects any session
                    // created by the open.
                    string root = Path.GetDirectoryName(f.Directory);
                    int sessionsBefore = Directory.GetDirectories(root).Length;
                    int inspections = 0, validations = 0;
                    var reports = new System.Collections.Generic.List<string>();
                    bool cancelled = false;
                    // The inspector always reports the same unmanaged desktop (PID 48602), so the
                    // open can never see the desktop exit. Both delegates count their calls.
                    DesktopSessionClient client = new DesktopSessionClient(f.Root, f.Root,
                        delegate
                        {
                            inspections++;
                            return new System.Collections.Generic.List<ProcessBlocker> { FirstEnableDesktop(48602) };
                        },
                        delegate(string executable)
                        {
                            validations++;
                            return new DesktopPackageTarget();
                        });
                    try
                    {
                        // A null fourth argument, unlike the earlier queued test, leaves the
                        // client on its default path.
                        client.OpenManagedAsync("synthetic-app",
                                                delegate(string message) { reports.Add(message); },
                                                cancellation.Token,
                                                null).GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException)
                    {
                        cancelled = true;
                    }
                    // The open must end in cancellation after at least two inspections and exactly
                    // one validation, and one message must mention both the PID and Quit.
                    Check(cancelled && inspections >= 2 && validations == 1
                          && System.Linq.Enumerable.Any(reports, delegate(string text) { return text.Contains("48602") && text.Contains("Quit"); }),
                          "The enabled explicit open did not reach the real cancellable first-enable wait.");
                    // After cancellation the configuration text, the stored generation, the
                    // auth.json marker and the session-directory count must all be unchanged, with
                    // no launch.json anywhere under the session root.
                    Check(configurationBefore == DesktopSessionFiles.ReadPrivateText(f.Configuration)
                          && DesktopSessionFiles.ReadConfiguration(f.Configuration).AuthorizationGeneration == "private-fixture"
                          && File.ReadAllText(authority) == "synthetic-auth-unchanged"
                          && Directory.GetDirectories(root).Length == sessionsBefore
                          && Directory.GetFiles(root, "launch.json", SearchOption.AllDirectories).Length == 0,
                          "A cancelled normal-Quit wait changed authorization, account data, or created a launch/session.");
                }
            });
        }

        /// <summary>
        /// Registers the tests for DesktopFirstEnableWaiter. WaitAsync takes an inspector, a report
        /// callback, a token and three TimeSpans. The tests treat the fifth argument as the quiet
        /// interval between fresh observations and the sixth as the overall deadline. Each test
        /// counts a launched variable only after WaitAsync returns, so a non-zero count stands for
        /// launch work that followed the wait.
        /// </summary>
        private static void RegisterFirstEnableTests(Action<string, Action> test)
        {
            test("Desktop first enable waits for the App and remaining CLI to exit before launch", delegate
            {
                int reads = 0, launched = 0;
                // Reads 1 and 2 see the desktop app and read 3 sees only a command-line process.
                // From read 4 on, nothing is running, so the first empty observation is read 4.
                Func<System.Threading.Tasks.Task<System.Collections.Generic.List<ProcessBlocker>>> inspector = delegate
                {
                    reads++;
                    var snapshot = new System.Collections.Generic.List<ProcessBlocker>();
                    if (reads <= 2) snapshot.Add(FirstEnableDesktop(48601));
                    if (reads == 3) snapshot.Add(new ProcessBlocker { Pid = 48602, Kind = "CLI", Name = "codex.exe", Description = "Fixture CLI" });
                    return System.Threading.Tasks.Task.FromResult(snapshot);
                };
                DesktopFirstEnableWaiter.WaitAsync(inspector, null, System.Threading.CancellationToken.None, TimeSpan.FromMilliseconds(1), TimeSpan.Zero, TimeSpan.FromSeconds(1)).GetAwaiter().GetResult();
                launched++;
                // At least five reads are needed: reads 4 and 5 are the two empty observations
                // that must both occur before WaitAsync returns.
                Check(reads >= 5 && launched == 1, "Launch occurred without two unchanged empty observations.");
            });

            test("Desktop first enable reports only actual blockers instead of inventing VS Code", delegate
            {
                // Message receives one desktop blocker and one command-line blocker, each with its
                // own description.
                string message = DesktopFirstEnableWaiter.Message(
                    new System.Collections.Generic.List<ProcessBlocker>
                    {
                        new ProcessBlocker { Kind = "Desktop", Name = "ChatGPT.exe", Description = "Codex/ChatGPT desktop process" },
                        new ProcessBlocker { Kind = "CLI", Name = "codex.exe", Description = "Codex command line" }
                    });
                // The text must include both descriptions passed in and must not mention any
                // process class that was absent from the list.
                Check(message.Contains("Codex/ChatGPT") && message.Contains("Codex command line")
                      && !message.Contains("VS Code") && !message.Contains("MCP"),
                      "First-enable guidance reports an unobserved process class.");
            });

            test("Desktop first enable restarts its quiet check if a process reappears", delegate
            {
                int reads = 0, launched = 0;
                // The inspector reports a process only on read 2, and every call increases the read count.
                Func<System.Threading.Tasks.Task<System.Collections.Generic.List<ProcessBlocker>>> inspector = delegate
                {
                    reads++;
                    return System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<ProcessBlocker>(reads == 2 ? new[] { FirstEnableDesktop(48301) } : new ProcessBlocker[0]));
                };
                // The quiet interval is 3 ms and the deadline one second, so the waiter has ample
                // time to finish.
                DesktopFirstEnableWaiter.WaitAsync(inspector, null, System.Threading.CancellationToken.None, TimeSpan.FromMilliseconds(1), TimeSpan.FromMilliseconds(3), TimeSpan.FromSeconds(1)).GetAwaiter().GetResult();
                launched++;
                // The check requires at least four reads before WaitAsync may return.
                Check(reads >= 4 && launched == 1, "A transient empty snapshot bypassed the second fresh check.");
            });

            test("Desktop first enable cancellation while blocked never reaches launch", delegate
            {
                int reads = 0, launched = 0;
                bool cancelled = false;
                using (System.Threading.CancellationTokenSource cancellation = new System.Threading.CancellationTokenSource())
                {
                    // Every inspection reports the desktop app as still running, so the waiter can
                    // never reach an empty observation.
                    Func<System.Threading.Tasks.Task<System.Collections.Generic.List<ProcessBlocker>>> inspector = delegate
                    {
                        reads++;
                        return System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<ProcessBlocker> { FirstEnableDesktop(48601) });
                    };
                    try
                    {
                        // The report callback cancels the token, so cancellation arrives from
                        // inside the waiter's own reporting of the blocker.
                        DesktopFirstEnableWaiter.WaitAsync(inspector,
                                                           delegate { cancellation.Cancel(); },
                                                           cancellation.Token,
                                                           TimeSpan.FromMilliseconds(1),
                                                           TimeSpan.FromMilliseconds(2),
                                                           TimeSpan.FromSeconds(1)).GetAwaiter().GetResult();
                        // Reaching this line would mean the wait returned normally while blocked.
                        // The check requires it to stay at zero.
                        launched++;
                    }
                    catch (OperationCanceledException)
                    {
                        cancelled = true;
                    }
                }
                Check(cancelled && reads > 0 && launched == 0, "Cancelled pending enable returned permission to launch.");
            });

            test("Desktop first enable quiet interval remains cancellable", delegate
            {
                int reads = 0, launched = 0;
                bool cancelled = false;
                using (System.Threading.CancellationTokenSource cancellation = new System.Threading.CancellationTokenSource())
                {
                    // Each inspection schedules cancellation 5 ms ahead and reports nothing, so
                    // the token fires during the 80 ms quiet interval that follows the first read.
                    Func<System.Threading.Tasks.Task<System.Collections.Generic.List<ProcessBlocker>>> inspector = delegate
                    {
                        reads++;
                        cancellation.CancelAfter(5);
                        return System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<ProcessBlocker>());
                    };
                    try
                    {
                        DesktopFirstEnableWaiter.WaitAsync(inspector,
                                                           null,
                                                           cancellation.Token,
                                                           TimeSpan.FromMilliseconds(1),
                                                           TimeSpan.FromMilliseconds(80),
                                                           TimeSpan.FromSeconds(1)).GetAwaiter().GetResult();
                        launched++;
                    }
                    catch (OperationCanceledException)
                    {
                        cancelled = true;
                    }
                }
                // Exactly one read is allowed. Cancellation inside the quiet interval must stop
                // the waiter before the second fresh observation.
                Check(cancelled && reads == 1 && launched == 0, "Cancellation during the quiet period reached a second check or launch.");
            });

            test("Desktop first enable timeout preserves the unopened state", delegate
            {
                int reads = 0, launched = 0;
                Func<System.Threading.Tasks.Task<System.Collections.Generic.List<ProcessBlocker>>> inspector = delegate
                {
                    reads++;
                    return System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<ProcessBlocker> { FirstEnableDesktop(48601) });
                };
                // With 2 ms intervals, a 3 ms deadline and a desktop that never exits, WaitAsync
                // must fail rather than keep waiting or return.
                Check(Rejected(delegate
                {
                    DesktopFirstEnableWaiter.WaitAsync(inspector, null, System.Threading.CancellationToken.None, TimeSpan.FromMilliseconds(2), TimeSpan.FromMilliseconds(2), TimeSpan.FromMilliseconds(3)).GetAwaiter().GetResult();
                    launched++;
                }), "A permanently running App did not time out.");
                // The failure must occur after at least one inspection and before any launch work.
                Check(reads > 0 && launched == 0, "Timeout allowed configuration/launch work to follow the waiter.");
            });

            test("Desktop first enable cannot launch when an empty inspection arrives after its deadline", delegate
            {
                int reads = 0, launched = 0;
                // Thread.Sleep blocks inside the delegate before an already-completed task is
                // returned, so each inspection takes at least 5 ms of real time.
                Func<System.Threading.Tasks.Task<System.Collections.Generic.List<ProcessBlocker>>> inspector = delegate
                {
                    reads++;
                    System.Threading.Thread.Sleep(5);
                    return System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<ProcessBlocker>());
                };
                Check(Rejected(delegate
                {
                    // Both intervals are zero and the deadline is 2 ms. The first inspection alone
                    // already runs past the deadline: its empty result arrives at about 5 ms
                    // against a 2 ms limit, so it must not count toward readiness.
                    DesktopFirstEnableWaiter.WaitAsync(inspector, null, System.Threading.CancellationToken.None, TimeSpan.Zero, TimeSpan.Zero, TimeSpan.FromMilliseconds(2)).GetAwaiter().GetResult();
                    launched++;
                }), "A late empty snapshot bypassed the overall enable deadline.");
                Check(reads > 0 && launched == 0, "Readiness after timeout still permitted launch.");
            });

            test("Desktop first enable unknown inspection is never treated as an empty snapshot", delegate
            {
                int reads = 0, launched = 0;
                // The inspector throws from inside the delegate instead of returning a faulted
                // task, to model a process catalog that cannot be read.
                Func<System.Threading.Tasks.Task<System.Collections.Generic.List<ProcessBlocker>>> inspector = delegate
                {
                    reads++;
                    throw new DesktopProcessInspectionException("synthetic process catalog failure");
                };
                // A failed inspection must end the wait with an error rather than be taken as an
                // empty snapshot.
                Check(Rejected(delegate
                {
                    DesktopFirstEnableWaiter.WaitAsync(inspector, null, System.Threading.CancellationToken.None, TimeSpan.FromMilliseconds(1), TimeSpan.Zero, TimeSpan.FromSeconds(1)).GetAwaiter().GetResult();
                    launched++;
                }), "Failed process inspection became permission to launch.");
                Check(reads > 0 && launched == 0, "Unknown inspection continued into configuration/launch work.");
            });

            test("Desktop first enable initially empty still requires two fresh observations", delegate
            {
                int reads = 0, launched = 0;
                // The inspector is empty from the very first read, so the only thing delaying
                // WaitAsync is the quiet interval.
                Func<System.Threading.Tasks.Task<System.Collections.Generic.List<ProcessBlocker>>> inspector = delegate
                {
                    reads++;
                    return System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<ProcessBlocker>());
                };
                // The stopwatch starts before WaitAsync, so its reading covers the whole wait
                // including the 20 ms quiet interval.
                System.Diagnostics.Stopwatch stable = System.Diagnostics.Stopwatch.StartNew();
                DesktopFirstEnableWaiter.WaitAsync(inspector, null, System.Threading.CancellationToken.None, TimeSpan.FromMilliseconds(1), TimeSpan.FromMilliseconds(20), TimeSpan.FromSeconds(1)).GetAwaiter().GetResult();
                launched++;
                // Exactly two reads are required, no more and no fewer. The check accepts an
                // elapsed time of 10 ms or more, half of the 20 ms quiet interval.
                Check(reads == 2 && launched == 1 && stable.ElapsedMilliseconds >= 10, "Initial emptiness bypassed a real quiet interval and fresh inspection.");
            });
        }

        /// <summary>
        /// Builds a running, known, idle session state with control enabled and returns it in raw
        /// dictionary form. A fresh GUID names both the session and its pipe. One process identity
        /// serves as host, app and the only owned actor.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, object> RawState()
        {
            string session = Guid.NewGuid().ToString("N");
            DesktopProcessIdentity process = new DesktopProcessIdentity
            {
                Pid = 100,
                ParentPid = 1,
                SessionId = 1,
                StartedUtc = "2026-01-01T00:00:00.0000000Z",
                ExecutablePath = Path.Combine(Path.GetTempPath(), "private-fixture", "host.exe")
            };
            // Encoding the typed state and parsing it back gives the same key-value shape the
            // configuration tests edit, so callers can remove or corrupt individual fields.
            return ManagedBridge.Parse(ManagedBridge.Encode(new DesktopSessionState
            {
                SessionId = session,
                Generation = 1,
                Host = process,
                App = process,
                Home = Path.GetTempPath(),
                PipeName = "CodexAccountSwitcher.desktop." + session,
                OwnedActors = new System.Collections.Generic.List<DesktopProcessIdentity> { process },
                State = "running",
                Known = true,
                Idle = true,
                ControlEnabled = true
            }));
        }

        /// <summary>
        /// Builds a process identity with PID int.MaxValue, parent 0 and the current process's
        /// session id. Only the executable path varies between callers, and every RecordFixture
        /// above is built from such an identity.
        /// </summary>
        private static DesktopProcessIdentity DeadCatalogIdentity(string executable)
        {
            return new DesktopProcessIdentity
            {
                Pid = int.MaxValue,
                ParentPid = 0,
                SessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId,
                StartedUtc = "2026-01-01T00:00:00.0000000Z",
                ExecutablePath = executable
            };
        }
    }
}
