/*
 * Runs an offline Windows OCR self-check and supplies PDF page loading, rendering and annotation
 * helpers for the app. OcrChecks opens a fixture PDF with PdfPages, renders page 0 to a PNG and
 * writes it to disk. It then checks that reading the image back matches the PNG, that a
 * pre-cancelled read is rejected, that OCR finds "PDF" in the text, and that a pre-cancelled OCR
 * call is rejected. PdfPages drives every WinRT PDF call through the Wait helpers so that one
 * CancellationToken can cancel them. Program.Main installs a resolver for embedded assemblies,
 * then either dispatches a command-line check or starts the WPF window.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObmeTia {
internal static class OcrChecks {
 // 可重复运行的 Windows 自带离线文字识别抽样；不依赖任何网络或模型。
 public static int Run(string path) {
  // Any exception, including the assertion exceptions thrown below, writes its text to path and
  // gives exit code 1; only a full pass writes the report and returns 0.
  try{
   var langs=LocalOcr.Languages(); if(langs.Length==0) throw new InvalidOperationException("No Windows OCR language installed");
   // This single 30-second budget covers both opening the fixture and rendering its page.
   using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(30));
   byte[] png;
   using(var pdf=PdfPages.Open(DocumentChecks.Fixture(), timeout.Token).GetAwaiter().GetResult()){
    // A width of 1600 lies inside the 300–2000 clamp, so it stays 1600 unless the page is more
    // than ten times taller than wide.
    var bitmap=pdf.Render(0,1600,timeout.Token).GetAwaiter().GetResult();
    var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
    using var mem=new MemoryStream();encoder.Save(mem);png=mem.ToArray();
   }
   File.WriteAllBytes(path+".png", png);
   // The bytes read back on a thread-pool thread must match the encoded PNG exactly.
   if(!png.SequenceEqual(Task.Run(()=>LocalOcr.ReadImage(path+".png",CancellationToken.None)).GetAwaiter().GetResult())) throw new Exception("Async image read mismatch");
   // The token is cancelled before the call, so the read must throw OperationCanceledException.
   // The mismatch exception is not of that type, so it escapes to the outer catch.
   using(var stop=new CancellationTokenSource()){stop.Cancel();try{LocalOcr.ReadImage(path+".png",stop.Token).GetAwaiter().GetResult();throw new Exception("Image read cancellation ignored");}catch(OperationCanceledException){}}
   // A language tag starting with "en" in any case is preferred; otherwise the first installed
   // language is used.
   string lang=langs.FirstOrDefault(x=>x.StartsWith("en",StringComparison.OrdinalIgnoreCase)) ?? langs[0];
   string text;
   using(var ocrTimeout=new CancellationTokenSource(TimeSpan.FromSeconds(30))) text=LocalOcr.Recognize(png,lang,ocrTimeout.Token).GetAwaiter().GetResult();
   // Spaces are removed and the text is upper-cased, so "P D F" and "pdf" both pass.
   if(!text.Replace(" ","").ToUpperInvariant().Contains("PDF")) throw new InvalidOperationException("OCR fixture failed: "+text);
   using(var cancel=new CancellationTokenSource()){cancel.Cancel();try{LocalOcr.Recognize(png, lang, cancel.Token).GetAwaiter().GetResult();throw new Exception("Cancellation ignored");}catch(OperationCanceledException){}}
   File.WriteAllText(path, "PASS: offline Windows OCR fixture and cancellation. Languages: "+string.Join(", ", langs)+". Result: "+text);
   return 0;
  }catch(Exception ex){File.WriteAllText(path, ex.ToString());return 1;}
 }
}

internal sealed class PdfPages : IDisposable {
 Windows.Storage.Streams.InMemoryRandomAccessStream source; Windows.Data.Pdf.PdfDocument document;
 public uint Count => document.PageCount;
 /// <summary>
 /// The bytes are copied into an in-memory stream. If writing or loading fails, the half-built
 /// instance is disposed before the exception is rethrown.
 /// </summary>
 public static async Task<PdfPages> Open(byte[] bytes, CancellationToken token){ var pages=new PdfPages(); pages.source=new Windows.Storage.Streams.InMemoryRandomAccessStream();
  // The writer is detached so that disposing it leaves the source stream open. The stream is then
  // rewound to the start so the PDF loader reads from offset 0.
  try{using(var writer=new Windows.Storage.Streams.DataWriter(pages.source)){ writer.WriteBytes(bytes); await Wait(writer.StoreAsync(),token); writer.DetachStream();} pages.source.Seek(0);
   pages.document=await Wait(Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(pages.source),token); return pages;}catch{pages.Dispose();throw;} }
 public async Task<System.Windows.Media.Imaging.BitmapSource> Render(uint index,uint width,CancellationToken token){
  if(index>=Count)throw new ArgumentOutOfRangeException(nameof(index));using var page=document.GetPage(index);
  // 与查看器共用的上限：既限制 DPI，也限制长图避免 O(高度) 内存。
  width=Math.Max(300,Math.Min(2000,width));
  // The page width is floored at 1 so that a zero-width page cannot divide by zero.
  double aspect=page.Size.Height/Math.Max(1,page.Size.Width);
  // For very tall pages, width = 2000/aspect, floored at 100. An aspect of 12.5 gives 160, an
  // aspect of 20 gives 100, and an aspect of 40 gives 50, which is raised to 100.
  if(aspect>10)width=(uint)Math.Max(100,2000/aspect);
  using var stream=new Windows.Storage.Streams.InMemoryRandomAccessStream();
  var options=new Windows.Data.Pdf.PdfPageRenderOptions{DestinationWidth=width};
  await Wait(page.RenderToStreamAsync(stream,options),token); stream.Seek(0);
  // Rendered output larger than 32 MiB is refused before it is read into memory.
  if(stream.Size>33554432)throw new System.IO.IOException("预览页面过大");
  using var reader=new Windows.Storage.Streams.DataReader(stream); await Wait(reader.LoadAsync((uint)stream.Size),token);
  byte[] png=new byte[checked((int)stream.Size)]; reader.ReadBytes(png);reader.DetachStream();using var mem=new MemoryStream(png);
  // OnLoad makes the image decode fully during EndInit, so the MemoryStream can be disposed
  // afterwards. Freeze lets the bitmap be used from other threads.
  var image=new System.Windows.Media.Imaging.BitmapImage(); image.BeginInit();image.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
  image.StreamSource=mem;image.EndInit();image.Freeze();return image; }
 public static async Task<PdfPages> Open(string url,System.Net.Http.HttpMessageHandler handler,System.Windows.Window owner,Func<bool> valid){
  // 随预览窗口关闭而取消下载；同一会话的连接由调用方的处理器提供。
  using var cancel=new CancellationTokenSource();EventHandler closed=(s,e)=>cancel.Cancel();owner.Closed+=closed;
  // Passing false leaves the caller's handler undisposed, so its connection can be reused.
  try{using var invoker=new System.Net.Http.HttpMessageInvoker(handler,false);
   using var response=await invoker.SendAsync(new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get,new Uri(url,UriKind.RelativeOrAbsolute)),cancel.Token);
   if(!response.IsSuccessStatusCode)throw new ApiException((int)response.StatusCode,"PDF 下载失败（HTTP "+(int)response.StatusCode+"）。");
   // If the caller's valid() returns false after the body arrives, the result is dropped as
   // cancelled.
   var bytes=await response.Content.ReadAsByteArrayAsync();if(!valid())throw new OperationCanceledException();
   // The finally block detaches the handler so the window no longer refers to the disposed token
   // source.
   return await Open(bytes,cancel.Token);}finally{owner.Closed-=closed;} }
 public void Dispose(){document=null;source?.Dispose();source=null;}
 /// <summary>
 /// Polls every 20 ms while the operation is Started. A cancelled token cancels the operation, and
 /// the method then throws OperationCanceledException instead of calling GetResults. The operation
 /// is closed on every path.
 /// </summary>
 static async Task<T> Wait<T>(Windows.Foundation.IAsyncOperation<T> operation,CancellationToken token){
  // 取消时中止 WinRT 操作，结束后 Close()，避免暂停预览后继续累积后台操作。
  using var registration=token.Register(()=>operation.Cancel());
  try{while(operation.Status==Windows.Foundation.AsyncStatus.Started)await Task.Delay(20);
   token.ThrowIfCancellationRequested();return operation.GetResults();}finally{operation.Close();}
 }
 static async Task Wait(Windows.Foundation.IAsyncAction operation,CancellationToken token){
  using var registration=token.Register(()=>operation.Cancel());
  try{while(operation.Status==Windows.Foundation.AsyncStatus.Started)await Task.Delay(20);
   token.ThrowIfCancellationRequested();operation.GetResults();}finally{operation.Close();}
 }
}

internal static class PreviewAnnotation {
 /// <summary>
 /// The page is zero-based and shown one-based, so name "C:\x\a.pdf" with page 2 and paged true
 /// gives "《a.pdf》，预览第 3 页。". The selection is added only when non-empty, and the note is trimmed.
 /// </summary>
 public static string Describe(string name,uint page,bool paged,string selection,string note){
  if(string.IsNullOrWhiteSpace(note))throw new ArgumentException("请填写修改要求。");
  string text="请根据以下批注修改文件《"+Path.GetFileName(name)+"》";
  text+= paged ? "，预览第 "+(page+1)+" 页。" : "。";
  if(!string.IsNullOrEmpty(selection))text+="\n选中文字：\n"+selection;
  return text+"\n修改要求：\n"+note.Trim()+"\n请保留其他未涉及的内容。";
 }
 public static uint PageIndex(string value,uint count){
  // With count 5, "3" returns 2, while "0", "6" or non-numeric input throws. A count of 0 rejects
  // every value.
  uint page;if(!uint.TryParse(value,out page)||page<1||page>count)throw new ArgumentException("请输入 1 至 "+count+" 的页码。");
  return page-1;
 }
}

public static class Program {
 [STAThread] public static int Main(string[] args) {
  System.AppContext.SetSwitch("Switch.System.Windows.DoNotScaleForDpiChanges", false);
  // Only these four assembly names are served from resources named name+".dll". Every other name
  // returns null and falls through to normal resolution.
  AppDomain.CurrentDomain.AssemblyResolve += (sender,e)=>{
   string name=new System.Reflection.AssemblyName(e.Name).Name;
   if(name!="WpfMath" && name!="XamlMath.Shared" && name!="Microsoft.Web.WebView2.Core" && name!="Microsoft.Web.WebView2.Wpf")return null;
   using var stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name+".dll");
   if(stream==null)return null;using var mem=new MemoryStream();stream.CopyTo(mem);return System.Reflection.Assembly.Load(mem.ToArray());
  };
  // Each switch needs an exact argument count, except --self-test, which accepts extra arguments.
  // Each check returns its own exit code without running the WPF app.
  if(args.Length == 2 && args[0] == "--clipboard-checks") return MainWindow.ClipboardChecks(args[1]);
  if(args.Length > 0 && args[0] == "--self-test") return SelfTests.Run();
  if(args.Length == 2 && args[0] == "--local-checks") return LocalChecks.Run(args[1]);
  if(args.Length == 2 && args[0] == "--document-checks") return DocumentChecks.Run(args[1]);
  if(args.Length == 2 && args[0] == "--ocr-checks") return OcrChecks.Run(args[1]);
  if(args.Length == 2 && args[0] == "--speech-checks") return SpeechChecks.Run(args[1]);
  if(args.Length == 2 && args[0] == "--html-checks") return HtmlChecks.Run(args[1]);
  if(args.Length == 1 && args[0] == "--integration-check") return IntegrationChecks.Run();
  if(args.Length == 2 && args[0] == "--consume-env-execute") return LocalExecution.Consume(args[1]);
  // Render-check failures are written next to the target path with the suffix ".error.txt".
  if(args.Length == 2 && args[0] == "--render-check") { try { return MainWindow.RenderCheck(args[1]); } catch(Exception ex) { System.IO.File.WriteAllText(args[1]+".error.txt", ex.ToString()); return 1; } }
  var app=new App();app.ShutdownMode=System.Windows.ShutdownMode.OnMainWindowClose;app.Run(new MainWindow(false));return 0; }
}
}
