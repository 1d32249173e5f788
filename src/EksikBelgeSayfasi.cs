/*
 * Builds a two-tab page for document packages still incomplete in a period: one tab lists open
 * packages with their next reminder step and queues reminders for selected rows, the other lists
 * queued or failed messages and lets the user send or close them. Ciz reads "sekme" and "ay" from
 * the page context and draws only the chosen tab. Every action clears the parameters, writes back
 * "ay" and "sekme", and calls Yenile, so the page is rebuilt from fresh data. Sonlandir is the
 * shared closing step for a single queued message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace MusavirMasa;

/// <summary>
/// Eksik belge takibi: teslim gününden sonra kademeli hatırlatma (kuyrukta bekleyen mesajlar buradan gönderilir).
/// </summary>
public static class EksikBelgeSayfasi
{
    /// <summary>
    /// Used so numbers placed in labels are formatted the same way whatever the user's culture is.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Any value other than "kuyruk", including a missing one, falls back to the packages tab.
        var sekme = Mm.Metin(b.Al("sekme")) == "kuyruk" ? "kuyruk" : "paketler";
        // When no usable "ay" is given, Mm.AyParametresi falls back to the latest period whose
        // delivery deadline is today or earlier. If that query returns null or an empty string,
        // the previous month is used instead.
        var ay = Mm.AyParametresi(b.Al("ay"), app.Db.DegerMetin("SELECT MAX(`donem`) FROM `belge_paketi` WHERE `teslim_son_gun` <= ?", Tr.Bugun()) is { Length: > 0 } en ? en : Mm.OncekiAy());

        // Switching tabs keeps the current period. The label counts only "kuyrukta" records, while
        // the queue tab also lists "hata" records.
        var sekmeSec = MmArayuz.Secenekler(
            [("paketler", "Eksik belge paketleri"),
            ("kuyruk", "Mesaj kuyruğu (" + app.Say("iletisim_kaydi", new Kosul { ["durum"] = "kuyrukta" }).ToString(Inv) + ")")],
            sekme,
            s => { b.Parametreler.Clear(); b.Parametreler["ay"] = ay; b.Parametreler["sekme"] = s; b.Yenile(); });
        var govde = Ui.Dikey(16, sekmeSec);

        if (sekme == "paketler")
        {
            var aySec = MmArayuz.AySecimi(ay);
            govde.Children.Add(Ui.Kart(MmArayuz.FiltreCubugu(
                Ui.Yazi("Dönem", false, 13, true), aySec,
                Ui.Buton("Göster", "ikincil", "filtre", () => { b.Parametreler.Clear(); b.Parametreler["ay"] = aySec.SeciliDeger ?? ay; b.Parametreler["sekme"] = "paketler"; b.Yenile(); }))));

            // Only packages of the period not marked "tamam" are loaded. For the personel role the
            // list is narrowed to the user's own packages, with 0 as the id when no user is signed
            // in.
            var sorgu = new Kosul { ["donem"] = ay, ["durum !="] = "tamam" };
            if (Mm.Rol(app) == "personel") sorgu["sorumlu"] = app.Kimlik.Kullanici?.Id ?? 0;
            var bugunStr = Tr.Bugun();

            var satirlar = new List<object[]>();
            var idler = new List<long>();
            var secimler = new List<CheckBox>();
            // Per-step counters for the statistics cards. Mm.HatirlatmaAdimi must return one of
            // these keys or null, because incrementing any other key throws KeyNotFoundException.
            var hatirlatilacakAdim = new Dictionary<string, int> { ["eksik_belge"] = 0, ["eksik_belge_2"] = 0, ["eskalasyon"] = 0 };
            foreach (var p0 in app.Listele("belge_paketi", sorgu, "teslim_son_gun ASC, tamamlanma_yuzde ASC"))
            {
                // The package is refreshed through Mm.PaketTazele and its status is checked again,
                // so a package that is complete after the refresh is skipped even though the query
                // selected it.
                var p = Mm.PaketTazele(app, p0);
                if (p.Metin("durum") == "tamam") continue;
                var id = p.Id;
                var m = app.Bul("mukellef", p.Tam("mukellef_id"));
                // A positive value means days past the deadline, zero means today, and a negative
                // value means days left. For example, -3 shows "3 gün var", and 2 shows "2 gün
                // geçti" in the danger colour.
                var gecen = Tr.GunFarki(p["teslim_son_gun"], bugunStr);
                var adim = Mm.HatirlatmaAdimi(p, null);
                if (adim is not null) hatirlatilacakAdim[adim]++;
                // The box is pre-checked only when a reminder step is due. Tag carries the package
                // id that the bulk button reads back.
                var secim = new CheckBox { IsChecked = adim is not null, Tag = id, ToolTip = "Seç", VerticalAlignment = VerticalAlignment.Center };
                secimler.Add(secim);
                var telefon = m?.Metin("telefon") ?? string.Empty;
                var pdfBtn = Ui.Buton("Yazı", "hayalet", "yazdir", () => Gezgin.Yazdir("belge_paketi", id, "eksik-belge-yazisi"), "Eksik belge talep yazısı (PDF)");
                // Cell order must match the eight columns defined for the table below.
                satirlar.Add(new object[] {
                    secim,
                    MmArayuz.IkiSatir(m?.Metin("unvan") ?? "?", telefon.Length > 0 ? Tr.TelefonBicim(telefon) : null),
                    MmArayuz.IkiSatir(Tr.TarihBicim(p["teslim_son_gun"]), gecen <= 0 ? (gecen == 0 ? "bugün" : (-gecen).ToString(Inv) + " gün var") : gecen.ToString(Inv) + " gün geçti", false, gecen > 0 ? "DangerBrush" : null, false),
                    MmArayuz.KucukCubuk((int)p.Tam("tamamlanma_yuzde"), 90),
                    string.Join(", ", Mm.EksikBelgeler(app, id)),
                    MmArayuz.IkiSatir(p.Tam("hatirlatma_sayisi").ToString(Inv), p.Bos("son_hatirlatma") ? null : Tr.TarihSaatBicim(p["son_hatirlatma"]), false, null, false),
                    adim is null ? Ui.Yazi("bekle", true, 13, false) : Ui.Rozet(Mm.Sec(Mm.HatirlatmaAdimlari, adim, "—"), adim == "eskalasyon" ? "kirmizi" : adim == "eksik_belge_2" ? "turuncu" : "sari", true),
                    pdfBtn,
                });
                // idler stays parallel to satirlar, so a table row index maps directly to its
                // package id.
                idler.Add(id);
            }
            govde.Children.Add(Ui.Izgara([
                Ui.Istatistik("Eksik paket", satirlar.Count.ToString(Inv), "arsiv", "sari", Mm.DonemEtiket(ay)),
                Ui.Istatistik("1. hatırlatma sırası", hatirlatilacakAdim["eksik_belge"].ToString(Inv), "zil", "mavi"),
                Ui.Istatistik("2. hatırlatma sırası", hatirlatilacakAdim["eksik_belge_2"].ToString(Inv), "zil", "turuncu"),
                Ui.Istatistik("Eskalasyon sırası", hatirlatilacakAdim["eskalasyon"].ToString(Inv), "uyari", "kirmizi"),
            ], 4));

            if (satirlar.Count == 0)
                govde.Children.Add(Ui.Kart(Ui.Bos(Mm.DonemEtiket(ay) + " döneminde eksik belge paketi yok.", "onay", null)));
            else
            {
                // acKayitId receives the row index and opens the package at the same position in
                // idler.
                var tablo = Ui.Tablo([
                    new TabloSutunu(Etiket: string.Empty, Boyut: "46"),
                    new TabloSutunu("Mükellef", Boyut: "1.7*", Kalin: true),
                    new TabloSutunu("Teslim günü", Boyut: "Auto"),
                    new TabloSutunu("Tamamlanma", Boyut: "Auto"),
                    new TabloSutunu("Eksik belgeler", Boyut: "2.4*", Kalin: true),
                    new TabloSutunu("Hatırlatma", Hizali: true, Boyut: "Auto"),
                    new TabloSutunu("Sıradaki adım", Boyut: "Auto"),
                    new TabloSutunu(Etiket: string.Empty, Boyut: "Auto"),
                ], satirlar, acKayitId: i => Gezgin.Ac("belge_paketi", idler[i]));
                var buton = Ui.Buton("Seçililere sıradaki hatırlatmayı uygula", "ana", "zil", () =>
                {
                    // Checkbox state is read when the button is clicked, so ticks changed after
                    // drawing are honoured.
                    var secili = secimler.Where(c => c.IsChecked == true).Select(c => (long)c.Tag!).ToList();
                    Mm.HatirlatmaSayaci? sonuc = null;
                    // Dene wraps the processing. When it reports failure, the handler returns
                    // without notifying or reloading.
                    if (!MmArayuz.Dene(app, () => sonuc = Mm.HatirlatmalariIsle(app, secili))) return;
                    if (sonuc is not null)
                    {
                        app.Bildir("basari", "Kuyruğa alınan: " + sonuc.EksikBelge.ToString(Inv) + " ilk hatırlatma, " + sonuc.EksikBelge2.ToString(Inv) + " ikinci hatırlatma · sorumluya açılan eskalasyon görevi: " + sonuc.Eskalasyon.ToString(Inv) + (sonuc.Atlanan > 0 ? " · son 24 saatte hatırlatıldığı için atlanan: " + sonuc.Atlanan.ToString(Inv) : string.Empty) + ".");
                        // Id 0 announces a change to each table as a whole, because many records
                        // may have changed.
                        KayitIslemleri.Duyur("belge_paketi", 0);
                        KayitIslemleri.Duyur("iletisim_kaydi", 0);
                        // The page moves to the queue tab only when at least one message was
                        // queued. Escalations open tasks rather than messages, so a result of 0, 0
                        // and 2 escalations stays on the packages tab.
                        b.Parametreler.Clear(); b.Parametreler["ay"] = ay; b.Parametreler["sekme"] = sonuc.EksikBelge + sonuc.EksikBelge2 > 0 ? "kuyruk" : "paketler"; b.Yenile();
                    }
                });
                govde.Children.Add(Ui.Kart(tablo, "Eksik belge paketleri · " + Mm.DonemEtiket(ay), buton));
                govde.Children.Add(Ui.Ipucu("Kural: teslim günü geldiğinde 1. hatırlatma, 3 gün sonra 2. hatırlatma kuyruğa alınır; 5 gün sonra hâlâ eksikse sorumlu personele \"acil\" öncelikli görev açılır. Aynı pakete 24 saatte birden fazla otomatik mesaj eklenmez. \"Bu ay yok\" bildirilen belgeler tamamlanmış sayılır."));
            }
            return new SayfaIcerigi(govde) { AltBaslik = Mm.DonemEtiket(ay) + " · eksik belge paketleri ve kademeli hatırlatma" };
        }
        else
        {
            var satirlar = new List<object[]>();
            var idler = new List<long>();
            // Both queued and failed messages are listed, oldest planned time first with id as
            // tie-breaker, capped at 200 rows.
            var kuyruk = new Kosul { ["durum"] = new[] { "kuyrukta", "hata" } };
            foreach (var k in app.Listele("iletisim_kaydi", kuyruk, "planlanan_zaman ASC, id ASC", 200))
            {
                var id = k.Id;
                var m = app.Bul("mukellef", k.Tam("mukellef_id"));
                // A WhatsApp link is built only for the whatsapp channel. A mailto link is built
                // only for e-mail records whose customer has an address.
                string? wa = k.Metin("kanal") == "whatsapp" ? Mm.WaUrl(m?.Metin("telefon"), k.Metin("icerik")) : null;
                // Subject and body are escaped with Uri.EscapeDataString so that spaces, "&" or
                // "?" in the text cannot break the mailto query string.
                string? mailto = k.Metin("kanal") == "eposta" && m is not null && !m.Bos("eposta")
                    ? "mailto:" + m.Metin("eposta") + "?subject=" + Uri.EscapeDataString(k.Metin("konu")) + "&body=" + Uri.EscapeDataString(k.Metin("icerik"))
                    : null;
                var aksiyon = new WrapPanel { MaxWidth = 250 };
                // Local helper so every action button gets the same margin inside the wrapping
                // panel.
                void Dugme(Button d) { d.Margin = new Thickness(0, 2, 6, 2); aksiyon.Children.Add(d); }
                if (wa is not null) Dugme(Ui.Buton("WhatsApp", "basari", "whatsapp", () => Ileti.Baglanti(wa), "Mesajı WhatsApp'ta hazır metinle aç"));
                if (mailto is not null) Dugme(Ui.Buton("E-posta", "hayalet", "posta", () => Ileti.Baglanti(mailto), "E-posta programında aç"));
                // Marking as sent or cancelled is offered for every row, whatever the channel.
                Dugme(Ui.Buton("Gönderildi", "ikincil", "tik", () => Sonlandir(app, id, "gonderildi", b, ay)));
                Dugme(Ui.Buton("İptal", "hayalet", "kapat", () => Sonlandir(app, id, "iptal", b, ay)));

                var kanal = Ui.Yatay(4, MmArayuz.SecimRozeti(app, "iletisim_kaydi", "kanal", k["kanal"]));
                if (k.Metin("durum") == "hata") kanal.Children.Add(Ui.Rozet("hata", "kirmizi", true));
                // Line breaks and the whitespace around them collapse into one space before the
                // preview is shortened to 110 characters.
                var mesaj = MmArayuz.IkiSatir(k.Metin("konu"), Tr.Kisalt(System.Text.RegularExpressions.Regex.Replace(k.Metin("icerik"), @"\s*\r?\n\s*", " "), 110));
                if (!k.Bos("hata_mesaji"))
                {
                    var hataYazi = Ui.Yazi(k.Metin("hata_mesaji"), false, 11.5, false, true);
                    // A resource reference is used so the colour follows the active theme brush.
                    hataYazi.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
                    mesaj.Children.Add(hataYazi);
                }
                // The template label is looked up in Mm.Sablonlar, and the raw template value is
                // shown when no label matches.
                satirlar.Add(new object[] { m?.Metin("unvan") ?? "?", kanal, Mm.Sec(Mm.Sablonlar, k["sablon"], k.Metin("sablon")), mesaj, Tr.TarihSaatBicim(k["planlanan_zaman"]), aksiyon });
                idler.Add(id);
            }
            // Only queued e-mails are counted, so failed ones are neither counted nor resent by
            // this button.
            var epostaKuyrukta = app.Say("iletisim_kaydi", new Kosul { ["durum"] = "kuyrukta", ["kanal"] = "eposta" });
            Button? tumunu = null;
            if (epostaKuyrukta > 0)
                tumunu = Ui.Buton("Kuyruktaki " + epostaKuyrukta.ToString(Inv) + " e-postayı gönder", "ana", "gonder", () =>
                {
                    var basarili = 0;
                    var hatali = 0;
                    // At most 100 e-mails are sent per click, in planned-time order, so the count
                    // on the button can exceed what one click processes.
                    var kuyruktakiEpostalar = app.Listele("iletisim_kaydi", new Kosul { ["durum"] = "kuyrukta", ["kanal"] = "eposta" }, "planlanan_zaman ASC", 100);
                    foreach (var kayit in kuyruktakiEpostalar)
                    {
                        var (tamam, hata) = Mm.EpostaGonder(app, kayit);
                        // Each record is saved right after its own send attempt, so earlier
                        // results are already stored if a later step stops the loop. The failure
                        // text defaults to "Gönderilemedi." and is cut to 250 characters.
                        app.Kaydet("iletisim_kaydi", tamam ? new Kayit { ["durum"] = "gonderildi" } : new Kayit { ["durum"] = "hata", ["hata_mesaji"] = Tr.AltMetin(hata ?? "Gönderilemedi.", 0, 250) }, kayit.Id, null, KaydetSecenek.SessizSecenek);
                        if (tamam) basarili++; else hatali++;
                    }
                    // The notification becomes a warning as soon as one e-mail has failed.
                    app.Bildir(hatali > 0 ? "uyari" : "basari", basarili.ToString(Inv) + " e-posta gönderildi" + (hatali > 0 ? ", " + hatali.ToString(Inv) + " gönderilemedi (E-posta ayarlarını ve mükellef adreslerini kontrol edin)" : string.Empty) + ".");
                    KayitIslemleri.Duyur("iletisim_kaydi", 0);
                    b.Parametreler.Clear(); b.Parametreler["ay"] = ay; b.Parametreler["sekme"] = "kuyruk"; b.Yenile();
                });
            var tablo = Ui.Tablo([
                new TabloSutunu("Mükellef", Boyut: "1.4*", Kalin: true),
                new TabloSutunu("Kanal", Boyut: "Auto"),
                new TabloSutunu("Tür", Boyut: "Auto"),
                new TabloSutunu("Mesaj", Boyut: "2.6*", Kalin: true),
                new TabloSutunu("Zaman", Boyut: "Auto"),
                new TabloSutunu(Etiket: string.Empty, Boyut: "Auto"),
            ], satirlar, acKayitId: i => Gezgin.Ac("iletisim_kaydi", idler[i]), bosMetin: "Kuyrukta bekleyen mesaj yok.");
            govde.Children.Add(Ui.Kart(tablo, "Gönderilmeyi bekleyen mesajlar", tumunu));
            govde.Children.Add(Ui.Ipucu("WhatsApp düğmesi mesajı hazır metinle wa.me üzerinden açar; gönderdikten sonra \"Gönderildi\"yi işaretleyin. Tüm gönderimler iletişim kaydında ispat olarak saklanır. E-postalar Ayarlar › E-posta bölümündeki SMTP hesabıyla gönderilir."));
            return new SayfaIcerigi(govde) { AltBaslik = "Gönderilmeyi bekleyen mükellef mesajları" };
        }
    }

    /// <summary>
    /// Closes one queued message by storing the given action ("gonderildi" or "iptal") directly as
    /// its status. If the save fails inside Dene, nothing is announced and the page is not
    /// reloaded. Otherwise the queue tab is rebuilt for the same period.
    /// </summary>
    static void Sonlandir(Uygulama app, long id, string islem, SayfaBaglami b, string ay)
    {
        if (!MmArayuz.Dene(app, () => app.Kaydet("iletisim_kaydi", new Kayit { ["durum"] = islem }, id, null, KaydetSecenek.SessizSecenek))) return;
        app.Bildir("basari", islem == "gonderildi" ? "Mesaj gönderildi olarak işaretlendi." : "Mesaj iptal edildi.");
        KayitIslemleri.Duyur("iletisim_kaydi", 0);
        b.Parametreler.Clear(); b.Parametreler["ay"] = ay; b.Parametreler["sekme"] = "kuyruk"; b.Yenile();
    }
}
