using Microsoft.Win32;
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
    /// <summary>
    /// Ties the name "App" used in [Collection("App")] to the fixture, so all those classes get the
    /// same App instance.
    /// </summary>
    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<App> { }

    // Starts the program once for all tests, the way a user starts it with a printed file, and the
    // upload server stand-in beside it.
    public class App : IDisposable {
        public const string Key = "Software\\PrintUpload";
        public readonly StringWriter ServerLog = new StringWriter();
        readonly UploadServer.UploadServer server;
        public readonly string StartFile;
        // What the waiting list showed for the file given at the start, and how long it took.
        public readonly TimeSpan StartWindowAfter;
        public readonly string[] StartWindowItems;
        public readonly string StartWindowCount;

        public App() {
            // Set before the start so the program runs in debug mode, which StartTests relies on
            // for the logged arguments and UI exceptions.
            Registry.LocalMachine.CreateSubKey(Key).SetValue("DebugMode", 1);
            // Passing false means no exception is thrown when the key is absent. Removing it makes
            // this run a first start, so the registry defaults can be checked.
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
            SetAccounts("anna", "token-anna");
            // Deleted so the log assertions only see lines from this run.
            File.Delete(MyLogger.LogFile);
            server = new UploadServer.UploadServer("http://127.0.0.1:8765/",
                Path.Combine(Path.GetDirectoryName(typeof(UploadServer.UploadServer).Assembly.Location), "accounts.json"), TextWriter.Synchronized(ServerLog));
            server.Start();
            StartFile = NewFile("%PDF-1.4 start");
            Stopwatch watch = Stopwatch.StartNew();
            // WinForms needs an STA thread. Making it a background thread lets the test host exit
            // while the program's message loop still runs.
            Thread ui = new Thread(() => TORVATRA_Printer.Start.Main(new[] { StartFile }));
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            // Ui and WaitForWindow use Program's statics, so they must not run before the program
            // has set them up.
            Wait(() => Program.appContext != null);
            PreQueueForm form = WaitForWindow();
            // Measured from before the start, so WaitingListTests can check that the window waited
            // at least two seconds.
            StartWindowAfter = watch.Elapsed;
            StartWindowItems = Items(form);
            StartWindowCount = Text("label_all_documents");
            // Waits for the options to arrive before cancelling, so no request is still pending
            // when the tests begin.
            WaitForOptions();
            Cancel(true);
        }

        public void Dispose() {
            server.Stop();
            Registry.LocalMachine.DeleteSubKeyTree(Key, false);
        }

        /// <summary>
        /// Polls every 50 ms and fails the test once seconds have passed. The condition runs on the
        /// test thread, so a condition that touches controls must wrap itself in Ui.
        /// </summary>
        public static void Wait(Func<bool> condition, int seconds = 10) {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition()) {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Invoke blocks until the delegate has run on the UI thread and returns its result, so it
        /// must not be used for an action that opens a modal box.
        /// </summary>
        public static T Ui<T>(Func<T> f) {
            return (T)Program.globalForm.Invoke(f);
        }

        public static void Ui(Action a) {
            Program.globalForm.Invoke(a);
        }

        // Runs on the UI thread without waiting, for what opens a message box.
        public static void Later(Action a) {
            Program.globalForm.BeginInvoke(a);
        }

        public static PreQueueForm WaitForWindow() {
            Wait(() => Ui(() => PreQueueForm.myself != null && PreQueueForm.myself.Visible));
            return PreQueueForm.myself;
        }

        public static void WaitForOptions() {
            // panel1 turns enabled only once options are set. The tests show it stays disabled
            // when there is no account or the server refuses one.
            Wait(() => Find<Panel>("panel1").Enabled);
        }

        public static T Find<T>(string name) where T : Control {
            // Searches nested controls too. Single throws if no control or more than one control
            // has this name.
            return Ui(() => (T)PreQueueForm.myself.Controls.Find(name, true).Single());
        }

        public static string Text(string name) {
            return Ui(() => Find<Control>(name).Text);
        }

        public static string[] Items(PreQueueForm form) {
            return Ui(() => ((CheckedListBox)form.Controls.Find("prequeue_documents", true).Single()).Items.Cast<object>().Select(x => x.ToString()).ToArray());
        }

        public static void Click(string name) {
            // Goes through Later because the click may open a modal message box, which would keep
            // Invoke from ever returning. Press waits for the click.
            Later(() => Find<Button>(name).PerformClick());
        }

        public static void Press(string name) {
            Ui(() => Find<Button>(name).PerformClick());
        }

        public static QueuedFile[] Listed() {
            return Ui(() => Find<CheckedListBox>("prequeue_documents").Items.Cast<QueuedFile>().ToArray());
        }

        public static string[] Choices(string combo) {
            return Ui(() => Find<ComboBox>(combo).Items.Cast<object>().Select(x => x.ToString()).ToArray());
        }

        // Hands files in the way the IPC service does and waits for the waiting list to show them.
        public static string[] Print(params string[] contents) {
            // WaitForWindow only waits for a visible window, so when one is already open this
            // returns before the new files show in it.
            string[] files = contents.Select(NewFile).ToArray();
            foreach (string file in files) {
                Program.appContext.loadFile(file);
            }
            WaitForWindow();
            return files;
        }

        // Waits for a message box, answers it, and returns its caption and text.
        public static string Answer(DialogResult answer) {
            Form box = null;
            // Looks for the message box by its type name and keeps it in box for the next step.
            Wait(() => (box = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm"))) != null);
            return Ui(() => {
                // Mono draws the message itself and keeps it in this field.
                string text = box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                // Setting DialogResult closes the modal box, which lets the click that opened it
                // go on.
                box.DialogResult = answer;
                return text;
            });
        }

        public static void Cancel(bool yes) {
            Click("button_cancel");
            Answer(yes ? DialogResult.Yes : DialogResult.No);
            // With yes, this waits until the window is gone. With no, the window stays, so the
            // condition holds at once.
            Wait(() => Ui(() => PreQueueForm.myself == null) == yes);
        }

        public static void SetAccounts(params string[] names_and_tokens) {
            // Replaces all accounts. Called with no arguments, it leaves an Accounts key that has
            // no values.
            Registry.CurrentUser.DeleteSubKeyTree(Key + "\\Accounts", false);
            RegistryKey accounts = Registry.CurrentUser.CreateSubKey(Key + "\\Accounts");
            for (int i = 0; i < names_and_tokens.Length; i += 2) {
                accounts.SetValue(names_and_tokens[i], names_and_tokens[i + 1]);
            }
        }

        public static string NewFile(string content) {
            // GetTempFileName creates an empty file under a unique name, which WriteAllText then
            // fills.
            string path = Path.GetTempFileName();
            File.WriteAllText(path, content);
            return path;
        }
    }
}
