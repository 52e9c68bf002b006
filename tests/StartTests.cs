/*
 * Checks the registry values the first start writes and what a later setup keeps or rewrites, that
 * a second start passes its file to the running instance over IPC, also when that instance does
 * not serve its channel yet, and that debug mode logs arguments and UI exceptions. Each second
 * start runs in its own AppDomain, which has its own statics, so it acts as a new start while
 * running in the same process. Each test leaves no window open and StartAt at 1.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using System.Windows.Forms;
using VelbeNo;
using Xunit;

namespace Tests {
    // The start, a second start, and debug mode.
    [Collection("App")]
    public class StartTests {
        readonly App app;
        public StartTests(App app) { this.app = app; }

        [Fact]
        public void FirstStartSetsUpThePrinterValuesAndALaterStartKeepsTheUsers() {
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(App.Key, true);
            // The expected command is the entry assembly's path followed by a quoted "%1".
            string exe = Assembly.GetEntryAssembly().Location + " \"%1\"";
            Assert.Equal("1", rk.GetValue("BypassSaveAs"));
            Assert.Equal("1", rk.GetValue("ViewPDF"));
            Assert.Equal(exe, rk.GetValue("EXE"));
            Assert.Equal(Path.GetTempPath() + "printupload_%d.pdf", rk.GetValue("OutputFile"));
            Assert.Equal(1, rk.GetValue("StartAt"));
            Assert.Equal(typeof(Program).Assembly.GetName().Version.ToString(), rk.GetValue("assembly_version"));
            // The constructor's Cancel left no waiting list open, and the global form stays
            // hidden.
            Assert.True(App.Ui(() => PreQueueForm.myself == null && !Program.globalForm.Visible));

            // These stand for a user's own settings. SetupRegistry is private and static, so it is
            // reached through reflection.
            rk.SetValue("OutputFile", "mine_%d.pdf");
            rk.SetValue("StartAt", 7);
            rk.SetValue("EXE", "old");
            MethodInfo setup = typeof(Program).GetMethod("SetupRegistry", BindingFlags.NonPublic | BindingFlags.Static);
            setup.Invoke(null, null);
            // Under Mono, closing a key makes other open handles to it stale.
            rk = Registry.CurrentUser.OpenSubKey(App.Key, true);
            Assert.Equal("mine_%d.pdf", rk.GetValue("OutputFile"));
            Assert.Equal(7, rk.GetValue("StartAt"));
            // With the same assembly_version, only EXE is written again, while OutputFile and
            // StartAt keep the user's values.
            Assert.Equal(exe, rk.GetValue("EXE"));

            // An outdated version rewrites the values, but keeps StartAt.
            rk.SetValue("assembly_version", "0.9");
            setup.Invoke(null, null);
            rk = Registry.CurrentUser.OpenSubKey(App.Key, true);
            // A different assembly_version resets OutputFile to the default but leaves StartAt at
            // 7.
            Assert.Equal(Path.GetTempPath() + "printupload_%d.pdf", rk.GetValue("OutputFile"));
            Assert.Equal(7, rk.GetValue("StartAt"));
            // Restored so the shared registry looks again as the first start left it.
            rk.SetValue("StartAt", 1);
        }

        [Fact]
        public void SecondStartHandsItsFileToTheRunningInstance() {
            string file = App.NewFile("%PDF-1.4 second");
            // Passing the current setup information lets the new domain find the program's and the
            // test's assemblies.
            AppDomain second = AppDomain.CreateDomain("second start", null, AppDomain.CurrentDomain.SetupInformation);
            // ExecuteAssembly returns once the second start's Main returns, after it has handed
            // its file on.
            second.ExecuteAssembly(typeof(Program).Assembly.Location, new[] { file });
            AppDomain.Unload(second);
            App.WaitForWindow();
            // The count is 1 because the constructor's window was cancelled before this.
            Assert.Equal("Dokumente in Warteschlange: 1", App.Text("label_all_documents"));
            string log = File.ReadAllText(MyLogger.LogFile);
            // The second start writes to the same log file, since MyLogger builds its path the
            // same way in each domain.
            Assert.Contains("trying to forward all arguments", log);
            Assert.Contains("arg0:" + file, log);
            App.WaitForOptions();
            App.Cancel(true);

            // A start while the first instance does not serve its channel yet hands its file on once it does.
            ChannelServices.UnregisterChannel(ChannelServices.RegisteredChannels.OfType<IpcChannel>().Single());
            new Thread(() => { Thread.Sleep(1000); ChannelServices.RegisterChannel(new IpcChannel(Program.remoting_channel_name), false); }).Start();
            second = AppDomain.CreateDomain("early start", null, AppDomain.CurrentDomain.SetupInformation);
            second.ExecuteAssembly(typeof(Program).Assembly.Location, new[] { file = App.NewFile("%PDF-1.4 early") });
            AppDomain.Unload(second);
            App.WaitForWindow();
            // Only the early file is listed, which shows it arrived once and nothing else was left
            // over.
            Assert.Equal(file, Assert.Single(App.Listed()).FilePath);
            App.WaitForOptions();
            App.Cancel(true);
        }

        [Fact]
        public void DebugModeLogsTheArgumentsAndUiExceptions() {
            string log = File.ReadAllText(MyLogger.LogFile);
            // These lines come from the constructor's start with StartFile.
            Assert.Contains("Initial start, only using first argument, if any", log);
            Assert.Contains("arg0:" + app.StartFile, log);

            Form failing = new Form();
            // An exception in Load goes to UI_HandleThreadException, which logs it and shows a
            // box. Later is used because that box is modal.
            failing.Load += (s, e) => { throw new InvalidOperationException("probe failure"); };
            App.Later(() => failing.Show());
            Assert.Contains("probe failure", App.Answer(DialogResult.OK));
            Assert.Contains("UI thread exception: System.InvalidOperationException: probe failure", File.ReadAllText(MyLogger.LogFile));
            // Closed so the form does not stay among Application.OpenForms for the other tests.
            App.Ui(() => failing.Close());
        }
    }
}
