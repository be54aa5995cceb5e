// Stand-in for the RalvaTor gateway server: a small working replacement on a loopback address (HttpListener),
// serving the routes that IntegrationChecks and the tests call. It keeps what it is sent in memory and answers
// from it. No model is called: a task's steps and its answer are the stand-in's own.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Gateway
{
    public sealed class GatewayServer : IDisposable
    {
        sealed class Session { public string User, Csrf; }
        sealed class Upload { public string Id, Owner, Kind, Fingerprint, Name, Relative; public long Size; public MemoryStream Data = new MemoryStream(); public bool Completed; }

        readonly HttpListener listener = new HttpListener();
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16777216 };
        readonly object gate = new object();
        readonly string user, password;
        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        readonly List<Dictionary<string, object>> conversations = new List<Dictionary<string, object>>();
        readonly Dictionary<string, Upload> uploads = new Dictionary<string, Upload>();
        readonly Dictionary<string, Dictionary<string, object>> files = new Dictionary<string, Dictionary<string, object>>();
        readonly Dictionary<string, byte[]> contents = new Dictionary<string, byte[]>();
        readonly Dictionary<string, Dictionary<string, object>> tasks = new Dictionary<string, Dictionary<string, object>>();
        static readonly string[] Steps = { "接收消息", "整理上下文", "生成回答" };
        int sequence;

        public Uri Origin { get; }
        /// <summary>Most bytes kept of one upload chunk; a real server may acknowledge less than it was sent.</summary>
        public long ChunkLimit = long.MaxValue;

        GatewayServer(int port, string user, string password)
        {
            this.user = user; this.password = password;
            Origin = new Uri("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add(Origin.AbsoluteUri);
        }

        /// <summary>Starts on a free loopback port (or the given one) for one account.</summary>
        public static GatewayServer Start(string user, string password, int port = 0)
        {
            if (port == 0) { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
            var server = new GatewayServer(port, user, password);
            server.listener.Start();
            Task.Run(server.Loop);
            return server;
        }

        public void Dispose() { try { listener.Close(); } catch (ObjectDisposedException) { } }

        async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        }

        sealed class Failure : Exception { public readonly int Status; public readonly Dictionary<string, object> Body; public Failure(int status, string detail, Dictionary<string, object> extra = null) : base(detail) { Status = status; Body = extra ?? new Dictionary<string, object>(); Body["detail"] = detail; } }

        async Task Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var result = await Route(context);
                if (result != null) Write(response, 200, result);
            }
            catch (Failure failure) { Write(response, failure.Status, failure.Body); }
            catch (Exception error) { Write(response, 500, new Dictionary<string, object> { { "detail", error.Message } }); }
            finally { try { response.Close(); } catch (Exception) { } }
        }

        void Write(HttpListenerResponse response, int status, object body)
        {
            var bytes = Encoding.UTF8.GetBytes(json.Serialize(body));
            response.StatusCode = status; response.ContentType = "application/json; charset=utf-8"; response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        async Task<object> Route(HttpListenerContext context)
        {
            var request = context.Request;
            string method = request.HttpMethod, path = request.Url.AbsolutePath;
            var parts = path.Trim('/').Split('/');
            if (method == "POST" && path == "/api/login") return Login(context);
            var session = Authenticate(request);
            if (method != "GET" && request.Headers["X-CSRF-Token"] != session.Csrf) throw new Failure(403, "CSRF 校验失败");
            if (method == "GET" && path == "/api/me") return new Dictionary<string, object> { { "username", session.User } };
            if (method == "POST" && path == "/api/logout") { lock (gate) sessions.Remove(request.Cookies["session"].Value); return new Dictionary<string, object>(); }
            if (parts.Length >= 2 && parts[1] == "conversations") return Conversations(method, parts, request, session);
            if (parts.Length >= 2 && parts[1] == "tasks") return await Tasks(method, parts, context);
            if (parts.Length >= 2 && (parts[1] == "uploads" || parts[1] == "transfers"))
            {
                if (method == "GET" && parts.Length == 4 && parts[3] == "download") { Download(parts[2], context); return null; }
                return Uploads(method, parts, request, session);
            }
            if (parts.Length >= 2 && parts[1] == "transfer-library") return Library(method, parts, request, session);
            throw new Failure(404, "没有这个接口：" + method + " " + path);
        }

        Dictionary<string, object> Body(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                var text = reader.ReadToEnd();
                return text.Trim().Length == 0 ? new Dictionary<string, object>() : json.Deserialize<Dictionary<string, object>>(text);
            }
        }

        static string S(Dictionary<string, object> d, string key) => d.TryGetValue(key, out var v) && v != null ? Convert.ToString(v) : "";
        static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        string NewId(string prefix) { lock (gate) return prefix + "_" + (++sequence).ToString("D4") + Guid.NewGuid().ToString("N").Substring(0, 8); }

        object Login(HttpListenerContext context)
        {
            var body = Body(context.Request);
            if (S(body, "username") != user || S(body, "password") != password) throw new Failure(401, "账号或密码错误");
            string token = Guid.NewGuid().ToString("N"), csrf = Guid.NewGuid().ToString("N");
            lock (gate) sessions[token] = new Session { User = user, Csrf = csrf };
            context.Response.AppendHeader("Set-Cookie", "session=" + token + "; Path=/; HttpOnly");
            return new Dictionary<string, object> { { "username", user }, { "csrfToken", csrf } };
        }

        Session Authenticate(HttpListenerRequest request)
        {
            var cookie = request.Cookies["session"];
            lock (gate) if (cookie != null && sessions.TryGetValue(cookie.Value, out var session)) return session;
            throw new Failure(401, "未登录或登录已失效");
        }

        object Conversations(string method, string[] parts, HttpListenerRequest request, Session session)
        {
            if (parts.Length == 2 && method == "POST")
            {
                var body = Body(request);
                var conversation = new Dictionary<string, object> { { "id", NewId("conv") }, { "title", S(body, "title") }, { "profileId", S(body, "profileId") }, { "pinned", false }, { "archived", false }, { "tags", new object[0] }, { "updated_at", Now() }, { "messages", new List<object>() } };
                lock (gate) conversations.Add(conversation);
                return new Dictionary<string, object> { { "conversation", Public(conversation) } };
            }
            if (parts.Length == 2 && method == "GET")
            {
                bool archived = request.QueryString["archived"] == "1"; string search = request.QueryString["search"] ?? "";
                lock (gate) return new Dictionary<string, object> { { "conversations", conversations.Where(c => (bool)c["archived"] == archived && (search.Length == 0 || S(c, "title").IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 || ((IEnumerable)c["tags"]).Cast<object>().Any(t => string.Equals(Convert.ToString(t), search, StringComparison.OrdinalIgnoreCase)))).Select(Public).ToArray() } };
            }
            Dictionary<string, object> found;
            lock (gate) found = conversations.FirstOrDefault(c => S(c, "id") == parts[2]);
            if (found == null) throw new Failure(404, "对话不存在");
            var action = parts.Length > 3 ? parts[3] : "";
            if (method == "POST" && action == "rename") { var body = Body(request); lock (gate) { found["title"] = S(body, "title"); found["updated_at"] = Now(); } return new Dictionary<string, object> { { "conversation", Public(found) } }; }
            if (method == "POST" && action == "manage")
            {
                var body = Body(request);
                lock (gate) { foreach (var key in new[] { "pinned", "archived", "tags" }) if (body.ContainsKey(key)) found[key] = body[key]; found["updated_at"] = Now(); }
                return new Dictionary<string, object> { { "conversation", Public(found) } };
            }
            if (method == "GET" && action == "messages") lock (gate) return new Dictionary<string, object> { { "messages", ((List<object>)found["messages"]).ToArray() } };
            if (method == "POST" && action == "messages")
            {
                var body = Body(request);
                var task = new Dictionary<string, object> { { "request_id", NewId("task") }, { "conversation_id", S(found, "id") }, { "label", "排队中" }, { "step", 0 }, { "done", false }, { "prompt", S(body, "content") } };
                lock (gate) { ((List<object>)found["messages"]).Add(new Dictionary<string, object> { { "id", NewId("msg") }, { "role", "user" }, { "content", S(body, "content") } }); tasks[S(task, "request_id")] = task; }
                return new Dictionary<string, object> { { "task", TaskView(task) } };
            }
            throw new Failure(404, "没有这个对话操作");
        }

        static Dictionary<string, object> Public(Dictionary<string, object> conversation) => conversation.Where(p => p.Key != "messages").ToDictionary(p => p.Key, p => p.Value);

        Dictionary<string, object> TaskView(Dictionary<string, object> task)
        {
            int step = (int)task["step"];
            return new Dictionary<string, object> {
                { "request_id", task["request_id"] }, { "conversation_id", task["conversation_id"] }, { "label", task["label"] }, { "done", task["done"] },
                { "steps", Steps.Select((name, i) => new Dictionary<string, object> { { "step", name }, { "status", i < step ? "completed" : "pending" } }).ToArray() } };
        }

        /// <summary>Moves a task one step on; after the last step the stand-in's own answer is added to the conversation.</summary>
        Dictionary<string, object> Advance(Dictionary<string, object> task)
        {
            lock (gate)
            {
                if ((bool)task["done"]) return TaskView(task);
                int step = (int)task["step"] + 1; task["step"] = step;
                task["label"] = step < Steps.Length ? Steps[step] : "已完成";
                if (step >= Steps.Length)
                {
                    task["done"] = true;
                    var conversation = conversations.First(c => S(c, "id") == S(task, "conversation_id"));
                    ((List<object>)conversation["messages"]).Add(new Dictionary<string, object> { { "id", NewId("msg") }, { "role", "assistant" }, { "content", "网关替代实现已收到 " + S(task, "prompt").Length + " 个字符的消息（未调用模型）。" }, { "task_id", task["request_id"] } });
                }
                return TaskView(task);
            }
        }

        async Task<object> Tasks(string method, string[] parts, HttpListenerContext context)
        {
            var request = context.Request;
            if (method == "GET" && parts.Length == 2)
            {
                string conversation = request.QueryString["conversation"];
                lock (gate) return new Dictionary<string, object> { { "tasks", tasks.Values.Where(t => conversation == null || S(t, "conversation_id") == conversation).Select(TaskView).ToArray() } };
            }
            Dictionary<string, object> task;
            lock (gate) tasks.TryGetValue(parts[2], out task);
            if (task == null) throw new Failure(404, "任务不存在");
            if (method == "GET" && parts.Length == 3) return new Dictionary<string, object> { { "task", Advance(task) } };
            if (method == "POST" && parts.Length == 4 && parts[3] == "stop") { lock (gate) { task["done"] = true; task["label"] = "已停止"; } return new Dictionary<string, object> { { "task", TaskView(task) } }; }
            if (method == "GET" && parts.Length == 4 && parts[3] == "events")
            {
                var response = context.Response;
                response.ContentType = "text/event-stream"; response.SendChunked = true;
                while (true)
                {
                    var view = Advance(task);
                    var bytes = Encoding.UTF8.GetBytes("data: " + json.Serialize(view) + "\n\n");
                    await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                    await response.OutputStream.FlushAsync();
                    if ((bool)view["done"]) return null;
                    await Task.Delay(50);
                }
            }
            throw new Failure(404, "没有这个任务操作");
        }

        object Uploads(string method, string[] parts, HttpListenerRequest request, Session session)
        {
            string kind = parts[1];
            if (method == "POST" && parts.Length == 2)
            {
                var body = Body(request);
                Upload upload;
                lock (gate)
                {
                    upload = uploads.Values.FirstOrDefault(u => u.Owner == session.User && u.Kind == kind && !u.Completed && u.Fingerprint == S(body, "fingerprint"));
                    if (upload == null) { upload = new Upload { Id = NewId(kind == "uploads" ? "up" : "tf"), Owner = session.User, Kind = kind, Fingerprint = S(body, "fingerprint"), Name = S(body, "name"), Relative = S(body, "relativePath"), Size = long.Parse(S(body, "size")) }; uploads[upload.Id] = upload; }
                }
                return new Dictionary<string, object> { { kind == "uploads" ? "upload" : "file", new Dictionary<string, object> { { "id", upload.Id }, { "received", upload.Data.Length } } }, { "chunkSize", 1048576 } };
            }
            Upload found;
            lock (gate) uploads.TryGetValue(parts[2], out found);
            if (found == null || found.Owner != session.User || found.Kind != kind) throw new Failure(404, "上传不存在");
            if (method == "POST" && parts.Length == 4 && parts[3] == "chunk")
            {
                var data = new MemoryStream(); request.InputStream.CopyTo(data); if (data.Length > ChunkLimit) data.SetLength(ChunkLimit);
                lock (gate)
                {
                    if (request.Headers["X-Upload-Offset"] != found.Data.Length.ToString()) throw new Failure(409, "上传位置不一致", new Dictionary<string, object> { { "expectedOffset", found.Data.Length } });
                    if (found.Data.Length + data.Length > found.Size) throw new Failure(413, "超过声明的文件大小");
                    data.WriteTo(found.Data);
                    return new Dictionary<string, object> { { "received", found.Data.Length } };
                }
            }
            if (method == "POST" && parts.Length == 4 && parts[3] == "complete")
            {
                lock (gate)
                {
                    if (found.Data.Length != found.Size) throw new Failure(409, "文件尚未传完", new Dictionary<string, object> { { "expectedOffset", found.Data.Length } });
                    found.Completed = true;
                    var bytes = found.Data.ToArray();
                    if (kind == "uploads") return new Dictionary<string, object> { { "uploadId", found.Id }, { "name", found.Name }, { "size", found.Size } };
                    string sha;
                    using (var digest = SHA256.Create()) sha = BitConverter.ToString(digest.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                    var file = new Dictionary<string, object> { { "id", found.Id }, { "name", found.Name }, { "relativePath", found.Relative }, { "size", found.Size }, { "sha256", sha }, { "revision", 1 }, { "status", "completed" }, { "node", "guangzhou" }, { "owner", session.User }, { "lastModifiedBy", session.User }, { "downloadUrl", "/api/transfers/" + found.Id + "/download" } };
                    files[found.Id] = file; contents[found.Id] = bytes;
                    return new Dictionary<string, object> { { "file", file } };
                }
            }
            throw new Failure(404, "没有这个上传操作");
        }

        void Download(string id, HttpListenerContext context)
        {
            Authenticate(context.Request);
            byte[] bytes; Dictionary<string, object> file;
            lock (gate) { contents.TryGetValue(id, out bytes); files.TryGetValue(id, out file); }
            if (bytes == null) throw new Failure(404, "文件不存在");
            var response = context.Response;
            string etag = "\"" + S(file, "sha256") + "\"";
            response.AppendHeader("ETag", etag); response.AppendHeader("Accept-Ranges", "bytes"); response.ContentType = "application/octet-stream";
            long start = 0; string range = context.Request.Headers["Range"], ifRange = context.Request.Headers["If-Range"];
            if (range != null && range.StartsWith("bytes=") && range.EndsWith("-") && (ifRange == null || ifRange == etag))
            {
                start = long.Parse(range.Substring(6, range.Length - 7));
                if (start >= bytes.Length) { response.StatusCode = 416; response.AppendHeader("Content-Range", "bytes */" + bytes.Length); return; }
                response.StatusCode = 206; response.AppendHeader("Content-Range", "bytes " + start + "-" + (bytes.Length - 1) + "/" + bytes.Length);
            }
            response.ContentLength64 = bytes.Length - start;
            response.OutputStream.Write(bytes, (int)start, (int)(bytes.Length - start));
        }

        object Library(string method, string[] parts, HttpListenerRequest request, Session session)
        {
            if (method == "GET" && parts.Length == 2)
            {
                string scope = request.QueryString["scope"] ?? "private";
                lock (gate) return new Dictionary<string, object> { { "files", files.Values.Where(f => scope == "private" && S(f, "owner") == session.User && S(f, "status") != "deleted" || scope == "trash" && S(f, "owner") == session.User && S(f, "status") == "deleted").ToArray() } };
            }
            Dictionary<string, object> file;
            lock (gate) files.TryGetValue(parts[2], out file);
            if (file == null || S(file, "owner") != session.User) throw new Failure(404, "文件不存在");
            if (method == "POST" && parts.Length == 4 && parts[3] == "manage")
            {
                var body = Body(request);
                lock (gate)
                {
                    if (S(body, "revision") != S(file, "revision")) throw new Failure(409, "文件已被其他人修改，请刷新后重试");
                    switch (S(body, "action"))
                    {
                        case "rename": if (S(body, "name").Trim().Length == 0) throw new Failure(400, "文件名不能为空"); file["name"] = S(body, "name").Trim(); break;
                        case "delete": file["status"] = "deleted"; break;
                        case "restore": file["status"] = "completed"; break;
                        default: throw new Failure(400, "不支持的操作");
                    }
                    file["revision"] = (int)file["revision"] + 1; file["lastModifiedBy"] = session.User;
                    return new Dictionary<string, object> { { "file", file } };
                }
            }
            throw new Failure(404, "没有这个文件操作");
        }
    }

    public static class Program
    {
        /// <summary>Gateway.exe [port] — account from GATEWAY_USER / GATEWAY_PASSWORD (default demo / demo).</summary>
        public static void Main(string[] args)
        {
            using (var server = GatewayServer.Start(Environment.GetEnvironmentVariable("GATEWAY_USER") ?? "demo", Environment.GetEnvironmentVariable("GATEWAY_PASSWORD") ?? "demo", args.Length > 0 ? int.Parse(args[0]) : 0))
            {
                Console.WriteLine("Gateway stand-in listening on " + server.Origin + " (Enter stops it)");
                Console.ReadLine();
            }
        }
    }
}
