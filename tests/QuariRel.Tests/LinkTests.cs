/*
 * Exercises ValsavanPosApi against a fresh PanelBench in each test. It covers the two-step login
 * with branch choice, and how refusals and an unreachable server become ApiException. It also
 * covers how polling hands out queued jobs with device and config data, and how a reported
 * JobResult is stored by the panel. Polls and reports run after a login, and SignOut shows they
 * depend on that session.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using QuariRel.Core.Fiscal;
using QuariRel.Core.Link;
using Xunit;

namespace QuariRel.Tests
{
    public class LinkTests
    {
        private static readonly CancellationToken None = CancellationToken.None;

        [Fact]
        public async Task Login_asks_for_a_branch_then_signs_in_to_the_chosen_one()
        {
            using var panel = new PanelBench();
            using var api = new ValsavanPosApi(panel.Url, "Windows · QuariRel v1.0.0");
            // An empty branch id for a user with two branches returns the branch list instead of a
            // session.
            var first = await api.LoginAsync("ornekkafe", "kasiyer", "kasa1234", "", None);
            Assert.True(first.RequiresBranchSelection);
            Assert.Equal(new[] { "Merkez", "Sahil" }, first.Branches.Select(b => b.Name).ToArray());
            Assert.False(api.HasSession);

            // Passing the chosen branch's Id completes the login and opens a session.
            var second = await api.LoginAsync("ornekkafe", "kasiyer", "kasa1234", first.Branches[1].Id, None);
            Assert.False(second.RequiresBranchSelection);
            Assert.Equal(("sahil", "Sahil"), (second.BranchId, second.BranchName));
            Assert.True(api.HasSession);
            Assert.False(api.Technician);
            Assert.Equal(new[] { "JH20000001", "JH20000002" }, (await api.DevicesAsync(None)).Select(d => d.Serial).ToArray());
        }

        [Theory]
        [InlineData("ornekkafe", "kasiyer", "yanlis", 401, "Kullanıcı adı ya da şifre hatalı.")]
        [InlineData("ornekkafe", "eski", "eski1234", 403, "Kullanıcı kapatılmış.")]
        [InlineData("baska", "kasiyer", "kasa1234", 400, "Bilinmeyen işletme adresi: baska.")]
        public async Task A_refused_login_is_an_ApiException_with_the_status(string tenant, string user, string password, int status, string message)
        {
            using var panel = new PanelBench();
            using var api = new ValsavanPosApi(panel.Url, "test");
            // Branch merkez is passed so the refusal comes from tenant, user or password and not
            // from branch choice.
            var ex = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync(tenant, user, password, "merkez", None));
            Assert.Equal((status, message), (ex.Status, ex.Message));
            // Only the 401 case sets AuthLost; 403 and 400 do not.
            Assert.Equal(status == 401, ex.AuthLost);
        }

        [Fact]
        public async Task An_unreachable_server_is_an_ApiException_with_status_0()
        {
            // The bench is disposed at once and kept only for its Url, where nothing is listening
            // any more.
            var panel = new PanelBench();
            panel.Dispose();
            using var api = new ValsavanPosApi(panel.Url, "test");
            var ex = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("ornekkafe", "kasiyer", "kasa1234", "merkez", None));
            // A connection failure has no HTTP status, so Status is 0.
            Assert.Equal(0, ex.Status);
        }

        [Fact]
        public async Task A_poll_hands_a_job_out_once_only_to_a_register_of_the_branch()
        {
            using var panel = new PanelBench();
            using var api = new ValsavanPosApi(panel.Url, "test");
            await api.LoginAsync("ornekkafe", "kasiyer", "kasa1234", "merkez", None);
            // Copies the nakit-satis sample into the inbox as job p1.
            panel.Queue("nakit-satis", "p1");

            // A serial outside the branch is refused with a message and no job, and p1 stays
            // queued for the next poll.
            var stranger = await api.PollAsync(new JObject { ["serial"] = "JH29999999" }, None);
            Assert.False(stranger.Allowed);
            Assert.StartsWith("Cihaz JH29999999 bu şubenin", stranger.Message);
            Assert.Null(stranger.JobJson);

            // The first allowed poll returns the device IP, the tenant config (batchSize 30) and
            // job p1. The repeat poll below gets no job.
            var first = await api.PollAsync(new JObject { ["serial"] = "JH20000001" }, None);
            Assert.True(first.Allowed);
            Assert.Equal("127.0.0.1", first.Device.Ip);
            Assert.Equal(30, (int)first.Config["batchSize"]);
            Assert.Equal("p1", QuariRel.Core.Jobs.FiscalJob.Parse(first.JobJson).JobId);
            Assert.Null((await api.PollAsync(new JObject { ["serial"] = "JH20000001" }, None)).JobJson);

            // With wiredEnabled off for the tenant, a poll fails with 404 whatever its body.
            panel.EditPanel(p => p["tenants"][0]["wiredEnabled"] = false);
            var off = await Assert.ThrowsAsync<ApiException>(() => api.PollAsync(new JObject(), None));
            Assert.Equal(404, off.Status);
        }

        [Fact]
        public async Task A_report_reaches_the_server_results()
        {
            using var panel = new PanelBench();
            using var api = new ValsavanPosApi(panel.Url, "test");
            await api.LoginAsync("ornekkafe", "kasiyer", "kasa1234", "merkez", None);
            var result = new JobResult { JobId = "r1", Outcome = JobOutcome.NeedsAttention, ZNo = 3, FNo = 41, Total = 1500 };
            result.Payments.Add(new ResultPayment { Type = "nakit", Name = "NAKIT", Amount = 2000 });
            await api.ReportAsync(result, "JH20000001", None);

            var saved = panel.Result("r1");
            // The outcome is stored kebab-cased, the serial comes from the call, and the numbers
            // are kept as sent.
            Assert.Equal("needs-attention", (string)saved["outcome"]);
            Assert.Equal(("JH20000001", 3, 41, 1500L), ((string)saved["serial"], (int)saved["zNo"], (int)saved["fNo"], (long)saved["total"]));
            Assert.Equal("nakit", (string)saved["payments"][0]["type"]);

            // After SignOut the same report fails with AuthLost.
            api.SignOut();
            Assert.True((await Assert.ThrowsAsync<ApiException>(() => api.ReportAsync(result, "JH20000001", None))).AuthLost);
        }
    }
}
