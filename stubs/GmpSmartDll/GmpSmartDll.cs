// STAND-IN: replaces the register's vendor interface (the GMP DLL) and the Ingenico register behind it,
// so that QuariRel runs and is tested without the device. It is not the vendor's code; it holds only the
// members that QuariRel.Core.Fiscal.GmpDevice calls.
//
// The register lives in a JSON file (QUARIREL_YAZARKASA, else yazarkasa.json beside the program), read and
// written on each call, so an open ticket outlives a restart and a tester can edit it: where the register
// is attached (Ip, Port, ComPort), PaperOut, counters, tables. Each closed receipt is appended as text to
// the paper file beside it (yazarkasa-kagit.txt). It answers only on the interface settings that
// GmpArayuz.json (written by DeviceSession.PrepareDll) gives when they match where it is attached, and only
// after pairing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace GmpSmart
{
    public static class GmpSmartDll
    {
        public const uint FlagHeader = 0x00020000, FlagTotals = 0x00040000, FlagBeforeMf = 0x00080000, FlagMf = 0x00100000;
        public const int WholeTicket = 65535;
        private const uint NoPaper = 32, CompletePayment = 2021, NotAllowed = 2064, HeaderTwice = 2078, AlreadyOpen = 2080,
            InvalidHandle = 2317, CannotVoid = 2357, NothingToVoid = 2358, NoApplication = 2440,
            PortNotOpen = 61440, Timeout = 61443, PairingRequired = 61472;

        private static readonly object Gate = new object();
        private static Interface _port;
        private static bool _paired;

        public sealed class Register
        {
            public string Serial { get; set; } = "JH20000001";
            public string Brand { get; set; } = "Ingenico";
            public string Model { get; set; } = "Move 5000F";
            public string Version { get; set; } = "1.0";
            public string HashExpireDate { get; set; } = DateTime.Today.AddYears(1).ToString("yyyyMMdd");
            public string Ip { get; set; } = "127.0.0.1";
            public int Port { get; set; } = 7500;
            public string ComPort { get; set; } = "COM3";
            public bool PaperOut { get; set; }
            public List<int> TaxRates { get; set; } = new List<int>();
            public List<Department> Departments { get; set; } = new List<Department>();
            public List<App> BankApps { get; set; } = new List<App>();
            public List<App> MealApps { get; set; } = new List<App>();
            public int ZNo { get; set; } = 1;
            public int FNo { get; set; }
            public int EJNo { get; set; }
            public ulong NextHandle { get; set; } = 1001;
            public Ticket Ticket { get; set; }

            /// <summary>The register a missing state file stands for.</summary>
            public static Register Sample() => new Register
            {
                TaxRates = { 0, 100, 1000, 2000 },
                Departments =
                {
                    new Department { Index = 1, Name = "GENEL %20", TaxIndex = 3 },
                    new Department { Index = 2, Name = "GIDA %1", TaxIndex = 1 },
                    new Department { Index = 3, Name = "YIYECEK %10", TaxIndex = 2 },
                    new Department { Index = 4, Name = "YEMEK CEKI %10", TaxIndex = 2, Meal = true },
                },
                BankApps = { new App { BkmId = 62, AppId = 1, Name = "KREDI KARTI" } },
                MealApps =
                {
                    new App { BkmId = 9069, AppId = 11, Name = "EDENRED" },
                    new App { BkmId = 9058, AppId = 12, Name = "PLUXEE" },
                    new App { BkmId = 9068, AppId = 13, Name = "MULTINET" },
                },
            };
        }

        public sealed class Department
        {
            public int Index { get; set; }
            public string Name { get; set; } = string.Empty;
            public int TaxIndex { get; set; }
            public bool Meal { get; set; }
        }

        public sealed class App
        {
            public int BkmId { get; set; }
            public int AppId { get; set; }
            public string Name { get; set; } = string.Empty;
        }

        public sealed class Ticket
        {
            public ulong Handle { get; set; }
            public uint Flags { get; set; }
            public int Type { get; set; }
            public int ZNo { get; set; }
            public int FNo { get; set; }
            public int EJNo { get; set; }
            public string Date { get; set; } = string.Empty;
            public string Time { get; set; } = string.Empty;
            public string UniqueId { get; set; } = string.Empty;
            public string Invoice { get; set; } = string.Empty;
            public List<Item> Items { get; set; } = new List<Item>();
            public uint TicketDiscount { get; set; }
            public List<TicketPayment> Payments { get; set; } = new List<TicketPayment>();
            public List<string> Messages { get; set; } = new List<string>();
            public bool Voided { get; set; }
            public string LastPaymentError { get; set; } = string.Empty;

            public uint Total() => (uint)(Items.Sum(i => (long)i.Amount()) - TicketDiscount);
            public uint Paid() => (uint)Payments.Sum(p => (long)p.Amount);
            public uint Remaining() => Total() > Paid() ? Total() - Paid() : 0;
            public bool Has(uint flag) => (Flags & flag) != 0;
        }

        public sealed class Item
        {
            public string Name { get; set; } = string.Empty;
            public int Department { get; set; }
            public uint UnitAmount { get; set; }
            public uint Count { get; set; }
            public byte Precision { get; set; }
            public uint Discount { get; set; }

            public uint Amount() =>
                (uint)Math.Round(UnitAmount * (decimal)Count / (decimal)Math.Pow(10, Precision), MidpointRounding.AwayFromZero) - Discount;
        }

        public sealed class TicketPayment
        {
            public int Index { get; set; }
            public ulong Type { get; set; }
            public string Name { get; set; } = string.Empty;
            public uint Amount { get; set; }
        }

        /// <summary>The interface settings file's contents.</summary>
        private sealed class Interface
        {
            public bool Tcp { get; set; }
            public string Ip { get; set; } = string.Empty;
            public int Port { get; set; }
            public string ComPort { get; set; } = string.Empty;
        }

        public static string StatePath =>
            Environment.GetEnvironmentVariable("QUARIREL_YAZARKASA") is string p && p.Length > 0
                ? p : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "yazarkasa.json");

        private static string PaperPath => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(StatePath)), "yazarkasa-kagit.txt");

        // ------------------------------------------------------------------ port and pairing

        /// <summary>Reads the interface settings file beside the program.</summary>
        public static uint OpenPort()
        {
            try
            {
                var settings = JsonConvert.DeserializeObject<Interface>(
                    File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GmpArayuz.json")));
                lock (Gate) { _port = settings; _paired = false; }
                return settings == null ? PortNotOpen : 0;
            }
            catch (Exception) { return PortNotOpen; }
        }

        public static void ClosePort()
        {
            lock (Gate) { _port = null; _paired = false; }
        }

        public static uint Pair(uint timeoutMs, out Register identity)
        {
            Register found = null;
            var r = Call(timeoutMs, reg => { _paired = true; found = reg; return 0; }, pairing: true);
            identity = found;
            return r;
        }

        // ------------------------------------------------------------------ reads

        public static uint Echo(uint timeoutMs, out int zNo, out int fNo, out ulong openHandle)
        {
            var r = Read(timeoutMs, out var reg);
            zNo = reg?.ZNo ?? 0;
            fNo = reg?.FNo ?? 0;
            openHandle = reg?.Ticket?.Handle ?? 0;
            return r;
        }

        public static uint ReadTables(uint timeoutMs, out List<int> taxRates, out List<Department> departments)
        {
            var r = Read(timeoutMs, out var reg);
            taxRates = reg?.TaxRates ?? new List<int>();
            departments = reg?.Departments ?? new List<Department>();
            return r;
        }

        public static uint ReadApps(uint timeoutMs, bool meal, out List<App> apps)
        {
            var r = Read(timeoutMs, out var reg);
            apps = (meal ? reg?.MealApps : reg?.BankApps) ?? new List<App>();
            return r;
        }

        public static uint GetCurrentHandle(uint timeoutMs, out ulong handle)
        {
            var r = Read(timeoutMs, out var reg);
            handle = reg?.Ticket?.Handle ?? 0;
            return r;
        }

        public static uint GetTicket(ulong handle, uint timeoutMs, out Ticket ticket) =>
            OnTicket(handle, timeoutMs, false, (reg, t) => 0, out ticket);

        // ------------------------------------------------------------------ the ticket

        /// <summary>Opens a ticket; while one is open, answers 2080 with its handle.</summary>
        public static uint Start(uint timeoutMs, out ulong handle)
        {
            ulong opened = 0;
            var r = Call(timeoutMs, reg =>
            {
                if (reg.Ticket != null) { opened = reg.Ticket.Handle; return AlreadyOpen; }
                var now = DateTime.Now;
                reg.Ticket = new Ticket
                {
                    Handle = opened = reg.NextHandle++, ZNo = reg.ZNo, FNo = reg.FNo + 1, EJNo = reg.EJNo + 1,
                    Date = now.ToString("dd.MM.yyyy"), Time = now.ToString("HH:mm"),
                    UniqueId = reg.Serial + now.ToString("yyMMddHHmmss") + (reg.FNo + 1).ToString("D4"),
                };
                return 0;
            });
            handle = opened;
            return r;
        }

        public static uint SetOptions(ulong handle, uint timeoutMs) => OnTicket(handle, timeoutMs, false, (reg, t) => 0, out _);

        public static uint SetInvoice(ulong handle, byte source, string number, DateTime date, string taxNo, uint timeoutMs, out Ticket ticket) =>
            OnTicket(handle, timeoutMs, false, (reg, t) =>
            {
                if (t.Has(FlagHeader)) return HeaderTwice;
                t.Invoice = string.Format("{0} {1} {2:dd.MM.yyyy} VKN/TCKN {3}",
                    source == 0 ? "FATURA" : source == 1 ? "E-FATURA" : "E-ARSIV", number, date, taxNo);
                return 0;
            }, out ticket);

        public static uint TicketHeader(ulong handle, int type, uint timeoutMs) =>
            OnTicket(handle, timeoutMs, true, (reg, t) =>
            {
                if (t.Has(FlagHeader)) return HeaderTwice;
                t.Flags |= FlagHeader;
                t.Type = type;
                return 0;
            }, out _);

        public static uint ItemSale(ulong handle, string name, int department, uint unitAmount, uint count, byte precision,
                                    uint timeoutMs, out Ticket ticket) =>
            OnTicket(handle, timeoutMs, true, (reg, t) =>
            {
                t.Items.Add(new Item { Name = name, Department = department, UnitAmount = unitAmount, Count = count, Precision = precision });
                return 0;
            }, out ticket);

        /// <summary>Discounts one item by its index, or the whole ticket with WholeTicket.</summary>
        public static uint ItemDiscount(ulong handle, int index, uint amount, uint timeoutMs, out Ticket ticket) =>
            OnTicket(handle, timeoutMs, true, (reg, t) =>
            {
                if (index == WholeTicket) t.TicketDiscount += amount;
                else if (index >= 0 && index < t.Items.Count) t.Items[index].Discount += amount;
                else return NotAllowed;
                return 0;
            }, out ticket);

        /// <summary>Books a payment: type 1 cash, 4 bank card (appId is the bank's BKM id, 0 any), 8 meal card (appId).</summary>
        public static uint Payment(ulong handle, ulong type, uint amount, int appId, uint timeoutMs, out Ticket ticket) =>
            OnTicket(handle, timeoutMs, true, (reg, t) =>
            {
                string name = type == 1 ? "NAKIT" : "DIGER";
                if (type == 4 || type == 8)
                {
                    var app = type == 4
                        ? reg.BankApps.FirstOrDefault(a => appId == 0 || a.BkmId == appId)
                        : reg.MealApps.FirstOrDefault(a => a.AppId == appId);
                    if (app == null) { t.LastPaymentError = "Uygulama bulunamadı."; return NoApplication; }
                    name = app.Name;
                }
                t.Payments.Add(new TicketPayment { Index = t.Payments.Count == 0 ? 0 : t.Payments.Max(p => p.Index) + 1, Type = type, Name = name, Amount = amount });
                t.LastPaymentError = string.Empty;
                return 0;
            }, out ticket);

        public static uint VoidPayment(ulong handle, int index, uint timeoutMs, out Ticket ticket) =>
            OnTicket(handle, timeoutMs, true, (reg, t) =>
            {
                if (t.Has(FlagBeforeMf)) return CannotVoid;
                return t.Payments.RemoveAll(p => p.Index == index) > 0 ? 0 : NothingToVoid;
            }, out ticket);

        /// <summary>Voids the whole ticket; its payments must be voided first.</summary>
        public static uint VoidAll(ulong handle, uint timeoutMs, out Ticket ticket) =>
            OnTicket(handle, timeoutMs, true, (reg, t) =>
            {
                if (t.Has(FlagBeforeMf) || t.Payments.Count > 0) return CannotVoid;
                if (t.Voided || (!t.Has(FlagHeader) && t.Items.Count == 0)) return NothingToVoid;
                t.Voided = true;
                return 0;
            }, out ticket);

        public static uint PrintTotals(ulong handle, uint timeoutMs) => Advance(handle, timeoutMs, FlagTotals);

        public static uint PrintBeforeMf(ulong handle, uint timeoutMs) => Advance(handle, timeoutMs, FlagTotals | FlagBeforeMf);

        public static uint PrintMf(ulong handle, uint timeoutMs) => Advance(handle, timeoutMs, FlagTotals | FlagBeforeMf | FlagMf);

        public static uint PrintUserMessages(ulong handle, IEnumerable<string> lines, uint timeoutMs, out Ticket ticket) =>
            OnTicket(handle, timeoutMs, true, (reg, t) => { t.Messages.AddRange(lines); return 0; }, out ticket);

        /// <summary>
        /// Closes the ticket: an empty one is dropped; a voided or fiscally printed one takes its
        /// receipt number and goes to paper. Anything else is still open for payment or printing.
        /// </summary>
        public static uint Close(ulong handle, uint timeoutMs, out int zNo, out int fNo, out int ejNo)
        {
            var r = OnTicket(handle, timeoutMs, false, (reg, t) =>
            {
                if (!t.Voided && !t.Has(FlagMf) && (t.Has(FlagHeader) || t.Items.Count > 0))
                    return t.Remaining() > 0 ? CompletePayment : NotAllowed;
                if (t.Has(FlagHeader) || t.Items.Count > 0)
                {
                    reg.FNo = t.FNo;
                    reg.EJNo = t.EJNo;
                    File.AppendAllText(PaperPath, Paper(reg, t), Encoding.UTF8);
                }
                reg.Ticket = null;
                return 0;
            }, out var closed);
            zNo = closed?.ZNo ?? 0;
            fNo = r == 0 && (closed.Has(FlagHeader) || closed.Items.Count > 0) ? closed.FNo : 0;
            ejNo = fNo > 0 ? closed.EJNo : 0;
            return r;
        }

        // ------------------------------------------------------------------ plumbing

        /// <summary>The register as one command finds it; null when the command was not answered.</summary>
        private static uint Read(uint timeoutMs, out Register register)
        {
            Register found = null;
            var r = Call(timeoutMs, reg => { found = reg; return 0; });
            register = found;
            return r;
        }

        private static uint Advance(ulong handle, uint timeoutMs, uint flags) =>
            OnTicket(handle, timeoutMs, true, (reg, t) =>
            {
                if (t.Remaining() > 0) return CompletePayment;
                t.Flags |= flags;
                return 0;
            }, out _);

        private static uint OnTicket(ulong handle, uint timeoutMs, bool prints, Func<Register, Ticket, uint> command, out Ticket ticket)
        {
            Ticket open = null;
            var r = Call(timeoutMs, reg =>
            {
                if (reg.Ticket == null || reg.Ticket.Handle != handle) return InvalidHandle;
                if (prints && reg.PaperOut) return NoPaper;
                open = reg.Ticket;
                return command(reg, open);
            });
            ticket = r == 0 ? open : null;
            return r;
        }

        /// <summary>
        /// One command: the register file is held for it, waiting at most the command's timeout for
        /// another caller to let it go, and written back afterwards.
        /// </summary>
        private static uint Call(uint timeoutMs, Func<Register, uint> command, bool pairing = false)
        {
            lock (Gate)
            {
                if (_port == null) return PortNotOpen;
                var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                FileStream file;
                while (true)
                {
                    try { file = new FileStream(StatePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); break; }
                    catch (IOException) when (DateTime.UtcNow < until) { Thread.Sleep(20); }
                    catch (IOException) { return Timeout; }
                }
                using (file)
                {
                    var text = new StreamReader(file, Encoding.UTF8).ReadToEnd();
                    var reg = (text.Trim().Length > 0 ? JsonConvert.DeserializeObject<Register>(text) : null) ?? Register.Sample();
                    // A register attached elsewhere never hears the command: the caller waits out its timeout.
                    bool attached = _port.Tcp ? _port.Ip == reg.Ip && _port.Port == reg.Port
                                              : string.Equals(_port.ComPort, reg.ComPort, StringComparison.OrdinalIgnoreCase);
                    if (!attached) return Timeout;
                    if (!pairing && !_paired) return PairingRequired;
                    var r = command(reg);
                    var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reg, Formatting.Indented));
                    file.SetLength(0);
                    file.Write(bytes, 0, bytes.Length);
                    return r;
                }
            }
        }

        private static string Paper(Register reg, Ticket t)
        {
            var s = new StringBuilder();
            s.AppendLine("----------------------------------------");
            s.AppendLine($"{reg.Brand} {reg.Model}  {reg.Serial}");
            s.AppendLine($"{t.Date} {t.Time}  Z NO {t.ZNo}  FIS NO {t.FNo}  EKU {t.EJNo}");
            if (t.Invoice.Length > 0) s.AppendLine("BILGI FISI  " + t.Invoice);
            foreach (var i in t.Items)
            {
                s.AppendLine($"{i.Name,-26} {Money(i.Amount() + i.Discount),12}");
                if (i.Count != 1) s.AppendLine($"  {i.Count} x {Money(i.UnitAmount)}");
                if (i.Discount > 0) s.AppendLine($"  {"INDIRIM",-24} {"-" + Money(i.Discount),12}");
            }
            if (t.TicketDiscount > 0) s.AppendLine($"{"FIS INDIRIMI",-26} {"-" + Money(t.TicketDiscount),12}");
            s.AppendLine($"{"TOPLAM",-26} {Money(t.Total()),12}");
            foreach (var p in t.Payments) s.AppendLine($"{p.Name,-26} {Money(p.Amount),12}");
            if (t.Paid() > t.Total()) s.AppendLine($"{"PARA USTU",-26} {Money(t.Paid() - t.Total()),12}");
            foreach (var m in t.Messages) s.AppendLine(m);
            s.AppendLine(t.Voided ? "*** FIS IPTAL EDILDI ***" : "MF  " + t.UniqueId);
            return s.ToString();
        }

        private static string Money(uint kurus) => (kurus / 100m).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
    }
}
