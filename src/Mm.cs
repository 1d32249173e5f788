/*
 * Implements an accounting office's work rules as static hooks and helpers over Kayit records read
 * and written through Uygulama. It covers period codes and due-date arithmetic, monthly document
 * packages with a reminder ladder, a message queue, official notices, staff filing requests,
 * office invoices with a per-client ledger, repeating tasks and an AES-GCM password vault. Record
 * types pair an ...Once method, which normalises a record and derives fields before saving, with a
 * ...Sonra method that reacts afterwards by queuing messages, recomputing the ledger or opening
 * follow-up records. Period codes flow through DonemCoz and DonemNormalle into SonTarih,
 * AcilacakDonem and the month-opening plan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using CY.Veri;

namespace MusavirMasa;

/// <summary>
/// Mali müşavir bürosu iş takip motoru: dönem işleri, belge paketleri, beyan/ödeme takibi,
/// tebligat, SGK bildirim talebi, büro faturası ve şifre kasası.
/// </summary>
public static class Mm
{
    /// <summary>
    /// Fixed action labels passed to app.KayitEkle for the audit entries written by MukellefSonra,
    /// SureUzat, PersonelSonra, SifreGoster and DonemAcUygula.
    /// </summary>
    public static class Islem
    {
        public const string MukellefAyrildi = "Mükellef ayrıldı";
        public const string SureUzatmasi = "GİB süre uzatması";
        public const string GecikmeliTalep = "Gecikmeli SGK talebi";
        public const string SifreGoruntulendi = "Şifre görüntülendi";
        public const string DonemAcildi = "Dönem açıldı";
        public const string TahakkukEslestirme = "Tahakkuk eşleştirme";
    }

    // ------------------------------------------------------------------
    // SABİTLER
    // ------------------------------------------------------------------

    /// <summary>Beyan türü kodu → etiket.</summary>
    public static readonly IReadOnlyDictionary<string, string> BeyanKodlari = Sozluk(
        ("kdv1", "KDV 1 (aylık)"), ("kdv2", "KDV 2 (sorumlu sıfatıyla)"), ("muhsgk", "Muhtasar ve Prim Hizmet (MUHSGK)"),
        ("damga", "Damga vergisi"), ("gecici", "Geçici vergi"), ("yillik_gv", "Yıllık gelir vergisi"),
        ("kurumlar", "Kurumlar vergisi"), ("edefter", "e-Defter berat yükleme"));

    /// <summary>
    /// Client type codes. PaketSatirlari matches a client's tur against a document type's
    /// uygulanan_turler list using these codes, and TarifeSinifi treats ltd, as and kooperatif as
    /// company bookkeeping.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> MukellefTurleri = Sozluk(
        ("sahis_isletme", "Şahıs işletmesi"), ("serbest_meslek", "Serbest meslek"), ("basit_usul", "Basit usul"),
        ("ltd", "Limited şirket"), ("as", "Anonim şirket"), ("kooperatif", "Kooperatif"),
        ("dernek_vakif", "Dernek / vakıf iktisadi işletmesi"), ("diger", "Diğer"));

    /// <summary>
    /// Period-job statuses in working order. IsOnce derives beyan_verildi, tahakkuk_gonderildi and
    /// odendi from the accrual and payment fields, and it leaves muaf jobs at muaf.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> IsDurumlari = Sozluk(
        ("belge_bekleniyor", "Belge bekleniyor"), ("kayitta", "Kayıtta"), ("kontrolde", "Kontrolde"),
        ("beyan_verildi", "Beyan verildi"), ("tahakkuk_gonderildi", "Tahakkuk gönderildi"), ("odendi", "Ödendi"),
        ("muaf", "Muaf / yok"));

    /// <summary>
    /// Colour for each status, read by IsRengi. IsRengi replaces it with kirmizi when the job is
    /// overdue, and an unknown status falls back to gri through Sec.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> IsRenkleri = Sozluk(
        ("belge_bekleniyor", "gri"), ("kayitta", "mavi"), ("kontrolde", "mor"), ("beyan_verildi", "turkuaz"),
        ("tahakkuk_gonderildi", "sari"), ("odendi", "yesil"), ("muaf", "gri"));

    /// <summary>
    /// Statuses that count as still open. IsGecikti and KalanGun only consider jobs in these,
    /// IsOnce promotes them to beyan_verildi when an accrual arrives, and MukellefSonra turns them
    /// into muaf. The UPDATE in MukellefSonra repeats these three values literally, so the two
    /// places must change together.
    /// </summary>
    public static readonly string[] AcikDurumlar = { "belge_bekleniyor", "kayitta", "kontrolde" };

    /// <summary>
    /// Template codes. MesajMetni has its own branches for eksik_belge, eksik_belge_2, tahakkuk,
    /// tebligat and personel. Every other code, including odeme_hatirlatma, buro_ucreti and genel,
    /// goes to its default branch built from MesajEki.Konu and Icerik.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Sablonlar = Sozluk(
        ("eksik_belge", "Eksik belge (1. hatırlatma)"), ("eksik_belge_2", "Eksik belge (2. hatırlatma)"),
        ("tahakkuk", "Vergi / SGK ödeme bildirimi"), ("odeme_hatirlatma", "Ödeme vadesi hatırlatma"),
        ("buro_ucreti", "Büro ücreti"), ("tebligat", "Tebligat bildirimi"), ("personel", "Personel / SGK"),
        ("genel", "Genel"));

    /// <summary>
    /// Labels for the three step codes HatirlatmaAdimi returns, in the order the package reminder
    /// counter walks through them.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> HatirlatmaAdimlari = Sozluk(
        ("eksik_belge", "1. hatırlatma"), ("eksik_belge_2", "2. hatırlatma"), ("eskalasyon", "Sorumluya eskalasyon"));

    /// <summary>Tahakkuk PDF'inde aranan anahtar (ASCII büyük) → beyan_turu.kod.</summary>
    public static readonly (string Anahtar, string Kod)[] TahakkukAnahtarlari =
    {
        ("MUHTASAR", "muhsgk"), ("MUHSGK", "muhsgk"), ("DAMGA", "damga"), ("GECICI", "gecici"),
        ("KDV2", "kdv2"), ("KDV", "kdv1"),
    };

    /// <summary>Tarife sınıfları; tutarlar sektör ayarı tarife_* ile değiştirilebilir.</summary>
    public static readonly IReadOnlyDictionary<string, string> TarifeSiniflari = Sozluk(
        ("bilanco_ltd_as", "Bilanço (şirket)"), ("bilanco_sahis", "Bilanço (şahıs)"), ("isletme", "İşletme"),
        ("serbest_meslek", "Serbest meslek"), ("basit_usul", "Basit usul"));
    /// <summary>
    /// Fallback amounts for each tariff class, used by AsgariUcret when the sector setting
    /// tarife_&lt;class&gt; supplies nothing. The keys must cover every value TarifeSinifi can
    /// return, because the dictionary indexer throws for a missing key.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, decimal> TarifeVarsayilan = new Dictionary<string, decimal>(StringComparer.Ordinal)
    {
        ["bilanco_ltd_as"] = 14000m, ["bilanco_sahis"] = 12000m, ["isletme"] = 6500m,
        ["serbest_meslek"] = 6500m, ["basit_usul"] = 2600m,
    };

    /// <summary>
    /// Default holiday text that Tatiller reads when the resmi_tatiller setting is absent. Only the
    /// date at the start of each line is used; the names after it are ignored by the holiday
    /// pattern.
    /// </summary>
    public const string VarsayilanTatiller = "2026-01-01 Yılbaşı\n2026-03-20 Ramazan Bayramı 1. gün\n2026-03-21 Ramazan Bayramı 2. gün\n2026-03-22 Ramazan Bayramı 3. gün\n2026-04-23 Ulusal Egemenlik ve Çocuk Bayramı\n2026-05-01 Emek ve Dayanışma Günü\n2026-05-19 Atatürk'ü Anma, Gençlik ve Spor Bayramı\n2026-05-27 Kurban Bayramı 1. gün\n2026-05-28 Kurban Bayramı 2. gün\n2026-05-29 Kurban Bayramı 3. gün\n2026-05-30 Kurban Bayramı 4. gün\n2026-07-15 Demokrasi ve Millî Birlik Günü\n2026-08-30 Zafer Bayramı\n2026-10-29 Cumhuriyet Bayramı\n2027-01-01 Yılbaşı\n2027-03-09 Ramazan Bayramı 1. gün\n2027-03-10 Ramazan Bayramı 2. gün\n2027-03-11 Ramazan Bayramı 3. gün\n2027-04-23 Ulusal Egemenlik ve Çocuk Bayramı\n2027-05-01 Emek ve Dayanışma Günü\n2027-05-16 Kurban Bayramı 1. gün\n2027-05-17 Kurban Bayramı 2. gün\n2027-05-18 Kurban Bayramı 3. gün\n2027-05-19 Kurban Bayramı 4. gün / 19 Mayıs\n2027-07-15 Demokrasi ve Millî Birlik Günü\n2027-08-30 Zafer Bayramı\n2027-10-29 Cumhuriyet Bayramı";
    /// <summary>
    /// Serialises GizliAnahtar, so concurrent first calls in this process cannot each write a
    /// different key file.
    /// </summary>
    private static readonly object KasaKilit = new();

    /// <summary>
    /// Matches a run of exactly 10 or 11 digits that touches no other digit; the lookarounds stop a
    /// longer number from yielding a slice. TahakkukSatiri uses it to extract the identifier, and
    /// again to blank it out before it searches for an amount.
    /// </summary>
    private static readonly Regex VknRx = new("(?<![0-9])([0-9]{10}|[0-9]{11})(?![0-9])", RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures day, month and year in that order. TahakkukSatiri reorders groups 3, 2 and 1 into
    /// year-month-day text and copies the digits without checking their ranges.
    /// </summary>
    private static readonly Regex NoktaliTarihRx = new("([0-9]{2})\\.([0-9]{2})\\.([0-9]{4})", RegexOptions.CultureInvariant);
    /// <summary>
    /// Capture-free forms used only to blank dates out of a line, so date digits cannot be read as
    /// an amount.
    /// </summary>
    private static readonly Regex NoktaliTarihSilRx = new("[0-9]{2}\\.[0-9]{2}\\.[0-9]{4}", RegexOptions.CultureInvariant);
    /// <summary>
    /// The optional day part means this pattern also blanks a bare year-month, such as a period
    /// code printed on the line.
    /// </summary>
    private static readonly Regex IsoTarihSilRx = new("[0-9]{4}-[0-9]{2}(-[0-9]{2})?", RegexOptions.CultureInvariant);
    /// <summary>
    /// The three alternatives are tried in order at each position. They are dot-thousands with
    /// comma decimals (12.345,67), plain comma decimals (12345,67), and dot decimals with exactly
    /// two digits not followed by another digit (12345.67).
    /// </summary>
    private static readonly Regex TutarRx = new("([0-9]{1,3}(?:\\.[0-9]{3})*,[0-9]{2}|[0-9]+,[0-9]{2}|[0-9]+\\.[0-9]{2}(?![0-9]))", RegexOptions.CultureInvariant);
    /// <summary>
    /// Anchored patterns for the three period code forms DonemCoz accepts: year-month, year-Qn and
    /// a bare four-digit year.
    /// </summary>
    private static readonly Regex AylikRx = new("^([0-9]{4})-([0-9]{2})$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The pattern itself limits the quarter digit to 1–4, so DonemCoz needs no range check for it.
    /// AylikRx, by contrast, accepts months 00–99, and DonemCoz filters those out.
    /// </summary>
    private static readonly Regex CeyrekRx = new("^([0-9]{4})-Q([1-4])$", RegexOptions.CultureInvariant);
    private static readonly Regex YilRx = new("^([0-9]{4})$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Parsed holiday sets keyed by the exact settings text, so a changed setting creates a new
    /// entry instead of altering an old one. Tatiller reads and writes it only while holding
    /// TatilKilit.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> TatilOnbellegi = new(StringComparer.Ordinal);
    private static readonly object TatilKilit = new();
    /// <summary>
    /// Groups 1–3 capture the year-month-day form and groups 4–6 capture the day.month.year form.
    /// Tatiller tells them apart by checking whether group 1 is empty.
    /// </summary>
    private static readonly Regex TatilRx = new("([0-9]{4})-([0-9]{2})-([0-9]{2})|([0-9]{2})\\.([0-9]{2})\\.([0-9]{4})", RegexOptions.CultureInvariant);

    // ------------------------------------------------------------------
    // BELGE PAKETLERİ
    // ------------------------------------------------------------------

    /// <summary>Dönemin belge teslim son günü (ertesi ayın belge_teslim_gunu'sü, varsayılan 5).</summary>
    public static string TeslimSonGun(Kayit m, string ay)
    {
        // Parses the period, then asks AyTarih for day gun of month Ay+1. AyTarih rolls month 13
        // into the next year and clamps days past the month end. Example: period month 12 with
        // belge_teslim_gunu 5 gives next year, month 01, day 05. A zero setting becomes 5 and a
        // negative one becomes 1. An unparseable period throws Hata.
        var d = DonemCoz(ay) ?? throw new Hata($"Geçersiz dönem: {ay}");
        var gun = m.Tam("belge_teslim_gunu");
        return AyTarih(d.Yil, d.Ay + 1, (int)Math.Max(1, gun == 0 ? 5 : gun));
    }

    /// <summary>Mükellefin türüne ve çalışan durumuna göre belge paketi satırları.</summary>
    public static List<Kayit> PaketSatirlari(Uygulama app, Kayit m)
    {
        var satirlar = new List<Kayit>();
        // Active document types are read in sira order, then id order, so package rows keep that
        // display order.
        foreach (var t in app.Listele("belge_turu", new Kosul { ["aktif"] = 1 }, "sira ASC, id ASC"))
        {
            var tur = t.Metin("uygulanan_turler");
            // An empty uygulanan_turler list, or one holding only blank or 0 entries, applies to
            // every client type. Otherwise the client's tur must appear in it exactly.
            var uygulanan = tur.Split(',').Where(s => s.Length > 0 && s != "0").ToList();
            if (uygulanan.Count > 0 && !uygulanan.Contains(m.Metin("tur"))) continue;
            // Document types flagged sadece_calisan_varsa are skipped for clients whose
            // calisan_sayisi is zero.
            if (!t.Bos("sadece_calisan_varsa") && m.Tam("calisan_sayisi") == 0) continue;
            // Every row starts as eksik and copies the type's default mandatory flag. PaketDurumu
            // later counts only rows whose zorunlu is set.
            satirlar.Add(new Kayit { ["belge_turu_id"] = t.Id, ["zorunlu"] = t.Tam("varsayilan_zorunlu"), ["kalem_durum"] = "eksik" });
        }
        return satirlar;
    }

    /// <summary>Zorunlu kalemlerden paket durumu, yüzde ve gecikme günü (tamam/gecikti/kismi/bekliyor).</summary>
    public static Kayit PaketDurumu(Kayit p, IEnumerable<Kayit> satirlar)
    {
        // Only mandatory rows count. A row with no kalem_durum is treated as eksik, and both
        // alindi and bu_ay_yok count as done.
        var istenen = satirlar.Where(s => !s.Bos("zorunlu")).ToList();
        var tamam = istenen.Count(s => { var d = s["kalem_durum"] == null ? "eksik" : s.Metin("kalem_durum"); return d == "alindi" || d == "bu_ay_yok"; });
        // Rounds the percentage with halves away from zero. Example: 2 of 3 mandatory rows done
        // gives 66.67, stored as 67, and 1 of 8 gives 12.5, stored as 13. With no mandatory rows
        // the package is at 100 and therefore tamam.
        var yuzde = istenen.Count > 0 ? (int)Yuvarla(100m * tamam / istenen.Count, 0) : 100;
        var bugun = Tr.Bugun();
        // A package without a due day falls back to the bugun value. Once(bugun, bugun) is false,
        // so such a package is never gecikti.
        var teslimSon = p["teslim_son_gun"] == null ? bugun : p.Metin("teslim_son_gun");
        string durum;
        // An existing completion date is kept, so re-evaluating a finished package does not move
        // it. The else branch clears the date as soon as a mandatory row is reopened.
        if (yuzde >= 100) { durum = "tamam"; if (p.Bos("tamamlanma_tarihi")) p["tamamlanma_tarihi"] = bugun; }
        else
        {
            p["tamamlanma_tarihi"] = null;
            // Once compares year-month-day text ordinally, which orders the strings by date.
            // Lateness takes precedence over partial progress, and kismi needs a percentage that
            // rounds above zero. Example: 1 of 300 rows rounds to 0 and stays bekliyor.
            durum = Once(teslimSon, bugun) ? "gecikti" : (yuzde > 0 ? "kismi" : "bekliyor");
        }
        p["tamamlanma_yuzde"] = yuzde;
        p["durum"] = durum;
        // Tr.GunFarki runs from the due day to the completion date for finished packages, and to
        // bugun for the rest. The result is clamped at zero, so early packages show 0.
        p["gecikme_gun"] = Math.Max(0, Tr.GunFarki(teslimSon, p.Bos("tamamlanma_tarihi") ? bugun : p.Metin("tamamlanma_tarihi")));
        return p;
    }

    /// <summary>
    /// Pre-save hook for a package. It requires an existing client, forces the period to a single
    /// month, and rejects a second package for the same client and month. It then derives the due
    /// day, the responsible user and the status before returning the record.
    /// </summary>
    public static Kayit PaketOnce(Kayit p, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        var m = p.Bos("mukellef_id") ? null : app.Bul("mukellef", p.Tam("mukellef_id"));
        if (m == null) throw new Hata("Mükellef seçin.");
        // With aylik, DonemNormalle returns the code unchanged only for year-month input. Quarter
        // and year codes give null, which leads to the Hata below.
        var donem = DonemNormalle(Metin(p["donem"]), "aylik");
        if (donem == null) throw new Hata("Belge paketi dönemi bir ay olmalıdır (ör. 2026-09).");
        p["donem"] = donem;

        // On edit, the record's own id is excluded so that saving an unchanged package does not
        // collide with itself. The parameter array must match the placeholder count in both forms
        // of the query.
        var mevcut = app.Db.Deger("SELECT `id` FROM `belge_paketi` WHERE `mukellef_id` = ? AND `donem` = ?" + (eski != null ? " AND `id` <> ?" : string.Empty),
            eski != null ? new object[] { m.Id, donem, eski.Id } : new object[] { m.Id, donem });
        if (Cevir.Bool(mevcut)) throw new Hata($"Bu mükellefin {DonemEtiket(donem)} belge paketi zaten var.");

        // The due day is recomputed for new packages, when the field was cleared, or when the
        // period or client changed. Otherwise a manually edited due day survives the save.
        if (eski == null || p.Bos("teslim_son_gun") || eski.Metin("donem") != donem || eski.Tam("mukellef_id") != m.Id)
            p["teslim_son_gun"] = TeslimSonGun(m, donem);
        if (p.Bos("sorumlu")) p["sorumlu"] = m.Bos("sorumlu") ? null : m["sorumlu"];
        // Writes back the numeric value Tam reads, so the stored counter that HatirlatmaAdimi
        // compares is never left missing.
        p["hatirlatma_sayisi"] = p.Tam("hatirlatma_sayisi");
        // Status uses the rows handed in by the save when there are any. Otherwise it uses the
        // stored rows on edit, or an empty list on insert, which yields 100 and tamam.
        var liste = kalemler ?? (eski != null ? app.Kalemler("belge_paketi", eski.Id) : new List<Kayit>());
        return PaketDurumu(p, liste);
    }

    /// <summary>Alınma tarihi boş "alındı" kalemlerine bugünün tarihi yazılır.</summary>
    public static void PaketSonra(Kayit p, Kayit? eski, Uygulama app)
    {
        // Only alindi rows that still have no date are stamped, so an earlier receipt date is
        // never overwritten.
        app.Db.Sorgu("UPDATE `belge_paketi_kalem` SET `alinma_tarihi` = ? WHERE `belge_paketi_id` = ? AND `kalem_durum` = 'alindi' AND `alinma_tarihi` IS NULL",
            new object[] { Tr.Bugun(), p.Id });
    }

    /// <summary>Hatırlatma anında eksik durumunu yeniden hesapla (kalem silinmiş olabilir).</summary>
    public static Kayit PaketTazele(Uygulama app, Kayit p)
    {
        // PaketDurumu mutates the record it receives, so it runs on a copy. That leaves p holding
        // the stored values for the comparison below.
        var taze = PaketDurumu(p.Kopya(), app.Kalemler("belge_paketi", p.Id));
        // Writes only when status, delay or percentage changed, which avoids one update per
        // package on every run. The completion date is written alongside them but is not part of
        // the comparison.
        if (taze.Metin("durum") != p.Metin("durum") || taze.Tam("gecikme_gun") != p.Tam("gecikme_gun") || taze.Tam("tamamlanma_yuzde") != p.Tam("tamamlanma_yuzde"))
            app.Db.Guncelle("belge_paketi", new Kayit { ["durum"] = taze["durum"], ["gecikme_gun"] = taze["gecikme_gun"], ["tamamlanma_yuzde"] = taze["tamamlanma_yuzde"], ["tamamlanma_tarihi"] = taze["tamamlanma_tarihi"] }, p.Id);
        return taze;
    }

    public static List<string> EksikBelgeler(Uygulama app, long paketId)
    {
        var liste = new List<string>();
        // Lists every row still eksik, mandatory or not, and names it by its document type's
        // display name. Optional rows get a suffix so the client can tell them apart.
        foreach (var s in app.Kalemler("belge_paketi", paketId))
            if ((s["kalem_durum"] == null ? "eksik" : s.Metin("kalem_durum")) == "eksik")
                liste.Add(app.GorunumAdi("belge_turu", s.Tam("belge_turu_id")) + (s.Bos("zorunlu") ? " (isteğe bağlı)" : string.Empty));
        return liste;
    }

    /// <summary>Takip adımı: son günde → 1., 3 gün geçince → 2., 5 gün geçince → sorumluya eskalasyon. Null = bu turda mesaj yok.</summary>
    public static string? HatirlatmaAdimi(Kayit p, string? bugun = null)
    {
        bugun ??= Tr.Bugun();
        // A package at 100 or without a due day never produces a step.
        if (p.Tam("tamamlanma_yuzde") >= 100 || p.Bos("teslim_son_gun")) return null;
        // kalan is the Tr.GunFarki value from the due day to bugun, and the thresholds below are
        // compared against it.
        var kalan = Tr.GunFarki(p["teslim_son_gun"], bugun);
        var sayac = p.Tam("hatirlatma_sayisi");
        // Each step needs the exact counter value left by the previous one, so each fires at most
        // once per package. A counter of 3 or more always returns null. Example: counter 1 with
        // kalan 2 gives null, and the next run with kalan 3 gives eksik_belge_2.
        if (kalan >= 5 && sayac == 2) return "eskalasyon";
        if (kalan >= 3 && sayac == 1) return "eksik_belge_2";
        if (kalan >= 0 && sayac == 0) return "eksik_belge";
        return null;
    }

    /// <summary>
    /// Per-run counts returned by HatirlatmalariIsle. Atlanan counts only packages held back by the
    /// 24-hour guard, not packages for which no step applied.
    /// </summary>
    public sealed class HatirlatmaSayaci
    {
        public int EksikBelge { get; set; }
        public int EksikBelge2 { get; set; }
        public int Eskalasyon { get; set; }
        public int Atlanan { get; set; }

        /// <summary>
        /// Unknown codes are ignored, so only the three codes HatirlatmaAdimi can return are
        /// counted.
        /// </summary>
        internal void Artir(string adim)
        {
            switch (adim)
            {
                case "eksik_belge": EksikBelge++; break;
                case "eksik_belge_2": EksikBelge2++; break;
                case "eskalasyon": Eskalasyon++; break;
            }
        }
    }

    /// <summary>
    /// Günlük takip otomatiği: gün sayacına göre hatırlatmayı kuyruğa koyar (kuyruk işleticisi gönderir).
    /// Son 24 saatte hatırlatılmışsa atla (elle çağrılırsa da güvenli).
    /// paketIdleri verilirse yalnız o paketlere bakılır.
    /// </summary>
    public static HatirlatmaSayaci HatirlatmalariIsle(Uygulama app, IEnumerable<long>? paketIdleri = null)
    {
        var sayac = new HatirlatmaSayaci();
        // Excludes packages stored as tamam. A package that PaketTazele now finds complete is
        // still passed over, because HatirlatmaAdimi returns null at 100.
        var kosul = new Kosul { ["durum !="] = "tamam" };
        if (paketIdleri != null)
        {
            var ids = paketIdleri.ToList();
            // An explicitly empty id list means no packages rather than all of them, so zero
            // counts are returned without a query.
            if (ids.Count == 0) return sayac;
            kosul["id"] = ids.ToArray();
        }
        // The whole loop runs inside app.Db.Islem, handling packages with the earliest due day
        // first.
        app.Db.Islem(() =>
        {
            foreach (var p in app.Listele("belge_paketi", kosul, "teslim_son_gun ASC"))
            {
                // Status is refreshed before deciding, so a deleted or newly received row changes
                // the step in the same run.
                var guncel = PaketTazele(app, p);
                var adim = HatirlatmaAdimi(guncel);
                if (adim == null) continue;
                // Skips packages reminded within 86400 seconds before Saat.Simdi, so a manual call
                // shortly after the daily run does not send twice. Skipped packages keep their
                // counter.
                if (!guncel.Bos("son_hatirlatma") && Cevir.Tarih(guncel["son_hatirlatma"]) is { } son && son > Saat.Simdi.AddSeconds(-86400)) { sayac.Atlanan++; continue; }
                var m = app.Bul("mukellef", guncel.Tam("mukellef_id"));
                // A package whose client cannot be found gets no message and no counter change, so
                // it is considered again on the next run.
                if (m != null)
                {
                    // Escalation opens an urgent task instead of sending a message. The task goes
                    // to the package's responsible user, or else the client's, and lists the
                    // documents still missing.
                    if (adim == "eskalasyon")
                        app.Kaydet("gorev", new Kayit { ["baslik"] = "Eksik belge eskalasyonu: " + (m.Bos("kisa_ad") ? m.Metin("unvan") : m.Metin("kisa_ad")) + " · " + DonemEtiket(guncel.Metin("donem")), ["mukellef_id"] = m.Id, ["tur"] = "eksik_belge_takip", ["atanan"] = !guncel.Bos("sorumlu") ? guncel["sorumlu"] : (m.Bos("sorumlu") ? null : m["sorumlu"]), ["son_tarih"] = Tr.Bugun(), ["oncelik"] = "acil", ["durum"] = "acik", ["aciklama"] = "İki hatırlatmaya rağmen eksik: " + string.Join(", ", EksikBelgeler(app, guncel.Id)) + ". Mükellefi telefonla arayın." }, null, null, KaydetSecenek.SessizSecenek);
                    else
                    {
                        // Clients with a phone number get the whatsapp channel and the rest get
                        // eposta. The message is only queued here.
                        var kanal = m.Bos("telefon") ? "eposta" : "whatsapp";
                        KuyrugaEkle(app, m.Id, adim, MesajMetni(app, adim, m, new MesajEki { Paket = guncel }), "belge_paketi", guncel.Id, kanal);
                    }
                    // Advancing the counter and stamping son_hatirlatma after the message or task
                    // is created is what moves HatirlatmaAdimi to its next step on a later run.
                    app.Db.Guncelle("belge_paketi", new Kayit { ["hatirlatma_sayisi"] = guncel.Tam("hatirlatma_sayisi") + 1, ["son_hatirlatma"] = Tr.Simdi() }, guncel.Id);
                    sayac.Artir(adim);
                }
            }
        });
        return sayac;
    }

    // ------------------------------------------------------------------
    // MESAJ ŞABLONU / KUYRUK / GÖNDERİM
    // ------------------------------------------------------------------

    public sealed class MesajEki
    {
        /// <summary>
        /// Each template reads only its own field. Paket serves both eksik_belge codes, Isler
        /// serves tahakkuk, Tebligat and Hareket serve their templates, and Konu with Icerik serve
        /// the default branch.
        /// </summary>
        public Kayit? Paket { get; init; }
        public IReadOnlyList<Kayit>? Isler { get; init; }
        public Kayit? Tebligat { get; init; }
        public Kayit? Hareket { get; init; }
        public string? Konu { get; init; }
        public string? Icerik { get; init; }
    }

    /// <summary>(konu, içerik) - şablon türüne göre gerçek durumdan üretilir.</summary>
    public sealed record Mesaj(string Konu, string Icerik);

    /// <summary>
    /// Builds the subject and body from current data for a template code. Templates that need a
    /// record throw Hata when it is missing, while tahakkuk accepts a null job list and prints an
    /// empty list.
    /// </summary>
    public static Mesaj MesajMetni(Uygulama app, string sablon, Kayit m, MesajEki? ek = null)
    {
        ek ??= new MesajEki();
        // The fallback is given to Ayar and repeated with ??, so a null result still yields the
        // default office name.
        var firma = app.Ayar("firma_adi", "Mali müşavirlik büromuz") ?? "Mali müşavirlik büromuz";
        // The greeting uses the contact person when one is set, otherwise the client's title.
        var hitap = "Sayın " + (m.Bos("yetkili_kisi") ? m.Metin("unvan") : m.Metin("yetkili_kisi")) + ",";
        switch (sablon)
        {
            case "eksik_belge":
            case "eksik_belge_2":
            {
                var p = ek.Paket ?? throw new Hata("Eksik belge mesajı için paket gerekli.");
                // The missing rows are re-read by package id instead of being taken from the Paket
                // record, so the list reflects the rows as they are now.
                var eksik = EksikBelgeler(app, p.Id);
                var konu = DonemEtiket(p.Metin("donem")) + " dönemi eksik belgeler" + (sablon == "eksik_belge_2" ? " (2. hatırlatma)" : string.Empty);
                // An empty list prints a single dash, so the bullet list is never blank. The
                // second reminder adds an urgency sentence.
                var icerik = hitap + "\n" + DonemEtiket(p.Metin("donem")) + " dönemi için aşağıdaki belgeleriniz henüz bize ulaşmadı (teslim günü: " + Tr.TarihBicim(p["teslim_son_gun"]) + "):\n- " + string.Join("\n- ", eksik.Count > 0 ? eksik : new List<string> { "—" })
                    + "\nBu ay ilgili belge yoksa lütfen \"bu ay yok\" diye yanıtlayın."
                    + (sablon == "eksik_belge_2" ? "\nBeyanname sürelerinin kaçmaması için belgeleri en kısa sürede iletmenizi rica ederiz." : string.Empty)
                    + "\n" + firma;
                return new Mesaj(konu, icerik);
            }

            case "tahakkuk":
            {
                // Sums every job's tahakkuk_tutari for the total. Each line shows the payment due
                // date, or gecerli_son_tarih when odeme_vadesi is empty.
                var isler = ek.Isler ?? Array.Empty<Kayit>();
                var liste = new List<string>();
                decimal toplam = 0;
                foreach (var k in isler)
                {
                    toplam += k.Ondalik("tahakkuk_tutari");
                    liste.Add(app.GorunumAdi("beyan_turu", k.Tam("beyan_turu_id")) + " (" + DonemEtiket(k.Metin("donem")) + "): " + Tr.ParaBicim(k["tahakkuk_tutari"], "₺") + " — son ödeme " + Tr.TarihBicim(k.Bos("odeme_vadesi") ? k["gecerli_son_tarih"] : k["odeme_vadesi"]));
                }
                var icerik = hitap + "\nTahakkuk eden vergi ve primleriniz:\n- " + string.Join("\n- ", liste) + "\nToplam: " + Tr.ParaBicim(toplam, "₺") + "\nÖdeme yaptıktan sonra dekontu bize iletmenizi rica ederiz.\n" + firma;
                return new Mesaj("Vergi ve SGK ödeme bildirimi", icerik);
            }

            case "tebligat":
            {
                var t = ek.Tebligat ?? throw new Hata("Tebligat mesajı için tebligat gerekli.");
                // The diger institution code prints a generic name. Other codes go through
                // app.Goster to get the field's label.
                var kurum = KurumAdi(app, t.Metin("kurum"));
                var konu = "Tebligat bildirimi: " + t.Metin("konu");
                var icerik = hitap + "\n" + kurum + " tarafından gönderilen \"" + t.Metin("konu") + "\" konulu yazı "
                    + Tr.TarihBicim(t["teblig_tarihi"]) + " tarihinde tebliğ edilmiş sayılır."
                    + (t.Bos("cevap_son_tarih") ? string.Empty : " Cevap / işlem için son gün: " + Tr.TarihBicim(t["cevap_son_tarih"]) + ".")
                    + "\nGerekli bilgi ve belgeler için sizinle iletişime geçeceğiz.\n" + firma;
                return new Mesaj(konu, icerik);
            }

            case "personel":
            {
                var h = ek.Hareket ?? throw new Hata("Personel mesajı için hareket gerekli.");
                var konu = "SGK bildirge süresi hakkında: " + h.Metin("ad_soyad");
                // giris is worded as an entry request, and any other hareket value as an exit.
                var icerik = hitap + "\n" + h.Metin("ad_soyad") + " için " + (h.Metin("hareket") == "giris" ? "işe giriş" : "işten çıkış") + " talebiniz " + Tr.TarihSaatBicim(h["talep_zamani"])
                    + " tarihinde bize ulaştı. Yasal bildirim süresi " + Tr.TarihBicim(h["bildirim_son_tarih"]) + " tarihinde dolduğu için idari para cezası riski bulunmaktadır. Talepleri işe başlatmadan en az bir gün önce iletmenizi rica ederiz.\n" + firma;
                return new Mesaj(konu, icerik);
            }

            default:
            {
                var icerik = hitap + "\n" + (ek.Icerik ?? string.Empty) + "\n" + firma;
                return new Mesaj(ek.Konu ?? "Bilgilendirme", icerik);
            }
        }
    }

    private static string KurumAdi(Uygulama app, string kurum) =>
        kurum == "diger" ? "İlgili kurum" : app.Goster("tebligat", "kurum", kurum);

    /// <summary>
    /// Stores the message as an iletisim_kaydi row with durum kuyrukta and the current time as the
    /// planned time, and returns the new id from app.Kaydet. Nothing is sent here; EpostaGonder is
    /// the sender for e-mail rows.
    /// </summary>
    public static long KuyrugaEkle(Uygulama app, long mukellefId, string sablon, Mesaj mesaj, string? ilgiliVarlik = null, long? ilgiliId = null, string? kanal = null)
    {
        // With no channel given, whatsapp is chosen when the client has a phone and eposta
        // otherwise, including when the client cannot be found.
        if (string.IsNullOrEmpty(kanal))
        {
            var m = app.Bul("mukellef", mukellefId);
            kanal = m != null && !m.Bos("telefon") ? "whatsapp" : "eposta";
        }
        return app.Kaydet("iletisim_kaydi", new Kayit
        {
            ["mukellef_id"] = mukellefId, ["kanal"] = kanal, ["sablon"] = sablon, ["konu"] = mesaj.Konu,
            ["icerik"] = mesaj.Icerik, ["ilgili_varlik"] = ilgiliVarlik, ["ilgili_id"] = ilgiliId,
            ["durum"] = "kuyrukta", ["planlanan_zaman"] = Tr.Simdi(),
        }, null, null, KaydetSecenek.SessizSecenek);
    }

    /// <summary>wa.me URL'si; telefon null/boşsa null.</summary>
    public static string? WaUrl(string? telefon, string metin)
    {
        // A null or empty phone gives null. Otherwise the number passes through
        // Tr.TelefonUluslararasi, and every non-digit is stripped from the result.
        if (string.IsNullOrEmpty(telefon)) return null;
        var temiz = Regex.Replace(Tr.TelefonUluslararasi(telefon), "[^0-9]", string.Empty);
        // If no digits remain the result is null. The text is escaped with Uri.EscapeDataString,
        // so line breaks and Turkish letters survive in the query.
        return temiz.Length > 0 ? "https://wa.me/" + temiz + "?text=" + Uri.EscapeDataString(metin) : null;
    }

    /// <summary>İletişim kaydı denetimi: gönderildi işaretlenirse gönderim zamanı + gönderen atanır.</summary>
    public static Kayit MesajOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // Both fields are filled only when empty, so re-saving a sent message keeps its first send
        // time and sender. gonderen stays null when no user is logged in.
        if (k.Metin("durum") == "gonderildi" && k.Bos("gonderim_zamani")) k["gonderim_zamani"] = Tr.Simdi();
        if (k.Metin("durum") == "gonderildi" && k.Bos("gonderen")) k["gonderen"] = app.Kimlik.Kullanici?.Id;
        return k;
    }

    /// <summary>Tebligat bildirim mesajı gönderilince tebligat kaydına mukellefe_bildirim tarihi yazılır.</summary>
    public static void MesajSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        // Acts only on the transition into gonderildi, and only for messages tied to a tebligat
        // record. Later edits of an already sent message do nothing.
        if (k.Metin("durum") != "gonderildi" || (eski != null && eski.Metin("durum") == "gonderildi")
            || k.Metin("ilgili_varlik") != "tebligat" || k.Bos("ilgili_id")) return;
        var t = app.Bul("tebligat", k.Tam("ilgili_id"));
        // The notification time is written once. A yeni notice advances to mukellefe_bildirildi,
        // and any other status is kept.
        if (t != null && t.Bos("mukellefe_bildirim"))
            app.Db.Guncelle("tebligat", new Kayit { ["mukellefe_bildirim"] = k["gonderim_zamani"], ["durum"] = t.Metin("durum") == "yeni" ? "mukellefe_bildirildi" : t["durum"] }, t.Id);
    }

    /// <summary>
    /// Kuyruktaki e-posta mesajını mükellefin adresine gönderir; (başarı, hata) döner.
    /// </summary>
    public static (bool Ok, string Hata) EpostaGonder(Uygulama app, Kayit mesaj)
    {
        var m = app.Bul("mukellef", mesaj.Tam("mukellef_id"));
        // Returns a failure without sending when the client or its e-mail address is missing.
        if (m == null || m.Bos("eposta")) return (false, "Mükellefin e-posta adresi yok.");
        // The body passes through Tr.H before newlines become <br> tags. CRLF is normalised to LF
        // first, so each line break yields exactly one tag.
        var html = app.Posta.Sablon(mesaj.Metin("konu"), Tr.H(mesaj.Metin("icerik")).Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\n", "<br>\n", StringComparison.Ordinal));
        var sonuc = app.Posta.Gonder(new[] { m.Metin("eposta") }, mesaj.Metin("konu"), html, "mukellef");
        return (sonuc.Ok, sonuc.Hata);
    }

    // ------------------------------------------------------------------
    // TEBLİGAT / PERSONEL (SGK bildirim talebi)
    // ------------------------------------------------------------------

    public static Kayit TebligatOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // Acts only when the arrival date is set. Otherwise teblig_tarihi and cevap_son_tarih keep
        // their current values.
        if (!k.Bos("ulasma_tarihi"))
        {
            // For the e_tebligat and uets channels, the service date is the arrival date plus 5
            // days through Tr.TarihEkle. For other channels it is the arrival date itself, cut to
            // its first 10 characters.
            var teblig = new[] { "e_tebligat", "uets" }.Contains(k.Metin("kanal")) ? Tr.TarihEkle(k["ulasma_tarihi"], 5, "day") : Ilk10(k["ulasma_tarihi"]);
            k["teblig_tarihi"] = teblig;
            var sure = (int)k.Tam("yasal_sure_gun");
            // The reply deadline is the service date plus yasal_sure_gun, moved forward by IsGunu
            // past weekends and holidays. A zero or negative period clears the deadline.
            k["cevap_son_tarih"] = sure > 0 ? IsGunu(app, Tr.TarihEkle(teblig, sure, "day")) : null;
        }
        return k;
    }

    public static void TebligatSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        // Queues the client notice only on the first insert of a yeni notice that has a client.
        // Edits never queue it again.
        if (eski != null || k.Bos("mukellef_id") || k.Metin("durum") != "yeni") return;
        var m = app.Bul("mukellef", k.Tam("mukellef_id"));
        if (m != null) KuyrugaEkle(app, m.Id, "tebligat", MesajMetni(app, "tebligat", m, new MesajEki { Tebligat = k }), "tebligat", k.Id);
    }

    public static Kayit PersonelOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        // The request time defaults to now only when empty, so the lateness check keeps using the
        // time of the first save.
        if (k.Bos("talep_zamani")) k["talep_zamani"] = Tr.Simdi();
        if (!k.Bos("hareket_tarihi"))
        {
            // Entry filings take hareket_tarihi minus one day as their deadline and exit filings
            // take plus 10 days. A missing hareket is treated as giris.
            k["bildirim_son_tarih"] = (k["hareket"] == null ? "giris" : k.Metin("hareket")) == "giris"
                ? Tr.TarihEkle(k["hareket_tarihi"], -1, "day") : Tr.TarihEkle(k["hareket_tarihi"], 10, "day");
            // Compares the date part of the request time with the deadline as year-month-day text,
            // so ordinal order is date order. Without hareket_tarihi, gecikmeli_talep keeps its
            // previous value.
            k["gecikmeli_talep"] = string.CompareOrdinal(Ilk10(k["talep_zamani"]), k.Metin("bildirim_son_tarih")) > 0 ? 1 : 0;
        }
        // The filing date is stamped once, on the first save where bildirildi is set.
        if (!k.Bos("bildirildi") && k.Bos("bildirim_tarihi")) k["bildirim_tarihi"] = Tr.Bugun();
        // The office counts as late only when the client's request was on time, the filing is
        // marked done, and the filing date sorts after the deadline. A late client request never
        // counts against the office.
        k["gec_bildirim"] = !k.Bos("bildirildi") && k.Bos("gecikmeli_talep") && !k.Bos("bildirim_tarihi") && !k.Bos("bildirim_son_tarih")
            && string.CompareOrdinal(k.Metin("bildirim_tarihi"), k.Metin("bildirim_son_tarih")) > 0 ? 1 : 0;
        return k;
    }

    public static void PersonelSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        // Acts only when gecikmeli_talep becomes set, either on insert or when an earlier version
        // lacked it. It writes an audit entry and queues a warning to the client.
        if (k.Bos("gecikmeli_talep") || (eski != null && !eski.Bos("gecikmeli_talep"))) return;
        app.KayitEkle(Islem.GecikmeliTalep, "personel_hareket", k.Id, k.Metin("ad_soyad") + " · talep " + k.Metin("talep_zamani") + " · son tarih " + k.Metin("bildirim_son_tarih"));
        var m = app.Bul("mukellef", k.Tam("mukellef_id"));
        if (m != null) KuyrugaEkle(app, m.Id, "personel", MesajMetni(app, "personel", m, new MesajEki { Hareket = k }), "personel_hareket", k.Id);
    }

    // ------------------------------------------------------------------
    // FATURA / TAHSİLAT - CARİ
    // ------------------------------------------------------------------

    public static Kayit FaturaOnce(Kayit f, Kayit? eski, Uygulama app)
    {
        var m = f.Bos("mukellef_id") ? null : app.Bul("mukellef", f.Tam("mukellef_id"));
        if (f.Bos("duzenleme_tarihi")) f["duzenleme_tarihi"] = Tr.Bugun();
        // The due date defaults to the issue date plus fatura_vade_gun days, with 10 passed as the
        // setting's fallback.
        if (f.Bos("vade")) f["vade"] = Tr.TarihEkle(f["duzenleme_tarihi"], (int)app.SektorAyarTam("fatura_vade_gun", 10), "day");
        // Clients without stopaj_uygulanir get a zero withholding rate whatever was entered.
        if (m != null && m.Bos("stopaj_uygulanir")) f["stopaj_orani"] = 0;
        f["odenen"] = f.Ondalik("odenen");
        // New invoices start unpaid and acik. Paid amounts are then owned by CariDagit, which
        // FaturaSonra reruns after every save.
        if (eski == null) { f["odenen"] = 0; f["odeme_durumu"] = "acik"; }
        return f;
    }

    public static void FaturaSonra(Kayit f, Kayit? eski, Uygulama app)
    {
        // Rebuilds the ledger of the invoice's client. It also rebuilds the previous client's
        // ledger when the invoice moved, so both clients' invoices are consistent.
        CariDagit(app, f.Tam("mukellef_id"));
        if (eski != null && eski.Tam("mukellef_id") != f.Tam("mukellef_id")) CariDagit(app, eski.Tam("mukellef_id"));
    }

    /// <summary>
    /// Mükellefin cari hesabını yeniden kurar: faturaya bağlı tahsilat kendi faturasına yazılır; fazlası ve
    /// bağsız tahsilatlar düzenleme tarihi sırasıyla açık faturalara dağıtılır; sonda fatura başına odeme_durumu atanır.
    /// </summary>
    public static void CariDagit(Uygulama app, long mukellefId)
    {
        // Invoices are read in issue-date order, which sets allocation priority: the oldest open
        // invoice is paid first.
        var faturalar = app.Db.Satirlar("SELECT `id`, `net_tahsil`, `esmm_durum` FROM `buro_fatura` WHERE `mukellef_id` = ? ORDER BY `duzenleme_tarihi` ASC, `id` ASC", new object[] { mukellefId });
        var odenenler = new OrderedDictionary<long, decimal>();
        var hedef = new Dictionary<long, decimal>();
        foreach (var f in faturalar)
        {
            // Cancelled invoices stay out of allocation. The final loop resets them to zero paid,
            // zero remaining and acik.
            if (f.Metin("esmm_durum") == "iptal") continue;
            odenenler[f.Id] = 0m;
            hedef[f.Id] = Yuvarla(f.Ondalik("net_tahsil"), 2);
        }
        decimal kaynak = 0;
        foreach (var t in app.Db.Satirlar("SELECT `tutar`, `buro_fatura_id` FROM `tahsilat` WHERE `mukellef_id` = ? ORDER BY `tarih` ASC, `id` ASC", new object[] { mukellefId }))
        {
            var fid = t.Tam("buro_fatura_id");
            // Payments linked to one of this client's live invoices go to that invoice. Unlinked
            // payments, and payments linked to cancelled or unknown invoices, join the shared pool
            // kaynak.
            if (fid != 0 && odenenler.ContainsKey(fid)) odenenler[fid] += t.Ondalik("tutar");
            else kaynak += t.Ondalik("tutar");
        }
        foreach (var id in odenenler.Keys.ToList())
        {
            // Overpayment on a linked invoice is capped at its target, and the excess moves into
            // the pool.
            if (odenenler[id] <= hedef[id]) continue;
            kaynak += odenenler[id] - hedef[id];
            odenenler[id] = hedef[id];
        }
        foreach (var id in odenenler.Keys.ToList())
        {
            var acik = hedef[id] - odenenler[id];
            // The pool is spent in invoice order. The 0.004 thresholds ignore remainders below
            // half a cent. Example: invoices of 100 and 50 with one unlinked payment of 120 give
            // 100 to the first and 20 to the second, which becomes kismi.
            if (acik > 0.004m && kaynak > 0.004m)
            {
                var dagit = Math.Min(acik, kaynak);
                odenenler[id] += dagit;
                kaynak -= dagit;
            }
        }
        foreach (var f in faturalar)
        {
            var fid = f.Id;
            if (!odenenler.TryGetValue(fid, out var odenenDeger))
            {
                app.Db.Guncelle("buro_fatura", new Kayit { ["odenen"] = 0, ["kalan"] = 0, ["odeme_durumu"] = "acik" }, fid);
                continue;
            }
            var odenen = Yuvarla(odenenDeger, 2);
            var kalan = Yuvarla(hedef[fid] - odenen, 2);
            // An invoice is odendi when at most 0.01 remains, kismi when anything was paid, and
            // acik otherwise. Pool money left after every invoice is covered is not written to any
            // invoice, and Bakiye shows it as a negative balance.
            var durum = kalan <= 0.01m ? "odendi" : (odenen > 0 ? "kismi" : "acik");
            app.Db.Guncelle("buro_fatura", new Kayit { ["odenen"] = odenen, ["kalan"] = Math.Max(0m, kalan), ["odeme_durumu"] = durum }, fid);
        }
    }

    public static Kayit TahsilatOnce(Kayit t, Kayit? eski, Uygulama app)
    {
        // When the payment names an invoice, the client is taken from that invoice and overrides
        // any client chosen on the form.
        if (!t.Bos("buro_fatura_id"))
        {
            var f = app.Bul("buro_fatura", t.Tam("buro_fatura_id"));
            if (f != null) t["mukellef_id"] = f.Tam("mukellef_id");
        }
        // A payment with neither an invoice nor a client is refused.
        if (t.Bos("mukellef_id")) throw new Hata("Mükellef ya da fatura seçin.");
        return t;
    }

    public static void TahsilatSonra(Kayit t, Kayit? eski, Uygulama app)
    {
        // Same ledger rebuild as FaturaSonra: the payment's client, plus the previous client when
        // the payment was moved.
        CariDagit(app, t.Tam("mukellef_id"));
        if (eski != null && eski.Tam("mukellef_id") != t.Tam("mukellef_id")) CariDagit(app, eski.Tam("mukellef_id"));
    }

    // ------------------------------------------------------------------
    // GÖREV
    // ------------------------------------------------------------------

    /// <summary>Mükellefin henüz faturalanmamış, ek ücretli tamamlanmış görevleri.</summary>
    public static List<Kayit> FaturasizEkIsler(Uygulama app, long mukellefId) =>
        app.Db.Satirlar(
            "SELECT g.* FROM `gorev` g WHERE g.`mukellef_id` = ? AND g.`durum` = 'tamamlandi' AND g.`ek_ucret` > 0 "
            + "AND NOT EXISTS (SELECT 1 FROM `buro_fatura_kalem` k WHERE k.`gorev_id` = g.`id`) "
            + "ORDER BY g.`tamamlanma_tarihi` ASC, g.`id` ASC", new object[] { mukellefId });

    /// <summary>Görev bir büro faturası kalemine yazılmış mı.</summary>
    public static bool GorevFaturada(Uygulama app, long gorevId) =>
        Cevir.Bool(app.Db.Deger("SELECT 1 FROM `buro_fatura_kalem` WHERE `gorev_id` = ? LIMIT 1", new object[] { gorevId }));

    public static Kayit GorevOnce(Kayit g, Kayit? eski, Uygulama app)
    {
        // The completion date is set on first completion and cleared whenever the task leaves
        // tamamlandi. Reopening and completing again therefore stamps a new date.
        if (g.Metin("durum") == "tamamlandi")
        {
            if (g.Bos("tamamlanma_tarihi")) g["tamamlanma_tarihi"] = Tr.Bugun();
        }
        else g["tamamlanma_tarihi"] = null;
        return g;
    }

    /// <summary>Tekrarlı görev: tamamlanınca aynı iş bir sonraki dönem için yeniden açılır.</summary>
    public static void GorevSonra(Kayit g, Kayit? eski, Uygulama app)
    {
        // Repeat interval in months. Any other or empty tekrar value means the task does not
        // repeat.
        var ay = g.Metin("tekrar") switch { "aylik" => 1, "uc_aylik" => 3, "yillik" => 12, _ => 0 };
        // Only the transition into tamamlandi spawns the next occurrence, and only for tasks that
        // have a due date.
        if (ay == 0 || g.Metin("durum") != "tamamlandi" || (eski != null && eski.Metin("durum") == "tamamlandi") || g.Bos("son_tarih")) return;
        var sonraki = Tr.TarihEkle(g["son_tarih"], ay, "month");
        var mid = g.Bos("mukellef_id") ? null : g["mukellef_id"];
        // A task with the same title, client and next due date counts as already created. This
        // keeps repeated saves from producing duplicates.
        if (app.Say("gorev", new Kosul { ["baslik"] = g["baslik"], ["mukellef_id"] = mid, ["son_tarih"] = sonraki }) > 0) return;
        // The copy shifts the start and due dates by the same number of months, starts as acik and
        // keeps tekrar, so completing it spawns the following one.
        app.Kaydet("gorev", new Kayit
        {
            ["baslik"] = g["baslik"], ["mukellef_id"] = mid, ["tur"] = g["tur"], ["atanan"] = g.Bos("atanan") ? null : g["atanan"],
            ["baslangic"] = g.Bos("baslangic") ? null : Tr.TarihEkle(g["baslangic"], ay, "month"), ["son_tarih"] = sonraki,
            ["oncelik"] = g["oncelik"], ["durum"] = "acik", ["ek_ucret"] = g["ek_ucret"], ["tekrar"] = g["tekrar"], ["aciklama"] = g["aciklama"],
        }, null, null, KaydetSecenek.SessizSecenek);
    }

    // ------------------------------------------------------------------
    // ŞİFRE KASASI (AES-256-GCM; anahtar media/kasa/kasa-anahtari.key'de)
    // ------------------------------------------------------------------

    public static string KasaAnahtarDosyasi(Uygulama app) => Path.Combine(app.Yollar.MedyaKlasoru, "kasa", "kasa-anahtari.key");

    /// <summary>
    /// Returns the vault secret text. When the key file is missing or holds fewer than 32
    /// characters after trimming, it writes a new one of 64 lowercase hex characters made from 32
    /// random bytes. Check and write happen under KasaKilit.
    /// </summary>
    public static string GizliAnahtar(Uygulama app)
    {
        var dosya = KasaAnahtarDosyasi(app);
        lock (KasaKilit)
        {
            if (File.Exists(dosya))
            {
                var mevcut = File.ReadAllText(dosya, Encoding.UTF8).Trim();
                // Content shorter than 32 characters is replaced. Passwords sealed under the
                // previous text then no longer open, because KasaAnahtari derives the key from
                // this text.
                if (mevcut.Length >= 32) return mevcut;
            }
            // Creates the kasa folder under the media folder on first use, so WriteAllText has
            // somewhere to write.
            Directory.CreateDirectory(Path.GetDirectoryName(dosya)!);
            var yeni = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            File.WriteAllText(dosya, yeni, new UTF8Encoding(false));
            return yeni;
        }
    }

    public static byte[] KasaAnahtari(Uygulama app)
    {
        // The AES key is the SHA-256 hash of the secret text joined with a fixed suffix, which
        // gives the 32 bytes AES-256 needs. Changing either part makes every stored password
        // unreadable.
        using var sha = SHA256.Create();
        return sha.ComputeHash(Encoding.UTF8.GetBytes(GizliAnahtar(app) + "|musavirmasa-sifre-kasasi"));
    }

    public static string Sifrele(Uygulama app, string duz)
    {
        // Draws a fresh 12-byte nonce on every call, since an AES-GCM nonce must not repeat under
        // one key.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var duzBytes = Encoding.UTF8.GetBytes(duz);
        var sifreli = new byte[duzBytes.Length];
        var etiket = new byte[16];
        try
        {
            // Fixes the tag size at 16 bytes, which matches the offsets SifreCoz reads.
            using var aes = new AesGcm(KasaAnahtari(app), 16);
            aes.Encrypt(nonce, duzBytes, sifreli, etiket);
        }
        catch (CryptographicException ex)
        {
            throw new Hata("Şifre şifrelenemedi (" + ex.Message + ").");
        }
        // After the v1: prefix comes base64 of the nonce (12 bytes), the tag (16 bytes) and the
        // ciphertext (as long as the UTF-8 input). Example: a 10-byte password becomes 38 bytes,
        // which is 52 base64 characters.
        return "v1:" + Convert.ToBase64String(nonce.Concat(etiket).Concat(sifreli).ToArray());
    }

    public static string? SifreCoz(Uygulama app, string? kayitli)
    {
        // Anything without the v1: prefix, including null, returns null instead of throwing.
        if (string.IsNullOrEmpty(kayitli) || !kayitli.StartsWith("v1:", StringComparison.Ordinal)) return null;
        byte[] kutu;
        try
        {
            // Malformed base64 also returns null.
            kutu = Convert.FromBase64String(kayitli[3..]);
        }
        catch (FormatException) { return null; }
        // 29 bytes is the minimum accepted: 12 nonce bytes, 16 tag bytes and at least one
        // ciphertext byte. A sealed empty string, at 28 bytes, therefore reads back as null.
        if (kutu.Length < 29) return null;
        var duz = new byte[kutu.Length - 28];
        try
        {
            using var aes = new AesGcm(KasaAnahtari(app), 16);
            // The offsets follow Sifrele's layout. A wrong key or altered data fails the tag check
            // and returns null through the catch.
            aes.Decrypt(kutu.AsSpan(0, 12), kutu.AsSpan(28), kutu.AsSpan(12, 16), duz);
            return Encoding.UTF8.GetString(duz);
        }
        catch (CryptographicException) { return null; }
    }

    public static Kayit YetkiOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        var girdi = Metin(k["sifre_girdi"]);
        // A non-empty input replaces the stored ciphertext. An empty input leaves the existing
        // ciphertext untouched.
        if (girdi.Length > 0) k["sifre_sifreli"] = Sifrele(app, girdi);
        // The plain field is cleared on every save, so the entered password is not stored as text.
        k["sifre_girdi"] = null;
        return k;
    }

    /// <summary>Kayıtlı şifreyi çözer; her görüntüleme kaydedilir.</summary>
    public static string? SifreGoster(Uygulama app, Kayit k)
    {
        // The role check runs first, so a refused user neither decrypts anything nor leaves a view
        // record.
        if (!app.Kimlik.RolIzinli(new[] { "mali_musavir" }))
            throw new Hata("Şifreyi yalnızca yönetici ve sorumlu meslek mensubu görüntüleyebilir.");
        var coz = SifreCoz(app, k.Metin("sifre_sifreli"));
        // The count and the audit entry are written even when decryption returns null.
        app.Db.Guncelle("yetki_sertifika", new Kayit { ["son_goruntuleme"] = Tr.Simdi(), ["goruntuleme_sayisi"] = k.Tam("goruntuleme_sayisi") + 1 }, k.Id);
        app.KayitEkle(Islem.SifreGoruntulendi, "yetki_sertifika", k.Id, app.GorunumAdi("yetki_sertifika", k));
        return coz;
    }

    // ------------------------------------------------------------------
    // DÖNEM PLANI
    // ------------------------------------------------------------------

    public sealed record Donem(string Tur, int Yil, int Ay, int SonAy);

    /// <summary>
    /// One declaration type due in a month: its id, its record, and the period code it opens, as
    /// built by AyKapsami.
    /// </summary>
    public sealed record Kapsam(long Id, Kayit Beyan, string Donem);

    /// <summary>
    /// Plan rows built by DonemAcPlan and consumed by DonemAcUygula.
    /// </summary>
    public sealed record PlanIs(Kayit Mukellef, Kayit Beyan, string Donem, string SonTarih, long? Atanan);
    public sealed record PlanPaket(Kayit Mukellef, List<Kayit> Satirlar, string Teslim);
    /// <summary>
    /// Brut is the sum of quantity times unit price over the lines, before VAT or withholding.
    /// </summary>
    public sealed record PlanFatura(Kayit Mukellef, List<Kayit> Kalemler, decimal Brut);

    /// <summary>
    /// Preview of a month opening. The Atlanan counters report items left out because they already
    /// exist.
    /// </summary>
    public sealed class DonemPlani
    {
        public List<PlanIs> Isler { get; } = new();
        public List<PlanPaket> Paketler { get; } = new();
        public List<PlanFatura> Faturalar { get; } = new();
        public int AtlananIs { get; set; }
        public int AtlananPaket { get; set; }
        public int AtlananFatura { get; set; }
    }

    /// <summary>
    /// Chooses which of the three groups DonemAcUygula writes; all three default to true.
    /// </summary>
    public sealed record DonemAcSecimi(bool Isler = true, bool Paketler = true, bool Faturalar = true);

    /// <summary>
    /// Counts of created records per group, plus one error text per rejected period job.
    /// </summary>
    public sealed class DonemAcSonucu
    {
        public int Is { get; set; }
        public int Paket { get; set; }
        public int Fatura { get; set; }
        public List<string> Hata { get; } = new();
    }

    /// <summary>Ayın açılış planı: açılacak dönem işleri, belge paketleri ve büro faturaları; var olanlar atlanır.</summary>
    public static DonemPlani DonemAcPlan(Uygulama app, string ay)
    {
        var plan = new DonemPlani();
        var kapsam = new Dictionary<string, Kapsam>(StringComparer.Ordinal);
        // Re-keys the declaration types from id to kod, so the obligation codes from Yukumlulukler
        // can be looked up. If two active types share a code, the later one in sira order wins.
        foreach (var k in AyKapsami(app, ay).Values) kapsam[k.Beyan.Metin("kod")] = k;
        var d = DonemCoz(ay) ?? throw new Hata("Geçersiz dönem: " + ay);
        // The last day of the month, used to skip clients whose contract starts after this month.
        var aySonu = new DateTime(d.Yil, d.Ay, DateTime.DaysInMonth(d.Yil, d.Ay)).ToString("yyyy-MM-dd", Inv);
        foreach (var m in app.Listele("mukellef", new Kosul { ["durum"] = "aktif" }, "unvan ASC"))
        {
            if (!m.Bos("sozlesme_baslangic") && string.CompareOrdinal(m.Metin("sozlesme_baslangic"), aySonu) > 0) continue;
            foreach (var kod in Yukumlulukler(m))
            {
                if (!kapsam.TryGetValue(kod, out var k)) continue;
                // Jobs that already exist are counted as skipped. SonTarih cannot be null here,
                // because k.Donem comes from AcilacakDonem, which only yields codes DonemCoz
                // accepts.
                if (Cevir.Bool(app.Db.Deger("SELECT 1 FROM `donem_is` WHERE `mukellef_id` = ? AND `beyan_turu_id` = ? AND `donem` = ?", new object[] { m.Id, k.Id, k.Donem })))
                    plan.AtlananIs++;
                else
                    plan.Isler.Add(new PlanIs(m, k.Beyan, k.Donem, SonTarih(app, k.Beyan, k.Donem)!, VarsayilanAtanan(k.Beyan, m)));
            }
            // A package is planned even when no document type applies to the client. DonemAcUygula
            // skips it then, because its row list is empty.
            if (Cevir.Bool(app.Db.Deger("SELECT 1 FROM `belge_paketi` WHERE `mukellef_id` = ? AND `donem` = ?", new object[] { m.Id, ay })))
                plan.AtlananPaket++;
            else
                plan.Paketler.Add(new PlanPaket(m, PaketSatirlari(app, m), TeslimSonGun(m, ay)));
            var ucret = m.Ondalik("aylik_ucret");
            // Clients with no monthly fee and no unbilled extra tasks get no invoice.
            if (ucret <= 0 && FaturasizEkIsler(app, m.Id).Count == 0) continue;
            // Only a non-cancelled invoice for the month blocks a new one, so a cancelled invoice
            // can be reissued.
            if (Cevir.Bool(app.Db.Deger("SELECT 1 FROM `buro_fatura` WHERE `mukellef_id` = ? AND `donem` = ? AND (`esmm_durum` IS NULL OR `esmm_durum` <> 'iptal')", new object[] { m.Id, ay })))
            {
                plan.AtlananFatura++;
                continue;
            }
            var kalemler = new List<Kayit>();
            if (ucret > 0)
                kalemler.Add(new Kayit { ["aciklama"] = DonemEtiket(ay) + " müşavirlik hizmet bedeli", ["miktar"] = 1m, ["birim_fiyat"] = ucret });
            // Each unbilled, completed extra task becomes one line carrying gorev_id. That link is
            // what FaturasizEkIsler checks to avoid billing the task twice.
            foreach (var g in FaturasizEkIsler(app, m.Id))
                kalemler.Add(new Kayit { ["aciklama"] = "Ek iş: " + g.Metin("baslik"), ["miktar"] = 1m, ["birim_fiyat"] = g.Ondalik("ek_ucret"), ["gorev_id"] = g.Id });
            plan.Faturalar.Add(new PlanFatura(m, kalemler, kalemler.Sum(x => x.Ondalik("miktar") * x.Ondalik("birim_fiyat"))));
        }
        return plan;
    }

    /// <summary>Planı tek işlemde uygular; dönem işi hataları tek tek toplanır, diğerleri işlemi geri alır.</summary>
    public static DonemAcSonucu DonemAcUygula(Uygulama app, string ay, DonemAcSecimi? secim = null, string? faturaTarihi = null)
    {
        secim ??= new DonemAcSecimi();
        // The plan is rebuilt here, so anything created since a preview is skipped rather than
        // duplicated.
        var plan = DonemAcPlan(app, ay);
        var sonuc = new DonemAcSonucu();
        // The invoice date defaults to the value Tr.Bugun returns.
        faturaTarihi = string.IsNullOrEmpty(faturaTarihi) ? Tr.Bugun() : faturaTarihi;
        app.Db.Islem(() =>
        {
            if (secim.Isler)
                foreach (var x in plan.Isler)
                {
                    try
                    {
                        // Each job save runs inside app.Db.KayitNoktasi with its Hata caught, so
                        // one rejected job is reported and the loop continues. Types that need
                        // documents start as belge_bekleniyor and the rest start as kayitta.
                        app.Db.KayitNoktasi(() => app.Kaydet("donem_is", new Kayit
                        {
                            ["mukellef_id"] = x.Mukellef.Id, ["beyan_turu_id"] = x.Beyan.Id, ["donem"] = x.Donem, ["atanan"] = x.Atanan,
                            ["durum"] = x.Beyan.Bos("belge_gerekli") ? "kayitta" : "belge_bekleniyor",
                        }, null, null, KaydetSecenek.SessizSecenek));
                        sonuc.Is++;
                    }
                    catch (Hata h)
                    {
                        sonuc.Hata.Add(x.Mukellef.Metin("unvan") + ": " + HataMetni(h));
                    }
                }
            if (secim.Paketler)
                foreach (var p in plan.Paketler)
                {
                    // Packages with no applicable rows are not created.
                    if (p.Satirlar.Count == 0) continue;
                    app.Kaydet("belge_paketi", new Kayit { ["mukellef_id"] = p.Mukellef.Id, ["donem"] = ay, ["sorumlu"] = p.Mukellef.Bos("sorumlu") ? null : p.Mukellef["sorumlu"] }, null, p.Satirlar, KaydetSecenek.SessizSecenek);
                    sonuc.Paket++;
                }
            if (secim.Faturalar)
                foreach (var f in plan.Faturalar)
                {
                    // Invoices start as taslak, with VAT and withholding rates taken from the
                    // sector settings (fallback 20). Hata from a package or invoice save is not
                    // caught in this callback.
                    app.Kaydet("buro_fatura", new Kayit
                    {
                        ["mukellef_id"] = f.Mukellef.Id, ["donem"] = ay, ["duzenleme_tarihi"] = faturaTarihi,
                        ["kdv_orani"] = app.SektorAyarOndalik("kdv_orani", 20m), ["stopaj_orani"] = app.SektorAyarOndalik("stopaj_orani", 20m),
                        ["esmm_durum"] = "taslak",
                    }, null, f.Kalemler, KaydetSecenek.SessizSecenek);
                    sonuc.Fatura++;
                }
        });
        // The audit summary is written after the Islem callback returns, using the counts of
        // records saved.
        app.KayitEkle(Islem.DonemAcildi, null, null, DonemEtiket(ay) + ": " + sonuc.Is + " iş, " + sonuc.Paket + " belge paketi, " + sonuc.Fatura + " büro faturası");
        return sonuc;
    }

    /// <summary>
    /// Fields read from one text line of an accrual document; each is null when the line does not
    /// contain it.
    /// </summary>
    public sealed record TahakkukBilgisi(string? Vkn, string? Kod, decimal? Tutar, string? Vade);

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static string AsciiBuyuk(string s)
    {
        // Uppercases to plain ASCII for keyword search. Turkish letters map to their base Latin
        // capital and every form of i becomes I, so both GEÇİCİ and gecici become GECICI.
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            var c = ch switch
            {
                'i' or 'İ' or 'ı' => 'I',
                'Ğ' or 'ğ' => 'G',
                'Ü' or 'ü' => 'U',
                'Ş' or 'ş' => 'S',
                'Ö' or 'ö' => 'O',
                'Ç' or 'ç' => 'C',
                _ => ch,
            };
            // Only a–z are shifted by 32. Digits, punctuation and other characters pass through
            // unchanged.
            if (c >= 'a' && c <= 'z') c = (char)(c - 32);
            sb.Append(c);
        }
        return sb.ToString();
    }

    public static TahakkukBilgisi TahakkukSatiri(string satir)
    {
        var ascii = AsciiBuyuk(satir);
        string? vkn = null, kod = null, vade = null;
        decimal? tutar = null;
        // The identifier is taken from the original line, while the keyword below is searched in
        // the ASCII-uppercase copy.
        var m = VknRx.Match(satir);
        if (m.Success) vkn = m.Groups[1].Value;
        // Keys are tried in array order and the first hit wins. KDV2 is listed before KDV so that
        // a KDV2 line is not read as kdv1, and the (?<![A-Z]) guard stops a key from matching at
        // the end of a longer word.
        foreach (var (anahtar, k) in TahakkukAnahtarlari)
            if (Regex.IsMatch(ascii, "(?<![A-Z])" + anahtar, RegexOptions.CultureInvariant)) { kod = k; break; }
        // The first day.month.year date on the line becomes the due date, rewritten as
        // year-month-day.
        m = NoktaliTarihRx.Match(satir);
        if (m.Success) vade = m.Groups[3].Value + "-" + m.Groups[2].Value + "-" + m.Groups[1].Value;
        // Tutar: VKN / ISO tarih / nokta-tarih yerine boşluk koy (ayırıcı noktalar korunur)
        var silindi = IsoTarihSilRx.Replace(NoktaliTarihSilRx.Replace(VknRx.Replace(satir, " "), " "), " ");
        // The first amount left after blanking wins. Example: a line holding an identifier, a
        // dotted date and 12.345,67 keeps only 12.345,67 as a candidate.
        m = TutarRx.Match(silindi);
        if (m.Success)
        {
            var ham = m.Groups[1].Value;
            // A comma marks Turkish format: dots are dropped and the comma becomes the decimal
            // point, so 12.345,67 parses as 12345.67. Without a comma the text is already
            // dot-decimal, as in 12345.67.
            var tr = ham.Contains(',');
            tutar = decimal.Parse(tr ? ham.Replace(".", string.Empty, StringComparison.Ordinal).Replace(',', '.') : ham, NumberStyles.Number, CultureInfo.InvariantCulture);
        }
        return new TahakkukBilgisi(vkn, kod, tutar, vade);
    }

    /// <summary>
    /// Tahakkuk satırını mükellefin ilgili dönem işine bağlar; eşleşmezse gerekçe metnini verir.
    /// </summary>
    public static (Kayit? Is, string? Gerekce) TahakkukEslestir(Uygulama app, TahakkukBilgisi x, string ay, long? beyanId = null)
    {
        if (string.IsNullOrEmpty(x.Vkn)) return (null, "VKN/TCKN bulunamadı");
        // The client is looked up by exact identifier, and only the first match is used.
        var m = app.Listele("mukellef", new Kosul { ["vkn_tckn"] = x.Vkn }, null, 1).FirstOrDefault();
        if (m == null) return (null, "Bu VKN/TCKN ile mükellef yok");
        Kayit? b = null;
        // The code found from the keyword wins. beyanId is used only when no code was read or the
        // code matched no type.
        if (!string.IsNullOrEmpty(x.Kod)) b = app.Listele("beyan_turu", new Kosul { ["kod"] = x.Kod }, null, 1).FirstOrDefault();
        if (b == null && (beyanId ?? 0) > 0) b = app.Bul("beyan_turu", beyanId!.Value);
        if (b == null) return (null, "Beyan türü belirlenemedi");
        // Uses the period the month would open for this type, otherwise the month normalised to
        // the type's periodicity. Example: month 05 with a quarterly type that does not open in
        // May becomes Q2 of the same year.
        var donem = AcilacakDonem(b, ay) ?? DonemNormalle(ay, b.Metin("periyot"));
        var isKaydi = app.Listele("donem_is", new Kosul { ["mukellef_id"] = m.Id, ["beyan_turu_id"] = b.Id, ["donem"] = donem }, null, 1).FirstOrDefault();
        // When no job exists for that client, type and period, the reason names all three so the
        // user can open the job.
        if (isKaydi == null)
            return (null, (m.Bos("kisa_ad") ? m.Metin("unvan") : m.Metin("kisa_ad")) + " için " + b.Metin("ad") + " · " + DonemEtiket(donem) + " işi açılmamış");
        return (isKaydi, null);
    }

    public static int OdemeBildirimiKuyrukla(Uygulama app, IEnumerable<long> isIdleri)
    {
        var gruplar = new OrderedDictionary<long, List<Kayit>>();
        foreach (var id in isIdleri)
        {
            var i = app.Bul("donem_is", id);
            // Only jobs in beyan_verildi with a positive accrual are collected, so repeating the
            // call does not notify again once they are tahakkuk_gonderildi.
            if (i == null || i.Ondalik("tahakkuk_tutari") <= 0 || i.Metin("durum") != "beyan_verildi") continue;
            var mid = i.Tam("mukellef_id");
            // Groups jobs per client in first-seen order.
            if (!gruplar.TryGetValue(mid, out var liste)) gruplar[mid] = liste = new();
            liste.Add(i);
        }
        var n = 0;
        app.Db.Islem(() =>
        {
            foreach (var (mid, liste) in gruplar)
            {
                var m = app.Bul("mukellef", mid);
                if (m == null) continue;
                // Sends one message per client listing all its jobs. The queue row links only to
                // the first job.
                KuyrugaEkle(app, mid, "tahakkuk", MesajMetni(app, "tahakkuk", m, new MesajEki { Isler = liste }), "donem_is", liste[0].Id);
                // Each job is saved as tahakkuk_gonderildi through app.Kaydet, stamped with the
                // current time.
                foreach (var s in liste) app.Kaydet("donem_is", new Kayit { ["durum"] = "tahakkuk_gonderildi", ["gonderim_zamani"] = Tr.Simdi() }, s.Id, null, KaydetSecenek.SessizSecenek);
                n++;
            }
        });
        // Returns the number of clients messaged, not the number of jobs.
        return n;
    }

    // ------------------------------------------------------------------
    // MÜKELLEF
    // ------------------------------------------------------------------

    public static List<string> Yukumlulukler(Kayit m) =>
        m.Metin("yukumlulukler").Split(',').Where(s => s.Length > 0 && s != "0").ToList();

    /// <summary>
    /// Maps bookkeeping type to tariff class. bilanco splits by the company types ltd, as and
    /// kooperatif, and any other defter_turu gives null, which AsgariUcret turns into 0.
    /// </summary>
    public static string? TarifeSinifi(Kayit m) => m.Metin("defter_turu") switch
    {
        "bilanco" => (m.Metin("tur") is "ltd" or "as" or "kooperatif") ? "bilanco_ltd_as" : "bilanco_sahis",
        "isletme" => "isletme",
        "serbest_meslek_kazanc" => "serbest_meslek",
        "basit_usul" => "basit_usul",
        _ => null,
    };

    /// <summary>Mükellefin asgari ücret tarifesi (yüzde 25'lik indirimler uygulanmış).</summary>
    public static decimal AsgariUcret(Uygulama app, Kayit m)
    {
        var sinif = TarifeSinifi(m);
        if (sinif == null) return 0m;
        // The sector setting tarife_<class> overrides the built-in amount.
        decimal tutar = app.SektorAyarOndalik("tarife_" + sinif, TarifeVarsayilan[sinif]);
        // Each discount multiplies by 0.75, so both together give 0.5625. Example: 14000 becomes
        // 10500 and then 7875.
        if (!m.Bos("ilce_nufus_50bin_alti")) tutar *= 0.75m;
        // The disability discount applies only while the bugun value sorts before the contract
        // start plus two years.
        if (!m.Bos("engelli_indirimi") && !m.Bos("sozlesme_baslangic") && Once(Tr.Bugun(), Tr.TarihEkle(m["sozlesme_baslangic"], 2, "year"))) tutar *= 0.75m;
        return Yuvarla(tutar, 2);
    }

    public static Kayit MukellefOnce(Kayit m, Kayit? eski, Uygulama app)
    {
        var asgari = AsgariUcret(app, m);
        m["asgari_ucret"] = asgari;
        // tarife_alti flags a fee below the minimum. A zero minimum, from an unknown class, never
        // raises the flag.
        m["tarife_alti"] = (asgari > 0 && m.Ondalik("aylik_ucret") < asgari) ? 1 : 0;
        var esik = app.SektorAyarOndalik("efatura_esik", 3000000m);
        // Flags clients whose annual turnover reaches the threshold (3000000 when unset) and who
        // have no e_fatura. A zero threshold turns the check off.
        m["efatura_esik_uyarisi"] = (esik > 0 && m.Ondalik("yillik_hasilat") >= esik && m.Bos("e_fatura")) ? 1 : 0;
        if (m.Metin("durum") == "ayrildi" && m.Bos("ayrilis_tarihi")) m["ayrilis_tarihi"] = Tr.Bugun();
        // An empty delivery day takes the sector default when the client is saved. Existing
        // clients keep their stored day when the setting changes later.
        if (m.Bos("belge_teslim_gunu")) m["belge_teslim_gunu"] = app.SektorAyarTam("belge_teslim_gunu", 5);
        return m;
    }

    public static void MukellefSonra(Kayit m, Kayit? eski, Uygulama app)
    {
        var mid = m.Id;
        // Runs on the transition into ayrildi. The open jobs are counted before the UPDATE,
        // because after it they would already be muaf and the audit count would read zero.
        if (m.Metin("durum") == "ayrildi" && (eski == null || eski.Metin("durum") != "ayrildi"))
        {
            var acik = app.Say("donem_is", new Kosul { ["mukellef_id"] = mid, ["durum"] = AcikDurumlar });
            app.Db.Sorgu("UPDATE `donem_is` SET `durum` = 'muaf' WHERE `mukellef_id` = ? AND `durum` IN ('belge_bekleniyor', 'kayitta', 'kontrolde')", new object[] { mid });
            app.KayitEkle(Islem.MukellefAyrildi, "mukellef", mid, "Mükellef ayrıldı; " + acik + " açık dönem işi muaf yapıldı.");
            var bakiye = Bakiye(app, mid);
            // An outstanding balance over 0.01 raises a warning, except in test mode.
            if (bakiye > 0.01m && !app.TestKipi) app.Bildir("uyari", "Ayrılan mükellefin " + Tr.ParaBicim(bakiye, "₺") + " açık büro ücreti bakiyesi var.");
        }
        // Opens a migration task, due 30 days later, when the e-invoice flag turns on. This
        // happens only if the client has no acik, devam or beklemede task of that kind.
        if (!m.Bos("efatura_esik_uyarisi") && (eski == null || eski.Bos("efatura_esik_uyarisi"))
            && app.Say("gorev", new Kosul { ["mukellef_id"] = mid, ["tur"] = "efatura_gecis", ["durum"] = new[] { "acik", "devam", "beklemede" } }) == 0)
            app.Kaydet("gorev", new Kayit
            {
                ["baslik"] = "e-Fatura geçişi: " + (m.Bos("kisa_ad") ? m.Metin("unvan") : m.Metin("kisa_ad")),
                ["mukellef_id"] = mid, ["tur"] = "efatura_gecis", ["atanan"] = m.Bos("sorumlu") ? null : m["sorumlu"],
                ["son_tarih"] = Tr.TarihEkle(Tr.Bugun(), 30, "day"), ["oncelik"] = "yuksek", ["durum"] = "acik",
                ["aciklama"] = "Yıllık hasılat e-Fatura eşiğini aştı (" + Tr.ParaBicim(m["yillik_hasilat"], "₺") + "). Geçiş tarihi ve entegratör başvurusu planlanmalı.",
            }, null, null, KaydetSecenek.SessizSecenek);
    }

    public static decimal Bakiye(Uygulama app, long mukellefId)
    {
        // Sums net_tahsil over invoices that are not cancelled.
        var net = app.Db.DegerOndalik("SELECT COALESCE(SUM(`net_tahsil`), 0) FROM `buro_fatura` WHERE `mukellef_id` = ? AND (`esmm_durum` IS NULL OR `esmm_durum` <> 'iptal')", new object[] { mukellefId });
        var tahsilat = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`), 0) FROM `tahsilat` WHERE `mukellef_id` = ?", new object[] { mukellefId });
        // Subtracts all of the client's payments, linked or not, so a negative result means
        // credit.
        return Yuvarla(net - tahsilat, 2);
    }

    /// <summary>0-100; null = henüz değerlendirme yok.</summary>
    public static int? DisiplinPuani(Uygulama app, long mukellefId)
    {
        var bugun = Tr.Bugun();
        // Looks at up to six of the latest periods that are either finished or past their due day.
        var sonuclar = app.Db.Satirlar(
            "SELECT `teslim_son_gun`, `tamamlanma_tarihi`, `durum` FROM `belge_paketi` WHERE `mukellef_id` = ? AND (`durum` = 'tamam' OR `teslim_son_gun` < ?) ORDER BY `donem` DESC LIMIT 6",
            new object[] { mukellefId, bugun });
        if (sonuclar.Count == 0) return null;
        var gecikme = 0;
        foreach (var p in sonuclar)
        {
            // Completed packages count delay up to their completion date, and all others up to the
            // bugun value.
            var sonTarih = p.Metin("durum") == "tamam" && !p.Bos("tamamlanma_tarihi") ? p.Metin("tamamlanma_tarihi") : bugun;
            gecikme += Math.Max(0, Tr.GunFarki(p["teslim_son_gun"], sonTarih));
        }
        // Starts at 100 and loses 5 points per average day of delay, floored at 0. Example: delays
        // of 0, 2 and 4 days total 6, averaging 2, which gives 90.
        return (int)Math.Max(0m, Yuvarla(100m - 5m * gecikme / sonuclar.Count, 0));
    }

    /// <summary>
    /// 80 and above is yesil, 50–79 is sari, below 50 is kirmizi, and null is gri.
    /// </summary>
    public static string PuanRengi(long? puan) => puan switch
    {
        >= 80 => "yesil",
        >= 50 => "sari",
        not null => "kirmizi",
        _ => "gri",
    };

    // ------------------------------------------------------------------
    // DÖNEM AÇILIŞI / İŞLER
    // ------------------------------------------------------------------

    public static long? VarsayilanAtanan(Kayit beyan, Kayit? mukellef)
    {
        // A fixed-user rule wins when a user is set. Otherwise the client's responsible user is
        // used, or null.
        if (beyan.Metin("varsayilan_atama") == "sabit_kullanici" && !beyan.Bos("sabit_kullanici")) return beyan.Tam("sabit_kullanici");
        return mukellef != null && !mukellef.Bos("sorumlu") ? mukellef.Tam("sorumlu") : null;
    }

    /// <summary>
    /// Dönem işi denetimi: dönemi beyanın periyoduna göre normalleştirir, mükerrer işi engeller, son tarihi ve
    /// varsayılan atananı türetir; tahakkuk ve ödeme alanlarından durumu ilerletir.
    /// </summary>
    public static Kayit IsOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        var b = k.Bos("beyan_turu_id") ? null : app.Bul("beyan_turu", k.Tam("beyan_turu_id"));
        if (b == null) throw new Hata("Beyan türü seçin.");
        // Normalises the period to the type's periodicity. A month becomes its quarter for
        // quarterly types and its year for yearly types. A quarter or year code is refused for
        // monthly types, and a year code for quarterly types.
        var donem = DonemNormalle(Metin(k["donem"]), b.Metin("periyot"));
        if (donem == null) throw new Hata($"Seçilen dönem \"{b.Metin("ad")}\" beyanının periyoduna uymuyor; aylık beyanlarda ay seçin.");
        k["donem"] = donem;
        var varSql = "SELECT `id` FROM `donem_is` WHERE `mukellef_id` = ? AND `beyan_turu_id` = ? AND `donem` = ?";
        var varParametreler = new List<object> { k.Tam("mukellef_id"), b.Id, donem };
        if (eski != null) { varSql += " AND `id` <> ?"; varParametreler.Add(eski.Id); }
        // Rejects a second job for the same client, type and period. On edit, the record's own id
        // is excluded.
        if (Cevir.Bool(app.Db.Deger(varSql, varParametreler.ToArray())))
            throw new Hata("Bu mükellefin " + DonemEtiket(donem) + " dönemi için \"" + b.Metin("ad") + "\" işi zaten açılmış.");
        // The legal due date is recomputed on insert, on a type or period change, or when it was
        // cleared. Otherwise a manually set due date is kept.
        if (eski == null || eski.Tam("beyan_turu_id") != b.Id || eski.Metin("donem") != donem || k.Bos("son_tarih"))
            k["son_tarih"] = SonTarih(app, b, donem);
        // gecerli_son_tarih, the date the overdue checks use, is the extended date when one is set
        // and the legal date otherwise.
        k["gecerli_son_tarih"] = k.Bos("uzatilmis_son_tarih") ? k["son_tarih"] : k["uzatilmis_son_tarih"];
        if (k.Bos("atanan")) k["atanan"] = VarsayilanAtanan(b, app.Bul("mukellef", k.Tam("mukellef_id")));
        // A null status starts as belge_bekleniyor. A newly attached accrual PDF, or a first
        // positive accrual amount, moves an open job to beyan_verildi.
        var durum = k["durum"] == null ? "belge_bekleniyor" : k.Metin("durum");
        if (durum != "muaf")
        {
            if ((!k.Bos("tahakkuk_pdf") && (eski == null || eski.Metin("tahakkuk_pdf") != k.Metin("tahakkuk_pdf")))
                || (k.Ondalik("tahakkuk_tutari") > 0 && (eski == null || eski.Ondalik("tahakkuk_tutari") <= 0)))
            {
                if (AcikDurumlar.Contains(durum)) durum = "beyan_verildi";
            }
            // A newly attached receipt, or odendi_mi turning on, moves the job to odendi whatever
            // its current status.
            if ((!k.Bos("odeme_dekontu") && (eski == null || eski.Metin("odeme_dekontu") != k.Metin("odeme_dekontu")))
                || (!k.Bos("odendi_mi") && (eski == null || eski.Bos("odendi_mi")))) durum = "odendi";
            // Types without odeme_var never pass beyan_verildi. Example: a receipt uploaded for
            // such a type first gives odendi, which this line then brings back to beyan_verildi.
            if (b.Bos("odeme_var") && (durum == "tahakkuk_gonderildi" || durum == "odendi")) durum = "beyan_verildi";
            // beyan_tarihi is stamped once, when the job first reaches a filed status.
            if ((durum == "beyan_verildi" || durum == "tahakkuk_gonderildi" || durum == "odendi") && k.Bos("beyan_tarihi")) k["beyan_tarihi"] = Tr.Bugun();
            if (durum == "tahakkuk_gonderildi" && k.Bos("gonderim_zamani")) k["gonderim_zamani"] = Tr.Simdi();
            // Once an accrual exists, the payment due date defaults to the effective due date.
            if (k.Bos("odeme_vadesi") && k.Ondalik("tahakkuk_tutari") > 0) k["odeme_vadesi"] = k["gecerli_son_tarih"];
        }
        // odendi_mi is rewritten from the final status, so it always agrees with it; muaf jobs get
        // 0.
        k["odendi_mi"] = durum == "odendi" ? 1 : 0;
        k["durum"] = durum;
        return k;
    }

    /// <summary>
    /// Overdue only when still open and the effective date sorts before the bugun value. Ordinal
    /// order works because both are year-month-day text.
    /// </summary>
    public static bool IsGecikti(Kayit k) =>
        AcikDurumlar.Contains(k.Metin("durum")) && !k.Bos("gecerli_son_tarih") && Once(k.Metin("gecerli_son_tarih"), Tr.Bugun());

    public static int? KalanGun(Kayit k)
    {
        if (!AcikDurumlar.Contains(k.Metin("durum")) || k.Bos("gecerli_son_tarih")) return null;
        // Null for closed jobs and jobs without a date. Otherwise the result is Tr.GunFarki from
        // bugun to the effective date.
        return Tr.GunFarki(Tr.Bugun(), k["gecerli_son_tarih"]);
    }

    public static string IsRengi(Kayit k) => IsGecikti(k) ? "kirmizi" : Sec(IsRenkleri, k["durum"], "gri");

    /// <summary>Bir beyan türünün dönemindeki tüm işlere uzatılmış son tarih yazar.</summary>
    public static int SureUzat(Uygulama app, long beyanId, string donem, string yeniTarih)
    {
        var n = 0;
        app.Db.Islem(() =>
        {
            // Each job is saved through app.Kaydet with only the new extended date, inside
            // app.Db.Islem.
            foreach (var i in app.Listele("donem_is", new Kosul { ["beyan_turu_id"] = beyanId, ["donem"] = donem }, null))
            {
                app.Kaydet("donem_is", new Kayit { ["uzatilmis_son_tarih"] = yeniTarih }, i.Id, null, KaydetSecenek.SessizSecenek);
                n++;
            }
        });
        // The audit entry is written after the Islem callback, with the number of jobs changed.
        app.KayitEkle(Islem.SureUzatmasi, "donem_is", null, app.GorunumAdi("beyan_turu", beyanId) + " · " + DonemEtiket(donem) + " · yeni son tarih " + yeniTarih + " · " + n + " iş");
        return n;
    }

    public static string SureKurali(Kayit? b)
    {
        if (b == null) return string.Empty;
        // Text form of the rule SonTarih applies. Yearly types use month yillik_ay of the
        // following year, and the others use the period's last month plus ay_ofset. Day 0 is shown
        // as month end.
        var kural = b.Metin("periyot") == "yillik" ? "ertesi yıl " + b.Tam("yillik_ay") + ". ay" : "dönem sonu + " + b.Tam("ay_ofset") + " ay";
        var gun = b.Tam("gun") != 0 ? b.Tam("gun").ToString(Inv) : "ay sonu";
        return " (" + kural + ", gün " + gun + ", VUK md.18 kaydırmalı)";
    }

    // ------------------------------------------------------------------
    // YARDIMCILAR
    // ------------------------------------------------------------------

    private static IReadOnlyDictionary<string, string> Sozluk(params (string, string)[] ciftler)
    {
        // Keeps insertion order, so the label lists come out in declaration order. A repeated key
        // keeps its first position and takes the last value.
        var sozluk = new OrderedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var (anahtar, deger) in ciftler) sozluk[anahtar] = deger;
        return sozluk;
    }

    /// <summary>
    /// Null and non-string collections become empty text. Everything else is converted by
    /// Cevir.Metin and trimmed.
    /// </summary>
    public static string Metin(object? x) =>
        x == null || (x is System.Collections.IEnumerable && x is not string) ? string.Empty : Cevir.Metin(x).Trim();

    public static string Rol(Uygulama app) => app.Kimlik.Rol ?? string.Empty;

    /// <summary>
    /// Money is visible when no user is logged in, to administrators, and to users with read
    /// permission on buro_fatura.
    /// </summary>
    public static bool ParaGorur(Uygulama app) =>
        app.Kimlik.Kullanici == null || app.Kimlik.Yonetici || app.Kimlik.Izin("buro_fatura", "oku");

    public static string Sec(IReadOnlyDictionary<string, string> dizi, object? anahtar, string bos = "—") =>
        dizi.TryGetValue(Cevir.Metin(anahtar), out var deger) ? deger : bos;

    /// <summary>
    /// Rounds halves away from zero: 2.345 gives 2.35 and -2.345 gives -2.35, where Math.Round's
    /// default would give 2.34.
    /// </summary>
    public static decimal Yuvarla(decimal x, int basamak = 2) => Math.Round(x, basamak, MidpointRounding.AwayFromZero);

    public static DateTime? Gun(object? tarih)
    {
        var metin = Cevir.Metin(tarih).Trim();
        // The fast path parses the first 10 characters as year-month-day, which ignores any time
        // part. Other text falls back to Cevir.Tarih and keeps only its date.
        if (metin.Length >= 10 && DateTime.TryParseExact(metin[..10], "yyyy-MM-dd", Inv, DateTimeStyles.None, out var gun)) return gun;
        return Cevir.Tarih(tarih)?.Date;
    }

    public static string Ilk10(object? tarih)
    {
        var metin = Cevir.Metin(tarih);
        // Keeps the date part of a date-time text; shorter text is returned whole.
        return metin.Length <= 10 ? metin : metin[..10];
    }

    public static int BastakiSayi(string? s)
    {
        // Reads a signed integer at the start, after optional whitespace; for example " 6)" gives
        // 6. No leading digits, or a value beyond int range, gives 0.
        var m = Regex.Match(s ?? string.Empty, "^\\s*([+-]?[0-9]+)");
        return m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.AllowLeadingSign, Inv, out var sayi) ? sayi : 0;
    }

    /// <summary>
    /// Ordinal string order with null treated as empty. It orders dates correctly only when they
    /// are year-month-day text.
    /// </summary>
    public static bool Once(string? a, string? b) => string.CompareOrdinal(a ?? string.Empty, b ?? string.Empty) < 0;

    /// <summary>
    /// Validation errors are joined into one line; any other exception gives its message.
    /// </summary>
    public static string HataMetni(Exception e) =>
        e is DogrulamaHatasi d ? string.Join(" ", d.Hatalar.Values) : e.Message;

    public static Donem? DonemCoz(string? kod)
    {
        kod ??= string.Empty;
        var m = AylikRx.Match(kod);
        if (m.Success)
        {
            var ay = int.Parse(m.Groups[2].Value, Inv);
            // Months outside 1–12 fall through to the quarter and year patterns. Neither can match
            // a year-month text, so the result is null.
            if (ay >= 1 && ay <= 12) return new Donem("aylik", int.Parse(m.Groups[1].Value, Inv), ay, ay);
        }
        m = CeyrekRx.Match(kod);
        if (m.Success)
        {
            var ceyrek = int.Parse(m.Groups[2].Value, Inv);
            // Quarter n is stored with both Ay and SonAy set to 3n, the last month of the quarter.
            // Example: year-Q2 stores 6.
            return new Donem("uc_aylik", int.Parse(m.Groups[1].Value, Inv), ceyrek * 3, ceyrek * 3);
        }
        m = YilRx.Match(kod);
        // A year is stored with month 12, so SonTarih's non-yearly branch would start from the
        // last month.
        return m.Success ? new Donem("yillik", int.Parse(m.Groups[1].Value, Inv), 12, 12) : null;
    }

    public static string DonemEtiket(string? kod)
    {
        var d = DonemCoz(kod);
        // A code that does not parse is returned as it is, or as empty text for null.
        if (d == null) return kod ?? string.Empty;
        // Quarter labels divide the stored month by 3 to get n back.
        return d.Tur switch
        {
            "aylik" => Tr.AyAdi(d.Ay) + " " + d.Yil.ToString(Inv),
            "uc_aylik" => d.Yil.ToString(Inv) + " / " + (d.Ay / 3).ToString(Inv) + ". çeyrek",
            _ => d.Yil.ToString(Inv) + " yılı",
        };
    }

    public static OrderedDictionary<string, string> DonemSecenekleri(bool sadeceAy = false)
    {
        var secenekler = new OrderedDictionary<string, string>(StringComparer.Ordinal);
        var ayBasi = new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1);
        // Offers months from two ahead down to thirty back, newest first. When sadeceAy is false
        // it then adds quarters of the last three years and the last four years.
        for (var i = 2; i >= -30; i--)
        {
            var ay = ayBasi.AddMonths(i);
            secenekler[ay.ToString("yyyy-MM", Inv)] = Tr.AyAdi(ay.Month) + " " + ay.Year.ToString(Inv);
        }
        if (sadeceAy) return secenekler;
        var yil = Saat.Bugun.Year;
        for (var y = yil; y >= yil - 2; y--)
            for (var q = 4; q >= 1; q--)
                secenekler[y.ToString(Inv) + "-Q" + q.ToString(Inv)] = y.ToString(Inv) + " / " + q.ToString(Inv) + ". çeyrek";
        for (var y = yil; y >= yil - 3; y--)
            secenekler[y.ToString(Inv)] = y.ToString(Inv) + " yılı";
        return secenekler;
    }

    public static string? DonemNormalle(string? kod, string? periyot)
    {
        var d = DonemCoz(kod);
        if (d == null) return null;
        // Monthly accepts only year-month and returns the original code.
        if (periyot == "aylik") return d.Tur == "aylik" ? kod : null;
        // Quarterly maps a month or quarter to its quarter (month 5 gives Q2) and refuses a year.
        // Any other periyot is treated as yearly and reduces the code to its year.
        if (periyot == "uc_aylik")
            return d.Tur == "yillik" ? null : d.Yil.ToString(Inv) + "-Q" + ((int)Math.Ceiling(d.SonAy / 3d)).ToString(Inv);
        return d.Yil.ToString(Inv);
    }

    public static string OncekiAy() => new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1).AddMonths(-1).ToString("yyyy-MM", Inv);

    public static string BuAy() => Saat.Bugun.ToString("yyyy-MM", Inv);

    /// <summary>
    /// Works across year ends: month 12 plus 1 gives month 01 of the next year. Text not in
    /// year-month form throws FormatException.
    /// </summary>
    public static string AyEkle(string ay, int n) =>
        DateTime.ParseExact(ay + "-01", "yyyy-MM-dd", Inv).AddMonths(n).ToString("yyyy-MM", Inv);

    public static string AyParametresi(string? deger, string? varsayilan = null)
    {
        var ay = Metin(deger);
        var d = DonemCoz(ay);
        // Anything but a valid year-month falls back to the given default, or to the previous
        // month when none is given.
        if (d == null || d.Tur != "aylik") return varsayilan ?? OncekiAy();
        return ay;
    }

    public static HashSet<string> Tatiller(Uygulama app)
    {
        var metin = app.SektorAyarMetin("resmi_tatiller", VarsayilanTatiller);
        // Parsing happens once per settings text under TatilKilit. The cached set itself is
        // returned, so callers share one instance.
        lock (TatilKilit)
        {
            if (!TatilOnbellegi.TryGetValue(metin, out var gunler))
            {
                gunler = new HashSet<string>(StringComparer.Ordinal);
                // Day.month.year matches are rearranged to year-month-day, so lookups use one
                // form.
                foreach (Match m in TatilRx.Matches(metin))
                    gunler.Add(m.Groups[1].Length > 0
                        ? m.Groups[1].Value + "-" + m.Groups[2].Value + "-" + m.Groups[3].Value
                        : m.Groups[6].Value + "-" + m.Groups[5].Value + "-" + m.Groups[4].Value);
                TatilOnbellegi[metin] = gunler;
            }
            return gunler;
        }
    }

    /// <summary>Tarih hafta sonu ya da resmi tatilse sonraki iş gününe kaydırılır.</summary>
    public static string IsGunu(Uygulama app, string tarih)
    {
        var tatiller = Tatiller(app);
        var gun = Ilk10(tarih);
        // Steps forward one day at a time, at most 40 steps, until Tr.IsoGun gives a value below 6
        // and the day is not a listed holiday.
        for (var i = 0; i < 40; i++)
        {
            var t = Gun(gun);
            // If the text does not parse as a date, the loop stops and its first 10 characters are
            // returned.
            if (t == null || (Tr.IsoGun(t.Value) < 6 && !tatiller.Contains(gun))) break;
            gun = Tr.TarihEkle(gun, 1, "day");
        }
        return gun;
    }

    public static string AyTarih(int yil, int ay, int gun)
    {
        // Month overflow rolls into later years. Month 13 becomes month 1 of the next year, and
        // month 15 becomes month 3.
        yil += (ay - 1) / 12;
        ay = (ay - 1) % 12 + 1;
        var ayGunu = DateTime.DaysInMonth(yil, ay);
        // Day 0, negative days and days past the month end become the last day. For example, day
        // 31 in a 30-day month gives 30.
        var g = gun <= 0 || gun > ayGunu ? ayGunu : gun;
        return yil.ToString("0000", Inv) + "-" + ay.ToString("00", Inv) + "-" + g.ToString("00", Inv);
    }

    public static string? SonTarih(Uygulama app, Kayit beyan, string donem)
    {
        var d = DonemCoz(donem);
        if (d == null) return null;
        string tarih;
        // Yearly types fall due in month yillik_ay (3 when unset) of the year after the period, on
        // day gun.
        if (beyan.Metin("periyot") == "yillik")
        {
            var ay = beyan.Tam("yillik_ay");
            tarih = AyTarih(d.Yil + 1, (int)Math.Max(1L, ay != 0 ? ay : 3L), (int)beyan.Tam("gun"));
        }
        else tarih = AyTarih(d.Yil, d.SonAy + (int)beyan.Tam("ay_ofset"), (int)beyan.Tam("gun"));
        // The computed date is moved forward to a working day by IsGunu.
        return IsGunu(app, tarih);
    }

    /// <summary>Verilen ayda bu beyan için açılacak dönem; o ay açılmıyorsa null.</summary>
    public static string? AcilacakDonem(Kayit beyan, string ay)
    {
        var d = DonemCoz(ay);
        // Only a plain year-month can open anything; quarter and year codes return null.
        if (d == null || d.Tur != "aylik") return null;
        var periyot = beyan.Metin("periyot");
        if (periyot == "aylik") return ay;
        if (periyot == "uc_aylik")
        {
            // Quarterly declarations open only in the listed months, which default to 3,6,9,12.
            // Entries that do not parse to a number (BastakiSayi gives 0) are dropped.
            var aylar = (beyan.Bos("donem_aylari") ? "3,6,9,12" : beyan.Metin("donem_aylari")).Split(',').Select(BastakiSayi).Where(x => x != 0).ToList();
            // Example: with the default months, month 6 opens Q2 and month 5 opens nothing.
            return aylar.Contains(d.Ay) ? d.Yil.ToString(Inv) + "-Q" + ((int)Math.Ceiling(d.Ay / 3d)).ToString(Inv) : null;
        }
        var yillikAy = beyan.Tam("yillik_ay");
        // Yearly types open in the month before yillik_ay, for the previous year. With the default
        // 3 that is month 2.
        var acilisAyi = (int)(yillikAy != 0 ? yillikAy : 3L) - 1;
        // A yillik_ay of 1 or below opens in month 12 for the same year.
        if (acilisAyi < 1) return d.Ay == 12 ? d.Yil.ToString(Inv) : null;
        return d.Ay == acilisAyi ? (d.Yil - 1).ToString(Inv) : null;
    }

    public static OrderedDictionary<long, Kapsam> AyKapsami(Uygulama app, string ay, bool herZaman = false)
    {
        var kapsam = new OrderedDictionary<long, Kapsam>();
        foreach (var b in app.Listele("beyan_turu", new Kosul { ["aktif"] = 1 }, "sira ASC, id ASC"))
        {
            var donem = AcilacakDonem(b, ay);
            // With herZaman set, types not due this month are still included, with the month
            // normalised to their periodicity. DonemNormalle can refuse the month, and such types
            // stay out.
            if (donem == null && herZaman) donem = DonemNormalle(ay, b.Metin("periyot"));
            if (donem != null) kapsam[b.Id] = new Kapsam(b.Id, b, donem);
        }
        return kapsam;
    }

    /// <summary>
    /// Joins each type's name with its period label, comma separated, for display.
    /// </summary>
    public static string KapsamMetni(IEnumerable<Kapsam> kapsam) =>
        string.Join(", ", kapsam.Select(x => x.Beyan.Metin("ad") + " (" + DonemEtiket(x.Donem) + ")"));
}
