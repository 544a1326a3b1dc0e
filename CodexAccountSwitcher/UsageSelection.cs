/*
 * Turns a rate-limit response into per-account usage windows and decides from them whether an
 * account can be switched to. Parse picks the limits map and reads its primary and secondary slots
 * into FiveHour or Weekly by their window length. Anything unexpected is recorded in
 * HasMalformedData instead of throwing. GetAvailability then weighs freshness, reset times and
 * remaining percentages, and SelectFirstEligible walks the accounts in the caller's order and
 * returns the first one that is Available.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CodexAccountSwitcher {
    public sealed class UsageWindow {
        public double? RemainingPercent { get; set; }
        public DateTimeOffset? ResetsAt { get; set; }
        /// <summary>
        /// Set when usedPercent is missing or outside 0 to 100. RemainingPercent then holds a
        /// clamped value that ValidPercentage rejects.
        /// </summary>
        internal bool InvalidPercentage { get; set; }
    }

    public sealed class AccountUsage {
        public UsageWindow FiveHour { get; set; }
        public UsageWindow Weekly { get; set; }
        public DateTimeOffset FetchedAt { get; set; }
        public bool HasMalformedData { get; private set; }
        private bool HasUnknownWindowDuration { get; set; }
        /// <summary>
        /// True when a five-hour window was read, null when some slot's duration could not be
        /// determined so the answer is unknown, and false otherwise.
        /// </summary>
        public bool? HasFiveHourWindow { get {
            return FiveHour != null ? true :
                (HasUnknownWindowDuration ? (bool?)null : false);
        } }

        /// <summary>
        /// Checks run in a fixed order. Stale, future-dated or past-reset data gives Unknown first.
        /// Next, any valid window at 0 percent gives Exhausted even if other data is malformed, and
        /// then malformed data gives Unknown. For example, with FetchedAt 10:00 and a maxAge of
        /// five minutes, a call at 10:06 returns Unknown.
        /// </summary>
        public UsageAvailability GetAvailability(DateTimeOffset now, TimeSpan maxAge) {
            if (maxAge <= TimeSpan.Zero || FetchedAt == default(DateTimeOffset) ||
                now < FetchedAt || now - FetchedAt > maxAge ||
                ResetReached(FiveHour, now) || ResetReached(Weekly, now)) {
                return UsageAvailability.Unknown;
            }
            if ((ValidPercentage(FiveHour) && FiveHour.RemainingPercent.Value == 0d) ||
                (ValidPercentage(Weekly) && Weekly.RemainingPercent.Value == 0d)) {
                return UsageAvailability.Exhausted;
            }
            if (HasMalformedData || (FiveHour != null && !ValidPercentage(FiveHour)) ||
                (Weekly != null && !ValidPercentage(Weekly))) {
                return UsageAvailability.Unknown;
            }
            // Available needs at least one window, so an empty response stays Unknown.
            return FiveHour != null || Weekly != null ?
                UsageAvailability.Available : UsageAvailability.Unknown;
        }

        /// <summary>
        /// Skips null entries and the current account by ordinal id match, and calls
        /// usageForAccount only for the others. Returns null when no account is Available.
        /// </summary>
        public static Account SelectFirstEligible(
            IEnumerable<Account> orderedAccounts,
            Func<Account, AccountUsage> usageForAccount,
            string currentAccountId,
            DateTimeOffset now,
            TimeSpan maxAge) {
            if (orderedAccounts == null) {
                throw new ArgumentNullException("orderedAccounts");
            }
            if (usageForAccount == null) {
                throw new ArgumentNullException("usageForAccount");
            }
            foreach (Account account in orderedAccounts) {
                if (account == null || (currentAccountId != null &&
                    string.Equals(account.Id, currentAccountId, StringComparison.Ordinal))) {
                    continue;
                }
                AccountUsage usage = usageForAccount(account);
                if (usage != null && usage.GetAvailability(now, maxAge) == UsageAvailability.Available) {
                    return account;
                }
            }
            return null;
        }

        private static bool ValidPercentage(UsageWindow window) {
            if (window == null || window.InvalidPercentage || !window.RemainingPercent.HasValue) {
                return false;
            }
            double value = window.RemainingPercent.Value;
            // The clamp in ReadWindow already limits the range, but this check also covers values
            // set directly through the public setter.
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0d && value <= 100d;
        }

        private static bool ResetReached(UsageWindow window, DateTimeOffset now) {
            return window != null && window.ResetsAt.HasValue && window.ResetsAt.Value <= now;
        }

        /// <summary>
        /// FetchedAt is stamped with the parse time. The codex entry of rateLimitsByLimitId is used
        /// when that key holds a value; otherwise rateLimits is read.
        /// </summary>
        public static AccountUsage Parse(Dictionary<string, object> result) {
            var usage = new AccountUsage { FetchedAt = DateTimeOffset.UtcNow };
            Dictionary<string, object> limits = null;
            object limitsById;
            if (result != null && result.TryGetValue("rateLimitsByLimitId", out limitsById) && limitsById != null) {
                var mapById = limitsById as Dictionary<string, object>;
                // A non-map value leaves limits null, so the method returns early with only the
                // malformed flag set.
                if (mapById == null) {
                    usage.HasMalformedData = true;
                } else {
                    limits = usage.ReadMap(mapById, "codex");
                }
            } else {
                limits = usage.ReadMap(result, "rateLimits");
            }
            if (!IsCodexLimit(limits)) {
                if (limits != null) {
                    usage.HasMalformedData = true;
                }
                return usage;
            }
            usage.ReadWindowSlot(limits, "primary");
            usage.ReadWindowSlot(limits, "secondary");
            return usage;
        }

        private static bool IsCodexLimit(Dictionary<string, object> limits) {
            if (limits == null) {
                return false;
            }
            object value;
            // A missing, null or empty limitId is accepted, as is the exact string codex. Any
            // other value makes Parse mark the data malformed.
            return !limits.TryGetValue("limitId", out value) || value == null ||
                (value is string && ((string)value == "" || (string)value == "codex"));
        }

        private void ReadWindowSlot(Dictionary<string, object> limits, string key) {
            object value;
            if (!limits.TryGetValue(key, out value) || value == null) {
                return;
            }
            var map = value as Dictionary<string, object>;
            // A slot that is not a map has no readable duration, so HasFiveHourWindow becomes
            // null.
            if (map == null) {
                HasMalformedData = true;
                HasUnknownWindowDuration = true;
                return;
            }
            ReadWindow(map);
        }

        private void ReadWindow(Dictionary<string, object> source) {
            if (source == null) {
                return;
            }
            double duration;
            // Duration decides which window a slot fills: 300 minutes goes to FiveHour and 10080
            // to Weekly. Any other positive length is dropped as malformed without making the
            // duration unknown.
            if (!Number(source, "windowDurationMins", out duration) || duration <= 0d) {
                HasMalformedData = true;
                HasUnknownWindowDuration = true;
                return;
            }
            if (duration != 300d && duration != 10080d) {
                HasMalformedData = true;
                return;
            }
            double used;
            var window = new UsageWindow();
            if (Number(source, "usedPercent", out used)) {
                // Remaining is 100 minus used, clamped. Used 30 gives 70, while used 120 gives 0
                // with InvalidPercentage set, so GetAvailability cannot count that window as
                // Exhausted.
                window.RemainingPercent = Math.Max(0d, Math.Min(100d, 100d - used));
                window.InvalidPercentage = used < 0d || used > 100d;
            } else {
                window.InvalidPercentage = true;
            }
            if (window.InvalidPercentage) {
                HasMalformedData = true;
            }
            object resetValue;
            if (source.TryGetValue("resetsAt", out resetValue) && resetValue != null) {
                double seconds;
                // resetsAt must be a whole number of Unix seconds inside fixed bounds. Fractional
                // or out-of-bounds values mark the data malformed and leave ResetsAt null.
                if (Number(source, "resetsAt", out seconds) && seconds == Math.Truncate(seconds) &&
                    seconds >= -62135596800d && seconds <= 253402300799d) {
                    window.ResetsAt = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero)
                        .AddSeconds(seconds);
                } else {
                    HasMalformedData = true;
                }
            }
            // If two slots report the same duration, the first one read is kept and the second
            // only sets the malformed flag.
            if (duration == 300d) {
                if (FiveHour == null) {
                    FiveHour = window;
                } else {
                    HasMalformedData = true;
                }
            } else if (Weekly == null) {
                Weekly = window;
            } else {
                HasMalformedData = true;
            }
        }

        private Dictionary<string, object> ReadMap(Dictionary<string, object> source, string key) {
            object value;
            if (source == null || !source.TryGetValue(key, out value) || value == null) {
                return null;
            }
            var map = value as Dictionary<string, object>;
            if (map == null) {
                HasMalformedData = true;
            }
            return map;
        }

        private static bool Number(Dictionary<string, object> source, string key, out double number) {
            number = 0d;
            object value;
            if (source == null || !source.TryGetValue(key, out value) || value == null) {
                return false;
            }
            // Only boxed numeric types are accepted, so a number held as a string is treated as
            // absent.
            if (!(value is byte) && !(value is sbyte) && !(value is short) && !(value is ushort) &&
                !(value is int) && !(value is uint) && !(value is long) && !(value is ulong) &&
                !(value is float) && !(value is double) && !(value is decimal)) {
                return false;
            }
            number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            return !double.IsNaN(number) && !double.IsInfinity(number);
        }
    }
}
