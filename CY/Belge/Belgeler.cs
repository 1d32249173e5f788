using System.Globalization;
using System.IO;
using CY.Veri;

namespace CY.Belge;

/// <summary>Davranis.BelgeYaz ile kaydedilmiş belgeleri bir kayıt için PDF'e yazar.</summary>
public static class Belgeler
{
    /// <summary>Belge koşulu (Davranis.BelgeKosulu) yoksa ya da kayıt için doğruysa true.</summary>
    public static bool Uygun(Uygulama app, string kod, Kayit kayit) =>
        !app.Davranis.BelgeKosullari.TryGetValue(kod, out var kosul) || kosul(kayit, app);

    /// <summary>
    /// Kaydın belgesini büro antetiyle veri klasöründeki belgeler klasörüne PDF olarak yazar ve
    /// dosyanın yolunu verir. Belge tanımsızsa, kayıt yoksa ya da belge koşulu izin vermiyorsa Hata.
    /// </summary>
    public static string PdfOlustur(Uygulama app, string kod, string varlik, long id)
    {
        var baslik = app.Tanim.Belgeler.TryGetValue(kod, out var tanim) ? tanim.Baslik : kod;
        if (!app.Davranis.BelgeYazicilari.TryGetValue(kod, out var yaz)) throw new Hata("Tanımsız belge: " + kod);
        var kayit = app.Bul(varlik, id) ?? throw new Hata(baslik + ": kayıt bulunamadı.");
        if (!Uygun(app, kod, kayit)) throw new Hata(baslik + " bu kayıt için üretilemez.");
        var firma = app.Ayar("firma_adi", string.Empty) ?? string.Empty;
        var iletisim = string.Join(" · ", new[] { "firma_telefon", "firma_eposta", "firma_adres" }
            .Select(a => app.Ayar(a, string.Empty) ?? string.Empty).Where(x => x.Length > 0));
        var belge = new BelgeYazici(firma.Length > 0 ? firma : null, iletisim.Length > 0 ? iletisim : null);
        yaz(belge, kayit, app);
        var yol = Path.Combine(app.Yollar.BelgeKlasoru,
            kod + "-" + id.ToString(CultureInfo.InvariantCulture) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".pdf");
        belge.PdfKaydet(yol);
        return yol;
    }
}
