using Microsoft.Win32;
using System;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace VelbeNo
{
    public static class Program {
        static ResourceManager _resource_manager;
        static string _main_assembly_version_string;

        static Mutex mutex;
        public static string remoting_channel_name;
        public static GlobalForm globalForm;
        public static MyApplicationContext appContext;

        public static void SetResourceManager(ResourceManager resource_manager) {
            _resource_manager = resource_manager;
            BackendCommunication.setupResources(resource_manager);
        }

        public static void SetMainAssemblyVersionString(string version_string) {
            _main_assembly_version_string = version_string;
            BackendCommunication.setupMainAssemblyVersionString(version_string);
        }

        public static ResourceManager GetResourceManager() {
            return _resource_manager;
        }

        static String mutex_suffix() {
            String userIDcleared = WindowsIdentity.GetCurrent().Name;
            Regex rgx = new Regex("[^a-zA-Z0-9_]");
            userIDcleared = rgx.Replace(userIDcleared, "_");
            return userIDcleared;
        }

        static void SetupRegistry() {
            string keyname = "Software\\" + _resource_manager.GetString("REGISTRY_KEY");

            // Because of .NET i cannot change the FileDownloadname and i also cannot control the tempdirectory so i have to change it at runtime. 
            RegistryKey old_rk = Registry.CurrentUser.OpenSubKey(keyname, true);
            // Do not overwrite since user might want to change filedownloadname, openaddress or other settings.
            // However overwrite if the application is outdated.
            if (old_rk != null && old_rk.GetValue("assembly_version", "").ToString().Equals(_main_assembly_version_string)) {
                old_rk.SetValue("EXE", Assembly.GetEntryAssembly().Location + " \"%1\"");
                old_rk.Close();
                return;
            }
            RegistryKey rk = null;
            if (old_rk == null) {
                rk = Registry.CurrentUser.CreateSubKey(keyname);
            }
            else {
                rk = old_rk;
            }
            // used to open as new tabs
            rk.SetValue("BypassSaveAs", "1", RegistryValueKind.String);
            rk.SetValue("ViewPDF", "1", RegistryValueKind.String);
            rk.SetValue("EXE", Assembly.GetEntryAssembly().Location + " \"%1\"");
            //The file download dialog is replaced with an invisible one. Acrobat reader will automatically overwrite any existing file, if we select StartAt=1
            string outfile = Path.GetTempPath() + _resource_manager.GetString("TMP_FILE_PREFIX") + "_%d." + _resource_manager.GetString("TMP_FILE_EXTENSION");
            rk.SetValue("OutputFile", outfile);
            if (Convert.ToInt32(rk.GetValue("StartAt", -1)) == -1) {
                rk.SetValue("StartAt", 1, RegistryValueKind.DWord);
            }
            rk.SetValue("assembly_version", _main_assembly_version_string);
            rk.Close();
        }

        [STAThread]
        public static void Main(string[] args) {
            bool debug_mode = false;
            string keyname = "Software\\" + _resource_manager.GetString("REGISTRY_KEY");
            RegistryKey local_machine = Registry.LocalMachine.OpenSubKey(keyname, false);
            if (local_machine != null) {
                debug_mode = Convert.ToInt32(local_machine.GetValue("DebugMode", 0)) == 1;
                local_machine.Close();
            }

            mutex = new Mutex(initiallyOwned: true, name: "Local\\" + _resource_manager.GetString("MUTEX_PREFIX") + "_" + mutex_suffix());
            remoting_channel_name = _resource_manager.GetString("IPC_CHANNEL_PREFIX") + "_" + mutex_suffix();

            if (mutex.WaitOne(TimeSpan.Zero, true)) {
                // we are the first app instance
                SetupRegistry();
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                if (debug_mode) {
                    Application.ThreadException += new ThreadExceptionEventHandler(GlobalForm.UI_HandleThreadException);
                    Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                    AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                    MyLogger.writeOwnLine("Initial start, only using first argument, if any");
                    for (int i = 0; i < args.Length; i++) {
                        MyLogger.writeOwnLine(String.Format("arg{0}:{1}", i, args[i]));
                    }
                }
                MyApplicationContext appContext = new MyApplicationContext(keyname, _resource_manager.GetString("TMP_FILE_EXTENSION"));
                globalForm = new GlobalForm();
                globalForm.Show();
                globalForm.Hide();
                Program.appContext = appContext;
                if (args.Length > 0) {
                    appContext.loadFile(args[0]);
                }
                Application.Run(appContext);
            }
            else {
                if (debug_mode && args.Length == 0) {
                    MyLogger.writeOwnLine("cannot forward, no arguments");
                }
                // another instance exists: send it args (it can handle more than one) and die
                if (args.Length == 0) {
                    return;
                }
                if (debug_mode) {
                    MyLogger.writeOwnLine("trying to forward all arguments");
                    for (int i = 0; i < args.Length; i++) {
                        MyLogger.writeOwnLine(String.Format("arg{0}:{1}", i, args[i]));
                    }
                }
                System.Runtime.Remoting.Channels.Ipc.IpcChannel ipcChannel =
                    new System.Runtime.Remoting.Channels.Ipc.IpcChannel();
                System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(ipcChannel, false);
                string uri = string.Format("ipc://{0}/EnqueueFile", remoting_channel_name);
                IEnqueueFile obj = (IEnqueueFile)Activator.GetObject(typeof(IEnqueueFile), uri);
                for (int i = 0; i < args.Length; i++) {
                    // The first instance takes the mutex before it serves the channel, so try again for a while.
                    for (int attempt = 1; ; attempt++) {
                        try {
                            obj.enqueueFile(args[i]);
                            break;
                        }
                        catch (Exception) when (attempt < 20) {
                            Thread.Sleep(500);
                        }
                    }
                }
                MyLogger.writeOwnLine("Done");
            }
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            try {
                Exception ex = (Exception)e.ExceptionObject;
                String errorMsg = "An application error occurred. Please contact the adminstrator " +
                    "with the following information:\n\n";

                // Since we can't prevent the app from terminating, log this.
                MyLogger.writeOwnLine(errorMsg + ex.Message + "\n\nStack Trace:\n" + ex.StackTrace);
                try {
                    MessageBox.Show("Fatal Non-UI Error. Log written:" + errorMsg + ex.Message + "\n\nStack Trace:\n" + ex.StackTrace,
                        "Fatal Non-UI Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
                finally {
                    Application.Exit();
                }
            }
            catch (Exception exc) {
                try {
                    MessageBox.Show("Fatal Non-UI Error. Could not write the error to the event log. Reason: "
                        + exc.Message, "Fatal Non-UI Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                }
                finally {
                    Application.Exit();
                }
            }
        }

    }
}
