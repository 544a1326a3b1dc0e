/*
 * Looks at the Codex desktop window through Windows PowerShell: which Codex App process shows a
 * main window, and that window's title. DesktopControlSettings bounds the whole look and its
 * retries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CodexAccountSwitcher {
    internal sealed class DesktopControlSettings {
        internal static readonly TimeSpan DefaultRetryInterval = TimeSpan.FromSeconds(30);
        internal static readonly TimeSpan MinimumRetryInterval = TimeSpan.FromSeconds(5);
        internal static readonly TimeSpan MaximumRetryInterval = TimeSpan.FromMinutes(15);
        /// <summary>
        /// How long one inspection may take in all, retries included.
        /// </summary>
        public TimeSpan ResponseTimeout { get; set; }
        public TimeSpan RetryInterval { get; set; }
        public int MaximumRetryAttempts { get; set; }
        public bool AutomaticRetryEnabled { get; set; }
    }

    internal interface IDesktopControlClient {
        Task<DesktopSessionState> InspectAsync(CancellationToken cancellation);
    }

    internal sealed class PowerShellDesktopControlClient : IDesktopControlClient {
        const string Script = "$p = Get-Process | Where-Object { $_.MainWindowHandle -ne 0 -and $_.Path -like '*\\OpenAI.Codex_*' } | Select-Object -First 1; if ($p) { [Console]::Out.Write($p.Id.ToString() + \"`n\" + $p.MainWindowTitle) }";
        readonly DesktopControlSettings settings;
        readonly double animationMilliseconds;
        readonly Action<string> log;
        readonly TimeSpan commandTimeout;
        readonly int maximumDiagnosticDepth, maximumDiagnosticNodes;
        readonly Func<bool> isOperationCurrent;

        public PowerShellDesktopControlClient(DesktopControlSettings settings, double animationMilliseconds, Action<string> log,
            TimeSpan commandTimeout, int maximumDiagnosticDepth, int maximumDiagnosticNodes, Func<bool> isOperationCurrent) {
            this.settings = settings; this.animationMilliseconds = animationMilliseconds; this.log = log;
            this.commandTimeout = commandTimeout; this.maximumDiagnosticDepth = maximumDiagnosticDepth;
            this.maximumDiagnosticNodes = maximumDiagnosticNodes; this.isOperationCurrent = isOperationCurrent;
        }

        /// <summary>
        /// Waits for the window animation, then asks PowerShell, each run bounded by the command
        /// timeout. A failed run is retried after the retry interval while automatic retry is on,
        /// attempts remain, the response timeout has not passed and the operation is still the
        /// current one. The state names the App process and its window title; HasCodexWindow is
        /// false when no Codex window is shown.
        /// </summary>
        public async Task<DesktopSessionState> InspectAsync(CancellationToken cancellation) {
            Stopwatch elapsed = Stopwatch.StartNew();
            await Task.Delay(TimeSpan.FromMilliseconds(animationMilliseconds), cancellation).ConfigureAwait(false);
            for (int attempt = 0; ; attempt++) {
                cancellation.ThrowIfCancellationRequested();
                if (!isOperationCurrent()) throw new OperationCanceledException();
                try { return await Task.Run(() => Run(), cancellation).ConfigureAwait(false); }
                catch (IOException failure) {
                    log(failure.Message);
                    if (!settings.AutomaticRetryEnabled || attempt >= settings.MaximumRetryAttempts
                        || elapsed.Elapsed + settings.RetryInterval >= settings.ResponseTimeout) throw;
                }
                await Task.Delay(settings.RetryInterval, cancellation).ConfigureAwait(false);
            }
        }

        DesktopSessionState Run() {
            string shell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
            using (Process process = Process.Start(new ProcessStartInfo(shell, "-NoLogo -NoProfile -NonInteractive -Command \"" + Script.Replace("\"", "\\\"") + "\"") {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })) {
                Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit((int)commandTimeout.TotalMilliseconds)) {
                    try { process.Kill(); } catch (InvalidOperationException) { }
                    throw new IOException("PowerShell did not answer in time.");
                }
                if (process.ExitCode != 0) throw new IOException("PowerShell failed: " + error.Result.Trim());
                string[] lines = output.Result.Split(new[] { '\n' }, 2);
                int pid;
                if (lines.Length < 2 || !int.TryParse(lines[0].Trim(), out pid)) return new DesktopSessionState { HasCodexWindow = false };
                return new DesktopSessionState { App = DesktopNative.Identity(pid), HasCodexWindow = true, WindowTitle = lines[1].Trim() };
            }
        }
    }
}
