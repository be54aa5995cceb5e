/*
 * Fetches the running tasks from the API and shows them in a modal window owned by this one, with
 * one button per task. Clicking a button leaves archive view, reloads conversations, selects the
 * conversation whose id matches the task, then closes the window. DownloadFromUrl wraps a URL and
 * name for DownloadArtifact.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ObmeTia
{
    public sealed partial class MainWindow : Window
    {
        private async Task DownloadFromUrl(string url, string name)
        {
            // The url and name are packed into the keyed dictionary that DownloadArtifact takes.
            await DownloadArtifact(new Dictionary<string, object>
            {
                { "url", url },
                { "name", name }
            });
        }

        private async Task ShowRunningTasks()
        {
            var data = await api.GetAsync("/api/tasks");

            var w = new Window
            {
                Owner = this,
                Title = "运行中的任务",
                Width = 600,
                Height = 420,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            var list = new StackPanel { Margin = new Thickness(20) };
            foreach (var item in Json.A(data, "tasks"))
            {
                var task = Json.D(item);
                list.Children.Add(ActionButton(Json.S(task, "label", "") + " · " + Json.S(task, "conversation_id", ""), async () =>
                {
                    archiveView = false;
                    await LoadConversations();
                    // The task's conversation id is matched against the freshly reloaded
                    // conversationData, so the index fits the current list.
                    var index = conversationData.FindIndex(c => Json.S(c, "id", "") == Json.S(task, "conversation_id", ""));
                    // FindIndex gives -1 when no conversation matches; the selection then stays as
                    // it was, but the window still closes.
                    if (index >= 0)
                    {
                        conversations.SelectedIndex = index;
                    }
                    w.Close();
                }));
            }

            // With zero tasks, a message line is shown instead of an empty panel.
            if (list.Children.Count == 0)
            {
                list.Children.Add(T("当前没有运行中的任务", 16, FontWeights.Normal, null, 0, 0, 0, 0));
            }

            w.Content = new ScrollViewer { Content = list };
            // ShowDialog blocks until the window closes, so this method finishes only after the
            // dialog is dismissed.
            w.ShowDialog();
        }
    }
}
