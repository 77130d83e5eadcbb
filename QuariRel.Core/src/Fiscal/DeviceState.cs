using System;
using System.Collections.Generic;
using System.Linq;

namespace QuariRel.Core.Fiscal
{
    /// <summary>
    /// Cihazdan okunan KDV ve departman tabloları.
    /// </summary>
    public sealed class DeviceTables
    {
        /// <summary>KDV oranları x100 (%0 = 0, %20 = 2000). İndekse göre gelir.</summary>
        public List<int> TaxRates { get; } = new List<int>();

        /// <summary>Cihazda tanımlı departmanlar.</summary>
        public List<DeviceDepartment> Departments { get; } = new List<DeviceDepartment>();

        public int ZNo { get; set; } = -1;
        public DateTime ReadAtUtc { get; set; }

        /// <summary>
        /// True if either table is missing, because a department cannot be mapped to a rate without
        /// both.
        /// </summary>
        public bool IsEmpty => TaxRates.Count == 0 || Departments.Count == 0;

        /// <summary>Departmanın x100 KDV oranı. Bulunamazsa -1.</summary>
        public int RateOf(DeviceDepartment department)
        {
            // An index outside the table yields -1. FindDepartment(-1, ...) therefore matches
            // departments whose TaxIndex is out of range.
            return department.TaxIndex >= 0 && department.TaxIndex < TaxRates.Count
                ? TaxRates[department.TaxIndex] : -1;
        }

        /// <summary>Verilen KDV oranına (x100) denk düşen ilk departman.</summary>
        public DeviceDepartment FindDepartment(int taxRateX100, bool preferMealVoucher)
        {
            // Candidates keep table order. Without preferMealVoucher, the first match is returned
            // even if it is a meal voucher department.
            List<DeviceDepartment> candidates = Departments.Where(d => RateOf(d) == taxRateX100).ToList();
            if (candidates.Count == 0)
            {
                return null;
            }

            // İstenirse aynı orandaki yemek kartı departmanı öne alınır.
            if (preferMealVoucher)
            {
                DeviceDepartment meal = candidates.FirstOrDefault(d => d.MealVoucher);
                if (meal != null)
                {
                    return meal;
                }
            }

            return candidates[0];
        }

        /// <summary>Cihazda tanımlı bütün oranlar.</summary>
        public IEnumerable<int> AvailableRates()
        {
            // Only rates referenced by some department are listed. Unused entries in TaxRates and
            // invalid indexes are left out.
            return Departments.Select(RateOf).Where(r => r >= 0).Distinct().OrderBy(r => r);
        }

        /// <summary>x100 saklanan oranı yazıya çevirir: 2000 -> %20.</summary>
        public static string FormatRate(int taxRateX100)
        {
            // 2000 gives "%20" and 850 gives "%8.5". The decimal separator follows the current
            // culture, so Turkish settings show "%8,5".
            return taxRateX100 % 100 == 0
                ? $"%{taxRateX100 / 100}"
                : $"%{taxRateX100 / 100m:0.##}";
        }
    }

    /// <summary>Yemek kartı sağlayıcıları - ad ile BKM id eşlemesi.</summary>
    public static class MealProviders
    {
        /// <summary>
        /// Lookup ignores case. Names that share a number count as the same provider.
        /// </summary>
        private static readonly Dictionary<string, int> ByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["edenred"] = 9069,
            ["ticket"] = 9069,
            ["global"] = 9998,
            ["metropol"] = 9070,
            ["multinet"] = 9068,
            ["sodexo"] = 9058,
            ["pluxee"] = 9058,
            ["paye"] = 9081,
            ["setcard"] = 9080
        };

