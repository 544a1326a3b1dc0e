/*
 * Registers regression checks for RuntimeCoordinator's shutdown and interruption gates and for its
 * switch diagnostics. Each test builds a RuntimeInspection with managed runtimes and unmanaged
 * process blockers, plus DesktopSessionState values, then asserts which combinations the gates
 * accept. Single fields are mutated and restored between assertions, so the order of steps inside
 * each test matters. Any rejected expectation raises an exception through Check.
 */
using System;

namespace CodexAccountSwitcher {
    public static class RuntimeCoordinatorTests {
        /// <summary>
        /// Throws when an expectation fails, so the runner passed to Register sees the failure as
        /// an exception from the test body.
        /// </summary>
        static void Check(bool condition) {
            if (!condition) throw new Exception("The runtime coordination gate accepted an unsafe shutdown.");
        }

        /// <summary>
        /// The callback receives a test name and its body; every test here is registered in one
        /// pass.
        /// </summary>
        public static void Register(Action<string, Action> test) {
            test("Desktop continuation may interrupt only its exact captured session while every other runtime is safe", delegate {
                var checkpoint = new DesktopContinuationCheckpoint { SessionId = "fixture-session", Generation = 2 };
                var session = new DesktopSessionState { SessionId = checkpoint.SessionId, Generation = checkpoint.Generation, State = "running", Known = true, ControlEnabled = true, TransportReady = true, ActiveTurns = 1 };
                var inspection = new RuntimeInspection();
                // With no blockers and a session matching the checkpoint's id and generation,
                // interruption is allowed even when the final flag is false.
                Check(RuntimeCoordinator.MayInterruptDesktopForContinuation(inspection, new[] { session }, checkpoint, false));

                inspection.Unmanaged.Add(new ProcessBlocker { Pid = 12, Kind = "VSCode" });
                // An unmanaged VS Code process blocks continuation even with the final flag set to
                // true.
                Check(!RuntimeCoordinator.MayInterruptDesktopForContinuation(inspection, new[] { session }, checkpoint, true));

                inspection.Unmanaged.Clear();
                session.PendingRequests = 1;
                Check(!RuntimeCoordinator.MayInterruptDesktopForContinuation(inspection, new[] { session }, checkpoint, true));
                session.PendingRequests = 0;
                // A checkpoint whose generation no longer matches the live session is rejected;
                // the generation is restored afterwards so the next case tests only the extra
                // session.
                checkpoint.Generation += 1;
                Check(!RuntimeCoordinator.MayInterruptDesktopForContinuation(inspection, new[] { session }, checkpoint, true));
                checkpoint.Generation -= 1;
                var other = new DesktopSessionState { SessionId = "another-session", Generation = 1, Known = true, ControlEnabled = true, TransportReady = true, State = "running", ActiveTurns = 1 };
                // A second running session that the checkpoint did not capture makes interruption
                // unsafe.
                Check(!RuntimeCoordinator.MayInterruptDesktopForContinuation(inspection, new[] { session, other }, checkpoint, true));
            });

            test("Switch diagnostics retain blocker causes without private accounts paths process IDs or arbitrary messages", delegate {
                const string marker = "private-fixture-marker";
                var inspection = new RuntimeInspection();
                // Every private field carries the same marker, and the process IDs are
                // distinctive, so a single Contains check detects any leak.
                inspection.Unmanaged.Add(new ProcessBlocker { Pid = 45678, Kind = "VSCode", Name = marker, Description = marker });
                inspection.Unmanaged.Add(new ProcessBlocker { Pid = 45679, Kind = marker, Name = marker });
                var session = new DesktopSessionState { SessionId = marker, Home = marker, Reason = marker, State = marker, Host = new DesktopProcessIdentity { Pid = 45678, ExecutablePath = marker } };
                string diagnostic = Json.Encode(RuntimeCoordinator.CreateSwitchDiagnostic(marker, inspection, new[] { session }));
                // The encoded diagnostic must drop markers, PIDs and the Home and SessionId field
                // names, yet keep the recognised VS Code kind and the generic labels Unknown and
                // other.
                Check(!diagnostic.Contains(marker) && !diagnostic.Contains("45678") && !diagnostic.Contains("45679")
                    && !diagnostic.Contains("Home") && !diagnostic.Contains("SessionId") && diagnostic.Contains("VSCode")
                    && diagnostic.Contains("Unknown") && diagnostic.Contains("other"));
                // A recognised reason code and a plain status argument are expected to pass
                // through, unlike arbitrary text.
                session.Reason = "desktopStatusTimeout";
                session.State = "unknown";
                diagnostic = Json.Encode(RuntimeCoordinator.CreateSwitchDiagnostic("waiting", inspection, new[] { session }));
                Check(diagnostic.Contains("desktopStatusTimeout") && diagnostic.Contains("waiting"));
                string description = session.Describe();
                // The description must contain the first literal and must not contain the second.
                Check(description.Contains("逾時") && !description.Contains("已停用"));
            });

            test("Coordinated manual switching waits for Desktop and VS Code to be idle together", delegate {
                var inspection = new RuntimeInspection();
                var desktop = new DesktopSessionState { Known = true, Idle = true, ControlEnabled = true };
                var vscode = new RuntimeState { Known = true, Idle = false, ControlEnabled = true, ActiveTurns = 1 };
                inspection.Managed.Add(vscode);
                // A busy VS Code runtime blocks shutdown unless the final argument grants
                // permission to interrupt it.
                Check(!RuntimeCoordinator.MayBeginShutdown(inspection, new[] { desktop }, false));
                Check(RuntimeCoordinator.MayBeginShutdown(inspection, new[] { desktop }, true));
                vscode.Idle = true; vscode.ActiveTurns = 0;
                Check(RuntimeCoordinator.MayBeginShutdown(inspection, new[] { desktop }, false));
            });

            test("VS Code interruption permission never permits a busy or uncertain Desktop shutdown", delegate {
                // Each mode changes exactly one Desktop field away from the idle baseline, so
                // every busy or uncertain condition is tested on its own.
                foreach (string mode in new[] { "active", "pending", "background", "unknown", "revoked" }) {
                    var desktop = new DesktopSessionState { Known = true, Idle = true, ControlEnabled = true };
                    if (mode == "active") { desktop.Idle = false; desktop.ActiveTurns = 1; }
                    if (mode == "pending") desktop.PendingRequests = 1;
                    if (mode == "background") desktop.BackgroundTerminals = 1;
                    if (mode == "unknown") desktop.Known = false;
                    if (mode == "revoked") desktop.ControlEnabled = false;
                    // Even with VS Code interruption allowed, every mode must refuse shutdown.
                    Check(!RuntimeCoordinator.MayBeginShutdown(new RuntimeInspection(), new[] { desktop }, true));
                }
            });

            test("Unmanaged or unknown IDE processes block closing even a known idle Desktop", delegate {
                var inspection = new RuntimeInspection();
                // An unmanaged blocker of kind Unknown stops shutdown even when the Desktop
                // session is known and idle.
                inspection.Unmanaged.Add(new ProcessBlocker { Pid = 1, Kind = "Unknown" });
                Check(!RuntimeCoordinator.MayBeginShutdown(inspection, new[] { new DesktopSessionState { Known = true, Idle = true, ControlEnabled = true } }, false));
                inspection.Unmanaged.Clear();
                inspection.Managed.Add(new RuntimeState { Known = false, Idle = false, ControlEnabled = true });
                // A managed runtime whose state is not known blocks shutdown even with no Desktop
                // sessions and interruption allowed.
                Check(!RuntimeCoordinator.MayBeginShutdown(inspection, new DesktopSessionState[0], true));
            });
        }
    }
}
