/*
 * Guards local file reads, text edits and script runs behind a permission mode and one authorized
 * folder, and self-tests that guard end to end. A LocalAccess instance fixes its mode and
 * canonical root at construction. Read and Write both pass through Check, which returns the
 * canonical path, rejects network and stream paths, enforces the root outside Full mode and
 * refuses reparse points on existing ancestors. Write stages text in a temporary sibling and swaps
 * it in with File.Replace, keeping a backup. LocalChecks.Run runs one test pass and writes PASS or
 * the exception text to a report, returning 0 or 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ObmeTia {
/// <summary>
/// Mode and Root are set once in the constructor and never change, so changing access means
/// building a new instance.
/// </summary>
internal sealed class LocalAccess {
    public readonly LocalMode Mode; public readonly string Root;
    public readonly string Id=Guid.NewGuid().ToString("N");
    /// <summary>
    /// Enum.IsDefined rejects cast integers outside LocalMode, such as (LocalMode)99, before any
    /// field is set.
    /// </summary>
    public LocalAccess(LocalMode mode, string root){ if(!Enum.IsDefined(typeof(LocalMode),mode)) throw new ArgumentException("无效权限。"); Mode=mode;
      // Off needs no folder: Root stays empty and no filesystem checks run, and any later Check
      // throws on the Off test first.
      if(mode==LocalMode.Off){ Root=""; return; }
      // The trailing separator is stripped so Inside can append exactly one backslash. Length
      // under 4 rejects drive roots: "C:\" trims to "C:", length 2.
      Root=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar); if(Root.StartsWith(@"\\") || Root.Length<4 || !Directory.Exists(Root)) throw new IOException("请选择本机的具体文件夹，不能选择磁盘根目录或网络共享。"); NoLinks(Root);
      // The closing Check applies the same path rules to the root itself.
      if(mode==LocalMode.Full && IsServerHost()) throw new UnauthorizedAccessException("检测到中转服务器部署。本客户端不在服务器电脑开放完全访问。"); Check(Root,false); }
    /// <summary>
    /// Detection rests only on either fixed directory existing, and is re-evaluated on every call.
    /// </summary>
    internal static bool IsServerHost(){ return Directory.Exists(@"C:\RalvaTor\ralvator-gateway\japan") || Directory.Exists(@"C:\RalvaTor\ralvator-gateway\web"); }
    /// <summary>
    /// Callers must use the returned canonical path, not their input. Mode tests come first, so
    /// Off, or a write in ReadOnly, fails before the path is examined.
    /// </summary>
    public string Check(string path, bool write){ if(Mode==LocalMode.Off) throw new UnauthorizedAccessException("本机权限未开启。"); if(write && Mode==LocalMode.ReadOnly) throw new UnauthorizedAccessException("只读权限不能修改文件。");
      // IndexOf(':',2) skips the drive-letter colon at index 1; any later colon, as in
      // "file.txt:ads", names an alternate data stream.
      if(path.StartsWith(@"\\") || path.IndexOf(':',2)>=0) throw new UnauthorizedAccessException("不允许网络路径或文件替代数据流。"); string full=Path.GetFullPath(path);
      // Repeated on the canonical form, so relative or ".." input is judged after resolution.
      if(full.StartsWith(@"\\") || full.IndexOf(':',2)>=0) throw new UnauthorizedAccessException("不允许网络路径或文件替代数据流。");
      // Full mode skips the root test, leaving the server-folder and link checks as its only path
      // limits.
      if(Mode!=LocalMode.Full && !Inside(full,Root)) throw new UnauthorizedAccessException("该文件不在授权文件夹内。");
      // On a server host these folders and everything under them are refused in every mode, Full
      // included.
      if(IsServerHost() && (Inside(full,@"C:\RalvaTor") || Inside(full,@"C:\ProgramData\RalvaTor") || Inside(full,Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)))) throw new UnauthorizedAccessException("服务器目录及登录用户资料不能通过本机工具访问。");
      NoLinks(full); return full; }
    /// <summary>
    /// Case-insensitive match with an added backslash: root C:\data allows C:\data\a.txt but not
    /// C:\data-other\a.txt, which a bare prefix test would accept.
    /// </summary>
    internal static bool Inside(string path,string root){ return path.Equals(root,StringComparison.OrdinalIgnoreCase)||path.StartsWith(root.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Walks from the path up to the drive root, checking attributes only of entries that exist, so
    /// a missing leaf passes while its existing parents are still checked.
    /// </summary>
    private static void NoLinks(string path){ DirectoryInfo d=new DirectoryInfo(path); while(d!=null){ if(File.Exists(d.FullName)||Directory.Exists(d.FullName)){ if((File.GetAttributes(d.FullName)&FileAttributes.ReparsePoint)!=0) throw new UnauthorizedAccessException("不允许通过符号链接或目录联接访问文件。"); } d=d.Parent; } }
    /// <summary>
    /// Extensions are lowercased before lookup; a file with no extension yields an empty string and
    /// is refused.
    /// </summary>
    private static void TextOnly(string path){ if(Array.IndexOf(new[]{".txt",".md",".csv",".json",".xml",".html",".css",".ps1",".py",".js",".log",".yaml",".yml",".toml",".ini"},Path.GetExtension(path).ToLowerInvariant())<0) throw new IOException("此编辑器只支持文本，不能直接编辑 Word、图片等二进制文件。"); }
    /// <summary>
    /// Size is checked on the open stream before reading. UTF-8 with BOM detection decodes the
    /// text, and any NUL character is treated as binary.
    /// </summary>
    public string Read(string path){ path=Check(path,false); TextOnly(path); using(FileStream f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read)){ if(f.Length>2*1024*1024) throw new IOException("文本编辑器限 2MB；大文件请使用专用软件。"); using(StreamReader s=new StreamReader(f,Encoding.UTF8,true)){ string t=s.ReadToEnd(); if(t.IndexOf('\0')>=0) throw new IOException("检测到二进制内容，拒绝文本编辑。"); return t; } } }
    /// <summary>
    /// The limit counts UTF-8 bytes, not characters. Check is repeated before staging and before
    /// the swap so the path is validated again just before each step. Flush(true) forces the bytes
    /// to disk before File.Replace moves the temp file over the target and keeps the old content as
    /// a uniquely named .bak beside it. The finally removes the temp file if a step failed.
    /// </summary>
    public void Write(string path,string value){ path=Check(path,true); TextOnly(path); if(Encoding.UTF8.GetByteCount(value)>2*1024*1024) throw new IOException("文本过大。"); if(!File.Exists(path)) throw new IOException("当前文本编辑器只编辑已有文件，请先在本机创建文件。"); string tmp=path+".aiod-"+Guid.NewGuid().ToString("N")+".tmp"; try{ Check(path,true); using(FileStream f=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)) using(StreamWriter w=new StreamWriter(f,new UTF8Encoding(false))){ w.Write(value); w.Flush(); f.Flush(true);} Check(path,true); File.Replace(tmp,path,path+".aiod-backup-"+Guid.NewGuid().ToString("N")+".bak"); } finally{ if(File.Exists(tmp)) File.Delete(tmp); } }
    /// <summary>
    /// A gate: callers rely on the exception, and it passes only in Full mode on a non-server
    /// machine.
    /// </summary>
    public void RequireCommands(){ if(Mode!=LocalMode.Full || IsServerHost()) throw new UnauthorizedAccessException("任意脚本仅在用户电脑的完全访问模式可执行；受限模式不运行脚本。"); }
}

/// <summary>
/// Test is waited on synchronously; any exception, including a failed Assert, becomes the report
/// text with result 1.
/// </summary>
internal static class LocalChecks { public static int Run(string report){ try{ Test().GetAwaiter().GetResult(); File.WriteAllText(report,"PASS: scope, read-only, edit backup, traversal, ADS, binary refusal, server protection, command output, errors, cancellation, CJK formula",Encoding.UTF8); return 0; }catch(Exception e){ File.WriteAllText(report,e.ToString(),Encoding.UTF8); return 1; } }
    private static void Assert(bool condition,string name){ if(!condition) throw new Exception(name); }
    /// <summary>
    /// Succeeds only on UnauthorizedAccessException; any other exception propagates and fails the
    /// whole run.
    /// </summary>
    private static void Denied(Action action,string name){ try{ action(); }catch(UnauthorizedAccessException){ return; } throw new Exception("Expected denial: "+name); }
    /// <summary>
    /// Each run gets a unique folder under the Windows Temp directory; the finally deletes it only
    /// after confirming it still has that prefix.
    /// </summary>
    private static async Task Test(){ string temp=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"Temp","Aiod-check-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp); try{
      string root=Path.Combine(temp,"allowed"); Directory.CreateDirectory(root); string file=Path.Combine(root,"example.txt"); File.WriteAllText(file,"original");
      LocalAccess off=new LocalAccess(LocalMode.Off,""); Denied(()=>off.Read(file),"off"); LocalAccess ro=new LocalAccess(LocalMode.ReadOnly,root); Assert(ro.Read(file)=="original","read"); Denied(()=>ro.Write(file,"bad"),"readonly write"); Denied(ro.RequireCommands,"readonly commands");
      // Covers "..", a sibling whose name shares the root prefix, and a stream suffix.
      Denied(()=>ro.Check(Path.Combine(root,"..","outside.txt"),false),"traversal"); Denied(()=>ro.Check(root+"-other\\file.txt",false),"prefix collision"); Denied(()=>ro.Check(file+":ads",false),"ADS");
      // One edit must leave exactly one .bak in the root. The .docx file is refused by TextOnly
      // with IOException, not a permission error.
      LocalAccess rw=new LocalAccess(LocalMode.FolderWrite,root); rw.Write(file,"edited"); Assert(File.ReadAllText(file)=="edited","write"); Assert(Directory.GetFiles(root,"*.bak").Length==1,"backup"); Denied(rw.RequireCommands,"folder command"); string binary=Path.Combine(root,"file.docx"); File.WriteAllText(binary,"not text"); bool textRefused=false; try{ rw.Read(binary); }catch(IOException){ textRefused=true; } Assert(textRefused,"binary file refusal");
      string queueRoot=Path.Combine(temp,"journal");
      // An entry saved as running must reload as paused, stay hidden from another account name,
      // and fail the fingerprint once the source file is appended to.
      var queue=new TransferJournal("https://example.test/","first",queueRoot); var row=queue.Add("upload","example.txt",file,"","",null); row["status"]="running"; queue.Save();
      var restarted=new TransferJournal("https://example.test/","first",queueRoot); Assert(restarted.Entries.Count==1 && Json.S(restarted.Entries[0],"status","")=="paused","queue restart");
      Assert(new TransferJournal("https://example.test/","second",queueRoot).Entries.Count==0,"queue account isolation"); Assert(TransferJournal.SourceUnchanged(restarted.Entries[0]),"queue original fingerprint"); File.AppendAllText(file,"modified"); Assert(!TransferJournal.SourceUnchanged(restarted.Entries[0]),"queue changed file rejection");
      // The stored .dat files must not contain the file name as readable UTF-8 text.
      foreach(var storedFile in Directory.GetFiles(queueRoot,"*.dat")) Assert(!Encoding.UTF8.GetString(File.ReadAllBytes(storedFile)).Contains("example.txt"),"encrypted local queue");
      if(LocalAccess.IsServerHost()) Denied(()=>new LocalAccess(LocalMode.Full,root),"server full access");
      // Command words must become symbols, double-escaped input must lose every backslash, and a
      // fraction must render as an Image.
      var formula=RichMessage.MathView(@"允许的称量误差 \leq 实际称取量 \times 0.001") as TextBlock; Assert(formula!=null && formula.Text=="允许的称量误差 ≤ 实际称取量 × 0.001","user formula");
      var legacyEscapedFormula=RichMessage.MathView(@"允许的称量误差 \\leq 实际称取量 \\times 0.001") as TextBlock; Assert(legacyEscapedFormula!=null && !legacyEscapedFormula.Text.Contains("\\"),"double escaped formula");
      Assert(RichMessage.MathView(@"\frac{1}{2}") is Image,"fraction rendering");
      Assert(RichMessage.MathView(@"\not_a_real_command{")!=null,"invalid formula fallback");
      // A fraction of text blocks instead yields a WrapPanel: a stack with numerator at index 0
      // and denominator at index 2, then the trailing multiplier text.
      var cjkFraction=RichMessage.MathView(@"\frac{\text{灰分残渣质量}}{\text{供试品质量}} \times 100%") as WrapPanel; Assert(cjkFraction!=null && cjkFraction.Children.Count==2,"CJK fraction layout");
      var stackedTexts=cjkFraction.Children[0] as StackPanel; Assert(((TextBlock)stackedTexts.Children[0]).Text=="灰分残渣质量" && ((TextBlock)stackedTexts.Children[2]).Text=="供试品质量","CJK numerator denominator");
      Assert(((TextBlock)cjkFraction.Children[1]).Text=="× 100%","fraction multiplier");
      // A heading plus a fraction split across two lines must produce two blocks, with the
      // heading's text wrapper removed.
      var markdown=(FlowDocumentScrollViewer)RichMessage.Build("# \\text{总灰分（%）}\n\n\\frac{\\text{灰分残渣质量}}{\\text{供试品质量}}\n\\times 100%",false,null);
      Assert(markdown.Document.Blocks.Count==2,"multiline fraction remains one expression");
      Assert(new TextRange(markdown.Document.Blocks.FirstBlock.ContentStart,markdown.Document.Blocks.FirstBlock.ContentEnd).Text.Contains("总灰分（%）") && !new TextRange(markdown.Document.Blocks.FirstBlock.ContentStart,markdown.Document.Blocks.FirstBlock.ContentEnd).Text.Contains("\\text"),"formula heading");
      // The runner's output must carry the exit code text: 0 on success, 1 after a thrown error.
      string ok=await LocalRunner.Run("Write-Output 'LOCAL_OK'",root,CancellationToken.None); Assert(ok.Contains("LOCAL_OK") && ok.Contains("退出码：0"),"local output: "+ok);
      string unicode=await LocalRunner.Run("Write-Output '中文测试'",root,CancellationToken.None); Assert(unicode.Contains("中文测试"),"Unicode output: "+unicode);
      string err=await LocalRunner.Run("throw 'EXPECTED_TEST_ERROR'",root,CancellationToken.None); Assert(err.Contains("退出码：1") && err.Contains("EXPECTED_TEST_ERROR"),"error result: "+err);
      // Cancelling after 700 ms must surface as OperationCanceledException, not a normal result.
      using(CancellationTokenSource cts=new CancellationTokenSource()){ cts.CancelAfter(700); bool cancelled=false; try{ await LocalRunner.Run("Start-Sleep -Seconds 30",root,cts.Token); }catch(OperationCanceledException){ cancelled=true; } Assert(cancelled,"cancellation"); }
      // A watcher that throws must cancel the supplied source.
      using(CancellationTokenSource disconnected=new CancellationTokenSource()) { await LocalSessionWatch.Run(token=>{ throw new IOException("simulated disconnected session"); }, disconnected, 1); Assert(disconnected.IsCancellationRequested,"disconnect revocation"); }
      // The script starts a child and writes its id to the marker. After cancelling, the child
      // must be gone within 5 seconds; ArgumentException from GetProcessById means it has already
      // exited.
      string marker=Path.Combine(root,"child.txt"); using(CancellationTokenSource stop=new CancellationTokenSource()) { string command="$p=Start-Process -FilePath powershell.exe -WindowStyle Hidden -ArgumentList '-NoProfile -NonInteractive -Command Start-Sleep -Seconds 45' -PassThru; Set-Content -LiteralPath '"+marker+"' -Value $p.Id; Start-Sleep -Seconds 45"; var pending=LocalRunner.Run(command,root,stop.Token); for(int i=0;i<100 && !File.Exists(marker);i++) await Task.Delay(100); Assert(File.Exists(marker),"child started"); int childPid=int.Parse(File.ReadAllText(marker).Trim()); stop.Cancel(); try{ await pending; }catch(OperationCanceledException){} bool childAlive=false; try{ using(Process child=Process.GetProcessById(childPid)) childAlive=!child.WaitForExit(5000); }catch(ArgumentException){} Assert(!childAlive,"child survives stop"); }
    } finally{ string expectedParent=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"Temp","Aiod-check-"); Assert(Path.GetFullPath(temp).StartsWith(expectedParent,StringComparison.OrdinalIgnoreCase),"test cleanup boundary"); if(Directory.Exists(temp)) Directory.Delete(temp,true); } } }
}
