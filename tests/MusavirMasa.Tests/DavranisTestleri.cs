/*
 * Turns each behaviour test the program registers into its own xUnit case. It collects the test
 * names for the theory data, then runs each one by name against the sector's definition JSON.
 */
using CY.Veri;
using MusavirMasa;
using Xunit;

namespace MusavirMasa.Tests;

/// <summary>MmTestler'in kaydettiği her davranış testi, çerçevenin test çalıştırıcısıyla.</summary>
public class DavranisTestleri
{
    public static TheoryData<string> Adlar()
    {
        var d = new Davranis();
        new MusavirMasaSektoru().Davranislar(d);
        var adlar = new TheoryData<string>();
        foreach (var ad in d.TestAdlari) adlar.Add(ad);
        return adlar;
    }

    [Theory]
    [MemberData(nameof(Adlar))]
    public void Davranis_testi_gecer(string ad)
    {
        // A fresh sector and registry for each case keep one test's registrations out of the
        // others.
        var sektor = new MusavirMasaSektoru();
        var d = new Davranis();
        sektor.Davranislar(d);
        var sonuc = d.TestCalistir(ad, sektor.TanimJson);
        Assert.True(sonuc.Basarili, string.Join(Environment.NewLine, sonuc.Hatalar));
    }
}
