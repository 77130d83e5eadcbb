namespace QuariRel.Windows;

/// <summary>Arayüze (tepsi simgesi / açılır pencere) gösterilen ajan durumunun anlık kopyası.</summary>
public sealed class AgentStatus
{
    /// <summary>Üst satır: sunucu bağlantı durumu ("Bağlanıyor… (3. deneme)", "Ayar gerekli").</summary>
    public string ValsavanPos { get; set; } = string.Empty;

    /// <summary>POS cihazı durumu, kablosuz + port + son PING yanıtı ("Wi-Fi 192.168.1.20 · 4 ms").</summary>
    public string Device { get; set; } = string.Empty;

    /// <summary>İşlem emri durumu ("Boşta", "Yanıt bekliyor", "Karta dokunun", "Onay bekleniyor: İPTAL?").</summary>
    public string Activity { get; set; } = string.Empty;

    /// <summary>Son tamamlanan işlem özeti ("Son işlem: Satış — onaylandı").</summary>
    public string LastJob { get; set; } = string.Empty;

    /// <summary>Genel durum ışığı.</summary>
    public Light Light { get; set; }

    /// <summary>
    /// Shallow copy: later property assignments on the original do not show in the copy, which
    /// makes it usable as a snapshot for the UI.
    /// </summary>
    public AgentStatus Copy() => (AgentStatus)MemberwiseClone();
}
