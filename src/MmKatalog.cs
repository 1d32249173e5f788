using System;
using System.Collections.Generic;
using CY.Veri;

namespace MusavirMasa;

/// <summary>
/// Başlangıç kataloğu: beyan türleri (kod ve ad Mm.BeyanKodlari'ndan, süre kuralları VUK ve ilgili
/// kanunlara göre) ve aylık belge paketinin belge türleri. Her açılışta ve her davranış testinin
/// başında çalışır; ama bir tabloya yalnız o tablo boşken ekler, yani her veri klasörüne bir kez. Büronun
/// değiştirdiği, yeniden adlandırdığı ya da sildiği satırlar sonraki açılışta geri gelmez.
/// </summary>
public static class MmKatalog
{
    /// <summary>Beyan türünün süre kuralı; YillikAy yalnız yıllık, DonemAylari yalnız üç aylık beyanda.</summary>
    private sealed record BeyanKurali(
        string Periyot, int AyOfset, int Gun, int? YillikAy, string? DonemAylari, bool OdemeVar, bool BelgeGerekli, int Sira);

    /// <summary>
    /// Beyan kodu → süre kuralı. Aylık beyanda son gün = dönemi izleyen (AyOfset) ayın Gun'ü; gün 0 ay
    /// sonudur. Yıllık beyanda son gün ertesi yılın YillikAy'ının Gun'üdür. Hepsi VUK md.18'e göre iş
    /// gününe kaydırılır (Mm.SonTarih).
    /// </summary>
    private static readonly IReadOnlyDictionary<string, BeyanKurali> BeyanKurallari = new Dictionary<string, BeyanKurali>(StringComparer.Ordinal)
    {
        ["kdv1"] = new("aylik", 1, 28, null, null, true, true, 10),
        ["kdv2"] = new("aylik", 1, 28, null, null, true, true, 20),
        ["muhsgk"] = new("aylik", 1, 26, null, null, true, true, 30),
        ["damga"] = new("aylik", 1, 26, null, null, true, true, 40),
        // Geçici vergi çeyreği izleyen ikinci ayın 17'sinde verilir; çeyrek sonu aylarında açılır.
        ["gecici"] = new("uc_aylik", 2, 17, null, "3,6,9,12", true, true, 50),
        // Yıllık gelir vergisi mart sonu, kurumlar vergisi nisan sonu; bir önceki ayda açılır.
        ["yillik_gv"] = new("yillik", 0, 0, 3, null, true, true, 60),
        ["kurumlar"] = new("yillik", 0, 0, 4, null, true, true, 70),
        // e-Defter beratı dönemi izleyen üçüncü ayın sonuna kadar yüklenir; ödemesi yoktur.
        ["edefter"] = new("aylik", 3, 0, null, null, false, false, 80),
    };

    /// <summary>Belge paketinin belge türü; UygulananTurler null ise tüm mükellef türlerine uygulanır.</summary>
    private sealed record BelgeTuru(int Sira, string Ad, string? UygulananTurler, bool SadeceCalisanVarsa, bool VarsayilanZorunlu, string? Aciklama);

    private static readonly BelgeTuru[] BelgeTurleri =
    {
        new(10, "Satış faturaları", null, false, true, "Kâğıt/e-Arşiv satış ve iade faturaları"),
        new(20, "Alış faturaları", null, false, true, "Alış ve gider faturaları"),
        new(30, "Banka hesap ekstreleri", "ltd,as,kooperatif,dernek_vakif,sahis_isletme,serbest_meslek", false, true, "Tüm hesapların aylık dökümü"),
        new(40, "Personel puantajı ve ücret bilgileri", null, true, true, "Çalışılan gün, mesai, izin, avans"),
        new(50, "ÖKC Z raporları", "sahis_isletme,basit_usul", false, true, "Günlük Z raporları ve ay sonu raporu"),
        new(60, "Serbest meslek makbuzları", "serbest_meslek", false, true, "Düzenlenen e-SMM listesi"),
        new(70, "Kredi kartı / POS ekstreleri", null, false, false, null),
        new(80, "Kasa fişleri ve gider pusulaları", null, false, false, null),
    };

    /// <summary>Boş katalog tablolarını sessiz kayıtla doldurur; iki kez çalıştırmak bir şey eklemez.</summary>
    public static void Yukle(Uygulama app)
    {
        var sessiz = KaydetSecenek.SessizSecenek;
        app.Db.Islem(() =>
        {
            // Mm.BeyanKodlari is the list of codes and labels; a code without a rule here is left out
            // rather than seeded with a guessed deadline.
            if (app.Say("beyan_turu") == 0)
            {
                foreach (var (kod, ad) in Mm.BeyanKodlari)
                {
                    if (!BeyanKurallari.TryGetValue(kod, out var k)) continue;
                    app.Kaydet("beyan_turu", new Kayit
                    {
                        ["kod"] = kod,
                        ["ad"] = ad,
                        ["periyot"] = k.Periyot,
                        ["ay_ofset"] = k.AyOfset,
                        ["gun"] = k.Gun,
                        ["yillik_ay"] = k.YillikAy,
                        ["donem_aylari"] = k.DonemAylari,
                        ["odeme_var"] = k.OdemeVar ? 1 : 0,
                        ["belge_gerekli"] = k.BelgeGerekli ? 1 : 0,
                        ["sira"] = k.Sira,
                        ["aktif"] = 1,
                        ["varsayilan_atama"] = "mukellef_sorumlusu",
                        ["sabit_kullanici"] = null,
                    }, secenek: sessiz);
                }
            }

            if (app.Say("belge_turu") == 0)
            {
                foreach (var b in BelgeTurleri)
                {
                    app.Kaydet("belge_turu", new Kayit
                    {
                        ["ad"] = b.Ad,
                        ["aciklama"] = b.Aciklama,
                        ["uygulanan_turler"] = b.UygulananTurler,
                        ["sadece_calisan_varsa"] = b.SadeceCalisanVarsa ? 1 : 0,
                        ["varsayilan_zorunlu"] = b.VarsayilanZorunlu ? 1 : 0,
                        ["sira"] = b.Sira,
                        ["aktif"] = 1,
                    }, secenek: sessiz);
                }
            }
        });
    }
}
