/*
 * Checks FiscalJob.Parse, JobPlanner.Validate and JobPlanner.Plan on small JSON jobs. It covers
 * payment kinds and lira-to-hundredths amounts, the Turkish refusal messages for jobs that must
 * not print, and how lines map to departments of the DeviceTables from Tables. The assembly
 * attribute turns off parallel runs for the whole test assembly. That keeps the classes that use
 * AgentSettings.DataDirectory from touching it at once.
 */
using System.Linq;
using QuariRel.Core.Fiscal;
using QuariRel.Core.Jobs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuariRel.Tests
{
    public class JobRulesTests
    {
        /// <summary>
        /// Tax rates are in hundredths of a percent: index 0..3 gives 0, 1%, 10% and 20%. GENEL
        /// uses index 3 (20%), while GIDA and YEMEK use index 2 (10%). Only YEMEK is marked for
        /// meal vouchers.
        /// </summary>
        internal static DeviceTables Tables()
        {
            var t = new DeviceTables();
            t.TaxRates.AddRange(new[] { 0, 100, 1000, 2000 });
            t.Departments.Add(new DeviceDepartment { Index = 1, Name = "GENEL", TaxIndex = 3 });
            t.Departments.Add(new DeviceDepartment { Index = 2, Name = "GIDA", TaxIndex = 2 });
            t.Departments.Add(new DeviceDepartment { Index = 3, Name = "YEMEK", TaxIndex = 2, MealVoucher = true });
            return t;
        }

        [Fact]
        public void Parse_reads_payment_kinds_groups_and_charge_in_lira()
        {
            var job = FiscalJob.Parse(@"{""id"":""j2"",""charge"":12.345,""items"":[],""payments"":[
                {""type"":""SYS_NAKIT"",""amount"":100},{""type"":""X"",""group"":""card"",""amount"":200},
                {""type"":""YEMEK_KARTI"",""provider"":""Edenred"",""amount"":300},{""type"":""CEK"",""amount"":1}]}");
            // SYS_NAKIT maps to cash, the unknown type X with group card to card, and YEMEK_KARTI
            // to meal. CEK, with no group, falls to Other.
            Assert.Equal(new[] { PaymentKind.Cash, PaymentKind.Card, PaymentKind.Meal, PaymentKind.Other }, job.Payments.Select(p => p.Kind).ToArray());
            // The provider comes back lower-cased.
            Assert.Equal("edenred", job.Payments[2].Provider);
            // Charge is in lira: 12.345 becomes 1234.5 hundredths and is rounded up to 1235.
            Assert.Equal(1235, job.ExpectedTotal);

            // Without a payments array, paymentType and charge make one payment for the whole
            // charge (50 lira to 5000). reference fills JobId when jobId is absent.
            var single = FiscalJob.Parse(@"{""reference"":""r9"",""paymentType"":""KART"",""charge"":50,""items"":[]}");
            Assert.Equal("r9", single.JobId);
            var payment = Assert.Single(single.Payments);
            Assert.Equal(PaymentKind.Card, payment.Kind);
            Assert.Equal(5000, payment.Amount);
        }

        /// <summary>
        /// The line totals 2 × 1500 = 3000, which the default cash payment covers exactly. top is
        /// spliced before items and must carry its own trailing comma. item fields follow taxRate,
        /// so a repeated taxRate key overrides the 20.
        /// </summary>
        internal static string Job(string top = "", string item = "", string payment = @"""type"":""CASH"",""amount"":3000") =>
            @"{""jobId"":""j1""," + top + @"""items"":[{""title"":""Çay"",""quantity"":2,""unitAmount"":1500,""taxRate"":20," + item +
            @"}],""payments"":[{" + payment + "}]}";

        /// <summary>
        /// Against the 3000 total, cash 2000 falls short, card 3500 goes over, and charge 25 lira
        /// (2500) disagrees with the lines. Only the start of each message is compared.
        /// </summary>
        [Theory]
        [InlineData("", @"""quantity"":0", null, "1. satırın adedi ya da fiyatı geçersiz.")]
        [InlineData("", @"""taxRate"":null", null, "1. satırın KDV oranı yok.")]
        [InlineData("", @"""discount"":3000", null, "1. satırın indirimi geçersiz.")]
        [InlineData(@"""discount"":3000,", "", null, "Fiş indirimi geçersiz.")]
        [InlineData("", "", @"""type"":""CASH"",""amount"":2000", "Ödemeler (20,00 TL) fiş tutarından (30,00 TL) az.")]
        [InlineData("", "", @"""type"":""CARD"",""amount"":3500", "Kart / yemek kartı ödemesi fiş tutarını aşamaz")]
        [InlineData(@"""charge"":25,", "", null, "Tutar uyuşmuyor: satırlar 30,00 TL, fiş 25,00 TL.")]
        [InlineData(@"""serial"":""AB 99"",", "", null, "Bu fiş AB 99 seri numaralı cihaz için")]
        [InlineData(@"""kind"":""refund"",", "", null, "Bilinmeyen iş tipi: refund.")]
        [InlineData(@"""documentType"":""e-arsiv"",", "", null, "Bilgi fişi için belge numarası yok.")]
        [InlineData(@"""documentType"":""e-fatura"",""invoiceNo"":""ABC2026000000001"",", "", null, "Bilgi fişi için carinin 10 haneli")]
        public void Validate_refuses_what_the_register_must_not_print(string top, string item, string payment, string expected)
        {
            // A null payment keeps Job's default cash payment of 3000.
            var job = FiscalJob.Parse(payment == null ? Job(top, item) : Job(top, item, payment));
            Assert.StartsWith(expected, JobPlanner.Validate(job, "JH20000001"));
        }

        [Fact]
        public void Validate_accepts_a_sale_and_a_cancel()
        {
            // A cancel passes with no items or payments; a null result means no error.
            Assert.Null(JobPlanner.Validate(FiscalJob.Parse(Job()), "JH20000001"));
            Assert.Null(JobPlanner.Validate(FiscalJob.Parse(@"{""jobId"":""c1"",""kind"":""Cancel""}"), "JH20000001"));
        }

        [Fact]
        public void Plan_finds_the_department_by_rate_and_prefers_meal_with_a_meal_payment()
        {
            // Rate 20 matches tax index 3, which gives department 1 (GENEL). Count and unit price
            // pass through as unsigned values.
            var plan = JobPlanner.Plan(FiscalJob.Parse(Job()), Tables(), out var error);
            Assert.Null(error);
            Assert.Equal(1, plan.Items[0].DepartmentIndex);
            Assert.Equal(2u, plan.Items[0].Count);
            Assert.Equal(1500u, plan.Items[0].UnitAmount);

            var meal = FiscalJob.Parse(@"{""jobId"":""m"",""items"":[{""title"":""Menü"",""unitAmount"":1000,""taxRate"":10}],
                ""payments"":[{""type"":""MEAL"",""amount"":1000}]}");
            // GIDA and YEMEK both carry 10%. A meal payment picks YEMEK (3), and the same job
            // switched to cash picks GIDA (2).
            Assert.Equal(3, JobPlanner.Plan(meal, Tables(), out _).Items[0].DepartmentIndex);
            meal.Payments[0].Kind = PaymentKind.Cash;
            Assert.Equal(2, JobPlanner.Plan(meal, Tables(), out _).Items[0].DepartmentIndex);
        }

        [Fact]
        public void Plan_sends_a_fractional_quantity_as_one_gross_line()
        {
            // The quantity is a string with a decimal comma.
            var job = FiscalJob.Parse(@"{""jobId"":""f"",""items"":[{""title"":""Elma"",""quantity"":""1,25"",""unitAmount"":1999,""taxRate"":20}]}");
            var item = JobPlanner.Plan(job, Tables(), out _).Items.Single();
            Assert.Equal("1,25 x Elma", item.Name);
            Assert.Equal(1u, item.Count);
            // 1.25 × 1999 = 2498.75, rounded to 2499. It is sent as a single count-1 line, with
            // the quantity moved into the name.
            Assert.Equal(2499u, item.UnitAmount);
        }

        [Fact]
        public void Plan_names_the_missing_rate_and_the_rates_the_register_has()
        {
            var job = FiscalJob.Parse(Job(item: @"""taxRate"":8"));
            Assert.Null(JobPlanner.Plan(job, Tables(), out var error));
            // The table's 0 and 1% rates are not listed; only 10% and 20%, the rates the
            // departments use, appear.
            Assert.Equal("Cihazda %8 KDV'li departman yok (Çay). Cihazdaki oranlar: %10, %20.", error);
        }
    }
}
