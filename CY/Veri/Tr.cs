/*
 * Static helpers for the Turkish formatting the rest of the data layer relies on. Dates are read
 * through Cevir.Tarih and written as invariant yyyy-MM-dd text or dd.MM.yyyy display text, and
 * month and year shifts let the day spill over. Money and numbers use a comma decimal and dot
 * grouping, and amounts can be spelled out in Turkish words through a three-digit-group recursion.
 * Phone numbers and names are reduced to digits or ASCII before being reshaped, and unreadable
 * input falls back to empty or the original text rather than throwing.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace CY.Veri;

/// <summary>Türkçe tarih, para, metin ve telefon yardımcıları. Tarihler yyyy-MM-dd metnidir.</summary>
public static class Tr
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Decimal comma and dot grouping, so 12500.4 formatted with "#,##0.00" gives "12.500,40";
    /// ParaBicim, SayiBicim and SayiKisa all format with it.
    /// </summary>
    private static readonly NumberFormatInfo TrSayi = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = "." };
    private static readonly string[] Aylar = { "Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık" };
    /// <summary>
    /// Starts on Monday so an ISO weekday number minus one indexes it, as GunAdi does.
    /// </summary>
    private static readonly string[] Gunler = { "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar" };
    /// <summary>
    /// Index 0 is empty so that zero digits add no word in UcluYaziyla.
    /// </summary>
    private static readonly string[] Birler = { "", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz" };
    private static readonly string[] Onlar = { "", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan" };
    /// <summary>
    /// Index is the power of 1000 for a three-digit group; index 0 is empty because the lowest
    /// group has no scale word.
    /// </summary>
    private static readonly string[] Binler = { "", "bin", "milyon", "milyar", "trilyon", "katrilyon" };

    /// <summary>
    /// Invariant culture keeps the digits and separators fixed regardless of the machine's culture,
    /// since these strings are stored and compared as text.
    /// </summary>
    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);

    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    /// <summary>
    /// Tarihe gün, ay ya da yıl ekler. Ay ve yıl eklemede gün taşar: 31 Ocak + 1 ay = 3 Mart (2026).
    /// Okunamayan tarih boş metin verir.
    /// </summary>
    public static string TarihEkle(object? tarih, int n, string birim)
    {
        var t = Cevir.Tarih(tarih);
        // The time of day is dropped before shifting, and an unreadable input gives an empty
        // string instead of an exception.
        return t == null ? string.Empty : SureEkle(t.Value.Date, n, birim).ToString("yyyy-MM-dd", Inv);
    }

    /// <summary>
    /// For month and year, the date is moved to the 1st, shifted, then the original day minus one
    /// is added back, so overflow spills forward: 31 Jan 2026 goes to 1 Jan, then 1 Feb, then plus
    /// 30 days to 3 Mar. A year is 12 months, and any unit other than day, month or year throws
    /// Hata.
    /// </summary>
    public static DateTime SureEkle(DateTime t, int n, string birim) => birim switch
    {
        "day" => t.AddDays(n),
        "month" => t.AddDays(1 - t.Day).AddMonths(n).AddDays(t.Day - 1),
        "year" => t.AddDays(1 - t.Day).AddMonths(12 * n).AddDays(t.Day - 1),
        _ => throw new Hata("Bilinmeyen süre birimi: " + birim),
    };

    /// <summary>
    /// The "01" is a literal in the format, so any date gives the first of its month.
    /// </summary>
    public static string AyBasi(DateTime t) => t.ToString("yyyy-MM-01", Inv);

    /// <summary>b − a, takvim günü olarak; okunamayan tarihte 0.</summary>
    public static int GunFarki(object? a, object? b)
    {
        var x = Cevir.Tarih(a);
        var y = Cevir.Tarih(b);
        // Both sides are cut to the date, so 2026-03-01 23:00 to 2026-03-02 01:00 counts as 1 day;
        // the result is negative when b is earlier.
        return x == null || y == null ? 0 : (int)(y.Value.Date - x.Value.Date).TotalDays;
    }

    /// <summary>ISO hafta günü: Pazartesi 1 … Pazar 7.</summary>
    public static int IsoGun(DateTime t) => t.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)t.DayOfWeek;

    /// <summary>
    /// Takes the 1 to 7 numbering from IsoGun; anything outside it gives an empty string.
    /// </summary>
    public static string GunAdi(int isoGun) => isoGun is >= 1 and <= 7 ? Gunler[isoGun - 1] : string.Empty;

    public static string AyAdi(int ay) => ay is >= 1 and <= 12 ? Aylar[ay - 1] : string.Empty;

    public static string TarihBicim(object? tarih)
    {
        var t = Cevir.Tarih(tarih);
        // An unreadable value is shown as its raw text instead of disappearing.
        return t == null ? Cevir.Metin(tarih) : t.Value.ToString("dd.MM.yyyy", Inv);
    }

    public static string TarihSaatBicim(object? tarih)
    {
        var t = Cevir.Tarih(tarih);
        if (t == null) return Cevir.Metin(tarih);
        // The time is shown only when the input text is longer than a bare yyyy-MM-dd:
        // "2026-03-05" gives "05.03.2026", while "2026-03-05 14:30:00" gives "05.03.2026 14:30".
        return t.Value.ToString(Cevir.Metin(tarih).Trim().Length > 10 ? "dd.MM.yyyy HH:mm" : "dd.MM.yyyy", Inv);
    }

    /// <summary>12.500,40 biçiminde para; sembol verilirse sona eklenir.</summary>
    public static string ParaBicim(object? tutar, string? sembol = null)
    {
        // Rounding happens before formatting, half away from zero, so 2.345 becomes "2,35" and
        // -2.345 becomes "-2,35".
        var metin = Math.Round(Cevir.Ondalik(tutar), 2, MidpointRounding.AwayFromZero).ToString("#,##0.00", TrSayi);
        return string.IsNullOrEmpty(sembol) ? metin : metin + " " + sembol;
    }

    public static string SayiBicim(decimal sayi, int basamak) =>
        Math.Round(sayi, basamak, MidpointRounding.AwayFromZero).ToString("N" + basamak.ToString(Inv), TrSayi);

    /// <summary>En fazla verilen kadar ondalık; sondaki sıfırlar yazılmaz ("20", "1,5").</summary>
    public static string SayiKisa(object? sayi, int enFazla) =>
        Cevir.Ondalik(sayi).ToString(enFazla > 0 ? "#,##0." + new string('#', enFazla) : "#,##0", TrSayi);

    /// <summary>Tutarın yazıyla okunuşu: "bin iki yüz Türk lirası elli kuruş".</summary>
    public static string Yaziyla(object? tutar)
    {
        // The amount is rounded first, so the kuruş part is always a whole 0 to 99; 1200.50 gives
        // lira 1200 and kuruş 50, "bin iki yüz Türk lirası elli kuruş".
        var d = Math.Round(Cevir.Ondalik(tutar), 2, MidpointRounding.AwayFromZero);
        var mutlak = Math.Abs(d);
        var lira = (long)Math.Floor(mutlak);
        var kurus = (long)((mutlak - lira) * 100);
        var metin = SayiYaziyla(lira) + " Türk lirası" + (kurus > 0 ? " " + SayiYaziyla(kurus) + " kuruş" : string.Empty);
        // The sign is handled once here; the words are built from the absolute value.
        return d < 0 ? "eksi " + metin : metin;
    }

    private static string SayiYaziyla(long n)
    {
        // Zero needs its own word because the group loop emits nothing for it, so 0.50 reads
        // "sıfır Türk lirası elli kuruş".
        if (n == 0) return "sıfır";
        var parcalar = new List<string>();
        // Walks groups of three digits from lowest to highest, dividing n by 1000 each step.
        for (var basamak = 0; n > 0 && basamak < Binler.Length; basamak++, n /= 1000)
        {
            var uclu = (int)(n % 1000);
            if (uclu == 0) continue;
            // A group of exactly one in the thousands reads "bin", not "bir bin"; Trim removes the
            // trailing space left by the empty scale word of the lowest group. For 1200: group 0
            // is 200, "iki yüz", and group 1 is 1, "bin", giving "bin iki yüz".
            var yazi = basamak == 1 && uclu == 1 ? "bin" : (UcluYaziyla(uclu) + " " + Binler[basamak]).Trim();
            // Inserted at the front because groups arrive lowest first.
            parcalar.Insert(0, yazi);
        }
        return string.Join(" ", parcalar);
    }

    private static string UcluYaziyla(int n)
    {
        var yuz = n / 100;
        var parcalar = new List<string>();
        // One hundred reads "yüz"; only 2 to 9 hundreds take a digit word.
        if (yuz > 0) parcalar.Add(yuz > 1 ? Birler[yuz] + " yüz" : "yüz");
        if (Onlar[n / 10 % 10].Length > 0) parcalar.Add(Onlar[n / 10 % 10]);
        if (Birler[n % 10].Length > 0) parcalar.Add(Birler[n % 10]);
        return string.Join(" ", parcalar);
    }

    public static string H(string metin) => WebUtility.HtmlEncode(metin);

    /// <summary>Telefonu ülke kodlu biçime çevirir: "0532 123 45 67" → "+905321234567".</summary>
    public static string TelefonUluslararasi(string telefon)
    {
        // Only ASCII digits are kept, so spaces, brackets, dashes and any leading "+" are dropped.
        var rakam = new string(telefon.Where(char.IsAsciiDigit).ToArray());
        // "00" is treated as an international prefix and removed; 11 digits with a leading 0 or a
        // bare 10 digits are treated as national and get country code 90: "0532 123 45 67" becomes
        // "905321234567". Anything else is kept as typed.
        if (rakam.StartsWith("00", StringComparison.Ordinal)) rakam = rakam[2..];
        else if (rakam.Length == 11 && rakam[0] == '0') rakam = "90" + rakam[1..];
        else if (rakam.Length == 10) rakam = "90" + rakam;
        // Input with no digits gives an empty string rather than a lone "+".
        return rakam.Length == 0 ? string.Empty : "+" + rakam;
    }

    public static string TelefonBicim(string telefon)
    {
        var rakam = new string(telefon.Where(char.IsAsciiDigit).ToArray());
        // A 10-digit number is given its leading 0; anything not 11 digits starting with 0 is
        // returned unchanged in its original form.
        if (rakam.Length == 10) rakam = "0" + rakam;
        if (rakam.Length != 11 || rakam[0] != '0') return telefon;
        // Groups 4-3-2-2: "05321234567" becomes "0532 123 45 67".
        return rakam[..4] + " " + rakam[4..7] + " " + rakam[7..9] + " " + rakam[9..];
    }

    /// <summary>
    /// The ellipsis counts toward uzunluk, so a cut string is at most uzunluk characters; Math.Max
    /// stops a zero or negative uzunluk from producing a negative range, leaving just "…".
    /// </summary>
    public static string Kisalt(string metin, int uzunluk) =>
        metin.Length <= uzunluk ? metin : metin[..Math.Max(0, uzunluk - 1)].TrimEnd() + "…";

    /// <summary>Taşmayan alt metin: sınır dışındaki kısım kesilir.</summary>
    public static string AltMetin(string metin, int bas, int uzunluk)
    {
        // Both the start and the length are clamped: "abcdef" with start 4 and length 10 gives
        // "ef", and a negative start reads from 0.
        bas = Math.Clamp(bas, 0, metin.Length);
        return metin.Substring(bas, Math.Clamp(uzunluk, 0, metin.Length - bas));
    }

    /// <summary>Türkçe küçük harf: I → ı, İ → i.</summary>
    public static string TrKucuk(string metin) =>
        metin.Replace('I', 'ı').Replace('İ', 'i').ToLowerInvariant();

    /// <summary>Addan ASCII kısa ad: "Uludağ Örme" → "uludagorme" (ayırıcı "").</summary>
    public static string KisaAdYap(string ad, string ayirici)
    {
        var sb = new StringBuilder();
        foreach (var c in TrKucuk(ad))
            sb.Append(c switch { 'ç' => 'c', 'ğ' => 'g', 'ı' => 'i', 'ö' => 'o', 'ş' => 's', 'ü' => 'u', 'â' => 'a', 'î' => 'i', 'û' => 'u', _ => char.IsAsciiLetterOrDigit(c) ? c : ' ' });
        // Splitting on spaces drops the runs left by punctuation, so "Uludağ Örme" with separator
        // "-" gives "uludag-orme".
        return string.Join(ayirici, sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
}
