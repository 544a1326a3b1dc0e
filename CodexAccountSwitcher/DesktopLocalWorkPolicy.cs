/*
 * Decides whether a managed desktop launch may go ahead with local work blocked, and if so sets
 * two environment variables on the start info. Configure runs ValidateTarget first and calls
 * ApplyEnvironment only after validation returns, so the variables are never set for a package
 * that failed. Validation opens resources\app.asar beside the executable through a Win32 handle
 * and reads its size from that handle. It accepts the archive when the SHA-256 of the whole file
 * equals the digest listed for that exact size; otherwise it falls back to
 * DesktopArchiveCompatibility.Matches on the same stream. Every expected failure surfaces as
 * UserError carrying a user-facing message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Security.Cryptography;

namespace CodexAccountSwitcher
{
    static class DesktopLocalWorkPolicy
    {
        /// <summary>
        /// Environment variable that ApplyEnvironment sets to the verified private directory path.
        /// </summary>
        internal const string CliOverride = "CODEX_TPP_LOCAL_EXECUTOR_CLI_PATH";
        /// <summary>
        /// Environment variable that ApplyEnvironment sets to "0".
        /// </summary>
        internal const string InitialEnable = "CODEX_TPP_LOCAL_EXECUTOR_ENABLED";
        /// <summary>
        /// Pairs of archive byte length and uppercase hex SHA-256. ExpectedDigest looks the digest
        /// up by length, so each length must be unique in the list, or a later pair can never be
        /// reached.
        /// </summary>
        internal const long VerifiedArchiveLength = 640129388;
        internal const string VerifiedArchiveSha256 = "04862A659C6A90FC50514D8C0B8016709D97DECE58839726C57495ED72F1D9F0";
        internal const long UpdatedArchiveLength = 674296148;
        internal const string UpdatedArchiveSha256 = "6FBEDF054A8D8CAFAF5C745B40AA59176512E106E0BD6308275AE123B60FD074";
        internal const long NovemberArchiveLength = 761023153;
        internal const string NovemberArchiveSha256 = "FB47D6491DC3006B708CB1E14DE479B882BF50F88B7DAA81818F154C253266AA";
        const long November3ArchiveLength = 761033804;
        const string November3ArchiveSha256 = "EE88FDD77FB7346EFB5E91CE73C7C0EEE4EBA390FFBA3192635D5CDBE44E4097";
        const long November6ArchiveLength = 772825694;
        const string November6ArchiveSha256 = "54B74A9131680FC9EEAD711ED5D9F718F6127C22222CA60D2E3B577A707E2485";
        internal const long CurrentArchiveLength = 783750654;
        internal const string CurrentArchiveSha256 = "2551CBA1057A05CDC5CF5D75B146FAC4092BFF4CE77A10C43E3286C88D24C82D";
        internal const long November20ArchiveLength = 783725118;
        internal const string November20ArchiveSha256 = "A538C8BFA0BF6A43B06C4C62AAD93616A78C4CAD306602CC05F528844A551598";
        const long November21ArchiveLength = 443772048;
        const string November21ArchiveSha256 = "2334574ABBF17086F34F60C228D2A32FC18DDB4044477771DB6763023299A871";
        const long November21StoreUpdateArchiveLength = 443800006;
        const string November21StoreUpdateArchiveSha256 = "8A437AAD94098770C1BF5FD5385C204E162B62C6D7917F688741D74E05BABE90";
        const long November24ArchiveLength = 402894214;
        const string November24ArchiveSha256 = "7B5175D7932E26F8FCA91FB0B25BC85E424304CE368C8CE21A68B1BE2C174B28";
        const long Package6357ArchiveLength = 402897535;
        const string Package6357ArchiveSha256 = "C524092E7DF40F372081771FE2AFE1B2FDF4920C6DF014C5432B4517A5330BA0";
        /// <summary>
        /// User-facing message thrown as UserError whenever the archive is not recognised, whatever
        /// the underlying failure was.
        /// </summary>
        const string UnsupportedVersion = "目前 Codex 桌面版本尚未通過 Local Work 封鎖相容性驗證。請先關閉 Local Work 封鎖選項，或更新切換器後再啟動受管桌面。";

        /// <summary>
        /// Managed mirror of the record that GetFileInformationByHandle fills. Sequential layout
        /// keeps the fields in declaration order, so the attributes and the two size halves land
        /// where the native call writes them.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        struct ArchiveInformation
        {
            public uint Attributes, CreatedLow, CreatedHigh, AccessedLow, AccessedHigh, WrittenLow, WrittenHigh, Volume,
                SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
        }

        /// <summary>
        /// Opens the archive with CreateFileW and returns an owned handle. The same handle is both
        /// inspected and read from, so the attribute check and the hash apply to one and the same
        /// open file.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        static extern Microsoft.Win32.SafeHandles.SafeFileHandle OpenArchive(string path, uint access, uint share,
            IntPtr security, uint creation, uint flags, IntPtr template);
        /// <summary>
        /// Fills ArchiveInformation for an open handle and returns false on failure, which
        /// ValidateArchive treats as an unrecognised archive.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
        static extern bool ReadArchiveInformation(Microsoft.Win32.SafeHandles.SafeFileHandle file, out ArchiveInformation information);

        /// <summary>
        /// Validates against the length-to-digest table with allowLocalWorkOnly set, so the wider
        /// set of executable digests in DesktopArchiveCompatibility is accepted on the fallback
        /// path.
        /// </summary>
        internal static void ValidateTarget(DesktopPackageTarget target)
        {
            ValidateArchive(target, ExpectedDigest, UnsupportedVersion, true);
        }

        /// <summary>
        /// Returns the listed digest for an exact byte length, or null when the length is unknown.
        /// A null result sends ValidateArchive to the content fingerprint and makes
        /// ValidateArchiveDigest fail. Example: 402894214 returns its paired digest, while
        /// 402894215 returns null.
        /// </summary>
        static string ExpectedDigest(long length)
        {
            if (length == VerifiedArchiveLength) return VerifiedArchiveSha256;
            if (length == UpdatedArchiveLength) return UpdatedArchiveSha256;
            if (length == NovemberArchiveLength) return NovemberArchiveSha256;
            if (length == November3ArchiveLength) return November3ArchiveSha256;
            if (length == November6ArchiveLength) return November6ArchiveSha256;
            if (length == CurrentArchiveLength) return CurrentArchiveSha256;
            if (length == November20ArchiveLength) return November20ArchiveSha256;
            if (length == November21ArchiveLength) return November21ArchiveSha256;
            if (length == November21StoreUpdateArchiveLength) return November21StoreUpdateArchiveSha256;
            if (length == November24ArchiveLength) return November24ArchiveSha256;
            if (length == Package6357ArchiveLength) return Package6357ArchiveSha256;
            return null;
        }

        /// <summary>
        /// Returns normally only when the archive next to target.AppExecutable is recognised;
        /// otherwise it throws UserError with unsupportedVersion. expectedDigest picks a whole-file
        /// digest by length, and allowLocalWorkOnly is passed through to the fingerprint fallback.
        /// </summary>
        internal static void ValidateArchive(DesktopPackageTarget target, Func<long, string> expectedDigest,
            string unsupportedVersion, bool allowLocalWorkOnly = false)
        {
            try
            {
                // Relative paths are rejected before GetFullPath, so the result never depends on
                // the current directory.
                if (target == null || string.IsNullOrWhiteSpace(target.AppExecutable) ||
                    !Path.IsPathRooted(target.AppExecutable)) throw new IOException("The Desktop package target is unavailable.");
                string executable = Path.GetFullPath(target.AppExecutable);
                string directory = Path.GetDirectoryName(executable);
                // The executable's directory is checked through ManagedBridge before anything
                // inside it is read.
                ManagedBridge.EnsureNoReparsePoint(directory);
                FileAttributes executableAttributes = File.GetAttributes(executable);
                // A directory or reparse point at the executable path is refused, because the
                // fallback path later hashes this file.
                if ((executableAttributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                    throw new IOException("The Desktop executable is not a regular file.");
                // The archive location is fixed relative to the executable, as resources\app.asar
                // in the same folder.
                string archivePath = Path.Combine(directory, "resources", "app.asar");
                ManagedBridge.EnsureNoReparsePoint(Path.GetDirectoryName(archivePath));
                // Opening through CreateFileW with these access, share, creation and flag values,
                // rather than File.Open, lets the attribute check below run on the very handle
                // that is then hashed.
                using (Microsoft.Win32.SafeHandles.SafeFileHandle handle = OpenArchive(archivePath, 0x80000000, 1, IntPtr.Zero,
                    3, 0x08200080, IntPtr.Zero))
                {
                    ArchiveInformation information;
                    // An invalid handle, a failed information call or any attribute bit in the
                    // 0x410 mask each end in IOException, which the catch below turns into
                    // UserError.
                    if (handle.IsInvalid || !ReadArchiveInformation(handle, out information) ||
                        (information.Attributes & 0x410u) != 0) throw new IOException("The Desktop archive is not a regular file.");
                    // The size is rebuilt from two 32-bit halves; for example, SizeHigh 1 and
                    // SizeLow 16 give 4294967312.
                    long length = ((long)information.SizeHigh << 32) | information.SizeLow;
                    // Reads come from the handle that was already checked, so a different file
                    // placed at the same path later is not what gets hashed.
                    using (var stream = new FileStream(handle, FileAccess.Read))
                    {
                        string expected = expectedDigest(length);
                        // An unknown length skips whole-file hashing and goes straight to the
                        // fingerprint check.
                        if (expected != null)
                        {
                            using (SHA256 sha = SHA256.Create())
                            {
                                // BitConverter yields uppercase hex with dashes; removing the
                                // dashes gives the same form as the constants, and a match returns
                                // at once.
                                if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") == expected) return;
                            }
                        }
                        // A digest mismatch also lands here. The stream is left at its end after
                        // hashing, and Fingerprint rewinds it to position 0 before reading.
                        if (!DesktopArchiveCompatibility.Matches(stream, archivePath, target, allowLocalWorkOnly))
                            throw new UserError(unsupportedVersion);
                    }
                }
            }
            catch (UserError)
            {
                // UserError is rethrown untouched, so the message chosen inside is kept.
                throw;
            }
            catch (Exception exception)
            {
                // Only I/O, access, argument, not-supported, invalid-operation and security
                // exceptions become the unsupported message; any other exception propagates
                // unchanged.
                if (!(exception is IOException || exception is UnauthorizedAccessException ||
                    exception is ArgumentException || exception is NotSupportedException ||
                    exception is InvalidOperationException || exception is SecurityException)) throw;
                throw new UserError(unsupportedVersion);
            }
        }

        /// <summary>
        /// Checks a digest computed elsewhere against the length table. The length must be known,
        /// the digest must be exactly 32 bytes, and its uppercase hex must match ordinally;
        /// otherwise UserError is thrown.
        /// </summary>
        internal static void ValidateArchiveDigest(long length, byte[] digest)
        {
            string expected = ExpectedDigest(length);
            if (expected == null || digest == null || digest.Length != 32 ||
                !string.Equals(BitConverter.ToString(digest).Replace("-", ""), expected, StringComparison.Ordinal))
                throw new UserError(UnsupportedVersion);
        }

        /// <summary>
        /// When blockLocalWork is false, nothing is checked or set and start is left as it is.
        /// Otherwise a failed validation throws before any environment variable is written.
        /// </summary>
        internal static void Configure(ProcessStartInfo start, DesktopPackageTarget target, string privateSessionDirectory, bool blockLocalWork)
        {
            if (!blockLocalWork) return;
            ValidateTarget(target);
            ApplyEnvironment(start, privateSessionDirectory);
        }

        /// <summary>
        /// Requires a non-shell start and an absolute, existing, private directory. On success it
        /// points CliOverride at that directory and sets InitialEnable to "0".
        /// </summary>
        internal static void ApplyEnvironment(ProcessStartInfo start, string privateSessionDirectory)
        {
            string normalized;
            try
            {
                // UseShellExecute must be false because EnvironmentVariables only takes effect for
                // non-shell starts.
                if (start == null || start.UseShellExecute || string.IsNullOrWhiteSpace(privateSessionDirectory) ||
                    !Path.IsPathRooted(privateSessionDirectory)) throw new IOException("A private managed launch directory is required.");
                normalized = Path.GetFullPath(privateSessionDirectory);
                // Masking with Directory and ReparsePoint and requiring exactly Directory accepts
                // a plain directory and refuses both files and reparse-point directories.
                if (!Directory.Exists(normalized) || (File.GetAttributes(normalized) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) !=
                    FileAttributes.Directory) throw new IOException("The Local Work blocker must be an existing directory, never an executable.");
                // DesktopSessionFiles checks that the directory is private before the path is
                // used.
                DesktopSessionFiles.VerifyPrivate(normalized, isFile: false);
            }
            catch (Exception exception)
            {
                if (!(exception is IOException || exception is UnauthorizedAccessException ||
                    exception is ArgumentException || exception is NotSupportedException ||
                    exception is SecurityException)) throw;
                // Any listed failure becomes a UserError whose message says the blocking was not
                // applied, and start is left unmodified on this path.
                throw new UserError("無法驗證受管桌面的私人工作目錄，Local Work 封鎖尚未套用。");
            }
            // The variables are written only after every check above has passed, and they use the
            // normalized absolute path rather than the caller's string.
            start.EnvironmentVariables[CliOverride] = normalized;
            start.EnvironmentVariables[InitialEnable] = "0";
        }
    }
}
