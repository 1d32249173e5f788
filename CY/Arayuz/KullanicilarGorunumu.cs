/*
 * Builds the users screen from two cards. The first is a table of every user, ordered by name and
 * then id. The second is a form that creates a new user through app.KullaniciOlustur. On success
 * it reports through bildir and calls yenile, so the caller can rebuild the screen with fresh
 * rows. Any Hata thrown while creating the user is reported through bildir as an error.
 */
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Kullanıcılar: liste ve yeni kullanıcı formu (rol tanımdaki rollerden ya da yönetici).</summary>
internal static class KullanicilarGorunumu
{
    /// <summary>Rolün görünen adı.</summary>
    internal static string RolEtiketi(Uygulama app, string rol) =>
        rol == "yonetici" ? "Yönetici" : app.Tanim.Roller.TryGetValue(rol, out var r) ? r.Etiket : rol;

    public static Gorunum Olustur(Uygulama app, Action<string, string> bildir, Action yenile)
    {
        var satirlar = app.Db.Satirlar("SELECT `id`, `ad`, `eposta`, `rol`, `aktif` FROM `kullanici` ORDER BY `ad`, `id`")
            .Select(k => new object?[]
            {
                k.Metin("ad"),
                k.Metin("eposta"),
                RolEtiketi(app, k.Metin("rol")),
                Cevir.Bool(k["aktif"]) ? Ui.Rozet("Aktif", "yesil", true) : Ui.Rozet("Pasif", "gri", true),
            });
        var tablo = Ui.Tablo(new TabloSutunu[] { "Ad", "E-posta", "Rol", new("Durum", Boyut: "Auto") }, satirlar, bosMetin: "Kullanıcı yok.");

        var ad = Ui.Metin("Ad soyad");
        var eposta = Ui.Metin("E-posta");
        var sifre = new PasswordBox();
        // "yonetici" is always offered first, ahead of the definition's roles. RolEtiketi checks
        // this same key before the definition, so it always shows as "Yönetici".
        var roller = new List<SecimOgesi> { new("yonetici", "Yönetici") };
        roller.AddRange(app.Tanim.Roller.Values.Select(r => new SecimOgesi(r.Ad, r.Etiket)));
        var rol = Ui.Secim("Rol", roller, null, "— seçin —");
        var olustur = Ui.Buton("Kullanıcı oluştur", "ana", null, () =>
        {
            try
            {
                // An empty role selection throws Hata inside the try. It therefore takes the same
                // error path as any Hata from KullaniciOlustur, and yenile is not called.
                app.KullaniciOlustur(ad.Deger, eposta.Deger, sifre.Password, rol.SeciliDeger ?? throw new Hata("Rol seçin."));
                bildir("basari", ad.Deger.Trim() + " eklendi.");
                yenile();
            }
            catch (Hata h)
            {
                bildir("hata", h.Message);
            }
        });
        olustur.HorizontalAlignment = HorizontalAlignment.Left;
        var form = Ui.Dikey(14,
            Ui.Izgara(new UIElement[] { ad, eposta, GirisPenceresi.SifreAlani("Şifre (en az 6 karakter)", sifre), rol }, 4, 16, 200),
            olustur);
        return new Gorunum("Kullanıcılar", Ui.Dikey(16, Ui.Kart(tablo, "Kullanıcılar"), Ui.Kart(form, "Yeni kullanıcı")));
    }
}
