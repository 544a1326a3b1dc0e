/*
 * Saves local conversation history, session logs, memory notes and SQLite databases on a fixed
 * drive as parts addressed by their content, and can later rebuild any saved snapshot as an
 * uncompressed ZIP. Save lists the source files and stamps each with its length and on-disk
 * identity. It reuses the parts of unchanged files named in the newest manifest and copies the
 * rest in 1 MiB chunks, each named by the base32 form of its SHA-256. After copying it calls the
 * caller's quiet check, then lists and stamps every file again, and writes a new manifest only if
 * nothing moved; any failure deletes the parts and temporary files this run created. Save and
 * Export both hold an exclusive lock file in the incremental directory, and Export hashes every
 * part again before writing it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32.SafeHandles;
using System.IO.Compression;

namespace CodexAccountSwitcher
{
    internal static class LocalCodexSnapshot
    {
        /// <summary>
        /// Folder under the caller's storage root; saves and exports both work in its incremental
        /// subfolder.
        /// </summary>
        internal const string DirectoryName = "local-history-backups";
        /// <summary>
        /// Chunk size for both copying and splitting: every part except a file's last holds exactly
        /// 1048576 bytes, and the last holds the remainder.
        /// </summary>
        private const int CopyBufferSize = 1048576;
        private const string IncrementalDirectory = "incremental";
        private const string SnapshotSuffix = ".snapshot.json";
        /// <summary>
        /// Accepts exactly the 52-character lowercase base32 text that Hash produces, so a manifest
        /// hash can only name a file directly inside the parts directory.
        /// </summary>
        private static readonly Regex Digest = new Regex(
            @"\A[a-z2-7]{52}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches names such as state_5.sqlite or goals_12.sqlite-wal in any letter case; a name
        /// without the underscore and digits, like state.sqlite, is not saved.
        /// </summary>
        private static readonly Regex DatabaseName = new Regex(
            @"^(?:state|thread_history|memories(?:_v2)?|goals)_\d+\.sqlite(?:-wal|-journal)?$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches a trimmed line whose key is sqlite_home, bare or in either quote style, and
        /// captures everything after the equals sign.
        /// </summary>
        private static readonly Regex SqliteSetting = new Regex(
            @"^(?:sqlite_home|""sqlite_home""|'sqlite_home')\s*=\s*(.*)$");
        /// <summary>
        /// The captured value must be one quoted string, either double-quoted with backslash
        /// escapes or single-quoted with no inner quote, optionally followed by a # comment.
        /// </summary>
        private static readonly Regex QuotedPath = new Regex(
            @"^(""(?:\\.|[^""\\])*""|'[^']*')\s*(?:#.*)?$");

        /// <summary>
        /// Field order and sizes must stay as declared, because ReadBasic writes the native result
        /// directly into this layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BasicInfo
        {
            public long Created;
            public long Accessed;
            public long Written;
            public long Changed;
            public uint Attributes;
        }

        /// <summary>
        /// Receives the volume number and the 128-bit file number, split into Low and High halves,
        /// that ReadId fills in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FileIdInfo
        {
            public ulong Volume;
            public ulong Low;
            public ulong High;
        }

        /// <summary>
        /// Both imports bind the same native function with different output structs; the caller
        /// picks the kind of information with the kind number.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandleEx", SetLastError = true)]
        private static extern bool ReadBasic(SafeFileHandle file, int kind, out BasicInfo info, uint size);

        [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandleEx", SetLastError = true)]
        private static extern bool ReadId(SafeFileHandle file, int kind, out FileIdInfo info, uint size);

        /// <summary>
        /// Resolves the database folder: a sqlite_home value from config.toml first, then
        /// DesktopSessionFiles.CapturePath's result, then home itself. Both home and the result
        /// must pass CheckLocalDirectory, and IO, access and argument errors become the generic
        /// save failure.
        /// </summary>
        internal static string SqliteHome(string home)
        {
            try
            {
                CheckLocalDirectory(home);
                var configured = ConfiguredSqliteHome(home);
                var result = configured
                    ?? DesktopSessionFiles.CapturePath("CODEX_SQLITE_HOME")
                    ?? home;
                CheckLocalDirectory(result);
                return result;
            }
            catch (IOException) { throw SaveFailed(); }
            catch (UnauthorizedAccessException) { throw SaveFailed(); }
            catch (ArgumentException) { throw SaveFailed(); }
        }

        /// <summary>
        /// Returns the first top-level sqlite_home setting as a full path, or null when config.toml
        /// or the setting is absent.
        /// </summary>
        private static string ConfiguredSqliteHome(string home)
        {
            var config = Path.Combine(home, "config.toml");
            if (!Exists(config)) return null;
            CheckRegular(config);
            foreach (var raw in File.ReadLines(config))
            {
                var text = raw.Trim();
                // Stops at the first table header, so a sqlite_home inside any [section] is
                // ignored.
                if (text.StartsWith("[", StringComparison.Ordinal)) break;
                var match = SqliteSetting.Match(text);
                if (!match.Success) continue;
                var value = QuotedPath.Match(match.Groups[1].Value);
                if (!value.Success) throw UnknownSqliteHome();
                var literal = value.Groups[1].Value;
                // Single-quoted text is used verbatim, so 'D:\data' gives D:\data; double-quoted
                // text is decoded with Json.Decode.
                var path = literal[0] == '\''
                    ? literal.Substring(1, literal.Length - 2)
                    : Json.Decode<string>(literal);
                // Rejects blank values, ~ paths and rooted paths whose root is shorter than three
                // characters: D:\db has the root D:\ and passes, while \db (root \) and D:db (root
                // D:) throw.
                if (string.IsNullOrWhiteSpace(path)
                    || path.StartsWith("~", StringComparison.Ordinal)
                    || (Path.IsPathRooted(path) && Path.GetPathRoot(path).Length < 3))
                {
                    throw UnknownSqliteHome();
                }
                // A relative value is resolved against home, so 'db' becomes home\db; a fully
                // rooted value replaces home in Path.Combine.
                return Path.GetFullPath(Path.Combine(home, path));
            }
            return null;
        }

        /// <summary>
        /// Sets both of the child process's home environment variables to the same directory.
        /// </summary>
        internal static void IsolateHelper(ProcessStartInfo start, string directory)
        {
            start.EnvironmentVariables["CODEX_HOME"] = directory;
            start.EnvironmentVariables["CODEX_SQLITE_HOME"] = directory;
        }

        /// <summary>
        /// Reports whether value names an existing regular rollout-*.jsonl file under
        /// home\sessions; every failure, a missing file included, gives false instead of an
        /// exception.
        /// </summary>
        internal static bool HasLiveRollout(string home, string value)
        {
            if (string.IsNullOrEmpty(value) || !Path.IsPathRooted(value)) return false;
            // Strips the long-path prefix only in its drive-letter form: in \\?\C:\x the character
            // at index 5 is the colon, which leaves C:\x.
            if (value.StartsWith(@"\\?\", StringComparison.Ordinal) && value.Length > 6 && value[5] == ':')
            {
                value = value.Substring(4);
            }
            try
            {
                var sessions = Path.GetFullPath(Path.Combine(home, "sessions"));
                var path = Path.GetFullPath(value);
                // The separator appended to sessions keeps a sibling folder such as sessions-old
                // from passing the prefix test.
                if (!path.StartsWith(sessions + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    || !Path.GetFileName(path).StartsWith("rollout-", StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(Path.GetExtension(path), ".jsonl", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                // CheckRegular throws for a missing file, a directory, a reparse point or an
                // offline file, and the catches below turn that into false.
                CheckRegular(path);
                return true;
            }
            catch (ArgumentException) { return false; }
            catch (NotSupportedException) { return false; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Returns without creating anything when no source file exists. Cancellation surfaces as
        /// OperationCanceledException, while IO and access errors become the generic save failure.
        /// </summary>
        internal static void Save(
            string home,
            string sqliteHome,
            string storage,
            Action confirmQuiet,
            CancellationToken cancellation,
            IProgress<int> progress)
        {
            try
            {
                cancellation.ThrowIfCancellationRequested();
                CheckLocalDirectory(home);
                CheckLocalDirectory(sqliteHome);
                var files = FilesToSave(home, sqliteHome);
                if (files.Count == 0) return;
                var directory = Path.Combine(storage, DirectoryName, IncrementalDirectory);
                CheckLocalDirectory(directory);
                // Sets up the private directories from the outer folder inward, with the parts
                // folder last.
                ManagedBridge.PrivateDirectory(Path.GetDirectoryName(directory));
                ManagedBridge.PrivateDirectory(directory);
                var parts = Path.Combine(directory, "parts");
                ManagedBridge.PrivateDirectory(parts);
                // The lock file stays open with no sharing for the whole save, so a concurrent
                // save or export fails to open it instead of mixing manifests and parts.
                using (EnterSnapshotLock(directory))
                {
                    SaveSnapshot(files, home, sqliteHome, directory, parts, confirmQuiet, cancellation, progress);
                }
            }
            catch (IOException) { throw SaveFailed(); }
            catch (UnauthorizedAccessException) { throw SaveFailed(); }
        }

        private static void SaveSnapshot(
            SortedDictionary<string, string> files,
            string home,
            string sqliteHome,
            string directory,
            string parts,
            Action confirmQuiet,
            CancellationToken cancellation,
            IProgress<int> progress)
        {
            // Every file is stamped before anything is copied; the copy-time and final checks both
            // compare against these stamps.
            var stamps = new Dictionary<string, SavedFile>(StringComparer.Ordinal);
            foreach (var file in files)
            {
                cancellation.ThrowIfCancellationRequested();
                stamps.Add(file.Key, FileStamp(file.Value));
            }
            // Reading the newest manifest also validates it, so a damaged manifest aborts the save
            // instead of being reused.
            var previous = ReadLatest(directory);
            var snapshot = new Snapshot
            {
                Version = 1,
                Files = new Dictionary<string, SavedFile>(StringComparer.Ordinal)
            };
            foreach (var file in stamps)
            {
                SavedFile prior;
                cancellation.ThrowIfCancellationRequested();
                // An earlier entry is reused only when the identity was read reliably, length and
                // identity match exactly, and every listed part still exists at its expected size.
                if (file.Value.CanReuse
                    && previous != null
                    && previous.Files.TryGetValue(file.Key, out prior)
                    && file.Value.SameSource(prior)
                    && PartsAvailable(parts, prior))
                {
                    snapshot.Files.Add(file.Key, prior);
                }
            }
            // Every file not reused is copied; total is their combined length in bytes and drives
            // the progress percentage.
            var changed = files.Where(file => !snapshot.Files.ContainsKey(file.Key)).ToArray();
            var total = changed.Sum(file => stamps[file.Key].Length);
            long copied = 0;
            var reported = 0;
            var added = new List<string>();
            string temporary = null;
            // Stays false until the manifest is renamed into place, so an exception or the early
            // return makes the finally block delete the temporary manifest and every part created
            // in this run.
            Boolean committed = false;
            try
            {
                if (changed.Length > 0)
                {
                    var buffer = new byte[CopyBufferSize];
                    using (var sha = new SHA256Cng())
                    {
                        foreach (var file in changed)
                        {
                            cancellation.ThrowIfCancellationRequested();
                            var stamp = stamps[file.Key];
                            var locations = new List<string>();
                            // Opening with shared read access fails while another handle has the
                            // file open for writing.
                            using (var stream = OpenSource(file.Value))
                            {
                                // Stamping again through the open handle catches a file that was
                                // replaced or resized between the stamping pass and this open.
                                if (!stamp.SameSource(FileStamp(stream))) throw new IOException("Local history file changed.");
                                var remaining = stamp.Length;
                                while (remaining > 0)
                                {
                                    cancellation.ThrowIfCancellationRequested();
                                    // Example: a 2621440-byte file is read as 1048576, 1048576 and
                                    // 524288 bytes, giving three parts; an empty file gives none,
                                    // and the loop never runs.
                                    var chunk = (int)Math.Min(remaining, CopyBufferSize);
                                    ReadFully(stream, buffer, chunk);
                                    var hash = Hash(sha, buffer, chunk);
                                    // Identical chunks share one part file, whether they come from
                                    // this file, another file or an earlier save.
                                    SavePart(parts, hash, buffer, chunk, added, cancellation);
                                    locations.Add(hash);
                                    remaining -= chunk;
                                    copied += chunk;
                                    // The percentage is capped at 99 and is reported only when it
                                    // rises; for example, 3 MiB copied of 4 MiB reports 75.
                                    var value = (int)Math.Min(99d, 100d * copied / total);
                                    if (progress != null && value > reported)
                                    {
                                        reported = value;
                                        progress.Report(value);
                                    }
                                }
                            }
                            stamp.Parts = locations.ToArray();
                            snapshot.Files.Add(file.Key, stamp);
                        }
                    }
                }
                cancellation.ThrowIfCancellationRequested();
                // The caller's quiet check runs after all copying; if it throws, committed stays
                // false and the new parts are removed.
                confirmQuiet();
                // Listing the files again must give the same keys and source paths in the same
                // order, so a file added or removed during the copy aborts the save.
                if (!files.SequenceEqual(FilesToSave(home, sqliteHome)))
                {
                    throw new IOException("Local history files changed while saving.");
                }
                foreach (var file in files)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Every file is stamped again, reused ones included, so a source whose length
                    // or identity changed while parts were written is rejected.
                    if (!stamps[file.Key].SameSource(FileStamp(file.Value)))
                    {
                        throw new IOException("Local history files changed while saving.");
                    }
                }
                // When nothing was copied, every file came from previous, so previous is non-null
                // here; equal counts then mean the same set of keys, and no new manifest is
                // written.
                if (changed.Length == 0 && previous.Files.Count == files.Count) return;
                // The name is the UTC time to the tick followed by eight GUID hex digits. Names
                // sort by time under ordinal order, which LatestManifest relies on, and the suffix
                // separates names made in the same tick.
                var created = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss.fffffff", CultureInfo.InvariantCulture)
                    + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                var name = created + SnapshotSuffix;
                temporary = Path.Combine(directory, name + ".tmp");
                // Only the public Length, Identity and Parts of each entry are serialized; the
                // internal CanReuse is not written.
                var bytes = Encoding.UTF8.GetBytes(Serializer().Serialize(snapshot));
                using (var stream = ManagedBridge.CreatePrivateFile(temporary))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flushing to disk before the rename means the manifest name appears only with
                    // its full contents.
                    stream.Flush(true);
                }
                cancellation.ThrowIfCancellationRequested();
                // Cancellation is honoured up to this rename; after it the snapshot counts as
                // saved and its parts are kept.
                File.Move(temporary, Path.Combine(directory, name));
                committed = true;
            }
            finally
            {
                if (!committed)
                {
                    // Parts that existed before this run are never in added, so rollback cannot
                    // remove a part an earlier manifest depends on.
                    DeleteTemporary(temporary);
                    foreach (var path in added) DeleteTemporary(path);
                }
            }
        }

        /// <summary>
        /// Creates the lock file if needed and opens it exclusively; the lock is held until the
        /// caller disposes the returned stream.
        /// </summary>
        private static FileStream EnterSnapshotLock(string directory)
        {
            var path = Path.Combine(directory, "snapshot.lock");
            if (!Exists(path))
            {
                try { using (ManagedBridge.CreatePrivateFile(path)) { } }
                catch (IOException) { if (!Exists(path)) throw; }
            }
            CheckRegular(path);
            return new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        }

        /// <summary>
        /// Writes one chunk as parts\&lt;hash&gt;.part unless that part already exists at the right
        /// size. A new part is written to a random temporary name, flushed and renamed, and its
        /// path is recorded in added for rollback.
        /// </summary>
        private static void SavePart(string parts, string hash, byte[] bytes, int size, List<string> added, CancellationToken cancellation)
        {
            var path = PartPath(parts, hash);
            if (PartAvailable(path, size)) return;
            var temporary = Path.Combine(parts, Guid.NewGuid().ToString("N").Substring(0, 16) + ".tmp");
            try
            {
                using (var stream = ManagedBridge.CreatePrivateFile(temporary))
                {
                    stream.Write(bytes, 0, size);
                    stream.Flush(true);
                }
                cancellation.ThrowIfCancellationRequested();
                File.Move(temporary, path);
                added.Add(path);
            }
            finally { DeleteTemporary(temporary); }
        }

        /// <summary>
        /// Checks that each listed part exists with the size its position implies; part contents
        /// are not hashed here, only during export.
        /// </summary>
        private static bool PartsAvailable(string parts, SavedFile file)
        {
            var remaining = file.Length;
            foreach (var hash in file.Parts)
            {
                var expected = (int)Math.Min(remaining, CopyBufferSize);
                if (!PartAvailable(PartPath(parts, hash), expected)) return false;
                remaining -= expected;
            }
            return true;
        }

        private static string PartPath(string directory, string hash)
        {
            return Path.Combine(directory, hash + ".part");
        }

        /// <summary>
        /// Returns false for a missing part, but throws when the part is a directory, a reparse
        /// point, offline or the wrong size, which aborts the save.
        /// </summary>
        private static bool PartAvailable(string path, int size)
        {
            if (!Exists(path)) return false;
            var info = new FileInfo(path);
            if ((info.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint | FileAttributes.Offline)) != 0
                || info.Length != size)
            {
                throw new IOException("Invalid history backup part.");
            }
            return true;
        }

        /// <summary>
        /// Cleanup delete: null is ignored and IO or access errors are swallowed, so the exception
        /// that triggered cleanup keeps propagating.
        /// </summary>
        private static void DeleteTemporary(string path)
        {
            if (path == null) return;
            try { File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked; reaching the end of the stream
        /// before size bytes means the file shrank, and the copy aborts.
        /// </summary>
        private static void ReadFully(Stream stream, byte[] buffer, int size)
        {
            int total = 0;
            while (total < size)
            {
                var read = stream.Read(buffer, total, size - total);
                if (read == 0) throw new IOException("Local history file ended early.");
                total += read;
            }
        }

        /// <summary>
        /// Encodes the SHA-256 of the first size bytes as lowercase base32 without padding: 256
        /// bits give 51 full five-bit symbols plus one leftover bit, which is shifted left by four
        /// to form the 52nd symbol.
        /// </summary>
        private static string Hash(SHA256 sha, byte[] bytes, int size)
        {
            const string alphabet = "abcdefghijklmnopqrstuvwxyz234567";
            var output = new StringBuilder(52);
            int buffer = 0;
            int bits = 0;
            foreach (var value in sha.ComputeHash(bytes, 0, size))
            {
                // Older bits shift out past the top of the int, which does no harm because only
                // the lowest few unconsumed bits are ever read.
                buffer = (buffer << 8) | value;
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    output.Append(alphabet[(buffer >> bits) & 31]);
                }
            }
            if (bits > 0) output.Append(alphabet[(buffer << (5 - bits)) & 31]);
            return output.ToString();
        }

        private static JavaScriptSerializer Serializer()
        {
            // The 32 * 1024 * 1024 limit is the same figure ReadSnapshot applies to the manifest
            // file size.
            return new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
        }

        /// <summary>
        /// Returns the newest manifest path, or null. Names begin with a UTC timestamp, so the
        /// first name in descending ordinal order is the latest, and the ordinal suffix test keeps
        /// only exact-case matches.
        /// </summary>
        private static string LatestManifest(string directory)
        {
            return Directory.EnumerateFiles(directory, "*.snapshot.json")
                .Where(path => Path.GetFileName(path).EndsWith(SnapshotSuffix, StringComparison.Ordinal))
                .OrderByDescending(Path.GetFileName, StringComparer.Ordinal).FirstOrDefault();
        }

        private static Snapshot ReadLatest(string directory)
        {
            var latest = LatestManifest(directory);
            return latest == null ? null : ReadSnapshot(latest);
        }

        /// <summary>
        /// Parses and validates a manifest; any malformed or unexpected content becomes an
        /// IOException.
        /// </summary>
        private static Snapshot ReadSnapshot(string path)
        {
            CheckRegular(path);
            if (new FileInfo(path).Length > 32 * 1024 * 1024) throw new IOException("Oversized local history manifest.");
            Snapshot snapshot;
            try { snapshot = Serializer().Deserialize<Snapshot>(File.ReadAllText(path, Encoding.UTF8)); }
            catch (ArgumentException error) { throw new IOException("Invalid local history manifest.", error); }
            catch (InvalidOperationException error) { throw new IOException("Invalid local history manifest.", error); }
            // Only version 1 is understood, and a manifest without Files is rejected rather than
            // treated as empty.
            if (snapshot == null || snapshot.Version != 1 || snapshot.Files == null)
                throw new IOException("Unknown local history manifest format.");
            // Keys are unique under ordinal comparison in the dictionary but must also be unique
            // ignoring case, because Windows file names ignore case.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in snapshot.Files)
            {
                var segments = item.Key.Split('/');
                var file = item.Value;
                // Each key must be home or sqlite plus at least one more segment, with no empty
                // segment, no trailing dot or space and no invalid file-name character. The part
                // count must equal the length divided by 1048576, rounded up: 1048577 bytes need 2
                // parts, and 0 bytes need none.
                if (segments.Length < 2 || (segments[0] != "home" && segments[0] != "sqlite")
                    || segments.Any(segment => string.IsNullOrEmpty(segment)
                        || segment.EndsWith(".", StringComparison.Ordinal)
                        || segment.EndsWith(" ", StringComparison.Ordinal)
                        || segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    || !names.Add(item.Key)
                    || file == null || file.Length < 0 || string.IsNullOrEmpty(file.Identity) || file.Parts == null
                    || file.Parts.LongLength != file.Length / CopyBufferSize + (file.Length % CopyBufferSize == 0 ? 0 : 1)
                    || file.Parts.Any(hash => hash == null || !Digest.IsMatch(hash)))
                    throw new IOException("Invalid local history snapshot entry.");
            }
            return snapshot;
        }

        /// <summary>
        /// Rebuilds one snapshot as a new uncompressed ZIP at destination; point is "latest" or the
        /// bare file name of a manifest.
        /// </summary>
        internal static void Export(string storage, string point, string destination)
        {
            var storageDirectory = Path.Combine(storage, DirectoryName, IncrementalDirectory);
            DesktopSessionFiles.VerifyPrivate(storageDirectory, false);
            var parts = Path.Combine(storageDirectory, "parts");
            DesktopSessionFiles.VerifyPrivate(parts, false);
            // A point that differs from its own file name contains a directory part and is
            // refused, so only manifests inside the incremental directory can be chosen.
            if (point != "latest" && (Path.GetFileName(point) != point
                || !point.EndsWith(SnapshotSuffix, StringComparison.Ordinal)))
                throw new IOException("Invalid snapshot name.");
            if (!Path.IsPathRooted(destination)
                || !string.Equals(Path.GetExtension(destination), ".zip", StringComparison.OrdinalIgnoreCase))
                throw new IOException("A full output ZIP path is required.");
            destination = Path.GetFullPath(destination);
            // The ZIP must be new and outside the backup folder, so an export never overwrites a
            // file or writes into the store it reads.
            if (destination.StartsWith(storageDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || Exists(destination))
                throw new IOException("Choose a new ZIP outside the incremental backup directory.");
            CheckLocalDirectory(Path.GetDirectoryName(destination));
            // Holding the same lock as Save keeps a save from adding or rolling back parts while
            // they are being read.
            using (EnterSnapshotLock(storageDirectory))
            {
                var name = point == "latest" ? LatestManifest(storageDirectory) : Path.Combine(storageDirectory, point);
                if (name == null) throw new IOException("No incremental history snapshot exists.");
                var snapshot = ReadSnapshot(name);
                // The archive is built under a temporary name beside destination and renamed only
                // when complete; the finally block removes it after any failure.
                var temporary = Path.Combine(Path.GetDirectoryName(destination), "history-" + Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    using (var output = ManagedBridge.CreatePrivateFile(temporary))
                    {
                        // leaveOpen keeps output usable after the archive writes its central
                        // directory on dispose, so the whole ZIP can be flushed to disk before the
                        // rename.
                        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
                        using (var sha = new SHA256Cng())
                        {
                            var buffer = new byte[CopyBufferSize];
                            foreach (var item in snapshot.Files)
                            {
                                var remaining = item.Value.Length;
                                // Manifest keys become entry names, so home/sessions/... appears
                                // as nested folders; chunks are stored without compression.
                                using (var stream = archive.CreateEntry(item.Key, CompressionLevel.NoCompression).Open())
                                {
                                    foreach (var hash in item.Value.Parts)
                                    {
                                        var expected = (int)Math.Min(remaining, CopyBufferSize);
                                        using (var part = OpenSource(PartPath(parts, hash)))
                                        {
                                            // Each part's size is checked against its position and
                                            // the part is hashed again, so a missing, truncated or
                                            // altered part aborts the export instead of producing
                                            // a bad entry.
                                            if (part.Length != expected) throw new IOException("Invalid history backup part size.");
                                            ReadFully(part, buffer, expected);
                                        }
                                        if (Hash(sha, buffer, expected) != hash)
                                            throw new IOException("History backup part checksum changed.");
                                        stream.Write(buffer, 0, expected);
                                        remaining -= expected;
                                    }
                                }
                            }
                        }
                        output.Flush(true);
                    }
                    // File.Move fails if destination has appeared in the meantime, so an existing
                    // file is never replaced.
                    File.Move(temporary, destination);
                }
                finally { DeleteTemporary(temporary); }
            }
        }

        /// <summary>
        /// Maps each manifest key to its source path, sorted ordinally so two listings can be
        /// compared pair by pair. The home and sqlite prefixes keep keys distinct even when both
        /// folders are the same.
        /// </summary>
        private static SortedDictionary<string, string> FilesToSave(string home, string sqliteHome)
        {
            var result = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var item in new[] { "history.jsonl", "session_index.jsonl" })
            {
                var path = Path.Combine(home, item); if (Exists(path)) result.Add("home/" + item, path);
            }
            foreach (var item in new[] { "sessions", "archived_sessions", "memories", "memories_v2", "memories_extensions" })
            {
                var path = Path.Combine(home, item);
                // Memory folders contribute .md files and session folders contribute .jsonl files,
                // searched recursively.
                if (Exists(path)) AddTree(result, path, "home/" + item, item.StartsWith("memories", StringComparison.Ordinal) ? ".md" : ".jsonl");
            }
            // Only the top level of the database folder is scanned, and only names matching
            // DatabaseName are kept.
            if (Exists(sqliteHome)) foreach (var path in Directory.EnumerateFiles(sqliteHome))
            {
                if (DatabaseName.IsMatch(Path.GetFileName(path))) result.Add("sqlite/" + Path.GetFileName(path), path);
            }
            return result;
        }

        /// <summary>
        /// Each folder visited, the starting one and every subfolder, must be a plain directory and
        /// not a reparse point; files are checked later, when OpenSource opens them.
        /// </summary>
        private static void AddTree(SortedDictionary<string, string> files, string path, string name, string extension)
        {
            if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != FileAttributes.Directory)
                throw new IOException("A local history directory is not a regular directory.");
            foreach (var file in Directory.EnumerateFiles(path))
            {
                if (string.Equals(Path.GetExtension(file), extension, StringComparison.OrdinalIgnoreCase))
                    files.Add(name + "/" + Path.GetFileName(file), file);
            }
            foreach (var directory in Directory.EnumerateDirectories(path))
                AddTree(files, directory, name + "/" + Path.GetFileName(directory), extension);
        }

        /// <summary>
        /// Treats any existing entry, file or directory, as present; errors other than not-found
        /// propagate.
        /// </summary>
        private static bool Exists(string path)
        {
            try { File.GetAttributes(path); return true; }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
        }

        /// <summary>
        /// Refuses a path whose drive is not fixed, such as a network or removable drive, before
        /// applying ManagedBridge.EnsureNoReparsePoint.
        /// </summary>
        private static void CheckLocalDirectory(string path)
        {
            if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).DriveType != DriveType.Fixed)
                throw new IOException("Local history requires a fixed drive.");
            ManagedBridge.EnsureNoReparsePoint(path);
        }

        /// <summary>
        /// Applies ManagedBridge.EnsureNoReparsePoint to the parent folder, then throws if the
        /// entry is a directory, a reparse point or offline; a missing entry throws from
        /// GetAttributes.
        /// </summary>
        private static void CheckRegular(string path)
        {
            ManagedBridge.EnsureNoReparsePoint(Path.GetDirectoryName(path));
            if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint | FileAttributes.Offline)) != 0)
                throw new IOException("A local history file is not a regular on-disk file.");
        }

        private static FileStream OpenSource(string path)
        {
            CheckRegular(path);
            // The sequential-scan hint and the 1 MiB buffer match the single forward pass of the
            // chunk loop.
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, CopyBufferSize, FileOptions.SequentialScan);
        }

        private static SavedFile FileStamp(string path)
        {
            using (var stream = OpenSource(path)) return FileStamp(stream);
        }

        /// <summary>
        /// Builds an identity string from the open handle: a flag, then the volume, the two
        /// file-number halves and the created, written and changed times, each as 16 hex digits.
        /// The flag is 1 only when a nonzero file number and a nonzero change time were read;
        /// entries flagged 0 are never reused and are copied on every save.
        /// </summary>
        private static SavedFile FileStamp(FileStream stream)
        {
            BasicInfo basic;
            var basicSize = (uint)Marshal.SizeOf(typeof(BasicInfo));
            // Fails when the native read fails or any bit of the 0x1410 attribute mask is set.
            if (!ReadBasic(stream.SafeFileHandle, 0, out basic, basicSize)
                || (basic.Attributes & 0x1410u) != 0)
            {
                throw new IOException("Cannot verify local history file identity.");
            }
            FileIdInfo id;
            var hasId = ReadId(stream.SafeFileHandle, 18, out id, (uint)Marshal.SizeOf(typeof(FileIdInfo)))
                && (id.Low != 0 || id.High != 0)
                && basic.Changed != 0;
            var identity = string.Format(CultureInfo.InvariantCulture,
                "{0}{1:x16}{2:x16}{3:x16}{4:x16}{5:x16}{6:x16}",
                hasId ? "1" : "0", id.Volume, id.Low, id.High,
                basic.Created, basic.Written, basic.Changed);
            return new SavedFile { Length = stream.Length, Identity = identity };
        }

        /// <summary>
        /// Message shown whenever a save step fails; it tells the user the switch was stopped and
        /// the sign-in data is unchanged.
        /// </summary>
        private static UserError SaveFailed()
        {
            return new UserError("無法在本機完整備份對話與記憶，已停止切換，登入資料未變更。請確認資料夾權限、可用磁碟空間，並完全結束 Codex 後再試。");
        }

        /// <summary>
        /// Message for a sqlite_home value that cannot be parsed or is refused.
        /// </summary>
        private static UserError UnknownSqliteHome()
        {
            return new UserError("無法確認 config.toml 中的 SQLite 資料位置，已停止切換。請檢查 sqlite_home 是否為單行加引號的本機路徑。");
        }

        /// <summary>
        /// Manifest shape: Version must be 1, and Files maps keys such as home/history.jsonl to
        /// their saved entries.
        /// </summary>
        public sealed class Snapshot
        {
            public int Version { get; set; }
            public Dictionary<string, SavedFile> Files { get; set; }
        }

        /// <summary>
        /// Length and Identity come from FileStamp; Parts lists the chunk hashes in file order.
        /// </summary>
        public sealed class SavedFile
        {
            public long Length { get; set; }
            public string Identity { get; set; }
            public string[] Parts { get; set; }
            internal bool CanReuse { get { return Identity.Length > 0 && Identity[0] == '1'; } }
            /// <summary>
            /// Both the length and the full identity must match, so a change to a file's write or
            /// change time forces it to be copied again.
            /// </summary>
            internal bool SameSource(SavedFile other) { return Length == other.Length && Identity == other.Identity; }
        }
    }
}
