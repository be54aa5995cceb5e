/*
 * Builds the transfer-library dialog and its helpers for the main window. Library fetches one
 * scope's file list, draws a row of controls per file, and after a rename, trash/restore or
 * publish change closes the dialog and calls itself again to redraw. FileAction sends those
 * changes along with the file's revision. EnqueueUploads records paths in the local transfer
 * journal and starts the queue unless one is already running, while the queue helpers draw and
 * prune that journal. MessageAction branches a conversation and PreviewAuto picks the preview path
 * for a file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObmeTia
{
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The scope string goes into the query and also decides the labels below; "trash" turns the
    /// per-file button into restore.
    /// </summary>
    async Task Library(string scope)
    {
        var data = await api.GetAsync("/api/transfer-library?scope=" + scope);
        var w = PanelWindow("文件中转 · 广州存储", out var root);
        var top = new WrapPanel {  };
        root.Children.Add(top);
        // Each scope button closes the current dialog before opening the library for the chosen
        // scope.
        foreach (var item in new[] { Tuple.Create("个人文件", "private"), Tuple.Create("全站共享", "shared"), Tuple.Create("回收站", "trash") }) top.Children.Add(ActionButton(item.Item1, async () => { w.Close(); await Library(item.Item2); }));
        top.Children.Add(ActionButton("上传文件", async () => { w.Close(); await UploadFiles(scope); }));
        top.Children.Add(ActionButton("上传文件夹", async () => { w.Close(); await UploadFolder(scope); }));
        // Shared by the per-file checkboxes and the batch download button, and kept per id so a
        // file appears at most once.
        var selectedFiles = new List<Dictionary<string, object>>();
        // A snapshot is iterated so toggling checkboxes during the awaits cannot change the loop;
        // a failed file is reported and the rest still download.
        top.Children.Add(ActionButton("下载选中", async () => { foreach (var file in selectedFiles.ToArray()) { try { await DownloadFromUrl(Json.S(file, "downloadUrl"), Json.S(file, "name")); } catch (Exception error) { ShowError("共享文件下载找不到目标", new[] { "文件名：" + Json.S(file, "name"), "触发行为：批量下载", "失败类型：FileNames.download", error.Message }); } } }));
        root.Children.Add(ActionButton("通过链接保存文件", async () => { w.Close(); await SaveFilesByLink(); }));
        foreach (var raw in Json.A(data, "files"))
        {
            var file = Json.D(raw); var id = Json.S(file, "id"); var name = Json.S(file, "name");
            root.Children.Add(T(Json.S(file, "relativePath", name), 16, FontWeights.SemiBold, Brushes.Black, 0, 18, 0, 3));
            root.Children.Add(T(SizeText(Json.L(file, "size")) + " · " + Json.S(file, "status") + " · 最后修改：" + Json.S(file, "lastModifiedBy"), 12, FontWeights.Normal, Brushes.Gray, 0, 0, 0, 0));
            var row = new WrapPanel {  };
            root.Children.Add(row);
            // A checkbox appears only when the file has a download URL; Checked removes any entry
            // with the same id before adding, and Unchecked removes it.
            if (!string.IsNullOrEmpty(Json.S(file, "downloadUrl"))) { var selector = new CheckBox { Content = "选择", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4) }; selector.Checked += delegate { selectedFiles.RemoveAll(x => Json.S(x, "id") == Json.S(file, "id")); selectedFiles.Add(file); }; selector.Unchecked += delegate { selectedFiles.RemoveAll(x => Json.S(x, "id") == Json.S(file, "id")); }; row.Children.Add(selector); }
            if (!string.IsNullOrEmpty(Json.S(file, "downloadUrl"))) row.Children.Add(ActionButton("下载", async () => { try { await DownloadFromUrl(Json.S(file, "downloadUrl"), name); } catch (Exception error) { ShowError("共享文件下载找不到目标", new[] { "文件名：" + name, "触发行为：点击下载", "失败类型：FileNames.download", error.Message }); } }));
            // Preview needs both a download URL and the previewable flag.
            if (!string.IsNullOrEmpty(Json.S(file, "downloadUrl")) && Json.B(file, "previewable")) row.Children.Add(ActionButton("预览", async () => { try { await PreviewAuto(PreviewSource(file), name, Json.S(file, "downloadUrl"), name); } catch (Exception error) { ShowError("共享文件预览打开失败", new[] { "文件名：" + name, "触发行为：点击预览", "失败类型：DocumentPreview.preview", error.Message }); } }));
            // A cancelled prompt (null) or a blank name sends nothing, and the dialog reloads only
            // after the request succeeds.
            row.Children.Add(ActionButton("重命名", async () => { try { var next = Prompt("重命名", "输入新的文件名", name); if (next != null && next.Trim() != "") { await FileAction(file, "rename", next); w.Close(); await Library(scope); } } catch (Exception error) { ShowError("共享文件重命名失败", new[] { "文件名：" + name, "触发行为：点击重命名", "失败类型：FileAction.rename", error.Message }); } }));
            // In the trash the action is "restore", otherwise "delete"; for example, scope "trash"
            // shows 恢复 and posts restore.
            row.Children.Add(ActionButton(scope == "trash" ? "恢复" : "移入回收站", async () => { try { await FileAction(file, scope == "trash" ? "restore" : "delete"); w.Close(); await Library(scope); } catch (Exception error) { ShowError("共享文件状态修改失败", new[] { "文件名：" + name, "触发行为：", "失败类型：FileAction.delete", error.Message }); } }));
            row.Children.Add(ActionButton("修改记录", async () => { ShowData("文件修改记录", await api.GetAsync("/api/transfer-library/" + id + "/history")); }));
            // Publishing sends the negation of the current is_shared value with the file's
            // revision, so a shared file gets isPublic false; both buttons ask for confirmation
            // first.
            if (Json.B(file, "canPublish")) { row.Children.Add(ActionButton(Json.B(file, "is_shared") ? "取消全站共享" : "全站共享", async () => { if (MessageBox.Show(w, "全站共享允许其他网站账号修改和删除文件。确认变更？", "全站共享", MessageBoxButton.OKCancel) == MessageBoxResult.OK) { await api.PostAsync("/api/transfer-library/" + id + "/manage", new { action = "publish", revision = Json.L(file, "revision"), isPublic = !Json.B(file, "is_shared") }); w.Close(); await Library(scope); } })); row.Children.Add(ActionButton("外部分享链接", async () => { if (MessageBox.Show(w, "生成7天有效、无需登录的下载链接？", "外部分享", MessageBoxButton.OKCancel) == MessageBoxResult.OK) await ShareFile(id); })); }
        }
        // An empty list gets a placeholder line instead of rows.
        if (Json.A(data, "files").Length == 0) root.Children.Add(T("暂无文件", 16, FontWeights.Normal, null, 0, 0, 0, 0));
        w.ShowDialog();
    }
    /// <summary>
    /// Delete and restore leave name empty; every action carries the revision read when the list
    /// was loaded.
    /// </summary>
    async Task FileAction(Dictionary<string, object> file, string action, string name = "")
    {
        await api.PostAsync("/api/transfer-library/" + Json.S(file, "id") + "/manage", new { action = action, name = name, revision = Json.L(file, "revision") });
    }
    async Task EnqueueUploads(string[] paths, string folder)
    {
        if (transferJournal == null) throw new InvalidOperationException("本机队列未初始化，请重新登录。");
        // Counts existing journal entries plus the batch, so 990 entries plus 20 paths (1010)
        // rejects the whole batch before anything is added.
        if (paths.Length + transferJournal.Entries.Count > 1000) throw new IOException("本批文件超过队列剩余容量，请清理已完成记录或拆分上传。本批尚未加入队列。");
        var added = new List<Dictionary<string, object>>();
        foreach (var path in paths)
        {
            // Without a folder the relative path is the file name; with one it is the folder's own
            // name plus the part below it. For folder C:\data\photos and path
            // C:\data\photos\2\a.jpg, the trimmed folder is 14 characters, Substring(15) gives
            // 2\a.jpg, and the result is photos/2/a.jpg.
            var relative = folder == null ? Path.GetFileName(path) : new DirectoryInfo(folder).Name + "/" + path.Substring(folder.TrimEnd(Path.DirectorySeparatorChar).Length + 1).Replace('\\', '/');
            added.Add(transferJournal.Add("upload", Path.GetFileName(path), path, "", "", relative));
        }
        UpdateQueueSummary();
        // While a queue runs, the new entries just wait in the journal and no window opens.
        if (queueRunning) { Status("文件已加入队列，当前传输结束后可在传输队列中继续。"); return; }
        var queueWindow = PanelWindow("上传队列", out var box); queueWindow.Height = 280; var text = T("准备上传…", 14, FontWeights.Normal, null, 0, 0, 0, 0); box.Children.Add(text); box.Children.Add(ActionButton("暂停", StopQueue)); queueWindow.Show();
        // Only the entries added by this call are handed to the queue run, which reports progress
        // in the window's text block.
        await RunTransferQueue(text, added);
    }
    async Task MessageAction(Dictionary<string, object> message, string cid, string mode)
    {
        string prompt = "";
        // Cancelling the edit prompt aborts; other modes send an empty prompt.
        if (mode == "edit") { prompt = Prompt("编辑后重新提问", "会创建新分支，保留原对话", Json.S(message, "content")); if (prompt == null) return; }
        if (mode == "regenerate" && MessageBox.Show(this, "重新生成会调用模型并消耗额度，继续？", "重新生成", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        var data = await api.PostAsync("/api/conversations/" + cid + "/branch", new { messageId = Json.L(message, "id"), mode = mode, prompt = prompt });
        // Archive view is switched off and the list reloaded so the new branch conversation can be
        // found; if it is absent, index is -1 and the selection stays unchanged.
        archiveView = false; await LoadConversations();
        var created = Json.D(data["conversation"]);
        var index = conversationData.FindIndex(x => Json.S(x, "id") == Json.S(created, "id"));
        if (index >= 0) conversations.SelectedIndex = index;
    }
    async Task PreviewAuto(string url, string name, string downloadUrl = null, string downloadName = null)
    {
        // The preview URL is resolved against api.Origin to an absolute URI before either path
        // uses it.
        url = UriSafety.SameOrigin(api.Origin, url).AbsoluteUri;
        // PDF, image and HTML or text files go to PreviewFile using the download URL when one is
        // given; the rest go to PreviewDocument with the preview URL, and missing download values
        // fall back to url and name.
        if (FileKinds.IsPdf(url, name) || FileKinds.IsImage(url, name) || FileKinds.IsHtmlText(url, name)) await PreviewFile(downloadUrl ?? url, name, downloadUrl ?? url, downloadName ?? name);
        else await PreviewDocument(url, name, downloadUrl ?? url, downloadName ?? name);
    }
    void RenderTransferEntries(TransferJournal journal, StackPanel list)
    {
        list.Children.Clear();
        foreach (var entry in journal.Entries)
        {
            list.Children.Add(T(Json.S(entry, "name"), 15, FontWeights.SemiBold, Brushes.Black, 0, 12, 0, 3));
            var status = Json.S(entry, "status");
            var labels = new Dictionary<string, string> { { "pending", "待开始" }, { "running", "传输中" }, { "paused", "已暂停" }, { "failed", "需要处理" }, { "completed", "已完成" } };
            // Statuses without a label are shown as their raw code.
            list.Children.Add(T((Json.S(entry, "kind") == "upload" ? "上传" : "下载") + " · " + (labels.ContainsKey(status) ? labels[status] : status) + " · " + Json.S(entry, "detail"), 12, FontWeights.Normal, Brushes.SlateGray, 0, 0, 0, 0));
        }
        if (journal.Entries.Count == 0) list.Children.Add(T("暂无传输记录", 14, FontWeights.Normal, null, 0, 0, 0, 0));
    }
    /// <summary>
    /// Runs the render callback synchronously and returns an already completed task.
    /// </summary>
    Task RefreshTransferQueue(Action render)
    {
        render();
        return Task.FromResult(0);
    }
    Task ClearCompletedTransfers(TransferJournal journal, Action render)
    {
        // Does nothing while a queue is running or for a journal other than the current one, so
        // entries are not removed under an active run.
        if (queueRunning || journal != transferJournal) return Task.FromResult(0);
        journal.Entries.RemoveAll(x => Json.S(x, "status") == "completed");
        journal.Save();
        render();
        return Task.FromResult(0);
    }
}
}
