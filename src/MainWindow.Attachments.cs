/*
 * Adds the main window's welcome screen, conversation list rows, quota refresh, stop and cancel
 * hooks, window-close cleanup, and a modal picker that adds library files to the pending
 * attachments. Code that awaits the server captures the current ApiClient (and, in the picker, the
 * view epoch) before the call. It then checks them again on return, so a reply that arrives after
 * the client or view has changed is dropped. The picker keeps its selections in a dictionary keyed
 * by file id and merges them into attachedTransfers only when the user confirms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace ObmeTia;

public sealed partial class MainWindow : Window
{
    private static readonly Brush Blue = new SolidColorBrush(Color.FromRgb(49, 93, 230));
    private static readonly Brush Pale = new SolidColorBrush(Color.FromRgb(244, 247, 252));
    /// <summary>
    /// Builds the empty-state panel: a heading, a tagline, and three quick-start buttons appended
    /// to the messages list.
    /// </summary>
    private void ShowWelcome()
    {
        var box = new StackPanel { Margin = new Thickness(24, 50, 24, 30), MaxWidth = 580 };
        box.Children.Add(T("Aiod", 15.0, FontWeights.SemiBold, Blue, 0, 0, 0, 14));
        box.Children.Add(T("让想法，成为下一步。", 30.0, FontWeights.SemiBold, new SolidColorBrush(Color.FromRgb(35, 47, 66)), 0, 0, 0, 0));
        box.Children.Add(T("新建一个对话，开始整理资料、探索问题或处理文件。", 14.0, FontWeights.Normal, Brushes.SlateGray, 0, 14, 0, 28));
        foreach (string name in new[] { "整理一份资料", "探索一个问题", "规划下一步" })
        {
            // Each loop pass has its own copy of name, so every button sends its own label text,
            // without the arrow, as a message.
            var button = ActionButton(name + "   →", async () => await Send(name));
            button.Background = Brushes.White;
            button.BorderBrush = new SolidColorBrush(Color.FromRgb(224, 230, 238));
            button.BorderThickness = new Thickness(1);
            button.Padding = new Thickness(18, 15, 18, 15);
            button.Margin = new Thickness(0, 0, 0, 10);
            box.Children.Add(button);
        }
        messages.Children.Add(box);
    }
    private FrameworkElement ConversationItem(Dictionary<string, object> c)
    {
        var row = new StackPanel { Margin = new Thickness(10, 11, 10, 11), MaxWidth = 185 };
        // The favorite flag prefixes a star to the title. The full, untrimmed title is also the
        // tooltip, because long titles are cut with an ellipsis at the 185-pixel width.
        row.Children.Add(new TextBlock { Text = (Json.B(c, "favorite") ? "★  " : "") + Json.S(c, "title", ""), TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 13.0, Foreground = new SolidColorBrush(Color.FromRgb(43, 56, 77)), ToolTip = Json.S(c, "title", "") });
        row.Children.Add(new TextBlock { Text = DateText(Json.L(c, "updated_at", 0)), FontSize = 10.0, Foreground = Brushes.SlateGray, Margin = new Thickness(0, 5, 0, 0) });
        return row;
    }
    private async Task ShowArchivedConversations()
    {
        // The flag must be set before UpdateHistoryTabs and LoadConversations, which read it to
        // decide which tab is highlighted and which list is fetched.
        archiveView = true;
        UpdateHistoryTabs();
        await LoadConversations();
    }
    private async Task ShowActiveConversations()
    {
        archiveView = false;
        UpdateHistoryTabs();
        await LoadConversations();
    }
    private async Task RefreshQuotaAsync()
    {
        // Does nothing if no client exists or a refresh is already in progress, so timer ticks
        // never stack overlapping requests.
        if (api == null || quotaLoading)
            return;
        // The client is captured so that, if api is replaced while the request is pending, the old
        // client's result or failure is not written into the summary.
        ApiClient client = api;
        quotaLoading = true;
        try
        {
            try
            {
                // The request is cancelled after 15 seconds, and the catch below then shows the
                // unavailable text.
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                {
                    Dictionary<string, object> status = await client.SendJsonAsync(HttpMethod.Get, "/api/provider-status", null, timeout.Token);
                    if (client == api)
                    {
                        quotaSummary.Text = QuotaText(status);
                        quotaSummary.ToolTip = "更新时间：" + DateTime.Now.ToString("HH:mm") + "；每 3 分钟刷新";
                    }
                }
            }
            catch
            {
                if (client == api)
                    quotaSummary.Text = "剩余额度：暂不可用";
            }
        }
        finally
        {
            // The flag is reset in finally, so a failed or timed-out refresh does not block later
            // ones.
            quotaLoading = false;
        }
    }
    private Task StopLocalRun()
    {
        // Cancel only signals the token; the returned task is already complete and does not wait
        // for the run to stop.
        if (localRun != null)
            localRun.Cancel();
        return Task.FromResult(0);
    }
    private void StopLocalRunOnClose(object sender, EventArgs e)
    {
        if (localRun != null)
            localRun.Cancel();
    }
    private void Window_Closed(object sender, EventArgs e)
    {
        // Releases clipboard, journal, timer, local access and stream, then cancels any pending
        // operation before disposing the client.
        CleanClipboard(true);
        CloseJournal();
        quotaTimer.Stop();
        RevokeLocal();
        CancelStream();
        if (operation != null)
            operation.Cancel();
        if (api != null)
            api.Dispose();
    }
    private Task CancelQueue()
    {
        // Signals queue cancellation and returns at once. StopQueue, AbortQueue and HaltQueue
        // below do the same thing.
        if (queueCancellation != null)
            queueCancellation.Cancel();
        return Task.FromResult(0);
    }
    private Task OpenAdminUsers()
    {
        return AdminUsers();
    }
    private Task RunCheckUpdate()
    {
        return CheckUpdate();
    }
    private Task OpenLicenses()
    {
        ShowLicenses();
        return Task.FromResult(0);
    }
    private async Task AttachFiles()
    {
        // Attaching is refused while the queue is busy or a message is being sent.
        if (queueState != "idle" || sending)
            return;
        ApiClient client = api;
        if (client == null)
            return;
        // Captured so that the Add button and the loader can tell whether the view changed while
        // the dialog was open.
        int epoch = viewEpoch;
        var dialog = new Window
        {
            Title = "添加个人或共享文件",
            Width = 500,
            Height = 430,
            MinWidth = 430,
            MinHeight = 350,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
        };
        var layout = new DockPanel { Margin = new Thickness(18) };
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        // Declared as null first so the tab buttons can call it; it is assigned below, before the
        // dialog loads.
        Func<string, Task> load = null;
        Button personal = ActionButton("个人文件", () => load("private"));
        Button shared = ActionButton("共享文件", () => load("shared"));
        tabs.Children.Add(personal);
        tabs.Children.Add(shared);
        DockPanel.SetDock(tabs, Dock.Top);
        layout.Children.Add(tabs);
        var confirm = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        DockPanel.SetDock(confirm, Dock.Bottom);
        layout.Children.Add(confirm);
        TextBlock selectedLabel = T("已选 0 个文件", 13.0, FontWeights.Normal, Brushes.SlateGray, 0, 0, 0, 0);
        selectedLabel.VerticalAlignment = VerticalAlignment.Center;
        confirm.Children.Add(selectedLabel);
        Button cancelButton = SmallButton("取消", (sender, e) => dialog.Close()); cancelButton.Margin = new Thickness(8, 0, 0, 0);
        confirm.Children.Add(cancelButton);
        // Selections are keyed by file id with ordinal comparison and survive switching between
        // the personal and shared tabs.
        Dictionary<string, Dictionary<string, object>> picked = new(StringComparer.Ordinal);
        bool closed = false;
        Button addButton = SmallButton("添加", (sender, e) =>
        {
            // If the client or view changed, or a send started, nothing is added and the dialog
            // just closes.
            if (api != client || epoch != viewEpoch || sending)
            {
                dialog.Close();
                return;
            }
            // A picked file is skipped if a transfer with the same id is already attached, so
            // adding twice does not create duplicates.
            foreach (Dictionary<string, object> file in picked.Values)
                if (!attachedTransfers.Any(t => Json.S(t, "id", "") == Json.S(file, "id", "")))
                    attachedTransfers.Add(file);
            UpdateFiles();
            dialog.Close();
        }); addButton.Margin = new Thickness(8, 0, 0, 0);
        confirm.Children.Add(addButton);
        TextBlock notice = T("正在加载…", 12.0, FontWeights.Normal, Brushes.SlateGray, 0, 12, 0, 0);
        DockPanel.SetDock(notice, Dock.Bottom);
        layout.Children.Add(notice);
        StackPanel rows = new();
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = rows };
        layout.Children.Add(scroll);

        // Numbers each load so that only the newest response is shown. For example, clicking
        // personal (request 1) and then shared (request 2): when request 1 returns, 1 != 2, so it
        // is discarded.
        int sequence = 0;
        load = async (string scope) =>
        {
            int request = ++sequence;
            rows.Children.Clear();
            notice.Text = "正在加载…";
            personal.Background = scope == "private" ? Pale : Brushes.Transparent;
            shared.Background = scope == "shared" ? Pale : Brushes.Transparent;
            personal.FontWeight = scope == "private" ? FontWeights.Bold : FontWeights.Normal;
            shared.FontWeight = scope == "shared" ? FontWeights.Bold : FontWeights.Normal;
            try
            {
                Dictionary<string, object> all = await client.GetAsync("/api/transfer-library?scope=" + scope);
                // The reply is also dropped if the dialog has closed or the client or view changed
                // during the await.
                if (closed || request != sequence || api != client || epoch != viewEpoch)
                    return;
                foreach (object raw in Json.A(all, "files"))
                {
                    Dictionary<string, object> file = Json.D(raw);
                    // Only entries that parse as objects, have status completed and have node
                    // guangzhou are listed.
                    if (file == null || Json.S(file, "status", "") != "completed" || Json.S(file, "node", "") != "guangzhou")
                        continue;
                    string id = Json.S(file, "id", "");
                    var body = new StackPanel();
                    body.Children.Add(T(Json.S(file, "relativePath", Json.S(file, "name", "")), 14.0, FontWeights.Normal, null, 0, 0, 0, 0));
                    body.Children.Add(T(SizeText(Json.L(file, "size", 0)) + (scope == "shared" ? " · 最后修改：" + Json.S(file, "lastModifiedBy", "") : ""), 11.0, FontWeights.Normal, Brushes.SlateGray, 0, 0, 0, 0));
                    // IsChecked is set from picked before the handlers are attached, so a file
                    // picked earlier shows as checked after a reload without firing Checked.
                    var check = new CheckBox { Content = body, IsChecked = picked.ContainsKey(id), Margin = new Thickness(4, 10, 4, 10) };
                    check.Checked += (object sender, RoutedEventArgs e) => { picked[id] = file; selectedLabel.Text = "已选 " + picked.Count + " 个文件"; };
                    check.Unchecked += (object sender, RoutedEventArgs e) => { picked.Remove(id); selectedLabel.Text = "已选 " + picked.Count + " 个文件"; };
                    rows.Children.Add(check);
                }
                // The count comes from the rows added, so it counts only files that passed the
                // filter.
                notice.Text = (scope == "shared" ? "全站共享" : "个人文件") + " · " + rows.Children.Count + " 个可选文件";
            }
            catch (Exception ex) { if (!closed && request == sequence) notice.Text = "加载失败，点击分类重试：" + ApiClient.DescribeError(ex); }
        };
        // Lets in-flight loads see that the dialog is gone and skip touching its controls.
        dialog.Closed += (object sender, EventArgs e) => closed = true;
        // The personal tab is loaded first, once the dialog is shown.
        dialog.Loaded += async (object sender, RoutedEventArgs e) => await load("private");
        dialog.Content = layout;
        // ShowDialog blocks until the dialog closes, so AttachFiles completes only after the user
        // adds or cancels.
        dialog.ShowDialog();
    }
    private Task StopQueue()
    {
        if (queueCancellation != null)
            queueCancellation.Cancel();
        return Task.FromResult(0);
    }
    private Task AbortQueue()
    {
        if (queueCancellation != null)
            queueCancellation.Cancel();
        return Task.FromResult(0);
    }
    private Task HaltQueue()
    {
        if (queueCancellation != null)
            queueCancellation.Cancel();
        return Task.FromResult(0);
    }
}
