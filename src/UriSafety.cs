using System;

namespace ObmeTia
{
    internal static class UriSafety
    {
        /// <summary>登录地址只接受 HTTPS，且只保留协议、主机与端口。</summary>
        internal static Uri ParseOrigin(string value)
        {
            Uri uri;
            if (!Uri.TryCreate((value ?? "").Trim(), UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0)
                throw new InvalidOperationException("服务器地址必须是 HTTPS 地址。");
            return new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
        }

        /// <summary>站内路径或同源绝对地址；其他服务器的地址一律拒绝。</summary>
        internal static Uri SameOrigin(Uri origin, string path)
        {
            Uri target;
            // Paths starting with "//" or "/\" are not joined to the origin, because they would
            // resolve to another host; they fall through to absolute parsing and the origin
            // comparison.
            if (!string.IsNullOrEmpty(path) && path[0] == '/' && !path.StartsWith("//") && !path.StartsWith("/\\")) target = new Uri(origin, path);
            else if (!Uri.TryCreate(path ?? "", UriKind.Absolute, out target)) throw new InvalidOperationException("地址无效：" + path);
            // The comparison ignores case and covers scheme, host and port only.
            if (Uri.Compare(target, origin, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
                throw new InvalidOperationException("拒绝访问当前服务器以外的地址。");
            return target;
        }
    }

    internal sealed class ApiException : Exception
    {
        public ApiException(int status, string message) : base(message) { Status = status; }
        public int Status { get; }
    }

    /// <summary>FullLocal：用户已为当前登录保存本机完全访问授权。</summary>
    internal enum AccessMode { Standard, FullLocal }
}
