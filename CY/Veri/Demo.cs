using System.Globalization;

namespace CY.Veri;

/// <summary>Demo verisi için tohumlanabilir rastgele değerler; aynı tohum aynı diziyi verir.</summary>
public static class Demo
{
    private static readonly object Kilit = new();
    private static Random _rastgele = new();

    public static void Tohum(int tohum)
    {
        lock (Kilit) _rastgele = new Random(tohum);
    }

    /// <summary>min ile max arasında, iki uç dahil.</summary>
    public static long Sayi(long min, long max)
    {
        lock (Kilit) return _rastgele.NextInt64(min, max + 1);
    }

    public static decimal Ondalik(decimal min, decimal max, int basamak)
    {
        double oran;
        lock (Kilit) oran = _rastgele.NextDouble();
        return Math.Round(min + (max - min) * (decimal)oran, basamak, MidpointRounding.AwayFromZero);
    }

    /// <summary>Yüzde olasılıkla true.</summary>
    public static bool Olasilik(int yuzde)
    {
        lock (Kilit) return _rastgele.Next(100) < yuzde;
    }

    public static T Sec<T>(IReadOnlyList<T> secenekler)
    {
        lock (Kilit) return secenekler[_rastgele.Next(secenekler.Count)];
    }

    /// <summary>10 haneli vergi kimlik numarası.</summary>
    public static string Vkn() => Sayi(1, 9).ToString(CultureInfo.InvariantCulture) + Rakamlar(9);

    /// <summary>Denetim haneleri doğru 11 haneli T.C. kimlik numarası.</summary>
    public static string Tckn()
    {
        var d = (Sayi(1, 9).ToString(CultureInfo.InvariantCulture) + Rakamlar(8)).Select(c => c - '0').ToList();
        var tek = d[0] + d[2] + d[4] + d[6] + d[8];
        var cift = d[1] + d[3] + d[5] + d[7];
        d.Add(((tek * 7 - cift) % 10 + 10) % 10);
        d.Add(d.Sum() % 10);
        return string.Concat(d);
    }

    /// <summary>Cep telefonu: 05xxxxxxxxx.</summary>
    public static string Telefon() => "05" + Sec(new[] { "32", "33", "35", "42", "44", "51", "52", "53", "54" }) + Rakamlar(7);

    public static string Eposta(string? ad) =>
        (string.IsNullOrWhiteSpace(ad) ? "iletisim" : Tr.KisaAdYap(ad, ".")) + Sayi(10, 99).ToString(CultureInfo.InvariantCulture) + "@example.com";

    private static string Rakamlar(int adet) => string.Concat(Enumerable.Range(0, adet).Select(_ => Sayi(0, 9).ToString(CultureInfo.InvariantCulture)));
}

/// <summary>Alan değeri yardımcıları.</summary>
public static class Alan
{
    /// <summary>yyyy-MM-dd ya da dd.MM.yyyy tarihi ISO metne çevirir; boş ya da geçersizse null.</summary>
    public static string? TarihCoz(string deger)
    {
        var metin = deger.Trim();
        return metin.Length > 0 && Cevir.Tarih(metin) is { } t ? t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
    }
}
