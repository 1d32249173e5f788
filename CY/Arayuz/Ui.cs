using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Ekran parçaları üreticisi. Renkler tema anahtarlarıyla (SetResourceReference) verilir; çağıran, örneğin
/// Foreground'u sonradan kendi anahtarıyla değiştirebilir. Renk adları: mavi, mor, yesil, turuncu, sari,
/// kirmizi, gri, turkuaz, ana (vurgu); bilinmeyen ad gri olur. Bilinmeyen simge adı simgesiz kalır.
/// </summary>
public static class Ui
{
    // ---------------- düğmeler ----------------

    /// <summary>Düğme. tur: ana, ikincil, hayalet, basari (bilinmeyen → ikincil); ipucu araç ipucu olur.</summary>
    public static Button Buton(string metin, string tur = "ana", string? ikon = null, Action? onTik = null, string? ipucu = null)
    {
        var d = new Button { Content = UiParca.DugmeIcerigi(metin, ikon) };
        d.SetResourceReference(FrameworkElement.StyleProperty, Tema.DugmeAnahtari(tur));
        AutomationProperties.SetName(d, metin);
        if (!string.IsNullOrEmpty(ipucu)) d.ToolTip = ipucu;
        if (onTik != null) d.Click += (_, _) => onTik();
        return d;
    }

    /// <summary>Yalnız simgeli düğme; ipucu araç ipucu ve erişilebilir ad olur.</summary>
    public static Button SimgeButon(string ikon, string ipucu, Action onTik)
    {
        var d = new Button
        {
            Content = (object?)Simgeler.Olustur(ikon, 16) ?? new TextBlock { Text = ipucu },
            ToolTip = ipucu,
            VerticalAlignment = VerticalAlignment.Center,
        };
        d.SetResourceReference(FrameworkElement.StyleProperty, Tema.DugmeSimge);
        AutomationProperties.SetName(d, ipucu);
        d.Click += (_, _) => onTik();
        return d;
    }

    /// <summary>Bölümlü seçici (sekme şeridi): seçili öğe vurgulanır, diğerine tıklanınca onun eylemi çalışır.</summary>
    public static Border Segment(IEnumerable<(string Etiket, bool Secili, Action Tik)> secenekler)
    {
        var dizi = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (etiket, secili, tik) in secenekler)
        {
            var d = new Button
            {
                Content = new TextBlock { Text = etiket },
                Margin = new Thickness(dizi.Children.Count > 0 ? 2 : 0, 0, 0, 0),
            };
            d.SetResourceReference(FrameworkElement.StyleProperty, Tema.DugmeSegment);
            if (secili)
            {
                d.SetResourceReference(Control.BackgroundProperty, "CardBrush");
                d.SetResourceReference(Control.ForegroundProperty, "TextBrush");
                d.SetResourceReference(Control.BorderBrushProperty, "LineBrush");
                d.FontWeight = FontWeights.SemiBold;
            }
            else
            {
                d.Click += (_, _) => tik();
            }
            dizi.Children.Add(d);
        }
        var kap = new Border
        {
            Child = dizi,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(3),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        kap.SetResourceReference(Border.BackgroundProperty, "HeaderBrush");
        kap.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return kap;
    }

