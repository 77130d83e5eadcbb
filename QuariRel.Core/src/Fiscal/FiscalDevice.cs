/*
 * Plain data carriers for a fiscal device and its traffic: identity, departments, payment
 * applications, receipt items, payments to send and payments read back from a ticket. They hold no
 * behaviour, and their string properties start out empty rather than null. DeviceTables in
 * DeviceState looks up rates through DeviceDepartment, and MealProviders.MatchByName searches
 * PaymentApp names.
 */
using System;
using QuariRel.Core.Jobs;

namespace QuariRel.Core.Fiscal
{
    public sealed class DeviceIdentity
    {
        public string Serial { get; set; } = string.Empty;
        public string Brand { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string HashExpireDate { get; set; } = string.Empty;
    }

    /// <summary>
    /// TaxIndex is a position in DeviceTables.TaxRates, not a rate, so the rate comes from
    /// DeviceTables.RateOf; an index outside that list gives -1 there.
    /// </summary>
    public sealed class DeviceDepartment
    {
        public int Index { get; set; }
        public string Name { get; set; } = string.Empty;

        /// <summary>KDV tablosundaki indeks - oran değil indeks.</summary>
        public int TaxIndex { get; set; }

        /// <summary>Yemek kartı departmanı mı.</summary>
        public bool MealVoucher { get; set; }
    }

    /// <summary>
    /// MatchByName returns the first app whose Name contains an alias, so the order of the app list
    /// decides which of several matches wins.
    /// </summary>
    public sealed class PaymentApp
    {
        public int BkmId { get; set; }
        public int AppId { get; set; }
        public string Name { get; set; } = string.Empty;
        public int Priority { get; set; }

        public int Status { get; set; }
    }

    /// <summary>
    /// Amounts and counts here are unsigned, unlike the long amounts on JobLine and JobPayment, so
    /// a negative value cannot be held.
    /// </summary>
    public sealed class DeviceItem
    {
        public string Name { get; set; } = string.Empty;
        public int DepartmentIndex { get; set; }
        public uint UnitAmount { get; set; }
        public uint Count { get; set; }
        public byte CountPrecision { get; set; }
    }

    public sealed class DevicePayment
    {
        public DevicePaymentKind Kind { get; set; }
        public uint Amount { get; set; }

        /// <summary>BKM ödeme uygulama id'si.</summary>
        public int AppId { get; set; }

        public uint Subtype { get; set; }
        public ulong DeviceType { get; set; }
        public string Label { get; set; } = string.Empty;
        public string UniqueId { get; set; } = string.Empty;
    }

    public sealed class DeviceTicketPayment
    {
        public int Index { get; set; }
        public ulong Type { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Info { get; set; } = string.Empty;
        public uint Amount { get; set; }
    }
}
