/*
 * Sets up the running instance. It serves EnqueueFileService over an IPC channel so a later start
 * can pass its file here, and it reads the accounts from the current user's registry on every
 * call. Paths handed in go to the waiting list through loadFile(string). Files the user confirms
 * go through loadFile(QueuedFile) into an upload chain that sends them one at a time.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VelbeNo {
    public class MyApplicationContext : ApplicationContext {
        // Accounts are values of this subkey of HKCU\<keyname>: user name = token.
        static string accounts_keyname;
        // Uploads run one after another off the UI thread.
        Task uploads = Task.FromResult(0);

        public MyApplicationContext(string keyname, string tmp_file_extension) {
            accounts_keyname = keyname + "\\Accounts";
            ChannelServices.RegisterChannel(new IpcChannel(Program.remoting_channel_name), false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(EnqueueFileService), "EnqueueFile", WellKnownObjectMode.Singleton);
        }

        /// <summary>
        /// The key is read afresh each time, so changes made while the program runs, as the tests'
        /// SetAccounts makes, count from the next call on. A missing key gives an empty dictionary.
        /// </summary>
        static Dictionary<string, string> accounts() {
            Dictionary<string, string> result = new Dictionary<string, string>();
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(accounts_keyname, false)) {
                if (rk != null) {
                    foreach (string name in rk.GetValueNames()) {
                        result[name] = rk.GetValue(name).ToString();
                    }
                }
            }
            return result;
        }

        public List<string> identityNames() {
            return accounts().Keys.ToList();
        }

        public string getTokenForUser(string name) {
            string token;
            return accounts().TryGetValue(name, out token) ? token : null;
        }

        /// <summary>
        /// Gives the first name whose value equals the token, or null if there is none. If two
        /// names share a token, which one comes back depends on the registry's value order.
        /// </summary>
        public static string LoggedInUserName(string token) {
            return accounts().Where(a => a.Value == token).Select(a => a.Key).FirstOrDefault();
        }

        /// <summary>
        /// With a null token, options are fetched only when exactly one account exists. With zero
        /// or several accounts nothing is requested, and the user has to pick one first.
        /// </summary>
        public void getPreQueueOptions(string token) {
            if (token == null) {
                List<string> names = identityNames();
                if (names.Count != 1) {
                    return;
                }
                token = getTokenForUser(names[0]);
            }
            // The form may be created but not shown yet, as the upload tests arrange;
            // guiPreUploadOptions marshals through the global form, not through this one.
            BackendCommunication.guiPreUploadOptions(token, PreQueueForm.myself);
        }

        public void loadFile(string filepath) {
            PreQueueForm.addFile(new QueuedFile(filepath, QueuedFile.State.Queued, null));
        }

        public void loadFile(QueuedFile qf) {
            BackendCommunication.setState(qf, QueuedFile.State.Queued);
            // ContinueWith starts the next upload after the previous one ends, whatever its
            // outcome; upload catches its own failures and marks the file Failed.
            uploads = uploads.ContinueWith(t => BackendCommunication.upload(qf));
        }
    }
}
