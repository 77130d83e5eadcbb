using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Newtonsoft.Json;

namespace QuariRel.Core.Fiscal
{
    /// <summary>
    /// Cihazla oturum: portu açar, eşleşir, seri numarasını denetler; KDV / departman tablolarını ve
    /// ödeme uygulamalarını okur.
    /// </summary>
    public sealed class DeviceSession
    {
        private readonly Action<string> _log;

        public DeviceSession(GmpDevice device, Action<string> log)
        {
            Device = device;
            _log = log;
        }

        public GmpDevice Device { get; }

        /// <summary>The one table set; the receipt runner holds the same instance.</summary>
        public DeviceTables Tables { get; } = new DeviceTables();

        public bool Paired { get; private set; }
        public ConnectionPlan Plan { get; private set; }

        /// <summary>USB aramasında cihazın bulunduğu port; TCP'de boş.</summary>
        public string FoundComPort { get; private set; } = string.Empty;
        public DeviceIdentity Identity { get; private set; } = new DeviceIdentity();
        public string LastError { get; private set; } = string.Empty;
        public List<PaymentApp> BankApps { get; private set; } = new List<PaymentApp>();
        public List<PaymentApp> MealApps { get; private set; } = new List<PaymentApp>();

        /// <summary>Writes the interface settings file that the GMP DLL reads when it opens its port.</summary>
        public static void PrepareDll(ConnectionPlan plan)
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GmpArayuz.json"), JsonConvert.SerializeObject(plan));
        }

        /// <summary>
        /// Connects and pairs. Over USB the plan's port is tried, else the last port found and then
        /// the machine's ports. Returns 0 or the failing code, with LastError set.
        /// </summary>
        public uint Connect(ConnectionPlan plan, string expectedSerial, string lastComPort)
        {
            Disconnect();
            Plan = plan;
            FoundComPort = string.Empty;
            var ports = plan.Tcp || plan.ComPort.Length > 0 ? new List<string> { plan.ComPort }
                : new[] { lastComPort }.Concat(SerialPort.GetPortNames()).Where(p => !string.IsNullOrEmpty(p)).Distinct().ToList();

            uint code = FiscalCodes.DllPortNotOpen;
            DeviceIdentity identity = null;
            foreach (var port in ports)
            {
                PrepareDll(new ConnectionPlan { Tcp = plan.Tcp, Ip = plan.Ip, Port = plan.Port, ComPort = port, BaudRate = plan.BaudRate });
                code = Device.OpenPort();
                if (code == 0) code = Device.Pair(out identity);
                if (code == 0)
                {
                    if (!plan.Tcp) FoundComPort = port;
                    break;
                }
                Device.ClosePort();
            }
            if (code != 0)
                return Fail(code, "Cihaza bağlanılamadı (" + plan + "): " + Device.Describe(code));

            if (expectedSerial.Length > 0 && !string.Equals(identity.Serial.Trim(), expectedSerial.Trim(), StringComparison.OrdinalIgnoreCase))
                return Fail(FiscalCodes.NotAllowed, "Bağlanan cihaz " + identity.Serial + ", seçilen cihaz " + expectedSerial +
                                                    ". 'Cihaz seç' ile bu bilgisayara bağlı cihazı seçin.");

            code = Device.Echo(out var echo);
            List<int> rates = null;
            List<DeviceDepartment> departments = null;
            if (code == 0) code = Device.ReadTaxRates(out rates);
            if (code == 0) code = Device.ReadDepartments(out departments);
            if (code != 0)
                return Fail(code, "Cihazın KDV / departman tablosu okunamadı: " + Device.Describe(code));
            Tables.TaxRates.Clear();
            Tables.TaxRates.AddRange(rates);
            Tables.Departments.Clear();
            Tables.Departments.AddRange(departments);
            Tables.ZNo = echo.ZNo;
            Tables.ReadAtUtc = DateTime.UtcNow;

            // A register without bank or meal apps still prints cash receipts.
            BankApps = Device.ReadBankApps(out var bank) == 0 ? bank : new List<PaymentApp>();
            MealApps = Device.ReadMealApps(out var meal) == 0 ? meal : new List<PaymentApp>();

            Identity = identity;
            LastError = string.Empty;
            Paired = true;
            _log("Bağlandı: " + identity.Brand + " " + identity.Model + " " + identity.Serial + " (" +
                 (FoundComPort.Length > 0 ? "USB " + FoundComPort : plan.ToString()) + ").");
            return 0;
        }

        public void Disconnect()
        {
            Paired = false;
            Device.ClosePort();
        }

        private uint Fail(uint code, string message)
        {
            LastError = message;
            _log(message);
            Device.ClosePort();
            return code;
        }
    }
}