    /// <summary>Tıklanabilir bağlantı metni (vurgu renginde, üzerine gelince altı çizili).</summary>
    public static FrameworkElement Baglanti(string metin, Action onTik)
    {
        var bag = new Hyperlink(new Run(metin)) { TextDecorations = null };
        bag.SetResourceReference(TextElement.ForegroundProperty, "AccentBrush");
        bag.MouseEnter += (_, _) => bag.TextDecorations = TextDecorations.Underline;
        bag.MouseLeave += (_, _) => bag.TextDecorations = null;
        bag.Click += (_, _) => onTik();
        // Bağlantı tıklaması çevreleyen tablo satırına ya da karta geçmez.
        bag.MouseLeftButtonUp += (_, e) => e.Handled = true;
        return new TextBlock(bag)
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    // ---------------- yazılar ----------------

    /// <summary>Yazı. soluk → MutedBrush (değilse TextBrush), kalin → SemiBold, sar → satır kaydırma (değilse … ile kesilir).</summary>
    public static TextBlock Yazi(string metin, bool soluk = false, double boyut = 13, bool kalin = false, bool sar = true)
    {
        var y = new TextBlock
        {
            Text = metin,
            FontSize = boyut > 0 ? boyut : 13,
            FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = sar ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = sar ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };
        y.SetResourceReference(TextBlock.ForegroundProperty, soluk ? "MutedBrush" : "TextBrush");
        return y;
    }

    /// <summary>Küçük, silik açıklama metni (bilgi simgesiyle).</summary>
    public static FrameworkElement Ipucu(string metin) => UiParca.SimgeliYazi("bilgi", 14, 8, "MutedBrush", Yazi(metin, soluk: true, boyut: 12));

    /// <summary>Satır içi uyarı kutusu. tur: bilgi, uyari, hata (bilinmeyen → bilgi).</summary>
    public static Border Uyari(string metin, string tur = "bilgi")
    {
        var (koyu, acik, simgeAdi) = Tema.UyariAnahtarlari(tur);
        var izgara = UiParca.SimgeliYazi(simgeAdi, 16, 10, koyu, Yazi(metin));
        var kutu = new Border { Child = izgara, CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 9, 12, 9) };
        kutu.SetResourceReference(Border.BackgroundProperty, acik);
        return kutu;
    }