        /// <summary>
        /// Seçilen provider adını cihazdan okunan uygulama listesiyle eşleştirir.
        /// EŞLEŞME YOKSA NULL - dayatılmaz.
        /// </summary>
        public static PaymentApp MatchByName(IEnumerable<PaymentApp> apps, string provider)
        {
            string p = (provider ?? string.Empty).Trim();
            // Shorter names never match, so very short strings cannot hit many app names as
            // substrings.
            if (p.Length < 3)
            {
                return null;
            }

            // Aynı BKM id'ye sahip eş anlamlı adlar da denenir
            List<string> aliases = new List<string> { p };
            foreach (var pair in ByName)
            {
                // Substring test: a provider containing a key, such as "Edenred Kart", adds every
                // name that shares that key's number as an alias.
                if (p.IndexOf(pair.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    aliases.AddRange(ByName.Where(o => o.Value == pair.Value).Select(o => o.Key));
                }
            }
            // Returns the first app, in the given order, whose name contains any alias. Returns
            // null when none does.
            return apps.FirstOrDefault(a => aliases.Any(k => (a.Name ?? string.Empty).IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0));
        }

        /// <summary>provider adından BKM id; bulunamazsa 0.</summary>
        public static int BkmIdOf(string provider)
        {
            // There is no three-character minimum here. An empty provider contains no key and
            // gives 0. If p contains several keys, the result depends on dictionary enumeration
            // order.
            string p = (provider ?? string.Empty).Trim();
            foreach (var pair in ByName)
            {
                if (p.IndexOf(pair.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return pair.Value;
                }
            }
            return 0;
        }
    }

    /// <summary>
    /// Ingenico cihaz hata kodları.
    /// </summary>
    public static class FiscalCodes
    {
        public const uint Ok = 0;
        /// <summary>Kağıt yok.</summary>
        public const uint NoPaper = 32;
        /// <summary>Ödeme tamamlanmalı. (kalan miktar var)</summary>
        public const uint CompletePayment = 2021;
        /// <summary>Kredi ödeneceği tutar kalan ödeme tutarından büyük olamaz.</summary>
        public const uint CreditCannotBiggerThanRemain = 2022;
        /// <summary>Kasiyer girişi gerekli.</summary>
        public const uint CashierEntryRequired = 2053;
        /// <summary>İşlem yapılamıyor.</summary>
        public const uint NotAllowed = 2064;
        /// <summary>Fiş limiti aşıldı.</summary>
        public const uint ReceiptLimitExceeded = 2067;
        /// <summary>Ara fişin bekleyen ödemesi var - başlık basılamıyor.</summary>
        public const uint PaymentFound = 2069;
        /// <summary>Fiş toplamı sıfır olamaz.</summary>
        public const uint TicketTotalCannotBeZero = 2075;
        /// <summary>Fiş başlığı zaten basılmış. (önceki komut fişi açmış)</summary>
        public const uint TicketHeaderAlreadyPrinted = 2078;
        /// <summary>İşlem zaten yapılmış. (tekrarlı işlem)</summary>
        public const uint AlreadyDone = 2080;
        /// <summary>Ödeme başarılı tamamlanmadı.</summary>
        public const uint PaymentNotSuccessful = 2085;
        /// <summary>Ödeme başarılı tamamlanmadı: [mesaj].</summary>
        public const uint PaymentNotSuccessfulWithMessage = 2086;
        /// <summary>VAS uygulaması kullanılamıyor.</summary>
        public const uint VasNotAvailable = 2088;
        /// <summary>Bekleyen bir işlem olduğu için başlatılamıyor.</summary>
        public const uint PendingTransaction = 2097;
        /// <summary>Yemek kartı ödemesi hatası.</summary>
        public const uint MealVoucherPayment = 2119;
        /// <summary>Tarih ve saat geçersiz.</summary>
        public const uint InvalidDateTime = 2310;
        public const uint Gmp3Timeout = 2314;
        /// <summary>Geçersiz handle.</summary>
        public const uint InvalidHandle = 2317;
        public const uint PairingRequiredApp = 2329;
        /// <summary>Geçersiz hash.</summary>
        public const uint HashMismatch = 2338;
        /// <summary>Hash süresi doldu.</summary>
        public const uint HashExpired = 2339;
        /// <summary>Hash yok.</summary>
        public const uint NoHandle = 2341;
        /// <summary>İşlem iptal edilemiyor.</summary>
        public const uint PaymentCanNotVoid = 2357;
        /// <summary>İptal edecek işlem yok.</summary>
        public const uint NoTicketToVoid = 2358;
        /// <summary>Önce Z raporu alınması gerek.</summary>
        public const uint ZRequired = 2417;
        /// <summary>Uygulama bulunamadı.</summary>
        public const uint ApplicationNotFound = 2440;
        /// <summary>Port açık değil.</summary>
        public const uint DllPortNotOpen = 61440;
        /// <summary>Zaman aşımı.</summary>
        public const uint DllTimeout = 61443;
        /// <summary>Alınan paketlerde hata.</summary>
        public const uint DllDataRecvError = 61447;
        /// <summary>ACK paketi alınamadı.</summary>
        public const uint DllAckNotReceived = 61467;
        /// <summary>DLL meşgul.</summary>
        public const uint DllBusy = 61468;
        /// <summary>Eşleştirme gerekli.</summary>
        public const uint DllPairingRequired = 61472;
        /// <summary>Gönderilemeyen işlem var.</summary>
        public const uint BatchNotSent = 65025;

        /// <summary>
        /// Yanıt alınamadı - işlem cihazda gerçekleşmiş olabilir; sonuç sorgulanmalı.
        /// </summary>
        public static bool IsUncertain(uint code)
        {
            // This whole range is treated as transport codes. All of it is uncertain except the
            // three codes that are rejected before reaching the device. Outside the range, only
            // the listed codes are uncertain.
            if (code >= DllPortNotOpen && code <= 61695)
            {
                // port/iletim düzeyi kodlarından bunlar cihaza ulaşmadan red olur
                return code != DllPortNotOpen && code != DllBusy && code != DllPairingRequired;
            }
            return
                code == Gmp3Timeout || code == 2318 || code == 2319 ||
                (code >= 2322 && code <= 2325) ||
                code == 2340 ||
                (code >= 2342 && code <= 2344);
        }

        /// <summary>
        /// Oturumun gittiği anlamına gelen kodlar - yeniden bağlantı açılır.
        /// </summary>
        public static bool NeedsReconnect(uint code)
        {
            // Only these three codes. Timeouts do not force a reconnect.
            switch (code)
            {
                case DllPortNotOpen:
                case DllPairingRequired:
                case PairingRequiredApp:
                    return true;
                default:
                    return false;
            }
        }
    }
}
