/*
 * Builds the period's tahakkuk page from the page parameters "ay" and "beyan", using only scope
 * entries whose "odeme_var" is not empty. Picked files and pasted lines are both passed to
 * Eslestir, which writes matches to donem_is records and keeps the outcome in the static _sonuc
 * before calling b.Yenile. The next Ciz for the same app and period shows that outcome once. The
 * lower table keeps references to its editors so the save and notify buttons read the current
 * values when clicked. With the personel role, every list and write is limited to records whose
 * "atanan" equals the current user id.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using CY.Arayuz;

namespace MusavirMasa;

/// <summary>
/// <b>Tahakkuk</b> sayfası: dönem seçimi ve beyan türü filtresi, dosya adından ya da e-Beyanname tahakkuk
/// listesinden yapıştırılan satırlardan eşleme, eşleştirme sonucunun tabloları ve dönemdeki ödemeli işlerin
/// tahakkuk bilgileri (fiş no/tutar/vade/PDF).
/// </summary>
public static class TahakkukSayfasi
{
    /// <summary>
    /// Ids and counts go through the invariant culture so parameter values and messages never pick
    /// up locale group separators.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Son eşleştirmenin sonucu; aynı uygulama ve dönem için sayfa yeniden çizildiğinde bir kez gösterilir.</summary>
    private static EslesmeSonucu? _sonuc;

    /// <summary>Eşleştirme sonucu: eşleşen ve eşleşmeyen satırlar.</summary>
    private sealed record EslesmeSonucu(
        CY.Veri.Uygulama App,
        string Ay,
        List<(string Satir, string Is, string Tutar, long IsId)> Eslesen,
        List<(string Satir, string Neden)> Eslesmeyen);

    /// <summary>Tahakkuk tablosunun bir satırındaki düzenlenebilir alanlar.</summary>
    private sealed record Satir(long Id, MetinAlani No, ParaAlani Tutar, TarihAlani Vade, System.Windows.Controls.CheckBox Sec);

    /// <summary>
    /// Runs on every redraw. Buttons change b.Parametreler or _sonuc and then call b.Yenile, so no
    /// control state lives between calls except _sonuc.
    /// </summary>
    public static object? Ciz(CY.Veri.Uygulama app, CY.Veri.SayfaBaglami b)
    {
        string ay = Mm.AyParametresi(b.Al("ay"));
        // A missing or non-numeric "beyan" gives 0, and 0 means no filter everywhere below: the
        // job query takes all scope entries and Eslestir passes null.
        long beyanF = CY.Veri.Cevir.SayisalMi(Mm.Metin(b.Al("beyan"))) ? CY.Veri.Cevir.Tam(Mm.Metin(b.Al("beyan"))) : 0;
        bool personel = Mm.Rol(app) == "personel";
        // Falls back to 0 when no user is signed in. The same value is compared with "atanan" in
        // every personel check.
        long benim = app.Kimlik.Kullanici?.Id ?? 0;
        // This filtered list feeds both the dropdown and the job query, so a beyan that is not
        // marked as paid never shows up or gets matched here.
        List<Mm.Kapsam> kapsam = Mm.AyKapsami(app, ay).Values.Where(x => !x.Beyan.Bos("odeme_var")).ToList();

        var aySec = MmArayuz.AySecimi(ay);
        // Option values are scope ids as invariant strings. A null initial value leaves the
        // placeholder "all paid beyans" selected.
        SecimAlani beyanSec = Ui.Secim(null, kapsam.Select(x => new SecimOgesi(x.Id.ToString(Inv), x.Beyan.Metin("ad") + " · " + Mm.DonemEtiket(x.Donem))), beyanF != 0 ? beyanF.ToString(Inv) : null, "Ödemeli tüm beyanlar");
        beyanSec.Width = 280;
        Button goster = Ui.Buton("Göster", "ikincil", "filtre", () =>
        {
            // Clears the parameters first so keys from an earlier filter do not carry over into
            // the new one.
            b.Parametreler.Clear();
            b.Parametreler["ay"] = aySec.SeciliDeger ?? ay;
            long f = CY.Veri.Cevir.Tam(beyanSec.SeciliDeger);    // boş → 0
            // The beyan filter is kept only if the period did not change, because the dropdown ids
            // come from the current period's scope. Switching months therefore always drops the
            // filter.
            if (f != 0 && aySec.SeciliDeger == ay)
            {
                b.Parametreler["beyan"] = f.ToString(Inv);
            }
            b.Yenile();
        });
        Yigin govde = Ui.Dikey(16,
            Ui.Kart(MmArayuz.FiltreCubugu(Ui.Yazi("Dönem", kalin: true), aySec, beyanSec, goster)));

        // Eşleştirme sonucu
        EslesmeSonucu? s = _sonuc;
        // Shown only when the same app instance and period match. It is cleared on display, so a
        // later redraw such as after saving does not repeat it.
        if (s is not null && s.App == app && s.Ay == ay)
        {
            _sonuc = null;
            // Clicking row r opens s.Eslesen[r]. This works because the table rows are built from
            // Eslesen in the same order.
            govde.Children.Add(Ui.Izgara(
                [
                    Ui.Kart(Ui.Tablo([new("Dosya / satır", Boyut: "1.4*", Mono: true), new("Eşleştiği iş", Boyut: "1.6*", Mono: true), "Tutar:sag"],
                        s.Eslesen.Select(x => new object[] { x.Satir, x.Is, x.Tutar }),
                        acKayitId: r => Gezgin.Ac("donem_is", s.Eslesen[r].IsId), bosMetin: "Eşleşen yok."),
                        "Eşleşenler (" + s.Eslesen.Count.ToString(Inv) + ")"),
                    Ui.Kart(Ui.Tablo([new("Dosya / satır", Boyut: "1.4*", Mono: true), new("Neden", Boyut: "1.6*", Mono: true)],
                        s.Eslesmeyen.Select(x => new object[] { x.Satir, x.Neden }), bosMetin: "Eşleşmeyen yok."),
                        "Elle eşleştirilecekler (" + s.Eslesmeyen.Count.ToString(Inv) + ")"),
                ], 2, 16, 380));
        }

        // Yöntem 1 — dosya adı
        string dosyaOrnek = "1234567890_KDV_" + ay.Replace("-", string.Empty, StringComparison.Ordinal) + ".pdf";
        // Each picked file passes its bare file name as the text to match and its full path as
        // Dosya, so Eslestir can store the file. Cancelling gives an empty list and nothing
        // happens.
        Button dosyalari = Ui.Buton("Dosyaları seç ve eşleştir", "ana", "yukle", () =>
        {
            IReadOnlyList<string> yollar = Ileti.DosyalarSec("Tahakkuk dosyaları (*.pdf, *.jpg, *.png)|*.pdf;*.jpg;*.jpeg;*.png");
            if (yollar.Count == 0)
            {
                return;
            }
            Eslestir(app, b, ay, beyanF,
                yollar.Select(d => (Path.GetFileName(d), (string?)d)).ToList(),
                i => !personel || i.Tam("atanan") == benim);
        });
        dosyalari.HorizontalAlignment = HorizontalAlignment.Left;
        var dosyaKart = Ui.Kart(Ui.Dikey(10,
            Ui.Yazi("Dosya adında mükellefin VKN/TCKN'si ve beyan türü geçmeli: " + dosyaOrnek + ", 12345678901-MUHSGK.pdf. Tür yoksa üstte seçilen beyan türü kullanılır. Dosya adında tutar varsa (ör. _12.345,67) o da yazılır.", true, 12.5, false, true),
            dosyalari), "Toplu tahakkuk PDF yükleme");

        // Yöntem 2 — yapıştırma
        CY.Arayuz.MetinAlani satirKutu = Ui.UzunMetin(null, null, "1234567890 KDV 45.230,50 28.10.2026\n12345678901 MUHSGK 18.400,00 26.10.2026");
        satirKutu.Kutu.MinHeight = 96;
        satirKutu.Kutu.FontFamily = new FontFamily("Consolas");
        Button esle = Ui.Buton("Satırları eşleştir", "ikincil", "liste", () =>
        {
            // Splits on CRLF, CR or LF, trims each line and drops blank ones. Dosya is null, so
            // pasted lines never attach a file.
            List<(string Satir, string? Dosya)> yapistirilan = Regex.Split(satirKutu.Deger.Trim(), "\r\n|\r|\n")
                .Select(x => x.Trim()).Where(x => x.Length > 0).Select(x => ((string, string?))(x, null)).ToList();
            // Input that holds only whitespace ends up here as well, because of the trim and the
            // blank-line filter.
            if (yapistirilan.Count == 0)
            {
                app.Bildir("uyari", "Eşleştirilecek satır yok. e-Beyanname tahakkuk listesinden satırları kopyalayıp yapıştırın.");
                return;
            }
            Eslestir(app, b, ay, beyanF, yapistirilan, i => !personel || i.Tam("atanan") == benim);
        });
        esle.HorizontalAlignment = HorizontalAlignment.Left;
        var satirKart = Ui.Kart(Ui.Dikey(10, satirKutu, esle), "Tahakkuk listesi yapıştır");

        govde.Children.Add(Ui.Izgara([dosyaKart, satirKart], 2, 16, 380));

        // Collects jobs for each scope entry that passes the beyan filter, leaving out "muaf"
        // jobs. Personel users get an extra "atanan" condition.
        var isler = new List<CY.Veri.Kayit>();
        foreach (var c in kapsam)
        {
            if (beyanF == 0 || beyanF == c.Id)
            {
                var kosul = new CY.Veri.Kosul { ["beyan_turu_id"] = c.Id, ["donem"] = c.Donem, ["durum !="] = "muaf" };
                if (personel)
                {
                    kosul["atanan"] = benim;
                }
                isler.AddRange(app.Listele("donem_is", kosul));
            }
        }
        // Sorts by taxpayer display name with ordinal comparison, then by beyan type id, so each
        // taxpayer's rows stay together.
        isler = isler.OrderBy(i => app.GorunumAdi("mukellef", i.Tam("mukellef_id")), StringComparer.Ordinal).ThenBy(i => i.Tam("beyan_turu_id")).ToList();

        // Returns early with only the filter and the matching cards. No table or save/notify
        // buttons are built when there are no jobs.
        if (isler.Count == 0)
        {
            govde.Children.Add(Ui.Kart(Ui.Bos("Bu dönem için ödemeli beyan işi yok. Önce \"Dönem aç\" ile işleri oluşturun.", "fis")));
            return new SayfaIcerigi(govde, null) { AltBaslik = Mm.DonemEtiket(ay) };
        }

        List<Satir> satirlar = [];
        var satirG = new List<object[]>();
        // The total adds up stored amounts, not the edited ones. The footer changes only after
        // saving and redrawing.
        decimal topTutar = 0;
        foreach (var isKaydi in isler)
        {
            long id = isKaydi.Id;
            topTutar += isKaydi.Ondalik("tahakkuk_tutari");
            // A row is pre-ticked only when the job is "beyan_verildi" and its stored amount is
            // above 0. These are the rows the notify message calls eligible.
            bool varsayilanSecim = isKaydi.Metin("durum") == "beyan_verildi" && isKaydi.Ondalik("tahakkuk_tutari") > 0;
            var cbox = new System.Windows.Controls.CheckBox { IsChecked = varsayilanSecim, Tag = id, ToolTip = "Seç", VerticalAlignment = VerticalAlignment.Center };
            var noA = Ui.Metin(null, isKaydi.Metin("tahakkuk_no"), "Fiş no");
            noA.Width = 140;
            var tutarA = Ui.Para(null, isKaydi.OndalikVeyaNull("tahakkuk_tutari"));
            tutarA.Width = 140;
            var vadeA = Ui.Tarih(null, Mm.Gun(isKaydi["odeme_vadesi"]));
            vadeA.Width = 150;
            // These references are what the save and notify handlers read later. The table cells
            // hold the same control instances.
            satirlar.Add(new Satir(id, noA, tutarA, vadeA, cbox));

            object pdfV = "—";
            // The link opens the file only when DosyaYolu resolves the stored value to a non-null
            // path.
            if (!isKaydi.Bos("tahakkuk_pdf"))
            {
                string y = isKaydi.Metin("tahakkuk_pdf");
                pdfV = Ui.Baglanti(app.Goster("donem_is", "tahakkuk_pdf", y), () =>
                {
                    string? yol = app.DosyaYolu(y);
                    if (yol is not null)
                    {
                        Ileti.KabuklaAc(yol);
                    }
                });
            }
            var isBag = Ui.Baglanti(app.GorunumAdi("mukellef", isKaydi.Tam("mukellef_id")), () => Gezgin.Ac("donem_is", id));
            isBag.HorizontalAlignment = HorizontalAlignment.Left;
            // The cell order must match the nine columns defined in the Ui.Tablo call below.
            satirG.Add([cbox, isBag, app.GorunumAdi("beyan_turu", isKaydi.Tam("beyan_turu_id")), CY.Veri.Tr.TarihBicim(isKaydi["gecerli_son_tarih"]),
                MmArayuz.IsRozeti(isKaydi), noA, tutarA, vadeA, pdfV]);
        }
        // The footer array has one slot per column, and the total sits in the seventh slot under
        // "Tutar".
        TabloGorunumu tablo = Ui.Tablo(
            [new(string.Empty, false, "46"), new("Mükellef", false, "2*", 0, true), new("Beyan", false, "1.2*", 0, true), new("Son tarih"), new("Durum"),
             new("Fiş no"), new("Tutar", true), new("Vade"), new("PDF", false, "1*")],
            satirG, dipnot: [null, "Toplam", null, null, null, null, CY.Veri.Tr.ParaBicim(topTutar), null, null]);

        // Re-reads each record at click time, skipping deleted records and, for personel, records
        // assigned to someone else. Invalid amounts are collected as messages rather than saved.
        Button kaydet = Ui.Buton("Tutarları kaydet", "ikincil", "kaydet", () =>
        {
            int sayi = 0;
            var aksiler = new List<string>();
            foreach (var o in satirlar)
            {
                CY.Veri.Kayit? kayit = app.Bul("donem_is", o.Id);
                if (kayit is null || (personel && kayit.Tam("atanan") != benim))
                {
                    continue;
                }
                if (!o.Tutar.GecerliMi)
                {
                    aksiler.Add(app.GorunumAdi("mukellef", kayit.Tam("mukellef_id")) + ": tutar geçersiz");
                    continue;
                }
                decimal? t = o.Tutar.Deger;
                string? d = o.Vade.Deger?.ToString("yyyy-MM-dd", Inv);
                string n = o.No.Deger.Trim();
                // An empty amount counts as 0 through GetValueOrDefault, so an empty editor over a
                // stored 0 is seen as unchanged. For example, an editor showing 18,400.00 over a
                // stored 18400.00, with the same date string and fiş no, is skipped.
                if (t.GetValueOrDefault() == kayit.Ondalik("tahakkuk_tutari") && d == kayit.MetinVeyaNull("odeme_vadesi") && n == kayit.Metin("tahakkuk_no"))
                {
                    continue;   // değişmediyse sessizce atla
                }
                try
                {
                    // Writes only the three tahakkuk fields, and an empty fiş no is stored as
                    // null. Each Hata is caught per row, so one failure does not stop the others.
                    app.Kaydet("donem_is", new CY.Veri.Kayit { ["tahakkuk_tutari"] = t, ["odeme_vadesi"] = d, ["tahakkuk_no"] = n.Length > 0 ? n : null }, o.Id, secenek: CY.Veri.KaydetSecenek.SessizSecenek);
                    sayi++;
                }
                catch (CY.Veri.Hata ex)
                {
                    aksiler.Add(Mm.HataMetni(ex));
                }
            }
            // The success message is shown even when the count is 0. Only the first four problems
            // are listed.
            app.Bildir("basari", sayi.ToString(Inv) + " işin tahakkuk bilgisi kaydedildi.");
            if (aksiler.Count > 0)
            {
                app.Bildir("uyari", string.Join(" · ", aksiler.Take(4)));
            }
            // Announces the change before redrawing, so other views of donem_is are told as well.
            KayitIslemleri.Duyur("donem_is");
            b.Yenile();
        });
        Button bildir = Ui.Buton("Seçilenlere ödeme bildirimi gönder", "ana", "gonder", () =>
        {
            // The checked ids are filtered again at click time, both for existence and, for
            // personel, for assignment.
            List<long> idler = satirlar
                .Where(r => r.Sec.IsChecked == true)
                .Select(r => r.Id)
                .Where(id =>
                {
                    CY.Veri.Kayit? isKaydi = app.Bul("donem_is", id);
                    return isKaydi is not null && (!personel || isKaydi.Tam("atanan") == benim);
                })
                .ToList();
            int n = 0;
            // When Dene returns false the handler stops there, with no announcement and no redraw.
            if (!MmArayuz.Dene(app, () => n = Mm.OdemeBildirimiKuyrukla(app, idler)))
            {
                return;
            }
            app.Bildir(n > 0 ? "basari" : "uyari", n > 0
                ? n.ToString(Inv) + " mükellef için ödeme bildirimi mesaj kuyruğuna alındı; işler \"Tahakkuk gönderildi\" oldu."
                : "Bildirilecek iş yok (tutarı girilmiş ve \"Beyan verildi\" durumundaki işleri seçin).");
            KayitIslemleri.Duyur("donem_is");
            KayitIslemleri.Duyur("iletisim_kaydi");
            // After a successful queue the page moves to "eksik-belge" with sekme "kuyruk".
            // Otherwise the current page is just redrawn.
            if (n > 0)
            {
                Gezgin.Sayfa("eksik-belge", new { sekme = "kuyruk" });
            }
            else
            {
                b.Yenile();
            }
        });

        govde.Children.Add(Ui.Kart(tablo, "Tahakkuklar · " + Mm.DonemEtiket(ay), Ui.Yatay(8, kaydet, bildir)));
        govde.Children.Add(Ui.Ipucu("Tutar girilen iş \"Beyan verildi\" olur. Ödeme bildirimi mükellef başına tek mesajda tüm seçili tahakkukları (tutar ve son ödeme günü) listeler; mesaj kuyruğundan WhatsApp ya da e-posta ile gönderilir ve işler \"Tahakkuk gönderildi\" olur. Mükellef dekontu getirince işte \"Ödendi\" işaretleyin."));

        return new SayfaIcerigi(govde, null) { AltBaslik = Mm.DonemEtiket(ay) };
    }

    /// <summary>Eşleştirmeyi uygular, kayıtları yazar; sonuçla sayfayı tazeler.</summary>
    private static void Eslestir(CY.Veri.Uygulama app, CY.Veri.SayfaBaglami b, string ay, long beyanF,
        List<(string Satir, string? Dosya)> girdiler, Func<CY.Veri.Kayit, bool> yetkili)
    {
        // Each input line ends up in exactly one of the two lists.
        var eslesen = new List<(string Satir, string Is, string Tutar, long IsId)>();
        var eslesmeyen = new List<(string Satir, string Neden)>();
        foreach ((string satir, string? dosya) in girdiler)
        {
            Mm.TahakkukBilgisi bilgi = Mm.TahakkukSatiri(satir);
            (CY.Veri.Kayit? kaydi, string? neden) = Mm.TahakkukEslestir(app, bilgi, ay, beyanF == 0 ? null : beyanF);
            // A record found but not allowed by yetkili is reported as unmatched with its own
            // reason, and nothing is written to it.
            if (kaydi is not null && !yetkili(kaydi))
            {
                kaydi = null;
                neden = "İş size atanmamış";
            }
            if (kaydi is null)
            {
                // A null reason is shown as an empty cell.
                eslesmeyen.Add((satir, neden ?? string.Empty));
                continue;
            }
            try
            {
                var degisiklik = new CY.Veri.Kayit();
                // The file is stored only for file inputs, and the amount and due date only when
                // present. The record is saved only if at least one field was set, yet the line
                // still counts as matched.
                if (dosya is not null)
                {
                    degisiklik["tahakkuk_pdf"] = app.DosyaKaydet(dosya, "tahakkuk", false);
                }
                if (bilgi.Tutar is not null)
                {
                    degisiklik["tahakkuk_tutari"] = bilgi.Tutar;
                }
                if (bilgi.Vade is not null)
                {
                    degisiklik["odeme_vadesi"] = bilgi.Vade;
                }
                if (degisiklik.Count > 0)
                {
                    app.Kaydet("donem_is", degisiklik, kaydi.Id, secenek: CY.Veri.KaydetSecenek.SessizSecenek);
                }
                eslesen.Add((satir,
                    app.GorunumAdi("mukellef", kaydi.Tam("mukellef_id")) + " · " + app.GorunumAdi("beyan_turu", kaydi.Tam("beyan_turu_id")) + " · " + Mm.DonemEtiket(kaydi.Metin("donem")),
                    bilgi.Tutar is null ? "—" : CY.Veri.Tr.ParaBicim(bilgi.Tutar), kaydi.Id));
            }
            catch (Exception ex) when (ex is CY.Veri.Hata or IOException or UnauthorizedAccessException)
            {
                eslesmeyen.Add((satir, Mm.HataMetni(ex)));
            }
        }
        // Writes one summary log entry with both counts for the whole batch.
        app.KayitEkle(Mm.Islem.TahakkukEslestirme, "donem_is", detay: eslesen.Count.ToString(Inv) + " eşleşti, " + eslesmeyen.Count.ToString(Inv) + " eşleşmedi (" + Mm.DonemEtiket(ay) + ")");
        // The result is stored before Yenile, so the redraw picks it up through the app and period
        // check in Ciz.
        _sonuc = new EslesmeSonucu(app, ay, eslesen, eslesmeyen);
        KayitIslemleri.Duyur("donem_is");
        b.Yenile();
    }
}
