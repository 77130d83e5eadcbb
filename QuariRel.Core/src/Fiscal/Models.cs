/*
 * Enumerations for receipt kind, device payment method and job result, each member given an
 * explicit integer value.
 */
namespace QuariRel.Core.Fiscal
{
    public enum TicketKind
    {
        Sale = 0,
        Invoice = 1
    }

    public enum DevicePaymentKind
    {
        Cash = 0,
        BankCard = 1,
        MealVoucher = 2,
        Other = 3
    }

    public enum JobOutcome
    {
        Done = 0,
        Failed = 1,
        Interrupted = 2,
        NeedsAttention = 3
    }
}
