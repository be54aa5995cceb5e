/*
 * Runs an off-screen self-test of the HTML preview and returns 0 on success or 1 on failure,
 * writing the outcome to the report path. It first checks that AllowedNavigation rejects several
 * addresses. It then loads a page with inline CSS, a script and an iframe through
 * HtmlPreview.Load, reads back the rendered title, script marker and background color, and
 * confirms the risky browser settings are off and a local file navigation is cancelled. On success
 * it also saves a PNG screenshot next to the report. The window's Loaded event drives the checks,
 * and the finally block tears everything down so that app.Run returns.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Text;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace ObmeTia
{
    internal static class HtmlChecks
    {
        internal static int Run(string report)
        {
            // Run blocks inside app.Run until the Loaded handler calls Shutdown, so result is read
            // only after the checks have finished.
            var app = new Application();
            // Stays 1 unless every check passes, because any exception skips the assignment to 0.
            int result = 1;
            // The window is placed far off screen, not activated and kept out of the taskbar, so
            // the WebView2 control gets a real window and loads without being seen.
            var window = new Window { Width = 800, Height = 600, Left = -20000, Top = -20000,
                ShowInTaskbar = false, ShowActivated = false, WindowStyle = WindowStyle.None };
            var preview = new HtmlPreview();
            window.Content = preview.View;
            window.Loaded += async (s, e) =>
            {
                // The script would set a data marker and replace the body. The later checks pass
                // only if neither happened, which shows scripts stayed disabled.
                string html = "<!doctype html><html><head><style>body{background:#edf3ff;" +
                    "font:24px sans-serif;padding:40px}h1{color:#174b9c}</style></head><body><h1>Solrimex HTML preview</h1><p>Native document preview</p>" +
                    "<script>document.body.dataset.ran='yes';document.body.innerHTML='UNSAFE';</script>" +
                    "<iframe src='https://example.invalid/'></iframe></body></html>";
                try
                {
                    // Each address differs from the allowed one by scheme, host or query, so
                    // AllowedNavigation must return false for every one of them.
                    foreach (var unsafeAddress in new[] {
                        "file:///C:/Windows/win.ini", "https://ai.solrimex.example/",
                        "https://solrimex-preview.invalid.evil/document",
                        "https://solrimex-preview.invalid/document?x=1"})
                        if (HtmlPreview.AllowedNavigation(unsafeAddress))
                            throw new Exception("Unsafe navigation accepted");
                    using (var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(40)))
                    {
                        await preview.Load(Encoding.UTF8.GetBytes(html), timeout.Token);
                        var core = preview.View.CoreWebView2;
                        string ok = await core.ExecuteScriptAsync(
                            "JSON.stringify({title:document.querySelector('h1').textContent," +
                            "ran:document.body.dataset.ran||'',color:getComputedStyle(document.body).backgroundColor})");
                        // The page background #edf3ff comes back from getComputedStyle as rgb(237,
                        // 243, 255), which proves the inline style applied; the word yes would
                        // appear only if the script had run.
                        if (!ok.Contains("Solrimex HTML preview") || ok.Contains("yes") ||
                            !ok.Contains("237, 243, 255"))
                            throw new Exception("Render or script isolation failed: " + ok);
                        if (core.Settings.IsScriptEnabled || core.Settings.AreHostObjectsAllowed ||
                            core.Settings.IsWebMessageEnabled)
                            throw new Exception("Unsafe browser settings");
                        var blocked = new TaskCompletionSource<bool>();
                        // Load's own NavigationStarting handler was attached earlier, so it runs
                        // first and has already set Cancel. That value is what completes the task.
                        core.NavigationStarting += (sender, args) =>
                        {
                            if (args.Uri == "file:///C:/Windows/win.ini") blocked.TrySetResult(args.Cancel);
                        };
                        core.Navigate("file:///C:/Windows/win.ini");
                        // If no NavigationStarting event arrives within 5 seconds, the delay wins
                        // and the check fails.
                        var complete = await Task.WhenAny(blocked.Task, Task.Delay(5000));
                        if (complete != blocked.Task || !await blocked.Task)
                            throw new Exception("Local file navigation was not blocked");
                        using (var png = File.Create(report + ".png"))
                            await core.CapturePreviewAsync(
                                Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, png);
                        File.WriteAllText(report,
                            "PASS: real WebView2 HTML/CSS render, page script disabled, native bridge " +
                            "disabled, unsafe navigation blocked. " + ok);
                        result = 0;
                    }
                }
                catch (Exception failure) { File.WriteAllText(report, failure.ToString()); }
                finally { preview.Dispose(); window.Close(); app.Shutdown(); }
            };
            app.Run(window);
            return result;
        }
    }
}
