/*
 * Builds the month-opening page, which previews the beyan jobs, document packages and office
 * invoice drafts for a chosen month and then creates them in one batch. Ciz reads the month from
 * the page parameters and computes the plan and the month's declaration scope once. It renders
 * those as summary stats, a creation card and preview tables. Önizle stores the selected month and
 * reloads the page, so every figure is recomputed. The create button passes the checkbox choices
 * and invoice date to DonemAcUygula, reports the result, announces the changed record kinds and
 * moves to the job board.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;
using static CY.Arayuz.Ui;
using static MusavirMasa.Mm;
using static MusavirMasa.MmArayuz;

namespace MusavirMasa;

/// <summary>
/// Dönem Aç — ay başında beyan işleri, belge paketleri ve büro faturası taslaklarının önizlenip toplu oluşturulması.
/// </summary>
public static class DonemAcSayfasi
{
    /// <summary>
    /// Used so counts and the invoice date always format the same way, whatever the user's culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        string ay = AyParametresi(b.Al("ay"));
        // Plan and scope are computed from the month at render time; the create button later acts
        // on this same month, not on whatever the dropdown shows afterwards.
        DonemPlani plan = DonemAcPlan(app, ay);
        OrderedDictionary<long, Kapsam> kapsam = AyKapsami(app, ay, false);
        SecimAlani aySec = AySecimi(ay, 190);
        // Clearing all parameters first drops anything else carried on the page; if nothing is
        // selected, the currently shown month is kept.
        Button onizle = Ui.Buton("Önizle", "ikincil", "goz", () =>
        {
            b.Parametreler.Clear();
            b.Parametreler["ay"] = aySec.SeciliDeger ?? ay;
            b.Yenile();
        });
        Yigin kok = Ui.Dikey(16, Ui.Kart(FiltreCubugu(Ui.Yazi("Dönem", boyut: 13, kalin: true), aySec, onizle)));
        string ozet = string.Join(", ", kapsam.Values.Select(x => x.Beyan.Metin("ad") + " → " + DonemEtiket(x.Donem)
            + " (son tarih " + Tr.TarihBicim(SonTarih(app, x.Beyan, x.Donem)) + ")"));
        kok.Children.Add(Ui.Uyari("Bu ay açılışının kapsamı: " + (ozet.Length > 0 ? ozet : "aktif beyan türü yok")
            + ". Üç aylık beyanlar çeyrek sonu aylarında, yıllık beyanlar beyan ayından bir önceki ayın açılışında açılır.", "bilgi"));
        kok.Children.Add(Ui.Izgara(new[]
        {
            Ui.Istatistik("Açılacak beyan işi", plan.Isler.Count.ToString(Inv), "liste", "mavi", AtlanacakNotu(plan.AtlananIs)),
            Ui.Istatistik("Belge paketi", plan.Paketler.Count.ToString(Inv), "arsiv", "mor", AtlanacakNotu(plan.AtlananPaket)),
            Ui.Istatistik("Büro faturası taslağı", plan.Faturalar.Count.ToString(Inv), "fis", "yesil", AtlanacakNotu(plan.AtlananFatura)),
            Ui.Istatistik("Fatura brüt toplamı", Tr.ParaBicim(plan.Faturalar.Sum(f => f.Brut), "₺"), "para",
                "turuncu", "KDV hariç"),
        }, 4, 16, 190));
        OnayAlani islerKutu = Ui.OnayKutusu("Beyan işleri (" + plan.Isler.Count.ToString(Inv) + ")", true);
        OnayAlani paketKutu = Ui.OnayKutusu("Belge paketleri (" + plan.Paketler.Count.ToString(Inv) + ")", true);
        OnayAlani faturaKutu = Ui.OnayKutusu("Büro faturası taslakları (" + plan.Faturalar.Count.ToString(Inv) + ")", true);
        TarihAlani faturaTarihi = Ui.Tarih("Fatura düzenleme tarihi", Saat.Bugun);
        faturaTarihi.Width = 240;
        faturaTarihi.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        // Creation needs at least one ticked kind. The date falls back to Tr.Bugun() when the
        // field is empty. If Dene reports failure or no result is returned, the handler stops
        // silently and Dene is left to report the failure. Only the first four error texts are
        // shown.
        Button acBtn = Ui.Buton(DonemEtiket(ay) + " dönemini aç", "ana", "onay", () =>
        {
            DonemAcSecimi secim = new(islerKutu.Deger, paketKutu.Deger, faturaKutu.Deger);
            if (!secim.Isler && !secim.Paketler && !secim.Faturalar)
            {
                app.Bildir("uyari", "Oluşturulacak en az bir kayıt türü seçin.");
                return;
            }
            // Only the yyyy-MM-dd text of the chosen date is passed on.
            string tarih = faturaTarihi.Deger?.ToString("yyyy-MM-dd", Inv) ?? Tr.Bugun();
            DonemAcSonucu? s = null;
            if (!Dene(app, () => s = DonemAcUygula(app, ay, secim, tarih)) || s is null)
            {
                return;
            }
            app.Bildir("basari", DonemEtiket(ay) + " dönemi açıldı: " + s.Is.ToString(Inv) + " beyan işi, "
                + s.Paket.ToString(Inv) + " belge paketi, " + s.Fatura.ToString(Inv) + " büro faturası taslağı oluşturuldu.");
            if (s.Hata.Count > 0)
            {
                app.Bildir("uyari", s.Hata.Count.ToString(Inv) + " iş oluşturulamadı: "
                    + string.Join(" · ", s.Hata.Take(4)));
            }
            // Announces each of the three record kinds so that open lists of those records can
            // refresh.
            KayitIslemleri.Duyur("donem_is");
            KayitIslemleri.Duyur("belge_paketi");
            KayitIslemleri.Duyur("buro_fatura");
            Gezgin.Sayfa("is-panosu", new { ay });
        });
        acBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        // Disabled when the plan is empty, so opening a month that holds only existing records
        // does nothing.
        acBtn.IsEnabled = plan.Isler.Count + plan.Paketler.Count + plan.Faturalar.Count > 0;
        kok.Children.Add(Ui.Kart(Ui.Dikey(14, FiltreCubugu(islerKutu, paketKutu, faturaKutu), faturaTarihi, acBtn),
            "Oluştur"));
        // Beyan türü başına özet
        OrderedDictionary<long, (string Ad, string Donem, string Son, int Say, int Atanmamis)> tur = new();
        // Groups planned jobs by beyan type Id. The first job of a type supplies its name, period
        // and deadline, and later jobs only raise the counters. For example, three jobs of one
        // type with one unassigned give Say 3 and Atanmamis 1, shown as "1 atanmamış".
        foreach (PlanIs pIs in plan.Isler)
        {
            (string Ad, string Donem, string Son, int Say, int Atanmamis) st
                = tur.TryGetValue(pIs.Beyan.Id, out (string, string, string, int, int) mevcut)
                    ? mevcut : (pIs.Beyan.Metin("ad"), pIs.Donem, pIs.SonTarih, 0, 0);
            st.Say++;
            if (pIs.Atanan is null)
            {
                st.Atanmamis++;
            }
            // The tuple is a value copy, so the updated counters are lost unless written back
            // here.
            tur[pIs.Beyan.Id] = st;
        }
        List<object[]> islerSatir = tur.Values.Select(o => new object[]
        {
            o.Ad,
            DonemEtiket(o.Donem),
            Tr.TarihBicim(o.Son) + (Gun(o.Son) is DateTime g ? " " + Tr.GunAdi(Tr.IsoGun(g)) : string.Empty),
            o.Say.ToString(Inv),
            o.Atanmamis > 0
                ? Ui.Rozet(o.Atanmamis.ToString(Inv) + " atanmamış", "sari", true)
                : Ui.Rozet("tamam", "yesil", true),
        }).ToList();
        kok.Children.Add(Ui.Kart(Ui.Tablo(new TabloSutunu[]
        {
            new TabloSutunu("Beyan türü", false, "1.6*", 0, false),
            new TabloSutunu("Dönem", false, "1.2*", 0, false),
            new TabloSutunu("Son tarih (VUK md.18 kaydırmalı)", false, "1.6*", 0, false),
            "İş sayısı:sag",
            new TabloSutunu("Atama", false, "Auto", 0, false),
        }, islerSatir, null, null, "Açılacak yeni beyan işi yok (hepsi zaten açılmış olabilir).", false, null, false),
            "Beyan işleri"));
        // Only the first 60 packages and the first 60 invoices are listed; the stats above still
        // count all of them.
        List<object[]> paketSatir = plan.Paketler.Take(60).Select(p => new object[]
        {
            p.Mukellef.Metin("unvan"), p.Satirlar.Count.ToString(Inv), Tr.TarihBicim(p.Teslim),
        }).ToList();
        List<object[]> faturaSatir = plan.Faturalar.Take(60).Select(f =>
        {
            // One item is taken to be the monthly fee when that fee is positive. With a fee of
            // 5000 and 3 items, that gives 2 extra jobs. With no fee and 2 items, both count as
            // extra jobs.
            int ekIsSayisi = f.Kalemler.Count - (f.Mukellef.Ondalik("aylik_ucret") > 0M ? 1 : 0);
            return new object[]
            {
                f.Mukellef.Metin("unvan"),
                Tr.ParaBicim(f.Mukellef["aylik_ucret"], "₺"),
                ekIsSayisi > 0
                    ? Ui.Rozet(ekIsSayisi.ToString(Inv) + " ek iş", "mor", true)
                    : null,
                Kalin(Tr.ParaBicim(f.Brut, "₺")),
            };
        }).ToList();
        kok.Children.Add(Ui.Izgara(new[]
        {
            Ui.Kart(Ui.Tablo(new TabloSutunu[] { new TabloSutunu("Mükellef", false, "2*", 0, true), "Belge sayısı:sag",
                new TabloSutunu("Teslim günü", false, "Auto", 0, false), }, paketSatir, null, null, "Yeni belge paketi yok.",
                true, null, false), "Belge paketleri"),
            Ui.Kart(Ui.Tablo(new TabloSutunu[] { new TabloSutunu("Mükellef", false, "2*", 0, true), "Aylık ücret:sag",
                new TabloSutunu("Ek iş", false, "Auto", 0, false), "Brüt:sag", }, faturaSatir, null, null, "Yeni fatura taslağı yok.",
                true, null, false),
                "Büro faturası taslakları"),
        }, 2, 16, 380));
        return new SayfaIcerigi(kok) { AltBaslik = DonemEtiket(ay) + " · ay başı işlemleri" };
    }

    /// <summary>Atlanan kayıt açıklaması — sıfır veya altındaysa null döner.</summary>
    internal static string AtlanacakNotu(int n) => n > 0 ? n.ToString(Inv) + " mevcut atlanacak" : null!;
}
