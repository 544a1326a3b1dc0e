/*
 * Names the states of a continuation ticket as string constants, so a state can be stored or
 * compared as plain text. Nothing here orders the states or checks a move from one to another.
 */
namespace CodexAccountSwitcher
{
    public static class ContinuationTicketState
    {
        public const string WaitingForQuota = "WaitingForQuota";
        public const string Captured = "Captured";
        public const string Stopped = "Stopped";
        public const string Quiesced = "Quiesced";
        public const string AccountApplied = "AccountApplied";
        public const string Restored = "Restored";
        public const string Sending = "Sending";
        public const string Continued = "Continued";
        public const string NeedsAttention = "NeedsAttention";
        public const string Cancelled = "Cancelled";
    }
}
