/*
 * This part of the main window handles the chat screen: it builds the two-column shell, signs in
 * through a server-driven WebAuthn exchange, and renders conversations, messages, attachments and
 * artifacts. Two counters, listEpoch and viewEpoch, guard the async work. Each caller bumps a
 * counter before awaiting and drops its result if the value has changed since, so stale list
 * loads, debounced searches and post-logout continuations do nothing. ShowLogin tears down all of
 * this state. RenderTask shows a task while it runs, streaming partial text into a temporary
 * bubble; AddMessage then replaces that bubble with the final message and its controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace ObmeTia;

public sealed partial class MainWindow : Window
{
    private void BuildShell()
    {
        // The fixed 280-pixel column holds the sidebar, and the star column gives the chat pane
        // all remaining width.
        shell.ColumnDefinitions.Add(new() { Width = new(280, GridUnitType.Pixel) });
        shell.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        var sidebar = new DockPanel { Background = new SolidColorBrush(Color.FromRgb(247, 249, 253)), Margin = new(0) };
        Grid.SetColumn(sidebar, 0); shell.Children.Add(sidebar);
        var top = T("Aiod", 19, FontWeights.SemiBold, Brushes.Black, 18, 18, 12, 12);
        DockPanel.SetDock(top, Dock.Top); sidebar.Children.Add(top);
        var tools = new StackPanel { Margin = new(12, 0, 12, 12) };
        DockPanel.SetDock(tools, Dock.Top); sidebar.Children.Add(tools);
        var newTitle = new TextBox { Text = "新项目", Margin = new(0, 0, 0, 6) }; tools.Children.Add(newTitle);
        var create = Btn("＋ 新建项目", Blue, Brushes.White); create.Click += async (_, _) => { await CreateConversation(newTitle.Text); newTitle.Text = "新项目"; };
        tools.Children.Add(create);
        search.Margin = new(0, 14, 0, 6); search.ToolTip = "搜索标题、标签和消息";
        // Debounces search by 300 ms: each keystroke takes a new epoch, and only the call whose
        // epoch is still current after the delay reloads the list, so typing "abc" quickly
        // triggers one load.
        search.TextChanged += async (_, _) => { var epoch = ++listEpoch; await Task.Delay(300); if (epoch != listEpoch || !IsUsable) return; await LoadConversations(); };
        tools.Children.Add(search);
        conversations.BorderThickness = new(0); conversations.Background = Brushes.Transparent;
        // suppressFilterChange lets code refill or reselect the list without opening a
        // conversation, and index -1 (an empty or cleared selection) is ignored.
        conversations.SelectionChanged += async (_, _) => { if (suppressFilterChange || conversations.SelectedIndex < 0) return; await OpenConversation(conversations.SelectedIndex); };
        sidebar.Children.Add(conversations);
        var logout = Btn("退出登录", Brushes.Transparent, Brushes.DimGray, Logout); logout.Margin = new(12);
        DockPanel.SetDock(logout, Dock.Bottom); sidebar.Children.Add(logout);
        var right = new DockPanel(); Grid.SetColumn(right, 1); shell.Children.Add(right);
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(18, 12, 18, 8) };
        DockPanel.SetDock(toolbar, Dock.Top); right.Children.Add(toolbar);
        toolbar.Children.Add(T("模型", 12, FontWeights.Normal, Brushes.DimGray, 0, 8, 5, 0)); model.Width = 170; toolbar.Children.Add(model);
        toolbar.Children.Add(T("推理", 12, FontWeights.Normal, Brushes.DimGray, 12, 8, 5, 0)); effort.Width = 90; toolbar.Children.Add(effort);
        toolbar.Children.Add(T("速度", 12, FontWeights.Normal, Brushes.DimGray, 12, 8, 5, 0)); speed.Width = 100; toolbar.Children.Add(speed);
        var saveSettings = Btn("保存设置", Pale, Brushes.Black); saveSettings.Margin = new(12, 0, 0, 0);
        saveSettings.Click += async (_, _) => await SaveSettings();
        toolbar.Children.Add(saveSettings);
        messageScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; messageScroll.Content = messages;
        messageScroll.Padding = new(28, 12, 28, 15); right.Children.Add(messageScroll);
        var bottom = new StackPanel { Margin = new(18, 8, 18, 15) };
        DockPanel.SetDock(bottom, Dock.Bottom); right.Children.Add(bottom);
        activity.Header = "任务活动（轮询同步）"; activity.Content = activityItems; activity.Visibility = Visibility.Collapsed; activity.Margin = new(0, 0, 0, 6); bottom.Children.Add(activity);
        var statusLine = new DockPanel();
        status.Foreground = Brushes.DimGray; statusLine.Children.Add(status);
        stop.Content = "停止任务"; stop.Padding = new(10, 3, 10, 3); stop.Visibility = Visibility.Collapsed; stop.Click += async (_, _) => await StopTask();
        DockPanel.SetDock(stop, Dock.Right); statusLine.Children.Add(stop);
        bottom.Children.Add(statusLine);
        progress.Height = 4; progress.Minimum = 0; progress.Maximum = 100; progress.Visibility = Visibility.Collapsed; bottom.Children.Add(progress);
        input.AcceptsReturn = true; input.TextWrapping = TextWrapping.Wrap; input.MinHeight = 72; input.MaxHeight = 150;
        input.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; input.Margin = new(0, 8, 0, 5); bottom.Children.Add(input);
        filesText.Foreground = Brushes.DimGray; filesText.TextWrapping = TextWrapping.Wrap; bottom.Children.Add(filesText);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var pick = Btn("选择本地文件", Pale, Brushes.Black); pick.Click += (_, _) => PickFiles(); actions.Children.Add(pick);
        var transfer = Btn("从中转文件选择", Pale, Brushes.Black, PickTransfer); transfer.Margin = new(8, 0, 0, 0);
        actions.Children.Add(transfer);
        send = Btn("发送", Blue, Brushes.White); send.Margin = new(8, 0, 0, 0); send.Click += async (_, _) => await SendMessage(); actions.Children.Add(send);
        bottom.Children.Add(actions);
        // Each DockPanel lets its last child fill the leftover space, so the conversation list and
        // message scroller are moved to the end after the docked controls are added.
        sidebar.Children.Remove(conversations); sidebar.Children.Add(conversations);
        right.Children.Remove(messageScroll); right.Children.Add(messageScroll);
    }

    /// <summary>
    /// Asks the server for a challenge, has WebAuthn answer it, and posts the response back. On
    /// success it swaps the login panel for the shell, then loads capabilities before
    /// conversations.
    /// </summary>
    private async Task DoLogin()
    {
        loginStatus.Text = "正在连接并登录…";
        try
        {
            api = new(endpoint.Text, string.Empty);
            // mode.Text decides the flow: the label "注册" sends REGISTER and anything else sends
            // LOGIN.
            var started = await api.Post("/auth/start", ["mode"], mode.Text == "注册" ? "REGISTER" : "LOGIN");
            var challenge = Json.O(started, "challenge");
            var options = Json.O(challenge, "publicKey");
            Json.O(options, "user");
            WebAuthn.DecodeRequestOptions(options);
            var auth = await api.Post("/auth/complete", ["response", "response.type"], WebAuthn.ResponseJson(challenge), "authentication");
            // When the completion returns a passkey record with a credentialId, a dialog lets the
            // user add that passkey. Any failure in the dialog is swallowed, so it cannot undo a
            // sign-in that already succeeded.
            if (Json.O(auth, "passkey") is Dictionary<string, object> credential && credential.TryGetValue("credentialId", out var credentialObject))
            {
                var credentialId = Convert.ToString(credentialObject) ?? "";
                try { using var add = new PasskeyDlg(api, credentialId, account.Text); add.ShowDialog(); } catch { }
            }
            login.Visibility = Visibility.Collapsed; shell.Visibility = Visibility.Visible; Status("已连接，准备就绪");
            await LoadCapabilities(); await LoadConversations();
        }
        catch (Exception failure)
        {
            // Cleanup cancels the half-finished exchange on the server and then locally. Each step
            // ignores its own errors so the user still gets the failure message.
            try { if (api != null) await api.Post("/auth/cancel", "{}"); } catch { }
            try { await WebAuthn.Run("cancel", "{}"); } catch { }
            loginStatus.Text = "登录失败，请重试";
            MessageBox.Show(ApiClient.DescribeError(failure), Title);
        }
    }

    /// <summary>
    /// Returns to the login panel and clears every piece of session state. The epochs are bumped so
    /// pending async callbacks see a changed value and discard their results, owned windows are
    /// closed, and the API client is disposed.
    /// </summary>
    private void ShowLogin()
    {
        CloseJournal();
        quotaTimer.Stop(); quotaSummary.Text = "剩余额度：等待登录";
        archiveView = false; UpdateHistoryTabs();
        RevokeLocal(); CancelStream(); searchDelay.Stop();
        viewEpoch++; listEpoch++; taskTimer.Stop(); operation?.Cancel();
        api?.Dispose(); api = null;
        foreach (var window in OwnedWindows.Cast<Window>().ToArray()) window.Close();
        activeTask = null; current = null;
        messages.Children.Clear(); conversations.Items.Clear(); conversationData.Clear();
        localFiles.Clear(); attachedTransfers.Clear(); input.Clear(); UpdateFiles();
        activityItems.Children.Clear(); activity.Visibility = Visibility.Collapsed;
        SetBusy(false);
        shell.Visibility = Visibility.Collapsed; login.Visibility = Visibility.Visible; password.Clear();
    }

    private void ModelChanged(object sender, SelectionChangedEventArgs e) => FillModelOptions();
    /// <summary>
    /// Rebuilds the reasoning and speed choices from the selected model's Tag, the raw JSON object.
    /// With efforts [low, medium, high], index Math.Min(1, 2) = 1 picks medium; with one effort,
    /// index 0 is picked.
    /// </summary>
    private void FillModelOptions()
    {
        effort.Items.Clear(); speed.Items.Clear();
        var raw = (model.SelectedItem as ComboBoxItem)?.Tag as Dictionary<string, object>;
        if (raw != null)
        {
            foreach (var option in Json.A(raw, "supportedReasoningEfforts")) effort.Items.Add(new ComboBoxItem { Content = EffortLabel(Convert.ToString(option)), Tag = Convert.ToString(option) });
            foreach (var tierObject in Json.A(raw, "serviceTiers")) { var tier = Json.D(tierObject); speed.Items.Add(new ComboBoxItem { Content = Json.S(tier, "name", Json.S(tier, "id", "")), Tag = Json.S(tier, "id", "") }); }
        }
        if (effort.Items.Count > 0) effort.SelectedIndex = Math.Min(1, effort.Items.Count - 1);
        // A "标准" entry tagged "default" is always put first and selected, so speed has a value
        // even when the model lists no service tiers.
        speed.Items.Insert(0, new ComboBoxItem { Content = "标准", Tag = "default" }); speed.SelectedIndex = 0;
    }

    private void ApplyConversationSettings()
    {
        if (current == null) return;
        // Fallback values are used when the conversation record lacks a field, so older
        // conversations still select something.
        SelectModel(Json.S(current, "model", "gpt-5.6-sol"));
        SelectTag(effort, Json.S(current, "effort", "medium"));
        SelectTag(speed, Json.S(current, "service_tier", "default"));
    }

    private void PickFiles()
    {
        if (sending) return;
        var d = new OpenFileDialog { Multiselect = true, Title = "选择聊天附件" };
        if (d.ShowDialog(this) == true) AddAttachments(d.FileNames);
    }

    /// <summary>
    /// Fetches the server's file list and shows the picker. A later list load that bumps listEpoch
    /// during the request makes this call drop its result.
    /// </summary>
    private async Task PickTransfer()
    {
        if (sending) { Status("请等待当前任务完成"); return; }
        var epoch = ++listEpoch;
        var body = await api!.GetAsync("/chat/files");
        if (epoch != listEpoch) return;
        var loaded = Json.A(body, "data").Select(Json.D).ToList();
        var tunnel = Json.O(body, "tunnel");
        BatchPickerDlg.Subtitle = L("transferPanelSubtitle", "查看此设备附带的本地文件和中转文件");
        var selected = BatchPickerDlg.ChooseTransfers(this, loaded, tunnel, attachedTransfers).ToDictionary(x => Json.S(x, "id"));
        // The selection is rebuilt in two parts: selected server files in server order, plus
        // previously attached items that are still selected but absent from this listing. For
        // example, loaded {A,B}, attached {B,C} and selected {A,B,C} give [A,B,C] with no
        // duplicate B.
        var stillLoaded = loaded.Select(f => Json.S(f, "id")).Intersect(attachedTransfers.Select(t => Json.S(t, "id")));
        attachedTransfers = loaded.Where(f => selected.ContainsKey(Json.S(f, "id")))
            .Concat(attachedTransfers.Where(a => selected.ContainsKey(Json.S(a, "id")) && !stillLoaded.Contains(Json.S(a, "id")))).ToList();
        // A local file that shares an id with an attached transfer is dropped, so one id is never
        // sent both ways.
        localFiles = localFiles.Where(f => attachedTransfers.All(a => Json.S(a, "id") != Json.S(f, "id"))).ToList();
        UpdateFiles(); Status(attachedTransfers.Count == 0 && localFiles.Count == 0 ? "未选择中转文件" : "已选择中转文件");
    }

    private void UpdateFiles()
    {
        RenderAttachmentChips();
    }
    /// <summary>
    /// Redraws a polled task snapshot: the label goes to the status line, and the step and activity
    /// lists are rebuilt from scratch on every poll.
    /// </summary>
    private void RenderTask(Dictionary<string, object> t)
    {
        Status(Json.S(t, "label", "正在处理")); activityItems.Children.Clear();
        foreach (var s in Json.A(t, "steps")) { var x = Json.D(s); activityItems.Children.Add(T((Json.S(x, "status") == "completed" ? "✓ " : "○ ") + Json.S(x, "step"), 12, FontWeights.Normal)); }
        foreach (var a in Json.A(t, "activity")) { var x = Json.D(a); activityItems.Children.Add(T("• " + Json.S(x, "title") + (string.IsNullOrEmpty(Json.S(x, "detail")) ? "" : "\n  " + Json.S(x, "detail")), 12, FontWeights.Normal)); }
        activity.Visibility = activityItems.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Streaming text goes into the single bubble tagged "partial": it is updated in place if
        // present, otherwise created.
        var partial = Json.S(t, "partial_text"); if (!string.IsNullOrWhiteSpace(partial))
        {
            var transient = messages.Children.OfType<Border>().LastOrDefault(x => Convert.ToString(x.Tag) == "partial");
            if (transient != null)
            {
                // Keep a manually-read position still; otherwise keep following the stream.
                bool followTail = messageScroll.ScrollableHeight - messageScroll.VerticalOffset < 60;
                ((TextBlock)transient.Child).Text = partial;
                // Background priority lets the new text lay out first, so ScrollToEnd reaches the
                // true bottom.
                if (followTail) Dispatcher.BeginInvoke((Action)(() => messageScroll.ScrollToEnd()), DispatcherPriority.Background);
            }
            else AddBubble(partial, false, "partial");
        }
    }
    /// <summary>
    /// Renders one stored message. Any "partial" streaming bubble is removed first, so the final
    /// text replaces the preview instead of appearing twice.
    /// </summary>
    private void AddMessage(Dictionary<string, object> m)
    {
        if (m == null) return;
        var transient = messages.Children.OfType<Border>().Where(x => Convert.ToString(x.Tag) == "partial").ToList();
        foreach (var x in transient) messages.Children.Remove(x);
        string role = Json.S(m, "role");
        AddBubble(Json.S(m, "content"), role == "user", null);
        // The conversation id is captured now, so the branch, edit and regenerate buttons act on
        // the conversation shown when the message was drawn.
        var bar = new WrapPanel(); string cid = Json.S(current, "id");
        bar.Children.Add(ActionButton("复制", async () => await Copy(Json.S(m, "content"))));
        bar.Children.Add(ActionButton("分支", () => MessageAction(m, cid, "branch")));
        bar.Children.Add(ActionButton(role == "user" ? "编辑重问" : "重新生成", () => MessageAction(m, cid, role == "user" ? "edit" : "regenerate")));
        messages.Children.Add(bar);
        foreach (var a in Json.A(m, "attachments"))
        {
            var f = Json.D(a);
            AddMeta("📎 " + Json.S(f, "name") + " · " + SizeText(Json.L(f, "size", 0)), role == "user");
        }
        foreach (var aObject in Json.A(m, "artifacts"))
        {
            var f = Json.D(aObject);
            var actions = new WrapPanel();
            actions.Children.Add(ActionButton("↓ " + Json.S(f, "name") + " · " + SizeText(Json.L(f, "size", 0)), async () => await DownloadArtifact(f)));
            string url = Json.S(f, "url");
            // Downloads the artifact with a bearer header built from CsrfToken and wraps it in a
            // page carrying no-referrer and the HtmlPreview content-security policy. Content whose
            // mime type contains "svg" is inserted as markup; anything else is HTML-encoded inside
            // a pre block and shown as text.
            actions.Children.Add(ActionButton("预览", async () => { using var preview = await api!.SendAsync(new(HttpMethod.Get, api.Base + url) { Headers = { Authorization = new("Bearer", api.CsrfToken) } }); var content = await preview.Content.ReadAsStringAsync(); string head = "<!doctype html><meta charset=utf-8><meta name=\"referrer\" content=\"no-referrer\"><meta http-equiv=\"Content-Security-Policy\" content=\"" + HtmlPreview.Policy + "\">"; new PreviewDlg(Json.S(f, "name"), (Json.S(f, "mime_type").Contains("svg") ? head + content : head + "<pre style='white-space:pre-wrap;text-align:left;padding:14px;font:14px Consolas,monospace'>" + WebUtility.HtmlEncode(content) + "</pre>")).ShowDialog(); }));
            actions.Children.Add(ActionButton("重命名", () => RenameArtifact(f, url)));
            actions.Children.Add(ActionButton("版本历史", async () =>
            {
                var body = await api!.GetAsync("/artifacts/" + Json.S(f, "id") + "/versions");
                var versions = Json.A(body, "data").Select(Json.D).ToList();
                // The rows follow the order of versions, so a list index maps straight to
                // versions[i] in the restore handler. created_at is Unix milliseconds, shown in
                // local time.
                var rows = versions.Select(v => new ListBoxItem { Content = "v" + Json.S(v, "version_number") + " · " + Json.S(v, "filename") + " · " + SizeText(Json.L(v, "size", 0)) + "\n" + DateTimeOffset.FromUnixTimeMilliseconds(Json.L(v, "created_at", 0)).ToLocalTime(), Padding = new(8), Margin = new(0, 0, 0, 5) }).ToList();
                var w = OwnedWindow("产物历史 · " + Json.S(f, "name"), 520, 360);
                var list = new ListBox { BorderThickness = new(0, 0, 0, 1), BorderBrush = LineBrush }; foreach (var r in rows) list.Items.Add(r);
                var restore = Btn("恢复所选版本", Pale, Brushes.Black, async () =>
                {
                    if (list.SelectedIndex < 0) return; int i = list.SelectedIndex; var version = versions[i];
                    await api.Post("/artifacts/" + Json.S(f, "id") + "/restore", new Dictionary<string, object?> { { "artifact_version", Json.S(version, "id") } });
                    // The window closes before messages reload, so the restored version shows up
                    // in the chat.
                    w.Close(); await ReloadMessages();
                });
                var root = new DockPanel { Margin = new(12) }; DockPanel.SetDock(restore, Dock.Bottom); root.Children.Add(restore); root.Children.Add(list); w.Content = root; w.Show();
            }));
            messages.Children.Add(actions); AddThumbnail(f);
        }
    }

    /// <summary>
    /// Appends one bubble. User bubbles are right-aligned and outlined, while assistant bubbles
    /// stretch and get ExecuteLocal as a callback. Partial bubbles are a plain TextBlock so
    /// RenderTask can overwrite their Text.
    /// </summary>
    private void AddBubble(string text, bool userBubble, string? tag)
    {
        // Measured before the add, because the new bubble raises ScrollableHeight. Following
        // happens only when the view was within 60 pixels of the bottom, so a reader who scrolled
        // up is not pulled down.
        bool followTail = messageScroll.ScrollableHeight - messageScroll.VerticalOffset < 60;
        var label = tag == "partial" ? new System.Windows.Controls.TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 15, LineHeight = 25 } : RichMessage.Build(text, userBubble, userBubble ? null : ExecuteLocal);
        var b = new Border { Child = label, Background = userBubble ? new SolidColorBrush(Color.FromRgb(234, 241, 255)) : Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(217, 229, 250)), BorderThickness = new(userBubble ? 1 : 0), CornerRadius = userBubble ? new(18, 18, 5, 18) : new(12), Padding = new(18, 14, 18, 14), Margin = new(userBubble ? 58 : 0, 12, userBubble ? 0 : 12, 16), HorizontalAlignment = userBubble ? HorizontalAlignment.Right : HorizontalAlignment.Stretch, MaxWidth = 900, Tag = tag };
        messages.Children.Add(b);
        if (followTail) Dispatcher.BeginInvoke((Action)(() => messageScroll.ScrollToEnd()), DispatcherPriority.Background);
    }

    /// <summary>
    /// A 120-pixel margin on the opposite side pushes user metadata right and assistant metadata
    /// left, matching the bubbles.
    /// </summary>
    private void AddMeta(string text, bool user) => messages.Children.Add(T(text, 11, FontWeights.Normal, Brushes.DimGray, user ? 120 : 8, 0, user ? 0 : 120, 5));
    /// <summary>
    /// The bar is indeterminate only when busy with no local files; otherwise it stays determinate
    /// on the 0–100 range set in BuildShell.
    /// </summary>
    private void SetBusy(bool busy) { send.IsEnabled = !busy; progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed; progress.IsIndeterminate = busy && localFiles.Count == 0; stop.Visibility = busy ? Visibility.Visible : Visibility.Collapsed; }
    private void Status(string text) => status.Text = text;
}
