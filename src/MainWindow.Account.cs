/*
 * Builds the modal panel windows for the signed-in account: account actions, admin user
 * management, file version history and external sharing. Each method first fetches JSON through
 * api, then fills a panel from PanelWindow with text lines and ActionButton entries whose
 * callbacks call further endpoints. Several actions close their window after a successful call,
 * and admin changes then call AdminUsers again so the list is rebuilt from fresh server data.
 * ShowDialog comes last, so each method's task finishes only when its window is closed.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using WinForms = System.Windows.Forms;

namespace ObmeTia
{
    public sealed partial class MainWindow : Window
    {
        private async Task OpenAccount()
        {
            // The profile is fetched before the window is built because isAdmin decides which
            // buttons are added.
            var me = await api.GetAsync("/api/me");
            var w = PanelWindow("账户与服务", out var panel);
            panel.Children.Add(T(
                Json.S(me, "username", "") + (Json.B(me, "isAdmin") ? " · 管理员" : " · 普通账号"), 22, FontWeights.SemiBold));
            panel.Children.Add(ActionButton("修改自己的密码", async () =>
            {
                // With true the dialog yields two entries: index 0 is sent as the current password
                // and index 1 as the new one; null means cancelled.
                var password = PasswordDialog("修改登录密码", true);
                if (password == null) return;
                await api.PutAsync("/api/password", new { currentPassword = password[0], newPassword = password[1] });
                w.Close();
            }));
            panel.Children.Add(ActionButton("服务连接与剩余额度", Status));
            if (Json.B(me, "isAdmin"))
                panel.Children.Add(ActionButton("检查接口兼容性", Compatibility));
            panel.Children.Add(ActionButton("唤醒日本客户端", async () =>
            {
                await api.PostAsync("/api/wake", new { });
                w.Close();
            }));
            if (Json.B(me, "isAdmin"))
            {
                panel.Children.Add(ActionButton("账号管理", AdminUsers));
                panel.Children.Add(ActionButton("操作日志", Audit));
            }
            panel.Children.Add(ActionButton("检查客户端更新", CheckUpdate));
            panel.Children.Add(ActionButton("关于与开源许可", OpenLicenses));
            w.ShowDialog();
        }

        private async Task AdminUsers()
        {
            var data = await api.GetAsync("/api/admin/users");
            var w = PanelWindow("账号管理", out var panel);
            panel.Children.Add(ActionButton("创建账号", async () =>
            {
                var username = Prompt("创建账号", "账号名称", "");
                if (string.IsNullOrWhiteSpace(username)) return;
                // With false only index 1 is used, as the initial password.
                var password = PasswordDialog("设置初始密码", false);
                if (password == null) return;
                // New accounts are always created as non-admin; closing and calling AdminUsers
                // again shows the new list inside this handler's await.
                await api.PostAsync("/api/admin/users", new { username, password = password[1], admin = false });
                w.Close();
                await AdminUsers();
            }));
            foreach (var item in Json.A(data, "users"))
            {
                // u is declared inside the loop, so each button's lambda acts on its own user.
                var u = Json.D(item);
                panel.Children.Add(T(
                    Json.S(u, "username", "") + (Json.B(u, "is_admin") ? " · 管理员" : " · 普通账号") +
                    (Json.B(u, "disabled") ? " · 已停用" : ""), 16, FontWeights.SemiBold));
                panel.Children.Add(ActionButton("重置密码", async () =>
                {
                    var password = PasswordDialog("重置 " + Json.S(u, "username", "") + " 的密码", false);
                    if (password == null) return;
                    // The window stays open after a reset because nothing shown in the list
                    // changes.
                    await api.PostAsync("/api/admin/users/" + Json.L(u, "id") + "/password", new { password = password[1] });
                }));
                // Accounts flagged is_current get no enable/disable button, so the signed-in admin
                // cannot toggle their own account here.
                if (!Json.B(u, "is_current"))
                    panel.Children.Add(ActionButton(Json.B(u, "disabled") ? "启用" : "停用", async () =>
                    {
                        if (System.Windows.MessageBox.Show(w, "确认修改该账号的启用状态？", "账号管理",
                            MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
                        // Sends the opposite of the state read at load time, e.g. disabled true
                        // sends disabled false.
                        await api.PostAsync("/api/admin/users/" + Json.L(u, "id") + "/disabled",
                            new { disabled = !Json.B(u, "disabled") });
                        w.Close();
                        await AdminUsers();
                    }));
            }
            w.ShowDialog();
        }

        private async Task PrivateLibrary()
        {
            // Reuses Library with the "private" scope.
            await Library("private");
        }

        private async Task FileVersions(string url)
        {
            var versions = await api.GetAsync(url + "/versions");
            var w = PanelWindow("文件版本历史", out var panel);
            foreach (var item in Json.A(versions, "versions"))
            {
                var v = Json.D(item);
                panel.Children.Add(T(Json.S(v, "name", "") + " · 版本 " + Json.L(v, "version"), 16, FontWeights.SemiBold));
                // Each download uses that version's own url and name.
                panel.Children.Add(ActionButton("下载此版本", () => DownloadNamed(Json.S(v, "url", ""), Json.S(v, "name", ""))));
            }
            // Each version adds two children, so a count of zero means the versions array was
            // empty.
            if (panel.Children.Count == 0) panel.Children.Add(T("暂无历史版本", 15));
            w.ShowDialog();
        }

        private async Task ShareFile(string id)
        {
            // The share is requested for 7 days, matching the window title; the link is read from
            // the response's file object.
            var share = await api.PostAsync("/api/transfers/" + id + "/share", new { days = 7 });
            var file = Json.D(share["file"]);
            // The link is resolved through UriSafety.SameOrigin with the api origin before it is
            // shown or copied.
            string url = UriSafety.SameOrigin(api.Origin, Json.S(file, "shareUrl", "")).AbsoluteUri;
            var w = PanelWindow("外部分享 · 7天有效", out var panel);
            w.Height = 260;
            panel.Children.Add(new TextBox { Text = url, IsReadOnly = true, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(ActionButton("复制链接", () => { Clipboard.SetText(url); return Task.CompletedTask; }));
            // Revoking posts to the same share endpoint with enabled false.
            panel.Children.Add(ActionButton("撤销链接", async () => { await api.PostAsync("/api/transfers/" + id + "/share", new { enabled = false }); w.Close(); }));
            w.ShowDialog();
        }
    }
}
