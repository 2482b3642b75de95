/*
 * Keeps the restaurant table screen in step with the data and moves the cashier between the table
 * view and the order view. MasaGridTazele loads tables, open totals, "bill written" ids and
 * device-order ids, either from the offline snapshot or from the services. MasaGorunumHesapla then
 * turns those shared collections into each button's text and colours, and in department plan mode
 * they go to the floor plan instead. The entry methods (MasayaGir, RezervasyonlaAc and the dialog
 * openers) set the active table, bill and draft fields before SiparisPaneliniAc runs.
 * MasaPanelaDon clears those fields again.
 */
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;
using ElmeMex.Masaustu.Tanimlar;

namespace ElmeMex.Masaustu.Forms;

// ============================================================
//  RESTORAN PC POS — solda masa ızgarası; masaya dokunulunca
//  sağda sipariş paneli açılır.
// ============================================================
public sealed partial class RestoranPosForm : Form
{
    // ----------------- yardımcılar -----------------
    private (string Yazi, Color Renk, Color Alt) MasaGorunumHesapla(MasaTanim m)
    {
        // In all-departments view the department name comes first on its own line, so two tables
        // both numbered 5 read as "Bahçe\n5" and "Salon\n5".
        var yazi = _tumDepmanlar ? m.DepartmanAdi + "\n" + m.MasaNo : m.MasaNo;
        // The open total is shown only for an occupied table whose summed amount is above zero; an
        // occupied table with a zero total shows no amount line.
        if (m.Statu == MasaDurum.Dolu && _acikTutarlar.TryGetValue(m.Id, out var toplam) && toplam > 0)
            yazi += "\n" + toplam.ToString("N2", Tr) + " ₺";
        else if (m.Statu is MasaDurum.Kirli or MasaDurum.Rezerve or MasaDurum.KullanDisi)
            yazi += "\n" + (m.Statu == MasaDurum.Kirli ? "Kirli"
                          : m.Statu == MasaDurum.Rezerve ? "Rezerve" : "Kullanım Dışı");
        // The device marker needs both an occupied status and the id in _cihazdakiler, so a stale
        // id on a free table shows nothing.
        if (m.Statu == MasaDurum.Dolu && _cihazdakiler.Contains(m.Id)) yazi += "\nCİHAZDA";   // TSM — telefondan sipariş girildi
        // Text longer than 20 characters is cut to its first 19 plus an ellipsis: a 25-character
        // note shows 19 characters and "…", while one of exactly 20 is shown whole.
        // RezOverlayUygula writes the reservation hint into this field, so it appears here too.
        if (m.Aciklama.Length > 0) yazi += "\n" + (m.Aciklama.Length > 20 ? m.Aciklama[..19] + "…" : m.Aciklama);   // tanım açıklaması
        Color renk, alt;
        // The bill-written colours take priority over the status colours, and HesabiYazildi can
        // only be true for occupied tables.
        if (HesabiYazildi(m))                                      // hesap yazıldı, henüz ödenmemiş
            (renk, alt) = RestoranMasaGorsel.HesapYazildiRenkleri;
        else
            (renk, alt) = m.Statu switch
            {
                MasaDurum.Dolu     => (Color.FromArgb(217, 119,  6), Color.FromArgb(180,  95,  6)),
                MasaDurum.Kirli    => (Color.FromArgb(147,  51, 234), Color.FromArgb(107,  33, 168)),  // mor
                MasaDurum.Rezerve  => (Color.FromArgb(202, 138,   4), Color.FromArgb(146, 100,   4)),
                MasaDurum.KullanDisi => (Color.FromArgb(100, 116, 139), Color.FromArgb( 71,  85, 105)),
                _                  => (Color.FromArgb( 22, 163,  74), Color.FromArgb( 21, 128,  61)),
            };
        // The caller compares each of the three values with the button's current ones and assigns
        // only those that differ.
        return (yazi, renk, alt);
    }
    // Hesabı yazılmış ama henüz ödenmemiş masa — yalnız dolu masalarda anlamlı
    private bool HesabiYazildi(MasaTanim m) => m.Statu == MasaDurum.Dolu && _hesabiYazilanlar.Contains(m.Id);

