using CY.Belge;

namespace CY.Arayuz;

/// <summary>Belge yazıcısına yardımcı işler (WPF'siz).</summary>
public static class BelgeServisi
{
    /// <summary>
    /// Başlık satırı gri bantlı, ince kenarlı bir tablo yazar; <paramref name="sagHizalaSutunlari"/>
    /// sütunları (başlıkları da) sağa yaslanır. Hücrelerde <c>**kalın**</c> ve <c>\n</c> işlenir.
    /// Üst yazıcıda da bir <see cref="BelgeYazici.Kutu"/> alt yazıcısında da çalışır.
    /// </summary>
    public static void TabloYaz(BelgeYazici b, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar, IEnumerable<int>? sagHizalaSutunlari = null)
    {
        ArgumentNullException.ThrowIfNull(b);
        ArgumentNullException.ThrowIfNull(basliklar);
        b.TabloYaz(basliklar, satirlar?.ToList() ?? new List<IReadOnlyList<string>>(), new HashSet<int>(sagHizalaSutunlari ?? Enumerable.Empty<int>()));
    }
}
