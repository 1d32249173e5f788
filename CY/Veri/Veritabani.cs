/*
 * Wraps one open SQLite connection used for all data access. Queries are written with "?"
 * placeholders, which are renamed to @p0, @p1… outside quoted text and bound in order after a type
 * conversion. Rows come back as Kayit maps from column name to value, with NULL as null.
 * Transactions are named savepoints, numbered by nesting depth, so Islem and KayitNoktasi can be
 * nested, and a failure rolls back only its own level.
 */
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>
/// SQLite bağlantısı. Ham SQL "?" yer tutucularını sırayla bağlar; Islem ve KayitNoktasi iç içe
/// çağrılabilir, her biri bir kayıt noktasıdır ve hata yalnız kendi içini geri alır.
/// </summary>
public sealed class Veritabani : IDisposable
{
    private readonly SqliteConnection _baglanti;
    /// <summary>
    /// The current savepoint nesting depth; it gives each level a distinct name and drops back when
    /// that level ends.
    /// </summary>
    private int _derinlik;

    public Veritabani(string yol)
    {
        // With pooling off, disposing closes the database file rather than keeping the connection
        // in a pool.
        _baglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = yol, Pooling = false }.ToString());
        _baglanti.Open();
    }

    public object? Deger(string sql, params object?[] args)
    {
        using var komut = Komut(sql, args);
        var sonuc = komut.ExecuteScalar();
        // ExecuteScalar gives null when there are no rows and DBNull for a NULL value; both become
        // null here.
        return sonuc is DBNull ? null : sonuc;
    }

    public string DegerMetin(string sql, params object?[] args) => Cevir.Metin(Deger(sql, args));

    public decimal DegerOndalik(string sql, params object?[] args) => Cevir.Ondalik(Deger(sql, args));

    public long DegerTam(string sql, params object?[] args) => Cevir.Tam(Deger(sql, args));

    public List<Kayit> Satirlar(string sql, params object?[] args)
    {
        using var komut = Komut(sql, args);
        using var okuyucu = komut.ExecuteReader();
        var satirlar = new List<Kayit>();
        while (okuyucu.Read())
        {
            var k = new Kayit();
            for (var i = 0; i < okuyucu.FieldCount; i++)
                k[okuyucu.GetName(i)] = okuyucu.IsDBNull(i) ? null : okuyucu.GetValue(i);
            satirlar.Add(k);
        }
        return satirlar;
    }

    /// <summary>Sorguyu çalıştırır; etkilenen satır sayısını verir.</summary>
    public int Sorgu(string sql, params object?[] args)
    {
        using var komut = Komut(sql, args);
        return komut.ExecuteNonQuery();
    }

    /// <summary>Kanca çalıştırmadan tek satırı günceller.</summary>
    public void Guncelle(string tablo, Kayit degerler, long id)
    {
        // An empty set of values runs no query, which SatirYaz relies on when no field was
        // numbered.
        if (degerler.Count == 0) return;
        var atamalar = string.Join(", ", degerler.Keys.Select(a => Ad(a) + " = ?"));
        Sorgu("UPDATE " + Ad(tablo) + " SET " + atamalar + " WHERE `id` = ?", degerler.Values.Append(id).ToArray());
    }

    /// <summary>Hepsi ya da hiçbiri: hata olursa geri alınır ve yeniden atılır.</summary>
    public void Islem(Action eylem) => KayitNoktasi(eylem);

    /// <summary>Kayıt noktası: hata bu noktaya kadar geri alınır, dıştaki işlem sürer.</summary>
    public void KayitNoktasi(Action eylem)
    {
        // Names follow depth, e.g. kn1 for the outer level and kn2 for a nested one. A SAVEPOINT
        // outside any transaction starts one, and its RELEASE commits it.
        var ad = "kn" + (++_derinlik).ToString(CultureInfo.InvariantCulture);
        try
        {
            Calistir("SAVEPOINT " + ad);
            try
            {
                eylem();
            }
            catch
            {
                // ROLLBACK TO undoes the changes but leaves the savepoint open, so RELEASE is
                // still needed to pop it before rethrowing.
                Calistir("ROLLBACK TO " + ad);
                Calistir("RELEASE " + ad);
                throw;
            }
            Calistir("RELEASE " + ad);
        }
        finally
        {
            // Runs even on failure, so the depth and the next savepoint name stay in step with
            // SQLite.
            _derinlik--;
        }
    }

    public void Dispose() => _baglanti.Dispose();

    /// <summary>
    /// Quotes an identifier in backticks and doubles any backtick inside it: a`b becomes `a``b`.
    /// </summary>
    internal static string Ad(string ad) => "`" + ad.Replace("`", "``", StringComparison.Ordinal) + "`";

    /// <summary>
    /// Takes no parameters; used for schema statements and savepoint control.
    /// </summary>
    internal void Calistir(string sql)
    {
        using var komut = _baglanti.CreateCommand();
        komut.CommandText = sql;
        komut.ExecuteNonQuery();
    }

    private SqliteCommand Komut(string sql, object?[] args)
    {
        var komut = _baglanti.CreateCommand();
        // The k-th "?" becomes @pk, matching the parameter names added in the loop below.
        komut.CommandText = YerTutuculariAdlandir(sql);
        for (var i = 0; i < args.Length; i++)
            komut.Parameters.AddWithValue("@p" + i.ToString(CultureInfo.InvariantCulture), Baglanacak(args[i]));
        return komut;
    }

    /// <summary>Tırnak ve ters tırnak dışındaki "?" işaretlerini @p0, @p1… yapar.</summary>
    internal static string YerTutuculariAdlandir(string sql)
    {
        var sb = new StringBuilder(sql.Length + 16);
        char? tirnak = null;
        var sira = 0;
        foreach (var c in sql)
        {
            if (tirnak != null)
            {
                if (c == tirnak) tirnak = null;
                sb.Append(c);
            }
            else if (c is '\'' or '"' or '`')
            {
                tirnak = c;
                sb.Append(c);
            }
            else if (c == '?') sb.Append("@p").Append(sira++.ToString(CultureInfo.InvariantCulture));
            else sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Converts values to what SQLite stores: null to DBNull, booleans to 1 or 0, decimals to
    /// double, and DateTime and any other unlisted type to text through Cevir.Metin.
    /// </summary>
    private static object Baglanacak(object? deger) => deger switch
    {
        null => DBNull.Value,
        bool b => b ? 1L : 0L,
        decimal m => (double)m,
        DateTime t => Cevir.Metin(t),
        string or long or int or short or byte or double or float or byte[] => deger,
        _ => Cevir.Metin(deger),
    };
}
