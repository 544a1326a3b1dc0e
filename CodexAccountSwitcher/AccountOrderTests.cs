/*
 * Registers self-tests for the vault's manual account order, run through the test runner passed to
 * Register. Every test runs inside WithVault, which builds a fresh temporary vault holding three
 * accounts in the order first, second, third, with second marked as a pending login. It also
 * stores recovery credentials for first and a fake active auth.json, and deletes the whole
 * temporary directory afterwards. Order checks the vault's current sequence by turning names into
 * account IDs with Id, which parses the same auth text that Auth builds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CodexAccountSwitcher
{
    public static class AccountOrderTests
    {
        /// <summary>
        /// A false condition ends the current test by throwing a plain exception that carries the
        /// message.
        /// </summary>
        private static void Check(bool condition, string message)
        {
            if (!condition) throw new Exception(message);
        }

        /// <summary>
        /// The name fixes the identity fields, and refresh changes only the token argument. The
        /// tests expect an account's ID to stay the same across token values, because Id always
        /// parses the "original" variant.
        /// </summary>
        private static string Auth(string name, string refresh)
        {
            return SelfTests.Auth("order-" + name,
                "order-workspace-" + name,
                name + "@example.com",
                "plus",
                "fake-order-" + refresh);
        }

        private static string Id(string name)
        {
            return Account.Parse(Auth(name, "original")).Id;
        }

        /// <summary>
        /// Maps the names to IDs and compares the whole sequence. For example, Order(vault,
        /// "second", "first", "third") passes only when the vault holds exactly those three
        /// accounts in that order.
        /// </summary>
        private static void Order(Vault vault, params string[] names)
        {
            List<string> expected = new List<string>();
            foreach (string name in names)
                expected.Add(Id(name));
            List<string> actual = (from account in vault.Data.Accounts select account.Id).ToList();
            Check(actual.SequenceEqual(expected), "Account order changed unexpectedly.");
        }

        private static void WithVault(Action<Vault, string> action)
        {
            string tempParent = Path.GetFullPath(Path.GetTempPath());
            // The GUID "N" format gives 32 hex digits, so every run gets its own directory and
            // leftover directories from earlier runs cannot clash with it.
            string root = Path.Combine(tempParent, "CodexAccountSwitcher-order-" + Guid.NewGuid().ToString("N"));
            try
            {
                Vault vault = new Vault(Path.Combine(root, "vault"));
                vault.Upsert(Auth("first", "original"), "First");
                // PendingLogin is set on the account that Upsert returns before Save, so the saved
                // fixture already holds a pending login that the tests can watch.
                vault.Upsert(Auth("second", "original"), "Second").PendingLogin = true;
                vault.Upsert(Auth("third", "original"), "Third");
                // Recovery credentials belong to first, so tests can check that moves keep them
                // and that removing first clears them.
                vault.Data.PreviousAuth = Auth("first", "original");
                vault.Save();
                string home = Path.Combine(root, "fake-codex-home");
                Directory.CreateDirectory(home);
                // The active file holds a different token ("active") from the one stored in the
                // vault, so any rewrite of it by the vault would show up.
                File.WriteAllText(Path.Combine(home, "auth.json"), Auth("first", "active"));
                action(vault, root);
            }
            finally
            {
                // GetTempPath usually ends with a separator, but GetDirectoryName returns a path
                // without one, so both sides are trimmed to compare equal.
                string expectedParent = tempParent.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // The recursive delete runs only when root is a direct child of the temp
                // directory, compared case-insensitively.
                if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(root)), expectedParent,
                    StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("The test cleanup path escaped its temporary directory.");
                // The directory may never have been created if building the fixture failed early.
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
        }

        public static void Register(Action<string, Action> test)
        {
            test("Manual order moves accounts up and down without changing credentials or profile data", delegate()
            {
                WithVault(delegate(Vault vault, string root)
                {
                    // Snapshots each account as JSON keyed by ID, so each account can be compared
                    // field by field after the moves, whatever its new position.
                    Dictionary<string, string> profiles = vault.Data.Accounts.ToDictionary(
                        account => account.Id,
                        account => Json.Encode(account));
                    string previous = vault.Data.PreviousAuth;
                    string auth = Path.Combine(root, "fake-codex-home", "auth.json");
                    string activeBefore = File.ReadAllText(auth);

                    // Trace: from first, second, third, moving second up by -1 swaps it with
                    // first. +1 swaps it back, and another +1 takes it past third to the end.
                    Check(vault.Move(Id("second"), -1), "Moving up did not succeed.");
                    Order(vault, "second", "first", "third");
                    Check(vault.Move(Id("second"), 1), "Moving down did not succeed.");
                    Order(vault, "first", "second", "third");
                    Check(vault.Move(Id("second"), 1), "Moving to the last position did not succeed.");
                    Order(vault, "first", "third", "second");

                    Check(vault.Data.Accounts.All(account => profiles[account.Id] == Json.Encode(account)),
                        "A move changed profile data.");
                    Check(vault.Data.PreviousAuth == previous, "A move changed the recovery credentials.");
                    Check(File.ReadAllText(auth) == activeBefore, "A move changed the active credentials.");
                });
            });

            test("Manual order boundaries and unknown accounts are no-ops; invalid offsets are rejected without saving", delegate()
            {
                WithVault(delegate(Vault vault, string root)
                {
                    string path = Path.Combine(root, "vault", "accounts.dpapi");
                    byte[] before = File.ReadAllBytes(path);
                    // Holding the file with FileShare.None makes any save attempt fail with an
                    // IOException, so a no-op that tried to write would fail loudly here.
                    using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        Check(!vault.Move(Id("first"), -1), "The first account moved past the boundary.");
                        Check(!vault.Move(Id("third"), 1), "The last account moved past the boundary.");
                        Check(!vault.Move("unknown-test-account", 1), "An unknown account moved.");
                        Check(!vault.Move(null, -1), "A missing account ID moved.");
                        // Only -1 and 1 are valid offsets. Zero, ±2 and both int extremes must
                        // each throw ArgumentOutOfRangeException.
                        foreach (int offset in new[] { 0, -2, 2, int.MinValue, int.MaxValue })
                        {
                            bool rejected = false;
                            try { vault.Move(Id("second"), offset); }
                            catch (ArgumentOutOfRangeException) { rejected = true; }
                            Check(rejected, "An invalid offset was accepted.");
                        }
                    }
                    Order(vault, "first", "second", "third");
                    // Comparing the bytes confirms that neither the no-ops nor the rejected
                    // offsets rewrote the vault.
                    Check(File.ReadAllBytes(path).SequenceEqual(before), "A no-op rewrote the vault.");
                });
            });


            test("Manual account order persists when reopening an existing version-one vault", delegate()
            {
                WithVault(delegate(Vault vault, string root)
                {
                    string directory = Path.Combine(root, "vault");
                    // A new Vault on the same directory reads only what the fixture saved to disk.
                    Vault reopened = new Vault(directory);
                    Order(reopened, "first", "second", "third");
                    // Two moves up carry third from index 2 to index 0. No Save call follows.
                    Check(reopened.Move(Id("third"), -1) && reopened.Move(Id("third"), -1),
                        "Reordering a reopened vault failed.");

                    // A second fresh load proves that Move saved its own change.
                    Vault reloaded = new Vault(directory);
                    Order(reloaded, "third", "first", "second");
                    Check(reloaded.Data.Version == 1, "Reordering changed the vault format version.");
                    // After the reorder, second is last and must still carry the pending login
                    // saved by the fixture.
                    Check(reloaded.Data.Accounts.Last().PendingLogin, "Reordering lost a pending login.");
                });
            });

            test("New accounts are appended after the manually ordered accounts", delegate()
            {
                WithVault(delegate(Vault vault, string root)
                {
                    // These moves save themselves. The explicit Save below is there for the
                    // Upsert.
                    vault.Move(Id("third"), -1);
                    vault.Move(Id("third"), -1);
                    vault.Upsert(Auth("fourth", "original"), "Fourth").PendingLogin = true;
                    vault.Save();

                    Vault reloaded = new Vault(Path.Combine(root, "vault"));
                    Order(reloaded, "third", "first", "second", "fourth");
                    Check(reloaded.Data.Accounts.Last().PendingLogin,
                        "Appending lost the new account's pending login.");
                });
            });

            test("Renaming, refreshing, and signing in again preserve manual order and intended pending-login state", delegate()
            {
                WithVault(delegate(Vault vault, string root)
                {
                    vault.Move(Id("third"), -1);
                    vault.Move(Id("third"), -1);
                    Account second = vault.Data.Accounts.Single(account => account.Id == Id("second"));
                    bool pendingBefore = second.PendingLogin;
                    // Upserting the same auth with a new label acts as a rename. The pending flag
                    // is put back explicitly, so only the order and the label are being tested.
                    vault.Upsert(second.Auth, "Renamed").PendingLogin = pendingBefore;
                    vault.Save();
                    Order(vault, "third", "first", "second");

                    string refreshed = Auth("first", "refreshed");
                    // A null label is passed for a token refresh of first.
                    vault.Upsert(refreshed, null);
                    vault.Save();
                    Order(vault, "third", "first", "second");

                    string signedInAgain = Auth("third", "signed-in-again");
                    // A fresh sign-in for third replaces its token and marks it pending.
                    vault.Upsert(signedInAgain, null).PendingLogin = true;
                    vault.Save();

                    Vault reloaded = new Vault(Path.Combine(root, "vault"));
                    Order(reloaded, "third", "first", "second");
                    // After the earlier moves, indexes 0, 1 and 2 hold third, first and second.
                    Check(reloaded.Data.Accounts[0].Auth == signedInAgain && reloaded.Data.Accounts[0].PendingLogin,
                        "Signing in again lost the pending session.");
                    Check(reloaded.Data.Accounts[1].Auth == refreshed && !reloaded.Data.Accounts[1].PendingLogin,
                        "Refreshing changed the session state.");
                    Check(reloaded.Data.Accounts[2].Label == "Renamed" && reloaded.Data.Accounts[2].PendingLogin,
                        "Renaming lost its label or pending state.");
                });
            });

            test("Removing an account preserves the relative manual order of the remaining accounts", delegate()
            {
                WithVault(delegate(Vault vault, string root)
                {
                    vault.Move(Id("third"), -1);
                    vault.Move(Id("third"), -1);
                    // Remove is not followed by Save, yet the reload below must see the removal.
                    vault.Remove(Id("first"));
                    Order(vault, "third", "second");

                    Vault reloaded = new Vault(Path.Combine(root, "vault"));
                    Order(reloaded, "third", "second");
                    // The recovery credentials belonged to first, so they are expected to be gone
                    // once first is removed.
                    Check(reloaded.Data.PreviousAuth == null, "Removing an account retained its recovery credentials.");
                    // Index 1 is now second, which was pending in the fixture.
                    Check(reloaded.Data.Accounts[1].PendingLogin, "Removing another account changed pending-login state.");
                });
            });

            test("Failed order persistence restores memory and disk order without changing active credentials", delegate()
            {
                WithVault(delegate(Vault vault, string root)
                {
                    // This move saves while the file is unlocked, leaving first, third, second
                    // both in memory and on disk.
                    vault.Move(Id("third"), -1);
                    string directory = Path.Combine(root, "vault");
                    string path = Path.Combine(directory, "accounts.dpapi");
                    string auth = Path.Combine(root, "fake-codex-home", "auth.json");
                    byte[] oldVault = File.ReadAllBytes(path);
                    string oldMemory = Json.Encode(vault.Data);
                    string oldAuth = File.ReadAllText(auth);

                    bool failed = false;
                    using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        // Moving first down would give third, first, second, but the lock makes
                        // its save throw an IOException.
                        try { vault.Move(Id("first"), 1); }
                        catch (IOException) { failed = true; }
                    }
                    Check(failed, "Reordering a locked vault unexpectedly succeeded.");
                    // Equal JSON shows that the failed Move undid its in-memory swap rather than
                    // leaving memory ahead of disk.
                    Check(Json.Encode(vault.Data) == oldMemory, "Failed persistence did not restore the in-memory vault.");
                    Check(File.ReadAllBytes(path).SequenceEqual(oldVault), "Failed persistence changed the vault file.");
                    // A fresh load reads the disk order, which must still be the order from before
                    // the failed move.
                    Order(new Vault(directory), "first", "third", "second");
                    Check(File.ReadAllText(auth) == oldAuth, "Failed persistence changed the active credentials.");
                    // No file matching the vault's temporary-name pattern may remain after the
                    // failed write.
                    Check(Directory.GetFiles(directory, "*.switch-*").Length == 0,
                        "Failed persistence left a temporary vault file.");
                });
            });
        }
    }
}
