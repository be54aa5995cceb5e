// Stand-in for the platform WebAuthn authenticator (Windows Hello / passkeys) that DoLogin drives.
// A sign-in service is not rebuilt here: the options are read, but no credential is ever produced.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObmeTia
{
    public static class WebAuthn
    {
        public static void DecodeRequestOptions(Dictionary<string, object> options)
        {
            if (options == null || !options.ContainsKey("challenge")) throw new InvalidOperationException("通行密钥请求缺少 challenge。");
        }
        public static string ResponseJson(Dictionary<string, object> challenge) =>
            throw new PlatformNotSupportedException("此电脑没有可用的通行密钥验证器。");
        public static Task<string> Run(string command, string json) =>
            Task.FromResult("{\"status\":\"" + command + "\"}");
    }
}
