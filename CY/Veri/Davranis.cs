using System.IO;
using CY.Belge;

namespace CY.Veri;

/// <summary>
/// Sektörün davranış kayıtları: varsayılanlar, sanal alanlar, kaydetme ve silme kancaları, liste
/// koşulları, ekran bölümleri, satır renkleri, pano, rapor, belge ve sayfa üreticileri, başlangıç,
/// demo, günlük iş ve davranış testleri.
/// </summary>
public sealed class Davranis
{
    internal Dictionary<(string Varlik, string Alan), Func<Uygulama, object?>> Varsayilanlar { get; } = new();
    internal Dictionary<string, OrderedDictionary<string, Func<Kayit, Uygulama, object?>>> Sanallar { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, List<Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit>>> Oncesi { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, List<Action<Kayit, Kayit?, Uygulama, List<Kayit>?>>> Sonrasi { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, Func<Uygulama, Kosul?>> ListeKosullari { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, List<Func<Kayit, Uygulama, object?>>> DetayEkleri { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, Func<Kayit, Uygulama, string?>> SatirRenkleri { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, List<Action<Kayit, Uygulama>>> SilmeOncesi { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, List<Action<Kayit, Uygulama>>> SilmeSonrasi { get; } = new(StringComparer.Ordinal);
    internal SortedDictionary<int, Func<Uygulama, object?>> Panolar { get; } = new();
    internal OrderedDictionary<string, Func<Uygulama, SayfaBaglami, object?>> Raporlar { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari { get; } = new(StringComparer.Ordinal);
    internal OrderedDictionary<string, Action<BelgeYazici, Kayit, Uygulama>> BelgeYazicilari { get; } = new(StringComparer.Ordinal);
    internal OrderedDictionary<string, Func<Uygulama, SayfaBaglami, object?>> Sayfalar { get; } = new(StringComparer.Ordinal);
    internal List<Action<Uygulama>> Baslangiclar { get; } = new();
    internal List<Action<Uygulama>> Demolar { get; } = new();
    internal List<Action<Uygulama>> GunlukIsler { get; } = new();
    internal OrderedDictionary<string, Action<Uygulama>> Testler { get; } = new(StringComparer.Ordinal);

    /// <summary>Yeni kayıtta boş alana verilecek değer.</summary>
    public void Varsayilan(string varlik, string alan, Func<Uygulama, object?> deger) => Varsayilanlar[(varlik, alan)] = deger;

    /// <summary>Saklanmayan, liste ve ayrıntı ekranında hesaplanan alan.</summary>
    public void Sanal(string varlik, string alan, Func<Kayit, Uygulama, object?> hesap) => Liste(Sanallar, varlik, () => new OrderedDictionary<string, Func<Kayit, Uygulama, object?>>(StringComparer.Ordinal))[alan] = hesap;

    /// <summary>Kaydetmeden önce: dönen kayıt yazılır; Hata atılırsa kayıt yapılmaz.</summary>
    public void KaydetOnce(string varlik, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit> kanca) => Liste(Oncesi, varlik).Add(kanca);

    /// <summary>Kaydettikten sonra, aynı işlem içinde.</summary>
    public void KaydetSonra(string varlik, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> kanca) => Liste(Sonrasi, varlik).Add(kanca);

    /// <summary>Liste ekranına eklenen koşul (rol süzgeci); null koşulsuz demektir.</summary>
    public void ListeKosul(string varlik, Func<Uygulama, Kosul?> kosul) => ListeKosullari[varlik] = kosul;

    /// <summary>Ayrıntı ekranına eklenen bölüm; null dönerse bölüm gösterilmez.</summary>
    public void DetayEk(string varlik, Func<Kayit, Uygulama, object?> bolum) => Liste(DetayEkleri, varlik).Add(bolum);

    /// <summary>Liste satırının renk adı (gri, sari, kirmizi, yesil) ya da null.</summary>
    public void SatirRengi(string varlik, Func<Kayit, Uygulama, string?> renk) => SatirRenkleri[varlik] = renk;

    /// <summary>Silmeden önce; Hata atarak silmeyi engeller.</summary>
    public void SilOnce(string varlik, Action<Kayit, Uygulama> kanca) => Liste(SilmeOncesi, varlik).Add(kanca);

    public void SilSonra(string varlik, Action<Kayit, Uygulama> kanca) => Liste(SilmeSonrasi, varlik).Add(kanca);

    /// <summary>Panoda verilen sıradaki özel bölüm.</summary>
    public void PanoOzel(int sira, Func<Uygulama, object?> bolum) => Panolar[sira] = bolum;

    public void Rapor(string kod, Func<Uygulama, SayfaBaglami, object?> ciz) => Raporlar[kod] = ciz;

    /// <summary>Belgenin kayıt için üretilebilir olup olmadığı.</summary>
    public void BelgeKosulu(string kod, Func<Kayit, Uygulama, bool> kosul) => BelgeKosullari[kod] = kosul;

    public void BelgeYaz(string kod, Action<BelgeYazici, Kayit, Uygulama> yaz) => BelgeYazicilari[kod] = yaz;

    public void Sayfa(string kod, Func<Uygulama, SayfaBaglami, object?> ciz) => Sayfalar[kod] = ciz;

    /// <summary>Her açılışta (ve her testin boş veritabanında) çalışır.</summary>
    public void Baslangic(Action<Uygulama> eylem) => Baslangiclar.Add(eylem);

    public void Demo(Action<Uygulama> yukle) => Demolar.Add(yukle);

    /// <summary>Günde bir kez çalışan otomatik iş.</summary>
    public void Gunluk(Action<Uygulama> eylem) => GunlukIsler.Add(eylem);

    public void Test(string ad, Action<Uygulama> test) => Testler[ad] = test;

    public IReadOnlyList<string> TestAdlari => Testler.Keys.ToList();

    /// <summary>
    /// Davranış testini geçici klasördeki boş veritabanında, başlangıç kancaları çalıştırılmış olarak
    /// yürütür; Dogrula hataları ve atılan istisna sonuca yazılır.
    /// </summary>
    public TestSonucu TestCalistir(string ad, string tanimJson)
    {
        var klasor = Path.Combine(Path.GetTempPath(), "cy-test-" + Guid.NewGuid().ToString("N"));
        var hatalar = new List<string>();
        try
        {
            using var app = new Uygulama(klasor, tanimJson, this) { TestKipi = true };
            app.Baslat();
            try
            {
                Testler[ad](app);
            }
            catch (Exception ex)
            {
                hatalar.Add(ex.GetType().Name + ": " + ex.Message);
            }
            hatalar.InsertRange(0, app.DogrulamaHatalari);
        }
        finally
        {
            if (Directory.Exists(klasor)) Directory.Delete(klasor, true);
        }
        return new TestSonucu(ad, hatalar.Count == 0, hatalar);
    }

    private static List<T> Liste<T>(Dictionary<string, List<T>> sozluk, string anahtar) => Liste(sozluk, anahtar, () => new List<T>());

    private static T Liste<T>(Dictionary<string, T> sozluk, string anahtar, Func<T> yeni)
    {
        if (!sozluk.TryGetValue(anahtar, out var deger)) sozluk[anahtar] = deger = yeni();
        return deger;
    }
}

public sealed record TestSonucu(string Ad, bool Basarili, IReadOnlyList<string> Hatalar);
