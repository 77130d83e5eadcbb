using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using GmpSmart;
using Newtonsoft.Json;
using QuariRel.Core.Fiscal;
using QuariRel.Core.Jobs;
using QuariRel.Core.Storage;

namespace QuariRel.Tests
{
    /// <summary>
    /// ReceiptRunner joined to GmpDevice and DeviceSession as AgentHost joins them, over the register
    /// stand-in kept in a folder of its own. Scripted, the runner talks through ScriptedDevice.
    /// </summary>
    internal sealed class RegisterBench : IRunnerHost, IDisposable
    {
        public static readonly ConnectionPlan Tcp = new ConnectionPlan { Tcp = true, Ip = "127.0.0.1", Port = 7500 };
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "quarirel-register-" + Guid.NewGuid().ToString("N"));
        public readonly DeviceSession Session;
        public readonly ScriptedDevice Scripted;
        public readonly MemoryJobJournal Journal = new MemoryJobJournal();
        /// <summary>
        /// One-second timeouts keep card and reconnect waits short in tests.
        /// </summary>
        public readonly RunnerOptions Options = new RunnerOptions { CardTimeoutSeconds = 1, ReconnectWaitSeconds = 1 };
        public readonly ReceiptRunner Runner;
        public readonly List<string> Statuses = new List<string>();
        /// <summary>
        /// Tests use this hook to change the register's state exactly when the runner reports a
        /// given step.
        /// </summary>
        public Action<string> OnStatus = _ => { };
        /// <summary>
        /// Wait never sleeps. It returns this answer, and the default true lets the runner go on at
        /// once.
        /// </summary>
        public Func<bool> OnWait = () => true;

        public RegisterBench(bool scripted = false)
        {
            Directory.CreateDirectory(Dir);
            // This variable is process-wide and places the register's state and paper files in
            // this bench's folder. That is why the assembly turns off parallel tests.
            Environment.SetEnvironmentVariable("QUARIREL_YAZARKASA", Path.Combine(Dir, "yazarkasa.json"));
            Session = new DeviceSession(new GmpDevice(() => 1000, () => 1000, () => 1000), _ => { });
            // The scripted wrapper and the session share one device, so OpenTicket and the runner
            // see the same register.
            Scripted = new ScriptedDevice(Session.Device);
            Runner = new ReceiptRunner(scripted ? Scripted : (IFiscalDevice)Session.Device, Journal, this, Options, Session.Tables,
                () => Session.Identity.Serial);
        }

        public uint Connect(ConnectionPlan plan = null, string serial = "", string lastComPort = "") =>
            Session.Connect(plan ?? Tcp, serial, lastComPort);

        /// <summary>
        /// Before the register has written its state file, the sample state is returned.
        /// </summary>
        public GmpSmartDll.Register Read() => File.Exists(GmpSmartDll.StatePath)
            ? JsonConvert.DeserializeObject<GmpSmartDll.Register>(File.ReadAllText(GmpSmartDll.StatePath))
            : GmpSmartDll.Register.Sample();

        /// <summary>
        /// Read-modify-write of the whole state file. The next command on the register sees the
        /// edit.
        /// </summary>
        public void Edit(Action<GmpSmartDll.Register> edit)
        {
            var register = Read();
            edit(register);
            File.WriteAllText(GmpSmartDll.StatePath, JsonConvert.SerializeObject(register));
        }

        public string Paper => File.ReadAllText(Path.Combine(Dir, "yazarkasa-kagit.txt"));

        public JobResult Run(string json) => Runner.Execute(FiscalJob.Parse(json), CancellationToken.None);

        /// <summary>Opens a ticket on the register with one item and the given cash payments, as a cashier would leave it.</summary>
        public ulong OpenTicket(params uint[] cash)
        {
            var device = Session.Device;
            // Return codes are ignored here: the ticket is set up directly, outside the runner and
            // its journal.
            device.Start(out var handle);
            device.TicketHeader(handle, TicketKind.Sale);
            device.ItemSale(handle, new DeviceItem { Name = "Su", DepartmentIndex = 1, UnitAmount = 1000, Count = 1 }, out _);
            foreach (var amount in cash)
                device.Payment(handle, new DevicePayment { Kind = DevicePaymentKind.Cash, Amount = amount }, out _);
            // The handle is returned so a test can resume a job against this very ticket.
            return handle;
        }

        void IRunnerHost.Status(string message)
        {
            Statuses.Add(message);
            OnStatus(message);
        }

        void IRunnerHost.Log(string message) { }

        /// <summary>
        /// The delay and the token are ignored; only OnWait decides whether waiting goes on.
        /// </summary>
        bool IRunnerHost.Wait(int milliseconds, CancellationToken token) => OnWait();

