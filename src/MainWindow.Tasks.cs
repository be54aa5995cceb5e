/*
 * Sends chat messages to a server API and tracks the server-side task each message starts, until
 * that task finishes. Sending uploads local files and attaches transfers, posts the message, and
 * stores the returned task's request id in activeTask. Polling, recovery and stopping all act on
 * that id, and reloading redraws the message list. Every method captures viewEpoch and the api
 * client before awaiting and drops its result if either changed meanwhile. This keeps replies
 * meant for a view the user has left out of the current one. While activeTask is set, no new
 * message can be sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace ObmeTia
{
  public sealed partial class MainWindow:Window
  {
    /// <summary>
    /// Input text, file lists and client are snapshotted before the first await, so later edits
    /// don't change what is sent. The sending flag and the disabled conversation list hold off a
    /// second send or a selection change until the finally block.
    /// </summary>
    private async System.Threading.Tasks.Task SendMessage()
    {
      if(current==null){Status("请先在左侧新建或选择对话。");return;}
      if(sending || !string.IsNullOrEmpty(activeTask) || string.IsNullOrWhiteSpace(input.Text) && localFiles.Count==0 && attachedTransfers.Count==0)return;
      string text=input.Text.Trim();
      var client=api;
      string cid=Json.S(current,"id","");
      int epoch=viewEpoch;
      string[] paths=localFiles.ToArray();
      var transfers=attachedTransfers.ToArray();
      sending=true;
      conversations.IsEnabled=false;
      input.Clear();
      SetBusy(true);
      operation=new CancellationTokenSource();
      var cancel=operation;
      try
      {
        try
        {
          var attachments=new List<object>();
          int done=0;
          int total=localFiles.Count+attachedTransfers.Count;
          foreach(string path in paths)
          {
            Status("上传 "+Path.GetFileName(path));
            // Each item weighs equally in overall progress: with 2 items, the second at 50% gives
            // (1*100+50)/2 = 75. Transfers count toward total but report no progress.
            var uploaded=await client.UploadFileAsync(path,new Progress<int>(p=>{if(epoch==viewEpoch)progress.Value=total==0?p:(done*100+p)/total;}),cancel.Token,false,null);
            attachments.Add(uploaded);
            done++;
          }
          foreach(var transfer in transfers)
          {
            // The attach request gets no token, so cancellation is checked between transfers
            // instead.
            cancel.Token.ThrowIfCancellationRequested();
            var attached=await client.PostAsync("/api/transfers/"+Json.S(transfer,"id","")+"/attach",new Dictionary<string,object>());
            attachments.Add(attached);
            done++;
          }
          cancel.Token.ThrowIfCancellationRequested();
          // Nothing is posted if the view or client changed during uploads.
          if(epoch!=viewEpoch || !ReferenceEquals(client,api))return;
          var response=await client.PostAsync("/api/conversations/"+cid+"/messages",new Dictionary<string,object>{{"content",text},{"attachments",attachments.ToArray()},{"requestId","desktop_"+Guid.NewGuid().ToString("N")}});
          if(epoch!=viewEpoch || !ReferenceEquals(client,api))return;
          // Lists are cleared only after a successful post, so a failed or cancelled send keeps
          // its files and the catch blocks restore the typed text.
          localFiles.Clear();
          attachedTransfers.Clear();
          UpdateFiles();
          var task=Json.D(response["task"]);
          activeTask=Json.S(task,"request_id","");
          RenderTask(task);
          await ReloadMessages();
          StreamTask();
        }
        catch(OperationCanceledException){if(epoch==viewEpoch){input.Text=text;Status("操作已取消。");SetBusy(false);}}
        catch(Exception ex){if(epoch==viewEpoch){input.Text=text;Status(ex.Message);SetBusy(false);}}
      }
      finally{sending=false;conversations.IsEnabled=true;if(ReferenceEquals(operation,cancel))operation=null;}
    }
    /// <summary>
    /// Runs on taskTimer ticks; the polling flag skips a tick while the previous request is still
    /// pending. A failure only reports status, so the next tick retries.
    /// </summary>
    private async System.Threading.Tasks.Task PollTask()
    {
      if(polling)return;
      if(string.IsNullOrEmpty(activeTask)){taskTimer.Stop();return;}
      int epoch=viewEpoch;
      string requestId=activeTask;
      var client=api;
      polling=true;
      try
      {
        var response=await client.GetAsync("/api/tasks/"+requestId);
        // Also discards the reply if a different task became active meanwhile.
        if(epoch!=viewEpoch || !ReferenceEquals(client,api) || activeTask!=requestId)return;
        var task=Json.D(response["task"]);
        RenderTask(task);
        // Clearing activeTask re-enables sending, and the reload shows the finished reply.
        if(Json.B(task,"done")){taskTimer.Stop();activeTask=null;SetBusy(false);await ReloadMessages();}
      }
      catch(Exception ex){if(epoch==viewEpoch)Status("进度同步失败，将重试："+ex.Message);}
      finally{polling=false;}
    }
    private async System.Threading.Tasks.Task StopTask()
    {
      // With no server task yet, the send is still uploading or posting, so stopping cancels the
      // local token instead.
      if(string.IsNullOrEmpty(activeTask)){if(sending && operation!=null)operation.Cancel();return;}
      int epoch=viewEpoch;
      try
      {
        // Disabled during the request so repeated clicks don't post several stops.
        stop.IsEnabled=false;
        await api.PostAsync("/api/tasks/"+activeTask+"/stop",new Dictionary<string,object>());
        if(epoch==viewEpoch)Status("已发送停止请求。");
      }
      catch(Exception ex){if(epoch==viewEpoch)Status(ex.Message);}
      finally{stop.IsEnabled=true;}
    }
    private async System.Threading.Tasks.Task RecoverLatestTask()
    {
      if(current==null)return;
      int epoch=viewEpoch;
      var client=api;
      try
      {
        var tasks=Json.A(await client.GetAsync("/api/tasks?conversation="+Uri.EscapeDataString(Json.S(current,"id",""))),"tasks");
        if(epoch!=viewEpoch || !ReferenceEquals(client,api)) return;
        // Only the first unfinished task in the returned list is resumed.
        foreach(var raw in tasks){var task=Json.D(raw); if(!Json.B(task,"done")){ activeTask=Json.S(task,"request_id",""); RenderTask(task); SetBusy(true); StreamTask(); break; }}
      }
      catch(Exception ex){if(epoch==viewEpoch)Status("恢复任务失败："+ApiClient.DescribeError(ex));}
    }
    private async System.Threading.Tasks.Task RecoverRunningTask()
    {
      int epoch=viewEpoch;
      var client=api;
      try
      {
        var tasks=Json.A(await client.GetAsync("/api/tasks"),"tasks");
        if(!ReferenceEquals(client,api) || epoch!=viewEpoch)return;
        // Selects the conversation of the first unfinished task. If that conversation isn't
        // loaded, nothing is selected; errors are ignored.
        foreach(var raw in tasks){var t=Json.D(raw);if(!Json.B(t,"done")){string cid=Json.S(t,"conversation_id","");int i=conversationData.FindIndex(c=>Json.S(c,"id","")==cid);if(i>=0)conversations.SelectedIndex=i;break;}}
      }catch{}
    }
    private async System.Threading.Tasks.Task ReloadMessages()
    {
      if(current==null)return;
      int epoch=viewEpoch;
      var client=api;
      // Follows the bottom when within 60 px of it: ScrollableHeight 1000, offset 950 gives 50 <
      // 60, so the view scrolls to the end. Otherwise the old offset is restored.
      bool follow=messageScroll.ScrollableHeight-messageScroll.VerticalOffset<60;
      double offset=messageScroll.VerticalOffset;
      var response=await client.GetAsync("/api/conversations/"+Json.S(current,"id","")+"/messages");
      if(epoch!=viewEpoch || !ReferenceEquals(client,api))return;
      messages.Children.Clear();
      foreach(var raw in Json.A(response,"messages"))AddMessage(Json.D(raw));
      // 消息生成下一帧 Layout 没跑完，同步滚会差几行文本。
      await Dispatcher.InvokeAsync(()=>
      {
        // Checked again because the view may change before the idle callback runs.
        if(epoch!=viewEpoch || !ReferenceEquals(client,api))return;
        if(follow)messageScroll.ScrollToEnd();else messageScroll.ScrollToVerticalOffset(offset);
      },DispatcherPriority.ContextIdle);
    }
  }
}
