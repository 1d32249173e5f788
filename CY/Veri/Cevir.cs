/*
 * Converts loosely typed database or form values to text, bool, long, decimal and DateTime. Metin
 * is the hub: Tam, Ondalik, Tarih, SayisalMi and NullVeyaBos parse its invariant-culture text when
 * the value is not a type they handle directly, and Tam falls back to Ondalik. Saat exposes the
 * current date and time.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace CY.Veri;

/// <summary>Veritabanından ya da formdan gelen değerlerin çevrimleri.</summary>
public static class Cevir
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string[] TarihBicimleri =
        { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd", "dd.MM.yyyy HH:mm", "dd.MM.yyyy" };

    /// <summary>null, 0, "", "0" ve false yanlıştır.</summary>
    public static bool Bool(object? deger) => !Bos(deger);

    /// <summary>
    /// A DateTime at midnight is written as a date only; every IFormattable value uses the
    /// invariant culture.
    /// </summary>
    public static string Metin(object? deger) => deger switch
    {
        null or DBNull => string.Empty,
        string s => s,
        bool b => b ? "1" : "0",
        DateTime t => t.TimeOfDay == TimeSpan.Zero ? t.ToString("yyyy-MM-dd", Inv) : t.ToString("yyyy-MM-dd HH:mm:ss", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => deger.ToString() ?? string.Empty,
    };

    /// <summary>Tam sayı; boş ya da sayı olmayan değer 0, ondalık değer kesilir.</summary>
    public static long Tam(object? deger)
    {
        switch (deger)
        {
            case null or DBNull: return 0;
            case long l: return l;
            case int i: return i;
            case short s: return s;
            case byte b: return b;
            case bool b: return b ? 1 : 0;
            // Fractions are truncated toward zero; values that are not finite or not below 9e18 in
            // magnitude, which is under the long range, give 0.
            case double d: return double.IsFinite(d) && Math.Abs(d) < 9e18 ? (long)d : 0;
            case float f: return float.IsFinite(f) && Math.Abs(f) < 9e18 ? (long)f : 0;
            case decimal m: return Math.Abs(m) < 9e18m ? (long)m : 0;
        }
        var metin = Metin(deger).Trim();
        // If integer parsing fails, the text is read as a decimal and truncated. Example: "12,7"
        // gives 12.7 and then 12.
        if (long.TryParse(metin, NumberStyles.AllowLeadingSign, Inv, out var sonuc)) return sonuc;
        var ondalik = Ondalik(metin);
        return Math.Abs(ondalik) < 9e18m ? (long)ondalik : 0;
    }

    /// <summary>
    /// Only digits with an optional sign qualify, so "1.0" and "" are false.
    /// </summary>
    public static bool SayisalMi(object? deger) => Regex.IsMatch(Metin(deger).Trim(), "^[+-]?[0-9]+$");

    public static DateTime? Tarih(object? deger)
    {
        if (deger is DateTime t) return t;
        var metin = Metin(deger).Trim();
        // Only the listed exact formats are accepted; anything else gives null.
        return DateTime.TryParseExact(metin, TarihBicimleri, Inv, DateTimeStyles.None, out var sonuc) ? sonuc : null;
    }

    /// <summary>
    /// Unlike Bos, "0" and false are not empty here, since false becomes "0".
    /// </summary>
    public static bool NullVeyaBos(object? deger) => Metin(deger).Length == 0;

    /// <summary>
    /// A DateTime and any other type not listed are never empty.
    /// </summary>
    internal static bool Bos(object? deger) => deger switch
    {
        null or DBNull => true,
        string s => s.Length == 0 || s == "0",
        bool b => !b,
        long l => l == 0,
        int i => i == 0,
        short s => s == 0,
        byte b => b == 0,
        double d => d == 0,
        float f => f == 0,
        decimal m => m == 0,
        _ => false,
    };

    /// <summary>Ondalık sayı; "1234.5" ve Türkçe "1.234,5" biçimi okunur, okunamayan 0 olur.</summary>
    internal static decimal Ondalik(object? deger)
    {
        switch (deger)
        {
            case null or DBNull: return 0;
            case decimal m: return m;
            case long l: return l;
            case int i: return i;
            case bool b: return b ? 1 : 0;
            // 7.9e28 stays under the decimal maximum of about 7.92e28.
            case double d: return double.IsFinite(d) && Math.Abs(d) < 7.9e28 ? (decimal)d : 0;
            case float f: return float.IsFinite(f) && Math.Abs(f) < 7.9e28f ? (decimal)f : 0;
        }
        var metin = Metin(deger).Trim();
        // When a comma is present, dots are thousands separators: "1.234,5" becomes "1234.5".
        // Without a comma, a dot is the decimal point, so "1.234" reads as 1.234.
        if (metin.Contains(','))
            metin = metin.Replace(".", string.Empty, StringComparison.Ordinal).Replace(',', '.');
        return decimal.TryParse(metin, NumberStyles.Float, Inv, out var sonuc) ? sonuc : 0;
    }
}

/// <summary>Programın saati; tarih yardımcıları bugünü buradan okur.</summary>
public static class Saat
{
    public static DateTime Bugun => DateTime.Today;

    public static DateTime Simdi => DateTime.Now;
}
