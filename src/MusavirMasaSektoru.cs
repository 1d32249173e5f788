/*
 * Configures the MüşavirMasa sector for the host framework by subclassing ArayuzSektoru. It
 * supplies fixed branding text and rewrites the inherited JSON definition so that three entities
 * get their "donem" options from Mm.DonemSecenekleri. Davranislar registers hooks, each keyed by
 * an entity name string: defaults, computed fields, save and delete guards, list filters, detail
 * extras and row colours. It also registers panels, reports, documents, pages and lifecycle
 * callbacks. EkranSenaryolari then queries live data and yields screen scenarios, skipping any
 * whose target record does not exist.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace MusavirMasa
{
    /// <summary>
    /// Sealed sector definition. Every member either overrides a base property or registers
    /// delegates, so behaviour runs only when the framework calls these hooks.
    /// </summary>
    public sealed class MusavirMasaSektoru : ArayuzSektoru
    {
        /// <summary>
        /// These four overrides return constant Turkish strings and do not depend on any state.
        /// </summary>
        public override string GirisBasligi { get { return "Beyanname takvimi, eksik belge takibi ve büro ücreti tek masada."; } }
        public override string FirmaEtiketi { get { return "Büro"; } }
        public override string FirmaOrnegi { get { return "Örn. Kaya & Demir Mali Müşavirlik Bürosu"; } }
        public override string DemoFirmaAdi { get { return "Kaya & Demir Mali Müşavirlik Bürosu"; } }

        /// <summary>
        /// The auto-property initializer builds one Marka per sector instance. Each GirisMaddeleri
        /// entry is a short token, a "|" separator, then the sentence shown for it.
        /// </summary>
        public override Marka Marka { get; } = new Marka
        {
            Ad = "MüşavirMasa",
            AsciiAd = "MusavirMasa",
            UrunKodu = "MM",
            Sektor = "Mali Müşavirlik (SMMM/YMM) Büroları",
            Slogan = "Beyanname takvimi, belge toplama ve büro ücreti tek masada",
            Renk = "#24527a",
            Ikon = "hesap",
            Surum = "1.0.0",
            GirisMaddeleri = new string[]
            {
                "takvim|VUK md.18 kaydırmalı beyanname takvimi ve ay başı dönem açma",
                "izgara|Mükellef × beyan iş panosu, toplu durum ve GİB süre uzatması",
                "zil|Belge kontrol listesi, kademeli hatırlatma ve WhatsApp mesaj kuyruğu",
                "posta|e-Tebligat 5. gün kuralı ve SGK bildirge süre takibi",
                "kilit|Büro ücreti (KDV, stopaj, FIFO tahsilat), tarife kontrolü ve şifre kasası"
            }
        };

        // Dönem alanlarının seçenekleri JSON tanımından değil, Mm'nin dönem listesinden gelir.
        public override string TanimJson
        {
            // The inherited definition is parsed and rewritten on every read, so changes to what
            // Mm.DonemSecenekleri returns show up the next time the property is read.
            get { return DonemSecenekleriniYaz(base.TanimJson); }
        }

        /// <summary>
        /// Looks for a "varliklar" object under a top-level "tanim" node, or at the root when there
        /// is no "tanim". For each of three entity names it replaces that entity's
        /// alanlar.donem.secenekler with key/value pairs from Mm.DonemSecenekleri. Invalid JSON
        /// makes JsonNode.Parse throw.
        /// </summary>
        private static string DonemSecenekleriniYaz(string json)
        {
            JsonNode kok = JsonNode.Parse(json);
            // Accepts both shapes: a definition wrapped in "tanim" or a bare one. A "null" JSON
            // document leaves kok null, and the ?. operator carries that null through.
            JsonNode tanim = kok?["tanim"] ?? kok;
            JsonObject varliklar = tanim == null ? null : tanim["varliklar"] as JsonObject;
            // The lambda closes over varliklar. It is only invoked after the null check below, so
            // indexing varliklar inside it cannot hit a null object.
            System.Action<string, bool> yaz = (varlik, sadeceAy) =>
            {
                // Each missing level is checked in turn: no entity, no "alanlar", or a "donem"
                // that is not an object. Any of these makes the entity count as having no period
                // field, and it is skipped without error.
                JsonObject donem = varliklar[varlik] == null ? null : varliklar[varlik]["alanlar"] == null ? null : varliklar[varlik]["alanlar"]["donem"] as JsonObject;
                if (donem == null)
                    return;
                // A fresh object is built on each call, so any options already in the JSON are
                // replaced, not merged. A repeated key keeps its last value.
                JsonObject secenek = new JsonObject();
                foreach (var d in Mm.DonemSecenekleri(sadeceAy))
                    secenek[d.Key] = d.Value;
                donem["secenekler"] = secenek;
            };
            // When no entity map is found, the input string is returned untouched instead of being
            // re-serialized.
            if (varliklar == null)
                return json;
            // Only "donem_is" asks for the list with sadeceAy false. The other two entities pass
            // true.
            yaz("donem_is", false);
            yaz("belge_paketi", true);
            yaz("buro_fatura", true);
            // ToJsonString with default options writes compact JSON, so formatting differs from
            // the base text even where the content is unchanged.
            return kok.ToJsonString();
        }

        // Personel yalnız atandığı dönem ve görev kayıtlarını görür; büro/admin tüm kayıtları.
        private static System.Func<Uygulama, Kosul> PersonelKosul(string alan)
        {
            // The role is compared as an exact, case-sensitive string. For "personel" the filter
            // binds the given field to the ":kullanici" placeholder, and any other role gets null.
            return delegate(Uygulama app)
            {
                if (app.Kimlik.Rol != "personel")
                    return null;
                return new Kosul { [alan] = ":kullanici" };
            };
        }

        /// <summary>
        /// Each registration is keyed by an entity or field name string. These strings must match
        /// the names in the definition JSON for the hooks to attach.
        /// </summary>
        public override void Davranislar(Davranis d)
        {
            // The delegate is called afresh at every use, so row colours compare against the date
            // at render time, not the date at registration.
            System.Func<string> bugun = delegate() { return Tr.Bugun(); };

            // ---------- Mükellef (yönetilen şirket) ----------
            d.Varsayilan("mukellef", "belge_teslim_gunu", delegate(Uygulama app) { return app.SektorAyarTam("belge_teslim_gunu", 5); });
            // The (object) cast lets the conditional unify a numeric balance with null. When
            // Mm.ParaGorur is false the field is null and Mm.Bakiye is not called.
            d.Sanal("mukellef", "bakiye", delegate(Kayit k, Uygulama app) { return Mm.ParaGorur(app) ? (object) Mm.Bakiye(app, k.Id) : null; });
            d.Sanal("mukellef", "belge_disiplin_puani", delegate(Kayit k, Uygulama app) { return Mm.DisiplinPuani(app, k.Id); });
            // Before-save hooks return the Kayit to persist. The kalemler list is ignored for this
            // entity.
            d.KaydetOnce("mukellef", delegate(Kayit k, Kayit eski, Uygulama app, List<Kayit> kalemler) { return Mm.MukellefOnce(k, eski, app); });
            d.KaydetSonra("mukellef", delegate(Kayit k, Kayit eski, Uygulama app, List<Kayit> kalemler) { Mm.MukellefSonra(k, eski, app); });
            d.ListeKosul("mukellef", PersonelKosul("sorumlu"));
            d.DetayEk("mukellef", delegate(Kayit k, Uygulama app) { return MmArayuz.MukellefOzeti(k, app); });
            d.SatirRengi("mukellef", delegate(Kayit k, Uygulama app)
            {
                // "ayrildi" is checked first, so a departed taxpayer shows grey even when
                // tarife_alti is set.
                if (k.Metin("durum") == "ayrildi") return "gri";
                return k.Bos("tarife_alti") ? null : "sari"; // tarifenin altında: ücret revizyonu
            });

            // ---------- Beyan türü (muhasebe kataloğu) ----------
            d.Sanal("beyan_turu", "bu_ay_son_tarih", delegate(Kayit k, Uygulama app)
            {
                // The period comes from Mm.OncekiAy combined with the type's periyot. When that
                // combination yields null, the virtual field is null and Mm.SonTarih is not
                // called.
                string donem = Mm.DonemNormalle(Mm.OncekiAy(), k.Metin("periyot"));
                return donem == null ? null : Mm.SonTarih(app, k, donem);
            });
            // The regex turns each run of whitespace into one underscore. For example "kdv  1"
            // becomes "kdv_1", which makes the code match exact lookups such as the "kdv1" query
            // further down.
            d.KaydetOnce("beyan_turu", delegate(Kayit k, Kayit eski, Uygulama app, List<Kayit> kalemler)
            {
                // Kod küçük harfe çevrilir, boşluklar alt çizgi olur.
                k["kod"] = System.Text.RegularExpressions.Regex.Replace(Tr.TrKucuk(Mm.Metin(k["kod"])), @"\s+", "_");
                // Defaults are filled only when the field is empty: yillik_ay 3 for yearly types
                // and "3,6,9,12" for quarterly ones. Values the user entered are kept.
                if (k.Metin("periyot") == "yillik" && k.Bos("yillik_ay")) k["yillik_ay"] = 3;
                if (k.Metin("periyot") == "uc_aylik" && k.Bos("donem_aylari")) k["donem_aylari"] = "3,6,9,12";
                return k;
            });
            d.SilOnce("beyan_turu", delegate(Kayit k, Uygulama app)
            {
                // One linked period job is enough to block the delete. The Hata exception stops it
                // before anything is removed.
                if (app.Say("donem_is", new Kosul { ["beyan_turu_id"] = k.Id }) > 0)
                    throw new Hata("Bu beyan türüne bağlı dönem işleri var; silmek yerine pasife alın.");
            });

            // ---------- Dönem işi (mükellef × beyan) ----------
            d.Sanal("donem_is", "kalan_gun", delegate(Kayit k, Uygulama app) { return Mm.KalanGun(k); });
            d.KaydetOnce("donem_is", delegate(Kayit k, Kayit eski, Uygulama app, List<Kayit> kalemler) { return Mm.IsOnce(k, eski, app); });
            d.ListeKosul("donem_is", PersonelKosul("atanan"));
            d.DetayEk("donem_is", delegate(Kayit k, Uygulama app) { return MmArayuz.IsSuresi(k, app); });
            // Order matters. A late job is "kirmizi" even when its status is "muaf". Any known
            // remaining-day count of 3 or less, including zero and negatives, gives "sari" before
            // the "odendi" check. For example, 4 days left with status "odendi" gives "yesil". A
            // null count skips the window test.
            d.SatirRengi("donem_is", delegate(Kayit k, Uygulama app)
            {
                if (Mm.IsGecikti(k)) return "kirmizi";
                if (k.Metin("durum") == "muaf") return "gri";
                int? kalan = Mm.KalanGun(k);
                if (kalan.HasValue && kalan.Value <= 3) return "sari";
                return k.Metin("durum") == "odendi" ? "yesil" : null;
            });

            // ---------- Belge paketi (mükellef × dönem) ----------
            d.KaydetOnce("belge_paketi", delegate(Kayit p, Kayit eski, Uygulama app, List<Kayit> kalemler) { return Mm.PaketOnce(p, eski, app, kalemler); });
            d.KaydetSonra("belge_paketi", delegate(Kayit p, Kayit eski, Uygulama app, List<Kayit> kalemler) { Mm.PaketSonra(p, eski, app); });
            d.ListeKosul("belge_paketi", PersonelKosul("sorumlu"));
            d.DetayEk("belge_paketi", delegate(Kayit k, Uygulama app) { return MmArayuz.PaketDurumu(k, app); });
            d.SatirRengi("belge_paketi", delegate(Kayit k, Uygulama app)
            {
                // A completed package is "yesil" whatever its deadline. Otherwise it turns
                // "kirmizi" only when Mm.Once(teslim_son_gun, today) is true.
                if (k.Metin("durum") == "tamam") return "yesil";
                return Mm.Once(k.Metin("teslim_son_gun"), bugun()) ? "kirmizi" : null;
            });

            // ---------- e-Tebligat (mükellef × dönem) ----------
            d.KaydetOnce("tebligat", delegate(Kayit k, Kayit eski, Uygulama app, List<Kayit> kalemler) { return Mm.TebligatOnce(k, eski, app); });
            d.KaydetSonra("tebligat", delegate(Kayit k, Kayit eski, Uygulama app, List<Kayit> kalemler) { Mm.TebligatSonra(k, eski, app); });
            d.SatirRengi("tebligat", delegate(Kayit k, Uygulama app)
            {
                string durum = k.Metin("durum");
                // Answered or closed notices skip all deadline checks. An empty reply deadline
                // gives no colour.
                if (durum == "cevaplandi" || durum == "kapandi") return "gri";
                if (!k.Bos("cevap_son_tarih"))
                {
                    if (Mm.Once(k.Metin("cevap_son_tarih"), bugun())) return "kirmizi";
                    // string.CompareOrdinal compares character by character, so this window test
                    // depends on both dates sharing one fixed-width, most-significant-first
                    // format. A deadline exactly seven days ahead still counts as "sari" because
                    // of <=.
                    return string.CompareOrdinal(k.Metin("cevap_son_tarih"), Tr.TarihEkle(bugun(), 7, "day")) <= 0 ? "sari" : null;
                }
                return null;
            });

            // ---------- SGK personel hareketi (mükellef × ay) ----------
            d.KaydetOnce("personel_hareket", delegate(Kayit k, Kayit eski, Uygulama app, List<Kayit> kalemler) { return Mm.PersonelOnce(k, eski, app); });
            d.KaydetSonra("personel_hareket", delegate(Kayit k, Kayit eski, Uygulama app, List<Kayit> kalemler) { Mm.PersonelSonra(k, eski, app); });
            d.DetayEk("personel_hareket", delegate(Kayit k, Uygulama app) { return MmArayuz.PersonelKaniti(k, app); });
            d.SatirRengi("personel_hareket", delegate(Kayit k, Uygulama app)
            {
                // Once "bildirildi" is filled, no colour is shown at all, even if the deadline has
                // passed. Otherwise the warning window is two days.
                if (!k.Bos("bildirildi")) return null;
                if (Mm.Once(k.Metin("bildirim_son_tarih"), bugun())) return "kirmizi";
                return string.CompareOrdinal(k.Metin("bildirim_son_tarih"), Tr.TarihEkle(bugun(), 2, "day")) <= 0 ? "sari" : null;
            });

            // ---------- Büro faturası (e-SMM) ----------
            d.Varsayilan("buro_fatura", "kdv_orani", delegate(Uygulama app) { return app.SektorAyarOndalik("kdv_orani", 20); });
            d.Varsayilan("buro_fatura", "stopaj_orani", delegate(Uygulama app) { return app.SektorAyarOndalik("stopaj_orani", 20); });
            d.KaydetOnce("buro_fatura", delegate(Kayit f, Kayit eski, Uygulama app, List<Kayit> kalemler) { return Mm.FaturaOnce(f, eski, app); });
            d.KaydetSonra("buro_fatura", delegate(Kayit f, Kayit eski, Uygulama app, List<Kayit> kalemler) { Mm.FaturaSonra(f, eski, app); });
            // Any linked tahsilat blocks the delete. The message directs the user to set the e-SMM
            // status instead.
            d.SilOnce("buro_fatura", delegate(Kayit f, Uygulama app)
            {
                if (app.Say("tahsilat", new Kosul { ["buro_fatura_id"] = f.Id }) > 0)
                    throw new Hata("Tahsilatı bağlanmış fatura silinemez; e-SMM durumunu \"İptal\" yapın.");
            });
            // After an invoice or a payment is deleted, Mm.CariDagit is rerun for the same
            // mukellef_id taken from the deleted record.
            d.SilSonra("buro_fatura", delegate(Kayit f, Uygulama app) { Mm.CariDagit(app, f.Tam("mukellef_id")); });
            d.SatirRengi("buro_fatura", delegate(Kayit k, Uygulama app)
            {
                if (k.Metin("esmm_durum") == "iptal") return "gri";
                // Cancelled invoices are grey first. Red needs all three conditions: not paid, a
                // non-empty vade, and Mm.Once(vade, today) true.
                if (k.Metin("odeme_durumu") != "odendi" && !k.Bos("vade") && Mm.Once(k.Metin("vade"), bugun())) return "kirmizi";
                return null;
            });

            // ---------- Tahsilat ----------
            d.KaydetOnce("tahsilat", delegate(Kayit t, Kayit eski, Uygulama app, List<Kayit> kalemler) { return Mm.TahsilatOnce(t, eski, app); });
            d.KaydetSonra("tahsilat", delegate(Kayit t, Kayit eski, Uygulama app, List<Kayit> kalemler) { Mm.TahsilatSonra(t, eski, app); });
            d.SilSonra("tahsilat", delegate(Kayit t, Uygulama app) { Mm.CariDagit(app, t.Tam("mukellef_id")); });

            // ---------- Yetki / Sertifika ----------
            d.Sanal("yetki_sertifika", "sifre_var", delegate(Kayit k, Uygulama app) { return k.Bos("sifre_sifreli") ? 0 : 1; });
            d.KaydetOnce("yetki_sertifika", delegate(Kayit k, Kayit eski, Uygulama app, List<Kayit> kalemler) { return Mm.YetkiOnce(k, eski, app); });
            d.DetayEk("yetki_sertifika", delegate(Kayit k, Uygulama app) { return MmArayuz.YetkiDetay(k, app); });
            d.SatirRengi("yetki_sertifika", delegate(Kayit k, Uygulama app)
            {
                // An empty expiry date means no colour. Otherwise expired is "kirmizi" and expiry
                // within 30 days is "sari".
                if (k.Bos("gecerlilik_bitis")) return null;
                if (Mm.Once(k.Metin("gecerlilik_bitis"), bugun())) return "kirmizi";
                return string.CompareOrdinal(k.Metin("gecerlilik_bitis"), Tr.TarihEkle(bugun(), 30, "day")) <= 0 ? "sari" : null;
            });

            // ---------- Ek ücretli iş ----------
            d.Sanal("gorev", "faturalandi", delegate(Kayit k, Uygulama app) { return k.Ondalik("ek_ucret") > 0 && Mm.GorevFaturada(app, k.Id) ? 1 : 0; });
            d.KaydetOnce("gorev", delegate(Kayit g, Kayit eski, Uygulama app, List<Kayit> kalemler) { return Mm.GorevOnce(g, eski, app); });
            d.KaydetSonra("gorev", delegate(Kayit g, Kayit eski, Uygulama app, List<Kayit> kalemler) { Mm.GorevSonra(g, eski, app); });
            d.ListeKosul("gorev", PersonelKosul("atanan"));
            // The delete guard calls Mm.GorevFaturada without the ek_ucret condition, so it runs
            // for every task.
            d.SilOnce("gorev", delegate(Kayit g, Uygulama app)
            {
                if (Mm.GorevFaturada(app, g.Id))
                    throw new Hata("Büro faturasına aktarılmış ek iş silinemez; önce fatura kalemini kaldırın.");
            });
            d.SatirRengi("gorev", delegate(Kayit k, Uygulama app)
            {
                string durum = k.Metin("durum");
                // Finished or cancelled tasks are grey even when overdue. Urgency gives "sari"
                // only when the task is not overdue.
                if (durum == "tamamlandi" || durum == "iptal") return "gri";
                if (!k.Bos("son_tarih") && Mm.Once(k.Metin("son_tarih"), bugun())) return "kirmizi";
                return k.Metin("oncelik") == "acil" ? "sari" : null;
            });

            // ---------- Mesaj kuyruğu ----------
            d.KaydetOnce("iletisim_kaydi", delegate(Kayit k, Kayit eski, Uygulama app, List<Kayit> kalemler) { return Mm.MesajOnce(k, eski, app); });
            d.KaydetSonra("iletisim_kaydi", delegate(Kayit k, Kayit eski, Uygulama app, List<Kayit> kalemler) { Mm.MesajSonra(k, eski, app); });
            d.DetayEk("iletisim_kaydi", delegate(Kayit k, Uygulama app) { return MmArayuz.MesajDetay(k, app); });
            d.SatirRengi("iletisim_kaydi", delegate(Kayit k, Uygulama app)
            {
                string durum = k.Metin("durum");
                // "kuyrukta" is "sari" and "hata" is "kirmizi". Every other status has no colour.
                if (durum == "kuyrukta") return "sari";
                return durum == "hata" ? "kirmizi" : null;
            });

            // ---------- Panolar ----------
            d.PanoOzel(6, delegate(Uygulama app) { return MmArayuz.PanoBelge(app); });
            d.PanoOzel(7, delegate(Uygulama app) { return MmArayuz.PanoPersonel(app); });

            // ---------- Raporlar ----------
            d.Rapor("personel-is-yuku", delegate(Uygulama app, SayfaBaglami ctx) { return MmRaporlar.IsYuku(app, ctx); });
            d.Rapor("belge-disiplini", delegate(Uygulama app, SayfaBaglami ctx) { return MmRaporlar.Disiplin(app, ctx); });
            d.Rapor("alacak-yaslandirma", delegate(Uygulama app, SayfaBaglami ctx) { return MmRaporlar.Yaslandirma(app, ctx); });
            d.Rapor("tarife-kontrol", delegate(Uygulama app, SayfaBaglami ctx) { return MmRaporlar.Tarife(app, ctx); });
            d.Rapor("uyum", delegate(Uygulama app, SayfaBaglami ctx) { return MmRaporlar.Uyum(app, ctx); });

            // ---------- Belgeler ----------
            d.BelgeKosulu("smm-onizleme", delegate(Kayit k, Uygulama app) { return k.Metin("esmm_durum") != "iptal"; });
            d.BelgeKosulu("eksik-belge-yazisi", delegate(Kayit k, Uygulama app) { return k.Metin("durum") != "tamam"; });
            d.BelgeYaz("smm-onizleme", delegate(BelgeYazici doc, Kayit k, Uygulama app) { MmBelgeler.SmmOnizleme(doc, k, app); });
            d.BelgeYaz("eksik-belge-yazisi", delegate(BelgeYazici doc, Kayit k, Uygulama app) { MmBelgeler.EksikBelgeYazisi(doc, k, app); });
            d.BelgeYaz("odeme-bildirimi", delegate(BelgeYazici doc, Kayit k, Uygulama app) { MmBelgeler.OdemeBildirimi(doc, k, app); });

            // ---------- Sayfalar ----------
            d.Sayfa("is-panosu", IsPanosuSayfasi.Ciz);
            d.Sayfa("donem-ac", DonemAcSayfasi.Ciz);
            d.Sayfa("tahakkuk", TahakkukSayfasi.Ciz);
            d.Sayfa("eksik-belge", EksikBelgeSayfasi.Ciz);

            // ---------- Yaşam kancaları ----------
            d.Baslangic(MmKatalog.Yukle);
            d.Demo(MmDemo.Yukle);
            d.Gunluk(delegate(Uygulama app) { Mm.HatirlatmalariIsle(app); });
            MmTestler.Kaydet(d);
        }

        // ---------- Ekran senaryoları ----------
        public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
        {
            yield return new EkranSenaryosu("sayfa-is-panosu-durum-sutunlari", "s:is-panosu", new { gorunum = "kanban" });
            // Süresi geçmiş açık işi olan en son dönem varsa pano o dönemle açılır.
            var gecikenDonem = app.Db.DegerMetin("SELECT `donem` FROM `donem_is` WHERE `durum` IN ('belge_bekleniyor', 'kayitta', 'kontrolde') AND `gecerli_son_tarih` < ? AND LENGTH(`donem`) = 7 ORDER BY `donem` DESC LIMIT 1", Tr.Bugun());
            if (!string.IsNullOrEmpty(gecikenDonem))
                yield return new EkranSenaryosu("sayfa-is-panosu-geciken", "s:is-panosu", new { ay = gecikenDonem, geciken = "1" });
            yield return new EkranSenaryosu("sayfa-donem-ac-bu-ay", "s:donem-ac", new { ay = Mm.BuAy() });
            yield return new EkranSenaryosu("sayfa-eksik-belge-kuyruk", "s:eksik-belge", new { sekme = "kuyruk" });
            // The lookup matches the stored code "kdv1" exactly and takes at most one record in
            // whatever order the lookup returns.
            var turu = app.Listele("beyan_turu", new Kosul { ["kod"] = "kdv1" }, null, 1).FirstOrDefault();
            if (turu != null)
                yield return new EkranSenaryosu("sayfa-tahakkuk-kdv", "s:tahakkuk", new { beyan = turu.Id });
            // Among active taxpayers with tarife_alti 0, "id ASC" picks the lowest id.
            var mukellef = app.Listele("mukellef", new Kosul { ["tarife_alti"] = 0, ["durum"] = "aktif" }, "id ASC", 1).FirstOrDefault();
            if (mukellef != null)
                yield return new EkranSenaryosu("detay-mukellef", "v:mukellef", mukellef.Id);
            // "id DESC" picks the newest package with status "gecikti".
            var paket = app.Listele("belge_paketi", new Kosul { ["durum"] = "gecikti" }, "id DESC", 1).FirstOrDefault();
            if (paket != null)
                yield return new EkranSenaryosu("detay-belge-paketi", "v:belge_paketi", paket.Id);
            // The operator is part of the key string, "sifre_sifreli !=", compared against null.
            // The lowest matching id is used.
            var yetki = app.Listele("yetki_sertifika", new Kosul { ["sifre_sifreli !="] = null }, "id ASC", 1).FirstOrDefault();
            if (yetki != null)
                yield return new EkranSenaryosu("detay-yetki-sertifika", "v:yetki_sertifika", yetki.Id);
            var mesaj = app.Listele("iletisim_kaydi", new Kosul { ["durum"] = "kuyrukta" }, "id ASC", 1).FirstOrDefault();
            if (mesaj != null)
                yield return new EkranSenaryosu("detay-iletisim-kaydi", "v:iletisim_kaydi", mesaj.Id);
            // Combines status "kontrolde" with a "<" comparison of gecerli_son_tarih against
            // today, again taking the lowest id.
            var gecikenIs = app.Listele("donem_is", new Kosul { ["durum"] = "kontrolde", ["gecerli_son_tarih <"] = Tr.Bugun() }, "id ASC", 1).FirstOrDefault();
            if (gecikenIs != null)
                yield return new EkranSenaryosu("detay-donem-is", "v:donem_is", gecikenIs.Id);
        }
    }
}
