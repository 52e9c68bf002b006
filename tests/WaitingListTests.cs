/*
 * Checks that printed files open a single waiting list two seconds after the last one arrives, and
 * that a closed window stops following the list. It checks that ticking documents updates their
 * QueuedFile objects and the selection count, and how zero, one or several accounts decide the
 * account choice and the options. It also checks that cancel deletes the listed files only after
 * the user confirms. Each test ends with no window open and the single account restored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using VelbeNo;
using Xunit;

namespace Tests {
    // The waiting list, the choice of documents and account, cancel.
    [Collection("App")]
    public class WaitingListTests {
        readonly App app;
        public WaitingListTests(App app) { this.app = app; }

        [Fact]
        public void PrintedFilesOpenOneWaitingListTwoSecondsAfterTheLast() {
            // Uses what the constructor recorded for the file given at the start.
            Assert.True(app.StartWindowAfter >= TimeSpan.FromSeconds(2));
            // The single item shows a date and time to the second.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", Assert.Single(app.StartWindowItems));
            Assert.Equal("Dokumente in Warteschlange: 1", app.StartWindowCount);

            Stopwatch since_last = null;
            for (int i = 0; i < 3; i++) {
                // Files arrive one second apart. since_last restarts after each one, so the check
                // below measures from the last file, and 1.9 s allows a little timing slack.
                Thread.Sleep(i == 0 ? 0 : 1000);
                Program.appContext.loadFile(App.NewFile("%PDF-1.4"));
                since_last = Stopwatch.StartNew();
            }
            PreQueueForm first = App.WaitForWindow();
            Assert.True(since_last.Elapsed >= TimeSpan.FromSeconds(1.9));
            Assert.Equal("Dokumente in Warteschlange: 3", App.Text("label_all_documents"));
            // Three files in a row still give one window, not one per file.
            Assert.Single(App.Ui(() => Application.OpenForms.OfType<PreQueueForm>().ToArray()));
            App.WaitForOptions();
            App.Cancel(true);

            App.Print("%PDF-1.4");
            // A cancelled window is not reused. The next file opens a new instance.
            Assert.NotSame(first, PreQueueForm.myself);
            // The closed window no longer follows the list.
            Assert.Equal("Dokumente in Warteschlange: 3", App.Ui(() => ((Label)typeof(PreQueueForm).GetField("label_all_documents", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(first)).Text));
            Assert.Equal("Dokumente in Warteschlange: 1", App.Text("label_all_documents"));
            App.WaitForOptions();
            App.Cancel(true);
        }

        [Fact]
        public void ChoosingDocumentsKeepsTheirStateAndTheCount() {
            App.Print("%PDF-1.4 a", "%PDF-1.4 b", "%PDF-1.4 c");
            App.WaitForOptions();
            QueuedFile[] files = App.Listed();

            App.Press("unselect_all");
            // The buttons change IsChecked on the QueuedFile objects themselves, not only the
            // ticks in the list.
            Assert.All(files, f => Assert.False(f.IsChecked));
            Assert.Equal("Ausgewählte Dokumente: 0/3", App.Text("label_selected_documents"));

            App.Ui(() => App.Find<CheckedListBox>("prequeue_documents").SetItemChecked(1, true));
            Assert.Equal(new[] { false, true, false }, files.Select(f => f.IsChecked));
            Assert.Equal("Ausgewählte Dokumente: 1/3", App.Text("label_selected_documents"));

            App.Press("select_all");
            Assert.All(files, f => Assert.True(f.IsChecked));
            Assert.Equal("Ausgewählte Dokumente: 3/3", App.Text("label_selected_documents"));
            App.Cancel(true);
        }

        [Fact]
        public void ChoosingAnAccountLoadsItsOptions() {
            App.SetAccounts();
            App.Print("%PDF-1.4 none");
            // Nothing shows when no options will come, so the test just waits 500 ms before
            // checking.
            Thread.Sleep(500);
            // Without accounts, only the placeholder is offered, the panel stays disabled and no
            // paper is listed.
            Assert.Equal(new[] { "--------------" }, App.Choices("userCombobox"));
            Assert.False(App.Find<Panel>("panel1").Enabled);
            Assert.Empty(App.Choices("papercombo"));
            // Closed directly instead of through Cancel, so no confirmation box appears.
            App.Ui(() => PreQueueForm.myself.Close());

            App.SetAccounts("anna", "token-anna", "bernd", "token-bernd");
            App.Print("%PDF-1.4 several");
            // Sorted because the order of registry value names is not relied on.
            Assert.Equal(new[] { "--------------", "anna", "bernd" }, App.Choices("userCombobox").OrderBy(x => x));
            Assert.Equal("--------------", App.Text("userCombobox"));
            Assert.True(App.Find<ComboBox>("userCombobox").Enabled);
            // With several accounts none is chosen, and the panel stays disabled until one is
            // picked.
            Assert.False(App.Find<Panel>("panel1").Enabled);

            App.Ui(() => App.Find<ComboBox>("userCombobox").SelectedItem = "bernd");
            App.WaitForOptions();
            Assert.Equal(new[] { "Recyclingpapier 90 g" }, App.Choices("papercombo"));
            Assert.Equal("bernd", App.Text("userCombobox"));
            // The file from the window closed without Cancel is listed again beside the new one.
            Assert.Equal(2, App.Listed().Length);
            App.SetAccounts("anna", "token-anna");
            App.Cancel(true);
        }

        [Fact]
        public void CancelDeletesTheListedFilesOnlyWhenConfirmed() {
            string[] files = App.Print("%PDF-1.4 a", "%PDF-1.4 b");
            App.WaitForOptions();

            // Answering No keeps both files on disk and in the list.
            App.Cancel(false);
            Assert.All(files, f => Assert.True(File.Exists(f)));
            Assert.Equal(2, App.Listed().Length);

            App.Cancel(true);
            // Answering Yes deletes the listed files from disk.
            Assert.All(files, f => Assert.False(File.Exists(f)));
        }
    }
}
