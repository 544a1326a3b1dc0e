/*
 * Drives the main window's account list and its side actions. It reads the active auth cache,
 * reconciles it with the encrypted vault, rebuilds the rows, and enables buttons from busy state,
 * demo mode, selection and monitoring. Actions such as refreshing usage, saving, renaming,
 * removing and reordering change the vault, save it, then call Refresh or RebuildRows, which end
 * in UpdateButtons and UpdateRecommendation so controls follow the data. Budget handling hooks
 * timers, session-lock and power events, posts their work to the dispatcher and unhooks it all on
 * close. Demo mode fills the list with sample rows, and Render saves the window as a PNG.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Web.Script.Serialization;

namespace CodexAccountSwitcher
{
    public sealed partial class MainView {
        /// <summary>
        /// Builds the experimental editor integration dialog. Its height is the smaller of 290 and
        /// the work area minus 40, so on a short screen the scroll viewer takes over instead of the
        /// window overflowing.
        /// </summary>
        Window CreateVSCodeIntegrationDialog(){
            string package=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"codex-account-switcher-vscode.vsix");
            Window dialog=CreateThemedDialog("VS Code 實驗整合",610);dialog.Height=Math.Min(290,SystemParameters.WorkArea.Height-40);
            StackPanel panel=new StackPanel{Margin=new Thickness(25)};
            panel.Children.Add(new TextBlock{Text="VS Code 整合（實驗功能）",FontWeight=FontWeights.SemiBold,FontSize=16});
            panel.Children.Add(new TextBlock{Text="安裝下方 VSIX，再於 VS Code 命令選單啟用。首次需正常重新載入對應視窗；整合會在確認閒置後暫停後端，透過視窗重載恢復。",TextWrapping=TextWrapping.Wrap,LineHeight=22,Margin=new Thickness(0,8,0,0)});
            Button open=new Button{Content="開啟整合安裝檔位置",Margin=new Thickness(0,18,0,0),Padding=new Thickness(12,8,12,8)};
            // Explorer opens with the package file selected. If the file is missing, the status
            // line says so and nothing is thrown.
            open.Click+=delegate{ if(File.Exists(package)) Process.Start(new ProcessStartInfo("explorer.exe","/select,\""+package+"\"" ){UseShellExecute=true}); else Status("找不到整合安裝檔，請重新執行建置。"); };
            panel.Children.Add(open);AddRecoveryButton(dialog,panel);
            dialog.Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};return dialog;
        }
        /// <summary>
        /// The recovery button is disabled in demo mode and when runtimes is null, because recovery
        /// needs the runtimes lease owner.
        /// </summary>
        void AddRecoveryButton(Window dialog,StackPanel panel){Button recover=new Button{Content="恢復已暫停的桌面／VS Code",Margin=new Thickness(0,18,0,0),Padding=new Thickness(12,8,12,8),IsEnabled=!demo&&runtimes!=null};
            // The dialog closes before the await. A failure is recorded under the operation name
            // RecoverIntegrations rather than the lambda's caller name, and UpdateButtons runs
            // whether or not recovery succeeded.
            recover.Click+=async delegate{dialog.Close();try{await TerminateRetiringBackend();Status("桌面背景已結束，若主畫面停用請重新開啟工具。");}catch(Exception x){ShowError(x,"RecoverIntegrations");}UpdateButtons();};panel.Children.Add(recover);}
        /// <summary>
        /// A missing or unparsable credential file becomes a UserError, which ShowError displays
        /// verbatim without writing a diagnostic.
        /// </summary>
        async Task TerminateRetiringBackend(){byte[] key;try{key=Credentials.Read();}catch(FileNotFoundException){throw new UserError("尚未設定登入安全性，請先開啟主工具。");}catch(FormatException){throw new UserError("安全性設定已損壞，請先開啟主工具。");}
            // The lease owner is 0 when runtimes is null. Cancelled and Busy both leave the
            // backend running and return early; AlreadyGone and every other result reach the final
            // status message.
            RuntimeTerminationResult result=await VSCodeIntegration.TerminateRetiringHostAsync(storage, runtimes!=null?runtimes.leaseOwner:0, RecoveryKey.Load(key), RecoveryKey.SaveSecret);if(result==RuntimeTerminationResult.Cancelled){Status("正在等待 VS Code 關閉後續接後端；為避免中斷，暫未結束。");return;}if(result==RuntimeTerminationResult.Busy){Status("VS Code 後端仍忙碌或狀態不明，為避免中斷已保留續接。");return;}Status(result==RuntimeTerminationResult.AlreadyGone?"沒有找到已暫停的 VS Code 後端。":"已結束 VS Code 續接後端；下次啟動 VS Code 會重新建立。");}
        /// <summary>
        /// Returns the text it shows, so a caller can reuse it, e.g. in a message box.
        /// </summary>
        string Status(string text) {
            Element<TextBlock>("StatusText").Text = text;
            return text;
        }
        /// <summary>
        /// Runs a synchronous action and turns any exception into a status message. Because
        /// CallerMemberName resolves inside this method, the diagnostic operation is recorded as
        /// Guard. Buttons are refreshed on both the success and failure paths.
        /// </summary>
        void Guard(Action action) {
            try {
                action();
            } catch (Exception ex) {
                ShowError(ex);
            }
            UpdateButtons();
        }
        /// <summary>
        /// Marks a manual operation as failed, then builds the status text. A UserError shows its
        /// own message. Any other exception is projected into a diagnostic and saved, except in
        /// demo mode. The saved-file path is appended only when TrySave reports success.
        /// </summary>
        void ShowError(Exception ex,[CallerMemberName]string operation=null) {
            if(manualOperation)manualFailed=true;
            string message; if(ex is UserError){message=ex.Message;}else{
            OperationDiagnostic diagnostic=OperationDiagnostics.Project(ex,operation);
            bool saved=!demo&&OperationDiagnostics.TrySave(storage,diagnostic);
            message=OperationDiagnostics.Describe(diagnostic);
            if(saved)message+=" 診斷已存於 %LOCALAPPDATA%\\CodexAccountSwitcher\\diagnostics\\last-error.json。";}Status(message);
        }
        /// <summary>
        /// Starts every listed action from a common baseline: no operation running, and either a
        /// vault is loaded or demo mode is on. Later lines only narrow it with &amp;=, and the demo
        /// block runs last so it forces write actions off whatever the baseline allowed.
        /// </summary>
        void UpdateButtons() {
            bool operationsFree = !OperationsBusy;
            foreach (string name in new string[] { "AddButton", "SaveButton", "UsageButton", "RenameButton", "RemoveButton", "SwitchButton", "RestoreButton", "MoveUpButton", "MoveDownButton" })
                Element<Button>(name).IsEnabled = operationsFree && (vault != null || demo);
            Element<Button>("SaveButton").IsEnabled &= current != null;
            foreach (string name in new string[] { "RenameButton", "RemoveButton", "SwitchButton" })
                Element<Button>(name).IsEnabled &= Selected != null;
            // Switching is allowed to a different account. It is also allowed to the current
            // account when that entry is a pending login whose stored auth differs from the active
            // file. For example, re-logging into the active account leaves Switch enabled until
            // the new credential is applied.
            Element<Button>("SwitchButton").IsEnabled &= Selected != null && (current == null || Selected.Id != current.Id || (Selected.PendingLogin && Selected.Auth != currentRaw));
            Element<Button>("RestoreButton").IsEnabled &= vault != null && vault.Data.PreviousAuth != null;
            // With three rows, index 0 disables Move up and index 2 disables Move down. With no
            // selection (index -1), both are disabled.
            Element<Button>("MoveUpButton").IsEnabled &= List.SelectedIndex > 0;
            Element<Button>("MoveDownButton").IsEnabled &= List.SelectedIndex >= 0 && List.SelectedIndex < List.Items.Count - 1;
            if (demo)
                foreach (string name in new string[] { "AddButton", "SaveButton", "RenameButton", "RemoveButton", "SwitchButton", "RestoreButton" })
                    Element<Button>(name).IsEnabled = false;
            List.IsEnabled = operationsFree;
            bool monitoring=automatic!=null && automatic.IsRunning;
            Element<Button>("OpenAppButton").IsEnabled = !demo && runtimes!=null && operationsFree && !monitoring;
            // Cancel stays available while busy or monitoring, but not while a switch is being
            // finished.
            Element<Button>("CancelButton").IsEnabled = !finishingSwitch && (busy || monitoring);
            Element<StackPanel>("ProgressActions").Visibility = busy || monitoring ? Visibility.Visible : Visibility.Collapsed;
            // The monitor checkbox is always off in demo mode or without a vault; otherwise it
            // follows whether operations are free.
            Element<CheckBox>("MonitorCheck").IsEnabled = demo || vault == null ? false : operationsFree;
            Element<CheckBox>("InterruptCheck").IsEnabled = !demo && vault != null && operationsFree && !monitoring;
            Element<Button>("ContinueDesktopButton").IsEnabled=(demo||vault!=null)&&operationsFree&&!monitoring;UpdateContinuationButton();
            Element<Button>("RuntimeButton").IsEnabled = !demo && vault != null && operationsFree && !monitoring;
            Element<Button>("RetireBackendButton").IsEnabled = !demo && runtimes != null && operationsFree && !monitoring;
            Element<Button>("DesktopControlButton").IsEnabled = (demo || runtimes != null) && operationsFree && !monitoring;
            Element<Button>("IntegrationButton").IsEnabled = operationsFree && !monitoring;
            UpdateDesktopControlIndicator();
            UpdateRecommendation();
        }
        /// <summary>
        /// Rereads auth.json on every call. If the active account is in the vault, the file is
        /// upserted with a null name argument and saved in two cases: a non-pending entry whose
        /// stored auth differs from the file, or a pending entry whose auth now matches the file.
        /// </summary>
        void Refresh() {
            if (vault == null) return;
            // The selected id is captured before the rows are replaced, so RebuildRows can restore
            // the selection.
            string selectedId = Selected == null ? null : Selected.Id;
            currentRaw = Files.ReadAuth(Path.Combine(home, "auth.json"));
            current = currentRaw == null ? null : Account.Parse(currentRaw);
            Account matching = current == null ? null : vault.Data.Accounts.FirstOrDefault(a => a.Id == current.Id);
            if (matching != null && ((!matching.PendingLogin && matching.Auth != currentRaw) || (matching.PendingLogin && matching.Auth == currentRaw))) { vault.Upsert(currentRaw, null);vault.Save(); }
            Element<TextBlock>("CurrentName").Text = current == null ? "尚未登入或使用其他儲存方式" : current.Email;
            Element<TextBlock>("CurrentDetail").Text = current == null ? "可先使用「新增帳號」完成登入。" : current.Plan.ToUpperInvariant() + "  ·  本機快取；實際登入狀態請在 Codex 確認";
            RebuildRows(selectedId);
        }
        /// <summary>
        /// Reuses the previous row object when both id and auth match, so state held on a row, such
        /// as loaded usage, survives a rebuild. Priority is the 1-based vault order.
        /// </summary>
        void RebuildRows(string selectedId) {
            List<AccountRow> previousRows = List.Items.Cast<AccountRow>().ToList();
            List<AccountRow> rows = vault.Data.Accounts.Select((a, index) => {
                AccountRow row = previousRows.FirstOrDefault(r => r.Account.Id == a.Id && r.Account.Auth == a.Auth) ?? new AccountRow();
                row.Account = a;
                row.Priority = index + 1;
                row.Status = a.PendingLogin ? "新登入，待套用" : (current != null && a.Id == current.Id ? "目前帳號" : "已儲存");
                row.Notify();
                return row;
            }).ToList();
            List.ItemsSource = rows;
            // The selection falls back in order: the previous id, then the first account that is
            // not current, then the first row. If the previous selection was removed and row 1 is
            // current, row 2 is selected.
            List.SelectedItem = rows.FirstOrDefault(r => r.Account.Id == selectedId) ?? rows.FirstOrDefault(r => current == null || r.Account.Id != current.Id) ?? rows.FirstOrDefault();
            Element<TextBlock>("AccountCount").Text = rows.Count + " 個已儲存帳號";
            Element<StackPanel>("EmptyState").Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateButtons();
        }
        /// <summary>
        /// Demo mode reorders only the displayed rows and renumbers their priorities. The real path
        /// relies on vault.Move; when it returns false, nothing is rebuilt and no status is shown.
        /// For example, moving index 0 by -1 targets -1 and returns in demo mode.
        /// </summary>
        void MoveSelected(int direction) {
            if (busy || Selected == null) return;
            string id = Selected.Id;
            if (demo) {
                var rows = List.Items.Cast<AccountRow>().ToList();
                int from = List.SelectedIndex, to = from + direction;
                if (to < 0 || to >= rows.Count) return;
                AccountRow moved = rows[from];
                rows.RemoveAt(from); rows.Insert(to, moved);
                for (int i = 0; i < rows.Count; i++) { rows[i].Priority = i + 1; rows[i].Notify(); }
                List.ItemsSource = rows; List.SelectedItem = moved;
            } else {
                // The vault order itself is the priority, so RebuildRows recomputes every priority
                // number from it.
                if (vault == null || !vault.Move(id, direction)) return;
                RebuildRows(id);
            }
            List.ScrollIntoView(List.SelectedItem);
            Status("已更新優先順序，越上方越優先。目前 Codex 登入不變。");
        }
        /// <summary>
        /// Excludes accounts whose secondary budget role is paused, then lets SelectFirstEligible
        /// walk the rest in list order. A row that is still refreshing reports null usage, so
        /// in-flight data counts as unknown. UsageMaxAge bounds how old usage may be. Rows are
        /// matched by id with First, so each listed account must have a row.
        /// </summary>
        AccountRow RecommendedRow(DateTimeOffset now){
            List<AccountRow> rows=List.Items.Cast<AccountRow>().ToList();
            Account recommended=AccountUsage.SelectFirstEligible(rows.Where(r=>!IsBudgetSecondaryPaused(r.Account.Id)).Select(r=>r.Account),a=>{AccountRow row=rows.First(r=>r.Account.Id==a.Id);return row.IsUsageRefreshing?null:row.Usage;},null,now,AccountRow.UsageMaxAge);
            return recommended==null?null:rows.First(r=>r.Account.Id==recommended.Id);
        }
        void UpdateRecommendation() {
            AccountRow recommended=RecommendedRow(DateTimeOffset.UtcNow);
            Element<Button>("SelectPriorityButton").IsEnabled=!OperationsBusy && recommended != null;
            Element<TextBlock>("PriorityHint").Text="越上方越優先 · 僅採用 1 分鐘內且未到重設時間的額度";
        }
        /// <summary>
        /// Only selects and scrolls to the recommended row. Applying the account still requires the
        /// switch button, which the status message says.
        /// </summary>
        void SelectPriority() {
            if (busy) return;
            AccountRow recommended = RecommendedRow(DateTimeOffset.UtcNow);
            if (recommended == null) { Status("沒有已確認可用的帳號，請更新額度；未知狀態不代表額度已用完。"); return; }
            List.SelectedItem = recommended;
            List.ScrollIntoView(recommended);
            Status("已選取優先 " + recommended.Priority + "「" + recommended.Name + "」，這是目前資料中順位最高且額度可用的帳號。" + ((current != null && recommended.Account.Id == current.Id && !recommended.Account.PendingLogin) ? "目前已在使用此帳號。" : "按「切換並開啟 Codex」才會套用。"));
        }
        /// <summary>
        /// Refuses when the vault holds a pending login for the same id with different auth,
        /// because upserting the active file would overwrite that stored new credential. Refresh
        /// then re-syncs the rows and current labels.
        /// </summary>
        void SaveCurrent() {
            Installation.CheckConfig(home);
            string raw = Files.ReadAuth(Path.Combine(home, "auth.json"));
            if (raw == null) throw new UserError("找不到目前的登入快取，請使用「新增帳號」。");
            string id = Account.Parse(raw).Id;
            if (vault.Data.Accounts.Any(a => a.Id == id && a.PendingLogin && a.Auth != raw))
                throw new UserError("此帳號有新登入尚未套用。請先選取它並切換，避免蓋掉新憑證。");
            vault.Upsert(raw, null);
            vault.Save();
            Refresh();
            Status("目前帳號已加密儲存。你可以新增另一個帳號了。");
        }
        /// <summary>
        /// Prompt returns null only on cancel, so an empty name is still passed to Upsert. The
        /// pending flag is captured first and written back onto the returned account, so renaming
        /// keeps it whatever Upsert sets.
        /// </summary>
        void Rename() {
            if (Selected == null) return;
            AccountRow selection = (AccountRow)List.SelectedItem;
            string value = Prompt("帳號名稱", "例如：個人、工作、研究用", selection.Account.DisplayName);
            if (value == null) return;
            bool pending = selection.Account.PendingLogin;
            vault.Upsert(selection.Account.Auth, value).PendingLogin = pending;
            vault.Save();
            Refresh();
            Status("已更新帳號名稱。");
        }
        void Remove() {
            if (Selected == null) return;
            // The name is read before removal, because Selected no longer resolves to this account
            // after Refresh.
            string name = Selected.DisplayName;
            vault.Remove(Selected.Id);
            Refresh();
            Status("已從此工具移除「" + name + "」；目前 Codex 登入不受影響。");
        }
        /// <summary>
        /// Shows a modal text prompt with input limited to 60 characters. IsDefault lets Enter
        /// confirm. The text is returned only when the OK button set DialogResult to true; closing
        /// the window returns null.
        /// </summary>
        string Prompt(string title,string hint,string value) {
            Window dialog = CreateThemedDialog(title,430);
            dialog.Height = 215;
            StackPanel panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(new TextBlock { Text = hint, Margin = new Thickness(0,0,0,12), Foreground = RosterTheme.Muted });
            TextBox input = new TextBox { Text = value, MaxLength = 60, FontSize = 16, Padding = new Thickness(8), Background = RosterTheme.Surface, Foreground = RosterTheme.Ink, BorderBrush = RosterTheme.SoftGold };
            panel.Children.Add(input);
            Button ok = new Button { Content = "儲存", IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0,15,0,0), Padding = new Thickness(24,7,24,7) };
            ok.Click += delegate { dialog.DialogResult = true; };
            panel.Children.Add(ok);
            dialog.Content = panel;
            dialog.Loaded += delegate { input.Focus(); input.SelectAll(); };
            return dialog.ShowDialog() == true ? input.Text : null;
        }
        /// <summary>
        /// Does nothing until a login URL has been set.
        /// </summary>
        void OpenBrowser() { if (loginUrl != null) Process.Start(new ProcessStartInfo(loginUrl) { UseShellExecute = true }); }
        /// <summary>
        /// An account counts as paused only for a secondary entry on the active budget day that is
        /// paused and not overridden. Null entries are skipped, and before the first budget read
        /// no account is paused.
        /// </summary>
        bool IsBudgetSecondaryPaused(string accountId){return budgetAccounts!=null&&budgetAccounts.Any(a=>a!=null&&a.Account==accountId&&a.Role=="secondary"&&a.Day==budgetActiveDay&&a.Paused&&!a.Override);}
        /// <summary>
        /// An account is preferred only when some secondary is currently paused and this account
        /// holds a primary entry for the active day.
        /// </summary>
        bool BudgetPrimaryPreferred(string accountId){return budgetAccounts!=null&&budgetAccounts.Any(a=>a.Role=="secondary"&&IsBudgetSecondaryPaused(a.Account))&&budgetAccounts.Any(a=>a.Account==accountId&&a.Role=="primary"&&a.Day==budgetActiveDay);}
        
        /// <summary>
        /// Fills the UI with two sample accounts. The current one has 80% five-hour quota resetting
        /// in 3 hours and 60% weekly quota. The backup has only a 90% weekly window. Both have
        /// FetchedAt set to now, so they count as fresh, and the backup row is selected.
        /// </summary>
        void LoadDemo() {
            current = Account.Parse(SelfTests.Auth("personal", "workspace-personal", "personal@example.com", "plus", "sample"));
            Account backup = Account.Parse(SelfTests.Auth("work", "workspace-team", "work@example.com", "business", "sample"));
            current.Label = "個人帳號"; backup.Label = "工作帳號";
            Element<TextBlock>("CurrentName").Text = current.Email;
            Element<TextBlock>("CurrentDetail").Text = "PLUS  ·  示範資料";
            AccountRow accountRow = new AccountRow {
                Account = current, 
                Priority = 1, Status = "目前帳號"
            };
            AccountUsage currentUsage=new AccountUsage();currentUsage.FiveHour=new UsageWindow();currentUsage.FiveHour.RemainingPercent=80;currentUsage.FiveHour.ResetsAt=DateTimeOffset.UtcNow.AddHours(3);currentUsage.Weekly=new UsageWindow();currentUsage.Weekly.RemainingPercent=60;currentUsage.Weekly.ResetsAt=DateTimeOffset.UtcNow.AddDays(6);currentUsage.FetchedAt=DateTimeOffset.UtcNow;accountRow.SetUsage(currentUsage);
                AccountRow backupRow = new AccountRow {
                Account = backup, 
                Priority = 2, Status = "已儲存"
            };
            AccountUsage usage=new AccountUsage();usage.Weekly=new UsageWindow();usage.Weekly.RemainingPercent=90;usage.Weekly.ResetsAt=DateTimeOffset.UtcNow.AddDays(4);usage.FetchedAt=DateTimeOffset.UtcNow;backupRow.SetUsage(usage);
            List.ItemsSource = new[] { accountRow, backupRow };
            List.SelectedIndex = 1;
            Element<TextBlock>("AccountCount").Text = "2 個已儲存帳號";
            Element<StackPanel>("EmptyState").Visibility = Visibility.Collapsed;
            Status("介面預覽：此畫面使用示範帳號。實際帳號會在開啟工具後讀取。");
            UpdateButtons();
        }
        /// <summary>
        /// In waiting mode, feeds two fixed process snapshots to ProcessInspector to produce the
        /// blocker text and disables the action buttons. It then shows the window, forces layout
        /// and renders it at 96 DPI to a PNG at output. The bitmap size truncates ActualWidth and
        /// ActualHeight to whole pixels.
        /// </summary>
        public void Render(string output, bool waiting = false) {
            if (waiting) {
                var blockers = ProcessInspector.FromSnapshots(new[] {
                    new ProcessSnapshot { Pid = 100, Name = "codex.exe", ParentName = "Code.exe", SessionId = 1 },
                    new ProcessSnapshot { Pid = 101, Name = "ChatGPT.exe", SessionId = 1 }
                }, 1);
                Status("尚未套用「work@example.com」。\n" + ProcessInspector.Describe(blockers) + "\n相關程序結束後會自動繼續，請等工具開啟 Codex。");
                foreach (string name in new[] { "AddButton", "SaveButton", "UsageButton", "RenameButton", "RemoveButton", "SwitchButton", "RestoreButton", "OpenAppButton", "MoveUpButton", "MoveDownButton", "SelectPriorityButton" })
                    Element<Button>(name).IsEnabled = false;
                Element<StackPanel>("ProgressActions").Visibility = Visibility.Visible;
            }
            Window.Show();
            Window.UpdateLayout();
            RenderTargetBitmap bitmap = new RenderTargetBitmap((int)Window.ActualWidth, (int)Window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(Window);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream stream = File.Create(output)) encoder.Save(stream);
            Window.Close();
        }
        void InitializeBudgetAlerts(){
            // Toggles the budget panel. Editors are rendered only when opening, then the panel is
            // scrolled into view.
            Click("BudgetPlan",delegate{StackPanel panel=Element<StackPanel>("BudgetPanel");
                bool open=panel.Visibility!=Visibility.Visible;panel.Visibility=open?Visibility.Visible:Visibility.Collapsed;
                Element<Button>("BudgetPlan").Content=open?"收起額度規劃":"額度規劃";
                if(open){RenderBudgetEditors();panel.BringIntoView();}});
            // Sets the override, applies the rules, and shows a dialog for conflict, unsafe or
            // other non-applied results. The result is applied to the UI in every case.
            Click("BudgetAllow",async delegate{budgetAccounts[1].Override=true;
                BudgetResult r=BudgetCoordinator.Apply(home,budgetAccounts,DateTime.Now,BudgetCoordinator.TryOpen);
                if(r.Status==BudgetStatus.Conflict||r.Status==BudgetStatus.Unsafe)ShowMessageDialog(Window,r.Status==BudgetStatus.Conflict?"帳號狀態已變更":"目前無法安全切換","請按「檢查現況」後再設定規則。","等待自動恢復",null,true);
                else if(r.Status!=BudgetStatus.Applied)ShowMessageDialog(Window,"自動切換暫時無法完成","正在保留原本的「用到為止」計劃；請關閉 Codex 桌面與 VS Code，確認沒有安全操作且 Codex 已開啟後再試一次。","已了解",null,true);
                ApplyBudgetResult(r,null,null);
                // A failed fence check is reported but does not stop the expiry timer from being
                // stopped or the budget tick from running.
                if(r.Status==BudgetStatus.Applied){try{await SendLifecycleRequestAsync(LifecycleCommand.DesktopFenceCheck);}catch(Exception ex){ShowError(ex);}resetExpiry.Stop();await BudgetTickAsync();}
                SynchronizeBudgetRuntime();});
            // The expiry timer stops itself before ticking, so each start yields one tick.
            resetExpiry.Tick+=async delegate{resetExpiry.Stop();await BudgetTickAsync();SynchronizeBudgetRuntime();};
            Window.Closed+=delegate{resetExpiry.Stop();};
            budgetTimer.Tick+=async delegate{await BudgetTickAsync();SynchronizeBudgetRuntime();};
            Window.Loaded+=async delegate{await BudgetTickAsync();SynchronizeBudgetRuntime();};
            // SystemEvents are static events, so these handlers are attached only outside demo
            // mode and detached on close. Otherwise they would keep referencing this window.
            if(!demo){Microsoft.Win32.SystemEvents.SessionSwitch+=OnBudgetSessionSwitch;Microsoft.Win32.SystemEvents.PowerModeChanged+=OnBudgetPowerModeChanged;}
            // Closing also cancels budgetLifetime, which the session handler checks before doing
            // any work.
            Window.Closed+=delegate{if(!demo){Microsoft.Win32.SystemEvents.SessionSwitch-=OnBudgetSessionSwitch;Microsoft.Win32.SystemEvents.PowerModeChanged-=OnBudgetPowerModeChanged;}budgetTimer.Stop();budgetLifetime.Cancel();if(budgetDialog!=null)budgetDialog.Close();};
            if(demo)Element<TextBlock>("BudgetStatus").Text="預算狀態僅在實際使用時顯示。";
        }

        /// <summary>
        /// SystemEvents may be raised off the UI thread, so all work is posted to the dispatcher.
        /// Lock marks the user away. Unlock marks away, resumes, then ticks as a return from away
        /// (BudgetReturned), which also clears the away mark the timer's Poll waits on. Other
        /// reasons are ignored. Synchronization is skipped if the window closed during the tick.
        /// </summary>
        void OnBudgetSessionSwitch(object sender,Microsoft.Win32.SessionSwitchEventArgs args){
            if(demo||budgetLifetime.IsCancellationRequested)return;
            if(args.Reason==Microsoft.Win32.SessionSwitchReason.SessionLock){Window.Dispatcher.BeginInvoke(new Action(delegate{budgetWakeActivity.MarkAway();}));return;}
            if(args.Reason!=Microsoft.Win32.SessionSwitchReason.SessionUnlock)return;
            Window.Dispatcher.BeginInvoke(new Action(async delegate{budgetWakeActivity.MarkAway();budgetWakeActivity.Resume();await BudgetReturned();if(!budgetLifetime.IsCancellationRequested)SynchronizeBudgetRuntime();}));
        }
        /// <summary>
        /// Suspend and resume only update the wake-activity state and run no budget tick, unlike
        /// unlock; every other power mode is ignored.
        /// </summary>
        void OnBudgetPowerModeChanged(object sender,Microsoft.Win32.PowerModeChangedEventArgs args){
            if(args.Mode==Microsoft.Win32.PowerModes.Suspend){Window.Dispatcher.BeginInvoke(new Action(delegate{budgetWakeActivity.MarkSuspended();}));return;}
            if(args.Mode==Microsoft.Win32.PowerModes.Resume)Window.Dispatcher.BeginInvoke(new Action(delegate{budgetWakeActivity.Resume();}));
        }

    }
}
