using System.Text.Json.Nodes;

namespace CY.Veri;

/// <summary>
/// Sektörün tanım JSON'u: varlıklar ve alanları, sektör ayarları, roller ve izinleri, sayfa, rapor,
/// pano ve belge başlıkları. Kök "tanim" anahtarının altında ya da doğrudan tanımın kendisidir.
/// </summary>
public sealed class Tanim
{
    public Tanim(string json)
    {
        var kok = JsonNode.Parse(json) ?? throw new Hata("Tanım JSON'u boş.");
        var tanim = kok["tanim"] ?? kok;
        foreach (var (ad, dugum) in Nesne(tanim["varliklar"]))
            Varliklar[ad] = new VarlikTanim(ad, dugum!, null);
        foreach (var (ad, dugum) in Nesne(tanim["ayarlar"]))
            Ayarlar[ad] = new AlanTanim(ad, dugum!);
        foreach (var (ad, dugum) in Nesne(tanim["roller"]))
            Roller[ad] = new RolTanim(ad, Metin(dugum?["etiket"]) ?? ad,
                Nesne(dugum?["izinler"]).ToDictionary(x => x.Key, x => (IReadOnlyList<string>)(Metin(x.Value) ?? string.Empty)
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), StringComparer.Ordinal),
                Cevir.Bool(Deger(dugum?["yonetim"])));
        Sayfalar = Sozluk(tanim["sayfalar"]);
        Raporlar = Sozluk(tanim["raporlar"]);
        Panolar = Sozluk(tanim["panolar"]);
        foreach (var (kod, dugum) in Nesne(tanim["belgeler"]))
            Belgeler[kod] = new BelgeTanim(kod, Metin(dugum?["baslik"]) ?? kod, Metin(dugum?["varlik"]) ?? string.Empty);
    }

    public OrderedDictionary<string, VarlikTanim> Varliklar { get; } = new(StringComparer.Ordinal);

    /// <summary>Sektör (program) ayarları ve varsayılanları.</summary>
    public OrderedDictionary<string, AlanTanim> Ayarlar { get; } = new(StringComparer.Ordinal);

    public OrderedDictionary<string, RolTanim> Roller { get; } = new(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, string> Sayfalar { get; }

    public IReadOnlyDictionary<string, string> Raporlar { get; }

    public IReadOnlyDictionary<string, string> Panolar { get; }

    public OrderedDictionary<string, BelgeTanim> Belgeler { get; } = new(StringComparer.Ordinal);

    internal static IEnumerable<KeyValuePair<string, JsonNode?>> Nesne(JsonNode? dugum) =>
        dugum as JsonObject ?? Enumerable.Empty<KeyValuePair<string, JsonNode?>>();

    internal static string? Metin(JsonNode? dugum) => dugum is JsonValue v ? Cevir.Metin(Deger(v)) : null;

    internal static object? Deger(JsonNode? dugum) => dugum is JsonValue v
        ? v.TryGetValue<long>(out var l) ? l
        : v.TryGetValue<decimal>(out var m) ? m
        : v.TryGetValue<bool>(out var b) ? b
        : v.TryGetValue<string>(out var s) ? s : v.ToString()
        : null;

    internal static IReadOnlyDictionary<string, string> Sozluk(JsonNode? dugum)
    {
        var sozluk = new OrderedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var (k, v) in Nesne(dugum)) sozluk[k] = Metin(v) ?? string.Empty;
        return sozluk;
    }
}

/// <summary>Rol; Yonetim: büroyu yöneten rol (yönetici gibi Ayarlar ve Kullanıcılar ekranlarını görür).</summary>
public sealed record RolTanim(string Ad, string Etiket, IReadOnlyDictionary<string, IReadOnlyList<string>> Izinler, bool Yonetim);

public sealed record BelgeTanim(string Kod, string Baslik, string Varlik);

/// <summary>Bir varlığın (tablonun) tanımı.</summary>
public sealed class VarlikTanim
{
    internal VarlikTanim(string ad, JsonNode dugum, VarlikTanim? ust)
    {
        Ad = ust == null ? ad : ust.Ad + "_kalem";
        Etiket = Tanim.Metin(dugum["etiket"]) ?? ad;
        Cogul = Tanim.Metin(dugum["cogul"]) ?? Etiket;
        Gorunum = Tanim.Metin(dugum["gorunum"]);
        Simge = Tanim.Metin(dugum["simge"]);
        UstAlan = ust == null ? null : ust.Ad + "_id";
        var alanlar = new OrderedDictionary<string, AlanTanim>(StringComparer.Ordinal);
        foreach (var (alan, tanim) in Tanim.Nesne(dugum["alanlar"]))
            alanlar[alan] = new AlanTanim(alan, tanim!);
        Alanlar = alanlar;
        var sanallar = new OrderedDictionary<string, AlanTanim>(StringComparer.Ordinal);
        foreach (var (alan, tanim) in Tanim.Nesne(dugum["sanal"]))
            sanallar[alan] = new AlanTanim(alan, tanim!);
        Sanallar = sanallar;
        if (ust == null && dugum["kalem"] is JsonObject kalem) Kalem = new VarlikTanim(Ad, kalem, this);
    }

