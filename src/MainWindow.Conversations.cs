using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ObmeTia {
  public sealed partial class MainWindow : Window {
    async void StopClick(object sender, RoutedEventArgs e) { await StopTask(); }
    async void AttachTransferClick(object sender, RoutedEventArgs e) { await AttachFiles(); }
    async void SendClick(object sender, RoutedEventArgs e) { await SendMessage(); }
    async Task Login() {
      if(loggingIn)return;
      loggingIn=true; login.IsEnabled=false; loginError.Text="正在登录…";
      try {
        try {
          var origin=UriSafety.ParseOrigin(server.Text);
          if(api!=null)api.Dispose();
          api=new ApiClient(origin);
          await api.PostAsync("/api/login", new Dictionary<string,object>{{"username",username.Text.Trim()},{"password",password.Password}});
          password.Clear();
          login.Visibility=Visibility.Collapsed;
          shell.Visibility=Visibility.Visible;
          OpenJournal(username.Text.Trim());
          quotaTimer.Start();
          RefreshQuotaAsync();
          await LoadCapabilities();
          await LoadConversations();
          ShowWelcome();
          await RecoverRunningTask();
          loginError.Text="";
        } catch(Exception ex) { ShowLogin(); loginError.Text=ApiClient.DescribeError(ex); password.Clear(); }
      } finally { loggingIn=false; login.IsEnabled=true; }
    }
    async Task LoadCapabilities() {
      try {
        var caps=await api.GetAsync("/api/capabilities");
        model.Items.Clear();
        foreach(var item in Json.A(caps,"models")){ var m=Json.D(item); model.Items.Add(new ComboBoxItem{Content=Json.S(m,"displayName",Json.S(m,"id","")),Tag=m}); }
        if(model.Items.Count>0)model.SelectedIndex=0;
        model.SelectionChanged-=ModelChanged;
        model.SelectionChanged+=ModelChanged;
        FillModelOptions();
      } catch(Exception ex) { Status("模型能力读取失败："+ex.Message); }
    }
    async Task LoadConversations() {
      if(api==null)return;
      UpdateHistoryTabs();
      var client=api;
      int epoch=++listEpoch;
      try {
        var query=Uri.EscapeDataString(search.Text.Trim());
        var d=await client.GetAsync("/api/conversations?archived="+(archiveView?"1":"0")+"&search="+query);
        if(api!=client||epoch!=listEpoch)return;
        conversationData=Json.A(d,"conversations").Select(x=>Json.D(x)).Where(x=>x!=null).ToList();
        conversations.Items.Clear();
        foreach(var c in conversationData)conversations.Items.Add(ConversationItem(c));
      } catch(Exception ex) { Status(ex.Message); }
    }
    async Task CreateConversation(string title) {
      if(string.IsNullOrWhiteSpace(title))return;
      try {
        var created=await api.PostAsync("/api/conversations", new Dictionary<string,object>{{"title",title.Trim()},{"executionLocation","japan-local"}});
        archiveView=false;
        await LoadConversations();
        var conversation=Json.D(created["conversation"]);
        int index=conversationData.FindIndex(x=>Json.S(x,"id","")==Json.S(conversation,"id",""));
        if(index>=0)conversations.SelectedIndex=index;
      } catch(Exception ex) { Status(ex.Message); }
    }
    async Task OpenConversation(int index) {
      if(sending||index<0||index>=conversationData.Count)return;
      CancelStream();
      int epoch=++viewEpoch;
      var client=api;
      taskTimer.Stop();
      activeTask=null;
      SetBusy(false);
      activityItems.Children.Clear();
      activity.Visibility=Visibility.Collapsed;
      current=conversationData[index];
      messages.Children.Clear();
      localFiles.Clear();
      attachedTransfers.Clear();
      UpdateFiles();
      ApplyConversationSettings();
      UpdateTitle();
      try {
        var d=await client.GetAsync("/api/conversations/"+Json.S(current,"id","")+"/messages");
        if(epoch!=viewEpoch||client!=api)return;
        foreach(var m in Json.A(d,"messages"))AddMessage(Json.D(m));
        await RecoverLatestTask();
      } catch(Exception ex) { if(epoch==viewEpoch&&client==api)Status(ex.Message); }
    }
    async Task SaveSettings() {
      if(current==null)return;
      var conversation=current;
      int epoch=viewEpoch;
      try {
        var saved=await api.PostAsync("/api/conversations/"+Json.S(conversation,"id","")+"/settings", new Dictionary<string,object>{{"model",SelectedModel()},{"effort",SelectedTag(effort)},{"serviceTier",SelectedTag(speed)},{"verbosity",Json.S(conversation,"verbosity","medium")},{"reasoningSummary",Json.S(conversation,"reasoning_summary","detailed")}});
        foreach(var key in new[]{"model","effort","service_tier","verbosity","reasoning_summary"}) if(saved.ContainsKey(key))conversation[key]=saved[key];
        if(epoch==viewEpoch)Status("设置已保存；联网等其他选项保持不变。");
      } catch(Exception ex) { if(epoch==viewEpoch)Status(ex.Message); }
    }
  }
}
