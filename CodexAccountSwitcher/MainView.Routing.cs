/*
 * Builds and runs the routing page, where the user picks the primary and secondary Codex accounts,
 * the default image model and an ordered list of text routing rules. InitializeRoutingPage builds
 * the controls once. LoadRouting then fetches a RoutingResponse from the bridge's "routing" command,
 * and BindRouting pushes it into the account combos, the image combo, the model list and the rule
 * list, which RenderRoutingRules redraws. The flag routingProfileChanging stops programmatic
 * selection changes from counting as user edits. The account, image and rule selections held in
 * fields are what the save path persists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace CodexAccountSwitcher {
    public sealed partial class MainView {
        /// <summary>
        /// Bold captions become headings in the ink colour, and non-bold captions use the muted
        /// colour. All captions wrap so long notes stay inside narrow cards.
        /// </summary>
        static TextBlock Caption(string text,double size=13,bool bold=false){return new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,FontSize=size,FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal,Foreground=bold?RosterTheme.Ink:RosterTheme.Muted,VerticalAlignment=VerticalAlignment.Center};}
        static Border RoutingCard(UIElement content){return new Border{Child=content,Background=RosterTheme.Surface,BorderBrush=RosterTheme.SoftGold,BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(12),Padding=new Thickness(18,15,18,15),Margin=new Thickness(0,0,0,10)};}
        /// <summary>
        /// Sets the input's automation name to the visible label, so screen readers announce the
        /// same text that sighted users see.
        /// </summary>
        static StackPanel Field(string label,FrameworkElement input){var p=new StackPanel();p.Children.Add(Caption(label,13,true));input.Margin=new Thickness(0,6,0,0);AutomationProperties.SetName(input,label);p.Children.Add(input);return p;}
        /// <summary>
        /// Starts stacked, with right under left, and only switches to side by side once the grid's
        /// width reaches the breakpoint. For example, a width of 600 against 570 gives two columns
        /// with 8px gutters, while 560 gives one column with a 12px gap below the left element.
        /// Height-only resizes are ignored.
        /// </summary>
        static Grid Pair(FrameworkElement left,FrameworkElement right,double breakpoint=570){var g=new Grid();g.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});g.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});g.ColumnDefinitions.Add(new ColumnDefinition());g.ColumnDefinitions.Add(new ColumnDefinition());g.Children.Add(left);g.Children.Add(right);Action<bool>arrange=wide=>{Grid.SetColumnSpan(left,wide?1:2);Grid.SetColumnSpan(right,wide?1:2);Grid.SetRow(right,wide?0:1);Grid.SetColumn(right,wide?1:0);left.Margin=new Thickness(0,0,wide?8:0,wide?0:12);right.Margin=new Thickness(wide?8:0,0,0,0);};arrange(false);g.SizeChanged+=(s,e)=>{if(e.WidthChanged)arrange(e.NewSize.Width>=breakpoint);};return g;}
        /// <summary>
        /// The action is docked right and added first, so the label, as the last child, fills the
        /// remaining width. Adding them in the other order would let the label take the action's
        /// space.
        /// </summary>
        static DockPanel WithAction(FrameworkElement label,FrameworkElement action){var row=new DockPanel();DockPanel.SetDock(action,Dock.Right);row.Children.Add(action);row.Children.Add(label);return row;}

        void InitializeRoutingPage(){
            Click("RoutingNav",(s,e)=>ShowRoutingPage());Click("ProfileRolesButton",(s,e)=>ShowRoutingPage());routingStatus=Element<TextBlock>("RoutingStatus");
            // Routing is saved only after the menu save reports success. Refresh keeps unsaved
            // edits only when Edited() says there are some, and it shows any failure in the status
            // line instead of throwing.
            routingSave=Element<Button>("RoutingSave");routingSave.Click+=async(s,e)=>{ if(SaveMenu())await SaveRoutingAsync(); };refreshRouting=Element<Button>("RoutingRefresh");refreshRouting.Click+=async(s,e)=>{try{routingStatus.Text="正在重新探測…";await LoadRouting(Edited());routingStatus.Text="模型狀態已更新";}catch(Exception ex){routingStatus.Text=ex.Message;}};
            var content=Element<StackPanel>("RoutingContent");
            var accounts=new StackPanel();content.Children.Add(RoutingCard(accounts));accounts.Children.Add(Caption("Codex 帳號",17,true));var note=Caption("只影響新分派的工作，不會切換桌面登入。",13);note.Margin=new Thickness(0,4,0,13);accounts.Children.Add(note);
            routingPrimary=new ComboBox{SelectedValuePath="Id"};routingSecondary=new ComboBox{SelectedValuePath="Id"};accounts.Children.Add(Pair(Field("主 Codex",routingPrimary),Field("副 Codex",routingSecondary)));
            // Both combos go through one handler that is told which side changed, so it can check
            // the choice against the other side.
            routingPrimary.SelectionChanged+=(s,e)=>RoutingProfileChanged(true);routingSecondary.SelectionChanged+=(s,e)=>RoutingProfileChanged(false);
            routingImage=new ComboBox{ToolTip="單次指定的圖片模型優先"};routingImage.SelectionChanged+=(s,e)=>MarkRoutingChanged();var imageField=Field("預設圖片模型",routingImage);imageField.Margin=new Thickness(0,14,0,0);accounts.Children.Add(imageField);
            var claude=new StackPanel();claude.Children.Add(Caption("獨立 Claude Code",15,true));claudeState=Caption("",13);claudeState.Margin=new Thickness(0,4,0,0);claude.Children.Add(claudeState);
            var actions=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
            addClaude=new Button{Content="加入代理",Visibility=Visibility.Collapsed};addClaude.Click+=async(s,e)=>await AddClaudeAsync();actions.Children.Add(addClaude);
            loginClaude=new Button{Content="官方登入",Visibility=Visibility.Collapsed,ToolTip="開啟 Claude Code 官方登入。CLI 與桌面版的登入狀態可能不同。"};loginClaude.Click+=async(s,e)=>await LoginClaudeAsync();actions.Children.Add(loginClaude);
            content.Children.Add(RoutingCard(WithAction(claude,actions)));
            var rules=new StackPanel{Margin=new Thickness(0,10,0,12)};rules.Children.Add(Caption("文字分派規則",18,true));var t=Caption("由上而下比對，未符合時交由主 Codex。",13);t.Margin=new Thickness(0,4,0,0);rules.Children.Add(t);
            // Prefers the "antigravity:gpt" source and otherwise takes the first source that is
            // not target-only. A new rule uses that id as both source and target, with "minimum >
            // 0%". The click does nothing at 32 rules or when no source qualifies, which is the
            // same condition RenderRoutingRules uses to disable the button. The new rule is
            // expanded and passed as the rule to scroll to.
            routingAdd=new Button{Content="＋ 新增規則",VerticalAlignment=VerticalAlignment.Center,Background=RosterTheme.Mist,Foreground=RosterTheme.Primary,BorderBrush=RosterTheme.Lavender};routingAdd.Click+=(s,e)=>{ var firstAntigravity=routingData.Sources.FirstOrDefault(o=>o.Id=="antigravity:gpt")??routingData.Sources.FirstOrDefault(o=>!o.TargetOnly);if(firstAntigravity==null||routingRules.Count>=32)return;var rule=new RoutingRule{Enabled=true,Source=firstAntigravity.Id,Window="minimum",Operator=">",Percent=0,Target=firstAntigravity.Id};routingRules.Add(rule);MarkRoutingChanged();expandedRules.Add(rule);RenderRoutingRules(rule);};content.Children.Add(WithAction(rules,routingAdd));
            var modelsCard=new StackPanel();
            showModels=new Button{HorizontalAlignment=HorizontalAlignment.Left,Padding=new Thickness(8,5,8,5)};modelList=new StackPanel{Visibility=Visibility.Collapsed};
            showModels.Click+=(s,e)=>{modelList.Visibility=modelList.Visibility==Visibility.Visible?Visibility.Collapsed:Visibility.Visible;UpdateModelLabel();};
            routingDecision=Caption("",13);routingDecision.Margin=new Thickness(0,0,12,0);
            modelsCard.Children.Add(WithAction(routingDecision,showModels));
            modelsCard.Children.Add(modelList);var modelsBorder=RoutingCard(modelsCard);modelsBorder.Padding=new Thickness(16,10,16,10);content.Children.Add(modelsBorder);
            // Save and add stay disabled until data has been bound.
            routingRows=new StackPanel();content.Children.Add(routingRows);routingSave.IsEnabled=routingAdd.IsEnabled=false;
        }
        /// <summary>
        /// The count is the number of model rows in the list, whether it is collapsed or not. The
        /// arrow shows the current toggle state.
        /// </summary>
        void UpdateModelLabel(){showModels.Content="模型狀態與額度  "+modelList.Children.Count+(modelList.Visibility==Visibility.Visible?"  ▴":"  ▾");}
        /// <summary>
        /// The Claude status reads "not added" when no target-only "claude:" source exists,
        /// "usable" if any of them is available, and "unusable" otherwise. The model list is
        /// rebuilt from scratch each time.
        /// </summary>
        void BindModels(RoutingResponse data){var bridge=data.Sources.Where(o=>o.TargetOnly&&o.Id.StartsWith("claude:",StringComparison.Ordinal)).ToArray();claudeState.Text=(bridge.Length==0?"尚未加入":bridge.Any(o=>o.Available)?"可用":"無法使用")+"  ·  僅接收文字與指定檔案，與 Antigravity 分開計算。";modelList.Children.Clear();
			foreach(var model in data.Sources.Concat(data.ImageOptions)){
				// Splits the note at the last "最低剩餘 " marker. For "共用額度 最低剩餘 40%", the summary is
				// "最低剩餘 40%" and the explanation is "共用額度". A note without the marker becomes the
				// whole explanation with an empty summary.
				var rawNote=model.Note??"";var minimum=rawNote.LastIndexOf("最低剩餘 ",StringComparison.Ordinal);var summary=minimum<0?"":rawNote.Substring(minimum);var explanation=minimum<0?rawNote:rawNote.Substring(0,minimum).Trim();
				var row=new StackPanel();var title=Caption((model.Name??model.Id)+(model.TargetOnly?"（僅限目標）":""),14,true);
				var meta=Caption((model.Available?"可用":"不可用")+(summary==""?"":"   ·   "+summary),13);meta.Foreground=model.Available?RosterTheme.Primary:RosterTheme.Warning;
				var heading=Pair(title,meta,510);var details=new Button{Content="詳情",Padding=new Thickness(7,4,7,4),VerticalAlignment=VerticalAlignment.Center};
				row.Children.Add(WithAction(heading,details));
				// Hidden rather than Collapsed, so rows without details keep the button's width
				// and stay aligned with rows that have one.
				if(explanation.Length==0)details.Visibility=Visibility.Hidden;
				if(explanation.Length>0){
				var exp=Caption(explanation,13);exp.Visibility=Visibility.Collapsed;exp.Margin=new Thickness(0,5,0,0);
				details.Click+=(s,e)=>{var show=exp.Visibility==Visibility.Visible;exp.Visibility=show?Visibility.Collapsed:Visibility.Visible;details.Content=show?"詳情":"收合";};
				row.Children.Add(exp);
				}
				modelList.Children.Add(new Border{Child=row,BorderThickness=new Thickness(0,1,0,0),BorderBrush=RosterTheme.SoftGold,Margin=new Thickness(0,10,0,0),Padding=new Thickness(0,10,0,0)});}
            UpdateModelLabel();
        }
        /// <summary>
        /// Pending edits are saved before the page is shown, and a failed menu or routing save
        /// cancels the navigation. Because the method is async void, load failures are caught here
        /// and shown in the status line.
        /// </summary>
        internal async void ShowRoutingPage(){FlushSelectedText(); if(Edited()){ if(!SaveMenu())return; if(!await SaveRoutingAsync())return;}ShowPage("Routing");try{routingStatus.Text="檢查 Codex 與模型狀態…";if(demo)BindRouting(DemoRouting());else await LoadRouting();}catch(Exception ex){routingStatus.Text=ex.Message;}}
        static RoutingResponse DemoRouting(){return new RoutingResponse{ImageOptions=new[]{new RoutingOption{Id="primary:image",Name="Codex 內建生圖",Available=true},new RoutingOption{Id="antigravity:image",Name="Antigravity Nano Banana 2",Available=true}},Sources=new[]{new RoutingOption{Id="antigravity:gpt",Name="Antigravity GPT",Available=false,Note="共用額度剩餘 100%，目前模型清單沒有可指定的 GPT。"},new RoutingOption{Id="primary:gpt",Name="主 Codex",Available=true}},Settings=new RoutingSettings{Image="primary:image",Rules=new[]{new RoutingRule{Enabled=true,Source="antigravity:gpt",Window="minimum",Operator=">",Percent=0,Target="antigravity:gpt"}}},Decision="第 1 條目標不可用，由主 Codex 處理（示範資料）"};}

        /// <summary>
        /// The add button appears only outside demo mode when no target-only "claude:" source
        /// exists. Login appears only outside demo mode when a target-only "claude:sonnet" source
        /// reports CanLogin.
        /// </summary>
        void BindRouting(RoutingResponse data){routingData=data;addClaude.Visibility=!demo&&!data.Sources.Any(o=>o.TargetOnly&&o.Id.StartsWith("claude:",StringComparison.Ordinal))?Visibility.Visible:Visibility.Collapsed;loginClaude.Visibility=demo||!data.Sources.Any(o=>o.TargetOnly&&o.Id=="claude:sonnet"&&o.CanLogin)?Visibility.Collapsed:Visibility.Visible;
            // Clearing both combos first makes BindRoutingProfiles fall back to the saved settings
            // instead of the previous selection. The flag keeps this clearing from being treated
            // as a user change. Expanded state is kept only for rules still in the list.
            routingProfileChanging=true;routingPrimary.SelectedIndex=-1;routingSecondary.SelectedIndex=-1;routingProfileChanging=false;BindRoutingProfiles(data);routingRules.Clear();routingRules.AddRange(data.Settings.Rules);routingImage.ItemsSource=data.ImageOptions;routingImage.SelectedValuePath="Id";routingImage.SelectedValue=data.Settings.Image;BindModels(data);routingDecision.Text="目前分派（已儲存）　"+(data.Decision??"尚無結果");expandedRules.RemoveWhere(rule=>!routingRules.Contains(rule));RenderRoutingRules();}
        /// <summary>
        /// Lists the accounts shown in List that are not pending login, in list order, matching
        /// them case-insensitively to bridge profiles. An account counts as available only in demo
        /// mode or when its bridge profile is available. An unmatched account gets a "not logged in
        /// to Bridge" note.
        /// </summary>
        RoutingOption[]BuildRoutingProfiles(RoutingResponse data){var bridgeProfiles=(data.Profiles ?? new RoutingOption[0]).ToList();var rows=List.Items.Cast<AccountRow>().Where(r=>r.Account!=null&&!r.Account.PendingLogin).ToList();var pending=List.Items.Cast<AccountRow>().Where(r=>r.Account!=null&&r.Account.PendingLogin).Select(r=>r.Account.Id).ToArray();var profiles=new List<RoutingOption>();foreach(var row in rows){var bridgeProfile=bridgeProfiles.FirstOrDefault(p=>string.Equals(p.Id,row.Account.Id,StringComparison.OrdinalIgnoreCase));profiles.Add(new RoutingOption{Id=row.Account.Id,Name=row.Account.DisplayName,Available=demo||(bridgeProfile!=null&&bridgeProfile.Available),Note=bridgeProfile==null?"尚未登入 Bridge":bridgeProfile.Note});}
            // Then adds bridge profiles that match neither a listed nor a pending account. A saved
            // primary or secondary id that is still missing is added as an unavailable
            // placeholder, so the combo can still select it.
            profiles.AddRange(bridgeProfiles.Where(p=>!pending.Any(id=>string.Equals(id,p.Id,StringComparison.OrdinalIgnoreCase))&&!rows.Any(r=>string.Equals(r.Account.Id,p.Id,StringComparison.OrdinalIgnoreCase))));var settings=data.Settings;foreach(var id in new[]{settings.PrimaryProfile,settings.SecondaryProfile})if(!string.IsNullOrEmpty(id)&&!profiles.Any(p=>string.Equals(p.Id,id,StringComparison.OrdinalIgnoreCase)))profiles.Add(new RoutingOption{Id=id,Name="原設定的帳號",Available=false,Note="帳號無法使用"});return profiles.ToArray();}
        /// <summary>
        /// The first choice has an empty id, meaning automatic, and names the effective profile or,
        /// when that is not found, the fallback text. Every choice is marked Available, so unusable
        /// accounts stay selectable, and their reason is appended to the name.
        /// </summary>
        static RoutingOption[]RoutingProfileChoices(RoutingOption[] profiles,string effective,string fallback){var target=profiles.FirstOrDefault(p=>string.Equals(p.Id,effective,StringComparison.OrdinalIgnoreCase));var choices=new List<RoutingOption>{new RoutingOption{Id="",Name="自動（"+(target==null?fallback:target.Name)+"）",Available=true}};choices.AddRange(profiles.Select(p=>new RoutingOption{Id=p.Id,Name=p.Name+(p.Available?"":"（無法使用："+(p.Note??"尚未登入")+"）"),Available=true}));return choices.ToArray();}
        /// <summary>
        /// The current selection wins over the saved setting, which wins over "" (automatic). The
        /// previous values are recorded so RoutingProfileChanged can restore them later.
        /// </summary>
        void BindRoutingProfiles(RoutingResponse data){var primary=routingPrimary.SelectedValue as string??data.Settings.PrimaryProfile??"";var secondary=routingSecondary.SelectedValue as string??data.Settings.SecondaryProfile??"";var profiles=BuildRoutingProfiles(data);routingProfileChanging=true;routingPrimary.ItemsSource=RoutingProfileChoices(profiles,data.EffectivePrimary,"目前桌面帳號");routingSecondary.ItemsSource=RoutingProfileChoices(profiles,data.EffectiveSecondary,"codex-secondary");routingPrimary.SelectedValue=primary;routingSecondary.SelectedValue=secondary;previousPrimary=primary;previousSecondary=secondary;routingProfileChanging=false;}
        /// <summary>
        /// Choosing on one side the account the other side uses, with automatic resolved through
        /// the effective ids, moves the other side to this side's previous value, which swaps the
        /// two. For example, with primary A and secondary B, picking B as primary sets secondary to
        /// A. If the previous value was automatic, the effective id is used instead. The previous
        /// values are always refreshed at the end.
        /// </summary>
        void RoutingProfileChanged(bool primary){var changed=primary?routingPrimary.SelectedItem as RoutingOption:routingSecondary.SelectedItem as RoutingOption;var other=primary?routingSecondary.SelectedItem as RoutingOption:routingPrimary.SelectedItem as RoutingOption;if(routingProfileChanging||changed==null||other==null)return;MarkRoutingChanged();var selected=changed.Id;var effective=other.Id;if(string.IsNullOrEmpty(effective))effective=primary?routingData.EffectiveSecondary:routingData.EffectivePrimary;if(!string.IsNullOrEmpty(selected)&&string.Equals(selected,effective,StringComparison.OrdinalIgnoreCase)){var restored=primary?previousPrimary:previousSecondary;if(string.IsNullOrEmpty(restored))restored=primary?routingData.EffectivePrimary:routingData.EffectiveSecondary;routingProfileChanging=true;if(primary)routingSecondary.SelectedValue=restored??"";else routingPrimary.SelectedValue=restored??"";routingProfileChanging=false;}previousPrimary=((RoutingOption)routingPrimary.SelectedItem).Id;previousSecondary=((RoutingOption)routingSecondary.SelectedItem).Id;}
        /// <summary>
        /// The initial value is set before the handler is attached, so the callback fires only for
        /// later changes. A null selection is ignored.
        /// </summary>
        static ComboBox RoutingChoice(IEnumerable<RoutingOption> options,string value,Action<string>changed){var box=new ComboBox{ItemsSource=options,SelectedValuePath="Id",SelectedValue=value};box.SelectionChanged+=(s,e)=>{var option=box.SelectedItem as RoutingOption;if(option!=null)changed(option.Id);};return box;}
        /// <summary>
        /// Reads its arguments as alternating id and name, so Choices("a","A","b","B") yields two
        /// available options.
        /// </summary>
        static RoutingOption[]Choices(params string[] pairs){var list=new List<RoutingOption>();for(int i=0;i<pairs.Length;i+=2)list.Add(new RoutingOption{Id=pairs[i],Name=pairs[i+1],Available=true});return list.ToArray();}
        /// <summary>
        /// Uses an exact ordinal id match and falls back to the raw id when nothing matches.
        /// </summary>
        static string OptionName(IEnumerable<RoutingOption> options,string id){var match=options.FirstOrDefault(o=>o.Id==id);return match==null?id:match.ToString();}
        /// <summary>
        /// Rebuilds every card and clears percentBoxes, because the old boxes belong to discarded
        /// cards. The revealed card scrolls into view on its first Loaded event only, because the
        /// handler removes itself.
        /// </summary>
        void RenderRoutingRules(RoutingRule reveal=null){routingRows.Children.Clear();percentBoxes.Clear();routingAdd.IsEnabled=routingRules.Count<32&&routingData.Sources.Any(o=>!o.TargetOnly);if(routingRules.Count==0)routingRows.Children.Add(Caption("尚無規則，文字任務由主 Codex 處理。",13));for(int i=0;i<routingRules.Count;i++){var rule=routingRules[i];var card=RuleCard(rule,i);routingRows.Children.Add(card);if(rule==reveal){RoutedEventHandler loaded=null;loaded=(s,e)=>{card.Loaded-=loaded;card.BringIntoView();};card.Loaded+=loaded;}}}
    }
}
