/*
 * Self-tests that switch accounts on throwaway directory trees and check the private local-history
 * snapshots the switch leaves behind. Each test builds a Fixture with its own home, SQLite and
 * storage directories, drives SwitchService or LocalCodexSnapshot directly, and then inspects
 * auth.json, the incremental backup folder and a zip exported from the latest snapshot.
 * CODEX_SQLITE_HOME is process-wide, so tests that set it restore the previous value in a finally
 * block. Failures surface as plain exceptions from Check, while Reject accepts only a UserError as
 * a refused switch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace CodexAccountSwitcher {
    internal static class LocalCodexSnapshotTests {
        /// <summary>
        /// test receives a display name and a body that throws on failure; root is the base
        /// directory under which every Fixture creates its own uniquely named folder.
        /// </summary>
        internal static void Register(Action<string, Action> test, string root) {
            test("Round-trip account switch preserves local rollouts, memories and SQLite with separate private snapshots", () => {
                var fixture = new Fixture(root);
                fixture.Put(fixture.Home, @"sessions\2026\11\21\rollout-fixture.jsonl", "live thread");
                fixture.Put(fixture.Home, @"archived_sessions\rollout-archived.jsonl", "archived thread");
                var memory = fixture.Put(fixture.Home, @"memories\memory_summary.md", "memory A");
                fixture.Put(fixture.Home, @"memories_v2\rollout_summaries\one.md", "memory v2");
                fixture.Put(fixture.Home, "history.jsonl", "history");
                fixture.Put(fixture.Home, "session_index.jsonl", "index");
                // The cache file, the nested auth.json, the global state file, the stray
                // home-level database, the shm file and logs_2.sqlite are decoys that the snapshot
                // must leave out.
                fixture.Put(fixture.Home, @"cache\cloud.jsonl", "do not preserve");
                fixture.Put(fixture.Home, @"memories\auth.json", "do not preserve");
                fixture.Put(fixture.Home, ".codex-global-state.json", "{\"cloud\":\"do not preserve\"}");
                fixture.Put(fixture.Home, "state_5.sqlite", "wrong directory");
                fixture.Put(fixture.Sqlite, "state_5.sqlite", "state db");
                fixture.Put(fixture.Sqlite, "state_5.sqlite-wal", "uncheckpointed db update");
                fixture.Put(fixture.Sqlite, "state_5.sqlite-shm", "rebuildable index");
                fixture.Put(fixture.Sqlite, "memories_v2_1.sqlite", "memory db");
                fixture.Put(fixture.Sqlite, "logs_2.sqlite", "do not preserve");
                // Saved so the finally block can put the process-wide variable back; setting it
                // makes the snapshot read databases from fixture.Sqlite rather than the home copy.
                var previousEnvironment = Environment.GetEnvironmentVariable("CODEX_SQLITE_HOME");
                try {
                    Environment.SetEnvironmentVariable("CODEX_SQLITE_HOME", fixture.Sqlite);
                    var service = new SwitchService(new Vault(fixture.Storage), fixture.Home, () => false);
                    service.Apply(fixture.Target, false, null);
                    Check(File.ReadAllText(fixture.Auth) == fixture.Target);
                    var restore = fixture.ExportLatest();
                    using (var stream = File.OpenRead(restore))
                    using (var archive = new ZipArchive(stream, ZipArchiveMode.Read)) {
                        // Nine entries are expected: the two rollouts, memory_summary.md, the
                        // memories_v2 summary, history.jsonl, session_index.jsonl, state_5.sqlite,
                        // its WAL file and memories_v2_1.sqlite. Every decoy, including the shm
                        // file, must be absent.
                        Check(archive.Entries.Count == 9);
                        Check(Read(archive, "home/sessions/2026/11/21/rollout-fixture.jsonl") == "live thread");
                        Check(Read(archive, "home/archived_sessions/rollout-archived.jsonl") == "archived thread");
                        Check(Read(archive, "home/memories/memory_summary.md") == "memory A");
                        Check(Read(archive, "sqlite/state_5.sqlite") == "state db");
                        Check(Read(archive, "sqlite/state_5.sqlite-wal") == "uncheckpointed db update");
                        Check(Read(archive, "sqlite/memories_v2_1.sqlite") == "memory db");
                    }

                    // Edits the live memory after the first switch, so the switch back must keep
                    // the newer file rather than replay the snapshot over it.
                    File.WriteAllText(memory, "memory after B");
                    service.Apply(fixture.Source, true, null);
                    Check(File.ReadAllText(fixture.Auth) == fixture.Source);
                    Check(File.ReadAllText(memory) == "memory after B");
                    // WAL holds database writes until checkpoint. The account vault cleanup must not delete it.
                    Check(File.ReadAllText(Path.Combine(fixture.Sqlite, "state_5.sqlite-wal")) == "uncheckpointed db update");
                    Check(File.ReadAllText(Path.Combine(fixture.Home, ".codex-global-state.json")) == "{\"cloud\":\"do not preserve\"}");
                    var blobs = Directory.GetFiles(fixture.Backups, "*.snapshot.json");
                    // One manifest per Apply call, so the two switches leave exactly two
                    // snapshots.
                    Check(blobs.Length == 2);
                    // The zip exported before the second switch is a separate file and must still
                    // hold the content from the first snapshot.
                    using (var stream = File.OpenRead(restore))
                    using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                        Check(Read(archive, "home/memories/memory_summary.md") == "memory A");
                }
                finally {
                    Environment.SetEnvironmentVariable("CODEX_SQLITE_HOME", previousEnvironment);
                }
            });

            test("An unavailable or changing local snapshot leaves auth and the prior backup unchanged", () => {
                var fixture = new Fixture(root);
                var memory = fixture.Put(fixture.Home, @"memories\MEMORY.md", "first");
                var service = new SwitchService(new Vault(fixture.Storage), fixture.Home, () => false);
                var previousEnvironment = Environment.GetEnvironmentVariable("CODEX_SQLITE_HOME");
                try {
                    Environment.SetEnvironmentVariable("CODEX_SQLITE_HOME", fixture.Sqlite);
                    service.Apply(fixture.Target, false, null);
                    var backup = Directory.GetFiles(fixture.Backups, "*.snapshot.json").Single();
                    // FileShare.None blocks every other reader, so the snapshot cannot read the
                    // memory file and the switch must end in a UserError.
                    using (var exclusiveWriter = File.Open(memory, FileMode.Open, FileAccess.Write, FileShare.None))
                        Reject(() => service.Apply(fixture.Source, true, null));

                    var checks = 0;
                    // This callback modifies the memory file on its second call only, so the file
                    // differs from what the snapshot began reading and the switch must be refused.
                    var changing = new SwitchService(new Vault(fixture.Storage), fixture.Home, () => {
                        if (++checks == 2)
                            File.AppendAllText(memory, " changed during snapshot");
                        return false;
                    });
                    Reject(() => changing.Apply(fixture.Source, true, null));
                    // After both refusals auth.json still holds Target and the only manifest is
                    // the one written by the first switch.
                    Check(File.ReadAllText(fixture.Auth) == fixture.Target && Directory.GetFiles(fixture.Backups, "*.snapshot.json").Single() == backup);
                    using (var pre = File.OpenRead(fixture.ExportLatest()))
                    using (var archive = new ZipArchive(pre, ZipArchiveMode.Read))
                        Check(Read(archive, "home/memories/MEMORY.md") == "first");
                }
                finally {
                    Environment.SetEnvironmentVariable("CODEX_SQLITE_HOME", previousEnvironment);
                }
            });

            test("Cancelling a background snapshot removes its temporary archive and preserves auth", () => {
                var fixture = new Fixture(root);
                var rollout = fixture.Put(fixture.Home, @"sessions\rollout-large.jsonl", "");
                // A 4 MiB zero-filled rollout is large enough for progress to be reported before
                // the copy finishes.
                using (var stream = File.OpenWrite(rollout))
                    stream.SetLength(4L * 1024L * 1024L);
                var vault = new Vault(fixture.Storage);
                var service = new SwitchService(vault, fixture.Home, () => false);
                using (var cancellation = new CancellationTokenSource()) {
                    // SnapshotProgress runs the callback on the reporting thread, so the first
                    // report cancels at once and must fall strictly between 0 and 100.
                    var progress = new SnapshotProgress(percent => {
                        Check(percent > 0 && percent < 100);
                        cancellation.Cancel();
                    });
                    var cancelled = false;
                    try {
                        service.PrepareAsync(fixture.Target, false, null, cancellation.Token, progress).GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException) {
                        cancelled = true;
                    }
                    // A cancelled snapshot leaves no manifest and no part files; GetFiles would
                    // throw if the parts directory did not exist.
                    Check(cancelled && Directory.GetFiles(fixture.Backups, "*.snapshot.json").Length == 0 &&
                        Directory.GetFiles(Path.Combine(fixture.Backups, "parts")).Length == 0);
                    // Auth keeps the Source credentials and no previous auth is recorded, since
                    // the switch never reached its commit.
                    Check(File.ReadAllText(fixture.Auth) == fixture.Source && vault.Data.PreviousAuth == null);
                }
            });

            test("A prepared switch rechecks auth before changing the vault or writing credentials", () => {
                var fixture = new Fixture(root);
                fixture.Put(fixture.Home, "history.jsonl", "fixture history");
                var vault = new Vault(fixture.Storage);
                var service = new SwitchService(vault, fixture.Home, () => false);
                // PrepareAsync writes the snapshot but returns the commit step as an action
                // without running it, as the checks below confirm.
                var commit = service.PrepareAsync(fixture.Target, false, null, CancellationToken.None, null).GetAwaiter().GetResult();
                Check(Directory.GetFiles(fixture.Backups, "*.snapshot.json").Length == 1);
                Check(File.ReadAllText(fixture.Auth) == fixture.Source && vault.Data.PreviousAuth == null);

                var external = SelfTests.Auth("history-a", "workspace", "a@example.com", "plus", "rotated");
                // Simulates another process rewriting auth.json between prepare and commit.
                File.WriteAllText(fixture.Auth, external);
                // The commit must notice that auth changed and refuse, leaving the external
                // credentials and the vault untouched.
                Reject(commit);
                Check(File.ReadAllText(fixture.Auth) == external && vault.Data.PreviousAuth == null);
            });

            test("Unchanged history reuses its snapshot and a changed SQLite page stores only one new part", () => {
                var fixture = new Fixture(root);
                var database = fixture.Put(fixture.Sqlite, "state_5.sqlite", "");
                // 3 MiB holds three 1048576-byte regions; marking the first byte of each makes
                // every region distinct, and the first save is expected to store three parts.
                var state = new byte[3 * 1024 * 1024];
                state[0] = 1; state[1048576] = 2; state[2097152] = 3;
                File.WriteAllBytes(database, state);
                var partsDirectory = Path.Combine(fixture.Backups, "parts");
                // Throws on any progress report, so the second save over unchanged data must
                // finish without reporting progress.
                var progressForbidden = new SnapshotProgress(_ => throw new Exception("Unchanged data was copied."));
                LocalCodexSnapshot.Save(fixture.Home, fixture.Sqlite, fixture.Storage, () => {
                }, CancellationToken.None, null);
                var manifest = Directory.GetFiles(fixture.Backups, "*.snapshot.json").Single();
                Check(Directory.GetFiles(partsDirectory).Length == 3);
                LocalCodexSnapshot.Save(fixture.Home, fixture.Sqlite, fixture.Storage, () => {
                }, CancellationToken.None, progressForbidden);
                // The same single manifest shows that unchanged data reused the earlier snapshot
                // instead of writing a new one.
                Check(Directory.GetFiles(fixture.Backups, "*.snapshot.json").Single() == manifest);

                // The write time is recorded and put back after the edit, so only the content
                // reveals the change.
                var unchanged = File.GetLastWriteTimeUtc(database);
                using (var writer = File.OpenWrite(database)) {
                    writer.Position = 1048576;
                    writer.WriteByte(9);
                }
                File.SetLastWriteTimeUtc(database, unchanged);
                LocalCodexSnapshot.Save(fixture.Home, fixture.Sqlite, fixture.Storage, () => {
                }, CancellationToken.None, null);
                // The saved mtime is deliberately unchanged. The byte must still win over that stale guess.
                Check(Directory.GetFiles(partsDirectory).Length == 4 &&
                    Directory.GetFiles(fixture.Backups, "*.snapshot.json").Length == 2);
                using (var restore = File.OpenRead(fixture.ExportLatest()))
                using (var archive = new ZipArchive(restore, ZipArchiveMode.Read))
                using (var stream = archive.GetEntry("sqlite/state_5.sqlite").Open())
                using (var copy = new MemoryStream()) {
                    stream.CopyTo(copy);
                    // Mirrors the byte written at offset 1048576 so the exported database can be
                    // compared with the expected bytes.
                    state[1048576] = 9;
                    Check(state.SequenceEqual(copy.ToArray()));
                }
            });
        }

        /// <summary>
        /// GetEntry returns null for a missing name, so an absent entry fails with an exception
        /// instead of an empty string.
        /// </summary>
        static string Read(ZipArchive zip, string name) {
            using (var reader = new StreamReader(zip.GetEntry(name).Open()))
                return reader.ReadToEnd();
        }

        static void Check(bool value) {
            if (!value)
                throw new Exception("Unexpected local history snapshot state.");
        }

        /// <summary>
        /// Passes only when the action throws UserError; any other exception propagates, and a
        /// normal return counts as a failure.
        /// </summary>
        static void Reject(Action action) {
            try {
                action();
            }
            catch (UserError) {
                return;
            }
            throw new Exception("Account switch accepted an incomplete local snapshot.");
        }

        /// <summary>
        /// Unlike Progress&lt;int&gt;, which posts to a captured synchronization context, this
        /// calls the delegate synchronously on whatever thread reports, so cancellation happens
        /// during the copy.
        /// </summary>
        sealed class SnapshotProgress : IProgress<int> {
            readonly Action<int> report;

            internal SnapshotProgress(Action<int> report) {
                this.report = report;
            }

            public void Report(int value) {
                report(value);
            }
        }

        /// <summary>
        /// Each instance sits in a new GUID-named folder under root, so tests never see one
        /// another's files; the home directory name contains non-ASCII characters.
        /// </summary>
        sealed class Fixture {
            internal readonly string Home;
            internal readonly string Storage;
            internal readonly string Sqlite;
            internal readonly string Auth;
            internal readonly string Backups;
            /// <summary>
            /// Source and Target differ in id and email, so the text of auth.json shows which
            /// account is active.
            /// </summary>
            internal readonly string Source = SelfTests.Auth("history-a", "workspace", "a@example.com", "plus", "fixture");
            internal readonly string Target = SelfTests.Auth("history-b", "workspace", "b@example.com", "plus", "fixture");

            internal Fixture(string root) {
                var location = Path.Combine(root, "history-fixture-" + Guid.NewGuid().ToString("N"));
                Home = Path.Combine(location, "Codex 家目錄");
                Sqlite = Path.Combine(location, "SQLite");
                Storage = Path.Combine(location, "private");
                // Incremental manifests are searched for directly in this folder and their parts
                // in its parts subfolder.
                Backups = Path.Combine(Storage, "local-history-backups", "incremental");
                Directory.CreateDirectory(Sqlite);
                // auth.json starts as Source, the account a switch leaves.
                Auth = Put(Home, "auth.json", Source);
            }

            /// <summary>
            /// Creates any missing parent directories and overwrites an existing file; returns the
            /// full path so tests can edit or check it later.
            /// </summary>
            internal string Put(string root, string name, string text) {
                string path = Path.Combine(root, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text);
                return path;
            }

            internal string ExportLatest() {
                // A fresh GUID name keeps earlier exports intact, which the round-trip test relies
                // on when it rereads an older zip.
                string restore = Path.Combine(Storage, "restore-" + Guid.NewGuid().ToString("N") + ".zip");
                LocalCodexSnapshot.Export(Storage, "latest", restore);
                return restore;
            }

        }
    }
}
