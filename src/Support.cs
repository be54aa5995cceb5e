/*
 * Shared helpers for a WPF client. The App object sets the shutdown rule and two icon resources,
 * and toggles the pause flag on whichever session NativeAgent currently holds. Theme and Config
 * supply look and mutable preview settings. FileKinds, ImageFile, Nonce and QueuedExecutor
 * classify files, check image headers and derive tokens and paths. ToolRunner runs local OCR, one
 * WebView2 environment is kept per CookieContainer, and FileHost reduces addresses to paths.
 * SelfTests checks rules from UriSafety, UpdateTrust and other types without network or UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;

namespace ObmeTia
{
    public sealed class App : Application
    {
        public App()
        {
            // The process ends when the main window closes, even if other windows are still open.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            // 占位图标：发行包的正式图标未随源码提供。
            var blank = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[4], 4);
            // Both resource keys refer to the same bitmap instance; its stride of 4 bytes holds
            // exactly one Bgra32 pixel.
            Resources["AiodIcon"] = blank;
            Resources["SolrimexIcon"] = blank;
        }

        /// <summary>
        /// Does nothing when there is no current session, and returns an already completed task so
        /// callers can await it either way.
        /// </summary>
        internal Task ToggleNativeSession()
        {
            var session = NativeAgent.CurrentSession;
            if (session != null) session.IsPaused = !session.IsPaused;
            return Task.CompletedTask;
        }
    }

    internal sealed class NativeSession { internal bool IsPaused { get; set; } }

    /// <summary>当前窗口的本机 Codex 会话；没有会话时为 null。</summary>
    internal static class NativeAgent
    {
        /// <summary>
        /// Only Cancel assigns this property in the code shown, and it only ever sets null.
        /// </summary>
        internal static NativeSession CurrentSession { get; private set; }
        /// <summary>
        /// Completes synchronously; after it runs, ToggleNativeSession finds no session and does
        /// nothing.
        /// </summary>
        internal static Task Cancel() { CurrentSession = null; return Task.CompletedTask; }
    }

    internal static class Theme
    {
        /// <summary>
        /// Font fallback list: Cascadia Mono is used if installed, otherwise Consolas.
        /// </summary>
        internal static readonly FontFamily MonospaceFontFamily = new FontFamily("Cascadia Mono, Consolas");

        /// <summary>
        /// Registers implicit styles keyed by type, so every Button and TextBox under this
        /// dictionary uses them unless it sets its own Style; any style already stored under those
        /// keys is replaced.
        /// </summary>
        internal static void Apply(ResourceDictionary resources)
        {
            var button = new Style(typeof(Button));
            button.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 6, 12, 6)));
            button.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
            resources[typeof(Button)] = button;
            var text = new Style(typeof(TextBox));
            text.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6)));
            resources[typeof(TextBox)] = text;
        }

        /// <summary>
        /// Applies per-window defaults; font family and size are inherited by child elements that
        /// do not set their own.
        /// </summary>
        internal static void Apply(Window window)
        {
            window.FontFamily = new FontFamily("Microsoft YaHei UI"); window.FontSize = 14;
            window.Background = Brushes.White; window.UseLayoutRounding = true;
        }

        /// <summary>
        /// Replaces any effect already on the border.
        /// </summary>
        internal static void Card(Border border) =>
            border.Effect = new DropShadowEffect { Color = Color.FromRgb(56, 75, 103), BlurRadius = 18, ShadowDepth = 2, Opacity = 0.12 };
    }

    /// <summary>预览设置。</summary>
    internal static class Config
    {
        /// <summary>
        /// Static writable fields with no locking, so every window reads and writes the same
        /// values.
        /// </summary>
        internal static bool ShowPreviewAnnotation = true;
        internal static double Zoom = 100;
        internal static int Rotation = 0;
    }

    /// <summary>按文件名（没有扩展名时按地址）判断预览方式与图标。</summary>
    internal static class FileKinds
    {
        static string Extension(string url, string name)
        {
            string ext = Path.GetExtension(name ?? "");
            if (ext.Length == 0) ext = Path.GetExtension((url ?? "").Split('#', '?')[0]);
            return ext.ToLowerInvariant();
        }
        internal static bool IsPdf(string url, string name) => Extension(url, name) == ".pdf";
        /// <summary>
        /// Compares the lowercased extension exactly, so "photo.JPG" matches but a name with no
        /// extension never does.
        /// </summary>
        internal static bool IsImage(string url, string name) => new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".svg" }.Contains(Extension(url, name));
        internal static bool IsHtmlText(string url, string name) => new[] { ".html", ".htm", ".xhtml" }.Contains(Extension(url, name));
        /// <summary>服务器以网页形式提供预览的办公文档。</summary>
        internal static bool IsHtml(string url, string name) => new[] { ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".odt", ".rtf" }.Contains(Extension(url, name));
        /// <summary>
        /// Matches the words anywhere in the name, ignoring case: "会议总结.docx" and "Summary_v2.pdf"
        /// both match; null is treated as empty and does not match.
        /// </summary>
        internal static bool IsSummary(Window owner, string name) => Regex.IsMatch(name ?? "", @"(摘要|总结|summary)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Looks only at the name, never a URL. The checks run in order, and anything unmatched,
        /// including a name with no extension, falls through to 📃.
        /// </summary>
        internal static string Icon(Window owner, string name)
        {
            string ext = Extension("", name);
            if (IsPdf("", name)) return "📕";
            if (IsImage("", name)) return "🖼";
            if (new[] { ".mp3", ".wav", ".m4a", ".flac" }.Contains(ext)) return "🎵";
            if (new[] { ".mp4", ".mov", ".mkv", ".avi" }.Contains(ext)) return "🎬";
            if (new[] { ".zip", ".rar", ".7z" }.Contains(ext)) return "🗜";
            return IsHtml("", name) || IsHtmlText("", name) ? "📄" : "📃";
        }
    }

    internal static class ImageFile
    {
        /// <summary>
        /// Needs at least 12 bytes, and throws on null. It accepts the standard PNG, JPEG, GIF, BMP
        /// and RIFF/WEBP signatures; WebP needs "RIFF" at offset 0 and "WEBP" at offset 8.
        /// </summary>
        internal static bool SupportedMagic(byte[] b) =>
            b.Length >= 12 && (b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G' || b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF ||
            b[0] == 'G' && b[1] == 'I' && b[2] == 'F' && b[3] == '8' || b[0] == 'B' && b[1] == 'M' ||
            Encoding.ASCII.GetString(b, 0, 4) == "RIFF" && Encoding.ASCII.GetString(b, 8, 4) == "WEBP");
    }

    internal static class Nonce
    {
        /// <summary>
        /// Turns 32 bytes from a cryptographic RNG into URL-safe base64 with no padding: 44
        /// characters with one '=' become 43 characters, with '+' and '/' mapped to '-' and '_'.
        /// </summary>
        internal static string New()
        {
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }

    /// <summary>本机执行器为超时脚本保留的执行队列文件。</summary>
    internal static class QueuedExecutor
    {
        /// <summary>
        /// Identical script text always maps to the same file: a SHA-256 digest as 64 lowercase hex
        /// characters plus ".json" under LocalApplicationData\Solrimex\executor-queue. The folder
        /// is not created here.
        /// </summary>
        internal static string Path(string script)
        {
            // Fully qualified because the name Path inside this class refers to this method.
            using (var sha = SHA256.Create())
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solrimex", "executor-queue",
                    BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(script))).Replace("-", "").ToLowerInvariant() + ".json");
        }
    }

    /// <summary>在本机运行的工具；结果以 JSON 返回，不上传。</summary>
    internal static class ToolRunner
    {
        /// <summary>
        /// Only "ocr.image" is accepted; any other tool name throws before anything else runs.
        /// </summary>
        internal static async Task<string> Run(string conversationId, string tool, Dictionary<string, object> arguments, ApiClient api, CancellationToken token, Action<int> progress)
        {
            if (tool != "ocr.image") throw new NotSupportedException("未知的本机工具：" + tool);
            var languages = LocalOcr.Languages();
            // Fails before any file is read when Windows has no recognition language installed.
            if (languages.Length == 0) throw new InvalidOperationException("此电脑没有安装 Windows 文字识别语言。");
            // Prefers the first installed language whose tag starts with "zh", ignoring case;
            // otherwise it uses the first one listed.
            string language = languages.FirstOrDefault(x => x.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) ?? languages[0];
            // A missing "paths" key throws KeyNotFoundException; a value that is not a sequence of
            // strings becomes an empty array, and the result is then an empty "text".
            var paths = (arguments["paths"] as IEnumerable<string>)?.ToArray() ?? new string[0];
            var text = new List<string>();
            for (int i = 0; i < paths.Length; i++)
            {
                var bytes = await LocalOcr.ReadImage(paths[i], token);
                text.Add(await LocalOcr.Recognize(bytes, language, token));
                // Images are processed one after another. With 3 paths the progress reports 33, 66
                // and 100. The loop never runs for zero paths, so the division is never by zero.
                progress((i + 1) * 100 / paths.Length);
            }
            // Returns a JSON object with a single "text" key; each image's text is separated from
            // the next by a blank line.
            return Json.Encode(new Dictionary<string, object> { { "text", string.Join(Environment.NewLine + Environment.NewLine, text) } });
        }
    }

    /// <summary>文档预览的浏览器环境：每个登录会话一个，账号切换后旧会话的 Cookie 不会被新窗口使用。</summary>
    internal static class CoreWebView2EnvironmentManager
    {
        /// <summary>
        /// The table holds keys weakly, so an entry disappears once its CookieContainer is no
        /// longer reachable. Tasks are stored, so callers for one container share the same pending
        /// creation.
        /// </summary>
        static readonly ConditionalWeakTable<CookieContainer, Task<CoreWebView2Environment>> contexts = new ConditionalWeakTable<CookieContainer, Task<CoreWebView2Environment>>();

        /// <summary>
        /// Later calls with the same container get the task stored for it, so one environment and
        /// data folder serve that login. A new container gets a new one.
        /// </summary>
        internal static Task<CoreWebView2Environment> GetSharedBrowserContextAsync(CookieContainer cookies) => contexts.GetValue(cookies, _ =>
        {
            HtmlPreview.PrepareLoader();
            // Each environment gets a fresh user-data folder named by a 32-hex-digit GUID, so
            // browser profiles never mix; the folders are not deleted here. A null browser folder
            // means the installed WebView2 runtime is used.
            return CoreWebView2Environment.CreateAsync(null, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solrimex", "document-browser", Guid.NewGuid().ToString("N")));
        });
    }

    /// <summary>FileHost：把当前服务器的文件地址化为站内路径。</summary>
    internal static class FileHost
    {
        internal static string Strip(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            if (url[0] == '/') return url.Split('#')[0];
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) ? uri.PathAndQuery : null;
        }

        internal static bool Relative(ref string relative)
        {
            // On rejection the argument is left unchanged.
            if (string.IsNullOrEmpty(relative) || relative[0] != '/' || relative.StartsWith("//")) return false;
            // The fragment is removed and written back even when the method then returns false.
            // For example, "/static/x#a" becomes "/static/x" and returns false; "/api/files/1#top"
            // becomes "/api/files/1" and returns true.
            relative = relative.Split('#')[0];
            // The prefix match is ordinal, so "/API/" does not count.
            return relative.StartsWith("/api/", StringComparison.Ordinal);
        }
    }

    internal static class SelfTests
    {
        /// <summary>不需要网络与界面的规则自检；返回 0 表示全部通过。</summary>
        public static int Run()
        {
            // Stops at the first failing check and returns 1; the failing check's name is
            // discarded.
            try
            {
                // The path and query must be dropped, leaving only the scheme, host and trailing
                // slash.
                Check(UriSafety.ParseOrigin("https://gateway.example/path?q=1").AbsoluteUri == "https://gateway.example/", "origin");
                Refused(() => UriSafety.ParseOrigin("http://gateway.example"), "plain http");
                Refused(() => UriSafety.SameOrigin(new Uri("https://gateway.example/"), "https://other.example/x"), "other origin");
                Check(PreviewAnnotation.PageIndex("2", 3) == 1, "page index");
                Check(RichMessage.ReadableMath(@"a \leq b \times c") == "a ≤ b × c", "readable math");
                // With the empty PublicKey constant, verification must throw, so this passes as
                // long as every update is refused.
                Refused(() => UpdateTrust.VerifyOpenSsh("{}", "", UpdateTrust.PublicKey), "untrusted update");
                return 0;
            }
            catch (Exception) { return 1; }
        }

        static void Check(bool condition, string name) { if (!condition) throw new Exception(name); }

        /// <summary>
        /// Passes only when the action throws, whatever the exception type; an action that returns
        /// normally fails the run.
        /// </summary>
        static void Refused(Action action, string name)
        {
            try { action(); } catch (Exception) { return; }
            throw new Exception("Expected refusal: " + name);
        }
    }
}
