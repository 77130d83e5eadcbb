/*
 * Payment kinds at job level, numbered 0 to 3 like DevicePaymentKind.
 */
using Newtonsoft.Json;
using QuariRel.Core.Fiscal;

namespace QuariRel.Core.Jobs
{
    public enum PaymentKind
    {
        Cash = 0,
        Card = 1,
        Meal = 2,
        Other = 3
    }
}
