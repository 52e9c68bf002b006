/*
 * Builds request URLs from a server address and a version string that both must be set first, then
 * either fetches an account's options or uploads a queued file, and reads each JSON answer into a
 * typed object. Options are fetched on a thread-pool task and handed to the waiting list on the UI
 * thread through Program.globalForm, and a failure becomes a message box. An upload runs on the
 * caller's thread and logs every state change through setState. Any failure in an upload marks the
 * file Failed and is not rethrown.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Resources;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VelbeNo {
    // Talks to the upload server: the options of an account, and the upload of a queued file.
    public static class BackendCommunication {
        /// <summary>
        /// One paper, envelope or attachment of an account. ToString returns name, so a combo box
        /// holding these objects shows the name.
        /// </summary>
        public class Material {
            public string visible_id;
            public string name;
            public override string ToString() {
                return name;
            }
        }

        /// <summary>
        /// A named set of attachments, addressed by its selector rather than by a visible_id.
        /// </summary>
        public class AttachmentSet {
            public string selector;
            public string name;
            public override string ToString() {
                return name;
            }
        }

        /// <summary>
        /// Newtonsoft fills these fields from JSON keys of the same names, and a key the server
        /// leaves out stays null here.
        /// </summary>
        public class PreUploadOptions {
            public List<AttachmentSet> attachmentsets;
            public List<Material> attachments;
            public List<Material> papers;
            public List<Material> envelopes;
            public string default_paper;
            public string default_envelope;
        }

        /// <summary>
        /// On success only url is read. On an error status, answer reads the body as this type and
        /// uses error as the exception message.
        /// </summary>
        public class UploadAnswer {
            public string url;
            public string error;
        }

        static string _server;
        static string _version;

        /// <summary>
        /// The address has to end so that a path can follow it directly, since url appends
        /// "options" or "upload" with no separator.
        /// </summary>
        public static void setupResources(ResourceManager resource_manager) {
            _server = resource_manager.GetString("UPLOAD_SERVER");
        }

        public static void setupMainAssemblyVersionString(string version_string) {
            _version = version_string;
        }

        static string url(string path, params string[] fields) {
            string query = "?version=" + Uri.EscapeDataString(_version);
            for (int i = 0; i < fields.Length; i += 2) {
                // A null value drops the whole pair, so an option that is not chosen is left out
                // of the query instead of being sent empty.
                if (fields[i + 1] != null) {
                    query += "&" + fields[i] + "=" + Uri.EscapeDataString(fields[i + 1]);
                }
            }
            return _server + path + query;
        }

        // The server's JSON answer, also when it refuses with an error status.
        static T answer<T>(HttpWebRequest request) {
            // GetResponse throws a WebException for an error status. The filter takes that
            // exception's response so the server's error text can still be read. A failure with no
            // response, such as a refused connection, propagates unchanged.
            WebResponse response;
            try {
                response = request.GetResponse();
            }
            catch (WebException e) when (e.Response != null) {
                response = e.Response;
            }
            using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
                string json = reader.ReadToEnd();
                // Only 200 counts as success. Any other status becomes a WebException carrying the
                // server's error text, for example "unknown account" for a 403.
                if (((HttpWebResponse)response).StatusCode != HttpStatusCode.OK) {
                    throw new WebException(JsonConvert.DeserializeObject<UploadAnswer>(json).error);
                }
                return JsonConvert.DeserializeObject<T>(json);
            }
        }

        /// <summary>
        /// The request runs on a thread-pool task so the UI thread is not blocked. The token goes
        /// back to setOptions together with the options, because both the result and the error box
        /// are applied later, on the UI thread.
        /// </summary>
        public static void guiPreUploadOptions(string token, PreQueueForm form) {
            // Answers through the hidden global form, since the waiting list asks before it is shown and has no handle yet.
            Task.Run(() => {
                try {
                    HttpWebRequest request = WebRequest.CreateHttp(url("options", "token", token));
                    PreUploadOptions options = answer<PreUploadOptions>(request);
                    Program.globalForm.BeginInvoke(new MethodInvoker(() => form.setOptions(token, options)));
                }
                catch (Exception e) {
                    // e.Message is the server's own error text whenever answer raised it.
                    Program.globalForm.BeginInvoke(new MethodInvoker(() => MessageBox.Show(form, "Optionen konnten nicht geladen werden: " + e.Message,
                        "Upload-Server", MessageBoxButtons.OK, MessageBoxIcon.Error)));
                }
            });
        }

        /// <summary>
        /// Runs on whatever thread calls it, which for uploads is the upload task and not the UI
        /// thread.
        /// </summary>
        public static void setState(QueuedFile qf, QueuedFile.State state) {
            qf.CurrentState = state;
            MyLogger.writeOwnLine(qf.ToLogString());
        }

        /// <summary>
        /// The states follow the order Uploading, Analyzing, Finished. Analyzing starts once the
        /// whole file is sent, while the server's answer is still awaited.
        /// </summary>
        public static void upload(QueuedFile qf) {
            try {
                setState(qf, QueuedFile.State.Uploading);
                // set_element_count is never null, so it is always sent. The other values are
                // dropped when they are null.
                HttpWebRequest request = WebRequest.CreateHttp(url("upload", "token", qf.token, "paper", qf.paper,
                    "envelope", qf.envelope, "forced_att", qf.forced_att, "set_identifier", qf.set_identifier,
                    "set_element_count", qf.set_element_count.ToString()));
                request.Method = "POST";
                request.ContentType = "application/octet-stream";
                // Disposing the request stream ends the body, which has to happen before answer
                // asks for the response.
                using (Stream body = request.GetRequestStream())
                using (FileStream file = File.OpenRead(qf.FilePath)) {
                    file.CopyTo(body);
                }
                setState(qf, QueuedFile.State.Analyzing);
                qf.Url = answer<UploadAnswer>(request).url;
                setState(qf, QueuedFile.State.Finished);
            }
            catch (Exception e) {
                // Catching everything, including a file that cannot be opened, keeps the upload
                // chain in MyApplicationContext going for the files behind this one.
                MyLogger.writeOwnLine("upload failed: " + e.Message);
                setState(qf, QueuedFile.State.Failed);
            }
        }
    }
}
