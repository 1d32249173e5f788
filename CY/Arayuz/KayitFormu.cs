/*
 * Builds the record detail screen and its field editors. Olustur loads the record, or defaults
 * plus the preset values for a new one. It turns each visible field into an AlanEditoru and adds
 * read-only virtual fields, an optional KalemTablosu for lines, the behaviour's detail sections
 * and document buttons. It returns a Gorunum whose save and delete buttons depend on permissions.
 * On save, each editor's Oku supplies a value and per-field errors are shown under their editors;
 * lines come from KalemTablosu.Topla. AlanEditoru chooses an input by field type and keeps a
 * reader closure in _oku, and an editor without one sends nothing.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Bir kaydın ayrıntı ve düzenleme ekranı: alan düzenleyicileri, salt okunur sanal alanlar, kalem tablosu, kaydet ve sil, altında
/// davranışın ayrıntı bölümleri ve kayda uygun belgeler. Yazma izni yoksa salt okunurdur.
/// </summary>
internal sealed class KayitFormu
{
    private readonly Uygulama _app;
    private readonly AnaPencere _ana;
    private readonly string _varlik;
    private readonly long _id;
    /// <summary>
    /// Preset values for a new record; only keys that exist in the entity's fields are applied.
    /// </summary>
    private readonly IReadOnlyDictionary<string, object?>? _on;

    public KayitFormu(Uygulama app, AnaPencere ana, string varlik, long id, IReadOnlyDictionary<string, object?>? on)
    {
        _app = app;
        _ana = ana;
        _varlik = varlik;
        _id = id;
        _on = on;
    }

    /// <summary>Kaydı okur ve ekranı kurar; id 0 ise varsayılanlarla (ve süzgeç değerleriyle) yeni kayıt.</summary>
    public Gorunum Olustur()
    {
        var t = _app.Varlik(_varlik);
        Kayit kayit;
        if (_id > 0)
        {
            // A missing saved record stops the screen with a Hata naming the label and id, for
            // example "(#42)".
            kayit = _app.Bul(_varlik, _id) ?? throw new Hata(t.Etiket + " kaydı bulunamadı (#" + _id.ToString(CultureInfo.InvariantCulture) + ").");
        }
        else
        {
            kayit = _app.Varsayilanlar(_varlik);
            if (_on != null)
                foreach (var (alan, deger) in _on)
                    if (t.Alanlar.ContainsKey(alan)) kayit[alan] = deger;
        }
        // Write permission is read once and decides editor read-only state, the line table's mode
        // and whether Save exists.
        bool yazabilir = _app.Kimlik.Izin(_varlik, "yaz");

        // Hidden fields get no editor. Computed fields are read-only even when the user may write.
        var editorler = t.Alanlar.Values.Where(a => !a.Gizli)
            .Select(a => AlanEditoru.Olustur(_app, a, kayit[a.Ad], _varlik, !yazabilir || a.Hesaplanan, _ana.Bildir, ipucu: a.Aciklama))
            .ToList();
        // Virtual fields are filled into a Kopya, so the kayit passed later to Sil and GorunumAdi
        // is not the object given to SanallariDoldur. A new record shows no virtual fields.
        var dolu = _id > 0 ? _app.SanallariDoldur(_varlik, kayit.Kopya()) : kayit;
        var sanallar = _id > 0
            ? t.Sanallar.Values.Select(a => AlanEditoru.Olustur(_app, a, dolu[a.Ad], _varlik, true, _ana.Bildir))
            : Enumerable.Empty<AlanEditoru>();
        var govde = Ui.Dikey(16, Ui.Kart(AlanEditoru.Duzen(editorler.Concat(sanallar))));

        KalemTablosu? kalemler = null;
        if (t.Kalem != null)
        {
            // A new record starts with an empty line list.
            kalemler = new KalemTablosu(_app, t.Kalem, _id > 0 ? _app.Kalemler(_varlik, _id) : new List<Kayit>(), !yazabilir, _ana.Bildir);
            govde.Children.Add(Ui.Kart(kalemler.Oge, t.Kalem.Cogul));
        }

        if (_id > 0)
        {
            // Detail sections appear only for saved records and receive dolu, which includes the
            // virtual fields. A Hata becomes an inline warning, and a result that is not a
            // UIElement is dropped.
            if (_app.Davranis.DetayEkleri.TryGetValue(_varlik, out var ekler))
                foreach (var ek in ekler)
                {
                    object? bolum;
                    try
                    {
                        bolum = ek(dolu, _app);
                    }
                    catch (Hata h)
                    {
                        bolum = Ui.Uyari(h.Message, "hata");
                    }
                    if (bolum is UIElement oge) govde.Children.Add(oge);
                }
            // A document button appears only when the document belongs to this entity, has a
            // registered writer, and Belgeler.Uygun accepts dolu.
            var belgeler = _app.Tanim.Belgeler.Values
                .Where(b => b.Varlik == _varlik && _app.Davranis.BelgeYazicilari.ContainsKey(b.Kod) && Belgeler.Uygun(_app, b.Kod, dolu))
                .Select(b => (UIElement?)Ui.Buton(b.Baslik, "ikincil", "yazdir", () => _ana.Yazdir(_varlik, _id, b.Kod), "PDF olarak oluştur ve aç"))
                .ToArray();
            if (belgeler.Length > 0) govde.Children.Add(Ui.Kart(Ui.Yatay(10, belgeler), "Belgeler"));
        }

        // Buttons the user may not use are passed as null. Delete also requires a saved record.
        var araclar = Ui.Yatay(10,
            yazabilir ? Ui.Buton("Kaydet", "ana", "kaydet", () => Kaydet(editorler, kalemler)) : null,
            _id > 0 && _app.Kimlik.Izin(_varlik, "sil") ? Ui.Buton("Sil", "ikincil", "kapat", () => Sil(t, kayit)) : null);
        var baslik = _id > 0 ? _app.GorunumAdi(_varlik, kayit) : "Yeni " + Tr.TrKucuk(t.Etiket);
        // For example, saved and writable gives "Label"; saved and read-only gives "Label · salt
        // okunur"; new and read-only gives "salt okunur"; new and writable gives "".
        var alt = (_id > 0 ? t.Etiket : string.Empty) + (yazabilir ? string.Empty : (_id > 0 ? " · " : string.Empty) + "salt okunur");
        return new Gorunum(baslik, govde, alt, araclar);
    }

    /// <summary>Alanları toplar ve kaydeder (işlem kaydı, bildirim ve yayın Kaydet'ten); sonra kaydı yeniden açar.</summary>
    private void Kaydet(List<AlanEditoru> editorler, KalemTablosu? kalemler)
    {
        // Messages from the previous attempt are cleared first.
        foreach (var e in editorler) e.HataGoster(null);
        try
        {
            var kayit = new Kayit();
            var hatalar = new Dictionary<string, string>(StringComparer.Ordinal);
            // Every editor is read even after one fails, so all bad fields are reported in one
            // pass.
            foreach (var e in editorler)
            {
                try
                {
                    // When Oku returns false the field is left out of kayit, as with an empty
                    // password.
                    if (e.Oku(out var deger)) kayit[e.Alan.Ad] = deger;
                }
                catch (Hata h)
                {
                    hatalar[e.Alan.Ad] = h.Message;
                }
            }
            if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);
            // A new record passes null as id. kalemler?.Topla() runs before Kaydet is called, so a
            // bad line stops the save and reaches the Hata handler.
            var id = _app.Kaydet(_varlik, kayit, _id > 0 ? _id : null, kalemler?.Topla());
            // The record is reopened under the id Kaydet returned, which also moves a new record
            // onto its saved id.
            _ana.KayitAc(_varlik, id, gecmis: false);
        }
        catch (DogrulamaHatasi dh)
        {
            // Each message goes under the editor with the same field name; a name with no editor
            // is skipped by the ?. call.
            foreach (var (alan, mesaj) in dh.Hatalar) editorler.Find(e => e.Alan.Ad == alan)?.HataGoster(mesaj);
            _ana.Bildir("hata", dh.Message);
        }
        catch (Hata h)
        {
            _ana.Bildir("hata", h.Message);
        }
    }

    private void Sil(VarlikTanim t, Kayit kayit)
    {
        var ad = _app.GorunumAdi(_varlik, kayit);
        // No is the default button, and any answer other than Yes cancels.
        if (MessageBox.Show(_ana, ad + " silinsin mi?", t.Etiket + " sil", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        try
        {
            _app.Sil(_varlik, _id);
            _ana.Bildir("basari", t.Etiket + " silindi.");
            _ana.GeriYaDaListe(_varlik);
        }
        catch (Hata h)
        {
            _ana.Bildir("hata", h.Message);
        }
    }
}

/// <summary>Kalem (satır) tablosu: kalem alanlarının düzenleyicileri, satır ekleme ve kaldırma.</summary>
internal sealed class KalemTablosu
{
    /// <summary>
    /// Asil keeps the loaded row, so values of fields without editors (for example hidden ones) are
    /// carried into Topla.
    /// </summary>
    private sealed record Satir(Kayit Asil, List<AlanEditoru> Editorler);

    private readonly Uygulama _app;
    private readonly VarlikTanim _t;
    private readonly bool _saltOkunur;
    private readonly Action<string, string> _bildir;
    private readonly List<AlanTanim> _alanlar;
    private readonly List<Satir> _satirlar = new();
    private readonly Grid _izgara = new();

    public KalemTablosu(Uygulama app, VarlikTanim t, List<Kayit> kalemler, bool saltOkunur, Action<string, string> bildir)
    {
        _app = app;
        _t = t;
        _saltOkunur = saltOkunur;
        _bildir = bildir;
        // Columns follow the same visible-field order as each row's editors, so editor i always
        // sits under header i.
        _alanlar = t.Alanlar.Values.Where(a => !a.Gizli).ToList();
        foreach (var k in kalemler) SatirEkle(k);
        Ciz();
        // In read-only mode there is no add button. New rows start from the line entity's
        // Varsayilanlar.
        Oge = Ui.Dikey(10, _izgara, saltOkunur ? null : Ui.Buton("Satır ekle", "ikincil", null, () =>
        {
            SatirEkle(_app.Varsayilanlar(_t.Ad));
            Ciz();
        }));
    }

    public UIElement Oge { get; }

    /// <summary>Kaydedilecek kalemler (satirlar); okunamayan değerde Hata.</summary>
    public List<Kayit> Topla()
    {
        var sonuc = new List<Kayit>();
        for (int r = 0; r < _satirlar.Count; r++)
        {
            // The row is copied, so Asil is untouched. id and the UstAlan field are dropped from
            // each returned row before the editor values are laid over it.
            var k = _satirlar[r].Asil.Kopya();
            k.Remove("id");
            if (_t.UstAlan != null) k.Remove(_t.UstAlan);
            foreach (var e in _satirlar[r].Editorler)
            {
                e.HataGoster(null);
                try
                {
                    if (e.Oku(out var deger)) k[e.Alan.Ad] = deger;
                }
                catch (Hata h)
                {
                    e.HataGoster(h.Message);
                    // The first bad row stops collection, and its message carries the 1-based row
                    // number; index 1 gives "2. kalem · …". Rows after it are not checked.
                    throw new Hata((r + 1).ToString(CultureInfo.InvariantCulture) + ". kalem · " + h.Message);
                }
            }
            sonuc.Add(k);
        }
        return sonuc;
    }

    /// <summary>
    /// Line editors are unlabelled, so the field hint is not shown in cells.
    /// </summary>
    private void SatirEkle(Kayit k) => _satirlar.Add(new Satir(k,
        _alanlar.Select(a => AlanEditoru.Olustur(_app, a, k[a.Ad], _t.Ad, _saltOkunur || a.Hesaplanan, _bildir, etiketli: false)).ToList()));

    /// <summary>Izgarayı satırlardan yeniden kurar (düzenleyiciler korunur).</summary>
    private void Ciz()
    {
        // The whole grid is rebuilt on every change. The editors are kept in _satirlar, so text
        // the user has typed survives a rebuild.
        _izgara.Children.Clear();
        _izgara.RowDefinitions.Clear();
        _izgara.ColumnDefinitions.Clear();
        foreach (var a in _alanlar)
            _izgara.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = a.Tur == "bayrak" ? GridLength.Auto : new GridLength(a.Tur is "metin" or "baglanti" ? 2 : 1, GridUnitType.Star),
            });
        // The extra auto column holds the remove button.
        _izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Row 0 holds the headers, and data rows start at 1.
        _izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int i = 0; i < _alanlar.Count; i++)
        {
            var y = Ui.Yazi(Bicim.Buyuk(_alanlar[i].Etiket), soluk: true, boyut: 11, kalin: true);
            y.Margin = new Thickness(0, 0, 8, 4);
            Koy(y, 0, i);
        }
        for (int r = 0; r < _satirlar.Count; r++)
        {
            var satir = _satirlar[r];
            _izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < satir.Editorler.Count; i++)
            {
                var oge = satir.Editorler[i].Oge;
                oge.Margin = new Thickness(0, 3, 8, 3);
                Koy(oge, r + 1, i);
            }
            // The remove handler captures the Satir object, not its index, so it still removes the
            // right row after other rows have been removed.
            if (!_saltOkunur)
                Koy(Ui.SimgeButon("kapat", "Satırı kaldır", () =>
                {
                    _satirlar.Remove(satir);
                    Ciz();
                }), r + 1, _alanlar.Count);
        }
        // The empty-state text sits in row 1 and spans every field column plus the button column.
        if (_satirlar.Count == 0)
        {
            _izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var bos = Ui.Yazi("Kalem yok.", soluk: true);
            bos.Margin = new Thickness(0, 6, 0, 6);
            Grid.SetColumnSpan(bos, _alanlar.Count + 1);
            Koy(bos, 1, 0);
        }
    }

    private void Koy(UIElement oge, int satir, int sutun)
    {
        Grid.SetRow(oge, satir);
        Grid.SetColumn(oge, sutun);
        _izgara.Children.Add(oge);
    }
}

/// <summary>
/// Bir alanın düzenleyicisi (AlanTanim.Tur'a göre): etiket, girdi, açıklama ve hata yazısı. Oku, kayda yazılacak
/// değeri verir (false: alan gönderilmez, ör. boş şifre); okunamayan değerde Hata.
/// </summary>
internal sealed class AlanEditoru
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Used when a choice field has no Secenekler, which gives an empty list.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> BosSecenek = new Dictionary<string, string>();
    private readonly TextBlock _hata = Ui.Yazi(string.Empty, boyut: 12);
    /// <summary>
    /// Set by the type-specific builders. It stays null for read-only displays and read-only file
    /// fields, so Oku returns false for them.
    /// </summary>
    private Func<(bool Gonder, object? Deger)>? _oku;

    private AlanEditoru(AlanTanim alan)
    {
        Alan = alan;
        _hata.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        _hata.Visibility = Visibility.Collapsed;
    }

    public AlanTanim Alan { get; }

    /// <summary>Ekrandaki öğe (etiket, girdi, ipucu, hata).</summary>
    public FrameworkElement Oge { get; private set; } = null!;

    /// <summary>
    /// Düzenleyici kurar. varlik: dosya alanının medya alt klasörü (ayarlarda null: "ayar");
    /// etiketli false: tablo hücresi (etiketsiz, ipucusuz).
    /// </summary>
    public static AlanEditoru Olustur(Uygulama app, AlanTanim a, object? deger, string? varlik, bool saltOkunur,
        Action<string, string> bildir, bool etiketli = true, string? ipucu = null)
    {
        var e = new AlanEditoru(a);
        // The "*" marker appears only on labelled, editable, required fields.
        string? etiket = etiketli ? a.Etiket + (a.Zorunlu && !saltOkunur ? " *" : string.Empty) : null;
        var metin = Cevir.Metin(deger);
        // File fields are handled first, even when read-only; other read-only fields show the text
        // from app.Goster.
        FrameworkElement girdi = a.Tur == "dosya" ? e.Dosya(app, etiket, metin, varlik ?? "ayar", saltOkunur, bildir)
            : saltOkunur ? SaltOkunurAlan(etiket, app.Goster(a, deger))
            : e.Girdi(app, etiket, deger, metin);
        e.Oge = Ui.Dikey(4, girdi, etiketli && !string.IsNullOrEmpty(ipucu) ? Ui.Ipucu(ipucu) : null, e._hata);
        e.Oge.VerticalAlignment = VerticalAlignment.Top;
        return e;
    }

    /// <summary>Düzenleyicilerin yerleşimi: kısa alanlar üç sütunlu ızgarada, uzun metinler altında tam genişlikte.</summary>
    public static UIElement Duzen(IEnumerable<AlanEditoru> editorler)
    {
        var kisa = new List<UIElement>();
        var uzun = Ui.Dikey(16);
        foreach (var e in editorler)
        {
            // Only "uzun_metin" fields go below the grid at full width; every other type goes into
            // the short-field grid.
            if (e.Alan.Tur == "uzun_metin") uzun.Children.Add(e.Oge);
            else kisa.Add(e.Oge);
        }
        return Ui.Dikey(16, Ui.Izgara(kisa, 3, 20, 260), uzun.Children.Count > 0 ? uzun : null);
    }

    /// <summary>Kayda yazılacak değer; false ise alan gönderilmez.</summary>
    public bool Oku(out object? deger)
    {
        deger = null;
        if (_oku == null) return false;
        (bool gonder, deger) = _oku();
        return gonder;
    }

    public void HataGoster(string? mesaj)
    {
        _hata.Text = mesaj ?? string.Empty;
        _hata.Visibility = string.IsNullOrEmpty(mesaj) ? Visibility.Collapsed : Visibility.Visible;
    }

    private FrameworkElement Girdi(Uygulama app, string? etiket, object? deger, string metin)
    {
        var a = Alan;
        switch (a.Tur)
        {
            case "uzun_metin":
            {
                var m = Ui.UzunMetin(etiket, metin);
                _oku = () => (true, BosIseNull(m.Deger));
                return m;
            }
            case "tam":
            case "ondalik":
            {
                bool tam = a.Tur == "tam";
                var m = Ui.Metin(etiket, Cevir.NullVeyaBos(deger) ? string.Empty
                    : tam ? Cevir.Tam(deger).ToString(Inv) : Cevir.Ondalik(deger).ToString("0.##########", Tema.Turkce));
                m.Kutu.TextAlignment = TextAlignment.Right;
                _oku = () => (true, SayiOku(m.Deger, tam));
                return m;
            }
            case "para":
            {
                var p = Ui.Para(etiket, Cevir.NullVeyaBos(deger) ? null : Cevir.Ondalik(deger));
                // An invalid amount throws when read, so Kaydet collects it as this field's error.
                _oku = () => p.GecerliMi ? (true, p.Deger) : throw new Hata(a.Etiket + ": tutar okunamadı.");
                return p;
            }
            case "tarih":
            {
                var t = Ui.Tarih(etiket, Cevir.Tarih(deger));
                // Dates are stored as "yyyy-MM-dd" text, or null when empty.
                _oku = () => (true, t.Deger?.ToString("yyyy-MM-dd", Inv));
                return t;
            }
            case "tarih_saat":
            {
                var ilk = Tr.TarihSaatBicim(deger);
                var m = Ui.Metin(etiket, ilk, "gg.aa.yyyy ss:dd");
                // If the text is unchanged, the original value is returned as it came in, not a
                // reparsed one.
                _oku = () => m.Deger == ilk ? (true, deger) : (true, (object?)TarihSaatOku(m.Deger));
                return m;
            }
            case "secim":
                // For choice fields the stored value is the option key as a string.
                return Secim(etiket, (a.Secenekler ?? BosSecenek).Select(kv => new SecimOgesi(kv.Key, kv.Value)), metin, d => d, d => d);
            case "baglanti" when a.Varlik is { } hedef:
                // Link options are sorted by display name, case-insensitively, in Turkish culture.
                // The chosen id is stored as a number, and a missing target is labelled "#id".
                return Secim(etiket,
                    app.Listele(hedef).Select(k => new SecimOgesi(k.Id.ToString(Inv), app.GorunumAdi(hedef, k))).OrderBy(s => s.Etiket, StringComparer.Create(Tema.Turkce, true)),
                    metin, d => Cevir.Tam(d), d => "#" + d);
            case "kullanici":
                // A user id with no known name is labelled "#id".
                return Secim(etiket, app.Kullanicilar().Select(kv => new SecimOgesi(kv.Key.ToString(Inv), kv.Value)), metin,
                    d => Cevir.Tam(d), d => app.KullaniciAdi(Cevir.Tam(d)) is { Length: > 0 } ad ? ad : "#" + d);
            case "bayrak":
            {
                var o = Ui.OnayKutusu(etiket ?? string.Empty, Cevir.Bool(deger));
                if (etiket != null) o.Margin = new Thickness(0, 20, 0, 0);
                // Flags are stored as 1 or 0 (long).
                _oku = () => (true, o.Deger ? 1L : 0L);
                return o;
            }
            case "sifre":
            {
                var k = new PasswordBox();
                // An empty password is not sent, so leaving the box blank leaves the field out of
                // the save.
                _oku = () => k.Password.Length == 0 ? (false, (object?)null) : (true, (object?)k.Password);
                return GirisPenceresi.SifreAlani(etiket, k);
            }
            default:
            {
                var m = Ui.Metin(etiket, metin);
                _oku = () => (true, BosIseNull(m.Deger));
                return m;
            }
        }
    }

    /// <summary>Seçim kutusu; kayıtlı değer seçeneklerde yoksa (ör. eski dönem, pasif kullanıcı) kaybolmasın diye eklenir.</summary>
    private SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> secenekler, string secili, Func<string, object> cevir, Func<string, string> eksikEtiket)
    {
        var liste = secenekler.ToList();
        // A stored value missing from the options is appended with eksikEtiket's label so it can
        // still be shown and kept; for example, link id 7 becomes "#7".
        if (secili.Length > 0 && !liste.Exists(s => s.Deger == secili)) liste.Add(new SecimOgesi(secili, eksikEtiket(secili)));
        var kutu = Ui.Secim(etiket, liste, secili.Length > 0 ? secili : null, "—");
        // No selection reads as null.
        _oku = () => (true, kutu.SeciliDeger is { } d ? cevir(d) : null);
        return kutu;
    }

    /// <summary>Dosya alanı: dosya adı bağlantısı (açar) ve seçme düğmesi (medya klasörüne kopyalar).</summary>
    private FrameworkElement Dosya(Uygulama app, string? etiket, string ilk, string klasor, bool saltOkunur, Action<string, string> bildir)
    {
        // An empty stored value means no file.
        string? yol = ilk.Length > 0 ? ilk : null;
        var ad = new ContentControl { Focusable = false, VerticalAlignment = VerticalAlignment.Center };
        void Guncelle() => ad.Content = yol == null ? Ui.Yazi("Dosya yok", soluk: true) : Ui.Baglanti(Path.GetFileName(yol), () =>
        {
            if (app.DosyaYolu(yol) is { } tam) Ileti.KabuklaAc(tam);
            else bildir("hata", "Dosya bulunamadı: " + yol);
        });
        Guncelle();
        var satir = Ui.Yatay(12, ad);
        if (!saltOkunur)
        {
            satir.Children.Add(Ui.Buton("Dosya seç", "ikincil", "yukle", () =>
            {
                var secilen = Ileti.DosyalarSec("Tüm dosyalar|*.*");
                // Cancelling changes nothing. Only the first of several selected files is used.
                if (secilen.Count == 0) return;
                try
                {
                    // The path returned by DosyaKaydet becomes the field value and the link text.
                    yol = app.DosyaKaydet(secilen[0], klasor, false);
                    Guncelle();
                }
                catch (Hata h)
                {
                    bildir("hata", h.Message);
                }
            }));
            // Only an editable file field is sent.
            _oku = () => (true, yol);
        }
        return AlanKurucu.Kur(new UserControl(), etiket, satir);
    }

    private static FrameworkElement SaltOkunurAlan(string? etiket, string metin)
    {
        var kutu = new Border
        {
            Padding = new Thickness(8, 6, 8, 6),
            MinHeight = 30,
            CornerRadius = new CornerRadius(4),
            Child = Ui.Yazi(metin.Length > 0 ? metin : "—"),
        };
        kutu.SetResourceReference(Border.BackgroundProperty, "HeaderBrush");
        return AlanKurucu.Kur(new UserControl(), etiket, kutu);
    }

    /// <summary>Kırpılmış metin; boşsa null.</summary>
    internal static string? BosIseNull(string metin) => metin.Trim() is { Length: > 0 } m ? m : null;

    /// <summary>Sayı: değişmez yazım ("1234.5") ya da Türkçe virgüllü ("1.234,5"); boş → null.</summary>
    private object? SayiOku(string metin, bool tam)
    {
        var s = metin.Trim().Replace(" ", string.Empty, StringComparison.Ordinal);
        if (s.Length == 0) return null;
        // If a comma is present, dots are treated as thousands separators, so "1.234,5" becomes
        // "1234.5". Text without a comma, such as "1234.5", is parsed as it stands.
        if (s.Contains(',')) s = s.Replace(".", string.Empty, StringComparison.Ordinal).Replace(',', '.');
        if (!decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Inv, out var d))
            throw new Hata(Alan.Etiket + ": sayı okunamadı.");
        if (!tam) return d;
        // For integers a fractional part is rejected: "12,0" gives 12, but "12,5" throws.
        if (d != decimal.Truncate(d)) throw new Hata(Alan.Etiket + ": tam sayı girin.");
        return (long)d;
    }

    private string? TarihSaatOku(string metin)
    {
        if (metin.Trim().Length == 0) return null;
        // Empty text gives null. Otherwise the value is stored as "yyyy-MM-dd HH:mm:ss", and
        // unreadable text throws with the expected format.
        return Cevir.Tarih(metin.Trim())?.ToString("yyyy-MM-dd HH:mm:ss", Inv)
            ?? throw new Hata(Alan.Etiket + ": tarih ve saat okunamadı (gg.aa.yyyy ss:dd).");
    }
}