        public void Dispose()
        {
            // The session is disconnected before the variable is cleared and the folder removed.
            Session.Disconnect();
            Environment.SetEnvironmentVariable("QUARIREL_YAZARKASA", null);
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>Passes every call to the register, but answers a scripted code in place of the next ItemSale, Payment or GetTicket.</summary>
    internal sealed class ScriptedDevice : IFiscalDevice
    {
        private readonly IFiscalDevice _device;

        /// <summary>Command name, whether the command still reaches the register, and the code answered.</summary>
        public readonly List<(string Name, bool Reaches, uint Code)> Script = new List<(string, bool, uint)>();
        /// <summary>
        /// This counts Payment calls that actually reach the register, whether or not an answer was
        /// scripted.
        /// </summary>
        public int Payments;

        public ScriptedDevice(IFiscalDevice device) => _device = device;

        /// <summary>
        /// The first step for this command is used once and removed, and steps for other commands
        /// stay queued. With Reaches, the real command runs and its answer is dropped, as if the
        /// reply was lost after the register acted.
        /// </summary>
        private uint Go(string name, Func<uint> call)
        {
            int i = Script.FindIndex(s => s.Name == name);
            if (i < 0) return call();
            var step = Script[i];
            Script.RemoveAt(i);
            if (step.Reaches) call();
            return step.Code;
        }

        public uint ItemSale(ulong handle, DeviceItem item, out DeviceTicket ticket)
        {
            DeviceTicket t = null;
            var r = Go("ItemSale", () => _device.ItemSale(handle, item, out t));
            // A ticket is passed back only with code 0, so a scripted failure hides the ticket
            // even when the command reached the register.
            ticket = r == 0 ? t : null;
            return r;
        }

        public uint Payment(ulong handle, DevicePayment payment, out DeviceTicket ticket)
        {
            DeviceTicket t = null;
            var r = Go("Payment", () => { Payments++; return _device.Payment(handle, payment, out t); });
            ticket = r == 0 ? t : null;
            return r;
        }

        public uint Echo(out EchoInfo echo) => _device.Echo(out echo);
        public uint Pair(out DeviceIdentity identity) => _device.Pair(out identity);
        public uint ReadTaxRates(out List<int> taxRatesX100) => _device.ReadTaxRates(out taxRatesX100);
        public uint ReadDepartments(out List<DeviceDepartment> departments) => _device.ReadDepartments(out departments);
        public uint ReadBankApps(out List<PaymentApp> apps) => _device.ReadBankApps(out apps);
        public uint ReadMealApps(out List<PaymentApp> apps) => _device.ReadMealApps(out apps);
        public uint GetCurrentHandle(out ulong handle) => _device.GetCurrentHandle(out handle);
        public uint Start(out ulong handle) => _device.Start(out handle);
        public uint SetOptions(ulong handle) => _device.SetOptions(handle);
        public uint SetInvoice(ulong handle, InvoiceInfo invoice, out DeviceTicket ticket) => _device.SetInvoice(handle, invoice, out ticket);
        public uint TicketHeader(ulong handle, TicketKind kind) => _device.TicketHeader(handle, kind);
        public uint ItemDiscount(ulong handle, int itemIndex, uint amount, string text, out DeviceTicket ticket) => _device.ItemDiscount(handle, itemIndex, amount, text, out ticket);
        public uint SendBatch(ulong handle, IList<BatchCommand> commands, out DeviceTicket ticket, out int failedIndex, out uint failedCode) =>
            _device.SendBatch(handle, commands, out ticket, out failedIndex, out failedCode);
        public uint VoidPayment(ulong handle, int paymentIndex, out DeviceTicket ticket) => _device.VoidPayment(handle, paymentIndex, out ticket);
        public uint VoidAll(ulong handle, out DeviceTicket ticket) => _device.VoidAll(handle, out ticket);
        public uint PrintTotalsAndPayments(ulong handle) => _device.PrintTotalsAndPayments(handle);
        public uint PrintBeforeMF(ulong handle) => _device.PrintBeforeMF(handle);
        public uint PrintUserMessages(ulong handle, IList<string> lines, out DeviceTicket ticket) => _device.PrintUserMessages(handle, lines, out ticket);
        public uint PrintMF(ulong handle, int timeoutMs) => _device.PrintMF(handle, timeoutMs);
        public uint Close(ulong handle, out int zNo, out int fNo, out int ejNo) => _device.Close(handle, out zNo, out fNo, out ejNo);
        public uint GetTicket(ulong handle, out DeviceTicket ticket)
        {
            DeviceTicket t = null;
            var r = Go("GetTicket", () => _device.GetTicket(handle, out t));
            ticket = r == 0 ? t : null;
            return r;
        }

        public string Describe(uint code) => _device.Describe(code);
    }
}
