/*
 * Exercises the Local Work opt-out: how DesktopLocalWorkPolicy edits a ProcessStartInfo
 * environment, which blocker paths and launch modes it refuses, and which archive size and 32-byte
 * digest pairs it accepts. It also checks how DesktopArchiveCompatibility fingerprints a synthetic
 * archive. Fixture builds a throwaway temporary tree with private root and session directories
 * plus a text file named as the App executable beside a resources folder. EnvironmentOf snapshots
 * a launch environment and SameEnvironment compares against it exactly, so each test can prove
 * that a refused or disabled call left the environment untouched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace CodexAccountSwitcher
{
    public static class DesktopLocalWorkPolicyTests
    {
        private static void Check(bool value, string message)
        { if (!value) throw new Exception(message); }
        /// <summary>
        /// Returns true only for UserError, so any other exception escapes and fails the test
        /// instead of passing as a refusal.
        /// </summary>
        private static bool Rejected(Action operation)
        {
            try { operation(); return false; }
            catch (UserError) { return true; }
        }
        private static Dictionary<string, string> EnvironmentOf(ProcessStartInfo start)
        {
            // Keys of ProcessStartInfo.EnvironmentVariables match without regard to case, so the
            // snapshot uses a case-insensitive dictionary to keep the same key identity. The first
            // read of that collection fills it from the current process environment, so snapshots
            // include inherited variables.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in start.EnvironmentVariables.Keys) result[key] = start.EnvironmentVariables[key];
            return result;
        }
        private static bool SameEnvironment(ProcessStartInfo start, Dictionary<string, string> expected)
        {
            var actual = start.EnvironmentVariables;
            // Equal counts plus a match for every expected key make the comparison exact, so an
            // added, removed or changed variable fails it.
            if (actual.Count != expected.Count) return false;
            foreach (var pair in expected) if (actual[pair.Key] != pair.Value) return false;
            return true;
        }
        /// <summary>
        /// Owns one temporary directory tree per test and deletes it in Dispose; the using blocks
        /// below remove it even when a check throws.
        /// </summary>
        private sealed class Fixture : IDisposable
        {
            public readonly string Root;
            public readonly string Session;
            public readonly string App;
            public Fixture()
            {
                // A unique name under the temp folder keeps repeated runs apart, and its fixed
                // prefix is what Dispose checks before deleting.
                Root = Path.Combine(Path.GetTempPath(), "CodexAccountSwitcher-local-work-policy-" + Guid.NewGuid().ToString("N"));
                DesktopSessionFiles.CreatePrivate(Root);
                Session = Path.Combine(Root, "session");
                DesktopSessionFiles.CreatePrivate(Session);
                // The App file holds only text, so it exists as a file but is not a runnable
                // program; the resources folder gives tests a place for app.asar.
                App = Path.Combine(Root, "app", "ChatGPT.exe");
                Directory.CreateDirectory(Path.GetDirectoryName(App));
                File.WriteAllText(App, "synthetic App fixture");
                Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(App), "resources"));
            }
            public void Dispose()
            {
                // The trailing separator means only paths inside the temp folder match, so a
                // sibling whose name merely begins the same way is refused.
                string temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(Root);
                // Both guards run before the recursive Directory.Delete, which removes everything
                // below Root.
                if (!full.StartsWith(temp, StringComparison.OrdinalIgnoreCase)
                    || !Path.GetFileName(full).StartsWith("CodexAccountSwitcher-local-work-policy-", StringComparison.Ordinal))
                    throw new IOException("Refusing to remove a path outside this test fixture.");
                ManagedBridge.EnsureNoReparsePoint(full);
                Directory.Delete(full, true);
            }
        }
        // Synthesizes a minimal archive without depending on the live package.
        private static string ArchiveFingerprint(byte[] pixels, string script, int offsetDelta)
        {
            // The image entry begins with the PNG signature bytes and is followed by the caller's
            // pixel bytes.
            byte[] png = new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 };
            byte[] scriptBytes = Encoding.UTF8.GetBytes(script);
            // logo.png covers signature plus pixels from offset 0, and main.js sits right after
            // it: with pixels {1, 2} the image spans bytes 0 to 9 and main.js starts at 10, while
            // offsetDelta -1 moves it to 9 so the two ranges overlap by one byte.
            int imageOffset = png.Length + pixels.Length;
            var integrity = new { algorithm = "SHA256", hash = "fixture" };
            var files = new Dictionary<string, object> { { "logo.png", new { size = imageOffset, offset = "0", integrity = integrity } } };
            var webview = new { files = new { assets = new { files = files } } };
            var header = new Dictionary<string, object> { { "webview", webview }, { "main.js", new { size = scriptBytes.Length, offset = (imageOffset + offsetDelta).ToString(), integrity = integrity } } };
            byte[] json = Encoding.UTF8.GetBytes(Json.Encode(new { files = header }));
            // Pads the JSON to a multiple of four bytes: a 10-byte header gives padding 2 and
            // payload 8 + 10 + 2 = 20, so the size fields written below are 4, 20 and 16, then the
            // JSON length 10.
            int padding = (4 - (json.Length % 4)) % 4;
            int payload = 8 + json.Length + padding;
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream))
                {
                    writer.Write(4);
                    writer.Write(payload);
                    writer.Write(payload - 4);
                    writer.Write(json.Length);
                    writer.Write(json);
                    writer.Write(new byte[padding]);
                    // Header offsets line up with the bytes written after the padding, in this
                    // order: signature, pixels, then script.
                    writer.Write(png);
                    writer.Write(pixels);
                    writer.Write(scriptBytes);
                    writer.Flush();
                    return DesktopArchiveCompatibility.Fingerprint(stream, null);
                }
            }
        }
        public static void Register(Action<string, Action> test)
        {
            test("Desktop archive fallback tolerates PNG replacement and rejects executable content changes", () =>
            {
                // The replacement has three pixel bytes instead of two, which changes both the
                // image bytes and main.js's offset (10 versus 11); the fingerprints must still
                // match, while a changed script must not.
                string first = ArchiveFingerprint(new byte[] { 1, 2 }, "original", 0);
                string replacement = ArchiveFingerprint(new byte[] { 3, 4, 5 }, "original", 0);
                Check(first == replacement, "Replacing an existing PNG changed the reviewed executable fingerprint.");
                Check(first != ArchiveFingerprint(new byte[] { 1, 2 }, "modified", 0), "Modified JavaScript matched the reviewed archive.");
                bool rejected = false;
                // Only an IOException counts here, because the fingerprint itself refuses the
                // overlap rather than raising a UserError.
                try { ArchiveFingerprint(new byte[] { 1, 2 }, "original", -1); }
                catch (IOException) { rejected = true; }
                Check(rejected, "An overlapping ASAR range was accepted.");
            });
            test("Desktop Local Work opt-out is a complete no-op when disabled", () =>
            {
                var start = new ProcessStartInfo { UseShellExecute = false };
                start.EnvironmentVariables["CODEX_TPP_LOCAL_EXECUTOR_CLI_PATH"] = "existing executor override";
                start.EnvironmentVariables["CODEX_TPP_LOCAL_EXECUTOR_ENABLED"] = "1";
                var before = EnvironmentOf(start);
                // With the opt-out disabled, an existing executor override and enabled flag must
                // both survive untouched.
                DesktopLocalWorkPolicy.Configure(start, null, null, false);
                Check(SameEnvironment(start, before), "Disabled opt-out changed the launch environment.");
                // A null start and target must also be accepted while disabled, showing that the
                // disabled path reads neither.
                DesktopLocalWorkPolicy.Configure(null, null, null, false);
            });
            test("Desktop Local Work opt-out replaces only executor launch variables in a private directory", () =>
            {
                using (var fixture = new Fixture())
                {
                    var start = new ProcessStartInfo { UseShellExecute = false, Arguments = "unchanged launch arguments" };
                    start.EnvironmentVariables["CODEX_TPP_LOCAL_EXECUTOR_CLI_PATH"] = "inherited executor executable";
                    start.EnvironmentVariables["CODEX_TPP_LOCAL_EXECUTOR_ENABLED"] = "1";
                    start.EnvironmentVariables["CODEX_CLI_PATH"] = "local CLI fixture";
                    start.EnvironmentVariables["CODEX_APP_SERVER_WS_URL"] = "local transport fixture";
                    string originalOverride = Environment.GetEnvironmentVariable("CODEX_TPP_LOCAL_EXECUTOR_CLI_PATH");
                    string originalEnabled = Environment.GetEnvironmentVariable("CODEX_TPP_LOCAL_EXECUTOR_ENABLED");
                    // The expected result is the full inherited environment with exactly two
                    // entries changed: the executor path becomes the absolute session directory
                    // and the enabled flag becomes "0". The other CODEX variables must stay as
                    // set.
                    var expected = EnvironmentOf(start);
                    expected["CODEX_TPP_LOCAL_EXECUTOR_CLI_PATH"] = Path.GetFullPath(fixture.Session);
                    expected["CODEX_TPP_LOCAL_EXECUTOR_ENABLED"] = "0";

                    DesktopLocalWorkPolicy.ApplyEnvironment(start, fixture.Session);

                    Check(SameEnvironment(start, expected), "The block changed unrelated backend/environment fields.");
                    Check(start.Arguments == "unchanged launch arguments", "The App launch arguments changed.");
                    string blocker = start.EnvironmentVariables["CODEX_TPP_LOCAL_EXECUTOR_CLI_PATH"];
                    // The blocker must be an existing directory and not a file, so the executor
                    // path cannot resolve to something runnable.
                    Check(Directory.Exists(blocker) && !File.Exists(blocker), "The override can resolve to an executable.");
                    // ApplyEnvironment may edit only the start info, never the switcher's own
                    // process environment.
                    Check(Environment.GetEnvironmentVariable("CODEX_TPP_LOCAL_EXECUTOR_CLI_PATH") == originalOverride
                        && Environment.GetEnvironmentVariable("CODEX_TPP_LOCAL_EXECUTOR_ENABLED") == originalEnabled,
                        "The opt-out leaked into the switcher/global environment.");
                }
            });
            test("Desktop Local Work blocker rejects files missing directories relative paths and shell launches without mutation", () =>
            {
                using (var fixture = new Fixture())
                {
                    var start = new ProcessStartInfo { UseShellExecute = false };
                    var before = EnvironmentOf(start);
                    // The same start info is reused for every candidate, so a partial edit made
                    // before one rejection would show up in the next comparison. The list covers
                    // an existing file, a missing directory, a relative name, null and empty.
                    foreach (string path in new[] { fixture.App, Path.Combine(fixture.Root, "missing"), "relative-fixture", null, "" })
                    {
                        Check(Rejected(() => DesktopLocalWorkPolicy.ApplyEnvironment(start, path)), "An invalid blocker path was accepted.");
                        Check(SameEnvironment(start, before), "Invalid blocker validation partially changed the launch environment.");
                    }
                    // Environment variables reach the child only when UseShellExecute is false, so
                    // a shell launch must be refused even with a valid session directory.
                    start.UseShellExecute = true;
                    Check(Rejected(() => DesktopLocalWorkPolicy.ApplyEnvironment(start, fixture.Session)), "A shell launch bypassed environment delivery.");
                }
            });
            test("Desktop Local Work compatibility accepts only the exact reviewed archive digest and size", () =>
            {
                const string digestHex = "04862A659C6A90FC50514D8C0B8016709D97DECE58839726C57495ED72F1D9F0";
                var digest = new byte[32];
                // Turns the 64 hex characters into 32 bytes, two characters per byte.
                for (int i = 0; i < digest.Length; i++) digest[i] = Convert.ToByte(digestHex.Substring(i * 2, 2), 16);
                DesktopLocalWorkPolicy.ValidateArchiveDigest(640129388L, digest);
                // The accepted pair proves the digest is valid, so rejecting a size one byte
                // larger shows the size alone is enforced.
                Check(Rejected(() => DesktopLocalWorkPolicy.ValidateArchiveDigest(640129389L, digest)), "A different archive size was accepted.");
                // Flipping the lowest bit of the first byte gives a different digest at the
                // accepted size.
                digest[0] ^= 1;
                Check(Rejected(() => DesktopLocalWorkPolicy.ValidateArchiveDigest(640129388L, digest)), "An unreviewed archive hash was accepted.");
                Check(Rejected(() => DesktopLocalWorkPolicy.ValidateArchiveDigest(640129388L, null)), "A missing hash was accepted.");
            });
            test("Current desktop Local Work compatibility rejects same-size changes and cross-version digests", () =>
            {
                const string digestHex = "6FBEDF054A8D8CAFAF5C745B40AA59176512E106E0BD6308275AE123B60FD074";
                var digest = new byte[32];
                for (int i = 0; i < digest.Length; i++) digest[i] = Convert.ToByte(digestHex.Substring(i * 2, 2), 16);
                DesktopLocalWorkPolicy.ValidateArchiveDigest(674296148L, digest);

                // The digest is bound to its own size, so pairing it with sizes that other tests
                // accept with their own digests must fail.
                Check(Rejected(() => DesktopLocalWorkPolicy.ValidateArchiveDigest(640129388L, digest)),
                    "A digest from another version was accepted.");
                Check(Rejected(() => DesktopLocalWorkPolicy.ValidateArchiveDigest(761023153L, digest)),
                    "An older digest was accepted for the November archive.");
                digest[0] ^= 1;
                Check(Rejected(() => DesktopLocalWorkPolicy.ValidateArchiveDigest(674296148L, digest)),
                    "A changed current-version archive was accepted.");
            });
            test("November Codex Local Work compatibility requires its reviewed archive", () =>
            {
                const string digestHex = "FB47D6491DC3006B708CB1E14DE479B882BF50F88B7DAA81818F154C253266AA";
                var digest = new byte[32];
                for (int i = 0; i < digest.Length; i++) digest[i] = Convert.ToByte(digestHex.Substring(i * 2, 2), 16);
                DesktopLocalWorkPolicy.ValidateArchiveDigest(761023153L, digest);
                // Changing the last byte instead of the first shows the comparison reaches the
                // final byte of the digest.
                digest[31] ^= 1;
                Check(Rejected(() => DesktopLocalWorkPolicy.ValidateArchiveDigest(761023153L, digest)),
                    "A changed November archive was accepted.");
            });
            test("Desktop Local Work opt-out refuses missing changed and non-file App archives before environment changes", () =>
            {
                using (var fixture = new Fixture())
                {
                    string archive = Path.Combine(Path.GetDirectoryName(fixture.App), "resources", "app.asar");
                    // Both executables point at the text App file, so only the app.asar path
                    // beside it under resources varies below.
                    var target = new DesktopPackageTarget { AppExecutable = fixture.App, CliExecutable = fixture.App };
                    // Refusal must leave the inherited launch environment untouched in every case.
                    var start = new ProcessStartInfo { UseShellExecute = false };
                    var before = EnvironmentOf(start);
                    Check(Rejected(() => DesktopLocalWorkPolicy.Configure(start, target, fixture.Session, true)), "A missing App archive was accepted.");
                    // The refusal cases are staged in turn: no archive, then a file with
                    // unreviewed content, then a directory at the archive path.
                    File.WriteAllText(archive, "unreviewed archive");
                    Check(Rejected(() => DesktopLocalWorkPolicy.Configure(start, target, fixture.Session, true)), "An unreviewed App image was accepted.");
                    File.Delete(archive);
                    Directory.CreateDirectory(archive);
                    Check(Rejected(() => DesktopLocalWorkPolicy.Configure(start, target, fixture.Session, true)), "A directory masquerading as an archive was accepted.");
                    // Checked once after all three refusals, since the same start info was passed
                    // each time.
                    Check(SameEnvironment(start, before), "An unsupported App altered the launch environment.");
                    // ValidateTarget must refuse a null target and an App path that is not
                    // absolute.
                    Check(Rejected(() => DesktopLocalWorkPolicy.ValidateTarget(null)), "A missing App target was accepted.");
                    Check(Rejected(() => DesktopLocalWorkPolicy.ValidateTarget(new DesktopPackageTarget { AppExecutable = "relative-app.exe" })), "A relative App target was accepted.");
                }
            });
        }
    }
}