    private void MasaGridTazele()
    {
        // Offline, every collection comes from the snapshot; with no snapshot the grid shows no
        // tables and no totals.
        if (OfflineSenkronServis.Cevrimdisi)
        {
            _masalar = _offlineSnap?.Masalar ?? new List<MasaTanim>();
            // A table's open total is the sum of its snapshot line amounts, so lines of 40 and 60
            // give 100.
            _acikTutarlar = (_offlineSnap?.AcikMasalar ?? new()).ToDictionary(a => a.MasaId,
                a => a.Satirlar.Sum(s => s.Tutar));
            // Both sets are emptied rather than kept, so no bill-written or device markers linger
            // from the last online refresh.
            _hesabiYazilanlar = new HashSet<int>();   // çevrimdışı: hesabı yazılmış ayrımı yok
            _cihazdakiler = new HashSet<int>();       // çevrimdışı: TSM tetiklenmiyor
        }
        else
        {
            // Virtual tables are included so that open ad-hoc tables also get buttons; -1 below
            // asks for every department.
            _masalar = RestoranTanimServis.Masalar(KayitDurum.Aktif, sanalDahil: true);
            // If the status query fails, the grid still draws with empty totals and markers
            // instead of raising an error.
            try { (_acikTutarlar, _hesabiYazilanlar) = AdisyonServis.AcikMasaDurumlari(_tumDepmanlar ? -1 : _aktifDepId); }
            catch { _acikTutarlar = new(); _hesabiYazilanlar = new(); }
            try { _cihazdakiler = TsmSenkronServis.CihazdakiMasalar(_tumDepmanlar ? -1 : _aktifDepId); }   // TSM — telefondan sipariş besleyicisi
            catch { _cihazdakiler = new(); }
            // This must run after _masalar is reloaded, because it changes Statu and Aciklama on
            // those objects and the scope filter below must see the result.
            RezOverlayUygula();
        }
        // The scope is taken after the reservation overlay, so status filters already count
        // reserved tables.
        var kapsam = AktifKapsamMasalar();
        DurumFiltreleriGuncelle();
        // Kroki modu — departman seçiliyken plan paneli masalar ve plan nesneleriyle doldurulur.
        if (_masaPlan != null && !_tumDepmanlar)
        {
            // The plan fills the container itself, so container scrolling is turned off.
            _masaGrid.Visible = false;
            // In plan mode the plan fills the container, so the grid is hidden and container
            // scrolling is off.
            _masaPlan.Visible = true;
            _masaKapPanel.AutoScroll = false;
            List<RestoranPlanNesne> plan;
            // If the plan objects cannot be loaded, the plan is drawn with tables only.
            try { plan = RestoranPlanNesneServis.Listele(_aktifDepId); } catch { plan = new(); }
            // The plan receives the totals and bill-written set, but not the device set.
            _masaPlan.Ayarla(kapsam, plan, _acikTutarlar, _hesabiYazilanlar);
            return;
        }
        // Grid mode: the plan is hidden if it exists and scrolling is turned back on for a grid
        // taller than the panel.
        if (_masaPlan != null) _masaPlan.Visible = false;
        _masaGrid.Visible = true;
        _masaKapPanel.AutoScroll = true;
        // Buton düzeni SABİT: önce mevcut butonlar masa ID'siyle eşleştirilip (yeni ad/renk/sıra
        // uygulanır), hiç eşleşmeyenler silinir, eksik kalanlar eklenir — flickering (tüm
        // butonları silip yeniden yaratmak) olmaz.
        var mevcut = _masaGrid.Controls.OfType<PosButton>()
            .Where(b => b.Tag is int).ToDictionary(b => (int)b.Tag!);
        // Ids in the current scope; any button whose Tag id is not among them is removed below.
        var kalacaklar = new HashSet<int>(kapsam.Select(m => m.Id));
        foreach (var (butonId, btn) in mevcut)
            if (!kalacaklar.Contains(butonId)) _masaGrid.Controls.Remove(btn);
        int sira = 0;
        foreach (var m in kapsam)
        {
            var (yazi, renk, alt) = MasaGorunumHesapla(m);
            // An existing button is updated in place, so its Click handler and position stay
            // valid.
            if (mevcut.TryGetValue(m.Id, out var btn))
            {
                if (btn.Text != yazi) btn.Text = yazi;
                if (btn.Renk != renk) btn.Renk = renk;
                if (btn.RenkAlt != alt) btn.RenkAlt = alt;
                btn.YaziciSimgesi = HesabiYazildi(m); // hesap yazıldı göstergesi
            }
            else
            {
                // A local copy gives each handler its own id.
                var masaId = m.Id;   // kapanış yakalama — döngü değişkeni değil
                btn = new PosButton
                {
                    Text = yazi, Size = new Size(MasaBtnGenislikVarsayilan, MasaBtnYukseklikVarsayilan), Margin = new Padding(6),
                    Yaricap = 10, Renk = renk, RenkAlt = alt,
                    Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                    Tag = masaId,   // tüm departmanlar modunda aynı masa numarası iki depta — Tag'de ID
                    YaziciSimgesi = HesabiYazildi(m),
                };
                // At click time the table is looked up again by id, so the latest refreshed object
                // is used; if it has vanished from _masalar, the click does nothing.
                btn.Click += (_, _) => { var mm = _masalar.FirstOrDefault(x => x.Id == masaId); if (mm != null) MasayaGir(mm); };
                _masaGrid.Controls.Add(btn);
            }
            // Child order is made to follow the scope order, and SetChildIndex is called only when
            // the index differs, to avoid needless relayout.
            if (_masaGrid.Controls.GetChildIndex(btn) != sira) _masaGrid.Controls.SetChildIndex(btn, sira);
            sira++;
        }
        // Sizing is applied after all buttons are added, removed and ordered.
        MasaGridBuyukluguUygula();
    }

