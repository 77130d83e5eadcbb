/*
 * Puts the GmpSmartDll calls behind IFiscalDevice. Each method forwards its arguments together
 * with a timeout, returns the DLL's uint result code (0 means success), and converts the DLL's
 * ticket, table and app objects into the program's own types. The timeouts are read through three
 * delegates on every call, so a changed option applies to the next command without building a new
 * device. OpenPort relies on DeviceSession.PrepareDll having written the interface settings file
 * first, and DeviceSession pairs right after opening. Describe turns a result code into the text
 * shown to the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GmpSmart;

namespace QuariRel.Core.Fiscal
{
    /// <summary>
    /// The register over its GMP interface. Each call is given its timeout: card payments the card
    /// timeout, the fiscal part its print timeout, everything else the command timeout.
    /// </summary>
    public sealed class GmpDevice : IFiscalDevice
    {
        /// <summary>FiscalCodes' texts; a code not listed is shown as the number.</summary>
        private static readonly Dictionary<uint, string> Texts = new Dictionary<uint, string>
        {
            [FiscalCodes.NoPaper] = "Kağıt yok.",
            [FiscalCodes.CompletePayment] = "Ödeme tamamlanmalı. (kalan miktar var)",
            [FiscalCodes.CreditCannotBiggerThanRemain] = "Kredi ödeneceği tutar kalan ödeme tutarından büyük olamaz.",
            [FiscalCodes.CashierEntryRequired] = "Kasiyer girişi gerekli.",
            [FiscalCodes.NotAllowed] = "İşlem yapılamıyor.",
            [FiscalCodes.ReceiptLimitExceeded] = "Fiş limiti aşıldı.",
            [FiscalCodes.PaymentFound] = "Ara fişin bekleyen ödemesi var - başlık basılamıyor.",
            [FiscalCodes.TicketTotalCannotBeZero] = "Fiş toplamı sıfır olamaz.",
            [FiscalCodes.TicketHeaderAlreadyPrinted] = "Fiş başlığı zaten basılmış. (önceki komut fişi açmış)",
            [FiscalCodes.AlreadyDone] = "İşlem zaten yapılmış. (tekrarlı işlem)",
            [FiscalCodes.PaymentNotSuccessful] = "Ödeme başarılı tamamlanmadı.",
            [FiscalCodes.PaymentNotSuccessfulWithMessage] = "Ödeme başarılı tamamlanmadı.",
            [FiscalCodes.VasNotAvailable] = "VAS uygulaması kullanılamıyor.",
            [FiscalCodes.PendingTransaction] = "Bekleyen bir işlem olduğu için başlatılamıyor.",
            [FiscalCodes.MealVoucherPayment] = "Yemek kartı ödemesi hatası.",
            [FiscalCodes.InvalidDateTime] = "Tarih ve saat geçersiz.",
            [FiscalCodes.InvalidHandle] = "Geçersiz handle.",
            [FiscalCodes.HashMismatch] = "Geçersiz hash.",
            [FiscalCodes.HashExpired] = "Hash süresi doldu.",
            [FiscalCodes.NoHandle] = "Hash yok.",
            [FiscalCodes.PaymentCanNotVoid] = "İşlem iptal edilemiyor.",
            [FiscalCodes.NoTicketToVoid] = "İptal edecek işlem yok.",
            [FiscalCodes.ZRequired] = "Önce Z raporu alınması gerek.",
            [FiscalCodes.ApplicationNotFound] = "Uygulama bulunamadı.",
            [FiscalCodes.DllPortNotOpen] = "Port açık değil.",
            [FiscalCodes.DllTimeout] = "Zaman aşımı.",
            [FiscalCodes.DllDataRecvError] = "Alınan paketlerde hata.",
            [FiscalCodes.DllAckNotReceived] = "ACK paketi alınamadı.",
            [FiscalCodes.DllBusy] = "DLL meşgul.",
            [FiscalCodes.DllPairingRequired] = "Eşleştirme gerekli.",
            [FiscalCodes.BatchNotSent] = "Gönderilemeyen işlem var.",
        };

        /// <summary>
        /// These are delegates rather than stored numbers, so each call reads the option's value at
        /// that moment.
        /// </summary>
        private readonly Func<int> _commandTimeoutMs;
        private readonly Func<int> _printMfTimeoutMs;
        private readonly Func<int> _cardTimeoutMs;

        public GmpDevice(Func<int> commandTimeoutMs, Func<int> printMfTimeoutMs, Func<int> cardTimeoutMs)
        {
            _commandTimeoutMs = commandTimeoutMs;
            _printMfTimeoutMs = printMfTimeoutMs;
            _cardTimeoutMs = cardTimeoutMs;
        }

        /// <summary>
        /// This command timeout is used by every call except card payments and PrintMF. The int
        /// option is cast to the uint the DLL takes.
        /// </summary>
        private uint Timeout => (uint)_commandTimeoutMs();

        /// <summary>Opens the port that the interface settings file (DeviceSession.PrepareDll) names.</summary>
        public uint OpenPort() => GmpSmartDll.OpenPort();

        /// <summary>
        /// DeviceSession calls this after each failed open or pairing attempt before it tries the
        /// next port, and again on Disconnect and Fail.
        /// </summary>
        public void ClosePort() => GmpSmartDll.ClosePort();

        public uint Echo(out EchoInfo echo)
        {
            // The out values are wrapped into EchoInfo whatever r is, so callers must check the
            // code before using them. DeviceSession copies ZNo into its tables only after a zero
            // result.
            var r = GmpSmartDll.Echo(Timeout, out int zNo, out int fNo, out ulong handle);
            echo = new EchoInfo { ZNo = zNo, FNo = fNo, OpenHandle = handle };
            return r;
        }

        public uint Pair(out DeviceIdentity identity)
        {
            var r = GmpSmartDll.Pair(Timeout, out var register);
            // A null register gives an empty DeviceIdentity rather than null, so the caller always
            // receives an object even when pairing failed.
            identity = register == null ? new DeviceIdentity() : new DeviceIdentity
            {
                Serial = register.Serial, Brand = register.Brand, Model = register.Model,
                Version = register.Version, HashExpireDate = register.HashExpireDate
            };
            return r;
        }

        /// <summary>
        /// ReadTables returns rates and departments together. This method drops the department list
        /// and ReadDepartments drops the rates, so reading both costs two full table reads.
        /// </summary>
        public uint ReadTaxRates(out List<int> taxRatesX100) => GmpSmartDll.ReadTables(Timeout, out taxRatesX100, out _);

        public uint ReadDepartments(out List<DeviceDepartment> departments)
        {
            var r = GmpSmartDll.ReadTables(Timeout, out _, out var read);
            // The DLL's Meal flag becomes MealVoucher. Index and TaxIndex are copied through
            // unchanged.
            departments = read.Select(d => new DeviceDepartment { Index = d.Index, Name = d.Name, TaxIndex = d.TaxIndex, MealVoucher = d.Meal }).ToList();
            return r;
        }

        public uint ReadBankApps(out List<PaymentApp> apps) => ReadApps(false, out apps);

        public uint ReadMealApps(out List<PaymentApp> apps) => ReadApps(true, out apps);

        /// <summary>
        /// The bool selects the list: true reads meal-voucher apps and false reads bank apps,
        /// through the same DLL call and mapping.
        /// </summary>
        private uint ReadApps(bool meal, out List<PaymentApp> apps)
        {
            var r = GmpSmartDll.ReadApps(Timeout, meal, out var read);
            apps = read.Select(a => new PaymentApp { BkmId = a.BkmId, AppId = a.AppId, Name = a.Name }).ToList();
            return r;
        }

        public uint GetCurrentHandle(out ulong handle) => GmpSmartDll.GetCurrentHandle(Timeout, out handle);

        public uint Start(out ulong handle) => GmpSmartDll.Start(Timeout, out handle);

        public uint SetOptions(ulong handle) => GmpSmartDll.SetOptions(handle, Timeout);

        public uint SetInvoice(ulong handle, InvoiceInfo invoice, out DeviceTicket ticket)
        {
            var r = GmpSmartDll.SetInvoice(handle, invoice.Source, invoice.Number, invoice.Date, invoice.TaxNo, Timeout, out var t);
            ticket = Map(t);
            return r;
        }

        /// <summary>
        /// The TicketKind value is passed as its integer, so the enum's numbers must match the
        /// header types the DLL expects.
        /// </summary>
        public uint TicketHeader(ulong handle, TicketKind kind) => GmpSmartDll.TicketHeader(handle, (int)kind, Timeout);

        public uint ItemSale(ulong handle, DeviceItem item, out DeviceTicket ticket)
        {
            var r = GmpSmartDll.ItemSale(handle, item.Name, item.DepartmentIndex, item.UnitAmount, item.Count, item.CountPrecision, Timeout, out var t);
            ticket = Map(t);
            return r;
        }

        public uint ItemDiscount(ulong handle, int itemIndex, uint amount, string text, out DeviceTicket ticket)
        {
            var r = GmpSmartDll.ItemDiscount(handle, itemIndex, amount, Timeout, out var t);
            ticket = Map(t);
            return r;
        }

        /// <summary>
        /// Sends the commands in order. A rejected command stops the batch: failedIndex and
        /// failedCode name it and the call itself answers 0, as the batch did reach the register.
        /// </summary>
        public uint SendBatch(ulong handle, IList<BatchCommand> commands, out DeviceTicket ticket, out int failedIndex, out uint failedCode)
        {
            ticket = null;
            failedIndex = -1;
            // failedIndex -1 together with failedCode 0 means every command was accepted, which is
            // also the result for an empty list.
            failedCode = 0;
            for (int i = 0; i < commands.Count; i++)
            {
                var command = commands[i];
                // Header commands return no ticket, so t stays null for them.
                DeviceTicket t = null;
                var r = command.IsHeader ? TicketHeader(handle, command.Kind) : ItemSale(handle, command.Item, out t);
                if (r != 0)
                {
                    failedIndex = i;
                    failedCode = r;
                    return 0;
                }
                // This keeps the latest ticket from a sale, and a header leaves the previous one
                // in place. Example: for [header, sale A, sale B] where sale B is rejected, the
                // result is failedIndex 2, failedCode set to B's code, and the ticket from sale A.
                // If the header itself fails, the ticket is null.
                ticket = t ?? ticket;
            }
            return 0;
        }

        public uint Payment(ulong handle, DevicePayment payment, out DeviceTicket ticket)
        {
            // An explicit DeviceType wins. Otherwise the kind picks the value: Cash sends 1,
            // BankCard 4, MealVoucher 8, and any other kind 0. Example: a BankCard payment with
            // DeviceType 0 is sent as type 4.
            ulong type = payment.DeviceType != 0 ? payment.DeviceType
                : payment.Kind == DevicePaymentKind.Cash ? 1ul
                : payment.Kind == DevicePaymentKind.BankCard ? 4ul
                : payment.Kind == DevicePaymentKind.MealVoucher ? 8ul : 0ul;
            // The kind alone decides the timeout. Bank and meal card payments get the card timeout
            // even when DeviceType overrides the type value, and every other kind gets the command
            // timeout.
            bool card = payment.Kind == DevicePaymentKind.BankCard || payment.Kind == DevicePaymentKind.MealVoucher;
            var r = GmpSmartDll.Payment(handle, type, payment.Amount, payment.AppId, card ? (uint)_cardTimeoutMs() : Timeout, out var t);
            ticket = Map(t);
            return r;
        }

        public uint VoidPayment(ulong handle, int paymentIndex, out DeviceTicket ticket)
        {
            var r = GmpSmartDll.VoidPayment(handle, paymentIndex, Timeout, out var t);
            ticket = Map(t);
            return r;
        }

        public uint VoidAll(ulong handle, out DeviceTicket ticket)
        {
            var r = GmpSmartDll.VoidAll(handle, Timeout, out var t);
            ticket = Map(t);
            return r;
        }

        public uint PrintTotalsAndPayments(ulong handle) => GmpSmartDll.PrintTotals(handle, Timeout);

        public uint PrintBeforeMF(ulong handle) => GmpSmartDll.PrintBeforeMf(handle, Timeout);

        public uint PrintUserMessages(ulong handle, IList<string> lines, out DeviceTicket ticket)
        {
            var r = GmpSmartDll.PrintUserMessages(handle, lines, Timeout, out var t);
            ticket = Map(t);
            return r;
        }

        /// <summary>A timeout of zero or less takes the print timeout from the options.</summary>
        public uint PrintMF(ulong handle, int timeoutMs) =>
            GmpSmartDll.PrintMf(handle, (uint)(timeoutMs > 0 ? timeoutMs : _printMfTimeoutMs()));

        /// <summary>
        /// The Z, F and EJ numbers come straight from the DLL's out parameters.
        /// </summary>
        public uint Close(ulong handle, out int zNo, out int fNo, out int ejNo) => GmpSmartDll.Close(handle, Timeout, out zNo, out fNo, out ejNo);

        public uint GetTicket(ulong handle, out DeviceTicket ticket)
        {
            var r = GmpSmartDll.GetTicket(handle, Timeout, out var t);
            ticket = Map(t);
            return r;
        }

        /// <summary>
        /// DeviceSession appends this text to its connection and table-read error messages.
        /// </summary>
        public string Describe(uint code) => Texts.TryGetValue(code, out var text) ? text : code.ToString();

        private static DeviceTicket Map(GmpSmartDll.Ticket t)
        {
            // A null DLL ticket maps to null, so callers of the ticket-returning methods must
            // allow for a null ticket.
            if (t == null) return null;
            // Only the number of item lines is kept as ItemCount, and the lines themselves are not
            // carried over. Payments, by contrast, are copied one by one just below.
            var ticket = new DeviceTicket
            {
                TransactionFlags = t.Flags, TicketType = t.Type, ZNo = t.ZNo, FNo = t.FNo, EJNo = t.EJNo,
                Date = t.Date, Time = t.Time, TotalAmount = t.Total(), TotalPayment = t.Paid(),
                ItemCount = t.Items.Count, UniqueId = t.UniqueId, LastPaymentError = t.LastPaymentError
            };
            ticket.Payments.AddRange(t.Payments.Select(p => new DeviceTicketPayment { Index = p.Index, Type = p.Type, Name = p.Name, Amount = p.Amount }));
            return ticket;
        }
    }
}
