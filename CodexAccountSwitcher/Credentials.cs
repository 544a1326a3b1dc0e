/*
 * Reads the local secret the recovery steps are keyed with. It is kept in credentials.dpapi in the
 * tool's data folder (%LOCALAPPDATA%\CodexAccountSwitcher), encrypted with DPAPI for the current
 * Windows user. A missing file means it was never set up (FileNotFoundException); a file that does
 * not decrypt is corrupt (FormatException).
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace CodexAccountSwitcher
{
    public static class Credentials
    {
        public static byte[] Read()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CodexAccountSwitcher", "credentials.dpapi");
            byte[] stored = File.ReadAllBytes(path);
            try { return ProtectedData.Unprotect(stored, null, DataProtectionScope.CurrentUser); }
            catch (CryptographicException error) { throw new FormatException("The saved credentials cannot be decrypted.", error); }
        }
    }
}
