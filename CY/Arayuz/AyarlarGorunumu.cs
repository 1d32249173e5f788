/*
 * Builds the settings screen from up to three cards: the definition's program settings (only when
 * it has any), office details used for the PDF letterhead, and the SMTP e-mail account. Each
 * card's Kaydet button runs its work through Dene, which turns a Hata into an error notification
 * and drops the rest of that save. Validation happens before writing in every card, so a rejected
 * entry leaves that card's stored settings unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Ayarlar: tanımdaki program ayarları, büro bilgileri (PDF anteti) ve e-posta (SMTP) hesabı. Her bölüm kendi
/// düğmesiyle app.AyarYaz'a değişmez kültürde metin olarak yazılır.
/// </summary>
internal static class AyarlarGorunumu
{
    public static Gorunum Olustur(Uygulama app, ArayuzSektoru sektor, Action<string, string> bildir)
    {
        var govde = Ui.Dikey(16);
        if (app.Tanim.Ayarlar.Count > 0) govde.Children.Add(ProgramAyarlari(app, bildir));

        // Büro
        var firma = Ui.Metin(sektor.FirmaEtiketi + " adı", app.Ayar("firma_adi"), sektor.FirmaOrnegi);
        var telefon = Ui.Metin("Telefon", app.Ayar("firma_telefon"));
        var eposta = Ui.Metin("E-posta", app.Ayar("firma_eposta"));
        var adres = Ui.UzunMetin("Adres", app.Ayar("firma_adres"));
        var buroKaydet = Ui.Buton("Kaydet", "ana", "kaydet", () => Dene(bildir, () =>
        {
            // Checked before any write, so a blank name saves none of the office fields.
            if (firma.Deger.Trim().Length == 0) throw new Hata(sektor.FirmaEtiketi + " adı boş bırakılamaz.");
            app.AyarYaz("firma_adi", AlanEditoru.BosIseNull(firma.Deger));
            app.AyarYaz("firma_telefon", AlanEditoru.BosIseNull(telefon.Deger));
            app.AyarYaz("firma_eposta", AlanEditoru.BosIseNull(eposta.Deger));
            app.AyarYaz("firma_adres", AlanEditoru.BosIseNull(adres.Deger));
            bildir("basari", sektor.FirmaEtiketi + " bilgileri kaydedildi.");
        }));
        govde.Children.Add(Ui.Kart(Ui.Dikey(16, Ui.Izgara(new UIElement[] { firma, telefon, eposta }, 3, 20, 260), adres),
            sektor.FirmaEtiketi, buroKaydet, "Bu bilgiler PDF belgelerinin antetinde yer alır."));

        // E-posta (CY.Veri.Posta bu anahtarları okur)
        var sunucu = Ui.Metin("SMTP sunucusu", app.Ayar("eposta_sunucu"), "ör. smtp.ornek.com");
        var port = Ui.Metin("Port", app.Ayar("eposta_port", "587"));
        var ssl = Ui.OnayKutusu("SSL/TLS kullan", Cevir.Bool(app.Ayar("eposta_ssl", "1")));
        ssl.Margin = new Thickness(0, 20, 0, 0);
        var kullanici = Ui.Metin("Kullanıcı adı", app.Ayar("eposta_kullanici"));
        var sifre = new PasswordBox();
        // The password box always starts empty, so the stored password is never shown.
        var sifreAlani = Ui.Dikey(4, GirisPenceresi.SifreAlani("Şifre", sifre), Ui.Ipucu("Boş bırakılırsa kayıtlı şifre korunur."));
        var gonderen = Ui.Metin("Gönderen adresi", app.Ayar("eposta_gonderen"), "ör. buro@ornek.com");
        var epostaKaydet = Ui.Buton("Kaydet", "ana", "kaydet", () => Dene(bildir, () =>
        {
            var p = port.Deger.Trim();
            // A blank port is allowed and saved as 587; otherwise it must be numeric and within
            // 1–65535, so "0" or "70000" stops the save before any write.
            if (p.Length > 0 && (!Cevir.SayisalMi(p) || Cevir.Tam(p) is < 1 or > 65535)) throw new Hata("Port 1–65535 arasında bir sayı olmalı.");
            app.AyarYaz("eposta_sunucu", AlanEditoru.BosIseNull(sunucu.Deger));
            app.AyarYaz("eposta_port", p.Length > 0 ? p : "587");
            app.AyarYaz("eposta_ssl", ssl.Deger ? "1" : "0");
            app.AyarYaz("eposta_kullanici", AlanEditoru.BosIseNull(kullanici.Deger));
            // The password is written only when something was typed; the box is cleared after
            // saving.
            if (sifre.Password.Length > 0) app.AyarYaz("eposta_sifre", sifre.Password);
            app.AyarYaz("eposta_gonderen", AlanEditoru.BosIseNull(gonderen.Deger));
            sifre.Clear();
            bildir("basari", "E-posta ayarları kaydedildi.");
        }));
        govde.Children.Add(Ui.Kart(Ui.Izgara(new UIElement[] { sunucu, port, ssl, kullanici, sifreAlani, gonderen }, 3, 20, 260),
            "E-posta", epostaKaydet, "Mükelleflere giden e-postalar bu SMTP hesabıyla gönderilir."));
        return new Gorunum("Ayarlar", govde);
    }

    /// <summary>Tanımdaki sektör ayarları; yalnız değişenler yazılır (dokunulmayan ayar varsayılanı izlemeyi sürdürür).</summary>
    private static UIElement ProgramAyarlari(Uygulama app, Action<string, string> bildir)
    {
        var editorler = new List<(string Anahtar, string Ilk, AlanEditoru Editor)>();
        foreach (var (anahtar, a) in app.Tanim.Ayarlar)
        {
            var varsayilan = Cevir.Metin(a.Varsayilan);
            // Starts from the stored value, falling back to the definition's default as text.
            var ilk = app.Ayar(anahtar) ?? varsayilan;
            // The hint joins the description with the default value, left out for uzun_metin
            // settings or an empty default.
            var ipucu = string.Join(" ", new[]
            {
                a.Aciklama,
                a.Tur != "uzun_metin" && varsayilan.Length > 0 ? "Varsayılan: " + app.Goster(a, varsayilan) + "." : null,
            }.Where(x => !string.IsNullOrEmpty(x)));
            var e = AlanEditoru.Olustur(app, a, ilk, null, false, bildir, ipucu: ipucu);
            editorler.Add((anahtar, ilk, e));
        }
        var kaydet = Ui.Buton("Kaydet", "ana", "kaydet", () => Dene(bildir, () =>
        {
            var yazilacak = new List<(string, string?)>();
            bool hata = false;
            foreach (var (anahtar, ilk, e) in editorler)
            {
                e.HataGoster(null);
                try
                {
                    // When Oku returns false the setting is skipped and nothing is written for it.
                    if (!e.Oku(out var d)) continue;
                    var yeni = d == null ? null : Cevir.Metin(d);
                    // Only changed values are queued, so untouched settings keep following their
                    // default.
                    if (!Ayni(e.Alan.Tur, ilk, yeni)) yazilacak.Add((anahtar, yeni));
                }
                catch (Hata h)
                {
                    e.HataGoster(h.Message);
                    hata = true;
                }
            }
            // The loop marks every faulty field first; any error then aborts before a single
            // setting is written.
            if (hata) throw new Hata("Bazı ayarlar okunamadı; işaretli alanları düzeltin.");
            foreach (var (anahtar, deger) in yazilacak) app.AyarYaz(anahtar, deger);
            bildir("basari", "Program ayarları kaydedildi.");
        }));
        return Ui.Kart(AlanEditoru.Duzen(editorler.Select(x => x.Editor)), "Program Ayarları", kaydet);
    }

    private static bool Ayni(string tur, string ilk, string? yeni)
    {
        // Numeric types compare their Cevir.Ondalik values rather than text; an empty stored value
        // or null new value falls back to text, with null counting as empty, so clearing an
        // already-empty setting is no change.
        if (tur is "tam" or "ondalik" or "para" && ilk.Length > 0 && yeni != null)
            return Cevir.Ondalik(ilk) == Cevir.Ondalik(yeni);
        return ilk == (yeni ?? string.Empty);
    }

    /// <summary>
    /// Only Hata is caught and reported; other exceptions propagate.
    /// </summary>
    private static void Dene(Action<string, string> bildir, Action islem)
    {
        try
        {
            islem();
        }
        catch (Hata h)
        {
            bildir("hata", h.Message);
        }
    }
}
