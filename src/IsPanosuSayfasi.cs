/*
 * Builds the period-work page from its parameters: it reads month, view, assignee and overdue
 * filters, queries the work records for each scope entry of the month, and shows header counts
 * before either an empty state or a matrix or status-column view. The local IsHucresi builds each
 * work cell, and when writing is allowed it also adds a checkbox to the shared secimler list. The
 * bulk-apply button later reads that list, so the view must be built before the bulk bar can act.
 * Filter changes go through Git, which rewrites the page parameters and refreshes the page. Matris
 * groups records by taxpayer and declaration type, while Kanban groups them by status.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using CY.Arayuz;
using CY.Veri;

namespace MusavirMasa;

/// <summary>
/// Dönem işlerini mükellef × beyan matrisi ya da durum sütunları olarak gösterir. Dönem, personel ve
/// geciken filtresi sayfa parametrelerine yazılır; seçilen işlere toplu durum ya da atama uygulanabilir,
/// mali müşavir ise bir beyan türü ve dönem için yeni son tarih (süre uzatması) girebilir.
/// </summary>
public static class IsPanosuSayfasi
{
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Case-sensitive Turkish-culture comparer, used in Matris to sort taxpayer names.
    /// </summary>
    static readonly System.StringComparer TrSira = System.StringComparer.Create(
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR"), ignoreCase: false);

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        var ay = Mm.AyParametresi(b.Al("ay"));
        var gorunum = Mm.Metin(b.Al("gorunum")) == "kanban" ? "kanban" : "matris";
        var atananF = Cevir.SayisalMi(Mm.Metin(b.Al("atanan"))) ? Cevir.Tam(Mm.Metin(b.Al("atanan"))) : 0L;
        var sadeceGeciken = Mm.Metin(b.Al("geciken")) == "1";
        bool personel = Mm.Rol(app) == "personel";
        // For the personnel role the assignee filter always becomes the user's own id, so any
        // incoming "atanan" parameter is ignored.
        if (personel) atananF = app.Kimlik.Kullanici?.Id ?? 0;     // kullanıcı başkasının işini göremez
        var yazabilir = app.Kimlik.Izin("donem_is", "yaz");
        bool sureUzatabilir = app.Kimlik.RolIzinli("mali_musavir");       // süre uzatma komutu
        var kapsam = Mm.AyKapsami(app, ay);

        var isler = new List<Kayit>();
        // Runs one list query per scope entry, keyed by that entry's declaration type and period.
        // The overdue filter is applied in memory afterwards, so it does not narrow the query
        // itself.
        foreach (var k in kapsam.Values)
        {
            var kosul = new Kosul { ["beyan_turu_id"] = k.Id, ["donem"] = k.Donem };
            if (atananF != 0) kosul["atanan"] = atananF;
            foreach (var i in app.Listele("donem_is", kosul))
                if (!sadeceGeciken || Mm.IsGecikti(i)) isler.Add(i);
        }

        // Matris sütunları: iş bulunan beyan türleri sırayla, üstlerinde yerel dönem etiketi ve son tarih
        var sutunlar = kapsam.Values.Where(x => isler.Any(i => i.Tam("beyan_turu_id") == x.Id))
            .OrderBy(x => x.Beyan.Tam("sira")).ToList();

        // The numbers passed to these selectors are the same kind of pixel widths that are set
        // directly on the bulk selectors below.
        var aySec = MmArayuz.AySecimi(ay, 190);
        var atananSec = personel ? null : MmArayuz.KullaniciSecimi(app, atananF, "Tüm personel", 210);
        var gecikenKutu = Ui.OnayKutusu("Yalnız gecikenler", sadeceGeciken);

        // Clears every parameter first so no stale key survives. The assignee is written only when
        // it is non-zero and the user is not personnel, and "geciken" is written only when true.
        // These are the same keys read at the top of Ciz.
        void Git(string yeniAy, string yeniGorunum, long atanan, bool geciken)
        {
            b.Parametreler.Clear();
            b.Parametreler["ay"] = yeniAy;
            b.Parametreler["gorunum"] = yeniGorunum;
            if (atanan != 0 && !personel) b.Parametreler["atanan"] = atanan.ToString(Inv);
            if (geciken) b.Parametreler["geciken"] = "1";
            b.Yenile();
        }
        // Göster uses the current selections, and falls back to the current month when the month
        // selector has no value.
        var cubuk = MmArayuz.FiltreCubugu(Ui.Yazi("Dönem", false, 13d, true, false), aySec, atananSec, gecikenKutu,
            Ui.Buton("Göster", "ikincil", "filtre", () => Git(aySec.SeciliDeger ?? ay, gorunum,
                Cevir.Tam(atananSec?.SeciliDeger), gecikenKutu.Deger)));

        // Switching the view keeps the current month, assignee and overdue filters and changes
        // only the view.
        var gorunumSecim = MmArayuz.Secenekler(new[] { ("matris", "Matris (mükellef × beyan)"), ("kanban", "Durum sütunları") },
            gorunum, g => Git(ay, g, atananF, sadeceGeciken));

        var kok = Ui.Dikey(16d,
            Ui.Kart(cubuk),
            gorunumSecim);

        // Başlık istatistikleri: kapsamdaki toplam, açık, geciken, beyanı verilmiş
        var kapsamMetni = Mm.KapsamMetni(kapsam.Values);
        // The counts are taken over the filtered list, so with "Yalnız gecikenler" set, Toplam and
        // Geciken are equal.
        var acik = isler.Count(i => Mm.AcikDurumlar.Contains(i.Metin("durum")));
        var gecikenSayisi = isler.Count(Mm.IsGecikti);
        var verilmis = isler.Count(i => i.Metin("durum") is "beyan_verildi" or "tahakkuk_gonderildi" or "odendi");
        var muaf = isler.Count(i => i.Metin("durum") == "muaf");
        // The filed percentage leaves exempt work out of the denominator. For example, 10 items
        // with 2 exempt and 4 filed give 4/8 = 50, shown as "%50", and 1 of 8 gives 12.5, which
        // rounds away from zero to "%13". Math.Max(1, …) avoids a division by zero when every item
        // is exempt.
        kok.Children.Add(Ui.Izgara(new UIElement[] {
            Ui.Istatistik("Toplam iş", isler.Count.ToString(Inv), "liste", "mavi", Mm.DonemEtiket(ay)),
            Ui.Istatistik("Açık", acik.ToString(Inv), "saat", "turuncu"),
            Ui.Istatistik("Geciken", gecikenSayisi.ToString(Inv), "uyari", gecikenSayisi > 0 ? "kirmizi" : "yesil"),
            Ui.Istatistik("Beyanı verilen", verilmis.ToString(Inv), "onay", "yesil", isler.Count > 0
                ? "%" + Math.Round(100d * verilmis / Math.Max(1, isler.Count - muaf), MidpointRounding.AwayFromZero).ToString("0", Inv) : null) },
            4, 16d, 190d));

        // With no work the page returns early, so neither the bulk bar nor the extension card is
        // shown. Only the mali_musavir role gets a button that opens the period-opening page for
        // this month.
        if (isler.Count == 0)
        {
            var bosKomut = app.Kimlik.RolIzinli("mali_musavir")
                ? Ui.Buton("Dönem aç", "ana", "takvim", () => Gezgin.Sayfa("donem-ac", new { ay })) : null;
            kok.Children.Add(Ui.Kart(Ui.Bos("Bu dönem için iş yok." +
                (kapsamMetni.Length > 0 ? " Bu ayın kapsamı: " + kapsamMetni + "." : string.Empty), "takvim", bosKomut)));
            return new SayfaIcerigi(kok, null) { AltBaslik = Mm.DonemEtiket(ay) };
        }

        // Toplu durum / atama
        var secimler = new List<CheckBox>();
        var altBaslik = "Dönem işleri · " + Mm.DonemEtiket(ay);
        UIElement gorunumIcerik = gorunum == "matris" ? Matris(app, isler, sutunlar, IsHucresi) : Kanban(app, isler, IsHucresi);

        UIElement? toplu = null;
        if (yazabilir)
        {
            var durumSec = Ui.Secim(null, Mm.IsDurumlari, null, "Durum değiştirme");
            durumSec.Width = 190;
            var atamaSec = personel ? null : MmArayuz.KullaniciSecimi(app, 0, "Atama değiştirme", 200);
            var uygula = Ui.Buton("Seçilenlere uygula", "ana", "onay", () =>
            {
                // Each checkbox Tag holds the record Id as a long, set in IsHucresi, and this cast
                // depends on that.
                var ids = secimler.Where(c => c.IsChecked == true).Select(c => (long)c.Tag!).ToList();
                var degisim = new Kayit();
                var durum = durumSec.SeciliDeger;
                // Only a status that is a key of Mm.IsDurumlari is applied. An empty selection
                // leaves the status unchanged.
                if (!string.IsNullOrEmpty(durum) && Mm.IsDurumlari.ContainsKey(durum)) degisim["durum"] = durum;
                var atama = Cevir.Tam(atamaSec?.SeciliDeger);
                if (atama != 0) degisim["atanan"] = atama;
                // At least one item must be checked and at least one of status or assignee must be
                // chosen. Otherwise only a warning is shown.
                if (ids.Count == 0 || degisim.Count == 0)
                {
                    app.Bildir("uyari", "İş seçin ve yeni durum ya da atanacak kişiyi belirleyin.");
                    return;
                }
                int tamam = 0; var hatalar = new List<string>();
                // Each record gets its own save with a fresh copy of the change set. A failing
                // record adds its message to hatalar and the loop continues with the rest.
                foreach (var id in ids)
                    try { app.Kaydet("donem_is", degisim.Kopya(), id, null, KaydetSecenek.SessizSecenek); tamam++; }
                    catch (Hata h) { hatalar.Add("#" + id.ToString(Inv) + ": " + Mm.HataMetni(h)); }
                // The success message is shown even when tamam is 0. Of the errors, at most five
                // are listed.
                app.Bildir("basari", tamam.ToString(Inv) + " iş güncellendi.");
                if (hatalar.Count > 0) app.Bildir("uyari", string.Join(" · ", hatalar.Take(5)));
                KayitIslemleri.Duyur("donem_is", 0);
                b.Yenile();
            });
            toplu = MmArayuz.FiltreCubugu(durumSec, atamaSec, uygula);
        }
        kok.Children.Add(Ui.Kart(gorunumIcerik, altBaslik, toplu, null, new Thickness(0)));

        // Süre uzatması: bu sayfanın özgün komutu (yalnız mali müşavir)
        if (sureUzatabilir && sutunlar.Count > 0)
        {
            var beyanSec = Ui.Secim("Beyan türü ve dönem", sutunlar.Select(x => new SecimOgesi(x.Id.ToString(Inv),
                x.Beyan.Metin("ad") + " · " + Mm.DonemEtiket(x.Donem))), null, "Seçiniz…");
            var tarihGirdi = Ui.Tarih("Yeni son tarih");
            var uygula = Ui.Buton("Süre uzatmasını uygula", "ikincil", "takvim", () =>
            {
                var bid = Cevir.Tam(beyanSec.SeciliDeger);
                var tarih = tarihGirdi.Deger?.ToString("yyyy-MM-dd", Inv);
                if (!kapsam.TryGetValue(bid, out var x) || tarih == null)
                {
                    app.Bildir("uyari", "Beyan türü ve yeni son tarihi seçin."); return;
                }
                int sayi = 0;
                // sayi is set inside the lambda. The success message and refresh run only when
                // MmArayuz.Dene returns true.
                if (MmArayuz.Dene(app, () => sayi = Mm.SureUzat(app, bid, x.Donem, tarih)))
                {
                    app.Bildir("basari", x.Beyan.Metin("ad") + " · " + Mm.DonemEtiket(x.Donem) + " dönemi için " +
                        sayi.ToString(Inv) + " işe yeni son tarih (" + Tr.TarihBicim(tarih) + ") uygulandı ve işlem kaydına yazıldı.");
                    KayitIslemleri.Duyur("donem_is", 0);
                    b.Yenile();
                }
            });
            uygula.HorizontalAlignment = HorizontalAlignment.Left;
            kok.Children.Add(Ui.Kart(Ui.Dikey(12d, Ui.Izgara(new UIElement[] { beyanSec, tarihGirdi }, 2, 16d, 0d), uygula,
                Ui.Ipucu("GİB süre uzatması duyurusunda belirtilen yeni tarih, seçilen beyan türü ve dönemin tüm mükellef işlerine \"uzatılmış son tarih\" olarak yazılır; yasal son tarih saklanır ve işlem kaydına düşer.")),
                "GİB süre uzatması"));
        }

        return new SayfaIcerigi(kok, null) { AltBaslik = "Kapsam: " + kapsamMetni };

        // İzgara: matriste tek hücre, kanbanda küçük kart
        UIElement IsHucresi(Kayit isKaydi, bool kart = false)
        {
            // This local function captures yazabilir and secimler, so it is defined inside Ciz and
            // passed to Matris and Kanban as a delegate. A checkbox is added only when writing is
            // allowed, so secimler stays empty otherwise.
            var no = isKaydi.Id;
            var kalan = Mm.KalanGun(isKaydi);
            var satir = new StackPanel { Orientation = Orientation.Horizontal };
            if (yazabilir)
            {
                var onay = new CheckBox { Tag = no, ToolTip = "Seç", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
                secimler.Add(onay);
                satir.Children.Add(onay);
            }
            var rozet = MmArayuz.IsRozeti(isKaydi);
            rozet.Cursor = Cursors.Hand;
            rozet.ToolTip = "İşi aç";
            // Marking the event handled keeps the click from bubbling further after the record
            // opens.
            rozet.MouseLeftButtonUp += (_, e) => { e.Handled = true; Gezgin.Ac("donem_is", no); };
            satir.Children.Add(rozet);
            var govde = new StackPanel();
            govde.Children.Add(satir);
            // The due text is the formatted date plus the day count: a remaining value of -3 adds
            // " · 3 gün gecikti", a value of 5 adds " · 5 gün", and null adds nothing. " ·
            // uzatıldı" is appended when an extended deadline is stored.
            var son = Tr.TarihBicim(isKaydi["gecerli_son_tarih"]) +
                (kalan is { } d ? (d < 0 ? " · " + (-d).ToString(Inv) + " gün gecikti" : " · " + d.ToString(Inv) + " gün") : string.Empty)
                + (isKaydi.Bos("uzatilmis_son_tarih") ? string.Empty : " · uzatıldı");
            var tarihYazisi = Ui.Yazi(son, kalan is null or >= 0, 11.5d, false, false);
            // Overdue items (negative remaining days) get the danger colour on their date line.
            if (kalan is < 0) tarihYazisi.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
            tarihYazisi.Margin = new Thickness(0, 3, 0, 0);
            govde.Children.Add(tarihYazisi);
            // The accrued amount is shown only in matrix cells, because Kanban calls with kart set
            // to true.
            if (!kart && isKaydi.Ondalik("tahakkuk_tutari") > 0)
                govde.Children.Add(Ui.Yazi(Tr.ParaBicim(isKaydi["tahakkuk_tutari"], "₺"), false, 11.5d));
            return govde;
        }
    }

    /// <summary>
    /// Builds a grid with one row per taxpayer and one column per declaration scope. Rows are
    /// sorted by display name using the Turkish comparer, and a cell with no work shows a dash.
    /// </summary>
    static UIElement Matris(Uygulama app, List<Kayit> isler, List<Mm.Kapsam> sutunlar, Func<Kayit, bool, UIElement> hucre)
    {
        var mukellefIsleri = new Dictionary<long, Dictionary<long, Kayit>>();
        foreach (var k in isler)
        {
            var mid = k.Tam("mukellef_id");
            if (!mukellefIsleri.TryGetValue(mid, out var satirIsleri))
                mukellefIsleri[mid] = satirIsleri = new Dictionary<long, Kayit>();
            // If a taxpayer has two items of the same declaration type, the later one overwrites
            // the earlier, so only one appears in the cell.
            satirIsleri[k.Tam("beyan_turu_id")] = k;
        }
        var mukellefler = mukellefIsleri.Keys.Select(mid => (Id: mid, Ad: app.GorunumAdi("mukellef", mid)))
            .OrderBy(x => x.Ad, TrSira).ToList();

        var izgara = new Grid { SnapsToDevicePixels = true };
        // The layout is a fixed 250-px name column, then one auto-width column (at least 168 px)
        // per scope, then a star column that takes the remaining width. For two scopes,
        // sutunSayisi is 4.
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
        foreach (var _ in sutunlar)
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 168 });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var sutunSayisi = izgara.ColumnDefinitions.Count;

        // Başlık satırı
        izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The background border stays in row 0 and spans all columns, so the header cells sit on
        // one strip.
        var baslikZemin = new Border { BorderThickness = new Thickness(0, 1, 0, 1) };
        baslikZemin.SetResourceReference(Border.BackgroundProperty, "HeaderBrush");
        baslikZemin.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        Grid.SetColumnSpan(baslikZemin, sutunSayisi);
        izgara.Children.Add(baslikZemin);
        izgara.Children.Add(BaslikHucresi("Mükellef", null, 0));
        for (int s = 0; s < sutunlar.Count; s++)
        {
            var x = sutunlar[s];
            izgara.Children.Add(BaslikHucresi(x.Beyan.Metin("ad"),
                Mm.DonemEtiket(x.Donem) + " — " + Tr.TarihBicim(Mm.SonTarih(app, x.Beyan, x.Donem)), s + 1));
        }

        // Rows start at 1 because row 0 is the header.
        int satir = 1;
        foreach (var (mukellefId, ad) in mukellefler)
        {
            izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Each row gets a bottom-line border spanning all columns, added before its content so
            // the content draws above it.
            var cizgi = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
            cizgi.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            Grid.SetRow(cizgi, satir);
            Grid.SetColumnSpan(cizgi, sutunSayisi);
            izgara.Children.Add(cizgi);

            var baglanti = Ui.Baglanti(ad, () => Gezgin.Ac("mukellef", mukellefId));
            // The 16-px left margin matches the first header cell's margin in BaslikHucresi, so
            // the names line up under "Mükellef".
            baglanti.Margin = new Thickness(16, 10, 10, 10);
            baglanti.HorizontalAlignment = HorizontalAlignment.Left;
            baglanti.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetRow(baglanti, satir);
            izgara.Children.Add(baglanti);

            for (int s = 0; s < sutunlar.Count; s++)
            {
                // The row dictionary always exists here, because mukellefler was built from
                // mukellefIsleri's own keys.
                UIElement icerik = mukellefIsleri[mukellefId].TryGetValue(sutunlar[s].Id, out var isKaydi)
                    ? hucre(isKaydi, false)
                    : Ui.Yazi("—", true, 13d, false, true);
                if (icerik is FrameworkElement fe)
                {
                    fe.Margin = new Thickness(12, 10, 12, 10);
                    fe.VerticalAlignment = VerticalAlignment.Top;
                }
                Grid.SetRow(icerik, satir);
                Grid.SetColumn(icerik, s + 1);
                izgara.Children.Add(icerik);
            }
            satir++;
        }

        // Vertical scrolling is disabled so the page handles height, while a wide matrix scrolls
        // sideways.
        return new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = izgara,
            Focusable = false,
            Margin = new Thickness(0, 0, 0, 6)
        };
    }

    static UIElement BaslikHucresi(string baslik, string? alt, int sutun)
    {
        // Column 0 gets a 16-px left margin, and the others get 12.
        var yigin = new StackPanel
        {
            Margin = new Thickness(sutun == 0 ? 16 : 12, 9, 12, 9),
            VerticalAlignment = VerticalAlignment.Center
        };
        var ust = new TextBlock { Text = Bicim.Buyuk(baslik), FontSize = 11, FontWeight = FontWeights.SemiBold };
        ust.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        yigin.Children.Add(ust);
        // The second line is added only when alt is given, and the "Mükellef" header passes null.
        if (alt != null)
        {
            var altYazi = new TextBlock { Text = alt, FontSize = 11 };
            altYazi.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            yigin.Children.Add(altYazi);
        }
        Grid.SetColumn(yigin, sutun);
        return yigin;
    }

    /// <summary>
    /// Creates one column per entry of Mm.IsDurumlari, in its enumeration order. An item whose
    /// status is not among those keys appears in no column.
    /// </summary>
    static UIElement Kanban(Uygulama app, List<Kayit> isler, Func<Kayit, bool, UIElement> hucre)
    {
        var izgara = new Grid { Margin = new Thickness(14, 2, 14, 14) };
        int sira = 0;
        foreach (var (kod, ad) in Mm.IsDurumlari)
        {
            if (sira > 0)
                izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 168 });

            // Cards are sorted by ordinal text of the effective deadline. This gives chronological
            // order only when the stored values share a year-first fixed format.
            var sutunIsleri = isler.Where(i => i.Metin("durum") == kod)
                .OrderBy(i => i.Metin("gecerli_son_tarih"), System.StringComparer.Ordinal).ToList();

            var yigin = new StackPanel();
            var baslik = new TextBlock
            {
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(2, 0, 0, 8),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            baslik.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            baslik.Inlines.Add(new Run(ad + " "));
            var sayi = new Run(sutunIsleri.Count.ToString(Inv));
            sayi.SetResourceReference(TextElement.ForegroundProperty, "MutedBrush");
            baslik.Inlines.Add(sayi);
            yigin.Children.Add(baslik);

            foreach (var s in sutunIsleri)
            {
                // Overdue cards get a 3-px left border in the danger colour, and the others get a
                // 1-px line border.
                var gecikti = Mm.IsGecikti(s);
                var kart = new Border
                {
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(8, 6, 8, 7),
                    Margin = new Thickness(0, 0, 0, 6),
                    BorderThickness = new Thickness(gecikti ? 3 : 1, 1, 1, 1)
                };
                kart.SetResourceReference(Border.BackgroundProperty, "CardBrush");
                kart.SetResourceReference(Border.BorderBrushProperty, gecikti ? "DangerBrush" : "LineBrush");
                var icerik = new StackPanel();
                icerik.Children.Add(Ui.Yazi(app.GorunumAdi("mukellef", s.Tam("mukellef_id")), false, 12.5, true, true));
                var atanan = app.KullaniciAdi(s.TamVeyaNull("atanan"));
                icerik.Children.Add(Ui.Yazi(app.GorunumAdi("beyan_turu", s.Tam("beyan_turu_id")) +
                    (atanan.Length > 0 ? " · " + atanan : string.Empty), true, 11.5, false, true));
                // The cell is built with kart set to true, which leaves out the amount line, and
                // its top margin separates it from the name lines.
                var hucreIcerik = hucre(s, true);
                if (hucreIcerik is FrameworkElement fe) fe.Margin = new Thickness(0, 5, 0, 0);
                icerik.Children.Add(hucreIcerik);
                kart.Child = icerik;
                yigin.Children.Add(kart);
            }

            var sutunKutusu = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8),
                MinHeight = 80,
                Child = yigin
            };
            sutunKutusu.SetResourceReference(Border.BackgroundProperty, "HeaderBrush");
            Grid.SetColumn(sutunKutusu, sira * 2);
            izgara.Children.Add(sutunKutusu);
            sira++;
        }

        return new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = izgara,
            Focusable = false
        };
    }
}
