/*
 * Checks what loading the demo data produces, and the three PDFs written from demo records,
 * reading each PDF's text back with PdfPig. All tests share one demo application through the class
 * fixture. Every text comparison removes whitespace on both sides.
 */
using System.Text.RegularExpressions;
using CY.Belge;
using CY.Veri;
using UglyToad.PdfPig;
using Xunit;

namespace MusavirMasa.Tests;

/// <summary>Demo yüklemesinin ürettikleri ve demo kayıtlarından yazılan üç belge.</summary>
public class DemoVeBelgeTestleri : IClassFixture<DemoVerisi>
{
    private readonly Uygulama _app;

    public DemoVeBelgeTestleri(DemoVerisi demo) => _app = demo.Gecici.App;

    [Fact]
    public void Demo_mukellefleri_isleri_paketleri_faturalari_tahsilatlari_ve_mesajlari_olusturur()
    {
        // The counts are exact, so changing the demo set or the beyan rules seeded by MmKatalog
        // means updating them.
        Assert.Equal(14, _app.Say("mukellef"));
        Assert.Equal(1, _app.Say("mukellef", new Kosul { ["durum"] = "ayrildi" }));
        Assert.Equal(4, _app.Kullanicilar().Count);
        Assert.Equal(8, _app.Say("beyan_turu"));

        var isler = _app.Listele("donem_is");
        Assert.NotEmpty(isler);
        Assert.All(isler, i => Assert.False(i.Bos("son_tarih") || i.Bos("gecerli_son_tarih") || i.Bos("donem")));

        var paketler = _app.Listele("belge_paketi");
        Assert.NotEmpty(paketler);
        Assert.All(paketler, p => Assert.NotEmpty(_app.Kalemler("belge_paketi", p.Id)));

        var faturalar = _app.Listele("buro_fatura");
        Assert.NotEmpty(faturalar);
        foreach (var f in faturalar)
        {
            // The gross total must equal the sum of the line amounts, and the net must equal gross
            // plus KDV minus withholding: for example, 400 gross with 80 KDV and no withholding
            // nets 480.
            var brut = _app.Kalemler("buro_fatura", f.Id).Sum(k => k.Ondalik("tutar"));
            Assert.True(brut > 0 && f.Ondalik("brut_toplam") == brut, "brüt toplam kalemlerin toplamı olmalı: " + f.Id);
            Assert.Equal(f.Ondalik("brut_toplam") + f.Ondalik("kdv") - f.Ondalik("stopaj"), f.Ondalik("net_tahsil"));
            Assert.StartsWith("BF-", f.Metin("fatura_no"), StringComparison.Ordinal);
        }
        Assert.True(_app.Say("tahsilat") > 0);
        Assert.True(_app.Say("buro_fatura", new Kosul { ["odeme_durumu"] = "odendi" }) > 0);
        Assert.True(_app.Say("iletisim_kaydi", new Kosul { ["durum"] = "kuyrukta" }) > 0);
    }

    [Fact]
    public void Smm_onizleme_fatura_tutarlarini_ve_mukellefi_yazar()
    {
        // Takes the lowest-id invoice whose e-SMM is issued; Single fails if the demo has none.
        var f = _app.Listele("buro_fatura", new Kosul { ["esmm_durum"] = "kesildi" }, "id ASC", 1).Single();
        var m = _app.Bul("mukellef", f.Tam("mukellef_id"))!;
        var metin = PdfMetni(Belgeler.PdfOlustur(_app, "smm-onizleme", "buro_fatura", f.Id));
        Assert.Contains(Sikistir("Serbest Meslek Makbuzu"), metin);
        Assert.Contains(Sikistir(f.Metin("fatura_no")), metin);
        Assert.Contains(Sikistir(m.Metin("unvan")), metin);
        // The amount is formatted the same way the document formats it, so this check follows
        // Tr.ParaBicim's output.
        Assert.Contains(Sikistir(Tr.ParaBicim(f["net_tahsil"], "₺")), metin);
        Assert.Contains(Sikistir("Kaya & Demir Mali Müşavirlik Bürosu"), metin);
    }

    [Fact]
    public void Eksik_belge_yazisi_eksik_kalemleri_yazar_tamam_pakette_uretilmez()
    {
        // Uses the first package that is not yet complete; for a complete package, building the
        // letter is expected to throw Hata.
        var p = _app.Listele("belge_paketi", new Kosul { ["durum !="] = "tamam" }, "id ASC", 1).Single();
        var metin = PdfMetni(Belgeler.PdfOlustur(_app, "eksik-belge-yazisi", "belge_paketi", p.Id));
        Assert.Contains(Sikistir("Eksik Belge Talep Yazısı"), metin);
        Assert.Contains(Sikistir(p.Metin("paket_no")), metin);
        Assert.Contains("EKSİK", metin);
        // The letter text must not contain a literal double asterisk.
        Assert.DoesNotContain("**", metin);

        var tamam = _app.Listele("belge_paketi", new Kosul { ["durum"] = "tamam" }, "id ASC", 1).Single();
        Assert.Throws<Hata>(() => Belgeler.PdfOlustur(_app, "eksik-belge-yazisi", "belge_paketi", tamam.Id));
    }

    [Fact]
    public void Odeme_bildirimi_odenmemis_tahakkuklari_ve_toplami_yazar()
    {
        var i = _app.Listele("donem_is", new Kosul { ["durum"] = new[] { "beyan_verildi", "tahakkuk_gonderildi" }, ["tahakkuk_tutari >"] = 0 }, "id ASC", 1).Single();
        var m = _app.Bul("mukellef", i.Tam("mukellef_id"))!;
        // The expected total sums every row of that taxpayer with an accrual in the two unpaid
        // states, not only the row picked.
        var toplam = _app.Listele("donem_is", new Kosul { ["mukellef_id"] = m.Id, ["durum"] = new[] { "beyan_verildi", "tahakkuk_gonderildi" }, ["tahakkuk_tutari >"] = 0 })
            .Sum(x => x.Ondalik("tahakkuk_tutari"));
        var metin = PdfMetni(Belgeler.PdfOlustur(_app, "odeme-bildirimi", "mukellef", m.Id));
        Assert.Contains(Sikistir("Vergi ve SGK Ödeme Bildirimi"), metin);
        Assert.Contains(Sikistir(m.Metin("kod")), metin);
        Assert.Contains(Sikistir(Tr.ParaBicim(toplam, "₺")), metin);

        // With everything paid the latest period is listed, but nothing is asked for again.
        _app.Db.Sorgu("UPDATE `donem_is` SET `durum` = 'odendi' WHERE `mukellef_id` = ?", new object[] { m.Id });
        // The direct update before this call changes the shared fixture data for any test of the
        // class that runs afterwards.
        metin = PdfMetni(Belgeler.PdfOlustur(_app, "odeme-bildirimi", "mukellef", m.Id));
        Assert.Contains("Ödendi", metin);
        Assert.Contains(Sikistir("Yalnız sıfır Türk lirası."), metin);
    }

    private static string PdfMetni(string yol)
    {
        // The using disposes the document once the pages' text is read. The pages are joined
        // without separators, which is another reason comparisons strip whitespace.
        using var pdf = PdfDocument.Open(yol);
        return Sikistir(string.Concat(pdf.GetPages().Select(s => s.Text)));
    }

    /// <summary>PDF metninde kelime araları kaybolabildiği için boşluklar atılarak karşılaştırılır.</summary>
    private static string Sikistir(string metin) => Regex.Replace(metin, @"\s+", string.Empty);
}
