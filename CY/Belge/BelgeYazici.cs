/*
 * Builds an A4 portrait PDF with MigraDocCore as a sequence of blocks (title, two columns, boxes,
 * label/value tables, totals, notes, paragraphs, signatures and data tables), each appended to a
 * target element list. The public constructor owns the Document and writes the letterhead and the
 * page-number footer. The private constructor makes child writers: some write into a table cell,
 * and a box writer shares its parent's list. Only the top writer holds a Document and can save. In
 * box mode every block becomes a table of the box width; Bitir adds its side borders, the first
 * such table carries the box title row, and Sar wraps blocks that are not tables in a one-cell
 * table. Column widths come from measuring text in a shared, locked PdfSharpCore measure context,
 * and all text passes through Ayristir, so **bold** and line breaks render.
 */
using System.IO;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using CY.Veri;

namespace CY.Belge;

/// <summary>
/// PDF belge yazıcısı (MigraDocCore üzerinde, WPF'siz). En üstteki yazıcı A4 dikey bir belge
/// kurar; <see cref="IkiSutun"/> ve <see cref="Kutu"/> lambdalarına verilen alt yazıcılar aynı
/// türdendir ve bir tablo hücresine ya da kutunun içine yazar. Metinlerde <c>**kalın**</c> ve
/// <c>\n</c> (satır sonu) işlenir.
/// </summary>
public sealed class BelgeYazici
{
    /// <summary>Windows'ta Arial; Linux'ta PdfSharpCore'un yazı tipi çözücüsünün bulduğu DejaVu Sans.</summary>
    internal static readonly string Aile = OperatingSystem.IsWindows() ? "Arial" : "DejaVu Sans";

    internal const double GovdePunto = 9.5;
    internal const double TabloPunto = 9;
    private const double BaslikPunto = 8.5;
    private const double NotPunto = 8.5;
    /// <summary>
    /// Pay is both the table and column padding and is added twice to every measured width, so
    /// changing it also changes computed column widths.
    /// </summary>
    private const double Pay = 4;          // hücre iç boşluğu (pt), her tabloda aynı
    private const double Aralik = 7;       // öğeler arası boşluk (pt)
    private const double IkiSutunAra = 12; // iki sütun arası (pt)
    private const double KenarCm = 2;

    private static readonly Color Yazi = new(0x22, 0x22, 0x22);
    private static readonly Color Soluk = new(0x5A, 0x5A, 0x5A);
    private static readonly Color Cizgi = new(0xB4, 0xB4, 0xB4);
    private static readonly Color InceCizgi = new(0xE0, 0xE0, 0xE0);
    private static readonly Color Koyu = new(0x80, 0x80, 0x80);
    private static readonly Color Bant = new(0xF0, 0xF0, 0xF0);
    private static readonly Color KutuBant = new(0xE6, 0xE6, 0xE6);

    /// <summary>
    /// Null in every child writer; PdfKaydet and the metadata title in Baslik both check it.
    /// </summary>
    private readonly Document? _belge;
    /// <summary>
    /// The body of the section, the elements of a table cell, or, for a box writer, the parent's
    /// own list.
    /// </summary>
    private readonly DocumentElements _hedef;
    private readonly double _genislik;     // kullanılabilir genişlik (pt)
    private readonly bool _kutuIci;        // kutu içi: her öğe kutu genişliğinde, yan kenarlı bir tablo
    /// <summary>
    /// Consumed and set to null by the first YeniTablo call in box mode; Kutu checks it afterwards
    /// to detect a box that got no content.
    /// </summary>
    private string? _kutuBasligi;          // kutu içi: ilk tabloya başlık satırı olarak girer
    /// <summary>
    /// Kutu reads this from the inner writer to draw the closing bottom border of the box.
    /// </summary>
    private Table? _sonTablo;
    /// <summary>
    /// Example: a 200 pt block followed by one that needs only 150 pt is also drawn at 200 pt.
    /// </summary>
    private double _toplamBlok;            // Toplamlar blokları öncekinden dar olmasın (sol kenarları hizalı)
    /// <summary>
    /// Stays true until the first block, so Ara adds no gap before a writer's first element.
    /// </summary>
    private bool _bos = true;

