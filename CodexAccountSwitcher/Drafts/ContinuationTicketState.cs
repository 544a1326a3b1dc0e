/*
 * String constants naming every state a conversation continuation ticket can hold, from waiting
 * for quota through capture, stop, quiesce, account change, restore and sending to continued, with
 * NeedsAttention and Cancelled as the other outcomes.
 */
using System.Security.Cryptography;

namespace CodexAccountSwitcher {
    public static class ContinuationTicketState {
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
