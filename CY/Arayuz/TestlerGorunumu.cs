/*
 * Builds the behaviour-tests view: a button runs every registered test on a background task, and a
 * summary line and results table update as each result arrives. The worker posts each result
 * through the dispatcher captured at click time, so the shared result list is read and changed
 * only on the UI thread. The button stays disabled until the finally block re-enables it.
 */
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>
/// Davranış testleri: her test kendi geçici veritabanında, arka planda çalışır; sonuçlar geldikçe listelenir.
/// </summary>
internal static class TestlerGorunumu
{
    public static Gorunum Olustur(Uygulama app, ArayuzSektoru sektor)
    {
        var adlar = app.Davranis.TestAdlari;
        var sonuclar = new List<TestSonucu>();
        var ozet = Ui.Yazi(adlar.Count + " test kayıtlı.", soluk: true, sar: false);
        ozet.VerticalAlignment = VerticalAlignment.Center;
        var liste = new ContentControl { Focusable = false };

        // Rebuilds the whole table from the list each time. For example, 3 of 5 results with 2
        // passed shows "3 / 5 test · 2 geçti, 1 kaldı", and failed rows get a red tint by index.
        void Goster()
        {
            int gecen = sonuclar.Count(s => s.Basarili);
            ozet.Text = sonuclar.Count + " / " + adlar.Count + " test · " + gecen + " geçti, " + (sonuclar.Count - gecen) + " kaldı";
            liste.Content = Ui.Kart(Ui.Tablo(
                new TabloSutunu[] { new("Test", Boyut: "2*"), new("Sonuç", Boyut: "Auto"), new("Hatalar", Boyut: "3*") },
                sonuclar.Select(s => new object?[]
                {
                    s.Ad,
                    s.Basarili ? Ui.Rozet("Geçti", "yesil", true) : Ui.Rozet("Kaldı", "kirmizi", true),
                    string.Join("\n", s.Hatalar),
                }),
                satirRengi: i => sonuclar[i].Basarili ? null : "kirmizi"));
        }

        // Declared first so the click handler can refer to its own button.
        Button calistir = null!;
        calistir = Ui.Buton("Tüm testleri çalıştır", "ana", "onay", () =>
        {
            calistir.IsEnabled = false;
            sonuclar.Clear();
            Goster();
            // Read once on the UI thread, so every test in the run gets the same definition.
            var tanimJson = sektor.TanimJson;
            // Taken on the clicking thread so background code can post back to the UI thread.
            var dagitici = Dispatcher.CurrentDispatcher;
            Task.Run(() =>
            {
                try
                {
                    foreach (var ad in adlar)
                    {
                        var sonuc = app.Davranis.TestCalistir(ad, tanimJson);
                        dagitici.BeginInvoke(new Action(() =>
                        {
                            sonuclar.Add(sonuc);
                            Goster();
                        }));
                    }
                }
                catch (Exception ex)
                {
                    // Test dışı bir hata (ör. geçici klasör silinemedi) arayüzün hata işleyicisine gider.
                    var bilgi = ExceptionDispatchInfo.Capture(ex);
                    // Rethrows on the UI thread with the original stack trace. Tests after the
                    // failing point do not run.
                    dagitici.BeginInvoke(new Action(bilgi.Throw));
                }
                finally
                {
                    dagitici.BeginInvoke(new Action(() => calistir.IsEnabled = true));
                }
            });
        });
        return new Gorunum("Davranış testleri", Ui.Dikey(16, Ui.Yatay(14, calistir, ozet), liste),
            "Her test boş, geçici bir veritabanında çalışır; açık veriye dokunmaz.");
    }
}
