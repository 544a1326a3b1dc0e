/*
 * Runs the application's self-test suite and writes a JSON pass/fail summary to the given output
 * path. Run makes a uniquely named scratch folder beside the output file, then runs named checks
 * one at a time through a single recorder delegate, which is also handed to the other test
 * classes. Failures are caught per test and never stop the run. Auth builds token-shaped
 * credential JSON that many tests share. Check and Reject are the assertion primitives, and
 * InstalledFixture builds fake package folders for the app-discovery tests.
 */
namespace CodexAccountSwitcher {
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.IO;
  using System.Diagnostics;
  using System.Text;
  using System.Security.AccessControl;
  using System.Security.Principal;
  using System.Threading;
  using System.Linq;

  public static class SelfTests {
    /// <summary>
    /// Builds the middle segment of a three-part id token by base64url-encoding the claims JSON:
    /// padding is trimmed, '+' becomes '-' and '/' becomes '_'. The first and last segments are
    /// fixed literals. The user value fills both the subject claim and the nested user id, so two
    /// calls with the same user and workspace differ only in what the caller varies, such as the
    /// refresh token.
    /// </summary>
    public static string Auth(string user, string workspace, string email, string plan, string refresh) { var claims = new Dictionary<string, object> {{"sub", user}, {"email", email}, {"https://api.openai.com/auth", new Dictionary<string, object>{{"chatgpt_plan_type", plan}, {"chatgpt_user_id", user}}}}; var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Encode(claims))).TrimEnd('=').Replace('+', '-').Replace('/', '_'); return Json.Encode(new { auth_mode = "chatgpt", tokens = new { id_token = "test." + payload + ".signature", access_token = "fake-access", refresh_token = refresh, account_id = workspace }, last_refresh = "2000-01-01T00:00:00Z" }); }
    static void Check(bool condition) { if (!condition) throw new Exception("Assertion failed"); }
    /// <summary>
    /// Any exception counts as rejection, including one thrown by a Check inside the operation. If
    /// the operation completes, Check(false) throws and the surrounding test fails.
    /// </summary>
    static void Reject(Action operation) { var rejected = false; try { operation(); } catch { rejected = true; } Check(rejected); }
    public static int Run(string output) {
      // GetFullPath resolves a relative output path against the current directory, so scratch data
      // always sits beside the summary file. The GUID "N" format (32 hex digits, no hyphens) keeps
      // concurrent or leftover runs from colliding.
      var root = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output)), "test-data-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root); MissingFacility.Watch(root);
      var passed = new List<string>(); var failed = new List<string>(); var skipped = new List<string>();
      // Each test runs synchronously at the moment it is registered, so registration order is
      // execution order. Folders created under root by earlier tests are still present for later
      // ones. ex.ToString() keeps the exception type and stack trace in the failure entry.
      Action<string, Action> test = (name, action) => { MissingFacility.Begin(); try { action(); passed.Add(name); } catch (Exception ex) { var facility = MissingFacility.Of(name, ex); if (facility != null) skipped.Add(name + ": " + facility); else failed.Add(name + ": " + ex.ToString()); } };
      // Test classes receive the same recorder, so their results land in these two lists. Only
      // some of them are also given the scratch root.
      RosterUpdateTests.Register(test, root);
      // The "operation name" here is itself the secret string, so it must be classified as
      // "unknown" rather than echoed back. Neither the JSON form nor the described text may
      // contain the path, the token-like text or the exception's Data entry. The description must
      // still carry the error code but not the in-use wording reserved for sharing errors.
      test("Operation diagnostics omit raw paths credentials messages exception data and unknown operation names", () => { var secret = Path.Combine(root, "private-sentinel") + " fake-access-sentinel"; var exception = new IOException(secret); exception.Data["private"] = secret; var diagnostic = OperationDiagnostics.Project(exception, secret); var serialized = Json.Encode(diagnostic); var described = OperationDiagnostics.Describe(diagnostic); Check(!serialized.Contains(secret) && !described.Contains(secret) && !serialized.Contains("fake-access-sentinel")); Check(diagnostic.Operation == "unknown" && diagnostic.Origin == "unknown" && diagnostic.Reason == "unspecified"); Check(!described.Contains("占用") && described.Contains(diagnostic.Code)); });
      // The Win32 code 32 sits on the inner exception, so Project has to look through the
      // IOException wrapper to report it. Neither the outer message nor the native message may
      // reach the serialized record.
      test("Operation diagnostics preserve a nested native sharing code without copying native error text", () => { var owner = new IOException("outer-private-sentinel", new Win32Exception(32, "native-private-sentinel")); var diagnostic = OperationDiagnostics.Project(owner, "OpenCodexApp"); Check(diagnostic.Win32Code == 32 && diagnostic.Operation == "OpenCodexApp"); Check(OperationDiagnostics.Describe(diagnostic).Contains("占用")); var serialized=Json.Encode(diagnostic); Check(!serialized.Contains("outer-private-sentinel") && !serialized.Contains("native-private-sentinel")); });
      // Only an exact message match yields the "metadata-owner" reason: the same text with a
      // suffix falls back to "unspecified" and drops the suffix. UnauthorizedAccessException maps
      // to the "access" category with Win32 code 5, and its description carries the permission
      // wording.
      test("Operation diagnostics classify only exact known metadata reasons and distinguish access errors", () => { var exact=OperationDiagnostics.Project(new IOException("Desktop metadata owner changed."),"StartDesktopControlCore"); var prefixed=OperationDiagnostics.Project(new IOException("Desktop metadata owner changed. private-sentinel"),"RunManual"); var access=OperationDiagnostics.Project(new UnauthorizedAccessException("private-sentinel"),"InspectRuntimes"); Check(exact.Reason=="metadata-owner" && OperationDiagnostics.Describe(exact).Contains("擁有者")); Check(prefixed.Reason=="unspecified" && !Json.Encode(prefixed).Contains("private-sentinel")); Check(access.Category=="access" && access.Win32Code==5 && OperationDiagnostics.Describe(access).Contains("權限")); });
      // The record lands at diagnostics/last-error.json under the data root. It must stay under
      // 4096 characters and have exactly nine top-level fields. After a second save the folder
      // holds one file, so replacement leaves no temporary or earlier copy beside it.
      test("Operation diagnostics save one bounded content-free private record and replace it safely", () => { var dataRoot=Path.Combine(root,"safe-diagnostics"); var first=OperationDiagnostics.Project(new IOException("private-sentinel"),"OpenCodexApp"); Check(OperationDiagnostics.TrySave(dataRoot,first)); var target=Path.Combine(dataRoot,"diagnostics","last-error.json"); var serialized=File.ReadAllText(target); Check(serialized.Length<4096 && !serialized.Contains("private-sentinel")); Check(Json.Object(serialized).Count==9 && Json.Str(Json.Object(serialized),"Operation")=="OpenCodexApp"); var later=OperationDiagnostics.Project(new IOException("Desktop control response was lost."),"RunManual"); Check(OperationDiagnostics.TrySave(dataRoot,later)); Check(Directory.GetFiles(Path.GetDirectoryName(target)).Length==1); });
      // The data root is an existing plain file, so no diagnostics folder can be made under it.
      // TrySave must report false instead of throwing, and the fixture file's text must be
      // unchanged.
      test("A diagnostics write failure never throws or removes the visible error code", () => { var blockedPath=Path.Combine(root,"not-a-storage-directory"); File.WriteAllText(blockedPath,"fixture"); var diagnostic=OperationDiagnostics.Project(new IOException("private-sentinel"),"RunManual"); Check(!OperationDiagnostics.TrySave(blockedPath,diagnostic)); Check(OperationDiagnostics.Describe(diagnostic).Contains(diagnostic.Code) && File.ReadAllText(blockedPath)=="fixture"); });
      // Every Allow rule, inherited or explicit, must name either the current user or LocalSystem,
      // and inheritance from the parent must be cut off. The second PrivateDirectory call on the
      // now-existing folder must keep the same owner.
      test("Private data directory creation explicitly owns and protects data for the current Windows user", () => { var directory=Path.Combine(root,"explicit-private-owner"); Files.PrivateDirectory(directory); var owner=WindowsIdentity.GetCurrent().User; var security=Directory.GetAccessControl(directory); Check(security.GetOwner(typeof(SecurityIdentifier)).Equals(owner) && security.AreAccessRulesProtected); foreach(FileSystemAccessRule rule in security.GetAccessRules(true,true,typeof(SecurityIdentifier))) Check(rule.AccessControlType!=AccessControlType.Allow || rule.IdentityReference.Equals(owner) || rule.IdentityReference.Equals(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null))); Files.PrivateDirectory(directory); Check(Directory.GetAccessControl(directory).GetOwner(typeof(SecurityIdentifier)).Equals(owner)); });
      // The loop writes twice to the same target. The first pass covers creation and the second
      // covers replacement. After each pass the owner, protected rules and contents are checked,
      // and the folder must hold exactly one file, so no temporary file is left behind.
      test("Atomic writes explicitly own each new private file and retain ownership through replacement", () => { var directory=Path.Combine(root,"explicit-file-owner"); Files.PrivateDirectory(directory); var target=Path.Combine(directory,"private.json"); var owner=WindowsIdentity.GetCurrent().User; foreach(var contents in new []{"first-fixture","replacement-fixture"}){ Files.AtomicWrite(target,Encoding.UTF8.GetBytes(contents),null); var security=File.GetAccessControl(target); Check(security.GetOwner(typeof(SecurityIdentifier)).Equals(owner) && security.AreAccessRulesProtected); Check(File.ReadAllText(target)==contents && Directory.GetFiles(directory).Length==1); foreach(FileSystemAccessRule rule in security.GetAccessRules(true,true,typeof(SecurityIdentifier))) Check(rule.AccessControlType!=AccessControlType.Allow || rule.IdentityReference.Equals(owner) || rule.IdentityReference.Equals(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null))); } });
      ProcessInspectorTests.Register(test);
      SwitchWorkflowTests.Register(test);
      ProjectSidebarTests.Register(test,root);
      LocalCodexSnapshotTests.Register(test,root);
      UsageModelTests.Register(test);
      UsageSessionTests.Register(test);
      AccountOrderTests.Register(test);
      // A class whose registration itself cannot load (its window types are missing) is recorded
      // as one entry under its own name.
      try { AccountUiTests.Register(test); } catch (Exception ex) { test("AccountUiTests", () => { throw ex; }); }
      AutoSwitchTests.Register(test);
      QuotaResetTests.Register(test);
      QuotaResetIntegrationTests.Register(test);
      ManagedRuntimeClientTests.Register(test);
      ManagedBridgeTests.Register(test);
      DesktopNativeTests.Register(test);
      DesktopLocalWorkPolicyTests.Register(test);
      DesktopWebSocketTests.Register(test);
      DesktopSessionTests.Register(test);
      RuntimeCoordinatorTests.Register(test);
      DesktopAutoStartTests.Register(test);
      ContinuationTicketTests.Register(test);
      ContinuationAdmissionTests.Register(test);
      DesktopConversationClientTests.Register(test);
      DesktopContinuationWorkflowTests.Register(test);
      DesktopAppRelayTests.Register(test);
      // a and updated share user and workspace and differ only in refresh token, so the tests
      // treat them as one identity at two token versions. b is a separate identity in another
      // workspace.
      var a = Auth("u1", "ws1", "one@example.com", "plus", "fake-refresh-old");
      var b = Auth("u2", "ws2", "two@example.com", "pro", "fake-refresh-b");
      var updated = Auth("u1", "ws1", "one@example.com", "plus", "fake-refresh-rotated");
      // The package folder name carries name, version, architecture and publisher id, and it sits
      // under a folder with a space and non-ASCII characters. The manifest lists a helper
      // application before the main one, which the next test relies on.
      var package = Path.Combine(root, "package 測試", "OpenAI.Codex_1.0.0.0_x64__2p2nqsd0c76g0"); var packagedExe = Path.Combine(package, "app", "ChatGPT.exe"); Directory.CreateDirectory(Path.GetDirectoryName(packagedExe)); File.WriteAllText(packagedExe, "test-only"); var manifest = "<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\"><Applications><Application Id=\"Helper\" Executable=\"app/resources/helper.exe\"/><Application Id=\"App\" Executable=\"app/ChatGPT.exe\"/></Applications></Package>"; File.WriteAllText(Path.Combine(package, "AppxManifest.xml"), manifest);
      // The manifest's first entry is the helper, so returning "!App" shows Resolve matches the
      // executable's relative path to its declared application. The id is built from the family
      // part of the folder name, with version and architecture dropped.
      test("Packaged executable resolves the matching application, not the first manifest entry", () => Check(DesktopLauncher.Resolve(packagedExe).AppUserModelId == "OpenAI.Codex_2p2nqsd0c76g0!App"));
      test("Package upgrades retain a stable activation identity", () => { var upgraded = Path.Combine(root, "OpenAI.Codex_2.0.0.0_x64__2p2nqsd0c76g0"); Directory.CreateDirectory(Path.Combine(upgraded, "app")); var upgradedExe = Path.Combine(upgraded, "app", "ChatGPT.exe"); File.WriteAllText(upgradedExe, "test-only"); File.WriteAllText(Path.Combine(upgraded, "AppxManifest.xml"), manifest); Check(DesktopLauncher.Resolve(upgradedExe).AppUserModelId == DesktopLauncher.Resolve(packagedExe).AppUserModelId); });
      // Launch receives an activation delegate (id to process result) and a direct-launch delegate
      // (path to result). A packaged target must return the activation delegate's 42 and never set
      // the direct flag.
      test("Packaged launch dispatches only to Windows activation", () => { var direct = false; string activated = null; var result = DesktopLauncher.Launch(DesktopLauncher.Resolve(packagedExe), id => { activated = id; return 42; }, executable => { direct = true; return 1; }); Check(result == 42 && activated == "OpenAI.Codex_2p2nqsd0c76g0!App" && !direct); });
      // The activation delegate throws, and Launch must let that failure out rather than trying
      // the direct delegate.
      test("Failed package activation never falls back to direct executable launch", () => { var direct = false; Reject(() => DesktopLauncher.Launch(DesktopLauncher.Resolve(packagedExe), id => { throw new UserError("Test failure"); }, executable => { direct = true; return 1; })); Check(!direct); });
      // The executable lies outside any package folder. The activation delegate throws if reached,
      // and the test only passes when the direct delegate receives the exact path.
      test("Unpackaged applications retain normal executable launch", () => { var executable = Path.Combine(root, "portable.exe"); File.WriteAllText(executable, "test-only"); string launched = null; DesktopLauncher.Launch(DesktopLauncher.Resolve(executable), id => { throw new Exception(); }, exe => { launched = exe; return 1; }); Check(launched == executable); });
      // Two rejected cases: a WindowsApps folder whose name does not parse as a package, and an
      // executable inside the valid package that no manifest entry declares.
      test("Unrecognized WindowsApps executables fail safely", () => { var unknown = Path.Combine(root, "WindowsApps", "UnknownPackage", "app"); Directory.CreateDirectory(unknown); var exe = Path.Combine(unknown, "ChatGPT.exe"); File.WriteAllText(exe, "test-only"); Reject(() => DesktopLauncher.Resolve(exe)); File.WriteAllText(Path.Combine(package, "app", "other.exe"), "test-only"); Reject(() => DesktopLauncher.Resolve(Path.Combine(package, "app", "other.exe"))); });
      // With no registered package names the result must be null.
      test("An empty current-user package registration does not invent an installed app", () => Check(DesktopLauncher.InstalledExecutable(new string[0], name => { throw new Exception("No package path should be requested"); }) == null));
      // Discovery works only from the given package names and the path-lookup delegate. The check
      // inside the delegate and the counter require exactly one lookup, for the listed name.
      test("Registered app discovery works without a running process or a WindowsApps directory scan", () => { var fullName = "OpenAI.Codex_1.0.0.1_x64__2p2nqsd0c76g0"; var folder = InstalledFixture(root, "registered packages 測試", fullName, "ChatGPT.exe", "app/ChatGPT.exe"); var pathQueries = 0; var executable = DesktopLauncher.InstalledExecutable(new [] { fullName }, name => { Check(name == fullName); pathQueries++; return folder; }); Check(executable == Path.Combine(folder, "app", "ChatGPT.exe") && pathQueries == 1); });
      // Both executable names exist on disk, but the manifest declares only the newer one. The
      // result follows the manifest, not whichever file happens to be present.
      test("Registered app discovery supports Codex executable branding", () => { var fullName = "OpenAI.Codex_1.0.0.2_x64__2p2nqsd0c76g0"; var folder = InstalledFixture(root, "branding", fullName, "Codex.exe", "app/Codex.exe"); File.WriteAllText(Path.Combine(folder, "app", "ChatGPT.exe"), "obsolete-branding-test-only"); Check(DesktopLauncher.InstalledExecutable(new [] { fullName }, name => folder) == Path.Combine(folder, "app", "Codex.exe")); });
      // The manifest may point to a folder other than app. IsRegisteredExecutable must accept the
      // file when the lookup returns its package folder and refuse it when the lookup returns the
      // parent. ProcessInspector must then classify a process at that path as the desktop kind.
      test("Registered app discovery follows the manifest to an alternate desktop location", () => { var fullName = "OpenAI.Codex_1.0.0.20_x64__2p2nqsd0c76g0"; var folder = Path.Combine(root, "alternate location", fullName); var desktopExe = Path.Combine(folder, "desktop", "Codex.exe"); Directory.CreateDirectory(Path.GetDirectoryName(desktopExe)); File.WriteAllText(desktopExe, "test-only"); File.WriteAllText(Path.Combine(folder, "AppxManifest.xml"), "<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\"><Applications><Application Id=\"App\" Executable=\"desktop/Codex.exe\"/></Applications></Package>"); Check(DesktopLauncher.InstalledExecutable(new [] { fullName }, name => folder) == desktopExe); Check(DesktopLauncher.IsRegisteredExecutable(desktopExe, name => { Check(name == fullName); return folder; })); Check(!DesktopLauncher.IsRegisteredExecutable(desktopExe, name => Path.GetDirectoryName(folder))); Check(ProcessInspector.Classify(new ProcessSnapshot { Name = "Codex.exe", ExecutablePath = desktopExe }).Kind == "Desktop"); });
      // Both declared targets exist on disk: one under app/resources and one reached through "../"
      // outside the package. Discovery must return null, and the resources executable must not
      // count as registered.
      test("Registered app discovery excludes CLI resources and paths outside the package", () => { var fullName = "OpenAI.Codex_1.0.0.21_x64__2p2nqsd0c76g0"; var folder = Path.Combine(root, "unsafe locations", fullName); var existingCli = Path.Combine(folder, "app", "resources", "codex.exe"); Directory.CreateDirectory(Path.GetDirectoryName(existingCli)); File.WriteAllText(existingCli, "test-only"); File.WriteAllText(Path.Combine(folder, "AppxManifest.xml"), "<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\"><Applications><Application Id=\"Cli\" Executable=\"app/resources/codex.exe\"/><Application Id=\"Outside\" Executable=\"../Codex.exe\"/></Applications></Package>"); File.WriteAllText(Path.Combine(Path.GetDirectoryName(folder), "Codex.exe"), "test-only"); Check(DesktopLauncher.InstalledExecutable(new [] { fullName }, name => folder) == null); Check(!DesktopLauncher.IsRegisteredExecutable(existingCli, name => folder)); });
      test("Registered app discovery selects the newest numeric package version", () => { var older = "OpenAI.Codex_1.0.0.9_x64__2p2nqsd0c76g0"; var newer = "OpenAI.Codex_1.0.0.10_x64__2p2nqsd0c76g0"; var folders = new Dictionary<string, string> { {older, InstalledFixture(root, "version order", older, "ChatGPT.exe", "app/ChatGPT.exe")}, {newer, InstalledFixture(root, "version order", newer, "ChatGPT.exe", "app/ChatGPT.exe")} }; Check(DesktopLauncher.InstalledExecutable(new [] { older, newer }, name => folders[name]) == Path.Combine(folders[newer], "app", "ChatGPT.exe")); });
      // Versions 12 and 11 outrank 10. Version 12's lookup throws and version 11's folder is
      // empty, so discovery must skip both and still return version 10's executable.
      test("One missing or unreadable registered package does not hide another installed app", () => { var unreadable = "OpenAI.Codex_1.0.0.12_x64__2p2nqsd0c76g0"; var missing = "OpenAI.Codex_1.0.0.11_x64__2p2nqsd0c76g0"; var valid = "OpenAI.Codex_1.0.0.10_x64__2p2nqsd0c76g0"; var folder = InstalledFixture(root, "stale registration", valid, "ChatGPT.exe", "app/ChatGPT.exe"); var absent = Path.Combine(root, "stale registration", missing); Directory.CreateDirectory(absent); Check(DesktopLauncher.InstalledExecutable(new [] { unreadable, missing, valid }, name => { if (name == unreadable) throw new IOException("Synthetic registration changed during discovery"); return name == missing ? absent : folder; }) == Path.Combine(folder, "app", "ChatGPT.exe")); });
      // Same version and publisher suffix, but a different name prefix. The package is ignored
      // even though its manifest and executable are well formed.
      test("Registered app discovery rejects unrelated package families", () => { var fullName = "Other.Codex_1.0.0.1_x64__2p2nqsd0c76g0"; var folder = InstalledFixture(root, "unrelated registration", fullName, "ChatGPT.exe", "app/ChatGPT.exe"); Check(DesktopLauncher.InstalledExecutable(new [] { fullName }, name => folder) == null); });
      // First fixture: the file exists but the manifest declares a resources path that does not.
      // Second fixture, same package name in another folder: a helper executable that is both
      // declared and present. Both yield null, so only the expected app executable names qualify.
      test("Registered app discovery rejects executables that do not match a manifest application", () => { var resourceOnly = "OpenAI.Codex_1.0.0.3_x64__2p2nqsd0c76g0"; var folder = InstalledFixture(root, "manifest mismatch", resourceOnly, "ChatGPT.exe", "app/resources/codex.exe"); Check(DesktopLauncher.InstalledExecutable(new [] { resourceOnly }, name => folder) == null); folder = InstalledFixture(root, "helper only", resourceOnly, "helper.exe", "app/helper.exe"); Check(DesktopLauncher.InstalledExecutable(new [] { resourceOnly }, name => folder) == null); });
      // The last case blanks the access token of otherwise valid credentials, so a missing token
      // alone must make parsing fail.
      test("Reject malformed / API-key / partial credentials", () => { Reject(() => Account.Parse("{}")); Reject(() => Account.Parse("not-json")); Reject(() => Account.Parse("{\"auth_mode\":\"apikey\",\"OPENAI_API_KEY\":\"fake\"}")); Reject(() => Account.Parse(a.Replace("fake-access", ""))); });
      // Same workspace, different user, so the parsed ids must differ. This would fail if identity
      // were keyed on the workspace alone.
      test("Identity separates users sharing a workspace", () => Check(Account.Parse(a).Id != Account.Parse(Auth("u2", "ws1", "two@example.com", "plus", "f")).Id));
      // The stored file is read as UTF-8 text to show that neither the refresh token nor the email
      // appears in plain form. A fresh Vault on the same folder must then return the exact
      // original credential string and label.
      test("DPAPI round trip; no readable token or email on disk", () => { var dir = Path.Combine(root, "vault-roundtrip"); var v1 = new Vault(dir); v1.Upsert(a, "Personal"); v1.Save(); var file = Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(dir, "accounts.dpapi"))); Check(!file.Contains("fake-refresh") && !file.Contains("one@example.com")); var reloaded = new Vault(dir); Check(reloaded.Data.Accounts.Single().Auth == a); Check(reloaded.Data.Accounts.Single().Label == "Personal"); });
      // The second upsert has the same identity with a rotated token and a null label. The single
      // entry takes the new credentials while keeping the earlier label.
      test("Updating a refreshed token preserves label and deduplicates", () => { var v = new Vault(Path.Combine(root, "dedupe")); v.Upsert(a, "Personal"); v.Upsert(updated, null); Check(v.Data.Accounts.Count == 1 && v.Data.Accounts[0].Auth == updated && v.Data.Accounts[0].Label == "Personal"); });
      // Both settings start false on a new vault and survive a save and a reload through a second
      // Vault instance.
      test("Monitoring and interruption require opt-in and persist in the encrypted vault", () => { var dir = Path.Combine(root, "monitor-settings"); var vault = new Vault(dir); Check(!vault.Data.AutoMonitorEnabled && !vault.Data.AllowInterrupt); vault.Data.AutoMonitorEnabled = true; vault.Data.AllowInterrupt = true; vault.Save(); var reloaded = new Vault(dir); Check(reloaded.Data.AutoMonitorEnabled && reloaded.Data.AllowInterrupt); });
      // The constructor must throw on unreadable contents and leave the corrupted bytes in place.
      test("Corrupted vault fails without overwriting original", () => { var dir = Path.Combine(root, "corrupt"); Directory.CreateDirectory(dir); var path = Path.Combine(dir, "accounts.dpapi"); File.WriteAllText(path, "broken"); Reject(() => new Vault(dir)); Check(File.ReadAllText(path) == "broken"); });
      // The third constructor argument reports whether the app is running. Returning true must
      // stop Apply before auth.json changes.
      test("Running app blocks credential changes", () => { var home = Path.Combine(root, "busy-home"); Directory.CreateDirectory(home); var authPath = Path.Combine(home, "auth.json"); File.WriteAllText(authPath, a); var v = new Vault(Path.Combine(root, "busy-vault")); Reject(() => new SwitchService(v, home, () => true).Apply(b, false, null)); Check(File.ReadAllText(authPath) == a); });
      // The expected source is a, but auth.json holds b, so Apply must refuse. Comparing the
      // vault's serialized data before and after shows that nothing in memory changed either.
      test("Automatic switching rejects a changed source identity before changing the vault or login", () => { var home=Path.Combine(root,"automatic-source-home"); Directory.CreateDirectory(home); var authPath=Path.Combine(home,"auth.json"); File.WriteAllText(authPath,b); var v=new Vault(Path.Combine(root,"automatic-source-vault")); v.Upsert(a,null); v.Upsert(b,null); v.Save(); var state=Json.Encode(v.Data); Reject(()=>new SwitchService(v,home,()=>false).Apply(a,false,Account.Parse(a).Id)); Check(File.ReadAllText(authPath)==b && Json.Encode(v.Data)==state); });
      // auth.json holds updated, which shares a's identity, so the source check passes.
      // PreviousAuth must record the rotated on-disk credentials, not the older ones stored for a.
      test("Automatic switching accepts token rotation for the same source and preserves its latest credentials", () => { var home=Path.Combine(root,"automatic-rotation-home"); Directory.CreateDirectory(home); var authPath=Path.Combine(home,"auth.json"); File.WriteAllText(authPath,updated); var v=new Vault(Path.Combine(root,"automatic-rotation-vault")); v.Upsert(a,null); v.Upsert(b,null); v.Save(); new SwitchService(v,home,()=>false).Apply(b,false,Account.Parse(a).Id); Check(File.ReadAllText(authPath)==b && v.Data.PreviousAuth==updated); });
      // Switching to b saves the on-disk rotated credentials both as PreviousAuth and into a's
      // vault entry. Applying PreviousAuth then swaps back: auth.json returns to updated and
      // PreviousAuth becomes b.
      test("Switch, preserve rotated current token, and restore", () => { var home = Path.Combine(root, "switch-home"); Directory.CreateDirectory(home); var authPath = Path.Combine(home, "auth.json"); File.WriteAllText(authPath, updated); var v = new Vault(Path.Combine(root, "switch-vault")); v.Upsert(a, "Personal"); v.Upsert(b, "Work"); v.Save(); var service = new SwitchService(v, home, () => false); service.Apply(b, false, null); Check(File.ReadAllText(authPath) == b); Check(v.Data.PreviousAuth == updated); Check(v.Data.Accounts.Single(x => x.Id == Account.Parse(a).Id).Auth == updated); var previous = v.Data.PreviousAuth; service.Apply(previous, false, null); Check(File.ReadAllText(authPath) == updated); Check(v.Data.PreviousAuth == b); });
      // The vault is empty and a has the same identity as the newer on-disk credentials, so Apply
      // must leave the rotated token in place rather than write a's older one.
      test("Selecting active account never installs its stale token", () => { var home = Path.Combine(root, "same-home"); Directory.CreateDirectory(home); var authPath = Path.Combine(home, "auth.json"); File.WriteAllText(authPath, updated); var v = new Vault(Path.Combine(root, "same-vault")); new SwitchService(v, home, () => false).Apply(a, false, null); Check(File.ReadAllText(authPath) == updated); });
      // The vault entry is marked pending with newer credentials, so Apply installs them over the
      // older on-disk session and keeps that session as PreviousAuth. The restore call passes
      // true, and the older same-identity credentials are then written back.
      test("A new login can replace and restore the same account's expired session", () => { var home = Path.Combine(root, "relogin-home"); Directory.CreateDirectory(home); var authPath = Path.Combine(home, "auth.json"); File.WriteAllText(authPath, a); var v = new Vault(Path.Combine(root, "relogin-vault")); v.Upsert(updated, "Personal").PendingLogin = true; v.Save(); var service = new SwitchService(v, home, () => false); service.Apply(updated, false, null); Check(File.ReadAllText(authPath) == updated); Check(v.Data.Accounts[0].Auth == updated); Check(v.Data.PreviousAuth == a); service.Apply(v.Data.PreviousAuth, true, null); Check(File.ReadAllText(authPath) == a); });
      // On disk is the older a, while the vault holds a newer pending login for the same identity.
      // Switching away must keep the pending entry and its newer credentials. Only PreviousAuth
      // takes the on-disk copy.
      test("Leaving an account preserves its newer pending login", () => { var home=Path.Combine(root,"pending-home"); Directory.CreateDirectory(home); File.WriteAllText(Path.Combine(home,"auth.json"),a); var v=new Vault(Path.Combine(root,"pending-vault")); v.Upsert(updated,"Personal").PendingLogin=true; v.Upsert(b,"Work"); v.Save(); new SwitchService(v,home,()=>false).Apply(b,false,null); var stored=v.Data.Accounts.Single(x=>x.Id==Account.Parse(a).Id); Check(stored.PendingLogin && stored.Auth==updated && v.Data.PreviousAuth==a); });
      // The running-check delegate rewrites auth.json on its second call, so the file changes
      // between Apply's reads. Call 1 leaves a in place and call 2 writes updated. Apply must
      // detect the change and stop, leaving updated, not b.
      test("Concurrent auth change is detected before replacement", () => { var home = Path.Combine(root, "race-home"); Directory.CreateDirectory(home); var authPath = Path.Combine(home, "auth.json"); File.WriteAllText(authPath, a); var v = new Vault(Path.Combine(root, "race-vault")); var checks = 0; Reject(() => new SwitchService(v, home, () => { if (++checks == 2) File.WriteAllText(authPath, updated); return false; }).Apply(b, false, null)); Check(File.ReadAllText(authPath) == updated); });
      // Keyring storage is refused, and so is a forced workspace ws1 when b belongs to ws2. The
      // final file-storage config must pass, because any throw there fails the test.
      test("Keyring / forced workspace settings block unsupported switches", () => { var home = Path.Combine(root, "config-home"); Directory.CreateDirectory(home); var config = Path.Combine(home, "config.toml"); File.WriteAllText(config, "cli_auth_credentials_store = \"keyring\"\n"); Reject(() => Installation.CheckConfig(home, Account.Parse(b))); File.WriteAllText(config, "forced_chatgpt_workspace_id = 'ws1'\n"); Reject(() => Installation.CheckConfig(home, Account.Parse(b))); File.WriteAllText(config, "cli_auth_credentials_store = \"file\"\n"); Installation.CheckConfig(home, Account.Parse(b)); });
      // An exclusive handle (FileShare.None) on the vault file makes the save fail mid-switch.
      // auth.json must keep a, the in-memory vault must show no added accounts and no
      // PreviousAuth, and no *.switch-* temporary may remain in the vault folder.
      test("Backup failure leaves active credentials intact", () => { var home = Path.Combine(root, "locked-home"); Directory.CreateDirectory(home); var authPath = Path.Combine(home, "auth.json"); File.WriteAllText(authPath, a); var vaultDir = Path.Combine(root, "locked-vault"); var v = new Vault(vaultDir); v.Save(); using (var locked = File.Open(Path.Combine(vaultDir, "accounts.dpapi"), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { Reject(() => new SwitchService(v, home, () => false).Apply(b, false, null)); } Check(File.ReadAllText(authPath) == a); Check(v.Data.Accounts.Count == 0 && v.Data.PreviousAuth == null); Check(Directory.GetFiles(vaultDir, "*.switch-*").Length == 0); });
      // PreviousAuth holds the removed account's credentials, so Remove must clear it too.
      test("Removing an account also clears its recovery copy", () => { var v = new Vault(Path.Combine(root, "remove-vault")); v.Upsert(a, null); v.Data.PreviousAuth = a; v.Remove(Account.Parse(a).Id); Check(v.Data.Accounts.Count == 0 && v.Data.PreviousAuth == null); });
      // A null CLI path must make Login throw. GetResult rethrows the original exception rather
      // than an AggregateException.
      test("Login helper rejects missing CLI without touching current auth", () => { using (var login = new LoginSession()) { Action missing = () => login.Login(null, root, url => { }, CancellationToken.None).GetAwaiter().GetResult(); Reject(missing); } });
      // The helper executable is looked for beside the test binary. When it is absent, the two
      // login tests are not registered and do not appear in the counts.
      var fake = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FakeCodex.exe");
      if (File.Exists(fake)) {
        // The 10-second token bounds the run. Afterwards the captured sign-in URL, the parsed
        // email and the absence of any login-* folder under root are all checked.
        test("Isolated browser login completes through JSON-RPC and cleans temporary credentials", () => { string url = null; string auth; using (var login = new LoginSession()) using (var timeout = new CancellationTokenSource(10000)) { auth = login.Login(fake, root, value => url = value, timeout.Token).GetAwaiter().GetResult(); } Check(url == "https://auth.openai.com/test-only"); Check(Account.Parse(auth).Email == "test@example.com"); Check(Directory.GetDirectories(root, "login-*").Length == 0); });
        // The URL callback cancels the token as soon as login reports its URL. Only
        // OperationCanceledException (which includes TaskCanceledException) counts; other
        // exceptions fail the test. Temporary login folders must be gone after the session is
        // disposed.
        test("Cancel isolated login and clean temporary credentials", () => { using (var login=new LoginSession()) using (var timeout=new CancellationTokenSource()) { var cancelled=false; try { login.Login(fake,root,url=>timeout.Cancel(),timeout.Token).GetAwaiter().GetResult(); } catch(OperationCanceledException) { cancelled=true; } Check(cancelled); } Check(Directory.GetDirectories(root,"login-*").Length==0); });
      }
      // The summary holds the name lists and their total. The scratch folder is removed
      // recursively, and the return value is 0 only when no test failed, which suits use as a
      // process exit code. The skipped and failed tests, then the counts, are also printed.
      MissingFacility.Stop(); File.WriteAllText(output, Json.Encode(new { passed, failed, skipped, count = passed.Count+failed.Count+skipped.Count }), Encoding.UTF8); Directory.Delete(root, true);
      foreach (var line in skipped) Console.WriteLine("skipped: " + line); foreach (var line in failed) Console.WriteLine("FAILED: " + line);
      Console.WriteLine(passed.Count + " passed, " + failed.Count + " failed, " + skipped.Count + " skipped"); return failed.Count == 0 ? 0 : 1;
    }
    /// <summary>
    /// Creates &lt;root&gt;/&lt;fixture&gt;/&lt;fullName&gt;/app/&lt;executable&gt; and a one-entry
    /// manifest declaring declaredExecutable under id "App", then returns the package folder. The
    /// declared path may differ from the file actually written, which the mismatch tests rely on.
    /// </summary>
    private static string InstalledFixture(string root, string fixture, string fullName, string executable, string declaredExecutable) {
      var package = Path.Combine(root, fixture, fullName); var actual = Path.Combine(package, "app", executable);
      Directory.CreateDirectory(Path.GetDirectoryName(actual)); File.WriteAllText(actual, "test-only");
      var manifest = "<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\"><Applications><Application Id=\"App\" Executable=\"" + declaredExecutable + "\"/></Applications></Package>";
      File.WriteAllText(Path.Combine(package, "AppxManifest.xml"), manifest); return package;
    }


  }
}