    // ----------------- masa paneli <-> sipariş paneli -----------------
    private void MasaPanelaDon()
    {
        // All order-side state is cleared, so the next table never inherits the bill, reservation
        // or return/treat/waste mode of the previous one.
        _aktifMasa = null;
        _aktifAdisyon = null;
        _bekleyenRezId = null;
        _iadeModu = _ikramModu = _zayiModu = false;
        _adetTamponu = null;
        // The grid is refreshed before it is shown, so totals changed in the order panel appear at
        // once.
        MasaGridDoldur();
        _siparisPanel.Visible = false;
        _masaPanel.Visible = true;
        // The null-conditional call lets this run when no customer display is attached.
        _musteri?.Karsilama();   // çift ekran — boş masaya dönüş = karşılama
    }

    private void MasayaGir(MasaTanim masa)
    {
        _aktifMasa = masa;
        _bekleyenRezId = null;
        // Draft lines are cleared before any branch, including the offline refusal.
        _taslakSatirlar.Clear();
        if (OfflineSenkronServis.Cevrimdisi)
        {
            // Yeni masa açmak REST çağrısı ister — çevrimdışı yalnız zaten açık masalar yönetilir.
            var ac = _offlineSnap?.AcikMasalar.FirstOrDefault(a => a.MasaId == masa.Id);
            // Offline, only tables with an open bill in the snapshot can be entered; any other
            // table is refused and the active table is cleared.
            if (ac == null)
            {
                Mesaj.Uyari(this, "Bu masa offline modda açılamaz — yalnız bağlantı varken " +
                                  "zaten açık olan masalara işlem yapılabilir. Bağlantı geri gelince yeniden deneyin.",
                                  "CyvoDor");
                _aktifMasa = null;
                return;
            }
            _aktifAdisyon = ac.Baslik;
            SiparisPaneliniAc();
            return;
        }
        // Online, an existing open bill goes straight to the order panel; a null result means the
        // table is empty.
        var acik = AdisyonServis.AcikAdisyonGetir(masa.Id);
        if (acik == null)
        {
            // Boş masa + yaklaşan rezervasyon → önce masasına gelen kişiyi kontrol et
            if (_rezOverlay.TryGetValue(masa.Id, out var rezV))
            {
                var mesaj = $"Bu masa rezerveli:\n\n{rezV.AdSoyad}  —  {rezV.Kisi} kişi\n" +
                            $"Saat {rezV.Baslangic:HH:mm}-{rezV.Bitis:HH:mm}   Masa {rezV.MasaNolar}\nTel: {rezV.Telefon}";
                if (rezV.Aciklama.Length > 0) mesaj += "\nNot: " + rezV.Aciklama;
                // Yes seats the reservation, No continues as a walk-in, and any other result
                // cancels.
                var dR = Mesaj.UcSecenek(this, mesaj, "Masaya Oturt", "Başka Müşteri", "Vazgeç", "Rezervasyon");
                if (dR == DialogResult.Yes) { RezervasyonlaAc(masa, rezV); return; }   // Evet = Masaya Oturt
                if (dR != DialogResult.No) { _aktifMasa = null; return; }              // Vazgeç/pencere kapalı
                // No = Başka Müşteri → normal akış
            }
            using var f = new RestoranMasaIslemDialog(masa);
            f.ShowDialog(this);
            // If the dialog did not open a new bill, the active table is cleared and the grid is
            // refreshed.
            if (!f.YeniAdisyonAcildi) { _aktifMasa = null; MasaGridDoldur(); return; }
            _taslakKisi = f.GirilenKisi;
            _taslakNot = f.GirilenNot;
            _taslakMilliyet = f.GirilenMilliyet;
            // A null bill makes the order panel work on a draft using the person count, note and
            // nationality from the dialog.
            _aktifAdisyon = null;   // henüz kaydedilmedi
            SiparisPaneliniAc();
        }
        else { _aktifAdisyon = acik; SiparisPaneliniAc(); }
    }

