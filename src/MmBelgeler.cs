/*
 * Builds three customer-facing documents through a BelgeYazici: a preview of a freelance service
 * receipt before the e-SMM is issued, a letter asking for missing documents, and a notice of
 * unpaid tax and social security assessments. Each public method takes the writer, the record
 * being printed and the application. It looks up related rows through app, then writes, in order,
 * a header, definition tables, an item table via BS.TabloYaz, totals and closing notes. No state
 * is kept between calls; the only shared members are the invariant culture and the status label
 * map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CY.Belge;
using CY.Veri;
using BS = CY.Arayuz.BelgeServisi;
using Tr = CY.Veri.Tr;

namespace MusavirMasa;

/// <summary>
/// Müşteriye çıkan belgeler: eksik belge talep yazısı, serbest meslek makbuzu
/// ön izlemesi ve ödeme bildirimi.
/// </summary>
public static class MmBelgeler
{
    /// <summary>
    /// Formats counters and percentages with the invariant culture, so row numbers and day counts
    /// do not depend on the machine's culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Maps the stored e-SMM status codes to the labels shown on the preview; the ordinal comparer
    /// means keys must match exactly, including case.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EsmmDurumlari = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["taslak"] = "Taslak",
        ["hazir"] = "Kesime hazır",
        ["kesildi"] = "Kesildi",
        ["iptal"] = "İptal",
    };

    /// <summary>Fatura önizlemesi — e-SMM kesilmeden önce kontrol için kullanılır.</summary>
    public static void SmmOnizleme(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // m is null when no customer row matches; every later read uses ?. so the preview still
        // renders, with blank customer fields.
        var m = app.Bul("mukellef", kayit.Tam("mukellef_id"));
        b.Baslik("Serbest Meslek Makbuzu — Ön İzleme", m?.Metin("unvan"), kayit.Metin("fatura_no"), Mm.Gun(kayit["duzenleme_tarihi"]));

        // Joins district and province and skips blank parts: both filled gives "Çankaya / Ankara",
        // only the province gives "Ankara", neither gives an empty string.
        string adres = string.Join(" / ", new[] { m?.Metin("ilce"), m?.Metin("il") }.Where(x => !string.IsNullOrWhiteSpace(x)));
        // The " · number" suffix is added only when esmm_no is filled, so a receipt not yet issued
        // shows just its status label.
        string esmm = Mm.Sec(EsmmDurumlari, kayit["esmm_durum"], "—") + (kayit.Bos("esmm_no") ? string.Empty : " · " + kayit.Metin("esmm_no"));

        b.IkiSutun(
            sol: kutu => kutu.Kutu("Hizmeti veren", k => k.TanimTablosu(new[]
            {
                ("Ünvan", app.Ayar("firma_adi", string.Empty)),
                ("Belge no", kayit.Metin("fatura_no")),
                ("Düzenleme", Tr.TarihBicim(kayit["duzenleme_tarihi"])),
                ("Dönem", Mm.DonemEtiket(kayit.Metin("donem"))),
                ("e-SMM", esmm),
            })),
            sag: kutu => kutu.Kutu("Hizmeti alan", k => k.TanimTablosu(new[]
            {
                ("Ünvan", m?.Metin("unvan")),
                ("VKN / TCKN", m?.Metin("vkn_tckn")),
                ("Vergi dairesi", m?.Metin("vergi_dairesi")),
                ("Adres", adres),
                ("Stopaj", m != null && !m.Bos("stopaj_uygulanir") ? "Kesinti yapar (vergi sorumlusu)" : "Kesinti yapmaz"),
            })));

        // One row per line item of this invoice; columns 1–3 (quantity, unit price, amount) are
        // right-aligned.
        BS.TabloYaz(b, new[] { "Hizmet", "Miktar", "Birim ücret", "Tutar" },
            app.Kalemler("buro_fatura", kayit.Id).Select(k => (IReadOnlyList<string>)new[]
            {
                k.Metin("aciklama"), Tr.SayiKisa(k["miktar"], 2), Tr.ParaBicim(k["birim_fiyat"], "₺"), Tr.ParaBicim(k["tutar"], "₺"),
            }),
            sagHizalaSutunlari: new[] { 1, 2, 3 });

        // Totals are printed from the stored fields as they are; nothing here recomputes gross,
        // VAT, withholding or net, so the figures agree only as far as the record does.
        b.Toplamlar(
            ("Brüt ücret", Tr.ParaBicim(kayit["brut_toplam"], "₺")),
            ("KDV (%" + Tr.SayiKisa(kayit["kdv_orani"], 4) + ")", Tr.ParaBicim(kayit["kdv"], "₺")),
            ("Gelir vergisi stopajı (%" + Tr.SayiKisa(kayit["stopaj_orani"], 4) + ")", "− " + Tr.ParaBicim(kayit["stopaj"], "₺")),
            ("Net tahsil edilecek", Tr.ParaBicim(kayit["net_tahsil"], "₺")));
        b.Toplamlar(("Ödenen", Tr.ParaBicim(kayit["odenen"], "₺")), ("Kalan", Tr.ParaBicim(kayit["kalan"], "₺")));
        b.Not("Yalnız " + Tr.Yaziyla(kayit["net_tahsil"]) + " net tahsil edilecektir. Bu belge e-SMM kesimi öncesi kontrol amaçlıdır; mali değeri yoktur. Makbuz GİB e-SMM uygulamasından ya da entegratörden düzenlenir; düzenlenince e-SMM numarasını kayda işleyin.");
        // The due-date note is written only when vade is set.
        if (!kayit.Bos("vade")) b.Not("Son ödeme tarihi: **" + Tr.TarihBicim(kayit["vade"]) + "**");
    }

    /// <summary>Eksik belge isteme yazısı.</summary>
    public static void EksikBelgeYazisi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var m = app.Bul("mukellef", kayit.Tam("mukellef_id"));
        b.Baslik("Eksik Belge Talep Yazısı", m?.Metin("unvan"), kayit.Metin("paket_no"), Saat.Bugun);

        // Days past the delivery deadline; 0 when there is no deadline, and only a positive value
        // adds the "gün geçti" remark below.
        int gecti = kayit.Bos("teslim_son_gun") ? 0 : Tr.GunFarki(kayit["teslim_son_gun"], Tr.Bugun());
        string donem = Mm.DonemEtiket(kayit.Metin("donem"));
        // The addressee falls back from the authorised person to the company title, and is empty
        // when the customer is not found.
        b.TanimTablosu(new[]
        {
            ("Sayın", m == null ? string.Empty : m.Bos("yetkili_kisi") ? m.Metin("unvan") : m.Metin("yetkili_kisi")),
            ("Mükellef", (m?.Metin("unvan") ?? string.Empty) + " · " + (m?.Metin("vkn_tckn") ?? string.Empty)),
            ("Dönem", donem),
            ("Belge teslim günü", Tr.TarihBicim(kayit["teslim_son_gun"]) + (gecti > 0 ? " (" + gecti.ToString(Inv) + " gün geçti)" : string.Empty)),
            ("Tamamlanma", "%" + kayit.Tam("tamamlanma_yuzde").ToString(Inv)),
        });
        b.Paragraf(donem + " dönemi beyannamelerinizin süresinde hazırlanabilmesi için aşağıda \"EKSİK\" olarak işaretli belgelerin büromuza ulaştırılmasını rica ederiz. İlgili ay için belge yoksa lütfen \"bu ay yok\" olarak bildiriniz.", Hiza.IkiYana);

        // Row numbers start at 1 because of the pre-increment when each row is added.
        int sira = 0;
        var satirlar = new List<IReadOnlyList<string>>();
        foreach (var k in app.Kalemler("belge_paketi", kayit.Id))
        {
            var tur = app.Bul("belge_turu", k.Tam("belge_turu_id"));
            // Any status code not listed is shown as its raw stored text.
            string durum = k.Metin("kalem_durum") switch
            {
                "eksik" => "**EKSİK**",
                "alindi" => "Alındı" + (k.Bos("alinma_tarihi") ? string.Empty : " (" + Tr.TarihBicim(k["alinma_tarihi"]) + ")"),
                "bu_ay_yok" => "Bu ay yok",
                _ => k.Metin("kalem_durum"),
            };
            // The description goes on a second line only when the document type was found and its
            // description is not empty; the == false test is also false for a null type.
            string ad = "**" + (tur?.Metin("ad") ?? string.Empty) + "**" + (tur?.Bos("aciklama") == false ? "\n" + tur.Metin("aciklama") : string.Empty);
            satirlar.Add(new[] { (++sira).ToString(Inv), ad, k.Bos("zorunlu") ? "İsteğe bağlı" : "Zorunlu", durum });
        }
        // Only the row-number column is right-aligned.
        BS.TabloYaz(b, new[] { "#", "Belge", "Tür", "Durum" }, satirlar, sagHizalaSutunlari: new[] { 0 });
        b.Not("Belgelerin geç teslimi beyanname ve ödeme sürelerinin kaçmasına, gecikme faizi ve usulsüzlük cezasına yol açabilir. Süresinde teslim edilmeyen belgelerden doğan gecikmelerde sorumluluk mükellefe aittir.");
        b.Imzalar(new Imza("Mali Müşavir", app.Ayar("firma_adi", string.Empty)), new Imza("Teslim alan (mükellef)"));
    }

    /// <summary>Ödenmemiş tahakkuk bildirimi.</summary>
    public static void OdemeBildirimi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // Here kayit is the customer record itself: title and tax number are read from it, and its
        // Id is used as mukellef_id in the queries below.
        b.Baslik("Vergi ve SGK Ödeme Bildirimi", kayit.Metin("unvan"), kayit.Metin("kod"), Saat.Bugun);
        b.TanimTablosu(new[]
        {
            ("Sayın", kayit.Bos("yetkili_kisi") ? kayit.Metin("unvan") : kayit.Metin("yetkili_kisi")),
            ("Mükellef", kayit.Metin("unvan") + " · " + kayit.Metin("vkn_tckn")),
            ("Vergi dairesi", kayit.Metin("vergi_dairesi")),
            ("Bildirim tarihi", Tr.TarihBicim(Tr.Bugun())),
        });

        var bugun = Tr.Bugun();
        // Outstanding means a return was filed or the assessment sent, with a positive amount;
        // rows are ordered by due date, then by id for equal dates.
        var odenmemis = app.Listele("donem_is", new Kosul { ["mukellef_id"] = kayit.Id, ["durum"] = new[] { "beyan_verildi", "tahakkuk_gonderildi" }, ["tahakkuk_tutari >"] = 0 }, "odeme_vadesi ASC, id ASC");
        string kutuAd = "Ödenmemiş tahakkuklar";
        // When nothing is outstanding, the latest period with a positive assessment is listed
        // instead. That fallback can include rows already paid, which is why the loop checks for
        // "odendi".
        if (odenmemis.Count == 0)
        {
            // Bekleyen yoksa "temiz" görünmesin — son dönemin kapanışını göster.
            string son = app.Db.DegerMetin("SELECT MAX(`donem`) FROM `donem_is` WHERE `mukellef_id` = ? AND `tahakkuk_tutari` > 0", kayit.Id);
            odenmemis = string.IsNullOrEmpty(son) ? [] : app.Listele("donem_is", new Kosul { ["mukellef_id"] = kayit.Id, ["donem"] = son, ["tahakkuk_tutari >"] = 0 }, "odeme_vadesi ASC");
            kutuAd = string.IsNullOrEmpty(son) ? "Tahakkuk yok" : Mm.DonemEtiket(son!) + " dönemi tahakkukları";
        }
        decimal toplam = 0;
        var satirlar = new List<IReadOnlyList<string>>();
        foreach (var t in odenmemis)
        {
            // The total counts the listed rows that are not paid yet, and the amount-in-words note
            // below uses that same sum.
            if (t.Metin("durum") != "odendi") toplam += t.Ondalik("tahakkuk_tutari");
            // When payment due date is empty, the effective deadline is used instead.
            string vade = t.Bos("odeme_vadesi") ? t.Metin("gecerli_son_tarih") : t.Metin("odeme_vadesi");
            // The status is checked in order: paid, then overdue if the due date is before today,
            // otherwise still to be paid.
            satirlar.Add([app.GorunumAdi("beyan_turu", t.Tam("beyan_turu_id")), Mm.DonemEtiket(t.Metin("donem")), t.Metin("tahakkuk_no"), Tr.TarihBicim(vade),
                t.Metin("durum") == "odendi" ? "Ödendi" : Mm.Once(vade, bugun) ? "**Vadesi geçti**" : "Ödenecek", Tr.ParaBicim(t["tahakkuk_tutari"], "₺")]);
        }
        b.Kutu(kutuAd, k =>
        {
            // An empty list is replaced by a sentence, but the total line is still written and
            // shows zero.
            if (satirlar.Count == 0) k.Paragraf("Ödenecek tahakkuk bulunmuyor.");
            else BS.TabloYaz(k, new[] { "Beyan", "Dönem", "Tahakkuk fiş no", "Son ödeme", "Durum", "Tutar" }, satirlar, sagHizalaSutunlari: new[] { 5 });
            k.Toplamlar(("Toplam", Tr.ParaBicim(toplam, "₺")));
        });
        // The amount in words uses the same unpaid total, so it reads zero when every listed row
        // is paid.
        b.Not("Yalnız " + Tr.Yaziyla(toplam) + ". Ödemeleri GİB İnternet Vergi Dairesi, anlaşmalı bankalar ya da e-Devlet üzerinden son ödeme gününe kadar yapabilirsiniz. Ödeme sonrası dekontu büromuza iletmenizi rica ederiz; süresinde ödenmeyen vergi ve primlere gecikme zammı uygulanır.");
    }
}
