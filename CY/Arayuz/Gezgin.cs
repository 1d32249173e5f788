using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

namespace CY.Arayuz;

/// <summary>
/// Kabukta gezinme: kayıt, liste, sayfa açma ve belge yazdırma. Kabuk çalışmıyorsa (Kabuk eylemleri boş)
/// hiçbir şey yapmaz.
/// </summary>
public static class Gezgin
{
    /// <summary>Kaydın ayrıntı ekranını açar.</summary>
    public static void Ac(string varlik, long id) => Kabuk.KayitAc?.Invoke(varlik, id);

    /// <summary>Varlık listesini açar; süzgeç nesnesinin her özelliği alan = değer koşuludur (ör. new { mukellef_id = 5 }).</summary>
    public static void Liste(string varlik, object? filtre)
    {
        var ac = Kabuk.ListeAc;
        if (ac == null) return;
        var kosul = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (ad, deger) in Ozellikler(filtre)) kosul[ad] = deger;
        ac(varlik, kosul);
    }

    /// <summary>Kayıtlı sayfayı açar; parametre nesnesinin özellikleri değişmez kültürle metne çevrilir (null atlanır).</summary>
    public static void Sayfa(string kod, object? parametreler = null)
    {
        Kabuk.SayfaAc?.Invoke(kod, Parametreler(parametreler));
    }

    /// <summary>Parametre nesnesinin özellikleri, değişmez kültürle metin (null atlanır).</summary>
    internal static Dictionary<string, string> Parametreler(object? nesne)
    {
        var p = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (ad, deger) in Ozellikler(nesne))
            if (deger != null) p[ad] = Convert.ToString(deger, CultureInfo.InvariantCulture) ?? string.Empty;
        return p;
    }

    /// <summary>Kaydın belgesini (Davranis.BelgeYaz) PDF olarak üretip açar.</summary>
    public static void Yazdir(string varlik, long id, string belgeKodu) => Kabuk.Yazdir?.Invoke(varlik, id, belgeKodu);

    /// <summary>Anonim (ya da sıradan) nesnenin okunabilir ortak örnek özellikleri.</summary>
    private static IEnumerable<(string Ad, object? Deger)> Ozellikler(object? nesne)
    {
        if (nesne == null) yield break;
        foreach (PropertyInfo o in nesne.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            if (o.CanRead && o.GetIndexParameters().Length == 0)
                yield return (o.Name, o.GetValue(nesne));
    }
}

/// <summary>İşletim sistemiyle iletişim: bağlantı ve dosya açma, pano, dosya seçme.</summary>
public static class Ileti
{
    /// <summary>Bağlantıyı (https, mailto, wa.me) varsayılan programla açar.</summary>
    public static void Baglanti(string url) => KabuklaAc(url);

    /// <summary>Metni panoya koyar ve kısa bir başarı bildirimi gösterir.</summary>
    public static void Kopyala(string metin, string bildirim)
    {
        try
        {
            Clipboard.SetText(metin ?? string.Empty);
        }
        catch (ExternalException)
        {
            // Pano başka bir programca tutuluyor olabilir.
            Kabuk.Bildir?.Invoke("hata", "Panoya kopyalanamadı; lütfen yeniden deneyin.");
            return;
        }
        Kabuk.Bildir?.Invoke("basari", bildirim);
    }

    /// <summary>Çoklu dosya seçme penceresi (filtre WPF biçiminde: "Ad|*.pdf;*.png"); vazgeçilirse boş liste.</summary>
    public static IReadOnlyList<string> DosyalarSec(string filtre)
    {
        var pencere = new Microsoft.Win32.OpenFileDialog
        {
            Filter = filtre,
            Multiselect = true,
            CheckFileExists = true,
        };
        return pencere.ShowDialog() == true ? pencere.FileNames : Array.Empty<string>();
    }

    /// <summary>Dosyayı ya da adresi işletim sisteminin varsayılan programıyla açar.</summary>
    public static void KabuklaAc(string yol)
    {
        if (string.IsNullOrWhiteSpace(yol)) return;
        try
        {
            using var _ = Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true });
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            // Örneğin ilişkili program yoksa.
            Kabuk.Bildir?.Invoke("hata", "Açılamadı: " + e.Message);
        }
    }
}
