/*
 * Fills the quota page with one card per account followed by the proxy cards, and marks whichever
 * account auth.json shows as signed in. Each card first shows a placeholder, then is replaced as
 * its read finishes, with at most two account reads running at once. The quotaRequest field allows
 * only one refresh at a time. The routing handlers save on selection change, reload on request,
 * and add a Claude proxy agent before reloading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace CodexAccountSwitcher
{
    public sealed partial class MainView
    {
        /// <summary>
        /// Skips the read in demo mode, or when not forced and the cached usage is not reported
        /// Unknown (stale or unreadable) at the current time with a ten-second window. Otherwise it reads through a new
        /// UsageSession on the thread pool. A failure gives a card with no usage: a UserError shows
        /// its own message and anything else shows a generic note. Cancellation is rethrown.
        /// </summary>
        private async Task<QuotaCard> ReadRosterCard(AccountRow row, bool force, CancellationToken token)
        {
            var account = row.Account;
            var cached = row.Usage;
            if (demo || !force && cached != null && cached.GetAvailability(DateTimeOffset.UtcNow, TimeSpan.FromSeconds(10)) != UsageAvailability.Unknown)
                return QuotaCard.FromAccount(account, row.Status, cached, row.UsageNote);
            try
            {
                AccountUsage usage = await Task.Run(async () =>
                {
                    using (var session = new UsageSession())
                        return await session.ReadAsync(Installation.CliExe(), storage, account, token).ConfigureAwait(false);
                }, token);
                // Stops a cancelled refresh from returning a card after the read completes.
                token.ThrowIfCancellationRequested();
                return QuotaCard.FromAccount(account, row.Status, usage, "");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                return QuotaCard.FromAccount(account, row.Status, null, ex is UserError ? ex.Message : "無法讀取額度，請稍後重試。");
            }
        }

        private async Task RefreshQuotaCards(bool force)
        {
            // Returns without doing anything while another refresh is running or the quota page is
            // hidden.
            if (quotaRequest != null || Element<Grid>("QuotaPage").Visibility != Visibility.Visible) return;
            var request = new CancellationTokenSource();
            quotaRequest = request;
            var token = request.Token;
            var status = Element<TextBlock>("QuotaStatus");
            var button = Element<Button>("QuotaRefresh");
            button.IsEnabled = false;
            status.Text = "正在查詢各帳號剩餘額度…";
            try
            {
                await PollResetsSafe(token);
                token.ThrowIfCancellationRequested();
                var rows = List.Items.Cast<AccountRow>().ToList();
                Account observedActive = current;
                if (!demo)
                {
                    // A missing or unreadable auth file leaves observedActive null, so no card is
                    // marked as signed in.
                    try { var raw = Files.ReadAuth(System.IO.Path.Combine(home, "auth.json")); observedActive = raw == null ? null : Account.Parse(raw); }
                    catch { observedActive = null; }
                }
                // A row that is not pending and has the same Id but different Auth is replaced by
                // the file's account, which keeps the row's label. With no matching row the
                // account is inserted first: rows A, B with C in auth.json give C, A, B.
                if (!demo) { var existing = observedActive == null ? null : rows.FirstOrDefault((AccountRow r) => r.Account.Id == observedActive.Id && !r.Account.PendingLogin); if (existing != null && existing.Account.Auth != observedActive.Auth) { observedActive.Label = existing.Account.Label; rows[rows.IndexOf(existing)] = new AccountRow { Account = observedActive, Status = "目前登入" }; } else if (observedActive != null && existing == null) rows.Insert(0, new AccountRow { Account = observedActive, Status = "目前登入" }); }
                var items = rows.Select(r => QuotaCard.FromAccount(r.Account, r.Status, r.Usage, "查詢中…")).ToList();
                var read = demo ? Task.FromResult(ExampleBridgeCards()) : BridgeQuotaReader.ReadAsync(token);
                ShowQuotaCards(items);
                // Proxy cards are appended after the account cards, so the account indices that
                // the reads write to stay valid.
                var pending = new List<Task>(); pending.Add(AppendBridgeCards(read, items, token));
                // The semaphore is disposed only after every task that uses it has finished.
                using (var limit = new SemaphoreSlim(2))
                {
                    pending.AddRange(rows.Select(async (row, index) =>
                    {
                        await limit.WaitAsync(token);
                        // Each task writes only its own slot, because rows and items share the
                        // same order.
                        try { var next = await ReadRosterCard(row, force, token); token.ThrowIfCancellationRequested(); items[index] = next; ShowQuotaCards(items); }
                        finally { limit.Release(); }
                    }));
                    await Task.WhenAll(pending);
                }
                token.ThrowIfCancellationRequested();
                status.Text = (demo ? "示範資料" : "查詢完成 " + DateTime.Now.ToString("HH:mm:ss")) + "   ·   " + items.Count + " 個帳號與代理   ·   此頁每分鐘更新";
            }
            catch (OperationCanceledException) { }
            catch { if (!token.IsCancellationRequested) status.Text = "部分額度查詢失敗，請稍後重新整理。"; }
            finally { if (ReferenceEquals(quotaRequest, request)) { quotaRequest = null; button.IsEnabled = true; } request.Dispose(); }
        }

        private async Task AppendBridgeCards(Task<QuotaCard[]> read, List<QuotaCard> items, CancellationToken token)
        { var cards = await read; token.ThrowIfCancellationRequested(); items.AddRange(cards); ShowQuotaCards(items); }
        private async void OnRoutingChanged(object sender, SelectionChangedEventArgs e)
        { await SaveRouting(); }

        private async void OnLoadRouting(object sender, RoutedEventArgs e)
        { if (!routingBusy) await LoadRouting(true); }

        private async Task AddClaudeAsync()
        {
            if (demo || routingBusy) return;
            // Disabled during the call and re-enabled in finally, even when the add fails.
            addClaude.IsEnabled = false; 
            try
            {
                var id = await BridgeQuotaReader.RoutingAsync("add-agent claude claude", null, CancellationToken.None);
                // An empty ID means the agent was not added, so the button stays visible for
                // another try.
                if (string.IsNullOrEmpty(id)) { routingStatus.Text = "加入失敗，請檢查 agents.toml 的 claude ID"; return; }
                addClaude.Visibility = Visibility.Collapsed; 
                await LoadRouting(true);
            }
            finally { addClaude.IsEnabled = true; }
        }
    }
}
