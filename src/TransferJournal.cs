using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ObmeTia
{
    /// <summary>本机传输队列：按服务器与账号分文件保存，用 Windows 当前用户密钥加密；重新打开时把未完成的传输标为暂停。</summary>
    internal sealed class TransferJournal
    {
        public readonly List<Dictionary<string, object>> Entries = new List<Dictionary<string, object>>();
        private readonly string file;
        private readonly byte[] entropy;

        public TransferJournal(string origin, string account, string root)
        {
            // The hash of origin and account, joined by a newline, names the file and is also the
            // DPAPI entropy. A journal can only be decrypted with the same pair.
            using (var sha = SHA256.Create())
                entropy = sha.ComputeHash(Encoding.UTF8.GetBytes(origin + "\n" + account));
            Directory.CreateDirectory(root);
            file = Path.Combine(root, BitConverter.ToString(entropy).Replace("-", "").ToLowerInvariant() + ".dat");
            if (!File.Exists(file)) return;
            // Unprotect throws for a corrupt file or another Windows user, and the constructor
            // lets that propagate.
            var text = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), entropy, DataProtectionScope.CurrentUser));
            foreach (var raw in Json.A(Json.Object(text), "entries"))
            {
                var entry = Json.D(raw);
                if (entry == null) continue;
                // Running entries become paused only in memory until the next Save.
                if (Json.S(entry, "status", "") == "running") { entry["status"] = "paused"; entry["detail"] = "上次关闭时未完成，可继续"; }
                Entries.Add(entry);
            }
        }

        public Dictionary<string, object> Add(string kind, string name, string local, string remote, string sha256, string relative)
        {
            // relative falls back to the file name.
            var entry = new Dictionary<string, object> { { "id", Guid.NewGuid().ToString("N") }, { "kind", kind }, { "name", name }, { "local", local }, { "remote", remote }, { "sha256", sha256 }, { "relative", relative ?? name }, { "status", "pending" }, { "detail", "" } };
            if (kind == "upload") entry["source"] = Fingerprint(local);
            Entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var bytes = Encoding.UTF8.GetBytes(Json.Encode(new Dictionary<string, object> { { "entries", Entries } }));
            // A unique temp file is written first, so an interrupted write leaves the previous
            // journal intact.
            var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temp, ProtectedData.Protect(bytes, entropy, DataProtectionScope.CurrentUser));
            // File.Replace needs an existing target, so the first save moves the file instead.
            if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
        }

        public static bool SourceUnchanged(Dictionary<string, object> entry)
        {
            var local = Json.S(entry, "local", "");
            // Compares only size and last-write ticks, not content. A missing file counts as
            // changed.
            return File.Exists(local) && Fingerprint(local) == Json.S(entry, "source", "");
        }

        private static string Fingerprint(string path)
        {
            var info = new FileInfo(path);
            return info.Exists ? info.Length + ":" + info.LastWriteTimeUtc.Ticks : "";
        }
    }
}
