using System.IO;
using System.Windows;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Programın girişi: WPF uygulamasını kurar, veri klasörünü açar ve pencereyi gösterir.</summary>
public static class Baslat
{
    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        var klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), sektor.Marka.AsciiAd);
        using var app = sektor.Ac(klasor);
        var uygulama = new Application();
        uygulama.Resources.MergedDictionaries.Add(Tema.Olustur(sektor.Marka.Renk));
        return uygulama.Run(new Window { Title = sektor.Marka.Ad, Width = 1280, Height = 800 });
    }
}
