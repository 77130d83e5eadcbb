/*
 * Turns a host job given as JSON into a FiscalJob with lines, payments, an optional customer and
 * footer lines, and derives the sums the receipt needs. Parse reads every field through Str and
 * Dec, which accept alternative key names and fall back to defaults instead of failing on missing
 * or badly typed values. Each line's net is quantity times unit amount minus the line discount,
 * and Total takes the receipt discount off their sum. When no payments array arrives, one payment
 * is built from paymentType and covers ExpectedTotal, or Total if no charge was sent. ParseKind
 * maps the differing payment codes onto PaymentKind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuariRel.Core.Jobs
{
    /// <summary>
    /// Amounts are whole numbers; Parse truncates fractional JSON values when casting, so a
    /// unitAmount of 12.9 becomes 12.
    /// </summary>
    public sealed class JobLine
    {
        public string Name { get; set; } = string.Empty;
        public decimal Quantity { get; set; } = 1;
        public long UnitAmount { get; set; }

        /// <summary>Yüzde, tam sayı (örn. 20).</summary>
        public int TaxRate { get; set; }

        /// <summary>
        /// Example: UnitAmount 999 and Quantity 2.5 give 2497.5, which rounds away from zero to a
        /// Gross of 2498; a Discount of 98 leaves a Net of 2400.
        /// </summary>
        public long Discount { get; set; }

        /// <summary>Adet x birim - kasadaki satır, iskontoyu henüz düşmeden.</summary>
        public long Gross => (long)Math.Round(UnitAmount * Quantity, MidpointRounding.AwayFromZero);

        /// <summary>Satır toplamı - kasanın satıra düşeceği net tutar.</summary>
        public long Net => Gross - Discount;
    }

    public sealed class JobPayment
    {
        public PaymentKind Kind { get; set; }
        public long Amount { get; set; }

        /// <summary>"edenred", "ticket", "sodexo" ... cihazda hangi yemek kartı olduğunu bulmak için.</summary>
        public string Provider { get; set; } = string.Empty;

        /// <summary>BKM no.</summary>
        public int BkmId { get; set; }

        /// <summary>Ödeme etiketi (örn. "YEMEK_KARTI") - host ekstreyi bununla ayırıyor.</summary>
        public string Label { get; set; } = string.Empty;

        /// <summary>
        /// Hangi GMP cihaz tipi üzerinden ödeneceği.
        /// Host ödeme parametresinde (gmpType) taşıyor.
        /// </summary>
        public ulong DeviceType { get; set; }
    }

    public sealed class JobCustomer
    {
        public string Name { get; set; } = string.Empty;
        public string Surname { get; set; } = string.Empty;
        public string TaxNo { get; set; } = string.Empty;
        public string TaxOffice { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
        public string District { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string Country { get; set; } = string.Empty;
    }

    /// <summary>
    /// The list properties are created once and only filled, so Parse adds to them instead of
    /// replacing them.
    /// </summary>
    public sealed class FiscalJob
    {
        public string JobId { get; set; } = string.Empty;
        public string Reference { get; set; } = string.Empty;
        public string Serial { get; set; } = string.Empty;
        public string Kind { get; set; } = "sale";
        public List<JobLine> Lines { get; } = new List<JobLine>();
        public List<JobPayment> Payments { get; } = new List<JobPayment>();
        public JobCustomer Customer { get; set; }
        public List<string> Footer { get; } = new List<string>();
        public string RawJson { get; set; } = string.Empty;

        /// <summary>GIB belge türü - boşsa e-belge düzenlenmez (perakende), doluysa cihazın e-belgesi oluşur.</summary>
        public string InvoiceType { get; set; } = string.Empty;

        /// <summary>Dolu ise GIB belge seri/no.</summary>
        public string InvoiceNo { get; set; } = string.Empty;

        /// <summary>
        /// True only when Parse recognised one of the four document types; any other value leaves
        /// InvoiceType empty.
        /// </summary>
        public bool Invoice => InvoiceType.Length > 0;

        /// <summary>E-belge tarihi. Boşsa cihaz bugünün tarihini kullanır.</summary>
        public DateTime? InvoiceDate { get; set; }

        /// <summary>Fiş indirimi - satırda değil fişte.</summary>
        public long ReceiptDiscount { get; set; }

        /// <summary>Sunucunun "bu fiş şu tutar" demesi.</summary>
        public long? ExpectedTotal { get; set; }

        /// <summary>Satır toplamı - fiş indiriminden ÖNCE.</summary>
        public long LinesTotal => Lines.Sum(l => l.Net);

        /// <summary>Alınacak tutar - satırlar eksi fiş indirimi.</summary>
        public long Total => LinesTotal - ReceiptDiscount;

        /// <summary>
        /// JObject.Parse throws on text that is not a JSON object, so a malformed job fails here
        /// before anything is filled in.
        /// </summary>
        public static FiscalJob Parse(string json)
        {
            JObject o = JObject.Parse(json);
            FiscalJob job = new FiscalJob { RawJson = json };
            job.JobId = Str(o, "jobId", "id");
            job.Reference = Str(o, "reference");

            // jobId gelmezse kimlik reference'tan alınır.
            if (job.JobId.Length == 0)
            {
                // If both jobId/id and reference are absent, JobId stays empty.
                job.JobId = job.Reference;
            }
            job.Serial = Str(o, "serial");

            string kind = Str(o, "kind").ToLowerInvariant();
            job.Kind = kind.Length == 0 ? "sale" : kind;

            string docType = Str(o, "documentType").ToLowerInvariant();
            // Türkçe yazım "e-arşiv" normale çekilir.
            docType = docType == "e-arşiv" ? "e-arsiv" : docType;
            // Only "invoice", "fatura", "e-arsiv" and "e-fatura" survive, after lower-casing and
            // the "e-arşiv" rewrite; anything else means a retail receipt.
            job.InvoiceType = docType == "invoice" || docType == "fatura" || docType == "e-arsiv" || docType == "e-fatura" ? docType : string.Empty;
            job.InvoiceNo = Str(o, "invoiceNo", "serialNo").ToUpperInvariant();

            // Belge tarihi - gelmezse cihaz bugünün tarihini kullanır.
            if (DateTime.TryParseExact(Str(o, "invoiceDate"), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime invoiceDate))
            {
                // A missing date or one not in exact yyyy-MM-dd form leaves InvoiceDate null.
                job.InvoiceDate = invoiceDate;
            }

            JArray items = o["items"] as JArray;
            if (items != null)
            {
                // OfType skips array entries that are not objects, such as numbers or nulls.
                foreach (JObject it in items.OfType<JObject>())
                {
                    // A missing taxRate becomes -1, which no real rate equals; quantity defaults
                    // to 1, and a string such as "2,5" is read as 2.5 by Dec.
                    job.Lines.Add(new JobLine
                    {
                        Name = Str(it, "title", "name"),
                        Quantity = Dec(it, "quantity", 1),
                        UnitAmount = (long)Dec(it, "unitAmount", 0),
                        TaxRate = (int)Dec(it, "taxRate", -1),
                        Discount = (long)Dec(it, "discount", 0)
                    });
                }
            }

            JArray pays = o["payments"] as JArray;
            if (pays != null && pays.Count > 0)
            {
                foreach (JObject pay in pays.OfType<JObject>())
                {
                    // Provider is lower-cased for MealProviders lookups, and a negative gmpType is
                    // clamped to 0 before the cast to ulong.
                    job.Payments.Add(new JobPayment
                    {
                        Kind = ParseKind(Str(pay, "type", "kind"), Str(pay, "group")),
                        Amount = (long)Dec(pay, "amount", 0),
                        Provider = Str(pay, "provider").ToLowerInvariant(),
                        BkmId = (int)Dec(pay, "bkmId", 0),
                        Label = Str(pay, "label", "name"),
                        DeviceType = (ulong)Math.Max(0M, Dec(pay, "gmpType", 0))
                    });
                }
            }

            // Must be set before the paymentType fallback below, because Total subtracts it.
            job.ReceiptDiscount = (long)Dec(o, "discount", 0);

            // "charge" - ödemesi ALINAN tutar, iskontodan sonra.
            if (o["charge"] != null && o["charge"].Type != JTokenType.Null)
            {
                // charge is scaled by 100 while line and payment amounts are taken as they come;
                // 45.505 becomes 4550.5 and rounds to 4551.
                job.ExpectedTotal = (long)Math.Round(Dec(o, "charge", 0) * 100, MidpointRounding.AwayFromZero);
            }

            // Ödeme listesi gelmezse paymentType'tan tek ödeme kurulur.
            if (job.Payments.Count == 0)
            {
                // Runs after lines, discount and charge are read, since the built payment's Amount
                // depends on all three.
                string payType = Str(o, "paymentType");
                if (payType.Length > 0)
                {
                    job.Payments.Add(new JobPayment
                    {
                        Kind = ParseKind(payType, string.Empty),
                        Amount = job.ExpectedTotal ?? job.Total,
                        Label = payType
                    });
                }
            }

            JObject c = o["customer"] as JObject;
            if (c != null)
            {
                // TaxNo keeps only digits, so "123 456-78" becomes "12345678"; an empty customer
                // object still produces a JobCustomer with empty fields.
                job.Customer = new JobCustomer
                {
                    Name = Str(c, "name", "title"),
                    Surname = Str(c, "surname"),
                    TaxNo = Digits(Str(c, "taxNo", "vkn", "tckn")),
                    TaxOffice = Str(c, "taxOffice"),
                    Phone = Str(c, "phone"),
                    Email = Str(c, "email", "mail"),
                    City = Str(c, "city"),
                    District = Str(c, "district"),
                    Address = Str(c, "address"),
                    Country = Str(c, "country")
                };
            }

            JArray footer = o["footer"] as JArray;
            if (footer != null)
            {
                foreach (JToken line in footer)
                {
                    // Blank or whitespace-only footer entries are dropped.
                    string text = (line?.ToString() ?? string.Empty).Trim();
                    if (text.Length > 0)
                    {
                        job.Footer.Add(text);
                    }
                }
            }

            return job;
        }

        /// <summary>type / group kodlarını ortak şemaya çevirir. Fiş tarafı CASH, CARD, MEAL
        /// gönderiyor; dökümantasyon SYS_NAKIT, SYS_KREDI_KARTI, YEMEK_KARTI istiyor.</summary>
        public static PaymentKind ParseKind(string code, string group)
        {
            // Code is upper-cased and group lower-cased, so matching ignores case on both.
            string c = (code ?? string.Empty).Trim().ToUpperInvariant();
            string g = (group ?? string.Empty).Trim().ToLowerInvariant();

            // Cash is checked first, so a code of "CARD" with group "cash" gives Cash.
            if (c == "CASH" || c == "NAKIT" || c == "SYS_NAKIT" || g == "cash")
            {
                return PaymentKind.Cash;
            }

            if (c == "CARD" || c == "KART" || c == "KREDI" || c == "SYS_KREDI_KARTI" || g == "card")
            {
                return PaymentKind.Card;
            }

            if (c == "MEAL" || c == "YEMEK" || c == "YEMEK_KARTI" || g == "meal" || g == "yemek")
            {
                return PaymentKind.Meal;
            }

            // Unknown or empty code and group end up here.
            return PaymentKind.Other;
        }

        /// <summary>
        /// Returns the first key whose token is present and not null, even when its text is empty:
        /// {"jobId":"","id":"7"} yields "" and never reaches "id".
        /// </summary>
        private static string Str(JObject o, params string[] names)
        {
            foreach (string n in names)
            {
                JToken t = o[n];
                if (t == null || t.Type == JTokenType.Null)
                {
                    continue;
                }
                return t.ToString().Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// Numbers are read directly; strings have commas turned into dots before invariant
        /// parsing, so "12,5" gives 12.5, and text that still fails returns the fallback.
        /// </summary>
        private static decimal Dec(JObject o, string name, decimal fallback)
        {
            JToken t = o[name];
            if (t == null || t.Type == JTokenType.Null)
            {
                return fallback;
            }
            if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float)
            {
                return t.Value<decimal>();
            }
            return decimal.TryParse(t.ToString().Replace(',', '.'), NumberStyles.Number,
                CultureInfo.InvariantCulture, out decimal v) ? v : fallback;
        }

        /// <summary>
        /// Drops every non-digit character; null gives an empty string.
        /// </summary>
        private static string Digits(string s)
        {
            return new string((s ?? string.Empty).Where(char.IsDigit).ToArray());
        }
    }
}