    /// <param name="antet">Antet: firma adı; null ya da boşsa antet yok.</param>
    /// <param name="antetAlt">Antetin küçük ikinci satırı (telefon · e-posta · adres).</param>
    public BelgeYazici(string? antet = null, string? antetAlt = null)
    {
        _belge = new Document();
        _belge.Info.Author = antet ?? string.Empty;
        var normal = _belge.Styles[StyleNames.Normal];
        normal.Font.Name = Aile;
        normal.Font.Size = GovdePunto;
        normal.Font.Color = Yazi;

        var bolum = _belge.AddSection();
        // The section gets its own copy of the default page setup, which is then changed.
        var sayfa = bolum.PageSetup = _belge.DefaultPageSetup.Clone();
        sayfa.PageFormat = PageFormat.A4;
        sayfa.Orientation = Orientation.Portrait;
        sayfa.PageWidth = Unit.FromCentimeter(21);
        sayfa.PageHeight = Unit.FromCentimeter(29.7);
        sayfa.TopMargin = sayfa.BottomMargin = sayfa.LeftMargin = sayfa.RightMargin = Unit.FromCentimeter(KenarCm);
        sayfa.FooterDistance = Unit.FromCentimeter(1);
        _hedef = bolum.Elements;
        // 21 cm minus two 2 cm margins is 17 cm, about 481.9 pt.
        _genislik = Unit.FromCentimeter(21 - 2 * KenarCm).Point;

        // The footer reads "page / pages", right-aligned in small soft text.
        var alt = bolum.Footers.Primary.AddParagraph();
        alt.Format.Alignment = ParagraphAlignment.Right;
        alt.Format.Font.Size = 7.5;
        alt.Format.Font.Color = Koyu;
        alt.AddPageField();
        alt.AddText(" / ");
        alt.AddNumPagesField();

        // Tracks the last letterhead line written, so the rule goes under it; if neither line is
        // written, there is no rule.
        Paragraph? son = null;
        if (!string.IsNullOrWhiteSpace(antet))
        {
            son = _hedef.AddParagraph();
            son.Format.Font.Size = 13;
            son.Format.Font.Bold = true;
            Yaz(son, antet);
        }
        if (!string.IsNullOrWhiteSpace(antetAlt))
        {
            son = _hedef.AddParagraph();
            son.Format.Font.Size = 7.5;
            son.Format.Font.Color = Soluk;
            son.Format.SpaceBefore = 1;
            Yaz(son, antetAlt);
        }
        if (son != null)
        {
            son.Format.Borders.Bottom.Width = 0.5;
            son.Format.Borders.Bottom.Color = Cizgi;
            son.Format.Borders.DistanceFromBottom = 5;
            son.Format.SpaceAfter = 10;
        }
    }

    /// <summary>
    /// Child writers have no Document and start with _bos true, so the first block in a cell or box
    /// gets no leading gap.
    /// </summary>
    private BelgeYazici(DocumentElements hedef, double genislik, bool kutuIci, string? kutuBasligi = null)
    {
        _hedef = hedef;
        _genislik = genislik;
        _kutuIci = kutuIci;
        _kutuBasligi = kutuBasligi;
    }

    /// <summary>Belge başlığı; altında muhatap satırı, sağda belge no ve tarih (gg.aa.yyyy). Boş parçalar yazılmaz.</summary>
    public void Baslik(string baslik, string? alt, string? no, DateTime? tarih)
    {
        // In a box, the title is written by a plain child writer inside a one-cell table.
        if (_kutuIci) { Sar(y => y.Baslik(baslik, alt, no, tarih)); return; }
        // Only the first title becomes the PDF metadata title.
        if (_belge != null && string.IsNullOrEmpty(_belge.Info.Title)) _belge.Info.Title = baslik ?? string.Empty;
        Ara();

        var sag = new List<string>();
        if (!string.IsNullOrWhiteSpace(no)) sag.Add("No: **" + no + "**");
        if (tarih != null) sag.Add("Tarih: **" + Tr.TarihBicim(tarih.Value) + "**");
        // The right column is the widest "No"/"Tarih" string plus both paddings and 4 pt, capped
        // at 40% of the width. Example: a widest string of 80 pt gives 92 pt, well under the 192.8
        // pt cap at full width.
        double sagGen = sag.Count == 0 ? 0 : Math.Min(_genislik * 0.4, sag.Max(s => Olc(s, TabloPunto)) + 2 * Pay + 4);

        // Without a number or a date, one column spans the whole width.
        var t = YeniTablo(sag.Count == 0 ? new[] { _genislik } : new[] { _genislik - sagGen, sagGen });
        var satir = t.AddRow();
        satir.BottomPadding = 6;
        satir.Borders.Bottom.Width = 0.5;
        satir.Borders.Bottom.Color = Cizgi;

        var p = satir.Cells[0].AddParagraph();
        p.Format.Font.Size = 15;
        p.Format.Font.Bold = true;
        Yaz(p, baslik ?? string.Empty);
        if (!string.IsNullOrWhiteSpace(alt))
        {
            p = satir.Cells[0].AddParagraph();
            p.Format.Font.Size = 10.5;
            p.Format.SpaceBefore = 3;
            Yaz(p, alt);
        }
        if (sag.Count > 0)
        {
            // Bottom alignment lines the number and date up with the bottom of the title cell.
            satir.Cells[1].VerticalAlignment = VerticalAlignment.Bottom;
            foreach (var s in sag)
            {
                p = satir.Cells[1].AddParagraph();
                p.Format.Alignment = ParagraphAlignment.Right;
                p.Format.Font.Color = Soluk;
                Yaz(p, s);
            }
        }
        // Zeroing the outer paddings puts the title's left and right edges in line with paragraph
        // text.
        MetneHizala(t);
        Bitir(t);
        // Box mode returned early, so this always adds a 4 pt gap after the title.
        Ara(4);
    }

