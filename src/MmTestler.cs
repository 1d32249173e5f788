/*
 * Registers behaviour tests for the tax-consultancy engine. Kaydet hands each scenario to
 * Davranis.Test as a lambda that receives an Uygulama. The lambda creates records through
 * app.Kaydet with the silent save option, reads them back with Bul, Listele or Say, and checks the
 * computed fields with app.Dogrula. The helpers Beyan, YeniMukellef and Engellendi supply
 * return-type lookups, a default taxpayer, and a check that a call is refused with Hata. The
 * scenarios cover deadline rules, period jobs, document packages and reminders, notices and staff
 * filings, office invoices and collections, payment-slip parsing and matching, departures,
 * recurring tasks and period codes.
 */
using System.Globalization;
using CY.Arayuz;
using CY.Veri;

namespace MusavirMasa;

/// <summary>Müşavirlik motorunun davranış testleri.</summary>
public static class MmTestler
{
    /// <summary>
    /// The invariant culture keeps the numbers and timestamps built in these tests independent of
    /// the machine locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Fetches one beyan_turu row by its kod. A missing code stops the test with Hata instead of
    /// returning null, so callers can read .Id directly.
    /// </summary>
    private static Kayit Beyan(Uygulama app, string kod)
        => app.Listele("beyan_turu", new Kosul { ["kod"] = kod }, limit: 1).FirstOrDefault()
           ?? throw new Hata("Beyan türü bulunamadı: " + kod);

    /// <summary>
    /// Saves a limited company on the balance-sheet ledger with KDV 1 and MUHSGK obligations, 3
    /// staff, document day 5 and a monthly fee of 20000, and returns the new id. Entries in ek
    /// overwrite or add keys before the save; for example, aylik_ucret 9000 replaces 20000.
    /// </summary>
    private static long YeniMukellef(Uygulama app, Kayit? ek = null)
    {
        // The title carries a number from Demo.Sayi and the VKN comes from Demo.Vkn, so these
        // values vary between calls within one run.
        var t = new Kayit
        {
            ["unvan"] = "Test Mükellef " + Demo.Sayi(1000, 9999).ToString(Inv) + " Ltd. Şti.",
            ["vkn_tckn"] = Demo.Vkn(),
            ["tur"] = "ltd",
            ["defter_turu"] = "bilanco",
            ["yukumlulukler"] = "kdv1,muhsgk",
            ["calisan_sayisi"] = 3,
            ["belge_teslim_gunu"] = 5,
            ["aylik_ucret"] = 20000,
            ["durum"] = "aktif",
            ["telefon"] = "05321234567",
        };
        // A null ek is replaced by an empty Kayit, so the defaults are saved unchanged.
        foreach (var (k, v) in ek ?? new Kayit())
            t[k] = v;
        return app.Kaydet("mukellef", t, secenek: KaydetSecenek.SessizSecenek);
    }

    /// <summary>
    /// Returns true only when fn throws Hata. Normal completion gives false, and any other
    /// exception type propagates out of the test.
    /// </summary>
    private static bool Engellendi(Action fn)
    {
        try
        {
            fn();
            return false;
        }
        catch (Hata)
        {
            return true;
        }
    }

