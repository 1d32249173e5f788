/*
 * Builds WPF detail-screen sections and dashboard widgets from `Kayit` records and `Uygulama`
 * queries, plus small label, badge and filter-bar helpers. Each section builder reads fields from
 * a record, runs counts or lookups through `app`, and stacks statistic tiles, alerts and buttons
 * into a vertical panel wrapped by `Ui.Bolum`. `PersonelKaniti`, `YetkiDetay` and `MesajDetay` can
 * return null when they have nothing to show. The dashboard builders query the database directly,
 * and clicks lead to list, page or record navigation through `Gezgin`. The only shared state is
 * the invariant culture, and `Dene` turns the application's validation and general errors into
 * notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Arayuz;
using CY.Veri;

namespace MusavirMasa;

/// <summary>
/// Kayıt ekranları ve pano için paylaşılan bölüm üreticileri ve
/// filtre parçaları. Bazı bölüm üreticileri null dönebilir; çağıran boş
/// kalan bölümü atlamalıdır.
/// </summary>
public static class MmArayuz
{
    /// <summary>
    /// Counts and percentages are formatted with the invariant culture so their digits do not
    /// change with the thread's regional settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    // ---------------- bölümler ----------------

    public static UIElement MukellefOzeti(Kayit k, Uygulama app)
    {
        long id = k.Id;
        int acik = app.Say("donem_is", new Kosul { ["mukellef_id"] = id, ["durum"] = Mm.AcikDurumlar });
        // Adds one more condition to the open-jobs filter: the effective deadline is compared
        // against the ":bugun" value.
        int geciken = app.Say("donem_is", new Kosul { ["mukellef_id"] = id, ["durum"] = Mm.AcikDurumlar, ["gecerli_son_tarih <"] = ":bugun" });
        long? disiplin = k.TamVeyaNull("belge_disiplin_puani");

        var isSayilari = Ui.Izgara(new UIElement[]
        {
            Ui.Istatistik("Açık beyan işi", acik.ToString(Inv), "takvim", "mavi",
                onTik: () => Gezgin.Liste("donem_is", new { mukellef_id = id })),
            Ui.Istatistik("Geciken iş", geciken.ToString(Inv), "uyari", geciken > 0 ? "kirmizi" : "yesil"),
        }, 2);

        var yigin = Ui.Dikey(10, isSayilari);
        // With no discipline score the tile shows a dash, but the null value is still passed to
        // `Mm.PuanRengi` to pick the colour.
        yigin.Children.Add(Ui.Istatistik("Belge disiplini",
            disiplin == null ? "—" : disiplin.Value.ToString(Inv), "belge", Mm.PuanRengi(disiplin),
            alt: "100 − 5 × ortalama gecikme günü (son 6 paket)"));

        // The fee balance is added only for users `Mm.ParaGorur` allows.
        if (Mm.ParaGorur(app))
        {
            decimal bakiye = k.Ondalik("bakiye");
            yigin.Children.Add(Ui.Istatistik("Büro ücreti bakiyesi", Tr.ParaBicim(bakiye), "cuzdan",
                bakiye > 0.01m ? "turuncu" : "yesil", alt: "net tahsil toplamı − tahsilatlar"));
        }

        if (!k.Bos("tarife_alti"))
        {
            yigin.Children.Add(Ui.Uyari($"Aylık ücret ({Tr.ParaBicim(k["aylik_ucret"])}) asgari ücret tarifesinin ({Tr.ParaBicim(k["asgari_ucret"])}) altında. 3568 sayılı Kanun md.46 gereği tarife altı ücret alınamaz.",
                "hata"));
        }

        if (!k.Bos("efatura_esik_uyarisi"))
            yigin.Children.Add(Ui.Uyari("Yıllık hasılat e-Fatura eşiğini aşıyor; mükellef henüz e-Fatura kullanmıyor.", "uyari"));

        // Lists only the compliance entries that are actually empty. If just `kvkk_onay_tarihi` is
        // blank, the message names that one item.
        if (k.Bos("masak_kimlik_tespiti") || k.Bos("kvkk_onay_tarihi"))
        {
            var eksik = new List<string>();
            if (k.Bos("masak_kimlik_tespiti")) eksik.Add("MASAK kimlik tespiti");
            if (k.Bos("kvkk_onay_tarihi")) eksik.Add("KVKK aydınlatma / açık rıza");
            yigin.Children.Add(Ui.Uyari("Eksik uyum kaydı: " + string.Join(", ", eksik) + ".", "bilgi"));
        }

        return Ui.Bolum("Özet", yigin);
    }

    public static UIElement IsSuresi(Kayit k, Uygulama app)
    {
        Kayit? beyan = app.Bul("beyan_turu", k.Tam("beyan_turu_id"));
        int? kalan = Mm.KalanGun(k);
        // A filled `uzatilmis_son_tarih` means an extension applies, so the legal date shown comes
        // from `son_tarih`. Otherwise the rule text from the filing type is appended.
        var kural = !k.Bos("uzatilmis_son_tarih")
            ? $"GİB süre uzatması uygulandı (yasal son tarih {Tr.TarihBicim(k["son_tarih"])})."
            : $"Yasal son tarih beyan kuralından hesaplandı{Mm.SureKurali(beyan)}.";
        var yigin = Ui.Dikey(8);
        // A null day count skips the warning entirely, and only the rule text is shown.
        if (kalan != null)
        {
            yigin.Children.Add(Ui.Uyari(
                kalan < 0 ? $"Son tarih {-kalan} gün geçti!" : kalan == 0 ? "Son gün bugün." : $"Son tarihe {kalan} gün var.",
                kalan < 0 || kalan <= 3 ? (kalan < 0 ? "hata" : "uyari") : "bilgi"));
        }
        yigin.Children.Add(Ui.Yazi(kural, soluk: true, boyut: 13, kalin: false));
        return Ui.Bolum("Süre", yigin);
    }

    public static UIElement PaketDurumu(Kayit p, Uygulama app)
    {
        var eksik = Mm.EksikBelgeler(app, p.Id);
        string? sonraki = Mm.HatirlatmaAdimi(p);
        int yuzde = (int)p.Tam("tamamlanma_yuzde");
        // The completion percentage becomes the bar's 0–1 fraction, for example 75 becomes 0.75.
        var yigin = Ui.Dikey(10, Ui.IlerlemeCubugu(yuzde / 100.0));
        if (eksik.Count > 0)
        {
            // Two runs show a bold "Eksik: " label followed by the comma-joined list of missing
            // documents. The foreground is a resource reference so it follows theme changes.
            var satir = new TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 13 };
            satir.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            satir.Inlines.Add(new System.Windows.Documents.Run("Eksik: ") { FontWeight = System.Windows.FontWeights.SemiBold });
            satir.Inlines.Add(new System.Windows.Documents.Run(string.Join(", ", eksik)));
            yigin.Children.Add(satir);
        }
        else yigin.Children.Add(Ui.Yazi("Tüm belgeler tamam."));

        if (sonraki != null)
        {
            // The package's period is captured so the queue button opens the missing-document page
            // for that month.
            string ay = p.Metin("donem");
            // "eskalasyon" has its own wording. Other steps are looked up in
            // `Mm.HatirlatmaAdimlari`, with "—" when the key is unknown.
            yigin.Children.Add(Ui.Uyari("Sıradaki adım: " + (sonraki == "eskalasyon" ? "sorumluya eskalasyon görevi" : Mm.Sec(Mm.HatirlatmaAdimlari, sonraki, "—")) + ".", "uyari"));
            yigin.Children.Add(Ui.Buton("Eksik belge kuyruğu", "hayalet", "zil", onTik: () => Gezgin.Sayfa("eksik-belge", new { ay })));
        }
        return Ui.Bolum($"Belge durumu · %{yuzde}", yigin);
    }

    public static UIElement? PersonelKaniti(Kayit k, Uygulama app)
    {
        // Returns null for timely requests, so the caller shows no evidence section.
        if (k.Bos("gecikmeli_talep")) return null;
        return Ui.Bolum("Süre kanıtı", Ui.Uyari($"Talep, bildirge süresi ({Tr.TarihBicim(k["bildirim_son_tarih"])}) dolduktan sonra {Tr.TarihSaatBicim(k["talep_zamani"])} tarihinde büroya ulaştı. Bu kayıt idari para cezası sorumluluğunda kanıt olarak saklanır.", "uyari"));
    }

    public static UIElement? YetkiDetay(Kayit k, Uygulama app)
    {
        var yigin = Ui.Dikey(10);
        if (!k.Bos("gecerlilik_bitis"))
        {
            int gecerlilik = Tr.GunFarki(Tr.Bugun(), k["gecerlilik_bitis"]);
            // Expiry severity: past the date is an error, 30 days or fewer is a warning, and later
            // dates are info.
            yigin.Children.Add(Ui.Uyari(gecerlilik < 0 ? $"Geçerlilik {-gecerlilik} gün önce doldu." : $"Geçerliliğin bitmesine {gecerlilik} gün var.",
                gecerlilik < 0 ? "hata" : gecerlilik <= 30 ? "uyari" : "bilgi"));
        }
        // With no stored password, the section appears only if the validity warning was added;
        // otherwise the method returns null.
        if (k.Bos("sifre_sifreli"))
            return yigin.Children.Count > 0 ? Ui.Bolum("Şifre kasası", yigin) : null;

        // Users outside the allowed role see only a note, and no reveal button is built.
        if (!app.Kimlik!.RolIzinli(new[] { "mali_musavir" }))
        {
            yigin.Children.Add(Ui.Yazi("Şifre kayıtlı. Yalnızca yönetici ve sorumlu meslek mensubu görüntüleyebilir.", soluk: true));
            return Ui.Bolum("Şifre kasası", yigin);
        }

        // Only the id is captured, so the click handler re-reads the record and works on current
        // data rather than the `k` the section was built from.
        long id = k.Id;
        var alan = new ContentControl { Focusable = false };
        var gor = Ui.Buton("Şifreyi göster", "ikincil", "goz");
        gor.Click += (_, _) =>
        {
            Kayit? kayit = app.Bul("yetki_sertifika", id);
            if (kayit == null) return;
            string? duz = null;
            // Runs the reveal through `Dene`, so a validation or application error is reported and
            // the handler stops without changing the display.
            if (!Dene(app, () => duz = Mm.SifreGoster(app, kayit))) return;
            // Replaces the button row inside the same `ContentControl`. A null plaintext shows a
            // decryption-failure error instead.
            alan.Content = duz != null
                ? Ui.Dikey(6, SifreKutusu(duz), Ui.Ipucu("Bu görüntüleme işlem kayıtlarına yazıldı."))
                : Ui.Uyari("Şifre çözülemedi (kasa anahtarı değişmiş olabilir).", "hata");
        };
        var ipucu = Ui.Ipucu("Her görüntüleme işlem kaydına yazılır.");
        ipucu.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        alan.Content = Ui.Yatay(10, gor, ipucu);
        yigin.Children.Add(alan);
        return Ui.Bolum("Şifre kasası", yigin);
    }

    private static UIElement SifreKutusu(string duz)
    {
        // A read-only, borderless `TextBox` displays the password so it can be selected but not
        // edited.
        var kutu = new TextBox
        {
            Text = duz,
            IsReadOnly = true,
            BorderThickness = new System.Windows.Thickness(0),
            Background = Brushes.Transparent,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 15,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            MinWidth = 120,
        };
        kutu.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        var cerceve = new Border { Child = kutu, CornerRadius = new CornerRadius(6), Padding = new System.Windows.Thickness(10, 4, 10, 4), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        cerceve.SetResourceReference(Border.BackgroundProperty, "WarnLightBrush");
        var etiket = Ui.Yazi("Şifre:", boyut: 13, kalin: true, sar: false);
        etiket.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        return Ui.Yatay(8,
            etiket,
            cerceve,
            Ui.SimgeButon("kopyala", "Panoya kopyala", () => Ileti.Kopyala(duz, "Panoya kopyalandı")));
    }

    public static UIElement? MesajDetay(Kayit k, Uygulama app)
    {
        string icerik = k.Metin("icerik");
        // Messages with empty content produce no section.
        if (icerik.Length == 0) return null;
        Kayit? mukellef = app.Bul("mukellef", k.Tam("mukellef_id"));
        string? wa = Mm.WaUrl(mukellef?.Metin("telefon"), icerik);
        // A mailto link is built only for the e-mail channel when the linked taxpayer has an
        // address. Subject and body are escaped with `Uri.EscapeDataString`, so spaces or "&"
        // cannot break the query string.
        string? mailto = k.Metin("kanal") == "eposta" && mukellef != null && !mukellef.Bos("eposta")
            ? "mailto:" + mukellef.Metin("eposta") + "?subject=" + Uri.EscapeDataString(k.Metin("konu")) + "&body=" + Uri.EscapeDataString(icerik)
            : null;

        var dugmeler = new WrapPanel();
        // Local helper that gives each button the same right and bottom spacing and appends it to
        // the wrap panel.
        Button Dugme(Button d) { d.Margin = new System.Windows.Thickness(0, 0, 8, 6); dugmeler.Children.Add(d); return d; }
        if (wa != null) Dugme(Ui.Buton("WhatsApp'ta aç", "ikincil", "whatsapp", () => Ileti.Baglanti(wa), "Mesajı WhatsApp'ta hazır metinle aç"));
        if (mailto != null) Dugme(Ui.Buton("E-postada aç", "ikincil", "posta", () => Ileti.Baglanti(mailto), "E-posta programında aç"));
        // The copy button is always present, even when neither link could be built.
        Dugme(Ui.Buton("Metni kopyala", "hayalet", "kopyala", () => Ileti.Kopyala(icerik, "Panoya kopyalandı")));

        var yigin = Ui.Dikey(6, dugmeler);
        if (k.Metin("durum") == "kuyrukta")
            yigin.Children.Add(Ui.Ipucu("Gönderdikten sonra kaydı düzenleyip durumu \"Gönderildi\" yapın ya da Eksik belge kuyruğu › Mesaj kuyruğu sekmesini kullanın."));
        return Ui.Bolum("Mesajı gönder", yigin);
    }

    // ---------------- pano seçenekleri ----------------

    public static UIElement PanoBelge(Uygulama app)
    {
        // Takes the newest period in `belge_paketi`. The pattern fails for both null and "", so an
        // empty table falls back to `Mm.OncekiAy()`.
        string donem = app.Db.DegerMetin("SELECT MAX(`donem`) FROM `belge_paketi`") is { Length: > 0 } son ? son : Mm.OncekiAy();
        var paketler = app.Listele("belge_paketi", new Kosul { ["donem"] = donem }, "tamamlanma_yuzde ASC");
        // This check must come before `Average`, which throws on an empty sequence.
        if (paketler.Count == 0)
            return Ui.Bos("Bu dönem için belge paketi yok. Ay başında \"Dönem aç\" ile oluşturun.", "belge");

        // Rounds the mean away from zero, for example completions of 40 and 45 average 42.5 and
        // show as 43.
        int ort = (int)Math.Round(paketler.Average(p => p.Tam("tamamlanma_yuzde")), MidpointRounding.AwayFromZero);
        int tamam = paketler.Count(p => p.Metin("durum") == "tamam");
        var baslik = new TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 13 };
        baslik.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        baslik.Inlines.Add(new System.Windows.Documents.Run(Mm.DonemEtiket(donem)) { FontWeight = System.Windows.FontWeights.SemiBold });
        baslik.Inlines.Add(new System.Windows.Documents.Run(" · ortalama tamamlanma "));
        baslik.Inlines.Add(new System.Windows.Documents.Run($"%{ort}") { FontWeight = System.Windows.FontWeights.SemiBold });
        baslik.Inlines.Add(new System.Windows.Documents.Run($" · {tamam}/{paketler.Count} paket tamam"));

        var yigin = Ui.Dikey(10, baslik, Ui.IlerlemeCubugu(ort / 100.0));
        // Packages were fetched in ascending completion order, so this takes up to six of the
        // least complete packages that are not done.
        var eksikler = paketler.Where(p => p.Metin("durum") != "tamam").Take(6).ToList();
        if (eksikler.Count > 0)
        {
            string bugun = Tr.Bugun();
            var satirlar = eksikler.Select(p => new object[]
            {
                app.GorunumAdi("mukellef", p.Tam("mukellef_id")),
                "%" + p.Tam("tamamlanma_yuzde").ToString(Inv),
                Mm.Once(p.Metin("teslim_son_gun"), bugun) ? Ui.Rozet("gecikti", "kirmizi", true) : Ui.Rozet("bekliyor", "sari", true),
            }).ToList();
            yigin.Children.Add(Ui.Tablo(new TabloSutunu[] { "Mükellef", "Tamam:sag", new TabloSutunu("Durum", false, "Auto", 0, false) },
                satirlar,
                acKayitId: i => Gezgin.Ac("belge_paketi", eksikler[i].Id)));
        }
        yigin.Children.Add(Ui.Buton("Eksik belge kuyruğu", "hayalet", "zil", () => Gezgin.Sayfa("eksik-belge")));
        return yigin;
    }

    public static UIElement? PanoPersonel(Uygulama app)
    {
        // The ordered dictionary keeps insertion order, so the chart keeps the query's descending
        // count order.
        var gruplar = new OrderedDictionary<string, double>(StringComparer.Ordinal);
        foreach (Kayit g in app.Db.Satirlar(
            "SELECT `atanan`, COUNT(*) AS n FROM `donem_is` WHERE `durum` IN ('belge_bekleniyor', 'kayitta', 'kontrolde') GROUP BY `atanan` ORDER BY n DESC"))
            gruplar[g.Tam("atanan") != 0 ? app.KullaniciAdi(g.Tam("atanan")) : "Atanmamış"] = g.Tam("n");
        if (gruplar.Count <= 0) return Ui.Bos("Açık iş yok.", "onay");
        return Ui.CubukGrafik(gruplar.Select(kv => (kv.Key, kv.Value)), "sayi", 160);
    }

    // ---------------- filtre / yardımcı parçalar ----------------

    public static UIElement SecimRozeti(Uygulama app, string v, string alan, object? deger)
    {
        AlanTanim? a = app.Varlik(v).Alan(alan);
        string metin = Cevir.Metin(deger);
        // An empty value renders as a faded dash instead of a badge.
        if (metin.Length == 0) return Ui.Yazi("—", soluk: true);
        // The colour is looked up by the value's text in the field's `Renkler` map, falling back
        // to "gri" when the field, the map or the key is missing.
        string renk = a?.Renkler != null && a.Renkler.TryGetValue(metin, out var r) ? r : "gri";
        return Ui.Rozet(app.Goster(v, alan, deger), renk, true);
    }

    public static Border IsRozeti(Kayit isKaydi)
        => Ui.Rozet(Mm.Sec(Mm.IsDurumlari, isKaydi["durum"], isKaydi.Metin("durum")), Mm.IsRengi(isKaydi), true);

    public static TextBlock Kalin(string metin) => Ui.Yazi(metin, boyut: 12.8, kalin: true, sar: false);
    public static TextBlock Kirmizi(string metin, bool kalin = true, double boyut = 12.8)
    { var y = Ui.Yazi(metin, boyut: boyut, kalin: kalin, sar: false); y.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush"); return y; }

    public static StackPanel IkiSatir(string ust, string? alt, bool kalin = false, string? altRengi = null, bool sar = false)
    {
        var s = new StackPanel();
        s.Children.Add(Ui.Yazi(ust, boyut: 12.8, kalin: kalin, sar: sar));
        // The second line is added only when `alt` has visible text. Without `altRengi` it is
        // shown faded; otherwise its colour comes from that resource key.
        if (!string.IsNullOrWhiteSpace(alt))
        {
            var y = Ui.Yazi(alt, soluk: altRengi == null, boyut: 11.5, kalin: false, sar: true);
            if (altRengi != null) y.SetResourceReference(TextBlock.ForegroundProperty, altRengi);
            s.Children.Add(y);
        }
        return s;
    }

    public static StackPanel KucukCubuk(int yuzde, double genislik = 90)
    {
        // The percentage is converted to a 0–1 fraction for a thin bar, with the number printed
        // underneath.
        var cubuk = Ui.IlerlemeCubugu(yuzde / 100.0, "ana", 6);
        cubuk.Width = genislik;
        cubuk.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        cubuk.Margin = new System.Windows.Thickness(0, 2, 0, 3);
        var s = new StackPanel();
        s.Children.Add(cubuk);
        s.Children.Add(Ui.Yazi($"%{yuzde}", boyut: 11.5, sar: false));
        return s;
    }

    /// <summary>Filtre çubuğu: sarılı yatay dizilim; null öğeler atlanır.</summary>
    public static WrapPanel FiltreCubugu(params UIElement?[] ogeler)
    {
        var panel = new WrapPanel();
        foreach (UIElement? o in ogeler)
        {
            if (o == null) continue;
            // Overwrites any existing margin and vertical alignment on each element so all items
            // sit evenly spaced and centred.
            if (o is FrameworkElement fe) { fe.Margin = new System.Windows.Thickness(0, 4, 10, 4); fe.VerticalAlignment = System.Windows.VerticalAlignment.Center; }
            panel.Children.Add(o);
        }
        return panel;
    }

    public static Border Secenekler(IEnumerable<(string Deger, string Etiket)> secenekler, string? secili, Action<string> sec)
        => Ui.Segment(secenekler.Select(x => (x.Etiket, x.Deger == secili, (Action)(() => sec(x.Deger)))));

    /// <summary>Dönem (ay) seçimi.</summary>
    public static SecimAlani AySecimi(string? ay, double genislik = 190)
    {
        var s = Ui.Secim(null, Mm.DonemSecenekleri(true), ay);
        s.Width = genislik;
        return s;
    }

    /// <summary>Kullanıcı seçimi; değerler kullanıcı kimliğinin metin hâlidir.</summary>
    public static SecimAlani KullaniciSecimi(Uygulama app, long secili, string bosEtiket, double genislik = 210)
    {
        // Keys are formatted with the invariant culture so they match the `secili` string built
        // the same way below. An id of 0 is passed as no selection.
        var s = Ui.Secim(null, app.Kullanicilar(false).Select(kv => new KeyValuePair<string, string>(kv.Key.ToString(Inv), kv.Value)),
            secili != 0 ? secili.ToString(Inv) : null, bosEtiket);
        s.Width = genislik;
        return s;
    }

    /// <summary>
    /// Returns true when the action completes. A `DogrulamaHatasi` is reported with all its
    /// messages joined by spaces, a `Hata` with its message, and both return false; any other
    /// exception propagates to the caller.
    /// </summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        try { islem(); return true; }
        catch (DogrulamaHatasi he) { app.Bildir("hata", string.Join(" ", he.Hatalar.Values)); }
        catch (Hata he) { app.Bildir("hata", he.Message); }
        return false;
    }
}
