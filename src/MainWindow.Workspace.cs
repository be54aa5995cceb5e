/*
 * Builds the main window's two-column workspace and holds the helpers behind its buttons. The left
 * column is the sidebar: navigation, a debounced conversation search, the conversation list and an
 * account footer. The right column is the chat area: a top bar, the message scroll view and a
 * composer for text, attachments and sending. Button and menu handlers share one error path, so an
 * exception from an async action reaches HandleApiError rather than escaping the click. The
 * conversation menu and the settings dialog read the `current` conversation, send changes through
 * `api`, and replace `current` with the server's reply before reloading the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using Media = System.Windows.Media;

namespace ObmeTia
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Expects `shell`, `search`, `conversations`, `input`, `messages` and the other fields to
        /// already exist; this only configures and places them, then shows the welcome view last.
        /// </summary>
        private void BuildWorkspace()
        {
            // The 248-pixel sidebar width is repeated in the toggle handler, which restores this
            // column to 248 when the sidebar is shown again.
            shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(248) });
            shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            shell.Background = new SolidColorBrush(Color.FromRgb(225, 231, 240));

            var side = new DockPanel { Background = new SolidColorBrush(Color.FromRgb(243, 245, 249)), Margin = new Thickness(0, 0, 1, 0) };
            shell.Children.Add(side);

            var header = new StackPanel { Margin = new Thickness(14, 20, 14, 8) };
            DockPanel.SetDock(header, Dock.Top);
            side.Children.Add(header);
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 4, 0, 22) };
            titleRow.Children.Add(new Image { Source = (ImageSource)Application.Current.Resources["AiodIcon"], Width = 34, Height = 34, Margin = new Thickness(0, 0, 11, 0) });
            titleRow.Children.Add(T("Aiod", 25, FontWeights.SemiBold, new SolidColorBrush(Color.FromRgb(32, 45, 66))));
            header.Children.Add(titleRow);
            // Each nav entry goes through ActionButton, so a failing request in these actions is
            // reported instead of being lost in the async click handler.
            header.Children.Add(NavButton("\uE710", "新对话", async () => { await NewConversation(); }));
            header.Children.Add(NavButton("\uE8B7", "文件中转", async () => await PrivateLibrary()));
            header.Children.Add(NavButton("\uE895", "传输队列", async () => await ShowTransferQueue()));
            header.Children.Add(NavButton("\uE72E", "本机权限", async () => await LocalPermissions()));
            header.Children.Add(NavButton("\uE823", "运行中的任务", async () => await ShowTasks()));
            header.Children.Add(HistoryTabs());
            // The margin must be set before HintField is called, because the hint's position is
            // computed from the field's margin at that moment.
            search.Margin = new Thickness(0, 16, 0, 12); search.Padding = new Thickness(9);
            search.ToolTip = "搜索对话内容、标题、标签"; header.Children.Add(HintField(search, "搜索对话…"));
            header.Children.Add(historyHeading);
            // Each keystroke stops and restarts the timer, so the conversation list reloads only
            // once typing pauses for the timer's interval.
            search.TextChanged += delegate { searchDelay.Stop(); searchDelay.Start(); };
            // The tick stops the timer first, so one pause in typing gives exactly one reload;
            // reload errors go to HandleApiError.
            searchDelay.Tick += async delegate { searchDelay.Stop(); try { await LoadConversations(); } catch (Exception ex) { HandleApiError(ex); } };
            var footer = new StackPanel { Margin = new Thickness(14) };
            DockPanel.SetDock(footer, Dock.Bottom);
            side.Children.Add(footer);
            footer.Children.Add(new Border { Child = quotaSummary, Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(223, 230, 239)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(7, 9, 7, 9), Margin = new Thickness(0, 0, 0, 10) });
            footer.Children.Add(NavButton("\uE77B", "账户与服务", async () => await OpenAccount()));
            footer.Children.Add(NavButton("\uE8AC", "退出登录", async () => await Logout()));

            conversations.BorderThickness = new Thickness(0); conversations.Background = Brushes.Transparent; conversations.Margin = new Thickness(10, 0, 10, 0);
            conversations.SelectionChanged += ConversationSelected;
            side.Children.Add(conversations);

            // The chat column is added to column 1, the star-sized column, so it takes all width
            // the sidebar leaves.
            var chat = new DockPanel { Background = Brushes.White }; Grid.SetColumn(chat, 1); shell.Children.Add(chat);
            var topBar = new DockPanel { Margin = new Thickness(24, 17, 24, 17), Background = Brushes.White };
            var topBorder = new Border { Child = topBar, BorderBrush = new SolidColorBrush(Color.FromRgb(237, 240, 245)), BorderThickness = new Thickness(0, 0, 0, 1) };
            DockPanel.SetDock(topBorder, Dock.Top); chat.Children.Add(topBorder);
            var overflow = ActionButton("•••", async () => await ConversationMenu()); DockPanel.SetDock(overflow, Dock.Right); topBar.Children.Add(overflow);
            // Hiding collapses the sidebar and sets column 0 to width 0; the panel's right margin
            // of 1 is hidden along with it.
            var toggle = ActionButton("☰", delegate { var show = side.Visibility == Visibility.Collapsed; side.Visibility = show ? Visibility.Visible : Visibility.Collapsed; shell.ColumnDefinitions[0].Width = new GridLength(show ? 248 : 0); return Task.FromResult(0); });
            toggle.ToolTip = "展开 / 收起侧栏"; toggle.Margin = new Thickness(0, 0, 14, 0); DockPanel.SetDock(toggle, Dock.Left); topBar.Children.Add(toggle);
            conversationTitle.VerticalAlignment = VerticalAlignment.Center; topBar.Children.Add(conversationTitle);

            // MaxWidth 880 matches the message column, so the composer and the messages line up on
            // wide windows.
            var composer = new Border { Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(192, 205, 223)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(20), Padding = new Thickness(16), Margin = new Thickness(24, 8, 24, 20), Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Color.FromRgb(56, 75, 103), BlurRadius = 15, ShadowDepth = 3, Opacity = 0.13 } }; composer.MaxWidth = 880; Theme.Card(composer);
            DockPanel.SetDock(composer, Dock.Bottom); chat.Children.Add(composer);
            var box = new StackPanel(); composer.Child = box;
            activity.Header = "任务活动";
            // The activity list scrolls after 200 pixels and starts collapsed, so it takes no
            // space until something shows it.
            activity.Content = new ScrollViewer { Content = activityItems, MaxHeight = 200, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            activity.Visibility = Visibility.Collapsed;
            box.Children.Add(activity);
            status.Foreground = Brushes.DimGray; status.TextWrapping = TextWrapping.Wrap; box.Children.Add(status);
            progress.Height = 3;
            progress.Visibility = Visibility.Collapsed;
            box.Children.Add(progress);
            filesText.TextWrapping = TextWrapping.Wrap; filesText.Foreground = Brushes.SlateGray; box.Children.Add(filesText);
            // AcceptsReturn lets Shift+Enter insert a newline; plain Enter is intercepted in the
            // key handler below.
            input.AcceptsReturn = true; input.TextWrapping = TextWrapping.Wrap; input.MinHeight = 65; input.MaxHeight = 160; input.BorderThickness = new Thickness(0); input.Background = Brushes.Transparent; input.FontSize = 15; input.Padding = new Thickness(2, 10, 2, 10); input.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; input.ToolTip = "输入消息 · Enter 发送，Shift+Enter 换行";
            box.Children.Add(HintField(input, "发送消息，或拖入文件…"));
            // Ctrl+V first offers the clipboard to PasteAttachment and marks the key handled with
            // its result. Enter without Shift sends only while no send is running; during a send,
            // and with Shift held, the key falls through and inserts a newline.
            input.PreviewKeyDown += async (s, e) => { if (e.Key == Key.V && ((Keyboard.Modifiers & ModifierKeys.Control) != 0)) { e.Handled = await PasteAttachment(); return; } if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0 && !sending) { e.Handled = true; await SendMessage(); } };
            input.AllowDrop = true;
            // Only file drops get the Copy cursor; any other dragged data is refused.
            input.PreviewDragOver += (s, e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
            // Dropped paths go straight to the attachment list; non-file drops are left unhandled.
            input.PreviewDrop += (s, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) { e.Handled = true; AddAttachments((string[])e.Data.GetData(DataFormats.FileDrop)); } };
            // Also catches paste actions that don't come from the Ctrl+V key, such as the text
            // box's own context menu.
            DataObject.AddPastingHandler(input, PasteAttachment);
            box.Children.Add(attachmentChips);
            var bar = new DockPanel(); box.Children.Add(bar);
            // The menu is rebuilt on each click and anchored to the input box by ShowMenu.
            var plus = ActionButton("＋", delegate {
                var menu = new ContextMenu();
                AddMenu(menu, "添加本地文件", delegate { PickFiles(); return Task.FromResult(0); });
                AddMenu(menu, "从中转文件选择", async () => await AttachFiles());
                AddMenu(menu, "图片处理：分析图片 / 提取文字", async () => await ChooseImageHandling());
                AddMenu(menu, "语音转文字（本机）", async () => await SpeechInput());
                // Clearing is ignored while a message is sending, so the attachments of that send
                // stay in place until it finishes.
                AddMenu(menu, "清除待发附件", delegate { if (!sending) { localFiles.Clear(); attachedTransfers.Clear(); UpdateFiles(); } return Task.FromResult(0); });
                ShowMenu(menu); return Task.FromResult(0); });
            DockPanel.SetDock(plus, Dock.Left); bar.Children.Add(plus);
            // Send and stop share the right edge of the bar; stop starts collapsed.
            send = ActionButton("↑", async () => await SendMessage()); send.Width = 40; send.Height = 40; send.FontSize = 20; send.HorizontalContentAlignment = HorizontalAlignment.Center; send.ToolTip = "发送消息（Enter）"; send.Background = Blue; send.Foreground = Brushes.White; DockPanel.SetDock(send, Dock.Right); bar.Children.Add(send);
            stop = ActionButton("■ 停止", async () => await StopTask()); stop.Visibility = Visibility.Collapsed; DockPanel.SetDock(stop, Dock.Right); bar.Children.Add(stop);
            modelMenu.Content = "模型与设置"; modelMenu.BorderThickness = new Thickness(0); modelMenu.Background = Brushes.Transparent; modelMenu.HorizontalAlignment = HorizontalAlignment.Right; modelMenu.Padding = new Thickness(12, 6, 12, 6);
            modelMenu.Click += delegate { SettingsDialog(); };
            bar.Children.Add(modelMenu);

            messages.MaxWidth = 880;
            messageScroll.Content = messages;
            messageScroll.Padding = new Thickness(28, 8, 28, 16);
            messageScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            chat.Children.Add(messageScroll);
            // Scrolls by the raw wheel delta in pixels and clamps only at the top. For example, an
            // offset of 50 with a delta of +120 asks for max(0, −70) = 0.
            messageScroll.PreviewMouseWheel += (sender, e) =>
            {
                // A zero delta would not move anything, so the event is left to the default
                // handler.
                if (e.Delta == 0) return;
                messageScroll.ScrollToVerticalOffset(Math.Max(0, messageScroll.VerticalOffset - e.Delta));
                e.Handled = true;
            };
            ShowWelcome();
        }

    private void ShowMenu(ContextMenu menu) { menu.PlacementTarget = input; menu.IsOpen = true; }
        /// <summary>
        /// Every action's exception goes to HandleApiError, because a failure inside an async void
        /// click handler would otherwise go unreported. The content is left-aligned so labels line
        /// up in the sidebar.
        /// </summary>
        private Button ActionButton(string text, Func<Task> action) { var b = Btn(text, Brushes.Transparent, Brushes.DimGray); b.HorizontalContentAlignment = HorizontalAlignment.Left; b.Margin = new Thickness(0, 2, 0, 2); b.Click += async delegate { try { await action(); } catch (Exception ex) { HandleApiError(ex); } }; return b; }
        /// <summary>
        /// Menu items use the same error path as ActionButton.
        /// </summary>
        private void AddMenu(ContextMenu menu, string title, Func<Task> action) { var item = new MenuItem { Header = title }; item.Click += async delegate { try { await action(); } catch (Exception ex) { HandleApiError(ex); } }; menu.Items.Add(item); }
        /// <summary>
        /// Returns null when the dialog is closed without pressing OK, and callers use null to mean
        /// "do nothing". An OK with an empty box returns an empty string, which is still sent.
        /// </summary>
        private string Prompt(string title, string label, string value) { var dialog = new Window { Owner = this, Title = title, Width = 500, Height = 260, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize }; var box = new StackPanel { Margin = new Thickness(22) }; box.Children.Add(T(label, 14, FontWeights.Normal)); var text = new TextBox { Text = value, Margin = new Thickness(0, 12, 0, 12), Padding = new Thickness(8), AcceptsReturn = true, Height = 80, TextWrapping = TextWrapping.Wrap }; box.Children.Add(text); var ok = Btn("确定", Blue, Brushes.White); ok.Click += delegate { dialog.DialogResult = true; }; box.Children.Add(ok); dialog.Content = box; return dialog.ShowDialog() == true ? text.Text : null; }

        /// <summary>
        /// The conversation is captured as `c` when the menu opens, so every item acts on that
        /// conversation's id and flags even if the selection changes later. Each action PATCHes one
        /// field, and the favorite and archive items send the inverse of the captured flag. Archive
        /// and restore ask for confirmation first. Export asks the server for a markdown export and
        /// saves it under "sequence-title.md", for example sequence 7 and title "Notes" give
        /// "7-Notes.md".
        /// </summary>
        private Task ConversationMenu() { if (current == null) return Task.FromResult(0); var c = current; var id = Json.S(c, "id"); var menu = new ContextMenu(); AddMenu(menu, "重命名", async () => { var t = Prompt("重命名对话", "标题", Json.S(c, "title")); if (t != null) { current = await api.Patch("/chat-history/chats/" + Uri.EscapeDataString(id), new Dictionary<string, object> { { "title", t } }); await LoadConversations(); UpdateTitle(); } }); AddMenu(menu, Json.B(c, "favorite") ? "取消收藏" : "收藏", async () => { current = await api.Patch("/chat-history/chats/" + Uri.EscapeDataString(id), new Dictionary<string, object> { { "favorite", !Json.B(c, "favorite") } }); await LoadConversations(); UpdateTitle(); }); AddMenu(menu, "设置标签", async () => { var t = Prompt("设置标签", "多个标签建议用英文逗号分隔", Json.S(c, "tags")); if (t != null) { current = await api.Patch("/chat-history/chats/" + Uri.EscapeDataString(id), new Dictionary<string, object> { { "tags", t } }); await LoadConversations(); } }); AddMenu(menu, Json.B(c, "archived") ? "恢复对话" : "归档对话", async () => { var confirmed = await Confirm(Json.B(c, "archived") ? "恢复对话" : "归档对话", Json.B(c, "archived") ? "该对话将从默认列表恢复显示。" : "归档后默认不显示在历史列表中。", Json.B(c, "archived") ? "恢复" : "归档"); if (!confirmed) return; current = await api.Patch("/chat-history/chats/" + Uri.EscapeDataString(id), new Dictionary<string, object> { { "archived", !Json.B(c, "archived") } }); await LoadConversations(); }); AddMenu(menu, "导出 Markdown", async () => { var export = await api.Post("/chat-history/chats/" + Uri.EscapeDataString(id) + "/exports", new Dictionary<string, object> { { "format", "markdown" } }); await DownloadNamed(Json.S(export, "download_url"), Json.I(c, "sequence") + "-" + Json.S(c, "title") + ".md"); }); ShowMenu(menu); return Task.FromResult(0); }
        /// <summary>
        /// `selected` and `client` record the conversation and API client at the time of opening,
        /// so a save can tell whether either has changed since.
        /// </summary>
        private void SettingsDialog() { if (current == null) { Status("请先选择或新建对话。"); return; } var selected = current; var client = api; var w = new Window { Owner = this, Title = "模型与对话设置", Width = 480, Height = 650, WindowStartupLocation = WindowStartupLocation.CenterOwner }; var box = new StackPanel { Margin = new Thickness(24) };
            w.Content = new ScrollViewer { Content = box, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            // The model, effort and speed controls are shared fields placed into this dialog. A
            // NaN width makes them size to the panel instead of keeping a fixed width.
            foreach (var item in new[] { Tuple.Create("模型", (Control)model), Tuple.Create<string, Control>("思考强度", effort), Tuple.Create<string, Control>("速度", speed) }) { box.Children.Add(LabelText(item.Item1)); item.Item2.Width = double.NaN; item.Item2.Padding = new Thickness(7); box.Children.Add(item.Item2); }
            box.Children.Add(T("较高思考强度适合复杂任务；标准速度不额外请求快速服务。", 12, FontWeights.Normal, Brushes.Gray, 0, 8, 0, 0));
            // Labels and values pair by index, so the stored value "medium" selects the label 适中.
            var verbosity = Choice(box, "输出详细程度", new[] { "简洁", "适中", "详细" }, new[] { "low", "medium", "high" }, Json.S(current, "verbosity", "medium"));
            var showSummary = Choice(box, "公开推理摘要", new[] { "自动", "简洁", "详细", "不显示" }, new[] { "auto", "concise", "detailed", "none" }, Json.S(current, "reasoning_summary", "detailed"));
            var net = new CheckBox { Content = "允许聊天任务联网（服务器）", IsChecked = Json.B(current, "network_enabled"), Margin = new Thickness(0, 18, 0, 8) };
            box.Children.Add(net);
            var regional = new CheckBox { Content = "允许借助广州节点访问资料", IsChecked = Json.B(current, "regional_search_enabled") };
            box.Children.Add(regional);
            box.Children.Add(T("仅修改本次对话，不改变官方客户端全局设置。联网并不保证所有网站可访问。", 12, FontWeights.Normal, Brushes.Gray, 0, 12, 0, 10));
            box.Children.Add(T("云端任务与本机访问分别授权。本机脚本执行需要完全访问权限及操作确认；该权限包含本机网络访问。", 12, FontWeights.Normal, Brushes.SlateGray, 0, 0, 0, 10));
            box.Children.Add(ActionButton("保存", async delegate {
                // Drops the save if the account client or the selected conversation changed after
                // the dialog opened, or if the dialog already has a result, so settings never land
                // on another conversation.
                if (client != api || selected != current || w.DialogResult != null) return;
                // Reached only if both the current and the captured conversation are null. The
                // exception is shown through ActionButton's error path.
                if (selected == null) throw new InvalidOperationException("该对话已不可用，设置未保存。");
                // A speed with no selection is sent as an empty string; the other combos are read
                // without a null check, so they need a selection.
                var updated = await client.Patch("/chat-history/chats/" + Uri.EscapeDataString(Json.S(selected, "id")), new Dictionary<string, object> {
                    { "model", ((ComboBoxItem)model.SelectedItem).Content.ToString() },
                    { "effort", ((ComboBoxItem)effort.SelectedItem).Tag.ToString() },
                    { "service_tier", speed.SelectedItem == null ? "" : ((ComboBoxItem)speed.SelectedItem).Tag.ToString() },
                    { "verbosity", ((ComboBoxItem)verbosity.SelectedItem).Tag.ToString() },
                    { "reasoning_summary", ((ComboBoxItem)showSummary.SelectedItem).Tag.ToString() },
                    { "network_enabled", net.IsChecked == true },
                    { "regional_search_enabled", regional.IsChecked == true }
                });
                // Checked again after the request, because the user may have switched
                // conversations while the PATCH was running; the server result is then dropped.
                if (client != api || selected != current || w.DialogResult != null) return;
                // `current` is replaced by the server's copy before the title and list refresh, so
                // both show the saved values.
                current = updated; UpdateTitle(); await LoadConversations(); Info("设置已保存"); w.Close();
            }));
            w.Closed += delegate { CloseLocalMenus(); };
            w.ShowDialog();
        }
        /// <summary>
        /// Index 0 is selected first so the combo has a selection before SelectTag runs. `values`
        /// must be at least as long as `labels`, or the loop indexes past its end.
        /// </summary>
        private ComboBox Choice(Panel box, string label, string[] labels, string[] values, string selected) { box.Children.Add(LabelText(label)); var combo = new ComboBox { Padding = new Thickness(6) }; for (var i = 0; i < labels.Length; i++) combo.Items.Add(new ComboBoxItem { Content = labels[i], Tag = values[i] }); combo.SelectedIndex = 0; SelectTag(combo, selected); box.Children.Add(combo); return combo; }
        /// <summary>
        /// With no conversation the button reads 模型与设置; otherwise it shows "model · effort", for
        /// example "high" becomes "… · 高".
        /// </summary>
        private void UpdateTitle() { conversationTitle.Text = current == null ? "新对话" : Json.S(current, "title"); modelMenu.Content = current == null ? "模型与设置" : Json.S(current, "model") + " · " + EffortLabel(Json.S(current, "effort")); }
        /// <summary>
        /// Values not in the table are shown unchanged, so "turbo" displays as "turbo".
        /// </summary>
        private static string EffortLabel(string value) { return value == "low" ? "低" : value == "medium" ? "中" : value == "high" ? "高" : value == "xhigh" ? "更高" : value == "max" ? "最高" : value == "ultra" ? "极高" : value; }
        /// <summary>
        /// The URL is checked before any request. A name with illegal file-name characters has them
        /// replaced by spaces and is trimmed, so "3-a/b?.md" becomes "3-a b .md". The bytes are
        /// fetched only after a save path is chosen, and a cancelled dialog downloads nothing. The
        /// whole file is held in memory before writing.
        /// </summary>
        private async Task DownloadNamed(string url, string name) { if (!IsApiUrl(url)) throw new InvalidOperationException("下载地址无效"); if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) name = Regex.Replace(name, "[\\\\/:*?\\\"<>|\\x00-\\x1f]", " ").Trim(); SaveFileDialog dialog = new SaveFileDialog { FileName = name, Filter = "All files (*.*)|*.*" }; if (dialog.ShowDialog(this) != true) return; var bytes = await api.Bytes(url); File.WriteAllBytes(dialog.FileName, bytes); Info("已保存"); }
        /// <summary>
        /// The server's task list is fetched before the window opens, so a failed request shows no
        /// window. The local session block appears only when NativeAgent has a current session; its
        /// empty bordered Border is just a divider line. Stopping the local task closes the window
        /// when FindRunningTask finds nothing, and otherwise opens a fresh list. Each server task
        /// shows status and origin, excerpt and a brief error. Its cancel button POSTs an empty
        /// body to that task's cancel endpoint and closes the window. The label reads 正在取消… once
        /// cancel_requested is set.
        /// </summary>
        private async Task ShowTasks() { var window = new Window { Owner = this, Title = "运行中的任务", Width = 620, Height = 600, WindowStartupLocation = WindowStartupLocation.CenterOwner }; var box = new StackPanel { Margin = new Thickness(16) }; window.Content = new ScrollViewer { Content = box, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; var runs = await api.List("/running-tasks"); box.Children.Add(T(runs.Count == 0 ? "当前没有正在运行的任务。" : "共 " + runs.Count + " 个任务", 16, FontWeights.SemiBold)); var localSession = NativeAgent.CurrentSession; if (localSession != null) { var localBox = new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(231, 234, 239)), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 12, 0, 8) }; var localPanel = new StackPanel { Margin = new Thickness(0, 14, 0, 0) }; localPanel.Children.Add(T("本机 Codex 任务（仅当前窗口）", 15, FontWeights.SemiBold, Brushes.DimGray)); localPanel.Children.Add(T("状态：" + (localSession.IsPaused ? "暂停" : "运行"), 13, FontWeights.Normal, Brushes.Gray, 10, 0, 0, 6)); localPanel.Children.Add(T("运行与空闲会话都会保留；空闲会话最多保留 60 秒，期间可再次发送。", 12, FontWeights.Normal, Brushes.Gray)); var cancelLocal = ActionButton("停止本机任务", async () => { await NativeAgent.Cancel(); var running = await FindRunningTask(); if (running == null) window.Close(); else await ShowTasks(); }); localPanel.Children.Add(cancelLocal); var pauseLocal = ActionButton(localSession.IsPaused ? "继续本机任务" : "暂停本机任务", async () => { var app = Application.Current as App; if (app != null) await app.ToggleNativeSession(); window.Close(); }); localPanel.Children.Add(pauseLocal); box.Children.Add(localBox); box.Children.Add(localPanel); } foreach (var run in runs) { var item = run as Dictionary<string, object>; var outer = new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(231, 234, 239)), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 12, 0, 8) }; var panel = new StackPanel(); panel.Children.Add(T(Json.S(item, "status") + " · " + PublicOriginLabel(item), 13, FontWeights.Normal, Brushes.Gray, 0, 2, 0, 4)); panel.Children.Add(T(Text(Json.S(item, "assistant_excerpt")), 14, FontWeights.Normal, null, 0, 0, 0, 4)); panel.Children.Add(T(BriefError(Json.S(item, "error_message")), 12, FontWeights.Normal, Brushes.Gray, 0, 0, 0, 4)); var button = Btn(run != null && Json.B(run, "cancel_requested") ? "正在取消…" : "取消任务", Media.Brushes.Transparent, RedBrush); button.HorizontalAlignment = HorizontalAlignment.Left; button.Margin = new Thickness(0, 6, 0, 0); button.Click += async delegate { try { await api.Post("/running-tasks/" + Uri.EscapeDataString(Json.S(item, "id")) + "/cancel", new Dictionary<string, object>()); window.Close(); } catch (Exception ex) { HandleApiError(ex); } }; panel.Children.Add(button); outer.Child = panel; box.Children.Add(outer); }
            window.ShowDialog(); }
        /// <summary>
        /// After the first call `eventStream` is null, so repeated calls skip the cancel and
        /// dispose; `streamingId` is cleared on every call.
        /// </summary>
        private void CancelStream() { if (eventStream != null) { eventStream.Cancel(); eventStream.Dispose(); eventStream = null; } streamingId = null; }
        /// <summary>
        /// The hint is drawn over the text box and ignores hit testing, so clicks still reach the
        /// field. Its offset is the field's left and top margin plus 12 and 11 pixels. It shows
        /// only while the text is empty, and refresh runs once at setup for any preset text.
        /// </summary>
        private Grid HintField(TextBox field, string hint) { var grid = new Grid(); grid.Children.Add(field); var l = new TextBlock { Text = hint, Foreground = new SolidColorBrush(Color.FromRgb(137, 148, 165)), IsHitTestVisible = false, Margin = new Thickness(field.Margin.Left + 12, field.Margin.Top + 11, 12, 0), VerticalAlignment = VerticalAlignment.Top, FontSize = 13 }; grid.Children.Add(l); Action refresh = delegate { l.Visibility = string.IsNullOrEmpty(field.Text) ? Visibility.Visible : Visibility.Collapsed; }; field.TextChanged += delegate { refresh(); }; refresh(); return grid; }
        /// <summary>
        /// The text content is replaced by a glyph-and-title panel, so the title is set as the
        /// automation name for screen readers to announce the button.
        /// </summary>
        private Button NavButton(string glyph, string title, Func<Task> action) { var b = ActionButton(title, action); b.Padding = new Thickness(12, 9, 12, 9); b.Margin = new Thickness(0, 3, 0, 3); b.Foreground = new SolidColorBrush(Color.FromRgb(56, 70, 91)); var panel = new StackPanel { Orientation = Orientation.Horizontal }; panel.Children.Add(new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 16, Width = 29, VerticalAlignment = VerticalAlignment.Center }); panel.Children.Add(new TextBlock { Text = title, FontSize = 13, VerticalAlignment = VerticalAlignment.Center }); b.Content = panel; AutomationProperties.SetName(b, title); return b; }
    }
}
