/*
 * Sets up the WPF application, tr-TR culture and theme, then either captures screen scenarios to a
 * folder or opens the data folder and runs setup, login and the main window. OturumAc builds the
 * main window without showing it and wires its close handler. If the user asked to log out, the
 * handler reopens the login dialog; any other close shuts the application down.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Markup;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Programın girişi: WPF uygulamasını ve temayı kurar, veri klasörünü açar, ilk kurulumu ve oturum açmayı
/// yürütür, ana pencereyi gösterir. "--ekran &lt;klasör&gt;" ile yalnız ekran senaryolarını PNG'ye çeker.
/// </summary>
public static class Baslat
{
    /// <summary>Programı çalıştırır ve çıkış kodunu verir (ana iş parçacığı STA olmalı).</summary>
    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        KulturKur();
        // With explicit shutdown, closing the setup and login dialogs before Run does not end the
        // application; only the Shutdown calls below do.
        var uyg = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        uyg.Resources.MergedDictionaries.Add(Tema.Olustur(sektor.Marka.Renk));
        uyg.DispatcherUnhandledException += (_, e) =>
        {
            // Marking the exception handled keeps the application running; Hata messages go to the
            // shell notification when one is set, anything else to a message box.
            e.Handled = true;
            if (e.Exception is Hata h && Kabuk.Bildir != null)
            {
                Kabuk.Bildir("hata", h.Message);
                return;
            }
            var metin = e.Exception.GetType().Name + ": " + e.Exception.Message + "\n\n" + e.Exception.StackTrace;
            // Long texts are cut, e.g. a 2500-character text shows its first 2000 characters plus
            // an ellipsis.
            MessageBox.Show(metin.Length > 2000 ? metin[..2000] + "…" : metin, sektor.Marka.Ad, MessageBoxButton.OK, MessageBoxImage.Error);
        };

        int ekran = Array.IndexOf(args, "--ekran");
        // Screen capture returns before the data folder is opened; "--ekran" as the last argument
        // gives exit code 2.
        if (ekran >= 0)
        {
            if (ekran + 1 >= args.Length)
            {
                Console.Error.WriteLine("--ekran bir klasör bekler.");
                return 2;
            }
            return EkranCekimi.Calistir(sektor, args[ekran + 1]);
        }

        var klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), sektor.Marka.AsciiAd);
        using var app = sektor.Ac(klasor);
        bool demo = false;
        if (app.Kullanicilar(true).Count == 0)
        {
            var kurulum = new KurulumPenceresi(app, sektor);
            // Cancelling first-time setup exits with code 0.
            if (kurulum.ShowDialog() != true) return 0;
            demo = kurulum.DemoYuklendi;
        }

        var ana = OturumAc(app, sektor, demo);
        if (ana == null) return 0;
        return uyg.Run(ana);
    }

    /// <summary>Giriş penceresini gösterir; oturum açılırsa ana pencereyi kurar (henüz gösterilmemiş), yoksa null.</summary>
    private static AnaPencere? OturumAc(Uygulama app, ArayuzSektoru sektor, bool demo)
    {
        if (new GirisPenceresi(app, sektor, demo).ShowDialog() != true) return null;
        var ana = new AnaPencere(app, sektor, false);
        // Notifications are routed to this window until its close handler clears them.
        app.Bildirici = ana.Bildir;
        Application.Current.MainWindow = ana;
        ana.Closed += (_, _) =>
        {
            app.Bildirici = null;
            if (!ana.CikisIstendi)
            {
                Application.Current.Shutdown(0);
                return;
            }
            app.Kimlik.Cikis();
            // Giriş penceresi, kapanan pencerenin olayı bittikten sonra açılır.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var yeni = OturumAc(app, sektor, false);
                if (yeni == null) Application.Current.Shutdown(0);
                else yeni.Show();
            }));
        };
        return ana;
    }

    /// <summary>tr-TR kültürü (kısa tarih gg.aa.yyyy) iş parçacıklarına ve WPF diline.</summary>
    private static void KulturKur()
    {
        // GetCultureInfo returns a read-only culture, so it is cloned before the date pattern is
        // changed.
        var tr = (CultureInfo)CultureInfo.GetCultureInfo("tr-TR").Clone();
        tr.DateTimeFormat.ShortDatePattern = "dd.MM.yyyy";
        Thread.CurrentThread.CurrentCulture = tr;
        Thread.CurrentThread.CurrentUICulture = tr;
        CultureInfo.DefaultThreadCurrentCulture = tr;
        CultureInfo.DefaultThreadCurrentUICulture = tr;
        // WPF elements take their formatting language from this default rather than from the
        // thread culture.
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(tr.IetfLanguageTag)));
    }
}
