/*
 * Builds the list screen for one entity. Olustur fetches records newest id first, narrowed by the
 * optional field filter and by ListeKosulu, fills virtual fields and formats each cell through
 * Goster. Each row keeps a lowercase search string, so typing only re-filters these cached rows
 * and swaps the table inside tabloKabi, with no new query. The search text is kept in _ara, so it
 * survives a rebuild of the same instance. Row clicks and the new-record button go to AnaPencere,
 * which also receives the filter so a new record can start from it.
 */
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Bir varlığın liste ekranı: tanımdaki liste sütunları ve ardından sanal alanlar, rol koşullu ve süzgeçli kayıtlar (yeniden eskiye),
/// satır renkleri, metin araması; satıra tıklanınca kayıt açılır.
/// </summary>
internal sealed class ListeGorunumu
{
    /// <summary>Tabloda en çok gösterilen satır; fazlası için arama daraltılır.</summary>
    private const int EnFazla = 500;

    /// <summary>
    /// Arama is all displayed cell texts joined by spaces and lowered with Tr.TrKucuk. Renk is the
    /// optional colour name from the entity's SatirRenkleri callback, passed through as the row
    /// background.
    /// </summary>
    private sealed record Satir(long Id, object?[] Hucreler, string Arama, string? Renk);

    private readonly Uygulama _app;
    private readonly AnaPencere _ana;
    private readonly string _varlik;
    private readonly IReadOnlyDictionary<string, object?>? _filtre;
    private string _ara = string.Empty;

    public ListeGorunumu(Uygulama app, AnaPencere ana, string varlik, IReadOnlyDictionary<string, object?>? filtre)
    {
        _app = app;
        _ana = ana;
        _varlik = varlik;
        // An empty dictionary is stored as null, so later code only tests for null and shows no
        // filter banner for it.
        _filtre = filtre is { Count: > 0 } ? filtre : null;
    }

    /// <summary>Liste sütunları: "liste" işaretli alanlar, yoksa ilk beş alan; gizli alanlar hiç.</summary>
    internal static List<AlanTanim> Sutunlar(VarlikTanim t)
    {
        var gorunur = t.Alanlar.Values.Where(a => !a.Gizli).ToList();
        var liste = gorunur.Where(a => a.Liste).ToList();
        // Example: if none of eight visible fields is marked Liste, the first five visible ones
        // become columns. Hidden fields are excluded in both cases.
        return liste.Count > 0 ? liste : gorunur.Take(5).ToList();
    }

    /// <summary>Kayıtları okur ve ekranı kurar (her yenilemede yeniden okunur, arama metni korunur).</summary>
    public Gorunum Olustur()
    {
        var t = _app.Varlik(_varlik);
        var alanlar = Sutunlar(t).Concat(t.Sanallar.Values).ToList();
        var kosul = new Kosul();
        if (_filtre != null)
            foreach (var (alan, deger) in _filtre) kosul[alan] = deger;
        _app.Davranis.SatirRenkleri.TryGetValue(_varlik, out var renk);
        var satirlar = new List<Satir>();
        foreach (var k in _app.Listele(_varlik, _app.ListeKosulu(_varlik, kosul), "id DESC"))
        {
            _app.SanallariDoldur(_varlik, k);
            var hucreler = alanlar.Select(a => (object?)_app.Goster(_varlik, a.Ad, k[a.Ad])).ToArray();
            satirlar.Add(new Satir(k.Id, hucreler, Tr.TrKucuk(string.Join(" ", hucreler)), renk?.Invoke(k, _app)));
        }

        // Money, integer and decimal fields get right-aligned auto-width columns; every other
        // field shares the remaining width.
        var sutunlar = alanlar.Select(a => a.Tur is "para" or "tam" or "ondalik"
            ? new TabloSutunu(a.Etiket, Hizali: true)
            : new TabloSutunu(a.Etiket, Boyut: "*")).ToList();
        var tabloKabi = new ContentControl { Focusable = false };
        var sayac = Ui.Yazi(string.Empty, soluk: true, sar: false);
        sayac.VerticalAlignment = VerticalAlignment.Center;

        void Doldur()
        {
            var aranan = Tr.TrKucuk(_ara.Trim());
            // Example: typing " Ali " is trimmed and lowered, then matched ordinally inside each
            // row's Arama text. An empty search reuses the full cached list without copying it.
            var bulunan = aranan.Length == 0 ? satirlar : satirlar.Where(s => s.Arama.Contains(aranan, StringComparison.Ordinal)).ToList();
            var gosterilen = bulunan.Take(EnFazla).ToList();
            tabloKabi.Content = Ui.Kart(Ui.Tablo(sutunlar, gosterilen.Select(s => s.Hucreler),
                acKayitId: i => _ana.KayitAc(_varlik, gosterilen[i].Id),
                bosMetin: aranan.Length > 0 ? "Aramaya uyan kayıt yok." : "Henüz " + Tr.TrKucuk(t.Etiket) + " kaydı yok.",
                satirRengi: i => gosterilen[i].Renk));
            // Example: 1200 rows with 700 matches reads "700 / 1200 kayıt · ilk 500 gösteriliyor,
            // aramayı daraltın". With no search the count is just "1200 kayıt" plus the same
            // notice.
            sayac.Text = (bulunan.Count == satirlar.Count ? satirlar.Count + " kayıt" : bulunan.Count + " / " + satirlar.Count + " kayıt")
                + (bulunan.Count > EnFazla ? " · ilk " + EnFazla + " gösteriliyor, aramayı daraltın" : string.Empty);
        }

        var ara = Ui.Metin(null, _ara, "Ara…");
        ara.Width = 300;
        ara.Kutu.TextChanged += (_, _) =>
        {
            _ara = ara.Deger;
            Doldur();
        };
        Doldur();

        UIElement? suzgec = null;
        if (_filtre != null)
        {
            var metin = string.Join(", ", _filtre.Select(f => (t.Alan(f.Key)?.Etiket ?? f.Key) + ": " + _app.Goster(_varlik, f.Key, f.Value)));
            suzgec = Ui.Yatay(12, Ui.Uyari("Süzgeç · " + metin, "bilgi"), Ui.Baglanti("Tümünü göster", () => _ana.ListeAc(_varlik, null, false)));
        }

        var araclar = _app.Kimlik.Izin(_varlik, "yaz")
            ? Ui.Buton("Yeni " + Tr.TrKucuk(t.Etiket), "ana", null, () => _ana.KayitAc(_varlik, 0, _filtre))
            : null;
        return new Gorunum(t.Cogul, Ui.Dikey(14, suzgec, Ui.Yatay(12, ara, sayac), tabloKabi), null, araclar);
    }
}
