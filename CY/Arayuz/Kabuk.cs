namespace CY.Arayuz;

/// <summary>
/// Çalışan kabuğun (ana pencerenin) gezinme ve bildirim eylemleri. Baslat ana pencereyi kurunca
/// doldurur; Gezgin ve Ileti buradan geçer.
/// </summary>
internal static class Kabuk
{
    /// <summary>Kaydın ayrıntı ekranını açar (varlık, kimlik).</summary>
    public static Action<string, long>? KayitAc { get; set; }

    /// <summary>Varlık listesini alan = değer süzgeciyle açar.</summary>
    public static Action<string, IReadOnlyDictionary<string, object?>>? ListeAc { get; set; }

    /// <summary>Sayfayı (Davranis.Sayfa) parametreleriyle açar.</summary>
    public static Action<string, IDictionary<string, string>>? SayfaAc { get; set; }

    /// <summary>Kaydın belgesini (Davranis.BelgeYaz) PDF'e yazıp açar (varlık, kimlik, belge kodu).</summary>
    public static Action<string, long, string>? Yazdir { get; set; }

    /// <summary>Ana pencerede kısa bildirim (tür: basari, uyari, hata, bilgi).</summary>
    public static Action<string, string>? Bildir { get; set; }
}
