/*
 * Opens a data folder as one working unit: the constructor creates the folder, parses the
 * definition, opens the SQLite database and creates or widens a table for each defined entity and
 * its line-item table. Reads turn Kosul dictionaries and sort strings into parameterized SQL and
 * check field names and operators against the definition before any SQL is built. Kaydet and Sil
 * run their hooks from Davranis and their row writes inside one Db.Islem, so a throw anywhere
 * rolls all of it back. The audit row, the shell notification and the KayitIslemleri broadcast
 * come after that block. Settings, users and the audit trail live in three fixed tables, and
 * stored file paths are relative to the media folder.
 */
using System.IO;
using System.Globalization;
using CY.Arayuz;

namespace CY.Veri;

/// <summary>
/// Açık bir veri klasörü: veritabanı, tanım, davranışlar, oturum ve ayarlar. Kayıtlar buradan
/// okunur ve kaydedilir; kaydetme kancaları, varsayılanlar, formüller ve kalemler burada işler.
/// </summary>
public sealed class Uygulama : IDisposable
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// The only comparison operators a Kosul key may carry; KosulSql rejects anything else before
    /// building SQL.
    /// </summary>
    private static readonly string[] Islecler = { "=", "!=", "<", "<=", ">", ">=" };

    public Uygulama(string veriKlasoru, string tanimJson, Davranis davranis)
    {
        Yollar = new Yollar(veriKlasoru);
        // The folder must exist before the database file inside it is opened. SemaKur runs last
        // because it reads Tanim and writes through Db.
        Directory.CreateDirectory(Yollar.VeriKlasoru);
        Tanim = new Tanim(tanimJson);
        Davranis = davranis;
        Db = new Veritabani(Yollar.Veritabani);
        Kimlik = new Kimlik(this);
        Posta = new Posta(this);
        SemaKur();
    }

    public Veritabani Db { get; }

    public Kimlik Kimlik { get; }

    public Posta Posta { get; }

    public Yollar Yollar { get; }

    public Tanim Tanim { get; }

    public Davranis Davranis { get; }

    /// <summary>Davranış testleri çalışırken true.</summary>
    public bool TestKipi { get; internal set; }

    /// <summary>Kısa bildirimleri gösteren kabuk (tür, mesaj); yoksa bildirim düşer.</summary>
    public Action<string, string>? Bildirici { get; set; }

    /// <summary>Dogrula ile kaydedilen başarısız denetimler.</summary>
    public List<string> DogrulamaHatalari { get; } = new();

    /// <summary>Başlangıç kancalarını çalıştırır (katalog tohumlama vb.).</summary>
    public void Baslat()
    {
        // Not called by the constructor; the caller decides when start-up hooks run.
        foreach (var eylem in Davranis.Baslangiclar) eylem(this);
    }

    /// <summary>Demo verisini yükler.</summary>
    public void DemoYukle()
    {
        foreach (var eylem in Davranis.Demolar) eylem(this);
    }

    /// <summary>Günlük işleri bugün henüz çalışmadıysa çalıştırır ve günü ayarlara yazar.</summary>
    public bool GunlukIsleriCalistir()
    {
        var bugun = Tr.Bugun();
        // The stored date is written only after every job has run, so if a job throws, the setting
        // stays old and the next call runs the jobs again.
        if (Ayar("son_gunluk_calisma") == bugun) return false;
        foreach (var eylem in Davranis.GunlukIsler) eylem(this);
        AyarYaz("son_gunluk_calisma", bugun);
        return true;
    }

    // ------------------------------------------------------------------ okuma

    public List<Kayit> Listele(string varlik, Kosul? kosul = null, string? sirala = null, int? limit = null)
    {
        var t = Varlik(varlik);
        var (kosulSql, args) = KosulSql(t, kosul);
        // Table and column names go through Veritabani.Ad, and values go only through bound
        // parameters. With no sort the order is id ascending, and the limit is appended as an
        // invariant integer.
        var sql = "SELECT * FROM " + Veritabani.Ad(t.Ad) + kosulSql + " ORDER BY " + SiraSql(t, sirala)
            + (limit != null ? " LIMIT " + limit.Value.ToString(Inv) : string.Empty);
        return Db.Satirlar(sql, args);
    }

    public Kayit? Bul(string varlik, long id) =>
        id <= 0 ? null : Db.Satirlar("SELECT * FROM " + Veritabani.Ad(Varlik(varlik).Ad) + " WHERE `id` = ?", id).FirstOrDefault();

    public int Say(string varlik, Kosul? kosul = null)
    {
        var t = Varlik(varlik);
        var (kosulSql, args) = KosulSql(t, kosul);
        return (int)Db.DegerTam("SELECT COUNT(*) FROM " + Veritabani.Ad(t.Ad) + kosulSql, args);
    }

    /// <summary>Üst kaydın kalemleri, eklenme sırasıyla.</summary>
    public List<Kayit> Kalemler(string varlik, long id)
    {
        var k = Varlik(varlik).Kalem ?? throw new Hata(varlik + " kalem içermez.");
        // UstAlan is the line-item column holding the parent id; ordering by id gives insertion
        // order, which KalemleriYaz sets to the list order.
        return Db.Satirlar("SELECT * FROM " + Veritabani.Ad(k.Ad) + " WHERE " + Veritabani.Ad(k.UstAlan!) + " = ? ORDER BY `id` ASC", id);
    }

    public VarlikTanim Varlik(string varlik)
    {
        // Top-level entities are checked first, then the line-item definitions by name, so every
        // method taking an entity name also accepts a line-item table; an unknown name throws
        // Hata.
        if (Tanim.Varliklar.TryGetValue(varlik, out var t)) return t;
        return Tanim.Varliklar.Values.Select(v => v.Kalem).FirstOrDefault(k => k?.Ad == varlik)
            ?? throw new Hata("Tanımsız varlık: " + varlik);
    }

    public string GorunumAdi(string varlik, long id)
    {
        var k = Bul(varlik, id);
        return k == null ? string.Empty : GorunumAdi(varlik, k);
    }

    /// <summary>Kaydın görünen adı, tanımdaki şablondan (ör. "{unvan}").</summary>
    public string GorunumAdi(string varlik, Kayit kayit)
    {
        var t = Varlik(varlik);
        var ad = t.Gorunum ?? string.Empty;
        // Only placeholders naming defined fields are replaced; any other "{...}" stays in the
        // text.
        foreach (var alan in t.Alanlar.Keys) ad = ad.Replace("{" + alan + "}", kayit.Metin(alan), StringComparison.Ordinal);
        // Trimming spaces, '·' and '-' cleans a template such as "{kod} - {unvan}" when parts are
        // empty. If nothing remains, the label and id are used, e.g. label "#7".
        ad = ad.Trim(' ', '·', '-');
        return ad.Length > 0 ? ad : t.Etiket + " #" + kayit.Id.ToString(Inv);
    }

    /// <summary>Alan (ya da sanal alan) değerinin ekranda görünen metni: seçenek etiketi, dosya adı, tarih, tutar…</summary>
    public string Goster(string varlik, string alan, object? deger)
    {
        var t = Varlik(varlik);
        // Looks among real fields first, then virtual fields; an unknown name gives null, and the
        // value is shown as plain text.
        return Goster(t.Alan(alan) ?? t.Sanallar.GetValueOrDefault(alan), deger);
    }

    /// <summary>Değerin alan türüne göre görünen metni; alan null ya da değer boşsa düz metin.</summary>
    public string Goster(AlanTanim? a, object? deger)
    {
        var metin = Cevir.Metin(deger);
        if (a == null || metin.Length == 0) return metin;
        // The field type picks the rendering. Choice keys show their option label, links load and
        // name the linked record with one query per call, money gets "₺", and decimals show at
        // most 4 places with no trailing zeros.
        return a.Tur switch
        {
            "secim" => a.Secenekler != null && a.Secenekler.TryGetValue(metin, out var etiket) ? etiket : metin,
            "dosya" => Path.GetFileName(metin),
            "bayrak" => Cevir.Bool(deger) ? "Evet" : "Hayır",
            "tarih" => Tr.TarihBicim(deger),
            "tarih_saat" => Tr.TarihSaatBicim(deger),
            "para" => Tr.ParaBicim(deger, "₺"),
            "ondalik" => Tr.SayiKisa(deger, 4),
            "baglanti" => a.Varlik == null ? metin : GorunumAdi(a.Varlik, Cevir.Tam(deger)),
            "kullanici" => KullaniciAdi(Cevir.Tam(deger)),
            "sifre" => "••••••",
            _ => metin,
        };
    }

    // ------------------------------------------------------------------ yazma

    /// <summary>
    /// Kaydeder ve kimliği döndürür. Güncellemede verilen alanlar kayıtlı satırın üzerine yazılır.
    /// Sırasıyla: varsayılanlar (yeni kayıt), KaydetOnce, formüller, zorunlu alan denetimi, satır ve
    /// kalemlerin yazılması, numaralama, KaydetSonra. Kalemler verilirse kaydın kalemlerinin tamamı
    /// odur; null ise kayıtlı kalemlere dokunulmaz.
    /// </summary>
    public long Kaydet(string varlik, Kayit kayit, long? id = null, IEnumerable<Kayit>? satirlar = null, KaydetSecenek? secenek = null)
    {
        var t = Varlik(varlik);
        Kayit? eski = null;
        long sonuc = 0;
        Db.Islem(() =>
        {
            Kayit k;
            if (id is > 0)
            {
                // An update needs the stored row; it is kept as eski so the hooks can compare old
                // and new values.
                eski = Bul(varlik, id.Value) ?? throw new Hata(t.Etiket + " kaydı bulunamadı (#" + id.Value.ToString(Inv) + ").");
                k = eski.Kopya().Birlestir(kayit);
                // The id is set again after merging so that an "id" in the given fields cannot
                // point the update at another row.
                k["id"] = id.Value;
            }
            else
            {
                k = kayit.Kopya();
                // A new record never keeps an incoming id, since SQLite assigns it. Defaults are
                // applied only to new records.
                k.Remove("id");
                VarsayilanlariUygula(t, k);
            }
            // When satirlar is null, kalemler stays null, and the stored line items are neither
            // rewritten nor deleted.
            var kalemler = satirlar?.Select(s => s.Kopya()).ToList();
            if (Davranis.Oncesi.TryGetValue(varlik, out var oncesi))
                foreach (var kanca in oncesi) k = kanca(k, eski, this, kalemler);
            // Formulas run after the hooks and the required-field check runs after the formulas,
            // so hooks and formulas can fill required fields.
            Hesapla(t, k, kalemler, eski);
            AlanlariDenetle(t, k);
            sonuc = SatirYaz(t, k, eski == null);
            if (kalemler != null && t.Kalem != null) KalemleriYaz(t.Kalem, sonuc, kalemler);
            // After-save hooks still run inside the transaction, so a throw from one undoes the
            // row and line-item writes.
            if (Davranis.Sonrasi.TryGetValue(varlik, out var sonrasi))
                foreach (var kanca in sonrasi) kanca(k, eski, this, kalemler);
        });
        // Sessiz skips the audit row, the notification and the broadcast. They happen outside the
        // Islem block, so a failed save produces none of them.
        if (secenek?.Sessiz != true)
        {
            KayitEkle(eski == null ? "Kayıt eklendi" : "Kayıt güncellendi", varlik, sonuc, GorunumAdi(varlik, sonuc));
            Bildir("basari", t.Etiket + " kaydedildi.");
            KayitIslemleri.Duyur(varlik, sonuc);
        }
        return sonuc;
    }

    public long Kaydet(string varlik, Kayit kayit, long? id, KaydetSecenek? secenek) => Kaydet(varlik, kayit, id, null, secenek);

    /// <summary>Kaydı kalemleriyle siler; SilOnce Hata atarak engelleyebilir, SilSonra silinen kaydı alır.</summary>
    public void Sil(string varlik, long id)
    {
        var t = Varlik(varlik);
        // The display name is computed before the transaction because the row no longer exists
        // once it is deleted.
        var k = Bul(varlik, id) ?? throw new Hata(t.Etiket + " kaydı bulunamadı (#" + id.ToString(Inv) + ").");
        var ad = GorunumAdi(varlik, k);
        Db.Islem(() =>
        {
            // Hooks, line-item delete and row delete share one transaction; a throw from any of
            // them restores everything. Line items go first, then the parent row.
            if (Davranis.SilmeOncesi.TryGetValue(varlik, out var oncesi))
                foreach (var kanca in oncesi) kanca(k, this);
            if (t.Kalem != null) Db.Sorgu("DELETE FROM " + Veritabani.Ad(t.Kalem.Ad) + " WHERE " + Veritabani.Ad(t.Kalem.UstAlan!) + " = ?", id);
            Db.Sorgu("DELETE FROM " + Veritabani.Ad(t.Ad) + " WHERE `id` = ?", id);
            if (Davranis.SilmeSonrasi.TryGetValue(varlik, out var sonrasi))
                foreach (var kanca in sonrasi) kanca(k, this);
        });
        // Deletion has no silent option: it is always logged and broadcast.
        KayitEkle("Kayıt silindi", varlik, id, ad);
        KayitIslemleri.Duyur(varlik, id);
    }

    /// <summary>Kayda sanal alanları (Davranis.Sanal) hesaplayıp ekler.</summary>
    public Kayit SanallariDoldur(string varlik, Kayit kayit)
    {
        if (Davranis.Sanallar.TryGetValue(varlik, out var sanallar))
            foreach (var (alan, hesap) in sanallar) kayit[alan] = hesap(kayit, this);
        return kayit;
    }

    /// <summary>Yeni kayıt için varsayılan değerler (davranış ve tanım).</summary>
    public Kayit Varsayilanlar(string varlik)
    {
        var k = new Kayit();
        VarsayilanlariUygula(Varlik(varlik), k);
        return k;
    }

    // ------------------------------------------------------------------ ayarlar, kullanıcılar, kayıt

    public string? Ayar(string anahtar, string? varsayilan = null) =>
        Db.Deger("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar) is { } d ? Cevir.Metin(d) : varsayilan;

    /// <summary>
    /// Upsert on the primary key, so writing an existing key replaces its value.
    /// </summary>
    public void AyarYaz(string anahtar, string? deger) =>
        Db.Sorgu("INSERT INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?) ON CONFLICT(`anahtar`) DO UPDATE SET `deger` = excluded.`deger`", anahtar, deger);

    /// <summary>Sektör ayarı (Ayarlar › Program Ayarları); kayıtlı değer yoksa ya da okunamazsa varsayılan.</summary>
    public long SektorAyarTam(string anahtar, long varsayilan) =>
        Ayar(anahtar) is { } d && Cevir.SayisalMi(d) ? Cevir.Tam(d) : varsayilan;

    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan) =>
        Ayar(anahtar) is { Length: > 0 } d && decimal.TryParse(d.Replace(',', '.'), NumberStyles.Float, Inv, out var sonuc) ? sonuc : varsayilan;

    /// <summary>
    /// Only a missing or NULL value gives the default; a stored empty string is returned as it is.
    /// </summary>
    public string SektorAyarMetin(string anahtar, string varsayilan) => Ayar(anahtar) ?? varsayilan;

    public string KullaniciAdi(long? id) =>
        id is > 0 ? Db.DegerMetin("SELECT `ad` FROM `kullanici` WHERE `id` = ?", id.Value) : string.Empty;

    /// <summary>Kullanıcılar (kimlik → ad), ada göre sıralı; pasifler yalnız istenirse.</summary>
    public IReadOnlyDictionary<long, string> Kullanicilar(bool pasifDahil = false)
    {
        // An ordered dictionary keeps the SQL order, by name then id, when callers enumerate it.
        var sonuc = new OrderedDictionary<long, string>();
        foreach (var k in Db.Satirlar("SELECT `id`, `ad` FROM `kullanici`" + (pasifDahil ? string.Empty : " WHERE `aktif` = 1") + " ORDER BY `ad`, `id`"))
            sonuc[k.Id] = k.Metin("ad");
        return sonuc;
    }

    public long KullaniciOlustur(string ad, string eposta, string sifre, string rol, string? telefon = null)
    {
        if (string.IsNullOrWhiteSpace(ad) || string.IsNullOrWhiteSpace(eposta)) throw new Hata("Ad ve e-posta gerekli.");
        if (sifre.Length < 6) throw new Hata("Şifre en az 6 karakter olmalı.");
        // "yonetici" is accepted even if the definition lists no such role.
        if (rol != "yonetici" && !Tanim.Roller.ContainsKey(rol)) throw new Hata("Tanımsız rol: " + rol);
        // The e-mail is checked after trimming, the same way it is stored. The UNIQUE column in
        // the schema also rejects duplicates.
        if (Cevir.Bool(Db.Deger("SELECT 1 FROM `kullanici` WHERE `eposta` = ?", eposta.Trim()))) throw new Hata("Bu e-posta ile kullanıcı var: " + eposta);
        Db.Sorgu("INSERT INTO `kullanici` (`ad`, `eposta`, `sifre_ozeti`, `rol`, `telefon`, `aktif`, `olusturma`) VALUES (?, ?, ?, ?, ?, 1, ?)",
            ad.Trim(), eposta.Trim(), Kimlik.SifreOzeti(sifre), rol, telefon, Tr.Simdi());
        // The new row's id comes from the same connection's last insert.
        return Db.DegerTam("SELECT last_insert_rowid()");
    }

    /// <summary>İşlem kaydı (denetim izi).</summary>
    public void KayitEkle(string islem, string? varlik = null, long? kayitId = null, string? detay = null) =>
        Db.Sorgu("INSERT INTO `islem_kaydi` (`zaman`, `kullanici_id`, `islem`, `varlik`, `kayit_id`, `detay`) VALUES (?, ?, ?, ?, ?, ?)",
            Tr.Simdi(), Kimlik.Kullanici?.Id, islem, varlik, kayitId, detay);

    /// <summary>Kabukta kısa bildirim: tür "basari", "uyari" ya da "hata".</summary>
    public void Bildir(string tur, string mesaj) => Bildirici?.Invoke(tur, mesaj);

    /// <summary>Davranış testlerinde denetim: yanlışsa mesaj kaydedilir, test sürer.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        // Only collects; the test keeps running and DogrulamaHatalari is read afterwards.
        if (!kosul) DogrulamaHatalari.Add(mesaj);
    }

    // ------------------------------------------------------------------ dosyalar

    /// <summary>Dosyayı medya klasörünün alt klasörüne kopyalar (tasi: taşır); kayda yazılacak göreli yolu verir.</summary>
    public string DosyaKaydet(string kaynakYol, string klasor, bool tasi)
    {
        if (!File.Exists(kaynakYol)) throw new Hata("Dosya bulunamadı: " + kaynakYol);
        var hedefKlasor = Path.Combine(Yollar.MedyaKlasoru, klasor);
        Directory.CreateDirectory(hedefKlasor);
        var ad = Path.GetFileName(kaynakYol);
        var hedef = Path.Combine(hedefKlasor, ad);
        // Existing names are never overwritten: "fatura.pdf" becomes "fatura-2.pdf", then
        // "fatura-3.pdf", until a free name is found.
        for (var i = 2; File.Exists(hedef); i++)
            hedef = Path.Combine(hedefKlasor, Path.GetFileNameWithoutExtension(ad) + "-" + i.ToString(Inv) + Path.GetExtension(ad));
        if (tasi) File.Move(kaynakYol, hedef);
        else File.Copy(kaynakYol, hedef);
        // The returned path is relative to the media folder, always joined with "/", and is what
        // DosyaYolu expects back.
        return klasor + "/" + Path.GetFileName(hedef);
    }

    /// <summary>Kayıtlı göreli dosya yolunun tam yolu; dosya yoksa null.</summary>
    public string? DosyaYolu(string? kayitliYol)
    {
        if (string.IsNullOrEmpty(kayitliYol)) return null;
        // The trailing separator stops a sibling folder whose name starts with the media folder's
        // name from passing the prefix check.
        var medya = Path.GetFullPath(Yollar.MedyaKlasoru) + Path.DirectorySeparatorChar;
        var yol = Path.GetFullPath(Path.Combine(medya, kayitliYol));
        // A stored path that resolves outside the media folder, for example through "..", or that
        // points to a missing file gives null.
        return yol.StartsWith(medya, StringComparison.Ordinal) && File.Exists(yol) ? yol : null;
    }

    public void Dispose() => Db.Dispose();

    // ------------------------------------------------------------------ iç işler

    /// <summary>Liste ekranları için rol koşulu (Davranis.ListeKosul) eklenmiş koşul.</summary>
    public Kosul ListeKosulu(string varlik, Kosul? kosul = null)
    {
        // Builds a new Kosul, so the caller's is not changed; role keys are added last and replace
        // caller keys with the same text.
        var sonuc = new Kosul();
        if (kosul != null) foreach (var (k, v) in kosul) sonuc[k] = v;
        if (Davranis.ListeKosullari.TryGetValue(varlik, out var ek) && ek(this) is { } rolKosulu)
            foreach (var (k, v) in rolKosulu) sonuc[k] = v;
        return sonuc;
    }

    private void SemaKur()
    {
        Db.Calistir("CREATE TABLE IF NOT EXISTS `ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT)");
        Db.Calistir("CREATE TABLE IF NOT EXISTS `kullanici` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `ad` TEXT, `eposta` TEXT UNIQUE, `sifre_ozeti` TEXT, `rol` TEXT, `telefon` TEXT, `aktif` INTEGER DEFAULT 1, `olusturma` TEXT)");
        Db.Calistir("CREATE TABLE IF NOT EXISTS `islem_kaydi` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `zaman` TEXT, `kullanici_id` INTEGER, `islem` TEXT, `varlik` TEXT, `kayit_id` INTEGER, `detay` TEXT)");
        // Every entity table is set up, and its line-item table right after it.
        foreach (var t in Tanim.Varliklar.Values)
        {
            TabloKur(t);
            if (t.Kalem != null) TabloKur(t.Kalem);
        }
    }

    private void TabloKur(VarlikTanim t)
    {
        // The table starts with only an id; the fields are added below one by one.
        Db.Calistir("CREATE TABLE IF NOT EXISTS " + Veritabani.Ad(t.Ad) + " (`id` INTEGER PRIMARY KEY AUTOINCREMENT)");
        // Compares the definition with the table's current columns and only adds what is missing;
        // columns are never dropped or retyped, so a changed field type keeps its old column type.
        var mevcut = Db.Satirlar("SELECT `name` FROM pragma_table_info(?)", t.Ad).Select(s => s.Metin("name")).ToHashSet(StringComparer.Ordinal);
        var sutunlar = t.Alanlar.Values.Select(a => (a.Ad, a.SutunTuru)).ToList();
        // Line-item tables also get the parent-id column, which is not among the defined fields.
        if (t.UstAlan != null) sutunlar.Insert(0, (t.UstAlan, "INTEGER"));
        foreach (var (ad, tur) in sutunlar.Where(s => !mevcut.Contains(s.Item1)))
            Db.Calistir("ALTER TABLE " + Veritabani.Ad(t.Ad) + " ADD COLUMN " + Veritabani.Ad(ad) + " " + tur);
        if (t.UstAlan != null)
            Db.Calistir("CREATE INDEX IF NOT EXISTS " + Veritabani.Ad("ix_" + t.Ad + "_ust") + " ON " + Veritabani.Ad(t.Ad) + " (" + Veritabani.Ad(t.UstAlan) + ")");
    }

    private (string Sql, object?[] Args) KosulSql(VarlikTanim t, Kosul? kosul)
    {
        // Keys are a field name optionally followed by an operator, e.g. {"durum": ["a","b"],
        // "tutar >": 100} gives " WHERE `durum` IN (?, ?) AND `tutar` > ?" with arguments a, b,
        // 100. All parts are joined with AND.
        if (kosul == null || kosul.Count == 0) return (string.Empty, Array.Empty<object?>());
        var parcalar = new List<string>();
        var args = new List<object?>();
        foreach (var (anahtar, ham) in kosul)
        {
            // Splits at the first space only, so "tarih >=" gives field "tarih" and operator ">=".
            var bol = anahtar.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var alan = bol[0];
            var islec = bol.Length > 1 ? bol[1] : "=";
            if (!t.SutunVar(alan)) throw new Hata(t.Etiket + ": tanımsız alan " + alan);
            if (!Islecler.Contains(islec)) throw new Hata("Tanımsız karşılaştırma: " + anahtar);
            var sutun = Veritabani.Ad(alan);
            // ":bugun" and ":kullanici" are replaced with today's date and the current user id,
            // which is 0 when nobody is signed in.
            var deger = ham switch { ":bugun" => Tr.Bugun(), ":kullanici" => Kimlik.Kullanici?.Id ?? 0L, _ => ham };
            if (deger == null)
                parcalar.Add(islec switch { "=" => sutun + " IS NULL", "!=" => sutun + " IS NOT NULL", _ => "0" });
            else if (deger is System.Collections.IEnumerable dizi and not string)
            {
                var ogeler = dizi.Cast<object?>().ToList();
                if (islec is not ("=" or "!=")) throw new Hata("Liste değeri yalnız = ve != ile kullanılır: " + anahtar);
                var yer = string.Join(", ", ogeler.Select(_ => "?"));
                // An empty list with "=" matches nothing and with "!=" matches everything. "!="
                // with a list also keeps rows where the column is NULL, which NOT IN alone would
                // drop.
                parcalar.Add(ogeler.Count == 0 ? (islec == "=" ? "0" : "1")
                    : islec == "=" ? sutun + " IN (" + yer + ")" : "(" + sutun + " IS NULL OR " + sutun + " NOT IN (" + yer + "))");
                args.AddRange(ogeler);
            }
            else
            {
                // "!=" uses IS NOT so NULL columns count as different from a value.
                parcalar.Add(islec == "!=" ? sutun + " IS NOT ?" : sutun + " " + islec + " ?");
                args.Add(deger);
            }
        }
        return (" WHERE " + string.Join(" AND ", parcalar), args.ToArray());
    }

    private static string SiraSql(VarlikTanim t, string? sirala)
    {
        if (string.IsNullOrWhiteSpace(sirala)) return "`id` ASC";
        // Accepts comma-separated "field [ASC|DESC]" in any letter case: "tarih desc, id" gives
        // "`tarih` DESC, `id` ASC". An unknown field, a bad direction or extra words throw Hata.
        return string.Join(", ", sirala.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(parca =>
        {
            var bol = parca.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var yon = bol.Length > 1 ? bol[1].ToUpperInvariant() : "ASC";
            if (!t.SutunVar(bol[0]) || bol.Length > 2 || yon is not ("ASC" or "DESC")) throw new Hata("Geçersiz sıralama: " + parca);
            return Veritabani.Ad(bol[0]) + " " + yon;
        }));
    }

    private void VarsayilanlariUygula(VarlikTanim t, Kayit k)
    {
        // Behaviour defaults are computed from this instance and applied first, then the
        // definition's fixed defaults. Only fields still null are filled, so given values win over
        // both and behaviour defaults win over definition defaults.
        foreach (var ((varlik, alan), deger) in Davranis.Varsayilanlar)
            if (varlik == t.Ad && k[alan] == null) k[alan] = deger(this);
        foreach (var a in t.Alanlar.Values)
            if (a.Varsayilan != null && k[a.Ad] == null) k[a.Ad] = a.Varsayilan;
    }

    private void Hesapla(VarlikTanim t, Kayit k, List<Kayit>? kalemler, Kayit? eski)
    {
        // Line-item formulas run first, each with no rows of its own, so the parent's formulas see
        // computed line values.
        if (t.Kalem != null && kalemler != null)
            foreach (var kalem in kalemler) FormulleriUygula(t.Kalem, kalem, Array.Empty<Kayit>());
        if (!t.Alanlar.Values.Any(a => a.Formul != null)) return;
        // Parent formulas use the given line items; otherwise, on an update, the stored line
        // items; otherwise none. The query is skipped when the parent has no formulas.
        IReadOnlyList<Kayit> satirlar = kalemler ?? (eski != null && t.Kalem != null ? Kalemler(t.Ad, eski.Id) : new List<Kayit>());
        FormulleriUygula(t, k, satirlar);
    }

    private static void FormulleriUygula(VarlikTanim t, Kayit k, IReadOnlyList<Kayit> kalemler)
    {
        foreach (var a in t.Alanlar.Values.Where(a => a.Formul != null))
        {
            var deger = Formul.Hesapla(a.Formul!, k, kalemler);
            // Integer results are rounded to 0 places and money to 2, half away from zero: 12.345
            // stored as money becomes 12.35.
            k[a.Ad] = a.Tur == "tam" ? Math.Round(deger, 0, MidpointRounding.AwayFromZero)
                : a.Tur == "para" ? Math.Round(deger, 2, MidpointRounding.AwayFromZero) : deger;
        }
    }

    private static void AlanlariDenetle(VarlikTanim t, Kayit k)
    {
        var hatalar = new OrderedDictionary<string, string>(StringComparer.Ordinal);
        // Every empty required field is collected, keyed by name in definition order, and reported
        // in one DogrulamaHatasi. Because this runs before SatirYaz, nothing has been written yet.
        foreach (var a in t.Alanlar.Values.Where(a => a.Zorunlu && Cevir.NullVeyaBos(k[a.Ad])))
            hatalar[a.Ad] = a.Etiket + " boş bırakılamaz.";
        if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);
    }

    private long SatirYaz(VarlikTanim t, Kayit k, bool yeni)
    {
        // Only defined fields and the parent column are written; id, virtual values and any other
        // keys in the record are ignored.
        var sutunlar = k.Keys.Where(s => t.Alanlar.ContainsKey(s) || s == t.UstAlan).ToList();
        var tablo = Veritabani.Ad(t.Ad);
        if (!yeni)
        {
            // An update with nothing to write runs no query but still returns the id.
            if (sutunlar.Count > 0)
                Db.Sorgu("UPDATE " + tablo + " SET " + string.Join(", ", sutunlar.Select(s => Veritabani.Ad(s) + " = ?")) + " WHERE `id` = ?",
                    sutunlar.Select(s => k[s]).Append(k.Id).ToArray());
            return k.Id;
        }
        // With no columns to write, the insert uses DEFAULT VALUES so a row and an id still come
        // into being.
        Db.Sorgu(sutunlar.Count == 0 ? "INSERT INTO " + tablo + " DEFAULT VALUES"
            : "INSERT INTO " + tablo + " (" + string.Join(", ", sutunlar.Select(Veritabani.Ad)) + ") VALUES (" + string.Join(", ", sutunlar.Select(_ => "?")) + ")",
            sutunlar.Select(s => k[s]).ToArray());
        var id = Db.DegerTam("SELECT last_insert_rowid()");
        k["id"] = id;
        var numaralar = new Kayit();
        foreach (var a in t.Alanlar.Values.Where(a => a.Numara != null && k.Bos(a.Ad)))
            numaralar[a.Ad] = k[a.Ad] = a.Numara + "-" + id.ToString("D6", Inv);
        // Written in a second update without hooks; Guncelle does nothing when no field was
        // numbered.
        Db.Guncelle(t.Ad, numaralar, id);
        return id;
    }

    private void KalemleriYaz(VarlikTanim kt, long ustId, List<Kayit> kalemler)
    {
        // Line items are replaced as a whole: all rows of the parent are deleted and the list is
        // inserted again, so line-item ids change on every save that passes items.
        Db.Sorgu("DELETE FROM " + Veritabani.Ad(kt.Ad) + " WHERE " + Veritabani.Ad(kt.UstAlan!) + " = ?", ustId);
        foreach (var kalem in kalemler)
        {
            // Each item is forced to be a new row of this parent, whatever id or parent it
            // carried.
            kalem.Remove("id");
            kalem[kt.UstAlan!] = ustId;
            SatirYaz(kt, kalem, true);
        }
    }
}
