/*
 * Checks the desktop auto-start rules by running fixed scenarios against DesktopAutoStart and
 * failing loudly when an outcome differs. Register hands each scenario to a runner as a name and a
 * body. Each body builds synthetic process identities, session records and process blockers, then
 * calls one decision method and compares its answer with the expected one. Scenarios cover waiting
 * for other instances and tools, refusing a second launch, recovering only verified leftover
 * backends, and quitting an older idle install only after fresh, matching records. Every scenario
 * assumes that missing, malformed or failing input must block the launch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;

namespace CodexAccountSwitcher {
    /// <summary>
    /// Holds only stateless helpers and scenario bodies, so scenarios share nothing except the
    /// objects each one builds and changes itself.
    /// </summary>
    public static class DesktopAutoStartTests {
        /// <summary>
        /// Turns a failed expectation into an exception carrying the scenario's message, so the
        /// runner passed to Register sees a thrown failure rather than a return value.
        /// </summary>
        private static void Check(bool value, string message) {
            if (!value) throw new Exception(message);
        }

        /// <summary>
        /// Builds an identity whose StartedUtc text is derived from the pid, so two actors with
        /// different pids never share a start stamp; ExecutablePath is the same for all of them.
        /// </summary>
        private static DesktopProcessIdentity Actor(int pid) {
            return new DesktopProcessIdentity {
                Pid = pid,
                StartedUtc = "synthetic-start-" + pid,
                ExecutablePath = "fixture-actor"
            };
        }

        /// <summary>
        /// Builds a fully healthy, connected, idle session that owns exactly its host and app;
        /// scenarios then clear or change single fields to make one condition fail.
        /// </summary>
        private static DesktopSessionState Session(
            DesktopProcessIdentity host, DesktopProcessIdentity app
        ) {
            return new DesktopSessionState {
                Host = host,
                App = app,
                State = "running",
                Known = true,
                Idle = true,
                ControlEnabled = true,
                TransportReady = true,
                OwnedActors = new List<DesktopProcessIdentity>(new[] { host, app })
            };
        }

        /// <summary>
        /// Builds a process blocker with only pid and kind; CreationTime stays unset unless a
        /// scenario assigns it.
        /// </summary>
        private static ProcessBlocker Process(int pid, string kind) {
            return new ProcessBlocker { Pid = pid, Kind = kind, Name = "synthetic-candidate" };
        }

        /// <summary>
        /// The test callback receives a scenario name and a body; the body signals failure only by
        /// throwing from Check.
        /// </summary>
        public static void Register(Action<string, Action> test) {
            // An app found with no managed session is accepted only if its pid, Windows session,
            // start time, parent link and window all check out, and every other blocker is one of
            // its verified descendants.
            test("Unmanaged startup selects only one verified app and related desktop descendants", delegate {
                var appPath = Path.GetFullPath("fixture\\ChatGPT.exe");
                const string born = "2026-01-01T00:00:00.0000000Z";
                var app = new DesktopProcessIdentity {
                    Pid = 110, SessionId = 1, ExecutablePath = appPath, StartedUtc = born
                };
                var helper = new DesktopProcessIdentity {
                    Pid = 111, ParentPid = 110, SessionId = 1,
                    ExecutablePath = Path.GetFullPath("fixture\\codex.exe"),
                    StartedUtc = born, ParentIdentity = app
                };
                // Gives every blocker the same creation instant as the identities, written in the
                // DMTF date-time text that System.Management uses, so pid and start time agree
                // until a step changes them.
                Func<int, ProcessBlocker> blocker = pid => new ProcessBlocker {
                    Pid = pid, Kind = "Desktop",
                    CreationTime = ManagementDateTimeConverter.ToDmtfDateTime(
                        DateTime.Parse(born).ToUniversalTime())
                };
                // Fixes the app path and Windows session 1, makes the identity probe always
                // succeed and lets only pid 110 report a window, so each call below varies just
                // the sessions, blockers and actors.
                var select = new Func<IList<DesktopSessionState>, IList<ProcessBlocker>, IList<DesktopProcessIdentity>, DesktopProcessIdentity>(
                    (states, blockers, actors) => DesktopAutoStart.FindUnmanagedApp(
                        states, blockers, actors, appPath, 1, actor => true,
                        actor => actor.Pid == 110));
                // An empty session list means no managed instance is recorded, the only case where
                // an unmanaged app may be picked.
                var none = new DesktopSessionState[0];
                var blockers = new[] { blocker(110), blocker(111) };
                // Baseline: the app plus its child helper, both with matching creation times, must
                // return the app object itself.
                Check(select(none, blockers, new[] { app, helper }) == app,
                    "Verified child prevented App selection.");
                // DMTF offsets are minutes from UTC: 18:30 at -330 and 08:45 at +525 both fall on
                // midnight UTC, the same instant as born, so selection must still succeed.
                blockers[0].CreationTime = "20251231183000.000000-330";
                blockers[1].CreationTime = "20260101084500.000000+525";
                Check(select(none, blockers, new[] { app, helper }) == app,
                    "Different WMI offsets changed the same UTC identity.");
                // At -360 the same clock time falls at 00:30 UTC, thirty minutes off, so the start
                // time no longer matches and selection must fail.
                blockers[0].CreationTime = "20251231183000.000000-360";
                Check(select(none, blockers, new[] { app, helper }) == null,
                    "A different UTC creation time was accepted.");
                // Restore matching blockers so the next step changes only the helper's parent
                // link.
                blockers[0] = blocker(110);
                blockers[1] = blocker(111);
                // With neither a parent identity nor the app's pid as parent, the helper is an
                // unrelated desktop process and must block selection.
                helper.ParentIdentity = null;
                helper.ParentPid = 999;
                Check(select(none, blockers, new[] { app, helper }) == null,
                    "Unrelated desktop blocker was accepted.");
                helper.ParentPid = 110;
                helper.ParentIdentity = app;
                // Restores the parent link but gives the helper a start time that differs from its
                // blocker's creation time.
                helper.StartedUtc = "2025-01-01T00:00:00Z";
                Check(select(none, blockers, new[] { app, helper }) == null,
                    "Mismatched creation time was accepted.");
                helper.StartedUtc = born;
                // A CLI-kind blocker counts as an independent tool even with a valid parent, so no
                // app may be chosen.
                blockers[1].Kind = "CLI";
                Check(select(none, blockers, new[] { app, helper }) == null,
                    "CLI blocker was accepted.");
                blockers[1].Kind = "Desktop";
                // Any retained session record, even for other pids, rules out the unmanaged path.
                Check(select(new[] { Session(Actor(112), Actor(113)) }, blockers,
                    new[] { app, helper }) == null,
                    "A live retained session was ignored.");
                // The helper blocker has no matching identity in the actor list, so it cannot be
                // verified and must block.
                Check(select(none, blockers, new[] { app }) == null,
                    "Missing identity was accepted.");
                // Two blockers with the same pid make the inventory ambiguous and must block.
                Check(select(none, new[] { blocker(110), blocker(110) }, new[] { app }) == null,
                    "Duplicate blocker was accepted.");
                // Session id 2 differs from the app's SessionId of 1, so an app in another Windows
                // session must be refused even though both probes pass.
                Check(DesktopAutoStart.FindUnmanagedApp(none, new[] { blocker(110) }, new[] { app },
                    appPath, 2, actor => true, actor => true) == null,
                    "Another Windows session was accepted.");
                // Here the window probe returns false, so a windowless app is refused.
                Check(DesktopAutoStart.FindUnmanagedApp(none, new[] { blocker(110) }, new[] { app },
                    appPath, 1, actor => true, actor => false) == null,
                    "An App without a window was accepted.");
                // An identity probe that throws must count as a refusal, not be thrown out to the
                // caller.
                Check(DesktopAutoStart.FindUnmanagedApp(none, new[] { blocker(110) }, new[] { app },
                    appPath, 1, actor => { throw new Exception(); }, actor => true) == null,
                    "Failed identity probe was accepted.");
            });

            // Recovery needs one backend whose path and creation time match the target CLI, with
            // no other blocker, plus an owning app confirmed closed.
            test("Desktop startup recovery requires the sole original backend and a confirmed closed owner", delegate {
                var target = new DesktopPackageTarget {
                    AppExecutable = Path.GetFullPath("fixture\\ChatGPT.exe"),
                    CliExecutable = Path.GetFullPath("fixture\\codex.exe")
                };
                // The backend's parent pid points at the app, and its StartedUtc is one second
                // later, matching the blocker's creation time below.
                var app = new DesktopProcessIdentity {
                    Pid = 310, StartedUtc = "2026-01-01T00:00:00Z",
                    ExecutablePath = target.AppExecutable
                };
                var backend = new DesktopProcessIdentity {
                    Pid = 311, ParentPid = app.Pid,
                    StartedUtc = "2026-01-01T00:00:01Z",
                    ExecutablePath = target.CliExecutable
                };
                var blocker = Process(backend.Pid, "Desktop");
                blocker.CreationTime = "20260101000001.000000+000";
                var blockers = new[] { blocker };
                // FindSoleBackend must return the backend, and BelongsToClosedApp must agree when
                // the gone-probe confirms the app exited.
                Check(DesktopAutoStart.FindSoleBackend(blockers, new[] { backend }, target, null) == backend &&
                    DesktopAutoStart.BelongsToClosedApp(
                        backend, app, new[] { backend }, actor => actor == app),
                    "The original closed App's backend was not recovered.");
                // The probe returning false means the owner is still open or unconfirmed; an empty
                // actor list means the backend was never seen, so both must refuse.
                Check(!DesktopAutoStart.BelongsToClosedApp(
                    backend, app, new[] { backend }, actor => false) &&
                    !DesktopAutoStart.BelongsToClosedApp(
                    backend, app, new DesktopProcessIdentity[0], actor => true),
                    "An open or unobserved owner authorized recovery.");
                // Refused when the app itself is among the live actors (a new window), or when any
                // other blocker such as another tool kind is present.
                Check(DesktopAutoStart.FindSoleBackend(
                    blockers, new[] { app, backend }, target, null) == null &&
                    DesktopAutoStart.FindSoleBackend(
                    new[] { blocker, Process(313, "VSCode") },
                    new[] { backend }, target, null) == null,
                    "A new window or unrelated blocker allowed recovery.");
                // Shifting the creation time by one second makes the same pid a different process,
                // which must not be recovered.
                blocker.CreationTime = "20260101000002.000000+000";
                Check(DesktopAutoStart.FindSoleBackend(blockers, new[] { backend }, target, null) == null,
                    "A reused PID allowed recovery.");
            });

            // A retired host from an older release may still run, and its backend may be cleaned
            // up only under a recorded retirement, a verified parent link and a confirmed closed
            // app.
            test("Queued desktop recovery identifies one old backend under a still-live retiring host", delegate {
                var target = new DesktopPackageTarget {
                    AppExecutable = Path.GetFullPath("fixture\\ChatGPT.exe"),
                    CliExecutable = Path.GetFullPath("fixture\\codex.exe")
                };
                var host = new DesktopProcessIdentity {
                    Pid = 620, StartedUtc = "2026-01-01T00:00:00Z",
                    ExecutablePath = Path.GetFullPath(
                        "fixture\\previous-release\\DesktopRuntimeHost.exe")
                };
                var backend = new DesktopProcessIdentity {
                    Pid = 621, ParentPid = host.Pid, ParentIdentity = host,
                    StartedUtc = "2026-01-01T00:00:01Z", ExecutablePath = target.CliExecutable
                };
                var app = new DesktopProcessIdentity {
                    Pid = 622, StartedUtc = "2026-01-01T00:00:02Z",
                    ExecutablePath = target.AppExecutable
                };
                // The session says the previous install is still running and records retirement;
                // it owns host and backend but not the app.
                var state = new DesktopSessionState {
                    Host = host, App = app, State = "unknown",
                    RetirementRecorded = true,
                    Reason = "previousInstallationStillRunning",
                    OwnedActors = new List<DesktopProcessIdentity>(new[] { host, backend })
                };
                var backendBlocker = Process(backend.Pid, "Desktop");
                backendBlocker.CreationTime = "20260101000001.000000+000";
                // The host shows up as an Integration blocker, so recovery must tolerate its own
                // host while targeting the backend.
                var blockers = new[] { Process(host.Pid, "Integration"), backendBlocker };
                // Liveness probe reports everything but the app alive; the gone-probe differs per
                // call to test whether the app's exit is confirmed.
                Func<IList<DesktopProcessIdentity>, Func<DesktopProcessIdentity, bool>, DesktopProcessIdentity> select =
                    (actors, gone) => DesktopAutoStart.FindStartupRecoveryBackend(
                        blockers, actors, target, state, null, null,
                        actor => actor != app, gone);
                // With app absent and confirmed gone, only the backend, never the host, is
                // selected.
                Check(select(new[] { host, backend }, actor => actor == app) == backend,
                    "Legacy recovery did not select only the original backend.");
                // Refused if the app is among live actors, or if its exit cannot be confirmed.
                Check(select(new[] { host, backend, app }, actor => true) == null &&
                    select(new[] { host, backend }, actor => false) == null,
                    "A live or unconfirmed App allowed cleanup.");
                // A matching parent pid alone is not enough; without the verified parent identity
                // the backend is refused.
                backend.ParentIdentity = null;
                Check(select(new[] { host, backend }, actor => actor == app) == null,
                    "A PID without its verified parent allowed cleanup.");
                backend.ParentIdentity = host;
                // Without a recorded retirement the host's stage is unknown, so cleanup is
                // refused.
                state.RetirementRecorded = false;
                Check(select(new[] { host, backend }, actor => actor == app) == null,
                    "An unknown host stage allowed cleanup.");
            });

            // The probe throws, so reaching it would fail the scenario; a disabled preference must
            // return Disabled before any probing.
            test("Desktop startup keeps an explicit off preference without probing or launching", delegate {
                Check(DesktopAutoStart.Decide(false, null, null, actor => {
                    throw new Exception("Must not probe disabled startup.");
                }) == DesktopAutoStartDecision.Disabled,
                    "An explicit off preference attempted startup.");
            });

            // Any single unmanaged blocker, whatever its kind, must hold startup at
            // WaitingForExit.
            test("Desktop startup waits for every unrelated Codex candidate including VS Code and CLI", delegate {
                foreach (string kind in new[] {
                    "Desktop", "VSCode",
                    "OtherIde", "CLI",
                    "Unknown", "Integration"
                }) {
                    Check(DesktopAutoStart.Decide(true, new DesktopSessionState[0],
                        new[] { Process(51001, kind) }, actor => false) ==
                        DesktopAutoStartDecision.WaitingForExit,
                        "Startup ignored an unrelated " + kind + " candidate.");
                }
            });

            // A healthy session whose host and app are the only blockers means the app is already
            // connected, idle or busy.
            test("Desktop startup recognizes a connected busy App without granting a second launch", delegate {
                var host = Actor(51011);
                var app = Actor(51012);
                var connected = Session(host, app);
                var blockers = new[] {
                    Process(host.Pid, "Integration"),
                    Process(app.Pid, "Desktop")
                };
                // Busy is shown by clearing Idle and setting two active turns and one background
                // terminal; neither variant may ask for another launch.
                foreach (bool busy in new[] { false, true }) {
                    connected.Idle = !busy;
                    connected.ActiveTurns = busy ? 2 : 0;
                    connected.BackgroundTerminals = busy ? 1 : 0;
                    Check(DesktopAutoStart.Decide(true, new[] { connected }, blockers,
                        actor => true) == DesktopAutoStartDecision.Connected,
                        "A connected App requested another instance.");
                }
                // With Known and Idle false the transport is still up, so the result stays
                // Connected; the work state is just not known.
                connected.Known = false;
                connected.Idle = false;
                Check(DesktopAutoStart.Decide(true, new[] { connected }, blockers,
                    actor => true) == DesktopAutoStartDecision.Connected,
                    "Transport connection was confused with full work-state readiness.");
                // The same unknown-state session must not be enough for RuntimeCoordinator to
                // begin shutdown.
                Check(!RuntimeCoordinator.MayBeginShutdown(
                    new RuntimeInspection(), new[] { connected }, true),
                    "Connection detection granted shutdown of an unknown App.");
            });

            // Any blocker beyond the session's own host and app, such as a second app or another
            // tool, must not be hidden by the connection.
            test("Desktop startup does not mistake an independent executor or second App for a managed connection", delegate {
                var host = Actor(51021);
                var app = Actor(51022);
                var connected = Session(host, app);
                foreach (string kind in new[] {
                    "Desktop", "VSCode",
                    "CLI", "Unknown"
                }) {
                    // The third blocker, pid 51023, is not owned by the session, so the result
                    // must be WaitingForExit.
                    var blockers = new[] {
                        Process(host.Pid, "Integration"),
                        Process(app.Pid, "Desktop"),
                        Process(51023, kind)
                    };
                    Check(DesktopAutoStart.Decide(true, new[] { connected }, blockers,
                        actor => true) == DesktopAutoStartDecision.WaitingForExit,
                        "A connected App concealed an independent " + kind + " actor.");
                }
            });

            // A session left by an older install keeps its owned actors blocking until each has
            // exited, even with no blockers listed.
            test("Desktop startup retains orphan and old-version blockers after a host exits", delegate {
                var host = Actor(51031);
                var app = Actor(51032);
                var orphan = Actor(51033);
                var orphanedByOldCode = Session(host, app);
                // This session has no control or transport and an unknown state, so it cannot
                // count as connected.
                orphanedByOldCode.Known = orphanedByOldCode.ControlEnabled =
                    orphanedByOldCode.TransportReady = false;
                orphanedByOldCode.State = "unknown";
                orphanedByOldCode.Reason = "previousInstallationStillRunning";
                orphanedByOldCode.OwnedActors.Add(orphan);
                // The probe reports exactly one owned actor alive per pass; host, app or orphan
                // alone must keep startup waiting.
                foreach (var remaining in new[] { host, app, orphan }) {
                    Check(DesktopAutoStart.Decide(true, new[] { orphanedByOldCode },
                        new ProcessBlocker[0],
                        actor => ReferenceEquals(actor, remaining)) ==
                        DesktopAutoStartDecision.WaitingForExit,
                        "A retained old-version actor allowed another launch.");
                }
                var newHost = Actor(51034);
                var newApp = Actor(51035);
                var newSession = Session(newHost, newApp);
                // A healthy new session listed alongside the old one must not cover for the old
                // one's live actors.
                Check(DesktopAutoStart.Decide(true, new[] { newSession, orphanedByOldCode },
                    new ProcessBlocker[0], actor => true) ==
                    DesktopAutoStartDecision.WaitingForExit,
                    "A new connection concealed an old live session.");
            });

            // Quitting an older idle install needs two fresh records of the same session and
            // generation, plus pid, creation-time and parent checks on every blocker.
            test("Desktop upgrade requests normal quit only after fresh idle records and verified process ownership", delegate {
                var appPath = Path.GetFullPath("fixture\\ChatGPT.exe");
                // The current host lives in a different release folder from the old host, which is
                // what marks the old host as a previous install.
                var currentHost = Path.GetFullPath("fixture\\release\\v1.6.30\\DesktopRuntimeHost.exe");
                var host = new DesktopProcessIdentity {
                    Pid = 53001,
                    StartedUtc = "2026-01-01T00:00:00.0000000Z",
                    SessionId = 1,
                    ExecutablePath = Path.GetFullPath(
                        "fixture\\release\\v1.6.28\\DesktopRuntimeHost.exe")
                };
                var app = new DesktopProcessIdentity {
                    Pid = 53002,
                    StartedUtc = "2026-01-01T00:00:00.0000000Z",
                    SessionId = 1,
                    ParentPid = host.Pid,
                    ExecutablePath = appPath
                };
                // The helper is the app's child, and the pid lookup passed to the check below only
                // resolves this pid, so it is found only through that lookup.
                var helper = new DesktopProcessIdentity {
                    Pid = 53003,
                    StartedUtc = "2026-01-01T00:00:00.0000000Z",
                    SessionId = 1,
                    ParentPid = app.Pid,
                    ExecutablePath = Path.GetFullPath("fixture\\resources\\codex.exe")
                };
                var now = new DateTime(2026, 1, 1, 0, 1, 0, DateTimeKind.Utc);
                // One session id shared by every observation, so only the write time or generation
                // tells them apart.
                string session = Guid.NewGuid().ToString("N");
                // Each call yields a new record with the given catalog write time, so two calls
                // give two separate observations of the same session.
                Func<DateTime, DesktopSessionState> observe = written => new DesktopSessionState {
                    Host = host,
                    App = app,
                    SessionId = session,
                    Generation = 1,
                    State = "unknown",
                    Reason = "previousInstallationStillRunning",
                    PreviousInstallationIdle = true,
                    CatalogWrittenUtc = written,
                    OwnedActors = new List<DesktopProcessIdentity>(new[] { host, app })
                };
                // Blockers cover host, app and helper; all get the same creation instant as the
                // identities.
                var blockers = new[] {
                    Process(host.Pid, "Integration"),
                    Process(app.Pid, "Desktop"),
                    Process(helper.Pid, "Desktop")
                };
                foreach (var blocker in blockers) {
                    blocker.CreationTime = "20260101000000.000000+000";
                }
                // Uses a fixed now, parent checks by pid, and a lookup that knows only the helper.
                Func<DesktopSessionState, DesktopSessionState> qualify = state => DesktopAutoStart.FindIdlePreviousInstallation(
                    new[] { state }, blockers, appPath, currentHost, now, actor => true,
                    (candidateChild, candidateParent) => candidateChild.ParentPid == candidateParent.Pid,
                    pid => pid == helper.Pid ? helper : null);
                // Records written one second earlier and at now are both fresh, yield two distinct
                // objects, and must match while leaving the result uncontrolled and unknown.
                var first = qualify(observe(now.AddSeconds(-1)));
                var second = qualify(observe(now));
                Check(first != null && DesktopAutoStart.SameIdlePreviousInstallation(first, second) &&
                    !first.ControlEnabled && !first.Known,
                    "Two fresh matching idle observations did not allow only the ordinary upgrade Quit.");
                // An observation compared with itself must not count as a confirmation, and a
                // record four seconds old is too stale to qualify.
                Check(!DesktopAutoStart.SameIdlePreviousInstallation(first, first) &&
                    qualify(observe(now.AddSeconds(-4))) == null,
                    "A cached or stale host snapshot permitted shutdown.");
                // A busy record must be refused, and its Describe text must show the turn count 2
                // without the disabled-control wording, per the failure message.
                var busy = observe(now);
                busy.PreviousInstallationIdle = false;
                busy.ActiveTurns = 2;
                Check(qualify(busy) == null &&
                    busy.Describe().Contains("回合 2") &&
                    !busy.Describe().Contains("自動控制已停用"),
                    "Busy legacy work was authorized or misreported as disabled control.");
                // The helper's blocker turned CLI makes it an independent tool, so quitting is
                // refused.
                blockers[2].Kind = "CLI";
                Check(qualify(observe(now)) == null,
                    "An independent CLI was accepted.");
                blockers[2].Kind = "Desktop";
                // The helper's parent pid no longer points at the app, so it is unrelated and
                // refused.
                helper.ParentPid = 999;
                Check(qualify(observe(now)) == null,
                    "An unrelated bundled CLI was accepted.");
                helper.ParentPid = app.Pid;
                // The helper's creation time drifts one second, so its pid is treated as reused.
                blockers[2].CreationTime = "20260101000001.000000+000";
                Check(qualify(observe(now)) == null,
                    "A reused PID was accepted.");
                blockers[2].CreationTime = "20260101000000.000000+000";
                // A record from generation 2 must not be paired with the generation-1 observation.
                var replaced = observe(now);
                replaced.Generation = 2;
                Check(!DesktopAutoStart.SameIdlePreviousInstallation(first, qualify(replaced)),
                    "A changed host generation reused the prior observation.");
            });

            // Launch needs empty blockers and no owned actor still alive; a record whose actors
            // all report gone is treated as expired.
            test("Desktop startup launches only after candidate and retained-identity inventories are both empty", delegate {
                var host = Actor(51041);
                var app = Actor(51042);
                var session = Session(host, app);
                Check(DesktopAutoStart.Decide(true, new DesktopSessionState[0],
                    new ProcessBlocker[0], actor => false) ==
                    DesktopAutoStartDecision.Launch,
                    "Empty inventories did not permit a guarded launch.");
                // Here every owned actor reports not alive, so the retained record no longer
                // blocks.
                Check(DesktopAutoStart.Decide(true, new[] { session },
                    new ProcessBlocker[0], actor => false) ==
                    DesktopAutoStartDecision.Launch,
                    "Expired records prevented a new guarded launch.");
                // A blocker with the expired host's pid is a new process using that pid and must
                // keep startup waiting.
                Check(DesktopAutoStart.Decide(true, new[] { session },
                    new[] { Process(host.Pid, "Integration") },
                    actor => false) == DesktopAutoStartDecision.WaitingForExit,
                    "A reused candidate PID was covered by an expired identity.");
            });

            // Each half-started or failing state must block even with all actors alive, because
            // only a running, healthy session counts as connected.
            test("Desktop startup never restores or replaces a partially started prepared or failed session automatically", delegate {
                foreach (string state in new[] {
                    "starting", "prepared", "preparing", "quiesced",
                    "recoveryRequired", "closingApp", "orphaned"
                }) {
                    var session = Session(Actor(51051), Actor(51052));
                    session.State = state;
                    Check(DesktopAutoStart.Decide(true, new[] { session },
                        new ProcessBlocker[0], actor => true) ==
                        DesktopAutoStartDecision.WaitingForExit,
                        "Startup tried to replace a " + state + " session.");
                }
                // Any recorded backend exit code, even zero, means the backend finished, so the
                // session is not a live connection.
                var failed = Session(Actor(51053), Actor(51054));
                failed.BackendExitCode = 0;
                Check(DesktopAutoStart.Decide(true, new[] { failed },
                    new ProcessBlocker[0], actor => true) ==
                    DesktopAutoStartDecision.WaitingForExit,
                    "A completed backend was treated as a live connection.");
            });

            // Null lists, null entries, a missing or throwing probe and null owned actors must all
            // give WaitingForExit, never Launch.
            test("Desktop startup fails closed when inventories or identity probes cannot be trusted", delegate {
                var live = Session(Actor(51061), Actor(51062));
                // A null session list is unknown, not empty.
                Check(DesktopAutoStart.Decide(true, null, new ProcessBlocker[0],
                    actor => false) == DesktopAutoStartDecision.WaitingForExit,
                    "Missing session inventory implied absence.");
                Check(DesktopAutoStart.Decide(true, new DesktopSessionState[0],
                    null, actor => false) == DesktopAutoStartDecision.WaitingForExit,
                    "Missing process inventory implied absence.");
                // A probe that throws must not be read as the actor having exited.
                Check(DesktopAutoStart.Decide(true, new[] { live }, new ProcessBlocker[0],
                    actor => { throw new InvalidOperationException(); }) ==
                    DesktopAutoStartDecision.WaitingForExit,
                    "A failed identity probe permitted startup.");
                Check(DesktopAutoStart.Decide(true, new[] { live }, new ProcessBlocker[0],
                    null) == DesktopAutoStartDecision.WaitingForExit,
                    "A missing identity probe permitted startup.");
                // A null entry inside an otherwise valid list must still block.
                Check(DesktopAutoStart.Decide(true, new DesktopSessionState[] { null }, new ProcessBlocker[0],
                    actor => false) == DesktopAutoStartDecision.WaitingForExit,
                    "A malformed session permitted startup.");
                Check(DesktopAutoStart.Decide(true, new DesktopSessionState[0],
                    new[] { (ProcessBlocker)null }, actor => false) ==
                    DesktopAutoStartDecision.WaitingForExit,
                    "A malformed process candidate permitted startup.");
                // A live session with no owned-actor list cannot prove its actors are gone.
                live.OwnedActors = null;
                Check(DesktopAutoStart.Decide(true, new[] { live }, new ProcessBlocker[0],
                    actor => false) == DesktopAutoStartDecision.WaitingForExit,
                    "Missing retained identities implied absence.");
            });
        }
    }
}