    // ----------------- bekletilen siparişler -----------------
    private void BekletilenGoster()
    {
        if (OfflineEngelli("Bekletilen")) return;
        List<AdisyonBaslik> liste;
        try { liste = AdisyonServis.BekletilenMasalar(); }
        catch (Exception ex) { Mesaj.Hata(this, "Bekletilen siparişler okunamadı:\n" + ex.Message, "CyvoDor"); return; }
        if (liste.Count == 0)
        {
            Mesaj.Bilgi(this, "Şu an bekletilen sipariş yok.", "CyvoDor");
            return;
        }
        var secilen = RestoranBekletilenDialog.Sec(this, liste);
        if (secilen == null) return;
        // Aynı kapak numarası farklı departmanlarda olabilir (12. Kat vs Bahçe) — depId şart.
        var hedef = _masalar.FirstOrDefault(m => m.MasaNo == secilen.MasaNo && m.DepartmanId == secilen.DepId);
        if (hedef == null)
        {
            Mesaj.Uyari(this, $"Bu adisyonun masası bulunamadı (silinmiş olabilir).", "CyvoDor");
            return;
        }
        // The bill's department becomes active before entering the table, so the highlighted tab
        // matches.
        _aktifDepId = hedef.DepartmanId;
        SalonSekmeVurgula();
        MasayaGir(hedef);   // masada açık adisyon olduğundan direkt panele gider
    }

