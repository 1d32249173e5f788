/*
 * Checks the Tr date, number and text helpers against fixed inputs. Then, on an empty temporary
 * application, it checks user creation, login, and the role limits on permissions, money
 * visibility and the taxpayer list.
 */
using CY.Veri;
using MusavirMasa;
using Xunit;

namespace MusavirMasa.Tests;

/// <summary>Tarih aritmetiği, Türkçe biçimler ve rol izinleri.</summary>
public class TarihVeYetkiTestleri
{
    [Fact]
    public void Tarih_ekleme_ay_tasmasi_gun_farki_ve_hafta_gunu()
    {
        // One month after January 31 overflows into March instead of clamping to the end of
        // February; a time part is dropped, and unparsable input gives an empty string.
        Assert.Equal("2026-03-03", Tr.TarihEkle("2026-01-31", 1, "month"));
        Assert.Equal("2025-03-01", Tr.TarihEkle("2024-02-29", 1, "year"));
        Assert.Equal("2026-02-28", Tr.TarihEkle("2026-03-01", -1, "day"));
        Assert.Equal("2027-01-04", Tr.TarihEkle("2026-12-31 23:10:00", 4, "day"));
        Assert.Equal(string.Empty, Tr.TarihEkle("bozuk", 1, "day"));
        Assert.Equal(3, Tr.GunFarki("2026-10-10", "2026-10-13"));
        Assert.Equal(-3, Tr.GunFarki("2026-10-13 18:00:00", "2026-10-10"));
        // ISO weekday numbering: Monday is 1 and Sunday is 7.
        Assert.Equal(1, Tr.IsoGun(new DateTime(2026, 6, 1)));
        Assert.Equal(7, Tr.IsoGun(new DateTime(2026, 5, 31)));
    }

    [Fact]
    public void Para_yazi_ve_telefon_bicimleri()
    {
        Assert.Equal("12.500,40 ₺", Tr.ParaBicim(12500.4m, "₺"));
        // A numeric string is also accepted, and the midpoint rounds away from zero: -1234.565
        // becomes -1.234,57.
        Assert.Equal("-1.234,57", Tr.ParaBicim("-1234.565"));
        Assert.Equal("bin iki yüz Türk lirası elli kuruş", Tr.Yaziyla(1200.50m));
        Assert.Equal("iki milyon yüz bir Türk lirası", Tr.Yaziyla(2_000_101m));
        Assert.Equal("1,5", Tr.SayiKisa(1.50m, 4));
        Assert.Equal("+905321234567", Tr.TelefonUluslararasi("0532 123 45 67"));
        Assert.Equal("+905321234567", Tr.TelefonUluslararasi("5321234567"));
        Assert.Equal("+905321234567", Tr.TelefonUluslararasi("+90 532 123 45 67"));
        Assert.Equal("gecıcı", Tr.TrKucuk("GECICI"));
        Assert.Equal("İSTANBUL", CY.Arayuz.Bicim.Buyuk("istanbul"));
    }

    [Fact]
    public void Roller_izinler_ve_personel_liste_kosulu()
    {
        using var g = new GeciciUygulama();
        var app = g.App;
        var musavir = app.KullaniciOlustur("Musavir", "m@ornek.test", "Gizli123", "mali_musavir");
        var personel = app.KullaniciOlustur("Personel", "p@ornek.test", "Gizli123", "personel");
        // A repeated e-mail and an unknown role are both rejected with Hata.
        Assert.Throws<Hata>(() => app.KullaniciOlustur("Kopya", "p@ornek.test", "Gizli123", "personel"));
        Assert.Throws<Hata>(() => app.KullaniciOlustur("Rolsuz", "r@ornek.test", "Gizli123", "patron"));
        var benim = app.Kaydet("mukellef", new Kayit { ["unvan"] = "Benim", ["sorumlu"] = personel }, secenek: KaydetSecenek.SessizSecenek);
        app.Kaydet("mukellef", new Kayit { ["unvan"] = "Başkası", ["sorumlu"] = musavir }, secenek: KaydetSecenek.SessizSecenek);

        // Before anyone logs in, money is shown.
        Assert.True(Mm.ParaGorur(app));
        Assert.False(app.Kimlik.GirisYap("p@ornek.test", "yanlis"));
        Assert.True(app.Kimlik.GirisYap("p@ornek.test", "Gizli123"));
        Assert.Equal("personel", Mm.Rol(app));
        Assert.False(app.Kimlik.Izin("buro_fatura", "oku"));
        Assert.True(app.Kimlik.Izin("donem_is", "yaz"));
        Assert.False(Mm.ParaGorur(app));
        Assert.False(app.Kimlik.RolIzinli("mali_musavir"));
        // For the personnel role, the list condition leaves only the taxpayers whose sorumlu is
        // that user.
        Assert.Equal(new[] { benim }, app.Listele("mukellef", app.ListeKosulu("mukellef")).Select(m => m.Id));

        Assert.True(app.Kimlik.GirisYap("m@ornek.test", "Gizli123"));
        Assert.True(app.Kimlik.RolIzinli(new[] { "mali_musavir" }));
        Assert.True(Mm.ParaGorur(app));
        // After switching to the adviser account, the same condition returns both taxpayers;
        // RolIzinli also accepts an array of roles.
        Assert.Equal(2, app.Listele("mukellef", app.ListeKosulu("mukellef")).Count);
    }
}
