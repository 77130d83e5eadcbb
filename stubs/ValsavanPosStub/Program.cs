// STAND-IN: replaces the ValsavanPos server for QuariRel, so the program runs and is tested here. It is
// not the server's code; it answers the wired endpoints that QuariRel.Core.Link.ValsavanPosApi calls.
//
//   mono ValsavanPosStub.exe [data folder] [prefix]      (defaults: ./ornek beside it, http://127.0.0.1:5080/)
//
// The data folder holds panel.json (tenants, their users, branches and wired devices, the runner config,
// wired on/off; read on each request, so an edit takes effect at once), jobs/ (the inbox: each *.json is
// handed out once, oldest first, then moved to jobs/sent/; an interrupted one goes back to jobs/) and
// results/ (each report is saved as <jobId>.json and one line is printed). Sessions live in memory: a
// restart signs everyone out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ValsavanPosStub
{
    public sealed class PanelServer : IDisposable
    {
        private readonly string _folder;
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>Issued bearer tokens: tenant host, username and branch id.</summary>
        private readonly Dictionary<string, (string Tenant, string User, string Branch)> _sessions =
            new Dictionary<string, (string, string, string)>();

        /// <summary>Handed-out job ids and the inbox file each came from, for an interrupted report.</summary>
        private readonly Dictionary<string, string> _handedOut = new Dictionary<string, string>();

        public PanelServer(string folder, string prefix)
        {
            _folder = folder;
            _listener.Prefixes.Add(prefix);
        }

        public static void Main(string[] args)
        {
            var folder = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ornek");
            var prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:5080/";
            using (var server = new PanelServer(folder, prefix))
            {
                server.Start();
                Console.WriteLine("ValsavanPos stand-in: " + prefix + " (veri: " + Path.GetFullPath(folder) + ")");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "jobs", "sent"));
            Directory.CreateDirectory(Path.Combine(_folder, "results"));
            _listener.Start();
            new Thread(() =>
            {
                // One request at a time: the inbox and the sessions need no other guard.
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); }
                    catch (Exception) { return; }
                    Handle(context);
                }
            }) { IsBackground = true, Name = "ValsavanPosStub" }.Start();
        }

        private void Handle(HttpListenerContext context)
        {
            int status;
            JToken reply;
            try
            {
                var path = context.Request.Url.AbsolutePath.TrimEnd('/');
                var text = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                var body = text.Trim().Length > 0 ? JObject.Parse(text) : new JObject();
                var panel = JObject.Parse(File.ReadAllText(Path.Combine(_folder, "panel.json")));
                (status, reply) = path.EndsWith("/wired/login") ? Login(panel, body) : Wired(panel, path, body, context.Request.Headers["Authorization"]);
            }
            catch (Exception ex)
            {
                (status, reply) = Error(500, ex.Message);
            }
            var bytes = Encoding.UTF8.GetBytes(reply.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            try
            {
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (IOException) { }   // the client went away (a cancelled request) before the answer
        }

        private (int, JToken) Login(JObject panel, JObject body)
        {
            string tenantHost = (string)body["tenant"], username = (string)body["username"], password = (string)body["password"];
            string branchId = (string)body["branchId"];
            if (string.IsNullOrEmpty(tenantHost) || string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                return Error(400, "İşletme adresi, kullanıcı adı ve şifre gerekli.");
            var tenant = Tenant(panel, tenantHost);
            if (tenant == null) return Error(400, "Bilinmeyen işletme adresi: " + tenantHost + ".");
            var user = tenant["users"].FirstOrDefault(u => Same((string)u["username"], username));
            if (user == null || (string)user["password"] != password) return Error(401, "Kullanıcı adı ya da şifre hatalı.");
            if ((bool?)user["disabled"] == true) return Error(403, "Kullanıcı kapatılmış.");

            var allowed = user["branches"].Select(b => (string)b).ToList();
            var branches = tenant["branches"].Where(b => allowed.Contains((string)b["id"])).ToList();
            var list = new JArray(branches.Select(b => new JObject { ["id"] = b["id"], ["name"] = b["name"] }));
            if (string.IsNullOrEmpty(branchId) && branches.Count > 1) return (200, new JObject { ["branches"] = list });
            var branch = string.IsNullOrEmpty(branchId) ? branches.FirstOrDefault() : branches.FirstOrDefault(b => (string)b["id"] == branchId);
            if (branch == null) return Error(400, "Kullanıcının bu şubeye yetkisi yok.");

            var token = Guid.NewGuid().ToString("N");
            _sessions[token] = ((string)tenant["host"], (string)user["username"], (string)branch["id"]);
            return (200, new JObject
            {
                ["token"] = token, ["technician"] = (bool?)user["technician"] ?? false,
                ["branchId"] = branch["id"], ["branchName"] = branch["name"], ["branches"] = list,
            });
        }

        private (int, JToken) Wired(JObject panel, string path, JObject body, string authorization)
        {
            var token = (authorization ?? string.Empty).StartsWith("Bearer ") ? authorization.Substring(7) : string.Empty;
            if (!_sessions.TryGetValue(token, out var session)) return Error(401, "Oturum geçersiz; yeniden giriş yapın.");
            var tenant = Tenant(panel, session.Tenant);
            if (tenant == null) return Error(401, "Oturum geçersiz; yeniden giriş yapın.");
            if ((bool?)tenant["wiredEnabled"] != true) return Error(404, "Bu işletmede kablolu cihaz desteği kapalı.");
            var devices = (JArray)tenant["branches"].First(b => (string)b["id"] == session.Branch)["devices"];

            if (path.EndsWith("/wired/devices")) return (200, devices);
            if (path.EndsWith("/wired/poll"))
            {
                var serial = (string)body["serial"] ?? string.Empty;
                var device = devices.FirstOrDefault(d => serial.Length > 0 && Same((string)d["serial"], serial));
                return (200, new JObject
                {
                    ["allowed"] = device != null,
                    ["message"] = device != null ? string.Empty : "Cihaz " + serial + " bu şubenin kablolu cihazları arasında yok; panelden ekleyin.",
                    ["nextPollSeconds"] = tenant["nextPollSeconds"] ?? 5,
                    ["config"] = tenant["config"],
                    ["device"] = device,
                    ["job"] = device != null ? NextJob(serial) : null,
                });
            }
            if (path.EndsWith("/wired/results"))
            {
                var jobId = (string)body["jobId"];
                File.WriteAllText(Path.Combine(_folder, "results", jobId + ".json"), body.ToString(), Encoding.UTF8);
                Console.WriteLine("Sonuç {0} ({1}): {2} — {3} (Z {4} / Fiş {5})",
                    jobId, body["serial"], body["outcome"], body["message"], body["zNo"], body["fNo"]);
                if ((string)body["outcome"] == "interrupted" && jobId != null && _handedOut.TryGetValue(jobId, out var name)
                    && File.Exists(Path.Combine(_folder, "jobs", "sent", name)))
                {
                    // The job was not finished: back to the inbox, so the next poll hands it out again.
                    File.Move(Path.Combine(_folder, "jobs", "sent", name), Path.Combine(_folder, "jobs", name));
                    Console.WriteLine("İş yeniden kuyrukta: " + name);
                }
                return (200, new JObject());
            }
            return Error(404, "Bilinmeyen adres: " + path);
        }

        /// <summary>The oldest inbox job for this serial (or for any register), moved to jobs/sent/.</summary>
        private JToken NextJob(string serial)
        {
            var inbox = new DirectoryInfo(Path.Combine(_folder, "jobs"));
            foreach (var file in inbox.GetFiles("*.json").OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name))
            {
                var job = JObject.Parse(File.ReadAllText(file.FullName, Encoding.UTF8));
                var target = (string)job["serial"] ?? string.Empty;
                if (target.Length > 0 && !Same(target, serial)) continue;
                var sent = Path.Combine(inbox.FullName, "sent", file.Name);
                File.Delete(sent);
                file.MoveTo(sent);
                if ((string)job["jobId"] != null) _handedOut[(string)job["jobId"]] = file.Name;
                Console.WriteLine("İş verildi: " + file.Name + " → " + serial);
                return job;
            }
            return null;
        }

        private static JToken Tenant(JObject panel, string host) =>
            panel["tenants"].FirstOrDefault(t => Same((string)t["host"], host.Trim()));

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static (int, JToken) Error(int status, string message) => (status, new JObject { ["message"] = message });

        public void Dispose() => _listener.Close();
    }
}
