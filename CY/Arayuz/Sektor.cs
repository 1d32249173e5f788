using System.IO;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Bir sektör programının kimliği: giriş metinleri, marka, tanım JSON'u, davranışlar ve ekran
/// senaryoları. Tanım JSON'u sektör derlemesine gömülü "tanim.json" kaynağından okunur.
/// </summary>
public abstract class ArayuzSektoru
{
    public abstract string GirisBasligi { get; }

    /// <summary>İlk kurulumda büro/firma adı alanının etiketi.</summary>
    public abstract string FirmaEtiketi { get; }

    public abstract string FirmaOrnegi { get; }

    public abstract string DemoFirmaAdi { get; }

    public abstract Marka Marka { get; }

    public virtual string TanimJson
    {
        get
        {
            var derleme = GetType().Assembly;
            var ad = derleme.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("tanim.json", StringComparison.Ordinal))
                ?? throw new Hata("Sektör derlemesinde tanim.json kaynağı yok.");
            using var okuyucu = new StreamReader(derleme.GetManifestResourceStream(ad)!);
            return okuyucu.ReadToEnd();
        }
    }

    public abstract void Davranislar(Davranis d);

    /// <summary>Ekran görüntüsü senaryoları (--ekran): "s:sayfa" parametreleriyle ya da "v:varlık" kayıt kimliğiyle.</summary>
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => Enumerable.Empty<EkranSenaryosu>();

    /// <summary>Veri klasörünü açar: davranışlar kaydedilir, veritabanı kurulur, başlangıç kancaları çalışır.</summary>
    public Uygulama Ac(string veriKlasoru)
    {
        var d = new Davranis();
        Davranislar(d);
        var app = new Uygulama(veriKlasoru, TanimJson, d);
        app.Baslat();
        return app;
    }
}

/// <summary>Ürünün adı, rengi, simgesi ve giriş ekranı maddeleri ("simge|metin").</summary>
public sealed class Marka
{
    public string Ad { get; init; } = string.Empty;
    public string AsciiAd { get; init; } = string.Empty;
    public string UrunKodu { get; init; } = string.Empty;
    public string Sektor { get; init; } = string.Empty;
    public string Slogan { get; init; } = string.Empty;
    public string Renk { get; init; } = "#24527a";
    public string Ikon { get; init; } = string.Empty;
    public string Surum { get; init; } = string.Empty;
    public string[] GirisMaddeleri { get; init; } = Array.Empty<string>();
}

/// <summary>Ekran görüntüsü senaryosu: ad, hedef ("s:sayfa" ya da "v:varlık") ve parametre.</summary>
public sealed record EkranSenaryosu(string Ad, string Hedef, object? Parametre);

/// <summary>Kayıt değişikliklerinin yayını: açık görünümler ilgili varlığı yeniler.</summary>
public static class KayitIslemleri
{
    public static event Action<string, long>? Degisti;

    /// <summary>Varlığın kayıtları değişti; id 0 birden çok ya da bilinmeyen kayıt demektir.</summary>
    public static void Duyur(string varlik, long id = 0) => Degisti?.Invoke(varlik, id);
}

/// <summary>Metin biçimleri.</summary>
public static class Bicim
{
    /// <summary>Türkçe büyük harf: i → İ, ı → I.</summary>
    public static string Buyuk(string metin) => metin.Replace('i', 'İ').Replace('ı', 'I').ToUpperInvariant();
}
