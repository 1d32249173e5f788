/*
 * Tests the data-layer rules that the business code relies on: condition operators, parameter
 * binding, nested transactions, save defaults and lines, validation and notification, delete
 * hooks, one-time seeding and file storage. Each test gets a new empty temporary application, and
 * Dispose removes it.
 */
using CY.Arayuz;
using CY.Veri;
using MusavirMasa;
using Xunit;

namespace MusavirMasa.Tests;

/// <summary>İşlerin dayandığı veri katmanı kuralları: koşullar, işlemler, kaydetme, SQL bağlama, silme.</summary>
public class VeriKurallariTestleri : IDisposable
{
    private readonly GeciciUygulama _g = new();
    private Uygulama App => _g.App;

    public void Dispose() => _g.Dispose();

    /// <summary>
    /// Inserts with raw positional SQL, skipping Kaydet's defaults and validation, so filters see
    /// exactly these values; the new id comes from SQLite's last_insert_rowid.
    /// </summary>
    private long Gorev(string baslik, string? durum, string? sonTarih, decimal ekUcret, long? mukellef = null)
    {
        App.Db.Sorgu("INSERT INTO `gorev` (`baslik`, `durum`, `son_tarih`, `ek_ucret`, `mukellef_id`) VALUES (?, ?, ?, ?, ?)", baslik, durum, sonTarih, ekUcret, mukellef);
        return App.Db.DegerTam("SELECT last_insert_rowid()");
    }

    private List<string> Basliklar(Kosul k) => App.Listele("gorev", k, "id ASC").Select(g => g.Metin("baslik")).ToList();

    [Fact]
    public void Kosul_islecleri_dizi_null_ve_yer_tutucular()
    {
        // Rows: a is open, due yesterday, 100, taxpayer 7; b is completed, due tomorrow, 250.5, no
        // taxpayer; c has no status, is due today, 0.
        Gorev("a", "acik", Tr.TarihEkle(Tr.Bugun(), -1, "day"), 100m, 7);
        Gorev("b", "tamamlandi", Tr.TarihEkle(Tr.Bugun(), 1, "day"), 250.5m);
        Gorev("c", null, Tr.Bugun(), 0m);

        Assert.Equal(new[] { "a" }, Basliklar(new Kosul { ["durum"] = "acik" }));
        // Not-equal also matches the null status, so c is included.
        Assert.Equal(new[] { "b", "c" }, Basliklar(new Kosul { ["durum !="] = "acik" }));
        // The :bugun placeholder becomes today's date: less-than gives only a, and less-or-equal
        // adds c.
        Assert.Equal(new[] { "a" }, Basliklar(new Kosul { ["son_tarih <"] = ":bugun" }));
        Assert.Equal(new[] { "a", "c" }, Basliklar(new Kosul { ["son_tarih <="] = ":bugun" }));
        Assert.Equal(new[] { "b" }, Basliklar(new Kosul { ["ek_ucret >"] = 100 }));
        Assert.Equal(new[] { "a", "b" }, Basliklar(new Kosul { ["ek_ucret >="] = 100m }));
        // An array becomes a membership test. An empty array matches no row, and with != the array
        // excludes the listed values while keeping c, whose status is null.
        Assert.Equal(new[] { "a", "b" }, Basliklar(new Kosul { ["durum"] = new[] { "acik", "tamamlandi" } }));
        Assert.Empty(Basliklar(new Kosul { ["durum"] = Array.Empty<string>() }));
        Assert.Equal(new[] { "b", "c" }, Basliklar(new Kosul { ["durum !="] = new[] { "acik" } }));
        Assert.Equal(new[] { "b", "c" }, Basliklar(new Kosul { ["mukellef_id"] = null }));
        Assert.Equal(new[] { "a" }, Basliklar(new Kosul { ["mukellef_id !="] = null }));
        Assert.Equal(1, App.Say("gorev", new Kosul { ["mukellef_id"] = 7L, ["durum"] = "acik" }));
        // An unknown column in a condition, and an order text carrying extra SQL, both throw Hata.
        Assert.Throws<Hata>(() => App.Listele("gorev", new Kosul { ["yok_boyle"] = 1 }));
        Assert.Throws<Hata>(() => App.Listele("gorev", null, "baslik; DROP TABLE gorev"));
    }

