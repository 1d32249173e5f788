/*
 * Runs the daily follow-up on a freshly loaded demo application. It checks that the run queues a
 * reminder for an overdue package, stores a package whose items were all received as complete, and
 * does nothing on a second run the same day.
 */
using CY.Veri;
using Xunit;

namespace MusavirMasa.Tests;

/// <summary>Programın günlük takip otomatiği (d.Gunluk → Mm.HatirlatmalariIsle), çerçevenin günlük çalıştırıcısıyla.</summary>
public class GunlukTakipTestleri
{
    [Fact]
    public void Gunluk_takip_gunde_bir_kez_calisir_ve_vadesi_gelen_hatirlatmayi_kuyruga_alir()
    {
        // Uses its own demo copy instead of the shared fixture, because it changes packages and
        // runs the daily job.
        using var g = new GeciciUygulama(true);
        var app = g.App;
        var acik = app.Listele("belge_paketi", new Kosul { ["durum !="] = "tamam" }, "id ASC", 2);
        var p = acik[0];
        // Moving the deadline to yesterday and clearing the reminder fields makes this package due
        // for exactly one reminder; the test needs at least two open packages in the demo data.
        app.Db.Guncelle("belge_paketi", new Kayit { ["teslim_son_gun"] = Tr.TarihEkle(Tr.Bugun(), -1, "day"), ["hatirlatma_sayisi"] = 0, ["son_hatirlatma"] = null }, p.Id);
        // The second package's items are received outside a save: the run stores it as complete.
        app.Db.Sorgu("UPDATE `belge_paketi_kalem` SET `kalem_durum` = 'alindi' WHERE `belge_paketi_id` = ?", new object[] { acik[1].Id });
        int Kuyrukta() => app.Say("iletisim_kaydi", new Kosul { ["ilgili_varlik"] = "belge_paketi", ["ilgili_id"] = p.Id, ["durum"] = "kuyrukta" });
        Assert.Equal(0, Kuyrukta());

        Assert.True(app.GunlukIsleriCalistir());
        Assert.Equal(1, Kuyrukta());
        Assert.Equal(1, app.Bul("belge_paketi", p.Id)!.Tam("hatirlatma_sayisi"));
        Assert.Equal(Tr.Bugun(), app.Ayar("son_gunluk_calisma"));
        var q = app.Bul("belge_paketi", acik[1].Id)!;
        Assert.Equal(("tamam", 100L, Tr.Bugun()), (q.Metin("durum"), q.Tam("tamamlanma_yuzde"), q.Metin("tamamlanma_tarihi")));

        var mesajlar = app.Say("iletisim_kaydi");
        Assert.False(app.GunlukIsleriCalistir());
        Assert.Equal(mesajlar, app.Say("iletisim_kaydi"));
    }
}
