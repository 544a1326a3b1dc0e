/*
 * Enums for an account's usage availability and for each stage of automatic account switching.
 */
namespace CodexAccountSwitcher {
    public enum UsageAvailability { Unknown, Available, Exhausted }
    public enum AutoSwitchState { Disabled, Monitoring, CheckingCurrent, CheckingCandidate, WaitingForQuota, WaitingForExit, BackingUp, Rechecking, Switching, Stopping, Faulted }
}