    [Fact]
    public void Soru_isareti_tirnak_icinde_baglanmaz_sirayla_baglanir()
    {
        // A ? inside a quoted literal or a backticked alias is left alone; the other placeholders
        // bind in order, x then y.
        Assert.Equal("?x|y", App.Db.DegerMetin("SELECT '?' || ? || '|' || ?", "x", "y"));
        Assert.Equal(3m, App.Db.DegerOndalik("SELECT ? + ? AS `a?`", 1.25m, 1.75m));
    }

    [Fact]
    public void Kayit_noktasi_yalniz_kendini_geri_alir_islem_hepsini()
    {
        // A failing savepoint undoes only its own insert, and its Hata still reaches the caller. A
        // nested Islem joins the outer transaction, so dis and ic2 remain.
        App.Db.Islem(() =>
        {
            Gorev("dis", "acik", null, 0m);
            Assert.Throws<Hata>(() => App.Db.KayitNoktasi(() =>
            {
                Gorev("ic", "acik", null, 0m);
                throw new Hata("iç hata");
            }));
            App.Db.Islem(() => Gorev("ic2", "acik", null, 0m));
        });
        Assert.Equal(new[] { "dis", "ic2" }, Basliklar(new Kosul()));

        // When the outer transaction throws, the nested Islem's row is undone too, and the
        // original exception arrives unchanged.
        var hata = Assert.Throws<InvalidOperationException>(() => App.Db.Islem(() =>
        {
            Gorev("geri", "acik", null, 0m);
            App.Db.Islem(() => Gorev("geri2", "acik", null, 0m));
            throw new InvalidOperationException("dış hata");
        }));
        Assert.Equal("dış hata", hata.Message);
        Assert.Equal(2, App.Say("gorev"));
    }

    [Fact]
    public void Kaydet_varsayilan_formul_kalem_numara_ve_birlestirme()
    {
        // Unknown fields are dropped, and defaults fill durum, stopaj_uygulanir, the delivery day
        // and an M- prefixed code.
        var mid = App.Kaydet("mukellef", new Kayit { ["unvan"] = "Deneme Ltd.", ["tur"] = "ltd", ["bilinmeyen"] = "x" }, secenek: KaydetSecenek.SessizSecenek);
        var m = App.Bul("mukellef", mid)!;
        Assert.Equal(1, m.Tam("stopaj_uygulanir"));
        Assert.Equal("aktif", m.Metin("durum"));
        Assert.Equal(5, m.Tam("belge_teslim_gunu"));
        Assert.False(m.ContainsKey("bilinmeyen"));
        Assert.StartsWith("M-", m.Metin("kod"), StringComparison.Ordinal);

        var fid = App.Kaydet("buro_fatura", new Kayit { ["mukellef_id"] = mid, ["stopaj_orani"] = 0 },
            satirlar: [new Kayit { ["aciklama"] = "A", ["miktar"] = 2, ["birim_fiyat"] = 150.25m }, new Kayit { ["aciklama"] = "B", ["miktar"] = 1, ["birim_fiyat"] = 99.5m }],
            secenek: KaydetSecenek.SessizSecenek);
        var f = App.Bul("buro_fatura", fid)!;
        Assert.Equal(20m, f.Ondalik("kdv_orani"));
        Assert.Equal(0m, f.Ondalik("stopaj_orani"));
        Assert.Equal(400m, f.Ondalik("brut_toplam"));
        Assert.Equal(80m, f.Ondalik("kdv"));
        Assert.Equal(480m, f.Ondalik("net_tahsil"));
        Assert.Equal(new[] { 300.5m, 99.5m }, App.Kalemler("buro_fatura", fid).Select(k => k.Ondalik("tutar")));
        Assert.Equal("BF-000001", f.Metin("fatura_no"));

        // Saving a partial record without lines keeps the other fields and the existing lines,
        // then recomputes: 400 + 10% = 440.
        App.Kaydet("buro_fatura", new Kayit { ["kdv_orani"] = 10 }, fid, secenek: KaydetSecenek.SessizSecenek);
        f = App.Bul("buro_fatura", fid)!;
        Assert.Equal(2, App.Kalemler("buro_fatura", fid).Count);
        Assert.Equal(440m, f.Ondalik("net_tahsil"));
        Assert.Equal(mid, f.Tam("mukellef_id"));

        // Passing lines replaces all existing ones: a single 50 line with the kept 10% KDV nets
        // 55.
        App.Kaydet("buro_fatura", new Kayit(), fid, [new Kayit { ["aciklama"] = "C", ["miktar"] = 1, ["birim_fiyat"] = 50 }], KaydetSecenek.SessizSecenek);
        Assert.Single(App.Kalemler("buro_fatura", fid));
        Assert.Equal(55m, App.Bul("buro_fatura", fid)!.Ondalik("net_tahsil"));
    }

