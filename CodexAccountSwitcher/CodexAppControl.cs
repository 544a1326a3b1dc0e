/*
 * Holds plain records for a desktop process and a shutdown outcome, and checks that an executable
 * belongs to an installed package. Resolve requires the launcher to report an app user model ID.
 * It then walks up from the executable's folder to the first folder holding AppxManifest.xml and
 * requires the native package path for that folder's name to equal that folder. It also requires a
 * bundled backend, and splits the model ID into family name and app ID; every failed check throws
 * UserError.
 */
using System;
using System.IO;
using System.Runtime.ConstrainedExecution;
using Microsoft.Win32.SafeHandles;

namespace CodexAccountSwitcher {
    public sealed class DesktopProcessIdentity {
        internal SafeProcessHandle Lifetime;
        internal DesktopProcessIdentity ParentIdentity;
        public int Pid { get; set; }
        public string StartedUtc { get; set; }
        public string ExecutablePath { get; set; }
        public int ParentPid { get; set; }
        public int SessionId { get; set; }
    }

    public sealed class DesktopShutdownResult {
        public bool Success { get; set; }
        public int? ExitCode { get; set; }
        public bool Refused { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// Always false, and it has no setter.
        /// </summary>
        public bool FlushVerified { get { return false; } }
    }

    public sealed class DesktopPackageTarget {
        public string PackageFamilyName { get; set; }
        public string PackageFullName { get; set; }
        public string AppId { get; set; }
        public string AppExecutable { get; set; }
        public string CliExecutable { get; set; }

        /// <summary>
        /// True when the process runs an executable from the target's package folder, the folder
        /// that holds the App executable's package manifest.
        /// </summary>
        internal static bool IsOwnedPackageProcess(DesktopProcessIdentity actor, DesktopPackageTarget target) {
            if (actor == null || target == null || string.IsNullOrEmpty(actor.ExecutablePath)) return false;
            string root = DesktopNative.PackagePath(target.PackageFullName).TrimEnd('\\') + "\\";
            return Path.GetFullPath(actor.ExecutablePath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        public static DesktopPackageTarget Resolve(string executable) {
            DesktopLaunchTarget launch = DesktopLauncher.Resolve(executable);
            if (string.IsNullOrEmpty(launch.AppUserModelId)) throw new UserError("桌面控制目前僅支援已安裝的 Windows Codex 套件。");
            string app = Path.GetFullPath(executable);
            DirectoryInfo directory = new DirectoryInfo(Path.GetDirectoryName(app));
            while (directory != null) {
                if (File.Exists(Path.Combine(directory.FullName, "AppxManifest.xml"))) {
                    string actualPath = DesktopNative.PackagePath(directory.Name);
                    // Trailing backslashes are trimmed and case is ignored, so "C:\A\" and "c:\a"
                    // match.
                    string actual = actualPath.TrimEnd('\\'), expected = directory.FullName.TrimEnd('\\');
                    if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) throw new UserError("無法核對已安裝的 Codex 套件位置。");
                    // The backend is looked up under the executable's own folder, not under the
                    // package root.
                    string cli = Path.Combine(Path.GetDirectoryName(app), "resources", "codex.exe");
                    if (!File.Exists(cli)) throw new UserError("找不到桌面套件隨附的 Codex 後端。");
                    ManagedBridge.EnsureNoReparsePoint(Path.GetDirectoryName(app));
                    ManagedBridge.EnsureNoReparsePoint(Path.GetDirectoryName(cli));
                    int bang = launch.AppUserModelId.LastIndexOf('!');
                    // The ID must have a '!' that is neither first nor last: "Fam_x!App" gives
                    // bang 5, family "Fam_x" and AppId "App"; no '!' gives -1 and throws.
                    if (bang <= 0 || bang == launch.AppUserModelId.Length - 1) throw new UserError("無法核對桌面套件的啟動識別。");
                    return new DesktopPackageTarget {
                        PackageFamilyName = launch.AppUserModelId.Substring(0, bang),
                        PackageFullName = directory.Name,
                        AppId = launch.AppUserModelId.Substring(bang + 1),
                        AppExecutable = app,
                        CliExecutable = Path.GetFullPath(cli)
                    };
                }
                // Parent is null at the drive root, which ends the loop and throws.
                directory = directory.Parent;
            }
            throw new UserError("無法核對已安裝的桌面套件。");
        }
    }
}
