/*
 * Keeps the signed-in user and checks permissions against the role table from the definition,
 * hashing and verifying passwords with PBKDF2-SHA256. Next to it are helpers fed by the
 * application: Yollar turns one folder into absolute data, media, document and database paths.
 * Posta builds HTML mail and sends it through the SMTP settings read with Ayar. SayfaBaglami
 * carries a page's string parameters and an optional redraw action.
 */
using System.IO;
using System.Globalization;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;

namespace CY.Veri;

/// <summary>Oturum açmış kullanıcı, rolü ve tanımdaki rol izinleri.</summary>
public sealed class Kimlik
{
    /// <summary>
    /// The iteration count is written into each hash string, and SifreDogru reads it back from
    /// there, so changing this only affects newly created hashes.
    /// </summary>
    private const int Tekrar = 100_000;
    private readonly Uygulama _app;

    internal Kimlik(Uygulama app) => _app = app;

    /// <summary>Oturumdaki kullanıcı; null ise sistem (demo, test, otomatik iş) bağlamıdır.</summary>
    public Kayit? Kullanici { get; private set; }

    public string? Rol => Kullanici?.MetinVeyaNull("rol");

    public bool Yonetici => Rol == "yonetici";

    /// <summary>E-posta ve şifre doğruysa kullanıcıyla oturum açar.</summary>
    public bool GirisYap(string eposta, string sifre)
    {
        // Only active users match, and the e-mail is trimmed while the password is not; if several
        // rows match, the first one is used.
        var k = _app.Db.Satirlar("SELECT * FROM `kullanici` WHERE `eposta` = ? AND `aktif` = 1", eposta.Trim()).FirstOrDefault();
        if (k == null || !SifreDogru(sifre, k.Metin("sifre_ozeti"))) return false;
        // The hash is removed before the record becomes the session user, so Kullanici never
        // carries it.
        k.Remove("sifre_ozeti");
        Kullanici = k;
        return true;
    }

    public void Cikis() => Kullanici = null;

    /// <summary>Varlık üzerinde işlem ("oku", "yaz", "sil") izni; yönetici ve sistem bağlamı her şeyi yapar.</summary>
    public bool Izin(string varlik, string islem)
    {
        if (Kullanici == null || Yonetici) return true;
        // A role name that is missing from the definition grants nothing.
        if (Rol == null || !_app.Tanim.Roller.TryGetValue(Rol, out var rol)) return false;
        // An entry for the entity takes precedence over "*". With {"*": "oku", "fatura":
        // "oku,yaz"}, Izin("fatura","yaz") is true and Izin("musteri","yaz") is false.
        return (rol.Izinler.TryGetValue(varlik, out var izin) || rol.Izinler.TryGetValue("*", out izin)) && izin.Contains(islem);
    }

    /// <summary>Kullanıcı yönetici ya da verilen rollerden biriyse true.</summary>
    public bool RolIzinli(params string[] roller) => Kullanici == null || Yonetici || (Rol != null && roller.Contains(Rol));

    internal static string SifreOzeti(string sifre)
    {
        // A fresh 16-byte salt each time means the same password produces a different string on
        // every call.
        var tuz = RandomNumberGenerator.GetBytes(16);
        var ozet = Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, Tekrar, HashAlgorithmName.SHA256, 32);
        // The stored format is "pbkdf2$iterations$salt$hash", with salt and hash in Base64.
        return "pbkdf2$" + Tekrar.ToString(CultureInfo.InvariantCulture) + "$" + Convert.ToBase64String(tuz) + "$" + Convert.ToBase64String(ozet);
    }

    internal static bool SifreDogru(string sifre, string kayitli)
    {
        var parca = kayitli.Split('$');
        // A wrong part count, a wrong prefix or a non-numeric iteration count returns false
        // without deriving anything.
        if (parca.Length != 4 || parca[0] != "pbkdf2" || !int.TryParse(parca[1], CultureInfo.InvariantCulture, out var tekrar)) return false;
        var beklenen = Convert.FromBase64String(parca[3]);
        // The hash is derived again with the stored salt and count, at the length of the stored
        // hash, so both byte arrays can be compared.
        var ozet = Rfc2898DeriveBytes.Pbkdf2(sifre, Convert.FromBase64String(parca[2]), tekrar, HashAlgorithmName.SHA256, beklenen.Length);
        return CryptographicOperations.FixedTimeEquals(ozet, beklenen);
    }
}

