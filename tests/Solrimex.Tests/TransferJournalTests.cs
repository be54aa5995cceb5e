/*
 * Checks that the transfer journal lasts across restarts. An entry saved while running is marked
 * paused when the journal is reopened, entries can only be seen by the origin and account that
 * wrote them, SourceUnchanged notices when the source file changes after it was queued, and file
 * names do not appear as plain text in the stored .dat files.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ObmeTia;
using Xunit;

public class TransferJournalTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "solrimex-journal-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    [Fact]
    public void RunningEntryIsPausedOnReopenAndStaysWithItsAccount()
    {
        Directory.CreateDirectory(root);
        string file = Path.Combine(root, "example.txt"); File.WriteAllText(file, "original");
        var queue = new TransferJournal("https://example.test/", "first", Path.Combine(root, "journal"));
        var row = queue.Add("upload", "example.txt", file, "", "", null);
        // Save has to be called, or the reopened journal would not see the running status.
        row["status"] = "running"; queue.Save();

        var reopened = new TransferJournal("https://example.test/", "first", Path.Combine(root, "journal"));
        Assert.Equal("paused", Json.S(reopened.Entries.Single(), "status"));
        // The same origin and folder with another account name must see none of the first
        // account's entries.
        Assert.Empty(new TransferJournal("https://example.test/", "second", Path.Combine(root, "journal")).Entries);
        Assert.True(TransferJournal.SourceUnchanged(reopened.Entries[0]));
        File.AppendAllText(file, "modified");
        Assert.False(TransferJournal.SourceUnchanged(reopened.Entries[0]));
        // The stored files must not contain the file name as UTF-8 text.
        foreach (var stored in Directory.GetFiles(Path.Combine(root, "journal"), "*.dat"))
            Assert.DoesNotContain("example.txt", Encoding.UTF8.GetString(File.ReadAllBytes(stored)));
    }
}