    // ----------------- gün sonu -----------------
    private void GunSonuAc()
    {
        if (OfflineEngelli("Gün Sonu")) return;
        // Entry needs full authority or an active waiter whose GunSonuAl is true; with no active
        // waiter, only full authority passes.
        if (!Oturum.Yetki.TamYetki && RestoranOturum.AktifGarson?.GunSonuAl != true)
        {
            Mesaj.Uyari(this, "Gün sonu raporunu görme yetkiniz yok (Garson Tanım → \"Gün Sonu Alabilir\").", "CyvoDor");
            return;
        }
        // "Restoran Program Tarihini Kullan" açıkken iş günü PTARIH'ten gelir; kapalıyken takvim bugün.
        var raporGunu = ParamServis.Bool("Restoran Program Tarihini Kullan", false)
                      ? (RestoranGunSonuServis.PtarihOku() ?? DateTime.Today)
                      : DateTime.Today;
        // The chosen business day goes to the report form, which is disposed after its modal run.
        using var frm = new RestoranGunSonuRaporForm(raporGunu);
        frm.ShowDialog(this);
    }

    // PTARIH açıkken: iş günü bugünden eskiyse gün sonu yapılmamış uyar ve ekrana götür.
    private void GunSonuAtlanmisMiKontrol()
    {
        // This returns silently when offline, when the parameter is off, when reading the date
        // fails or gives null, or when the date is today or later. Only an earlier date, such as
        // yesterday, leads to the prompt.
        if (OfflineSenkronServis.Cevrimdisi) return;
        if (!ParamServis.Bool("Restoran Program Tarihini Kullan", false)) return;
        DateTime? ptarih;
        try { ptarih = RestoranGunSonuServis.PtarihOku(); } catch { return; }
        if (ptarih is null || ptarih.Value.Date >= DateTime.Today) return;
        if (Mesaj.Onay(this,
                $"Gün sonu yapılmamış Tarih: {ptarih.Value:dd.MM.yyyy}\n\n" +
                "Gün Sonu ekranına gidilsin mi?", "CyvoDor"))
            GunSonuAc();
    }

    // ----------------- masa aktar -----------------
    private void MasaAktarAc()
    {
        if (OfflineEngelli("Masa Aktar")) return;
        using var frm = new RestoranMasaAktarForm();
        frm.ShowDialog(this);
        // The grid is refreshed after the transfer dialog, whatever its result.
        MasaGridDoldur();
    }

    // ----------------- masa butonları -----------------
    private void YeniMasaTikla()
    {
        if (OfflineEngelli("Yeni Masa")) return;
        // A new virtual table needs a department to belong to.
        if (_departmanlar.Count == 0)
        {
            Mesaj.Uyari(this, "Önce en az bir salon/departman tanımlanmalı.", "CyvoDor");
            return;
        }
        var masaNo = MetinGirDialog.Sor(this, "Yeni Masa",
            "Masa adı/numarasını yazın — harf/rakam serbest, önceden tanımlı olması gerekmez.",
            "", 40, true)?.Trim();
        // A cancelled or blank entry does nothing.
        if (string.IsNullOrWhiteSpace(masaNo)) return;
        // The match is case-insensitive within the active department, so typing "a5" opens an
        // existing "A5" instead of creating a duplicate.
        var mevcut = _masalar.FirstOrDefault(m => m.DepartmanId == _aktifDepId
                     && string.Equals(m.MasaNo, masaNo, StringComparison.OrdinalIgnoreCase));
        if (mevcut != null) { MasayaGir(mevcut); return; }
        // An unknown name becomes an unsaved virtual table with Id 0 in the active department.
        MasayaGir(new MasaTanim
        {
            Id = 0,
            Sanal = true,
            MasaNo = masaNo,
            DepartmanId = _aktifDepId,
            KisiSayisi = 1,
            DepartmanAdi = _departmanlar.FirstOrDefault(d => d.Id == _aktifDepId)?.Adi ?? "",
        });
    }

