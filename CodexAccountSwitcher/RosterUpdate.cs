/*
 * Checks a signed release notice, downloads and verifies the matching package, unpacks it into its
 * own version folder and repoints the active version. Check fetches the notice and passes it to
 * Verify, which returns an instance only for a strictly newer, correctly signed release. Download
 * streams the package into a temporary file and hands it to Install. Install checks size and hash,
 * then calls Extract into a hidden staging folder before moving it into place and replacing
 * current.txt. FindNewer and LaunchNewer later read that pointer to start the newer executable.
 */
using System;
using System.Net;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Web.Script.Serialization;
using System.Collections.Generic;

namespace CodexAccountSwitcher
{
    internal sealed class RosterUpdate
    {
        internal static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexRoster");
        /// <summary>
        /// Read from an embedded resource at type load, so a missing or malformed version resource
        /// makes the type unusable.
        /// </summary>
        internal static readonly System.Version Current = ParseVersion(Resource("RosterVersion.txt"));
        /// <summary>
        /// Null when the resource is absent, in which case Check throws and LaunchNewer refuses to
        /// run anything.
        /// </summary>
        internal static readonly string PublicKey = Resource("release-public-key.xml");
        /// <summary>
        /// Every name here must appear as a non-empty file in the package, or Extract rejects the
        /// whole install.
        /// </summary>
        internal static readonly string[] Required = new string[] { "CodexRoster.exe", "CodexRoster.exe.config", "bridge_cli.py", "ai_bridge/__init__.py", "ai_bridge/cli.py", "Setup-Roster.cmd", "RosterVersion.txt", "pyproject.toml", "docs/roster-setup.md", "ai_bridge/setup.py", "ai_bridge/agents.example.toml", "ai_bridge/server.py", "ai_bridge/providers/__init__.py", "ai_bridge/providers/gemini-settings.json", "ManagedBridge.exe", "ManagedBridge.exe.config", "DesktopRuntimeHost.exe", "DesktopRuntimeHost.exe.config", "DesktopAppRelay.exe", "DesktopAppRelay.exe.config", "desktop-start.ps1", "codex-account-switcher-vscode.vsix" };
        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        static extern bool MoveFileEx(string source, string destination, int flags);
        const string Site = "https://codexroster.example/";
        /// <summary>
        /// 128 MiB, the largest package size a notice may declare.
        /// </summary>
        const int MaxDownload = 128 << 20;
        /// <summary>
        /// 512 MiB, the total uncompressed size allowed across all entries of one package.
        /// </summary>
        const long MaxExpanded = 512L << 20;
        internal readonly Version Target;
        readonly string hash;
        readonly int size;
        RosterUpdate(Version version, string sha, int bytes) { Target = version; hash = sha; size = bytes; }
        static string Resource(string name) { using (Stream s = typeof(RosterUpdate).Assembly.GetManifestResourceStream(name)) { if (s == null) return null; using (StreamReader r = new StreamReader(s)) return r.ReadToEnd(); } }
        /// <summary>
        /// Accepts exactly three dot-separated numbers; the round-trip comparison rejects forms
        /// such as "1.02.3", because the parsed Version prints as "1.2.3".
        /// </summary>
        internal static Version ParseVersion(string value) { Version v; if (value == null || !Regex.IsMatch(value, @"\A[0-9]{1,10}\.[0-9]{1,10}\.[0-9]{1,10}\z") || !Version.TryParse(value, out v) || v.ToString() != value) throw new InvalidDataException("Invalid version"); return v; }
        internal static RosterUpdate Verify(string json, string key, Version current)
        {
            JavaScriptSerializer s = new JavaScriptSerializer { RecursionLimit = 4, MaxJsonLength = 16384 };
            Dictionary<string, object> m = s.Deserialize<Dictionary<string, object>>(json);
            Version version = ParseVersion(m["version"] as string);
            string sha = ((m["sha256"] as string) ?? "").ToLowerInvariant();
            // A size the serializer does not produce as an int leaves bytes at 0, which the next
            // check rejects.
            int bytes = m["size"] is int ? (int)m["size"] : 0;
            if (!Regex.IsMatch(sha, @"\A[0-9a-f]{64}\z") || bytes < 1 || bytes > MaxDownload || version < current) throw new InvalidDataException("Invalid release");
            // The signature covers only these three fields joined by newlines, e.g. "1.2.3\n<64
            // hex>\n1048576", with the size in invariant culture, so the notice's other keys are
            // not authenticated.
            byte[] signed = Encoding.UTF8.GetBytes(version + "\n" + sha + "\n" + bytes.ToString(System.Globalization.CultureInfo.InvariantCulture));
            using (RSA rsa = RSA.Create()) { rsa.FromXmlString(key); if (rsa.KeySize < 2048 || !rsa.VerifyData(signed, Convert.FromBase64String((string)m["signature"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new CryptographicException(); }
            // An equal version is still signature-checked but yields null, meaning there is
            // nothing to install.
            return version == current ? null : new RosterUpdate(version, sha, bytes);
        }
        static long CopyBounded(Stream input, Stream output, long limit)
        {
            byte[] b = new byte[32768]; long total = 0; int read;
            // Throws as soon as the running total passes limit, before writing the chunk, so
            // output never holds more than limit bytes.
            while ((read = input.Read(b, 0, b.Length)) != 0) { total += read; if (total > limit) throw new InvalidDataException("Size limit exceeded"); output.Write(b, 0, read); }
            return total;
        }
        static void Get(string file, Stream output, int limit, int timeout)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Site + file); request.Method = "GET"; request.AllowAutoRedirect = false; request.Timeout = timeout; request.ReadWriteTimeout = 15000; request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            // The timer aborts the request after the same timeout regardless of progress, bounding
            // header wait and body read together.
            using(Timer t=new Timer(delegate(object s){request.Abort();},null,timeout,Timeout.Infinite))
            using (HttpWebResponse response=(HttpWebResponse)request.GetResponse())
                {if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength>limit||response.ResponseUri!=request.RequestUri)throw new InvalidDataException("Invalid response");
                using(Stream input=response.GetResponseStream())CopyBounded(input,output,limit);}
        }
        internal static RosterUpdate Check()
        {
            if (PublicKey == null) throw new CryptographicException();
            // The strict decoder throws on invalid UTF-8 instead of substituting characters.
            using (MemoryStream output = new MemoryStream()) { Get("latest.json", output, 16384, 20000); return Verify(new UTF8Encoding(false, true).GetString(output.ToArray()), PublicKey, Current); }
        }
        internal void Download()
        {
            if (!Path.IsPathRooted(Root)) throw new IOException("Local application data unavailable"); EnsureDirectory(Root);
            string temporaryFile=Path.Combine(Root,Guid.NewGuid().ToString("N")+".tmp");
            // The file is opened for read and write, so Install can hash and unzip the same
            // stream, and it is deleted when the stream closes, even after a failure.
            using(FileStream output=new FileStream(temporaryFile,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None,32768,FileOptions.DeleteOnClose))
                {Get("CodexRoster-" + Target + ".zip", output, size, 180000); Install(output, Root);}
        }
        static void EnsureDirectory(string path)
        {
            Directory.CreateDirectory(path);
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Unexpected link");
        }
        internal void Install(Stream zip, string root)
        {
            // Size is checked before hashing, and the position is reset because Get leaves the
            // stream at its end.
            if (zip.Length != size) throw new InvalidDataException("Wrong package size"); zip.Position = 0;
            using (SHA256 digest = SHA256.Create()) if (BitConverter.ToString(digest.ComputeHash(zip)).Replace("-", "").ToLowerInvariant() != hash) throw new CryptographicException();
            zip.Position = 0; EnsureDirectory(root);
            string versions = Path.Combine(root, "versions"); EnsureDirectory(versions);
            string guid = Guid.NewGuid().ToString("N");
            string staging = Path.Combine(versions, "." + guid), destination = Path.Combine(versions, Target.ToString());
            string pointer = Path.Combine(root, "current.txt"), pending = Path.Combine(root, guid + ".tmp");
            // Holding update.lock with no sharing makes a second concurrent Install fail to open
            // it, so installs are serialized.
            using (FileStream guard = new FileStream(Path.Combine(root, "update.lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
            {
                // Checked under the lock, so a version already written by another install is not
                // repeated or downgraded.
                if (File.Exists(pointer) && ReadVersion(pointer) >= Target) throw new InvalidDataException("Already installed");
                EnsureDirectory(staging);
                try
                {
                    // The package is fully extracted under the hidden name before Directory.Move
                    // publishes it, and Directory.Move fails if the version folder already exists.
                    Extract(zip, staging); File.WriteAllText(pending, Target.ToString()); Directory.Move(staging, destination);
                    // MoveFileEx flags 1 and 8 replace current.txt and write through, so the
                    // pointer switches in one step; on failure the folder is moved back to the
                    // staging name so the finally block removes it.
                    try { if (!MoveFileEx(pending, pointer, 1 | 8)) throw new Win32Exception(Marshal.GetLastWin32Error()); }
                    catch { Directory.Move(destination, staging); throw; }
                }
                finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); File.Delete(pending); }
            }
        }
        /// <summary>
        /// The pointer file is capped at 40 bytes and must not be a link before its text is parsed.
        /// </summary>
        static Version ReadVersion(string file) { FileInfo info=new FileInfo(file); if(info.Length>40||(info.Attributes&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException(); return ParseVersion(File.ReadAllText(file)); }
        /// <summary>
        /// Returns the executable path only when the pointer names a strictly newer version; every
        /// step of the path must be a plain item, and a missing one makes GetAttributes throw.
        /// </summary>
        internal static string FindNewer(string root, Version current) { string pointer = Path.Combine(root, "current.txt"); if (!File.Exists(pointer)) return null; Version version = ReadVersion(pointer); if (version <= current) return null; string versions = Path.Combine(root, "versions"), folder = Path.Combine(versions, version.ToString()), file = Path.Combine(folder, "CodexRoster.exe"); foreach (string path in new string[] { root, versions, folder, file }) if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException(); return file; }
        internal static bool LaunchNewer(bool restart)
        {
            if (PublicKey == null || !Path.IsPathRooted(Root)) return false;
            // The newer build receives "--updated" when restart is set, otherwise "--current"; any
            // failure in finding or starting it yields false.
            try { string file = FindNewer(Root, Current); if (file == null) return false; using (Process process = Process.Start(new ProcessStartInfo(file, restart ? "--updated" : "--current") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(file) })) return process != null; }
            catch { return false; }
        }
        static void Extract(Stream zip, string stage)
        {
            // Case-insensitive, matching Windows paths, so "A.txt" and "a.txt" count as
            // duplicates.
            HashSet<string> paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> manifest = new HashSet<string>(Required, StringComparer.OrdinalIgnoreCase);
            // Shared by all entries, so the declared sizes together cannot exceed MaxExpanded.
            long budget = MaxExpanded;
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Read, true, new UTF8Encoding(false, true)))
            {
                if (archive.Entries.Count > 4096) throw new InvalidDataException("Too many entries");
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Backslashes are normalized first, so both separators are checked the same
                    // way.
                    string name = entry.FullName.Replace('\\', '/');
                    bool directory = name.EndsWith("/", StringComparison.Ordinal);
                    if (directory) name = name.Substring(0, name.Length - 1);
                    int attributes = (entry.ExternalAttributes >> 16) & 0xf000;
                    // Rejects repeated names, names over 220 characters, entries with the 0x400
                    // bit, a nonzero type field in the masked high bits that differs from the one
                    // expected for a folder or file, and files carrying the 0x10 bit.
                    if (!paths.Add(name) || name.Length > 220 || (entry.ExternalAttributes & 0x400) != 0 || (attributes != 0 && attributes != (directory ? 0x4000 : 0x8000) || !directory && (entry.ExternalAttributes & 0x10) != 0)) throw new InvalidDataException("Duplicate or special entry");
                    // Each segment must be non-empty, so leading or doubled slashes fail; it must
                    // not end in a space or dot or contain a tilde, and it must not be a device
                    // name even with an extension, e.g. "nul.txt".
                    foreach (string part in name.Split('/')) if (part.Length == 0 || part.TrimEnd(new char[] { ' ', '.' }) != part || part.Contains("~") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || Regex.IsMatch(part.Split('.')[0].TrimEnd(), @"\A(CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|COM[0-9¹²³]|LPT[0-9¹²³])\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) throw new InvalidDataException("Invalid Windows path");
                    string target = Path.GetFullPath(Path.Combine(stage, name));
                    // The resolved path must lie strictly inside stage, and a folder entry must
                    // declare length 0.
                    if (!target.StartsWith(stage + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || entry.Length < 0 || entry.Length > budget || directory && entry.Length != 0) throw new InvalidDataException("Invalid entry"); budget -= entry.Length;
                    EnsureDirectory(directory ? target : Path.GetDirectoryName(target));
                    // CreateNew fails if a file is already there, so one entry cannot overwrite
                    // another.
                    using (Stream input = entry.Open()) using (Stream output = directory ? Stream.Null : (Stream)new FileStream(target, FileMode.CreateNew, FileAccess.Write))
                        if (CopyBounded(input, output, entry.Length) != entry.Length) throw new InvalidDataException("Truncated entry");
                    // Only non-empty files satisfy the manifest, except the package's __init__.py,
                    // which may be empty.
                    if (!directory && (entry.Length > 0 || name.Equals("ai_bridge/__init__.py", StringComparison.OrdinalIgnoreCase))) manifest.Remove(name);
                }
            }
            if (manifest.Count != 0) throw new InvalidDataException("Incomplete installation");
        }
    }
}
