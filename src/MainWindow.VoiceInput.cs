/*
 * Opens a modal window that turns speech into text on this machine, and connects several
 * main-window events to async operations. OpenVoiceInput lists the installed recognition languages
 * and offers two sources: live microphone recording or a chosen WAV file. Both go through one
 * shared start delegate, which runs LocalSpeech.Transcribe on a background task and streams
 * recognized phrases into a text box. The local flags closed and busy, plus a snapshot of api and
 * viewEpoch, decide whether each UI update still applies. The remaining handlers are async void
 * wrappers that await existing tasks.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace ObmeTia
{
    public sealed partial class MainWindow : Window
    {
        private async Task OpenVoiceInput()
        {
            var languages = LocalSpeech.Languages();
            // With no installed languages, it reports a status message and returns before any
            // window is built.
            if (languages.Length == 0)
            {
                Status("这台电脑尚未安装 Windows 桌面语音识别语言，请先在系统语言设置中安装。");
                return;
            }
            StackPanel panel;
            var window = PanelWindow("本机语音转文字", out panel);
            window.Width = 800d;
            window.Height = 650d;
            panel.Children.Add(T("使用 Windows 本机识别，不上传音频。仅在点击录音后使用麦克风；停止或关闭窗口立即结束。识别结果需要校对。", 13d, FontWeights.Normal, Brushes.SlateGray, 0d, 0d, 0d, 0d));
            var language = new ComboBox { Margin = new Thickness(0d, 14d, 0d, 10d) };
            foreach (var item in languages)
            {
                language.Items.Add(item);
            }
            // Picks the first language code starting with "zh"; otherwise falls back to
            // languages[0], which is safe because an empty list already returned.
            language.SelectedItem = languages.FirstOrDefault((x) => x.StartsWith("zh")) ?? languages[0];
            panel.Children.Add(language);
            var hint = T("尚未开始录音", 14d, FontWeights.Normal, null, 0d, 0d, 0d, 0d);
            panel.Children.Add(hint);
            var output = new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 280d,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0d, 12d, 0d, 12d)
            };
            panel.Children.Add(output);
            var buttons = new WrapPanel();
            panel.Children.Add(buttons);
            var closed = false;
            var busy = false;
            // The api and viewEpoch captured here are compared later to detect a switch of account
            // or conversation while the window stays open.
            var client = api;
            var epoch = viewEpoch;
            CancellationTokenSource cancel = null;
            Func<string, Task> start = async (path) =>
            {
                // busy is set before the first await, so a second click on either source button is
                // ignored while a run is active.
                if (busy) return;
                busy = true;
                language.IsEnabled = false;
                // A null path means microphone input with a 5-minute limit, while a file gets 30
                // minutes; a timeout surfaces as OperationCanceledException, just like Stop.
                var run = new CancellationTokenSource(path == null ? TimeSpan.FromMinutes(5d) : TimeSpan.FromMinutes(30d));
                cancel = run;
                hint.Foreground = Brushes.Firebrick;
                hint.Text = path == null ? "● 正在录音 · 最长 5 分钟" : "正在本机转写 WAV 文件…";
                // Progress is created on the UI thread, so each phrase callback runs there;
                // phrases arriving after close or after a session switch are dropped.
                var phrases = new Progress<string>((text) =>
                {
                    if (!closed && ReferenceEquals(api, client) && viewEpoch == epoch)
                    {
                        output.AppendText((output.Text.Length > 0 ? Environment.NewLine : "") + text);
                        output.ScrollToEnd();
                    }
                });
                // The language is read on the UI thread here because the ComboBox cannot be
                // touched from inside Task.Run.
                var selectedLanguage = Convert.ToString(language.SelectedItem);
                try
                {
                    // The token is also passed to Task.Run, so a source already cancelled never
                    // starts the transcription.
                    await Task.Run(() => LocalSpeech.Transcribe(path, selectedLanguage, phrases, run.Token), run.Token);
                    if (!closed) hint.Text = "转写完成，请校对。";
                }
                catch (OperationCanceledException)
                {
                    if (!closed) hint.Text = "已停止，已识别的文字已保留。";
                }
                catch (Exception ex)
                {
                    if (!closed) hint.Text = "无法开始或继续识别：" + ex.Message + "。请检查麦克风权限、设备和识别语言。";
                }
                finally
                {
                    busy = false;
                    // cancel is cleared only if it still holds this run, so Stop cannot call
                    // Cancel on a disposed source.
                    if (ReferenceEquals(cancel, run)) cancel = null;
                    run.Dispose();
                    // Once the window is closed, the controls are left as they are.
                    if (!closed)
                    {
                        language.IsEnabled = true;
                        hint.Foreground = Brushes.SlateGray;
                    }
                }
            };
            buttons.Children.Add(ActionButton("开始录音", () => start(null)));
            buttons.Children.Add(ActionButton("选择 WAV 文件", async () =>
            {
                // The same busy check here keeps the file picker from opening during a run.
                if (busy) return;
                var dialog = new OpenFileDialog { Filter = "WAV 音频|*.wav" };
                if (dialog.ShowDialog(window) == true)
                {
                    await start(dialog.FileName);
                }
            }));
            buttons.Children.Add(ActionButton("停止", () =>
            {
                // cancel is null when idle, so Stop then does nothing.
                if (cancel != null) cancel.Cancel();
                return Task.FromResult(0);
            }));
            buttons.Children.Add(ActionButton("复制", () =>
            {
                if (output.Text.Length > 0) Clipboard.SetText(output.Text);
                return Task.FromResult(0);
            }));
            buttons.Children.Add(ActionButton("放入输入框", () =>
            {
                // Refuses the insert if the account or conversation changed since the window
                // opened, so text cannot land in the wrong input.
                if (!ReferenceEquals(client, api) || epoch != viewEpoch)
                {
                    hint.Text = "账号或对话已切换，请重新打开语音输入。";
                    return Task.FromResult(0);
                }
                if (output.Text.Length > 0)
                {
                    // Appends on a new line only when the input already has text; closing the
                    // window then triggers the Closed handler below.
                    input.Text += (input.Text.Length > 0 ? Environment.NewLine : "") + output.Text;
                    window.Close();
                }
                return Task.FromResult(0);
            }));
            window.Closed += (sender, e) =>
            {
                // closed is set first so that pending progress callbacks and the finally block
                // skip the UI, then any active run is cancelled.
                closed = true;
                if (cancel != null) cancel.Cancel();
                output.Clear();
            };
            // ShowDialog blocks until the window closes, so the method completes only after the
            // dialog ends.
            window.ShowDialog();
            await Task.FromResult(0);
        }

        private async void PollTimer_Tick(object sender, EventArgs e)
        {
            await PollTask();
        }

        private async void RefreshQuota_Click(object sender, EventArgs e)
        {
            await RefreshQuotaAsync();
        }

        private async void Password_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            await DoLogin();
        }

        private async void Login_Click(object sender, EventArgs e)
        {
            await DoLogin();
        }

        private RoutedEventHandler NewConversationHandler(TextBox newTitle)
        {
            return async (sender, e) => await CreateConversation(newTitle.Text);
        }

        private async void RefreshConversations_Click(object sender, EventArgs e)
        {
            await LoadConversations();
        }

        private async void Conversations_SelectionChanged(object sender, EventArgs e)
        {
            // SelectedIndex is -1 when the selection is cleared, which has no conversation to
            // open.
            if (conversations.SelectedIndex < 0) return;
            await OpenConversation(conversations.SelectedIndex);
        }

        private async void Logout_Click(object sender, EventArgs e)
        {
            // Any failure of the logout request is swallowed, and the login screen is shown either
            // way.
            try
            {
                await api.PostAsync("/api/logout", new Dictionary<string, object>());
            }
            catch
            {
            }
            ShowLogin();
        }

        private async void SaveSettings_Click(object sender, EventArgs e)
        {
            await SaveSettings();
        }
    }
}
