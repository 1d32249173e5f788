/*
 * Builds five report views: open office-fee receivables by age, contracts priced under a tariff
 * minimum, a document-discipline ranking, staff workload over a date range, and compliance gaps.
 * Each public method takes the app and page context, queries records with app.Listele or app.Say
 * or raw SQL through app.Db, and builds row arrays. The taxpayer tables keep each row's record id
 * at the same index, so a row click opens that taxpayer. The workload view rebuilds its table in
 * place whenever its filter button is pressed. Apart from the invariant culture field, the methods
 * share no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

using static CY.Arayuz.Ui;

namespace MusavirMasa;

public static class MmRaporlar
{
    /// <summary>
    /// Invariant culture keeps numbers and yyyy-MM-dd dates written the same way whatever the
    /// machine's regional settings are.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // -------------------------------------------------------------------
    // Tahsilat yaşlandırması
    // -------------------------------------------------------------------
    public static object Yaslandirma(Uygulama app, SayfaBaglami b)
    {
        string bugun = Tr.Bugun();
        var satirlar = new List<object[]>();
        var idler = new List<long>();
        // Footer totals over all listed taxpayers: indices 0–3 sum the four age buckets, and index
        // 4 sums the row totals.
        decimal[] dip = new decimal[5];

        // No status filter is applied here, so passive taxpayers with unpaid invoices are included
        // too.
        foreach (Kayit m in app.Listele("mukellef", new Kosul(), "unvan ASC"))
        {
            // Per-taxpayer buckets, reset for each taxpayer, holding the remaining amounts of
            // invoices that are not paid and not cancelled.
            decimal[] dilim = new decimal[4];
            foreach (Kayit f in app.Listele("buro_fatura", new Kosul
                     { ["mukellef_id"] = m.Id, ["odeme_durumu !="] = "odendi",
                       ["esmm_durum !="] = "iptal" }))
            {
                // Vade bilinmiyorsa düzenleme tarihi esas alınır.
                object esas = f.Bos("vade") ? f["duzenleme_tarihi"] : f["vade"];
                int gun = Tr.GunFarki(esas, bugun);
                // The bucket is chosen from the day difference between the base date and today.
                // For example, 45 goes to index 1, 75 to index 2 and 91 to index 3. Any value of
                // 30 or less, including zero or a negative one, lands in index 0.
                dilim[gun <= 30 ? 0 : gun <= 60 ? 1 : gun <= 90 ? 2 : 3] += f.Ondalik("kalan");
            }
            decimal toplam = dilim.Sum();
            // Taxpayers whose open total is under 0.01 get no row. Their id is also skipped, so
            // satirlar and idler stay the same length.
            if (toplam < 0.01m) continue;

            // Latest collection date for this taxpayer. An empty result is shown as a dash instead
            // of being formatted.
            string son = app.Db.DegerMetin(
                "SELECT MAX(`tarih`) FROM `tahsilat` WHERE `mukellef_id` = ?", m.Id);
            satirlar.Add(new object[]
            {
                m.Metin("unvan"),
                Tr.ParaBicim(dilim[0], "₺"), Tr.ParaBicim(dilim[1], "₺"),
                Tr.ParaBicim(dilim[2], "₺"),
                dilim[3] > 0 ? MmArayuz.Kirmizi(Tr.ParaBicim(dilim[3], "₺"), true, 12.8) : Tr.ParaBicim(0m, "₺"),
                MmArayuz.Kalin(Tr.ParaBicim(toplam, "₺")),
                string.IsNullOrEmpty(son) ? "—" : Tr.TarihBicim(son),
            });
            // The id at index i belongs to row i. The click handler in the table relies on this
            // pairing.
            idler.Add(m.Id);
            for (int i = 0; i < 4; i++) dip[i] += dilim[i];
            dip[4] += toplam;
        }

        // The footer's last cell is null, so the last-collection column stays empty in the totals
        // row.
        return Ui.Kart(Ui.Tablo(new TabloSutunu[]
        {
            new TabloSutunu("Mükellef", false, "2.4*", 0, true),
            "0–30 gün:sag",
            "31–60 gün:sag",
            "61–90 gün:sag",
            "90+ gün:sag",
            "Toplam:sag",
            new TabloSutunu("Son tahsilat", false, "Auto", 0, false),
        }, satirlar, dipnot: new object[]
        {
            "Toplam", Tr.ParaBicim(dip[0], "₺"), Tr.ParaBicim(dip[1], "₺"),
            Tr.ParaBicim(dip[2], "₺"), Tr.ParaBicim(dip[3], "₺"), Tr.ParaBicim(dip[4], "₺"), null,
        }, acKayitId: i => Gezgin.Ac("mukellef", idler[i]), bosMetin: "Açık büro ücreti alacağı yok."),
            "Vadeye göre açık büro ücreti (vade tarihinden bugüne)");
    }

    // -------------------------------------------------------------------
    // Tarife altında ücret
    // -------------------------------------------------------------------
    public static object Tarife(Uygulama app, SayfaBaglami b)
    {
        var satirlar = new List<object[]>();
        var idler = new List<long>();
        decimal fark = 0;
        foreach (Kayit m in app.Listele("mukellef", new Kosul { ["durum"] = "aktif" }, "unvan ASC"))
        {
            // A taxpayer is listed only when a positive tariff minimum exists and the agreed
            // monthly fee is below it. For example, a minimum of 5000 and a fee of 4000 gives a
            // row with a difference of 1000, which is also added to the footer total.
            decimal asgari = Mm.AsgariUcret(app, m);
            if (asgari <= 0 || m.Ondalik("aylik_ucret") >= asgari) continue;
            var indirimler = new List<string>();
            // The discount flags are only listed as text here. They do not change the minimum or
            // the difference computed in this method.
            if (!m.Bos("ilce_nufus_50bin_alti")) indirimler.Add("ilçe nüfusu < 50.000 (%25)");
            if (!m.Bos("engelli_indirimi")) indirimler.Add("engelli mükellef (%25, ilk 2 yıl)");
            decimal f = asgari - m.Ondalik("aylik_ucret");
            fark += f;
            satirlar.Add(new object[]
            {
                m.Metin("unvan"), Mm.Sec(Mm.TarifeSiniflari, Mm.TarifeSinifi(m), "—"),
                Tr.ParaBicim(m["aylik_ucret"], "₺"), Tr.ParaBicim(asgari, "₺"),
                MmArayuz.Kirmizi(Tr.ParaBicim(f, "₺"), true, 12.8),
                indirimler.Count > 0 ? string.Join(", ", indirimler) : "—",
            });
            idler.Add(m.Id);
        }
        // The tariff year shown in the notice falls back to the current year when the setting is
        // absent.
        long tarifeYili = app.SektorAyarTam("tarife_yili", Saat.Bugun.Year);
        var uyari = Ui.Uyari("3568 sayılı Kanun md.46 gereği sözleşme ücreti asgari ücret tarifesinin " +
            "altında olamaz. Tarife tutarları Ayarlar › Program Ayarları bölümünden (" +
            tarifeYili.ToString(Inv) + " tarifesi) güncellenir.", "bilgi");

        var tablo = Ui.Kart(Ui.Tablo(new TabloSutunu[]
        {
            new TabloSutunu("Mükellef", false, "2.2*", 0, true),
            new TabloSutunu("Tarife sınıfı", false, "1.2*", 0, false),
            "Aylık ücret:sag",
            "Tarife asgarisi:sag",
            "Fark:sag",
            new TabloSutunu("Uygulanan indirim", false, "1.6*", 0, true),
        }, satirlar, dipnot: new object[]
        {
            "Aylık toplam fark", null, null, null, Tr.ParaBicim(fark, "₺"), null,
        }, acKayitId: i => Gezgin.Ac("mukellef", idler[i]), bosMetin: "Tarife altında ücret alınan mükellef yok."),
            "Tarife altı sözleşmeler");

        // Stacks the notice above the table card with a spacing of 16.
        return Dikey(16, uyari, tablo);
    }

    // -------------------------------------------------------------------
    // Belge disiplini
    // -------------------------------------------------------------------
    public static object Disiplin(Uygulama app, SayfaBaglami b)
    {
        // (puan, mükellef, hücreler) — puana göre sıralanır.
        var artan = new List<(int puan, long mid, object[] sat)>();
        // Only active taxpayers are ranked. Passive ones never appear even if they have packages.
        foreach (Kayit m in app.Listele("mukellef", new Kosul { ["durum"] = "aktif" }, "unvan ASC"))
        {
            // Takes at most the 6 newest packages by period. paketler[0] is therefore the latest
            // one, and taxpayers without any package are skipped.
            var paketler = app.Listele("belge_paketi", new Kosul { ["mukellef_id"] = m.Id }, "donem DESC", 6);
            if (paketler.Count == 0) continue;
            Kayit s = paketler[0];
            // The average delay covers only those up to 6 packages. The count is never zero here,
            // because empty lists were skipped above.
            decimal ortGecikme = paketler.Average(p => (decimal)p.Tam("gecikme_gun"));
            int? puan = Mm.DisiplinPuani(app, m.Id);
            // Unlike the delay average, the reminder count sums over every package of the
            // taxpayer, not just the latest 6.
            long hatirlatma = app.Db.DegerTam(
                "SELECT COALESCE(SUM(`hatirlatma_sayisi`), 0) FROM `belge_paketi` WHERE `mukellef_id` = ?", m.Id);
            // Missing documents are listed for the latest package only.
            string eksik = string.Join(", ", Mm.EksikBelgeler(app, s.Id));

            // A missing score is stored as 101 so that, in ascending order, it sorts after any
            // score up to 100. The score cell itself shows a dash for it.
            artan.Add((puan ?? 101, m.Id, new object[]
            {
                m.Metin("unvan"), Mm.DonemEtiket(s.Metin("donem")) + " · %" + s.Tam("tamamlanma_yuzde").ToString(Inv),
                eksik.Length > 0 ? eksik : "—", hatirlatma.ToString(Inv),
                Tr.SayiBicim(ortGecikme, 1),
                puan is int p ? Ui.Rozet(p.ToString(Inv), Mm.PuanRengi(p), true) : Ui.Yazi("—", true, 13, false, true),
            }));
        }
        // Lowest scores come first. OrderBy is stable, so equal scores keep the title order from
        // the query.
        var sirali = artan.OrderBy(s => s.puan).ToList();

        // Rows are reordered, so the click handler reads the id from sirali rather than from a
        // separate id list.
        return Ui.Kart(Ui.Tablo(new TabloSutunu[]
        {
            new TabloSutunu("Mükellef", false, "2*", 0, true),
            new TabloSutunu("Son paket", false, "1.3*", 0, false),
            new TabloSutunu("Eksik belgeler", false, "2.6*", 0, true),
            "Hatırlatma:sag",
            "Ort. gecikme (gün):sag",
            "Disiplin puanı:sag",
        }, sirali.Select(s => s.sat), acKayitId: i => Gezgin.Ac("mukellef", sirali[i].mid),
            bosMetin: "Belge paketi yok."),
            "Belge disiplini (puan = 100 − 5 × son 6 paketin ortalama gecikme günü; " +
            "80+ iyi, 50–79 orta, 50 altı kötü)");
    }

    // -------------------------------------------------------------------
    // iş yükü dengesi
    // -------------------------------------------------------------------
    public static object IsYuku(Uygulama app, SayfaBaglami b)
    {
        var bugun = Saat.Bugun;
        // The default start is day 1 of the month two months back. AddMonths handles the year
        // change, so in January it gives November of the previous year.
        string bas = Alan.TarihCoz(Mm.Metin(b.Al("bas")))
            ?? new DateTime(bugun.Year, bugun.Month, 1).AddMonths(-2).ToString("yyyy-MM-dd", Inv);
        // The default end is the last day of the current month. DaysInMonth gives 29 for a
        // leap-year February.
        string bit = Alan.TarihCoz(Mm.Metin(b.Al("bit")))
            ?? new DateTime(bugun.Year, bugun.Month, DateTime.DaysInMonth(bugun.Year, bugun.Month))
                .ToString("yyyy-MM-dd", Inv);

        var govde = new ContentControl { Focusable = false };
        TarihAlani basGirdi = Ui.Tarih(null, Mm.Gun(bas));
        basGirdi.Width = 150;
        TarihAlani bitGirdi = Ui.Tarih(null, Mm.Gun(bit));
        bitGirdi.Width = 150;

        // Reads both pickers and falls back to the initial range when a picker is empty. It swaps
        // the bounds if the end precedes the start, which a plain text comparison can detect
        // because both are yyyy-MM-dd strings. It then replaces the body content with a freshly
        // built table.
        void Sec()
        {
            string a = basGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? bas;
            string c = bitGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? bit;
            if (string.CompareOrdinal(c, a) < 0) (a, c) = (c, a);
            govde.Content = IsYukuTablosu(app, a, c);
        }

        var cubuk = MmArayuz.FiltreCubugu(Ui.Yazi("Son tarih aralığı", false, 13, true, false), basGirdi,
            Ui.Yazi("–", true, 13, false, false), bitGirdi, Ui.Buton("Göster", "ikincil", "filtre", Sec));
        // The first call fills the body before any button press. Without it the page would open
        // with an empty area.
        Sec();
        return Dikey(16, Ui.Kart(cubuk), govde);
    }

    /// <summary>İş yükü tablosu — personele atanmış ve son tarihi aralık içindeki işleri sayar.</summary>
    static UIElement IsYukuTablosu(Uygulama app, string bas, string bit)
    {
        var satirlar = new List<object[]>();
        // Only active users get a row. Jobs assigned to passive users do not appear anywhere in
        // this table.
        foreach ((long uid, string ad) in app.Kullanicilar(pasifDahil: false))
        {
            // Aralıkta son tarihi olan işler (muaf olanlar hariç).
            var donemIsi = app.Listele("donem_is", new Kosul
            {
                ["atanan"] = uid, ["gecerli_son_tarih >="] = bas,
                ["gecerli_son_tarih <="] = bit, ["durum !="] = "muaf",
            });
            // Açık görevler de bu personelin yükündendir.
            int acikGorev = app.Say("gorev", new Kosul
                { ["atanan"] = uid, ["durum"] = new[] { "acik", "devam", "beklemede" } });
            // Users with neither period jobs in the range nor open tasks are omitted rather than
            // shown with zeros.
            if (donemIsi.Count == 0 && acikGorev == 0) continue;

            // Tamamlanan işler; beyanı son tarihte ya da önce verilenler zamanındadır.
            var tamamlanan = donemIsi.Where(i =>
                !Mm.AcikDurumlar.Contains(i.Metin("durum"))).ToList();
            // Counts as on time a job whose filing date is present and, compared as text in the
            // same date format, not later than its due date. Completed jobs with no filing date
            // count as completed but not on time.
            int zamanIci = tamamlanan.Count(i =>
                !i.Bos("beyan_tarihi") &&
                string.CompareOrdinal(i.Metin("beyan_tarihi"), i.Metin("gecerli_son_tarih")) <= 0);
            // Late jobs are counted over all period jobs in the range, so they can overlap with
            // the completed or open counts.
            int gecikti = donemIsi.Count(Mm.IsGecikti);
            int acikSayi = donemIsi.Count(i => Mm.AcikDurumlar.Contains(i.Metin("durum")));
            satirlar.Add(new object[]
            {
                ad,
                donemIsi.Count.ToString(Inv), tamamlanan.Count.ToString(Inv),
                tamamlanan.Count > 0 ? "%" + Mm.Yuvarla(100m * zamanIci / tamamlanan.Count, 0).ToString("0", Inv)
                               : "—",
                acikSayi.ToString(Inv), gecikti > 0 ? Ui.Rozet(gecikti.ToString(Inv), "kirmizi", true) : "0",
                acikGorev.ToString(Inv),
            });
        }
        return Ui.Kart(Ui.Tablo(new TabloSutunu[]
        {
            new TabloSutunu("Personel", false, "2*", 0, false),
            "Atanan iş:sag",
            "Tamamlanan:sag",
            "Zamanında:sag",
            "Açık:sag",
            "Geciken:sag",
            "Açık görev:sag",
        }, satirlar, bosMetin: "Bu aralıkta atanmış iş yok."),
            "Son tarihi " + Tr.TarihBicim(bas) + " – " + Tr.TarihBicim(bit) + " arasındaki işler");
    }

    // -------------------------------------------------------------------
    // e-Fatura eşiği / MASAK / KVKK uyarıları
    // -------------------------------------------------------------------
    public static object Uyum(Uygulama app, SayfaBaglami b)
    {
        // Three independent lists, each with an id list kept at matching indices. A taxpayer can
        // appear in more than one of them.
        var efatura = new List<object[]>(); var efaturaId = new List<long>();
        var masak = new List<object[]>(); var masakId = new List<long>();
        var kvkk = new List<object[]>(); var kvkkId = new List<long>();

        foreach (Kayit m in app.Listele("mukellef", new Kosul { ["durum"] = "aktif" }, "unvan ASC"))
        {
            // Membership comes only from the stored flag. The threshold setting read below is used
            // only in the card caption.
            if (!m.Bos("efatura_esik_uyarisi"))
            {
                efatura.Add(new object[] { m.Metin("unvan"), Tr.ParaBicim(m["yillik_hasilat"], "₺"),
                    app.KullaniciAdi(m.Bos("sorumlu") ? null : m.Tam("sorumlu")) });
                efaturaId.Add(m.Id);
            }
            // An empty identity-check field puts the taxpayer on the MASAK list. An empty contract
            // start date is shown as a dash.
            if (m.Bos("masak_kimlik_tespiti"))
            {
                masak.Add(new object[] { m.Metin("unvan"),
                    Mm.Sec(Mm.MukellefTurleri, m["tur"], "—"),
                    m.Bos("sozlesme_baslangic") ? "—" : Tr.TarihBicim(m["sozlesme_baslangic"]) });
                masakId.Add(m.Id);
            }
            if (m.Bos("kvkk_onay_tarihi"))
            {
                kvkk.Add(new object[] { m.Metin("unvan"),
                    m.Bos("yetkili_kisi") ? "—" : m.Metin("yetkili_kisi") });
                kvkkId.Add(m.Id);
            }
        }

        // Threshold for the caption, with 3000000 used when the setting is missing.
        decimal esik = app.SektorAyarOndalik("efatura_esik", 3000000m);
        return Ui.Izgara(new UIElement[]
        {
            Ui.Kart(Ui.Tablo(new TabloSutunu[] { new TabloSutunu("Mükellef", false, "2*", 0, true),
                "Yıllık hasılat:sag",
                new TabloSutunu("Sorumlu", false, "1.2*", 0, false) },
                efatura, null, i => Gezgin.Ac("mukellef", efaturaId[i]),
                "Eşiği aşıp e-Fatura'ya geçmeyen mükellef yok.", true), "e-Fatura eşiği aşıldı (eşik: " +
                Tr.ParaBicim(esik, "₺") + ")"),
            Ui.Kart(Ui.Tablo(new TabloSutunu[] { new TabloSutunu("Mükellef", false, "2*", 0, true),
                new TabloSutunu("Tür", false, "1.2*", 0, false), new TabloSutunu("Sözleşme", false, "Auto", 0, false) },
                masak, null, i => Gezgin.Ac("mukellef", masakId[i]),
                "Tüm mükelleflerde kimlik tespiti var.", true), "MASAK müşteri tanıma eksik"),
            Ui.Kart(Ui.Tablo(new TabloSutunu[] { new TabloSutunu("Mükellef", false, "2*", 0, true),
                new TabloSutunu("Yetkili", false, "1.4*", 0, false) },
                kvkk, null, i => Gezgin.Ac("mukellef", kvkkId[i]),
                "Tüm mükelleflerde KVKK onayı var.", true), "KVKK aydınlatma / açık rıza kaydı eksik"),
        }, 1, 16);
    }
}