    /// <summary>Hap biçimli etiket. yumusak: açık zemin + koyu yazı; değilse koyu zemin + beyaz yazı.</summary>
    public static Border Rozet(string metin, string renk = "gri", bool yumusak = false)
    {
        var (koyu, acik) = Tema.RenkAnahtarlari(renk);
        var y = new TextBlock { Text = metin, FontSize = 11.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap };
        y.SetResourceReference(TextBlock.ForegroundProperty, yumusak ? koyu : "OnAccentBrush");
        var r = new Border
        {
            Child = y,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 2, 8, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Zemin her zaman dolu: rozet kendi tıklamasını alabilir.
        r.SetResourceReference(Border.BackgroundProperty, yumusak ? acik : koyu);
        return r;
    }

    // ---------------- yerleşim ----------------

    /// <summary>Dikey yığın; görünür çocuklar arasında <paramref name="bosluk"/> px, null öğeler atlanır.</summary>
    public static Yigin Dikey(double bosluk, params UIElement?[] ogeler)
        => UiParca.Doldur(new Yigin(Orientation.Vertical, Math.Max(0, bosluk)), ogeler);

    /// <summary>Yatay yığın; görünür çocuklar arasında <paramref name="bosluk"/> px, null öğeler atlanır.</summary>
    public static Yigin Yatay(double bosluk, params UIElement?[] ogeler)
        => UiParca.Doldur(new Yigin(Orientation.Horizontal, Math.Max(0, bosluk)), ogeler);

    /// <summary>
    /// Kart: başlık (ve sağında araçlar), altında içerik. aciklama başlığın altına silik yazılır. dolgu verilmezse
    /// olağan iç boşluk kullanılır; tablo içerik kartın kenarına kadar uzanır.
    /// </summary>
    public static Border Kart(UIElement icerik, string? baslik = null, UIElement? araclar = null, string? aciklama = null, Thickness? dolgu = null)
    {
        var kart = new Border { CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), SnapsToDevicePixels = true };
        kart.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        kart.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

        bool basli = !string.IsNullOrEmpty(baslik) || araclar != null || !string.IsNullOrEmpty(aciklama);
        bool tablo = icerik is TabloGorunumu;
        Thickness ic = dolgu ?? (tablo
            ? new Thickness(0, basli ? 0 : 6, 0, 6)
            : new Thickness(16, basli ? 4 : 16, 16, 16));
        var govde = new Border { Padding = ic, Child = icerik };
        if (!basli)
        {
            kart.Child = govde;
            return kart;
        }

        var ust = new Grid { Margin = new Thickness(16, 14, 16, dolgu != null || tablo ? 10 : 8) };
        ust.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ust.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var yazilar = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        if (!string.IsNullOrEmpty(baslik)) yazilar.Children.Add(Yazi(baslik, boyut: 14.5, kalin: true));
        if (!string.IsNullOrEmpty(aciklama)) yazilar.Children.Add(Yazi(aciklama, soluk: true, boyut: 12));
        ust.Children.Add(yazilar);
        if (araclar != null)
        {
            var arac = new Border { Child = araclar, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(arac, 1);
            ust.Children.Add(arac);
        }

        var dizi = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(ust, Dock.Top);
        dizi.Children.Add(ust);
        dizi.Children.Add(govde);
        kart.Child = dizi;
        return kart;
    }

    /// <summary>
    /// Eşit genişlikli ızgara: en çok <paramref name="sutun"/> sütun, aralarda <paramref name="bosluk"/>; hücre
    /// <paramref name="minGenislik"/>'ten dar kalacaksa sütun sayısı azalır (0 = azalmaz).
    /// </summary>
    public static UIElement Izgara(IEnumerable<UIElement> ogeler, int sutun, double bosluk = 16, double minGenislik = 0)
    {
        var panel = new IzgaraPaneli
        {
            Sutun = Math.Max(1, sutun),
            Bosluk = Math.Max(0, bosluk),
            MinGenislik = Math.Max(0, minGenislik),
        };
        foreach (UIElement? o in ogeler)
            if (o != null) panel.Children.Add(o);
        return panel;
    }

    /// <summary>Kayıt ayrıntısına eklenen başlıklı bölüm.</summary>
    public static UIElement Bolum(string baslik, UIElement icerik) => Kart(icerik, baslik);

    /// <summary>Boş durum: simge, ileti ve isteğe bağlı komut (ör. düğme).</summary>
    public static UIElement Bos(string metin, string? ikon = null, UIElement? komut = null)
    {
        var dizi = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 28, 16, 28),
        };
        FrameworkElement? simge = Simgeler.Olustur(ikon, 26);
        if (simge != null)
        {
            simge.HorizontalAlignment = HorizontalAlignment.Center;
            simge.SetResourceReference(TextElement.ForegroundProperty, "MutedBrush");
            var daire = new Border
            {
                Width = 56,
                Height = 56,
                CornerRadius = new CornerRadius(28),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12),
                Child = simge,
            };
            daire.SetResourceReference(Border.BackgroundProperty, "HeaderBrush");
            dizi.Children.Add(daire);
        }
        TextBlock yazi = Yazi(metin, soluk: true, boyut: 13.5);
        yazi.TextAlignment = TextAlignment.Center;
        yazi.HorizontalAlignment = HorizontalAlignment.Center;
        yazi.MaxWidth = 480;
        dizi.Children.Add(yazi);
        if (komut != null)
            dizi.Children.Add(new Border { Child = komut, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0) });
        return dizi;
    }

    // ---------------- gösterge ----------------

    /// <summary>Sayı kutucuğu: simge, etiket, büyük değer, isteğe bağlı alt yazı; onTik verilirse tıklanır.</summary>
    public static Border Istatistik(string etiket, string deger, string ikon, string renk, string? alt = null, Action? onTik = null)
    {
        var (koyu, acik) = Tema.RenkAnahtarlari(renk);
        var izgara = new Grid();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        FrameworkElement? simge = Simgeler.Olustur(ikon, 20);
        if (simge != null)
        {
            simge.HorizontalAlignment = HorizontalAlignment.Center;
            simge.SetResourceReference(TextElement.ForegroundProperty, koyu);
            var simgeKutu = new Border
            {
                Width = 38,
                Height = 38,
                CornerRadius = new CornerRadius(8),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 12, 0),
                Child = simge,
            };
            simgeKutu.SetResourceReference(Border.BackgroundProperty, acik);
            izgara.Children.Add(simgeKutu);
        }

        var yazilar = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        yazilar.Children.Add(Yazi(etiket, soluk: true, boyut: 12));
        var degerYazi = new TextBlock { Text = deger, FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.NoWrap };
        degerYazi.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        // Uzun değer (ör. büyük tutar) kutucuğa sığacak kadar küçülür.
        yazilar.Children.Add(new Viewbox
        {
            Child = degerYazi,
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left,
        });
        if (!string.IsNullOrEmpty(alt)) yazilar.Children.Add(Yazi(alt, soluk: true, boyut: 11.5));
        Grid.SetColumn(yazilar, 1);
        izgara.Children.Add(yazilar);

        var kart = new Border
        {
            Child = izgara,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 12, 14, 12),
            SnapsToDevicePixels = true,
        };
        kart.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        kart.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        if (onTik != null)
        {
            kart.Cursor = Cursors.Hand;
            kart.MouseEnter += (_, _) => kart.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            kart.MouseLeave += (_, _) => kart.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            kart.MouseLeftButtonUp += (_, e) =>
            {
                if (e.Handled) return;
                e.Handled = true;
                onTik();
            };
        }
        return kart;
    }

    /// <summary>İlerleme çubuğu; oran 0..1 (0,75 = %75). renk bir renk adı ("ana" = vurgu), yukseklik px.</summary>
    public static FrameworkElement IlerlemeCubugu(double oran, string renk = "ana", double yukseklik = 8)
        => UiParca.OranCubugu(oran, Tema.RenkAnahtarlari(renk).Koyu, yukseklik);

    /// <summary>
    /// Yatay çubuk grafik: her satırda ad, değere oranlı çubuk ve değer. bicim: sayi, para, yuzde;
    /// boyut ad sütununun genişliğidir.
    /// </summary>
    public static UIElement CubukGrafik(IEnumerable<(string Etiket, double Deger)> veriler, string bicim = "sayi", double boyut = 160)
    {
        var liste = veriler.ToList();
        if (liste.Count == 0) return Bos("Gösterilecek veri yok.");
        double enBuyuk = liste.Max(v => v.Deger);
        if (!(enBuyuk > 0)) enBuyuk = 1;

        var izgara = new Grid();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(40, boyut)) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        for (int i = 0; i < liste.Count; i++)
        {
            var (ad, deger) = liste[i];
            izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            TextBlock adYazi = Yazi(ad, boyut: 12.5, sar: false);
            adYazi.ToolTip = ad;
            adYazi.Margin = new Thickness(0, 5, 12, 5);
            adYazi.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(adYazi, i);
            izgara.Children.Add(adYazi);

            FrameworkElement cubuk = UiParca.OranCubugu(deger / enBuyuk, "AccentBrush", 10);
            Grid.SetRow(cubuk, i);
            Grid.SetColumn(cubuk, 1);
            izgara.Children.Add(cubuk);

            TextBlock degerYazi = Yazi(UiParca.SayiYaz(deger, bicim), soluk: true, boyut: 12.5, kalin: true, sar: false);
            degerYazi.Margin = new Thickness(10, 5, 0, 5);
            degerYazi.VerticalAlignment = VerticalAlignment.Center;
            degerYazi.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetRow(degerYazi, i);
            Grid.SetColumn(degerYazi, 2);
            izgara.Children.Add(degerYazi);
        }
        return izgara;
    }

    /// <summary>
    /// Tablo. Satırlar object dizileridir: metin (sütuna göre biçimlenir), öğe (olduğu gibi) ya da null.
    /// dipnot: sütun başına bir değerli toplam satırı; acKayitId: satıra tıklanınca satırın sırası; bosMetin:
    /// satır yoksa gösterilen yazı; kompakt: sık satırlar; satirRengi: satır sırasına göre renk adı (açık zemin);
    /// seritli: tek satırlar hafif zeminli.
    /// </summary>
    public static TabloGorunumu Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<object?[]> satirlar, IReadOnlyList<object?>? dipnot = null,
        Action<int>? acKayitId = null, string? bosMetin = null, bool kompakt = false, Func<int, string?>? satirRengi = null, bool seritli = false)
        => new(sutunlar.ToList(), satirlar.ToList(), dipnot, acKayitId, bosMetin, kompakt, satirRengi, seritli);

    // ---------------- alanlar ----------------

    /// <summary>Onay kutusu, etiketi yanında.</summary>
    public static OnayAlani OnayKutusu(string etiket, bool deger) => new(etiket, deger);

    /// <summary>Tarih seçici; etiket verilirse üstünde yazılır.</summary>
    public static TarihAlani Tarih(string? etiket = null, DateTime? deger = null) => new(etiket, deger);

    /// <summary>Açılır seçim; anahtar saklanan değer, değer görünen etikettir. bosEtiket: başa eklenen, null veren öğe.</summary>
    public static SecimAlani Secim(string? etiket, IEnumerable<KeyValuePair<string, string>> secenekler, string? secili = null, string? bosEtiket = null)
        => new(etiket, secenekler.Select(kv => new SecimOgesi(kv.Key, kv.Value)), secili, bosEtiket);

    /// <summary>Açılır seçim (SecimOgesi listesiyle). bosEtiket: başa eklenen, null veren öğe.</summary>
    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili = null, string? bosEtiket = null)
        => new(etiket, secenekler, secili, bosEtiket);

    /// <summary>Tek satırlık metin kutusu; ipucu boşken silik örnek olarak görünür.</summary>
    public static MetinAlani Metin(string? etiket = null, string? deger = null, string? ipucu = null) => new(etiket, deger, ipucu, false);

    /// <summary>Çok satırlı metin kutusu (Enter satır ekler, satırlar sarılır); ipucu boşken silik örnek olarak görünür.</summary>
    public static MetinAlani UzunMetin(string? etiket = null, string? deger = null, string? ipucu = null) => new(etiket, deger, ipucu, true);

    /// <summary>Tutar kutusu (Türkçe yazım).</summary>
    public static ParaAlani Para(string? etiket = null, decimal? deger = null) => new(etiket, deger);
}

