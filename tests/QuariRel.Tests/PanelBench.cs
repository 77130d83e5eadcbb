/*
 * Runs a PanelServer over its own temporary directory, seeded with a copy of the sample
 * panel.json. Tests can change panel data and read results without touching the sample or each
 * other. Tests talk to the server through files: Queue writes into jobs, EditPanel rewrites
 * panel.json, and Result reads from results. Dispose stops the server and deletes the directory.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using ValsavanPosStub;

namespace QuariRel.Tests
{
    /// <summary>The ValsavanPos stand-in on a free loopback port, over a copy of its sample data.</summary>
    internal sealed class PanelBench : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each bench's directory separate.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "quarirel-panel-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        private PanelServer _server;

        public PanelBench()
        {
            var sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ornek");
            Directory.CreateDirectory(Dir);
            File.Copy(Path.Combine(sample, "panel.json"), Path.Combine(Dir, "panel.json"));
            // Binding to port 0 makes the OS choose a free loopback port, which is read back and
            // then released for PanelServer.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            Start();
        }

        /// <summary>
        /// Each Start makes a new PanelServer on the same Url and directory, so Stop then Start
        /// restarts it with its data.
        /// </summary>
        public void Start()
        {
            _server = new PanelServer(Dir, Url);
            _server.Start();
        }

        public void Stop() => _server.Dispose();

        /// <summary>Puts a sample job (ornek-isler/NAME.json) into the inbox under a new id.</summary>
        public void Queue(string sample, string jobId)
        {
            var job = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ornek", "ornek-isler", sample + ".json")));
            job["jobId"] = jobId;
            // File.WriteAllText creates no folders, so Dir/jobs must already exist.
            File.WriteAllText(Path.Combine(Dir, "jobs", jobId + ".json"), job.ToString());
        }

        public void EditPanel(Action<JObject> edit)
        {
            var path = Path.Combine(Dir, "panel.json");
            var panel = JObject.Parse(File.ReadAllText(path));
            edit(panel);
            // The whole file is read, edited and written back; the server sees the change only
            // through this file.
            File.WriteAllText(path, panel.ToString());
        }

        public JObject Result(string jobId)
        {
            var path = Path.Combine(Dir, "results", jobId + ".json");
            // This returns null when no result has been stored for that id.
            return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : null;
        }

        public void Dispose()
        {
            Stop();
            Directory.Delete(Dir, true);
        }
    }
}
