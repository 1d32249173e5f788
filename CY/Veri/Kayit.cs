namespace CY.Veri;

/// <summary>
/// Bir kaydın alanları: alan adı → değer. Olmayan alan null okunur; okuma yardımcıları değeri
/// metne, sayıya ya da boşluk denetimine çevirir.
/// </summary>
public class Kayit : Dictionary<string, object?>
{
    public Kayit() : base(StringComparer.Ordinal) { }

    public Kayit(IDictionary<string, object?> kaynak) : base(kaynak, StringComparer.Ordinal) { }

    public new object? this[string alan]
    {
        get => TryGetValue(alan, out var deger) ? deger : null;
        set => base[alan] = value;
    }

    public long Id => Tam("id");

    public string Metin(string alan) => Cevir.Metin(this[alan]);

    public string? MetinVeyaNull(string alan)
    {
        var metin = Metin(alan);
        return metin.Length == 0 ? null : metin;
    }

    public long Tam(string alan) => Cevir.Tam(this[alan]);

    public long? TamVeyaNull(string alan) => Cevir.NullVeyaBos(this[alan]) ? null : Tam(alan);

    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);

    public decimal? OndalikVeyaNull(string alan) => Cevir.NullVeyaBos(this[alan]) ? null : Ondalik(alan);

    /// <summary>null, "", "0", sayısal 0 ve false boştur.</summary>
    public bool Bos(string alan) => Cevir.Bos(this[alan]);

    public Kayit Kopya() => new(this);

    /// <summary>Diğer kaydın alanlarını bu kaydın üzerine yazar.</summary>
    public Kayit Birlestir(Kayit diger)
    {
        foreach (var (alan, deger) in diger) base[alan] = deger;
        return this;
    }
}

/// <summary>
/// Listeleme koşulu: "alan" eşitlik, "alan !=", "alan &lt;", "alan &lt;=", "alan &gt;", "alan &gt;=" karşılaştırma;
/// dizi değer IN, null değer IS NULL anlamına gelir. ":bugun" ve ":kullanici" yer tutucudur.
/// </summary>
public class Kosul : Dictionary<string, object?>
{
    public Kosul() : base(StringComparer.Ordinal) { }

    public new object? this[string anahtar]
    {
        get => TryGetValue(anahtar, out var deger) ? deger : null;
        set => base[anahtar] = value;
    }
}
