using System.IO;
using System.Linq;
using GmpSmart;
using QuariRel.Core.Config;
using QuariRel.Core.Fiscal;
using QuariRel.Core.Storage;
using QuariRel.Windows;
using Xunit;

namespace QuariRel.Tests
{
    public class AgentTests
    {
        /// <summary>
        /// The paper file gets one "FIS NO" line for each receipt, so a missing file means no
        /// receipts.
        /// </summary>
        private static int Receipts(AgentBench bench) =>
            File.Exists(Path.Combine(bench.Register.Dir, "yazarkasa-kagit.txt")) ? bench.Register.Paper.Split('\n').Count(l => l.Contains("FIS NO")) : 0;

        [Fact]
        public void After_login_a_job_is_polled_printed_and_reported()
        {
            using var bench = new AgentBench().Start().Login();
            bench.Panel.Queue("nakit-satis", "a1");
            AgentBench.WaitFor(() => bench.Panel.Result("a1") != null, "sonuç bildirimi");

            var result = bench.Panel.Result("a1");
            // On a fresh register Z is 1 and the first receipt takes FNo 0 + 1 = 1.
            Assert.Equal(("done", 1, 1), ((string)result["outcome"], (int)result["zNo"], (int)result["fNo"]));
            Assert.Equal("Bağlı — kasiyer / Merkez", bench.Host.Status.ValsavanPos);
            Assert.Equal("JH20000001", bench.Settings.DeviceSerial);
            Assert.Equal(1, Receipts(bench));
        }

        [Fact]
        public void A_panel_device_without_port_or_baud_rate_keeps_the_defaults()
        {
            using var bench = new AgentBench();
            bench.Panel.EditPanel(p => { var d = p["tenants"][0]["branches"][0]["devices"][0]; d["port"] = 0; d["baudRate"] = 0; });
            bench.Start().Login();
            bench.Panel.Queue("nakit-satis", "p0");
            AgentBench.WaitFor(() => (string)bench.Panel.Result("p0")?["outcome"] == "done", "basılan fiş");
            // A port or baud rate of 0 from the panel counts as unset, so 7500 and 115200 stay.
            Assert.Equal((7500, 115200), (bench.Settings.DevicePort, bench.Settings.DeviceBaudRate));
        }

        [Fact]
        public void A_job_that_cannot_be_read_is_reported_failed()
        {
            using var bench = new AgentBench().Start().Login();
            File.WriteAllText(Path.Combine(bench.Panel.Dir, "jobs", "b1.json"),
                @"{""jobId"":""b1"",""items"":[{""title"":""Su"",""unitAmount"":1e30,""taxRate"":1}]}");
            AgentBench.WaitFor(() => bench.Panel.Result("b1") != null, "okunamayan işin bildirimi");
            Assert.Equal("failed", (string)bench.Panel.Result("b1")["outcome"]);
            Assert.Equal(0, Receipts(bench));
        }

        [Fact]
        public void A_job_id_seen_before_is_reported_again_and_not_printed()
        {
            using var bench = new AgentBench().Start().Login();
            bench.Panel.Queue("nakit-satis", "a2");
            AgentBench.WaitFor(() => bench.Panel.Result("a2") != null, "ilk sonuç");
            // With the result gone, the panel waits for a second report of the same job. The agent
            // must resend fNo 1 without printing again.
            File.Delete(Path.Combine(bench.Panel.Dir, "results", "a2.json"));
            bench.Panel.Queue("nakit-satis", "a2");
            AgentBench.WaitFor(() => bench.Panel.Result("a2") != null, "ikinci bildirim");
            Assert.Equal(1, (int)bench.Panel.Result("a2")["fNo"]);
            Assert.Equal(1, Receipts(bench));
        }

        [Fact]
        public void A_result_the_server_did_not_get_is_sent_at_the_next_poll()
        {
            using var bench = new AgentBench(AgentBench.StoredLogin);
            // The result is stored as unreported before Start. StoredLogin lets the host poll
            // without calling Login.
            new ResultStore(AgentSettings.DataDirectory).Add(new JobResult { JobId = "eski-1", Outcome = JobOutcome.Done, FNo = 9 });
            bench.Start();
            AgentBench.WaitFor(() => bench.Panel.Result("eski-1") != null, "bekleyen sonucun bildirimi");
            Assert.Equal(9, (int)bench.Panel.Result("eski-1")["fNo"]);
            AgentBench.WaitFor(() => bench.Host.Results.Unreported().Count == 0, "gönderildi işareti");
        }

        [Fact]
        public void A_ticket_left_open_by_a_killed_program_is_resumed_at_start()
        {
            using var bench = new AgentBench(AgentBench.StoredLogin);
            // The open ticket already has its header and the one item, 3 × 500 = 1500, which
            // matches the journal's cash payment of 1500.
            bench.Register.Edit(r => r.Ticket = new GmpSmartDll.Ticket
            {
                Handle = 77, ZNo = 1, FNo = 1, EJNo = 1, Flags = GmpSmartDll.FlagHeader,
                Items = { new GmpSmartDll.Item { Name = "Su", Department = 2, UnitAmount = 500, Count = 3 } },
            });
            new FileJobJournal(AgentSettings.DataDirectory).Save(new JobProgress
            {
                JobId = "k1", Step = "urunler", Handle = 77, ItemsSent = 1,
                JobJson = @"{""jobId"":""k1"",""items"":[{""title"":""Su"",""quantity"":3,""unitAmount"":500,""taxRate"":1}],""payments"":[{""type"":""CASH"",""amount"":1500}]}",
            });
            bench.Start();
            AgentBench.WaitFor(() => bench.Panel.Result("k1") != null, "sürdürülen fişin sonucu");
            Assert.Equal("done", (string)bench.Panel.Result("k1")["outcome"]);
            // Exactly one "Su " line shows the resumed job did not sell the item again. The "  3
            // x" line starts with spaces and is not counted.
            Assert.Single(bench.Register.Paper.Split('\n'), l => l.StartsWith("Su "));
            Assert.Null(bench.Host.Journal.Load());
        }
    }
}
