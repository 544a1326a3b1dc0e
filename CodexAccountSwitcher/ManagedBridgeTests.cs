/*
 * Registers behavioural tests for ManagedBridge through a caller-supplied delegate that takes a
 * test name and a body; any exception thrown by a body is the failure signal. Tests that need no
 * backend process run first: record reading, private directory and file ownership, and ACL
 * rejection. Every other test needs FakeManagedBackend.exe beside the assembly and is registered
 * only when that file exists. A Fixture starts a bridge on a long-running task, with a Feed as its
 * frontend input and a Capture as its frontend output, and completes the initialize handshake.
 * Tests then drive it through Input, HostControl, HostContinuation or the controller pipe, and
 * poll Output with Wait. Disposing a Fixture sends EOF, waits for the bridge to finish and deletes
 * its temporary root.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher
{
    /// <summary>
    /// Holds only static helpers plus the Feed, Capture and Fixture types; Register is the single
    /// public entry point, and it adds the continuation group before the remaining backend tests.
    /// </summary>
    public static class ManagedBridgeTests
    {
        /// <summary>
        /// A plain Exception carrying the message is the only failure signal these tests raise, so
        /// a message names the broken rule rather than the value seen.
        /// </summary>
        private static void Check(bool value, string message)
        {
            if (!value) throw new Exception(message);
        }

        /// <summary>
        /// True only when the key is present and its boxed value equals the Boolean true; a missing
        /// key, null, 1 or the string "true" all give false, so an absent flag always reads as not
        /// granted.
        /// </summary>
        private static bool Flag(Dictionary<string, object> value, string key)
        {
            object item;
            return value.TryGetValue(key, out item) && object.Equals(item, true);
        }

        /// <summary>
        /// Returns null only when the key is missing; a present value goes through
        /// Convert.ToString, so a numeric 1 compares as "1" and a present null becomes an empty
        /// string rather than null.
        /// </summary>
        private static string Text(Dictionary<string, object> value, string key)
        {
            object item;
            if (!value.TryGetValue(key, out item)) return null;
            return Convert.ToString(item);
        }

        /// <summary>
        /// Polls the condition every 30 ms for up to 6000 ms and throws the message when time runs
        /// out. The 6000 ms ceiling stays below the 7000 ms that Fixture.Dispose allows the bridge
        /// to exit. An exception inside the condition is not caught here, so callers that query
        /// status before it can answer wrap the call themselves.
        /// </summary>
        private static void Wait(Func<bool> condition, string message, bool skip = false)
        {
            // With skip set the condition is never evaluated; Fixture uses this for a backend
            // whose work-status query always fails, where waiting for "known" could only time out.
            if (skip) return;
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 6000L)
            {
                if (condition()) return;
                Thread.Sleep(30);
            }
            throw new Exception(message);
        }

        /// <summary>
        /// Assigning Console.InputEncoding can throw IOException when the process has no usable
        /// console handle. The false result tells callers not to restore an encoding they never
        /// changed.
        /// </summary>
        private static bool TrySetConsoleInputEncoding(Encoding encoding)
        {
            try
            {
                System.Console.InputEncoding = encoding;
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Tests run in the order registered here. The early return after the executable check
        /// skips every test that needs a backend process, so the preceding tests must not start
        /// one.
        /// </summary>
        public static void Register(Action<string, Action> test)
        {
            // A 128-character limit forces the first record, about 40,000 characters, to be cut.
            // The reader must still return the next line whole and then null at end of input.
            test("Desktop backend reader drains an oversized record and keeps the next reply", delegate()
            {
                // The id precedes the long result, so it falls inside the first 128 characters.
                // The first record ends with CRLF and the second with LF, so both line endings are
                // drained.
                using (StringReader reader = new StringReader("{\"jsonrpc\":\"2.0\",\"id\":\"client:history\",\"result\":\""
                    + new string('x', 40000) + "\"}\r\n{\"id\":2,\"result\":{}}\n"))
                {
                    ManagedBridge.BackendLineReader limited = new ManagedBridge.BackendLineReader(reader, 128);
                    bool truncated, oversized;
                    object id;
                    string first = limited.Read(out truncated);
                    // The truncated prefix is still parsed for its envelope. TryReadEnvelope must
                    // recover the id and report oversized, which lets an error reply be correlated
                    // without reading the whole record.
                    Check(truncated && first.Length == 128 && DesktopHistoryReply.TryReadEnvelope(first, out id, out oversized)
                        && oversized && object.Equals(id, "client:history"),
                        "An oversized backend reply lost its bounded correlation ID.");
                    // The second Read must return the following record exactly, with its newline
                    // removed and no truncation flag. A third Read returns null because the input
                    // is exhausted.
                    Check(limited.Read(out truncated) == "{\"id\":2,\"result\":{}}" && !truncated && limited.Read(out truncated) == null,
                        "The following reply was lost after draining a large record.");
                }
            });

            // Covers first creation and later replacement. A new private directory and a file
            // written into it must both be owned by the current user SID, not the token's default
            // owner, and must stay readable after a second Write.
            test("New integration directories and metadata belong to the current user and remain readable after replacement", delegate()
            {
                // A GUID suffix gives each run its own directory, so a leftover from a failed run
                // cannot supply an owner or ACL this test did not create.
                string root = Path.Combine(Path.GetTempPath(), "CodexAccountSwitcher-owner-"
                    + Guid.NewGuid().ToString("N"));
                try
                {
                    ManagedBridge.PrivateDirectory(root);
                    SecurityIdentifier user = WindowsIdentity.GetCurrent().User;
                    Check(Directory.GetAccessControl(root).GetOwner(typeof(SecurityIdentifier)).Equals(user),
                        "The new directory retained the token's default owner.");
                    string path = Path.Combine(root, "metadata.json");
                    DesktopSessionFiles.Write(path, new { sequence = 1 });
                    Check(File.GetAccessControl(path).GetOwner(typeof(SecurityIdentifier)).Equals(user),
                        "The new metadata retained the token's default owner.");
                    // Count reads the sequence field from the parsed metadata; a value of 1 here
                    // and 2 after the second Write shows that replacement took effect.
                    Check(DesktopSessionFiles.Count(DesktopSessionFiles.Read<Dictionary<string, object>>(path), "sequence") == 1,
                        "New private metadata could not be read.");
                    DesktopSessionFiles.Write(path, new { sequence = 2 });
                    Check(DesktopSessionFiles.Count(DesktopSessionFiles.Read<Dictionary<string, object>>(path), "sequence") == 2,
                        "Replaced private metadata could not be read.");
                    // Calling PrivateDirectory again on the directory it created exercises the
                    // existing-directory path, which must accept its own result without throwing.
                    ManagedBridge.PrivateDirectory(root);
                    // Only metadata.json may remain, so any temporary file used to replace it
                    // atomically must already be renamed or deleted.
                    Check(Directory.GetFiles(root).Length == 1, "Metadata replacement left temporary files.");
                }
                finally
                {
                    if (Directory.Exists(root)) Directory.Delete(root, true);
                }
            });

            // An added read rule for the world SID makes an existing directory too broad.
            // PrivateDirectory must refuse with IOException and leave the descriptor exactly as it
            // found it.
            test("Existing broad integration directories are rejected without repairing their owner or ACL", delegate()
            {
                string root = Path.Combine(Path.GetTempPath(), "CodexAccountSwitcher-broad-owner-"
                    + Guid.NewGuid().ToString("N"));
                try
                {
                    ManagedBridge.PrivateDirectory(root);
                    DirectorySecurity access = Directory.GetAccessControl(root);
                    access.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        FileSystemRights.Read, AccessControlType.Allow));
                    Directory.SetAccessControl(root, access);
                    // The descriptor text is captured before the call and compared after it. Any
                    // change to owner, group or rules counts as a repair, even when the directory
                    // was also rejected.
                    string before = Directory.GetAccessControl(root).GetSecurityDescriptorSddlForm(AccessControlSections.All);
                    bool rejected = false;
                    try
                    {
                        ManagedBridge.PrivateDirectory(root);
                    }
                    catch (IOException)
                    {
                        rejected = true;
                    }
                    // Both conditions are required: an IOException and an unchanged descriptor.
                    // Only IOException is caught, so any other exception type escapes and fails
                    // the test.
                    Check(rejected && before == Directory.GetAccessControl(root)
                        .GetSecurityDescriptorSddlForm(AccessControlSections.All),
                        "An existing broad directory was silently repaired.");
                }
                finally
                {
                    if (Directory.Exists(root)) Directory.Delete(root, true);
                }
            });

            // The DirectorySecurity is built in memory and never applied to disk. Its owner is the
            // Administrators group even though the user holds FullControl, and group ownership
            // must not count as user ownership.
            test("Administrators ownership is not accepted as current-user ownership", delegate()
            {
                SecurityIdentifier user = WindowsIdentity.GetCurrent().User;
                DirectorySecurity access = new DirectorySecurity();
                access.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
                access.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl, AccessControlType.Allow));
                bool rejected = false;
                try
                {
                    ManagedBridge.VerifyPrivateDirectorySecurity(access, user);
                }
                catch (IOException)
                {
                    rejected = true;
                }
                Check(rejected, "A group-owned existing directory was treated as current-user owned.");
            });

            // Two rules on an existing metadata file. CreatePrivateFile must not open a path that
            // already exists, and Write must refuse a file whose ACL was broadened, without
            // changing content or ACL.
            test("Private file creation cannot replace an existing leaf and invalid metadata is unchanged", delegate()
            {
                string root = Path.Combine(Path.GetTempPath(), "CodexAccountSwitcher-private-leaf-"
                    + Guid.NewGuid().ToString("N"));
                try
                {
                    ManagedBridge.PrivateDirectory(root);
                    string path = Path.Combine(root, "metadata.json");
                    DesktopSessionFiles.Write(path, new { original = true });
                    string before = File.ReadAllText(path);
                    bool rejected = false;
                    try
                    {
                        // The using block disposes the stream if creation unexpectedly succeeds,
                        // so the Check below reports the overwrite rather than leaving the file
                        // locked.
                        using (ManagedBridge.CreatePrivateFile(path)) { }
                    }
                    catch (IOException)
                    {
                        rejected = true;
                    }
                    Check(rejected && File.ReadAllText(path) == before, "CreateNew overwrote existing metadata.");
                    // The world read rule is added after the content check. The first half covers
                    // the existing-leaf rule alone, and the second half covers the broad-ACL rule
                    // on a file whose content is known.
                    FileSecurity broad = File.GetAccessControl(path);
                    broad.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        FileSystemRights.Read, AccessControlType.Allow));
                    File.SetAccessControl(path, broad);
                    string broadSddl = File.GetAccessControl(path)
                        .GetSecurityDescriptorSddlForm(AccessControlSections.All);
                    rejected = false;
                    try
                    {
                        DesktopSessionFiles.Write(path, new { changed = true });
                    }
                    catch (IOException)
                    {
                        rejected = true;
                    }
                    // Three conditions must all hold after the refused Write: the text is still
                    // the original, the ACL text is still the broadened one, and the directory
                    // holds a single file with no temporary left behind.
                    Check(rejected && File.ReadAllText(path) == before
                        && broadSddl == File.GetAccessControl(path).GetSecurityDescriptorSddlForm(AccessControlSections.All)
                        && Directory.GetFiles(root).Length == 1,
                        "Rejected metadata changed content, repaired its ACL, or left a temporary file.");
                }
                finally
                {
                    if (Directory.Exists(root)) Directory.Delete(root, true);
                }
            });

            // The fake backend must sit in the application base directory; when it is missing, the
            // continuation tests and every test below are silently not registered.
            string fake = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FakeManagedBackend.exe");
            if (!File.Exists(fake)) return;
            RegisterContinuationTests(test, fake);

            // The first history reply is longer than 33,554,432 characters (32 × 1024 × 1024) and
            // must be forwarded whole. A large reply to a method other than thread/read must
            // become an error. A later thread/read must still return, and status must be idle.
            test("Managed desktop forwards a large history reply and rejects a large unrelated response without losing the channel", delegate()
            {
                using (Fixture fixture = new Fixture(fake, "large-history", true))
                {
                    fixture.Bridge.HostForward(ManagedBridge.Encode(new
                    {
                        id = "client:large-history",
                        method = "thread/read",
                        @params = new { threadId = "fake-thread-a" }
                    }));
                    Wait(delegate()
                    {
                        return fixture.Output.Lines.Any(delegate(string line)
                        {
                            // Length is an int and the product is a uint, so both are widened to
                            // long before comparing; the threshold is 33,554,432 characters.
                            return line.Length > 32u * 1024u * 1024u
                                && line.StartsWith("{\"id\":\"client:large-history\"", StringComparison.Ordinal);
                        });
                    }, "History was lost at the old limit.");

                    fixture.Bridge.HostForward(ManagedBridge.Encode(new
                    {
                        id = "client:large-other",
                        method = "test/large",
                        @params = new { }
                    }));
                    Wait(delegate()
                    {
                        return fixture.Output.Lines.Any(delegate(string line)
                        {
                            return line.StartsWith("{\"id\":\"client:large-other\"", StringComparison.Ordinal)
                                && line.Contains("\"error\"");
                        });
                    }, "A large non-history reply received neither its bounded error nor the original full response.");
                    fixture.Bridge.HostForward(ManagedBridge.Encode(new
                    {
                        id = "client:next-history",
                        method = "thread/read",
                        @params = new { threadId = "fake-thread-a" }
                    }));
                    Wait(delegate()
                    {
                        return fixture.Output.Lines.Any(delegate(string line)
                        {
                            return line.Contains("client:next-history");
                        });
                    }, "A following history request did not return.");
                    // Status must be idle after both large replies, showing that the oversized
                    // path still retired its pending entries.
                    Check(Flag(fixture.Status(), "idle"), "Large replies stranded pending work-state counters.");
                }
            });

            // The fixture sends initialize but no initialized notification, and the bridge is told
            // not to require one. Transport readiness must then follow the forwarded reply alone.
            test("Desktop initialization succeeds after the forwarded reply without an optional initialized notification", delegate()
            {
                using (Fixture fixture = new Fixture(fake, "idle", true, false, false))
                {
                    Wait(delegate() { return fixture.Bridge.TransportReady; },
                        "The Desktop reply-only handshake never became transport ready.");
                    Dictionary<string, object> status = fixture.Status();
                    Check(Flag(status, "transportReady") && Flag(status, "known") && Flag(status, "idle"),
                        "The actual Desktop handshake pattern remained initializing.");
                    // The fixture only ever sends initialized as a notification without an id, so
                    // no output line can carry this id. The check proves the pattern under test
                    // was the reply-only one.
                    Check(!fixture.Output.Lines.Any(delegate(string line) { return line.Contains("fixture:initialized"); }),
                        "The fixture unexpectedly supplied the optional notification.");
                }
            });

            // The fixture backend's work-status query returns an error. Transport readiness may be
            // granted, but known and idle must stay false, and prepare must refuse.
            test("Desktop transport readiness does not claim a failed work-status query is known or idle", delegate()
            {
                using (Fixture fixture = new Fixture(fake, "query-error", true, false, false))
                {
                    Wait(delegate() { return fixture.Bridge.TransportReady; },
                        "The valid Desktop handshake was not transport ready.");
                    Dictionary<string, object> status = fixture.Status();
                    Check(Flag(status, "transportReady") && !Flag(status, "known") && !Flag(status, "idle"),
                        "Transport readiness fabricated work-state proof.");
                    // A refused prepare is reported in the result dictionary rather than thrown,
                    // so every flag that would allow a switch is checked false.
                    Dictionary<string, object> prepared = fixture.Bridge.HostControl("prepare", 3000);
                    Check(!Flag(prepared, "prepared") && !Flag(prepared, "idle") && !Flag(prepared, "eofCommitted"),
                        "Unknown work was allowed to prepare/commit an account switch.");
                }
            });

            // A thread/read with includeTurns is left pending on a slow backend. Status must
            // report desktopConversationLoading instead of injecting its own scans, and prepare
            // must refuse until the reply arrives.
            test("Managed desktop history reads take priority over status scans and prevent switching", delegate()
            {
                using (Fixture fixture = new Fixture(fake, "slow-hydration", true))
                {
                    fixture.Bridge.HostForward(ManagedBridge.Encode(new
                    {
                        id = "client:slow-history",
                        method = "thread/read",
                        @params = new { threadId = "fake-thread-a", includeTurns = true }
                    }));
                    // Status is taken straight after forwarding, while the slow backend still
                    // holds the history read, so the loading reason is seen before any reply.
                    Dictionary<string, object> status = fixture.Status();
                    Check(Flag(status, "transportReady") && !Flag(status, "known") && !Flag(status, "idle")
                        && Text(status, "reason") == "desktopConversationLoading",
                        "Status tried to scan the backend while the desktop was loading a conversation.");
                    // The same loading status must allow waiting only when the second argument is
                    // true and forbid it when false.
                    Check(DesktopRuntimeHost.MayWaitForReadOnlyPeer(status, true)
                        && !DesktopRuntimeHost.MayWaitForReadOnlyPeer(status, false),
                        "Continuation did not defer its read-only peer or allowed a mutating peer to defer.");
                    Dictionary<string, object> prepared = fixture.Bridge.HostControl("prepare", 3000);
                    Check(!Flag(prepared, "prepared") && !Flag(prepared, "eofCommitted"),
                        "History loading became an idle shutdown lease.");
                    Wait(delegate()
                    {
                        return fixture.Output.Lines.Any(delegate(string line) { return line.Contains("client:slow-history"); });
                    }, "Conversation response was not forwarded.");
                    // Once the history reply is forwarded, work-state checks resume and idle is
                    // reported again.
                    Check(Flag(fixture.Status(), "idle"), "Work-state checks did not resume after the history response.");
                }
            });

            // The fixture backend answers initialize with an error. Neither the bridge property
            // nor status may report transport readiness, and the reason must be initializeFailed.
            test("Desktop rejected initialization never grants transport or work-state readiness", delegate()
            {
                using (Fixture fixture = new Fixture(fake, "initialize-error", true, false, false))
                {
                    Dictionary<string, object> status = fixture.Status();
                    Check(!fixture.Bridge.TransportReady && !Flag(status, "transportReady")
                        && !Flag(status, "known") && !Flag(status, "idle")
                        && Text(status, "reason") == "initializeFailed",
                        "An initialization error was accepted as a completed handshake.");
                }
            });

            // Readiness must wait until the initialize reply has actually been written to the
            // frontend. A hook blocks the writer mid-line, so the bridge is built directly instead
            // of through Fixture.
            test("Desktop transport readiness waits for initialization reply forwarding to finish", delegate()
            {
                string catalog = Path.Combine(Path.GetTempPath(),
                    "CodexAccountSwitcher-reply-barrier-" + Guid.NewGuid().ToString("N"));
                // The catalog directory is created private before the bridge starts. No
                // authorization file or controller is configured, because only HostControl status
                // is used.
                ManagedBridge.PrivateDirectory(catalog);
                Feed input = new Feed();
                Capture output = new Capture();
                using (ManualResetEventSlim writing = new ManualResetEventSlim(false))
                using (ManualResetEventSlim deliver = new ManualResetEventSlim(false))
                {
                    // The hook runs on the bridge's writer thread before the line is queued. It
                    // signals writing and then blocks until deliver is set, for at most 5000 ms. A
                    // timeout there throws on the writer thread, not here.
                    output.BeforeWrite = delegate(string line)
                    {
                        if (line.Contains("fixture:initialize"))
                        {
                            writing.Set();
                            Check(deliver.Wait(5000), "Reply forwarding fixture expired.");
                        }
                    };
                    ManagedBridge bridge = new ManagedBridge(new ManagedBridgeOptions
                    {
                        BackendExecutable = fake,
                        BackendArguments = new string[] { "idle" },
                        CatalogDirectory = catalog,
                        EnableHostControl = true,
                        DisableControlPipe = true,
                        RequireInitializedNotification = false,
                        OwnerProcessId = Process.GetCurrentProcess().Id
                    }, input, output);
                    // LongRunning gives Run its own thread, so blocking reads on the Feed do not
                    // hold a thread-pool worker.
                    Task run = Task.Factory.StartNew(bridge.Run, TaskCreationOptions.LongRunning);
                    try
                    {
                        input.Send(new
                        {
                            id = "fixture:initialize",
                            method = "initialize",
                            @params = new { }
                        });
                        Check(writing.Wait(3000), "The initialization reply did not reach the frontend writer.");
                        // While the writer is held, the reply has been seen but not delivered.
                        // Both the bridge property and a status query must still deny transport
                        // readiness.
                        Dictionary<string, object> notYet = bridge.HostControl("status", 1000);
                        Check(!bridge.TransportReady && !Flag(notYet, "transportReady") && !Flag(notYet, "known"),
                            "Observing an undelivered reply granted readiness.");
                        deliver.Set();
                        Wait(delegate() { return bridge.TransportReady; },
                            "A delivered reply did not grant transport readiness.");
                        // After delivery, status must be known, showing that the bridge's own
                        // read-only work queries were unblocked by the delivered reply.
                        Check(Flag(bridge.HostControl("status", 3000), "known"),
                            "The forwarded reply did not permit read-only work queries.");
                    }
                    finally
                    {
                        // deliver is set again in finally so a failed Check cannot leave the
                        // writer blocked. Ending the input then lets Run observe EOF and finish
                        // before the events are disposed.
                        deliver.Set();
                        input.End();
                        Check(run.Wait(7000), "Reply-barrier backend did not exit after normal EOF.");
                        // The parent of the catalog must be the temp directory before a recursive
                        // delete; the trailing separator is trimmed on both sides so the
                        // comparison is exact.
                        string parent = Path.GetDirectoryName(Path.GetFullPath(catalog))
                            .TrimEnd(Path.DirectorySeparatorChar);
                        Check(parent == Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar),
                            "Unexpected reply fixture cleanup path.");
                        Directory.Delete(catalog, true);
                    }
                }
            });

            // Status must not inject work queries before the frontend sends initialized. A default
            // ManagedBridgeOptions must also require that notification.
            test("Managed status waits for the frontend initialized notification before injecting queries", delegate()
            {
                using (Fixture fixture = new Fixture(fake, "idle", true, false, true))
                {
                    Dictionary<string, object> cold = fixture.Status();
                    Check(new ManagedBridgeOptions().RequireInitializedNotification
                        && !fixture.Bridge.TransportReady && !Flag(cold, "transportReady"),
                        "The editor default no longer requires its initialized notification.");
                    Check(!Flag(cold, "known") && !Flag(cold, "idle") && Text(cold, "reason") == "initializing",
                        "The initialize reply alone granted query readiness.");
                    // The fixture backend answers this method with the number of bridge-originated
                    // queries it has received; 0 proves none were injected between the initialize
                    // reply and the notification.
                    fixture.Input.Send(new
                    {
                        id = "fixture:query-count",
                        method = "test/query-count",
                        @params = new { }
                    });
                    Wait(delegate()
                    {
                        return fixture.Output.Lines.Any(delegate(string line)
                        {
                            return line.Contains("fixture:query-count") && line.Contains("result");
                        });
                    }, "The query-count fixture did not answer.");
                    // The reply is located again and parsed. The result must be a nested
                    // dictionary, or the cast yields null and the indexer throws.
                    Dictionary<string, object> response = ManagedBridge.Parse(fixture.Output.Lines
                        .First(delegate(string line)
                        {
                            return line.Contains("fixture:query-count") && line.Contains("result");
                        }));
                    Dictionary<string, object> result = response["result"] as Dictionary<string, object>;
                    Check(Convert.ToInt32(result["count"]) == 0,
                        "A controller query was injected before the frontend completed its handshake.");
                    // Sending the notification must make status known; Wait retries because the
                    // bridge may take a moment to start its queries.
                    fixture.Input.Send(new { method = "initialized" });
                    Wait(delegate() { return Flag(fixture.Status(), "known"); },
                        "A completed frontend handshake did not become queryable.");
                }
            });

            // Runs the same UTF-8 test twice: once through HostForward for the desktop path and
            // once through stdin for the editor path.
            foreach (bool desktop in new bool[] { false, true })
            {
                test("Managed bridge preserves UTF8 non-ASCII JSON through "
                    + (desktop ? "Desktop host forwarding" : "editor stdio forwarding"), delegate()
                {
                    Encoding original = System.Console.InputEncoding;
                    bool changed = false;
                    try
                    {
                        // Forcing the console input encoding to ASCII means any path that decoded
                        // through the console code page would damage the marker. The original
                        // encoding is restored only if the change succeeded.
                        changed = TrySetConsoleInputEncoding(Encoding.ASCII);
                        using (Fixture fixture = new Fixture(fake, "idle", desktop))
                        {
                            // The marker mixes CJK text, an emoji that needs a surrogate pair, and
                            // accented Latin letters, so both multi-byte UTF-8 sequences and
                            // surrogates are exercised.
                            string marker = "合成測試 😀 café é 日本語";
                            object request = new
                            {
                                id = "fixture:utf8",
                                method = "test/echo",
                                @params = new { marker = marker }
                            };
                            if (desktop)
                            {
                                fixture.Bridge.HostForward(ManagedBridge.Encode(request));
                            }
                            else
                            {
                                fixture.Input.Send(request);
                            }
                            Wait(delegate()
                            {
                                return fixture.Output.Lines.Any(delegate(string line)
                                {
                                    return line.Contains("fixture:utf8") && line.Contains("result");
                                });
                            }, "Non-ASCII request did not return.");
                            Dictionary<string, object> response = ManagedBridge.Parse(fixture.Output.Lines
                                .First(delegate(string line)
                                {
                                    return line.Contains("fixture:utf8") && line.Contains("result");
                                }));
                            object result;
                            // The echoed marker must come back character for character inside the
                            // result object. Text returns null if result is not a dictionary, so
                            // that case also fails.
                            Check(response.TryGetValue("result", out result) && Text(result as Dictionary<string, object>, "marker") == marker,
                                "UTF8 request text was replaced, truncated, or encoded using the host code page.");
                            // The runtime catalog file, named by the instance id, must not contain
                            // the marker, so protocol content stays out of persisted metadata.
                            Check(!File.ReadAllText(Path.Combine(fixture.Root,
                                "runtimes", fixture.Bridge.InstanceId + ".json")).Contains(marker),
                                "The Unicode protocol content was persisted.");
                        }
                    }
                    finally
                    {
                        if (changed) System.Console.InputEncoding = original;
                    }
                });
            }

            // The fixture backend loads a thread whose identifier is non-ASCII. Status, prepare
            // and commit must all treat it as the same thread while the console encoding is forced
            // to ASCII.
            test("Managed bridge controller preserves non-ASCII thread identifiers through status and EOF", delegate()
            {
                Encoding original = System.Console.InputEncoding;
                bool changed = false;
                try
                {
                    changed = TrySetConsoleInputEncoding(Encoding.ASCII);
                    using (Fixture fixture = new Fixture(fake, "idle", true))
                    {
                        fixture.Input.Send(new
                        {
                            id = "fixture:unicode-thread",
                            method = "test/unicode-thread",
                            @params = new { }
                        });
                        Wait(delegate()
                        {
                            return fixture.Output.Lines.Any(delegate(string line)
                            {
                                return line.Contains("fixture:unicode-thread") && line.Contains("result");
                            });
                        }, "The Unicode control-query fixture did not initialize.");
                        // Status is queried twice; each query must report known and idle, so the
                        // identifier survives repeated work-state scans.
                        Check(Flag(fixture.Status(), "known") && Flag(fixture.Status(), "idle"),
                            "A UTF8 controller query changed the loaded thread identifier.");
                        Check(Flag(fixture.Bridge.HostControl("prepare", 3000), "prepared"),
                            "A UTF8 thread could not prepare.");
                        // Commit must end with state quiesced, meaning the backend exited normally
                        // after EOF.
                        Check(Text(fixture.Bridge.HostControl("commit", 3000), "state") == "quiesced",
                            "A UTF8 thread did not exit normally after verified idle.");
                    }
                }
                finally
                {
                    if (changed) System.Console.InputEncoding = original;
                }
            });

            // In desktop host mode, prepare must freeze new requests without sending EOF and must
            // expose no named control pipe. unprepare must then restore forwarding.
            test("Desktop bridge prepare can be released without EOF and without exposing a control pipe", delegate()
            {
                using (Fixture fixture = new Fixture(fake, "idle", true))
                {
                    Dictionary<string, object> prepared = fixture.Bridge.HostControl("prepare", 3000);
                    Check(Flag(prepared, "prepared") && Flag(prepared, "known") && Flag(prepared, "idle")
                        && !Flag(prepared, "eofCommitted"), "Idle backend did not prepare.");
                    // PipeName is still computed in host mode, but no server may be listening on
                    // it. A client connect must therefore time out.
                    using (NamedPipeClientStream external = new NamedPipeClientStream(".", fixture.Bridge.PipeName,
                        PipeDirection.InOut))
                    {
                        bool timedOut = false;
                        try { external.Connect(100); }
                        catch (TimeoutException) { timedOut = true; }
                        Check(timedOut, "Desktop member exposed an unnecessary external control pipe.");
                    }

                    // A request sent while prepared must receive an error reply, showing the
                    // frozen bridge answers it itself instead of forwarding it.
                    fixture.Input.Send(new { id = "blocked-before-unprepare", method = "test/echo", @params = new { } });
                    Wait(delegate()
                    {
                        return fixture.Output.Lines.Any(delegate(string line)
                        {
                            return line.Contains("blocked-before-unprepare") && line.Contains("error");
                        });
                    }, "Prepare did not freeze new requests.");
                    // Releasing the lease must report neither prepared nor eofCommitted, so the
                    // backend keeps its input open.
                    Dictionary<string, object> released = fixture.Bridge.HostControl("unprepare", 3000);
                    Check(!Flag(released, "prepared") && !Flag(released, "eofCommitted"),
                        "Prepare release committed EOF.");
                    fixture.Input.Send(new { id = "after-unprepare", method = "test/echo", @params = new { } });
                    Wait(delegate()
                    {
                        return fixture.Output.Lines.Any(delegate(string line)
                        {
                            return line.Contains("after-unprepare") && line.Contains("result");
                        });
                    }, "Prepare release did not restore ordinary forwarding.");
                }
            });

            // A busy backend must refuse prepare without changing anything, and commit without a
            // prior prepare must throw IOException. For an idle backend, commit must quiesce, and
            // a second commit must report the same state.
            test("Desktop bridge refuses busy prepare and commits a prepared idle backend exactly once", delegate()
            {
                using (Fixture busy = new Fixture(fake, "active", true))
                {
                    Dictionary<string, object> refused = busy.Bridge.HostControl("prepare", 3000);
                    Check(Flag(refused, "known") && !Flag(refused, "idle") && !Flag(refused, "prepared")
                        && !Flag(refused, "eofCommitted"), "Busy prepare changed the backend.");
                    bool rejected = false;
                    try { busy.Bridge.HostControl("commit", 3000); }
                    catch (IOException) { rejected = true; }
                    Check(rejected, "Commit accepted a backend which was never prepared.");
                }

                using (Fixture fixture = new Fixture(fake, "idle", true))
                {
                    fixture.Bridge.HostControl("prepare", 3000);
                    Dictionary<string, object> committed = fixture.Bridge.HostControl("commit", 3000);
                    Check(Flag(committed, "known") && Flag(committed, "idle") && Flag(committed, "eofCommitted")
                        && Text(committed, "state") == "quiesced", "Prepared backend did not exit normally.");
                    // The second commit returns the recorded quiesced state instead of failing,
                    // because the backend has already exited.
                    Check(Text(fixture.Bridge.HostControl("commit", 3000), "state") == "quiesced",
                        "Repeated commit was not idempotent.");
                }
            });

            // The fixture backend sends a thread/status/changed notification when the marker file
            // appears. That activity after prepare must make commit report unknown and withhold
            // EOF.
            test("Desktop bridge invalidates prepare when a real backend notification arrives", delegate()
            {
                using (Fixture fixture = new Fixture(fake, "idle", true))
                {
                    string marker = Path.Combine(fixture.Root, "activity.marker");
                    fixture.Input.Send(new
                    {
                        id = "watch-activity",
                        method = "test/watch-activity",
                        @params = new { marker = marker }
                    });
                    // The watcher is armed before prepare, so the later notification arrives while
                    // the bridge holds an idle lease.
                    Wait(delegate()
                    {
                        return fixture.Output.Lines.Any(delegate(string line)
                        {
                            return line.Contains("watch-activity") && line.Contains("result");
                        });
                    }, "Activity watcher did not initialize.");
                    Check(Flag(fixture.Bridge.HostControl("prepare", 3000), "prepared"),
                        "The initial idle prepare failed.");
                    File.WriteAllText(marker, "synthetic activity");
                    Wait(delegate()
                    {
                        return fixture.Output.Lines.Any(delegate(string line)
                        {
                            return line.Contains("thread/status/changed");
                        });
                    }, "Delayed backend activity did not arrive.");
                    // Commit after the activity must return a result rather than throw, with known
                    // false and no EOF.
                    Dictionary<string, object> stale = fixture.Bridge.HostControl("commit", 3000);
                    Check(!Flag(stale, "known") && !Flag(stale, "eofCommitted"),
                        "A stale prepare committed EOF after new backend activity.");
                    // unprepare clears the stale lease; the echo that follows must succeed to show
                    // the backend is still live.
                    fixture.Bridge.HostControl("unprepare", 3000);
                    fixture.Input.Send(new
                    {
                        id = "after-stale-prepare",
                        method = "test/echo",
                        @params = new { }
                    });
                    Wait(delegate()
                    {
                        return fixture.Output.Lines.Any(delegate(string line)
                        {
                            return line.Contains("after-stale-prepare") && line.Contains("result");
                        });
                    }, "Stale prepare damaged the live backend.");
                }
            });

            // Rewriting the authorization file with Enabled false between prepare and commit must
            // make commit throw IOException. unprepare must still release the lease, and ordinary
            // requests must keep flowing.
            test("Desktop bridge revocation between prepare and commit preserves ordinary forwarding", delegate()
            {
                using (Fixture fixture = new Fixture(fake, "idle", true))
                {
                    Check(Flag(fixture.Bridge.HostControl("prepare", 3000), "prepared"), "Initial prepare failed.");
                    File.WriteAllText(fixture.Authorization, ManagedBridge.Encode(new
                    {
                        Enabled = false,
                        AuthorizationGeneration = "fake-authorization"
                    }));
                    bool rejected = false;
                    try { fixture.Bridge.HostControl("commit", 3000); }
                    catch (IOException) { rejected = true; }
                    Check(rejected, "Revocation did not stop EOF commitment.");
                    // unprepare still answers after revocation, so a revoked host can always
                    // release its own lease.
                    Check(!Flag(fixture.Bridge.HostControl("unprepare", 3000), "eofCommitted"),
                        "Revocation recovery reported EOF.");
                    fixture.Input.Send(new
                    {
                        id = "ordinary-after-host-revoke",
                        method = "test/echo",
                        @params = new { }
                    });
                    Wait(delegate()
                    {
                        return fixture.Output.Lines.Any(delegate(string line)
                        {
                            return line.Contains("ordinary-after-host-revoke") && line.Contains("result");
                        });
                    }, "Revoked host control blocked ordinary traffic.");
                }
            });

            // In editor mode, a numeric client id and a server-to-client callback must both pass
            // through. While the callback is unanswered, status must not be idle, and no internal
            // controller reply may reach the editor.
            test("Managed bridge forwards client IDs and server callbacks without exposing controller replies", delegate()
            {
                using (Fixture fixture = new Fixture(fake, "idle"))
                {
                    fixture.Input.Send(new { id = 17, method = "test/echo", @params = new { marker = "fake-prompt-marker" } });
                    Wait(delegate()
                    {
                        return fixture.Output.Lines.Any(delegate(string line)
                        {
                            return line.Contains("fake-prompt-marker") && line.Contains("17");
                        });
                    }, "Client response changed.");

                    // The fixture backend answers this by sending a callback request with id
                    // callback-1 to the client, which must appear in Output.
                    fixture.Input.Send(new { id = "client:callback", method = "test/callback", @params = new { } });
                    Wait(delegate()
                    {
                        return fixture.Output.Lines.Any(delegate(string line)
                        {
                            return line.Contains("callback-1");
                        });
                    }, "Server callback was swallowed.");
                    // An unanswered server request counts as pending work, so idle must be false.
                    Check(!Flag(fixture.Status(), "idle"), "Pending server callback was treated as idle.");
                    // The client's reply carries only id and result; the backend then emits
                    // test/callback-accepted, proving the reply was routed back.
                    fixture.Input.Send(new { id = "callback-1", result = new { answers = new { } } });
                    Wait(delegate()
                    {
                        return fixture.Output.Lines.Any(delegate(string line)
                        {
                            return line.Contains("test/callback-accepted");
                        });
                    }, "Client callback reply was swallowed.");
                    // Status queries made by this test go through the bridge's own controller ids,
                    // which use this prefix. None of them may appear in editor output.
                    Check(!fixture.Output.Lines.Any(delegate(string line) { return line.Contains("__cas_control_"); }),
                        "Internal controller response leaked to the editor.");
                    // The catalog file must not contain the echoed prompt text.
                    string persisted = File.ReadAllText(Path.Combine(fixture.Root, "runtimes",
                        fixture.Bridge.InstanceId + ".json"));
                    Check(!persisted.Contains("fake-prompt-marker"), "Protocol content was persisted in the catalog.");
                }
            });

            // Quiesce is refused while work is active. Interrupt must bring the runtime to idle, a
            // second quiesce must end with an EOF exit, and resume must ask for a reload. A new
            // turn/start afterwards must be rejected.
            test("Managed bridge interrupts the same active runtime then quiesces by EOF and requests a reload", delegate()
            {
                using (Fixture fixture = new Fixture(fake, "active"))
                {
                    Check(!Flag(fixture.Result("quiesce", 3000), "idle"), "An active runtime was quiesced.");
                    Check(Flag(fixture.Result("interrupt", 3000), "idle"), "Normal interruption did not finish.");
                    Dictionary<string, object> quiesced = fixture.Result("quiesce", 3000);
                    Check(Flag(quiesced, "known") && Flag(quiesced, "idle") && Text(quiesced, "state") == "quiesced",
                        "EOF quiesce failed.");
                    Dictionary<string, object> resume = fixture.Result("resume", 3000);
                    Check(Flag(resume, "resumeRequested") && Flag(resume, "requiresReload"),
                        "Resume did not request the supported reload path.");

                    // After quiescing, the bridge itself answers new work with an error because
                    // the backend's input is closed.
                    fixture.Input.Send(new { id = "client:blocked", method = "turn/start", @params = new { } });
                    Wait(delegate()
                    {
                        return fixture.Output.Lines.Any(delegate(string line)
                        {
                            return line.Contains("client:blocked") && line.Contains("error");
                        });
                    }, "New work was not rejected while quiesced.");
                }
            });

            // The background-terminal count is only on a later page of the backend's listing;
            // status must follow the pages, report one terminal and refuse to quiesce.
            test("Managed bridge paginates loaded threads and background terminals before permitting quiesce", delegate()
            {
                using (Fixture fixture = new Fixture(fake, "background"))
                {
                    Dictionary<string, object> status = fixture.Status();
                    // Text converts the numeric count to a string, so the comparison is with "1".
                    Check(Flag(status, "known") && !Flag(status, "idle")
                        && Text(status, "backgroundTerminals") == "1",
                        "A later background page was ignored.");
                    Check(Text(fixture.Result("quiesce", 3000), "state") == "running",
                        "Background work was stopped.");
                }
            });

            // Three cases must each stop quiesce: a failing work query, a generation that does not
            // match InstanceId, and two spawns reporting the same process handle.
            test("Managed bridge rejects unknown runtime state, stale generations, and duplicate process handles", delegate()
            {
                using (Fixture fixture = new Fixture(fake, "query-error"))
                {
                    Check(!Flag(fixture.Result("quiesce", 3000), "known"),
                        "Unsupported runtime queries permitted quiesce.");
                }

                using (Fixture fixture = new Fixture(fake, "idle"))
                {
                    // The pipe request names a generation other than InstanceId and must receive
                    // an error envelope instead of a result.
                    Check(fixture.Request("quiesce", "stale-generation", 3000).ContainsKey("error"),
                        "A stale generation controlled the runtime.");
                    fixture.Input.Send(new { id = "spawn1", method = "process/spawn",
                        @params = new { processHandle = "same-fake-handle" } });
                    Wait(delegate()
                    {
                        return fixture.Output.Lines.Any(delegate(string line) { return line.Contains("spawn1"); });
                    }, "First spawn response missing.");
                    fixture.Input.Send(new { id = "spawn2", method = "process/spawn",
                        @params = new { processHandle = "same-fake-handle" } });
                    Wait(delegate()
                    {
                        return fixture.Output.Lines.Any(delegate(string line) { return line.Contains("spawn2"); });
                    }, "Duplicate spawn response missing.");
                    // The second spawn with the same handle must not replace the first. Quiesce
                    // must report unknown rather than treat the earlier process as gone.
                    Check(!Flag(fixture.Result("quiesce", 3000), "known"),
                        "Duplicate handles erased an active process.");
                }
            });

            // A 100 ms bound is shorter than the slow backend's exit, so the result must be
            // unknown. A backend that exits with a nonzero code must also not count as known.
            test("Managed bridge never reports a timed-out or nonzero backend exit as quiesced", delegate()
            {
                using (Fixture fixture = new Fixture(fake, "slow-exit"))
                {
                    Dictionary<string, object> result = fixture.Result("quiesce", 100);
                    Check(!Flag(result, "known") && Text(result, "state") == "unknown",
                        "A timed-out backend exit was treated as success.");
                }

                using (Fixture fixture = new Fixture(fake, "bad-exit"))
                {
                    Check(!Flag(fixture.Result("quiesce", 3000), "known"),
                        "A nonzero backend exit was treated as success.");
                }
            });

            // After the authorization file is rewritten with Enabled false, status must report
            // controlEnabled false and quiesce must fail. Editor echo requests must still be
            // forwarded.
            test("Managed bridge revocation immediately blocks control while allowing ordinary editor requests", delegate()
            {
                using (Fixture fixture = new Fixture(fake, "idle"))
                {
                    File.WriteAllText(fixture.Authorization, ManagedBridge.Encode(new
                    {
                        Enabled = false,
                        AuthorizationGeneration = "fake-authorization"
                    }));
                    Check(!Flag(fixture.Status(), "controlEnabled"), "Revocation was not visible.");
                    // A null generation makes Request send InstanceId, so the only reason for the
                    // error is the revocation.
                    Check(fixture.Request("quiesce", null, 3000).ContainsKey("error"),
                        "Revoked control still quiesced the runtime.");
                    fixture.Input.Send(new { id = "client:after-revoke", method = "test/echo",
                        @params = new { } });
                    Wait(delegate()
                    {
                        return fixture.Output.Lines.Any(delegate(string line)
                        {
                            return line.Contains("client:after-revoke") && line.Contains("result");
                        });
                    }, "Revocation broke ordinary editor forwarding.");
                }
            });
        }

        /// <summary>
        /// Any exception type counts as rejection; a normal return means the action was accepted.
        /// </summary>
        private static bool ContinuationRejected(Action action)
        {
            try { action(); return false; }
            catch { return true; }
        }

        /// <summary>
        /// Requests a capture with the account email the source backend is expected to report,
        /// allowing 7000 ms. Tests keep the returned dictionary and later pass it back as the
        /// prepare input.
        /// </summary>
        private static Dictionary<string, object> CaptureContinuation(Fixture fixture)
        {
            return fixture.Bridge.HostContinuation("capture", new Dictionary<string, object>
            {
                { "expectedEmail", "fake@example.com" }
            }, 7000);
        }

        /// <summary>
        /// Asks the fixture backend to switch to a named state change. A GUID makes each request id
        /// unique, so the wait matches this reply rather than an earlier one. Any reply line
        /// counts, whether result or error.
        /// </summary>
        private static void ContinuationChange(Fixture fixture, string kind)
        {
            string request = "fixture:change:" + Guid.NewGuid().ToString("N");
            fixture.Input.Send(new
            {
                id = request,
                method = "test/continuation-change",
                @params = new { kind = kind }
            });
            Wait(delegate()
            {
                return fixture.Output.Lines.Any(delegate(string line) { return line.Contains(request); });
            }, "Continuation fixture change was not delivered.");
        }

        /// <summary>
        /// Interrupts the fixed thread and turn ids the continuation fixtures use, then waits for
        /// the bridge to report idle, which confirms the turn really ended.
        /// </summary>
        private static void StopContinuation(Fixture fixture)
        {
            fixture.Input.Send(new
            {
                id = "fixture:interrupt",
                method = "turn/interrupt",
                @params = new
                {
                    threadId = "11111111-1111-4111-8111-111111111111",
                    turnId = "22222222-2222-4222-8222-222222222222"
                }
            });
            Wait(delegate() { return Flag(fixture.Status(), "idle"); },
                "The continuation target did not finish normally.");
        }

        /// <summary>
        /// Registered before the other backend tests. Each test starts its own fixture in a
        /// continuation or idle mode, with hostControl true throughout.
        /// </summary>
        private static void RegisterContinuationTests(Action<string, Action> test, string fake)
        {
            // Checks two things. The read-only classifier accepts only exact, non-refreshing
            // parameter shapes. Environment values given to the backend must not appear in status
            // or catalog snapshots.
            test("Desktop continuation carries broker environment only in memory and strictly classifies legacy auth reads", delegate()
            {
                // getAuthStatus is read-only with no parameters, or with includeToken true and
                // refreshToken false as real Booleans.
                Check(ManagedBridge.IsReadOnlyFrontendRequest("getAuthStatus", null)
                    && ManagedBridge.IsReadOnlyFrontendRequest("getAuthStatus", new Dictionary<string, object>
                    {
                        { "includeToken", true },
                        { "refreshToken", false }
                    }),
                    "The pinned non-refreshing legacy auth read was not classified as read-only.");
                // Each entry breaks the exact shape: a refresh request, a string instead of a
                // Boolean, or an unknown key. All three must be classified as not read-only.
                Dictionary<string, object>[] refreshing = new Dictionary<string, object>[]
                {
                    new Dictionary<string, object> { { "refreshToken", true } },
                    new Dictionary<string, object> { { "includeToken", "true" } },
                    new Dictionary<string, object> { { "unknown", false } }
                };
                foreach (Dictionary<string, object> request in refreshing)
                {
                    Check(!ManagedBridge.IsReadOnlyFrontendRequest("getAuthStatus", request),
                        "A refreshing, malformed or unknown legacy auth request was classified as read-only.");
                }
                // These startup reads are accepted with null or empty parameters, and refused once
                // any extra parameter, here refresh, is present.
                foreach (string method in new string[] { "collaborationMode/list", "account/gatewayOAuth/read",
                    "remoteControl/status/read", "windowsSandbox/readiness" })
                {
                    Check(ManagedBridge.IsReadOnlyFrontendRequest(method, null)
                        && ManagedBridge.IsReadOnlyFrontendRequest(method, new Dictionary<string, object>()),
                        "A pinned startup read was not eligible for bounded read-only pending waits.");
                    Check(!ManagedBridge.IsReadOnlyFrontendRequest(method, new Dictionary<string, object>
                    {
                        { "refresh", true }
                    }), "An unsupported startup parameter was classified as read-only.");
                }
                // plugin/installed is read-only only when every cwd is rooted. A relative
                // workspace and a write-named gateway method are refused.
                Check(ManagedBridge.IsReadOnlyFrontendRequest("plugin/installed", new Dictionary<string, object>
                {
                    { "cwds", new string[] { Path.GetTempPath() } }
                }) && !ManagedBridge.IsReadOnlyFrontendRequest("plugin/installed", new Dictionary<string, object>
                {
                    { "cwds", new string[] { "relative-workspace" } }
                }) && !ManagedBridge.IsReadOnlyFrontendRequest("account/gatewayOAuth/write", null),
                    "Startup pending classification diverged from the strict admission read schema.");
                // The environment values are synthetic paths and a fresh pipe name. Their
                // uniqueness lets a substring search find any persisted copy.
                string pipe = "\\\\.\\pipe\\codex-app-tools-" + Guid.NewGuid().ToString("D");
                string node = Path.Combine(Path.GetTempPath(), "synthetic-bundled-node.exe");
                string cli = Path.Combine(Path.GetTempPath(), "synthetic-bundled-cli.exe");
                Dictionary<string, string> environment = new Dictionary<string, string>
                {
                    { "CODEX_APP_TOOLS_PIPE_PATH", pipe },
                    { "CODEX_MCP_NODE_PATH", node },
                    { "CODEX_CLI_PATH", cli }
                };
                // Arguments in order: host control on, initialization completed, notification
                // required, no admission, no owner callback, frontend context observed, the
                // environment map, default working directory.
                using (Fixture fixture = new Fixture(fake, "idle", true, true, true, null, null, true, environment, null))
                {
                    // The fixture backend compares its own environment with the expected values
                    // and replies with three Boolean matches.
                    fixture.Input.Send(new
                    {
                        id = "fixture:environment-proof",
                        method = "test/backend-environment",
                        @params = new { expectedPipe = pipe, expectedNode = node, expectedCli = cli }
                    });
                    Wait(delegate()
                    {
                        return fixture.Output.Lines.Any(delegate(string line) { return line.Contains("fixture:environment-proof"); });
                    }, "The synthetic backend environment proof did not arrive.");
                    Dictionary<string, object> response = ManagedBridge.Parse(fixture.Output.Lines.Single(delegate(string line)
                    {
                        return line.Contains("fixture:environment-proof");
                    }));
                    Dictionary<string, object> result = (Dictionary<string, object>)response["result"];
                    Check(Flag(result, "pipeMatches") && Flag(result, "nodeMatches") && Flag(result, "cliMatches"),
                        "The backend did not receive its strictly selected in-memory runtime context.");
                    // Concatenates the status JSON with every catalog file, so one search covers
                    // all persisted snapshots.
                    string persisted = ManagedBridge.Encode(fixture.Status()) + string.Join("",
                        Directory.GetFiles(Path.Combine(fixture.Root, "runtimes"), "*.json").Select(File.ReadAllText).ToArray());
                    Check(!persisted.Contains(pipe) && !persisted.Contains(node) && !persisted.Contains(cli),
                        "Runtime broker or executable environment was persisted into a status/catalog snapshot.");
                }
            });

            // The backend's working directory is set to the fake executable's folder. The backend
            // must report that it started there, not in the host's current directory.
            test("Managed desktop backend starts outside the private control directory", delegate()
            {
                string neutral = Path.GetDirectoryName(fake);
                using (Fixture fixture = new Fixture(fake, "idle", true, true, true, null, null, true, null, neutral))
                {
                    fixture.Input.Send(new { id = "fixture:working-directory", method = "test/backend-environment", @params = new { expectedCwd = neutral } });
                    Wait(delegate()
                    {
                        return fixture.Output.Lines.Any(delegate(string line) { return line.Contains("fixture:working-directory"); });
                    }, "The synthetic backend did not respond.");
                    Dictionary<string, object> response = ManagedBridge.Parse(fixture.Output.Lines.Single(delegate(string line)
                    {
                        return line.Contains("fixture:working-directory");
                    }));
                    Check(Flag((Dictionary<string, object>)response["result"], "cwdMatches"),
                        "The backend inherited the Host working directory.");
                }
            });

            // Observing frontend context is turned off, so no resume is sent at startup and
            // capture must fail. A later thread/start supplies the context, which the bridge may
            // store only as a hash plus the enabled-tool list. Changed instructions or unsupported
            // config afterwards must block prepare.
            test("Desktop continuation records only acknowledged frontend instruction hashes and exact capability semantics", delegate()
            {
                using (Fixture source = new Fixture(fake, "continuation-active", true, true, true, null, null, false))
                {
                    Check(ContinuationRejected(delegate() { CaptureContinuation(source); }),
                        "A private metadata read created missing frontend evidence.");
                    string sentinel = "Synthetic private instructions must never be persisted in a ticket.";
                    // The only setting is an enabled-tools list for one plugin server, so the
                    // captured context must carry the tool names as capability semantics.
                    var settings = new Dictionary<string, object>
                    {
                        { "plugins.codex-app-tools@openai-bundled.mcp_servers.codex_app.enabled_tools",
                            new[] { "read_thread", "send_message_to_thread" } }
                    };
                    source.Input.Send(new
                    {
                        id = "fixture:context-thread-start",
                        method = "thread/start",
                        @params = new { config = settings, developerInstructions = sentinel }
                    });
                    Wait(delegate()
                    {
                        return source.Output.Lines.Any(delegate(string line) { return line.Contains("fixture:context-thread-start"); });
                    }, "The frontend start acknowledgement did not arrive.");
                    Dictionary<string, object> capture = CaptureContinuation(source);
                    string context = Text(capture, "frontendContextJson");
                    // The instructions must appear as a sha256 digest and never verbatim, whether
                    // in the context JSON or anywhere in the encoded capture.
                    Check(Flag(capture, "captured") && context.Contains("sha256")
                        && context.Contains("read_thread") && !context.Contains(sentinel)
                        && !ManagedBridge.Encode(capture).Contains(sentinel),
                        "The checkpoint omitted capability semantics or retained raw frontend instructions.");
                    StopContinuation(source);
                    source.Input.Send(new
                    {
                        id = "fixture:changed-context",
                        method = "thread/start",
                        @params = new
                        {
                            config = settings,
                            developerInstructions = "Different synthetic instructions"
                        }
                    });
                    Wait(delegate()
                    {
                        return source.Output.Lines.Any(delegate(string line) { return line.Contains("fixture:changed-context"); });
                    }, "The changed context acknowledgement did not arrive.");
                    // Prepare requires the expected account email on its input, so it is added to
                    // the captured dictionary before reuse.
                    capture["expectedEmail"] = "fake@example.com";
                    Check(ContinuationRejected(delegate() { source.Bridge.HostContinuation("prepare", capture, 7000); }),
                        "Changed frontend instructions preserved continuation authority.");
                    // An unsupported config still gets an ordinary reply, but prepare must not
                    // fall back to the earlier cached context.
                    source.Input.Send(new
                    {
                        id = "fixture:unsupported-context",
                        method = "thread/start",
                        @params = new { config = new { unsupported = true }, developerInstructions = sentinel }
                    });
                    Wait(delegate()
                    {
                        return source.Output.Lines.Any(delegate(string line) { return line.Contains("fixture:unsupported-context"); });
                    }, "Ordinary unsupported frontend context did not continue normally.");
                    Check(ContinuationRejected(delegate() { source.Bridge.HostContinuation("prepare", capture, 7000); }),
                        "An unsupported later frontend context reused older cached authority.");
                }
            });

            // A captured local environment is carried into an admission for a second backend.
            // Prepare must defer binding of the environment, and only a start with the exact
            // environment may claim the reservation. Other source environment kinds must block
            // capture.
            test("Desktop continuation preserves nonpersistent local environments and binds only its exact reserved start", delegate()
            {
                Dictionary<string, object> capture;
                using (Fixture source = new Fixture(fake, "continuation-active", true))
                {
                    ContinuationChange(source, "env-local");
                    capture = CaptureContinuation(source);
                    Check(Flag(capture, "captured") && Text(capture, "frontendContextJson").Contains("local"),
                        "The source local environment was not captured from authenticated metadata.");
                    StopContinuation(source);
                    Check(Flag(source.Bridge.HostContinuation("stopped", capture, 7000), "stopped"),
                        "Source work did not stop normally.");
                }

                string reservation = Guid.NewGuid().ToString("N");
                string thread = Text(capture, "threadId");
                // The admission copies every captured field. runtimeWorkspaceRoots is cast to
                // string[], so capture must return that array type.
                ContinuationAdmission admission = new ContinuationAdmission(thread, reservation,
                    Text(capture, "model"), Text(capture, "effort"), Text(capture, "permissionsJson"),
                    Text(capture, "cwd"), Text(capture, "modelProvider"), (string[])capture["runtimeWorkspaceRoots"],
                    Text(capture, "rolloutPath"), Text(capture, "frontendContextJson"));
                // The owner callback always returns true, so ownership never blocks the start;
                // only the environment checks decide.
                using (Fixture restored = new Fixture(fake, "continuation-quota-unbound", true, true, true, admission,
                    delegate() { return true; }))
                {
                    restored.Input.Send(new { id = "fixture:restored-local-resume", method = "thread/resume", @params = new { threadId = thread, excludeTurns = true } });
                    // The bridge must record a frontend resume of the thread before prepare can
                    // find frontend context on the restored side.
                    Wait(delegate() { return restored.Bridge.HasFrontendResumedThread(thread); }, "The actual restored frontend did not acknowledge its context.");
                    capture["expectedEmail"] = "fake@example.com";
                    Dictionary<string, object> prepared = restored.Bridge.HostContinuation("prepare", capture, 7000);
                    Check(Flag(prepared, "ready") && Flag(prepared, "deferredEnvironmentBinding")
                        && Text(prepared, "frontendContextJson") == Text(capture, "frontendContextJson"),
                        "Missing persisted environment was silently treated as equal or erased from the source authority.");
                    // environments comes from the captured context JSON, so the exact packet
                    // carries the captured value unchanged.
                    object environments = ManagedBridge.Parse(Text(capture, "frontendContextJson"))["environments"];
                    // Encode followed by Parse turns the anonymous object into nested dictionaries
                    // and object arrays, which the mutation loop can edit.
                    var exact = ManagedBridge.Parse(ManagedBridge.Encode(new
                    {
                        threadId = thread,
                        clientUserMessageId = reservation,
                        input = new[] { new { type = "text", text = "繼續執行" } },
                        model = "fake-model",
                        effort = "medium",
                        cwd = Path.GetTempPath(),
                        approvalPolicy = "never",
                        approvalsReviewer = "user",
                        sandboxPolicy = new { type = "readOnly" },
                        environments = environments
                    }));
                    foreach (string mutation in new string[] { "null", "empty", "remote", "roots" })
                    {
                        // Each mutation starts from a fresh deep copy via Encode and Parse, so
                        // changes from earlier iterations do not accumulate.
                        Dictionary<string, object> packet = ManagedBridge.Parse(ManagedBridge.Encode(exact));
                        if (mutation == "null") packet["environments"] = null;
                        else if (mutation == "empty") packet["environments"] = new object[0];
                        else
                        {
                            // Parse returns JSON arrays as object[] and objects as Dictionary, so
                            // the first environment entry is edited in place. Mutations either
                            // mark it remote or widen its roots to an unapproved path.
                            Dictionary<string, object> item = (Dictionary<string, object>)((object[])packet["environments"])[0];
                            if (mutation == "remote") item["environmentId"] = "remote-fixture";
                            else item["runtimeWorkspaceRoots"] = new string[] { Path.Combine(Path.GetTempPath(), "unapproved-root") };
                        }
                        string requestId = "fixture:bad-environment:" + mutation;
                        restored.Input.Send(new { id = requestId, method = "turn/start", @params = packet });
                        Wait(delegate()
                        {
                            return restored.Output.Lines.Any(delegate(string line) { return line.Contains(requestId); });
                        }, "The altered environment packet did not finish.");
                        // Whatever the bridge answers, the altered start must leave the
                        // reservation unclaimed so the exact start can still use it.
                        Check(!admission.WasClaimed, "An altered or absent local environment consumed the reserved message.");
                    }
                    restored.Input.Send(new { id = "fixture:exact-environment", method = "turn/start", @params = exact });
                    Wait(delegate() { return admission.ObservedTurnId == "fixture-continued-turn"; },
                        "The exact captured local environment could not be bound by the reserved start.");
                    // The exact start must both claim the reservation and reach the backend
                    // exactly once, counted by its accepted notification.
                    Check(admission.WasClaimed && restored.Output.Lines.Count(delegate(string line)
                        {
                            return line.Contains("test/continuation-accepted");
                        }) == 1, "The deferred environment start was duplicated.");
                }

                // Each of these source environment shapes must make capture throw.
                foreach (string kind in new string[] { "env-unbound", "env-remote", "env-cwd", "env-multiple", "env-unknown-key" })
                {
                    using (Fixture source = new Fixture(fake, "continuation-active", true))
                    {
                        ContinuationChange(source, kind);
                        Check(ContinuationRejected(delegate() { CaptureContinuation(source); }),
                            "An unverified source environment authorized continuation.");
                    }
                }
            });

            // HasOnlyReadOnlyPendingRequests must be false with nothing pending. It is true only
            // while every pending request is a recognised read, and false again once the read
            // completes.
            test("Desktop continuation transient read-only queries remain distinguishable from pending writes", delegate()
            {
                using (Fixture fixture = new Fixture(fake, "idle", true))
                {
                    string release = Path.Combine(fixture.Root, "release-read");
                    string releaseWrite = Path.Combine(fixture.Root, "release-write");
                    Check(!fixture.Bridge.HasOnlyReadOnlyPendingRequests,
                        "No pending work was represented as a read-only query.");
                    // The fixture backend holds this read until the marker file exists, keeping it
                    // pending on purpose.
                    fixture.Input.Send(new
                    {
                        id = "hold-read",
                        method = "account/read",
                        @params = new { testHoldMarker = release }
                    });
                    Wait(delegate() { return fixture.Bridge.HasOnlyReadOnlyPendingRequests; },
                        "The fixed account/read method was not recognized while pending.");
                    // Status must stay known while counting exactly one pending request, so a held
                    // read does not make work state unknown.
                    Wait(delegate()
                    {
                        Dictionary<string, object> status = fixture.Status();
                        return Flag(status, "known") && Convert.ToInt32(status["pendingRequests"]) == 1;
                    }, "The pending read was not retained in a stable fresh work status.");
                    fixture.Input.Send(new
                    {
                        id = "hold-write",
                        method = "test/hold-request",
                        @params = new { testHoldMarker = releaseWrite }
                    });
                    // Adding an unrecognised method makes the pending set mixed, so the property
                    // drops to false.
                    Wait(delegate() { return !fixture.Bridge.HasOnlyReadOnlyPendingRequests; },
                        "An unknown pending method was treated as read-only.");
                    // Releasing the write first must restore true, because the remaining pending
                    // request is again only the read.
                    File.WriteAllText(releaseWrite, "release");
                    Wait(delegate() { return fixture.Bridge.HasOnlyReadOnlyPendingRequests; },
                        "Completing a non-read-only request did not restore the pending read classification.");
                    File.WriteAllText(release, "release");
                    Wait(delegate()
                    {
                        return fixture.Output.Lines.Any(delegate(string line)
                        {
                            return line.Contains("hold-read");
                        });
                    }, "The held read did not complete.");
                    // With the read finished, nothing is pending and the property returns to
                    // false.
                    Check(!fixture.Bridge.HasOnlyReadOnlyPendingRequests,
                        "A completed read remained a pending-work exemption.");
                }
            });

            // Two bridges share one admission, and their ownership comes from two flags the test
            // flips. Only a successful frontend resume proves ownership. A non-owner send claims
            // nothing, the owner's send is accepted once, and later duplicates stay blocked even
            // after Cancel.
            test("Desktop continuation frontend proof excludes private metadata and two owned bridges share one send receipt", delegate()
            {
                string reservation = Guid.NewGuid().ToString("N");
                string thread = "11111111-1111-4111-8111-111111111111";
                string permissions = "{\"approvalPolicy\":\"never\",\"approvalsReviewer\":\"user\","
                    + "\"sandbox\":{\"type\":\"readOnly\"},\"permissions\":null}";
                ContinuationAdmission admission = new ContinuationAdmission(thread, reservation, "fake-model",
                    "medium", permissions, Path.GetTempPath(), "fake-provider");
                // The bridges read these flags through closures each time they ask, so flipping
                // one mid-test changes ownership without recreating the fixture.
                bool firstOwner = false;
                bool secondOwner = false;
                // Because an admission is given, Fixture sends no initial resume, so neither
                // bridge starts with frontend proof for the thread.
                using (Fixture first = new Fixture(fake, "continuation-quota", true, true, true, admission,
                    delegate() { return firstOwner; }))
                {
                    using (Fixture second = new Fixture(fake, "continuation-quota", true, true, true, admission,
                        delegate() { return secondOwner; }))
                    {
                        // Capture on the first bridge must fail and must not leave behind any
                        // record that the thread was resumed.
                        Action privateMetadata = delegate() { CaptureContinuation(first); };
                        Check(ContinuationRejected(privateMetadata) && !first.Bridge.HasFrontendResumedThread(thread),
                            "A private metadata resume manufactured frontend context or ownership.");
                        // This resume omits excludeTurns, and the fixture backend answers it as
                        // rejected. Neither a completed nor a pending resume may be recorded.
                        second.Input.Send(new
                        {
                            id = "fixture:failed-resume",
                            method = "thread/resume",
                            @params = new { threadId = thread }
                        });
                        Wait(delegate()
                        {
                            return second.Output.Lines.Any(delegate(string line) { return line.Contains("fixture:failed-resume"); });
                        }, "The rejected frontend resume did not return.");
                        Check(!second.Bridge.HasFrontendResumedThread(thread)
                            && !second.Bridge.HasPendingFrontendResumeThread(thread),
                            "A failed frontend resume became owner proof.");
                        first.Input.Send(new
                        {
                            id = "fixture:real-resume",
                            method = "thread/resume",
                            @params = new { threadId = thread, excludeTurns = true }
                        });
                        Wait(delegate() { return first.Bridge.HasFrontendResumedThread(thread); },
                            "A successful actual frontend resume did not prove ownership.");

                        // The exact reserved start: same thread, reservation id, model, effort,
                        // cwd and read-only policies as the admission.
                        object send = new
                        {
                            threadId = thread,
                            clientUserMessageId = reservation,
                            input = new[] { new { type = "text", text = "繼續執行" } },
                            model = "fake-model",
                            effort = "medium",
                            cwd = Path.GetTempPath(),
                            approvalPolicy = "never",
                            approvalsReviewer = "user",
                            sandboxPolicy = new { type = "readOnly" }
                        };
                        second.Input.Send(new
                        {
                            id = "fixture:non-owner-send",
                            method = "turn/start",
                            @params = send
                        });
                        Wait(delegate()
                        {
                            return second.Output.Lines.Any(delegate(string line) { return line.Contains("fixture:non-owner-send"); });
                        }, "A non-owner send was not rejected.");
                        // The second bridge is not yet an owner, so the admission must stay
                        // unclaimed with no observed turn id.
                        Check(!admission.WasClaimed && admission.ObservedTurnId == null,
                            "An account/helper backend consumed the reserved send.");
                        firstOwner = true;
                        first.Input.Send(new
                        {
                            id = "fixture:one-send",
                            method = "turn/start",
                            @params = send
                        });
                        // ObservedTurnId is set from the backend's reply, so the shared admission
                        // reflects the real acknowledgement, not just the forwarded request.
                        Wait(delegate() { return admission.ObservedTurnId == "fixture-continued-turn"; },
                            "The actual backend acknowledgement did not reach the shared receipt.");
                        Wait(delegate()
                        {
                            return first.Output.Lines.Any(delegate(string line)
                            {
                                return line.Contains("test/continuation-accepted");
                            });
                        }, "The synthetic backend did not observe the first turn.");
                        secondOwner = true;
                        second.Input.Send(new
                        {
                            id = "fixture:duplicate-family-send",
                            method = "turn/start",
                            @params = send
                        });
                        Wait(delegate()
                        {
                            return second.Output.Lines.Any(delegate(string line) { return line.Contains("fixture:duplicate-family-send"); });
                        }, "The duplicate family packet did not finish.");
                        // Exactly one acceptance overall: one on the first backend and none on the
                        // second, even though the second is now an owner.
                        Check(first.Output.Lines.Count(delegate(string line)
                            {
                                return line.Contains("test/continuation-accepted");
                            }) == 1 && !second.Output.Lines.Any(delegate(string line)
                            {
                                return line.Contains("test/continuation-accepted");
                            }),
                            "Two independent owned backends accepted the same reserved send.");
                        // Cancelling the reservation after it was claimed must keep WasClaimed and
                        // the observed turn id, so the same send cannot be accepted again.
                        admission.Cancel(reservation);
                        second.Input.Send(new
                        {
                            id = "fixture:duplicate-after-release",
                            method = "turn/start",
                            @params = send
                        });
                        Wait(delegate()
                        {
                            return second.Output.Lines.Any(delegate(string line) { return line.Contains("fixture:duplicate-after-release"); });
                        }, "The late duplicate did not finish.");
                        Check(admission.WasClaimed && admission.ObservedTurnId == "fixture-continued-turn"
                            && !second.Output.Lines.Any(delegate(string line)
                            {
                                return line.Contains("test/continuation-accepted");
                            }), "Releasing a shared admission reset its exactly-once claim.");
                    }
                }
            });

            // Notifications with no id but mutating methods must be dropped before the backend and
            // must not touch the armed admission. An allowed read request sent afterwards acts as
            // a fence.
            test("Desktop continuation drops method-only mutations before the backend without consuming its reserved send", delegate()
            {
                string reservation = Guid.NewGuid().ToString("N");
                ContinuationAdmission admission = new ContinuationAdmission(
                    "11111111-1111-4111-8111-111111111111", reservation, "fake-model", "medium",
                    "{\"approvalPolicy\":\"never\",\"approvalsReviewer\":\"user\","
                    + "\"sandbox\":{\"type\":\"readOnly\"},\"permissions\":null}", Path.GetTempPath(), "fake-provider");
                using (Fixture fixture = new Fixture(fake, "continuation-quota", true, true, true, admission))
                {
                    // Each packet carries the reserved message id but no request id, so the bridge
                    // has no reply in which to report a rejection.
                    foreach (string method in new string[] { "turn/start", "turn/interrupt", "account/logout", "thread/resume" })
                    {
                        fixture.Input.Send(new
                        {
                            method = method,
                            @params = new
                            {
                                threadId = "11111111-1111-4111-8111-111111111111",
                                clientUserMessageId = reservation,
                                input = new[] { new { type = "text", text = "繼續執行" } }
                            }
                        });
                    }
                    // Frontend input is processed in order, so once the fence's reply arrives,
                    // every earlier notification has been handled.
                    fixture.Input.Send(new
                    {
                        id = "fixture:notification-fence",
                        method = "account/read",
                        @params = new { refreshToken = false }
                    });
                    Wait(delegate()
                    {
                        return fixture.Output.Lines.Any(delegate(string line)
                        {
                            return line.Contains("fixture:notification-fence");
                        });
                    }, "The allowed frontend fence did not return.");
                    // The admission must still be armed and unclaimed, with no observed turn.
                    Check(admission.IsArmed && !admission.WasClaimed && admission.ObservedTurnId == null,
                        "A method-only packet consumed or released the reserved operation.");
                    // The fixture backend emits test/notification-forwarded for any such
                    // notification it receives; none may appear.
                    Check(!fixture.Output.Lines.Any(delegate(string line)
                        {
                            return line.Contains("test/notification-forwarded");
                        }), "An unguarded notification reached the backend.");
                    Check(fixture.Bridge.TransportReady && Flag(fixture.Status(), "known"),
                        "Dropping invalid notifications broke the initialized backend.");
                }
            });

            // Capture must record the real thread and turn ids, model, two workspace roots, a
            // rooted rollout path and read-only permissions, but not the account email. stopped
            // must be false while the turn runs and true after an interrupt. A change in root
            // order must still leave prepare ready.
            test("Desktop continuation captures actual latest turn and safe settings then confirms normal stop and unchanged restoration", delegate()
            {
                using (Fixture fixture = new Fixture(fake, "continuation-active", true))
                {
                    ContinuationChange(fixture, "collab-default");
                    Dictionary<string, object> capture = CaptureContinuation(fixture);
                    Check(Flag(capture, "captured")
                        && Text(capture, "threadId") == "11111111-1111-4111-8111-111111111111"
                        && Text(capture, "turnId") == "22222222-2222-4222-8222-222222222222"
                        && Text(capture, "model") == "fake-model"
                        && ((string[])capture["runtimeWorkspaceRoots"]).Length == 2
                        && Path.IsPathRooted(Text(capture, "rolloutPath"))
                        && Text(capture, "rolloutPath").EndsWith("original-fixture-rollout.jsonl",
                            StringComparison.Ordinal)
                        && Text(capture, "permissionsJson").Contains("readOnly")
                        && !ManagedBridge.Encode(capture).Contains("fake@example.com"),
                        "The checkpoint lost its bound identity, policies or projected private account data.");
                    Check(!Flag(fixture.Bridge.HostContinuation("stopped", capture, 7000), "stopped"),
                        "A running turn was declared stopped.");
                    StopContinuation(fixture);
                    Check(Flag(fixture.Bridge.HostContinuation("stopped", capture, 7000), "stopped"),
                        "A confirmed interrupted idle turn remained pending.");
                    // Reordering the roots after the stop must still count as an unchanged
                    // context, so prepare compares roots without regard to order.
                    capture["expectedEmail"] = "fake@example.com";
                    ContinuationChange(fixture, "roots-order");
                    Check(Flag(fixture.Bridge.HostContinuation("prepare", capture, 7000), "ready"),
                        "The unchanged account/model/policy context was not ready.");
                }
            });

            // With a slow backend exit, a confirmCommit before any prepare must send nothing. A
            // commit bounded at 100 ms sends EOF but cannot prove the exit. A later confirmCommit
            // must see the exit code 0, and a repeated commit must not close input again.
            test("Desktop continuation confirms late retained EOF0 without closing stdin again", delegate()
            {
                using (Fixture fixture = new Fixture(fake, "slow-exit", true))
                {
                    Dictionary<string, object> early = fixture.Bridge.HostControl("confirmCommit", 100);
                    Check(!Flag(early, "known") && !Flag(early, "eofCommitted") && Flag(fixture.Status(), "idle"),
                        "An exit-only confirmation sent EOF or invented a prepared runtime.");
                    Check(Flag(fixture.Bridge.HostControl("prepare", 3000), "prepared"),
                        "The delayed backend was not prepared.");
                    // 100 ms is too short for the slow exit, so EOF is reported as committed while
                    // known stays false.
                    Dictionary<string, object> committed = fixture.Bridge.HostControl("commit", 100);
                    Check(Flag(committed, "eofCommitted") && !Flag(committed, "known"),
                        "A still-live delayed backend was declared exited.");
                    Dictionary<string, object> confirmed = fixture.Bridge.HostControl("confirmCommit", 3000);
                    Check(Flag(confirmed, "known") && Flag(confirmed, "idle") && Text(confirmed, "state") == "quiesced",
                        "A normal retained process exit arriving after the first deadline could not be confirmed.");
                    // The repeated commit observes the already closed input and the recorded exit,
                    // so it reports known.
                    Check(Flag(fixture.Bridge.HostControl("commit", 100), "known"),
                        "Repeating commit did not observe the already closed input safely.");
                }
            });

            // beginCommit must send EOF and return at once with reason backendExitPending.
            // confirmCommit then observes the exit separately, and a repeated confirmation keeps
            // reporting that same EOF.
            test("Desktop continuation begins EOF once and confirms its runtime tail separately", delegate()
            {
                using (Fixture fixture = new Fixture(fake, "slow-exit", true))
                {
                    Check(Flag(fixture.Bridge.HostControl("prepare", 3000), "prepared"),
                        "The delayed backend was not prepared.");
                    Dictionary<string, object> begun = fixture.Bridge.HostControl("beginCommit", 3000);
                    Check(Flag(begun, "eofCommitted") && !Flag(begun, "known") && Text(begun, "reason") == "backendExitPending",
                        "Beginning EOF waited for or invented runtime completion.");
                    Dictionary<string, object> confirmed = fixture.Bridge.HostControl("confirmCommit", 3000);
                    Check(Flag(confirmed, "known") && Flag(confirmed, "idle") && Text(confirmed, "state") == "quiesced",
                        "A separately observed retained exit0 was not confirmed.");
                    Check(Flag(fixture.Bridge.HostControl("confirmCommit", 100), "eofCommitted"),
                        "Read-only confirmation lost its single original EOF binding.");
                }
            });

            // Holds the bridge's stdin write lock so the commit's close queues behind it, then
            // corrupts the backend's output while it waits. After release, the queued close must
            // re-check protocol health and withhold EOF.
            test("Desktop continuation refuses EOF if protocol health changes while its close is queued", delegate()
            {
                using (Fixture fixture = new Fixture(fake, "idle", true))
                {
                    string marker = Path.Combine(fixture.Root, "corruption-marker");
                    fixture.Input.Send(new
                    {
                        id = "fixture:watch-corruption",
                        method = "test/watch-corruption",
                        @params = new { marker = marker }
                    });
                    Wait(delegate()
                    {
                        return fixture.Output.Lines.Any(delegate(string line) { return line.Contains("fixture:watch-corruption"); });
                    }, "The synthetic protocol watcher was not armed.");
                    Check(Flag(fixture.Bridge.HostControl("prepare", 3000), "prepared"),
                        "The healthy backend was not prepared.");
                    // The private fields and methods are reached by reflection, with GetField and
                    // GetMethod looked up by name. A renamed member makes a lookup return null,
                    // and the test then throws.
                    BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
                    object writeGate = typeof(ManagedBridge).GetField("backendWriteGate", flags).GetValue(fixture.Bridge);
                    object stateGate = typeof(ManagedBridge).GetField("stateGate", flags).GetValue(fixture.Bridge);
                    object prepared = typeof(ManagedBridge).GetField("preparedSnapshot", flags).GetValue(fixture.Bridge);
                    FieldInfo state = typeof(ManagedBridge).GetField("state", flags);
                    Task<Dictionary<string, object>> commit = null;
                    // Monitor.Enter and Exit run on this test thread, while the commit runs on a
                    // pool thread. Taking the lock is what makes the commit queue behind an
                    // existing writer.
                    Monitor.Enter(writeGate);
                    try
                    {
                        commit = Task.Run(new Func<Dictionary<string, object>>(delegate()
                        {
                            // CommitQuiet is called directly with the prepared snapshot, a fresh
                            // stopwatch, a 4000 ms bound and two true arguments. HostResult then
                            // converts its value into the host-facing dictionary.
                            object result = typeof(ManagedBridge).GetMethod("CommitQuiet", flags).Invoke(fixture.Bridge,
                                new object[] { prepared, Stopwatch.StartNew(), 4000, true, true });
                            return (Dictionary<string, object>)typeof(ManagedBridge).GetMethod("HostResult", flags)
                                .Invoke(fixture.Bridge, new object[] { result });
                        }));
                        // state is read under stateGate so the value seen is the one the bridge
                        // set while holding that lock. "quiescing" shows the commit is waiting for
                        // the write lock.
                        Wait(delegate()
                        {
                            lock (stateGate)
                            {
                                return object.Equals(state.GetValue(fixture.Bridge), "quiescing");
                            }
                        }, "The real close did not queue behind the existing stdin writer.");
                        File.WriteAllText(marker, "synthetic");
                        // Contains on the queue compares whole lines, so this waits for the exact
                        // invalid line the fixture backend writes once the marker appears.
                        Wait(delegate() { return fixture.Output.Lines.Contains("synthetic-invalid-backend"); },
                            "The synthetic protocol failure did not reach the real reader.");
                    }
                    finally
                    {
                        Monitor.Exit(writeGate);
                    }
                    // The commit must finish within 5000 ms of the lock's release, with neither
                    // EOF committed nor state known.
                    Check(commit != null && commit.Wait(5000) && !Flag(commit.Result, "eofCommitted")
                        && !Flag(commit.Result, "known"),
                        "A newly unknown backend received EOF after the initial quiet check.");
                }
            });

            // A nonzero exit must never be confirmed as normal. For a slow exit, a confirmation
            // made while control is revoked must not count, and the same exit can be confirmed
            // once control is enabled again.
            test("Desktop continuation never turns a nonzero exit or revoked confirmation into EOF0 proof", delegate()
            {
                using (Fixture failed = new Fixture(fake, "bad-exit", true))
                {
                    Check(Flag(failed.Bridge.HostControl("prepare", 3000), "prepared"),
                        "The synthetic failed-exit backend was not prepared.");
                    Check(!Flag(failed.Bridge.HostControl("commit", 3000), "known")
                        && !Flag(failed.Bridge.HostControl("confirmCommit", 100), "known"),
                        "A retained nonzero exit was declared normal.");
                }
                using (Fixture delayed = new Fixture(fake, "slow-exit", true))
                {
                    Check(Flag(delayed.Bridge.HostControl("prepare", 3000), "prepared"),
                        "The synthetic delayed backend was not prepared.");
                    // The 100 ms commit sends EOF and returns before the slow backend exits, so
                    // only confirmation remains.
                    delayed.Bridge.HostControl("commit", 100);
                    File.WriteAllText(delayed.Authorization, ManagedBridge.Encode(new
                    {
                        Enabled = false,
                        AuthorizationGeneration = "fake-authorization"
                    }));
                    Check(!Flag(delayed.Bridge.HostControl("confirmCommit", 2000), "known"),
                        "Revoked control authorized a fresh successful commit proof.");
                    File.WriteAllText(delayed.Authorization, ManagedBridge.Encode(new
                    {
                        Enabled = true,
                        AuthorizationGeneration = "fake-authorization"
                    }));
                    // Restoring the same authorization generation lets the later confirmation
                    // observe the normal exit that happened while control was revoked.
                    Check(Flag(delayed.Bridge.HostControl("confirmCommit", 3000), "known"),
                        "Reauthorization could not observe the same already committed normal exit.");
                }
            });

            // For both verbatim metadata forms, the captured rollout path must equal
            // CanonicalRolloutPath of the ordinary temp path, and a later verbatim resume form
            // must still count as the same file.
            test("Desktop continuation canonicalizes real backend verbatim rollout metadata before capture and restoration", delegate()
            {
                foreach (string resumeKind in new string[] { "rollout-verbatim", "rollout-verbatim-resume" })
                {
                    using (Fixture fixture = new Fixture(fake, "continuation-active", true))
                    {
                        ContinuationChange(fixture, resumeKind);
                        Dictionary<string, object> capture = CaptureContinuation(fixture);
                        string ordinaryPath = ContinuationAdmission.CanonicalRolloutPath(
                            Path.Combine(Path.GetTempPath(), "original-fixture-rollout.jsonl"));
                        Check(Text(capture, "rolloutPath") == ordinaryPath,
                            "Actual backend verbatim metadata did not bind the same local rollout.");
                        StopContinuation(fixture);
                        capture["expectedEmail"] = "fake@example.com";
                        ContinuationChange(fixture, "rollout-verbatim-resume");
                        Check(Flag(fixture.Bridge.HostContinuation("prepare", capture, 7000), "ready"),
                            "An equivalent ordinary read path and verbatim resumed path changed the captured file identity.");
                    }
                }
            });

            // Multiple roots and an active goal must make capture throw without interrupting the
            // turn. An expected email the source backend does not report must also make capture
            // throw.
            test("Desktop continuation does not interrupt multiple roots active goals or a mismatched source login", delegate()
            {
                foreach (string mode in new string[] { "continuation-multi", "continuation-goal" })
                {
                    using (Fixture fixture = new Fixture(fake, mode, true))
                    {
                        Action capturePolicy = delegate() { CaptureContinuation(fixture); };
                        Check(ContinuationRejected(capturePolicy), "An ambiguous target or autonomous goal was captured.");
                        // Status must still not be idle, proving the refused capture did not stop
                        // the running turn.
                        Check(!Flag(fixture.Status(), "idle"), "Capture ended an active turn.");
                    }
                }
                using (Fixture fixture = new Fixture(fake, "continuation-active", true))
                {
                    Action capture = delegate()
                        {
                            fixture.Bridge.HostContinuation("capture", new Dictionary<string, object>
                            {
                                { "expectedEmail", "other@example.com" }
                            }, 7000);
                        };
                    Check(ContinuationRejected(capture), "A source credential/backend mismatch was accepted.");
                }
            });

            // A turn that failed on a usage limit is captured with originalTurnStatus failed and
            // counts as already stopped. Turns in the policy and idle modes return a capture
            // marked not captured, rather than throwing.
            test("Desktop continuation accepts a quota-failed turn but never treats unrelated errors or completed work as resumable", delegate()
            {
                using (Fixture fixture = new Fixture(fake, "continuation-quota", true))
                {
                    Dictionary<string, object> capture = CaptureContinuation(fixture);
                    Check(Flag(capture, "captured") && Text(capture, "originalTurnStatus") == "failed"
                        && Flag(fixture.Bridge.HostContinuation("stopped", capture, 7000), "stopped"),
                        "A terminal usage-limit failure could not be recovered.");
                }
                foreach (string mode in new string[] { "continuation-policy", "continuation-idle" })
                {
                    using (Fixture fixture = new Fixture(fake, mode, true))
                    {
                        Check(!Flag(CaptureContinuation(fixture), "captured"),
                            "A non-quota or already completed turn was selected.");
                    }
                }
            });

            // Each kind is applied after a successful capture and stop, in a fresh fixture, and
            // must make prepare throw. The kinds cover later turns, policies, account, model,
            // background work, goals, roots, plugins, collaboration mode and rollout identity.
            test("Desktop continuation rejects intervening turns changed policies wrong account unavailable model and live background work", delegate()
            {
                foreach (string kind in new string[] { "tail", "permissions", "account", "model", "unavailable-model",
                    "background", "goal-unknown", "goal-usage", "goal-wrong-thread", "roots", "roots-relative",
                    "roots-many", "disabled-plugins", "collab-plan", "collab-unknown", "rollout", "rollout-missing",
                    "rollout-relative", "rollout-drive-relative", "rollout-mismatch" })
                {
                    using (Fixture fixture = new Fixture(fake, "continuation-active", true))
                    {
                        Dictionary<string, object> capture = CaptureContinuation(fixture);
                        StopContinuation(fixture);
                        capture["expectedEmail"] = "fake@example.com";
                        ContinuationChange(fixture, kind);
                        Check(ContinuationRejected(delegate() { fixture.Bridge.HostContinuation("prepare", capture, 7000); }),
                            "Unsafe continuation was accepted after " + kind + ".");
                    }
                }
            });

            // These kinds are applied before capture. Capture must throw and the turn must stay
            // active, so refusal happens before any interruption.
            test("Desktop continuation refuses malformed workspace roots or saved disabled plugins before interruption", delegate()
            {
                foreach (string kind in new string[] { "roots-relative", "roots-drive-relative", "roots-root-relative",
                    "roots-many", "disabled-plugins", "collab-plan", "collab-unknown", "rollout-missing",
                    "rollout-relative", "rollout-drive-relative", "rollout-mismatch" })
                {
                    using (Fixture fixture = new Fixture(fake, "continuation-active", true))
                    {
                        ContinuationChange(fixture, kind);
                        Check(ContinuationRejected(delegate() { CaptureContinuation(fixture); }),
                            "Unsupported original continuation context was captured.");
                        Check(!Flag(fixture.Status(), "idle"),
                            "Rejecting unsupported settings interrupted the source turn.");
                    }
                }
                // A missing optional read path still allows capture, because authenticated resume
                // metadata supplies a rooted rollout path.
                using (Fixture fixture = new Fixture(fake, "continuation-active", true))
                {
                    ContinuationChange(fixture, "rollout-read-missing");
                    Check(Path.IsPathRooted(Text(CaptureContinuation(fixture), "rolloutPath")),
                        "Authenticated resume metadata could not bind a missing optional read path.");
                }
            });
        }

        /// <summary>
        /// TextReader whose input comes from Send calls on the test thread. Read blocks until a
        /// line is queued or End is called, then returns -1, which the bridge sees as frontend EOF.
        /// </summary>
        private sealed class Feed : TextReader
        {
            /// <summary>
            /// Each entry is one encoded JSON value plus a newline, produced by Send.
            /// </summary>
            private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
            /// <summary>
            /// The line being consumed and the read position within it; they are used only by the
            /// single reader thread.
            /// </summary>
            private string line;
            private int index;

            public void Send(object value)
            {
                // The appended newline makes each value one line, matching the bridge's line-based
                // framing.
                lines.Add(ManagedBridge.Encode(value) + "\n");
            }

            public void End()
            {
                // After CompleteAdding, queued lines are still delivered; Read returns -1 only
                // once the queue is empty.
                lines.CompleteAdding();
            }

            public override int Read()
            {
                while (line == null || index >= line.Length)
                {
                    // A -1 timeout waits indefinitely; TryTake returns false only when adding is
                    // complete and nothing is left. On that path line is set to null, so later
                    // calls return -1 again.
                    if (!lines.TryTake(out line, -1)) return -1;
                    index = 0;
                }
                // Returns the next character as an int and advances; a UTF-16 surrogate pair is
                // returned as two successive characters.
                return line[index++];
            }
        }

        /// <summary>
        /// TextWriter standing in for the frontend's output. Lines records only what arrives
        /// through WriteLine(string), one entry per line, and Encoding reports UTF-8.
        /// </summary>
        private sealed class Capture : TextWriter
        {
            /// <summary>
            /// Tests scan this queue while the bridge's writer thread adds to it. ConcurrentQueue
            /// enumeration works on a snapshot, so a scan sees each line whole or not at all.
            /// </summary>
            public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
            /// <summary>
            /// Optional hook run on the writer thread before a line is stored. Blocking in it holds
            /// the line back from Lines and delays whatever the bridge does after the write.
            /// </summary>
            internal Action<string> BeforeWrite;

            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }

            public override void WriteLine(string value)
            {
                // The hook runs before Enqueue, so while it blocks the line is not yet visible to
                // any test wait.
                if (BeforeWrite != null) BeforeWrite(value);
                Lines.Enqueue(value);
            }
        }

        /// <summary>
        /// Owns one bridge, its fake backend, a temporary root and the authorization file. It
        /// finishes initialization in the constructor, and in Dispose it sends EOF and waits for
        /// Run to return before deleting the root.
        /// </summary>
        private sealed class Fixture : IDisposable
        {
            /// <summary>
            /// Per-fixture temporary directory holding the authorization file, the runtimes catalog
            /// and any marker files used by tests.
            /// </summary>
            public readonly string Root;
            /// <summary>
            /// Tests rewrite this file to revoke or restore control. The bridge reads it under the
            /// generation given in the options.
            /// </summary>
            public readonly string Authorization;
            public readonly ManagedBridge Bridge;
            public readonly Feed Input = new Feed();
            public readonly Capture Output = new Capture();
            private readonly Task running;
            /// <summary>
            /// Chooses both the control transport and how Status asks: in-process HostControl when
            /// true, the named pipe when false.
            /// </summary>
            private readonly bool host;

            /// <summary>
            /// completeInitialization controls whether the initialized notification is sent.
            /// admission and continuationOwner feed the reserved-start rules, and
            /// observeFrontendContext controls the initial frontend resume in continuation modes.
            /// </summary>
            public Fixture(string executable, string mode, bool hostControl = false, bool completeInitialization = true,
                bool requireInitializedNotification = true, ContinuationAdmission admission = null,
                Func<bool> continuationOwner = null, bool observeFrontendContext = true,
                IDictionary<string, string> backendEnvironment = null, string backendWorkingDirectory = null)
            {
                host = hostControl;
                Root = Path.Combine(Path.GetTempPath(), "CodexAccountSwitcher-bridge-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Root);
                Authorization = Path.Combine(Root, "authorization.json");
                // Control starts enabled with the same generation as the options, so tests can
                // revoke it just by rewriting Enabled.
                File.WriteAllText(Authorization, ManagedBridge.Encode(new
                {
                    Enabled = true,
                    AuthorizationGeneration = "fake-authorization"
                }));
                string controller;
                using (Process current = Process.GetCurrentProcess())
                {
                    // The running test process's executable path is passed to the bridge as its
                    // controller executable.
                    controller = current.MainModule.FileName;
                }
                // The mode string is the fake backend's only argument and selects its scripted
                // behaviour.
                Bridge = new ManagedBridge(new ManagedBridgeOptions
                {
                    BackendExecutable = executable,
                    BackendArguments = new string[] { mode },
                    CatalogDirectory = Path.Combine(Root, "runtimes"),
                    ControllerExecutable = controller,
                    AuthorizationFile = Authorization,
                    AuthorizationGeneration = "fake-authorization",
                    EnableHostControl = host,
                    DisableControlPipe = host,
                    RequireInitializedNotification = requireInitializedNotification,
                    OwnerProcessId = host ? Process.GetCurrentProcess().Id : 0,
                    Admission = admission,
                    IsContinuationOwner = continuationOwner,
                    BackendEnvironment = backendEnvironment,
                    BackendWorkingDirectory = backendWorkingDirectory
                }, Input, Output);
                // Run starts reading the Feed immediately, so the initialize request below is
                // already its first input line.
                running = Task.Factory.StartNew(Bridge.Run, TaskCreationOptions.LongRunning);
                Input.Send(new
                {
                    id = "client:initialize",
                    method = "initialize",
                    @params = new { capabilities = new { experimentalApi = true } }
                });
                // The wait matches any output line with the initialize id, so an error reply also
                // ends the wait; tests covering failed initialization check readiness themselves.
                Wait(delegate()
                {
                    return Output.Lines.Any(delegate(string line) { return line.Contains("client:initialize"); });
                }, "Mock initialization did not arrive.");
                // Sends initialized and waits until status reports known. Status may throw before
                // the bridge can answer, so the catch turns that into another polling round. The
                // wait is skipped in query-error mode, which never becomes known.
                if (completeInitialization)
                {
                    Input.Send(new { method = "initialized" });
                    Wait(delegate()
                    {
                        try { return Flag(Status(), "known"); }
                        catch { return false; }
                    }, "Managed status did not initialize.", mode == "query-error");
                    // Continuation modes without an admission get one frontend resume of the fixed
                    // thread, which gives capture the frontend proof it needs. Tests that want no
                    // proof turn observation off or supply an admission.
                    if (mode.StartsWith("continuation") && admission == null && observeFrontendContext)
                    {
                        Input.Send(new
                        {
                            id = "fixture:initial-frontend-resume",
                            method = "thread/resume",
                            @params = new { threadId = "11111111-1111-4111-8111-111111111111", excludeTurns = true }
                        });
                        Wait(delegate()
                        {
                            return Output.Lines.Any(delegate(string line) { return line.Contains("fixture:initial-frontend-resume"); });
                        }, "The actual fixture frontend context did not arrive.");
                    }
                }
            }

            /// <summary>
            /// Sends one controller request over the named pipe and returns the parsed reply.
            /// expectedGeneration defaults to InstanceId, so a given generation exists only to test
            /// mismatches, and timeoutMs passes the operation bound to the bridge.
            /// </summary>
            public Dictionary<string, object> Request(string method, string generation = null, int timeout = 3000)
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", Bridge.PipeName, PipeDirection.InOut))
                {
                    pipe.Connect(3000);
                    // UTF-8 without a byte-order mark keeps the first JSON line clean. leaveOpen
                    // keeps the pipe alive until its own using block ends, after the reader and
                    // writer are disposed.
                    using (StreamReader reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, true))
                    using (StreamWriter writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true })
                    {
                        writer.WriteLine(ManagedBridge.Encode(new
                        {
                            id = "controller-test",
                            method = method,
                            @params = new { expectedGeneration = generation ?? Bridge.InstanceId, timeoutMs = timeout }
                        }));
                        // ReadLine has no timeout, so it runs on a task and the wait is capped at
                        // 6000 ms; on timeout, Check throws and the task is left behind.
                        Task<string> reply = Task.Factory.StartNew(new Func<string>(delegate() { return reader.ReadLine(); }));
                        Check(reply.Wait(6000), "Controller request did not return within its bound.");
                        return ManagedBridge.Parse(reply.Result);
                    }
                }
            }

            /// <summary>
            /// Returns only the result member; a reply carrying only an error makes Check throw, so
            /// callers needing the error envelope use Request.
            /// </summary>
            public Dictionary<string, object> Result(string method, int timeout = 3000)
            {
                Dictionary<string, object> response = Request(method, null, timeout);
                object result;
                Check(response.TryGetValue("result", out result), "Controller operation failed.");
                return result as Dictionary<string, object>;
            }

            /// <summary>
            /// Chooses the control path that exists: in-process HostControl in host mode, otherwise
            /// the named pipe, which requires the initial handshake.
            /// </summary>
            public Dictionary<string, object> Status()
            {
                if (!host) return Result("status", 3000);
                return Bridge.HostControl("status", 3000);
            }

            /// <summary>
            /// Ending the input gives the bridge EOF, so Run must return within 7000 ms. The root's
            /// parent must equal the temp directory, compared case-insensitively, before the
            /// recursive delete.
            /// </summary>
            public void Dispose()
            {
                Input.End();
                Check(running.Wait(7000), "Owned mock backend did not exit naturally.");
                string temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
                Check(string.Equals(Path.GetDirectoryName(Path.GetFullPath(Root)), temp, StringComparison.OrdinalIgnoreCase),
                    "Unexpected test cleanup path.");
                if (Directory.Exists(Root)) Directory.Delete(Root, true);
            }
        }
    }
}
