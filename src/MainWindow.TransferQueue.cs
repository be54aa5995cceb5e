/*
 * Keeps a per-account local transfer queue in transferJournal. The queue window resumes, pauses,
 * refreshes or clears its entries, and QueueDownloads adds a batch and starts it. RunTransferQueue
 * does the transfers, using the queueRunning flag to refuse a second concurrent run. Each entry
 * goes from running to completed, paused or failed, and the journal is saved as it changes. The
 * remaining handlers pass conversation, search and keyboard events to async methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
namespace ObmeTia {
public sealed partial class MainWindow : Window {
async Task ShowTransferQueue(){
if(transferJournal==null){Status("请先登录并加载本机传输队列。");return;}
TransferJournal journal=transferJournal;
Window window=PanelWindow("传输队列",out StackPanel panel);window.Width=820;
TextBlock hint=T("队列保存在这台电脑，按账号隔离并加密。重新登录后由你点击继续，不会自动传输文件。",13,FontWeights.Normal,Brushes.SlateGray,0,0,0,0);panel.Children.Add(hint);
WrapPanel buttons=new WrapPanel();panel.Children.Add(buttons);
StackPanel list=new StackPanel();panel.Children.Add(list);
Action render=()=>RenderTransferEntries(journal,list);
// The journal is checked again because logging out or in again can replace transferJournal while
// this window is open. A null selection resumes every unfinished entry.
buttons.Children.Add(ActionButton("继续未完成任务",async()=>{if(journal!=transferJournal)return;await RunTransferQueue(hint,null);render();}));
buttons.Children.Add(ActionButton("暂停",StopQueue));
buttons.Children.Add(ActionButton("刷新列表",()=>RefreshTransferQueue(render)));
buttons.Children.Add(ActionButton("清理已完成记录",()=>ClearCompletedTransfers(journal,render)));
render();window.ShowDialog();
await Task.FromResult(0);
}

async Task QueueDownloads(IEnumerable<Dictionary<string,object>> files,string folder){
if(transferJournal==null)throw new InvalidOperationException("本机队列未初始化，请重新登录。");
var all=files.ToArray();
// The capacity check runs before any Add, so a batch that is too large leaves the journal
// untouched. For example, 990 entries plus 20 new files exceeds 1000, and nothing is added.
if(all.Length+transferJournal.Entries.Count>1000)throw new IOException("本批文件超过队列剩余容量，请先清理已完成记录。本批尚未加入队列。");
var entries=new List<Dictionary<string,object>>();var used=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
foreach(var file in all){
// Target paths only need to be unique within this batch, compared without regard to case. Two
// files named a.txt become a.txt and "a (1).txt".
string name=SafeName(Json.S(file,"name",""));string path=Path.Combine(folder,name);int n=1;
while(!used.Add(path))path=Path.Combine(folder,Path.GetFileNameWithoutExtension(name)+" ("+(n++)+")"+Path.GetExtension(name));
entries.Add(transferJournal.Add("download",Path.GetFileName(path),path,Json.S(file,"downloadUrl",""),Json.S(file,"sha256",""),null));
}
UpdateQueueSummary();
// If another run is active, the new entries stay in the journal unstarted until the user resumes
// them.
if(queueRunning){Status("所选文件已加入下载队列，可在当前传输结束后继续。");return;}
Window window=PanelWindow("批量下载",out StackPanel panel);window.Height=280;
TextBlock label=T("准备下载…",14,FontWeights.Normal,null,0,0,0,0);panel.Children.Add(label);
panel.Children.Add(ActionButton("暂停",StopQueue));
window.Show();
await RunTransferQueue(label,entries);
}

async Task RunTransferQueue(TextBlock label,IEnumerable<Dictionary<string,object>> selection){
if(queueRunning||transferJournal==null||api==null)return;
// The captured client and journal are compared with the current ones before each entry, so a run
// stops after a logout or account switch.
ApiClient client=api;TransferJournal journal=transferJournal;queueRunning=true;
var cancel=new CancellationTokenSource();queueCancellation=cancel;string error=null;
try{
try{
var pending=(selection??journal.Entries).Where(x=>Json.S(x,"status","")!="completed").ToArray();
foreach(var item in pending){
cancel.Token.ThrowIfCancellationRequested();
if(client!=api||journal!=transferJournal)break;
// The entry is saved as running before the transfer starts, so the stored state reflects work in
// progress.
item["status"]="running";item["detail"]="";journal.Save();
try{
var progress=new Progress<int>(p=>{if(label!=null)label.Text=Json.S(item,"name","")+" · "+p+"%";});
if(Json.S(item,"kind","")=="upload"){
// Resuming an upload whose source file has changed would join parts of different versions, so it
// fails instead.
if(!TransferJournal.SourceUnchanged(item))throw new IOException("本机源文件已修改或移动，请重新选择上传，避免拼接不同版本");
await client.UploadFileAsync(Json.S(item,"local",""),progress,cancel.Token,true,Json.S(item,"relative",""));
}else{
// Declining the overwrite marks the entry paused. The token is not cancelled, so the loop
// continues with the next entry.
if(File.Exists(Json.S(item,"local",""))&&MessageBox.Show(this,"覆盖现有文件："+Json.S(item,"local","")+"？","恢复下载",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)throw new OperationCanceledException();
await client.DownloadAsync(Json.S(item,"remote",""),Json.S(item,"local",""),progress,cancel.Token,Json.S(item,"sha256",""),Json.S(item,"id",""));
}
item["status"]="completed";item["detail"]="校验完成";
}catch(OperationCanceledException){item["status"]="paused";item["detail"]="可稍后继续";journal.Save();if(cancel.IsCancellationRequested)break;}
catch(Exception e){item["status"]="failed";item["detail"]=ApiClient.DescribeError(e);}
journal.Save();
if(journal==transferJournal)UpdateQueueSummary();
}
}catch(OperationCanceledException){}
catch(Exception e){error="队列异常："+ApiClient.DescribeError(e);if(label==null)Status(error);}
}finally{
// The shared cancellation field is cleared only if it still points to this run's source.
queueRunning=false;if(queueCancellation==cancel)queueCancellation=null;cancel.Dispose();
if(journal==transferJournal)UpdateQueueSummary();
if(label!=null)label.Text=error??"本轮传输结束；失败或暂停的记录可继续处理。";
}
}

async Task NewConversation(){string name=Prompt("新对话","对话名称","新对话");if(name==null)return;await CreateConversation(name);}

/// <summary>
/// Stopping the timer makes the delayed search run once per trigger.
/// </summary>
async void SearchDelayTick(object sender,EventArgs e){searchDelay.Stop();await LoadConversations();}

/// <summary>
/// The login screen is shown even when the logout request fails.
/// </summary>
async Task Logout(){CancelStream();try{await api.PostAsync("/api/logout",new Dictionary<string,object>());}finally{ShowLogin();}}

async void ConversationSelected(object sender,SelectionChangedEventArgs e){if(conversations.SelectedIndex<0)return;await OpenConversation(conversations.SelectedIndex);}

async void InputKeyDown(object sender,KeyEventArgs e){
// Shift+Enter is not handled here, so it keeps its normal effect in the input box; plain Enter
// sends.
if(e.Key!=Key.Return||(Keyboard.Modifiers&ModifierKeys.Shift)!=0)return;
e.Handled=true;await SendMessage();
}
}
}
