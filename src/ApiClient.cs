/*
 * Wraps one logged-in HTTP session with a server origin: a single HttpClient and cookie jar carry
 * every JSON call, event stream, chunked upload, resumable download and caller-built request. Each
 * path is first resolved through UriSafety.SameOrigin against Origin, so requests stay on the
 * current server. SendJsonAsync is the core JSON route. It updates CsrfToken from any response
 * that carries one, and later non-GET requests and upload chunks send that token back. Dispose
 * sets a flag that makes in-flight and later JSON calls fail with OperationCanceledException, so
 * results from a closed or switched account are dropped.
 */
using System;
using System.Net;
using System.Net.Http;

namespace ObmeTia
{
    internal sealed class ApiClient : IDisposable
    {
        /// <summary>
        /// Owns the shared handler through the constructor; all request methods, including the
        /// upload and download loops, go through this one client.
        /// </summary>
        private readonly HttpClient client;
        private readonly CookieContainer cookies = new CookieContainer();
        /// <summary>
        /// Volatile because Dispose can run on another thread while SendJsonAsync or SendAsync is
        /// awaiting; both read it before sending, and SendJsonAsync reads it again after the
        /// response arrives.
        /// </summary>
        private volatile bool disposed;
        public Uri Origin { get; private set; }
        /// <summary>
        /// Set by the token constructor and replaced whenever a JSON response carries a non-empty
        /// csrfToken field; Dispose clears it.
        /// </summary>
        public string CsrfToken { get; private set; }

        public ApiClient(Uri origin)
        {
            // This is a process-wide static setting, so creating any client forces TLS 1.2 for
            // every ServicePointManager-based connection in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Origin = origin;
            // Redirects are returned as responses instead of being followed, so the client never
            // goes on to an address that SameOrigin has not checked. The cookie container is kept
            // in a field so OriginHandler and the Cookies property share the same session.
            handler = new HttpClientHandler { CookieContainer = cookies, UseCookies = true, AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate };
            // Applies to every request sent through this client, including long ones such as chunk
            // posts and downloads.
            client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(5) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Solrimex-Desktop/0.4.3");
        }

        /// <summary>
        /// Walks the InnerException chain from the outermost error, and the first WebException
        /// whose status matches one of the handled groups gives a localized hint. For example, an
        /// HttpRequestException wrapping a WebException with NameResolutionFailure returns the
        /// address-resolution message. If nothing matches, including WebExceptions with other
        /// statuses, the outer exception's own Message is returned.
        /// </summary>
        public static string DescribeError(Exception error)
        {
            for (Exception e = error; e != null; e = e.InnerException)
            {
                WebException w = e as WebException;
                if (w != null)
                {
                    if (w.Status == WebExceptionStatus.TrustFailure || w.Status == WebExceptionStatus.SecureChannelFailure)
                        return "无法建立安全连接。请检查系统日期和 Windows 证书更新，并确认使用最新版客户端。";
                    if (w.Status == WebExceptionStatus.NameResolutionFailure)
                        return "无法解析服务器地址。请检查网络或切换服务器入口。";
                    if (w.Status == WebExceptionStatus.ConnectFailure || w.Status == WebExceptionStatus.Timeout)
                        return "连接服务器失败或超时。请检查网络，或切换广州入口重试。";
                }
            }
            return error.Message;
        }

        public System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, object>> GetAsync(string path)
        {
            // Uses no cancellation token, so the caller can stop waiting only through the client's
            // timeout or Dispose.
            return SendJsonAsync(HttpMethod.Get, path, null, System.Threading.CancellationToken.None);
        }

