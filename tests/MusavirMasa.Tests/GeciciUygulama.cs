using CY.Veri;
using MusavirMasa;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MusavirMasa.Tests;

/// <summary>
/// Programın kendi birleşimiyle (new MusavirMasaSektoru() → Davranislar, TanimJson, Baslangic) geçici
/// bir veri klasöründe açılmış uygulama; istenirse demo verisi yüklenir.
/// </summary>
public sealed class GeciciUygulama : IDisposable
{
    public GeciciUygulama() : this(false) { }

    public GeciciUygulama(bool demo)
    {
        Klasor = Path.Combine(Path.GetTempPath(), "mm-test-" + Guid.NewGuid().ToString("N"));
        App = new MusavirMasaSektoru().Ac(Klasor);
        if (demo) App.DemoYukle();
    }

    public string Klasor { get; }

    public Uygulama App { get; }

    public void Dispose()
    {
        App.Dispose();
        Directory.Delete(Klasor, true);
    }
}

/// <summary>Demo verisi bir kez yüklenir, sınıftaki testler paylaşır.</summary>
public sealed class DemoVerisi : IDisposable
{
    public GeciciUygulama Gecici { get; } = new(true);

    public void Dispose() => Gecici.Dispose();
}
