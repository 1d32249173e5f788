/*
 * Two layout panels that skip collapsed children and place the rest with a fixed gap between them.
 * Yigin sums child sizes along the stacking axis, takes the largest size across it, and in arrange
 * places each child one after another at its measured size. IzgaraPaneli chooses a column count
 * and row heights during measure and keeps them in fields. Its arrange reads those fields, so it
 * depends on measure having run first.
 */
using System.Windows;
using System.Windows.Controls;

namespace CY.Arayuz;

/// <summary>
/// Görünür çocuklarını aralarında <see cref="Bosluk"/> bırakarak dikey ya da yatay dizen panel (Ui.Dikey, Ui.Yatay).
/// Dikeyde çocuklar genişliğe, yatayda yüksekliğe yayılır; yatayda yayılmayı bekleyen (Stretch) çocuklar
/// dikeyde ortalanır. Boşluk yerleşimde hesaplanır; sonradan eklenen çocuklar da aynı aralığı alır.
/// </summary>
public sealed class Yigin : Panel
{
    /// <summary>Görünür iki çocuk arasındaki boşluk (px).</summary>
    public static readonly DependencyProperty BoslukProperty = DependencyProperty.Register(
        nameof(Bosluk), typeof(double), typeof(Yigin),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsMeasure),
        v => v is double d && d >= 0 && !double.IsNaN(d) && !double.IsInfinity(d));

    /// <summary>Dizilim yönü.</summary>
    public static readonly DependencyProperty YonelimProperty = DependencyProperty.Register(
        nameof(Yonelim), typeof(Orientation), typeof(Yigin),
        new FrameworkPropertyMetadata(Orientation.Vertical, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public Yigin()
    {
    }

    /// <summary>
    /// A negative, NaN or infinite gap fails the Bosluk validation callback, so SetValue throws
    /// ArgumentException.
    /// </summary>
    public Yigin(Orientation yonelim, double bosluk)
    {
        Yonelim = yonelim;
        Bosluk = bosluk;
    }

    /// <summary>Görünür iki çocuk arasındaki boşluk (px).</summary>
    public double Bosluk
    {
        get => (double)GetValue(BoslukProperty);
        set => SetValue(BoslukProperty, value);
    }

    /// <summary>Dizilim yönü.</summary>
    public Orientation Yonelim
    {
        get => (Orientation)GetValue(YonelimProperty);
        set => SetValue(YonelimProperty, value);
    }

    protected override Size MeasureOverride(Size alan)
    {
        bool dikey = Yonelim == Orientation.Vertical;
        double bosluk = Bosluk;
        // uzun is the total along the stacking axis and kisa is the largest child size across it.
        double uzun = 0, kisa = 0;
        int sayi = 0;
        // Yatayda her çocuk kalan genişlikle ölçülür; böylece sondaki sarılan yazı (ipucu) kalan yere sığar.
        double kalan = alan.Width;
        foreach (UIElement c in InternalChildren)
        {
            if (c.Visibility == Visibility.Collapsed) continue;
            // A gap is added only before the second and later visible children, so n visible
            // children get n-1 gaps.
            if (sayi > 0) uzun += bosluk;
            if (dikey)
            {
                // Height is left unbounded so each child reports its natural height for the given
                // width.
                c.Measure(new Size(alan.Width, double.PositiveInfinity));
                uzun += c.DesiredSize.Height;
                kisa = Math.Max(kisa, c.DesiredSize.Width);
            }
            else
            {
                // kalan shrinks by each gap and each earlier child's width. For example, with
                // width 300, gap 8 and a first child of 120, the second child is measured at 172.
                // Math.Max keeps the constraint from going negative when children overflow.
                if (sayi > 0) kalan -= bosluk;
                c.Measure(new Size(Math.Max(0, kalan), alan.Height));
                kalan -= c.DesiredSize.Width;
                uzun += c.DesiredSize.Width;
                kisa = Math.Max(kisa, c.DesiredSize.Height);
            }
            sayi++;
        }
        // Maps the stacking totals back to width and height for the current orientation.
        return dikey ? new Size(kisa, uzun) : new Size(uzun, kisa);
    }

    protected override Size ArrangeOverride(Size son)
    {
        bool dikey = Yonelim == Orientation.Vertical;
        double bosluk = Bosluk;
        double konum = 0;
        int sayi = 0;
        foreach (UIElement c in InternalChildren)
        {
            if (c.Visibility == Visibility.Collapsed) continue;
            if (sayi > 0) konum += bosluk;
            Size d = c.DesiredSize;
            if (dikey)
            {
                // Each vertical child gets the full final width but only its measured height.
                c.Arrange(new Rect(0, konum, son.Width, d.Height));
                konum += d.Height;
            }
            else
            {
                // Kendi dikey hizası olan çocuk tüm yüksekliği alıp kendini hizalar; Stretch olan ortalanır.
                bool kendiHizasi = c is not FrameworkElement fe || fe.VerticalAlignment != VerticalAlignment.Stretch;
                // A Stretch child is centred with its measured height, capped at the final height.
                // For example, with a final height of 40 and a desired height of 24, it is placed
                // at y 8. Other children get the full height and align themselves.
                c.Arrange(kendiHizasi
                    ? new Rect(konum, 0, d.Width, son.Height)
                    : new Rect(konum, Math.Max(0, (son.Height - d.Height) / 2), d.Width, Math.Min(d.Height, son.Height)));
                konum += d.Width;
            }
            sayi++;
        }
        return son;
    }
}

/// <summary>
/// Eşit genişlikli sütunlara dizen, satırlara sarılan panel (Ui.Izgara). Genişlik yetmezse sütun sayısı,
/// hücre en az <see cref="MinGenislik"/> olacak biçimde azalır; bir satırdaki hücreler aynı yüksekliği alır.
/// </summary>
internal sealed class IzgaraPaneli : Panel
{
    /// <summary>
    /// Column count chosen in measure and reused by arrange.
    /// </summary>
    private int _sutunSayisi = 1;
    /// <summary>
    /// Tallest child height per row, filled in measure and read by arrange to place rows.
    /// </summary>
    private readonly List<double> _satirYukseklikleri = new();

    /// <summary>En çok sütun sayısı.</summary>
    public int Sutun { get; init; } = 1;

    /// <summary>Hücreler arası yatay ve dikey boşluk.</summary>
    public double Bosluk { get; init; }

    /// <summary>Hücrenin en küçük genişliği; 0 = sütun sayısı hiç azalmaz.</summary>
    public double MinGenislik { get; init; }

    protected override Size MeasureOverride(Size alan)
    {
        var gorunen = Gorunenler();
        int sutun = Math.Max(1, Sutun);
        // Adding one gap to the width accounts for n cells needing only n-1 gaps. For example,
        // width 500, gap 10 and minimum 150 give floor(510/160) = 3, clamped to between 1 and
        // Sutun.
        if (!double.IsInfinity(alan.Width) && MinGenislik > 0)
            sutun = Math.Clamp((int)Math.Floor((alan.Width + Bosluk) / (MinGenislik + Bosluk)), 1, sutun);
        _sutunSayisi = sutun;

        double hucre;
        // With unbounded width, the cell width is the widest child's natural width, so each child
        // is measured twice.
        if (double.IsInfinity(alan.Width))
        {
            hucre = 0;
            foreach (UIElement c in gorunen)
            {
                c.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                hucre = Math.Max(hucre, c.DesiredSize.Width);
            }
        }
        else
        {
            // For example, width 500 with 3 columns and gap 10 gives (500-20)/3 = 160.
            hucre = Math.Max(0, (alan.Width - Bosluk * (sutun - 1)) / sutun);
        }

        _satirYukseklikleri.Clear();
        for (int i = 0; i < gorunen.Count; i++)
        {
            gorunen[i].Measure(new Size(hucre, double.PositiveInfinity));
            int satir = i / sutun;
            // A row's entry is created when its first child is reached, and it ends as the tallest
            // child in that row.
            if (satir == _satirYukseklikleri.Count) _satirYukseklikleri.Add(0);
            _satirYukseklikleri[satir] = Math.Max(_satirYukseklikleri[satir], gorunen[i].DesiredSize.Height);
        }

        // Counts only the columns actually filled when there are fewer children than columns. The
        // minimum of 1 keeps the gap term from going negative.
        int kullanilan = Math.Min(sutun, Math.Max(1, gorunen.Count));
        double genislik = double.IsInfinity(alan.Width) ? hucre * kullanilan + Bosluk * (kullanilan - 1) : alan.Width;
        double yukseklik = _satirYukseklikleri.Sum() + Bosluk * Math.Max(0, _satirYukseklikleri.Count - 1);
        // With no visible children, both width and height are zero.
        return new Size(gorunen.Count == 0 ? 0 : genislik, yukseklik);
    }

    protected override Size ArrangeOverride(Size son)
    {
        var gorunen = Gorunenler();
        int sutun = _sutunSayisi;
        // Cell width is recomputed from the final width using the stored column count.
        double hucre = Math.Max(0, (son.Width - Bosluk * (sutun - 1)) / sutun);
        double y = 0;
        for (int i = 0; i < gorunen.Count; i++)
        {
            int satir = i / sutun, kolon = i % sutun;
            // The y position moves down at the start of each new row by the previous row's height
            // plus the gap.
            if (kolon == 0 && satir > 0) y += _satirYukseklikleri[satir - 1] + Bosluk;
            // When no height is stored for this row, the child's own measured height is used
            // instead.
            double h = satir < _satirYukseklikleri.Count ? _satirYukseklikleri[satir] : gorunen[i].DesiredSize.Height;
            gorunen[i].Arrange(new Rect(kolon * (hucre + Bosluk), y, hucre, h));
        }
        return son;
    }

    /// <summary>
    /// Grid position comes from a child's index in this list, so collapsed children leave no empty
    /// cells.
    /// </summary>
    private List<UIElement> Gorunenler()
    {
        var l = new List<UIElement>(InternalChildren.Count);
        foreach (UIElement c in InternalChildren)
            if (c.Visibility != Visibility.Collapsed) l.Add(c);
        return l;
    }
}