        public System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, object>> PostAsync(string path, object body)
        {
            return SendJsonAsync(HttpMethod.Post, path, body, System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// Reads a server-sent-event style stream for one task. Each "data:" line's payload is
        /// appended to a block, with consecutive data lines joined by a newline. A blank line ends
        /// the block, which is parsed as a JSON object and passed to update before the next line is
        /// read. The method returns as soon as an event has a true "done" field, or when the server
        /// closes the stream. Any other line kind is ignored.
        /// </summary>
        public async System.Threading.Tasks.Task StreamTaskAsync(string id, Func<System.Collections.Generic.Dictionary<string, object>, System.Threading.Tasks.Task> update, System.Threading.CancellationToken token)
        {
            // The id is escaped, so an id containing "/" or "?" stays inside the one path segment.
            // ResponseHeadersRead lets events be processed while the body is still arriving.
            using (var response = await client.GetAsync(UriSafety.SameOrigin(Origin, "/api/tasks/" + Uri.EscapeDataString(id) + "/events"), HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                using (var stream = await response.Content.ReadAsStreamAsync())
                using (var registration = token.Register(() => stream.Dispose()))
                using (var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    var block = new System.Text.StringBuilder();
                    string row;
                    while ((row = await reader.ReadLineAsync()) != null)
                    {
                        token.ThrowIfCancellationRequested();
                        // A blank line with no collected data, such as one following a comment or
                        // event line, dispatches nothing.
                        if (row.Length == 0 && block.Length > 0)
                        {
                            var data = Json.Object(block.ToString()); block.Clear();
                            // The callback is awaited before reading on, so events are handled
                            // strictly in order, and a slow handler slows consumption of the
                            // stream.
                            await update(data);
                            if (Json.B(data, "done")) return;
                            continue;
                        }
                        if (row.StartsWith("data:"))
                        {
                            if (block.Length > 0) block.Append('\n');
                            block.Append(row.Substring(5).TrimStart());
                            // Caps one event's accumulated payload at 16 MiB (16,777,216
                            // characters), so a stream that never sends a blank line cannot grow
                            // memory without bound.
                            if (block.Length > 16 * 1024 * 1024) throw new System.IO.InvalidDataException("任务事件超过大小限制");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Buffers a whole response in memory for preview, limited to 20 MiB (20,971,520 bytes).
        /// The limit is checked against Content-Length up front and again while reading, because
        /// the header can be missing or smaller than the real body.
        /// </summary>
        public async System.Threading.Tasks.Task<byte[]> ReadPreviewAsync(string path, System.Threading.CancellationToken token)
        {
            using (var response = await client.GetAsync(UriSafety.SameOrigin(Origin, path), HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                var length = response.Content.Headers.ContentLength;
                if (length > 20 * 1048576L && length.HasValue) throw new System.IO.IOException("预览超过20MB，请下载查看。");
                using (var stream = await response.Content.ReadAsStreamAsync())
                using (var buffer = new System.IO.MemoryStream())
                {
                    var chunk = new byte[81920]; int read;
                    while ((read = await stream.ReadAsync(chunk, 0, chunk.Length, token)) > 0)
                    {
                        // Checked before writing, so a body of exactly 20 MiB passes and one more
                        // byte fails; the buffer never holds more than the limit.
                        if (buffer.Length + read > 20 * 1048576L) throw new System.IO.IOException("预览超过20MB，请下载查看。");
                        buffer.Write(chunk, 0, read);
                    }
                    return buffer.ToArray();
                }
            }
        }

        /// <summary>
        /// Sends a request with an optional JSON body and returns the response body parsed as an
        /// object. An empty or unparseable body becomes an empty dictionary, so error responses
        /// still produce a message through FriendlyError. Successful responses may rotate
        /// CsrfToken.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, object>> SendJsonAsync(HttpMethod method, string path, object body, System.Threading.CancellationToken token)
        {
            if (disposed) throw new OperationCanceledException("账号连接已关闭");
            using (var request = new HttpRequestMessage(method, UriSafety.SameOrigin(Origin, path)))
            {
                if (body != null) request.Content = new StringContent(Json.Encode(body), System.Text.Encoding.UTF8, "application/json");
                // The CSRF header goes on every non-GET method once a token is known; GETs never
                // carry it.
                if (method != HttpMethod.Get && !string.IsNullOrEmpty(CsrfToken)) request.Headers.Add("X-CSRF-Token", CsrfToken);
                using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseContentRead, token))
                {
                    var text = await response.Content.ReadAsStringAsync();
                    // Checked after the await because Dispose may have run while the request was
                    // in flight.
                    if (disposed) throw new OperationCanceledException("账号已切换，忽略旧请求结果");
                    var data = new System.Collections.Generic.Dictionary<string, object>();
                    // Parse failures are swallowed on purpose, so a plain-text or HTML error page
                    // still leads to the status-based message instead of a JSON error.
                    try { if (!string.IsNullOrWhiteSpace(text)) data = Json.Object(text); } catch { }
                    if (!response.IsSuccessStatusCode) throw new ApiException((int)response.StatusCode, FriendlyError((int)response.StatusCode, data));
                    string nextToken = Json.S(data, "csrfToken", "");
                    // An empty or missing csrfToken keeps the current token; only a non-empty
                    // value replaces it.
                    if (!string.IsNullOrEmpty(nextToken)) CsrfToken = nextToken;
                    return data;
                }
            }
        }

        /// <summary>
        /// A non-blank "detail" string from the server takes precedence over every status-based
        /// message. For example, a 429 without detail gives the "too frequent" text, and a 502
        /// gives the server-unavailable text with the status number included.
        /// </summary>
        private static string FriendlyError(int status, System.Collections.Generic.IDictionary<string, object> data)
        {
            string detail = Json.S(data, "detail", "");
            if (!string.IsNullOrWhiteSpace(detail)) return detail;
            if (status == 401) return "登录已失效或账号密码不正确。";
            if (status == 403) return "操作被拒绝，请重新登录后再试。";
            if (status == 413) return "文件或消息超过服务器限制。";
            if (status == 429) return "请求过于频繁，请稍后再试。";
            if (status >= 500) return "服务器暂时不可用（HTTP " + status + "）。";
            return "请求失败（HTTP " + status + "）。";
        }

        /// <summary>
        /// Uploads a file in resumable chunks. It first posts a session request whose fingerprint
        /// is built from the name, byte length and UTC last-write ticks. The server returns the
        /// session id and how many bytes it already has, and sending continues from that offset.
        /// After the last byte is accepted, a complete call finishes the upload and its JSON is
        /// returned. The transfer flag switches both the endpoint namespace and the response key
        /// holding the session state.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, object>> UploadFileAsync(string filePath, IProgress<int> progress, System.Threading.CancellationToken token, bool transfer = false, string relativePath = null)
        {
            var info = new System.IO.FileInfo(filePath);
            string fingerprint = info.Name + ":" + info.Length + ":" + info.LastWriteTimeUtc.Ticks;
            string namespacePath = transfer ? "/api/transfers" : "/api/uploads";
            var session = await SendJsonAsync(HttpMethod.Post, namespacePath, new System.Collections.Generic.Dictionary<string, object> { { "fingerprint", fingerprint }, { "name", info.Name }, { "type", Mime(info.Extension) }, { "size", info.Length }, { "node", "guangzhou" }, { "relativePath", relativePath ?? info.Name } }, token);
            // The indexer throws KeyNotFoundException if the expected "file" or "upload" key is
            // absent from the session response.
            var state = Json.D(session[transfer ? "file" : "upload"]);
            string uploadId = Json.S(state, "id", "");
            long offset = Json.L(state, "received", 0L);
            // Defaults to 1 MiB when the server omits chunkSize. Values above 2 MiB are rejected,
            // which also keeps the int cast on the next line in range.
            long chunkSize = Json.L(session, "chunkSize", 1048576L);
            if (string.IsNullOrEmpty(uploadId) || offset < 0 || offset > info.Length || chunkSize <= 0 || chunkSize > 2097152)
                throw new System.IO.InvalidDataException("服务器返回了无效的上传状态。");
            int size = (int)chunkSize;
            int staleReads = 0;
            using (var stream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                stream.Position = offset;
                var buffer = new byte[size];
                // Uses the open stream's length rather than the earlier FileInfo length. The loop
                // ends only when the server has acknowledged every byte.
                while (offset < stream.Length)
                {
                    token.ThrowIfCancellationRequested();
                    // Reads at most one chunk and never past the end. For example, with a 1 MiB
                    // chunk size and 300 KiB left, exactly 300 KiB is requested.
                    int read = await stream.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, stream.Length - offset), token);
                    if (read <= 0) throw new System.IO.EndOfStreamException("读取本地文件时意外结束。");
                    int attempt = 0;
                    Exception lastError;
                    while (true)
                    {
                        lastError = null;
                        try
                        {
                            using (var request = new HttpRequestMessage(HttpMethod.Post, UriSafety.SameOrigin(Origin, namespacePath + "/" + uploadId + "/chunk")))
                            {
                                request.Headers.Add("X-CSRF-Token", CsrfToken);
                                // Tells the server where this chunk starts, so it can detect a
                                // mismatch and answer 409 with the offset it expects.
                                request.Headers.Add("X-Upload-Offset", offset.ToString());
                                request.Content = new ByteArrayContent(buffer, 0, read);
                                request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                                using (var response = await client.SendAsync(request, token))
                                {
                                    string text = await response.Content.ReadAsStringAsync();
                                    var data = Json.Object(text);
                                    // A 409 Conflict means the server holds a different byte
                                    // count, so the upload jumps to the server's expectedOffset
                                    // and rereads from there. Three conflicts in a row that point
                                    // at the current offset stop the upload. Any movement resets
                                    // that counter.
                                    if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
                                    {
                                        long expected = Json.L(data, "expectedOffset", -1);
                                        if (expected < 0 || expected > stream.Length) throw new System.IO.InvalidDataException("服务器返回了无效的续传位置。");
                                        if (expected == offset && ++staleReads >= 3) throw new System.IO.IOException("服务器上传位置连续未推进，请稍后重试。");
                                        if (expected != offset) staleReads = 0;
                                        offset = expected; stream.Position = offset; lastError = null;
                                    }
                                    else if (!response.IsSuccessStatusCode)
                                    {
                                        // Inside the try, so non-409 failures such as 5xx are
                                        // retried by the catch below like network errors, until
                                        // the attempt limit is reached.
                                        throw new ApiException((int)response.StatusCode, FriendlyError((int)response.StatusCode, data));
                                    }
                                    else
                                    {
                                        long received = Json.L(data, "received", -1);
                                        // The server must report strictly more bytes than before
                                        // and no more than the file holds; otherwise the loop
                                        // could stall or overrun.
                                        if (received <= offset || received > stream.Length) throw new System.IO.InvalidDataException("服务器返回了无效的已接收位置。");
                                        offset = received; stream.Position = offset; staleReads = 0;
                                        // Integer percent of bytes acknowledged. For example,
                                        // 3,145,728 of 10,485,760 bytes reports 30.
                                        if (progress != null) progress.Report((int)(offset * 100 / stream.Length));
                                    }
                                }
                            }
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex) { if (++attempt >= 5) throw; lastError = ex; }
                        if (lastError == null) break;
                        // Exponential backoff after failed attempt n is 400·2^n ms: 800, 1600,
                        // 3200 and 6400 ms for attempts 1 to 4. The fifth failure throws before
                        // waiting, so the 8000 ms cap is never reached here.
                        await System.Threading.Tasks.Task.Delay(Math.Min(8000, 400 * (1 << attempt)), token);
                    }
                }
            }
            return await SendJsonAsync(HttpMethod.Post, namespacePath + "/" + uploadId + "/complete", new System.Collections.Generic.Dictionary<string, object>(), token);
        }

        /// <summary>
        /// Downloads to a hidden ".part" file in the destination's folder and swaps it into place
        /// only after the length and any SHA-256 check pass. A failed download therefore leaves an
        /// existing destination file as it was. A resumeKey gives the part file a fixed name and
        /// keeps it after ordinary failures, so a later call with the same key can send a Range
        /// request for the rest.
        /// </summary>
        public async System.Threading.Tasks.Task DownloadAsync(string relative, string destination, IProgress<int> progress, System.Threading.CancellationToken token, string expectedSha256 = null, string resumeKey = null)
        {
            if (!string.IsNullOrEmpty(expectedSha256) && !System.Text.RegularExpressions.Regex.IsMatch(expectedSha256, "^[0-9a-fA-F]{64}$"))
                throw new System.IO.InvalidDataException("文件校验信息无效");
            // The key must be 32 lowercase hex characters, the same shape as the Guid "N"
            // fallback, so it cannot add path separators to the part file name.
            if (resumeKey != null && !System.Text.RegularExpressions.Regex.IsMatch(resumeKey, "^[a-f0-9]{32}$"))
                throw new System.IO.InvalidDataException("无效续传标识");
            bool keepPartial = resumeKey != null;
            string parent = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(destination));
            string partial = System.IO.Path.Combine(parent, ".solrimex-" + (resumeKey ?? Guid.NewGuid().ToString("N")) + ".part");
            // Refuses to open an existing part file that is a reparse point such as a symlink or
            // junction, so writes do not follow it elsewhere.
            if (System.IO.File.Exists(partial) && (System.IO.File.GetAttributes(partial) & System.IO.FileAttributes.ReparsePoint) != 0) throw new System.IO.IOException("拒绝写入链接形式的下载缓存");
            try
            {
                long expected = -1;
                string validator = null;
                bool completed = false;
                int attempt = 0;
                // Each pass either finishes, retries on I/O or HttpRequestException errors, or
                // throws. A 416 response also uses up a pass without waiting.
                while (attempt < 5 && !completed)
                {
                    token.ThrowIfCancellationRequested();
                    long start = System.IO.File.Exists(partial) ? new System.IO.FileInfo(partial).Length : 0;
                    // A leftover part file is reused only when there is a way to confirm the final
                    // bytes: an expected hash, or a strong ETag seen earlier in this call.
                    // Otherwise it is deleted and the download restarts from zero. On the first
                    // pass the validator is always null, so a part file left by an earlier call
                    // survives only when expectedSha256 is given.
                    if (start > 0 && string.IsNullOrEmpty(expectedSha256) && validator == null) { System.IO.File.Delete(partial); start = 0; }
                    try
                    {
                        using (var request = new HttpRequestMessage(HttpMethod.Get, UriSafety.SameOrigin(Origin, relative)))
                        {
                            if (start > 0) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(start, null);
                            // With If-Range, a server whose file no longer matches the validator
                            // sends the full body with 200 instead of 206, and the else branch
                            // below then restarts the part file from zero.
                            if (start > 0 && validator != null) request.Headers.TryAddWithoutValidation("If-Range", validator);
                            using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token))
                            {
                                if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && start > 0)
                                {
                                    // 416 means the saved prefix no longer fits the remote file,
                                    // for example because it is now shorter. The part file and all
                                    // remembered sizes are dropped, and the next pass starts
                                    // fresh.
                                    System.IO.File.Delete(partial); validator = null; expected = -1; ++attempt; continue;
                                }
                                if (!response.IsSuccessStatusCode) throw new ApiException((int)response.StatusCode, "下载失败（HTTP " + (int)response.StatusCode + "）。");
                                var etag = response.Headers.ETag;
                                // Only strong ETags are kept; a weak or missing ETag leaves
                                // nothing to send in If-Range on the next pass.
                                string nextValidator = etag == null || etag.IsWeak ? null : etag.ToString();
                                if (start > 0 && response.StatusCode == HttpStatusCode.PartialContent && validator != null && validator != nextValidator)
                                    throw new System.IO.InvalidDataException("续传文件校验标识发生变化，请重新下载");
                                validator = nextValidator;
                                if (response.StatusCode == HttpStatusCode.PartialContent)
                                {
                                    var range = response.Content.Headers.ContentRange;
                                    // A 206 must begin exactly at the requested byte and state the
                                    // total length, or the appended data would not line up.
                                    if (range == null || range.From != start || range.Length == null) throw new System.IO.InvalidDataException("续传范围无效");
                                    if (expected >= 0 && expected != range.Length.Value) throw new System.IO.InvalidDataException("下载文件发生变化，请重新下载");
                                    expected = range.Length.Value;
                                }
                                else
                                {
                                    // Any non-206 success restarts from zero, and the part file is
                                    // then created fresh instead of appended to. A missing
                                    // Content-Length leaves expected at -1, which turns off the
                                    // length checks and progress reports.
                                    start = 0; expected = response.Content.Headers.ContentLength ?? -1;
                                }
                                string root = System.IO.Path.GetPathRoot(parent);
                                // Requires room for the remaining bytes plus a 16 MiB margin. For
                                // example, 100 MiB total with 40 MiB already saved needs 76 MiB
                                // free. UNC share roots starting with two backslashes are skipped,
                                // because DriveInfo cannot query them.
                                if (expected >= 0 && !root.StartsWith(@"\\") && new System.IO.DriveInfo(root).AvailableFreeSpace < expected - start + 16 * 1048576L) throw new System.IO.IOException("本机磁盘可用空间不足");
                                long position = start;
                                using (var source = await response.Content.ReadAsStreamAsync())
                                using (var destinationFile = new System.IO.FileStream(partial, start == 0 ? System.IO.FileMode.Create : System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.None))
                                {
                                    byte[] chunk = new byte[81920]; int read;
                                    while ((read = await source.ReadAsync(chunk, 0, chunk.Length, token)) > 0)
                                    {
                                        await destinationFile.WriteAsync(chunk, 0, read, token);
                                        position += read;
                                        if (expected >= 0 && position > expected) throw new System.IO.InvalidDataException("下载超过声明长度");
                                        if (progress != null && expected > 0) progress.Report((int)(position * 100 / expected));
                                    }
                                    // Flush(true) pushes the data to disk before the length check
                                    // and the later move or replace.
                                    destinationFile.Flush(true);
                                }
                                // A short body throws an IOException, which the catch treats as
                                // retryable. The next pass then resumes from the part file's new
                                // length.
                                if (expected >= 0 && position != expected) throw new System.IO.EndOfStreamException("网络中断，正在续传");
                                completed = true;
                            }
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (ApiException) { throw; }
                    catch (System.IO.InvalidDataException) { throw; }
                    catch (System.IO.IOException) { if (attempt == 4) throw; }
                    catch (HttpRequestException) { if (attempt == 4) throw; }
                    // Backoff after pass n is 500·2^n ms: 500, 1000, 2000 and 4000 ms for passes 0
                    // to 3.
                    if (!completed) await System.Threading.Tasks.Task.Delay(Math.Min(8000, 500 * (1 << attempt)), token);
                    ++attempt;
                }
                if (!completed) throw new System.IO.IOException("下载未完成，原文件未改动");
                if (!string.IsNullOrEmpty(expectedSha256)) using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var input = System.IO.File.OpenRead(partial))
                {
                    // BitConverter gives uppercase pairs separated by dashes. Removing the dashes
                    // gives 64 hex characters, compared without regard to case.
                    string actual = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
                    if (!actual.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
                        throw new System.IO.InvalidDataException("下载文件校验失败，原文件未改动，请重试");
                }
                // File.Replace swaps an existing destination in place. Move is used when there is
                // nothing to replace.
                if (System.IO.File.Exists(destination)) System.IO.File.Replace(partial, destination, null);
                else System.IO.File.Move(partial, destination);
            }
            catch (System.IO.InvalidDataException)
            { keepPartial = false; throw; }
            finally
            {
                // After a successful move or replace the part file no longer exists. Otherwise it
                // is removed unless kept for resuming, and cleanup errors are ignored so they do
                // not hide the original exception.
                try { if (!keepPartial && System.IO.File.Exists(partial)) System.IO.File.Delete(partial); } catch { }
            }
        }

        /// <summary>
        /// Maps a few known extensions, matched without regard to case, to MIME types for the
        /// upload session. Any other extension, and a null one, gets application/octet-stream.
        /// </summary>
        private static string Mime(string extension)
        {
            extension = (extension ?? "").ToLowerInvariant();
            if (extension == ".png") return "image/png";
            if (extension == ".jpg" || extension == ".jpeg") return "image/jpeg";
            if (extension == ".pdf") return "application/pdf";
            if (extension == ".txt" || extension == ".md") return "text/plain";
            return "application/octet-stream";
        }

        private readonly HttpClientHandler handler;
        public const int BrowserPageSize = 100;
        /// <summary>
        /// Scheme, host and any non-default port of Origin, without path. For example, an origin
        /// with path /app gives only the part up to the port.
        /// </summary>
        public string Base => Origin.GetLeftPart(UriPartial.Authority);
        public CookieContainer Cookies => cookies;
        public AccessMode AccessMode { get; set; }
        /// <summary>
        /// Each read builds a new OriginHandler over the shared HttpClientHandler, so components
        /// that send their own requests use the same cookies and stay on the same origin.
        /// </summary>
        public HttpMessageHandler HttpHandler => new OriginHandler(this);

        /// <summary>
        /// Parses the origin text before the main constructor runs. A non-empty token seeds
        /// CsrfToken, so the first non-GET call can send it before any response has supplied one.
        /// </summary>
        public ApiClient(string origin, string token) : this(UriSafety.ParseOrigin(origin))
        {
            if (!string.IsNullOrEmpty(token)) CsrfToken = token;
        }

        /// <summary>
        /// Drops the fragment only. For example, "doc.pdf#page=3" becomes "doc.pdf", and a URL
        /// without "#" comes back unchanged.
        /// </summary>
        public static string BinaryUrl(string url) => url.Split('#')[0];

        /// <summary>
        /// A string body is parsed as JSON first, so it is re-encoded as an object instead of being
        /// sent as a JSON string literal.
        /// </summary>
        public System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, object>> Post(string path, object body) => PostAsync(path, body is string text ? Json.Object(text) : body);
        public System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, object>> Post(string path, string[] keys, params object[] values)
        {
            var body = new System.Collections.Generic.Dictionary<string, object>();
            // Pairs keys and values by index, so values must be at least as long as keys. Extra
            // values are ignored, and a repeated key keeps its last value.
            for (int i = 0; i < keys.Length; i++) body[keys[i]] = values[i];
            return PostAsync(path, body);
        }
        public System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, object>> Patch(string path, object body) => SendJsonAsync(new HttpMethod("PATCH"), path, body, System.Threading.CancellationToken.None);
        public System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, object>> PutAsync(string path, object body) => SendJsonAsync(HttpMethod.Put, path, body, System.Threading.CancellationToken.None);
        /// <summary>
        /// Returns the elements of the response's "data" array that convert to objects; any element
        /// that does not is dropped.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>> List(string path) =>
            System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(Json.A(await GetAsync(path), "data"), Json.D), x => x != null));
        /// <summary>
        /// The result is a dictionary cast to T, so T has to be a type that dictionary converts to,
        /// such as object or the dictionary type itself; any other T throws InvalidCastException.
        /// </summary>
        public async System.Threading.Tasks.Task<T> Get<T>(string path, System.Collections.Generic.Dictionary<string, object> query) =>
            (T)(object)await GetAsync(path + Query(System.Linq.Enumerable.Select(query, p => (p.Key, Convert.ToString(p.Value)))));
        public async System.Threading.Tasks.Task<T> Post<T>(string path, System.Collections.Generic.Dictionary<string, object> body) => (T)(object)await PostAsync(path, body);
        public async System.Threading.Tasks.Task<T> CallJson<T>(string method, string path, (string, string)[] query, object body, object owner) =>
            (T)(object)await SendJsonAsync(new HttpMethod(method), path + Query(query), body, System.Threading.CancellationToken.None);
        /// <summary>
        /// Builds the query from folderId, limit and offset and returns that page's items together
        /// with the server's next offset.
        /// </summary>
        public async System.Threading.Tasks.Task<(System.Collections.Generic.Dictionary<string, object>[], uint)> BrowserFolders(long folderId, int pageSize, uint offset, object owner) =>
            Page(await GetAsync("/file/space/browse" + Query(new[] { ("folderId", folderId.ToString()), ("limit", pageSize.ToString()), ("offset", offset.ToString()) })));
        public async System.Threading.Tasks.Task<(System.Collections.Generic.Dictionary<string, object>[], uint)> SharedBrowse(int pageSize, uint offset, object owner) =>
            Page(await GetAsync("/file/shared/browse" + Query(new[] { ("limit", pageSize.ToString()), ("offset", offset.ToString()) })));
        public System.Threading.Tasks.Task<byte[]> GetBytes(string path) => ReadPreviewAsync(path, System.Threading.CancellationToken.None);
        public async System.Threading.Tasks.Task<byte[]> Bytes(string path)
        {
            // Resolved through SendAsync, so the same-origin rule and session cookies apply.
            // Unlike GetBytes, this path has no size limit and buffers the whole body.
            using (var response = await SendAsync(new HttpRequestMessage(HttpMethod.Get, path)))
            {
                if (!response.IsSuccessStatusCode) throw new ApiException((int)response.StatusCode, "下载失败（HTTP " + (int)response.StatusCode + "）。");
                return await response.Content.ReadAsByteArrayAsync();
            }
        }

        /// <summary>同一会话（Cookie、CSRF）发送调用方自备的请求；地址限定为当前服务器。</summary>
        public System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption option = HttpCompletionOption.ResponseContentRead)
        {
            if (disposed) throw new OperationCanceledException("账号连接已关闭");
            // Uses OriginalString, so a relative path given by the caller is resolved against
            // Origin instead of being rejected.
            request.RequestUri = UriSafety.SameOrigin(Origin, request.RequestUri.OriginalString);
            if (request.Method != HttpMethod.Get && !string.IsNullOrEmpty(CsrfToken)) request.Headers.Add("X-CSRF-Token", CsrfToken);
            return client.SendAsync(request, option);
        }

