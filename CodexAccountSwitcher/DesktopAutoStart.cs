/*
 * Each method copies the caller's lists into snapshots, checks every entry strictly, and returns
 * null or a waiting decision at the first doubt. The caller supplies liveness, exit, ancestry and
 * lookup checks as delegates, so these methods only combine their answers. A process is tied to a
 * recorded identity by matching its WMI creation string, read by TryReadWmiCreation, against the
 * stored start time at microsecond precision. FindStartupRecoveryBackend builds on FindSoleBackend
 * and BelongsToClosedApp. SameIdlePreviousInstallation compares two results of
 * FindIdlePreviousInstallation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Management;
using System.Web.Script.Serialization;

namespace CodexAccountSwitcher {
    static class DesktopAutoStart {
        /// <summary>
        /// Returns the one windowed process running the rooted executable in this session, but only
        /// when no recorded state is live, every blocker is a verified "Desktop" process, and every
        /// other blocker descends from that process. Any doubt or exception yields null.
        /// </summary>
        internal static DesktopProcessIdentity FindUnmanagedApp(IList<DesktopSessionState> states,
            IList<ProcessBlocker> blockers, IList<DesktopProcessIdentity> actors, string executable,
            int sessionId, Func<DesktopProcessIdentity, bool> live, Func<DesktopProcessIdentity, bool> hasWindow) {
            if (states == null || blockers == null || actors == null || live == null || hasWindow == null
                || sessionId < 0 || string.IsNullOrWhiteSpace(executable) || !Path.IsPathRooted(executable)) { return null; }
            try {
                string target = Path.GetFullPath(executable);
                // The copies give the checks and delegates one fixed set, even if the caller's
                // lists change during the call.
                DesktopSessionState[] snapshot = states.ToArray(); ProcessBlocker[] blockerSnapshot = blockers.ToArray();
                DesktopProcessIdentity[] actorSnapshot = actors.ToArray();
                // Null entries, non-positive PIDs, a non-"Desktop" blocker, or duplicate PIDs
                // reject the whole call. Duplicate actor PIDs would also make ToDictionary below
                // throw.
                if (snapshot.Any(s => s == null || s.Host == null || s.Host.Pid <= 0 || (s.App != null && s.App.Pid <= 0)
                        || s.OwnedActors == null || s.OwnedActors.Any(a => a == null || a.Pid <= 0))
                    || blockerSnapshot.Any(b => b == null || b.Pid <= 0 || b.Kind != "Desktop")
                    || blockerSnapshot.Select(b => b.Pid).Distinct().Count() != blockerSnapshot.Length
                    || actorSnapshot.Any(a => a == null || a.Pid <= 0)
                    || actorSnapshot.Select(a => a.Pid).Distinct().Count() != actorSnapshot.Length)
                { return null; }
                // A live host, app or owned actor means the running app is managed, so there is
                // nothing unmanaged to return.
                if (snapshot.Any(s => live(s.Host) || (s.App != null && live(s.App)) || s.OwnedActors.Any(live))) { return null; }
                Dictionary<int, DesktopProcessIdentity> byPid = actorSnapshot.ToDictionary(a => a.Pid);
                List<DesktopProcessIdentity> currentBlockers = new List<DesktopProcessIdentity>();
                foreach (ProcessBlocker blocker in blockerSnapshot) {
                    DesktopProcessIdentity process; DateTimeOffset staged, actual;
                    // A blocker counts only if its PID maps to a live actor in this session whose
                    // stored start time equals the WMI creation time. Ticks are 100 ns, so
                    // dividing by 10 compares whole microseconds, matching the six fraction digits
                    // in the WMI string.
                    if (!byPid.TryGetValue(blocker.Pid, out process) || process.SessionId != sessionId
                        || string.IsNullOrWhiteSpace(process.ExecutablePath) || !DateTimeOffset.TryParse(process.StartedUtc, CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind, out staged) || !TryReadWmiCreation(blocker.CreationTime, out actual)
                        || actual.UtcDateTime.Ticks / 10L != staged.UtcDateTime.Ticks / 10L || !live(process)) { return null; }
                    currentBlockers.Add(process);
                }
                // Exactly one windowed match on the full, case-insensitive path is required. Two
                // or more would be ambiguous, so they give null.
                DesktopProcessIdentity[] visible = currentBlockers.Where(a => string.Equals(Path.GetFullPath(a.ExecutablePath), target, StringComparison.OrdinalIgnoreCase)
                    && hasWindow(a)).ToArray();
                if (visible.Length != 1) { return null; }
                DesktopProcessIdentity identity = visible[0];
                // Walks each other blocker up its parent chain until it reaches the chosen
                // identity. Each hop must be live, in this session and started no later than its
                // child. The walk fails if a PID repeats or it passes 32 steps.
                foreach (DesktopProcessIdentity candidate in currentBlockers) {
                    if (candidate.Pid == identity.Pid) { continue; }
                    DesktopProcessIdentity cursor = candidate; HashSet<int> seen = new HashSet<int>();
                    while (cursor.Pid != identity.Pid) {
                        DesktopProcessIdentity parent;
                        if (!seen.Add(cursor.Pid) || seen.Count > 32 || cursor.ParentPid <= 0) { return null; }
                        // Uses the parent identity carried on the child when its PID matches;
                        // otherwise looks the parent up among the snapshot actors.
                        parent = cursor.ParentIdentity != null && cursor.ParentIdentity.Pid == cursor.ParentPid
                            ? cursor.ParentIdentity
                            : (byPid.TryGetValue(cursor.ParentPid, out DesktopProcessIdentity mapped) ? mapped : null);
                        DateTimeOffset childStarted, parentStarted;
                        // When the walk reaches the chosen PID, DesktopNative.Equal must also
                        // accept that parent as the chosen identity. A bare PID match is not
                        // enough.
                        if (parent == null || parent.SessionId != sessionId || !live(parent)
                            || !DateTimeOffset.TryParse(cursor.StartedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out childStarted)
                            || !DateTimeOffset.TryParse(parent.StartedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parentStarted)
                            || childStarted < parentStarted || (parent.Pid == identity.Pid && !DesktopNative.Equal(parent, identity))) { return null; }
                        cursor = parent;
                    }
                }
                return identity;
            } catch { return null; }
        }

        /// <summary>
        /// Expects exactly 25 characters: 14 date-time digits, a dot, six fraction digits, a sign
        /// at index 21, then three digits of offset minutes. A suffix "+060" gives +1 hour and
        /// "-300" gives -5 hours. Offsets above 840 minutes (14 hours) fail, and NumberStyles.None
        /// rejects signs or spaces inside the digits.
        /// </summary>
        static bool TryReadWmiCreation(string value, out DateTimeOffset result) {
            result = default(DateTimeOffset);
            DateTime local; int signedOffsetMinutes;
            if (value == null || value.Length != 25 || (value[21] != '+' && value[21] != '-')
                || !DateTime.TryParseExact(value.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out local)
                || !int.TryParse(value.Substring(22), NumberStyles.None, CultureInfo.InvariantCulture, out signedOffsetMinutes)
                || signedOffsetMinutes > 840) { return false; }
            result = new DateTimeOffset(local, TimeSpan.FromMinutes(value[21] == '-' ? -signedOffsetMinutes : signedOffsetMinutes));
            return true;
        }

        /// <summary>
        /// Accepts the only state when it is an idle host from an earlier release running this app,
        /// and every blocker is either a live owned actor or an integration child of the app. On
        /// success it overwrites PreviousInstallationQuitActors on that same state object.
        /// </summary>
        internal static DesktopSessionState FindIdlePreviousInstallation(IList<DesktopSessionState> states, IList<ProcessBlocker> blockers, string appExecutable, string currentHostExecutable, DateTime now,
            Func<DesktopProcessIdentity, bool> live, Func<DesktopProcessIdentity, DesktopProcessIdentity, bool> descendant, Func<int, DesktopProcessIdentity> identify) {
            if (states == null || states.Count != 1 || blockers == null || live == null || descendant == null || identify == null) { return null; }
            DesktopSessionState state = states[0];
            // The catalog must be written no later than now and at most 3 seconds before it, so
            // stale or future-dated state is refused.
            if (state == null || state.Reason != "previousInstallationStillRunning" || !state.PreviousInstallationIdle || state.Generation < 1 || state.CatalogWrittenUtc > now || now - state.CatalogWrittenUtc > TimeSpan.FromSeconds(3) || state.Host == null || state.App == null || state.OwnedActors == null
                || !string.Equals(state.App.ExecutablePath, appExecutable, StringComparison.OrdinalIgnoreCase)
                || !IsEarlierReleaseHost(state.Host.ExecutablePath, currentHostExecutable) || !live(state.Host) || !live(state.App) || !descendant(state.App, state.Host)) { return null; }
            DesktopProcessIdentity[] confirmedOwned = state.OwnedActors.Where(live).ToArray();
            // Live owned actors must have distinct PIDs, include both host and app, and each
            // appear among the blockers. Blockers must be non-null with distinct PIDs.
            if (confirmedOwned.Select(actor => actor.Pid).Distinct().Count() != confirmedOwned.Length || !confirmedOwned.Any(actor => DesktopNative.Equal(actor, state.Host))
                || !confirmedOwned.Any(actor => DesktopNative.Equal(actor, state.App)) || blockers.Any(blocker => blocker == null) || blockers.Select(blocker => blocker.Pid).Distinct().Count() != blockers.Count
                || confirmedOwned.Any(actor => !blockers.Any(blocker => blocker.Pid == actor.Pid))) { return null; }
            Dictionary<int, DesktopProcessIdentity> owned = confirmedOwned.ToDictionary(actor => actor.Pid);
            List<DesktopProcessIdentity> quitActors = new List<DesktopProcessIdentity>();
            string integration = Path.Combine(Path.GetDirectoryName(appExecutable), "resources", "codex.exe");
            foreach (ProcessBlocker blocker in blockers) {
                // The host's PID must be reported as "Integration"; every other blocker must be
                // "Desktop".
                if (blocker.Kind != (blocker.Pid == state.Host.Pid ? "Integration" : "Desktop")) { return null; }
                DesktopProcessIdentity process; DateTimeOffset parsed, observed;
                // A blocker outside the owned set is accepted only as a live direct child of the
                // app running the integration executable under "resources" beside the app.
                if (!owned.TryGetValue(blocker.Pid, out process)) {
                    process = identify(blocker.Pid);
                    if (process == null || process.ParentPid != state.App.Pid || !string.Equals(process.ExecutablePath, integration, StringComparison.OrdinalIgnoreCase) || !live(process) || !descendant(process, state.App)) { return null; }
                }
                // Every quit actor must share the host's session and pass the same microsecond
                // start-time match used in FindUnmanagedApp.
                if (process.SessionId != state.Host.SessionId || !DateTimeOffset.TryParse(process.StartedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed) || !TryReadWmiCreation(blocker.CreationTime, out observed) || parsed.UtcDateTime.Ticks / 10L != observed.UtcDateTime.Ticks / 10L) { return null; }
                quitActors.Add(process);
            }
            state.PreviousInstallationQuitActors = quitActors.ToArray(); return state;
        }

        /// <summary>
        /// True only if latest has the same session and generation, a strictly newer catalog, equal
        /// host and app, and the same quit actors, compared by count and membership. first must be
        /// non-null with its quit actors set.
        /// </summary>
        internal static bool SameIdlePreviousInstallation(DesktopSessionState first, DesktopSessionState latest) {
            return latest != null && first.SessionId == latest.SessionId && first.Generation == latest.Generation && latest.CatalogWrittenUtc > first.CatalogWrittenUtc
                    && DesktopNative.Equal(first.Host, latest.Host) && DesktopNative.Equal(first.App, latest.App) && first.PreviousInstallationQuitActors.Length == latest.PreviousInstallationQuitActors.Length
                    && first.PreviousInstallationQuitActors.All(actor => latest.PreviousInstallationQuitActors.Any(other => DesktopNative.Equal(actor, other)));
        }

        /// <summary>
        /// The previous host must be DesktopRuntimeHost.exe in a "v"-prefixed folder, and both
        /// hosts' folders must sit under one shared "release" folder. With "v1.2" and "v1.10",
        /// Version compares 1.2 &lt; 1.10 numerically, so the result is true even though a text
        /// comparison would order them the other way.
        /// </summary>
        static bool IsEarlierReleaseHost(string previousHost, string currentHost) {
            if (!string.Equals(Path.GetFileName(previousHost), "DesktopRuntimeHost.exe", StringComparison.OrdinalIgnoreCase)) { return false; }
            DirectoryInfo previous = new DirectoryInfo(Path.GetDirectoryName(previousHost)), current = new DirectoryInfo(Path.GetDirectoryName(currentHost));
            Version previousVersion, currentVersion;
            return previous.Parent != null && current.Parent != null && string.Equals(previous.Parent.Name, "release", StringComparison.OrdinalIgnoreCase)
                && string.Equals(previous.Parent.FullName, current.Parent.FullName, StringComparison.OrdinalIgnoreCase)
                && previous.Name.StartsWith("v", StringComparison.OrdinalIgnoreCase) && current.Name.StartsWith("v", StringComparison.OrdinalIgnoreCase)
                && Version.TryParse(previous.Name.Substring(1), out previousVersion) && Version.TryParse(current.Name.Substring(1), out currentVersion)
                && previousVersion < currentVersion;
        }

        /// <summary>
        /// Returns the actor behind the single "Desktop" blocker when it runs the CLI executable
        /// with a matching start time, no actor runs the app executable, and every other actor is
        /// the optional host.
        /// </summary>
        internal static DesktopProcessIdentity FindSoleBackend(IList<ProcessBlocker> blockers,
            IList<DesktopProcessIdentity> actors, DesktopPackageTarget target, DesktopProcessIdentity host = null) {
            if (blockers == null || blockers.Count != 1 || blockers[0].Kind != "Desktop" || actors == null || target == null
                || actors.Any(a => string.Equals(a.ExecutablePath, target.AppExecutable, StringComparison.OrdinalIgnoreCase)))
                return null;
            ProcessBlocker blocker = blockers[0];
            // Any actor besides the blocker and the host means more is running than one leftover
            // backend.
            if (actors.Any(actor => actor.Pid != blocker.Pid && !DesktopNative.Equal(actor, host))) { return null; }
            DesktopProcessIdentity[] visible = actors.Where(a => a.Pid == blocker.Pid
                && string.Equals(a.ExecutablePath, target.CliExecutable, StringComparison.OrdinalIgnoreCase)).ToArray();
            DateTimeOffset observed, staged;
            if (visible.Length != 1 || !TryReadWmiCreation(blocker.CreationTime, out staged)
                || !DateTimeOffset.TryParse(visible[0].StartedUtc, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out observed)
                || observed.UtcDateTime.Ticks / 10L != staged.UtcDateTime.Ticks / 10L) { return null; }
            return visible[0];
        }

        internal static bool BelongsToClosedApp(DesktopProcessIdentity candidate, DesktopProcessIdentity app,
            IList<DesktopProcessIdentity> owned, Func<DesktopProcessIdentity, bool> exited) {
            return candidate != null && app != null && owned != null && owned.Any(actor => DesktopNative.Equal(actor, candidate)) && exited(app);
        }

        internal static DesktopProcessIdentity FindStartupRecoveryBackend(IList<ProcessBlocker> blockers,
            IList<DesktopProcessIdentity> actors, DesktopPackageTarget target, DesktopSessionState previous,
            DesktopProcessIdentity observedApp, IList<DesktopProcessIdentity> observedBackends,
            Func<DesktopProcessIdentity, bool> live, Func<DesktopProcessIdentity, bool> exited) {
            // Allows at most two blockers. The second one can only be the retiring host's own
            // "Integration" entry, which is removed before FindSoleBackend runs.
            if (blockers == null || blockers.Count == 0 || blockers.Count > 2) { return null; }
            DesktopProcessIdentity host = previous != null && previous.IsRetiringOwner && previous.Host != null && live(previous.Host)
                && string.Equals(Path.GetFileName(previous.Host.ExecutablePath), "DesktopRuntimeHost.exe", StringComparison.OrdinalIgnoreCase)
                ? previous.Host : null;
            IList<ProcessBlocker> children = host == null ? blockers
                : blockers.Where(process => process.Kind != "Integration" || process.Pid != host.Pid).ToList();
            DesktopProcessIdentity backend = FindSoleBackend(children, actors, target, host);
            if (backend == null || !live(backend)) return null;
            // With no recorded state, the backend must be one of the observed app's backends, and
            // that app must have exited.
            if (previous == null) {
                if (!BelongsToClosedApp(backend, observedApp, observedBackends, exited)) return null;
                return backend;
            }
            if (!BelongsToClosedApp(backend, previous.App, previous.OwnedActors, exited)) return null;
            // Without a live retiring host, the previous host must also have exited. With one, the
            // backend must be its direct child, checked by PID and identity.
            if (host == null) {
                if (!exited(previous.Host)) return null;
                return backend;
            }
            if (backend.ParentPid != host.Pid || !DesktopNative.Equal(backend.ParentIdentity, host)) { return null; }
            return backend;
        }

        /// <summary>
        /// Returns Disabled when not requested. Bad input, an exception, or a live but not fully
        /// running state all give WaitingForExit. Nothing live and no blockers gives Launch. Every
        /// blocker owned by ready live states gives Connected. Anything else is WaitingForExit.
        /// </summary>
        internal static DesktopAutoStartDecision Decide(bool requested, IList<DesktopSessionState> states, IList<ProcessBlocker> processes, Func<DesktopProcessIdentity, bool> live) {
            if (!requested) { return DesktopAutoStartDecision.Disabled; }
            if (states == null || processes == null || live == null) { return DesktopAutoStartDecision.WaitingForExit; }
            try {
                DesktopSessionState[] stateSnapshot = states.ToArray(); ProcessBlocker[] processSnapshot = processes.ToArray();
                if (stateSnapshot.Any(state => state == null || state.Host == null || state.Host.Pid <= 0 || state.OwnedActors == null || state.OwnedActors.Any(actor => actor == null || actor.Pid <= 0))
                    || processSnapshot.Any(process => process == null || process.Pid <= 0)) { return DesktopAutoStartDecision.WaitingForExit; }
                // Caches each live() answer per identity, using that type's own equality. Each
                // process is probed once, so all checks in this call agree even if the process
                // exits midway.
                Dictionary<DesktopProcessIdentity, bool> observed = new Dictionary<DesktopProcessIdentity, bool>();
                Func<DesktopProcessIdentity, bool> alive = actor => {
                    if (actor == null) { return false; }
                    bool result;
                    if (!observed.TryGetValue(actor, out result)) { observed.Add(actor, result = live(actor)); }
                    return result;
                };
                DesktopSessionState[] liveStates = stateSnapshot
                    .Where(state => alive(state.Host) || alive(state.App) || state.OwnedActors.Any(alive)).ToArray();
                // With no live state, an empty blocker list means starting is allowed. Any blocker
                // means an unmanaged process is running.
                if (liveStates.Length == 0) { return processSnapshot.Length == 0 ? DesktopAutoStartDecision.Launch : DesktopAutoStartDecision.WaitingForExit; }
                bool ready = liveStates.All(state => alive(state.Host) && alive(state.App) && state.ControlEnabled
                    && state.TransportReady && state.State == "running" && !state.BackendExitCode.HasValue);
                if (!ready) { return DesktopAutoStartDecision.WaitingForExit; }
                // Only live members count as owners, and blockers are matched to them by PID
                // alone.
                DesktopProcessIdentity[] owned = liveStates.SelectMany(state => new[] { state.Host, state.App }.Concat(state.OwnedActors)).Where(alive).ToArray();
                return processSnapshot.All(process => owned.Any(actor => actor.Pid == process.Pid))
                    ? DesktopAutoStartDecision.Connected : DesktopAutoStartDecision.WaitingForExit;
            } catch { return DesktopAutoStartDecision.WaitingForExit; }
        }
    }
}
