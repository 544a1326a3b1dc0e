/*
 * Moves the outgoing account's local sidebar projects, their ordering and pins, and their thread
 * assignments into the incoming account's saved sidebar globals. Prepare reads the state file,
 * identifies both accounts by hashed keys and picks each account's globals: the top-level state
 * for the current owner, otherwise its entry under "inactive". It then merges after checking each
 * project and thread against the local database, and returns serialized bytes, or null when
 * nothing would change. Commit must follow Prepare: it rechecks that the file still holds the
 * bytes Prepare read, backs them up, then writes the new bytes atomically.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace CodexAccountSwitcher {
/// <summary>
/// Immutable result of Prepare: the file path, the exact bytes read and the bytes to write; Commit
/// uses all three.
/// </summary>
internal sealed class ProjectSidebar {
    internal const string Owners = "electron-account-renderer-state-v1";
    internal const string Projects = "local-projects";
    internal const string Mappings = "app-server-project-id-by-legacy-project-id-by-host";
    internal const string Assignments = "thread-project-assignments";
    internal const string Hosts = "thread-project-membership-host-ids";
    internal const string Projectless = "projectless-thread-ids";
    internal const string Order = "project-order";
    internal const string Pins = "pinned-project-ids";
    internal const string FileName = ".codex-global-state.json";
    internal const string BackupName = ".codex-switcher-sidebar-backup";
    /// <summary>
    /// One 32 MiB cap serves as the read limit, the serializer's MaxJsonLength and the limit on the
    /// output size.
    /// </summary>
    private const int MaxFileBytes = 32 * 1024 * 1024;
    private readonly string path;
    private readonly byte[] original;
    private readonly byte[] updated;
    private ProjectSidebar(string path, byte[] original, byte[] updated) {
        this.path = path;
        this.original = original;
        this.updated = updated;
    }
    /// <summary>
    /// Returns a lowercase hex SHA-256 of the JSON-encoded pair [user claim, account_id]. If either
    /// value is missing, Regex.IsMatch throws ArgumentNullException, which Prepare turns into
    /// InvalidState. A null raw value yields null.
    /// </summary>
    internal static string OwnerKey(string raw) {
        if (raw == null) return null;
        var tokens = Json.Map(Json.Object(raw), "tokens");
        var claims = Account.ReadIdentityClaims(Json.Str(tokens, "id_token"));
        var auth = Json.Map(claims, "https://api.openai.com/auth");
        string user = Json.Str(auth, "chatgpt_user_id"), account = Json.Str(tokens, "account_id");
        if (!Regex.IsMatch(user, "^[a-zA-Z0-9_-]+$") || !Regex.IsMatch(account, "^[a-zA-Z0-9_-]+$")) return null;
        using (SHA256 hash = SHA256.Create())
            return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(Json.Encode(new[] { user, account })))).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Returns null whenever there is nothing to carry over: no old auth, no state file, no owners
    /// section, the same account on both sides, no source projects, or a merge that adds nothing.
    /// Malformed input throws InvalidState; clashing projects throw Conflict.
    /// </summary>
    internal static ProjectSidebar Prepare(string home, string oldAuth, string targetAuth, string sqliteHome = null) {
        string statePath = Path.Combine(home, FileName);
        if (oldAuth == null) return null;
        try {
            byte[] original = Read(statePath);
            if (original == null) return null;
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = MaxFileBytes };
            // The byte-order mark is trimmed because the file is decoded directly as UTF-8 and the
            // serializer would reject a leading U+FEFF.
            var state = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(original).TrimStart('\uFEFF'));
            if (state == null) throw InvalidState();
            if (!state.ContainsKey(Owners)) return null;
            var states = Map(state, Owners);
            object raw;
            // The "owner" entry must be present and must be null or a string; any other type is
            // treated as corrupt.
            if (!states.TryGetValue("owner", out raw) || raw != null && !(raw is string)) throw InvalidState();
            string owner = raw as string;
            var inactive = Map(states, "inactive");
            // The current owner's globals live at the top level, so an inactive copy for the same
            // key would be ambiguous.
            if (owner != null && inactive.ContainsKey(owner)) throw InvalidState();
            string oldKey = OwnerKey(oldAuth);
            string newKey = OwnerKey(targetAuth);
            if (oldKey == null || newKey == null) throw InvalidState();
            if (oldKey == newKey) return null;
            var source = Globals(state, inactive, owner, oldKey);
            // The old account has no saved globals, yet top-level projects exist. Their owner
            // can't be established, so the switch is refused instead of dropping them.
            if (owner != oldKey && !inactive.ContainsKey(oldKey) && Map(state, Projects).Count > 0) throw InvalidState();
            var sourceProjects = Map(source, Projects);
            if (sourceProjects.Count == 0) return null;
            // When the new account is neither the owner nor inactive, this is a fresh empty map;
            // it is attached to the state at the "inactive" step further down.
            var target = Globals(state, inactive, owner, newKey);
            // For example, a home of C:\Users\a\ gives the host key "local:C:\Users\a".
            string host = "local:" + Path.GetFullPath(home).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string databasePath = Path.Combine(sqliteHome ?? home, "state_5.sqlite");
            // A missing database is given the Offline flag so the check below rejects it along
            // with directories and reparse points.
            FileAttributes databaseAttributes = File.Exists(databasePath) ? File.GetAttributes(databasePath) : FileAttributes.Offline;
            if ((databaseAttributes & (FileAttributes.Directory | FileAttributes.ReparsePoint | FileAttributes.Offline)) != 0)
                throw InvalidState();
            // Merge edits target in place; a false result means nothing was added, so no write is
            // prepared.
            using (var db = new SidebarDatabase(databasePath))
                if (!Merge(source, target, host, sourceProjects, db, home)) return null;
            if (owner != newKey && !inactive.ContainsKey(newKey)) {
                inactive.Add(newKey, new Dictionary<string, object> { { "atoms", new Dictionary<string, object>() }, { "globals", target } });
                states["inactive"] = inactive;
            }
            // The whole state is serialized, so the nested maps Merge changed are written out
            // through the references the state still holds.
            byte[] updated = Encoding.UTF8.GetBytes(serializer.Serialize(state));
            if (updated.Length > MaxFileBytes) throw InvalidState();
            return new ProjectSidebar(statePath, original, updated);
        } catch (ArgumentException) { throw InvalidState(); }
        catch (InvalidOperationException) { throw InvalidState(); }
        catch (DllNotFoundException) { throw InvalidState(); }
        catch (EntryPointNotFoundException) { throw InvalidState(); }
    }
    /// <summary>
    /// The callback passed to AtomicWrite runs confirmQuiet and then compares the file with the
    /// original bytes a second time, so a change made after the first check still cancels the
    /// write.
    /// </summary>
    internal void Commit(Action confirmQuiet) {
        ConfirmOriginal();
        string backup = Path.Combine(Path.GetDirectoryName(path), BackupName);
        // An existing backup directory that is a reparse point is refused, so the backup can't be
        // redirected elsewhere.
        if (Directory.Exists(backup) && (File.GetAttributes(backup) & FileAttributes.ReparsePoint) != 0) throw InvalidState();
        Files.PrivateDirectory(backup);
        Files.AtomicWrite(Path.Combine(backup, "sidebar-before-switch.json"), original, null);
        Files.AtomicWrite(path, updated, delegate {
            confirmQuiet();
            ConfirmOriginal();
        });
    }
    /// <summary>
    /// Writes back the bytes Prepare read, when the switch this commit belonged to was refused.
    /// </summary>
    internal void Restore() { Files.AtomicWrite(path, original, null); }
    /// <summary>
    /// Throws a UserError if the file has disappeared or its bytes differ in any way from what
    /// Prepare parsed.
    /// </summary>
    private void ConfirmOriginal() {
        byte[] current = Read(path);
        if (current == null || !current.SequenceEqual(original)) throw new UserError("Codex 側欄設定剛剛改變，已取消切換。請完全結束 Codex 後重試。");
    }
    /// <summary>
    /// Returns null only when the file is not found. Reparse points and files over the cap are
    /// rejected. The loop is needed because Stream.Read may return fewer bytes than asked for. A
    /// zero read before the buffer is full means the file shrank, which is treated as invalid.
    /// </summary>
    private static byte[] Read(string path) {
        try {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw InvalidState();
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (stream.Length > MaxFileBytes) throw InvalidState();
                byte[] bytes = new byte[(int)stream.Length];
                int offset = 0;
                while (offset < bytes.Length) {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read == 0) throw InvalidState();
                    offset += read;
                }
                return bytes;
            }
        } catch (FileNotFoundException) { return null; }
    }
    /// <summary>
    /// The inactive entry must have both "atoms" and "globals". Map on "atoms" only checks that it
    /// is an object.
    /// </summary>
    private static Dictionary<string, object> Globals(Dictionary<string, object> state, Dictionary<string, object> inactive, string owner, string key) {
        if (owner == key) return state;
        if (!inactive.ContainsKey(key)) return new Dictionary<string, object>();
        var saved = Map(inactive, key);
        if (!saved.ContainsKey("atoms") || !saved.ContainsKey("globals")) throw InvalidState();
        Map(saved, "atoms");
        return Map(saved, "globals");
    }
    /// <summary>
    /// Each source project must have a non-blank server ID that no other project uses in either
    /// mapping, and that agrees with any mapping the target already has. Its name must be unique,
    /// ignoring case, and a project whose ID already exists must have identical roots. The database
    /// must confirm it. Any failure aborts the whole merge.
    /// </summary>
    private static bool Merge(Dictionary<string, object> source, Dictionary<string, object> target, string host, Dictionary<string, object> sourceProjects, SidebarDatabase db, string home) {
        var sourceMappings = Map(source, Mappings);
        string sourceHost = HostKey(sourceMappings, host);
        var sourceMap = Map(sourceMappings, sourceHost);
        var targetMappings = Map(target, Mappings);
        // The target host is looked up by the source host's spelling, so keys that differ only in
        // case resolve to the same entry.
        string targetHost = HostKey(targetMappings, sourceHost);
        var targetMap = Map(targetMappings, targetHost);
        var targetProjects = Map(target, Projects);
        // Added projects also go into this map, so two source projects with the same name conflict
        // with each other as well.
        var conflicts = targetProjects.ToDictionary(item => item.Key, item => new Project(item.Key, item.Value));
        var added = new HashSet<string>(StringComparer.Ordinal);
        bool changed = false;
        foreach (var item in sourceProjects) {
            var project = new Project(item.Key, item.Value);
            string serverId = Json.Str(sourceMap, item.Key);
            // For example, if the source maps p1 to s1 and p2 to s1, the check on p1 finds p2 and
            // throws Conflict.
            if (string.IsNullOrWhiteSpace(serverId) || sourceMap.Any(entry => entry.Key != item.Key && object.Equals(entry.Value, serverId)) ||
                    targetMap.Any(entry => entry.Key != item.Key && object.Equals(entry.Value, serverId)) || (targetMap.ContainsKey(item.Key) && !object.Equals(targetMap[item.Key], serverId)))
                throw Conflict();
            if (conflicts.Any(entry => entry.Key != item.Key && string.Equals(entry.Value.Name, project.Name, StringComparison.OrdinalIgnoreCase))) throw Conflict();
            bool sameId = conflicts.TryGetValue(item.Key, out Project existing);
            if (sameId && !existing.Roots.SequenceEqual(project.Roots, StringComparer.OrdinalIgnoreCase)) throw Conflict();
            if (!db.MatchesProject(serverId, project.Name, sameId ? existing.Name : project.Name, project.Roots))
                throw InvalidState();
            if (!sameId) {
                conflicts.Add(item.Key, project);
                targetProjects.Add(item.Key, item.Value);
                added.Add(item.Key);
            }
            if (!targetMap.ContainsKey(item.Key)) {
                targetMap.Add(item.Key, serverId);
                changed = true;
            }
        }
        // A thread is carried over only if it is local, belongs to a source project, is not
        // projectless in the target, and is not yet assigned. Its host must also be local, or
        // absent, on both sides. A thread that fails the database check is skipped instead of
        // aborting.
        Dictionary<string, object> assignments = Map(target, Assignments), hosts = Map(target, Hosts), sourceHosts = Map(source, Hosts);
        var projectless = new HashSet<string>(Strings(target, Projectless), StringComparer.Ordinal);
        foreach (var item in Map(source, Assignments)) {
            var assignment = item.Value as Dictionary<string, object>;
            string projectId = Json.Str(assignment, "projectId");
            if (Json.Str(assignment, "projectKind") != "local" || !sourceProjects.ContainsKey(projectId) || projectless.Contains(item.Key)
                    || assignments.ContainsKey(item.Key) || (sourceHosts.ContainsKey(item.Key) && Json.Str(sourceHosts, item.Key) != "local")
                    || (hosts.ContainsKey(item.Key) && Json.Str(hosts, item.Key) != "local")) continue;
            if (!db.MatchesThread(item.Key, Json.Str(sourceMap, projectId), home)) continue;
            assignments.Add(item.Key, new Dictionary<string, object> { { "projectId", projectId }, { "projectKind", "local" } });
            hosts[item.Key] = "local";
            changed = true;
        }
        // Assigning a thread sets changed, so thread moves alone are enough to trigger a write.
        if (!changed && added.Count == 0) return false;
        // Map returns detached empty maps for absent keys, so every result is stored back
        // explicitly.
        target[Projects] = targetProjects;
        targetMappings[targetHost] = targetMap;
        target[Mappings] = targetMappings;
        if (assignments.Count > 0) target[Assignments] = assignments;
        if (hosts.Count > 0) target[Hosts] = hosts;
        if (added.Count > 0) {
            // Added IDs follow the existing order, source order first and then the remaining
            // source keys. With target order [a], added {b, c} and source order [c], the result is
            // [a, c, b].
            target[Order] = Append(target.ContainsKey(Order) ? Strings(target, Order) : targetProjects.Keys.Where(id => !added.Contains(id)), Strings(source, Order).Concat(sourceProjects.Keys).Where(added.Contains));
            target[Pins] = Append(Strings(target, Pins), Strings(source, Pins).Where(added.Contains));
        }
        return true;
    }
    /// <summary>
    /// HashSet.Add returns false for IDs already seen, so duplicates are dropped and the first
    /// position wins.
    /// </summary>
    private static string[] Append(IEnumerable<string> existing, IEnumerable<string> incoming) {
        var seen = new HashSet<string>(existing, StringComparer.Ordinal);
        return existing.Concat(incoming.Where(seen.Add)).ToArray();
    }
    /// <summary>
    /// Matches host keys ignoring case. Two matches are a Conflict; with no match, the expected
    /// spelling is used.
    /// </summary>
    private static string HostKey(Dictionary<string, object> hosts, string expected) {
        string[] keys = hosts.Keys.Where(key => string.Equals(key, expected, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (keys.Length > 1) throw Conflict();
        return keys.Length == 1 ? keys[0] : expected;
    }
    /// <summary>
    /// An absent key yields a new empty map that is not attached to the state; a value that is not
    /// an object is invalid.
    /// </summary>
    private static Dictionary<string, object> Map(Dictionary<string, object> state, string key) {
        object raw;
        if (!state.TryGetValue(key, out raw)) return new Dictionary<string, object>();
        var value = raw as Dictionary<string, object>;
        if (value == null) throw InvalidState();
        return value;
    }
    /// <summary>
    /// The value must be an array whose items are all strings; an absent key yields an empty array.
    /// </summary>
    private static IEnumerable<string> Strings(Dictionary<string, object> state, string key) {
        object raw;
        if (!state.TryGetValue(key, out raw)) return new string[0];
        var values = raw as IList;
        if (values == null || values.Cast<object>().Any(item => !(item is string))) throw InvalidState();
        return values.Cast<string>().ToArray();
    }
    internal static UserError InvalidState() { return new UserError("無法確認 Codex 本機專案或側欄設定，已停止切換。請先在 Codex 確認專案正常顯示，再試一次。"); }
    private static UserError Conflict() { return new UserError("本機專案的名稱、路徑或 ID 有衝突，已停止切換以避免重複專案。"); }
    /// <summary>
    /// The id must equal its dictionary key. Only id, name, rootPaths, createdAt and updatedAt are
    /// allowed. There must be at least one root, and every root must be an absolute path.
    /// </summary>
    private sealed class Project {
        public readonly string Name;
        public readonly string[] Roots;
        public Project(string id, object value) {
            var project = value as Dictionary<string, object>;
            Name = Json.Str(project, "name");
            if (project == null || string.IsNullOrWhiteSpace(id) || id != Json.Str(project, "id") || string.IsNullOrWhiteSpace(Name) ||
                    project.Keys.Any(key => key != "id" && key != "name" && key != "rootPaths" && key != "createdAt" && key != "updatedAt")) throw InvalidState();
            Roots = Strings(project, "rootPaths").ToArray();
            if (Roots.Length == 0 || Roots.Any(root => !Path.IsPathRooted(root))) throw InvalidState();
        }
    }
}
}
