using System;
using System.Diagnostics;
using System.Threading;

namespace ObmeTia
{
    /// <summary>
    /// attestation-runner.exe（构建时由 Solrimex.exe 复制而来）：只执行启动它的 Solrimex 进程放在环境变量里、
    /// 并经标准输入再次交来的同一脚本；环境变量读取后即清除。
    /// </summary>
    internal static class LocalExecution
    {
        internal static int Consume(string key)
        {
            string raw = Environment.GetEnvironmentVariable(key);
            Environment.SetEnvironmentVariable(key, null);
            if (raw == null) { Console.Error.WriteLine("没有待执行的脚本。"); return 2; }
            var request = Json.Object(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(raw)));
            try { using (Process.GetProcessById((int)Json.L(request, "parentProcess", -1))) { } }
            catch (ArgumentException) { Console.Error.WriteLine("发起执行的客户端已退出，已拒绝执行。"); return 3; }
            string script = Console.In.ReadToEnd();
            if (script != Json.S(request, "script", "")) { Console.Error.WriteLine("脚本与授权内容不一致，已拒绝执行。"); return 3; }
            string result = LocalRunner.Run(script, Environment.CurrentDirectory, CancellationToken.None).GetAwaiter().GetResult();
            int split = result.IndexOf("\r\n", StringComparison.Ordinal);
            using (var output = new System.IO.StreamWriter(Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false))) output.Write(result.Substring(split + 2));
            return int.Parse(result.Substring(result.IndexOf('：') + 1, split - result.IndexOf('：') - 1));
        }
    }
}
