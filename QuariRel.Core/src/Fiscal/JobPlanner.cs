/*
 * Checks a fiscal job and turns it into lines for the device. Validate returns null when a job
 * passes, or otherwise a cashier-facing message for the first problem it finds. Plan finds a
 * device department for each line's tax rate and builds a JobPlan of items and their line
 * discounts; if no department matches, it sets error and returns null. Plan and ToItem do not
 * repeat the checks in Validate, and their unsigned casts give sensible values only for the
 * positive amounts that Validate enforces. JobResult, ResultPayment and BatchCommand carry results
 * and batched commands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuariRel.Core.Jobs;

namespace QuariRel.Core.Fiscal
{
    /// <summary>A job turned into what the device understands.</summary>
    public sealed class JobPlan
    {
        public List<DeviceItem> Items { get; } = new List<DeviceItem>();
        /// <summary>
        /// Runs parallel to Items: the discount at index i belongs to item i, and Plan adds both
        /// together.
        /// </summary>
        public List<long> Discounts { get; } = new List<long>();
        public long Total { get; set; }
        public long ReceiptDiscount { get; set; }
        public bool HasMeal { get; set; }
    }

    /// <summary>
    /// Turns a job into device lines.
    /// </summary>
    public static class JobPlanner
    {
        public const int MaxNameLength = 40;

        /// <summary>
        /// The checks run in a fixed order and the first failure is returned, so a job with several
        /// faults reports only the earliest one. A cancel job passes after only the id and serial
        /// checks.
        /// </summary>
        public static string Validate(FiscalJob job, string deviceSerial)
        {
            if (job.JobId.Length == 0)
            {
                return "İş kimliği yok.";
            }

            // Serials are compared only when both are non-empty. Non-alphanumeric characters are
            // dropped and case is ignored, so "AB-12 34" matches "ab1234".
            if (job.Serial.Length > 0
                && deviceSerial.Length > 0
                && !string.Equals(Normalize(job.Serial), Normalize(deviceSerial), StringComparison.OrdinalIgnoreCase))
            {
                return "Bu fiş " + job.Serial + " seri numaralı cihaz için; bağlı cihaz " + deviceSerial + ".";
            }

            if (job.Kind == "cancel")
            {
                return null;
            }

            if (job.Kind != "sale")
            {
                return "Bilinmeyen iş tipi: " + job.Kind + ".";
            }

            if (job.Lines.Count == 0)
            {
                return "Fişte ürün yok.";
            }

            for (var i = 0; i < job.Lines.Count; i++)
            {
                var line = job.Lines[i];
                if (line.Quantity <= 0 || line.UnitAmount <= 0)
                {
                    return (i + 1) + ". satırın adedi ya da fiyatı geçersiz.";
                }

                if (line.TaxRate < 0)
                {
                    return (i + 1) + ". satırın KDV oranı yok.";
                }

                // A discount equal to the gross is also rejected, so every line keeps a positive
                // amount. For a gross of 500, discounts from 0 to 499 pass.
                if (line.Discount < 0 || line.Discount >= line.Gross)
                {
                    return (i + 1) + ". satırın indirimi geçersiz.";
                }
            }

            // Applies the same rule at receipt level, measured against the sum of the lines.
            if (job.ReceiptDiscount < 0 || job.ReceiptDiscount >= job.LinesTotal)
            {
                return "Fiş indirimi geçersiz.";
            }

            var total = job.Total;
            if (total <= 0)
            {
                return "Fiş tutarı sıfır.";
            }

            // ExpectedTotal is optional. When it is present, it must equal the computed total
            // exactly.
            if (job.ExpectedTotal != null && job.ExpectedTotal.Value != total)
            {
                return "Tutar uyuşmuyor: satırlar " + Money(total) + ", fiş " + Money(job.ExpectedTotal.Value) + ".";
            }

            if (job.Payments.Count == 0)
            {
                return "Ödeme tipi yok.";
            }

            if (job.Payments.Any(p => p.Amount <= 0))
            {
                return "Ödeme tutarı geçersiz.";
            }

            // Overpayment is accepted at this point, and the checks that follow limit it to cash
            // change.
            var paid = job.Payments.Sum(p => p.Amount);
            if (paid < total)
            {
                return "Ödemeler (" + Money(paid) + ") fiş tutarından (" + Money(total) + ") az.";
            }

            // Non-cash payments cannot exceed the bill; change is only given in cash.
            var nonCash = job.Payments
                .Where(p => p.Kind != PaymentKind.Cash)
                .Sum(p => p.Amount);

            // For example, with a total of 1000, card 600 plus cash 500 passes, leaving 100 in
            // cash change, but card 1100 alone fails here.
            if (nonCash > total)
            {
                return "Kart / yemek kartı ödemesi fiş tutarını aşamaz; para üstü yalnız nakitte verilir.";
            }

            if (paid > total && job.Payments.All(p => p.Kind != PaymentKind.Cash))
            {
                return "Ödemeler fiş tutarını aşıyor.";
            }

            if (job.Invoice)
            {
                if (InvoiceSource(job.InvoiceType) == null)
                {
                    return
                        "Bilgi fişinin belge tipi seçilmemiş (Fatura / e-Fatura / e-Arşiv). "
                        + "ValsavanPos ödeme ekranında belge tipini ve belge numarasını seçip yeniden gönderin.";
                }

                if (job.InvoiceNo.Length == 0)
                {
                    return
                        "Bilgi fişi için belge numarası yok. "
                        + "ValsavanPos ödeme ekranında faturanın belge numarasını girip yeniden gönderin.";
                }

                // Only printable ASCII from 0x20 to 0x7E is allowed, which rules out letters such
                // as ş or ğ.
                if (job.InvoiceNo.Length > 24 || job.InvoiceNo.Any(ch => ch < 0x20 || ch > 0x7E))
                {
                    return "Belge numarası en çok 24 karakter olmalı ve Türkçe karakter içermemeli.";
                }

                var taxNo = job.Customer?.TaxNo ?? string.Empty;
                // Only the length is checked, and a missing customer counts as an empty tax
                // number.
                if (taxNo.Length != 10 && taxNo.Length != 11)
                {
                    return "Bilgi fişi için carinin 10 haneli vergi no'su ya da 11 haneli TC kimlik no'su gerekli.";
                }
            }

            return null;
        }

        /// <summary>
        /// Maps the POS document type to the device's source code. NULL keeps a deliberate
        /// distinction: a job that reached this point without a document type
        /// must NOT be silently fiscalized as a paper invoice.
        /// </summary>
        public static byte? InvoiceSource(string invoiceType)
        {
            // Matching is exact and case-sensitive, so "Fatura" or a null type also falls to
            // default and yields null.
            switch (invoiceType)
            {
                case "fatura":
                    return 0;
                case "e-fatura":
                    return 1;
                case "e-arsiv":
                    return 2;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns null with error set at the first line whose tax rate has no department.
        /// Otherwise error stays null and the plan holds one item and one discount per job line, in
        /// job order.
        /// </summary>
        public static JobPlan Plan(FiscalJob job, DeviceTables tables, out string error)
        {
            error = null;
            var plan = new JobPlan
            {
                Total = job.Total,
                ReceiptDiscount = job.ReceiptDiscount,
                HasMeal = job.Payments.Any(p => p.Kind == PaymentKind.Meal),
            };

            foreach (var line in job.Lines)
            {
                // The rate is scaled by 100 both for the lookup and in the message. The lookup is
                // also told whether any payment is a meal card, so the result can depend on the
                // payment mix.
                var department = tables.FindDepartment(line.TaxRate * 100, plan.HasMeal);
                if (department == null)
                {
                    // The message lists every rate from AvailableRates next to the one that was
                    // missing.
                    var rates = string.Join(", ", tables.AvailableRates().Select(DeviceTables.FormatRate).ToArray());
                    error = "Cihazda " + DeviceTables.FormatRate(line.TaxRate * 100) + " KDV'li departman yok ("
                        + line.Name + "). Cihazdaki oranlar: " + rates + ".";
                    return null;
                }

                plan.Items.Add(ToItem(line, department.Index));
                plan.Discounts.Add(line.Discount);
            }

            return plan;
        }

        /// <summary>
        /// A line is sent with its whole quantity; the device multiplies. A fractional
        /// quantity cannot be sent that way, so then one line carries the gross amount
        /// and says which quantity it stands for.
        /// </summary>
        public static DeviceItem ToItem(JobLine line, int departmentIndex)
        {
            // A blank or whitespace-only name is replaced by a default label, and any other name
            // is trimmed.
            var name = string.IsNullOrWhiteSpace(line.Name) ? "Ürün" : line.Name.Trim();

            // A whole quantity up to 9999 is sent as a unit price and a count. For example, 3 at
            // 250 gives UnitAmount 250 and Count 3.
            if (decimal.Truncate(line.Quantity) == line.Quantity && line.Quantity <= 9999)
            {
                return new DeviceItem
                {
                    DepartmentIndex = departmentIndex,
                    Name = Cut(name),
                    UnitAmount = (uint)line.UnitAmount,
                    Count = (uint)line.Quantity,
                    CountPrecision = 0,
                };
            }

            // Otherwise a single item carries the line's gross, and the quantity is written in
            // Turkish format in front of the name. For example, 1.5 becomes "1,5 x Name" with
            // Count 1. Cut runs after this prefix is added, so a long name loses its tail rather
            // than its quantity.
            var quantity = line.Quantity.ToString("0.###", CultureInfo.GetCultureInfo("tr-TR"));
            return new DeviceItem
            {
                DepartmentIndex = departmentIndex,
                Name = Cut(quantity + " x " + name),
                UnitAmount = (uint)line.Gross,
                Count = 1,
                CountPrecision = 0,
            };
        }

        /// <summary>
        /// Divides by 100 and formats with Turkish separators, so 123456 becomes "1.234,56 TL".
        /// </summary>
        public static string Money(long kurus)
        {
            return (kurus / 100m).ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " TL";
        }

        private static string Cut(string value)
        {
            // Keeps the first 40 characters, and a shorter value is returned unchanged.
            return value.Length <= MaxNameLength ? value : value.Substring(0, MaxNameLength);
        }

        private static string Normalize(string value)
        {
            // Keeps only letters and digits, and null becomes an empty string.
            return new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
        }
    }

    public sealed class ResultPayment
    {
        public string Type { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public long Amount { get; set; }
        public string Info { get; set; } = string.Empty;
    }

    /// <summary>What came back, in the terms the POS tells the cashier.</summary>
    public sealed class JobResult
    {
        public string JobId { get; set; } = string.Empty;
        public JobOutcome Outcome { get; set; }
        public uint Code { get; set; }
        public string Message { get; set; } = string.Empty;
        public int ZNo { get; set; }
        public int FNo { get; set; }
        public int EJNo { get; set; }
        public string Document { get; set; } = "fis";
        public string Date { get; set; } = string.Empty;
        public string Time { get; set; } = string.Empty;
        public string UniqueId { get; set; } = string.Empty;
        public long Total { get; set; }
        public long Paid { get; set; }
        public List<ResultPayment> Payments { get; } = new List<ResultPayment>();
        public List<string> Notes { get; } = new List<string>();

        /// <summary>
        /// The result sets only id, outcome, code and message. Counters and totals stay zero, and
        /// Document keeps "fis".
        /// </summary>
        public static JobResult Fail(string jobId, uint code, string message, JobOutcome outcome = JobOutcome.Failed)
        {
            return new JobResult { JobId = jobId, Outcome = outcome, Code = code, Message = message };
        }
    }

    public sealed class BatchCommand
    {
        public TicketKind Kind { get; }
        public DeviceItem Item { get; }
        /// <summary>
        /// A command with no item is a header. Header creates these, while Sale sets an item and
        /// always uses the Sale kind.
        /// </summary>
        public bool IsHeader => Item == null;

        /// <summary>
        /// Private, so instances come only from the Header and Sale factories.
        /// </summary>
        private BatchCommand(TicketKind kind, DeviceItem item)
        {
            Kind = kind;
            Item = item;
        }

        public static BatchCommand Header(TicketKind kind)
        {
            return new BatchCommand(kind, null);
        }

        public static BatchCommand Sale(DeviceItem item)
        {
            return new BatchCommand(TicketKind.Sale, item);
        }
    }
}
