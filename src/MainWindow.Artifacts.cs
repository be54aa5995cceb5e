/*
 * Handles MainWindow actions on message files and account tools. It saves a file either through
 * the transfer journal queue or through a direct, cancellable download with its own progress
 * window. It renames a file and then reloads messages, and runs local code with any error shown in
 * a message box. It shows server data such as compatibility, quota limits and the audit log, and
 * changes the password before returning to login.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ObmeTia { public sealed partial class MainWindow : Window {
        async Task DownloadArtifact(Dictionary<string,object?> f) {
            var dialog = new SaveFileDialog { FileName = SafeName(Json.S(f, "name", "download")), Title = "保存文件", OverwritePrompt = true };
            if (dialog.ShowDialog(this) != true) return;
            // With a transfer journal present, the download is recorded as a queue entry instead
            // of being downloaded directly; if the queue is already running, the entry just waits
            // its turn.
            if (transferJournal != null) {
                var entry = transferJournal.Add("download", Json.S(f, "name", "download"), dialog.FileName, Json.S(f, "url", Json.S(f, "downloadUrl")), Json.S(f, "sha256"), null);
                UpdateQueueSummary();
                if (queueRunning) { Status("下载已加入传输队列。"); return; }
                var queueWindow = PanelWindow("下载队列", out var queuePanel); queueWindow.Height = 280;
                var queueLabel = T("准备下载…", 14); queuePanel.Children.Add(queueLabel);
                queuePanel.Children.Add(ActionButton("暂停", StopQueue));
                queueWindow.Show();
                await RunTransferQueue(queueLabel, new[] { entry });
                return;
            }
            // Copies the api reference, so this download keeps using the same client even if the
            // field is reassigned meanwhile.
            var client = api;
            CancellationTokenSource cancel = new CancellationTokenSource();
            var w = PanelWindow("下载文件", out var panel); w.Height = 280;
            var label = T("正在下载：" + Json.S(f, "name"), 14); panel.Children.Add(label);
            var bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 8, Margin = new Thickness(0,12,0,12) }; panel.Children.Add(bar);
            panel.Children.Add(ActionButton("取消下载", () => { cancel.Cancel(); return Task.FromResult(0); }));
            // Closing the window cancels the download too, so it never continues unseen; the
            // handler is detached in finally.
            EventHandler closing = (_, _) => cancel.Cancel();
            w.Closed += closing;
            w.Show();
            try {
                // The url falls back to downloadUrl when absent; progress is a 0–100 percentage,
                // matching the bar's range.
                await client.DownloadAsync(Json.S(f, "url", Json.S(f, "downloadUrl")), dialog.FileName, new Progress<int>(p => { bar.Value = p; label.Text = "下载 " + p + "% · " + Json.S(f, "name"); }), cancel.Token, Json.S(f, "sha256"), null);
                label.Text = "已保存：" + dialog.FileName;
            } catch (OperationCanceledException) {
                label.Text = "下载已取消，原文件未改动。";
            } catch (Exception ex) {
                label.Text = ApiClient.DescribeError(ex);
            } finally {
                // Index 2 is the cancel button (label 0, bar 1), removed after success, cancel or
                // error alike.
                w.Closed -= closing; cancel.Dispose(); panel.Children.RemoveAt(2);
            }
        }
        async Task RenameArtifact(Dictionary<string,object?> f, string url) {
            string newName = Prompt("文件重命名", "新文件名", Json.S(f, "name"));
            // A null result means the prompt was dismissed, so nothing is sent.
            if (newName == null) return;
            await api.PostAsync(url + "/rename", new { newName }); await ReloadMessages();
        }

        /// <summary>
        /// As async void nothing awaits this, so every exception is caught here and shown.
        /// </summary>
        async void ExecuteLocal(string code) {
            try { await ExecuteLocalCode(code); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "本机执行"); }
        }

        async Task Compatibility() { ShowData("兼容性检查", await api.PostAsync("/api/compatibility/check", new { })); }
        async Task Status() { var data = await api.GetAsync("/api/provider-status"); var w = PanelWindow("服务与剩余额度", out var panel);
            panel.Children.Add(T("套餐：" + Json.S(data,"planType"), 18, FontWeights.SemiBold));
            // Minutes divided by 60.0 give hours, e.g. 300 becomes 5.
            foreach (var l in Json.A(data,"limits")) { var m = Json.D(l); panel.Children.Add(T($"{Json.L(m,"windowDurationMins")/60.0} 小时窗口 · 剩余 {Json.L(m,"remainingPercent")}%", 16)); }
            if (Json.A(data,"limits").Length == 0) panel.Children.Add(T("暂未返回额度信息", 16)); w.ShowDialog(); }
        async Task Audit() { ShowData("操作日志", await api.GetAsync("/api/admin/audit")); }
        /// <summary>
        /// p[0] is the old password and p[1] the new one; if the post throws, the stream stays open
        /// and login is not shown.
        /// </summary>
        async Task ChangePassword(Window w) { var p = PasswordDialog("修改密码", true); if (p == null) return; await api.PostAsync("/api/me/password", new { oldPassword = p[0], newPassword = p[1] }); CancelStream(); w.Close(); ShowLogin(); }
        async Task WakeClient(Window w) { if (MessageBox.Show(w, "检查客户端并在需要时唤醒？", "唤醒", MessageBoxButton.OKCancel) == MessageBoxResult.OK) ShowData("唤醒状态", await api.PostAsync("/api/desktop/wake", new { })); }
    }
}
