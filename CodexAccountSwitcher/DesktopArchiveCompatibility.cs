/*
 * Recognises a desktop package whose archive has no whole-file digest on record by hashing the app
 * and CLI executables and building a canonical fingerprint of the archive's contents. Matches
 * accepts the app executable's SHA-256 only from a fixed set, which is wider when
 * allowLocalWorkOnly is true, then picks the expected fingerprint for the app and CLI digest pair
 * through ExpectedContents. Fingerprint parses the asar header and checks that the packed file
 * ranges tile the data area exactly. It then hashes a serialized list of every entry's path,
 * flags, recorded integrity and content hash, reading unpacked entries from the .unpacked folder
 * beside the archive. Two packages additionally require a matching webview.asar, and layout
 * problems throw IOException, which the caller maps to its unsupported message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace CodexAccountSwitcher
{
    static class DesktopArchiveCompatibility
    {
        /// <summary>
        /// One flattened header node. Directories carry a trailing slash, Offset -1 and no
        /// Integrity; unpacked files also carry Offset -1; packed files carry their offset relative
        /// to the data area.
        /// </summary>
        sealed class Entry { internal string Path; internal long Offset, Size; internal string Integrity; }

        /// <summary>
        /// Uppercase hex SHA-256 triples per package: the app executable digest, the CLI executable
        /// digest and the expected Fingerprint result. Two packages also pin the length and digest
        /// of webview.asar.
        /// </summary>
        const string ReviewedApp = "CF2EE1CE895DF9EE158EE61830D9D0F805C77D9B212AD0E159AE605AE04260C6";
        const string ReviewedCli = "094D4DB493DE22025712CC5963854E7654B7C97F4CEE795E3E986270A0F4F6B4";
        const string ReviewedContents = "11530809958CF5F76F2E85270AC7947611ACB78F366F9AA4154B699A58535429";
        const string November20App = "F171B2B4B4011EC5CC243864B1E0FC674391EAC09C08CAD7DFBB58ABE8768003";
        const string November20Cli = "49B20A7E655E6C27B5620A1317166F1D0F088FCACA04788821A0B8580CAE6779";
        const string November20Contents = "20E7A7AA28C5C2572DF9ECA37D3B75683EFEDFD4A14637F8462F2F0C3618F43F";
        const string November21App = "AF4D57201946260D2754172BC660EFF80B5398EA146EF466126886CCD0CF2514";
        const string November21Cli = "180B42EBA9C33F1D9ED51FAFE30394A3538B0CFE04C55118D7CFEABDDDC0AEEE";
        const string November21Contents = "638E83CBB51AC11F198639BB88214E74CCD901635D25B507FB25498E549391D4";
        const string November21StoreUpdateApp = "21C2EAC7703B43611392234738F669A8AF23907585B231EBDE54CA3CB104CC82";
        const string November21StoreUpdateCli = "406B958E886886E3F855B9F03097FCA3B1CFED96EB1A8C49D8098F4AD8CE29A0";
        const string November21StoreUpdateContents = "3FB5ED60A7E61CE656B6D2359151D2A981F4CE925518D4FD274AAED97258964E";
        const string November24App = "EC582ED60D5A3F22F72A392D93F667F3964F0FBB196785B9B8BECB6E14B0CD99";
        const string November24Cli = "6C595962CBC0409680ACE4816090733F7DF85BF8D337F253DE3F54A19CF9964C";
        const string November24Contents = "2ED0191509D9EAA1544296EB22086A74988FC7E88023AEB245748FDDF698C937";
        const string Package6357App = "3FAF2E19AC473CFFEE6B2B27199BD922B5AEDEB3C9F5B7C73F2F488F3824BBB3";
        const string Package6357Cli = "2A19FAAB902F7B2670A9E55D367779F93C6489C638F9825D9D14FB19F1CDF2BC";
        const string Package6357Contents = "94B32E777ACF2E4F174053C834AC1BF228041ADA508F8159E3515C449165D84B";
        const string Package13983App = "3A733CA3710B02167581AC01E37475CC66A71CE85884C35557DA0CE0DDB0593B";
        const string Package13983Cli = "6C630C286DADD997F26D71A95C68E6F0DE8616138AB9C6451B377876FE8A5A86";
        const string Package13983Contents = "5B2F6BEFEAD9CE94B2E99E7D776B1BB257FE3604A75251E30E79DB4702E84F1A";
        const long Package13983WebviewLength = 374771629;
        const string Package13983WebviewSha256 = "5609FFC31BE92C3FEA3193BEC625386595BDB74B84C48916C096D6EBE191C578";
        const string Package5006App = "33DC692B8DED1802738E2FA3C439052C5D319F04492CF142D1E09A39136738AC";
        const string Package5006Cli = "C1E78783912C169E99A7C396D818DC0506C07BDE143B737B6C276FC6B6C22096";
        const string Package5006Contents = "E508BDFD22FC40E7208FC817CE36F7584287D3322F1B8BD88DE4F5F735ED5099";
        const long Package5006WebviewLength = 372413192;
        const string Package5006WebviewSha256 = "8B134F495F406732C14870888991317C06739DF93534D17987A3DC7B5521901F";
        /// <summary>
        /// The eight-byte PNG file signature, compared against the start of candidate image
        /// entries.
        /// </summary>
        static readonly byte[] PngSignature = { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 };

        /// <summary>
        /// Precondition: target is non-null, which ValidateArchive ensures. Returns false rather
        /// than throwing for an unknown app, an unknown app and CLI pair, or a fingerprint
        /// mismatch; only layout or file-access problems throw.
        /// </summary>
        internal static bool Matches(Stream archive, string archivePath, DesktopPackageTarget target, bool allowLocalWorkOnly)
        {
            if (string.IsNullOrEmpty(target.PackageFullName) || string.IsNullOrEmpty(target.CliExecutable)) return false;
            string app = FileDigest(target.AppExecutable);
            // Two app digests are accepted in either mode; the remaining six only when
            // allowLocalWorkOnly is true.
            if (app != ReviewedApp && app != November20App && (!allowLocalWorkOnly ||
                (app != November21App && app != November21StoreUpdateApp && app != November24App && app != Package6357App && app != Package13983App && app != Package5006App)))
                return false;
            string cli = FileDigest(target.CliExecutable);
            // ExpectedContents applies the same mode split, so a known app paired with the CLI of
            // another package yields null and fails.
            string expected = ExpectedContents(app, cli, allowLocalWorkOnly);
            if (expected == null || Fingerprint(archive, archivePath + ".unpacked") != expected) return false;
            // These two packages keep part of their contents in webview.asar, which must also
            // match its pinned length and digest.
            if (app == Package13983App)
                return MatchesSplitWebview(archivePath, Package13983WebviewLength, Package13983WebviewSha256);
            if (app == Package5006App)
                return MatchesSplitWebview(archivePath, Package5006WebviewLength, Package5006WebviewSha256);
            return true;
        }

        internal static string ExpectedContents(string app, string cli, bool allowLocalWorkOnly = false)
        {
            if (app == ReviewedApp && cli == ReviewedCli) return ReviewedContents;
            if (app == November20App && cli == November20Cli) return November20Contents;
            if (allowLocalWorkOnly && app == November21App && cli == November21Cli) return November21Contents;
            if (allowLocalWorkOnly && app == November21StoreUpdateApp && cli == November21StoreUpdateCli) return November21StoreUpdateContents;
            if (allowLocalWorkOnly && app == November24App && cli == November24Cli) return November24Contents;
            if (allowLocalWorkOnly && app == Package6357App && cli == Package6357Cli) return Package6357Contents;
            if (allowLocalWorkOnly && app == Package13983App && cli == Package13983Cli) return Package13983Contents;
            if (allowLocalWorkOnly && app == Package5006App && cli == Package5006Cli) return Package5006Contents;
            return null;
        }

        /// <summary>
        /// Returns false when webview.asar is absent beside the archive. The length is compared
        /// first, and &amp;&amp; skips hashing when it differs.
        /// </summary>
        internal static bool MatchesSplitWebview(string archivePath, long expectedLength, string expectedDigest)
        {
            string path = Path.Combine(Path.GetDirectoryName(archivePath), "webview.asar");
            if (!File.Exists(path)) return false;
            using (FileStream stream = OpenRegularFile(path))
            using (SHA256 sha = SHA256.Create())
                return stream.Length == expectedLength && Hex(sha.ComputeHash(stream)) == expectedDigest;
        }

        // Mirrors @electron/asar's integrity/header hash but never accepts a pathname conversion target.
        internal static string Fingerprint(Stream archive, string unpackedRoot)
        {
            // Archives over 1 GiB (1073741824 bytes) are refused before anything is read.
            if (archive.Length > 1073741824) throw InvalidArchive();
            // The caller may already have read to the end, so reading restarts at 0.
            archive.Position = 0;
            // leaveOpen true keeps the archive stream open after the reader is disposed, because
            // the caller still owns it.
            using (var reader = new BinaryReader(archive, Encoding.UTF8, true))
            {
                // The header starts with four little-endian Int32 values, followed by the JSON
                // payload and its padding.
                int firstSize = reader.ReadInt32(), headerPickleSize = reader.ReadInt32(), headerStringSize = reader.ReadInt32(),
                    payloadSize = reader.ReadInt32();
                // The first value must be 4, the string size must be the pickle size minus 4, and
                // the JSON length must leave 0 to 3 padding bytes. For example, a pickle size of
                // 1000 allows payload sizes 989 to 992, and the data then starts at offset 1008.
                if (firstSize != 4 || headerPickleSize < 8 || headerPickleSize > 16777216 || headerPickleSize + 8L > archive.Length ||
                    headerStringSize != headerPickleSize - 4 || payloadSize <= 0 || payloadSize > headerPickleSize - 8 ||
                    headerPickleSize - 8 - payloadSize > 3) throw InvalidArchive();
                // These limits bound the JSON text to 16 MiB and nesting to 96 levels. The strict
                // UTF8Encoding throws on invalid byte sequences instead of substituting
                // characters.
                var serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 96 };
                UTF8Encoding encoding = new UTF8Encoding(false, true);
                Dictionary<string, object> root = serializer.Deserialize<Dictionary<string, object>>(
                    encoding.GetString(reader.ReadBytes(payloadSize)));
                // The root must hold exactly one key; ReadEntries throws when the files map it
                // receives is null.
                if (root == null || root.Count != 1) throw InvalidArchive();
                long data = headerPickleSize + 8L;
                var entries = new List<Entry>();
                ReadEntries(Json.Map(root, "files"), "", entries);
                long cursor = data;
                // Distinct packed ranges, sorted by offset, must follow one another with no gap or
                // overlap from the start of the data area; zero-size, unpacked and directory
                // entries take no space. Example with data at 1008: ranges (0,10) and (10,5) move
                // the cursor to 1018 and then 1023, so the archive must be exactly 1023 bytes
                // long.
                foreach (var range in entries.Where(item => item.Offset >= 0 && item.Size > 0)
                    .Select(item => new { item.Offset, item.Size }).Distinct().OrderBy(item => item.Offset))
                {
                    if (range.Offset != cursor - data || range.Size > archive.Length - cursor) throw InvalidArchive();
                    cursor += range.Size;
                }
                // Trailing bytes after the last range are refused, and even a zero-size entry may
                // not point past the end of the data.
                if (cursor != archive.Length || entries.Any(item => item.Offset > archive.Length - data)) throw InvalidArchive();
                // Each entry contributes its length-prefixed path and an unpacked-or-directory
                // flag. The shared SHA256 instance is reset for each entry and once more for the
                // final digest over the whole buffer.
                using (var ms = new MemoryStream())
                using (var writer = new BinaryWriter(ms, encoding, true))
                using (SHA256 sha = SHA256.Create())
                {
                    // A 64 KiB buffer is reused for every entry hash.
                    byte[] buffer = new byte[65536];
                    foreach (Entry item in entries)
                    {
                        writer.Write(item.Path);
                        writer.Write(item.Offset < 0);
                        // Directory entries contribute only their path and flag.
                        if (!item.Path.EndsWith("/", StringComparison.Ordinal))
                        {
                            if (item.Offset >= 0)
                            {
                                // Electron passes a regular packaged PNG image through without metadata stripping or recompression.
                                archive.Position = data + item.Offset;
                                // A packed file under webview/assets/ ending in .png, between 8
                                // bytes and 16 MiB in size, whose first eight bytes equal the PNG
                                // signature, contributes only a true flag. Its integrity and its
                                // bytes are not part of the fingerprint.
                                bool passthroughPng = item.Path.StartsWith("webview/assets/", StringComparison.Ordinal) &&
                                    item.Path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) && item.Size >= PngSignature.Length &&
                                    item.Size <= 16777216 && reader.ReadBytes(PngSignature.Length).SequenceEqual(PngSignature);
                                writer.Write(passthroughPng);
                                if (!passthroughPng)
                                {
                                    writer.Write(item.Integrity);
                                    // Checking the signature may have moved the position, so it is
                                    // set back to the entry start before Size bytes are hashed.
                                    archive.Position = data + item.Offset;
                                    writer.Write(HashEntry(archive, item.Size, sha, buffer));
                                }
                            }
                            else
                            {
                                // Unpacked files live under unpackedRoot, with forward slashes
                                // mapped to the platform separator.
                                string target = Path.Combine(unpackedRoot, item.Path.Replace('/', Path.DirectorySeparatorChar));
                                using (FileStream stream = OpenRegularFile(target)) 
                                {
                                    // Unpacked files over 64 MiB are refused. The recorded Size is
                                    // written, but the hash covers the file's actual length.
                                    if (stream.Length > 67108864) throw InvalidArchive();
                                    writer.Write(item.Size);
                                    writer.Write(item.Integrity);
                                    writer.Write(HashEntry(stream, stream.Length, sha, buffer));
                                }
                            }
                        }
                    }
                    // Flushes pending writer output into ms before it is rewound and hashed.
                    writer.Flush();
                    ms.Position = 0;
                    sha.Initialize();
                    return Hex(sha.ComputeHash(ms));
                }
            }
        }

        /// <summary>
        /// Walks one files map depth first, adding each directory before its children and building
        /// paths with / separators. Names are compared case-insensitively within one directory, so
        /// a and A together are rejected, and the total entry count across the whole walk is capped
        /// at 40000.
        /// </summary>
        static void ReadEntries(Dictionary<string, object> files, string parent, List<Entry> entries)
        {
            if (files == null) throw InvalidArchive();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var child in files)
            {
                if (entries.Count >= 40000 || !seen.Add(child.Key) || string.IsNullOrEmpty(child.Key) || child.Key == "." ||
                    child.Key.EndsWith(".", StringComparison.Ordinal) || child.Key.EndsWith(" ", StringComparison.Ordinal) ||
                    child.Key.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    throw InvalidArchive();
                var item = child.Value as Dictionary<string, object>;
                if (item == null) throw InvalidArchive();
                string path = parent + child.Key;
                // A directory node must contain nothing but files.
                if (item.ContainsKey("files"))
                {
                    if (item.Count != 1) throw InvalidArchive();
                    entries.Add(new Entry { Path = path + "/", Offset = -1 });
                    ReadEntries(Json.Map(item, "files"), path + "/", entries);
                }
                else
                {
                    object size, unpacked;
                    long parsedOffset;
                    // A file node must have exactly three keys: integrity, a non-negative int
                    // size, and either unpacked set to true or an offset string.
                    if (item.Count != 3 || Json.Map(item, "integrity") == null || !item.TryGetValue("size", out size) ||
                        !(size is int) || (int)size < 0) throw InvalidArchive();
                    if (item.TryGetValue("unpacked", out unpacked))
                    {
                        if (!Equals(unpacked, true)) throw InvalidArchive();
                        parsedOffset = -1;
                    }
                    else if (!long.TryParse(Json.Str(item, "offset"), NumberStyles.None, CultureInfo.InvariantCulture, out parsedOffset)) throw InvalidArchive();
                    // Integrity is stored as re-encoded by Json.Encode, and that text is what
                    // Fingerprint writes.
                    entries.Add(new Entry { Path = path, Offset = parsedOffset, Integrity = Json.Encode(Json.Map(item, "integrity")), Size = (int)size });
                }
            }
        }

        /// <summary>
        /// Resets sha, hashes exactly size bytes from the current position in buffer-sized reads
        /// and returns the digest. A stream that ends early throws instead of yielding the hash of
        /// a short read.
        /// </summary>
        static byte[] HashEntry(Stream stream, long size, SHA256 sha, byte[] buffer)
        {
            sha.Initialize();
            while (size != 0)
            {
                // Math.Min keeps the count at or below the buffer length, so the int cast cannot
                // overflow.
                int read = stream.Read(buffer, 0, (int)Math.Min(size, buffer.Length));
                if (read == 0) throw InvalidArchive();
                sha.TransformBlock(buffer, 0, read, null, 0);
                size -= read;
            }
            sha.TransformFinalBlock(new byte[0], 0, 0);
            return sha.Hash;
        }

        /// <summary>
        /// Checks the parent directory through ManagedBridge and refuses directories and reparse
        /// points, then opens the file read-only with read sharing.
        /// </summary>
        static FileStream OpenRegularFile(string path)
        {
            ManagedBridge.EnsureNoReparsePoint(Path.GetDirectoryName(path));
            if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) throw InvalidArchive();
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// Uppercase hex SHA-256 of a whole file opened through OpenRegularFile.
        /// </summary>
        static string FileDigest(string path)
        {
            using (FileStream stream = OpenRegularFile(path)) using (SHA256 sha = SHA256.Create())
                return Hex(sha.ComputeHash(stream));
        }
        /// <summary>
        /// Uppercase hex without separators, the same form every digest constant uses.
        /// </summary>
        static string Hex(byte[] digest) { return BitConverter.ToString(digest).Replace("-", ""); }
        /// <summary>
        /// Layout failures are IOException, so the catch in ValidateArchive converts them to its
        /// unsupported message.
        /// </summary>
        static IOException InvalidArchive() { return new IOException("Unknown desktop archive layout."); }
    }
}
