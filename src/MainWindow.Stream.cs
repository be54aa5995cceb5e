/*
 * Keeps a live event stream open for the active task and renders each update, reconnecting after
 * each pause; if the stream fails, it falls back to the polling timer.
 */
using System;
using System.Net.Http;
using System.Runtime;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ObmeTia {
public sealed partial class MainWindow : Window {
 async void StreamTask(){
// Returning here keeps repeated calls from opening a second connection for the same task.
if(string.IsNullOrEmpty(activeTask)||streamingId==activeTask)return;
CancelStream();
var cancellation=new CancellationTokenSource();eventStream=cancellation;var token=cancellation.Token;
string taskId=activeTask;streamingId=taskId;
// Callbacks compare against these captured values and drop updates once the view or client has
// changed.
var client=api;var epoch=viewEpoch;
taskTimer.Stop();
try{
try{
while(!token.IsCancellationRequested&&activeTask==taskId&&epoch==viewEpoch){
await client.StreamTaskAsync(taskId,async t=>{if(epoch!=viewEpoch||client!=api||token.IsCancellationRequested)return;RenderTask(t);if(Json.B(t,"done")){activeTask=null;SetBusy(false);await ReloadMessages();}},token);
if(activeTask==taskId)await Task.Delay(1000,token);
}
}
catch(OperationCanceledException){}
catch(Exception ex){if(epoch==viewEpoch&&client==api&&!token.IsCancellationRequested){Status("实时连接中断，正在通过备用方式恢复："+ApiClient.DescribeError(ex));taskTimer.Start();}}
}
finally{if(streamingId==taskId)streamingId=null;}
}
}
}