/// <summary>Veri klasörü ve altındaki dosya yolları.</summary>
public sealed class Yollar
{
    internal Yollar(string veriKlasoru)
    {
        // A relative folder is resolved against the current directory, so every derived path is
        // absolute.
        VeriKlasoru = Path.GetFullPath(veriKlasoru);
        MedyaKlasoru = Path.Combine(VeriKlasoru, "medya");
        BelgeKlasoru = Path.Combine(VeriKlasoru, "belgeler");
        Veritabani = Path.Combine(VeriKlasoru, "veri.sqlite");
    }

    public string VeriKlasoru { get; }

    /// <summary>Yüklenen dosyalar ve kasa anahtarı.</summary>
    public string MedyaKlasoru { get; }

    /// <summary>Üretilen PDF belgeleri.</summary>
    public string BelgeKlasoru { get; }

    public string Veritabani { get; }
}

public sealed record PostaSonucu(bool Ok, string Hata);

/// <summary>Ayarlar › E-posta bölümündeki SMTP hesabıyla e-posta gönderimi.</summary>
public sealed class Posta
{
    private readonly Uygulama _app;

    internal Posta(Uygulama app) => _app = app;

    /// <summary>Gövdeyi büro adıyla imzalanmış tam HTML e-postaya yerleştirir.</summary>
    public string Sablon(string konu, string htmlGovde) =>
        "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + Tr.H(konu) + "</title></head>"
        + "<body style=\"font-family:Arial,Helvetica,sans-serif;font-size:14px;color:#222\">" + htmlGovde
        + "<hr style=\"border:0;border-top:1px solid #ddd;margin-top:24px\"><p style=\"color:#777;font-size:12px\">"
        + Tr.H(_app.Ayar("firma_adi", string.Empty) ?? string.Empty) + "</p></body></html>";

    /// <summary>
    /// A missing configuration or a listed send error comes back as a failed PostaSonucu rather
    /// than an exception.
    /// </summary>
    public PostaSonucu Gonder(string[] alicilar, string konu, string html, string kategori)
    {
        var sunucu = _app.Ayar("eposta_sunucu", string.Empty) ?? string.Empty;
        var gonderen = _app.Ayar("eposta_gonderen", string.Empty) ?? string.Empty;
        if (sunucu.Length == 0 || gonderen.Length == 0)
            return new PostaSonucu(false, "E-posta ayarları yapılmamış (Ayarlar › E-posta: SMTP sunucusu ve gönderen adresi).");
        try
        {
            using var mesaj = new MailMessage { From = new MailAddress(gonderen, _app.Ayar("firma_adi", string.Empty)), Subject = konu, Body = html, IsBodyHtml = true };
            foreach (var alici in alicilar) mesaj.To.Add(alici);
            mesaj.Headers.Add("X-Kategori", kategori);
            // The port comes from settings and defaults to 587; SSL defaults to on through "1".
            using var smtp = new SmtpClient(sunucu, (int)Cevir.Tam(_app.Ayar("eposta_port", "587")))
            {
                EnableSsl = Cevir.Bool(_app.Ayar("eposta_ssl", "1")),
                DeliveryMethod = SmtpDeliveryMethod.Network,
            };
            var kullanici = _app.Ayar("eposta_kullanici", string.Empty) ?? string.Empty;
            // Credentials are attached only when a user name is set.
            if (kullanici.Length > 0) smtp.Credentials = new NetworkCredential(kullanici, _app.Ayar("eposta_sifre", string.Empty));
            smtp.Send(mesaj);
            return new PostaSonucu(true, string.Empty);
        }
        catch (Exception ex) when (ex is SmtpException or FormatException or InvalidOperationException or IOException)
        {
            // Only SMTP, format, invalid-operation and IO exceptions are turned into a failed
            // result; any other exception reaches the caller.
            return new PostaSonucu(false, ex.Message);
        }
    }
}

/// <summary>Sayfa ve raporun parametreleri; Yenile sayfayı güncel parametrelerle yeniden çizer.</summary>
public sealed class SayfaBaglami
{
    public SayfaBaglami(IDictionary<string, string>? parametreler = null, Action? yenile = null)
    {
        // The parameters are copied into a new ordinal dictionary, so later changes to the
        // caller's dictionary do not affect it; null gives an empty one.
        Parametreler = new Dictionary<string, string>(parametreler ?? new Dictionary<string, string>(), StringComparer.Ordinal);
        YenilemeEylemi = yenile;
    }

    public IDictionary<string, string> Parametreler { get; }

    /// <summary>Kabuğun yeniden çizim eylemi.</summary>
    public Action? YenilemeEylemi { get; set; }

    public string? Al(string anahtar) => Parametreler.TryGetValue(anahtar, out var deger) ? deger : null;

    /// <summary>
    /// Does nothing when no redraw action has been set.
    /// </summary>
    public void Yenile() => YenilemeEylemi?.Invoke();
}
