/*
 * Renders a sector's screen scenarios to PNG files. Calistir opens the sector's application on a
 * new temporary data folder, loads demo data and builds one main window. For each scenario it
 * opens either a page ("s:" target, with Parametre turned into strings by Gezgin.Parametreler) or
 * a record ("v:" target, with Parametre as the id), then passes the window root to Cek. A scenario
 * that throws Hata or leaves SonHata set is written to standard error and counted, and the loop
 * moves on to the next one.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// "--ekran &lt;klasör&gt;": geçici bir veri klasörüne demo verisini yükler, sektörün ekran senaryolarını
/// ("s:sayfa" parametreleriyle, "v:varlık" kayıt kimliğiyle) ana pencere düzeninde 1440×900 çizer ve
/// "&lt;Ad&gt;.png" olarak kaydeder.
/// </summary>
internal static class EkranCekimi
{
    private const int Genislik = 1440;
    private const int Yukseklik = 900;

    /// <summary>Senaryoları çeker; hepsi çizildiyse 0, çizilemeyen varsa 1.</summary>
    public static int Calistir(ArayuzSektoru sektor, string hedefKlasor)
    {
        Directory.CreateDirectory(hedefKlasor);
        // The Guid in "N" format gives each run its own folder name, so runs do not share data.
        var veri = Path.Combine(Path.GetTempPath(), "cy-ekran-" + Guid.NewGuid().ToString("N"));
        int hatali = 0;
        try
        {
            using var app = sektor.Ac(veri);
            app.DemoYukle();
            var ana = new AnaPencere(app, sektor, true);
            foreach (var s in sektor.EkranSenaryolari(app).ToList())
            {
                try
                {
                    if (s.Hedef.StartsWith("s:", StringComparison.Ordinal))
                    {
                        var kod = s.Hedef[2..];
                        ana.SayfaAc(kod, Gezgin.Parametreler(s.Parametre), ana.RaporMu(kod), false);
                    }
                    else if (s.Hedef.StartsWith("v:", StringComparison.Ordinal))
                    {
                        ana.KayitAc(s.Hedef[2..], Cevir.Tam(s.Parametre), null, false);
                    }
                    else
                    {
                        throw new Hata("Bilinmeyen senaryo hedefi: " + s.Hedef);
                    }
                    // A page that records an error instead of throwing counts as a failure and is
                    // not captured.
                    if (ana.SonHata != null) throw new Hata(ana.SonHata);
                    Cek(ana.Kok, Path.Combine(hedefKlasor, s.Ad + ".png"));
                    Console.WriteLine(s.Ad + ".png");
                }
                catch (Hata h)
                {
                    Console.Error.WriteLine(s.Ad + ": " + h.Message);
                    hatali++;
                }
            }
        }
        finally
        {
            try
            {
                // Recursive delete runs in finally, so it also runs after a failure; only IO and
                // access errors are swallowed.
                Directory.Delete(veri, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Geçici klasör kalırsa zararı yok.
            }
        }
        // The exit code is 1 if even one scenario failed; for example, 5 scenarios with 1 failure
        // returns 1.
        return hatali == 0 ? 0 : 1;
    }

    /// <summary>Öğeyi sabit boyutta yerleştirir, bekleyen işleri bitirir ve 96 dpi PNG olarak yazar.</summary>
    private static void Cek(FrameworkElement oge, string yol)
    {
        var boyut = new Size(Genislik, Yukseklik);
        // The window is never shown, so layout is forced here at the fixed 1440×900 size.
        oge.Measure(boyut);
        oge.Arrange(new Rect(boyut));
        oge.UpdateLayout();
        // An empty Background-priority call returns only after higher-priority queued dispatcher
        // work has run. The second UpdateLayout then picks up whatever that work changed.
        oge.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
        oge.UpdateLayout();
        // At 96 dpi, one device-independent unit equals one pixel, so the PNG is exactly 1440×900
        // pixels.
        var resim = new RenderTargetBitmap(Genislik, Yukseklik, 96, 96, PixelFormats.Pbgra32);
        resim.Render(oge);
        var kodlayici = new PngBitmapEncoder();
        kodlayici.Frames.Add(BitmapFrame.Create(resim));
        using var dosya = File.Create(yol);
        kodlayici.Save(dosya);
    }
}
