/*
 * Declares the contract a fiscal device driver implements. Every operation returns a uint code
 * that Describe turns into text, and data comes back through out parameters. Start and
 * GetCurrentHandle yield a ulong handle, and the receipt operations, from SetOptions through
 * Close, take such a handle. Several of them also return the resulting DeviceTicket state.
 */
using System.Collections.Generic;

namespace QuariRel.Core.Fiscal
{
    public interface IFiscalDevice
    {
        uint Echo(out EchoInfo echo);
        uint Pair(out DeviceIdentity identity);

        uint ReadTaxRates(out List<int> taxRatesX100);
        uint ReadDepartments(out List<DeviceDepartment> departments);
        uint ReadBankApps(out List<PaymentApp> apps);
        uint ReadMealApps(out List<PaymentApp> apps);

        uint GetCurrentHandle(out ulong handle);
        uint Start(out ulong handle);
        uint SetOptions(ulong handle);
        uint SetInvoice(ulong handle, InvoiceInfo invoice, out DeviceTicket ticket);
        uint TicketHeader(ulong handle, TicketKind kind);
        uint ItemSale(ulong handle, DeviceItem item, out DeviceTicket ticket);
        uint ItemDiscount(ulong handle, int itemIndex, uint amount, string text, out DeviceTicket ticket);
        /// <summary>
        /// Besides the overall code, this reports an index and a code through out parameters, which
        /// point to a single entry of commands.
        /// </summary>
        uint SendBatch(ulong handle, IList<BatchCommand> commands, out DeviceTicket ticket, out int failedIndex, out uint failedCode);
        uint Payment(ulong handle, DevicePayment payment, out DeviceTicket ticket);
        uint VoidPayment(ulong handle, int paymentIndex, out DeviceTicket ticket);
        uint VoidAll(ulong handle, out DeviceTicket ticket);
        uint PrintTotalsAndPayments(ulong handle);
        uint PrintBeforeMF(ulong handle);
        uint PrintUserMessages(ulong handle, IList<string> lines, out DeviceTicket ticket);
        /// <summary>
        /// Unlike most calls here, this one takes an explicit timeout in milliseconds.
        /// </summary>
        uint PrintMF(ulong handle, int timeoutMs);
        /// <summary>
        /// Returns three counters through out parameters along with the status code.
        /// </summary>
        uint Close(ulong handle, out int zNo, out int fNo, out int ejNo);

        uint GetTicket(ulong handle, out DeviceTicket ticket);

        string Describe(uint code);
    }
}
