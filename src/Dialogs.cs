using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObmeTia
{
    internal readonly struct MessageParts
    {
        public MessageParts(StackPanel panel, TextBlock text) { Panel = panel; Text = text; }
        public StackPanel Panel { get; }
        public TextBlock Text { get; }
    }

    /// <summary>登录时验证器新建的通行密钥：由用户命名后保存到账号。</summary>
    internal sealed class PasskeyDlg : Window, IDisposable
    {
        public PasskeyDlg(ApiClient api, string credentialId, string account)
        {
            Title = "保存通行密钥"; Width = 420; Height = 240; WindowStartupLocation = WindowStartupLocation.CenterScreen; Theme.Apply(this);
            var panel = new StackPanel { Margin = new Thickness(22) }; Content = panel;
            panel.Children.Add(new TextBlock { Text = "为账号 " + account + " 新建的通行密钥命名，便于以后管理。", TextWrapping = TextWrapping.Wrap });
            var name = new TextBox { Text = Environment.MachineName, Margin = new Thickness(0, 12, 0, 12) }; panel.Children.Add(name);
            var save = new Button { Content = "保存" }; panel.Children.Add(save);
            save.Click += async delegate
            {
                // The window stays open on failure so the user can retry.
                try { await api.Post("/auth/passkeys/" + Uri.EscapeDataString(credentialId), new Dictionary<string, object> { { "name", name.Text.Trim() } }); Close(); }
                catch (Exception ex) { MessageBox.Show(this, ApiClient.DescribeError(ex), Title); }
            };
        }

        /// <summary>
        /// Disposing only closes the window.
        /// </summary>
        public void Dispose() => Close();
    }

    /// <summary>隔离预览（不运行脚本、不联网）显示调用方给出的 HTML。</summary>
    internal sealed class PreviewDlg : Window
    {
        public PreviewDlg(string title, string html)
        {
            Title = "预览 · " + title; Width = 900; Height = 680; WindowStartupLocation = WindowStartupLocation.CenterScreen; Theme.Apply(this);
            var preview = new HtmlPreview(); Content = preview.View;
            Loaded += async delegate
            {
                // UTF-8 matches the charset the preview declares.
                try { await preview.Load(Encoding.UTF8.GetBytes(html), CancellationToken.None); }
                catch (Exception ex) { Content = new TextBlock { Text = "预览失败：" + ex.Message, Margin = new Thickness(24), TextWrapping = TextWrapping.Wrap }; }
            };
            // Releases the WebView when the window closes.
            Closed += delegate { preview.Dispose(); };
        }
    }

    internal static class BatchPickerDlg
    {
        /// <summary>
        /// Static, so it is shared by every call until reassigned.
        /// </summary>
        internal static string Subtitle = "";

        /// <summary>勾选要随消息发送的中转文件；取消时保持原有选择。</summary>
        internal static List<Dictionary<string, object>> ChooseTransfers(Window owner, List<Dictionary<string, object>> files, Dictionary<string, object> tunnel, List<Dictionary<string, object>> attached)
        {
            // Items with no id all share the key "".
            var picked = new HashSet<string>(attached.Select(a => Json.S(a, "id", "")));
            var window = new Window { Owner = owner, Title = "选择中转文件", Width = 520, Height = 500, WindowStartupLocation = WindowStartupLocation.CenterOwner }; Theme.Apply(window);
            var layout = new DockPanel { Margin = new Thickness(20) }; window.Content = layout;
            var header = new StackPanel(); DockPanel.SetDock(header, Dock.Top); layout.Children.Add(header);
            header.Children.Add(new TextBlock { Text = Subtitle, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.SlateGray });
            if (tunnel != null) header.Children.Add(new TextBlock { Text = "中转节点：" + Json.S(tunnel, "name", Json.S(tunnel, "id", "")), Foreground = Brushes.SlateGray, Margin = new Thickness(0, 6, 0, 10) });
            bool confirmed = false;
            var done = new Button { Content = "确定", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            done.Click += delegate { confirmed = true; window.Close(); };
            DockPanel.SetDock(done, Dock.Bottom); layout.Children.Add(done);
            var list = new StackPanel();
            foreach (var file in files)
            {
                string id = Json.S(file, "id", "");
                var check = new CheckBox { Content = Json.S(file, "name", id), IsChecked = picked.Contains(id), Margin = new Thickness(4, 6, 4, 6) };
                check.Checked += delegate { picked.Add(id); };
                check.Unchecked += delegate { picked.Remove(id); };
                list.Children.Add(check);
            }
            if (files.Count == 0) list.Children.Add(new TextBlock { Text = "暂无中转文件", Foreground = Brushes.SlateGray });
            layout.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            window.ShowDialog();
            // Closing without OK returns the same list instance unchanged.
            if (!confirmed) return attached;
            var loaded = new HashSet<string>(files.Select(f => Json.S(f, "id", "")));
            // Checked files keep the list order. Previously attached items absent from this list
            // keep their place only if still picked, and since they have no checkbox they always
            // are.
            return files.Where(f => picked.Contains(Json.S(f, "id", ""))).Concat(attached.Where(a => picked.Contains(Json.S(a, "id", "")) && !loaded.Contains(Json.S(a, "id", "")))).ToList();
        }
    }
}
