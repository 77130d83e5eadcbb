using System.Linq;
using System.Threading;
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
        public void Login_asks_for_a_branch_then_signs_in_to_the_chosen_one()
        {
            using var panel = new PanelBench();
            using var api = new ValsavanPosApi(panel.Url, "Windows · QuariRel v1.0.0");
            var first = api.LoginAsync("ornekkafe", "kasiyer", "kasa1234", "", None).Result;
            Assert.True(first.RequiresBranchSelection);
            Assert.Equal(new[] { "Merkez", "Sahil" }, first.Branches.Select(b => b.Name).ToArray());
            Assert.False(api.HasSession);

            var second = api.LoginAsync("ornekkafe", "kasiyer", "kasa1234", first.Branches[1].Id, None).Result;
            Assert.False(second.RequiresBranchSelection);
            Assert.Equal(("sahil", "Sahil"), (second.BranchId, second.BranchName));
            Assert.True(api.HasSession);
            Assert.False(api.Technician);
            Assert.Equal(new[] { "JH20000001", "JH20000002" }, api.DevicesAsync(None).Result.Select(d => d.Serial).ToArray());
        }

        [Theory]
        [InlineData("ornekkafe", "kasiyer", "yanlis", 401, "Kullanıcı adı ya da şifre hatalı.")]
        [InlineData("ornekkafe", "eski", "eski1234", 403, "Kullanıcı kapatılmış.")]
        [InlineData("baska", "kasiyer", "kasa1234", 400, "Bilinmeyen işletme adresi: baska.")]
        public void A_refused_login_is_an_ApiException_with_the_status(string tenant, string user, string password, int status, string message)
        {
            using var panel = new PanelBench();
            using var api = new ValsavanPosApi(panel.Url, "test");
            var ex = Assert.IsType<ApiException>(Assert.Throws<System.AggregateException>(() => api.LoginAsync(tenant, user, password, "merkez", None).Wait()).InnerException);
            Assert.Equal((status, message), (ex.Status, ex.Message));
            Assert.Equal(status == 401, ex.AuthLost);
        }

        [Fact]
        public void An_unreachable_server_is_an_ApiException_with_status_0()
        {
            var panel = new PanelBench();
            panel.Dispose();
            using var api = new ValsavanPosApi(panel.Url, "test");
            var ex = Assert.IsType<ApiException>(Assert.Throws<System.AggregateException>(() => api.LoginAsync("ornekkafe", "kasiyer", "kasa1234", "merkez", None).Wait()).InnerException);
            Assert.Equal(0, ex.Status);
        }

        [Fact]
        public void A_poll_hands_a_job_out_once_only_to_a_register_of_the_branch()
        {
            using var panel = new PanelBench();
            using var api = new ValsavanPosApi(panel.Url, "test");
            api.LoginAsync("ornekkafe", "kasiyer", "kasa1234", "merkez", None).Wait();
            panel.Queue("nakit-satis", "p1");

            var stranger = api.PollAsync(new JObject { ["serial"] = "JH29999999" }, None).Result;
            Assert.False(stranger.Allowed);
            Assert.StartsWith("Cihaz JH29999999 bu şubenin", stranger.Message);
            Assert.Null(stranger.JobJson);

            var first = api.PollAsync(new JObject { ["serial"] = "JH20000001" }, None).Result;
            Assert.True(first.Allowed);
            Assert.Equal("127.0.0.1", first.Device.Ip);
            Assert.Equal(30, (int)first.Config["batchSize"]);
            Assert.Equal("p1", QuariRel.Core.Jobs.FiscalJob.Parse(first.JobJson).JobId);
            Assert.Null(api.PollAsync(new JObject { ["serial"] = "JH20000001" }, None).Result.JobJson);

            panel.EditPanel(p => p["tenants"][0]["wiredEnabled"] = false);
            var off = Assert.IsType<ApiException>(Assert.Throws<System.AggregateException>(() => api.PollAsync(new JObject(), None).Wait()).InnerException);
            Assert.Equal(404, off.Status);
        }

        [Fact]
        public void A_report_reaches_the_server_results()
        {
            using var panel = new PanelBench();
            using var api = new ValsavanPosApi(panel.Url, "test");
            api.LoginAsync("ornekkafe", "kasiyer", "kasa1234", "merkez", None).Wait();
            var result = new JobResult { JobId = "r1", Outcome = JobOutcome.NeedsAttention, ZNo = 3, FNo = 41, Total = 1500 };
            result.Payments.Add(new ResultPayment { Type = "nakit", Name = "NAKIT", Amount = 2000 });
            api.ReportAsync(result, "JH20000001", None).Wait();

            var saved = panel.Result("r1");
            Assert.Equal("needs-attention", (string)saved["outcome"]);
            Assert.Equal(("JH20000001", 3, 41, 1500L), ((string)saved["serial"], (int)saved["zNo"], (int)saved["fNo"], (long)saved["total"]));
            Assert.Equal("nakit", (string)saved["payments"][0]["type"]);

            api.SignOut();
            Assert.True(Assert.IsType<ApiException>(Assert.Throws<System.AggregateException>(() => api.ReportAsync(result, "JH20000001", None).Wait()).InnerException).AuthLost);
        }
    }
}