    [Fact]
    public void Zorunlu_alan_dogrulama_hatasi_verir_sessiz_olmayan_kayit_duyurur()
    {
        // A missing unvan fails validation, Hatalar names the field, and nothing is stored.
        var hata = Assert.Throws<DogrulamaHatasi>(() => App.Kaydet("mukellef", new Kayit { ["tur"] = "ltd" }, secenek: KaydetSecenek.SessizSecenek));
        Assert.True(hata.Hatalar.ContainsKey("unvan"));
        Assert.Equal(0, App.Say("mukellef"));

        var duyurular = new List<(string, long)>();
        void Dinle(string v, long id) => duyurular.Add((v, id));
        // Degisti is subscribed through the type, so finally removes the handler to keep it from
        // seeing later tests' saves.
        KayitIslemleri.Degisti += Dinle;
        try
        {
            var sessiz = App.Kaydet("mukellef", new Kayit { ["unvan"] = "Sessiz" }, secenek: KaydetSecenek.SessizSecenek);
            var id = App.Kaydet("mukellef", new Kayit { ["unvan"] = "Duyurulan" });
            // Only the save without the silent option is announced and gets an islem_kaydi entry.
            Assert.Equal(new[] { ("mukellef", id) }, duyurular);
            Assert.Equal(1L, App.Db.DegerTam("SELECT COUNT(*) FROM `islem_kaydi` WHERE `kayit_id` = ? AND `varlik` = 'mukellef'", id));
            Assert.Equal(0L, App.Db.DegerTam("SELECT COUNT(*) FROM `islem_kaydi` WHERE `kayit_id` = ? AND `varlik` = 'mukellef'", sessiz));
        }
        finally
        {
            KayitIslemleri.Degisti -= Dinle;
        }
    }

    [Fact]
    public void Sil_oncesi_engeller_sil_sonrasi_cariyi_yeniden_dagitir()
    {
        var kdv = App.Listele("beyan_turu", new Kosul { ["kod"] = "kdv1" }).Single();
        var mid = App.Kaydet("mukellef", new Kayit { ["unvan"] = "Silme Ltd." }, secenek: KaydetSecenek.SessizSecenek);
        App.Kaydet("donem_is", new Kayit { ["mukellef_id"] = mid, ["beyan_turu_id"] = kdv.Id, ["donem"] = "2026-01" }, secenek: KaydetSecenek.SessizSecenek);
        // A beyan type used by a period job cannot be deleted, and the failed delete leaves the
        // row in place.
        Assert.Throws<Hata>(() => App.Sil("beyan_turu", kdv.Id));
        Assert.NotNull(App.Bul("beyan_turu", kdv.Id));

        var satir = new[] { new Kayit { ["aciklama"] = "Ücret", ["miktar"] = 1, ["birim_fiyat"] = 1000 } };
        var f1 = App.Kaydet("buro_fatura", new Kayit { ["mukellef_id"] = mid, ["duzenleme_tarihi"] = "2026-01-10" }, satirlar: satir, secenek: KaydetSecenek.SessizSecenek);
        var f2 = App.Kaydet("buro_fatura", new Kayit { ["mukellef_id"] = mid, ["duzenleme_tarihi"] = "2026-02-10" }, satirlar: satir, secenek: KaydetSecenek.SessizSecenek);
        App.Kaydet("tahsilat", new Kayit { ["mukellef_id"] = mid, ["tarih"] = "2026-03-01", ["tutar"] = 1000 }, secenek: KaydetSecenek.SessizSecenek);
        Assert.Equal("odendi", App.Bul("buro_fatura", f1)!.Metin("odeme_durumu"));

        // The 1000 payment first settles the earlier invoice. Deleting that invoice removes its
        // lines and redistributes the payment, so the later invoice becomes paid.
        App.Sil("buro_fatura", f1);
        Assert.Null(App.Bul("buro_fatura", f1));
        Assert.Empty(App.Kalemler("buro_fatura", f1));
        Assert.Equal("odendi", App.Bul("buro_fatura", f2)!.Metin("odeme_durumu"));
    }

