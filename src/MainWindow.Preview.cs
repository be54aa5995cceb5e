/*
 * Two dialogs open from the main window. One is a modal picker that pages through personal folders
 * or the site-wide shared index and adds the chosen files to attachedTransfers. The other is a
 * non-modal previewer that renders PDFs page by page, shows images, or hosts HTML in an embedded
 * view. Each dialog captures the api client and viewEpoch when it opens, and after each await it
 * checks them again along with a local closed flag, so late results are dropped. Counters make
 * sure only the newest load or fill updates the UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;

namespace ObmeTia;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns at once while a send is running or no client exists. The dialog is modal, so this
    /// finishes only after the window closes. Selections live in picked, keyed by the file id as
    /// text, and are copied out only when the add button is pressed.
    /// </summary>
    private async Task OpenPersonalFile()
    {
        if (sending || api == null) return;
        var client = api;
        // epoch snapshots viewEpoch for the stale checks. seq numbers each load or delete, so only
        // the latest one writes the notice. fills numbers each Fill, so an older paging loop stops
        // once a newer one starts.
        int epoch = viewEpoch, seq = 0, fills = 0;
        bool closed = false;
        var picked = new Dictionary<string, Dictionary<string, object?>>();
        var window = new Window { Owner = this, Title = "选择中转文件", Width = 680, Height = 510, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var root = new DockPanel { Margin = new Thickness(20) }; window.Content = root;
        var tabs = new StackPanel { Orientation = Orientation.Horizontal }; DockPanel.SetDock(tabs, Dock.Top); root.Children.Add(tabs);
        TextBlock notice = T("正在加载…", 12, FontWeights.Normal, Brushes.SlateGray, 0, 12, 0, 12); DockPanel.SetDock(notice, Dock.Top); root.Children.Add(notice);
        TextBlock selected = T("已选 0 个文件", 12, FontWeights.Normal, Brushes.SlateGray, 0, 0, 0, 0);
        var bottom = new StackPanel(); DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        bottom.Children.Add(selected);
        var add = Btn("添加选中文件", Blue, Brushes.White); add.Margin = new Thickness(0, 8, 0, 0); bottom.Children.Add(add);
        var rows = new StackPanel(); var scroll = new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; root.Children.Add(scroll);
        // load and the two tab buttons are declared before they exist because the folder handlers
        // and load itself refer to them. All three are assigned further down, before the window's
        // Loaded event first calls load.
        Func<string, Task>? load = null; Button? personal = null, shared = null;
        // Clears the list and pulls pages from get with ApiClient.BrowserPageSize, passing back
        // the offset the server returned. Paging stops when the next offset is 0 or equals the one
        // just used, so offsets 0 → 50 → 50 end after the second page. An empty batch shows the
        // empty note and stops the loop.
        async Task Fill(Func<int, uint, Task<(Dictionary<string, object?>[], uint)>> get)
        { int fill = ++fills; rows.Children.Clear(); uint offset = 0; bool more = true; while (more && !closed)
        { var (batch, next) = await get(ApiClient.BrowserPageSize, offset); if (closed || fill != fills) return;
        if (batch.Length == 0) { rows.Children.Add(T("这里还没有文件", 12, FontWeights.Normal, Brushes.SlateGray)); break; }
        // Folder rows open the folder by calling load with the personal: prefix plus the folder
        // id, and have a delete button beside them.
        foreach (var o in batch) { if (Has(o, "isFolder")) { string folderId = Text(o, "id"); string label = "📁  " + Text(o, "originalName"); var row = new Grid { Margin = new Thickness(0, 4, 0, 4) }; row.ColumnDefinitions.Add(new ColumnDefinition()); row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); var button = Btn(label, PanelBrush, null, false, HorizontalAlignment.Stretch, 34); button.HorizontalContentAlignment = HorizontalAlignment.Left; Grid.SetColumn(button, 0); row.Children.Add(button); button.Click += async (_, _) => await load!("personal:" + folderId); var remove = Btn("删除", RedBrush, Brushes.White, false, HorizontalAlignment.Left, 30); remove.Margin = new Thickness(8, 2, 0, 2); Grid.SetColumn(remove, 1); row.Children.Add(remove);
        remove.Click += async (_, _) => {
        if (MessageBox.Show(window, "确定将该文件夹移入回收站？（不会永久删除）" + label.Substring(3), "RalvaTor Gateway", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
                    remove.IsEnabled = false; notice.Text = "正在移入回收站…"; notice.Foreground = Brushes.SlateGray; int call = ++seq; int generation = epoch;
        // The move is sent with isFolder=1. If the client and epoch are unchanged, the root
        // personal list is reloaded, not the current folder. An error is shown only while this is
        // still the newest call, and the button is enabled again so the user can retry.
        try { await api!.CallJson<object>("DELETE", "/file/space/move", new (string, string)[] { ("id", folderId), ("isFolder", "1") }, null, window); if (client != api || generation != epoch) return; if (!closed) await load!("personal"); }
        catch (Exception ex) { if (closed || call != seq || generation != epoch) return; notice.Text = "操作未成功：" + ApiClient.DescribeError(ex); notice.Foreground = RedBrush; remove.IsEnabled = true; }
        }; rows.Children.Add(row); continue; }
        // A file row starts ticked when its id is already in picked, so selections persist while
        // switching tabs or folders in this dialog.
        long id = Int(o, "id"); bool selectedRow = picked.ContainsKey(id.ToString()); string state = selectedRow ? "✓  " : "□  "; string kind = FileKinds.IsSummary(this, Text(o, "originalName")) ? "📝" : FileKinds.Icon(this, Text(o, "originalName")); var file = Btn(state + kind + "  " + Text(o, "originalName"), null, null, false, HorizontalAlignment.Stretch, 36); file.HorizontalContentAlignment = HorizontalAlignment.Left; if (selectedRow) { file.BorderThickness = new Thickness(2); file.BorderBrush = Blue; file.FontWeight = FontWeights.SemiBold; } rows.Children.Add(file);
        // Clicking toggles the file's entry in picked. A new entry takes its source from
        // storageCategory (Shared gives shared, anything else personal) and its key from source
        // plus id, e.g. shared:42. Its mediaType comes from the MIME prefix, so audio/mpeg gives
        // audio and application/pdf gives file. Optional fields are copied only when present and
        // are null otherwise.
        file.Click += (_, _) => { if (picked.Remove(id.ToString())) { file.Content = "□  " + kind + "  " + Text(o, "originalName"); file.BorderThickness = new Thickness(1); file.BorderBrush = LineBrush; file.FontWeight = FontWeights.Normal; } else { var item = new Dictionary<string, object?>(); string cat = Text(o, "storageCategory"); item["source"] = cat == "Shared" ? "shared" : "personal"; item["key"] = item["source"] + ":" + id; item["sourceFileId"] = id; item["displayName"] = Text(o, "originalName"); item["sizeBytes"] = Int(o, "fileSize"); item["mimeType"] = Text(o, "mimeType"); item["mediaType"] = Text(o, "mimeType").StartsWith("image/") ? "image" : Text(o, "mimeType").StartsWith("audio/") ? "audio" : Text(o, "mimeType").StartsWith("video/") ? "video" : "file"; item["extension"] = Text(o, "extension"); item["md5"] = Text(o, "md5"); item["durationSeconds"] = Has(o, "durationSeconds") ? o["durationSeconds"] : null; item["dimensions"] = Has(o, "dimensions") ? o["dimensions"] : null; item["docId"] = Has(o, "docId") ? o["docId"] : null; item["kbId"] = Has(o, "kbId") ? o["kbId"] : null; picked[id.ToString()] = item; file.Content = "✓  " + kind + "  " + Text(o, "originalName"); file.BorderThickness = new Thickness(2); file.BorderBrush = Blue; file.FontWeight = FontWeights.SemiBold; } selected.Text = "已选 {0} 个文件".Replace("{0}", picked.Count.ToString()); }; }
        // The loop continues only while the server hands back a new, non-zero offset.
        more = next > 0 && next != offset; offset = next; } }
        // Accepts personal, shared or personal:<folderId>; for the two roots, the chosen tab is
        // disabled and the other enabled. A folder id is parsed from the text after the
        // nine-character personal: prefix. A later call bumps seq, so an earlier call that
        // finishes late leaves the notice alone.
        load = async way => {
        if (closed) return;
        int call = ++seq;
        if (way == "personal")
        { personal!.IsEnabled = false; shared!.IsEnabled = true; }
        else if (way == "shared")
        { personal!.IsEnabled = true; shared!.IsEnabled = false; }
        notice.Text = "加载中…"; notice.Foreground = Brushes.SlateGray;
        try {
            if (way == "personal") { rows.Children.Clear(); await Fill((s, o) => api!.BrowserFolders(0, s, o, window)); if (closed || call != seq) return; notice.Text = "个人文件 · 可点文件实心夹块选中，点文件夹进入"; notice.Foreground = Blue; }
        else if (way == "shared")
            { notice.Text = "正在读取共享索引（大型知识库可能需要较长时间）…"; notice.Foreground = Blue; rows.Children.Clear(); await Fill((s, o) => api!.SharedBrowse(s, o, window)); if (closed || call != seq) return; notice.Text = "全站共享 · 选择后可加入草稿"; notice.Foreground = Blue; }
        else if (way.StartsWith("personal:"))
            { rows.Children.Clear(); await Fill((s, o) => api!.BrowserFolders(long.Parse(way.Substring(9)), s, o, window)); if (closed || call != seq) return; notice.Text = "文件夹 · 可点文件实心夹块选中"; notice.Foreground = Blue; }
        }
        catch (Exception ex) { if (!closed && call == seq) { personal!.IsEnabled = true; shared!.IsEnabled = true; notice.Text = "加载未成功：" + ApiClient.DescribeError(ex); notice.Foreground = RedBrush; } } }; add.Click += (_, _) => {
        if (picked.Count == 0) { Info("请先选择至少一个文件。"); return; }
        // Adds each picked entry whose key is not already attached, so a file picked again in a
        // later dialog is attached only once. It then closes the dialog and refreshes the
        // attachment list.
        foreach (var pair in picked) if (attachedTransfers.All(a => Text(a, "key") != Text(pair.Value, "key"))) attachedTransfers.Add(pair.Value);
        window.Close(); UpdateFiles(); Activate(); }; personal = ActionButton("个人文件", () => load!("personal")); shared = ActionButton("全站共享", () => load!("shared")); tabs.Children.Add(personal); tabs.Children.Add(shared);
        // Closed sets the flag that every pending loop and handler checks, and ShowDialog blocks
        // until then.
        window.Loaded += async (_, _) => await load!("personal"); window.Closed += (_, _) => { closed = true; }; window.ShowDialog(); await Task.CompletedTask; }
    /// <summary>
    /// Opens a non-modal preview. url is where the content is read from, while downloadUrl and
    /// downloadName feed the download button and the file-type checks. With a blank url or no
    /// client, only a notice is shown, in a modal window.
    /// </summary>
    private async Task PreviewFile(string url, string name, string downloadUrl, string downloadName)
    {
        var window = new Window { Owner = this, Title = "文件预览", Width = 820, Height = 680, MinWidth = 560, MinHeight = 300, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(new TextBlock { Text = "需要海外网络时启动时开启「代理池」。", Foreground = Brushes.SlateGray, Margin = new Thickness(0, 0, 0, 8) });
        if (string.IsNullOrWhiteSpace(url))
        {
            panel.Children.Add(new TextBlock { Text = "该文件在服务器上不可用，请用选择文件重新上传。", Margin = new Thickness(0, 40, 0, 0), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
            window.Content = panel; window.ShowDialog(); return;
        }
        // A session is kept only for relative file-host URLs whose stripped form FileHost.Relative
        // leaves unchanged. Those URLs are rewritten through ApiClient.BinaryUrl, and every other
        // URL gets an empty session.
        string session = Session ?? "", relative = FileHost.Strip(url) ?? "";
        if (FileHost.Relative(ref relative)) { session = FileHost.Strip(url) == relative ? session : ""; url = ApiClient.BinaryUrl(url); }
        else session = "";
        // The session is appended as an escaped URL fragment.
        url += "#aiod-preview-session=" + Uri.EscapeDataString(session);
        ApiClient? client = api;
        if (client == null) { window.Content = panel; window.ShowDialog(); return; }
        PdfPages? pdf = null; HtmlPreview? html = null;
        // cancel aborts an in-flight page render on close. rendering blocks overlapping renders.
        // page is the zero-based PDF page index.
        var cancel = new CancellationTokenSource(); int epoch = viewEpoch; bool closed = false, rendering = false; uint page = 0;
        // valid is checked after each await: a closed window, a swapped api client or a changed
        // viewEpoch each make late results be discarded.
        Func<bool> valid = () => !closed && ReferenceEquals(api, client) && viewEpoch == epoch;
        var label = new TextBlock { Foreground = Brushes.SlateGray, Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap }; panel.Children.Add(label);
        var image = new Image();
        var dock = new DockPanel(); panel.Children.Add(dock);
        var bar = new WrapPanel { Background = PanelBrush, Margin = new Thickness(0, 0, 0, 6) }; DockPanel.SetDock(bar, Dock.Top); dock.Children.Add(bar);
        var viewer = new ScrollViewer { Background = BrushNamed("#F8FAFC"), BorderBrush = LineBrush, BorderThickness = new Thickness(1) };
        Func<Task>? render = null;
        // The annotation needs either a rendered page image or text selected in a TextBox held by
        // the viewer. For PDFs, only the image and the page number go to Describe; for other
        // files, the selected text goes too. A cancelled prompt adds nothing.
        if (Config.ShowPreviewAnnotation) bar.Children.Add(Btn("添加批注", Blue, BrushNamed("white"), false, HorizontalAlignment.Left, 30, async () => { if (!valid() || current == null) throw new InvalidOperationException("请在对话中重新打开文件预览。"); if (rendering || sending) throw new InvalidOperationException("请等待当前操作完成。"); var uiImage = image.Source as BitmapSource; var text = viewer.Content as TextBox; string selectedText = text?.SelectedText ?? ""; if (uiImage == null && string.IsNullOrWhiteSpace(selectedText)) throw new InvalidOperationException("请等待页面显示，或先选中需要修改的文字。"); string note = Prompt("添加批注", "填写修改要求；当前页图片或选中文字将加入聊天草稿，不自动发送。", ""); if (note == null || !valid()) return; AddPreviewAnnotation(uiImage, PreviewAnnotation.Describe(downloadName, page, pdf != null, pdf != null ? null : selectedText, note)); Activate(); }));
        bar.Children.Add(Btn("下载安全副本", null, null, false, HorizontalAlignment.Left, 30, () => DownloadNamed(downloadUrl, downloadName)));
        var previous = Btn("上一页", null, null, false, HorizontalAlignment.Left, 30, async () => { if (page > 0 && !rendering) { page--; await render!(); } }); bar.Children.Add(previous);
        var next = Btn("下一页", null, null, false, HorizontalAlignment.Left, 30, async () => { if (pdf != null && page + 1 < pdf.Count && !rendering) { page++; await render!(); } }); bar.Children.Add(next);
        var pageText = T("0 / 0", 12, FontWeights.Normal, null, 8, 0, 8, 0); pageText.VerticalAlignment = VerticalAlignment.Center; bar.Children.Add(pageText);
        bar.Children.Add(T("缩放 ", 12, FontWeights.Normal, null, 0, 0, 0, 4)); var zoom = new Slider { Minimum = 50, Maximum = 250, Value = Config.Zoom, Width = 110 }; bar.Children.Add(zoom);
        // Renders only the current page into image and disables both page buttons until it is
        // done. The display width is 700 scaled by the zoom percentage, so zoom 150 gives 1050. If
        // the window closes mid-render, the finally block disposes the PDF, since the Closed
        // handler skips that while rendering is true.
        render = async () => { if (!valid() || pdf == null || rendering) return; rendering = true; previous.IsEnabled = next.IsEnabled = false; try { image.Source = null; label.Text = "正在渲染第 " + (page + 1) + " 页…"; BitmapSource bitmap = await pdf.Render(page, 1400, cancel.Token); if (!valid()) return; image.Source = bitmap; image.Width = 700 * zoom.Value / 100;
        // The page text is one-based, so index 0 of a 12-page file shows 1 / 12.
        pageText.Text = (page+1)+" / "+pdf.Count; label.Text = "完整文档预览 · 只渲染当前页"; viewer.ScrollToTop(); }
        catch (OperationCanceledException) {} catch (Exception error) { if (!closed) label.Text = "预览失败：" + error.Message; }
        finally { rendering = false; if (closed) { pdf?.Dispose(); pdf = null; } else { previous.IsEnabled = page != 0; next.IsEnabled = pdf != null && page + 1 < pdf.Count; } } };
        if (FileKinds.IsPdf(url, downloadName))
        {
            // PdfPages.Open gets the client's HttpHandler and the valid check. On failure pdf
            // stays null and the page controls do nothing.
            try { pdf = await PdfPages.Open(url, client.HttpHandler, window, valid); panel.Children.Add(new TextBlock { Text="PDF 已临时加载到内存，结束后即清除；页跳转已停用。",Foreground=BrushNamed("#64748B"),Margin=new Thickness(0,0,0,8),Tag="sensitive" }); }
            catch(Exception error){ pdf=null; label.Text="PDF 不可预览："+error.Message; }
        }
        else if (FileKinds.IsImage(url, downloadName))
        {
            // The temp file name keeps the lowercase extension of downloadName.
            byte[] bytes; string preview = Path.Combine(Path.GetTempPath(), "AiOffice-Image-" + Guid.NewGuid().ToString("N") + Path.GetExtension(downloadName).ToLowerInvariant());
            // Bytes are written only for .svg names or when ImageFile.SupportedMagic accepts them.
            // BitmapCacheOption.OnLoad makes EndInit read the whole file, so the finally block can
            // delete it straight away, and it also runs on the early returns. Config.Rotation of
            // 90, 180 or 270 rotates the image; any other value leaves it upright.
            try { bytes = await client.GetBytes(url); if (!valid()) return; if (downloadName.ToLowerInvariant().EndsWith(".svg") || ImageFile.SupportedMagic(bytes)) { System.IO.File.WriteAllBytes(preview, bytes); if (!valid()) return; var bitmap = new BitmapImage(); bitmap.BeginInit(); bitmap.UriSource = new Uri(preview); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.Rotation = Config.Rotation switch { 90 => Rotation.Rotate90, 180 => Rotation.Rotate180, 270 => Rotation.Rotate270, _ => Rotation.Rotate0 }; bitmap.EndInit(); image.Source = bitmap; image.Width = 700 * zoom.Value / 100; viewer.Content = image; label.Text = "图片已预览"; }
        else label.Text="图片格式不可预览"; }
        catch (Exception error) { label.Text = "图片预览失败：" + error.Message; }
        finally { try { System.IO.File.Delete(preview); } catch (IOException) { } }
        }
        else if(FileKinds.IsHtmlText(url,downloadName))
        {
            // The HTML text is decoded as strict UTF-8, so invalid bytes throw and land in the
            // catch, and U+FEFF marks are removed. The regex deletes script, iframe and object
            // elements with their content, plus embed and base tags, ignoring case and matching
            // across line breaks. The result is written to a temp .html file, which the embedded
            // view then opens.
            try { byte[] bytes=await client.GetBytes(url); if(!valid()) return; html=await HtmlPreview.Create(valid); if(!valid()||html==null) return; string path=Path.Combine(Path.GetTempPath(),"AiOffice-Web-"+Guid.NewGuid().ToString("N")+".html"); string text=new UTF8Encoding(false, true).GetString(bytes).Replace("\uFEFF",""); var sanitize=new Regex("<script\\b[^>]*>.*?</script\\s*>|<iframe\\b[^>]*>.*?</iframe\\s*>|<object\\b[^>]*>.*?</object\\s*>|<embed[^>]*>|<base[^>]*>",RegexOptions.IgnoreCase | RegexOptions.Singleline); System.IO.File.WriteAllText(path, sanitize.Replace(text, ""), Encoding.UTF8); if(!valid()) return; await html.Open(path); if(!valid()) return; dock.Children.Add(html.View); label.Text="网页预览"; }
        catch(Exception error){ label.Text="网页预览失败："+error.Message; }
        }
        else if(FileKinds.IsHtml(url,downloadName))
        {
            // Other HTML opens the url directly. The view is docked only when Open reports true,
            // and a thrown error disposes the preview.
            try { html=await HtmlPreview.Create(valid); if(valid()&&html!=null&&await html.Open(url)){ dock.Children.Add(html.View); label.Text="网页预览"; } }
            catch(Exception error){ html?.Dispose(); html=null; label.Text="嵌入式预览不可用："+error.Message; }
        }
        window.Content = panel;
        // Swaps the docked content between the scroll viewer and the HTML view. Whether viewer
        // currently has a parent tells which of the two is showing.
        Func<Task> switchMode=()=>{ bool detached=viewer.Parent==null; dock.Children.Remove(detached ? (UIElement)html!.View : viewer); dock.Children.Add(detached ? viewer : (UIElement)html!.View); return Task.FromResult(0); };
        if(html!=null) bar.Children.Add(Btn("切换显示方式",null,null,false,HorizontalAlignment.Left,30,switchMode));
        var jump = new TextBox { Width=56, MaxLength=6, ToolTip="输入 1-6 页后回车"}; bar.Children.Add(jump);
        // The jump box turns its text into a page index with PreviewAnnotation.PageIndex and the
        // page count, then renders that page. Next starts enabled only for PDFs with at least two
        // pages. When an HTML view exists, the viewer stays undocked until switchMode brings it
        // in.
        Func<Task> jumpAsync = async () => { if(!valid() || pdf==null || rendering) return; page=PreviewAnnotation.PageIndex(jump.Text,pdf.Count); await render(); }; jump.KeyDown += async (_, e) => { if(e.Key==Key.Enter) await jumpAsync(); }; next.IsEnabled=pdf!=null&&pdf.Count>1; if(html==null) dock.Children.Add(viewer);
        zoom.ValueChanged += (_, _) => { if (image.Source != null) image.Width=700*zoom.Value/100; };
        // Closing makes valid fail, cancels a running render and frees the HTML view. The PDF is
        // freed here only when no render is running; otherwise render's finally block frees it.
        window.Closed += (_, _) => { closed=true; cancel.Cancel(); html?.Dispose(); image.Source=null; if(!rendering){ pdf?.Dispose(); pdf=null; } };
        window.Show();
        // A PDF's first page is rendered into the viewer once the window is shown.
        if(pdf!=null){ viewer.Content=image; await render(); }
    }
}
