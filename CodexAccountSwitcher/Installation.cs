/*
 * Where the pieces this tool works with live: the Codex home folder, the Codex command-line tool
 * used for sign-in and usage reads, the installed Codex desktop app, and this tool's own folder.
 * CheckConfig refuses a switch that Codex's config.toml would undo or ignore. Launch starts the
 * desktop app through its package when it has one, else directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace CodexAccountSwitcher
{
    public static class Installation
    {
        /// <summary>
        /// CODEX_HOME when set, otherwise %USERPROFILE%\.codex, as Codex itself resolves it.
        /// </summary>
        public static string CodexHome
        {
            get
            {
                string configured = Environment.GetEnvironmentVariable("CODEX_HOME");
                return !string.IsNullOrEmpty(configured) ? configured
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
            }
        }

        /// <summary>
        /// The folder this program runs from, which also holds its scripts.
        /// </summary>
        public static string Directory { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        /// <summary>
        /// The installed desktop app's executable, or null when no Codex package is installed.
        /// </summary>
        public static string DesktopExe() { return DesktopLauncher.InstalledExecutable(); }

        /// <summary>
        /// The Codex command-line tool: the path in CODEX_ROSTER_CLI when that is set, otherwise
        /// the codex.exe the desktop package ships in resources beside its executable (the same
        /// backend the desktop host runs); null when neither is available.
        /// </summary>
        public static string CliExe()
        {
            string configured = Environment.GetEnvironmentVariable("CODEX_ROSTER_CLI");
            if (!string.IsNullOrEmpty(configured)) return configured;
            string desktop = DesktopExe();
            return string.IsNullOrEmpty(desktop) ? null : Path.Combine(Path.GetDirectoryName(desktop), "resources", "codex.exe");
        }

        public static FileInfo Codex() { return new FileInfo(CliExe()); }

        /// <summary>
        /// Activates the package when the executable belongs to one, otherwise starts it directly.
        /// </summary>
        public static void Launch(string executable)
        {
            DesktopLauncher.Launch(DesktopLauncher.Resolve(executable), DesktopLauncher.ActivatePackage, path => {
                using (Process process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) }))
                    return (uint)process.Id;
            });
        }

        /// <summary>
        /// Reads the top-level settings of home\config.toml. Credentials kept anywhere but in
        /// auth.json ("keyring", "auto", "ephemeral") cannot be switched by replacing the file, and
        /// a forced workspace refuses an account from another workspace. A setting whose value
        /// cannot be read is refused too.
        /// </summary>
        public static void CheckConfig(string home, Account account = null)
        {
            string path = Path.Combine(home, "config.toml");
            if (!File.Exists(path)) return;
            string[] lines = File.ReadAllLines(path);
            string store = Setting(lines, "cli_auth_credentials_store");
            if (store != null && store != "file")
                throw new UserError("Codex 設定把登入資料存在 auth.json 以外（cli_auth_credentials_store = \"" + store + "\"），無法切換帳號。請改為 \"file\" 後再試。");
            string workspace = Setting(lines, "forced_chatgpt_workspace_id");
            if (workspace != null && account != null && workspace != account.Workspace)
                throw new UserError("Codex 設定只允許登入指定的工作區（forced_chatgpt_workspace_id），這個帳號屬於其他工作區，已停止切換。");
        }

        /// <summary>
        /// Returns the quoted value of the first top-level line setting key, or null when there is
        /// none. Reading stops at the first [table] header.
        /// </summary>
        private static string Setting(string[] lines, string key)
        {
            var line = new Regex("^(?:" + key + "|\"" + key + "\"|'" + key + "')\\s*=\\s*(.*)$", RegexOptions.CultureInvariant);
            foreach (string raw in lines)
            {
                string text = raw.Trim();
                if (text.StartsWith("[", StringComparison.Ordinal)) break;
                Match setting = line.Match(text);
                if (!setting.Success) continue;
                Match value = Regex.Match(setting.Groups[1].Value, "^(?:\"([^\"\\\\]*)\"|'([^']*)')\\s*(?:#.*)?$", RegexOptions.CultureInvariant);
                if (!value.Success) throw new UserError("無法讀取 config.toml 中的 " + key + " 設定，已停止切換。請確認它是加引號的單行文字。");
                return value.Groups[1].Success ? value.Groups[1].Value : value.Groups[2].Value;
            }
            return null;
        }
    }
}