/// <summary>Ui'nin iç parçaları.</summary>
internal static class UiParca
{
    internal static Yigin Doldur(Yigin yigin, UIElement?[]? ogeler)
    {
        if (ogeler == null) return yigin;
        foreach (UIElement? o in ogeler)
            if (o != null) yigin.Children.Add(o);
        return yigin;
    }

    /// <summary>Solda üste yaslı simge (bilinmiyorsa yok), sağda kalan genişliği dolduran yazı.</summary>
    internal static Grid SimgeliYazi(string simgeAdi, double boyut, double ara, string renkAnahtari, TextBlock yazi)
    {
        var izgara = new Grid();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        FrameworkElement? simge = Simgeler.Olustur(simgeAdi, boyut);
        if (simge != null)
        {
            simge.Margin = new Thickness(0, 1, ara, 0);
            simge.VerticalAlignment = VerticalAlignment.Top;
            simge.SetResourceReference(TextElement.ForegroundProperty, renkAnahtari);
            izgara.Children.Add(simge);
        }
        Grid.SetColumn(yazi, 1);
        izgara.Children.Add(yazi);
        return izgara;
    }

    /// <summary>Düğme içeriği: simge + yazı (simge bilinmiyorsa yalnız yazı).</summary>
    internal static object DugmeIcerigi(string metin, string? ikon)
    {
        FrameworkElement? simge = Simgeler.Olustur(ikon, 15);
        if (simge == null) return new TextBlock { Text = metin };
        if (string.IsNullOrEmpty(metin)) return simge;
        simge.Margin = new Thickness(0, 0, 6, 0);
        var dizi = new StackPanel { Orientation = Orientation.Horizontal };
        dizi.Children.Add(simge);
        dizi.Children.Add(new TextBlock { Text = metin, VerticalAlignment = VerticalAlignment.Center });
        return dizi;
    }

