/*
 * Builds an AgentHost wired to a PanelBench and a RegisterBench for the end-to-end tests, with
 * settings loaded from the shared data directory and pointed at the panel's URL and tenant. A test
 * constructs it, optionally adjusts settings through prepare, then calls Start and usually Login,
 * and polls for results with WaitFor. Dispose shuts down the host, register and panel, then
 * deletes the saved files again. Each bench therefore starts and ends with no stored settings,
 * open job, results or log folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using QuariRel.Core.Config;
using QuariRel.Windows;
using Xunit;

namespace QuariRel.Tests
{
    /// <summary>
    /// AgentHost as Entry joins it, without the window, with both stand-ins. It shares
    /// AgentSettings.DataDirectory, which it clears before and after.
    /// </summary>
    internal sealed class AgentBench : IDisposable
    {
        public readonly PanelBench Panel = new PanelBench();
        public readonly RegisterBench Register = new RegisterBench();
        public readonly AgentSettings Settings;
        public AgentHost Host;

        public AgentBench(Action<AgentSettings> prepare = null)
        {
            // Clear runs before Load, so Load cannot pick up settings an earlier test saved.
            Clear();
            // This sets a one-second poll interval for the first tenant in panel.json before the
            // host exists.
            Panel.EditPanel(p => p["tenants"][0]["nextPollSeconds"] = 1);
            Settings = AgentSettings.Load();
            Settings.ApiBaseUrl = Panel.Url;
            Settings.TenantHost = "ornekkafe";
            // prepare runs last, so it can override the URL and tenant set above or add a saved
            // login as StoredLogin does.
            prepare?.Invoke(Settings);
        }

        public AgentBench Start()
        {
            Host = new AgentHost(Settings);
            Host.Start();
            return this;
        }

        public AgentBench Login(string branchId = "merkez")
        {
            // Wait blocks the test thread until the login ends; a failure comes out wrapped in an
            // AggregateException.
            Host.LoginAsync("kasiyer", "kasa1234", branchId).Wait();
            return this;
        }

        /// <summary>A login and a register kept from an earlier run of the program.</summary>
        public static void StoredLogin(AgentSettings s)
        {
            s.Username = "kasiyer";
            // The password is kept only in its Secrets.Protect form, like the other saved login
            // fields.
            s.PasswordProtected = Secrets.Protect("kasa1234");
            s.BranchId = "merkez";
            s.BranchName = "Merkez";
            s.DeviceSerial = "JH20000001";
            s.DeviceIp = "127.0.0.1";
        }

        public static void WaitFor(Func<bool> done, string what)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                // The condition is checked every 100 ms; after 30 seconds the assert fails with a
                // message naming what was awaited.
                Assert.True(clock.Elapsed.TotalSeconds < 30, "Beklenen olmadı: " + what);
                Thread.Sleep(100);
            }
        }

        private static void Clear()
        {
            foreach (var name in new[] { "ayarlar.json", "acik-is.json", "sonuclar.json" })
                File.Delete(Path.Combine(AgentSettings.DataDirectory, name));
            var log = Path.Combine(AgentSettings.DataDirectory, "gunluk");
            if (Directory.Exists(log)) Directory.Delete(log, true);
        }

        public void Dispose()
        {
            // Host is null if Start was never called. The host closes before the register and
            // panel, and the files are cleared last.
            Host?.Dispose();
            Register.Dispose();
            Panel.Dispose();
            Clear();
        }
    }
}