    /// <summary>Tablo adı; kalem tablosu için "&lt;varlık&gt;_kalem".</summary>
    public string Ad { get; }

    public string Etiket { get; }

    public string Cogul { get; }

    /// <summary>Görünen ad şablonu, ör. "{unvan}".</summary>
    public string? Gorunum { get; }

    public string? Simge { get; }

    public IReadOnlyDictionary<string, AlanTanim> Alanlar { get; }

    /// <summary>Davranışın hesapladığı sanal alanların (Davranis.Sanal) etiketi ve türü; tabloda sütunları yoktur.</summary>
    public IReadOnlyDictionary<string, AlanTanim> Sanallar { get; }

    /// <summary>Kalem (satır) tablosu; yoksa null.</summary>
    public VarlikTanim? Kalem { get; }

    /// <summary>Kalem tablosunda üst kayda bağlanan sütun, ör. "buro_fatura_id".</summary>
    public string? UstAlan { get; }

    public AlanTanim? Alan(string alan) => Alanlar.TryGetValue(alan, out var a) ? a : null;

    /// <summary>Tabloda sütunu olan alan mı (id ve üst kayıt sütunu dahil).</summary>
    public bool SutunVar(string alan) => alan == "id" || alan == UstAlan || Alanlar.ContainsKey(alan);
}

/// <summary>Bir alanın tanımı: tür, etiket, seçenekler, renkler, varsayılan, formül.</summary>
public sealed class AlanTanim
{
    internal AlanTanim(string ad, JsonNode dugum)
    {
        Ad = ad;
        Etiket = Tanim.Metin(dugum["etiket"]) ?? ad;
        Tur = Tanim.Metin(dugum["tur"]) ?? "metin";
        Varlik = Tanim.Metin(dugum["varlik"]);
        Varsayilan = Tanim.Deger(dugum["varsayilan"]);
        Zorunlu = Cevir.Bool(Tanim.Deger(dugum["zorunlu"]));
        Liste = Cevir.Bool(Tanim.Deger(dugum["liste"]));
        Gizli = Cevir.Bool(Tanim.Deger(dugum["gizli"]));
        Formul = Tanim.Metin(dugum["formul"]);
        Numara = Tanim.Metin(dugum["numara"]);
        Aciklama = Tanim.Metin(dugum["aciklama"]);
        if (dugum["secenekler"] is JsonObject) Secenekler = Tanim.Sozluk(dugum["secenekler"]);
        if (dugum["renkler"] is JsonObject) Renkler = Tanim.Sozluk(dugum["renkler"]);
    }

    public string Ad { get; }

    public string Etiket { get; }

    /// <summary>metin, uzun_metin, tam, ondalik, para, tarih, tarih_saat, secim, baglanti, kullanici, bayrak, dosya, sifre.</summary>
    public string Tur { get; }

    /// <summary>Bağlantı alanının gösterdiği varlık.</summary>
    public string? Varlik { get; }

    public object? Varsayilan { get; }

    public bool Zorunlu { get; }

    /// <summary>Listede sütun olarak gösterilir.</summary>
    public bool Liste { get; }

    /// <summary>Listede ve formda gösterilmez (ör. şifreli değer).</summary>
    public bool Gizli { get; }

    /// <summary>Kaydederken hesaplanan değer, ör. "miktar * birim_fiyat" ya da "toplam(tutar)".</summary>
    public string? Formul { get; }

    /// <summary>Yeni kayda verilen numaranın öneki.</summary>
    public string? Numara { get; }

    public string? Aciklama { get; }

    public IReadOnlyDictionary<string, string>? Secenekler { get; }

    public IReadOnlyDictionary<string, string>? Renkler { get; }

    /// <summary>Formülle ya da numarayla dolan, elle girilmeyen alan.</summary>
    public bool Hesaplanan => Formul != null || Numara != null;

    internal string SutunTuru => Tur switch
    {
        "tam" or "bayrak" or "baglanti" or "kullanici" => "INTEGER",
        "ondalik" or "para" => "NUMERIC",
        _ => "TEXT",
    };
}