    /// <summary>Oranlı dolgu çubuğu (0..1), yuvarlak uçlu, TrackBrush zemin üstünde.</summary>
    internal static FrameworkElement OranCubugu(double oran, string dolguAnahtari, double yukseklik)
    {
        double o = double.IsNaN(oran) ? 0 : Math.Clamp(oran, 0, 1);
        double h = yukseklik > 0 && !double.IsInfinity(yukseklik) ? yukseklik : 8;
        var izgara = new Grid();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(o, GridUnitType.Star) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - o, GridUnitType.Star) });
        var dolgu = new Border { CornerRadius = new CornerRadius(h / 2) };
        dolgu.SetResourceReference(Border.BackgroundProperty, dolguAnahtari);
        izgara.Children.Add(dolgu);
        var ray = new Border
        {
            Height = h,
            CornerRadius = new CornerRadius(h / 2),
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true,
            Child = izgara,
        };
        ray.SetResourceReference(Border.BackgroundProperty, "TrackBrush");
        return ray;
    }

    internal static string SayiYaz(double d, string? bicim) => bicim switch
    {
        "para" => Tr.ParaBicim(d, "₺"),
        "yuzde" => "%" + d.ToString("0.#", Tema.Turkce),
        _ => d.ToString(Math.Abs(d % 1) < 1e-9 ? "N0" : "N1", Tema.Turkce),
    };
}
