/*
 * Draws a table as one Grid. Row 0 is the header, data rows start at IlkVeriSatiri, and the last
 * row is either an empty-state message or the optional footer. Each data row has a full-width
 * Border behind its cells. That Border is stored in _zeminler, with its normal background key in
 * _zeminAnahtarlari at the same index. Hover painting and row hit testing both work through these
 * two parallel lists. With a click callback, mouse handlers track the hovered row and the pressed
 * row. A row is reported only when press and release land on it and no inner control handled them.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>
/// Tablo sütunu. <paramref name="Boyut"/>: "Auto", piksel ("46") ya da oran ("1*", "1.6*"; nokta ondalıklı).
/// Hizali, başlığı ve metin hücrelerini sağa yaslar; Kalin metin hücrelerini kalın, Mono eş aralıklı yazar
/// (öğe hücrelerine dokunulmaz). Metinden dönüşüm: "Etiket" → kalan yeri dolduran sütun, "Etiket:sag" → sağa
/// yaslı, içeriği kadar geniş sütun.
/// </summary>
public sealed record TabloSutunu(
    string Etiket,
    bool Hizali = false,
    string Boyut = "Auto",
    double MinGenislik = 0,
    bool Kalin = false,
    bool Mono = false)
{
    private const string SagEki = ":sag";

    /// <summary>
    /// Example: "Tutar:sag" becomes a right-aligned, auto-width column labelled "Tutar". "Ad"
    /// becomes a star column filling the remaining width. A null string throws.
    /// </summary>
    public static implicit operator TabloSutunu(string metin)
    {
        ArgumentNullException.ThrowIfNull(metin);
        return metin.EndsWith(SagEki, StringComparison.Ordinal)
            ? new TabloSutunu(metin[..^SagEki.Length], Hizali: true, Boyut: "Auto")
            : new TabloSutunu(metin, Boyut: "*");
    }
}

/// <summary>
/// Tablo (Ui.Tablo): başlık satırı, satırlar, isteğe bağlı toplam (dipnot) satırı. Metin hücreleri sütuna göre
/// biçimlenir, öğe hücreleri olduğu gibi konur, null boş kalır. Satır tıklaması yalnız içteki bir denetim
/// (düğme, onay kutusu, bağlantı, girdi) tıklamayı işlemediyse satır sırasıyla bildirilir.
/// </summary>
public sealed class TabloGorunumu : UserControl
{
    private readonly Grid _izgara = new() { SnapsToDevicePixels = true };
    private readonly List<Border> _zeminler = new();
    private readonly List<string?> _zeminAnahtarlari = new();
    /// <summary>
    /// Data row i lives in grid row i + 1. SatirBul relies on this offset to find a row's
    /// RowDefinition.
    /// </summary>
    private const int IlkVeriSatiri = 1;
    /// <summary>
    /// Index of the row currently painted with the hover brush, or -1 when none is.
    /// </summary>
    private int _ustteki = -1;
    /// <summary>
    /// Row under the last unhandled left press, or -1 when the press was handled or missed every
    /// data row.
    /// </summary>
    private int _basilan = -1;

    internal TabloGorunumu(IReadOnlyList<TabloSutunu> sutunlar, IReadOnlyList<object?[]> satirlar, IReadOnlyList<object?>? dipnot,
        Action<int>? acKayitId, string? bosMetin, bool kompakt, Func<int, string?>? satirRengi, bool seritli)
    {
        // Full-width spans use at least one column, so the header, empty-state and row borders are
        // still placed when no columns are defined.
        int sutunSayisi = Math.Max(1, sutunlar.Count);
        double dikey = kompakt ? 6 : 9;

        foreach (TabloSutunu s in sutunlar)
            _izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = Genislik(s.Boyut), MinWidth = Math.Max(0, s.MinGenislik) });

        // Başlık
        _izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var baslikZemin = new Border { BorderThickness = new Thickness(0, 1, 0, 1) };
        baslikZemin.SetResourceReference(Border.BackgroundProperty, "HeaderBrush");
        baslikZemin.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        // The header background goes in before the labels. Later Grid children draw on top, so the
        // labels stay visible.
        Yerlestir(baslikZemin, 0, 0, sutunSayisi);
        for (int k = 0; k < sutunlar.Count; k++)
        {
            TabloSutunu s = sutunlar[k];
            // An empty label adds no text, but the column itself was already defined above.
            if (s.Etiket.Length == 0) continue;
            var y = new TextBlock
            {
                Text = Bicim.Buyuk(s.Etiket),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = s.Hizali ? TextAlignment.Right : TextAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = HucreKenari(k, sutunlar.Count, kompakt ? 7 : 9),
            };
            y.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            Yerlestir(y, 0, k, 1);
        }

        // Satırlar
        for (int i = 0; i < satirlar.Count; i++)
        {
            int r = IlkVeriSatiri + i;
            _izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var zemin = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
            zemin.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            string? renk = satirRengi?.Invoke(i);
            // Background precedence is an explicit row colour's light palette key first, then
            // StripeBrush on odd rows when seritli is set, then null (transparent). Example:
            // seritli with no colours stripes rows 1, 3 and 5.
            string? anahtar = renk != null ? Tema.RenkAnahtarlari(renk).Acik : seritli && i % 2 == 1 ? "StripeBrush" : null;
            _zeminler.Add(zemin);
            _zeminAnahtarlari.Add(anahtar);
            // ZeminBoya reads both lists by index, so the border and its key must be added before
            // this call.
            ZeminBoya(i, false);
            Yerlestir(zemin, r, 0, sutunSayisi);

            // A null row draws empty. Cells beyond the column count are ignored, and rows shorter
            // than the columns leave the trailing cells blank.
            object?[] satir = satirlar[i] ?? Array.Empty<object?>();
            for (int k = 0; k < Math.Min(satir.Length, sutunlar.Count); k++)
            {
                UIElement? hucre = Hucre(satir[k], sutunlar[k], k, sutunlar.Count, dikey, false);
                if (hucre != null) Yerlestir(hucre, r, k, 1);
            }
        }

        // The empty message and the footer never appear together: a footer is drawn only when at
        // least one data row exists.
        if (satirlar.Count == 0)
        {
            _izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var bos = new TextBlock
            {
                Text = string.IsNullOrEmpty(bosMetin) ? "Kayıt yok." : bosMetin,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(16, 20, 16, 20),
            };
            bos.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            Yerlestir(bos, IlkVeriSatiri, 0, sutunSayisi);
        }
        else if (dipnot != null)
        {
            // Toplam satırı: başlık zemini, kalın yazı.
            int r = IlkVeriSatiri + satirlar.Count;
            _izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var dipZemin = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
            dipZemin.SetResourceReference(Border.BackgroundProperty, "HeaderBrush");
            dipZemin.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            Yerlestir(dipZemin, r, 0, sutunSayisi);
            for (int k = 0; k < Math.Min(dipnot.Count, sutunlar.Count); k++)
            {
                UIElement? hucre = Hucre(dipnot[k], sutunlar[k], k, sutunlar.Count, dikey, true);
                if (hucre != null) Yerlestir(hucre, r, k, 1);
            }
        }

        if (acKayitId != null)
        {
            // SatirBul maps the pointer's height to a data row, so hovering over the header,
            // footer or empty space clears the highlight.
            _izgara.MouseMove += (_, e) => UstuIsaretle(SatirBul(e.GetPosition(_izgara).Y));
            _izgara.MouseLeave += (_, _) => UstuIsaretle(-1);
            // Basış işlenmişse (düğme, onay kutusu, girdi) satır tıklaması başlamaz.
            _izgara.AddHandler(MouseLeftButtonDownEvent, new MouseButtonEventHandler((_, e) =>
                _basilan = e.Handled ? -1 : SatirBul(e.GetPosition(_izgara).Y)), true);
            // The press handler above is registered to see handled presses too, and stores -1 for
            // them. A release opens a row only if it lands on that same pressed row and is itself
            // unhandled. Example: pressing row 2 and releasing on row 3 opens nothing.
            _izgara.MouseLeftButtonUp += (_, e) =>
            {
                int i = SatirBul(e.GetPosition(_izgara).Y);
                bool ayniSatir = i >= 0 && i == _basilan;
                _basilan = -1;
                if (!ayniSatir || e.Handled) return;
                // Marking the release handled keeps outer elements from acting on the same click.
                e.Handled = true;
                acKayitId(i);
            };
        }

        Focusable = false;
        IsTabStop = false;
        Content = _izgara;
    }

    private void Yerlestir(UIElement oge, int satir, int sutun, int yayilim)
    {
        Grid.SetRow(oge, satir);
        Grid.SetColumn(oge, sutun);
        if (yayilim > 1) Grid.SetColumnSpan(oge, yayilim);
        _izgara.Children.Add(oge);
    }

    private static Thickness HucreKenari(int sutun, int sutunSayisi, double dikey)
        => new(sutun == 0 ? 16 : 12, dikey, sutun == sutunSayisi - 1 ? 16 : 12, dikey);

    private static UIElement? Hucre(object? deger, TabloSutunu s, int sutun, int sutunSayisi, double dikey, bool dip)
    {
        Thickness kenar = HucreKenari(sutun, sutunSayisi, dikey);
        switch (deger)
        {
            case null:
                return null;
            case UIElement oge:
                return new Border
                {
                    Padding = kenar,
                    Child = oge,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = s.Hizali ? HorizontalAlignment.Right : HorizontalAlignment.Stretch,
                };
            default:
                // Non-string values are formatted with the Turkish culture; for example, the
                // double 1234.5 becomes "1234,5".
                string metin = deger as string ?? Convert.ToString(deger, Tema.Turkce) ?? string.Empty;
                // Empty text produces no element, so the cell behaves like null.
                if (metin.Length == 0) return null;
                var y = new TextBlock
                {
                    Text = metin,
                    FontSize = 13,
                    FontWeight = s.Kalin || dip ? FontWeights.SemiBold : FontWeights.Normal,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = s.Hizali ? TextAlignment.Right : TextAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = kenar,
                };
                if (s.Mono) y.FontFamily = new FontFamily("Consolas, Courier New");
                y.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                return y;
        }
    }

    /// <summary>Sütun boyutu: GridLength'in değişmez kültürle okunuşu; okunamazsa Auto.</summary>
    private static GridLength Genislik(string? boyut)
    {
        // Blank or whitespace sizes fall back to Auto without attempting a parse.
        if (string.IsNullOrWhiteSpace(boyut)) return GridLength.Auto;
        try
        {
            // Example: "1.6*" reads as 1.6 star, "46" as 46 pixels and "Auto" as Auto. Text the
            // converter rejects throws and is caught below as Auto.
            return new GridLengthConverter().ConvertFromInvariantString(boyut.Trim()) is GridLength g ? g : GridLength.Auto;
        }
        catch (Exception e) when (e is FormatException or NotSupportedException or ArgumentException)
        {
            return GridLength.Auto;
        }
    }

    /// <summary>Y konumundaki veri satırının sırası; yoksa -1.</summary>
    private int SatirBul(double y)
    {
        // A linear scan over each data row's laid-out Offset and ActualHeight. It gives meaningful
        // results only after layout. The top edge is inclusive and the bottom exclusive, so a
        // boundary belongs to exactly one row.
        for (int i = 0; i < _zeminler.Count; i++)
        {
            RowDefinition rd = _izgara.RowDefinitions[IlkVeriSatiri + i];
            if (y >= rd.Offset && y < rd.Offset + rd.ActualHeight) return i;
        }
        return -1;
    }

    private void UstuIsaretle(int i)
    {
        // Moves within the same row return early without repainting. Otherwise the previous row
        // gets its own background back before the new row is highlighted.
        if (i == _ustteki) return;
        if (_ustteki >= 0) ZeminBoya(_ustteki, false);
        _ustteki = i;
        if (i >= 0) ZeminBoya(i, true);
        // The hand cursor shows only while the pointer is over a data row.
        _izgara.Cursor = i >= 0 ? Cursors.Hand : null;
    }

    private void ZeminBoya(int i, bool ustunde)
    {
        // Hover always wins over the row's own key; leaving restores the key stored when the row
        // was built.
        Border z = _zeminler[i];
        string? anahtar = ustunde ? "HoverBrush" : _zeminAnahtarlari[i];
        // Saydam zemin de tıklanır; satırın boş yerleri de satıra aittir.
        if (anahtar == null) z.Background = Brushes.Transparent;
        else z.SetResourceReference(Border.BackgroundProperty, anahtar);
    }
}
