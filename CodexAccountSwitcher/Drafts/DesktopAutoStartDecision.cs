/*
 * Enumerates the four possible results of an automatic desktop start decision.
 */
namespace CodexAccountSwitcher
{
    internal enum DesktopAutoStartDecision
    {
        Disabled,
        Connected,
        WaitingForExit,
        Launch
    }
}
