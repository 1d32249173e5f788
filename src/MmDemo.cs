/*
 * Fills the application with a demo office whose dates are all counted from today: settings, four
 * users, fourteen taxpayers, five opened monthly periods and the rows that depend on them. Yukle
 * saves the taxpayers from a fixed definition table and keeps a local profile for each new id,
 * holding a filing-discipline value and a payment value. Those profiles then drive how the period
 * jobs, document packages and office invoices are filled in. Fixed tables of tasks, notices, staff
 * changes, credentials and messages follow. The order matters: taxpayers before periods, periods
 * before the update loops, and payments before the balance message reads the balance.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace MusavirMasa;

/// <summary>
/// Demo verisinin yüklenmesi: büro ayarları, kullanıcılar, mükellefler, dönem işleri, belge
/// paketleri, büro faturaları ve tahsilatlar, görevler, tebligatlar, personel hareketleri ve
/// yetki/sertifika kayıtları bugünkü tarihe göre oluşturulur.
/// </summary>
public static class MmDemo
{
    /// <summary>Bugünkü ayın ilk gününden <paramref name="ay"/> ay kaydırılmış tarih (yyyy-MM-dd).</summary>
    static string AyBasi(int ay)
    {
        // Builds the first day of the current month and shifts it with AddMonths, which carries
        // across year ends. For example, in month 5 with ay = -3 the result is month 2, day 1, and
        // in month 1 with ay = -1 it is month 12 of the previous year.
        var d = new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1).AddMonths(ay);
        // Invariant culture and the zero-padded pattern keep the text sortable, which the ordinal
        // comparisons in EnKucuk and EnBuyuk depend on.
        return d.ToString("yyyy-MM-dd", Inv);
    }

    /// <summary>
    /// Örnek büroyu, kullanıcıları, mükellefleri ve son beş döneme ait tüm işleri sessiz kayıtla oluşturur.
    /// </summary>
    public static void Yukle(Uygulama app)
    {
        // Called with a fixed value before any other Demo call. Every later Demo draw in this
        // method comes after it in a set order, so adding or moving a draw changes all the values
        // drawn after it.
        Demo.Tohum(42);
        // Today's date as text. The local helpers and the EnKucuk caps all compare against this
        // value.
        var bugun = Tr.Bugun();
        // Every save in this method passes this same option.
        var sessiz = KaydetSecenek.SessizSecenek;

        // Gun(n) is today plus n days, so negative n means the past. Zaman adds a time of day to
        // that date, with a default when none is given.
        string Gun(int n) => Tr.TarihEkle(bugun, n, "day");
        string Zaman(int n, string saat = "10:15:00") => Tr.TarihEkle(bugun, n, "day") + " " + saat;
        // Opening date for a period: the first day of the month after ay, but never later than
        // today. For the current month's period, the next month's first day lies ahead of today,
        // so today is used instead.
        string DonemAcilis(string ay) => EnKucuk(bugun, Mm.AyEkle(ay, 1) + "-01");

        // Office settings are written before any user or taxpayer record exists.
        app.AyarYaz("firma_adi", "Kaya & Demir Mali Müşavirlik Bürosu");
        app.AyarYaz("firma_telefon", "02242234567");
        app.AyarYaz("firma_eposta", "buro@kayademir-musavirlik.example");
        app.AyarYaz("firma_adres", "Fevzi Çakmak Cad. No: 42 Kat: 3, Osmangazi / Bursa");

        // Ekip
        long smmm = app.KullaniciOlustur("SMMM Hakan Kaya", "musavir@demo.local", "Demo1234", "mali_musavir", "05324441122");
        // The returned user ids are kept as locals. They are used as the responsible person in the
        // definitions below and later as assignee, collector and sender.
        long p1 = app.KullaniciOlustur("Elif Demir", "personel@demo.local", "Demo1234", "personel", "05335552233");
        long p2 = app.KullaniciOlustur("Burak Aslan", "personel2@demo.local", "Demo1234", "personel", "05446663344");
        long onBuro = app.KullaniciOlustur("Zeynep Çelik", "onburo@demo.local", "Demo1234", "on_buro", "05357774455");

        // The order of this array fixes each taxpayer's position in idler. Later tables refer to
        // taxpayers by that index (for example idler[9] for the balance message and idler[13] for
        // the one that leaves), so inserting or reordering entries changes which taxpayer those
        // rows point to.
        var mukellefTanimlari = new[]
        {
            new MukellefTanimi("Uludağ Örme Tekstil San. ve Tic. Ltd. Şti.", "Uludağ Örme", Tur: "ltd", Defter: "bilanco", Vkn: true,
                Vd: "Ertuğrulgazi", Ilce: "Osmangazi", Yetkili: "Murat Uludağ", Yuk: "kdv1,kdv2,muhsgk,damga,gecici,kurumlar,edefter", Calisan: 23, Hasilat: 18_500_000m, Ef: 1, Ucret: 16_500m, Sorumlu: p1,
                Disiplin: "iyi", Odeme: "iyi", Ek: new() {["nace_kodu"] = "13.91.01"}),
            new MukellefTanimi("Nilüfer Gıda Pazarlama A.Ş.", "Nilüfer Gıda", Tur: "as", Defter: "bilanco", Vkn: true,
                Vd: "Nilüfer", Ilce: "Nilüfer", Yetkili: "Selda Akgün", Yuk: "kdv1,muhsgk,damga,gecici,kurumlar,edefter", Calisan: 41, Hasilat: 42_000_000m, Ef: 1, Ucret: 24_000m, Sorumlu: smmm,
                Disiplin: "iyi", Odeme: "iyi", Ek: new() {["nace_kodu"] = "46.39.01"}),
            new MukellefTanimi("Mehmet Arslan – Arslan Oto Yedek Parça", "Arslan Oto", Tur: "sahis_isletme", Defter: "bilanco", Vkn: false,
                Vd: "Yıldırım", Ilce: "Yıldırım", Yetkili: "Mehmet Arslan", Yuk: "kdv1,muhsgk,gecici,yillik_gv,edefter", Calisan: 4, Hasilat: 7_200_000m, Ef: 1, Ucret: 9_500m, Sorumlu: p1,
                Disiplin: "kotu", Odeme: "kotu", Ek: new() {["nace_kodu"] = "45.32.01"}),
            new MukellefTanimi("Dr. Selin Aydın", "Dr. Selin Aydın", Tur: "serbest_meslek", Defter: "serbest_meslek_kazanc", Vkn: false,
                Vd: "Nilüfer", Ilce: "Nilüfer", Yetkili: "Selin Aydın", Yuk: "kdv1,muhsgk,gecici,yillik_gv", Calisan: 1, Hasilat: 2_400_000m, Ef: 0, Ucret: 6_500m, Sorumlu: p2,
                Disiplin: "iyi", Odeme: "iyi", Ek: new() {["nace_kodu"] = "86.22.01"}),
            new MukellefTanimi("Av. Kerem Yılmaz", "Av. Kerem Yılmaz", Tur: "serbest_meslek", Defter: "serbest_meslek_kazanc", Vkn: false,
                Vd: "Osmangazi", Ilce: "Osmangazi", Yetkili: "Kerem Yılmaz", Yuk: "kdv1,gecici,yillik_gv", Calisan: 0, Hasilat: 1_600_000m, Ef: 0, Ucret: 6_000m, Sorumlu: p2,
                Disiplin: "orta", Odeme: "yavas", Ek: new() {["nace_kodu"] = "69.10.02"}),
            new MukellefTanimi("Ayşe Kara – Gürsu Kahve Evi", "Gürsu Kahve", Tur: "sahis_isletme", Defter: "isletme", Vkn: false,
                Vd: "Setbaşı", Ilce: "Gürsu", Yetkili: "Ayşe Kara", Yuk: "kdv1,muhsgk,gecici,yillik_gv", Calisan: 2, Hasilat: 1_900_000m, Ef: 0, Ucret: 6_800m, Sorumlu: p2,
                Disiplin: "kotu", Odeme: "yavas", Ek: new() {["nace_kodu"] = "56.30.01", ["sozlesme_baslangic"] = AyBasi(-3)}),
            new MukellefTanimi("Ali Şahin – Mudanya Balık", "Mudanya Balık", Tur: "basit_usul", Defter: "basit_usul", Vkn: false,
                Vd: "Mudanya", Ilce: "Mudanya", Yetkili: "Ali Şahin", Yuk: "muhsgk", Calisan: 1, Hasilat: 600_000m, Ef: 0, Ucret: 2_600m, Sorumlu: p2,
                Disiplin: "orta", Odeme: "iyi", Ek: new() {["stopaj_uygulanir"] = 0}),
            new MukellefTanimi("Yeşil Vadi Peyzaj İnşaat Ltd. Şti.", "Yeşil Vadi", Tur: "ltd", Defter: "bilanco", Vkn: true,
                Vd: "Uludağ", Ilce: "Keles", Yetkili: "Hasan Yeşil", Yuk: "kdv1,kdv2,muhsgk,damga,gecici,kurumlar,edefter", Calisan: 8, Hasilat: 9_800_000m, Ef: 1, Ucret: 10_500m, Sorumlu: p1,
                Disiplin: "iyi", Odeme: "iyi", Ek: new() {["ilce_nufus_50bin_alti"] = 1}),
            new MukellefTanimi("İpekyolu Lojistik ve Taşımacılık Ltd. Şti.", "İpekyolu Lojistik", Tur: "ltd", Defter: "bilanco", Vkn: true,
                Vd: "Nilüfer", Ilce: "Nilüfer", Yetkili: "Tolga İpek", Yuk: "kdv1,kdv2,muhsgk,damga,gecici,kurumlar,edefter", Calisan: 15, Hasilat: 26_000_000m, Ef: 1, Ucret: 18_000m, Sorumlu: smmm,
                Disiplin: "iyi", Odeme: "iyi", Ek: new()),
            new MukellefTanimi("Bursa Kent Konut Yapı Kooperatifi", "Kent Konut Koop.", Tur: "kooperatif", Defter: "bilanco", Vkn: true,
                Vd: "Çekirge", Ilce: "Nilüfer", Yetkili: "Nurettin Bal (Yönetim K. Bşk.)", Yuk: "kdv1,damga,kurumlar", Calisan: 0, Hasilat: 1_200_000m, Ef: 0, Ucret: 12_000m, Sorumlu: p1,
                Disiplin: "kotu", Odeme: "kotu", Ek: new()),
            new MukellefTanimi("Emre Öztürk – Emir Bilişim", "Emir Bilişim", Tur: "sahis_isletme", Defter: "isletme", Vkn: false,
                Vd: "Yıldırım", Ilce: "Yıldırım", Yetkili: "Emre Öztürk", Yuk: "kdv1,gecici,yillik_gv", Calisan: 0, Hasilat: 3_450_000m, Ef: 0, Ucret: 7_000m, Sorumlu: p1,
                Disiplin: "orta", Odeme: "yavas", Ek: new()),
            new MukellefTanimi("Fatma Yıldırım – Çınar Eczanesi", "Çınar Eczanesi", Tur: "sahis_isletme", Defter: "bilanco", Vkn: false,
                Vd: "Osmangazi", Ilce: "Osmangazi", Yetkili: "Fatma Yıldırım", Yuk: "kdv1,muhsgk,gecici,yillik_gv,edefter", Calisan: 3, Hasilat: 14_000_000m, Ef: 1, Ucret: 13_000m, Sorumlu: p2,
                Disiplin: "iyi", Odeme: "iyi", Ek: new()),
            new MukellefTanimi("Deniz Koç – Koç Mimarlık", "Koç Mimarlık", Tur: "serbest_meslek", Defter: "serbest_meslek_kazanc", Vkn: false,
                Vd: "Nilüfer", Ilce: "Nilüfer", Yetkili: "Deniz Koç", Yuk: "kdv1,gecici,yillik_gv", Calisan: 0, Hasilat: 900_000m, Ef: 0, Ucret: 5_000m, Sorumlu: p2,
                Disiplin: "iyi", Odeme: "iyi", Ek: new() {["engelli_indirimi"] = 1, ["sozlesme_baslangic"] = AyBasi(-13)}),
            new MukellefTanimi("Koza Mobilya Dekorasyon Ltd. Şti.", "Koza Mobilya", Tur: "ltd", Defter: "bilanco", Vkn: true,
                Vd: "İnegöl", Ilce: "İnegöl", Yetkili: "Kemal Koza", Yuk: "kdv1,muhsgk,damga,gecici,kurumlar,edefter", Calisan: 6, Hasilat: 5_000_000m, Ef: 1, Ucret: 14_000m, Sorumlu: p1,
                Disiplin: "orta", Odeme: "koza", Ek: new()),
        };

        // idler holds the new ids in definition order. profil maps each id to its discipline and
        // payment values for the loops further down.
        var idler = new List<long>();
        var profil = new Dictionary<long, Profil>();
        foreach (var m in mukellefTanimlari)
        {
            // Drops any parenthesised part of the contact name, then splits on spaces. A value
            // shaped like "A B (title)" gives ["A", "B"], and the first token is passed to
            // Demo.Eposta.
            var ad = Regex.Replace(m.Yetkili, @"\(.*\)", string.Empty).Trim().Split(' ');
            // idler.Count equals the current definition's index here, because the id is added only
            // after saving. It varies fields by index: delivery day is 7 for indexes 0, 4, 8 and
            // 12, otherwise 5; the contract start goes back 2 + index % 6 years; index 4 and 10
            // get no identity check; 6, 10 and 12 get no consent date, and for other indexes
            // consent is 300 + index × 20 days ago (index 3 gives 360). Only index 2 gets a note.
            var k = new Kayit
            {
                ["unvan"] = m.Unvan,
                ["kisa_ad"] = m.Kisa,
                ["vkn_tckn"] = m.Vkn ? Demo.Vkn() : Demo.Tckn(),
                ["tur"] = m.Tur,
                ["defter_turu"] = m.Defter,
                ["vergi_dairesi"] = m.Vd,
                ["yetkili_kisi"] = m.Yetkili,
                ["telefon"] = Demo.Telefon(),
                ["eposta"] = Demo.Eposta(ad.Length > 0 ? ad[0] : null),
                ["kep_adresi"] = m.Vkn ? Tr.KisaAdYap(m.Kisa, string.Empty) + "@hs01.kep.tr" : null,
                ["il"] = "Bursa",
                ["ilce"] = m.Ilce,
                ["sorumlu"] = m.Sorumlu,
                ["yukumlulukler"] = m.Yuk,
                ["calisan_sayisi"] = m.Calisan,
                ["yillik_hasilat"] = m.Hasilat,
                ["e_fatura"] = m.Ef,
                ["e_defter"] = m.Ef,
                ["belge_teslim_gunu"] = idler.Count % 4 == 0 ? 7 : 5,
                ["aylik_ucret"] = m.Ucret,
                ["sozlesme_baslangic"] = Tr.AyBasi(Tr.SureEkle(Saat.Simdi, -(2 + idler.Count % 6), "year")),
                ["masak_kimlik_tespiti"] = idler.Count == 4 || idler.Count == 10 ? 0 : 1,
                ["masak_tespit_tarihi"] = idler.Count == 4 || idler.Count == 10 ? null : Tr.TarihEkle(bugun, -(1 + idler.Count % 5), "year"),
                ["kvkk_onay_tarihi"] = idler.Count == 6 || idler.Count == 10 || idler.Count == 12 ? null : Tr.TarihEkle(bugun, -(300 + idler.Count * 20), "day"),
                ["durum"] = "aktif",
                ["notlar"] = idler.Count == 2
                    ? "Belgeleri genellikle ay ortasında topluca getiriyor; ikinci hatırlatmadan sonra telefonla aranmalı."
                    : null,
            };
            // Extra fields from the definition are copied last, so they overwrite computed values.
            // For example, a definition with sozlesme_baslangic replaces the year-based start with
            // the AyBasi month start.
            foreach (var (kod, deger) in m.Ek)
                k[kod] = deger;

            // Saving returns the new row id. That id, not the array index, is the key every later
            // lookup uses.
            long id = app.Kaydet("mukellef", k, secenek: sessiz);
            idler.Add(id);
            // Later loops index profil directly with mukellef_id from listed rows. Every such id
            // must therefore come from this loop, or the lookup throws.
            profil[id] = new Profil(m.Disiplin, m.Odeme);
        }

        // ---------- Dönemlik işler ----------
        string baz = Mm.OncekiAy();
        // Five periods, from four months before baz up to baz itself. Geri counts months back with
        // baz as 1. If baz is month 6, the periods are months 2 to 6 with Geri 5 down to 1.
        var donemler = new (int Geri, string Ay)[] { (5, Mm.AyEkle(baz, -4)), (4, Mm.AyEkle(baz, -3)), (3, Mm.AyEkle(baz, -2)), (2, Mm.AyEkle(baz, -1)), (1, baz) };
        // Eksik alış faturası senaryosu yalnızca iki ay önceki dönemde kurulur.
        string eksikAy = donemler.First(a => a.Geri == 2).Ay;

        // A finished task for the first taxpayer, dated 40 to 22 days back, saved before any
        // period is opened.
        app.Kaydet("gorev", new Kayit
        {
            ["baslik"] = "Sermaye artırımı ve ticaret sicili tescili",
            ["mukellef_id"] = idler[0],
            ["tur"] = "tadil_sermaye",
            ["atanan"] = smmm,
            ["baslangic"] = Gun(-40),
            ["son_tarih"] = Gun(-22),
            ["oncelik"] = "normal",
            ["durum"] = "tamamlandi",
            ["tamamlanma_tarihi"] = Gun(-24),
            ["ek_ucret"] = 7_500,
            ["aciklama"] = "Genel kurul kararı, sermaye taahhüt beyanı ve tescil başvurusu.",
        }, secenek: sessiz);

        foreach (var (geri, ay) in donemler)
        {
            // The two oldest periods (Geri 4 and 5) are opened with only the third option on; the
            // three newer ones are opened with all three on.
            var acma = geri >= 4
                ? new Mm.DonemAcSecimi(false, false, true)
                : new Mm.DonemAcSecimi(true, true, true);
            // Runs once for each period, oldest first, before the loops below. Those loops only
            // list and update donem_is, belge_paketi and buro_fatura rows; they insert none.
            Mm.DonemAcUygula(app, ay, acma, DonemAcilis(ay));
        }

        // Tüm dönem işlerinin durumu son tarihe olan uzaklığa göre doldurulur.
        var beyanTurleri = app.Listele("beyan_turu", null).ToDictionary(b => b.Id);
        // Both dictionaries are keyed by row id so each period job can reach its declaration type
        // and taxpayer without another query.
        var mukellefler = app.Listele("mukellef", null).ToDictionary(x => x.Id);
        int eksik = 0;

        // Rows are read in id order. This fixes which rows get each Demo draw, and which two rows
        // take the missing-invoice scenario first.
        foreach (var b in app.Listele("donem_is", new Kosul(), "id ASC"))
        {
            var tur = beyanTurleri[b.Tam("beyan_turu_id")];
            string son = b.Metin("gecerli_son_tarih");
            // Days between today and the job's effective deadline. Going by the branch comments
            // below, below -5 counts as deadline passed, -5 to 12 as close, and above 12 as still
            // far off.
            int gec = Tr.GunFarki(bugun, son);
            // A declaration type counts as having a payment when its odeme_var field is not empty.
            // Only those jobs get an amount and accrual fields.
            bool odemeli = !tur.Bos("odeme_var");
            var mk = mukellefler[b.Tam("mukellef_id")];
            // Monthly revenue is annual revenue / 12. For 18,500,000 that is about 1,541,666.67,
            // so kdv1 = 3% of it (46,250) times a factor from 0.6 to 1.4, which gives roughly
            // 27,750 to 64,750.
            decimal aylik = mk.Ondalik("yillik_hasilat") / 12m;

            decimal tutar = 0;
            if (odemeli)
            {
                // muhsgk counts at least one employee, so a zero-employee taxpayer is still
                // charged 6,200 to 9,800, plus 2,500 for serbest_meslek. gecici takes three months
                // of revenue times 1.2% times a factor. Codes not listed get a flat 500 to 5,000.
                tutar = tur.Metin("kod") switch
                {
                    "kdv1" => aylik * 0.03m * Demo.Ondalik(0.6m, 1.4m, 2),
                    "kdv2" => aylik * 0.004m * Demo.Ondalik(0.5m, 1.5m, 2),
                    "muhsgk" => Math.Max(1L, mk.Tam("calisan_sayisi")) * Demo.Ondalik(6200m, 9800m, 2) + (mk.Metin("tur") == "serbest_meslek" ? 2500 : 0),
                    "damga" => Demo.Ondalik(150m, 2400m, 2),
                    "gecici" => aylik * 3m * 0.012m * Demo.Ondalik(0.5m, 1.5m, 2),
                    _ => Demo.Ondalik(500, 5000, 2),
                };
                // The amount is rounded to two decimals once, before any branch stores it.
                tutar = Mm.Yuvarla(tutar, 2);
            }

            // r gathers only the fields this loop sets. It is saved against the existing row's id
            // at the end.
            Kayit r = new();

            // Despite the variable name, this is the taxpayer's discipline profile (iyi, orta or
            // kotu), not the job's status.
            var durum = profil[b.Tam("mukellef_id")].Disiplin;
            // In the overdue branch, the eksik counter caps the scenario at two rows. Each must be
            // kdv1 in eksikAy for a kotu taxpayer; every other overdue job is treated as filed.
            if (gec < -5)
            {
                // son tarihi geçmiş
                if (eksik < 2 && b.Metin("donem") == eksikAy && tur.Metin("kod") == "kdv1" && durum == "kotu")
                {
                    r["durum"] = "kontrolde";
                    r["notlar"] = "Alış faturalarının bir kısmı hâlâ gelmedi; mükellef arandı.";
                    eksik++;
                }
                else
                {
                    // The filing date is a Demo.Sayi(0, 4) number of days before the deadline, so
                    // filings are never dated after it.
                    var beyanTarihi = Tr.TarihEkle(son, -(int)Demo.Sayi(0, 4), "day");
                    r["beyan_tarihi"] = beyanTarihi;
                    // Jobs with a payment are drawn as odendi via Demo.Olasilik(88) and otherwise
                    // become tahakkuk_gonderildi. Jobs without a payment stop at beyan_verildi.
                    r["durum"] = odemeli ? (Demo.Olasilik(88) ? "odendi" : "tahakkuk_gonderildi") : "beyan_verildi";
                    if (odemeli)
                    {
                        r["tahakkuk_tutari"] = tutar;
                        r["odeme_vadesi"] = son;
                        // The accrual number is the first four characters of the deadline (the
                        // year in a yyyy-MM-dd value) followed by a drawn number zero-padded to
                        // ten digits. The send time is the filing date at a fixed hour.
                        r["tahakkuk_no"] = son[..4] + Demo.Sayi(1_000_000, 999_999_999).ToString("0000000000", Inv);
                        r["gonderim_zamani"] = beyanTarihi + " 16:40:00";
                    }
                }
            }
            else if (gec <= 12)
            {
                // son tarihi yakın
                string durumG = Demo.Sec(new[] { "belge_bekleniyor", "kayitta", "kayitta", "kontrolde", "kontrolde", "beyan_verildi", "beyan_verildi", "beyan_verildi" });
                if (durum == "kotu" && durumG == "beyan_verildi") durumG = "belge_bekleniyor"; // kötü disiplinli mükellefte beyan henüz verilmemiş olur
                // Eight candidate values with beyan_verildi listed three times. After the override
                // above, a kotu taxpayer can never end up as beyan_verildi in this branch.
                r["durum"] = durumG;
                if (durumG == "beyan_verildi")
                {
                    // A close-deadline filing is dated a Demo.Sayi(0, 3) number of days before
                    // today, not before the deadline.
                    r["beyan_tarihi"] = Gun(-(int)Demo.Sayi(0, 3));
                    if (odemeli)
                    {
                        r["tahakkuk_tutari"] = tutar;
                        r["odeme_vadesi"] = son;
                        // Here the year prefix comes from today's year instead of from the
                        // deadline text.
                        r["tahakkuk_no"] = Saat.Bugun.Year.ToString(Inv) + Demo.Sayi(1_000_000, 999_999_999).ToString("0000000000", Inv);
                    }
                }
            }
            else
            {
                // A far deadline only ever leaves the job waiting for documents or being recorded,
                // with belge_bekleniyor listed twice.
                r["durum"] = Demo.Sec(new[] { "belge_bekleniyor", "belge_bekleniyor", "kayitta" });
            }

            // Writes the collected fields to the existing donem_is row by its id.
            app.Kaydet("donem_is", r, id: b.Id, secenek: sessiz);
        }

        // ---------- Belge paketleri ----------
        foreach (var p in app.Listele("belge_paketi", new Kosul(), "id ASC"))
        {
            // Each package's item dates are shifted by its taxpayer's discipline.
            var durum = profil[p.Tam("mukellef_id")].Disiplin;
            string teslim = p.Metin("teslim_son_gun");
            // Every package outside the baz period counts as past. Past items are never marked
            // missing and get no reminders.
            bool gecmis = p.Metin("donem") != baz;
            var kalemler = new List<Kayit>();
            string? alimSonu = null;

            foreach (var k in app.Kalemler("belge_paketi", p.Id))
            {
                // Days between the delivery deadline and receipt: iyi draws -4 to 0 (early or on
                // time), orta -1 to 5, and any other profile 3 to 14 (late).
                long gecikme = durum switch { "iyi" => Demo.Sayi(-4, 0), "orta" => Demo.Sayi(-1, 5), _ => Demo.Sayi(3, 14) };
                string alim = Tr.TarihEkle(teslim, (int)gecikme, "day");
                string kalemDurum = "alindi";
                if (!gecmis)
                {
                    // Only current-period items can be missing. They become eksik when
                    // Mm.Once(bugun, alim) holds, or through a Demo.Olasilik(65) draw for kotu and
                    // a Demo.Olasilik(30) draw for orta.
                    if (Mm.Once(bugun, alim) || (durum == "kotu" && Demo.Olasilik(65)) || (durum == "orta" && Demo.Olasilik(30)))
                        kalemDurum = "eksik";
                }
                // An optional item (zorunlu empty) that was received is switched to bu_ay_yok on a
                // Demo.Olasilik(50) draw. It then keeps a delivery method but gets no receipt
                // date.
                if (kalemDurum == "alindi" && k.Bos("zorunlu") && Demo.Olasilik(50)) kalemDurum = "bu_ay_yok";
                alim = EnKucuk(alim, bugun); // alınma tarihi bugünden ileride olmasın

                // alimSonu tracks the latest date among non-missing items, bu_ay_yok included,
                // using ordinal order. It stays null when every item is missing.
                if (kalemDurum != "eksik") alimSonu = EnBuyuk(alimSonu ?? alim, alim);
                kalemler.Add(new Kayit
                {
                    ["belge_turu_id"] = k["belge_turu_id"],
                    ["zorunlu"] = k["zorunlu"],
                    ["kalem_durum"] = kalemDurum,
                    ["alinma_tarihi"] = kalemDurum == "alindi" ? alim : null,
                    ["teslim_sekli"] = kalemDurum == "eksik" ? null : Demo.Sec(new[] { "whatsapp", "whatsapp", "eposta", "elden", "muhasebe_paketi" }),
                });
            }

            // The completion date is null whenever no item was received or skipped.
            var guncellenen = new Kayit { ["tamamlanma_tarihi"] = alimSonu };
            if (!gecmis)
            {
                // Reminder count follows discipline: 2 for kotu, 1 for orta, 0 for iyi. The last
                // reminder is 2 to 4 days back at a fixed time, or null when the count is 0.
                int sayi = durum == "kotu" ? 2 : (durum == "orta" ? 1 : 0);
                guncellenen["hatirlatma_sayisi"] = sayi;
                guncellenen["son_hatirlatma"] = sayi > 0 ? Zaman(-(int)Demo.Sayi(2, 4), "09:30:00") : null;
            }
            // The header fields and the rebuilt item list are saved together against the package's
            // id.
            app.Kaydet("belge_paketi", guncellenen, id: p.Id, satirlar: kalemler, secenek: sessiz);

            // Gönderilen son hatırlatma iletişim kaydına da yazılır.
            var yeni = app.Bul("belge_paketi", p.Id);
            // Checks the re-read row, whose durum is not set anywhere in this loop, so a current
            // package with reminders gets a message logged only when that durum is not tamam.
            if (!gecmis && yeni.Tam("hatirlatma_sayisi") > 0 && yeni.Metin("durum") != "tamam")
            {
                var m = app.Bul("mukellef", p.Tam("mukellef_id"));
                // Mm.MesajMetni builds the subject and body from the eksik_belge template using
                // the taxpayer and the just-saved package. The log entry is then dated at the
                // package's last reminder time.
                var iletisim = Mm.MesajMetni(app, "eksik_belge", m, new Mm.MesajEki { Paket = yeni });
                app.Kaydet("iletisim_kaydi", new Kayit
                {
                    ["mukellef_id"] = m.Id,
                    ["kanal"] = "whatsapp",
                    ["sablon"] = "eksik_belge",
                    ["konu"] = iletisim.Konu,
                    ["icerik"] = iletisim.Icerik,
                    ["ilgili_varlik"] = "belge_paketi",
                    ["ilgili_id"] = p.Id,
                    ["durum"] = "gonderildi",
                    ["planlanan_zaman"] = yeni["son_hatirlatma"],
                    ["gonderim_zamani"] = yeni["son_hatirlatma"],
                    ["gonderen"] = onBuro,
                }, secenek: sessiz);
            }
        }

        // ---------- Büro faturaları ve tahsilatlar ----------
        int f = 1;
        // Sorted by issue date, then id, so the running counter f numbers past invoices in date
        // order.
        foreach (var fat in app.Listele("buro_fatura", new Kosul(), "duzenleme_tarihi ASC, id ASC"))
        {
            // As with packages, only baz-period invoices count as current. They stay hazir or
            // taslak with no number.
            bool gecmis = fat.Metin("donem") != baz;
            // A past invoice's number is "SMM", then the first four characters of its issue date,
            // then 1000 + f padded to nine digits. The first past invoice therefore ends in
            // 000001001. f advances only for past invoices.
            app.Kaydet("buro_fatura", new Kayit
            {
                ["esmm_durum"] = gecmis ? "kesildi" : Demo.Sec(new[] { "hazir", "taslak" }),
                ["esmm_no"] = gecmis ? "SMM" + fat.Metin("duzenleme_tarihi")[..4] + (1000 + f++).ToString("000000000", Inv) : null,
            }, id: fat.Id, secenek: sessiz);

            // Here the taxpayer's payment profile is used, not its discipline.
            string durum = profil[fat.Tam("mukellef_id")].Odeme;
            // If the invoice's period is not one of the five, FirstOrDefault returns the default
            // tuple, so geri is 0.
            int geri = donemler.FirstOrDefault(a => a.Ay == fat.Metin("donem")).Geri;

            // iyi always pays invoices two or more months old and pays newer ones through a
            // Demo.Olasilik(40) draw. yavas pays from Geri 3, koza from Geri 2, and every other
            // profile only the oldest period (Geri 5). With geri 0, only iyi can pay.
            bool odemis = durum switch
            {
                "iyi" => geri < 2 ? Demo.Olasilik(40) : true,
                "yavas" => geri >= 3,
                "koza" => geri >= 2,
                _ => geri >= 5,
            };

            // The payment date is 2 to 14 days after issue, capped at today so no payment lies in
            // the future.
            string odemeTarihi = EnKucuk(bugun, Tr.TarihEkle(fat["duzenleme_tarihi"], (int)Demo.Sayi(2, 14), "day"));
            if (odemis)
            {
                // A full payment of net_tahsil. Half of these rows, by a Demo.Olasilik(50) draw,
                // are linked to the invoice; the rest carry no invoice id.
                app.Kaydet("tahsilat", new Kayit
                {
                    ["mukellef_id"] = fat["mukellef_id"],
                    ["tarih"] = odemeTarihi,
                    ["tutar"] = fat["net_tahsil"],
                    ["yontem"] = Demo.Sec(new[] { "havale_eft", "havale_eft", "havale_eft", "nakit", "kredi_karti" }),
                    ["buro_fatura_id"] = Demo.Olasilik(50) ? fat.Id : null,
                    ["tahsil_eden"] = Demo.Sec(new[] { onBuro, smmm }),
                    ["aciklama"] = $"{Mm.DonemEtiket(fat.Metin("donem"))} müşavirlik ücreti",
                }, secenek: sessiz);
            }
            else if (durum == "kotu" && geri == 4) // kısmi ödeme örneği
            {
                // Only a kotu payer's unpaid Geri 4 invoice gets this half payment, rounded to two
                // decimals and not linked to the invoice.
                app.Kaydet("tahsilat", new Kayit
                {
                    ["mukellef_id"] = fat["mukellef_id"],
                    ["tarih"] = odemeTarihi,
                    ["tutar"] = Mm.Yuvarla(fat.Ondalik("net_tahsil") / 2m, 2),
                    ["yontem"] = "nakit",
                    ["tahsil_eden"] = onBuro,
                    ["aciklama"] = "Kısmi ödeme — kalanı ay sonunda",
                }, secenek: sessiz);
            }
        }

        // ---------- Görevler ----------
        foreach (var g in new (string Baslik, int Muk, string Tur, long Atanan, int Baslangic, int Son, string Oncelik, string Durum, decimal EkUcret, string Tekrar)[]
        {
            ("Şube açılışı ve vergi dairesi işe başlama bildirimi", 1, "genel", smmm, -12, -4, "normal", "tamamlandi", 5000m, "yok"),
            ("Şahıs işletmesinden limited şirkete geçiş (kuruluş)", 10, "sirket_kurulus", p1, -6, 12, "yuksek", "devam", 12000m, "yok"),
            ("Yıllık kapanış ön hazırlığı ve stok sayımı planı", 1, "yillik_kapanis", smmm, 0, 60, "normal", "acik", 0m, "yillik"),
            ("İhracat KDV iadesi dosyası (Eylül)", 8, "genel", smmm, -8, 5, "yuksek", "devam", 6000m, "yok"),
            ("Vergi incelemesi — defter ibrazı ve savunma", 2, "inceleme_denetim", smmm, -6, 9, "acil", "devam", 9000m, "yok"),
            ("KOSGEB girişimci destek başvurusu", 12, "tesvik_basvuru", p2, -15, -2, "normal", "acik", 3000m, "yok"),
            ("Kira stopajı ve muhtasar kontrolü", 11, "genel", p2, -10, (int)Demo.Sayi(2, 6), "normal", "acik", 0m, "aylik"),
            ("Kooperatif genel kurul tutanakları ve bilanço onayı", 9, "genel", p1, -20, 20, "normal", "beklemede", 4000m, "yok"),
        })
        {
            // Muk is an index into idler; Baslangic and Son are day offsets from today. Only
            // tamamlandi tasks get a completion date, fixed at three days ago.
            app.Kaydet("gorev", new Kayit
            {
                ["baslik"] = g.Baslik,
                ["mukellef_id"] = idler[g.Muk],
                ["tur"] = g.Tur,
                ["atanan"] = g.Atanan,
                ["baslangic"] = Gun(g.Baslangic),
                ["son_tarih"] = Gun(g.Son),
                ["oncelik"] = g.Oncelik,
                ["durum"] = g.Durum,
                ["tamamlanma_tarihi"] = g.Durum == "tamamlandi" ? Gun(-3) : null,
                ["ek_ucret"] = g.EkUcret,
                ["tekrar"] = g.Tekrar,
            }, secenek: sessiz);
        }

        // ---------- Gelen tebligatlar ----------
        foreach (var t in new (int Muk, string Kurum, string Kanal, string Konu, int Ulasma, int Sure, string Durum, long Sorumlu)[]
        {
            (2, "gib", "e_tebligat", "Vergi incelemesi bildirimi ve defter ibraz yazısı", -6, 15, "cevap_hazirlaniyor", smmm),
            (0, "gib", "e_tebligat", "KDV iadesi eksiklik yazısı (YMM raporu talebi)", -12, 30, "mukellefe_bildirildi", p1),
            (5, "gib", "e_tebligat", "İzaha davet (VUK md.370)", -3, 15, "yeni", p2),
            (9, "icra", "posta", "Haciz bildirisi (89/1)", -4, 7, "yeni", smmm),
            (1, "sgk", "e_tebligat", "SGK eksik gün belgesi talebi", -20, 15, "cevaplandi", smmm),
            (10, "gib", "uets", "Özel usulsüzlük cezası ihbarnamesi", -30, 30, "mukellefe_bildirildi", p1),
            (8, "belediye", "posta", "Çevre temizlik vergisi ihbarnamesi", -40, 30, "kapandi", onBuro),
        })
        {
            // Ulasma is the arrival offset in days. Every notice except yeni ones is marked as
            // passed to the taxpayer one day after arrival. Only cevaplandi and kapandi get a
            // result text.
            app.Kaydet("tebligat", new Kayit
            {
                ["mukellef_id"] = idler[t.Muk],
                ["kurum"] = t.Kurum,
                ["kanal"] = t.Kanal,
                ["konu"] = t.Konu,
                ["evrak_no"] = "E-" + Demo.Sayi(10_000_000, 99_999_999).ToString(Inv),
                ["ulasma_tarihi"] = Gun(t.Ulasma),
                ["yasal_sure_gun"] = t.Sure,
                ["sorumlu"] = t.Sorumlu,
                ["durum"] = t.Durum,
                ["mukellefe_bildirim"] = t.Durum == "yeni" ? null : Zaman(t.Ulasma + 1, "11:20:00"),
                ["sonuc"] = t.Durum is "cevaplandi" or "kapandi" ? "Cevap yazısı ve ekleri süresinde verildi." : null,
            }, secenek: sessiz);
        }

        // ---------- Personel hareketleri ----------
        foreach (var ph in new (int Muk, string Hareket, string Ad, int Gun, int Talep, int Bildirildi, int? BildirimGun, decimal Ucret)[]
        {
            (0, "giris", "Hatice Er", 3, -1, 0, null, 28000m),
            (0, "cikis", "Serkan Tuna", -6, -5, 1, -5, 31000m),
            (1, "giris", "Okan Polat", -20, -22, 1, -22, 34500m),
            (1, "giris", "Gizem Ateş", 1, 0, 0, null, 29500m),
            (5, "giris", "Yusuf Kılıç", -2, -1, 1, -1, 26005.5m),
            (8, "cikis", "Levent Aksoy", -12, -11, 0, null, 38000m),
            (11, "giris", "Merve Sönmez", -40, -41, 1, -40, 27500m),
            (7, "giris", "Ramazan Oral", -5, -7, 1, -6, 30000m),
            (3, "giris", "Buse Akın", 6, 0, 0, null, 26005.5m),
            (6, "cikis", "İsmail Er", -3, -2, 0, null, 26005.5m),
        })
        {
            // Gun, Talep and BildirimGun are day offsets from today. A job code is drawn only for
            // giris and an exit code only for cikis. The handler is set to the first staff user
            // only when bildirildi is nonzero.
            app.Kaydet("personel_hareket", new Kayit
            {
                ["mukellef_id"] = idler[ph.Muk],
                ["hareket"] = ph.Hareket,
                ["ad_soyad"] = ph.Ad,
                ["tckn"] = Demo.Tckn(),
                ["telefon"] = Demo.Telefon(),
                ["hareket_tarihi"] = Gun(ph.Gun),
                ["brut_ucret"] = ph.Ucret,
                ["meslek_kodu"] = ph.Hareket == "giris" ? Demo.Sec(new[] { "5223.08", "7212.06", "4110.01", "8322.01" }) : null,
                ["cikis_kodu"] = ph.Hareket == "cikis" ? Demo.Sec(new[] { "k03", "k04", "k05" }) : null,
                ["talep_zamani"] = Zaman(ph.Talep, "14:05:00"),
                ["talep_kaynagi"] = Demo.Sec(new[] { "whatsapp", "telefon", "eposta" }),
                ["bildirildi"] = ph.Bildirildi,
                ["bildirim_tarihi"] = ph.BildirimGun == null ? null : Gun(ph.BildirimGun.Value),
                ["isleyen"] = ph.Bildirildi != 0 ? p1 : null,
            }, secenek: sessiz);
        }

        // ---------- Sertifikalar ----------
        foreach (var s in new (int? MukId, string Tur, string User, string? Sifre, int? End, string Saglayici, long Sorumlu)[]
        {
            (null, "e_imza", "Hakan Kaya (SMMM)", null, 6, "E-Güven", smmm),
            (null, "kep", "kayademir.musavirlik@hs01.kep.tr", "Kp!2026demo", 210, "PTT KEP", smmm),
            (null, "ebeyanname_yetki", "SMMM-16-04512", "Eb#Demo4512", 420, "GİB", smmm),
            (0, "mali_muhur", "Uludağ Örme mali mühür", null, 22, "Kamu SM", p1),
            (0, "gib_internet_vergi", "4810293847", "Ul.Demo!93", null, "GİB", p1),
            (1, "sgk_ebildirge", "16-1234567-89", "Sgk*Demo2026", null, "SGK", smmm),
            (1, "mali_muhur", "Nilüfer Gıda mali mühür", null, 300, "Kamu SM", smmm),
            (8, "efatura_portal", "ipekyolu.lojistik", "Ef@Demo88", 150, "Entegratör", smmm),
            (11, "e_imza", "Fatma Yıldırım", null, -5, "E-Tuğra", p2),
            (2, "sgk_isveren", "arslanoto", "Is.Demo2026", null, "SGK", p1),
        })
        {
            // End is the expiry offset in days, and the start is three years before that expiry. A
            // null End leaves both dates empty, and a negative End gives an already expired
            // credential. parola_ipucu is filled only when a value is given for sifre_girdi.
            app.Kaydet("yetki_sertifika", new Kayit
            {
                ["mukellef_id"] = s.MukId == null ? null : idler[s.MukId.Value],
                ["tur"] = s.Tur,
                ["kullanici_kodu"] = s.User,
                ["sifre_girdi"] = s.Sifre,
                ["parola_ipucu"] = s.Sifre != null ? "Mükellef kartındaki sözleşme ekinde" : null,
                ["baslangic"] = s.End == null ? null : Tr.TarihEkle(Gun(s.End.Value), -3, "year"),
                ["gecerlilik_bitis"] = s.End == null ? null : Gun(s.End.Value),
                ["saglayici"] = s.Saglayici,
                ["sorumlu"] = s.Sorumlu,
            }, secenek: sessiz);
        }

        // ---------- Son dönem: ödeme bildirimleri ve iletişim kayıtları ----------
        var bildirilecekIsler = app.Listele("donem_is", new Kosul { ["donem"] = baz, ["durum"] = "beyan_verildi", ["tahakkuk_tutari >"] = 0, ["mukellef_id"] = new[] { idler[0], idler[1], idler[8] } });
        // Picks baz-period jobs in beyan_verildi with a positive accrual for taxpayers 0, 1 and 8,
        // and queues at most the first three ids. Because those statuses come from random draws,
        // the list can be empty.
        Mm.OdemeBildirimiKuyrukla(app, bildirilecekIsler.Take(3).Select(i => i.Id).ToList());

        // A logged phone call for taxpayer 2, which also has the note about bringing documents in
        // bulk.
        app.Kaydet("iletisim_kaydi", new Kayit
        {
            ["mukellef_id"] = idler[2],
            ["kanal"] = "telefon",
            ["sablon"] = "genel",
            ["konu"] = "Eksik alış faturaları için arandı",
            ["icerik"] = "Mehmet Bey perşembe günü elden getireceğini söyledi.",
            ["durum"] = "gonderildi",
            ["planlanan_zaman"] = Zaman(-2, "15:40:00"),
            ["gonderen"] = p1,
        }, secenek: sessiz);

        // The balance is read from Mm.Bakiye at this point, after all payments above, so it
        // reflects the partial and missing payments. The message is left queued for today with no
        // sender.
        app.Kaydet("iletisim_kaydi", new Kayit
        {
            ["mukellef_id"] = idler[9],
            ["kanal"] = "eposta",
            ["sablon"] = "buro_ucreti",
            ["konu"] = "Büro ücreti bakiye hatırlatması",
            ["icerik"] = $"Sayın Yönetim Kurulu,\nKooperatifimizin müşavirlik ücreti bakiyesi {Tr.ParaBicim(Mm.Bakiye(app, idler[9]), "₺")} tutarındadır. Ödemenizi rica ederiz.\nKaya & Demir Mali Müşavirlik",
            ["durum"] = "kuyrukta",
            ["planlanan_zaman"] = Zaman(0, "09:00:00"),
        }, secenek: sessiz);

        // A logged face-to-face meeting for taxpayer 6, dated nine days ago.
        app.Kaydet("iletisim_kaydi", new Kayit
        {
            ["mukellef_id"] = idler[6],
            ["kanal"] = "yuz_yuze",
            ["sablon"] = "genel",
            ["konu"] = "Basit usul kazanç istisnası bilgilendirmesi",
            ["icerik"] = "Hasılat sınırı ve istisna koşulları anlatıldı.",
            ["durum"] = "gonderildi",
            ["planlanan_zaman"] = Zaman(-9, "11:00:00"),
            ["gonderen"] = smmm,
        }, secenek: sessiz);

        // Bir mükellef büroyla çalışmayı bıraktı.
        app.Kaydet("mukellef", new Kayit
        {
            ["durum"] = "ayrildi",
            ["ayrilis_tarihi"] = Gun(-8),
            ["notlar"] = "Firma faaliyetini İnegöl'deki başka bir büroya devretti; devir protokolü imzalandı.",
        }, id: idler[13], secenek: sessiz);
    }

    /// <summary>
    /// Shared by the date and number formatting in this class so output does not depend on the
    /// machine culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// For zero-padded yyyy-MM-dd strings, ordinal order is date order. A tie returns a. A date
    /// compared with the same date plus a time sorts the shorter text first.
    /// </summary>
    private static string EnKucuk(string a, string b) => string.CompareOrdinal(a, b) <= 0 ? a : b;

    /// <summary>
    /// Same ordinal rule in the other direction; on a tie, a is returned.
    /// </summary>
    private static string EnBuyuk(string a, string b) => string.CompareOrdinal(a, b) >= 0 ? a : b;

    /// <summary>
    /// One taxpayer definition. Ek holds extra fields that are written over the built record, and
    /// Disiplin and Odeme are kept only in the local profile map, not saved as fields.
    /// </summary>
    private sealed record MukellefTanimi(
        string Unvan, string Kisa, string Tur, string Defter, bool Vkn, string? Vd, string? Ilce,
        string Yetkili, string Yuk, int Calisan, decimal Hasilat, int Ef, decimal Ucret, long Sorumlu,
        string Disiplin, string Odeme, Kayit Ek);

    /// <summary>
    /// Per-taxpayer profile read by the period-job, package and invoice loops; it exists only
    /// during Yukle.
    /// </summary>
    private sealed record Profil(string Disiplin, string Odeme);
}
