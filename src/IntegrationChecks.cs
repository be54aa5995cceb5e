/*
 * Runs an end-to-end check against a live server, configured through RALVATOR_CHECK_* environment
 * variables, and records the outcome in result.txt in the check directory. Run blocks on the async
 * Check and maps success to exit code 0 and any exception to 1. Check drives one logged-in
 * ApiClient through a series of steps, adding a label for each one that passes. The first failed
 * step throws, so no later step runs and no PASS list is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace ObmeTia
{
    internal static class IntegrationChecks
    {
        public static int Run()
        {
            try
            {
                // GetAwaiter().GetResult() rethrows the original exception rather than an
                // AggregateException, so the handler below writes the real failure.
                Check().GetAwaiter().GetResult();
                return 0;
            }
            catch (Exception ex)
            {
                // On failure, the exception text replaces whatever the result file held.
                File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("RALVATOR_CHECK_DIR"), "result.txt"), ex.ToString());
                return 1;
            }
        }
        private static async Task Check()
        {
            var directory = Environment.GetEnvironmentVariable("RALVATOR_CHECK_DIR");
            var results = new List<string>();
            // Falls back to a built-in origin when RALVATOR_CHECK_ORIGIN is unset.
            var origin = new Uri(Environment.GetEnvironmentVariable("RALVATOR_CHECK_ORIGIN") ?? "https://ai.gateway.example");
            using (var client = new ApiClient(origin))
            {
                await client.PostAsync("/api/login", new { username = Environment.GetEnvironmentVariable("RALVATOR_CHECK_USER"), password = Environment.GetEnvironmentVariable("RALVATOR_CHECK_PASSWORD") });
                var me = await client.GetAsync("/api/me");
                // The session must report the same username that logged in, otherwise the check
                // fails.
                if (Json.S(me, "username", "") != Environment.GetEnvironmentVariable("RALVATOR_CHECK_USER")) throw new Exception("身份错误");
                results.Add("登录与账号隔离");
                var events = 0; var finished = false;
                // Creates a start-sse marker file in the check directory before the stream is
                // opened.
                File.WriteAllText(Path.Combine(directory, "start-sse"), "start");
                // Disposing the source after the await means the 20 second limit applies only to
                // the stream.
                using (var source = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    // Every event increments the count, and finished is overwritten each time, so
                    // it ends up holding the done flag of the last event received.
                    await client.StreamTaskAsync(Environment.GetEnvironmentVariable("RALVATOR_CHECK_TASK"), t => { events++; finished = Json.B(t, "done"); return Task.FromResult(0); }, source.Token);
                }
                // Passes only with at least two events and a final event marked done.
                if (events < 2 || !finished) throw new Exception("SSE 事件流检查失败");
                results.Add("真实 HTTPS SSE 增量与完成事件（模拟任务，不调用AI）");

                var created = await client.PostAsync("/api/conversations", new { title = "桌面端隔离验收", profileId = "japan-local" });
                var conversation = Json.D(created["conversation"]); var id = Json.S(conversation, "id", "");
                await client.PostAsync("/api/conversations/" + id + "/rename", new { title = "桌面端验收重命名" });
                await client.PostAsync("/api/conversations/" + id + "/manage", new { pinned = true, tags = new[] { "desktop-qa" }, archived = true });
                var searched = await client.GetAsync("/api/conversations?archived=1&search=desktop-qa");
                // The archived, tagged conversation must turn up in an archived search for its
                // tag.
                if (!Json.A(searched, "conversations").Any(x => Json.S(Json.D(x), "id", "") == id)) throw new Exception("归档搜索错误"); results.Add("创建、重命名、标签、收藏、归档与搜索");
                // Unarchives the conversation again after the search succeeds.
                await client.PostAsync("/api/conversations/" + id + "/manage", new { archived = false });

                // The fixed seed 1234 produces the same bytes on every run.
                var content = new byte[1200105]; new Random(1234).NextBytes(content);
                var path = Path.Combine(directory, "中文上传.bin"); File.WriteAllBytes(path, content);
                var upload = await client.UploadFileAsync(path, null, CancellationToken.None, false, null);
                if (String.IsNullOrEmpty(Json.S(upload, "uploadId", ""))) throw new Exception("附件上传错误");
                results.Add("聊天附件分片上传");
                // Unlike the first upload, this one passes true and a target name, and its
                // response carries a file object whose id and sha256 are used below.
                var gdUpload = await client.UploadFileAsync(path, null, CancellationToken.None, true, "测试目录/中文上传.bin");
                var gdMeta = Json.D(gdUpload["file"]);
                var gdId = Json.S(gdMeta, "id", "");
                var download = Path.Combine(directory, "中文下载.bin");
                await client.DownloadAsync("/api/transfers/" + gdId + "/download", download, null, CancellationToken.None, null, null);
                if (!content.SequenceEqual(File.ReadAllBytes(download))) throw new Exception("下载内容不一致");
                results.Add("广州文件存储、中文文件下载与字节校验");
                var instance = Guid.NewGuid().ToString("N");
                var resume = Path.Combine(directory, "恢复下载.bin");
                // Pre-writes the first 12345 bytes as a .part file keyed by a fresh instance id,
                // so the second client's download, given that id, has a partial file to continue
                // from.
                File.WriteAllBytes(Path.Combine(directory, ".solrimex-" + instance + ".part"), content.Take(12345).ToArray());
                using (var second = new ApiClient(origin))
                {
                    await second.PostAsync("/api/login", new { username = Environment.GetEnvironmentVariable("RALVATOR_CHECK_USER"), password = Environment.GetEnvironmentVariable("RALVATOR_CHECK_PASSWORD") });
                    await second.DownloadAsync("/api/transfers/" + gdId + "/download", resume, null, CancellationToken.None, Json.S(gdMeta, "sha256", ""), instance);
                }
                if (!content.SequenceEqual(File.ReadAllBytes(resume))) throw new Exception("跨实例续传内容不一致");
                results.Add("重新登录后从本机临时分片恢复下载并校验内容");
                var library = await client.GetAsync("/api/transfer-library?scope=private");
                var gdFile = Json.A(library, "files").Select(Json.D).First(x => Json.S(x, "id", "") == gdId);
                // Sends the revision from the library listing, defaulting to 0 when absent.
                await client.PostAsync("/api/transfer-library/" + gdId + "/manage", new { action = "rename", name = "已重命名.bin", revision = Json.L(gdFile, "revision", 0) });
                results.Add("文件管理重命名");
                await client.GetAsync("/api/tasks");
                await client.PostAsync("/api/logout", new { });
                results.Add("任务查询与退出");
            }
            // Reached only after every step has passed, so each label is written with a PASS
            // prefix.
            File.WriteAllText(Path.Combine(directory, "result.txt"), String.Join("\n", results.Select(s => "PASS " + s)) + "\n没有调用 AI。\n");
        }
    }
}
