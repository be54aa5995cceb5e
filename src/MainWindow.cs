/*
 * Holds part of the main window: a document preview in an embedded browser held to the API
 * server's HTTPS host, image intake either as chat attachments or through local OCR, update
 * checking with signature and hash checks, per-conversation local-access grants with a text editor
 * and confirmed script execution, dictation, and the window's construction and login card. Most
 * async handlers capture the current api client and viewEpoch before awaiting and compare them
 * afterwards, abandoning or throwing when the account or conversation changed in the meantime.
 * Local grants live in localGrants keyed by conversation id, and RevokeLocal clears them all and
 * cancels the localRun watcher. OCR and dictation share the operation token source, and each
 * clears it in finally only if it still owns it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Speech.Recognition;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows; using System.Windows.Controls; using System.Windows.Media; using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
namespace ObmeTia;
public sealed partial class MainWindow:Window{
 /// <summary>
 /// Returns the first non-empty value of the four keys in priority order, each read with an empty
 /// default. A file with both a preview and a download URL therefore previews through
 /// documentPreviewUrl. When all four are absent or empty, it throws.
 /// </summary>
 static string PreviewSource(Dictionary<string,object?> file){
  foreach(var key in new[]{"documentPreviewUrl","previewUrl","url","downloadUrl"}){var u=Json.S(file,key,"");if(u!="")return u;}
  throw new InvalidOperationException("文件没有预览或下载地址");
 }
 /// <summary>
 /// Opens a separate owned window whose WebView2 shares a browser context built from the client's
 /// cookies. The page is fetched through the client itself and loaded as a string, so the view is
 /// never pointed at url directly. The client is captured up front and compared after each await.
 /// </summary>
 async Task PreviewDocument(string url,string name,string downloadUrl,string downloadName){
  var client=api;if(client==null)return;var ctx=await CoreWebView2EnvironmentManager.GetSharedBrowserContextAsync(client.Cookies);
  // The account may have switched while the browser context was being obtained, so the method
  // returns quietly instead of opening a preview for another login.
  if(api!=client)return;
  var window=new Window{Title="查看 · "+name,Width=960,Height=720,MinWidth=480,MinHeight=360,Background=Brushes.White,WindowStartupLocation=WindowStartupLocation.CenterOwner,Owner=this};Theme.Apply(window);
  var grid=new Grid();grid.RowDefinitions.Add(new RowDefinition());grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
  var view=new WebView2();grid.Children.Add(view);
  // The second button depends on downloadUrl. Without one, it hands url to the shell to open in
  // the default handler; otherwise it saves through DownloadFromUrl under downloadName.
  var tools=Toolbar(new (string,Func<Task>)[]{("刷新",async()=>view.Reload()),(string.IsNullOrWhiteSpace(downloadUrl)?"系统打开":"另存为",async()=>{if(string.IsNullOrWhiteSpace(downloadUrl))Process.Start(new ProcessStartInfo(url){UseShellExecute=true});else await DownloadFromUrl(downloadUrl,downloadName);})});Grid.SetRow(tools,1);tools.Margin=new Thickness(10);grid.Children.Add(tools);window.Content=grid;
  var parsed=new Uri(url);var apiUri=new Uri(api!.Base);
  // This origin rule is applied before the window is shown: only https with the same host as the
  // API base is accepted, with the host compared ignoring case. For example, a preview URL on a
  // different host throws here.
  if(parsed.Scheme!=Uri.UriSchemeHttps||!string.Equals(parsed.Host,apiUri.Host,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("预览地址必须是当前安全服务器同源 HTTPS");
  window.Show();await view.EnsureCoreWebView2Async(ctx);
  // Every later navigation must stay on https and the same host, or it is cancelled and stopped.
  // data: URIs and about:blank pass unchecked, so string-loaded content is not subject to the host
  // rule.
  view.CoreWebView2.NavigationStarting+=(s,e)=>{if(e.Uri.StartsWith("data:",StringComparison.Ordinal)||e.Uri=="about:blank")return;var next=new Uri(e.Uri);if(next.Scheme!=Uri.UriSchemeHttps||!string.Equals(next.Host,apiUri.Host,StringComparison.OrdinalIgnoreCase)){e.Cancel=true;view.Stop();}};
  // Popups are always marked handled. A same-host https target is opened in this view instead, and
  // any other target is dropped. A malformed URI is reported through Status rather than thrown
  // from the event.
  view.CoreWebView2.NewWindowRequested+=(s,e)=>{e.Handled=true;try{var next=new Uri(e.Uri);if(next.Scheme==Uri.UriSchemeHttps&&string.Equals(next.Host,apiUri.Host,StringComparison.OrdinalIgnoreCase))view.CoreWebView2.Navigate(e.Uri);}catch(Exception ex){Status(ex.Message);}};
  // On failure the view shows an inline error page. On success, a script hides any .bar element,
  // pads the body and pins a header with the name; the name goes through Json.Encode so it lands
  // in the script as a string literal.
  view.NavigationCompleted+=async(s,e)=>{if(!e.IsSuccess)view.NavigateToString("<p style='padding:24px;font-family:Microsoft YaHei'>文档预览载入失败，请重试。</p>");else await view.CoreWebView2.ExecuteScriptAsync($"var b=document.querySelector('.bar');if(b)b.style.display='none';document.body.style.paddingTop='66px';var h=document.createElement('div');h.style.cssText='position:fixed;left:24px;top:16px;right:24px;background:#fff;z-index:2147483647;font:18px Microsoft YaHei UI';h.textContent={Json.Encode(name+" · Microsoft 官方文档预览")};document.body.appendChild(h)");};
  // Asks for HTML explicitly, because the response body becomes the view's content.
  var message=new HttpRequestMessage(HttpMethod.Get,url);message.Headers.Accept.ParseAdd("text/html");
  var request=client.SendAsync(message);
  // The account is checked after each await. A non-success status throws from
  // EnsureSuccessStatusCode before any HTML reaches the view.
  var response=await request;if(api!=client)throw new InvalidOperationException("账号已切换，已取消文档预览");response.EnsureSuccessStatusCode();var html=await response.Content.ReadAsStringAsync();if(api!=client)throw new InvalidOperationException("账号已切换，已取消文档预览");
  view.NavigateToString(html);
 }
 /// <summary>
 /// Modal chooser between attaching the original images and running local OCR. The client and
 /// viewEpoch captured on opening gate both buttons, so a choice made after switching account or
 /// conversation only closes the window. ShowDialog blocks, so a completed task is returned once
 /// the dialog has closed.
 /// </summary>
 Task ChooseImageHandling(){var client=api;int epoch=viewEpoch;var window=PanelWindow("图片处理",out var panel);window.Width=620;window.Height=430;
  panel.Children.Add(T("选择处理方式",20,FontWeights.SemiBold));
  panel.Children.Add(T("分析图片",16,FontWeights.SemiBold,Brushes.Black,top:18,bottom:6));
  panel.Children.Add(T("将原图作为聊天附件，由支持视觉的模型分析。适用于图表解读、场景理解、复杂内容处理和图片编辑；添加后需点击发送。",13,color:Brushes.SlateGray));
  panel.Children.Add(ActionButton("分析图片（推荐）",async()=>{if(client!=null&&epoch==viewEpoch)PickImages();window.Close();}));
  panel.Children.Add(T("提取文字 · 本机 OCR",16,FontWeights.SemiBold,Brushes.Black,top:18,bottom:6));
  panel.Children.Add(T("仅提取图片中的文字，不分析图表、场景或图片含义。复杂公式、表格和手写内容可能识别不完整。需要内容分析或图片编辑时，请选择“分析图片”并发送原图。 原图不上传，识别结果可校对后使用。",13,color:Brushes.SlateGray));
  // OCR is awaited before Close, so the chooser stays open while recognition runs.
  panel.Children.Add(ActionButton("仅提取文字",async()=>{if(client!=null&&epoch==viewEpoch)await RecognizeImage();window.Close();}));
  window.ShowDialog();return Task.CompletedTask;}
 /// <summary>
 /// Adds the chosen image paths to localFiles, skipping exact-string duplicates, and refreshes the
 /// file list. Nothing is uploaded here.
 /// </summary>
 void PickImages(){var client=api;int epoch=viewEpoch;var dialog=new Microsoft.Win32.OpenFileDialog{Title="分析图片 · 添加原图",Multiselect=true,Filter="图片|*.png;*.jpg;*.jpeg;*.webp;*.gif"};
  if(dialog.ShowDialog(this)!=true)return;
  // The file dialog is modal, and the account or conversation may have changed while it was open.
  // In that case the selection is rejected rather than attached to a different chat.
  if(!ReferenceEquals(client,api)||epoch!=viewEpoch)throw new InvalidOperationException("账号或对话已切换，请重新选择图片。");
  foreach(var item in dialog.FileNames)if(!localFiles.Contains(item))localFiles.Add(item);
  UpdateFiles();
  Status("已添加原图。请输入处理要求后发送；未使用 OCR 转换。");
 }
 /// <summary>
 /// Fetches the manifest and its detached signature, then compares versions and downloads the
 /// installer. It checks the optional hashes, writes the installer to a fresh temp folder and,
 /// after the user confirms, runs msiexec without UI. It then starts the installed executable if
 /// that path differs from this process and closes the window. Every exception is caught and shown
 /// in the status bar.
 /// </summary>
 async Task CheckUpdate(){try{Status("正在检查更新...");using var http=new HttpClient{Timeout=TimeSpan.FromMinutes(30)};var manifest=await http.GetStringAsync("https://gateway.example/desktop/latest.json");var d=Json.Object(manifest);
  // Verification happens before version, url or hashes are read, so none of those fields is used
  // from a manifest that failed it.
  Status("正在校验更新组件...");var signature=await http.GetStringAsync("https://gateway.example/desktop/latest.json.sig");UpdateTrust.VerifyOpenSsh(manifest,signature,UpdateTrust.PublicKey);
  // The installed version is the assembly version cut to three parts. For example, a manifest
  // 0.4.5 against 0.4.4 proceeds, while 0.4.4 or lower stops here. A malformed version string
  // throws into the outer catch.
  var v=Json.S(d,"version");var installed=System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);if(new Version(v)<=new Version(installed)){Status("当前已是最新版本");return;}
  // Only an absolute https url continues. The generic sha256 and the architecture-specific
  // x64Sha256 or x86Sha256 are each optional; any one that is present must equal the uppercase hex
  // digest, compared ignoring case, or the method returns without a message. GetFileName strips
  // any directory parts from the version used as the file name. The second stream holds the file
  // with FileShare.Read until the method ends, so others may read it but not write it. /qn
  // suppresses the installer UI and /norestart suppresses a reboot.
  var url=Json.S(d,"url");if(!Uri.TryCreate(url,UriKind.Absolute,out var updateUri)||updateUri.Scheme!=Uri.UriSchemeHttps)return;var msiDir=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));Directory.CreateDirectory(msiDir);var msi=Path.Combine(msiDir,Path.GetFileName(v)+".msi");var bytes=await http.GetByteArrayAsync(updateUri);var expectedSha=Json.S(d,"sha256");if(!string.IsNullOrEmpty(expectedSha)){using var sha=SHA256.Create();var actualSha=BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","");if(!string.Equals(actualSha,expectedSha,StringComparison.OrdinalIgnoreCase))return;}var architecture=System.Environment.Is64BitOperatingSystem?"x64":"x86";var expected=Json.S(d,architecture+"Sha256");if(!string.IsNullOrEmpty(expected)){using var sha=SHA256.Create();var actual=BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","");if(!string.Equals(actual,expected,StringComparison.OrdinalIgnoreCase))return;}using(var msiOut=new FileStream(msi,FileMode.CreateNew,FileAccess.Write,FileShare.None))msiOut.Write(bytes,0,bytes.Length);using var msiLock=new FileStream(msi,FileMode.Open,FileAccess.Read,FileShare.Read);if(System.Windows.MessageBox.Show("下载了 "+v+" 更新包。是否现在打开安装？",DisplayName,MessageBoxButton.OKCancel)==MessageBoxResult.OK){var app=Environment.GetEnvironmentVariable("LOCALAPPDATA")+@"\Programs\Solrimex\Solrimex.exe";Process.Start(new ProcessStartInfo{FileName="msiexec.exe",Arguments=$"/i \"{msi}\" /qn /norestart",UseShellExecute=true})?.WaitForExit();if(File.Exists(app)&&Process.GetCurrentProcess().MainModule?.FileName!=app)Process.Start(app);Close();}
 }catch(Exception x){Status("更新检查失败: "+x.Message);}}
 /// <summary>
 /// Builds a read-only text of the version header followed by each embedded license resource. A
 /// resource that is not found is skipped.
 /// </summary>
 void ShowLicenses(){var window=PanelWindow("Solrimex · 开源许可",out var panel);
  var text="Solrimex "+System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3)+
   "\r\nWindows 桌面客户端\r\n\r\n";
  foreach(var resource in new[]{"LICENSE-XAML-Math.txt","FONT-LICENSES.md","LICENSE-WebView2.txt"})using(var stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))if(stream!=null)using(var reader=new StreamReader(stream))text+=reader.ReadToEnd()+"\r\n\r\n";
  panel.Children.Add(new TextBox{Text=text,IsReadOnly=true,TextWrapping=TextWrapping.Wrap,BorderThickness=new Thickness(0)});
  window.ShowDialog();}
 /// <summary>
 /// Applies only when the client is in full local access mode. It queries session information class
 /// 29 and requires the first returned byte to be 1. It then connects to the local named pipe and
 /// requires exactly the expected marker line. Any failure revokes every local grant before
 /// rethrowing.
 /// </summary>
 async Task CheckLocalLogin(ApiClient client,CancellationToken token){
  if(client.AccessMode!=AccessMode.FullLocal)return;
  if(Environment.OSVersion.Version.Major<10)throw new PlatformNotSupportedException("本机权限需要 Windows 10 或更新版本");
  try{if(!WTSQuerySessionInformation(IntPtr.Zero,-1,29,out var address,out var bytesReturned)||bytesReturned<1)throw new InvalidOperationException("无法识别 Terminal Services 会话");try{if(Marshal.ReadByte(address)!=1)throw new InvalidOperationException("当前连接不是远程桌面会话");}finally{WTSFreeMemory(address);}
  using var pipe=new NamedPipeClientStream(".","TSG$Service",PipeDirection.In);
  // Besides passing the token to ConnectAsync, the registration closes the pipe when the token
  // fires. 1500 ms bounds the connection wait.
  using(token.Register(()=>pipe.Close())){await pipe.ConnectAsync(1500,token);}
  using var reader=new StreamReader(pipe);
  // The marker must be followed by end of stream; a second line fails the proof just as a wrong
  // first line does.
  if(await reader.ReadLineAsync()!="SOLRIMEX-LOGIN-1"||await reader.ReadLineAsync()!=null)throw new InvalidOperationException("远程登录证明无效");
 }catch{RevokeLocal();throw;}}
 /// <summary>
 /// Delegates repeated login checks to LocalSessionWatch, passing the watcher's cancellation source
 /// and 3000 as its third argument.
 /// </summary>
 Task WatchLocal(string id,ApiClient client,LocalAccess grant,CancellationTokenSource cancel)=>LocalSessionWatch.Run(token=>CheckLocalLogin(client,token),cancel,3000);
 /// <summary>
 /// Cancels the full-access watcher and drops the grants of every conversation, not only the
 /// selected one.
 /// </summary>
 void RevokeLocal(){if(localRun!=null)localRun.Cancel();localGrants.Clear();}
 /// <summary>
 /// True only while the same client is active, the same conversation is selected, and localGrants
 /// still holds this exact grant object. A re-saved grant with equal values fails the reference
 /// check.
 /// </summary>
 bool SameLocal(string id,ApiClient client,LocalAccess grant)=>ReferenceEquals(api,client)&&current!=null&&Json.S(current,"id","")==id&&localGrants.TryGetValue(id,out var live)&&ReferenceEquals(live,grant);
 /// <summary>
 /// Modal editor for the selected conversation's grant. Mode tags 0 to 3 are cast to LocalMode on
 /// save. Saving replaces the grant object and cancels any earlier watcher. Full mode switches the
 /// whole client to FullLocal and starts a new watcher; every other mode sets Standard.
 /// </summary>
 Task LocalPermissions(){if(current==null){Status("请先选择对话。本机授权按对话保存，仅本次登录有效。");return Task.CompletedTask;}var client=api!;var id=Json.S(current,"id","");localGrants.TryGetValue(id,out var saved);
  var w=PanelWindow("本机权限 · "+Environment.MachineName,out var panel);w.Height=620;
  panel.Children.Add(T("本机访问授权",18,FontWeights.SemiBold));
  // Preselects the saved mode by its integer value, or 0 when no grant is saved.
  var mode=Choice(panel,"权限",new[]{"关闭","指定文件夹只读","指定文件夹读写","完全访问（含网络和命令）"},new[]{"0","1","2","3"},saved==null?"0":((int)saved.Mode).ToString());
  var rootPath=new TextBox{Text=saved==null?"":saved.Root,IsReadOnly=true,Margin=new Thickness(0,12,0,8)};panel.Children.Add(rootPath);
  panel.Children.Add(ActionButton("选择本机文件夹",()=>{using var dialog=new System.Windows.Forms.FolderBrowserDialog();if(dialog.ShowDialog()==System.Windows.Forms.DialogResult.OK)rootPath.Text=dialog.SelectedPath;return Task.CompletedTask;}));
  panel.Children.Add(T("只读/目录读写：使用下面的文本查看与编辑器，不执行脚本。完全访问：可手动确认运行 AI 回复中的 PowerShell，命令可访问本机文件和网络，不会请求管理员提权。授权不会自动上传文件或发送执行结果。",14,color:Brushes.SlateGray,top:14,bottom:14));
  // Saving re-checks the client and conversation, because the dialog can outlive them. Full access
  // needs a second Yes, and declining returns before anything is changed.
  panel.Children.Add(ActionButton("保存权限",()=>{if(!ReferenceEquals(api,client)||current==null||Json.S(current,"id","")!=id)throw new InvalidOperationException("对话已切换，请重新授权。");var access=(LocalMode)int.Parse(SelectedTag(mode));if(access==LocalMode.Full&&MessageBox.Show(w,"完全访问允许经你逐次确认的脚本修改、删除本机文件及使用网络。是否授权当前对话？","完全访问",MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return Task.CompletedTask;var grant=new LocalAccess(access,rootPath.Text);localRun?.Cancel();localGrants[id]=grant;
   // The watcher task is discarded; it keeps running until localRun is cancelled by a later save
   // or by RevokeLocal.
   client.AccessMode=access==LocalMode.Full?AccessMode.FullLocal:AccessMode.Standard;if(access==LocalMode.Full){localRun=new CancellationTokenSource();_=WatchLocal(id,client,grant,localRun);}
   Status("本机权限已更新，仅当前登录与对话有效。");w.Close();return Task.CompletedTask;}));
  // Reads the grant as saved at click time, not the one from when the dialog opened; a missing or
  // Off grant throws.
  panel.Children.Add(ActionButton("查看 / 编辑本机文本文件",()=>{if(!localGrants.TryGetValue(id,out var grant)||grant.Mode==LocalMode.Off)throw new InvalidOperationException("请先保存本机授权。");return LocalText(id,client,grant);}));
  panel.Children.Add(ActionButton("撤销本次登录的全部本机授权",()=>{RevokeLocal();w.Close();return Task.CompletedTask;}));
  w.ShowDialog();return Task.CompletedTask;}

 /// <summary>
 /// Non-modal editor over the server's /api/local endpoints, with every request tagged with
 /// grant.Id. After awaiting, list and open check that the client, conversation, grant object and
 /// viewEpoch are unchanged before touching the UI. The initial listing of the grant root fills the
 /// permissions panel, and any failure there is swallowed so the window still opens.
 /// </summary>
 async Task LocalText(string id,ApiClient client,LocalAccess grant)
  {var w=PanelWindow("本机文本编辑器",out var panel);w.Width=780;w.Height=650;var path=new TextBox();var text=new TextBox{AcceptsReturn=true,TextWrapping=TextWrapping.NoWrap,FontFamily=Theme.MonospaceFontFamily,MinHeight=420};
  panel.Children.Add(T("路径（将自动限制在："+grant.Root+"）",13,color:Brushes.SlateGray,bottom:8));panel.Children.Add(path);panel.Children.Add(T("列出文件",14,FontWeights.SemiBold));var picker=new ComboBox{Margin=new Thickness(0,0,0,8)};panel.Children.Add(picker);
  // Adds buttons to the panel in call order. Without an action a button gets a no-op, so a Click
  // handler can be attached instead.
  Button b(string t,Func<Task>? action=null){var x=ActionButton(t,action??(()=>Task.CompletedTask));panel.Children.Add(x);return x;}
  // The server's returned path replaces the box, falling back to what was typed, and the first
  // returned name is preselected.
  b("列出文件",async()=>{int epoch=viewEpoch;var r=await client.Get<Dictionary<string,object?>>("/api/local/list",new(){["grantId"]=grant.Id,["path"]=path.Text});if(!ReferenceEquals(api,client)||current==null||Json.S(current,"id","")!=id||!SameLocal(id,client,grant)||epoch!=viewEpoch)throw new InvalidOperationException("本机授权已更新，已取消当前操作。");path.Text=Json.S(r,"path",path.Text);picker.Items.Clear();foreach(var n in Json.A(r,"names"))picker.Items.Add(Json.S(n));if(picker.Items.Count>0)picker.SelectedIndex=0;});
  // Appends the selected name to the box, so repeated clicks nest further. For example, root
  // becomes root\a and then root\a\a.
  b("使用选中文件").Click+=(_,__)=>{if(picker.SelectedItem is string n)path.Text=Path.Combine(path.Text,n);};
  b("打开文件",async()=>{int epoch=viewEpoch;var r=await client.Get<Dictionary<string,object?>>("/api/local/read",new(){["grantId"]=grant.Id,["path"]=path.Text});if(!ReferenceEquals(api,client)||current==null||Json.S(current,"id","")!=id||!SameLocal(id,client,grant)||epoch!=viewEpoch)throw new InvalidOperationException("本机授权已更新，已取消当前操作。");path.Text=Json.S(r,"path",path.Text);text.Text=Json.S(r,"text");});
  // Saving asks for confirmation and sends confirmUtf8Bom=true; creating a file posts the same
  // write without that flag.
  b("保存文件",async()=>{if(MessageBox.Show("当前 Windows 文本编辑器不能执行 UTF-8/BOM 或换行符转换。继续保存会完全按原样写入全部文本与原编码，非 UTF-8 文本不会丢失。是否继续？","本机文本编辑器",MessageBoxButton.OKCancel,MessageBoxImage.Warning)!=MessageBoxResult.OK)return;await client.Post<Dictionary<string,object?>>("/api/local/write",new(){["grantId"]=grant.Id,["path"]=path.Text,["text"]=text.Text,["confirmUtf8Bom"]=true});});
  b("新建文件",async()=>{await client.Post<Dictionary<string,object?>>("/api/local/write",new(){["grantId"]=grant.Id,["path"]=path.Text,["text"]=text.Text});});
  b("重命名",()=>{int epoch=viewEpoch;if(!ReferenceEquals(api,client)||current==null||Json.S(current,"id","")!=id||!SameLocal(id,client,grant)||epoch!=viewEpoch)throw new InvalidOperationException("本机授权已更新，已取消当前操作。");return Task.CompletedTask;});
  // Prompt returning null means cancel, and then nothing is sent; the target is trimmed before
  // posting.
  b("移动",async()=>{var target=Prompt("移动","目标路径",path.Text);if(target!=null)await client.Post<Dictionary<string,object?>>("/api/local/move",new(){["grantId"]=grant.Id,["originalPath"]=path.Text,["destinationPath"]=target.Trim()});});
  // Splits the box into a parent and a leaf. When there is no parent, for example a bare name, the
  // grant root is used as the parent.
  b("创建文件夹",async()=>{await client.Post<Dictionary<string,object?>>("/api/local/mkdir",new(){["grantId"]=grant.Id,["path"]=System.IO.Path.GetDirectoryName(path.Text)??grant.Root,["leaf"]=System.IO.Path.GetFileName(path.Text)});});
  // Inserts -copy before the extension, so C:\d\a.txt becomes C:\d\a-copy.txt. A name without an
  // extension just gets -copy appended.
  b("复制文件",async()=>{await client.Post<Dictionary<string,object?>>("/api/local/copy",new(){["grantId"]=grant.Id,["originalPath"]=path.Text,["destinationPath"]=Path.ChangeExtension(path.Text,null)+"-copy"+Path.GetExtension(path.Text)});});
  b("删除",async()=>{if(MessageBox.Show("确定删除该本机文件或文件夹？此操作无恢复点。","本机访问",MessageBoxButton.OKCancel)==MessageBoxResult.OK)await client.Post<Dictionary<string,object?>>("/api/local/delete",new(){["grantId"]=grant.Id,["path"]=path.Text});});
  panel.Children.Add(T("文本内容",14,FontWeights.SemiBold,top:14,bottom:6));panel.Children.Add(text);Border sizeBorder;var perm=BuildLocalPermissionsPanel(grant.Mode,grant.Root,out sizeBorder);panel.Children.Add(perm);
  try{int epoch=viewEpoch;var r=await client.Get<Dictionary<string,object?>>("/api/local/list",new(){["grantId"]=grant.Id,["path"]=grant.Root});if(!ReferenceEquals(api,client)||current==null||Json.S(current,"id","")!=id||!SameLocal(id,client,grant)||epoch!=viewEpoch)throw new InvalidOperationException("本机授权已更新，已取消当前操作。");PopulateLocalPermissions(perm,sizeBorder,r);}catch{}
  w.Show();}
 /// <summary>
 /// Runs a script only when the client is in FullLocal mode, the selected conversation holds a Full
 /// grant and the user answers Yes (the default is No). The script is written to a GUID-named .ps1
 /// in the grant root, placed base64 JSON with a nonce and this process id in a per-run environment
 /// variable, and piped to the runner's stdin. On timeout nothing is posted. Otherwise the exit
 /// code and both streams go to the server.
 /// </summary>
 async Task ExecuteLocalCode(string script){
  if(current==null||api==null||api.AccessMode!=AccessMode.FullLocal)throw new InvalidOperationException("请先选择本机完全访问授权并保存");
  string id=Json.S(current,"id","");
  if(!localGrants.TryGetValue(id,out var access)||access.Mode!=LocalMode.Full)throw new InvalidOperationException("当前对话没有本机完全访问授权");
  if(System.Windows.MessageBox.Show("你将手动执行不可信的第三方脚本，该命令可以修改或删除所有本机文件并访问网络。确认后才会运行。远程本机执行需要后台程序支持；请勿使用未知来源的脚本。请仅在学习用途下使用，并对使用该应用产生的后果（例如系统损坏、丢失文件）承担责任。本人将免责。","在本机执行自定义脚本",System.Windows.MessageBoxButton.YesNo,System.Windows.MessageBoxImage.Exclamation,System.Windows.MessageBoxResult.No)!=System.Windows.MessageBoxResult.Yes)throw new InvalidOperationException("已取消执行");
  // CreateDirectory makes sure the grant root exists before the script file is written into it.
  Directory.CreateDirectory(access.Root);string path=Path.Combine(access.Root,".solrimex-local-code-"+Guid.NewGuid().ToString("N")+".ps1");File.WriteAllText(path,script,Encoding.UTF8);string worker=AppContext.BaseDirectory+"attestation-runner.exe",key="SOLRIMEX_LOCAL_EXEC_"+Guid.NewGuid().ToString("N");int parentProcess=Process.GetCurrentProcess().Id;
  // Without a target, SetEnvironmentVariable affects only this process; the value is copied into
  // the child's environment explicitly below.
  Environment.SetEnvironmentVariable(key,Convert.ToBase64String(Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new{script=script,nonce=Nonce.New(),parentProcess}))));
  ProcessStartInfo start;
  // Refuses to start when the written file is missing or has zero length, as happens with an empty
  // script.
  if(!File.Exists(path)||new FileInfo(path).Length==0)throw new InvalidOperationException("已禁止手动执行：无法证明脚本修改了已授权的本机根目录");
  // If building the start info throws, the variable is cleared and the script file removed before
  // rethrowing.
  try{start=new ProcessStartInfo{FileName=worker,Arguments=$"--consume-env-execute {key}",UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,WorkingDirectory=access.Root,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8};start.Environment[key]=Environment.GetEnvironmentVariable(key);}
  catch(Exception){Environment.SetEnvironmentVariable(key,null);try{File.Delete(path);}catch(IOException){}throw;}
  var process=Process.Start(start)??throw new InvalidOperationException("无法启动经认证的执行器");
  // Closing stdin marks the end of the script for the runner.
  process.StandardInput.Write(script);process.StandardInput.Close();
  Append("assistant","已在本机开始执行经过你确认且已获得 Windows 进程身份认证的脚本，运行期间请不要关闭当前登录会话。");
  // Both streams are read concurrently before waiting, so neither pipe fills up and blocks the
  // child. The wait of 600000 ms runs on a pool thread to keep the UI responsive. The script file
  // is deleted whether or not the run finished, and IO errors are ignored.
  var outputRead=process.StandardOutput.ReadToEndAsync();var errorRead=process.StandardError.ReadToEndAsync();bool done=await Task.Run(()=>process.WaitForExit(600000));try{File.Delete(path);}catch(IOException){}
  // Kill is best effort. The system notice differs depending on whether the file at
  // QueuedExecutor.Path(script) already exists.
  if(!done){try{process.Kill();}catch{}Append("assistant","本机脚本超过 10 分钟仍未完成，已经停止等待并终止再生程序与所有后代进程。请检查本机状态后再次提交修正后的脚本；请勿在不确定发生了什么时重复运行有副作用的脚本。");bool child=File.Exists(QueuedExecutor.Path(script));Append("system","通知：本机脚本超时；如果它已创建再生进程，该进程会等登录退出后再尝试立即执行工作，并且不会再次被 Bridge 提交。"+(child?"当前历史中已存在再生进程的执行队列文件。":"尚未检测到再生进程，正在观察。"));return;}
  string output=await outputRead,error=await errorRead;
  var result=new Dictionary<string,object?>{["approvedRuntime"]=true,["exitCode"]=process.ExitCode,["stdoutUtf8"]=output,["stderrUtf8"]=error};
  // The count comes from the script's first line through Json.S with key PromptCount and default
  // -1. A non-numeric value aborts before posting, while the default -1 parses and is sent.
  string countText=Json.S(script.Split('\n')[0],"PromptCount","-1");if(!int.TryParse(countText,out int submit))throw new InvalidOperationException("已拒绝結果：脚本没有经过认证的提交计数");
  await api.Post<Dictionary<string,object?>>("/api/chat/local-result",new(){["conversationId"]=Json.S(current,"id",""),["result"]=result,["submitCount"]=submit});
  Append("assistant","本机执行结果已提交给当前模型。");
 }
 /// <summary>
 /// Runs the ocr.image tool over the image files in localFiles, with extensions compared ignoring
 /// case, for the selected conversation; one is created first if none is selected. The result
 /// becomes an editable assistant bubble with buttons to insert the text, upload it or discard it.
 /// Cancellation and errors each end with a status message and progress off.
 /// </summary>
 async Task RecognizeImage(){if(!localFiles.Any(f=>new[]{".png",".jpg",".jpeg",".webp",".gif"}.Contains(Path.GetExtension(f).ToLowerInvariant()))){Status("请先添加图片。OCR 只处理图片文字。");return;}
  // A new OCR cancels whatever run owns operation; generation snapshots viewEpoch for the
  // staleness checks that follow.
  if(operation!=null)operation.Cancel();var mine=operation=new CancellationTokenSource();int generation=viewEpoch;if(Environment.OSVersion.Version.Major<10){Status("此电脑不支持 Windows 10/11 自带 OCR。请选择“分析图片”发送原图。");return;}
  // The new qa conversation is assigned to current first. If the view changed or the run was
  // cancelled meanwhile, the method stops before AddConversation.
  if(current==null){current=Json.D((await api!.Post<Dictionary<string,object?>>("/api/conversations",new(){["title"]="新对话",["chatType"]="qa"}))["conversation"]);if(generation!=viewEpoch||mine.IsCancellationRequested)return;AddConversation(current);}
  string id=Json.S(current!,"id","");var paths=localFiles.Where(f=>new[]{".png",".jpg",".jpeg",".webp",".gif"}.Contains(Path.GetExtension(f).ToLowerInvariant())).ToArray();
  string tool="";
  MessageParts? message=null;
  try{
   Status("手动 OCR 是可选项，OCR、校对和后续上传请逐步 +1 调用次数");SetProgress(true,false);
   Append("user","仅提取图片中的文字 · 本机 OCR");
   // The bubble's child is rebuilt as a stack of the message panel plus a toolbar, so buttons can
   // be inserted into that toolbar later.
   message=Message("assistant","");var bubble=(Border)message.Value.Panel.Parent!;bubble.Child=null;var details=Toolbar(new (string,Func<Task>)[]{("复制",async()=>Copy(message.Value.Text.Text)),("重新生成",async()=>{}),("新建对话",async()=>NewConversation()),("更多",async()=>MessageBox.Show("本条消息来自手动 OCR。识别可能不完整，可编辑后使用 +1 上传或发送。",DisplayName,MessageBoxButton.OK))});bubble.Child=new StackPanel{Children={message.Value.Panel,details}};ScrollDown();
   // The guard at the top means paths is non-empty here, so the grant is ReadWrite on the first
   // image's folder only.
   var grant=new LocalAccess(paths.Length==0?LocalMode.Off:LocalMode.ReadWrite,paths.Length==0?"":Path.GetFullPath(Path.GetDirectoryName(paths[0])!));
   // An existing grant for this conversation is left as it is; the temporary grant is stored only
   // when none exists.
   if(!localGrants.ContainsKey(id))localGrants[id]=grant;message.Value.Text.Text="使用 Windows 10/11 自带 OCR 引擎…";
   // If viewEpoch changed by the time the tool returns, the result is dropped silently. The
   // progress callback only keeps the indicator on.
   tool=await ToolRunner.Run(id,"ocr.image",new(){["paths"]=paths},api,mine.Token,p=>{SetProgress(true,false);});if(generation!=viewEpoch)return;
   // A missing text key and whitespace-only text both show the placeholder.
   string ocrText=Json.S(Json.From(tool),"text","(没有识别到文字)");if(string.IsNullOrWhiteSpace(ocrText))ocrText="(没有识别到文字)";
   // The reference check downgrades only the temporary grant made above, never a grant the user
   // saved while OCR ran.
   if(localGrants.TryGetValue(id,out var held)&&ReferenceEquals(held,grant))localGrants[id]=new LocalAccess(LocalMode.Programmatic,"");
   var editor=new TextBox{Text=ocrText,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MaxHeight=300,Margin=new Thickness(0,10,0,0)};
   message.Value.Text.Text="";message.Value.Panel.Children.Insert(0,editor);message.Value.Panel.Children.Insert(1,new TextBlock{Text="OCR 是可选操作，不会自动上传图片或占用 +1 次数。提取的文字可校对、追问，并在你需要时点击 + 打开上传对话框（之后才进行上传与转换并从 +1 扣次数）。若要让 AI 编辑图片，请重新添加图片后选择“分析图片”。",FontSize=12,Foreground=Brushes.SlateGray,TextWrapping=TextWrapping.Wrap});
   // Fills an empty input box, or appends the OCR text on a new line after the trimmed existing
   // input.
   details.Children.Insert(0,Btn("使用此文本",Blue,Brushes.White,async()=>{input.Text=string.IsNullOrWhiteSpace(input.Text)?editor.Text:input.Text.TrimEnd()+"\n"+editor.Text;Status("OCR 文本已填入输入框。需要使用 +1 上传时请再点 + 确认。");}));
   // Runs only if the view is unchanged and UploadPrompt reports success. When no conversation
   // existed at click time and the upload created one, the temporary grant's mode and root are
   // copied to the new id, the image paths are restored and that conversation is selected.
   details.Children.Insert(1,Btn("+1 上传…",Blue,Brushes.White,async()=>{if(generation!=viewEpoch)return;var hadTarget=current!=null;bool done=await UploadPrompt(editor.Text,true);if(!done)return;var target=current;if(hadTarget||target==null)return;string newId=Json.S(target,"id","");localGrants[newId]=new LocalAccess(grant.Mode,grant.Root);localFiles.Clear();localFiles.AddRange(paths);UpdateFiles();if(api==null)throw new InvalidOperationException("登录已失效，请重新登录");await SelectConversation(newId,api);}));
   details.Children.Insert(2,Btn("丢弃",Brushes.LightGray,Brushes.Black,async()=>MessageBox.Show("已丢弃，未扣除 +1 次数。",DisplayName)));
   // localFiles is cleared, so the images are not attached to the next message.
   localFiles.Clear();UpdateFiles();Status("OCR 内容已插入。需要追问或修改时可直接编辑后发送；需要 AI 编辑图片时请添加原图并选择“脚本或命令”。");
  }catch(OperationCanceledException){Status("已停止。未确认上传的 OCR 文字不会进入上下文、服务器或 +1 次数。");}
  catch(Exception error){Status("本地 OCR 不可用: "+error.Message);Append("system","本地 OCR 没有完成，已停止。未确认上传的识别文字不会进入上下文、服务器或 +1 次数。");}
  finally{SetProgress(false,false);if(ReferenceEquals(operation,mine))operation=null;}
 }
 /// <summary>
 /// Dictates into the input box with the zh-CN recogniser for a fixed 45 seconds, or until
 /// operation is cancelled. It does nothing while another operation is active. It inserts a marker
 /// line, and each recognised phrase removes the marker and appends itself on a new line. The
 /// engine is disposed when the using block ends.
 /// </summary>
 async Task SpeechInput(){if(operation!=null)return;if(Environment.OSVersion.Version.Major<10){Status("语音输入需要 Windows 10 或更新版本。");return;}var generation=viewEpoch;SpeechRecognitionEngine? speech=null;try{speech=new SpeechRecognitionEngine(System.Globalization.CultureInfo.GetCultureInfo("zh-CN"));}catch(Exception error){Status("无法启动 Windows 语音识别："+error.Message);return;}using(speech){
  // Stops if the recogniser's culture is neither zh-CN nor any other culture whose two-letter code
  // is zh.
  speech.LoadGrammar(new DictationGrammar());speech.SetInputToDefaultAudioDevice();if(speech.RecognizerInfo.Culture.Name!="zh-CN"&&speech.RecognizerInfo.Culture.TwoLetterISOLanguageName!="zh"){Status("未找到中文语音识别语言包。请在 Windows 语言设置中添加并安装中文语言包、启用语音识别。");return;}
  speech.SpeechRecognitionRejected+=(_,__)=>Status("没有识别到清晰语音，请靠近麦克风后再试，或直接输入文字。");
  input.Text=(string.IsNullOrWhiteSpace(input.Text)?"":input.Text.TrimEnd()+"\n")+"正在听写，可直接继续输入。再次点击 🎙 停止并保留文字。";
  Status("正在使用 Windows 离线语音识别转写为文字…");
  var marker="正在听写，可直接继续输入。再次点击 🎙 停止并保留文字。";
  // Recognition events are raised off the UI thread, so the update is queued through the
  // Dispatcher. Phrases arriving after viewEpoch changed are dropped.
  speech.SpeechRecognized+=(_,e)=>Dispatcher.BeginInvoke((Action)delegate{if(generation==viewEpoch&&!string.IsNullOrWhiteSpace(e.Result.Text))input.Text=input.Text.Replace(marker,"").TrimEnd()+"\n"+e.Result.Text;});
  var mine=operation=new CancellationTokenSource();
  // Cancelling operation ends the 45-second delay early. On the normal path recognition is stopped
  // and the marker stripped. On cancellation the marker is removed and the exception rethrown.
  try{speech.RecognizeAsync(RecognizeMode.Multiple);await Task.Delay(TimeSpan.FromSeconds(45),mine.Token);speech.RecognizeAsyncStop();input.Text=input.Text.Replace(marker,"").Trim('\n');if(generation==viewEpoch)Status("语音已转换为文字；你可以点击 🎙 再次声明以继续。");}
  catch(OperationCanceledException){if(generation==viewEpoch&&input.Text.Contains(marker))input.Text=input.Text.Replace(marker,"").TrimEnd('\n');throw;}
  finally{if(ReferenceEquals(operation,mine))operation=null;}}}
 /// <summary>
 /// Adds both the workspace shell and the login layer to root and starts on the login view;
 /// headless leaves Content unset, so the tree is built but not shown. On close it clears the
 /// clipboard state, closes the journal, stops quota polling, revokes local grants, cancels
 /// streaming and any OCR or dictation, and disposes the client.
 /// </summary>
 public MainWindow(bool headless=false){
  Title="Solrimex · 桌面版 0.4.4";Width=1180;Height=800;MinWidth=800;MinHeight=580;Background=Brushes.White;FontFamily=new FontFamily("Microsoft YaHei UI");FontSize=14;
  Theme.Apply(Application.Current.Resources);UseLayoutRounding=true;
  if(!headless)Content=root;
  root.Children.Add(shell);root.Children.Add(login);
  BuildWorkspace();BuildLogin();ShowLogin();
  // The task poll runs every 1.8 s, quota refresh every 3 minutes and the search debounce after
  // 300 ms; none of these timers is started in this constructor.
  taskTimer.Interval=TimeSpan.FromMilliseconds(1800);
  taskTimer.Tick+=PollTimer_Tick;quotaTimer.Interval=TimeSpan.FromMinutes(3);quotaTimer.Tick+=RefreshQuota_Click;searchDelay.Interval=TimeSpan.FromMilliseconds(300);
  Closed+=(_,__)=>{CleanClipboard(true);CloseJournal();quotaTimer.Stop();RevokeLocal();CancelStream();operation?.Cancel();api?.Dispose();};
 }
 /// <summary>
 /// Builds the centred login card. Both the sign-in button and Enter in the password box call
 /// Login, and loginError sits under the button to show failures.
 /// </summary>
 void BuildLogin(){
  login.Background=new SolidColorBrush(Color.FromRgb(239,243,249));
  var card=new Border{Width=430,Padding=new Thickness(34),CornerRadius=new CornerRadius(22),BorderBrush=new SolidColorBrush(Color.FromRgb(220,228,239)),BorderThickness=new Thickness(1),Background=Brushes.White,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
  Theme.Card(card);
  var panel=new StackPanel();card.Child=panel;
  panel.Children.Add(new Image{Source=(ImageSource)Application.Current.Resources["SolrimexIcon"],Width=48,Height=48,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,0,0,20)});
  panel.Children.Add(T(DisplayName,29,FontWeights.SemiBold));
  panel.Children.Add(T("登录工作空间",15,color:Brushes.SlateGray,top:8,bottom:24));
  panel.Children.Add(LabelText("服务器（仅 HTTPS）"));
  // The box is editable, so a typed server is used as entered; the two items are only preset
  // choices, with the first selected.
  server.Items.Add("https://gateway.example");server.Items.Add("https://203.0.113.68");server.SelectedIndex=0;server.IsEditable=true;
  panel.Children.Add(server);
  panel.Children.Add(LabelText("账号"));panel.Children.Add(username);
  panel.Children.Add(LabelText("密码"));panel.Children.Add(password);
  var signIn=Btn("登录",Blue,Brushes.White);signIn.Margin=new Thickness(0,20,0,8);panel.Children.Add(signIn);
  signIn.Click+=async delegate{await Login();};password.KeyDown+=async(_,e)=>{if(e.Key==System.Windows.Input.Key.Return)await Login();};
  loginError.Foreground=Brushes.Firebrick;loginError.TextWrapping=TextWrapping.Wrap;panel.Children.Add(loginError);
  panel.Children.Add(T("安全连接 · 密码不在本机保存",12,color:Brushes.SlateGray,top:16));
  login.Children.Add(card);
 }
}
