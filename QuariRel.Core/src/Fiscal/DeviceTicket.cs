/*
 * Holds the device's own view of a fiscal document. DeviceTicket carries the open document's
 * counters, amounts, payment list and one flag word, and four properties expose single bits of
 * that word as booleans. InvoiceInfo and EchoInfo only hold values: invoice details and device
 * status. The only logic here is the bit tests and one clamped subtraction.
 */
using System.Collections.Generic;

namespace QuariRel.Core.Fiscal
{
    /// <summary>
    /// The open fiscal document as the device knows it.
    /// </summary>
    public sealed class DeviceTicket
    {
        public const uint FlagHeaderPrinted = 0x00020000;
        public const uint FlagTotalsPrinted = 0x00040000;
        public const uint FlagBeforeMfPrinted = 0x00080000;
        public const uint FlagMfPrinted = 0x00100000;

        /// <summary>
        /// This is the bit field that the four Printed properties below test. Each property checks
        /// one bit, and any other bits in the word have no effect on them.
        /// </summary>
        public uint TransactionFlags { get; set; }
        public int TicketType { get; set; }
        public int ZNo { get; set; }
        public int FNo { get; set; }
        public int EJNo { get; set; }
        public string Date { get; set; } = string.Empty;
        public string Time { get; set; } = string.Empty;
        public uint TotalAmount { get; set; }
        public uint TotalTax { get; set; }
        public uint TotalPayment { get; set; }
        public int ItemCount { get; set; }
        public string UniqueId { get; set; } = string.Empty;
        public string LastPaymentError { get; set; } = string.Empty;

        public List<DeviceTicketPayment> Payments { get; } = new List<DeviceTicketPayment>();

        public bool HeaderPrinted => (TransactionFlags & FlagHeaderPrinted) != 0;
        public bool TotalsPrinted => (TransactionFlags & FlagTotalsPrinted) != 0;
        public bool BeforeMfPrinted => (TransactionFlags & FlagBeforeMfPrinted) != 0;
        public bool MfPrinted => (TransactionFlags & FlagMfPrinted) != 0;

        /// <summary>
        /// Clamped at zero so that overpayment cannot wrap the unsigned result. For example, a
        /// total of 1000 with 1200 paid gives 0, not a value near uint.MaxValue.
        /// </summary>
        public uint Remaining => TotalAmount > TotalPayment ? TotalAmount - TotalPayment : 0;
    }

    public sealed class InvoiceInfo
    {
        public byte Source { get; set; }
        public string Number { get; set; } = string.Empty;
        public System.DateTime Date { get; set; }
        public string TaxNo { get; set; } = string.Empty;
    }

    public sealed class EchoInfo
    {
        public int ZNo { get; set; }
        public int FNo { get; set; }
        public string ActiveCashier { get; set; } = string.Empty;
        public ulong OpenHandle { get; set; }
    }
}