    public static void Kaydet(Davranis d)
    {
        // Every save below uses this option, and the tests still expect computed fields and
        // follow-up records to be produced with it.
        var sessiz = KaydetSecenek.SessizSecenek;

        d.Test("Son tarih motoru: VUK md.18 kaydırması ve dönem kuralları", app =>
        {
            // Each expected date comes from the return's own rule for its period and is then moved
            // to the next working day when it falls on a weekend or public holiday.
            var es = Mm.SonTarih(app, Beyan(app, "edefter"), "2026-07");
            app.Dogrula(es == "2026-11-02", "e-Defter Temmuz 2026: 31.10.2026 Cumartesi → 02.11.2026 olmalı, bulunan: " + es);
            var kdv = Mm.SonTarih(app, Beyan(app, "kdv1"), "2026-04");
            app.Dogrula(kdv == "2026-06-01", "KDV Nisan 2026: 28.05.2026 Kurban Bayramı → 01.06.2026 olmalı, bulunan: " + kdv);
            var mu = Mm.SonTarih(app, Beyan(app, "muhsgk"), "2026-09");
            app.Dogrula(mu == "2026-10-26", "MUHSGK Eylül 2026: 26.10.2026 olmalı, bulunan: " + mu);
            // Quarterly periods use the YYYY-Qn form, and yearly returns use the bare year.
            var ge = Mm.SonTarih(app, Beyan(app, "gecici"), "2026-Q3");
            app.Dogrula(ge == "2026-11-17", "Geçici vergi 2026/3: 17.11.2026 olmalı, bulunan: " + ge);
            var yg = Mm.SonTarih(app, Beyan(app, "yillik_gv"), "2026");
            app.Dogrula(yg == "2027-03-31", "Yıllık gelir 2026: 31.03.2027 olmalı, bulunan: " + yg);

            // AcilacakDonem maps the month being opened to the period that becomes due. For
            // quarterly returns, only the quarter's last month yields a code: 2026-09 gives
            // 2026-Q3, while 2026-10 gives null.
            app.Dogrula(Mm.AcilacakDonem(Beyan(app, "gecici"), "2026-09") == "2026-Q3"
                        && Mm.AcilacakDonem(Beyan(app, "gecici"), "2026-10") == null,
                "Geçici vergi yalnız çeyrek sonu ayında açılmalı.");
            // Yearly returns open one month before their filing month. So yillik_gv opens its 2026
            // period with 2027-02, whereas kurumlar opens only with 2027-03.
            app.Dogrula(Mm.AcilacakDonem(Beyan(app, "yillik_gv"), "2027-02") == "2026"
                        && Mm.AcilacakDonem(Beyan(app, "kurumlar"), "2027-03") == "2026"
                        && Mm.AcilacakDonem(Beyan(app, "kurumlar"), "2027-02") == null,
                "Yıllık beyanlar beyan ayından bir önceki ay açılışında açılmalı.");
            // DonemNormalle turns a month into the quarter that holds it (August falls in Q3) and
            // returns null when a quarter code is given for a monthly periodicity.
            app.Dogrula(Mm.DonemNormalle("2026-08", "uc_aylik") == "2026-Q3"
                        && Mm.DonemNormalle("2026-Q3", "aylik") == null,
                "Dönem kodu periyoda çevrilmeli.");
        });

        d.Test("Dönem işi: dönem açma, mükerrer engeli, durum geçişleri ve GİB süre uzatması", app =>
        {
            var mid = YeniMukellef(app);
            // Twelve months before the previous month; with today in June 2026 this is 2025-05.
            var ay = Mm.AyEkle(Mm.OncekiAy(), -12);
            var kdv = Beyan(app, "kdv1");

            // Only taxpayer, return and period are given; son_tarih must be derived from the
            // return's rule and copied into gecerli_son_tarih.
            var is1 = app.Kaydet("donem_is", new Kayit
            {
                ["mukellef_id"] = mid, ["beyan_turu_id"] = kdv.Id, ["donem"] = ay,
            }, secenek: sessiz);
            var s = app.Bul("donem_is", is1)!;
            app.Dogrula(s.Metin("son_tarih") == Mm.SonTarih(app, kdv, ay)
                        && s.Metin("gecerli_son_tarih") == s.Metin("son_tarih"),
                "Son tarih beyan kuralından hesaplanmalı.");

            // The same three keys again must be refused with Hata, which Engellendi turns into a
            // boolean.
            app.Dogrula(Engellendi(() => app.Kaydet("donem_is", new Kayit
            {
                ["mukellef_id"] = mid, ["beyan_turu_id"] = kdv.Id, ["donem"] = ay,
            }, secenek: sessiz)), "Aynı mükellef + beyan + dönem için ikinci iş açılamamalı.");

            // DonemAcPlan lists the jobs that opening the month would create. For this taxpayer it
            // must add MUHSGK from yukumlulukler and skip KDV 1, which already has a job.
            var plan = Mm.DonemAcPlan(app, ay).Isler.Where(x => x.Mukellef.Id == mid)
                .Select(x => x.Beyan.Metin("kod")).ToList();
            app.Dogrula(plan.Contains("muhsgk") && !plan.Contains("kdv1"),
                "Dönem açma planı mevcut işi atlamalı, eksik yükümlülüğü eklemeli: " + string.Join(",", plan));

            // Updating only tahakkuk_tutari on the existing id moves the job to beyan_verildi,
            // stamps today as the filing date and copies gecerli_son_tarih into odeme_vadesi.
            app.Kaydet("donem_is", new Kayit { ["tahakkuk_tutari"] = 12500.40m }, is1, sessiz);
            s = app.Bul("donem_is", is1)!;
            app.Dogrula(s.Metin("durum") == "beyan_verildi" && s.Metin("beyan_tarihi") == Tr.Bugun()
                        && s.Metin("odeme_vadesi") == s.Metin("gecerli_son_tarih"),
                "Tahakkuk tutarı girilince \"Beyan verildi\" olmalı, bulunan: " + s.Metin("durum"));

            // OdemeBildirimiKuyrukla returns how many jobs it queued. For this single id that is
            // 1, and the job advances to tahakkuk_gonderildi with gonderim_zamani filled.
            var ok = Mm.OdemeBildirimiKuyrukla(app, new[] { is1 });
            s = app.Bul("donem_is", is1)!;
            app.Dogrula(ok == 1 && s.Metin("durum") == "tahakkuk_gonderildi" && !s.Bos("gonderim_zamani"),
                "Ödeme bildirimi kuyruğa alınınca \"Tahakkuk gönderildi\" olmalı.");

            // Setting odendi_mi to 1 is enough to move the status to odendi.
            app.Kaydet("donem_is", new Kayit { ["odendi_mi"] = 1 }, is1, sessiz);
            app.Dogrula(app.Bul("donem_is", is1)!.Metin("durum") == "odendi", "Ödendi işaretlenince durum \"Ödendi\" olmalı.");

            // Ödemesi olmayan beyanda son aşama "Beyan verildi".
            var is2 = app.Kaydet("donem_is", new Kayit
            {
                ["mukellef_id"] = mid, ["beyan_turu_id"] = Beyan(app, "edefter").Id, ["donem"] = ay,
                ["durum"] = "odendi",
            }, secenek: sessiz);
            // The requested odendi is lowered to beyan_verildi for e-Defter, so an incoming status
            // is capped at the last stage the return has.
            app.Dogrula(app.Bul("donem_is", is2)!.Metin("durum") == "beyan_verildi",
                "Ödemesi olmayan beyanda son aşama \"Beyan verildi\" olmalı.");

            // s still holds the record read before the paid update; its son_tarih is unchanged,
            // and the extension is seven days after it.
            var uzatilan = Tr.TarihEkle(s["son_tarih"], 7, "day");
            // SureUzat applies the new date to jobs of this return and period and returns how many
            // it changed, so this job makes the count at least 1.
            var adet = Mm.SureUzat(app, kdv.Id, ay, uzatilan);
            s = app.Bul("donem_is", is1)!;
            // Only uzatilmis_son_tarih and the effective gecerli_son_tarih move; the statutory
            // son_tarih keeps its value.
            app.Dogrula(adet >= 1 && s.Metin("uzatilmis_son_tarih") == uzatilan
                        && s.Metin("gecerli_son_tarih") == uzatilan && s.Metin("son_tarih") != uzatilan,
                "Süre uzatması geçerli son tarihe yazılmalı, yasal tarih korunmalı.");
        });

        d.Test("Belge paketi: tamamlanma yüzdesi, gecikme ve kademeli hatırlatma", app =>
        {
            var mid = YeniMukellef(app);
            var m = app.Bul("mukellef", mid)!;
            // The package period is two months back, so its delivery day (the next month's 5th,
            // from belge_teslim_gunu) is already past. With today in June 2026, ay is 2026-04 and
            // the deadline is 2026-05-05.
            var ay = Mm.AyEkle(Mm.OncekiAy(), -1);

            // PaketSatirlari builds the expected document rows from the taxpayer profile; the test
            // reads each row's document-type display name.
            var satirlar = Mm.PaketSatirlari(app, m);
            var tipler = satirlar.Select(s => app.GorunumAdi("belge_turu", s.Tam("belge_turu_id"))).ToList();
            app.Dogrula(tipler.Any(a => a.Contains("puantaj", StringComparison.Ordinal))
                        && !tipler.Any(a => a.Contains("Z rapor", StringComparison.Ordinal)),
                "Şirkette personel puantajı olmalı, Z raporu olmamalı: " + string.Join(", ", tipler));

            // Rows with a non-empty zorunlu flag are the mandatory ones, and this profile must
            // yield exactly four.
            var zorunlular = satirlar.Where(s => !s.Bos("zorunlu")).ToList();
            app.Dogrula(zorunlular.Count == 4, "4 zorunlu belge bekleniyordu, bulunan: " + zorunlular.Count);

            // Statuses are assigned in row order; any row beyond the fourth would fall back to
            // eksik.
            var durumlar = new[] { "alindi", "alindi", "bu_ay_yok", "eksik" };
            var paket = zorunlular.Select((s, i) => s.Kopya().Birlestir(new Kayit
            {
                ["kalem_durum"] = i < durumlar.Length ? durumlar[i] : "eksik",
            })).ToList();
            var pid = app.Kaydet("belge_paketi", new Kayit { ["mukellef_id"] = mid, ["donem"] = ay }, satirlar: paket, secenek: sessiz);

            // bu_ay_yok counts as complete, so three of four rows give 75 percent. The past
            // deadline then makes the package gecikti with a positive gecikme_gun.
            var p = app.Bul("belge_paketi", pid)!;
            app.Dogrula(p.Tam("tamamlanma_yuzde") == 75 && p.Metin("durum") == "gecikti" && p.Tam("gecikme_gun") > 0,
                "Paket %75 ve gecikti olmalı: %" + p.Tam("tamamlanma_yuzde") + " " + p.Metin("durum"));
            app.Dogrula(p.Metin("teslim_son_gun") == Mm.AyEkle(ay, 1) + "-05",
                "Teslim günü dönemi izleyen ayın 5'i olmalı: " + p.Metin("teslim_son_gun"));

            // HatirlatmalariIsle returns per-step counters. The first call queues step one and
            // adds one iletisim_kaydi linked to the package.
            var h1 = Mm.HatirlatmalariIsle(app, new[] { pid });
            app.Dogrula(h1.EksikBelge == 1 && Tur() == 1, "1. hatırlatma kuyruğa alınmalı.");
            // A second call straight away is counted as skipped because the last reminder is under
            // 24 hours old, and the message count stays at 1.
            var h2 = Mm.HatirlatmalariIsle(app, new[] { pid });
            app.Dogrula(h2.Atlanan == 1 && Tur() == 1, "24 saat içinde ikinci otomatik mesaj eklenmemeli.");

            // Db.Guncelle writes son_hatirlatma two days into the past, so the next call sees the
            // 24-hour gap as elapsed.
            app.Db.Guncelle("belge_paketi",
                new Kayit { ["son_hatirlatma"] = Saat.Simdi.AddDays(-2).ToString("yyyy-MM-dd HH:mm:ss", Inv) }, pid);
            var h3 = Mm.HatirlatmalariIsle(app, new[] { pid });
            app.Dogrula(h3.EksikBelge2 == 1 && Tur() == 2, "2. hatırlatma kuyruğa alınmalı.");

            // After a second backdating, the third step must open an urgent eksik_belge_takip task
            // for the taxpayer.
            app.Db.Guncelle("belge_paketi",
                new Kayit { ["son_hatirlatma"] = Saat.Simdi.AddDays(-2).ToString("yyyy-MM-dd HH:mm:ss", Inv) }, pid);
            var h4 = Mm.HatirlatmalariIsle(app, new[] { pid });
            var gorev = app.Listele("gorev", new Kosul { ["mukellef_id"] = mid, ["tur"] = "eksik_belge_takip" }, limit: 1)
                .FirstOrDefault();
            app.Dogrula(h4.Eskalasyon == 1 && gorev != null && gorev.Metin("oncelik") == "acil",
                "Üçüncü adımda sorumluya acil görev açılmalı.");

            // Marking the fourth row received and resaving with the rows recomputes the package:
            // 100 percent, status tamam and today's completion date.
            paket[3]["kalem_durum"] = "alindi";
            app.Kaydet("belge_paketi", new Kayit(), pid, paket, sessiz);
            p = app.Bul("belge_paketi", pid)!;
            app.Dogrula(p.Tam("tamamlanma_yuzde") == 100 && p.Metin("durum") == "tamam"
                        && p.Metin("tamamlanma_tarihi") == Tr.Bugun(),
                "Tüm belgeler gelince paket tamam olmalı.");

            // The expected score is 100 minus 5 per day from teslim_son_gun to today, rounded and
            // floored at 0. For example, 3 days late gives 85, and 20 or more days gives 0.
            var beklenen = (int)Math.Max(0m, Mm.Yuvarla(100m - 5m * Tr.GunFarki(p["teslim_son_gun"], Tr.Bugun()), 0));
            var dp = Mm.DisiplinPuani(app, mid);
            // DisiplinPuani can return null, which the message shows as NULL.
            app.Dogrula(dp == beklenen, "Belge disiplini puanı " + beklenen + " olmalı, bulunan: " + (dp?.ToString(Inv) ?? "NULL"));
            return;

            // A local helper that counts the messages linked to this package; each check above
            // calls it afresh.
            int Tur() => app.Say("iletisim_kaydi", new Kosul { ["ilgili_varlik"] = "belge_paketi", ["ilgili_id"] = pid });
        });

        d.Test("Tebligat 5. gün kuralı, SGK bildirge süresi ve gecikmeli talep", app =>
        {
            var mid = YeniMukellef(app);

            // e-Tebligat / KEP: ulaşmayı izleyen 5. gün.
            var t1 = app.Kaydet("tebligat", new Kayit
            {
                ["mukellef_id"] = mid, ["kurum"] = "gib", ["kanal"] = "e_tebligat", ["konu"] = "İzaha davet",
                ["ulasma_tarihi"] = "2026-10-19", ["yasal_sure_gun"] = 5, ["durum"] = "yeni",
            }, secenek: sessiz);
            // For e-Tebligat, service falls on the fifth day after arrival (19 + 5 = 24 October).
            // The reply period of yasal_sure_gun runs from there, giving 29 October, a holiday, so
            // it moves to 30 October.
            var k1 = app.Bul("tebligat", t1)!;
            app.Dogrula(k1.Metin("teblig_tarihi") == "2026-10-24", "e-Tebligat tebliğ tarihi ulaşma + 5 gün olmalı: " + k1.Metin("teblig_tarihi"));
            app.Dogrula(k1.Metin("cevap_son_tarih") == "2026-10-30", "Cevap süresi 29 Ekim tatiline denk gelince 30.10.2026 olmalı: " + k1.Metin("cevap_son_tarih"));
            // Saving a new notice queues exactly one message to the taxpayer.
            app.Dogrula(app.Say("iletisim_kaydi", new Kosul { ["ilgili_varlik"] = "tebligat", ["ilgili_id"] = t1, ["durum"] = "kuyrukta" }) == 1,
                "Yeni tebligatta mükellefe bildirim mesajı kuyruğa alınmalı.");

            // Posta: tebliğ tarihi = ulaşma tarihi.
            var t2 = app.Kaydet("tebligat", new Kayit
            {
                ["mukellef_id"] = mid, ["kurum"] = "icra", ["kanal"] = "posta", ["konu"] = "Haciz bildirisi",
                ["ulasma_tarihi"] = "2026-10-19", ["yasal_sure_gun"] = 7, ["durum"] = "cevap_hazirlaniyor",
            }, secenek: sessiz);
            // For postal delivery, no waiting days are added to the arrival date.
            app.Dogrula(app.Bul("tebligat", t2)!.Metin("teblig_tarihi") == "2026-10-19", "Posta tebligatında tebliğ tarihi ulaşma tarihidir.");

            // SGK işe giriş bildirgesi: işe başlamadan bir gün önce.
            var ph1 = app.Kaydet("personel_hareket", new Kayit
            {
                ["mukellef_id"] = mid, ["hareket"] = "giris", ["ad_soyad"] = "Deneme Çalışan",
                ["hareket_tarihi"] = "2026-03-10", ["talep_zamani"] = "2026-03-10 09:00:00",
            }, secenek: sessiz);
            // A start notice is due the day before hareket_tarihi (10 to 9 March). A request
            // received on the 10th is already past that date, so it is flagged gecikmeli_talep and
            // one risk message is queued.
            var giris = app.Bul("personel_hareket", ph1)!;
            app.Dogrula(giris.Metin("bildirim_son_tarih") == "2026-03-09" && giris.Tam("gecikmeli_talep") == 1,
                "İşe giriş bildirgesi işe başlamadan bir gün önce; işe başladığı gün gelen talep gecikmelidir.");
            app.Dogrula(app.Say("iletisim_kaydi", new Kosul { ["ilgili_varlik"] = "personel_hareket", ["ilgili_id"] = ph1 }) == 1,
                "Gecikmeli talepte mükellefe risk notu kuyruğa alınmalı.");

            // SGK işten çıkış bildirgesi: 10 gün içinde.
            var ph2 = app.Kaydet("personel_hareket", new Kayit
            {
                ["mukellef_id"] = mid, ["hareket"] = "cikis", ["ad_soyad"] = "Deneme Ayrılan",
                ["hareket_tarihi"] = "2026-03-10", ["talep_zamani"] = "2026-03-12 10:00:00",
                ["bildirildi"] = 1, ["bildirim_tarihi"] = "2026-03-22",
            }, secenek: sessiz);
            // A leaving notice is due within 10 days (10 to 20 March). The request on the 12th is
            // in time, but bildirim_tarihi of 22 March is late, so gec_bildirim is set instead of
            // gecikmeli_talep.
            var cikis = app.Bul("personel_hareket", ph2)!;
            app.Dogrula(cikis.Metin("bildirim_son_tarih") == "2026-03-20" && cikis.Tam("gecikmeli_talep") == 0 && cikis.Tam("gec_bildirim") == 1,
                "İşten çıkış 10 gün içinde bildirilmeli; süresinde gelen talebin geç bildirimi büroya yazılmalı.");
        });

        d.Test("Büro ücreti: KDV/stopaj/net, FIFO tahsilat, tarife kontrolü ve şifre kasası", app =>
        {
            var mid = YeniMukellef(app, new Kayit { ["aylik_ucret"] = 9000 });
            var m = app.Bul("mukellef", mid)!;
            // Reads the sector tariff, with 14000 passed as the fallback value; the checks compare
            // against whatever value is returned.
            var tarife = app.SektorAyarOndalik("tarife_bilanco_ltd_as", 14000m);
            // A fee of 9000 below the tariff sets tarife_alti and stores the tariff as
            // asgari_ucret.
            app.Dogrula(m.Tam("tarife_alti") == 1 && Math.Abs(m.Ondalik("asgari_ucret") - tarife) < 0.01m,
                "Tarife altı ücret işaretlenmeli (asgari " + tarife.ToString("0.##", Inv) + ").");
            // With the small-district flag, a fee of 75 percent of the tariff must no longer count
            // as below tariff.
            app.Kaydet("mukellef", new Kayit
            {
                ["ilce_nufus_50bin_alti"] = 1, ["aylik_ucret"] = Mm.Yuvarla(tarife * 0.75m, 2),
            }, mid, sessiz);
            app.Dogrula(app.Bul("mukellef", mid)!.Tam("tarife_alti") == 0,
                "50.000 altı ilçe indirimiyle ücret tarifeye uygun olmalı.");

            // Brüt 10.000 → KDV 2.000, stopaj 2.000, net 10.000.
            var f1 = app.Kaydet("buro_fatura", new Kayit
            {
                ["mukellef_id"] = mid, ["duzenleme_tarihi"] = "2026-01-31",
                ["kdv_orani"] = 20, ["stopaj_orani"] = 20, ["esmm_durum"] = "kesildi",
            }, satirlar: new[] { new Kayit { ["aciklama"] = "Ocak müşavirlik", ["miktar"] = 1, ["birim_fiyat"] = 10000 } }, secenek: sessiz);
            // The second invoice is 2 × 2500 = 5000 gross, so with equal KDV and stopaj rates its
            // net to collect is also 5000.
            var f2 = app.Kaydet("buro_fatura", new Kayit
            {
                ["mukellef_id"] = mid, ["duzenleme_tarihi"] = "2026-02-28",
                ["kdv_orani"] = 20, ["stopaj_orani"] = 20, ["esmm_durum"] = "kesildi",
            }, satirlar: new[] { new Kayit { ["aciklama"] = "Şubat müşavirlik", ["miktar"] = 2, ["birim_fiyat"] = 2500 } }, secenek: sessiz);
            var fa1 = app.Bul("buro_fatura", f1)!;
            app.Dogrula(Math.Abs(fa1.Ondalik("kdv") - 2000m) < 0.01m && Math.Abs(fa1.Ondalik("stopaj") - 2000m) < 0.01m
                        && Math.Abs(fa1.Ondalik("net_tahsil") - 10000m) < 0.01m,
                "Brüt 10.000: KDV 2.000, stopaj 2.000, net 10.000 olmalı; net: " + fa1.Ondalik("net_tahsil").ToString(Inv));

            // The 12000 collection is applied oldest invoice first: 10000 closes January, and the
            // remaining 2000 goes to February, leaving 3000 there and 3000 as the account balance.
            app.Kaydet("tahsilat", new Kayit
            {
                ["mukellef_id"] = mid, ["tarih"] = "2026-03-05", ["tutar"] = 12000, ["yontem"] = "havale_eft",
            }, secenek: sessiz);
            fa1 = app.Bul("buro_fatura", f1)!;
            var fa2 = app.Bul("buro_fatura", f2)!;
            app.Dogrula(fa1.Metin("odeme_durumu") == "odendi" && fa2.Metin("odeme_durumu") == "kismi" && Math.Abs(fa2.Ondalik("kalan") - 3000m) < 0.01m,
                "FIFO: ilk fatura kapanmalı, ikincide 3.000 kalmalı; ikinci: " + fa2.Metin("odeme_durumu") + " " + fa2.Ondalik("kalan").ToString(Inv));
            app.Dogrula(Math.Abs(Mm.Bakiye(app, mid) - 3000m) < 0.01m, "Cari bakiye 3.000 olmalı: " + Mm.Bakiye(app, mid).ToString(Inv));

            // Stopaj uygulanmayan mükellefte net = brüt + KDV.
            var stopajsiz = YeniMukellef(app, new Kayit { ["stopaj_uygulanir"] = 0, ["tur"] = "sahis_isletme", ["vkn_tckn"] = Demo.Tckn() });
            var f3 = app.Kaydet("buro_fatura", new Kayit
                { ["mukellef_id"] = stopajsiz, ["duzenleme_tarihi"] = "2026-02-28", ["kdv_orani"] = 20, ["stopaj_orani"] = 20 },
                satirlar: new[] { new Kayit { ["aciklama"] = "Hizmet", ["miktar"] = 1, ["birim_fiyat"] = 1000 } }, secenek: sessiz);
            var fa3 = app.Bul("buro_fatura", f3)!;
            app.Dogrula(fa3.Ondalik("stopaj") == 0 && Math.Abs(fa3.Ondalik("net_tahsil") - 1200m) < 0.01m,
                "Stopaj uygulanmayan mükellefte net = brüt + KDV olmalı: " + fa3.Ondalik("net_tahsil").ToString(Inv));

            // Şifre kasası: kayıtlı şifre okunamaz, çözülebilir, boşaltılamaz.
            var sid = app.Kaydet("yetki_sertifika", new Kayit
            {
                ["mukellef_id"] = mid, ["tur"] = "gib_internet_vergi",
                ["kullanici_kodu"] = "1234567890", ["sifre_girdi"] = "Gizli*Parola42",
            }, secenek: sessiz);
            // The entered value arrives in sifre_girdi. After saving, sifre_sifreli holds it with
            // a v1: prefix and without the plain text, and sifre_girdi is empty.
            var yetki = app.Bul("yetki_sertifika", sid)!;
            app.Dogrula(yetki.Metin("sifre_sifreli").StartsWith("v1:", StringComparison.Ordinal)
                        && !yetki.Metin("sifre_sifreli").Contains("Gizli", StringComparison.Ordinal)
                        && Cevir.NullVeyaBos(yetki["sifre_girdi"]),
                "Şifre veritabanına açık yazılmamalı.");
            // SifreCoz turns the stored form back into the entered text, and a later update with
            // an empty sifre_girdi must leave the stored form decryptable to the same text.
            app.Dogrula(Mm.SifreCoz(app, yetki.Metin("sifre_sifreli")) == "Gizli*Parola42", "Şifre çözülebilmeli.");
            app.Kaydet("yetki_sertifika", new Kayit { ["aciklama"] = "güncellendi", ["sifre_girdi"] = string.Empty }, sid, secenek: sessiz);
            app.Dogrula(Mm.SifreCoz(app, app.Bul("yetki_sertifika", sid)!.Metin("sifre_sifreli")) == "Gizli*Parola42",
                "Şifre alanı boş bırakılınca kayıtlı şifre korunmalı.");
        });

        d.Test("Tahakkuk eşleştirme: dosya adı ve yapıştırılan satırdan VKN, beyan türü, tutar ve vade", app =>
        {
            // From a file name, the parser takes the leading digits as VKN and a keyword as the
            // return code; with no amount or date present, both stay null.
            var bilgi = Mm.TahakkukSatiri("1234567890_KDV_202609.pdf");
            app.Dogrula(bilgi.Vkn == "1234567890" && bilgi.Kod == "kdv1" && bilgi.Tutar == null && bilgi.Vade == null,
                "Dosya adı: VKN ve KDV 1 bulunmalı, tutar/vade olmamalı.");

            // Eleven digits are accepted as a TCKN, the amount 18.400,00 is read with a dot as
            // thousands separator and a comma as decimal point, and the date dd.MM.yyyy comes back
            // as yyyy-MM-dd.
            bilgi = Mm.TahakkukSatiri("12345678901 MUHSGK 18.400,00 26.10.2026");
            app.Dogrula(bilgi.Vkn == "12345678901" && bilgi.Kod == "muhsgk" && bilgi.Tutar == 18400.00m && bilgi.Vade == "2026-10-26",
                "Satır: 11 haneli TCKN, MUHSGK, tutar 18.400,00 ve vade bulunmalı.");

            // KDV2 anahtar kelimesi KDV1'den önce denenmeli.
            bilgi = Mm.TahakkukSatiri("1234567890 kdv2 tevkifat 1.250,75");
            app.Dogrula(bilgi.Kod == "kdv2" && bilgi.Tutar == 1250.75m, "KDV2 anahtar kelimesi KDV'den önce eşleşmeli, bulunan: " + bilgi.Kod);

            // Türkçe karakterli "Geçici" anahtar kelimesi.
            bilgi = Mm.TahakkukSatiri("4810293847-Geçici_12.345,67.pdf");
            // Hyphen and underscore separators are accepted around the keyword, and the .pdf
            // suffix does not leak into the amount 12345.67.
            app.Dogrula(bilgi.Kod == "gecici" && bilgi.Tutar == 12345.67m, "Türkçe karakterli \"Geçici\" anahtar kelimesi tanınmalı.");

            // Eşleşme motoru.
            var mid = YeniMukellef(app);
            var m = app.Bul("mukellef", mid)!;
            // Fourteen months before the previous month.
            var donem = Mm.AyEkle(Mm.OncekiAy(), -14);
            var eslesen = app.Kaydet("donem_is", new Kayit { ["mukellef_id"] = mid, ["beyan_turu_id"] = Beyan(app, "kdv1").Id, ["donem"] = donem }, secenek: sessiz);
            // TahakkukEslestir returns the matched job or null together with a reason. A KDV line
            // carrying this taxpayer's VKN finds the job opened for the period and gives a null
            // reason.
            var (buldu, neden) = Mm.TahakkukEslestir(app, Mm.TahakkukSatiri(m.Metin("vkn_tckn") + " KDV 45.230,50"), donem);
            app.Dogrula(buldu?.Id == eslesen && neden == null, "VKN + KDV satırı dönem işine eşleşmeli: " + neden);
            (buldu, neden) = Mm.TahakkukEslestir(app, Mm.TahakkukSatiri(m.Metin("vkn_tckn") + " MUHSGK 100,00"), donem);
            // The taxpayer exists but has no MUHSGK job in the period, so no match is made and the
            // reason says the job is not opened.
            app.Dogrula(buldu == null && neden != null && neden.Contains("işi açılmamış", StringComparison.Ordinal),
                "Açılmamış iş eşleşmemeli, nedeni yazılmalı.");
            (buldu, neden) = Mm.TahakkukEslestir(app, Mm.TahakkukSatiri("9999999999 KDV"), donem);
            // A VKN with no taxpayer stops matching with this fixed reason.
            app.Dogrula(buldu == null && neden == "Bu VKN/TCKN ile mükellef yok", "Bilinmeyen VKN eşleşmemeli.");
        });

        d.Test("Ayrılan mükellef: açık dönem işleri muaf olur, geçmiş korunur", app =>
        {
            var mid = YeniMukellef(app);
            // Fifteen months before the previous month.
            var ay = Mm.AyEkle(Mm.OncekiAy(), -15);
            var acik = app.Kaydet("donem_is", new Kayit { ["mukellef_id"] = mid, ["beyan_turu_id"] = Beyan(app, "kdv1").Id, ["donem"] = ay }, secenek: sessiz);
            // Giving tahakkuk_tutari at creation makes this job beyan_verildi from the start.
            var ver = app.Kaydet("donem_is", new Kayit
                { ["mukellef_id"] = mid, ["beyan_turu_id"] = Beyan(app, "muhsgk").Id, ["donem"] = ay, ["tahakkuk_tutari"] = 500 }, secenek: sessiz);

            // Setting durum to ayrildi stamps today as ayrilis_tarihi, turns the still-open job to
            // muaf and leaves the filed one as it was.
            app.Kaydet("mukellef", new Kayit { ["durum"] = "ayrildi" }, mid, secenek: sessiz);
            var m = app.Bul("mukellef", mid)!;
            app.Dogrula(m.Metin("ayrilis_tarihi") == Tr.Bugun(), "Ayrılış tarihi bugün olmalı.");
            app.Dogrula(app.Bul("donem_is", acik)!.Metin("durum") == "muaf" && app.Bul("donem_is", ver)!.Metin("durum") == "beyan_verildi",
                "Açık iş muaf olmalı, beyanı verilen iş korunmalı.");
        });

        d.Test("Tekrarlayan görev tamamlanınca bir sonraki dönem görevi açılır", app =>
        {
            var mid = YeniMukellef(app);
            var gid = app.Kaydet("gorev", new Kayit
            {
                ["baslik"] = "Aylık kontrol testi", ["mukellef_id"] = mid, ["son_tarih"] = "2026-01-31",
                ["tekrar"] = "aylik", ["durum"] = "acik",
            }, secenek: sessiz);
            // Completing a monthly task stamps today's completion date and creates one open task
            // with the same title and a deadline one month later.
            app.Kaydet("gorev", new Kayit { ["durum"] = "tamamlandi" }, gid, secenek: sessiz);
            app.Dogrula(app.Bul("gorev", gid)!.Metin("tamamlanma_tarihi") == Tr.Bugun(), "Tamamlanma tarihi yazılmalı.");
            var sonraki = app.Listele("gorev", new Kosul { ["baslik"] = "Aylık kontrol testi", ["mukellef_id"] = mid, ["durum"] = "acik" });
            // Adding a month to 31 January overflows February's 28 days, so 31 February rolls over
            // to 3 March 2026.
            app.Dogrula(sonraki.Count == 1 && sonraki[0].Metin("son_tarih") == "2026-03-03",
                "Bir sonraki görev PHP ay taşmasıyla (31 Ocak + 1 ay) 03.03.2026'da açılmalı: " + string.Join(",", sonraki.Select(s => s.Metin("son_tarih"))));

            // Saving the already completed task again must not create another follow-up, so the
            // total stays at two.
            app.Kaydet("gorev", new Kayit { ["aciklama"] = "not" }, gid, secenek: sessiz);
            app.Dogrula(app.Say("gorev", new Kosul { ["baslik"] = "Aylık kontrol testi", ["mukellef_id"] = mid }) == 2,
                "Tamamlanmış görev yeniden kaydedilince yeni görev açılmamalı.");
        });

        d.Test("Tebligat bildirimi gönderilince tebligat \"mükellefe bildirildi\" olur", app =>
        {
            var mid = YeniMukellef(app);
            var tid = app.Kaydet("tebligat", new Kayit
            {
                ["mukellef_id"] = mid, ["kurum"] = "sgk", ["kanal"] = "kep", ["konu"] = "Bilgi isteme",
                ["ulasma_tarihi"] = Tr.Bugun(), ["yasal_sure_gun"] = 15, ["durum"] = "yeni",
            }, secenek: sessiz);
            // A new notice sent via KEP queues a message whose text names the sending institution.
            var ik = app.Listele("iletisim_kaydi", new Kosul { ["ilgili_varlik"] = "tebligat", ["ilgili_id"] = tid }, limit: 1).FirstOrDefault();
            app.Dogrula(ik != null && ik.Metin("durum") == "kuyrukta" && ik.Metin("icerik").Contains("SGK tarafından", StringComparison.Ordinal),
                "Bildirim mesajı kuyruğa alınmalı ve kurum adını içermeli.");

            // Marking the message gonderildi feeds back into the notice: it becomes
            // mukellefe_bildirildi with mukellefe_bildirim filled, and the message gets
            // gonderim_zamani.
            app.Kaydet("iletisim_kaydi", new Kayit { ["durum"] = "gonderildi" }, ik!.Id, secenek: sessiz);
            var tebligat = app.Bul("tebligat", tid)!;
            var iletisim = app.Bul("iletisim_kaydi", ik.Id)!;
            app.Dogrula(tebligat.Metin("durum") == "mukellefe_bildirildi" && !tebligat.Bos("mukellefe_bildirim") && !iletisim.Bos("gonderim_zamani"),
                "Tebligat mükellefe bildirildi olmalı, gönderim zamanı yazılmalı.");
            // WaUrl replaces the leading 0 with the 90 country prefix and percent-encodes the text
            // as UTF-8, so a space becomes %20 and ü becomes %C3%BC.
            app.Dogrula(Mm.WaUrl("05321234567", "Merhaba dünya") == "https://wa.me/905321234567?text=Merhaba%20d%C3%BCnya",
                "WhatsApp bağlantısı uluslararası numara ve kodlanmış metinle oluşmalı.");
        });

        d.Test("e-Fatura eşiğini aşan mükellefe geçiş görevi açılır", app =>
        {
            var esik = app.SektorAyarOndalik("efatura_esik", 3000000m);
            // Turnover 1000 above the configured threshold without e-invoice use sets the warning
            // and opens one efatura_gecis task.
            var mid = YeniMukellef(app, new Kayit { ["yillik_hasilat"] = esik + 1000, ["e_fatura"] = 0 });
            app.Dogrula(app.Bul("mukellef", mid)!.Tam("efatura_esik_uyarisi") == 1, "e-Fatura eşiği uyarısı işaretlenmeli.");
            app.Dogrula(app.Say("gorev", new Kosul { ["mukellef_id"] = mid, ["tur"] = "efatura_gecis" }) == 1,
                "Sorumluya e-Fatura geçiş görevi açılmalı.");

            // An unrelated save must not add a second task for the same warning.
            app.Kaydet("mukellef", new Kayit { ["notlar"] = "güncellendi" }, mid, secenek: sessiz);
            app.Dogrula(app.Say("gorev", new Kosul { ["mukellef_id"] = mid, ["tur"] = "efatura_gecis" }) == 1,
                "Aynı uyarı için ikinci görev açılmamalı.");

            // Switching e_fatura on clears the warning flag.
            app.Kaydet("mukellef", new Kayit { ["e_fatura"] = 1 }, mid, secenek: sessiz);
            app.Dogrula(app.Bul("mukellef", mid)!.Tam("efatura_esik_uyarisi") == 0, "e-Fatura kullanmaya başlayınca uyarı kalkmalı.");
        });

        d.Test("Dönem kodları, etiketler ve iş günü kaydırması", app =>
        {
            // Labels follow the code form: month name and year, year and quarter number, or year;
            // an unknown code such as x is returned unchanged.
            app.Dogrula(Mm.DonemEtiket("2026-09") == "Eylül 2026"
                        && Mm.DonemEtiket("2026-Q3") == "2026 / 3. çeyrek"
                        && Mm.DonemEtiket("2026") == "2026 yılı"
                        && Mm.DonemEtiket("x") == "x", "Dönem etiketleri PHP ile aynı olmalı.");
            // Month 13 and quarter 5 are out of range, so DonemCoz returns null.
            app.Dogrula(Mm.DonemCoz("2026-13") == null && Mm.DonemCoz("2026-Q5") == null, "Geçersiz dönem kodu reddedilmeli.");
            // AyTarih carries excess months into the next year (month 14 of 2026 is February 2027)
            // and clamps day 31 to the month's last day. Day 0 also yields the last day, so unlike
            // the task recurrence, nothing spills into March.
            app.Dogrula(Mm.AyTarih(2026, 14, 31) == "2027-02-28" && Mm.AyTarih(2026, 2, 0) == "2026-02-28",
                "Ay taşması ve ay sonu doğru hesaplanmalı.");
            // IsGunu moves 27 May 2026 forward past the holiday days and the weekend to Monday, 1
            // June.
            app.Dogrula(Mm.IsGunu(app, "2026-05-27") == "2026-06-01",
                "Kurban Bayramı ve hafta sonu atlanmalı: " + Mm.IsGunu(app, "2026-05-27"));

            // With false, the options are keyed by period code: 33 months, 12 quarters and 4 years
            // make 49, including the previous month and Q1 of the current year.
            var secenekler = Mm.DonemSecenekleri(false);
            app.Dogrula(secenekler.ContainsKey(Mm.OncekiAy()) && secenekler.ContainsKey(Saat.Bugun.Year + "-Q1") && secenekler.Count == 49,
                "Dönem seçenekleri 33 ay, 12 çeyrek, 4 yıl içermeli.");
            // The donem field of the donem_is definition must list the current month among its
            // options.
            app.Dogrula(app.Varlik("donem_is").Alanlar["donem"].Secenekler?.ContainsKey(Mm.BuAy()) ?? false,
                "Tanımdaki dönem seçenekleri bugüne göre üretilmeli.");
        });
    }
}
