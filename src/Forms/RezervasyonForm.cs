/*
 * Handles the create, edit and listing screens for pitch reservations and maintenance blocks. The
 * card form fills its controls in Yukle, either from an existing reservation or from a grid slot
 * and pitch passed to the constructor. While the user types a customer name, a 400 ms debounced
 * search runs and picks the customer account automatically when there is exactly one match. Kaydet
 * checks the times and pitch rules, resolves the account through CariIdCoz (which may open a new
 * one), then saves through HaliSahaServis. The list form loads rows from the same service, filters
 * and colours them, opens the account form for both edit and detail, and cancels reservations
 * instead of deleting them.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.HaliSaha;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Rezervasyon rezervasyon/kayıt formu.</summary>
public sealed class RezervasyonKartForm : BaseKartForm
{
    /// <summary>
    /// A null value means a new record; it selects the title, the Yukle branch and an Id of 0 in
    /// Kaydet.
    /// </summary>
    readonly Rezervasyon? _r;
    readonly List<SahaTanim> _sahalar;
    readonly int? _onSahaId;       // ızgaradan tıklanan (boş) hücrenin sahası
    /// <summary>
    /// When set, this is the start of a new record in place of the rounded current time.
    /// </summary>
    readonly DateTime? _onBaslangic;
    readonly ComboBox _saha;
    readonly DateTimePicker _tarih, _baslangic, _bitis;
    readonly CheckBox _blokajMi;
    readonly Label _musteriAdiEtiket;
    readonly TextBox _musteriAdi, _musteriTel, _aciklama;
    readonly PosButton _cariSecBtn;

    /// <summary>Canlı aramadan ya da Cari Seç dialogundan seçilen cari.</summary>
    Cari? _cariSecili;
    /// <summary>Kayıt, cariyle eşleşmiş bir kayıttan yüklendi — isim aynı kaldıysa cariId korunur.</summary>
    int? _mevcutCariId;
    /// <summary>
    /// The name used as the baseline in Musteri_TextChanged: while the trimmed text still equals
    /// it, _mevcutCariId is kept.
    /// </summary>
    string _ilkYuklenenAd = "";
    /// <summary>
    /// Acts as a debounce: each keystroke stops the timer and starts it again, so the search runs
    /// only 400 ms after typing pauses. Yukle disposes it together with the form.
    /// </summary>
    readonly System.Windows.Forms.Timer _cariAramaBekle = new() { Interval = 400 };
    /// <summary>
    /// Set while CariSecTikla writes the chosen name, so TextChanged does not clear the selected
    /// account or start a new search.
    /// </summary>
    bool _programatikYazim;

    public RezervasyonKartForm(Rezervasyon? r, List<SahaTanim> sahalar,
        int? onSahaId = null, DateTime? onBaslangic = null)
    {
        _r = r;
        _sahalar = sahalar;
        _onSahaId = onSahaId;
        _onBaslangic = onBaslangic;
        _saha = TanimUi.Combo(300);
        _tarih = new DateTimePicker
        {
            Format = DateTimePickerFormat.Short, Width = 160,
            Font = new System.Drawing.Font("Segoe UI", 10),
        };
        _baslangic = new DateTimePicker
        {
            Format = DateTimePickerFormat.Time, ShowUpDown = true, Width = 120,
            Font = new System.Drawing.Font("Segoe UI", 10),
        };
        _bitis = new DateTimePicker
        {
            Format = DateTimePickerFormat.Time, ShowUpDown = true, Width = 120,
            Font = new System.Drawing.Font("Segoe UI", 10),
        };
        _blokajMi = new CheckBox
        {
            Text = "Arıza / Bakım Blokajı (müşteri değil — saha bu aralıkta kapalı sayılır)",
            AutoSize = true, ForeColor = UiTema.Metin,
            Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold),
        };
        _musteriAdiEtiket = new Label
        {
            Text = "Müşteri Adı", AutoSize = true, ForeColor = UiTema.Metin,
            Font = new System.Drawing.Font("Segoe UI", 9.5F),
        };
        _musteriAdi = TanimUi.Kutu(230);
        _cariSecBtn = new PosButton
        {
            Text = "Cari Seç…", Size = new System.Drawing.Size(120, 30), Yaricap = 6,
            Renk = UiTema.GriButon, UstMetin = UiTema.GriButonMetin,
            Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold),
        };
        _musteriTel = TanimUi.Kutu(220);
        _aciklama = new TextBox
        {
            Multiline = true, Size = new System.Drawing.Size(460, 60),
            Font = new System.Drawing.Font("Segoe UI", 10),
            BorderStyle = BorderStyle.FixedSingle,
        };
        ClientSize = new System.Drawing.Size(620, 480);
    }

    protected override string EkranBaslik =>
        _r is null ? "Yeni Rezervasyon" : "Rezervasyon Düzelt";

    /// <summary>
    /// Lays out fixed pixel rows at y 100, 142, 184 and 268 between the TanimUi.Satir rows 0, 1 and
    /// 5. The control event handlers are attached here, not in the constructor.
    /// </summary>
    protected override Control Govde()
    {
        var govde = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(govde, "Saha", _saha, 0);
        TanimUi.Satir(govde, "Tarih", _tarih, 1);

        var satirSaat = 100;
        govde.Controls.Add(new Label
        {
            Text = "Saat", AutoSize = true, Location = new System.Drawing.Point(16, satirSaat + 4),
            ForeColor = UiTema.Metin, Font = new System.Drawing.Font("Segoe UI", 9.5F),
        });
        _baslangic.Location = new System.Drawing.Point(150, satirSaat);
        govde.Controls.Add(_baslangic);
        govde.Controls.Add(new Label
        {
            Text = "—", AutoSize = true, Location = new System.Drawing.Point(278, satirSaat + 4),
            ForeColor = UiTema.Metin, Font = new System.Drawing.Font("Segoe UI", 9.5F),
        });
        _bitis.Location = new System.Drawing.Point(300, satirSaat);
        govde.Controls.Add(_bitis);

        var satirBlokaj = 142;
        _blokajMi.Location = new System.Drawing.Point(150, satirBlokaj + 2);
        _blokajMi.CheckedChanged += (_, _) => BlokajGorunumGuncelle();
        govde.Controls.Add(_blokajMi);

        var satirMusteri = 184;
        _musteriAdiEtiket.Location = new System.Drawing.Point(16, satirMusteri + 4);
        govde.Controls.Add(_musteriAdiEtiket);
        _musteriAdi.Location = new System.Drawing.Point(150, satirMusteri);
        govde.Controls.Add(_musteriAdi);
        _cariSecBtn.Location = new System.Drawing.Point(386, satirMusteri - 1);
        _cariSecBtn.Click += (_, _) => CariSecTikla();
        govde.Controls.Add(_cariSecBtn);
        _musteriAdi.TextChanged += Musteri_TextChanged;
        // The timer stops itself first, so each pause in typing leads to one search and not a
        // repeat every 400 ms.
        _cariAramaBekle.Tick += (_, _) => { _cariAramaBekle.Stop(); CariCanliAra(); };
        TanimUi.Satir(govde, "Müşteri Telefon", _musteriTel, 5);

        var satirAciklama = 268;
        govde.Controls.Add(new Label
        {
            Text = "Açıklama", AutoSize = true, Location = new System.Drawing.Point(16, satirAciklama + 4),
            ForeColor = UiTema.Metin, Font = new System.Drawing.Font("Segoe UI", 9.5F),
        });
        _aciklama.Location = new System.Drawing.Point(150, satirAciklama);
        govde.Controls.Add(_aciklama);
        return govde;
    }

    /// <summary>Blokaj seçiliyse form dili "Müşteri Adı" → "Sebep/Açıklama"ya döner, telefon silinir.</summary>
    void BlokajGorunumGuncelle()
    {
        _musteriAdiEtiket.Text = _blokajMi.Checked ? "Sebep/Açıklama" : "Müşteri Adı";
        _musteriTel.Enabled = !_blokajMi.Checked;
        _cariSecBtn.Visible = !_blokajMi.Checked;
        // The phone is cleared only when blocking is turned on; turning it off does not bring back
        // the old number.
        if (_blokajMi.Checked) _musteriTel.Text = "";
    }

    protected override void Yukle()
    {
        foreach (var s in _sahalar) _saha.Items.Add(s);
        // Dates more than five years in the past cannot be picked.
        _tarih.MinDate = DateTime.Today.AddYears(-5);
        Disposed += (_, _) => _cariAramaBekle.Dispose();
        if (_r is null)
        {
            // For example, 18:10 rounds to 18:30, and the default end is one hour later, 19:30.
            var slot = _onBaslangic ?? RoundToNextHalfHour(DateTime.Now);
            _tarih.Value = slot.Date;
            _baslangic.Value = slot;
            _bitis.Value = slot.AddHours(1);
            if (_onSahaId is { } sa)
                foreach (SahaTanim s in _saha.Items)
                    if (s.Id == sa) { _saha.SelectedItem = s; break; }
            // If no pitch was passed or none matched, the first pitch is selected so that Kaydet
            // has one.
            if (_saha.SelectedItem is null && _saha.Items.Count > 0) _saha.SelectedIndex = 0;
            BlokajGorunumGuncelle();
        }
        else
        {
            foreach (SahaTanim s in _saha.Items)
                if (s.Id == _r.SahaId) { _saha.SelectedItem = s; break; }
            _tarih.Value = _r.Tarih;
            _baslangic.Value = _r.Baslangic;
            _bitis.Value = _r.Bitis;
            _blokajMi.Checked = _r.Durum == RezervasyonDurum.Arizali;
            // The account id and baseline name are set before the name text. The TextChanged event
            // that this text triggers then sees an unchanged name and keeps _mevcutCariId, though
            // it still starts a live search when the name has at least two characters.
            _mevcutCariId = _r.CariId;
            _ilkYuklenenAd = _r.MusteriAdi;
            _musteriAdi.Text = _r.MusteriAdi;
            _musteriTel.Text = _r.MusteriTel;
            _aciklama.Text = _r.Aciklama;
            // Called again so the labels match the loaded status even if CheckedChanged did not
            // fire.
            BlokajGorunumGuncelle();
            if (_r.Durum == RezervasyonDurum.Arizali)
                DurumYaz("Bu bir arıza/bakım blokajı kaydı.");
            else if (_r.Durum != RezervasyonDurum.Rezerve)
                DurumYaz("Bu rezervasyon " + (_r.Durum == RezervasyonDurum.Oynaniyor ? "oynanıyor" : "kapandı") +
                    " durumunda — yalnız bilgi alanları değiştirilebilir.");
        }
    }

    /// <summary>Müşteri adı elle değiştiğinde önceki cari seçimi düşer; ad ilk yüklenenden farklıysa
    /// <see cref="_mevcutCariId"/> da kaldırılır ve gecikmeli canlı cari araması başlatılır.</summary>
    void Musteri_TextChanged(object? sender, EventArgs e)
    {
        // Blocking reasons are not customer names, so no account search runs for them.
        if (_programatikYazim || _blokajMi.Checked) return;
        // Trimmed comparison: changing "Ali" to "Ali " keeps the loaded account id, but changing
        // it to "Alim" drops it.
        if (_musteriAdi.Text.Trim() != _ilkYuklenenAd.Trim()) _mevcutCariId = null;
        // Any edit drops an account chosen by search or dialog; Kaydet then falls back to
        // _mevcutCariId or asks the user.
        _cariSecili = null;
        CariButonGoster(0);
        _cariAramaBekle.Stop();
        // With fewer than two characters the timer stays stopped and the button stays grey.
        if (_musteriAdi.Text.Trim().Length >= 2) _cariAramaBekle.Start();
    }

    void CariCanliAra()
    {
        string aranan = _musteriAdi.Text.Trim();
        if (aranan.Length < 2) return;
        List<Cari> sonuc;
        // A search failure is ignored; the button stays in the grey state set by TextChanged.
        try { sonuc = CariServis.Ara(aranan); }
        catch { return; }
        // Only a single match is chosen automatically, and the phone is filled only if the user
        // left it empty. With several matches only the count is shown, and the user must pick one
        // through Cari Seç.
        if (sonuc.Count == 1)
        {
            _cariSecili = sonuc[0];
            if (_musteriTel.Text.Trim().Length == 0) _musteriTel.Text = sonuc[0].Gsm;
        }
        CariButonGoster(sonuc.Count);
    }

    /// <summary>
    /// Shows a green tick with the account code when one result is selected, amber with the count
    /// when there are several, and grey otherwise. A count of 1 with no selected account also gives
    /// grey.
    /// </summary>
    void CariButonGoster(int sonucSayisi)
    {
        if (sonucSayisi == 1 && _cariSecili is not null)
        {
            _cariSecBtn.Text = "✓ " + _cariSecili.Kodu;
            _cariSecBtn.Renk = Color.FromArgb(22, 163, 74);
            _cariSecBtn.RenkAlt = Color.FromArgb(21, 128, 61);
            _cariSecBtn.UstMetin = Color.White;
        }
        else if (sonucSayisi > 1)
        {
            _cariSecBtn.Text = $"{sonucSayisi} Sonuç";
            _cariSecBtn.Renk = Color.FromArgb(217, 119, 6);
            _cariSecBtn.RenkAlt = Color.FromArgb(180, 95, 6);
            _cariSecBtn.UstMetin = Color.White;
        }
        else
        {
            _cariSecBtn.Text = "Cari Seç…";
            _cariSecBtn.Renk = UiTema.GriButon;
            _cariSecBtn.RenkAlt = null;
            _cariSecBtn.UstMetin = UiTema.GriButonMetin;
        }
    }

    void CariSecTikla()
    {
        // The dialog opens pre-filtered by the trimmed name, or unfiltered when the name is empty.
        using var dlg = new OdemeForm.CariSecDialog(_musteriAdi.Text.Trim().Length > 0 ? _musteriAdi.Text.Trim() : null);
        // Cancelling the dialog, or confirming with nothing selected, leaves the current state as
        // it is.
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Secili is null) return;
        _cariSecili = dlg.Secili;
        // Stops a search that is still pending so it cannot overwrite the selection made in the
        // dialog.
        _cariAramaBekle.Stop();
        _programatikYazim = true;
        _musteriAdi.Text = dlg.Secili.Aciklama;
        _musteriTel.Text = dlg.Secili.Gsm;
        _programatikYazim = false;
        // The chosen account's name becomes the new baseline for the trimmed-name comparison in
        // Musteri_TextChanged.
        _ilkYuklenenAd = _musteriAdi.Text;
        CariButonGoster(1);
    }

    static DateTime RoundToNextHalfHour(DateTime t)
    {
        // Seconds are dropped and the time always moves forward: 18:00 and 18:29 become 18:30, and
        // 18:30 becomes 19:00.
        int add = t.Minute < 30 ? 30 : 60;
        return new DateTime(t.Year, t.Month, t.Day, t.Hour, 0, 0).AddMinutes(add);
    }

    protected override bool Kaydet()
    {
        if (_saha.SelectedItem is not SahaTanim s) { Uyar("Saha seçiniz.", _saha); return false; }
        var tar = _tarih.Value.Date;
        // Only the time of day is taken from the pickers; the date always comes from _tarih.
        var bas = tar.Add(_baslangic.Value.TimeOfDay);
        var bit = tar.Add(_bitis.Value.TimeOfDay);
        // Tarih keeps the start day while Bitis moves to the next calendar day.
        if (bit < bas) bit = bit.AddDays(1);          // gece yarısını geçen aralık (ör. 22:00 → 01:00)
        // Because an earlier end is moved to the next day, equal times are the only zero-length
        // case left to reject.
        if (bit == bas) { Uyar("Bitiş saati başlangıçla aynı olamaz.", _bitis); return false; }
        if (_blokajMi.Checked && _musteriAdi.Text.Trim().Length == 0)
        { Uyar("Blokaj sebebi/açıklaması girin.", _musteriAdi); return false; }
        // Only the start minute is checked, and blocks are exempt; for example 18:30 is refused on
        // such a pitch, while an end of 19:30 is allowed.
        if (!_blokajMi.Checked && bas.Minute != 0 && s.TamSaatZorunlu)
        { Uyar("Bu saha yalnız tam saatte (ör. 18:00) başlayan rezervasyon kabul ediyor.", _baslangic); return false; }

        // A block is saved as Arizali; otherwise Oynaniyor is kept, and any other status is saved
        // as Rezerve.
        var rezervasyon = new Rezervasyon
        {
            Id = _r?.Id ?? 0, SahaId = s.Id,
            Tarih = tar, Baslangic = bas, Bitis = bit,
            MusteriAdi = _musteriAdi.Text.Trim(), MusteriTel = _musteriTel.Text.Trim(),
            Aciklama = _aciklama.Text.Trim(),
            Durum = _blokajMi.Checked ? RezervasyonDurum.Arizali :
                (_r?.Durum == RezervasyonDurum.Oynaniyor ? RezervasyonDurum.Oynaniyor : RezervasyonDurum.Rezerve),
        };
        // Runs after every field check, so a new account is opened only for a form that has passed
        // validation.
        if (!CariIdCoz(out int? cariId))
        {
            _musteriAdi.Focus();
            _musteriAdi.SelectAll();
            return false;
        }
        rezervasyon.CariId = cariId;

        // Service errors are shown to the user and the form stays open, because the method returns
        // false.
        try { HaliSahaServis.RezervasyonKaydet(rezervasyon); }
        catch (Exception ex) { Uyar(ex.Message); return false; }
        return true;
    }

    /// <summary>Rezervasyonun bağlanacağı cari hesap çözülür: blokajda cari yok; önce seçili cari,
    /// sonra kayıttan gelen cari kullanılır. Eşleşme yoksa kullanıcıya yeni cari açma, carisiz
    /// kaydetme ya da forma dönme seçenekleri sunulur.</summary>
    bool CariIdCoz(out int? cariId)
    {
        cariId = null;
        if (_blokajMi.Checked) return true;
        if (_cariSecili is not null) { cariId = _cariSecili.HesapId; return true; }
        if (_mevcutCariId is { } mevcut) { cariId = mevcut; return true; }
        string aranan = _musteriAdi.Text.Trim();
        if (aranan.Length == 0) return true;               // müşteri adı zorunlu değil
        // Yes opens a new account, No saves without one, and any other result, including closing
        // the dialog, goes back to the form.
        DialogResult secim = Mesaj.UcSecenek(this,
            $"“{aranan}” isminde bir cari kart bulunamadı.\n\n" +
            "Cari Aç: yeni cari kart açılır, rezervasyon ona bağlanır.\n" +
            "Carisiz Kaydet: rezervasyon cariye bağlanmadan kaydedilir.\n" +
            "Geri Dön: kaydetmeden forma dönülür (adı düzeltin ya da Cari Seç).",
            "Cari Aç", "Carisiz Kaydet", "Geri Dön");
        if (secim == DialogResult.No) return true;             // Carisiz Kaydet → cariId null, kayıt devam eder
        if (secim != DialogResult.Yes) return false;           // Geri Dön
        try
        {
            // The new account's title is the typed name and its phone is taken from the form; the
            // same type value, 120, is passed to YeniKod and HesapTipId.
            int yeni = CariServis.Ekle(new CariSatir
            {
                Kodu = CariServis.YeniKod(120), Unvan = aranan, Gsm = _musteriTel.Text.Trim(),
                HesapTipId = 120, Aktif = true, Doviz = "TL"
            });
            // An id of zero or less counts as failure, so it goes through the same catch and
            // warning.
            if (yeni <= 0) throw new Exception("Cari kart oluşturulamadı.");
            cariId = yeni;
            return true;
        }
        catch (Exception ex) { Uyar("Cari kart açılamadı:\n" + ex.Message); return false; }
    }
}

/// <summary>Rezervasyon rezervasyon listesi.</summary>
public sealed class RezervasyonListForm : BaseListForm<Rezervasyon>
{
    protected override string EkranBaslik => "Rezervasyon Listesi";
    protected override string AramaIpucu => "Müşteri adı, telefon ya da saha ara…";

    /// <summary>
    /// The keys "durum" and "borc" must match the cases in HucreRengi, and the column order must
    /// match the array from SatirDegerleri.
    /// </summary>
    protected override void KolonlariKur()
    {
        Kol("tarih", "Tarih", 10);
        Kol("saha", "Saha", 16);
        Kol("saat", "Saat", 14);
        Kol("musteri", "Müşteri", 20);
        Kol("tel", "Telefon", 14);
        Kol("durum", "Durum", 12, DataGridViewContentAlignment.MiddleCenter);
        Kol("borc", "Borç", 12, DataGridViewContentAlignment.MiddleRight, "N2");
    }

    protected override IEnumerable<Rezervasyon> Getir(GridSorgu sorgu)
    {
        // The status filter is passed to the service; the text search is then applied in memory as
        // a case-insensitive substring match on name, phone or pitch name. An empty search returns
        // every row.
        var liste = HaliSahaServis.RezervasyonlarListele(sorgu.Durum);
        string q = sorgu.Arama.Trim();
        if (q.Length == 0) return liste;
        return liste.Where(r => r.MusteriAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
            || r.MusteriTel.Contains(q, StringComparison.OrdinalIgnoreCase)
            || r.SahaAdi.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The time range shows only HH:mm, so an overnight booking appears as 22:00-01:00.
    /// </summary>
    protected override object?[] SatirDegerleri(Rezervasyon r) =>
    [
        r.Tarih.ToString("dd.MM.yyyy"), r.SahaAdi, $"{r.Baslangic:HH:mm}-{r.Bitis:HH:mm}",
        r.MusteriGoster, r.MusteriTel, r.DurumAdi, r.Borc
    ];

    /// <summary>
    /// Colours are chosen from the displayed text. The debt text is parsed with the Tr culture, and
    /// any positive amount is marked with the warning colour.
    /// </summary>
    protected override Color? HucreRengi(string kolonAd, string metin)
    {
        switch (kolonAd)
        {
            case "durum":
                if (metin == "Oynanıyor") return UiTema.Basari;
                if (metin == "İptal") return UiTema.Tehlike;
                break;
            case "borc":
                if (decimal.TryParse(metin, System.Globalization.NumberStyles.Any, Tr, out decimal b) && b > 0)
                    return UiTema.Uyari;
                break;
        }
        return null;
    }

    /// <summary>
    /// The total adds Borc over all rows in k.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<Rezervasyon> k) =>
        $"{k.Count} rezervasyon · toplam borç {k.Sum(r => r.Borc):N2} ₺";

    protected override string DosyaAdi() => "RezervasyonListesi";

    protected override bool DuzeltVar => true;

    /// <summary>
    /// Editing opens the account form, the same as Detay, not the card form.
    /// </summary>
    protected override void Duzenle(Rezervasyon r) => HesapAc(r);

    protected override bool SilVar => true;
    protected override string DetayBaslik => "Hesap";
    protected override bool DetayVar => true;

    protected override void Detay(Rezervasyon r) => HesapAc(r);

    void HesapAc(Rezervasyon r)
    {
        using var f = new RezervasyonHesapForm(r);
        f.ShowDialog(this);
        // The list reloads only when the account form reports a change.
        if (f.Degisti) Yenile();
    }

    /// <summary>
    /// Deleting here means cancelling: an already cancelled or closed reservation is refused, and
    /// anything else is cancelled after a Yes confirmation, then the list reloads.
    /// </summary>
    protected override void SilKaydi(Rezervasyon r)
    {
        if (r.Durum == RezervasyonDurum.Iptal) { Bilgi("Bu rezervasyon zaten iptal edilmiş."); return; }
        if (r.Durum == RezervasyonDurum.Kapandi)
        { Mesaj.Uyari(this, "Kapanmış (ödenmiş) rezervasyon iptal edilemez."); return; }
        if (Mesaj.Goster(this, $"“{r.MusteriGoster}” — {r.SahaAdi} rezervasyonu iptal edilsin mi?",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        HaliSahaServis.RezervasyonIptal(r.Id);
        Yenile();
    }
}
