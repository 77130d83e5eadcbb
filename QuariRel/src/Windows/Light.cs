namespace QuariRel.Windows;

/// <summary>Tepsi simgesinin rengi: kırmızı hata / giriş yok, sarı iş sürüyor, yeşil hazır.</summary>
public enum Light
{
    Red,
    Yellow,
    Green
}
