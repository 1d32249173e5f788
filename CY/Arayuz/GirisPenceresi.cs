/*
 * Builds the two start-up dialogs: sign-in and first-run setup. Each closes with DialogResult =
 * true only on success, so the caller can tell success apart from a plain close. Errors are shown
 * inline in a ContentControl and the window stays open. Both dialogs share PencereKur for title,
 * size and position, and SifreAlani for the labelled password box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Oturum açma penceresi: solda marka ve giriş maddeleri, sağda e-posta ve şifre.</summary>
internal sealed class GirisPenceresi : Window
{
    public GirisPenceresi(Uygulama app, ArayuzSektoru sektor, bool demo)
    {
        PencereKur(this, sektor.Marka.Ad, 920, 580);
        var marka = sektor.Marka;

        var maddeler = Ui.Dikey(12);
        foreach (var madde in marka.GirisMaddeleri)
        {
            // Each entry has the form "icon|text", split at the first pipe only. An entry with no
            // pipe is shown whole, with no icon.
            var parca = madde.Split('|', 2);
            var yazi = Ui.Yazi(parca.Length > 1 ? parca[1] : parca[0], boyut: 13.5);
            yazi.SetResourceReference(TextBlock.ForegroundProperty, "OnAccentBrush");
            // Olustur's result is null-checked; when it is null the row holds only the text.
            var simge = parca.Length > 1 ? Simgeler.Olustur(parca[0], 18) : null;
            if (simge != null) simge.Margin = new Thickness(0, 0, 10, 0);
            var satir = new DockPanel();
            if (simge != null)
            {
                // The icon is docked left and the text is added last, so the text fills the
                // remaining width.
                DockPanel.SetDock(simge, Dock.Left);
                satir.Children.Add(simge);
            }
            satir.Children.Add(yazi);
            maddeler.Children.Add(satir);
        }
        var ad = Ui.Yazi(marka.Ad, boyut: 28, kalin: true);
        var slogan = Ui.Yazi(marka.Slogan, boyut: 15);
        var baslik = Ui.Yazi(sektor.GirisBasligi, boyut: 13);
        foreach (var y in new[] { ad, slogan, baslik }) y.SetResourceReference(TextBlock.ForegroundProperty, "OnAccentBrush");
        baslik.Opacity = 0.85;
        var sol = new Border { Padding = new Thickness(36), Child = Ui.Dikey(18, ad, slogan, baslik, maddeler) };
        sol.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        sol.SetResourceReference(TextElement.ForegroundProperty, "OnAccentBrush");

        // In demo mode the e-mail address is filled in ahead of time.
        var eposta = Ui.Metin("E-posta", demo ? "musavir@demo.local" : null);
        var sifre = new PasswordBox();
        var hata = new ContentControl();
        // On failure the password is cleared and focus returns to it, but the e-mail address is
        // kept.
        var giris = Ui.Buton("Giriş yap", "ana", onTik: () =>
        {
            if (app.Kimlik.GirisYap(eposta.Deger, sifre.Password))
            {
                // Setting DialogResult closes the window opened with ShowDialog and hands true
                // back to the caller.
                DialogResult = true;
                return;
            }
            hata.Content = Ui.Uyari("E-posta ya da şifre hatalı.", "hata");
            sifre.Clear();
            sifre.Focus();
        });
        // IsDefault lets Enter trigger sign-in from either box.
        giris.IsDefault = true;
        giris.HorizontalAlignment = HorizontalAlignment.Left;
        var sag = Ui.Dikey(14,
            Ui.Yazi("Oturum aç", boyut: 20, kalin: true),
            eposta,
            SifreAlani("Şifre", sifre),
            hata,
            giris,
            demo ? Ui.Ipucu("Demo kullanıcısı: musavir@demo.local · şifre Demo1234") : null);
        sag.VerticalAlignment = VerticalAlignment.Center;
        sag.Margin = new Thickness(40);

        var izgara = new Grid();
        // The 1.1 : 1 star ratio gives the brand panel slightly more than half the width.
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        izgara.Children.Add(sol);
        Grid.SetColumn(sag, 1);
        izgara.Children.Add(sag);
        Content = izgara;
        // With the e-mail filled in (demo), focus goes straight to the password box.
        Loaded += (_, _) => (demo ? (IInputElement)sifre : eposta.Kutu).Focus();
    }

    /// <summary>Etiketli şifre kutusu (alanların ortak görünümüyle).</summary>
    internal static UserControl SifreAlani(string? etiket, PasswordBox kutu)
    {
        kutu.MinHeight = 30;
        kutu.Padding = new Thickness(6, 4, 6, 4);
        kutu.VerticalContentAlignment = VerticalAlignment.Center;
        return AlanKurucu.Kur(new UserControl(), etiket, kutu);
    }

    /// <summary>Giriş ve kurulum pencerelerinin ortak ayarları.</summary>
    internal static void PencereKur(Window w, string baslik, double genislik, double yukseklik)
    {
        w.Title = baslik;
        w.Width = genislik;
        w.Height = yukseklik;
        // CanMinimize allows minimizing but not resizing, so the fixed layout keeps its size.
        w.ResizeMode = ResizeMode.CanMinimize;
        w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        w.SetResourceReference(BackgroundProperty, "CardBrush");
    }
}

/// <summary>İlk çalıştırma: büro adı ve ilk (yönetici) kullanıcı ya da demo verisi.</summary>
internal sealed class KurulumPenceresi : Window
{
    public KurulumPenceresi(Uygulama app, ArayuzSektoru sektor)
    {
        GirisPenceresi.PencereKur(this, sektor.Marka.Ad + " · İlk kurulum", 560, 640);
        var firma = Ui.Metin(sektor.FirmaEtiketi, null, sektor.FirmaOrnegi);
        var ad = Ui.Metin("Adınız soyadınız");
        var eposta = Ui.Metin("E-posta");
        var sifre = new PasswordBox();
        var hata = new ContentControl();

        // Dene wraps both setup actions. It shows a wait cursor, closes the dialog only if the
        // action completes, turns Hata into an inline message, and resets the cursor in finally
        // whatever happens.
        void Dene(Action islem)
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                islem();
                DialogResult = true;
            }
            catch (Hata h)
            {
                hata.Content = Ui.Uyari(h.Message, "hata");
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        var kur = Ui.Buton("Kur ve başla", "ana", "onay", () => Dene(() =>
        {
            // Only the firm name is checked here; the remaining input goes to KullaniciOlustur.
            if (string.IsNullOrWhiteSpace(firma.Deger)) throw new Hata(sektor.FirmaEtiketi + " adı gerekli.");
            // The user is created before the firm name is stored, so if KullaniciOlustur throws,
            // no setting is written.
            app.KullaniciOlustur(ad.Deger, eposta.Deger, sifre.Password, "yonetici");
            app.AyarYaz("firma_adi", firma.Deger.Trim());
        }));
        kur.IsDefault = true;
        var demo = Ui.Buton("Demo verisiyle başla", "ikincil", "izgara", () => Dene(() =>
        {
            app.DemoYukle();
            app.AyarYaz("firma_adi", sektor.DemoFirmaAdi);
            // The flag is set inside the action, before DialogResult closes the window, so it is
            // readable once ShowDialog returns.
            DemoYuklendi = true;
        }));

        var govde = Ui.Dikey(14,
            Ui.Yazi(sektor.Marka.Ad + " kurulumu", boyut: 20, kalin: true),
            Ui.Yazi("Büro bilgisini ve ilk kullanıcıyı (yönetici) girin ya da programı demo verisiyle deneyin.", soluk: true),
            firma, ad, eposta,
            GirisPenceresi.SifreAlani("Şifre (en az 6 karakter)", sifre),
            hata,
            Ui.Yatay(10, kur, demo),
            Ui.Ipucu("Demo kullanıcıları musavir@demo.local ile, şifre Demo1234 ile oturum açar."));
        govde.Margin = new Thickness(32);
        Content = new ScrollViewer { Content = govde, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Loaded += (_, _) => firma.Kutu.Focus();
    }

    /// <summary>Demo verisi yüklendiyse true.</summary>
    public bool DemoYuklendi { get; private set; }
}
