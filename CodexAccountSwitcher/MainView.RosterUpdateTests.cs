/*
 * Self-tests for RosterUpdate, registered by name through the supplied runner. They build ZIP
 * packages in memory, sign their metadata with a throwaway RSA key, and check version parsing,
 * Verify's signature and version checks, and Install's staging under root/updates. They also check
 * that rejected packages leave the installed version untouched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace CodexAccountSwitcher
{
    internal static class RosterUpdateTests
    {
        private static void Assert(bool ok) { if (!ok) throw new Exception("Update assertion failed"); }
        /// <summary>
        /// Passes only when the action throws InvalidDataException or CryptographicException; any
        /// other exception escapes, and a normal return fails as an accepted update.
        /// </summary>
        private static void Reject(Action action)
        {
            try { action(); } catch (InvalidDataException) { return; } catch (CryptographicException) { return; }
            throw new Exception("Unsafe update accepted");
        }
        /// <summary>
        /// Every Required entry holds the single byte 42; incomplete drops Setup-Roster.cmd, and
        /// leaveOpen keeps the stream usable after the archive is disposed.
        /// </summary>
        private static MemoryStream Package(string extra, bool incomplete)
        {
            MemoryStream stream = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (string name in RosterUpdate.Required)
                {
                    if (incomplete && name == "Setup-Roster.cmd") continue;
                    using (Stream entry = archive.CreateEntry(name).Open()) entry.WriteByte(42);
                }
                if (extra != null)
                {
                    ZipArchiveEntry item = archive.CreateEntry(extra);
                    if (extra == "link") item.ExternalAttributes = unchecked((int)0xA0000000);
                    using (Stream content = item.Open()) content.WriteByte(42);
                }
            }
            return stream;
        }
        private static string Sign(RSA rsa, MemoryStream file, string version)
        {
            string hash;
            using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(file.ToArray())).Replace("-", "").ToLowerInvariant();
            // The signed text is the version, the lowercase hex SHA-256 and the byte length joined
            // by newlines, and the JSON repeats those values beside the Base64 signature.
            byte[] data = Encoding.UTF8.GetBytes(version + "\n" + hash + "\n" + file.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
            byte[] signature = rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return Json.Encode(new { version, sha256 = hash, size = file.Length, signature = Convert.ToBase64String(signature) });
        }
        internal static void Register(Action<string, Action> test, string root)
        {
            test("Roster update accepts only canonical numeric versions", () =>
            {
                // Covers two or four parts, a leading zero, a prefix, a trailing newline, a
                // negative part, a suffix, and a part beyond Int32 range.
                string[] bad = { "1.2", "1.2.3.4", "01.2.3", "v2.0.0", "1.2.3\n", "1.2.-3", "2.0.0-beta", "9999999999.0.1" };
                foreach (string value in bad) Reject(() => RosterUpdate.ParseVersion(value));
                // Parts compare as numbers, so 10 ranks above 9.
                Assert(RosterUpdate.ParseVersion("1.10.0") > RosterUpdate.ParseVersion("1.9.9"));
            });
            test("Roster update checks signature, freshness, hash and staged installation", () =>
            {
                Version current = new Version(1, 9, 9);
                string dir = Path.Combine(root, "updates");
                // The key is ephemeral and not persisted, and Verify sees only its public XML.
                CspParameters cspParameters = new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey };
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048, cspParameters))
                {
                    rsa.PersistKeyInCsp = false;
                    string key = rsa.ToXmlString(false);
                    using (MemoryStream file = Package("extra.txt", false))
                    {
                        string json = Sign(rsa, file, "1.10.0");
                        RosterUpdate update = RosterUpdate.Verify(json, key, current);
                        // Against its own version, the package gives null rather than an
                        // exception, while a newer current version must throw.
                        Assert(RosterUpdate.Verify(json, key, update.Target) == null);
                        Reject(() => RosterUpdate.Verify(json, key, new Version(2, 0, 0)));
                        // Changing the version text breaks the signature, because the version is
                        // part of the signed text.
                        Reject(() => RosterUpdate.Verify(json.Replace("1.10.0", "1.11.0"), key, current));
                        Reject(() => RosterUpdate.Verify(json.Replace("\"size\":" + file.Length, "\"size\":134217729"), key, current));
                        using (MemoryStream broken = new MemoryStream(file.ToArray()))
                        {
                            // One trailing byte makes the stream differ from the signed hash and
                            // size; the check below confirms the refusal created nothing.
                            broken.WriteByte(0);
                            Reject(() => update.Install(broken, dir));
                        }
                        Assert(!Directory.Exists(dir));
                        update.Install(file, dir);
                        string installed = RosterUpdate.FindNewer(dir, current);
                        Assert(installed == Path.Combine(dir, "versions", "1.10.0", "CodexRoster.exe"));
                        // Byte 42 reads back as the ASCII text "*".
                        Assert(File.ReadAllText(Path.Combine(Path.GetDirectoryName(installed), "extra.txt")) == "*");
                        Assert(RosterUpdate.FindNewer(dir, update.Target) == null);
                        Reject(() => update.Install(file, dir));
                        byte[] bytes = file.ToArray();
                        // With no ZIP comment, the last six bytes begin with the central directory
                        // offset; offset 24 in the first directory header is that entry's
                        // uncompressed size. The tampered bytes are signed again, so only the size
                        // can cause the refusal.
                        int eocd = BitConverter.ToInt32(bytes, bytes.Length - 6);
                        BitConverter.GetBytes(0x20000001).CopyTo(bytes, eocd + 24);
                        using (MemoryStream large = new MemoryStream(bytes))
                        {
                            RosterUpdate next = RosterUpdate.Verify(Sign(rsa, large, "2.0.0"), key, current);
                            Reject(() => next.Install(large, dir));
                        }
                        // Covers traversal, absolute and drive paths, a stream name, a device
                        // name, a trailing dot, a case-only clash with the executable and a link
                        // entry; null drops a required file instead.
                        string[] invalid = { "../escape", "a\\..\\escape", "/absolute", "C:/escape", "x:stream", "CODEXROSTER.EXE", "con.txt", "name.", "link", null };
                        foreach (string name in invalid)
                        {
                            using (MemoryStream badPackage = Package(name, name == null))
                            {
                                RosterUpdate next = RosterUpdate.Verify(Sign(rsa, badPackage, "2.0.0"), key, current);
                                Reject(() => next.Install(badPackage, dir));
                                Assert(RosterUpdate.FindNewer(dir, current) == installed);
                                // Every refusal must leave the earlier install as the only version
                                // directory.
                                Assert(Directory.GetFileSystemEntries(Path.Combine(dir, "versions")).Length == 1);
                            }
                        }
                        // The same bytes signed as 2.0.0 install beside 1.10.0, which stays, and
                        // FindNewer then points to the new version.
                        RosterUpdate.Verify(Sign(rsa, file, "2.0.0"), key, current).Install(file, dir);
                        Assert(File.Exists(installed) && RosterUpdate.FindNewer(dir, current) != installed);
                    }
                }
            });
        }
    }
}
