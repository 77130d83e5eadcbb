namespace QuariRel.Core.Fiscal
{
    /// <summary>
    /// Where the register is reached: over the network (Tcp, Ip, Port) or over USB (ComPort, BaudRate).
    /// </summary>
    public sealed class ConnectionPlan
    {
        public bool Tcp { get; set; }
        public string Ip { get; set; } = string.Empty;
        public int Port { get; set; }
        public string ComPort { get; set; } = string.Empty;
        public int BaudRate { get; set; }

        /// <summary>Durum satırı için: "Wi-Fi 192.168.1.20:7500", "USB COM3".</summary>
        public override string ToString()
        {
            return Tcp
                ? "Wi-Fi " + Ip + ":" + Port
                : "USB " + (ComPort.Length > 0 ? ComPort : "(port aranıyor)");
        }
    }
}
