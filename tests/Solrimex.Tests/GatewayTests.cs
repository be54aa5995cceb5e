/*
 * Runs the API client and the integration check against a gateway on a loopback port that holds
 * one account, checking sign-in, error mapping, resumable uploads and downloads, and hash-checked
 * downloads. xUnit builds a new class instance for each test, so each test gets its own gateway
 * and temp folder, and Dispose stops the gateway and deletes the folder. SignedIn logs in as the
 * gateway's account. Transfer uploads bytes and returns the server's file record, whose
 * downloadUrl and sha256 are then passed to DownloadAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Gateway;
using ObmeTia;
using Xunit;

/// <summary>ApiClient and IntegrationChecks against the gateway stand-in on a loopback port.</summary>
public class GatewayTests : IDisposable
{
    /// <summary>
    /// The account given here must match the credentials that SignedIn and the integration settings
    /// use.
    /// </summary>
    readonly GatewayServer gateway = GatewayServer.Start("tester", "secret-1");
    /// <summary>
    /// A GUID in the folder name keeps tests that run in parallel from sharing files. The uploads,
    /// downloads, partial files and result.txt all go in this folder.
    /// </summary>
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "solrimex-gateway-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// The folder is deleted recursively, so any partial files left by a failed test are removed
    /// too.
    /// </summary>
    public void Dispose() { gateway.Dispose(); Directory.Delete(folder, true); }

    async Task<ApiClient> SignedIn()
    {
        // The session starts anonymous. The login post below is what makes later calls on the same
        // client count as signed in.
        var client = new ApiClient(gateway.Origin);
        await client.PostAsync("/api/login", new { username = "tester", password = "secret-1" });
        return client;
    }

    async Task<Dictionary<string, object>> Transfer(ApiClient client, byte[] content)
    {
        // Every Transfer call writes over the same source.bin. The upload name is also fixed, so
        // the server record is always named source.bin.
        var path = Path.Combine(folder, "source.bin"); File.WriteAllBytes(path, content);
        return Json.D((await client.UploadFileAsync(path, null, CancellationToken.None, true, "source.bin"))["file"]);
    }

    [Fact]
    public async Task IntegrationCheckPassesThroughAWholeSession()
    {
        // The request id comes from a message sent in the session below. It is handed to the
        // integration check as RALVATOR_CHECK_TASK so the check can query an existing task.
        string task;
        using (var client = await SignedIn())
        {
            var conversation = Json.D((await client.PostAsync("/api/conversations", new { title = "任务" }))["conversation"]);
            var sent = await client.PostAsync("/api/conversations/" + Json.S(conversation, "id") + "/messages", new { content = "你好" });
            task = Json.S(Json.D(sent["task"]), "request_id");
        }
        // IntegrationChecks.Run reads its target and login only from these process environment
        // variables. They must be set before the call.
        foreach (var setting in new Dictionary<string, string> { { "ORIGIN", gateway.Origin.AbsoluteUri }, { "DIR", folder }, { "USER", "tester" }, { "PASSWORD", "secret-1" }, { "TASK", task } })
            Environment.SetEnvironmentVariable("RALVATOR_CHECK_" + setting.Key, setting.Value);

        int code = IntegrationChecks.Run();

        // The check writes its report to result.txt in the folder. The report is also the
        // assertion message, so a non-zero exit code shows every line.
        string result = File.ReadAllText(Path.Combine(folder, "result.txt"));
        Assert.True(code == 0, result);
        foreach (var pass in new[] { "登录与账号隔离", "真实 HTTPS SSE 增量与完成事件（模拟任务，不调用AI）", "创建、重命名、标签、收藏、归档与搜索", "聊天附件分片上传", "广州文件存储、中文文件下载与字节校验", "重新登录后从本机临时分片恢复下载并校验内容", "文件管理重命名", "任务查询与退出" })
            Assert.Contains("PASS " + pass, result);
    }

    [Fact]
    public async Task ServerDetailBecomesApiExceptionAndCsrfTokenIsSentAfterLogin()
    {
        using (var client = new ApiClient(gateway.Origin))
        {
            // A wrong password must come back as an ApiException that carries the HTTP status,
            // with the message taken from the server's error detail.
            var refused = await Assert.ThrowsAsync<ApiException>(() => client.PostAsync("/api/login", new { username = "tester", password = "wrong" }));
            Assert.Equal(401, refused.Status);
            Assert.Equal("账号或密码错误", refused.Message);
        }
        using (var client = await SignedIn())
        {
            // A post that changes data only succeeds on a signed-in client if the client sends the
            // CSRF token it got at login.
            var created = await client.PostAsync("/api/conversations", new { title = "CSRF" });
            Assert.Equal("CSRF", Json.S(Json.D(created["conversation"]), "title"));
        }
    }

    sealed class CancelAfterFirst : IProgress<int>
    {
        /// <summary>
        /// Report cancels at the first progress value, so the upload stops after the server has
        /// taken some data but before it has taken all of it.
        /// </summary>
        public readonly CancellationTokenSource Cancel = new CancellationTokenSource();
        public void Report(int value) => Cancel.Cancel();
    }

    sealed class Record : IProgress<int>
    {
        public readonly List<int> Values = new List<int>();
        /// <summary>
        /// The lock guards the list in case Report is called from more than one thread.
        /// </summary>
        public void Report(int value) { lock (Values) Values.Add(value); }
    }

    [Fact]
    public async Task UploadResumesFromTheOffsetTheServerReports()
    {
        // A fixed seed makes the content repeat from run to run. The 2,621,440 bytes are enough
        // for the first upload to report progress before it finishes.
        var content = new byte[2621440]; new Random(7).NextBytes(content);
        var path = Path.Combine(folder, "resume.bin"); File.WriteAllBytes(path, content);
        using (var client = await SignedIn())
        {
            var first = new CancelAfterFirst();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.UploadFileAsync(path, first, first.Cancel.Token, true, "resume.bin"));
            var second = new Record();
            // The second upload of the same path and name must continue the unfinished one. If it
            // started again from zero, the first report would not be 80.
            var file = Json.D((await client.UploadFileAsync(path, second, CancellationToken.None, true, "resume.bin"))["file"]);
            Assert.Equal(80, second.Values.First());
            var copy = Path.Combine(folder, "copy.bin");
            await client.DownloadAsync(Json.S(file, "downloadUrl"), copy, null, CancellationToken.None, Json.S(file, "sha256"), null);
            Assert.Equal(content, File.ReadAllBytes(copy));
        }
    }

    [Fact]
    public async Task UploadGoesOnFromWhereAPartlyAcknowledgedChunkEnds()
    {
        var content = new byte[1000000]; new Random(9).NextBytes(content);
        // A lower ChunkLimit makes the gateway accept only part of a chunk. The client must then
        // go on from the offset that was acknowledged, or the downloaded bytes will not match.
        gateway.ChunkLimit = 300000;
        using (var client = await SignedIn())
        {
            var file = await Transfer(client, content);
            var copy = Path.Combine(folder, "copy.bin");
            await client.DownloadAsync(Json.S(file, "downloadUrl"), copy, null, CancellationToken.None, Json.S(file, "sha256"), null);
            Assert.Equal(content, File.ReadAllBytes(copy));
        }
    }

    [Fact]
    public async Task DownloadResumesFromAPartialFile()
    {
        var content = new byte[1000000]; new Random(3).NextBytes(content);
        using (var client = await SignedIn())
        {
            var file = await Transfer(client, content);
            string key = Guid.NewGuid().ToString("N"), target = Path.Combine(folder, "target.bin");
            // The partial file is named .solrimex-<key>.part in the target's folder, which is how
            // DownloadAsync finds it from the key. It holds 600,000 of the 1,000,000 bytes, which
            // is 60%.
            File.WriteAllBytes(Path.Combine(folder, ".solrimex-" + key + ".part"), content.Take(600000).ToArray());
            var progress = new Record();
            await client.DownloadAsync(Json.S(file, "downloadUrl"), target, progress, CancellationToken.None, Json.S(file, "sha256"), key);
            Assert.Equal(content, File.ReadAllBytes(target));
            // A resumed download never reports progress below 60. A restart would begin near 0.
            Assert.True(progress.Values.Min() >= 60, "download started over instead of resuming");
        }
    }

    [Fact]
    public async Task DownloadWithAnotherHashIsRefusedAndLeavesTheDestination()
    {
        var content = new byte[300000]; new Random(5).NextBytes(content);
        using (var client = await SignedIn())
        {
            var file = await Transfer(client, content);
            string target = Path.Combine(folder, "kept.txt"); File.WriteAllText(target, "earlier version");
            string wrong;
            // This is the uppercase hex SHA-256 of a single zero byte. It is a hash in the right
            // format that cannot match the uploaded content.
            using (var sha = SHA256.Create()) wrong = BitConverter.ToString(sha.ComputeHash(new byte[1])).Replace("-", "");
            await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadAsync(Json.S(file, "downloadUrl"), target, null, CancellationToken.None, wrong, null));
            Assert.Equal("earlier version", File.ReadAllText(target));
            // A refused download must leave the existing file alone and must not leave a .part
            // file behind.
            Assert.Empty(Directory.GetFiles(folder, "*.part"));
        }
    }
}
