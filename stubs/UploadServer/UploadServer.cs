// Stand-in for the upload server, which cannot be had here. It keeps a few accounts in
// accounts.json, answers their options, takes uploads, checks them (a PDF, and paper, envelope and
// attachment of the account) and serves the stored files under files/.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace UploadServer {
    public class UploadServer {
        readonly HttpListener listener = new HttpListener();
        readonly string prefix;
        readonly JObject accounts;
        readonly string storage = Path.Combine(Path.GetTempPath(), "upload-server-" + Guid.NewGuid().ToString("N"));
        readonly TextWriter log;

        public UploadServer(string prefix, string accounts_file, TextWriter log) {
            this.prefix = prefix;
            this.accounts = JObject.Parse(File.ReadAllText(accounts_file));
            this.log = log;
            Directory.CreateDirectory(storage);
            listener.Prefixes.Add(prefix);
        }

        public void Start() {
            listener.Start();
            new Thread(() => {
                while (listener.IsListening) {
                    HttpListenerContext context;
                    try {
                        context = listener.GetContext();
                    }
                    catch (Exception) {
                        // Stop closed the listener.
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(_ => handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() {
            listener.Close();
        }

        void handle(HttpListenerContext context) {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.TrimStart('/');
            string token = request.QueryString["token"] ?? "";
            JObject account = accounts[token] as JObject;
            if (path == "options") {
                if (account == null) {
                    reply(context, 403, new JObject { ["error"] = "unknown account" });
                }
                else {
                    reply(context, 200, account);
                }
            }
            else if (path == "upload" && request.HttpMethod == "POST") {
                MemoryStream body = new MemoryStream();
                request.InputStream.CopyTo(body);
                string paper = request.QueryString["paper"], envelope = request.QueryString["envelope"];
                string forced_att = request.QueryString["forced_att"];
                log.WriteLine("upload account={0} paper={1} envelope={2} forced_att={3} set={4} count={5} size={6}",
                    token, paper, envelope, forced_att, request.QueryString["set_identifier"],
                    request.QueryString["set_element_count"], body.Length);
                string error = check(account, body.ToArray(), paper, envelope, forced_att);
                if (error != null) {
                    reply(context, account == null ? 403 : 422, new JObject { ["error"] = error });
                    return;
                }
                string name = Guid.NewGuid().ToString("N") + ".pdf";
                File.WriteAllBytes(Path.Combine(storage, name), body.ToArray());
                reply(context, 200, new JObject { ["url"] = prefix + "files/" + name });
            }
            else if (path.StartsWith("files/") && File.Exists(Path.Combine(storage, Path.GetFileName(path)))) {
                byte[] file = File.ReadAllBytes(Path.Combine(storage, Path.GetFileName(path)));
                context.Response.ContentType = "application/pdf";
                context.Response.OutputStream.Write(file, 0, file.Length);
                context.Response.Close();
            }
            else {
                reply(context, 404, new JObject { ["error"] = "not found" });
            }
        }

        static string check(JObject account, byte[] file, string paper, string envelope, string forced_att) {
            if (account == null) {
                return "unknown account";
            }
            if (file.Length < 5 || Encoding.ASCII.GetString(file, 0, 5) != "%PDF-") {
                return "not a PDF";
            }
            if (!has(account["papers"], "visible_id", paper)) {
                return "unknown paper " + paper;
            }
            if (!has(account["envelopes"], "visible_id", envelope)) {
                return "unknown envelope " + envelope;
            }
            if (forced_att != null && !(forced_att.StartsWith("a:") && has(account["attachments"], "visible_id", forced_att.Substring(2)))
                && !(forced_att.StartsWith("s:") && has(account["attachmentsets"], "selector", forced_att.Substring(2)))) {
                return "unknown attachment " + forced_att;
            }
            return null;
        }

        static bool has(JToken list, string field, string value) {
            return list.Any(x => (string)x[field] == value);
        }

        static void reply(HttpListenerContext context, int status, JObject json) {
            byte[] body = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public static void Main(string[] args) {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8765/";
            string accounts_file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.json");
            new UploadServer(prefix, accounts_file, Console.Out).Start();
            Console.WriteLine("upload server stand-in listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