    // ----------------- rezervasyonlar -----------------
    private void RezervasyonlarAc()
    {
        if (OfflineEngelli("Rezervasyon")) return;
        RestoranRezervasyon? oturtulacak;
        MasaTanim? masa;
        try
        {
            using var frm = new RestoranRezervasyonForm(restoranMod: true);
            frm.ShowDialog(this);
            oturtulacak = frm.OturtulacakRez;
        }
        catch (Exception ex)
        {
            Mesaj.Hata(this, "Rezervasyon ekranı açılamadı — Servis → DB Bakım çalıştırıldı mı?\n\n" + ex.Message, "CyvoDor");
            return;
        }
        // Setting the time to MinValue makes RezOverlayUygula reload at once, since more than 60
        // seconds will have passed.
        _rezOverlayZaman = DateTime.MinValue;   // badge/overlay yenile
        MasaGridDoldur();                       // rezerve işareti hemen
        if (oturtulacak == null) return;
        // Virgüllü çok masa → boş olan ilk masaya; doluysa düz uyarı
        masa = oturtulacak.MasaIdler.Select(id => _masalar.FirstOrDefault(m => m.Id == id))
               .FirstOrDefault(m => m != null && AdisyonServis.AcikAdisyonGetir(m.Id) == null);
        if (masa == null)
        {
            Mesaj.Uyari(this, "Rezervasyonun masası (" + oturtulacak.MasaNolar +
                              ") şu an dolu ya da bulunamadı.\nMasayı boşaltın ya da rezervasyonu Düzelt ile başka bir masaya alın.",
                              "CyvoDor");
            return;
        }
        RezervasyonlaAc(masa, oturtulacak);
    }
    private void RezervasyonlaAc(MasaTanim masa, RestoranRezervasyon rez)
    {
        _aktifMasa = masa;
        _taslakSatirlar.Clear();
        // The person count is at least 1, so a reservation with 0 people drafts 1.
        _taslakKisi = Math.Max(1, rez.Kisi);
        // Trim drops the trailing space left when the phone number is empty.
        _taslakNot = ("Rez: " + rez.AdSoyad + " " + rez.Telefon).Trim();
        _taslakMilliyet = "TR";
        _aktifAdisyon = null;
        // The pending reservation id stays set until MasaPanelaDon or MasayaGir clears it.
        _bekleyenRezId = rez.Id;
        SiparisPaneliniAc();
    }
    private void RezOverlayUygula()
    {
        // Reservation data is fetched at most once every 60 seconds; refreshes in between reuse
        // the cached overlay.
        if (DateTime.Now - _rezOverlayZaman > TimeSpan.FromSeconds(60))
        {
            int bugun = 0;
            try
            {
                _rezOverlay = RestoranRezervasyonServis.YaklasanMasaRezervasyonlari();
                bugun = RestoranRezervasyonServis.BugunBekleyenSayisi();
            }
            catch { _rezOverlay = new(); }   // tablo kurulu değilse sessiz geç
            _rezOverlayZaman = DateTime.Now;
            if (_rezBtn != null) _rezBtn.Text = bugun > 0 ? $"Rezervasyon\n({bugun} bugün)" : "Rezervasyon";
        }
        // Only empty tables become reserved; occupied, dirty or out-of-service tables keep their
        // status.
        foreach (var m in _masalar)
            if (m.Statu == MasaDurum.Bos && _rezOverlay.TryGetValue(m.Id, out var rz))
            {
                m.Statu = MasaDurum.Rezerve;
                m.Aciklama = $"{rz.Baslangic:HH:mm} {rz.AdSoyad} ({rz.Kisi})";   // chip üstünde ipucu — tarih gösterilmez
            }
    }

    // ----------------- işlem menüsü -----------------
    private void IslemMenuAc()
    {
        if (OfflineEngelli("İşlem Menü")) return;
        using var frm = new RestoranIslemMenuForm();
        frm.ShowDialog(this);
        // "Parabirimi Ayarları" anlık uygulansın; sepet yazıları da tazelenir
        try { _kurlar = SatisServis.KurGetir(); } catch { }
        // The cart is redrawn only while the order panel is visible.
        if (_siparisPanel.Visible) SepetYenile();
    }
}
