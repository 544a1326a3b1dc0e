/*
 * Runs the window's long operations: adding a sign-in through a login session, switching the
 * active account, and refreshing daily usage budgets from a helper. Add and switch share the busy
 * flag and one cancellation source, so only one runs at a time and cancelling reaches whichever is
 * active. A switch runs in a fixed order: stop managed processes, prepare the backup, commit,
 * restore runtimes, then launch the desktop app. Budget refreshes are serialized by budgetBusy,
 * and a request that arrives mid-refresh is kept in budgetWakeCommand for DrainBudgetWake, which
 * runs after each refresh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace CodexAccountSwitcher {
public sealed partial class MainView {
  async Task AddFlow() {
    bool ok = false; LoginSession session = null; string auth; if (busy || vault == null) return;
    // The ten-minute token caps the whole browser login; on expiry it surfaces as
    // OperationCanceledException and nothing is saved.
    busy = true; cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(10)); loginUrl = null; Element<Button>("BrowserButton").Visibility = Visibility.Collapsed; UpdateButtons(); Status("正在開啟官方登入… 請在瀏覽器選擇要新增的帳號。");
    try {
      using (session = new LoginSession()) {
      // The URL callback goes through the dispatcher before it touches controls, storing the URL
      // and revealing the browser button.
      auth = await session.Login(Installation.CliExe(), storage, u => Window.Dispatcher.BeginInvoke(new Action(() => { loginUrl = u; Element<Button>("BrowserButton").Visibility = Visibility.Visible; Status("正在等待官方登入回呼。請在瀏覽器完成要新增的帳號登入。");})), cancellation.Token);
      // The token is checked again after login returns, so a late cancel does not still save the
      // account, which is stored with PendingLogin set and then selected.
      cancellation.Token.ThrowIfCancellationRequested(); var a = vault.Upsert(auth, null); a.PendingLogin = true; vault.Save(); Refresh(); ok = true; List.SelectedItem = List.Items.Cast<AccountRow>().FirstOrDefault(r => r.Account.Id == a.Id); Status("已儲存「" + a.DisplayName + "」。選取後按「切換並開啟 Codex」。");
      }
    } catch (OperationCanceledException) { Status("登入已取消或逾時。目前 Codex 帳號不變。"); }
    catch (Exception ex) { ShowError(ex, "AddAccount"); }
    finally { busy = false; loginUrl = null; cancellation.Dispose(); cancellation = null; UpdateButtons(); }
    // Runs after finally has cleared busy.
    if (ok) await RefreshUsage();
  }
  async Task SwitchFlow(string raw, bool restoring) {
    if (busy || vault == null) return;
    // ready means the commit was applied, handoff means runtimes were restored, and manual means
    // processes may have been stopped and need restoring if the switch fails.
    busy = true; cancellation = new CancellationTokenSource(); Element<Button>("BrowserButton").Visibility = Visibility.Collapsed; UpdateButtons(); bool ready = false, handoff = false, manual = false, restoreDesktop = false;
    try {
      var account = Account.Parse(raw);
      if (IsBudgetSecondaryPaused(account.Id)) throw new UserError("副帳號今日已暫停。可在「額度總覽」按「今天允許使用副帳號」再切換。");
      // currentId stays null when ReadAuth returns null.
      var activeAuth = Files.ReadAuth(Path.Combine(home, "auth.json")); var currentId = activeAuth == null ? null : Account.Parse(activeAuth).Id; Installation.CheckConfig(home, account);
      if (desktop == null || !File.Exists(desktop)) desktop = Installation.DesktopExe();
      manual = true; Status("正在檢查工作狀態。確認閒置後，會自動關閉受管 Codex 後端並套用選取帳號。");
      // The App is asked to quit only while one runs; records whether it was asked and did, so the
      // abort path knows whether to bring it back.
      var desktopRequest = ProcessInspector.Inspect().Any(p => p.Kind == "Desktop") ? await RequestUnmanagedDesktopQuit(cancellation.Token, true) : null;
      restoreDesktop = desktopRequest != null && desktopRequest.Success;
      await runtimes.WaitForManualExitAsync(u => Window.Dispatcher.BeginInvoke(new Action(() => Status(u))), cancellation.Token, TryRecoverStartupBackend);
      CancellationToken token = cancellation.Token; Status("正在備份本機對話與記憶，可按取消。");
      // Reports are dropped after a cancel or once the commit starts, so they cannot overwrite
      // later status text.
      var progress = new Progress<int>(p => { if (!token.IsCancellationRequested && busy && !finishingSwitch) Status("正在備份本機對話與記憶… " + p + "%，可按取消。"); });
      var switchService = new SwitchService(vault, home, runtimes.CredentialProcessesRunning);
      // Only the cancellable preparation runs here; nothing is applied until the returned commit
      // action is invoked.
      Action commit = await switchService.PrepareAsync(raw, restoring, currentId, token, progress);
      // Past this check, Cancel is disabled and finishingSwitch is set, so the commit cannot be
      // interrupted halfway.
      token.ThrowIfCancellationRequested(); finishingSwitch = true; Element<Button>("CancelButton").IsEnabled = false; Status("正在套用帳號並恢復 Codex…"); commit(); ready = true; Refresh();
      await runtimes.RestoreAsync(); handoff = true;
      await runtimes.LaunchDesktopAsync(desktop);
      Status("帳號已套用並送出啟動／恢復要求，請在 Codex 確認帳號。");
    }
    catch (OperationCanceledException) { manualFailed = true; Status("已取消切換，目前登入資料未變更。"); }
    catch (Exception ex) { manualFailed = true; if (ready) Status("帳號已套用，但程式恢復未完成。請手動開啟 Codex／重新載入 VS Code，並確認帳號。"); else ShowError(ex, "Switch"); }
    // If processes were stopped but runtimes never restored, tries to bring them back.
    if (manual && !handoff) { try { await runtimes.RestoreAfterAbortedSwitchAsync(desktop, restoreDesktop); } catch { manualFailed = true; Status("程式恢復未完成，請檢查桌面整合或手動重新載入 VS Code。"); } }
    finishingSwitch = false; busy = false; cancellation.Dispose(); cancellation = null; UpdateButtons();
  }
  async void AllowBudgetClick(object s, RoutedEventArgs e) { await AllowBudget(); }
  async void ResetClockTick(object s, EventArgs e) {
    SetResetSnapshot(resetSnapshot); ShowQuotaCards(quotaCards);
    // A manual reset time that has passed triggers an immediate refresh instead of waiting for the
    // budget timer.
    if (budgetAccounts.Any(a => a.ResetSource == "manual" && ResetInstant(a.EffectiveReset) <= DateTimeOffset.UtcNow)) await RefreshBudget("budget-status");
  }
  async Task BudgetTickAsync() { await RefreshBudget(budgetWakeActivity.Poll() ? "budget-wake-rest" : "budget-status"); }
  async void BudgetResumed(object s, EventArgs e) { if (demo) return; budgetTimer.Start(); await RefreshBudget("budget-wake"); }
  async Task BudgetReturned() { await RefreshBudget(budgetWakeActivity.ReturnFromAway() ? "budget-wake-rest" : "budget-wake"); }
  async Task RefreshBudget(string command = "budget-status") {
    if (demo || budgetLifetime.IsCancellationRequested) return;
    // While busy, plain status requests are dropped; budget-wake-rest always replaces the pending
    // command, and budget-wake only fills an empty slot.
    if (budgetBusy) { if (command != "budget-status" && (command == "budget-wake-rest" || budgetWakeCommand == null)) budgetWakeCommand = command; return; }
    // If the weekly edit revision changes during the await, the response is discarded as stale.
    budgetBusy = true; int revision = weeklyEditRevision;
    try {
      string response = await BridgeQuotaReader.RoutingAsync(command, null, budgetLifetime.Token);
      if (budgetLifetime.IsCancellationRequested || revision != weeklyEditRevision) return;
      BudgetResponse budget = string.IsNullOrEmpty(response) ? null : Json.Decode<BudgetResponse>(response);
      // A missing response, an error, or no day or accounts counts as a failed refresh.
      if (budget == null || !string.IsNullOrEmpty(budget.Error) || string.IsNullOrEmpty(budget.Day) || budget.Accounts == null) { BudgetRefreshFailed(); return; }
      budgetActiveDay = budget.Day;
      budgetAccounts = budget.Accounts.Where(IsBudgetAccountListed).ToArray(); PresentBudget();
    } catch (OperationCanceledException) { }
    catch (Exception) { if (!budgetLifetime.IsCancellationRequested) BudgetRefreshFailed(); }
    finally { budgetBusy = false; DrainBudgetWake(); }
  }
}
}
