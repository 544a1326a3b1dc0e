/*
 * Checks that process snapshots are turned into switch blockers with the right kind and advice
 * text. Each test builds fake ProcessSnapshot values, passes them to
 * ProcessInspector.FromSnapshots or Classify, and asserts on the Kind, Pid and CreationTime of the
 * returned blockers. Some tests also check that ProcessInspector.Describe returns advice
 * containing fixed Traditional Chinese phrases. Every call treats session 1 as the current Windows
 * session.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CodexAccountSwitcher {
    public static class ProcessInspectorTests {
        /// <summary>
        /// Throws on a false condition, so the test body stops and the runner that invoked it sees
        /// the failure.
        /// </summary>
        static void Check(bool value) {
            if (!value) throw new Exception("Process inspection assertion failed.");
        }

        /// <summary>
        /// Session defaults to 1, the same session every test passes to FromSnapshots. A process
        /// therefore counts as local unless a test says otherwise. ParentPid and CreationTime are
        /// left unset here and assigned by the tests that need them.
        /// </summary>
        static ProcessSnapshot Snapshot(int pid, string name, string path = null, string parent = null, int session = 1) {
            return new ProcessSnapshot { Pid = pid, Name = name, ExecutablePath = path, ParentName = parent, SessionId = session };
        }

        /// <summary>
        /// Only hands each named test body to the supplied callback; nothing runs until that
        /// callback invokes it.
        /// </summary>
        public static void Register(Action<string, Action> test) {
            test("VS Code extension codex remains a blocker after desktop exits", () => {
                ProcessSnapshot[] snapshots = new ProcessSnapshot[] {
                    Snapshot(100, "codex.exe", @"fixture\profile\.vscode\extensions\openai.chatgpt-test\bin\windows-x86_64\codex.exe", null, 1)
                };
                List<ProcessBlocker> blockers = ProcessInspector.FromSnapshots(snapshots, 1);
                Check(blockers.Count == 1 && blockers[0].Kind == "VSCode" && blockers[0].Pid == 100);
                string message = ProcessInspector.Describe(blockers);
                // The advice must name the kind and the pid, and must contain the phrases for
                // stopping normally and closing the matching VS Code window.
                Check(message.Contains("VS Code") && message.Contains("100") && message.Contains("正常停止") && message.Contains("關閉對應 VS Code 視窗"));
            });

            test("VS Code parent is recognized with an unavailable executable path", () => {
                // The mixed-case name checks that name matching ignores case. With no path and no
                // parent name, the only evidence is ParentPid pointing at the Code.exe snapshot.
                ProcessSnapshot child = Snapshot(2, "CoDeX.ExE", null, null, 1);
                child.ParentPid = 1;
                List<ProcessBlocker> blockers = ProcessInspector.FromSnapshots(new ProcessSnapshot[] {
                    Snapshot(1, "Code.exe", null, null, 1), child
                }, 1);
                Check(blockers.Count == 1 && blockers[0].Kind == "VSCode");
                // The parent is resolved from the snapshot list without writing its name back onto
                // the child snapshot.
                Check(child.ParentName == null);
            });

            test("VS Code Insiders and other IDE extensions receive appropriate instructions", () => {
                // Forward-slash paths and a name without ".exe" must still match. A
                // .vscode-insiders path or a Code-Insiders parent counts as VS Code, while Cursor
                // and Windsurf fall under OtherIde.
                Check(ProcessInspector.Classify(Snapshot(1, "codex", "fixture/profile/.vscode-insiders/extensions/openai.chatgpt/bin/codex.exe", null, 1)).Kind == "VSCode");
                Check(ProcessInspector.Classify(Snapshot(2, "codex.exe", null, "Code-Insiders.exe", 1)).Kind == "VSCode");
                Check(ProcessInspector.Classify(Snapshot(3, "codex.exe", @"fixture\profile\.cursor\extensions\openai.chatgpt\codex.exe", null, 1)).Kind == "OtherIde");
                Check(ProcessInspector.Classify(Snapshot(4, "codex.exe", null, "Windsurf.exe", 1)).Kind == "OtherIde");
            });

            test("Desktop UI and its bundled backend remain blocking processes", () => {
                List<ProcessBlocker> blockers = ProcessInspector.FromSnapshots(new ProcessSnapshot[] {
                    Snapshot(1, "ChatGPT.exe", null, null, 1),
                    Snapshot(2, "codex.exe", @"fixture\WindowsApps\OpenAI.Codex_1_x64__test\app\resources\codex.exe", null, 1),
                    Snapshot(3, "codex.exe", null, "ChatGPT.exe", 1)
                }, 1);
                // Each of the three routes must classify as Desktop: the UI executable itself, a
                // codex.exe under a WindowsApps package, and a codex.exe whose parent is
                // ChatGPT.exe.
                Check(blockers.Count == 3 && blockers.All(value => value.Kind == "Desktop"));
            });

            test("IDE parent takes precedence over bundled desktop runtime path", () => {
                // Both the parent and the path point somewhere here, and the Code.exe parent must
                // win over the packaged desktop path.
                ProcessBlocker blocker = ProcessInspector.Classify(Snapshot(1, "codex.exe",
                    @"fixture\WindowsApps\OpenAI.Codex_1_x64__test\app\resources\codex.exe", "Code.exe", 1));
                Check(blocker.Kind == "VSCode");
            });

            test("An orphaned desktop relay remains a desktop blocker", () => {
                ProcessSnapshot desktopRelay = Snapshot(70, "DesktopAppRelay.exe", @"fixture\switcher\DesktopAppRelay.exe", null, 1);
                desktopRelay.CreationTime = "synthetic-relay-creation";
                // Only pid 70 may block. The "-helper" name is not an exact candidate, and pid 72
                // runs in session 2.
                List<ProcessBlocker> blockers = ProcessInspector.FromSnapshots(new ProcessSnapshot[] {
                    desktopRelay,
                    Snapshot(71, "DesktopAppRelay-helper.exe", null, null, 1),
                    Snapshot(72, "DesktopAppRelay.exe", null, null, 2)
                }, 1);
                Check(blockers.Count == 1 && blockers[0].Kind == "Desktop" && blockers[0].Pid == 70);
                // The creation value is opaque text, and the blocker must carry it through
                // unchanged.
                Check(blockers[0].CreationTime == desktopRelay.CreationTime);
            });

            test("Downloaded desktop CLI remains a desktop blocker when its parent is gone", () => {
                ProcessSnapshot downloaded = Snapshot(51, "codex.exe",
                    @"fixture\profile\OpenAI\Codex\bin\synthetic-version\codex.exe", null, 1);
                // Pid 900 is absent from the snapshot list, so the parent is gone and
                // classification must rest on the path alone.
                downloaded.ParentPid = 900;
                downloaded.CreationTime = "synthetic-cached-cli-creation";
                ProcessSnapshot copiedPath = Snapshot(52, "CoDeX.ExE",
                    "fixture/profile/openai/codex/bin/synthetic-version/codex.exe", null, 1);
                copiedPath.ParentPid = 901;
                // "binary" in place of "bin" must not match the downloaded-CLI directory, so pid
                // 53 falls back to CLI.
                ProcessSnapshot nearlyMatchingDirectory = Snapshot(53, "codex.exe",
                    @"fixture\profile\OpenAI\Codex\binary\codex.exe", null, 1);

                List<ProcessBlocker> blockers = ProcessInspector.FromSnapshots(new ProcessSnapshot[] {
                    downloaded, copiedPath, nearlyMatchingDirectory
                }, 1);
                Check(blockers.Count == 3 && blockers.Count(value => value.Kind == "Desktop") == 2);
                Check(blockers.Single(value => value.Pid == 51).CreationTime == downloaded.CreationTime);
                Check(blockers.Single(value => value.Pid == 53).Kind == "CLI");
                // Mentions the system tray, where the desktop app may still be running.
                Check(ProcessInspector.Describe(blockers).Contains("系統匣"));
            });

            test("IDE parents and extension paths take precedence over downloaded desktop CLI paths", () => {
                const string downloaded = @"fixture\profile\OpenAI\Codex\bin\synthetic-version\codex.exe";
                // Both children share the downloaded path. The Code.exe parent (60) must yield
                // VSCode, and the Cursor.exe parent (62) must yield OtherIde.
                ProcessSnapshot codeChild = Snapshot(61, "codex.exe", downloaded, null, 1);
                codeChild.ParentPid = 60;
                ProcessSnapshot cursorChild = Snapshot(63, "codex.exe", downloaded, null, 1);
                cursorChild.ParentPid = 62;

                List<ProcessBlocker> blockers = ProcessInspector.FromSnapshots(new ProcessSnapshot[] {
                    Snapshot(60, "Code.exe", null, null, 1), codeChild,
                    Snapshot(62, "Cursor.exe", null, null, 1), cursorChild,
                    Snapshot(64, "codex.exe", @"fixture\profile\.vscode\extensions\synthetic\OpenAI\Codex\bin\codex.exe", null, 1),
                    Snapshot(65, "codex.exe", @"fixture\profile\.windsurf\extensions\synthetic\OpenAI\Codex\bin\codex.exe", null, 1)
                }, 1);

                // A count of 4 means the Code.exe and Cursor.exe parents are not blockers
                // themselves.
                Check(blockers.Count == 4 &&
                    blockers.Single(value => value.Pid == 61).Kind == "VSCode" &&
                    blockers.Single(value => value.Pid == 63).Kind == "OtherIde" &&
                    blockers.Single(value => value.Pid == 64).Kind == "VSCode" &&
                    blockers.Single(value => value.Pid == 65).Kind == "OtherIde");
            });

            test("Standalone CLI and inaccessible process paths cannot be ignored", () => {
                // A codex.exe with a path outside any known location, launched from pwsh, is CLI.
                // One with neither a path nor a parent is Unknown, and it is still reported.
                List<ProcessBlocker> blockers = ProcessInspector.FromSnapshots(new ProcessSnapshot[] {
                    Snapshot(1, "codex.exe", @"fixture\tools\codex.exe", "pwsh.exe", 1),
                    Snapshot(2, "codex.exe", null, null, 1)
                }, 1);
                Check(blockers.Count == 2 && blockers.Any(value => value.Kind == "CLI") && blockers.Any(value => value.Kind == "Unknown"));
                // Mentions Task Manager as the way to end processes the tool cannot attribute.
                Check(ProcessInspector.Describe(blockers).Contains("工作管理員"));
            });

            test("Only exact candidate names in this Windows session block switching", () => {
                // Pids 1 and 2 are excluded by session, 3 and 4 because they are not exact name
                // matches, and 5 because Code.exe alone is not a candidate.
                List<ProcessBlocker> blockers = ProcessInspector.FromSnapshots(new ProcessSnapshot[] {
                    Snapshot(1, "codex.exe", null, null, 2), Snapshot(2, "ChatGPT.exe", null, null, 2),
                    Snapshot(3, "CodexRoster.exe", null, null, 1), Snapshot(4, "my-codex.exe", null, null, 1),
                    Snapshot(5, "Code.exe", null, null, 1), Snapshot(6, "codex.exe", null, null, 1)
                }, 1);
                Check(blockers.Count == 1 && blockers[0].Pid == 6);
            });

            test("Parent name from another Windows session is not used as ownership evidence", () => {
                ProcessSnapshot child = Snapshot(2, "codex.exe", null, null, 1);
                child.ParentPid = 1;
                // The Code.exe parent lives in session 2, so its name is not trusted and the child
                // stays Unknown.
                List<ProcessBlocker> blockers = ProcessInspector.FromSnapshots(new ProcessSnapshot[] {
                    Snapshot(1, "Code.exe", null, null, 2), child
                }, 1);
                Check(blockers.Single().Kind == "Unknown");
            });

            test("Empty process snapshots produce no blockers", () => {
                List<ProcessBlocker> blockers = ProcessInspector.FromSnapshots(new ProcessSnapshot[0], 1);
                // Even with no blockers, Describe returns text: the message saying the account can
                // be applied.
                Check(blockers.Count == 0 && ProcessInspector.Describe(blockers).Contains("可以套用帳號"));
            });

            test("Integration supervisors remain blockers and retain process creation identity", () => {
                // A supervisor name with no path still maps to Integration, and its creation value
                // is kept.
                ProcessSnapshot supervisor = Snapshot(41, "ManagedBridge.exe", null, null, 1);
                supervisor.CreationTime = "synthetic-creation";
                List<ProcessBlocker> blockers = ProcessInspector.FromSnapshots(new ProcessSnapshot[] { supervisor }, 1);
                Check(blockers.Count == 1 && blockers[0].Kind == "Integration" && blockers[0].CreationTime == supervisor.CreationTime);
                Check(ProcessInspector.Describe(blockers).Contains("正常暫停"));
            });

            test("A desktop supervisor remains a blocker until its managed session is verified", () => {
                // The desktop supervisor is reported as Integration, but its description refers to
                // the desktop. Its "-helper" sibling is not a candidate name.
                ProcessSnapshot supervisor = Snapshot(42, "DesktopRuntimeHost.exe", null, null, 1);
                supervisor.CreationTime = "synthetic-desktop-creation";
                List<ProcessBlocker> blockers = ProcessInspector.FromSnapshots(new ProcessSnapshot[] {
                    supervisor, Snapshot(43, "DesktopRuntimeHost-helper.exe", null, null, 1)
                }, 1);
                Check(blockers.Count == 1 && blockers[0].Kind == "Integration" && blockers[0].CreationTime == supervisor.CreationTime);
                Check(blockers[0].Description.Contains("桌面") && ProcessInspector.Describe(blockers).Contains("桌面控制"));
            });
        }
    }
}
