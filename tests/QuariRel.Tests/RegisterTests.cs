using System.Linq;
using System.Threading;
using QuariRel.Core.Fiscal;
using QuariRel.Core.Jobs;
using QuariRel.Core.Storage;
using Xunit;

namespace QuariRel.Tests
{
    public class RegisterTests
    {
        /// <summary>
        /// Elma 1.25 × 1999 = 2499, Ekmek 800, Çay 2 × 1500 − 500 = 2500, making 5799. The receipt
        /// discount of 299 brings it to 5500. The payments of 3 × 2000 = 6000 leave 500 in change.
        /// </summary>
        internal const string Sale = @"{""jobId"":""s1"",""discount"":299,""items"":[
            {""title"":""Elma"",""quantity"":""1,25"",""unitAmount"":1999,""taxRate"":10},
            {""title"":""Ekmek"",""unitAmount"":800,""taxRate"":1},
            {""title"":""Çay"",""quantity"":2,""unitAmount"":1500,""taxRate"":20,""discount"":500}],
            ""payments"":[{""type"":""MEAL"",""provider"":""sodexo"",""amount"":2000},{""type"":""CARD"",""amount"":2000},{""type"":""CASH"",""amount"":2000}],
            ""footer"":[""Afiyet olsun""]}";

        /// <summary>
        /// 3 × 500 = 1500, paid exactly, with no change.
        /// </summary>
        private const string Cash = @"{""jobId"":""n1"",""items"":[{""title"":""Su"",""quantity"":3,""unitAmount"":500,""taxRate"":1}],
            ""payments"":[{""type"":""CASH"",""amount"":1500}]}";

        [Fact]
        public void A_sale_prints_with_discounts_meal_card_and_cash_with_change()
        {
            using var bench = new RegisterBench();
            Assert.Equal(0u, bench.Connect());
            var result = bench.Run(Sale);

            Assert.Equal(JobOutcome.Done, result.Outcome);
            // A fresh register prints its first receipt as Z 1, F 1.
            Assert.Equal((1, 1), (result.ZNo, result.FNo));
            Assert.Equal(5500, result.Total);
            Assert.Equal(6000, result.Paid);
            Assert.Equal(new[] { "yemek", "kart", "nakit" }, result.Payments.Select(p => p.Type).ToArray());
            // The meal payment is reported under the register's meal app name, not the provider
            // name as sent.
            Assert.Equal("PLUXEE", result.Payments[0].Name);
            var paper = bench.Paper;
            Assert.Contains("1,25 x Elma", paper);
            Assert.Contains("FIS INDIRIMI", paper);
            Assert.Contains("PARA USTU", paper);
            Assert.Contains("Afiyet olsun", paper);
            // After success no ticket is left open and the journal is cleared.
            Assert.Null(bench.Read().Ticket);
            Assert.Null(bench.Journal.Load());
        }

        [Fact]
        public void An_invoice_info_receipt_carries_its_document()
        {
            using var bench = new RegisterBench();
            bench.Connect();
            // The document type is matched without accents or case, and the invoice number is
            // uppercased on paper. Spaces are removed from the tax number, which leaves the 10
            // digits.
            var result = bench.Run(Cash.Replace(@"{""jobId"":""n1"",",
                @"{""jobId"":""i1"",""documentType"":""e-Arşiv"",""invoiceNo"":""gib2026000000012"",""customer"":{""taxNo"":""123 456 7890""},"));
            Assert.Equal(JobOutcome.Done, result.Outcome);
            Assert.Equal("e-arsiv", result.Document);
            Assert.Contains("BILGI FISI  E-ARSIV GIB2026000000012", bench.Paper);
            Assert.Contains("VKN/TCKN 1234567890", bench.Paper);
        }

        [Fact]
        public void A_cancel_job_voids_the_open_ticket_and_its_payments()
        {
            using var bench = new RegisterBench();
            bench.Connect();
            // The open ticket holds a 1000 item with 300 + 200 cash, and both payments must be
            // voided with it.
            bench.OpenTicket(300, 200);
            var result = bench.Run(@"{""jobId"":""c1"",""kind"":""cancel""}");
            Assert.Equal(JobOutcome.Done, result.Outcome);
            Assert.Equal("Açık fiş iptal edildi.", result.Message);
            Assert.Null(bench.Read().Ticket);
            Assert.Contains("FIS IPTAL EDILDI", bench.Paper);
            // A cancel with nothing open still ends Done, with a message.
            Assert.Equal("Cihazda açık fiş yok.", bench.Run(@"{""jobId"":""c2"",""kind"":""cancel""}").Message);
        }

        [Fact]
        public void Resume_finishes_an_open_ticket_without_repeating_items_or_payments()
        {
            using var bench = new RegisterBench();
            bench.Connect();
            // The ticket already holds the item and the first 400. Step "odemeler" makes the
            // runner send only the remaining 600.
            var handle = bench.OpenTicket(400);
            var progress = new JobProgress
            {
                JobId = "r1", Step = "odemeler", Handle = handle,
                JobJson = @"{""jobId"":""r1"",""items"":[{""title"":""Su"",""unitAmount"":1000,""taxRate"":20}],
                    ""payments"":[{""type"":""CASH"",""amount"":400},{""type"":""CASH"",""amount"":600}]}"
            };
            var result = bench.Runner.Resume(progress, CancellationToken.None);

            Assert.Equal(JobOutcome.Done, result.Outcome);
            Assert.Equal(1000, result.Total);
            Assert.Equal(new[] { 400L, 600L }, result.Payments.Select(p => p.Amount).ToArray());
            Assert.Single(bench.Paper.Split('\n'), l => l.StartsWith("Su "));
        }

        [Fact]
        public void A_payment_free_foreign_ticket_is_voided_but_one_with_payments_is_left_to_the_cashier()
        {
            using var bench = new RegisterBench();
            bench.Connect();
            // A foreign ticket without payments is voided, and the job then prints.
            bench.OpenTicket();
            Assert.Equal(JobOutcome.Done, bench.Run(Cash).Outcome);
            Assert.Contains("FIS IPTAL EDILDI", bench.Paper);

            // With a payment on it, the ticket stays open for the cashier and the job waits as
            // NeedsAttention.
            bench.OpenTicket(100);
            var result = bench.Run(Cash.Replace("n1", "n2"));
            Assert.Equal(JobOutcome.NeedsAttention, result.Outcome);
            Assert.Equal("n2", result.JobId);
            Assert.NotNull(bench.Read().Ticket);
        }

        [Fact]
        public void Connect_reports_a_wrong_address_refuses_another_serial_and_finds_the_usb_port()
        {
            using var bench = new RegisterBench();
            Assert.NotEqual(0u, bench.Connect(new ConnectionPlan { Tcp = true, Ip = "127.0.0.2", Port = 7500 }));
            Assert.Equal("Cihaza bağlanılamadı (Wi-Fi 127.0.0.2:7500): Zaman aşımı.", bench.Session.LastError);
            Assert.False(bench.Session.Paired);

            // The register pairs as JH20000001, so asking for JH20000002 is refused after
            // connecting.
            Assert.NotEqual(0u, bench.Connect(serial: "JH20000002"));
            Assert.StartsWith("Bağlanan cihaz JH20000001, seçilen cihaz JH20000002.", bench.Session.LastError);

            // For a serial link the last COM port is tried, and tax rates and meal apps are read
            // on connect.
            Assert.Equal(0u, bench.Connect(new ConnectionPlan { Tcp = false, BaudRate = 115200 }, "JH20000001", "COM3"));
            Assert.Equal("COM3", bench.Session.FoundComPort);
            Assert.Contains(2000, bench.Session.Tables.TaxRates);
            Assert.Equal(3, bench.Session.MealApps.Count);
        }

        // ------------------------------------------------------------ error paths the jobs rest on

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void An_uncertain_item_answer_is_checked_against_the_ticket_before_a_resend(bool reached)
        {
            using var bench = new RegisterBench(scripted: true);
            // With BatchSize 0 the items go through ItemSale, the command the script intercepts.
            bench.Options.BatchSize = 0;
            bench.Connect();
            // Whether or not the item reached the register, it must be printed exactly once.
            bench.Scripted.Script.Add(("ItemSale", reached, FiscalCodes.DllTimeout));
            var result = bench.Run(Cash);
            Assert.Equal(JobOutcome.Done, result.Outcome);
            Assert.Single(bench.Paper.Split('\n'), l => l.StartsWith("Su "));
            Assert.Equal(1500, result.Total);
        }

        [Fact]
        public void An_uncertain_payment_is_confirmed_from_the_ticket_and_never_sent_twice()
        {
            using var bench = new RegisterBench(scripted: true);
            bench.Connect();
            // The payment reached the register but its answer timed out. Reading the ticket must
            // confirm it without sending it again.
            bench.Scripted.Script.Add(("Payment", true, FiscalCodes.DllTimeout));
            var result = bench.Run(Cash);
            Assert.Equal(JobOutcome.Done, result.Outcome);
            Assert.Equal(1, bench.Scripted.Payments);
            Assert.Contains("Ödeme yanıtı gecikti; ödeme cihazdan doğrulandı.", result.Notes);
        }

        [Theory]
        [InlineData("ItemSale", "Ürün 1/1")]
        [InlineData("Payment", "Nakit ödeme")]
        public void A_command_lost_with_the_handle_is_not_sent_again_while_the_ticket_cannot_be_read(string command, string status)
        {
            using var bench = new RegisterBench(scripted: true);
            bench.Options.BatchSize = 0;
            bench.Connect();
            // The command reaches the register but answers 2317. Once its status shows, the next
            // GetTicket times out, so the runner cannot tell whether the command took effect.
            bench.Scripted.Script.Add((command, true, 2317));
            bench.OnStatus = s => { if (s.StartsWith(status)) bench.Scripted.Script.Add(("GetTicket", false, FiscalCodes.DllTimeout)); };
            var result = bench.Run(Cash);
            // The runner stops instead of resending. The journal keeps the job, so it can be
            // resumed later.
            Assert.Equal(JobOutcome.Interrupted, result.Outcome);
            var ticket = bench.Read().Ticket;
            Assert.Single(ticket.Items);
            Assert.True(ticket.Payments.Count <= 1);
            Assert.Equal("n1", bench.Journal.Load().JobId);
        }

        [Fact]
        public void A_busy_register_is_waited_out_and_the_payment_goes_once()
        {
            using var bench = new RegisterBench(scripted: true);
            bench.Connect();
            // Two busy answers that never reach the register. The payment is then sent for real
            // only once.
            bench.Scripted.Script.Add(("Payment", false, FiscalCodes.DllBusy));
            bench.Scripted.Script.Add(("Payment", false, FiscalCodes.DllBusy));
            var result = bench.Run(Cash);
            Assert.Equal(JobOutcome.Done, result.Outcome);
            Assert.Equal(1, bench.Scripted.Payments);
            Assert.Single(result.Payments);
            Assert.Contains("Cihaz meşgul — ana ekrana dönün.", bench.Statuses);
        }

        [Fact]
        public void Paper_out_is_waited_out_and_noted()
        {
            using var bench = new RegisterBench();
            bench.Connect();
            bench.OnStatus = s => { if (s.StartsWith("Toplamlar")) bench.Edit(r => r.PaperOut = true); };
            // The first wait puts the paper back, so the receipt goes on.
            bench.OnWait = () => { bench.Edit(r => r.PaperOut = false); return true; };
            var result = bench.Run(Cash);
            Assert.Equal(JobOutcome.Done, result.Outcome);
            Assert.Contains("Kağıt bitti; kağıt takıldıktan sonra fiş devam etti.", result.Notes);
            Assert.Contains("Kağıt bitti — cihaza kağıt takın.", bench.Statuses);
        }

        [Fact]
        public void A_register_that_lost_the_handle_is_started_again_and_the_ticket_goes_on()
        {
            using var bench = new RegisterBench();
            bench.Connect();
            // A changed handle on the open ticket reads as a register restart. The runner starts
            // again and carries the ticket on under the new handle.
            bench.OnStatus = s => { if (s.StartsWith("Toplamlar")) bench.Edit(r => r.Ticket.Handle = 5555); };
            var result = bench.Run(Cash);
            Assert.Equal(JobOutcome.Done, result.Outcome);
            Assert.Contains("Cihaz yeniden başladı; fiş yeni numarayla sürdürüldü.", result.Notes);
        }
    }
}
