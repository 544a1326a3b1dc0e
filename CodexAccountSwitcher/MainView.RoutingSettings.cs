/*
 * Runs the routing page: showing it, loading settings through the bridge, building the list of
 * selectable accounts, and checking and saving edits, plus an official Claude sign-in that reloads
 * the page afterwards. LoadRouting and SaveRouting share the routingBusy flag so bridge calls
 * never overlap, and both disable the refresh and save buttons and the content panel while they
 * run. Edits live in routingRules and the three combo boxes, so a reload with preserveEdits copies
 * them into the fresh response before binding, and routingDirty decides whether the status reports
 * unsaved changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace CodexAccountSwitcher
{
    public sealed partial class MainView
    {
        // Claude uses an interactive device-login terminal, so it must not block the UI thread.
        private async Task LoginClaudeAsync()
        {
            // Returns before the button changes whenever a load or save is running, so sign-in
            // never overlaps them; demo mode never signs in.
            if (demo || routingBusy) return;
            loginClaude.IsEnabled = false;
            loginClaude.Content = "請在終端機完成登入…";
            try
            {
                var result = await BridgeQuotaReader.RoutingAsync("auth claude --provider claude", null, CancellationToken.None);
                // An empty or null bridge reply counts as an unfinished sign-in; the finally block
                // still re-enables the button so the user can retry.
                if (string.IsNullOrEmpty(result)) { loginClaude.Content = "登入未完成，按此重試"; return; }
                loginClaude.Content = "官方登入";
                // Reloads with preserveEdits true, so the new account appears without discarding
                // unsaved rule or account edits.
                await LoadRouting(true);
            }
            finally { loginClaude.IsEnabled = true; }
        }

        private async void ShowRouting(object sender, RoutedEventArgs e)
        {
            StopQuotaPage(); Element<Grid>("AccountsPage").Visibility = Visibility.Collapsed; Element<Grid>("QuotaPage").Visibility = Visibility.Collapsed; Element<Grid>("RoutingPage").Visibility = Visibility.Visible;
            foreach (string id in new[] { "AccountsNav", "QuotaNav", "RoutingNav" })
            { var b = Element<Button>(id); bool active = id == "RoutingNav"; b.Background = active ? RosterTheme.Primary : System.Windows.Media.Brushes.Transparent; b.Foreground = active ? System.Windows.Media.Brushes.White : RosterTheme.Ink; }
            // The first visit loads fresh, and later visits pass true so unsaved changes survive;
            // nothing loads while a load or save is already running.
            if (!routingBusy) await LoadRouting(routingData != null);
        }

        private async Task LoadRouting(bool preserveEdits = false)
        {
            var content = Element<StackPanel>("RoutingContent");
            refreshRouting.IsEnabled = routingSave.IsEnabled = content.IsEnabled = false;
            routingBusy = true;
            routingStatus.Text = "正在讀取設定…";
            try
            {
                // Demo data is encoded and then decoded, so it takes the same parsing and
                // validation path as real bridge output.
                string text = demo ? Json.Encode(DemoRouting()) : await BridgeQuotaReader.RoutingAsync("routing", null, CancellationToken.None);
                // This local hides the routingData field, which still holds the previous bind; the
                // preserveEdits check and the finally block read that field.
                RoutingResponse routingData = string.IsNullOrEmpty(text) ? null : Json.Decode<RoutingResponse>(text);
                // A missing section or more than 32 rules rejects the whole response without
                // binding, so the editor keeps its previous state; an Error sent by the bridge is
                // shown instead of the generic message.
                if (routingData == null || routingData.Settings == null || routingData.ImageOptions == null || routingData.Sources == null || routingData.Settings.Rules == null || routingData.Settings.Rules.Length > 32) { routingStatus.Text = routingData != null && !string.IsNullOrEmpty(routingData.Error) ? routingData.Error : "無法讀取模型與規則，請確認 AI Bridge 已安裝。"; return; }
                // Puts the current UI rules and selections into the fresh settings, so only the
                // option lists come from the bridge; on a first load there is nothing to keep.
                if (preserveEdits && this.routingData != null) { routingData.Settings.Rules = routingRules.ToArray(); routingData.Settings.Image = routingImage.SelectedValue as string; routingData.Settings.PrimaryProfile = routingPrimary.SelectedValue as string; routingData.Settings.SecondaryProfile = routingSecondary.SelectedValue as string; }
                BindRouting(routingData);
                routingStatus.Text = !string.IsNullOrEmpty(routingData.Error) ? routingData.Error : (demo ? "示範模式，變更不會寫入設定。" : (routingDirty ? "有尚未儲存的變更" : "已載入設定"));
            }
            catch { routingStatus.Text = "無法讀取模型與規則，請稍後再試。"; }
            finally { content.IsEnabled = refreshRouting.IsEnabled = true; routingSave.IsEnabled = this.routingData != null; routingBusy = false; }
        }

        /// <summary>
        /// The checks stop at the first failure and show a message: bad percentages, then a missing
        /// image model or rule source or target, then unset accounts, then availability, then
        /// matching primary and secondary; only after all of them does a non-demo session write.
        /// </summary>
        private async Task SaveRouting(object sender, RoutedEventArgs e)
        {
            if (routingBusy || routingData == null) return;
            // A rule is invalid while invalidPercent has an entry for it; the first such rule is
            // re-rendered only if Add shows it was collapsed, and then its box gets focus.
            var invalid = routingRules.FirstOrDefault(invalidPercent.ContainsKey);
            if (invalid != null)
            {
                routingStatus.Text = "請輸入 0 至 100 之間的剩餘百分比。";
                if (expandedRules.Add(invalid)) RenderRoutingRules(invalid);
                percentBoxes[invalid].BringIntoView(); percentBoxes[invalid].Focus(); return;
            }
            if (routingImage.SelectedValue == null || routingRules.Any(r => string.IsNullOrEmpty(r.Source) || string.IsNullOrEmpty(r.Target)))
            { routingStatus.Text = "請選擇圖片模型與每條規則的來源和目標。"; return; }
            string primary = routingPrimary.SelectedValue as string, secondary = routingSecondary.SelectedValue as string;
            // Null means nothing is selected; an empty string passes here and stands for the
            // bridge's effective account.
            if (primary == null || secondary == null) { routingStatus.Text = "請選擇主、副 Codex 帳號。"; return; }
            var profiles = BuildRoutingProfiles(routingData);
            // Only non-empty ids must match an available profile from BuildRoutingProfiles.
            if (new[] { primary, secondary }.Any(id => !string.IsNullOrEmpty(id) && !profiles.Any(p => p.Id == id && p.Available))) { routingStatus.Text = "選擇的帳號無法使用，請先登入或選擇其他帳號。"; return; }
            string safePrimary = string.IsNullOrEmpty(primary) ? routingData.EffectivePrimary : primary;
            string safeSecondary = string.IsNullOrEmpty(secondary) ? routingData.EffectiveSecondary : secondary;
            // Compared after the fallback: primary "" with EffectivePrimary "x" and secondary "X"
            // is refused.
            if (!string.IsNullOrEmpty(safePrimary) && string.Equals(safePrimary, safeSecondary, StringComparison.OrdinalIgnoreCase)) { routingStatus.Text = "主、副 Codex 不能使用相同帳號。"; return; }
            // Empty selections are saved as empty; the effective values serve only the duplicate
            // check above.
            RoutingSettings settings = new RoutingSettings { Image = (string)routingImage.SelectedValue, PrimaryProfile = primary, SecondaryProfile = secondary, Rules = routingRules.ToArray() };
            if (demo) { routingStatus.Text = "示範模式：設定未寫入。"; return; }
            var content = Element<StackPanel>("RoutingContent");
            refreshRouting.IsEnabled = routingSave.IsEnabled = content.IsEnabled = false;
            routingBusy = true;
            routingStatus.Text = "正在儲存設定…";
            try
            {
                string text = await BridgeQuotaReader.RoutingAsync("save-routing", Json.Encode(settings), CancellationToken.None);
                var result = string.IsNullOrEmpty(text) ? null : Json.Decode<RoutingResponse>(text);
                // A reply that carries an Error means the save failed: nothing is rebound and
                // routingDirty stays set.
                if (result == null || !string.IsNullOrEmpty(result.Error)) { routingStatus.Text = result != null && !string.IsNullOrEmpty(result.Error) ? result.Error : "儲存失敗，請稍後再試。"; return; }
                BindRouting(result); routingDirty = false; routingStatus.Text = "設定已儲存。";
            }
            catch { routingStatus.Text = "儲存失敗，請稍後再試。"; }
            finally { refreshRouting.IsEnabled = routingSave.IsEnabled = content.IsEnabled = true; routingBusy = false; }
        }
    }
}
