/*
 * Evaluates a formula over a record and its line items with a recursive-descent parser that shares
 * one read position across calls. Hesapla starts at Toplama, which takes its operands from Carpma,
 * which takes its factors from Birim, so * and / bind tighter than + and -. Birim calls back into
 * Toplama for parentheses.
 */
using System.Globalization;

namespace CY.Veri;

/// <summary>
/// Tanımdaki hesap formüllerini çözer: sayılar, alan adları, + − × ÷, parantez ve kalemler üzerinde
/// toplam(alan).
/// </summary>
internal sealed class Formul
{
    private readonly string _metin;
    private readonly Kayit _kayit;
    private readonly IReadOnlyList<Kayit> _kalemler;
    private int _konum;

    private Formul(string metin, Kayit kayit, IReadOnlyList<Kayit> kalemler)
    {
        _metin = metin;
        _kayit = kayit;
        _kalemler = kalemler;
    }

    public static decimal Hesapla(string metin, Kayit kayit, IReadOnlyList<Kayit> kalemler)
    {
        var f = new Formul(metin, kayit, kalemler);
        var sonuc = f.Toplama();
        f.Bosluk();
        // Leftover text such as "2 3" stops the parse after 2, so it is rejected here rather than
        // ignored.
        if (f._konum < metin.Length) throw new Hata("Formül okunamadı: " + metin);
        return sonuc;
    }

    private decimal Toplama()
    {
        var sonuc = Carpma();
        while (Al('+') || Al('-'))
        {
            // Al has just consumed the operator, so the operator is one position behind _konum.
            var isaret = _metin[_konum - 1];
            var sag = Carpma();
            // Operators fold left to right: "10 - 4 - 3" is (10 - 4) - 3 = 3.
            sonuc = isaret == '+' ? sonuc + sag : sonuc - sag;
        }
        return sonuc;
    }

    private decimal Carpma()
    {
        var sonuc = Birim();
        while (Al('*') || Al('/'))
        {
            var isaret = _metin[_konum - 1];
            var sag = Birim();
            // Division by zero gives 0 instead of throwing, so "5 / 0" evaluates to 0.
            sonuc = isaret == '*' ? sonuc * sag : sag == 0 ? 0 : sonuc / sag;
        }
        return sonuc;
    }

    private decimal Birim()
    {
        // Unary minus applies to a single factor, so "-2 * 3" is (-2) * 3 = -6.
        if (Al('-')) return -Birim();
        if (Al('('))
        {
            var ic = Toplama();
            if (!Al(')')) throw new Hata("Formülde ')' eksik: " + _metin);
            return ic;
        }
        Bosluk();
        var bas = _konum;
        if (_konum < _metin.Length && (char.IsAsciiDigit(_metin[_konum]) || _metin[_konum] == '.'))
        {
            while (_konum < _metin.Length && (char.IsAsciiDigit(_metin[_konum]) || _metin[_konum] == '.')) _konum++;
            return decimal.Parse(_metin[bas.._konum], CultureInfo.InvariantCulture);
        }
        while (_konum < _metin.Length && (char.IsAsciiLetterOrDigit(_metin[_konum]) || _metin[_konum] == '_')) _konum++;
        var ad = _metin[bas.._konum];
        if (ad.Length == 0) throw new Hata("Formül okunamadı: " + _metin);
        // A name with no '(' after it is read from the record itself as a decimal.
        if (!Al('(')) return _kayit.Ondalik(ad);
        if (ad != "toplam") throw new Hata("Bilinmeyen formül işlevi: " + ad);
        Bosluk();
        bas = _konum;
        while (_konum < _metin.Length && (char.IsAsciiLetterOrDigit(_metin[_konum]) || _metin[_konum] == '_')) _konum++;
        var alan = _metin[bas.._konum];
        if (!Al(')')) throw new Hata("Formülde ')' eksik: " + _metin);
        // Adds the named field across every line item; with no items the sum is 0.
        return _kalemler.Sum(k => k.Ondalik(alan));
    }

    private bool Al(char c)
    {
        Bosluk();
        if (_konum >= _metin.Length || _metin[_konum] != c) return false;
        _konum++;
        return true;
    }

    private void Bosluk()
    {
        while (_konum < _metin.Length && char.IsWhiteSpace(_metin[_konum])) _konum++;
    }
}