        /// <summary>
        /// Always begins with "?", even when there are no pairs. Keys and values are
        /// percent-escaped, and a null value becomes empty. For example, ("name", "a b") gives
        /// "?name=a%20b".
        /// </summary>
        private static string Query(System.Collections.Generic.IEnumerable<(string, string)> pairs) =>
            "?" + string.Join("&", System.Linq.Enumerable.Select(pairs, p => Uri.EscapeDataString(p.Item1) + "=" + Uri.EscapeDataString(p.Item2 ?? "")));

        /// <summary>
        /// A missing "nextOffset" gives 0, which callers receive as the page's next offset.
        /// </summary>
        private static (System.Collections.Generic.Dictionary<string, object>[], uint) Page(System.Collections.Generic.Dictionary<string, object> data) =>
            (System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(Json.A(data, "items"), Json.D), x => x != null)), (uint)Json.L(data, "nextOffset", 0));

        /// <summary>供自带请求的组件（PDF 预览）使用同一连接与 Cookie；相对地址按当前服务器解析。</summary>
        private sealed class OriginHandler : DelegatingHandler
        {
            private readonly ApiClient api;
            /// <summary>
            /// Wraps the client's own inner handler, so requests from this delegate share its
            /// cookie container and decompression settings.
            /// </summary>
            public OriginHandler(ApiClient api) : base(api.handler) { this.api = api; }
            protected override System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken token)
            {
                // Applied to every request passing through, so any URI, relative or absolute, is
                // re-checked against the current Origin before it is sent.
                request.RequestUri = UriSafety.SameOrigin(api.Origin, request.RequestUri.OriginalString);
                return base.SendAsync(request, token);
            }
        }

        public void Dispose()
        {
            // The flag is set first, so JSON calls already waiting for a response see it after
            // their await and throw instead of returning old-account data.
            disposed = true;
            CsrfToken = null;
            client.Dispose();
        }
    }
}
