using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;

namespace CY.Arayuz;

/// <summary>Seçim öğesi: saklanan değer ve görünen etiket.</summary>
public sealed record SecimOgesi(string Deger, string Etiket);

/// <summary>Açılır seçim (Ui.Secim). Boş öğe ya da seçimsizlik null verir.</summary>
public sealed class SecimAlani : UserControl
{
    private readonly ComboBox _kutu;

    internal SecimAlani(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili, string? bosEtiket)
    {
        _kutu = new ComboBox { MinHeight = 30, VerticalContentAlignment = VerticalAlignment.Center };
        if (bosEtiket != null) _kutu.Items.Add(new ComboBoxItem { Content = bosEtiket });
        ComboBoxItem? secilecek = null;
        foreach (SecimOgesi o in secenekler)
        {
            var oge = new ComboBoxItem { Content = o.Etiket, Tag = o.Deger };
            _kutu.Items.Add(oge);
            if (secilecek == null && secili != null && string.Equals(o.Deger, secili, StringComparison.Ordinal)) secilecek = oge;
        }
        if (secilecek != null) _kutu.SelectedItem = secilecek;
        else if (bosEtiket != null) _kutu.SelectedIndex = 0;
        AlanKurucu.Kur(this, etiket, _kutu);
    }

    /// <summary>Seçili öğenin değeri; hiçbir şey ya da boş öğe seçiliyse null.</summary>
    public string? SeciliDeger => (_kutu.SelectedItem as ComboBoxItem)?.Tag is string d && d.Length > 0 ? d : null;
}

/// <summary>Onay kutusu, etiketi yanında (Ui.OnayKutusu).</summary>
public sealed class OnayAlani : UserControl
{
    private readonly CheckBox _kutu;

    internal OnayAlani(string etiket, bool deger)
    {
        _kutu = new CheckBox
        {
            IsChecked = deger,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Content = new TextBlock { Text = etiket, TextWrapping = TextWrapping.Wrap, FontSize = 13 },
        };
        _kutu.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        AlanKurucu.Kur(this, null, _kutu);
    }

    /// <summary>İşaretli mi.</summary>
    public bool Deger => _kutu.IsChecked == true;
}

/// <summary>Tarih seçici (Ui.Tarih), Türkçe gün/ay adları ve gün.ay.yıl yazımıyla.</summary>
public sealed class TarihAlani : UserControl
{
    private readonly DatePicker _secici;

    internal TarihAlani(string? etiket, DateTime? deger)
    {
        _secici = new DatePicker
        {
            SelectedDateFormat = DatePickerFormat.Short,
            MinHeight = 30,
            VerticalContentAlignment = VerticalAlignment.Center,
            SelectedDate = deger?.Date,
        };
        // DatePicker biçimi yerel dilden (Language) ya da, dil verilmemişse, geçerli kültürden alır. Geçerli
        // kültür Türkçe değilse dil tr-TR yapılır; kabuk gg.aa.yyyy kısa biçimli bir tr-TR kültürü kurduysa o kullanılır.
        if (!string.Equals(CultureInfo.CurrentCulture.Name, "tr-TR", StringComparison.OrdinalIgnoreCase))
            _secici.Language = XmlLanguage.GetLanguage("tr-TR");
        AlanKurucu.Kur(this, etiket, _secici);
    }

    /// <summary>Seçili gün; temizlenmişse null.</summary>
    public DateTime? Deger => _secici.SelectedDate?.Date;
}

