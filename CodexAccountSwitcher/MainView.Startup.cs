/*
 * Wires the main window's startup and its buttons to the account vault, the desktop runtimes,
 * usage refresh and self-update. Init first builds its state inside Guard. It then runs an awaited
 * startup chain that rechecks desktopStartupLifetime and closing after each await, so a closing
 * window stops the chain. User actions go through RunManual. CheckUpdate refuses to start while
 * other work is running, and closes the window after a successful apply.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CodexAccountSwitcher {
  public sealed partial class MainView {
    async void Init(object sender, RoutedEventArgs e) {
      Guard(() => {
        desktop = Installation.DesktopExe();
        vault = new Vault(storage);
        // The recovery steps are keyed with a local secret that the main tool sets up once.
        string secret = Path.Combine(storage, "credentials.dpapi");
        if (!File.Exists(secret)) { byte[] key = new byte[32]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(key); RecoveryKey.SaveSecret(secret, key); }
        CreateAutomatic();
        runtimes.Desktop.InitializeControlPreference();
        Refresh();
      });
      await RefreshContinuationCompatibility();
      if (continuation != null) await continuation.RecoverPendingAsync();
      // A continuation still waiting for quota is cancelled when auto monitoring or desktop
      // continuation is off, so the pending wait does not outlive the settings that allow it.
      if (continuation != null && continuation.WaitingForQuotaSourceId != null &&
          (!vault.Data.AutoMonitorEnabled || !DesktopContinuationEnabled)) await continuation.CancelAsync();
      if (desktopStartupLifetime.IsCancellationRequested || closing) return;
      if (runtimes != null) await RefreshDesktopControlState();
      if (desktopStartupLifetime.IsCancellationRequested || closing) return;
      // After an update restart, the desktop auto-start is skipped. Otherwise the startup timer is
      // started before the attempt.
      if (!afterUpdate && runtimes != null) {
        desktopStartupTimer.Start();
        await TryStartDesktopAutomatically();
      }
      if (desktopStartupLifetime.IsCancellationRequested || closing) return;
      await RefreshUsage();
      if (desktopStartupLifetime.IsCancellationRequested || closing) return;
      if (vault != null && vault.Data.AutoMonitorEnabled) await SetMonitoring(true);
    }

    async Task RefreshAll() {
      Refresh();
      await RefreshUsage();
    }

    async void CheckUpdate() {
      Button button = Element<Button>("CheckUpdateButton");
      TextBlock status = Element<TextBlock>("UpdateStatus");
      // Without an embedded public key an update cannot be verified, so the check stops before the
      // button is disabled.
      if (RosterUpdate.PublicKey == null) { status.Text = "此建置未內嵌發行公鑰，無法更新"; return; }
      button.IsEnabled = false;
      try {
        status.Text = "正在檢查更新…";
        RosterUpdate update = await Task.Run(() => RosterUpdate.Check());
        // The window may have closed during the background check, and then its controls are left
        // alone.
        if (!Window.IsVisible || closing) return;
        if (update == null) { status.Text = "已是最新版"; return; }
        status.Text = "可下載 v" + update.Target;
        if (MessageBox.Show(Window, "目前版本 v" + RosterUpdate.Current + "，要下載並安裝 v" + update.Target +
              " 嗎？\n完成後會重新啟動 Roster，並保留舊版及帳戶資料。", "檢查更新", MessageBoxButton.YesNo,
              MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // This is checked after the dialog because an operation may have started while the user
        // was deciding.
        if (OperationsBusy || desktopAutoStartChecking || (automatic != null && automatic.IsRunning)) {
          status.Text = "請等目前操作完成後再檢查更新"; return;
        }
        await RunManual(async () => {
          status.Text = "正在下載、驗證及安裝…";
          try {
            // A download or install failure is shown here and leaves RestartForUpdate false, so
            // the window stays open.
            await Task.Run(() => update.Download());
            RestartForUpdate = true;
          } catch (Exception error) { status.Text = UpdateError(error); }
        }, true);
        if (RestartForUpdate) Window.Close();
      } catch (Exception error) { status.Text = UpdateError(error); }
      finally { button.IsEnabled = true; }
    }

    async void ManualSync() => await RunManual(() => runtimes.Sync(false), false);
    async void ManualSwitch(string raw) => await RunManual(() => SwitchFlow(raw, false), false);
    async void ForcedSwitch(string raw) => await RunManual(() => SwitchFlow(raw, true), false);

    async Task Save() {
      SaveCurrent();
      await RefreshUsage();
    }

    // Switches back to the login that was active before the last switch.
    async void RestoreFailure() =>
      await RunManual(() => SwitchFlow(vault.Data.PreviousAuth, true), false);

    async void DeleteSelected() =>
      await RunManual(async () => { Remove(); await RefreshUsage(); }, false);

    async void SaveFromDesktop() =>
      await RunManual(async () => {
        SaveCurrent();
        await RefreshUsage();
      }, false);

    async void SyncFromDesktop() =>
      await RunManual(() => runtimes.Sync(capture: true), false);
  }
}
