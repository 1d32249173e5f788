/*
 * Builds the main window: a 240-wide left column with the brand and a permission-filtered menu, a
 * top bar with back button, title, tools and session, a scrolling content area, and a notification
 * stack laid over the right column. Screens are opened through Git, which can push the current
 * screen onto a history stack and then calls Ciz. Ciz runs the screen's draw function, copies its
 * title, subtitle, tools and body into the shell, and highlights the menu button whose key
 * matches. The constructor wires the static Kabuk hooks, the record-change event and a one-minute
 * timer only outside screen mode; OnClosed undoes that wiring.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Kabukta gösterilen bir ekran: başlık, gövde, başlığın altındaki açıklama ve sağındaki araçlar.</summary>
internal sealed record Gorunum(string Baslik, UIElement Govde, string? AltBaslik = null, UIElement? Araclar = null);

/// <summary>
/// Ana pencere: solda gezinme, üstte başlık ve oturum, ortada kaydırılan içerik, sağ altta kısa bildirimler.
/// Kabuk eylemlerini (Gezgin, Ileti) ve kayıt değişikliği yayınını bağlar; günlük işleri çalıştırır.
/// Ekran kipinde (--ekran) pencere gösterilmez; <see cref="Kok"/> tek başına çizilir.
/// </summary>
internal sealed class AnaPencere : Window
{
    /// <summary>
    /// Anahtar identifies the screen for refresh decisions, Menu is the menu key to highlight, and
    /// Ciz rebuilds the Gorunum on every draw, so Yenile and Geri show current data rather than a
    /// cached view.
    /// </summary>
    private sealed record Ekran(string Anahtar, string Menu, Func<Gorunum> Ciz);

    private readonly Uygulama _app;
    private readonly ArayuzSektoru _sektor;
    private readonly TextBlock _baslik = Ui.Yazi(string.Empty, boyut: 20, kalin: true, sar: false);
    private readonly TextBlock _altBaslik = Ui.Yazi(string.Empty, soluk: true, boyut: 12.5);
    private readonly Border _araclar = new() { Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly Border _icerik = new() { Padding = new Thickness(24) };
    private readonly ScrollViewer _kaydirici;
    private readonly StackPanel _bildirimler = new()
    {
        VerticalAlignment = VerticalAlignment.Bottom,
        HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new Thickness(24),
        MaxWidth = 440,
    };
    private readonly StackPanel _menuPaneli = new() { Margin = new Thickness(10, 0, 10, 16) };
    private readonly Dictionary<string, Button> _menu = new(StringComparer.Ordinal);
    /// <summary>
    /// Screens to return to; Geri pops from it, and every menu click clears it, which also hides
    /// the back button.
    /// </summary>
    private readonly Stack<Ekran> _gecmis = new();
    private readonly Button _geri;
    /// <summary>
    /// Stays null in screen mode because the constructor returns before creating it, hence the
    /// null-conditional Stop in OnClosed.
    /// </summary>
    private readonly DispatcherTimer? _zamanlayici;
    /// <summary>
    /// Currently open screen; null only until the constructor's PanoAc call.
    /// </summary>
    private Ekran? _acik;
    /// <summary>
    /// Day the daily jobs last ran for; the timer compares it with DateTime.Today.
    /// </summary>
    private DateTime _gun = DateTime.Today;

    public AnaPencere(Uygulama app, ArayuzSektoru sektor, bool ekranKipi)
    {
        _app = app;
        _sektor = sektor;
        var firma = app.Ayar("firma_adi", string.Empty) ?? string.Empty;
        Title = sektor.Marka.Ad + (firma.Length > 0 ? " · " + firma : string.Empty);
        var alan = SystemParameters.WorkArea;
        // Size is clamped to the work area and the minimums never exceed it: on a 1280×720 area
        // this gives Width 1280, Height 720, MinWidth 1000, MinHeight 620; on a 900-wide area
        // MinWidth becomes 900.
        Width = Math.Min(1360, alan.Width);
        Height = Math.Min(860, alan.Height);
        MinWidth = Math.Min(1000, Width);
        MinHeight = Math.Min(620, Height);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");

        // Sol: marka ve gezinme
        var marka = Ui.Dikey(2, Ui.Yazi(sektor.Marka.Ad, boyut: 17, kalin: true), firma.Length > 0 ? Ui.Yazi(firma, soluk: true, boyut: 12) : null);
        marka.Margin = new Thickness(20, 18, 20, 8);
        // Must run before any Ciz, since Ciz styles the buttons collected in _menu; the filled
        // panel is placed in the left scroll viewer below.
        MenuKur();
        var sol = new DockPanel();
        DockPanel.SetDock(marka, Dock.Top);
        sol.Children.Add(marka);
        sol.Children.Add(new ScrollViewer { Content = _menuPaneli, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var solKutu = new Border { Child = sol, BorderThickness = new Thickness(0, 0, 1, 0) };
        solKutu.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        solKutu.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

        // Üst: geri, başlık, araçlar, oturum
        _geri = Ui.Buton("Geri", "hayalet", onTik: Geri);
        _geri.Margin = new Thickness(0, 0, 12, 0);
        _geri.VerticalAlignment = VerticalAlignment.Center;
        var basliklar = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { _baslik, _altBaslik } };
        var ust = new Grid();
        foreach (var w in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
            ust.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
        Yerlestir(ust, _geri, 0);
        Yerlestir(ust, basliklar, 1);
        Yerlestir(ust, _araclar, 2);
        // The session block with the sign-out button appears only when a user is signed in;
        // otherwise the Auto-width column 3 stays empty.
        if (app.Kimlik.Kullanici is { } kullanici)
        {
            var oturum = Ui.Yatay(12,
                Ui.Dikey(0, Ui.Yazi(kullanici.Metin("ad"), kalin: true, sar: false),
                    Ui.Yazi(KullanicilarGorunumu.RolEtiketi(app, kullanici.Metin("rol")), soluk: true, boyut: 11.5, sar: false)),
                Ui.Buton("Çıkış", "ikincil", "kapat", () =>
                {
                    // Set before Close so whoever opened the window can read it once the window
                    // has closed.
                    CikisIstendi = true;
                    Close();
                }));
            oturum.Margin = new Thickness(24, 0, 0, 0);
            oturum.VerticalAlignment = VerticalAlignment.Center;
            Yerlestir(ust, oturum, 3);
        }
        var ustKutu = new Border { Child = ust, Padding = new Thickness(24, 14, 24, 14), BorderThickness = new Thickness(0, 0, 0, 1) };
        ustKutu.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        ustKutu.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

        _kaydirici = new ScrollViewer
        {
            Content = _icerik,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        var sag = new DockPanel();
        DockPanel.SetDock(ustKutu, Dock.Top);
        sag.Children.Add(ustKutu);
        sag.Children.Add(_kaydirici);

        var kok = new Grid();
        kok.SetResourceReference(Panel.BackgroundProperty, "BackgroundBrush");
        kok.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
        kok.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Yerlestir(kok, solKutu, 0);
        Yerlestir(kok, sag, 1);
        // Shares column 1 with the content but is added after it, so notifications sit on top; its
        // bottom-right alignment keeps them in the corner.
        Yerlestir(kok, _bildirimler, 1);
        Kok = kok;

        // The dashboard is drawn even in screen mode so Kok has content; the early return then
        // skips setting Content and all wiring below.
        PanoAc();
        if (ekranKipi) return;
        Content = kok;

        Kabuk.KayitAc = (v, id) => KayitAc(v, id);
        Kabuk.ListeAc = (v, filtre) => ListeAc(v, filtre);
        // Callers of this hook give only a code, so RaporMu decides whether it opens as a page or
        // a report.
        Kabuk.SayfaAc = (kod, p) => SayfaAc(kod, p, RaporMu(kod));
        Kabuk.Yazdir = Yazdir;
        Kabuk.Bildir = Bildir;
        // Removed again in OnClosed.
        KayitIslemleri.Degisti += KayitDegisti;
        // Daily jobs first run once the window has loaded; later runs come from the timer.
        Loaded += (_, _) => Gunluk();
        _zamanlayici = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _zamanlayici.Tick += (_, _) =>
        {
            // Checked once a minute, so a date change is noticed within about a minute.
            if (DateTime.Today != _gun) Gunluk();
        };
        _zamanlayici.Start();
    }

    /// <summary>Pencerenin tüm içeriği (ekran kipinde çizilen öğe).</summary>
    internal FrameworkElement Kok { get; }

    /// <summary>Kullanıcı "Çıkış"a bastıysa true: pencere kapanınca giriş ekranı yeniden açılır.</summary>
    public bool CikisIstendi { get; private set; }

    /// <summary>Son çizimde yakalanan hata iletisi; yoksa null.</summary>
    internal string? SonHata { get; private set; }

    // ---------------- gezinme ----------------

    public void PanoAc() => Git("pano", "pano", PanoGorunumu, false);

    /// <summary>Varlık listesini (alan = değer süzgeciyle) açar.</summary>
    public void ListeAc(string varlik, IReadOnlyDictionary<string, object?>? filtre, bool gecmis = true)
    {
        // On denial a warning is shown and nothing changes: no navigation and no history push.
        if (!OkuyabilirMi(varlik)) return;
        Git("liste:" + varlik, "liste:" + varlik, new ListeGorunumu(_app, this, varlik, filtre).Olustur, gecmis);
    }

    /// <summary>Kaydın formunu açar; id 0 yeni kayıttır (on: süzgeçten gelen başlangıç değerleri).</summary>
    public void KayitAc(string varlik, long id, IReadOnlyDictionary<string, object?>? on = null, bool gecmis = true)
    {
        if (!OkuyabilirMi(varlik)) return;
        // The id is part of the key so each record form is a distinct screen (e.g. "kayit:a:42"),
        // while the menu key is the entity's list, so that list's menu item stays highlighted.
        Git("kayit:" + varlik + ":" + id.ToString(CultureInfo.InvariantCulture), "liste:" + varlik,
            new KayitFormu(_app, this, varlik, id, on).Olustur, gecmis);
    }

    /// <summary>Sayfayı ya da raporu parametreleriyle açar; sayfanın Yenile'si onu güncel parametrelerle yeniden çizer.</summary>
    public void SayfaAc(string kod, IDictionary<string, string> parametreler, bool rapor = false, bool gecmis = true)
    {
        var baglam = new SayfaBaglami(parametreler);
        // The closure is kept so the refresh action below can compare it by reference.
        Func<Gorunum> ciz = () => SayfaGorunumu(kod, baglam, rapor);
        baglam.YenilemeEylemi = () =>
        {
            // Refreshes only while this exact opening is still on screen; after navigating away,
            // or reopening the same page (which creates a new closure), an old context's refresh
            // does nothing.
            if (ReferenceEquals(_acik?.Ciz, ciz)) Ciz();
        };
        var anahtar = (rapor ? "rapor:" : "sayfa:") + kod;
        Git(anahtar, anahtar, ciz, gecmis);
    }

    /// <summary>Kod yalnız rapor olarak kayıtlıysa true (aynı kodlu sayfa önce gelir).</summary>
    internal bool RaporMu(string kod) => !_app.Davranis.Sayfalar.ContainsKey(kod) && _app.Davranis.Raporlar.ContainsKey(kod);

    /// <summary>Kaydın belgesini PDF olarak veri klasörüne yazar ve açar.</summary>
    public void Yazdir(string varlik, long id, string kod)
    {
        try
        {
            // The created PDF file is handed to the shell to open; only Hata is turned into an
            // error notification, other exceptions propagate.
            Ileti.KabuklaAc(Belgeler.PdfOlustur(_app, kod, varlik, id));
        }
        catch (Hata h)
        {
            Bildir("hata", h.Message);
        }
    }

    /// <summary>Geçmişteki bir önceki ekrana döner.</summary>
    public void Geri()
    {
        if (_gecmis.Count == 0) return;
        // The current screen is replaced without being pushed, so there is no way forward again;
        // the popped screen is redrawn from its draw function.
        _acik = _gecmis.Pop();
        Ciz();
        _kaydirici.ScrollToHome();
    }

    /// <summary>Geçmiş varsa geri döner, yoksa varlığın listesini açar (ör. kayıt silindikten sonra).</summary>
    public void GeriYaDaListe(string varlik)
    {
        if (_gecmis.Count > 0) Geri();
        else ListeAc(varlik, null, false);
    }

    /// <summary>Açık ekranı yeniden çizer.</summary>
    public void Yenile() => Ciz();

    /// <summary>Kısa bildirim (basari, uyari, hata, bilgi); birkaç saniye sonra solar.</summary>
    public void Bildir(string tur, string mesaj)
    {
        // Can be called from other threads; the call is queued onto the UI thread and this call
        // returns at once.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => Bildir(tur, mesaj)));
            return;
        }
        var kutu = Ui.Uyari(mesaj, tur);
        kutu.Margin = new Thickness(0, 8, 0, 0);
        kutu.BorderThickness = new Thickness(1);
        kutu.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        kutu.Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Opacity = 0.2 };
        // Clicking a notification dismisses it before the fade finishes.
        kutu.MouseLeftButtonUp += (_, _) => _bildirimler.Children.Remove(kutu);
        _bildirimler.Children.Add(kutu);
        // Fade starts after 7 seconds for errors and 4 seconds otherwise, lasts 0.6 seconds, and
        // its Completed handler removes the box.
        var solma = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(600)) { BeginTime = TimeSpan.FromSeconds(tur == "hata" ? 7 : 4) };
        solma.Completed += (_, _) => _bildirimler.Children.Remove(kutu);
        kutu.BeginAnimation(OpacityProperty, solma);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Every hook is reset so none of them still points at this closed window; in screen mode
        // they were never set.
        _zamanlayici?.Stop();
        KayitIslemleri.Degisti -= KayitDegisti;
        Kabuk.KayitAc = null;
        Kabuk.ListeAc = null;
        Kabuk.SayfaAc = null;
        Kabuk.Yazdir = null;
        Kabuk.Bildir = null;
        base.OnClosed(e);
    }

    private bool OkuyabilirMi(string varlik)
    {
        if (_app.Kimlik.Izin(varlik, "oku")) return true;
        Bildir("uyari", "Bu kayıtları görme yetkiniz yok.");
        return false;
    }

    private void Git(string anahtar, string menu, Func<Gorunum> ciz, bool gecmis)
    {
        // Only pushed when history is requested; menu items, the dashboard and GeriYaDaListe's
        // fallback pass false.
        if (gecmis && _acik != null) _gecmis.Push(_acik);
        _acik = new Ekran(anahtar, menu, ciz);
        Ciz();
        _kaydirici.ScrollToHome();
    }

    private void Ciz()
    {
        if (_acik == null) return;
        Gorunum g;
        // Reset on every draw, so it reflects only the latest attempt.
        SonHata = null;
        try
        {
            // Only Hata is caught: the shell then shows an "Açılamadı" screen with the message and
            // records it in SonHata; other exceptions propagate.
            g = _acik.Ciz();
        }
        catch (Hata h)
        {
            SonHata = h.Message;
            g = new Gorunum("Açılamadı", Ui.Uyari(h.Message, "hata"));
        }
        _baslik.Text = g.Baslik;
        _altBaslik.Text = g.AltBaslik ?? string.Empty;
        _altBaslik.Visibility = string.IsNullOrEmpty(g.AltBaslik) ? Visibility.Collapsed : Visibility.Visible;
        _araclar.Child = g.Araclar;
        _icerik.Child = g.Govde;
        // Shown only when there is a screen to return to.
        _geri.Visibility = _gecmis.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var (anahtar, dugme) in _menu)
        {
            // A screen highlights the button whose key equals its Menu, e.g. a record form lights
            // its entity's list item; unmatched keys leave every button unhighlighted.
            bool secili = anahtar == _acik.Menu;
            if (secili) dugme.SetResourceReference(BackgroundProperty, "AccentLightBrush");
            else dugme.ClearValue(BackgroundProperty);
            dugme.SetResourceReference(ForegroundProperty, secili ? "AccentBrush" : "TextBrush");
            dugme.FontWeight = secili ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    /// <summary>Kayıt değişince o varlığın açık listesi ve pano yenilenir (başka iş parçacığından gelen yayın yok sayılır).</summary>
    private void KayitDegisti(string varlik, long id)
    {
        // Off-thread events are ignored, as are events before any screen is open.
        if (!Dispatcher.CheckAccess() || _acik == null) return;
        // Only the dashboard or the changed entity's list is redrawn; an open record form is left
        // as it is.
        if (_acik.Anahtar == "pano" || _acik.Anahtar == "liste:" + varlik) Ciz();
    }

    /// <summary>Günlük işler (günde bir kez); gün dönünce zamanlayıcı yeniden çağırır.</summary>
    private void Gunluk()
    {
        // Recorded before running, so a failing run is not retried every minute on the same day.
        _gun = DateTime.Today;
        try
        {
            // When GunlukIsleriCalistir returns true and the dashboard or any list is open, that
            // screen is redrawn.
            if (_app.GunlukIsleriCalistir() && _acik != null && (_acik.Anahtar == "pano" || _acik.Anahtar.StartsWith("liste:", StringComparison.Ordinal)))
                Ciz();
        }
        catch (Exception ex)
        {
            // Unlike Ciz, every exception is caught here and shown as an error notification.
            Bildir("hata", "Günlük işler çalıştırılamadı: " + ex.Message);
        }
    }

    // ---------------- menü ----------------

    private void MenuKur()
    {
        var k = _app.Kimlik;
        MenuOgesi("pano", "Pano", "izgara", PanoAc);
        MenuBolumu("Kayıtlar");
        // Entities appear only if the user may read them; their items open the list without
        // history.
        foreach (var (ad, t) in _app.Tanim.Varliklar)
            if (k.Izin(ad, "oku")) MenuOgesi("liste:" + ad, t.Cogul, t.Simge ?? "liste", () => ListeAc(ad, null, false));
        if (_app.Davranis.Sayfalar.Count > 0) MenuBolumu("Sayfalar");
        foreach (var kod in _app.Davranis.Sayfalar.Keys)
            MenuOgesi("sayfa:" + kod, Baslik(_app.Tanim.Sayfalar, kod), "belge", () => SayfaAc(kod, new Dictionary<string, string>(), false, false));
        if (_app.Davranis.Raporlar.Count > 0) MenuBolumu("Raporlar");
        foreach (var kod in _app.Davranis.Raporlar.Keys)
            MenuOgesi("rapor:" + kod, Baslik(_app.Tanim.Raporlar, kod), "fis", () => SayfaAc(kod, new Dictionary<string, string>(), true, false));
        MenuBolumu("Yönetim");
        // Settings and users are offered only to users in a role marked as management; the
        // "Yönetim" header and the tests item are added regardless.
        if (k.RolIzinli(_app.Tanim.Roller.Values.Where(r => r.Yonetim).Select(r => r.Ad).ToArray()))
        {
            MenuOgesi("ayarlar", "Ayarlar", "bilgi", () => Git("ayarlar", "ayarlar", () => AyarlarGorunumu.Olustur(_app, _sektor, Bildir), false));
            MenuOgesi("kullanicilar", "Kullanıcılar", "kilit", () => Git("kullanicilar", "kullanicilar", () => KullanicilarGorunumu.Olustur(_app, Bildir, Yenile), false));
        }
        MenuOgesi("testler", "Davranış testleri", "onay", () => Git("testler", "testler", () => TestlerGorunumu.Olustur(_app, _sektor), false));
    }

    private void MenuBolumu(string baslik)
    {
        var y = Ui.Yazi(Bicim.Buyuk(baslik), soluk: true, boyut: 11, kalin: true, sar: false);
        y.Margin = new Thickness(10, 16, 10, 4);
        _menuPaneli.Children.Add(y);
    }

    private void MenuOgesi(string anahtar, string etiket, string ikon, Action ac)
    {
        var d = Ui.Buton(etiket, "hayalet", ikon, () =>
        {
            // Each menu click starts a fresh trail, so the back button disappears after menu
            // navigation.
            _gecmis.Clear();
            ac();
        });
        d.HorizontalContentAlignment = HorizontalAlignment.Left;
        d.Padding = new Thickness(10, 7, 10, 7);
        d.Margin = new Thickness(0, 1, 0, 1);
        d.SetResourceReference(ForegroundProperty, "TextBrush");
        // Stored under the same key Ciz compares with Ekran.Menu.
        _menu[anahtar] = d;
        _menuPaneli.Children.Add(d);
    }

    // ---------------- ekranlar ----------------

    private Gorunum PanoGorunumu()
    {
        var kartlar = new List<UIElement>();
        // Each dashboard section is called in turn; a Hata becomes a warning card, and results
        // that are not UI elements add no card.
        foreach (var (sira, bolum) in _app.Davranis.Panolar)
        {
            object? sonuc;
            try
            {
                sonuc = bolum(_app);
            }
            catch (Hata h)
            {
                sonuc = Ui.Uyari(h.Message, "hata");
            }
            if (sonuc is UIElement oge)
                kartlar.Add(Ui.Kart(oge, _app.Tanim.Panolar.TryGetValue(sira.ToString(CultureInfo.InvariantCulture), out var b) ? b : null));
        }
        var govde = kartlar.Count == 0 ? Ui.Bos("Panoda gösterilecek bölüm yok.", "izgara") : Ui.Izgara(kartlar, 2, 16, 460);
        // Subtitle is the firm name plus " · " when set, followed by today's date in long Turkish
        // form.
        var alt = (_app.Ayar("firma_adi", string.Empty) is { Length: > 0 } f ? f + " · " : string.Empty)
            + DateTime.Today.ToString("d MMMM yyyy, dddd", Tema.Turkce);
        return new Gorunum("Pano", govde, alt);
    }

    private Gorunum SayfaGorunumu(string kod, SayfaBaglami baglam, bool rapor)
    {
        var kayitlar = rapor ? _app.Davranis.Raporlar : _app.Davranis.Sayfalar;
        // The thrown Hata is caught by Ciz and shown as the error screen.
        if (!kayitlar.TryGetValue(kod, out var ciz)) throw new Hata("Tanımsız " + (rapor ? "rapor: " : "sayfa: ") + kod);
        var baslik = Baslik(rapor ? _app.Tanim.Raporlar : _app.Tanim.Sayfalar, kod);
        // SayfaIcerigi carries its own subtitle and tools, a plain element becomes the body, and
        // anything else, null included, gives an empty placeholder.
        return ciz(_app, baglam) switch
        {
            SayfaIcerigi s => new Gorunum(baslik, s.Icerik, s.AltBaslik, s.Araclar),
            UIElement oge => new Gorunum(baslik, oge),
            _ => new Gorunum(baslik, Ui.Bos("Gösterilecek içerik yok.")),
        };
    }

    private static string Baslik(IReadOnlyDictionary<string, string> basliklar, string kod) =>
        basliklar.TryGetValue(kod, out var b) && b.Length > 0 ? b : kod;

    private static void Yerlestir(Grid izgara, UIElement oge, int sutun)
    {
        Grid.SetColumn(oge, sutun);
        izgara.Children.Add(oge);
    }
}
