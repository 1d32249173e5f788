/*
 * Turns an icon name into a small line drawing whose stroke colour follows the inherited text
 * colour. Olustur asks Geometri for the shape. Geometri looks the name up in Cizimler and parses
 * each path string only the first time, freezing the result and caching it in Onbellek under a
 * lock. The shape is drawn on its 24-unit design box and wrapped in a Viewbox that scales it
 * uniformly to the requested pixel size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using Sekil = System.Windows.Shapes;

namespace CY.Arayuz;

/// <summary>
/// Simge adı → 24×24'lük çizgi çizimi. Çizgi rengi, kaptan miras gelen TextElement.Foreground'dur
/// (düğmede düğmenin yazı rengi). Bilinmeyen ad simgesiz kalır.
/// </summary>
internal static class Simgeler
{
    /// <summary>Yol dili çizimleri (24×24 kutu, yalnız çizgi).</summary>
    private static readonly Dictionary<string, string> Cizimler = new(StringComparer.Ordinal)
    {
        ["arsiv"] = "M3 4 H21 V8 H3 Z M5 8 V20 H19 V8 M10 12 H14",
        ["belge"] = "M6 2 H14 L19 7 V22 H6 Z M14 2 V7 H19 M9 12 H16 M9 16 H16",
        ["bilgi"] = "M2 12 A10 10 0 1 0 22 12 A10 10 0 1 0 2 12 Z M12 11 V17 M12 7.5 V7.6",
        ["cuzdan"] = "M3 7 H20 V20 H3 Z M3 7 L16 3 V7 M15 11.5 H21 V15.5 H15 Z",
        ["filtre"] = "M3 4 H21 L14 12 V19 L10 21 V12 Z",
        ["fis"] = "M6 2 H18 V22 L15 20 L12 22 L9 20 L6 22 Z M9 7 H15 M9 11 H15 M9 15 H13",
        ["gonder"] = "M22 2 L11 13 M22 2 L15 22 L11 13 L2 9 Z",
        ["goz"] = "M2 12 C5 6 19 6 22 12 C19 18 5 18 2 12 Z M9 12 A3 3 0 1 0 15 12 A3 3 0 1 0 9 12 Z",
        ["hata"] = "M2 12 A10 10 0 1 0 22 12 A10 10 0 1 0 2 12 Z M9 9 L15 15 M15 9 L9 15",
        ["hesap"] = "M5 2 H19 V22 H5 Z M8 5 H16 V9 H8 Z M8 13 H10 M11 13 H13 M14 13 H16 M8 17 H10 M11 17 H13 M14 17 H16",
        ["izgara"] = "M3 3 H10 V10 H3 Z M14 3 H21 V10 H14 Z M3 14 H10 V21 H3 Z M14 14 H21 V21 H14 Z",
        ["kapat"] = "M6 6 L18 18 M18 6 L6 18",
        ["kaydet"] = "M4 3 H17 L21 7 V21 H4 Z M8 3 V8 H15 V3 M7 21 V14 H17 V21",
        ["kilit"] = "M5 11 H19 V21 H5 Z M8 11 V7 A4 4 0 0 1 16 7 V11",
        ["kopyala"] = "M9 9 H21 V21 H9 Z M5 15 H3 V3 H15 V5",
        ["liste"] = "M8 6 H21 M8 12 H21 M8 18 H21 M3 6 H4 M3 12 H4 M3 18 H4",
        ["onay"] = "M2 12 A10 10 0 1 0 22 12 A10 10 0 1 0 2 12 Z M7.5 12 L10.5 15 L16.5 9",
        ["para"] = "M2 6 H22 V18 H2 Z M9 12 A3 3 0 1 0 15 12 A3 3 0 1 0 9 12 Z M5.5 9 H6 M18 15 H18.5",
        ["posta"] = "M2 5 H22 V19 H2 Z M2 5 L12 13 L22 5",
        ["saat"] = "M2 12 A10 10 0 1 0 22 12 A10 10 0 1 0 2 12 Z M12 6 V12 L16 14",
        ["takvim"] = "M3 5 H21 V21 H3 Z M3 10 H21 M8 2 V7 M16 2 V7",
        ["tik"] = "M4 12 L9 17 L20 6",
        ["uyari"] = "M12 3 L22 20 H2 Z M12 9 V14 M12 17 V17.1",
        ["whatsapp"] = "M4 20 L5.3 16.1 A8.2 8.2 0 1 1 7.9 18.7 Z M9.5 8.5 C9.5 12 12 14.5 15.5 14.5",
        ["yazdir"] = "M6 9 V3 H18 V9 M6 18 H4 V9 H20 V18 H18 M6 14 H18 V21 H6 Z",
        ["yukle"] = "M12 15 V3 M7 8 L12 3 L17 8 M4 15 V21 H20 V15",
        ["zil"] = "M4 19 L6 17 V11 A6 6 0 0 1 18 11 V17 L20 19 Z M10 22 H14",
    };

    /// <summary>
    /// Parsed, frozen geometries keyed by icon name. One instance is shared by every icon element
    /// of that name, which freezing permits.
    /// </summary>
    private static readonly Dictionary<string, Geometry> Onbellek = new(StringComparer.Ordinal);

    /// <summary>Simge öğesi (kare, <paramref name="boyut"/> px) ya da ad bilinmiyorsa null.</summary>
    internal static FrameworkElement? Olustur(string? ad, double boyut = 16)
    {
        Geometry? g = Geometri(ad);
        if (g == null) return null;
        // Width and Height equal the 24-unit design box and Stretch is None, so path coordinates
        // map one to one and only the Viewbox scales. Example: boyut 16 shrinks 24 units to 16
        // pixels, a factor of two thirds.
        var yol = new Sekil.Path
        {
            Data = g,
            Width = 24,
            Height = 24,
            Stretch = Stretch.None,
            StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            SnapsToDevicePixels = false,
        };
        // Çizgi rengi kaptan miras gelen yazı rengini izler.
        yol.SetBinding(Sekil.Shape.StrokeProperty, new Binding
        {
            Path = new PropertyPath(TextElement.ForegroundProperty),
            RelativeSource = RelativeSource.Self,
        });
        // Hit testing is switched off, so mouse input reaches what lies under the icon instead of
        // the icon itself.
        return new Viewbox
        {
            Width = boyut,
            Height = boyut,
            Stretch = Stretch.Uniform,
            Child = yol,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
    }

    private static Geometry? Geometri(string? ad)
    {
        // A null or unknown name returns null before the lock is taken. Olustur then returns null,
        // so the caller gets no icon element.
        if (ad == null || !Cizimler.TryGetValue(ad, out string? cizim)) return null;
        // The lock guards the shared dictionary against concurrent writes, and it means each name
        // is parsed at most once.
        lock (Onbellek)
        {
            if (!Onbellek.TryGetValue(ad, out Geometry? g))
            {
                // Freezing makes the parsed geometry immutable, which is what lets the one cached
                // instance be shared by many paths.
                g = Geometry.Parse(cizim);
                g.Freeze();
                Onbellek[ad] = g;
            }
            return g;
        }
    }
}
