/*
 * Carries the departing account's local projects into the target account's saved sidebar state.
 * Prepare reads the state file and finds each account's globals: the root object for the current
 * owner, or an entry under inactive for anyone else. It then merges projects, server-id mappings,
 * local thread assignments, order and pins into those live dictionaries and serializes the result
 * without writing anything. Commit must follow: it re-reads the file, backs up the original bytes,
 * and writes the new bytes atomically. Any unexpected shape, naming conflict or concurrent edit
 * surfaces as a UserError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace CodexAccountSwitcher {
 internal sealed class ProjectSidebar {
  internal const string Owners = "electron-account-renderer-state-v1";
  internal const string Projects = "local-projects";
  internal const string Mappings = "app-server-project-id-by-legacy-project-id-by-host";
  internal const string Assignments = "thread-project-assignments";
  internal const string Hosts = "thread-project-membership-host-ids";
  internal const string Projectless = "projectless-thread-ids";
  internal const string Order = "project-order";
  internal const string Pins = "pinned-project-ids";
  internal const string FileName = ".codex-global-state.json", BackupName = ".codex-switcher-sidebar-backup";
  /// <summary>
  /// Caps the bytes read from disk, the serializer's MaxJsonLength and the size of the serialized
  /// output.
  /// </summary>
  private const int MaxFileBytes = 32 * 1024 * 1024;
  /// <summary>
  /// original is kept both to detect concurrent edits in Commit and to be written as the backup;
  /// updated is the full serialized merged state.
  /// </summary>
  private readonly string path; private readonly byte[] original, updated;
  private ProjectSidebar(string path, byte[] original, byte[] updated) {
   this.path = path; this.original = original; this.updated = updated;
  }
  /// <summary>
  /// Builds the lowercase hex SHA-256 of the JSON array [user id, account id], taken from the id
  /// token's auth claim object and from tokens. Returns null for null input or when either id
  /// contains anything but letters, digits, underscore or hyphen. A missing id makes Regex.IsMatch
  /// throw ArgumentNullException, which Prepare turns into InvalidState.
  /// </summary>
  internal static string OwnerKey(string raw) {
   if (raw == null) return null;
   var tokens = Json.Map(Json.Object(raw), "tokens");
   var claims = Account.ReadIdentityClaims(Json.Str(tokens, "id_token"));
   var auth = Json.Map(claims, "https://api.openai.com/auth");
   var user = Json.Str(auth, "chatgpt_user_id"); var account = Json.Str(tokens, "account_id");
   if (!Regex.IsMatch(user, "^[a-zA-Z0-9_-]+$") || !Regex.IsMatch(account, "^[a-zA-Z0-9_-]+$")) return null;
   using (var sha = SHA256.Create())
    return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Json.Encode(new[] { user, account })))).Replace("-", "").ToLowerInvariant();
  }
  /// <summary>
  /// Returns null when there is nothing to carry over: no old auth, no state file, no owners
  /// section, the same account on both sides, no source projects, or no change from Merge.
  /// </summary>
  internal static ProjectSidebar Prepare(string home, string oldAuth, string targetAuth, string sqliteHome = null) {
   var path = Path.Combine(home, FileName);
   if (oldAuth == null) return null;
   // Parse, path and database errors all collapse into InvalidState, including missing native
   // libraries or entry points.
   try {
    var original = Read(path); if (original == null) return null;
    var serializer = new JavaScriptSerializer { MaxJsonLength = MaxFileBytes };
    var state = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(original).TrimStart(new[] { '\uFEFF' }));
    if (state == null) throw InvalidState();
    if (!state.ContainsKey(Owners)) return null;
    var account = Map(state, Owners);
    // owner must be present; a null value is accepted, but any non-string value is rejected.
    if (!account.TryGetValue("owner", out var value) || (value != null && value as string == null)) throw InvalidState();
    var owner = value as string; var inactive = Map(account, "inactive");
    // The active owner must not also have an inactive copy, since its globals would then be
    // ambiguous.
    if (owner != null && inactive.ContainsKey(owner)) throw InvalidState();
    var oldKey = OwnerKey(oldAuth); var targetKey = OwnerKey(targetAuth); if (oldKey == null || targetKey == null) throw InvalidState();
    if (oldKey == targetKey) return null;
    var oldGlobals = Globals(state, inactive, owner, oldKey);
    // Refuses when the old account has no recorded globals while the root still holds projects,
    // because those projects cannot be attributed to the old account.
    if (owner != oldKey && !inactive.ContainsKey(oldKey) && Map(state, Projects).Count > 0) throw InvalidState();
    // The globals returned here are live references into state, so Merge's edits appear in the
    // serialized output.
    var sourceProjects = Map(oldGlobals, Projects); if (sourceProjects.Count == 0) return null;
    var targetGlobals = Globals(state, inactive, owner, targetKey);
    // For example, a home of C:\data\home\ gives the host key local:C:\data\home.
    var host = "local:" + Path.GetFullPath(home).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    var dbPath = Path.Combine(sqliteHome ?? home, "state_5.sqlite");
    // A missing database is mapped to the Offline flag so it is rejected along with directories
    // and reparse points.
    var dbAttributes = File.Exists(dbPath) ? File.GetAttributes(dbPath) : FileAttributes.Offline;
    if ((dbAttributes & (FileAttributes.Directory | FileAttributes.ReparsePoint | FileAttributes.Offline)) != 0) throw InvalidState();
    using (var db = new SidebarDatabase(dbPath)) {
     if (!Merge(oldGlobals, targetGlobals, host, sourceProjects, db, home)) return null;
    }
    // A target with no entry yet gets a fresh inactive entry holding empty atoms and the merged
    // globals; an owning target was already edited in place at the root.
    if (owner != targetKey && !inactive.ContainsKey(targetKey)) {
     inactive.Add(targetKey, new Dictionary<string, object> { { "atoms", new Dictionary<string, object>() }, { "globals", targetGlobals } });
     account["inactive"] = inactive;
    }
    var output = Encoding.UTF8.GetBytes(serializer.Serialize(state));
    if (output.Length > MaxFileBytes) throw InvalidState();
    return new ProjectSidebar(path, original, output);
   } catch (ArgumentException) { throw InvalidState(); }
   catch (InvalidOperationException) { throw InvalidState(); }
   catch (DllNotFoundException) { throw InvalidState(); }
   catch (EntryPointNotFoundException) { throw InvalidState(); }
  }
  internal void Commit(Action confirmQuiet) {
   ConfirmOriginal();
   // An existing backup directory that is a reparse point is rejected.
   var backup = Path.Combine(Path.GetDirectoryName(path), BackupName);
   if (Directory.Exists(backup) && (File.GetAttributes(backup) & FileAttributes.ReparsePoint) != 0) throw InvalidState();
   Files.PrivateDirectory(backup);
   // The backup is written before the state file is replaced, and the same backup file name is
   // overwritten on each switch.
   Files.AtomicWrite(Path.Combine(backup, "sidebar-before-switch.json"), original);
   // The callback runs confirmQuiet and then checks the file once more, so an edit made during the
   // switch still aborts it.
   Files.AtomicWrite(path, updated, () => { confirmQuiet(); ConfirmOriginal(); });
  }
  private void ConfirmOriginal() {
   var current = Read(path);
   // Compares byte for byte; a file that has disappeared also aborts.
   if (current == null || !current.SequenceEqual(original)) throw new UserError("Codex 側欄設定剛剛改變，已取消切換。請完全結束 Codex 後重試。");
  }
  /// <summary>
  /// Returns null only when the file does not exist. A reparse point, an oversized file or a short
  /// read raises InvalidState.
  /// </summary>
  private static byte[] Read(string path) {
   try {
    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw InvalidState();
    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
     if (stream.Length > MaxFileBytes) throw InvalidState();
     var bytes = new byte[(int)stream.Length]; var offset = 0;
     // Stream.Read may return fewer bytes than asked, so reading loops; zero bytes before the end
     // means the file shrank.
     while (offset < bytes.Length) { int read = stream.Read(bytes, offset, bytes.Length - offset); if (read == 0) throw InvalidState(); offset += read; }
     return bytes;
    }
   } catch (FileNotFoundException) { return null; }
  }
  /// <summary>
  /// An unknown key gets an empty dictionary that is not attached to state. An inactive entry must
  /// contain both atoms and globals, and atoms must be an object.
  /// </summary>
  private static Dictionary<string, object> Globals(Dictionary<string, object> state, Dictionary<string, object> inactive, string owner, string key) {
   if (owner == key) return state;
   if (!inactive.ContainsKey(key)) return new Dictionary<string, object>();
   var entry = Map(inactive, key); if (!entry.ContainsKey("atoms") || !entry.ContainsKey("globals")) throw InvalidState();
   Map(entry, "atoms"); return Map(entry, "globals");
  }
  /// <summary>
  /// Returns false when nothing would change, so Prepare writes nothing.
  /// </summary>
  private static bool Merge(Dictionary<string, object> source, Dictionary<string, object> target, string host, Dictionary<string, object> sourceProjects, SidebarDatabase db, string home) {
   // The target mapping is looked up with the key found in the source, so host keys that differ
   // only in case still line up.
   var sourceMap = Map(source, Mappings); var key = HostKey(sourceMap, host); var sourceServerIds = Map(sourceMap, key);
   var targetMap = Map(target, Mappings); var targetKey = HostKey(targetMap, key); var targetServerIds = Map(targetMap, targetKey);
   var targetProjects = Map(target, Projects);
   var projects = targetProjects.ToDictionary(item => item.Key, item => new Project(item.Key, item.Value));
   var added = new HashSet<string>(StringComparer.Ordinal); bool changed = false;
   foreach (var item in sourceProjects) {
    var project = new Project(item.Key, item.Value);
    var serverId = Json.Str(sourceServerIds, item.Key);
    // Each source project needs a nonblank server id that no other project in either mapping uses,
    // and that agrees with any target mapping already present for the same id.
    if (string.IsNullOrWhiteSpace(serverId) || sourceServerIds.Any(entry => entry.Key != item.Key && object.Equals(entry.Value, serverId)) ||
        targetServerIds.Any(entry => entry.Key != item.Key && object.Equals(entry.Value, serverId)) ||
        (targetServerIds.ContainsKey(item.Key) && !object.Equals(targetServerIds[item.Key], serverId))) throw Conflict();
    // Names are compared case-insensitively against all target projects, including those added
    // earlier in this loop.
    if (projects.Any(entry => entry.Key != item.Key && string.Equals(entry.Value.Name, project.Name, StringComparison.OrdinalIgnoreCase))) throw Conflict();
    Project existing; var hasExisting = projects.TryGetValue(item.Key, out existing);
    if (hasExisting && !existing.Roots.SequenceEqual(project.Roots, StringComparer.OrdinalIgnoreCase)) throw Conflict();
    // A database mismatch is treated as invalid state rather than as a conflict.
    if (!db.MatchesProject(serverId, project.Name, hasExisting ? existing.Name : project.Name, project.Roots)) throw InvalidState();
    // The source's value object itself is inserted, so after serialization source and target hold
    // the same project data.
    if (!hasExisting) { projects.Add(item.Key, project); targetProjects.Add(item.Key, item.Value); added.Add(item.Key); }
    if (!targetServerIds.ContainsKey(item.Key)) { targetServerIds.Add(item.Key, serverId); changed = true; }
   }
   var assignments = Map(target, Assignments); var hosts = Map(target, Hosts); var sourceHosts = Map(source, Hosts);
   // Threads the target lists as projectless are never assigned.
   var projectless = new HashSet<string>(Strings(target, Projectless), StringComparer.Ordinal);
   foreach (var item in Map(source, Assignments)) {
    var entry = item.Value as Dictionary<string, object>; var projectId = Json.Str(entry, "projectId");
    if (Json.Str(entry, "projectKind") != "local" || !sourceProjects.ContainsKey(projectId) || projectless.Contains(item.Key) || assignments.ContainsKey(item.Key)) continue;
    if (sourceHosts.ContainsKey(item.Key) && Json.Str(sourceHosts, item.Key) != "local") continue;
    if (hosts.ContainsKey(item.Key) && Json.Str(hosts, item.Key) != "local") continue;
    // A thread the database does not confirm is skipped silently instead of stopping the switch.
    if (!db.MatchesThread(item.Key, Json.Str(sourceServerIds, projectId), home)) continue;
    assignments.Add(item.Key, new Dictionary<string, object> { { "projectId", projectId }, { "projectKind", "local" } }); hosts[item.Key] = "local"; changed = true;
   }
   if (!changed && added.Count == 0) return false;
   // Writes back maps that Map may have created detached.
   target[Projects] = targetProjects; targetMap[targetKey] = targetServerIds; target[Mappings] = targetMap;
   if (assignments.Count > 0) target[Assignments] = assignments;
   if (hosts.Count > 0) target[Hosts] = hosts;
   if (added.Count > 0) {
    // With no target order, the existing non-added projects come first in dictionary order. The
    // added ids follow in source order, then in sourceProjects order. For example, target [a],
    // source order [c,b] and added {b,c,d} give [a,c,b,d].
    target[Order] = Append(target.ContainsKey(Order) ? Strings(target, Order) : targetProjects.Keys.Where(id => !added.Contains(id)),
     Strings(source, Order).Concat(sourceProjects.Keys).Where(added.Contains));
    // Only pins of newly added projects are copied, in the source's pin order.
    target[Pins] = Append(Strings(target, Pins), Strings(source, Pins).Where(added.Contains));
   }
   return true;
  }
  /// <summary>
  /// Existing entries are kept as they are, duplicates included. Incoming ids are appended only the
  /// first time they are seen.
  /// </summary>
  private static string[] Append(IEnumerable<string> existing, IEnumerable<string> incoming) {
   var seen = new HashSet<string>(existing, StringComparer.Ordinal);
   return existing.Concat(incoming.Where(seen.Add)).ToArray();
  }
  /// <summary>
  /// For example, a stored key local:C:\X matches the expected key local:c:\x and keeps its stored
  /// spelling. Two case variants raise Conflict, and no match returns the expected key.
  /// </summary>
  private static string HostKey(Dictionary<string, object> hosts, string expected) {
   var keys = hosts.Keys.Where(key => string.Equals(key, expected, StringComparison.OrdinalIgnoreCase)).ToArray();
   if (keys.Length > 1) throw Conflict(); return keys.Length == 1 ? keys[0] : expected;
  }
  /// <summary>
  /// A missing key gives a new detached dictionary; a present value that is not an object,
  /// including null, raises InvalidState.
  /// </summary>
  private static Dictionary<string, object> Map(Dictionary<string, object> state, string key) {
   if (!state.TryGetValue(key, out var value)) return new Dictionary<string, object>();
   if (value as Dictionary<string, object> == null) throw InvalidState(); return (Dictionary<string, object>)value;
  }
  /// <summary>
  /// A missing key gives an empty sequence; the value must be a list holding only non-null strings.
  /// </summary>
  private static IEnumerable<string> Strings(Dictionary<string, object> state, string key) {
   if (!state.TryGetValue(key, out var value)) return new string[0];
   var list = value as System.Collections.IList;
   if (list == null || list.Cast<object>().Any(item => item as string == null)) throw InvalidState();
   return list.Cast<string>().ToArray();
  }
  internal static UserError InvalidState() => new UserError("無法確認 Codex 本機專案或側欄設定，已停止切換。請先在 Codex 確認專案正常顯示，再試一次。");
  private static UserError Conflict() => new UserError("本機專案的名稱、路徑或 ID 有衝突，已停止切換以避免重複專案。");
  /// <summary>
  /// Accepts only objects whose id equals the key, with a nonblank name, at least one rooted root
  /// path, and no fields other than id, name, rootPaths, createdAt and updatedAt.
  /// </summary>
  private sealed class Project {
   public readonly string Name; public readonly string[] Roots;
   public Project(string id, object value) {
    var data = value as Dictionary<string, object>; Name = Json.Str(data, "name");
    if (data == null || string.IsNullOrWhiteSpace(id) || id != Json.Str(data, "id") || string.IsNullOrWhiteSpace(Name) ||
        data.Keys.Any(key => key != "id" && key != "name" && key != "rootPaths" && key != "createdAt" && key != "updatedAt")) throw InvalidState();
    Roots = Strings(data, "rootPaths").ToArray();
    if (Roots.Length == 0 || Roots.Any(root => !Path.IsPathRooted(root))) throw InvalidState();
   }
  }
 }
}
