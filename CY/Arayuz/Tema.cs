/*
 * Builds the theme resource dictionary. It holds fixed neutral and meaning brushes, accent brushes
 * derived from the brand colour, a dark and light pair for each palette colour, and six button
 * styles sharing one template. All brushes are frozen, and the styles reach brushes through
 * DynamicResource, so they resolve once the shell adds the dictionary to application resources.
 * RenkAnahtarlari, UyariAnahtarlari and DugmeAnahtari turn colour, alert and button-kind names
 * into the key strings this dictionary defines. Unknown names fall back to gray, info and
 * secondary respectively.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Uygulama teması: Ui'nin ve sayfaların SetResourceReference / DynamicResource ile andığı fırçalar ve
/// düğme biçemleri. Kabuk, dönen sözlüğü Application.Resources'a ekler.
/// </summary>
public static class Tema
{
    /// <summary>Marka rengi okunamazsa kullanılan vurgu rengi.</summary>
    private const string VarsayilanVurgu = "#24527a";

    /// <summary>Renk adları: (ad, koyu renk, açık zemin).</summary>
    private static readonly (string Ad, string Koyu, string Acik)[] Paleti =
    {
        ("mavi", "#2563EB", "#DBEAFE"),
        ("mor", "#7C3AED", "#EDE9FE"),
        ("yesil", "#15803D", "#DCFCE7"),
        ("turuncu", "#EA580C", "#FFEDD5"),
        ("sari", "#A16207", "#FEF3C7"),
        ("kirmizi", "#DC2626", "#FEE2E2"),
        ("gri", "#4B5563", "#EEF0F3"),
        ("turkuaz", "#0F8A80", "#CCFBF1"),
    };

    /// <summary>Tüm fırça anahtarlarını ve düğme biçemlerini taşıyan tek sözlük kurar.</summary>
    /// <param name="vurguRengi">Marka rengi, "#rrggbb" (Marka.Renk).</param>
    public static ResourceDictionary Olustur(string vurguRengi)
    {
        // A blank or unreadable brand colour falls back to the default accent. That default is a
        // valid literal, so forcing its Value succeeds.
        Color vurgu = RenkCoz(vurguRengi) ?? RenkCoz(VarsayilanVurgu)!.Value;
        var s = new ResourceDictionary();

        // Zemin, çizgi, yazı
        s["BackgroundBrush"] = Firca("#F3F5F8");
        s["CardBrush"] = Firca("#FFFFFF");
        s["HeaderBrush"] = Firca("#F6F7F9");
        s["LineBrush"] = Firca("#E2E6EC");
        s["TextBrush"] = Firca("#1E293B");
        s["MutedBrush"] = Firca("#64748B");
        s["HoverBrush"] = Firca("#EDF1F6");
        s["StripeBrush"] = Firca("#FAFBFC");
        s["TrackBrush"] = Firca("#E5E9EF");

        // Vurgu ("ana")
        s["AccentBrush"] = Firca(vurgu);
        // Example: blending 18% toward black turns a channel of 36 into 36 − 6.48 = 29.52, rounded
        // to 30. The light accent below blends 88% toward white, turning 36 into 228.72, rounded
        // to 229.
        s["AccentDarkBrush"] = Firca(Karistir(vurgu, Colors.Black, 0.18));
        s["AccentLightBrush"] = Firca(Karistir(vurgu, Colors.White, 0.88));
        s["OnAccentBrush"] = Firca(Colors.White);

        // Anlam renkleri (Uyari, Rozet, Buton)
        s["InfoBrush"] = Firca("#2563EB");
        s["InfoLightBrush"] = Firca("#E3EDFD");
        s["WarnBrush"] = Firca("#A16207");
        s["WarnLightBrush"] = Firca("#FEF3C7");
        s["DangerBrush"] = Firca("#DC2626");
        s["DangerLightBrush"] = Firca("#FEE2E2");
        s["SuccessBrush"] = Firca("#15803D");
        s["SuccessDarkBrush"] = Firca("#116632");
        s["SuccessLightBrush"] = Firca("#DCFCE7");

        // Renk adları: MaviBrush / MaviLightBrush …
        foreach (var (ad, koyu, acik) in Paleti)
        {
            // Keys come from RenkAnahtarlari, so the names used to store brushes always match the
            // names later looked up. For example, "mavi" gives MaviBrush and MaviLightBrush.
            var (koyuAnahtar, acikAnahtar) = RenkAnahtarlari(ad);
            s[koyuAnahtar] = Firca(koyu);
            s[acikAnahtar] = Firca(acik);
        }

        // Düğme biçemleri (Ui.Buton, Ui.SimgeButon, Ui.Segment)
        ControlTemplate sablon = DugmeSablonu();
        var normal = new Thickness(12, 6, 12, 6);
        // The six styles differ only in brushes and padding. The ghost, icon and segment styles
        // have transparent background and border, and only the icon and segment styles also change
        // text colour on hover.
        s[DugmeAna] = DugmeBicemi(sablon, Kaynak("AccentBrush"), "OnAccentBrush", Kaynak("AccentBrush"), Kaynak("AccentDarkBrush"), null, normal);
        s[DugmeIkincil] = DugmeBicemi(sablon, Kaynak("CardBrush"), "TextBrush", Kaynak("LineBrush"), Kaynak("HoverBrush"), null, normal);
        s[DugmeHayalet] = DugmeBicemi(sablon, Brushes.Transparent, "AccentBrush", Brushes.Transparent, Kaynak("AccentLightBrush"), null, normal);
        s[DugmeBasari] = DugmeBicemi(sablon, Kaynak("SuccessBrush"), "OnAccentBrush", Kaynak("SuccessBrush"), Kaynak("SuccessDarkBrush"), null, normal);
        s[DugmeSimge] = DugmeBicemi(sablon, Brushes.Transparent, "MutedBrush", Brushes.Transparent, Kaynak("HoverBrush"), "TextBrush", new Thickness(6));
        s[DugmeSegment] = DugmeBicemi(sablon, Brushes.Transparent, "MutedBrush", Brushes.Transparent, Kaynak("HoverBrush"), "TextBrush", new Thickness(12, 5, 12, 5));
        return s;
    }

    // ---------------- Ui'nin kullandığı anahtarlar ----------------

    internal const string DugmeAna = "CyButon.ana";
    internal const string DugmeIkincil = "CyButon.ikincil";
    internal const string DugmeHayalet = "CyButon.hayalet";
    internal const string DugmeBasari = "CyButon.basari";
    internal const string DugmeSimge = "CyButon.simge";
    internal const string DugmeSegment = "CyButon.segment";

    /// <summary>Buton türünün biçem anahtarı; bilinmeyen tür ikincil sayılır.</summary>
    internal static string DugmeAnahtari(string? tur) => tur switch
    {
        "ana" => DugmeAna,
        "hayalet" => DugmeHayalet,
        "basari" => DugmeBasari,
        _ => DugmeIkincil,
    };

    /// <summary>
    /// Renk adının (mavi, mor, yesil, turuncu, sari, kirmizi, gri, turkuaz; "ana" = vurgu) koyu ve açık fırça
    /// anahtarları. Büyük harf ve Türkçe harfler (kırmızı, sarı, yeşil) de tanınır; bilinmeyen ad gri olur.
    /// </summary>
    internal static (string Koyu, string Acik) RenkAnahtarlari(string? renk)
    {
        // Sadelestir lowers and ASCII-folds the name, so "Kırmızı" and "kirmizi" resolve to the
        // same palette entry.
        string ad = Sadelestir(renk);
        if (ad == "ana") return ("AccentBrush", "AccentLightBrush");
        // Empty and unknown names both become "gri". This also guarantees that ad is non-empty
        // before the first letter is indexed. Example: "yesil" gives YesilBrush and
        // YesilLightBrush, while "pembe" gives GriBrush and GriLightBrush.
        if (!Array.Exists(Paleti, p => p.Ad == ad)) ad = "gri";
        string govde = char.ToUpperInvariant(ad[0]) + ad[1..];
        return (govde + "Brush", govde + "LightBrush");
    }

    /// <summary>Uyarı türünün (bilgi, uyari, hata, basari) koyu/açık anahtarları ve simgesi.</summary>
    internal static (string Koyu, string Acik, string Simge) UyariAnahtarlari(string? tur) => Sadelestir(tur) switch
    {
        "uyari" => ("WarnBrush", "WarnLightBrush", "uyari"),
        "hata" => ("DangerBrush", "DangerLightBrush", "hata"),
        "basari" => ("SuccessBrush", "SuccessLightBrush", "onay"),
        _ => ("InfoBrush", "InfoLightBrush", "bilgi"),
    };

    // ---------------- yardımcılar ----------------

    /// <summary>Renk ya da tür adının ASCII küçük harfli biçimi ("Kırmızı" → "kirmizi").</summary>
    private static string Sadelestir(string? ad) => Tr.KisaAdYap(ad ?? string.Empty, string.Empty);

    private static Color? RenkCoz(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin)) return null;
        try
        {
            // A value that converts to something other than a Color returns null, and unreadable
            // text is caught below, so callers see one "not a colour" result.
            return ColorConverter.ConvertFromString(metin.Trim()) is Color c ? c : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static Color Karistir(Color a, Color b, double oran)
    {
        // Each channel moves linearly from a toward b and rounds half away from zero. An oran of 0
        // keeps a, and 1 yields b.
        byte K(byte x, byte y) => (byte)Math.Round(x + (y - x) * oran, MidpointRounding.AwayFromZero);
        return Color.FromRgb(K(a.R, b.R), K(a.G, b.G), K(a.B, b.B));
    }

    /// <summary>
    /// Every call here passes a literal hex string, so the unchecked conversion succeeds.
    /// </summary>
    private static SolidColorBrush Firca(string hex) => Firca((Color)ColorConverter.ConvertFromString(hex));

    private static SolidColorBrush Firca(Color renk)
    {
        var f = new SolidColorBrush(renk);
        // A frozen brush is immutable, so one instance can serve every element that references its
        // key.
        f.Freeze();
        return f;
    }

    private static DynamicResourceExtension Kaynak(string anahtar) => new(anahtar);

    /// <summary>Düz, köşesi yuvarlatılmış düğme şablonu (kenar + içerik).</summary>
    private static ControlTemplate DugmeSablonu()
    {
        var kenar = new FrameworkElementFactory(typeof(Border));
        kenar.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        kenar.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        kenar.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        kenar.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        kenar.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

        var icerik = new FrameworkElementFactory(typeof(ContentPresenter));
        icerik.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
        icerik.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        icerik.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        // With access keys off, an underscore in button text is shown literally instead of marking
        // a keyboard shortcut.
        icerik.SetValue(ContentPresenter.RecognizesAccessKeyProperty, false);
        kenar.AppendChild(icerik);

        // One template instance is shared by all six styles. It is built from factories, so each
        // button gets its own visual tree from it.
        return new ControlTemplate(typeof(Button)) { VisualTree = kenar };
    }

    /// <summary>Düğme biçemi. Değerler ya fırçadır ya da DynamicResourceExtension.</summary>
    private static Style DugmeBicemi(ControlTemplate sablon, object zemin, string yazi, object kenar, object ustundeZemin,
        string? ustundeYazi, Thickness dolgu)
    {
        var b = new Style(typeof(Button));
        b.Setters.Add(new Setter(Control.TemplateProperty, sablon));
        b.Setters.Add(new Setter(Control.BackgroundProperty, zemin));
        // Text colour is always a resource key turned into a dynamic reference. Background and
        // border arrive as either a brush or an already-built dynamic reference.
        b.Setters.Add(new Setter(Control.ForegroundProperty, Kaynak(yazi)));
        b.Setters.Add(new Setter(Control.BorderBrushProperty, kenar));
        b.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        b.Setters.Add(new Setter(Control.PaddingProperty, dolgu));
        b.Setters.Add(new Setter(Control.FontSizeProperty, 13d));
        b.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        b.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        b.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        b.Setters.Add(new Setter(UIElement.SnapsToDevicePixelsProperty, true));

        // The hover trigger swaps the background, and the foreground only when ustundeYazi is
        // given. The second trigger draws disabled buttons at half opacity.
        var ustunde = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        ustunde.Setters.Add(new Setter(Control.BackgroundProperty, ustundeZemin));
        if (ustundeYazi != null) ustunde.Setters.Add(new Setter(Control.ForegroundProperty, Kaynak(ustundeYazi)));
        b.Triggers.Add(ustunde);

        var pasif = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        pasif.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5));
        b.Triggers.Add(pasif);
        return b;
    }

    /// <summary>Sayıların Türkçe yazımı (Ui içi biçimler).</summary>
    internal static readonly CultureInfo Turkce = CultureInfo.GetCultureInfo("tr-TR");
}
