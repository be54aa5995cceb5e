/*
 * Hosts a WebView2 control that shows one in-memory HTML document under a fixed virtual address,
 * with scripting, host bridges, downloads, popups, frames and outside requests turned off.
 * PrepareLoader must run before the browser environment is created. Load calls it, then sets the
 * creation properties, locks down the settings and answers every web request itself: the document
 * address gets the HTML with a Content-Security-Policy, and anything else gets an empty 403. Open
 * is the UI entry point and defers Load until the view is loaded. Dispose sets a flag that Load
 * and Open check after they resume.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ObmeTia
{
    internal sealed class HtmlPreview : IDisposable
    {
        internal const string Address = "https://solrimex-preview.invalid/document";
        /// <summary>
        /// Sent as the document's Content-Security-Policy header. Sandbox without allow-scripts
        /// also keeps scripts from running, and only inline styles plus data: images and fonts may
        /// load.
        /// </summary>
        internal const string Policy = "sandbox; default-src 'none'; style-src 'unsafe-inline'; img-src data:; " +
            "font-src data:; base-uri 'none'; form-action 'none'; frame-src 'none'; object-src 'none'";
        internal readonly WebView2 View = new WebView2();
        private bool disposed;

        internal static void PrepareLoader()
        {
            // Picks the embedded loader that matches the process bitness.
            string resource = "WebView2Loader-" + (Environment.Is64BitProcess ? "x64" : "x86") + ".dll";
            byte[] embedded;
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            using (MemoryStream copy = new MemoryStream()) {
                if (source == null) throw new IOException("缺少预览组件，请重新安装客户端。");
                source.CopyTo(copy); embedded = copy.ToArray();
            }
            string hash;
            using (SHA256 digest = SHA256.Create())
                hash = BitConverter.ToString(digest.ComputeHash(embedded)).Replace("-", "");
            string folder = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Solrimex", "runtime", hash);
            Directory.CreateDirectory(folder);
            string loader = Path.Combine(folder, "WebView2Loader.dll");
            if (!File.Exists(loader)) {
                // The verified loader has one immutable content-addressed path.
                // Never overwrite it in place: another user, antivirus scanner,
                // or object polling it while .NET maps it can be denied access.
                // If another process publishes the same verified file first,
                // use it; never delete the existing inode.
                try {
                    // CreateNew fails if the file already exists, so a race with another process
                    // ends in the catch below rather than overwriting the file.
                    using (FileStream output = new FileStream(loader, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None)) {
                        output.Write(embedded, 0, embedded.Length);
                        output.Flush(true);
                    }
                } catch (IOException) {
                    // An IOException while the file now exists means another writer got there
                    // first; the hash check below still decides whether that file is used.
                    if (!File.Exists(loader)) throw;
                }
            }
            // Re-hashes whatever file is on disk, whether written here or found there, and refuses
            // it unless it matches the embedded bytes.
            using (FileStream stored = File.OpenRead(loader))
            using (SHA256 digest = SHA256.Create())
                if (BitConverter.ToString(digest.ComputeHash(stored)).Replace("-", "") != hash)
                    throw new IOException("预览组件校验失败，请重新安装客户端。");
            // Points WebView2 at this folder; this has to happen before EnsureCoreWebView2Async
            // creates the environment.
            CoreWebView2Environment.SetLoaderDllFolderPath(folder);
        }

        /// <summary>
        /// Runs the predicate synchronously and returns null instead of a preview when it is false.
        /// </summary>
        internal static Task<HtmlPreview> Create(Func<bool> valid)
        {
            return Task.FromResult(valid() ? new HtmlPreview() : null);
        }

        /// <summary>载入本机临时 HTML 文件（载入后删除），在视图进入窗口后显示；不是本机文件时返回 false。</summary>
        internal Task<bool> Open(string path)
        {
            if (!File.Exists(path)) return Task.FromResult(false);
            byte[] html = File.ReadAllBytes(path);
            try { File.Delete(path); } catch (IOException) { }
            View.MinHeight = 480;
            RoutedEventHandler loaded = null;
            // The handler detaches itself first, so the load runs only once even if the view is
            // loaded again. A timeout after Dispose stays silent because Load reports disposal as
            // cancellation. Open itself returns true as soon as the handler is attached, and load
            // failures appear later as message boxes.
            loaded = async (s, e) => {
                View.Loaded -= loaded;
                try { using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(40))) await Load(html, timeout.Token); }
                catch (OperationCanceledException) { if (!disposed) MessageBox.Show("网页预览超时，请下载后查看。", "文件预览"); }
                catch (Exception error) { MessageBox.Show("网页预览失败：" + error.Message, "文件预览"); }
            };
            View.Loaded += loaded;
            return Task.FromResult(true);
        }

        internal static bool AllowedNavigation(string uri)
        {
            Uri parsed;
            // GetLeftPart(Path) drops the query, so the separate query check is needed: the
            // address plus ?x=1 has the same left part but a query of length 5 and is rejected.
            return Uri.TryCreate(uri, UriKind.Absolute, out parsed) &&
                   parsed.GetLeftPart(UriPartial.Path) == Address && parsed.Query.Length == 0;
        }

        internal async Task Load(byte[] html, CancellationToken token)
        {
            // 5242880 bytes is 5 MiB; larger input is refused before any browser work starts.
            if (html.Length > 5242880)
                throw new IOException("HTML 在线预览支持 5 MB 以内的文件；更大的文件请下载查看。");
            token.ThrowIfCancellationRequested();
            // A failure here is a host-integration error, not an HTML rendering result.
            PrepareLoader();
            // A fixed user data folder with a private-mode named profile, which has to be set
            // before EnsureCoreWebView2Async initializes the control.
            View.CreationProperties = new CoreWebView2CreationProperties {
                UserDataFolder = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "Solrimex", "preview-browser"),
                IsInPrivateModeEnabled = true,
                ProfileName = "isolated-preview"
            };
            await View.EnsureCoreWebView2Async();
            token.ThrowIfCancellationRequested();
            // The await can end after Dispose; throwing cancellation here lets Open skip its
            // timeout message.
            if (disposed) throw new OperationCanceledException();
            var core = View.CoreWebView2;
            var settings = core.Settings;
            settings.AreHostObjectsAllowed = false;
            settings.IsWebMessageEnabled = false;
            settings.IsScriptEnabled = false;
            settings.AreDefaultScriptDialogsEnabled = false;
            settings.AreDevToolsEnabled = false;
            settings.AreDefaultContextMenusEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsGeneralAutofillEnabled = false;
            core.PermissionRequested += (s, e) => { e.State = CoreWebView2PermissionState.Deny; e.Handled = true; };
            core.NewWindowRequested += (s, e) => { e.Handled = true; };
            core.DownloadStarting += (s, e) => { e.Cancel = true; };
            core.NavigationStarting += (s, e) => { if (!AllowedNavigation(e.Uri)) e.Cancel = true; };
            core.FrameNavigationStarting += (s, e) => { e.Cancel = true; };
            // Routes every request of every kind through the handler below, so none is answered
            // from elsewhere.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (s, e) => {
                // Only a GET of the top-level document at Address receives the HTML, through a
                // read-only stream over the caller's bytes. Subresources, other methods and other
                // URIs get an empty 403.
                if (e.Request.Uri == Address && e.ResourceContext == CoreWebView2WebResourceContext.Document &&
                    e.Request.Method == "GET") {
                    e.Response = core.Environment.CreateWebResourceResponse(
                        new MemoryStream(html, false), 200, "OK", "Content-Type: text/html; charset=utf-8\r\n" +
                        "Cache-Control: no-store\r\nContent-Security-Policy: " + Policy);
                } else {
                    e.Response = core.Environment.CreateWebResourceResponse(
                        new MemoryStream(new byte[0]), 403, "Blocked",
                        "Content-Type: text/plain\r\nCache-Control: no-store");
                }
            };
            var done = new TaskCompletionSource<bool>();
            EventHandler<CoreWebView2NavigationCompletedEventArgs> completed = null;
            completed = (s, e) => {
                if (e.IsSuccess) done.TrySetResult(true);
                else done.TrySetException(new IOException("HTML 预览加载失败：" + e.WebErrorStatus));
            };
            core.NavigationCompleted += completed;
            // Cancelling the token ends the wait with cancellation. The finally block removes the
            // completion handler so that a later navigation does not touch this finished task.
            using (token.Register(() => done.TrySetCanceled())) {
                try {
                    core.Navigate(Address);
                    await done.Task;
                } finally { core.NavigationCompleted -= completed; }
            }
        }

        public void Dispose()
        {
            // A second call returns early, so View is disposed only once; the flag is also what
            // Load and Open check.
            if (disposed) return;
            disposed = true;
            View.Dispose();
        }
    }
}
