using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using VelbeNo;
using Xunit;

namespace Tests {
    // The options of an account and the upload.
    [Collection("App")]
    public class UploadTests {
        readonly App app;
        public UploadTests(App app) { this.app = app; }

        [Fact]
        public void OptionsOfTheAccountFillPaperEnvelopeAndAttachment() {
            App.Print("%PDF-1.4");
            App.WaitForOptions();
            // With exactly one account it is chosen automatically and cannot be changed.
            Assert.Equal("anna", App.Text("userCombobox"));
            Assert.False(App.Find<ComboBox>("userCombobox").Enabled);
            Assert.Equal(new[] { "Papier weiß 80 g", "Papier weiß 100 g" }, App.Choices("papercombo"));
            Assert.Equal("Papier weiß 100 g", App.Text("papercombo"));
            Assert.Equal(new[] { "C4 mit Fenster", "DL mit Fenster" }, App.Choices("envelopecombo"));
            Assert.Equal("DL mit Fenster", App.Text("envelopecombo"));
            Assert.Equal(new[] { ">>Automatische Erkennung<<", "Werbung", "AGB" }, App.Choices("attachmentcombo"));
            Assert.Equal(">>Automatische Erkennung<<", App.Text("attachmentcombo"));
            App.Cancel(true);

            // The server does not know eve's token and answers 403 with "unknown account", which
            // becomes the message box text.
            App.SetAccounts("anna", "token-anna", "eve", "no-such-token");
            App.Print("%PDF-1.4");
            App.Ui(() => App.Find<ComboBox>("userCombobox").SelectedItem = "eve");
            Assert.Equal("Upload-Server: Optionen konnten nicht geladen werden: unknown account", App.Answer(DialogResult.OK));
            // The panel stays disabled after the refusal, so nothing can be uploaded for eve.
            Assert.False(App.Find<Panel>("panel1").Enabled);
            App.Ui(() => App.Find<ComboBox>("userCombobox").SelectedItem = "anna");
            App.WaitForOptions();
            // Restored before cancelling, since the other tests expect the single account.
            App.SetAccounts("anna", "token-anna");
            App.Cancel(true);

            // Options that come back before the new window has shown still reach it.
            App.Ui(() => {
                PreQueueForm.myself = new PreQueueForm();
                // With a null token and anna the only account, her options are requested before
                // the window exists on screen.
                Program.appContext.getPreQueueOptions(null);
                // Sleeping on the UI thread gives the request time to be answered before Show is
                // called.
                Thread.Sleep(500);
                PreQueueForm.myself.Show();
            });
            App.WaitForOptions();
            App.Cancel(true);
        }

        [Fact]
        public void UploadSendsTheTickedFilesWithTheChosenOptions() {
            string[] files = App.Print("%PDF-1.4 first", "%PDF-1.4 second", "not a pdf");
            App.WaitForOptions();
            QueuedFile[] listed = App.Listed();
            App.Ui(() => {
                App.Find<CheckedListBox>("prequeue_documents").SetItemChecked(2, false);
                // Selects the third attachment choice, which the server log below shows as
                // forced_att=a:AGB.
                App.Find<ComboBox>("attachmentcombo").SelectedItem = App.Find<ComboBox>("attachmentcombo").Items[2];
            });
            App.Press("button_upload");
            // After an upload only the unticked file stays listed.
            Assert.Equal(new[] { listed[2] }, App.Listed());
            App.Wait(() => listed.Take(2).All(f => f.CurrentState == QueuedFile.State.Finished));
            for (int i = 0; i < 2; i++) {
                Assert.Equal(File.ReadAllBytes(files[i]), new WebClient().DownloadData(listed[i].Url));
            }
            // Both uploads share one set_identifier and count=2, and the unticked file is not part
            // of the set. P100 and DL are the ids of the default paper and envelope.
            string[] received = app.ServerLog.ToString().Split('\n').Where(l => l.Contains(listed[0].set_identifier)).ToArray();
            Assert.Equal(2, received.Length);
            Assert.All(received, l => Assert.StartsWith("upload account=token-anna paper=P100 envelope=DL forced_att=a:AGB set=" + listed[0].set_identifier + " count=2", l));

            // The user is no account any more: nothing is sent.
            App.SetAccounts();
            App.Ui(() => App.Find<CheckedListBox>("prequeue_documents").SetItemChecked(0, true));
            App.Click("button_upload");
            Assert.Equal("Abbruch: Benutzerauswahl Fehler", App.Answer(DialogResult.OK));
            Assert.Equal(QueuedFile.State.Queued, listed[2].CurrentState);
            Assert.Equal(new[] { listed[2] }, App.Listed());

            App.SetAccounts("anna", "token-anna");
            App.Press("button_upload");
            App.Wait(() => App.Ui(() => PreQueueForm.myself == null));
            App.Wait(() => listed[2].CurrentState == QueuedFile.State.Failed);
        }
    }
}
