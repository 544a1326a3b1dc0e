/*
 * File helpers for private data: folders and files that only the current Windows user may open,
 * whole-file replacement that never leaves a half-written target, and reading auth.json. An atomic
 * write puts the bytes in a "<name>.switch-<guid>" file beside the target, lets the caller make a
 * last check, and only then swaps the file in; the temporary file is removed on every path.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CodexAccountSwitcher
{
    public static partial class Files
    {
        /// <summary>
        /// Returns the text of an auth.json file, or null when the file or its folder does not
        /// exist.
        /// </summary>
        public static string ReadAuth(string path)
        {
            try { return File.ReadAllText(path); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }

        /// <summary>
        /// Creates the folder, or re-secures an existing one, owned by the current user with
        /// inheritance cut off and full control for that user alone; files and folders created
        /// inside inherit the same rule.
        /// </summary>
        public static void PrivateDirectory(string path)
        {
            SecurityIdentifier user = WindowsIdentity.GetCurrent().User;
            DirectorySecurity security = new DirectorySecurity();
            security.SetOwner(user);
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            Directory.CreateDirectory(path, security);
            Directory.SetAccessControl(path, security);
        }

        /// <summary>
        /// Writes the bytes to a new private temporary file beside the target and flushes them to
        /// disk, runs beforeReplace (which may throw to cancel), then replaces the target or, when
        /// there is none yet, moves the file into place. A replaced target keeps its own private
        /// owner and rules. Any failure, a locked target included, leaves the target as it was.
        /// </summary>
        public static void AtomicWrite(string path, byte[] contents, Action beforeReplace = null)
        {
            string temporary = path + ".switch-" + Guid.NewGuid().ToString("N");
            try
            {
                SecurityIdentifier user = WindowsIdentity.GetCurrent().User;
                FileSecurity security = new FileSecurity();
                security.SetOwner(user);
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl, AccessControlType.Allow));
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileSystemRights.Write | FileSystemRights.ReadPermissions,
                    FileShare.None, 4096, FileOptions.WriteThrough, security))
                {
                    stream.Write(contents, 0, contents.Length);
                    stream.Flush(true);
                }
                if (beforeReplace != null) beforeReplace();
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
    }
}