    [Fact]
    public void Katalog_bir_kez_yuklenir_degistirilen_satir_geri_gelmez()
    {
        var belge = App.Listele("belge_turu", new Kosul { ["ad"] = "Satış faturaları" }).Single();
        App.Kaydet("belge_turu", new Kayit { ["ad"] = "Satış ve iade faturaları" }, belge.Id, KaydetSecenek.SessizSecenek);
        App.Sil("beyan_turu", App.Listele("beyan_turu", new Kosul { ["kod"] = "edefter" }).Single().Id);
        int beyan = App.Say("beyan_turu"), belgeSayisi = App.Say("belge_turu");
        App.Dispose();

        // Seeding fills only empty tables, so after a rename and a delete the reopened folder gets
        // neither the old name nor the deleted row back, and both counts stay the same.
        using var yeniden = new MusavirMasaSektoru().Ac(_g.Klasor);
        Assert.Equal(0, yeniden.Say("belge_turu", new Kosul { ["ad"] = "Satış faturaları" }));
        Assert.Equal(0, yeniden.Say("beyan_turu", new Kosul { ["kod"] = "edefter" }));
        Assert.Equal(beyan, yeniden.Say("beyan_turu"));
        Assert.Equal(belgeSayisi, yeniden.Say("belge_turu"));
    }

    [Fact]
    public void Dosya_medya_klasorune_kopyalanir_eposta_ayarsizken_gonderilmez()
    {
        var kaynak = Path.Combine(_g.Klasor, "1234567890_KDV_202609.pdf");
        File.WriteAllText(kaynak, "pdf");
        // The file is copied into the given subfolder under its own name; copying the same file
        // again gives a different relative path, and Goster displays only the file name.
        var ilk = App.DosyaKaydet(kaynak, "tahakkuk", false);
        var ikinci = App.DosyaKaydet(kaynak, "tahakkuk", false);
        Assert.Equal("tahakkuk/1234567890_KDV_202609.pdf", ilk);
        Assert.NotEqual(ilk, ikinci);
        Assert.Equal("pdf", File.ReadAllText(App.DosyaYolu(ikinci)!));
        Assert.Equal("1234567890_KDV_202609.pdf", App.Goster("donem_is", "tahakkuk_pdf", ilk));
        // A path leading out of the folder resolves to null, and a missing source file throws
        // Hata.
        Assert.Null(App.DosyaYolu("../veri.sqlite"));
        Assert.Throws<Hata>(() => App.DosyaKaydet(Path.Combine(_g.Klasor, "yok.pdf"), "tahakkuk", false));

        var mid = App.Kaydet("mukellef", new Kayit { ["unvan"] = "Posta Ltd.", ["eposta"] = "muhasebe@ornek.test" }, secenek: KaydetSecenek.SessizSecenek);
        // Without e-mail settings, sending reports failure through the returned pair instead of
        // throwing.
        var (ok, hata) = Mm.EpostaGonder(App, new Kayit { ["mukellef_id"] = mid, ["konu"] = "Konu", ["icerik"] = "Metin" });
        Assert.False(ok);
        Assert.Contains("E-posta ayarları", hata, StringComparison.Ordinal);
    }
}
