/*
 * Decides whether a Desktop package may use automatic continuation by mapping the archive's byte
 * length to one expected SHA-256 digest. ValidateTarget passes that lookup and the
 * unsupported-version message to DesktopLocalWorkPolicy.ValidateArchive. CheckTarget tries full
 * validation first, then the local-work policy, and turns each UserError into a weaker support
 * level.
 */
using System;

namespace CodexAccountSwitcher {
    // Continuation requires an exact target: the archive length must select a
    // known release and its SHA-256 digest must match that release.
    internal static class DesktopContinuationCompatibility {
        /// <summary>
        /// Each length constant pairs with the digest below it; supporting another release needs
        /// both constants and a new branch in ExpectedDigest.
        /// </summary>
        internal const long LegacyArchiveLength = 640129388L;
        internal const string LegacyArchiveSha256 =
            "04862A659C6A90FC50514D8C0B8016709D97DECE58839726C57495ED72F1D9F0";
        internal const long UpdatedArchiveLength = 674296148L;
        internal const string UpdatedArchiveSha256 =
            "6FBEDF054A8D8CAFAF5C745B40AA59176512E106E0BD6308275AE123B60FD074";
        const long November3ArchiveLength = 761033804L;
        const string November3ArchiveSha256 =
            "EE88FDD77FB7346EFB5E91CE73C7C0EEE4EBA390FFBA3192635D5CDBE44E4097";
        const long November6ArchiveLength = 772825694L;
        const string November6ArchiveSha256 =
            "54B74A9131680FC9EEAD711ED5D9F718F6127C22222CA60D2E3B577A707E2485";
        internal const long CurrentArchiveLength = 783750654L;
        internal const string CurrentArchiveSha256 =
            "2551CBA1057A05CDC5CF5D75B146FAC4092BFF4CE77A10C43E3286C88D24C82D";
        internal const long November20ArchiveLength = 783725118L;
        internal const string November20ArchiveSha256 =
            "A538C8BFA0BF6A43B06C4C62AAD93616A78C4CAD306602CC05F528844A551598";
        internal const int OwnerVersion = 1;
        internal const int InterruptVersion = 4;
        internal const int StartVersion = 2;
        const string UnsupportedVersion = "目前 Codex 版本尚未通過自動續聊相容性驗證，已停止自動中止與續聊；請更新帳號切換器。";

        internal static void ValidateTarget(DesktopPackageTarget target) {
            DesktopLocalWorkPolicy.ValidateArchive(target, ExpectedDigest, UnsupportedVersion, false);
        }

        // Reports full continuation support, local-work-only support, or none.
        internal static DesktopContinuationSupport CheckTarget(DesktopPackageTarget target) {
            // The UserError is swallowed on purpose so that a failed full check still falls
            // through to the local-work check.
            try { ValidateTarget(target); return DesktopContinuationSupport.Supported; }
            catch (UserError) { }
            try { DesktopLocalWorkPolicy.ValidateTarget(target); return DesktopContinuationSupport.LocalWorkOnly; }
            catch (UserError) { return DesktopContinuationSupport.Unverified; }
        }

        /// <summary>
        /// Returns null for any unlisted length, and ValidateArchiveDigest treats that as
        /// unsupported.
        /// </summary>
        static string ExpectedDigest(long length) {
            if (length == LegacyArchiveLength) return LegacyArchiveSha256;
            if (length == UpdatedArchiveLength) return UpdatedArchiveSha256;
            if (length == November3ArchiveLength) return November3ArchiveSha256;
            if (length == November6ArchiveLength) return November6ArchiveSha256;
            if (length == CurrentArchiveLength) return CurrentArchiveSha256;
            if (length == November20ArchiveLength) return November20ArchiveSha256;
            return null;
        }

        /// <summary>
        /// BitConverter.ToString yields uppercase pairs such as AB-01 for bytes 0xAB and 0x01; with
        /// dashes removed this gives AB01, and the ordinal comparison therefore needs uppercase
        /// constants. An unknown length, a null digest and a digest not 32 bytes long all raise the
        /// same UserError.
        /// </summary>
        internal static void ValidateArchiveDigest(long length, byte[] digest) {
            string expected = ExpectedDigest(length);
            if (expected == null || digest == null || digest.Length != 32
                    || !string.Equals(BitConverter.ToString(digest).Replace("-", ""), expected, StringComparison.Ordinal))
                throw new UserError(UnsupportedVersion);
        }
    }
}
