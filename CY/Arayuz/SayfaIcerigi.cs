using System.Windows;

namespace CY.Arayuz;

/// <summary>
/// Sayfa çizicisinin (Davranis.Sayfa) sonucu: gövde, isteğe bağlı başlık araçları ve sayfa başlığının altındaki
/// alt başlık. Kabuk gövdeyi gösterir, araçları başlığın sağına, AltBaslik'ı başlığın altına koyar.
/// </summary>
public sealed class SayfaIcerigi
{
    public SayfaIcerigi(UIElement icerik, UIElement? araclar = null)
    {
        ArgumentNullException.ThrowIfNull(icerik);
        Icerik = icerik;
        Araclar = araclar;
    }

    /// <summary>Sayfa gövdesi.</summary>
    public UIElement Icerik { get; }

    /// <summary>Başlık satırındaki araçlar; yoksa null.</summary>
    public UIElement? Araclar { get; }

    /// <summary>Sayfa başlığının altındaki kısa açıklama.</summary>
    public string? AltBaslik { get; set; }
}
