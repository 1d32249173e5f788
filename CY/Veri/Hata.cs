namespace CY.Veri;

/// <summary>Kullanıcıya gösterilecek iş kuralı hatası.</summary>
public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>Kaydetmede alan denetimi hatası: alan → mesaj.</summary>
public class DogrulamaHatasi : Hata
{
    public DogrulamaHatasi(IReadOnlyDictionary<string, string> hatalar) : base(string.Join(" ", hatalar.Values))
    {
        Hatalar = hatalar;
    }

    public IReadOnlyDictionary<string, string> Hatalar { get; }
}

/// <summary>Kaydetme seçeneği; sessiz kayıt bildirim, yayın ve işlem kaydı yazmaz.</summary>
public sealed class KaydetSecenek
{
    private KaydetSecenek(bool sessiz) => Sessiz = sessiz;

    public bool Sessiz { get; }

    public static KaydetSecenek SessizSecenek { get; } = new(true);
}