    /// <summary>Yan yana iki sütun; her lambda kendi sütununun alt yazıcısına yazar.</summary>
    public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag)
    {
        // Inside a box, the two columns are laid out inside a one-cell wrapper table.
        if (_kutuIci) { Sar(y => y.IkiSutun(sol, sag)); return; }
        Ara();
        // Two equal columns with a 12 pt spacer column between them. Example: 481.9 pt gives two
        // columns of about 234.9 pt.
        double sutun = (_genislik - IkiSutunAra) / 2;
        var t = YeniTablo(sutun, IkiSutunAra, sutun);
        // With paddings at zero, each child writer can use the full column width it is given.
        foreach (var c in t.Columns.Cast<Column>()) c.LeftPadding = c.RightPadding = 0;
        t.TopPadding = t.BottomPadding = 0;
        var satir = t.AddRow();
        // The children write into cells 0 and 2, and the middle cell stays empty as the gap. The
        // children are not in box mode, so their own Kutu calls work normally.
        sol(new BelgeYazici(satir.Cells[0].Elements, sutun, false));
        sag(new BelgeYazici(satir.Cells[2].Elements, sutun, false));
        Bitir(t);
    }

    /// <summary>Başlıklı, ince kenarlı kutu; lambda kutunun içine yazar.</summary>
    public void Kutu(string baslik, Action<BelgeYazici> icerik)
    {
        // A nested box is drawn inside a one-cell table of the outer box.
        if (_kutuIci) { Sar(y => y.Kutu(baslik, icerik)); return; }
        Ara();
        // The inner writer shares this writer's list and width, so the box's tables go straight
        // into the flow. Its title waits until the first table is created.
        var ic = new BelgeYazici(_hedef, _genislik, true, baslik ?? string.Empty);
        icerik(ic);
        // Creating a table sets _sonTablo, so the dereference below always has a table.
        if (ic._kutuBasligi != null) ic.Bitir(ic.YeniTablo(_genislik)); // içerik yok: yalnız başlık
        var son = ic._sonTablo!;
        // This happens when the only row is the title row, which YeniTablo created with KeepWith =
        // 1.
        if (son.Rows.Count == 1) son.Rows[0].KeepWith = 0; // izleyen satır yokken KeepWith MigraDoc'u bozar
        // Only the last table of the box gets the bottom border; earlier tables sit flush because
        // Ara adds no gaps in box mode.
        var sonSatir = son.Rows[son.Rows.Count - 1];
        sonSatir.Borders.Bottom.Width = 0.5;
        sonSatir.Borders.Bottom.Color = Cizgi;
        foreach (var c in sonSatir.Cells.Cast<Cell>())
        {
            c.Borders.Bottom.Width = 0.5;
            c.Borders.Bottom.Color = Cizgi;
        }
    }

    /// <summary>Etiket / değer tablosu; boş değer "—" olarak yazılır.</summary>
    public void TanimTablosu(IEnumerable<(string Etiket, string? Deger)> satirlar)
    {
        // The rows are listed once because they are read twice, once to measure and once to write.
        var liste = satirlar.ToList();
        if (liste.Count == 0) return;
        Ara();
        // The label column is the widest label plus paddings and 6 pt, clamped to between 22% and
        // 45% of the width. Example: at 481.9 pt the range is 106.0 to 216.9 pt, so a 60 pt label
        // gives 74 pt and is raised to 106.0 pt.
        double etiket = liste.Max(s => Olc(s.Etiket ?? string.Empty, TabloPunto)) + 2 * Pay + 6;
        etiket = Math.Clamp(etiket, _genislik * 0.22, _genislik * 0.45);
        var t = YeniTablo(etiket, _genislik - etiket);
        // In a box, the title row may already be row 0, making ilk equal to 1.
        int ilk = t.Rows.Count;
        for (int i = 0; i < liste.Count; i++)
        {
            var satir = t.AddRow();
            satir.TopPadding = satir.BottomPadding = 2.2;
            // Separator lines go only between rows, not under the last one.
            if (i < liste.Count - 1)
            {
                satir.Borders.Bottom.Width = 0.5;
                satir.Borders.Bottom.Color = InceCizgi;
            }
            var p = satir.Cells[0].AddParagraph();
            p.Format.Font.Color = Soluk;
            Yaz(p, liste[i].Etiket ?? string.Empty);
            Yaz(satir.Cells[1].AddParagraph(), string.IsNullOrWhiteSpace(liste[i].Deger) ? "—" : liste[i].Deger!);
        }
        // Box padding is added only to data rows, not to the title row.
        KutuIciBosluk(t, ilk);
        MetneHizala(t);
        Bitir(t);
    }

    /// <summary>Sağa yaslı toplamlar bloğu; her çağrı ayrı bir blok, son satır kalın.</summary>
    public void Toplamlar(params (string Etiket, string Deger)[] satirlar)
    {
        // There is no Sar wrap because the block is already a table and gets box borders through
        // YeniTablo and Bitir.
        if (satirlar.Length == 0) return;
        Ara();
        // Labels and values are measured as bold throughout.
        double etiket = satirlar.Max(s => Olc(s.Etiket ?? string.Empty, TabloPunto, true)) + 2 * Pay + 8;
        double deger = satirlar.Max(s => Olc(s.Deger ?? string.Empty, TabloPunto, true)) + 2 * Pay + 4;
        // Boş sol sütun en az kendi iç boşluğu kadar kalır (yoksa etiket tutarın üstüne taşar). Blok sığmıyorsa
        // tutar doğal genişliğinde kalır (en çok bloğun yarısı), etiket sarılır.
        double enGenis = _genislik - 2 * Pay;
        // The block width is the largest of label plus value, the previous block and 7.5 cm (about
        // 212.6 pt), capped at the width minus two paddings. Example: 90 + 70 = 160 gives 212.6
        // pt; a later block needing 250 pt gets 250 pt and raises _toplamBlok.
        double blok = Math.Min(Math.Max(Math.Max(etiket + deger, _toplamBlok), Unit.FromCentimeter(7.5).Point), enGenis);
        // This can only happen when the cap applied; the value is limited to half the block, and
        // the label takes the rest and wraps.
        if (etiket + deger > blok) deger = Math.Min(deger, blok / 2);
        etiket = blok - deger;
        _toplamBlok = blok;
        // The empty first column pushes the block to the right edge; the cap keeps it at least
        // 2·Pay wide.
        var t = YeniTablo(_genislik - blok, etiket, deger);
        int ilk = t.Rows.Count;
        for (int i = 0; i < satirlar.Length; i++)
        {
            bool son = i == satirlar.Length - 1;
            var satir = t.AddRow();
            satir.TopPadding = satir.BottomPadding = 2.2;
            // With several rows, the last row gets a darker rule above it; a single row gets no
            // rules at all.
            if (son && satirlar.Length > 1)
            {
                satir.TopPadding = 3;
                // Rules are drawn only under the label and value cells, never in the spacer
                // column.
                for (int c = 1; c <= 2; c++)
                {
                    satir.Cells[c].Borders.Top.Width = 0.75;
                    satir.Cells[c].Borders.Top.Color = Koyu;
                }
            }
            else if (!son)
            {
                for (int c = 1; c <= 2; c++)
                {
                    satir.Cells[c].Borders.Bottom.Width = 0.5;
                    satir.Cells[c].Borders.Bottom.Color = InceCizgi;
                }
            }
            var p = satir.Cells[1].AddParagraph();
            // The last row is bold; the other rows use the soft color.
            p.Format.Font.Bold = son;
            if (!son) p.Format.Font.Color = Soluk;
            Yaz(p, satirlar[i].Etiket ?? string.Empty);
            p = satir.Cells[2].AddParagraph();
            p.Format.Alignment = ParagraphAlignment.Right;
            p.Format.Font.Bold = son;
            Yaz(p, satirlar[i].Deger ?? string.Empty);
        }
        KutuIciBosluk(t, ilk);
        Bitir(t);
    }

    /// <summary>Küçük, soluk not paragrafı.</summary>
    public void Not(string metin)
    {
        // In a box, the note is wrapped in a one-cell table.
        if (_kutuIci) { Sar(y => y.Not(metin)); return; }
        // The gap before a note is 5 pt instead of the usual 7 pt.
        Ara(5);
        var p = _hedef.AddParagraph();
        p.Format.Font.Size = NotPunto;
        p.Format.Font.Color = Soluk;
        Yaz(p, metin ?? string.Empty);
    }

    /// <summary>Gövde paragrafı; <see cref="Hiza.IkiYana"/> iki yana yaslar.</summary>
    public void Paragraf(string metin, Hiza hiza = Hiza.Sol)
    {
        if (_kutuIci) { Sar(y => y.Paragraf(metin, hiza)); return; }
        Ara();
        var p = _hedef.AddParagraph();
        p.Format.LineSpacingRule = LineSpacingRule.Multiple;
        p.Format.LineSpacing = 1.2;
        // Sol and any unlisted value align left.
        p.Format.Alignment = hiza switch
        {
            Hiza.Orta => ParagraphAlignment.Center,
            Hiza.Sag => ParagraphAlignment.Right,
            Hiza.IkiYana => ParagraphAlignment.Justify,
            _ => ParagraphAlignment.Left,
        };
        Yaz(p, metin ?? string.Empty);
    }

    /// <summary>Yan yana imza blokları: görev, imza çizgisi, altında ad.</summary>
    public void Imzalar(params Imza[] imzalar)
    {
        // The empty check comes before Sar, so a box never gets an empty wrapper table.
        if (imzalar.Length == 0) return;
        if (_kutuIci) { Sar(y => y.Imzalar(imzalar)); return; }
        Ara(24);
        // The columns are equal. Example: three signatures on 481.9 pt get about 160.6 pt each.
        double sutun = _genislik / imzalar.Length;
        var t = YeniTablo(Enumerable.Repeat(sutun, imzalar.Length).ToArray());
        var satir = t.AddRow();
        for (int i = 0; i < imzalar.Length; i++)
        {
            var hucre = satir.Cells[i];
            var p = hucre.AddParagraph();
            p.Format.Alignment = ParagraphAlignment.Center;
            p.Format.Font.Bold = true;
            Yaz(p, imzalar[i].Baslik ?? string.Empty);

            p = hucre.AddParagraph();
            p.Format.Alignment = ParagraphAlignment.Center;
            // The 1.6 cm space above is room for the signature; the signature line is the top
            // border of the name paragraph.
            p.Format.SpaceBefore = Unit.FromCentimeter(1.6);
            // The indent is the smaller of 1 cm (about 28.3 pt) and 15% of the column, so the line
            // is shorter than the column. Example: a 160.6 pt column gives 24.1 pt on each side.
            p.Format.LeftIndent = p.Format.RightIndent = Math.Min(Unit.FromCentimeter(1).Point, sutun * 0.15);
            p.Format.Borders.Top.Width = 0.5;
            p.Format.Borders.Top.Color = Koyu;
            p.Format.Borders.DistanceFromTop = 3;
            p.Format.Font.Color = Soluk;
            // A blank name becomes a space, so the paragraph that carries the line still has text.
            Yaz(p, string.IsNullOrWhiteSpace(imzalar[i].Ad) ? " " : imzalar[i].Ad!);
        }
        Bitir(t);
    }

    /// <summary>Belgeyi PDF olarak yazar; klasörü yoksa açar. Yalnız en üstteki yazıcıda çağrılır.</summary>
    public void PdfKaydet(string yol)
    {
        if (_belge == null) throw new InvalidOperationException("PdfKaydet yalnız en üstteki belge yazıcısında çağrılabilir.");
        string tam = Path.GetFullPath(yol);
        string? klasor = Path.GetDirectoryName(tam);
        // A path with no directory part creates no directory.
        if (!string.IsNullOrEmpty(klasor)) Directory.CreateDirectory(klasor);
        // True requests Unicode text encoding; a copy of the document is rendered, leaving _belge
        // as it was built.
        var cizici = new PdfDocumentRenderer(true) { Document = _belge.Clone() };
        cizici.RenderDocument();
        cizici.PdfDocument.Save(tam);
    }

    /// <summary>
    /// Başlık satırı gri bantlı, ince kenarlı veri tablosu (<c>BelgeServisi.TabloYaz</c> buraya gelir).
    /// Sütun genişlikleri başlık ve içerik uzunluklarından seçilir; metin sütunları artan yeri alır.
    /// </summary>
    internal void TabloYaz(IReadOnlyList<string> basliklar, IReadOnlyList<IReadOnlyList<string>> satirlar, ISet<int> sagaYasli)
    {
        // The column count is the larger of the header count and the longest row; short rows are
        // padded with empty cells through Hucre, and zero columns writes nothing.
        int n = Math.Max(basliklar.Count, satirlar.Count == 0 ? 0 : satirlar.Max(s => s.Count));
        if (n == 0) return;
        Ara();
        string Hucre(IReadOnlyList<string> s, int i) => i < s.Count ? s[i] ?? string.Empty : string.Empty;

        // Doğal genişlik: en uzun satır; en az genişlik: en uzun sözcük (sayı sütunlarında doğal genişlik).
        var dogal = new double[n];
        var enAz = new double[n];
        for (int i = 0; i < n; i++)
        {
            string b = i < basliklar.Count ? basliklar[i] ?? string.Empty : string.Empty;
            // Headers are measured bold at header size, and cells at table size.
            dogal[i] = Olc(b, BaslikPunto, true);
            enAz[i] = EnUzunSozcuk(b, BaslikPunto, true);
            foreach (var s in satirlar)
            {
                dogal[i] = Math.Max(dogal[i], Olc(Hucre(s, i), TabloPunto));
                enAz[i] = Math.Max(enAz[i], EnUzunSozcuk(Hucre(s, i), TabloPunto));
            }
            // A right-aligned column's minimum equals its natural width, so numbers are never
            // wrapped by the width solver.
            dogal[i] += 2 * Pay + 3;
            enAz[i] = sagaYasli.Contains(i) ? dogal[i] : enAz[i] + 2 * Pay + 3;
        }
        var gen = SutunGenislikleri(dogal, enAz, sagaYasli, _genislik);

        var t = YeniTablo(gen);
        // This is 1 when a box title row was added, otherwise 0.
        int baslikSirasi = t.Rows.Count;
        // Başlık satırları (kutu başlığı da) her sayfada yinelenir; yalnız başlıktan oluşan tablo MigraDoc'ta çizilemez.
        bool yinele = satirlar.Count > 0;
        // The box title row also repeats on each page, but only when there are data rows.
        foreach (var r in t.Rows.Cast<Row>()) r.HeadingFormat = yinele;
        t.Borders.Width = 0.5;
        t.Borders.Color = Cizgi;
        var bas = t.AddRow();
        bas.HeadingFormat = yinele;
        bas.Shading.Color = Bant;
        bas.TopPadding = bas.BottomPadding = 2.5;
        bas.Format.Font.Bold = true;
        bas.Format.Font.Size = BaslikPunto;
        for (int i = 0; i < n; i++)
        {
            var p = bas.Cells[i].AddParagraph();
            if (sagaYasli.Contains(i)) p.Format.Alignment = ParagraphAlignment.Right;
            Yaz(p, i < basliklar.Count ? basliklar[i] ?? string.Empty : string.Empty);
        }
        foreach (var s in satirlar)
        {
            var satir = t.AddRow();
            satir.TopPadding = satir.BottomPadding = 2.5;
            for (int i = 0; i < n; i++)
            {
                var p = satir.Cells[i].AddParagraph();
                if (sagaYasli.Contains(i)) p.Format.Alignment = ParagraphAlignment.Right;
                Yaz(p, Hucre(s, i));
            }
        }
        // Starting at baslikSirasi skips the box title row and draws explicit cell borders on the
        // header and data rows only.
        for (int r = baslikSirasi; r < t.Rows.Count; r++)
            foreach (var c in t.Rows[r].Cells.Cast<Cell>())
            {
                foreach (var k in new[] { c.Borders.Top, c.Borders.Bottom, c.Borders.Left, c.Borders.Right })
                {
                    k.Width = 0.5;
                    k.Color = Cizgi;
                }
            }
        Bitir(t);
    }

    /// <summary>
    /// Chooses widths in three cases: everything fits at natural width, even the minimums do not
    /// fit, or a shared cap is found that narrows the widest columns first.
    /// </summary>
    private static double[] SutunGenislikleri(double[] dogal, double[] enAz, ISet<int> sagaYasli, double toplam)
    {
        int n = dogal.Length;
        var gen = new double[n];
        double d = dogal.Sum();
        // The spare width goes to text columns in proportion to their natural width. Example:
        // natural widths 100 and 50 with column 1 right-aligned and 200 available gives 150 and
        // 50.
        if (d <= toplam)
        {
            // Artan yer metin (sağa yaslı olmayan) sütunlara, doğal genişlikleriyle orantılı dağıtılır.
            var esnek = Enumerable.Range(0, n).Where(i => !sagaYasli.Contains(i)).ToList();
            // If every column is right-aligned, all columns share the spare width.
            if (esnek.Count == 0) esnek = Enumerable.Range(0, n).ToList();
            double pay = esnek.Sum(i => dogal[i]);
            for (int i = 0; i < n; i++) gen[i] = dogal[i] + (esnek.Contains(i) ? (toplam - d) * dogal[i] / pay : 0);
            return gen;
        }
        // The minimums are scaled down proportionally. Example: minimums 300 and 300 with 480
        // available give 240 each, so words may overflow.
        double a = enAz.Sum();
        if (a >= toplam)
        {
            for (int i = 0; i < n; i++) gen[i] = toplam * enAz[i] / a;
            return gen;
        }
        // Sığmıyorsa en geniş sütunlar önce daraltılır (ortak bir üst sınırla); kısa sütunlar kırılmaz.
        double Toplam(double ust) => Enumerable.Range(0, n).Sum(i => Math.Max(enAz[i], Math.Min(dogal[i], ust)));
        double alt = 0, ustSinir = dogal.Max();
        // Sixty bisection steps over the range from 0 to the widest natural width leave alt as the
        // largest cap whose total still fits.
        for (int k = 0; k < 60; k++)
        {
            double orta = (alt + ustSinir) / 2;
            if (Toplam(orta) > toplam) ustSinir = orta; else alt = orta;
        }
        for (int i = 0; i < n; i++) gen[i] = Math.Max(enAz[i], Math.Min(dogal[i], alt));
        // The leftover from bisection goes to the widest column, so the widths sum exactly to
        // toplam. Example: natural widths 300, 200, 50, minimums 80, 60, 50 and 400 available give
        // 175, 175, 50.
        int genis = Array.IndexOf(gen, gen.Max());
        gen[genis] += toplam - gen.Sum();
        return gen;
    }

    /// <summary>Öğeler arasına boşluk koyar (kutu içinde tablolar bitişik durur).</summary>
    private void Ara(double punto = Aralik)
    {
        // A spacer is skipped before a writer's first block and always in box mode, but _bos is
        // cleared either way.
        if (!_bos && !_kutuIci)
        {
            var p = _hedef.AddParagraph();
            p.Format.LineSpacingRule = LineSpacingRule.Exactly;
            p.Format.LineSpacing = punto;
            // The spacer is an empty paragraph exactly punto high, with a font size no larger than
            // body size.
            p.Format.Font.Size = Math.Min(punto, GovdePunto);
        }
        _bos = false;
    }

    /// <summary>Yeni tablo; kutu içindeyse yan kenarları ve (ilkse) kutu başlığı satırı eklenir.</summary>
    private Table YeniTablo(params double[] genislikler)
    {
        var t = _hedef.AddTable();
        t.Format.Font.Size = TabloPunto;
        t.LeftPadding = t.RightPadding = Pay;
        t.TopPadding = t.BottomPadding = 1.5;
        t.Rows.LeftIndent = 0;
        foreach (var g in genislikler)
        {
            var c = t.AddColumn(Unit.FromPoint(g));
            c.LeftPadding = c.RightPadding = Pay;
        }
        // Only the first table in a box gets the title row, because the title is cleared below.
        if (_kutuIci && _kutuBasligi != null)
        {
            var satir = t.AddRow();
            // KeepWith keeps the title row on the same page as the row that follows it.
            satir.KeepWith = 1;
            satir.Shading.Color = KutuBant;
            satir.TopPadding = satir.BottomPadding = 3;
            satir.Borders.Top.Width = satir.Borders.Bottom.Width = 0.5;
            satir.Borders.Top.Color = satir.Borders.Bottom.Color = Cizgi;
            var hucre = satir.Cells[0];
            // The title cell spans all columns of this table.
            hucre.MergeRight = genislikler.Length - 1;
            var p = hucre.AddParagraph();
            p.Format.Font.Bold = true;
            p.Format.Font.Size = BaslikPunto;
            Yaz(p, _kutuBasligi);
            _kutuBasligi = null;
        }
        _sonTablo = t;
        return t;
    }

    /// <summary>Kutu içinde yan kenarları hücrelere işler.</summary>
    private void Bitir(Table t)
    {
        // Outside box mode, tables are borderless and nothing is changed.
        if (!_kutuIci) return;
        int son = t.Columns.Count - 1;
        foreach (var satir in t.Rows.Cast<Row>())
        {
            var sol = satir.Cells[0];
            sol.Borders.Left.Width = 0.5;
            sol.Borders.Left.Color = Cizgi;
            // In the title row, the first cell is merged across the row, so it takes the right
            // border; the last cell also gets one.
            var sag = sol.MergeRight > 0 ? sol : satir.Cells[son];
            sag.Borders.Right.Width = 0.5;
            sag.Borders.Right.Color = Cizgi;
            if (sag != satir.Cells[son])
            {
                satir.Cells[son].Borders.Right.Width = 0.5;
                satir.Cells[son].Borders.Right.Color = Cizgi;
            }
        }
    }

    /// <summary>Kenarsız tabloda (kutu dışında) metin kenarlarını paragraflarla hizalar.</summary>
    private void MetneHizala(Table t)
    {
        // In box mode, the paddings stay so text keeps clear of the box edges.
        if (_kutuIci) return;
        t.Columns[0].LeftPadding = 0;
        t.Columns[t.Columns.Count - 1].RightPadding = 0;
    }

    /// <summary>Kutu içinde, kutu kenarından içeri ilk ve son satırlara biraz boşluk.</summary>
    private void KutuIciBosluk(Table t, int ilk)
    {
        // Does nothing outside box mode or when there are no rows after ilk; otherwise it adds 3
        // pt above the first data row and below the last row.
        if (!_kutuIci || t.Rows.Count <= ilk) return;
        t.Rows[ilk].TopPadding = t.Rows[ilk].TopPadding.Point + 3;
        var son = t.Rows[t.Rows.Count - 1];
        son.BottomPadding = son.BottomPadding.Point + 3;
    }

    /// <summary>Kutu içinde tablo olmayan öğeyi kutu genişliğinde tek hücreli bir tabloya sarar.</summary>
    private void Sar(Action<BelgeYazici> yaz)
    {
        // The child writer is not in box mode and is given the cell width minus both paddings, so
        // the wrapped call takes its normal path.
        var t = YeniTablo(_genislik);
        var satir = t.AddRow();
        satir.TopPadding = satir.BottomPadding = 5;
        yaz(new BelgeYazici(satir.Cells[0].Elements, _genislik - 2 * Pay, false));
        Bitir(t);
    }

    // ---- **kalın** ve \n ayrıştırma ----

    /// <summary>Metni satırlara, satırları (parça, kalın mı) dizilerine böler. Eşsiz kalan "**" olduğu gibi yazılır.</summary>
    internal static List<List<(string Metin, bool Kalin)>> Ayristir(string metin)
    {
        // Starts with one empty line, so empty input yields one empty line.
        var satirlar = new List<List<(string, bool)>> { new() };
        // CRLF and lone CR become LF before splitting on "**"; pieces at odd indexes are bold.
        // Example: "a **b** c" gives "a " regular, "b" bold and " c" regular.
        var parcalar = (metin ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split("**");
        // An even piece count means the final "**" has no partner, so the last piece gets "**"
        // back and is written regular. Example: "x **y" gives "x " and "**y", both regular.
        bool eslesmemis = parcalar.Length % 2 == 0;
        for (int i = 0; i < parcalar.Length; i++)
        {
            string s = parcalar[i];
            bool kalin = i % 2 == 1;
            if (eslesmemis && i == parcalar.Length - 1)
            {
                s = "**" + s;
                kalin = false;
            }
            var bolum = s.Split('\n');
            for (int j = 0; j < bolum.Length; j++)
            {
                // A line break inside a bold span starts a new line, and the span stays bold on
                // that line.
                if (j > 0) satirlar.Add(new());
                // Empty pieces are skipped, so a blank line remains as an empty list.
                if (bolum[j].Length > 0) satirlar[^1].Add((bolum[j], kalin));
            }
        }
        return satirlar;
    }

    /// <summary>
    /// Writes the lines separated by line breaks, with bold parts as formatted text.
    /// </summary>
    private static void Yaz(Paragraph p, string metin)
    {
        var satirlar = Ayristir(metin);
        for (int i = 0; i < satirlar.Count; i++)
        {
            if (i > 0) p.AddLineBreak();
            foreach (var (s, kalin) in satirlar[i])
            {
                if (kalin) p.AddFormattedText(s, TextFormat.Bold);
                else p.AddText(s);
            }
        }
    }

    // ---- ölçüm ----

    private static readonly object OlcuKilidi = new();
    /// <summary>
    /// The measure context and the font cache are created lazily and shared by all writers; the
    /// lock guards both because a Dictionary is not safe for concurrent use.
    /// </summary>
    private static XGraphics? _olcu;
    private static readonly Dictionary<(double, bool), XFont> Fontlar = new();

    private static double Genislik(string s, double punto, bool kalin)
    {
        // An empty string returns 0 without taking the lock.
        if (s.Length == 0) return 0;
        lock (OlcuKilidi)
        {
            _olcu ??= XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
            if (!Fontlar.TryGetValue((punto, kalin), out var f))
                Fontlar[(punto, kalin)] = f = new XFont(Aile, punto, kalin ? XFontStyle.Bold : XFontStyle.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));
            return _olcu.MeasureString(s, f).Width;
        }
    }

    /// <summary>En uzun satırın genişliği (pt).</summary>
    private static double Olc(string metin, double punto, bool hepKalin = false) =>
        Ayristir(metin).Select(st => st.Sum(x => Genislik(x.Metin, punto, hepKalin || x.Kalin))).DefaultIfEmpty(0).Max();

    /// <summary>
    /// Gives the widest space-separated word of any line, with hepKalin forcing bold; empty text
    /// gives 0. A word split by a bold boundary is measured as two words.
    /// </summary>
    private static double EnUzunSozcuk(string metin, double punto, bool hepKalin = false) =>
        Ayristir(metin).SelectMany(st => st).SelectMany(x => x.Metin.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => Genislik(w, punto, hepKalin || x.Kalin))).DefaultIfEmpty(0).Max();
}

/// <summary>İmza bloğu: görev başlığı ve (varsa) çizginin altındaki ad.</summary>
public sealed record Imza(string Baslik, string? Ad = null);

/// <summary>Paragraf hizası; <see cref="IkiYana"/> iki yana yaslı.</summary>
public enum Hiza { Sol, Orta, Sag, IkiYana }
