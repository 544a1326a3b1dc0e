/*
 * Small members the window's wiring names that no other part defines. Most are one line that
 * hands over to an existing body: the awaitable Guard, the yes/no question before a removal, the
 * busy switch of the open-app action, runtime status from worker threads, and the automatic
 * switcher's usage query, which must run on the window thread because it updates the rows. Run
 * starts Windows PowerShell for the cancel and repair buttons and Load reloads the view after it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CodexAccountSwitcher {
    public sealed partial class MainView {
        /// <summary>
        /// Awaitable form of Guard for Task-returning work: an exception, thrown at once or later,
        /// becomes a status message, and the buttons are refreshed either way.
        /// </summary>
        async Task Guard(Func<Task> action) {
            try {
                await action();
            } catch (Exception ex) {
                ShowError(ex);
            }
            UpdateButtons();
        }
        /// <summary>
        /// No is the default button, so only an explicit Yes confirms.
        /// </summary>
        bool Confirm(string question) { return MessageBox.Show(Window, question, "Codex 名冊", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes; }
        void SetBusy(bool value) { busy = value; UpdateButtons(); }
        /// <summary>
        /// The runtime wait reports from worker threads, so the text is posted to the window thread.
        /// </summary>
        void ReportRuntimeStatus(string text) { Window.Dispatcher.BeginInvoke(new Action(() => Status(text))); }
        /// <summary>
        /// The automatic switcher calls this from worker threads after its first await, while the
        /// read updates the account rows, so the whole read runs on the window thread.
        /// </summary>
        Task<AccountUsage> QueryAutomaticUsage(Account account, CancellationToken cancellation) { return Window.Dispatcher.InvokeAsync(() => UpdateAccountUsageAsync(account, cancellation)).Task.Unwrap(); }
        /// <summary>
        /// Escapes a value for a single-quoted PowerShell literal: "it's" becomes "it''s".
        /// </summary>
        static string Ps(string value) { return value.Replace("'", "''"); }
        static string Quote(string path) { return "\"" + path + "\""; }
        /// <summary>
        /// Runs Windows PowerShell with the given arguments in workingDirectory, which is created
        /// when missing, and returns its standard output. A failed start or a non-zero exit code
        /// gives null; the failure is shown unless quiet is set.
        /// </summary>
        async Task<string> Run(string workingDirectory, string arguments, bool quiet) {
            try {
                Directory.CreateDirectory(workingDirectory);
                string shell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
                using (Process process = Process.Start(new ProcessStartInfo(shell, arguments) { WorkingDirectory = workingDirectory, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true })) {
                    // Both streams are drained while the process runs, so a full pipe cannot stall it.
                    Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
                    await Task.Run(() => process.WaitForExit());
                    await error;
                    if (process.ExitCode != 0) throw new InvalidOperationException("PowerShell exited with code " + process.ExitCode + ".");
                    return await output;
                }
            } catch (Exception ex) {
                if (!quiet) ShowError(ex, "Run");
                return null;
            }
        }
        /// <summary>
        /// Reloads the view after Run: rereads the login and rows, inspects the runtimes again,
        /// and shows the finished step in the result line.
        /// </summary>
        async Task Load(string status) {
            Refresh();
            await CheckRuntimesAsync();
            Element<TextBlock>("ResultText").Text = status;
        }
    }
}
