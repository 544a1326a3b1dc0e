/*
 * Whether a desktop session member's work state is known or unknown.
 */
namespace CodexAccountSwitcher {
    internal enum DesktopWorkStateKind { Known, Unknown }
}
