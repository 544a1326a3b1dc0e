/*
 * Self-checks for the allowance parser, the eligibility rules, account selection, wake detection
 * and the account-card progress bars, each registered through a caller-supplied callback as a name
 * plus a body that throws on failure. Raw usage is built as nested string-keyed dictionaries
 * shaped like the service payload and handed to AccountUsage.Parse. Fresh then stamps each sample
 * with one fixed instant, so GetAvailability and SelectFirstEligible see repeatable ages. The wake
 * checks drive WakeActivity through two delegates that close over local counters, so moving those
 * variables between calls simulates elapsed time and user input. The card check builds the real
 * window, forces a layout pass and reads the bound bars before and after a usage update.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace CodexAccountSwitcher
{
    /// <summary>
    /// Every check is a lambda handed to Register's callback, so these checks run only when a
    /// runner supplies that callback; the helpers below stay private to this class.
    /// </summary>
    public static class UsageModelTests
    {
        /// <summary>
        /// A fixed instant, so freshness and reset comparisons never depend on the machine clock;
        /// Fresh copies it into FetchedAt and most checks evaluate at or near it.
        /// </summary>
        static readonly DateTimeOffset EvaluationTime = new DateTimeOffset(
            2030,
            1,
            1,
            0,
            0,
            0,
            TimeSpan.Zero);
        /// <summary>
        /// One-minute freshness period used by every eligibility check; a sample is judged at most
        /// this long after FetchedAt, with the boundary itself still counting as fresh.
        /// </summary>
        static readonly TimeSpan Freshness = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Throws a plain Exception instead of returning, so the first failing condition ends the
        /// current check and the remaining conditions in it never run.
        /// </summary>
        static void Check(bool condition)
        {
            if (!condition) { throw new Exception("Usage model assertion failed."); }
        }

        /// <summary>
        /// Values are typed as object so checks can supply wrong types (strings, booleans, NaN,
        /// nested collections) as well as numbers; a null argument is still stored under its key,
        /// which differs from a removed key.
        /// </summary>
        static Dictionary<string, object> Window(object duration, object used, object reset)
        {
            return new Dictionary<string, object>
            {
                { "windowDurationMins", duration },
                { "usedPercent", used },
                { "resetsAt", reset }
            };
        }

        /// <summary>
        /// Builds one limit snapshot with its two window slots; the callers below place it directly
        /// under "rateLimits" or as a value in the "rateLimitsByLimitId" map.
        /// </summary>
        static Dictionary<string, object> Limits(object primary, object secondary)
        {
            return new Dictionary<string, object>
            {
                { "primary", primary },
                { "secondary", secondary }
            };
        }

        /// <summary>
        /// Wraps a snapshot under "rateLimits", the only bucket Parse reads when no
        /// "rateLimitsByLimitId" map is present or that map is null.
        /// </summary>
        static Dictionary<string, object> Legacy(object primary, object secondary)
        {
            return new Dictionary<string, object>
            {
                { "rateLimits", Limits(primary, secondary) }
            };
        }

        /// <summary>
        /// Overwrites the wall-clock time Parse records with EvaluationTime, so a sample judged at
        /// EvaluationTime has an age of exactly zero.
        /// </summary>
        static AccountUsage Fresh(AccountUsage usage)
        {
            usage.FetchedAt = EvaluationTime;
            return usage;
        }

        /// <summary>
        /// A fresh weekly-only sample: 10080 minutes is seven days, and 25 percent used leaves 75
        /// percent remaining, so it is Available at EvaluationTime.
        /// </summary>
        static AccountUsage Available()
        {
            return Fresh(AccountUsage.Parse(Legacy(
                null,
                Window(10080, 25, null))));
        }

        /// <summary>
        /// Each call passes a descriptive name and a body; the body signals failure only by
        /// throwing from Check or from a cast or lookup.
        /// </summary>
        public static void Register(Action<string, Action> test)
        {
            test("A successful weekly-only or five-hour-only allowance is eligible without assuming a plan", () =>
            {
                AccountUsage weeklyOnly = Available();
                // No five-hour window is reported, yet the weekly one alone is enough: absence of
                // a window is not treated as malformed.
                Check(weeklyOnly.FiveHour == null
                      && weeklyOnly.Weekly.RemainingPercent == 75.0
                      && !weeklyOnly.HasMalformedData);
                Check(weeklyOnly.GetAvailability(EvaluationTime, Freshness)
                      == UsageAvailability.Available);

                AccountUsage fiveHourOnly = Fresh(AccountUsage.Parse(Legacy(
                    Window(300, 10, null),
                    null)));
                Check(fiveHourOnly.GetAvailability(EvaluationTime, Freshness)
                      == UsageAvailability.Available);

                // The weekly window is filled in, then the "primary" key is deleted outright, to
                // show that a missing key behaves like an explicit null slot.
                Dictionary<string, object> omittedPrimary = Limits(
                    null,
                    Window(10080, 25, null));
                omittedPrimary.Remove("primary");
                AccountUsage omitted = Fresh(AccountUsage.Parse(new Dictionary<string, object>
                {
                    { "rateLimits", omittedPrimary }
                }));
                Check(!omitted.HasMalformedData
                      && omitted.GetAvailability(EvaluationTime, Freshness)
                      == UsageAvailability.Available);
            });

            // HasFiveHourWindow has three states: true for a 300-minute window, false when the
            // slot is empty or holds a valid other duration, and null when the duration can't be
            // read.
            test("Five hour window presence distinguishes absent and unknown durations", () =>
            {
                Check(AccountUsage.Parse(Legacy(
                    null,
                    Window(10080, 20, null))).HasFiveHourWindow == false);
                Check(AccountUsage.Parse(Legacy(
                    Window(300, 20, null),
                    Window(10080, 20, null))).HasFiveHourWindow == true);
                Check(AccountUsage.Parse(Legacy(
                    Window(1440, 20, null),
                    Window(10080, 20, null))).HasFiveHourWindow == false);

                // A bare string in place of a window, a duration sent as the string "300", and a
                // zero duration all leave the answer unknown rather than false.
                foreach (object invalidDuration in new object[]
                {
                    "invalid",
                    Window("300", 20, null),
                    Window(0, 20, null)
                })
                {
                    Check(AccountUsage.Parse(Legacy(
                        invalidDuration,
                        Window(10080, 20, null))).HasFiveHourWindow == null);
                }
            });

            // An exhausted window is one with 100 percent used, which leaves 0 percent remaining.
            test("Any valid exhausted window blocks eligibility even when the other window is unavailable", () =>
            {
                // The last case pairs an exhausted five-hour window with an unreadable weekly
                // percentage; the exhausted window alone is enough to return Exhausted.
                Dictionary<string, object>[] blockingUsage =
                {
                    Legacy(Window(300, 100, null), Window(10080, 10, null)),
                    Legacy(Window(300, 10, null), Window(10080, 100, null)),
                    Legacy(null, Window(10080, 100, null)),
                    Legacy(Window(300, 100, null), Window(10080, "invalid", null))
                };

                foreach (Dictionary<string, object> raw in blockingUsage)
                {
                    AccountUsage usage = Fresh(AccountUsage.Parse(raw));
                    Check(usage.GetAvailability(EvaluationTime, Freshness)
                          == UsageAvailability.Exhausted);
                }
            });

            // A missing window gives Unknown without setting HasMalformedData, while a supplied
            // but unreadable window sets it; both still keep the account from being chosen.
            test("Omitted windows differ from malformed supplied data when selecting an account", () =>
            {
                Check(!Available().HasMalformedData);

                // Covers a string, a bare number, an empty array and an empty dictionary where a
                // window should be, plus a window whose duration is a string or is 60 minutes.
                object[] malformedDurations =
                {
                    "invalid-window",
                    1,
                    new object[0],
                    new Dictionary<string, object>(),
                    Window("300", 10, null),
                    Window(60, 10, null)
                };
                foreach (object invalidDuration in malformedDurations)
                {
                    AccountUsage malformed = Fresh(AccountUsage.Parse(Legacy(
                        invalidDuration,
                        Window(10080, 10, null))));
                    // The weekly window is still parsed beside the bad slot: 10 percent used gives
                    // 90 remaining, yet the result is Unknown.
                    Check(malformed.HasMalformedData
                          && malformed.Weekly.RemainingPercent == 90.0);
                    Check(malformed.GetAvailability(EvaluationTime, Freshness)
                          == UsageAvailability.Unknown);
                }

                AccountUsage omitted = Fresh(AccountUsage.Parse(Legacy(null, null)));
                Check(!omitted.HasMalformedData
                      && omitted.GetAvailability(EvaluationTime, Freshness)
                      == UsageAvailability.Unknown);
            });

            // Out-of-range or wrongly typed percentages mark the data malformed, so the account
            // can't be chosen even where a clamped remaining value is still shown.
            test("Invalid percentages retain their display contract but cannot establish eligibility", () =>
            {
                foreach (object invalidPercent in new object[]
                {
                    null,
                    "10",
                    true,
                    double.NaN,
                    double.PositiveInfinity,
                    -1,
                    101
                })
                {
                    AccountUsage usage = Fresh(AccountUsage.Parse(Legacy(
                        Window(300, invalidPercent, null),
                        Window(10080, 20, null))));
                    Check(usage.HasMalformedData
                          && usage.GetAvailability(EvaluationTime, Freshness)
                          == UsageAvailability.Unknown);
                }

                // The boxed int 101 is clamped so RemainingPercent reads 0, but the original value
                // was out of range, so availability stays Unknown rather than Exhausted.
                AccountUsage clampedOvershoot = Fresh(AccountUsage.Parse(Legacy(
                    Window(300, 101, null),
                    null)));
                Check(clampedOvershoot.FiveHour.RemainingPercent == 0.0
                      && clampedOvershoot.GetAvailability(EvaluationTime, Freshness)
                      == UsageAvailability.Unknown);
            });

            // A reset value that can't be read leaves ResetsAt null and keeps the percentage, and
            // two windows with the same duration make it ambiguous which is which.
            test("Malformed resets and duplicate durations cannot make an account eligible", () =>
            {
                AccountUsage invalidReset = Fresh(AccountUsage.Parse(Legacy(
                    null,
                    Window(10080, 25, "invalid-reset"))));
                Check(invalidReset.Weekly.RemainingPercent == 75.0
                      && invalidReset.Weekly.ResetsAt == null);
                Check(invalidReset.HasMalformedData
                      && invalidReset.GetAvailability(EvaluationTime, Freshness)
                      == UsageAvailability.Unknown);

                // Both slots report 10080 minutes, so neither can be taken as the five-hour window
                // and the sample is flagged malformed.
                AccountUsage duplicate = Fresh(AccountUsage.Parse(Legacy(
                    Window(10080, 25, null),
                    Window(10080, 50, null))));
                Check(duplicate.HasMalformedData
                      && duplicate.GetAvailability(EvaluationTime, Freshness)
                      == UsageAvailability.Unknown);
            });

            // Freshness is inclusive: an age of exactly one minute is fresh and one tick more is
            // stale. A sample dated after the evaluation time, a zero or negative period, and an
            // unset FetchedAt all give Unknown.
            test("Eligibility expires and rejects future samples or a disabled freshness period", () =>
            {
                AccountUsage usage = Available();
                Check(usage.GetAvailability(EvaluationTime + Freshness, Freshness)
                      == UsageAvailability.Available);
                Check(usage.GetAvailability(
                          EvaluationTime + Freshness + TimeSpan.FromTicks(1),
                          Freshness)
                      == UsageAvailability.Unknown);
                Check(usage.GetAvailability(EvaluationTime.AddTicks(-1), Freshness)
                      == UsageAvailability.Unknown);
                Check(usage.GetAvailability(EvaluationTime, TimeSpan.Zero)
                      == UsageAvailability.Unknown);
                Check(usage.GetAvailability(EvaluationTime, TimeSpan.FromSeconds(-1))
                      == UsageAvailability.Unknown);

                // default(DateTimeOffset) is the minimum value, far older than any freshness
                // period allows, so this must also give Unknown.
                usage.FetchedAt = default(DateTimeOffset);
                Check(usage.GetAvailability(EvaluationTime, Freshness)
                      == UsageAvailability.Unknown);
            });

            // Once a window's reset time has been reached, its stored percentage no longer
            // describes the current allowance, so the result is Unknown until a new sample
            // arrives.
            test("Reached reset times require a new sample instead of assuming available or exhausted", () =>
            {
                AccountUsage usage = Available();
                // Setting the reset one second after the sample: before that moment the 75 percent
                // remaining still counts, and at that exact moment it no longer does.
                usage.Weekly.ResetsAt = EvaluationTime.AddSeconds(1);
                Check(usage.GetAvailability(EvaluationTime, Freshness)
                      == UsageAvailability.Available);
                Check(usage.GetAvailability(EvaluationTime.AddSeconds(1), Freshness)
                      == UsageAvailability.Unknown);

                // Even a window showing 0 percent remaining is not reported Exhausted once its
                // reset time has passed.
                usage.Weekly.RemainingPercent = 0.0;
                Check(usage.GetAvailability(EvaluationTime.AddSeconds(1), Freshness)
                      == UsageAvailability.Unknown);

                // Removing the reset time does not help here: two minutes after FetchedAt the
                // sample is older than the one-minute period.
                usage.Weekly.ResetsAt = null;
                Check(usage.GetAvailability(EvaluationTime.AddMinutes(2), Freshness)
                      == UsageAvailability.Unknown);
            });

            // Selection takes the first eligible account in list order and does not compare plans
            // or remaining allowance; the first account has only 1 percent left and still wins.
            test("Candidate selection preserves caller order and does not rank by plan or percentage", () =>
            {
                Account firstAdded = new Account { Id = "first", Plan = "plus" };
                Account highlyUsed = new Account { Id = "second", Plan = "pro" };
                List<Account> accounts = new List<Account> { firstAdded, highlyUsed };
                AccountUsage lowUsage = Fresh(AccountUsage.Parse(Legacy(
                    null,
                    Window(10080, 99, null))));
                // Counts calls to usageFor to show that selection stops at the first eligible
                // account rather than looking up every account.
                int lookups = 0;
                Func<Account, AccountUsage> usageFor = delegate(Account account)
                {
                    ++lookups;
                    if (account.Id != "first") { return Available(); }
                    return lowUsage;
                };

                // The null argument means no current account is excluded.
                Check(AccountUsage.SelectFirstEligible(accounts, usageFor, null,
                        EvaluationTime, Freshness) == firstAdded);
                Check(lookups == 1);
                // The caller's list must come back unchanged, so selection does not sort or
                // reorder it.
                Check(accounts[0] == firstAdded && accounts[1] == highlyUsed);

                // After reversing, the account with the higher remaining allowance comes first and
                // is picked, confirming that order alone decides.
                accounts.Reverse();
                Check(AccountUsage.SelectFirstEligible(accounts, usageFor, null,
                        EvaluationTime, Freshness) == highlyUsed);
            });

            // The third argument is the current account's Id; only an account with that Id is
            // skipped, and if no other account is eligible the result is null.
            test("Candidate selection only excludes the current account when an identifier is supplied", () =>
            {
                Account current = new Account { Id = "current" };
                Account next = new Account { Id = "next" };
                Account[] accounts = { current, next };
                // Every account gets a new fresh, available sample, so only the exclusion rule can
                // change which account is returned.
                Func<Account, AccountUsage> alwaysAvailable = delegate { return Available(); };

                Check(AccountUsage.SelectFirstEligible(accounts, alwaysAvailable, null,
                        EvaluationTime, Freshness) == current);
                Check(AccountUsage.SelectFirstEligible(accounts, alwaysAvailable,
                        "current", EvaluationTime, Freshness) == next);
                Check(AccountUsage.SelectFirstEligible(new[] { current }, alwaysAvailable,
                        "current", EvaluationTime, Freshness) == null);
            });

            // Each account's Id selects a prepared sample. Only "ready" is eligible, and it is
            // placed last so every earlier rejection is exercised before the match.
            test("Candidate selection skips failed missing malformed stale and exhausted samples", () =>
            {
                Dictionary<string, AccountUsage> states =
                    new Dictionary<string, AccountUsage>();
                // A null sample stands for a usage fetch that returned nothing; selection must
                // skip it without failing.
                states["failed"] = null;
                states["missing"] = Fresh(AccountUsage.Parse(Legacy(null, null)));
                states["malformed"] = Fresh(AccountUsage.Parse(Legacy(
                    "invalid",
                    Window(10080, 10, null))));
                states["stale"] = Available();
                // Two minutes old against a one-minute freshness period, so this otherwise
                // available sample is stale.
                states["stale"].FetchedAt = EvaluationTime.AddMinutes(-2);
                states["exhausted"] = Fresh(AccountUsage.Parse(Legacy(
                    null,
                    Window(10080, 100, null))));
                states["ready"] = Available();
                List<Account> accounts = new List<Account>();
                string[] ids =
                {
                    "failed", "missing", "malformed", "stale", "exhausted", "ready"
                };
                foreach (string id in ids)
                {
                    accounts.Add(new Account { Id = id });
                }

                Check(AccountUsage.SelectFirstEligible(accounts,
                        delegate(Account account) { return states[account.Id]; }, null,
                        EvaluationTime, Freshness) == accounts[5]);
                // With "ready" removed, none of the remaining five qualifies, so selection returns
                // null instead of falling back to the least bad account.
                accounts.RemoveAt(5);
                Check(AccountUsage.SelectFirstEligible(accounts,
                        delegate(Account account) { return states[account.Id]; }, null,
                        EvaluationTime, Freshness) == null);
            });

            // Builds the real main window, forces a layout pass so the list creates its item
            // containers, then finds the two bars by their Value binding path.
            test("Usage cards create their actual WPF progress bindings and update after a refresh", () =>
            {
                MainView view = new MainView(true, false);
                try
                {
                    // Measure, Arrange and UpdateLayout on the root content run layout without the
                    // window being shown, which is what makes ContainerFromIndex return a
                    // container.
                    FrameworkElement root = (FrameworkElement)view.Window.Content;
                    Size measureSize = new Size(view.Window.Width, view.Window.Height);
                    root.Measure(measureSize);
                    root.Arrange(new Rect(new Point(0, 0), measureSize));
                    root.UpdateLayout();

                    ListBox accountList = (ListBox)view.Window.FindName("AccountList");
                    ListBoxItem firstContainer =
                        accountList.ItemContainerGenerator.ContainerFromIndex(0)
                        as ListBoxItem;
                    Check(firstContainer != null);
                    List<ProgressBar> bars = new List<ProgressBar>();
                    FindProgressBars(firstContainer, bars);
                    // Exactly two bars per card, one for each allowance window; extra or missing
                    // bars fail here before the binding lookup.
                    Check(bars.Count == 2);

                    ProgressBar fiveHourBar = UsageBar(bars, "FiveHourValue");
                    ProgressBar weeklyBar = UsageBar(bars, "WeeklyValue");
                    // These starting values come from the first row's initial usage data.
                    Check(fiveHourBar.Value == 80.0 && weeklyBar.Value == 60.0);
                    Check(fiveHourBar.Visibility == Visibility.Visible
                          && weeklyBar.Visibility == Visibility.Visible);

                    // The row itself is the list item, so SetUsage on it should flow to the bars
                    // already found, with no new lookup of the containers.
                    AccountRow row = (AccountRow)accountList.Items[0];
                    row.SetUsage(new AccountUsage
                    {
                        FiveHour = new UsageWindow { RemainingPercent = 12.5 },
                        Weekly = new UsageWindow { RemainingPercent = 0 },
                        FetchedAt = DateTimeOffset.UtcNow
                    });
                    // An empty delegate invoked at DataBind priority waits until queued work of
                    // that priority or higher ahead of it has run, so pending binding updates
                    // reach the bars before their values are read.
                    view.Window.Dispatcher.Invoke(
                        DispatcherPriority.DataBind,
                        (Action)delegate { });
                    root.UpdateLayout();
                    // A remaining allowance of 0 must still show a visible, empty bar rather than
                    // hiding it.
                    Check(fiveHourBar.Value == 12.5 && weeklyBar.Value == 0.0);
                    Check(fiveHourBar.Visibility == Visibility.Visible
                          && weeklyBar.Visibility == Visibility.Visible);
                }
                finally
                {
                    // Closing in finally releases the window even when a Check above throws.
                    view.Window.Close();
                }
            });

            // When the map holds a "codex" entry, its windows are used and both the legacy
            // snapshot and the other model's entry are ignored: 40 and 75 percent used give 60 and
            // 25 remaining.
            test("Usage selects the Codex bucket instead of other model or legacy buckets", () =>
            {
                Dictionary<string, object> raw = Legacy(
                    Window(300, 99, null),
                    Window(10080, 99, null));
                raw["rateLimitsByLimitId"] = new Dictionary<string, object>
                {
                    {
                        "codex_other_model",
                        Limits(Window(300, 1, null), Window(10080, 2, null))
                    },
                    {
                        "codex",
                        Limits(Window(300, 40, null), Window(10080, 75, null))
                    }
                };

                AccountUsage usage = AccountUsage.Parse(raw);
                Check(usage.FiveHour.RemainingPercent == 60.0
                      && usage.Weekly.RemainingPercent == 25.0);
            });

            // A map present without a "codex" entry, or an empty map, leaves both windows null
            // even though the legacy snapshot holds valid data.
            test("Usage does not substitute a model bucket when the Codex bucket is absent", () =>
            {
                Dictionary<string, object> raw = Legacy(
                    Window(300, 20, null),
                    Window(10080, 20, null));
                raw["rateLimitsByLimitId"] = new Dictionary<string, object>
                {
                    {
                        "codex_other_model",
                        Limits(Window(300, 1, null), Window(10080, 2, null))
                    }
                };

                AccountUsage unavailable = AccountUsage.Parse(raw);
                Check(unavailable.FiveHour == null && unavailable.Weekly == null);

                raw["rateLimitsByLimitId"] = new Dictionary<string, object>();
                unavailable = AccountUsage.Parse(raw);
                Check(unavailable.FiveHour == null && unavailable.Weekly == null);
            });

            // Boxed decimal and long percentages are read like ints: 12.5 used gives 87.5
            // remaining and 70 used gives 30.
            test("Usage handles legacy snapshots and null newer buckets", () =>
            {
                Dictionary<string, object> raw = Legacy(
                    Window(300, (decimal)12.5, null),
                    Window(10080, (long)70, null));
                AccountUsage usage = AccountUsage.Parse(raw);
                Check(usage.FiveHour.RemainingPercent == 87.5
                      && usage.Weekly.RemainingPercent == 30.0);

                // A null map counts as absent, so the legacy snapshot is still used; only a
                // non-null map without a "codex" entry blocks it.
                raw["rateLimitsByLimitId"] = null;
                usage = AccountUsage.Parse(raw);
                Check(usage.FiveHour.RemainingPercent == 87.5
                      && usage.Weekly.RemainingPercent == 30.0);
            });

            // Windows are assigned by duration, not slot: the weekly window in "primary" still
            // fills Weekly. Durations of 60 and 1440 minutes match neither window.
            test("Usage identifies windows by duration even when their order is reversed", () =>
            {
                AccountUsage usage = AccountUsage.Parse(Legacy(
                    Window(10080, 20, null),
                    Window(300, 80, null)));
                Check(usage.FiveHour.RemainingPercent == 20.0);
                Check(usage.Weekly.RemainingPercent == 80.0);

                usage = AccountUsage.Parse(Legacy(
                    Window(60, 20, null),
                    Window(1440, 80, null)));
                Check(usage.FiveHour == null && usage.Weekly == null);
            });

            // The legacy snapshot's limitId must be null, empty or exactly "codex"; a different
            // case, whitespace, or a non-string value rejects the whole snapshot.
            test("Usage accepts only an unspecified or Codex legacy limit identity", () =>
            {
                Dictionary<string, object> raw = Legacy(
                    Window(300, 40, null),
                    Window(10080, 75, null));
                Dictionary<string, object> snapshot =
                    (Dictionary<string, object>)raw["rateLimits"];
                foreach (object limitId in new[] { null, "", "codex" })
                {
                    // One snapshot object is changed in place between parses, since Parse reads
                    // whatever the dictionary holds at call time.
                    snapshot["limitId"] = limitId;
                    AccountUsage accepted = AccountUsage.Parse(raw);
                    Check(accepted.FiveHour.RemainingPercent == 60.0);
                    Check(accepted.Weekly.RemainingPercent == 25.0);
                }

                foreach (object limitId in new object[]
                {
                    "codex_other_model", "CODEX", " ", 1, false
                })
                {
                    snapshot["limitId"] = limitId;
                    AccountUsage rejected = AccountUsage.Parse(raw);
                    Check(rejected.FiveHour == null && rejected.Weekly == null);
                }
            });

            // Under the "codex" key an explicit limitId must also be "codex"; a conflicting
            // identity drops the entry, and the legacy windows are not used instead.
            test("Usage rejects a Codex map entry with a conflicting limit identity", () =>
            {
                Dictionary<string, object> snapshot = Limits(
                    Window(300, 40, null),
                    Window(10080, 75, null));
                // The legacy windows report 0 used, so a fallback to them would show 100 percent
                // remaining and could not be mistaken for the map entry's 60 and 25.
                Dictionary<string, object> raw = Legacy(
                    Window(300, 0, null),
                    Window(10080, 0, null));
                raw["rateLimitsByLimitId"] = new Dictionary<string, object>
                {
                    { "codex", snapshot }
                };

                snapshot["limitId"] = "codex_other_model";
                AccountUsage mismatch = AccountUsage.Parse(raw);
                Check(mismatch.FiveHour == null && mismatch.Weekly == null);

                snapshot["limitId"] = "codex";
                AccountUsage matching = AccountUsage.Parse(raw);
                Check(matching.FiveHour.RemainingPercent == 60.0
                      && matching.Weekly.RemainingPercent == 25.0);
            });

            // A null payload, an empty payload, and a snapshot whose only window is a string all
            // give an object with both windows null rather than a failure.
            test("Usage leaves missing or malformed windows unavailable", () =>
            {
                AccountUsage none = AccountUsage.Parse(null);
                Check(none.FiveHour == null && none.Weekly == null);

                none = AccountUsage.Parse(new Dictionary<string, object>());
                Check(none.FiveHour == null && none.Weekly == null);

                none = AccountUsage.Parse(Legacy(null, "invalid-window"));
                Check(none.FiveHour == null && none.Weekly == null);

                Dictionary<string, object> single = Legacy(Window(300, 10, null), null);
                AccountUsage usage = AccountUsage.Parse(single);
                Check(usage.FiveHour.RemainingPercent == 90.0);
                Check(usage.Weekly == null);
            });

            // A window with a null or missing usedPercent is kept with RemainingPercent null,
            // never treated as 100 percent remaining, and its reset time is still read.
            test("Usage does not convert missing usage to a full allowance", () =>
            {
                Dictionary<string, object> raw = Window(300, null, 0);
                AccountUsage usage = AccountUsage.Parse(Legacy(raw, null));
                Check(usage.FiveHour != null && usage.FiveHour.RemainingPercent == null);

                raw.Remove("usedPercent");
                usage = AccountUsage.Parse(Legacy(raw, null));
                Check(usage.FiveHour.RemainingPercent == null && usage.FiveHour.ResetsAt != null);
            });

            // Remaining is 100 minus used, clamped to 0 through 100: -20 used gives 100 remaining
            // and 120 used gives 0.
            test("Usage clamps the remaining allowance between zero and one hundred", () =>
            {
                Dictionary<string, object> high = Legacy(
                    Window(300, -20, null),
                    Window(10080, 120, null));
                AccountUsage usage = AccountUsage.Parse(high);
                Check(usage.FiveHour.RemainingPercent == 100.0);
                Check(usage.Weekly.RemainingPercent == 0.0);

                Dictionary<string, object> low = Legacy(
                    Window(300, 100, null),
                    Window(10080, 0, null));
                usage = AccountUsage.Parse(low);
                Check(usage.FiveHour.RemainingPercent == 0.0);
                Check(usage.Weekly.RemainingPercent == 100.0);
            });

            // resetsAt counts Unix seconds with zero offset, and zero maps to the epoch itself; a
            // boxed long and a boxed int are both accepted.
            test("Usage reset times are UTC Unix seconds and include a fetch timestamp", () =>
            {
                DateTimeOffset start = DateTimeOffset.UtcNow;
                AccountUsage usage = AccountUsage.Parse(Legacy(
                    Window(300, 0, (long)1704067200),
                    Window(10080, 0, 0)));
                DateTimeOffset end = DateTimeOffset.UtcNow;

                Check(usage.FiveHour.ResetsAt == new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero));
                Check(usage.Weekly.ResetsAt == new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero));
                // FetchedAt falling between the two clock reads shows that Parse records the
                // current UTC time.
                Check(usage.FetchedAt >= start && usage.FetchedAt <= end);
                Check(usage.FetchedAt.Offset == TimeSpan.Zero);
            });

            // Only finite numbers count as percentages; strings, booleans, NaN, infinities, arrays
            // and dictionaries all leave RemainingPercent null.
            test("Usage rejects nonnumeric percentages and nonfinite values", () =>
            {
                object[] invalidPercentages =
                {
                    null, "20", true, false, double.NaN, double.PositiveInfinity,
                    double.NegativeInfinity, new object[0], new Dictionary<string, object>()
                };
                foreach (object invalid in invalidPercentages)
                {
                    AccountUsage usage = AccountUsage.Parse(Legacy(Window(300, invalid, null), null));
                    Check(usage.FiveHour.RemainingPercent == null);
                }
            });

            // Strings, booleans, non-finite or fractional values and values outside the
            // representable date range drop only ResetsAt, while the 75 percent remaining is kept.
            test("Usage rejects invalid reset timestamps without hiding valid usage", () =>
            {
                object[] invalidResets =
                {
                    null, "1704067200", true, double.NaN, double.PositiveInfinity,
                    0.5, 2.534023008E+11, -6.2135596801E+10, long.MaxValue
                };
                foreach (object invalid in invalidResets)
                {
                    AccountUsage usage = AccountUsage.Parse(Legacy(Window(300, 25, invalid), null));
                    Check(usage.FiveHour.RemainingPercent == 75.0 && usage.FiveHour.ResetsAt == null);
                }

                // Removing the resetsAt key entirely must behave like the null value above.
                Dictionary<string, object> omittedReset = Window(300, 25, null);
                omittedReset.Remove("resetsAt");
                Check(AccountUsage.Parse(Legacy(omittedReset, null)).FiveHour.ResetsAt == null);
            });

            // Counters are in milliseconds, so 3600000 is one hour and 600000 is ten minutes. A
            // break counts only after four idle hours, and it fires on the first new input, not
            // while idle continues.
            test("Wake detection requires actual input after a four hour break", () =>
            {
                ulong now = 100000;
                // The input counter is 32 bits while the clock is 64, so each input stamp is the
                // clock truncated to 32 bits.
                uint input = (uint)now;
                WakeActivity wake = new WakeActivity(delegate { return now; }, delegate { return input; });

                now += 600000;
                input = (uint)now;
                Check(!wake.Poll());

                // The clock moves on four hours with no new input; polling during the gap must not
                // report a return.
                now += 4 * 3600000UL;
                Check(!wake.Poll() && !wake.Poll());

                input = (uint)now;
                // New input after the long gap fires once; the immediate second Poll shows the
                // event is consumed.
                Check(wake.Poll() && !wake.Poll());
            });

            // Marking away twice must not double-count. After a four-hour lock, the return is
            // reported only through ReturnFromAway, never also through Poll, and only once.
            test("Wake detection combines lock and idle without duplicate events", () =>
            {
                ulong now = 200000;
                uint input = (uint)now;
                WakeActivity wake = new WakeActivity(delegate { return now; }, delegate { return input; });

                wake.MarkAway();
                now += 1000;
                wake.MarkAway();
                now += 4 * 3600000UL;
                input = (uint)now;

                Check(!wake.Poll());
                Check(wake.ReturnFromAway());
                Check(!wake.Poll() && !wake.ReturnFromAway());

                // Only ten minutes pass since the return, which is too short a break to fire
                // again.
                now += 600000;
                input = (uint)now;
                Check(!wake.Poll());
            });

            // After Resume, Poll waits for fresh input before firing. When the session was also
            // marked away, the event moves to ReturnFromAway instead.
            test("Suspend resume waits for new input and respects locking", () =>
            {
                ulong now = 100000;
                uint input = (uint)now;
                WakeActivity wake = new WakeActivity(delegate { return now; }, delegate { return input; });

                wake.MarkSuspended();
                now += 4 * 3600000UL;
                wake.Resume();
                Check(!wake.Poll() && !wake.Poll());

                now += 1000;
                input = (uint)now;
                Check(wake.Poll() && !wake.Poll());

                wake.MarkAway();
                wake.MarkSuspended();
                now += 4 * 3600000UL;
                wake.Resume();
                now += 1000;
                input = (uint)now;
                Check(!wake.Poll() && wake.ReturnFromAway() && !wake.Poll());
            });

            test("Wake detection handles tick wrap and ignores startup idle", () =>
            {
                // The clock starts just below the 32-bit limit so adding 2000 crosses the wrap
                // point. The last input is five hours earlier (18000000 ms) but existed before
                // construction, so it must not fire.
                ulong now = uint.MaxValue - 1000;
                // unchecked lets the subtraction result be truncated to 32 bits without an
                // overflow check.
                uint input = unchecked((uint)(now - 18000000UL));
                WakeActivity wake = new WakeActivity(delegate { return now; }, delegate { return input; });

                Check(!wake.Poll());
                now += 2000;
                input = (uint)now;
                Check(!wake.Poll());

                // Four hours after the pre-wrap input, with the clock now past the 32-bit limit,
                // new input must still be recognised as a return.
                now += 4 * 3600000UL;
                input = (uint)now;
                Check(wake.Poll());

                // Input only 100 ms after the last event is not a new break, so it must not fire.
                now += 100;
                input = (uint)now;
                Check(!wake.Poll());
            });

            // A null, string, boolean, non-finite, fractional or zero duration discards the window
            // entirely, and a map that is not a dictionary discards both windows.
            test("Usage rejects malformed durations and malformed bucket maps", () =>
            {
                foreach (object invalid in new object[]
                {
                    null, "300", true, double.NaN, double.PositiveInfinity, 300.5, 0
                })
                {
                    AccountUsage usage = AccountUsage.Parse(Legacy(Window(invalid, 25, 0), null));
                    Check(usage.FiveHour == null && usage.Weekly == null);
                }

                Dictionary<string, object> raw = Legacy(Window(300, 25, 0), null);
                raw["rateLimitsByLimitId"] = "invalid-map";
                AccountUsage malformed = AccountUsage.Parse(raw);
                Check(malformed.FiveHour == null && malformed.Weekly == null);
            });
        }

        /// <summary>
        /// Depth-first walk of the visual tree that keeps descending below each match, so bars
        /// nested inside other bars are collected too; bars are added in traversal order.
        /// </summary>
        static void FindProgressBars(DependencyObject parent, List<ProgressBar> bars)
        {
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(parent); ++index)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, index);
                ProgressBar progressBar = child as ProgressBar;
                if (progressBar != null) { bars.Add(progressBar); }
                FindProgressBars(child, bars);
            }
        }

        /// <summary>
        /// Picks a bar by the path of its Value binding instead of by position. GetBinding gives
        /// null for bars with no Binding on Value, and those are skipped.
        /// </summary>
        static ProgressBar UsageBar(List<ProgressBar> bars, string property)
        {
            foreach (ProgressBar bar in bars)
            {
                Binding binding = BindingOperations.GetBinding(bar, RangeBase.ValueProperty);
                if (binding != null && binding.Path != null
                    && binding.Path.Path == property)
                {
                    return bar;
                }
            }
            // Reached only when no bar binds Value to the requested path, which fails the card
            // check with the path name.
            throw new Exception("The usage card is missing its " + property + " progress bar.");
        }
    }
}