/// <summary>Metin kutusu (Ui.Metin, Ui.UzunMetin); boşken silik örnek metin gösterir.</summary>
public sealed class MetinAlani : UserControl
{
    internal MetinAlani(string? etiket, string? deger, string? ipucu, bool cokSatir)
    {
        Kutu = new TextBox
        {
            Text = deger ?? string.Empty,
            Padding = new Thickness(6, 4, 6, 4),
            MinHeight = cokSatir ? 72 : 30,
            VerticalContentAlignment = cokSatir ? VerticalAlignment.Top : VerticalAlignment.Center,
        };
        if (cokSatir)
        {
            Kutu.AcceptsReturn = true;
            Kutu.TextWrapping = TextWrapping.Wrap;
            Kutu.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        FrameworkElement girdi = Kutu;
        if (!string.IsNullOrEmpty(ipucu))
        {
            // Örnek metin kutunun üstünde durur, tıklamayı geçirir; yazı tipi kutuyu izler (ör. sonradan Consolas).
            var ornek = new TextBlock
            {
                Text = ipucu,
                IsHitTestVisible = false,
                Margin = new Thickness(9, 5, 9, 5),
                VerticalAlignment = cokSatir ? VerticalAlignment.Top : VerticalAlignment.Center,
                TextWrapping = cokSatir ? TextWrapping.Wrap : TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            ornek.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            ornek.SetBinding(TextBlock.FontFamilyProperty, new Binding(nameof(TextBox.FontFamily)) { Source = Kutu });
            ornek.SetBinding(TextBlock.FontSizeProperty, new Binding(nameof(TextBox.FontSize)) { Source = Kutu });
            void Guncelle() => ornek.Visibility = Kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            Kutu.TextChanged += (_, _) => Guncelle();
            Guncelle();
            var izgara = new Grid();
            izgara.Children.Add(Kutu);
            izgara.Children.Add(ornek);
            girdi = izgara;
        }
        AlanKurucu.Kur(this, etiket, girdi);
    }

    /// <summary>İç metin kutusu (yükseklik, yazı tipi gibi ayarlar için).</summary>
    public TextBox Kutu { get; }

    /// <summary>Yazılan metin; hiçbir zaman null değil.</summary>
    public string Deger => Kutu.Text ?? string.Empty;
}

/// <summary>
/// Tutar kutusu (Ui.Para). Türkçe yazım ("45.230,50") ve noktalı ondalık ("12345.67") okunur; "12.345" gibi
/// tek noktadan sonra üç basamak binlik ayırıcı sayılır. Boş kutu geçerlidir ve null verir.
/// </summary>
public sealed class ParaAlani : UserControl
{
    private readonly TextBox _kutu;

    internal ParaAlani(string? etiket, decimal? deger)
    {
        _kutu = new TextBox
        {
            Text = Yaz(deger),
            Padding = new Thickness(6, 4, 6, 4),
            MinHeight = 30,
            VerticalContentAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
        };
        // Okunamayan tutarda kenar kırmızı olur.
        _kutu.TextChanged += (_, _) =>
        {
            if (GecerliMi) _kutu.ClearValue(Control.BorderBrushProperty);
            else _kutu.SetResourceReference(Control.BorderBrushProperty, "DangerBrush");
        };
        // Geçerli tutar odaktan çıkınca Türkçe yazılır (değeri değişmez).
        _kutu.LostKeyboardFocus += (_, _) =>
        {
            if (Coz(_kutu.Text, out decimal? d) && d != null) _kutu.Text = Yaz(d);
        };
        AlanKurucu.Kur(this, etiket, _kutu);
    }

    /// <summary>Okunan tutar; boş ya da okunamıyorsa null.</summary>
    public decimal? Deger => Coz(_kutu.Text, out decimal? d) ? d : null;

    /// <summary>Kutu boş ya da okunabilir bir tutar mı.</summary>
    public bool GecerliMi => Coz(_kutu.Text, out _);

    private static string Yaz(decimal? d) => d?.ToString("#,##0.00########", Tema.Turkce) ?? string.Empty;

    /// <summary>Tutar metnini okur; boş → true ve null, okunamaz → false.</summary>
    internal static bool Coz(string? metin, out decimal? deger)
    {
        deger = null;
        string s = (metin ?? string.Empty)
            .Replace("₺", string.Empty, StringComparison.Ordinal)
            .Replace("TL", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("\u00A0", string.Empty, StringComparison.Ordinal)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace('\u2212', '-')
            .Trim();
        if (s.Length == 0) return true;

        int virgul = s.IndexOf(',');
        if (virgul >= 0)
        {
            // Virgül ondalık ayırıcıdır, noktalar binlik.
            if (virgul != s.LastIndexOf(',')) return false;
            s = s.Replace(".", string.Empty, StringComparison.Ordinal).Replace(',', '.');
        }
        else
        {
            int nokta = s.IndexOf('.');
            // Birden çok nokta ya da tek noktadan sonra tam üç basamak → binlik ayırıcı; yoksa ondalık nokta.
            if (nokta >= 0 && (nokta != s.LastIndexOf('.') || s.Length - nokta - 1 == 3))
                s = s.Replace(".", string.Empty, StringComparison.Ordinal);
        }
        if (!decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal sonuc))
            return false;
        deger = sonuc;
        return true;
    }
}

/// <summary>
/// Alan öğelerinin ortak kuruluşu: üstte etiket, altta girdi; içerdeki tıklamalar tablo satırına geçmez.
/// Kurulan alanı geri verir.
/// </summary>
internal static class AlanKurucu
{
    internal static UserControl Kur(UserControl alan, string? etiket, FrameworkElement girdi)
    {
        alan.Focusable = false;
        alan.IsTabStop = false;
        if (etiket == null)
        {
            alan.Content = girdi;
        }
        else
        {
            var yazi = new TextBlock
            {
                Text = etiket,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4),
            };
            yazi.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            var yigin = new StackPanel();
            yigin.Children.Add(yazi);
            yigin.Children.Add(girdi);
            alan.Content = yigin;
        }
        // Alan içindeki tıklama işlenmiş sayılır; çevreleyen tablo satırı ya da kart açılmaz.
        alan.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler((_, e) => e.Handled = true), true);
        return alan;
    }
}
