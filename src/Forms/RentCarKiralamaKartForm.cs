/*
 * Drives a window for creating or editing a car rental record with its extra-service lines. Govde
 * lays out the fixed controls in three stacked groups. Yukle fills the lists, wires the change
 * handlers and then either sets defaults or copies in the record held in _k. GunSayisiHesapla
 * turns the two dates and the daily rate into a day count and a rent amount each time one of them
 * changes. Kaydet checks the inputs, builds a new RentCarKiralama plus its service lines from the
 * controls, and passes both to RentCarKiralamaServis, returning false on any failure.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.RentCar;
using ElmeMex.Masaustu.Tur;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Kiralama kartı + ek hizmet satırları + ücret çizgisel otomatik hesabı.</summary>
public sealed class RentCarKiralamaKartForm : BaseKartForm
{
    /// <summary>
    /// Record being edited, or null for a new one; it picks the title, the Id sent on save, and
    /// whether Yukle loads stored values or defaults.
    /// </summary>
    private readonly RentCarKiralama? _k;
    /// <summary>
    /// Active vehicles kept after Yukle so the vehicle selection handler can look up the chosen
    /// car's daily rate by Id.
    /// </summary>
    private List<RentCarArac> _araclar = new();

    /// <summary>
    /// All combos hold Ogesi items except _durum and _dvz, which hold plain strings read by index
    /// and by Text.
    /// </summary>
    private readonly ComboBox _arac, _musteri, _otel, _bolge, _sofor, _durum, _dvz, _cariHesap;
    private readonly PosButton _musteriYeni;
    /// <summary>
    /// _gunSayisi and _kiraTutari are read-only outputs written only by GunSayisiHesapla.
    /// </summary>
    private readonly TextBox _odaNo, _teslimYeri, _iadeYeri, _gunlukUcret, _gunSayisi, _kiraTutari, _kapora, _odenen, _kmBaslangic, _yakitBaslangic, _aciklama;
    private readonly DateTimePicker _basTarihi, _bitTarihi;
    private readonly DataGridView _hizmetGrid;
    private readonly PosButton _hizmetEkle, _hizmetSil;

    protected override string EkranBaslik => _k != null ? "Kiralama Düzelt" : "Yeni Kiralama";

    /// <summary>
    /// Only creates the controls; positions come from Govde and data from Yukle.
    /// </summary>
    public RentCarKiralamaKartForm(RentCarKiralama? k)
    {
        _arac = TanimUi.Combo(220); _musteri = TanimUi.Combo(160);
        _musteriYeni = new PosButton { Text = "+ Yeni", Size = new Size(65, 26), Renk = Color.FromArgb(71, 85, 105), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
        _otel = TanimUi.Combo(140);
        _odaNo = TanimUi.Kutu(220);
        _basTarihi = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "dd.MM.yyyy HH:mm", Width = 220, Font = new Font("Segoe UI", 10) };
        _bitTarihi = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "dd.MM.yyyy HH:mm", Width = 220, Font = new Font("Segoe UI", 10) };
        _teslimYeri = TanimUi.Kutu(140); _iadeYeri = TanimUi.Kutu(220);
        _bolge = TanimUi.Combo(140); _sofor = TanimUi.Combo(220); _durum = TanimUi.Combo(140);
        _gunlukUcret = TanimUi.Kutu(140);
        _gunSayisi = new TextBox { Size = new Size(220, 26), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10, FontStyle.Bold), ReadOnly = true, BackColor = UiTema.Panel };
        _kiraTutari = new TextBox { Size = new Size(140, 26), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10, FontStyle.Bold), ReadOnly = true, BackColor = UiTema.Panel };
        _dvz = TanimUi.Combo(220); _kapora = TanimUi.Kutu(140); _odenen = TanimUi.Kutu(220); _cariHesap = TanimUi.Combo(140);
        _kmBaslangic = TanimUi.Kutu(220); _yakitBaslangic = TanimUi.Kutu(140);
        _aciklama = TanimUi.Kutu(600);
        _hizmetGrid = new DataGridView();
        _hizmetEkle = new PosButton { Text = "+ Hizmet Ekle", Size = new Size(120, 26), Renk = Color.FromArgb(71, 85, 105) };
        _hizmetSil = new PosButton { Text = "Seçileni Sil", Size = new Size(110, 26), Renk = UiTema.Tehlike };
        _k = k;
        ClientSize = new Size(800, 760);
    }

    protected override Control Govde()
    {
        // Both helpers give a row's top inside its group, 30 px apart: row 0 at 24, row 3 at 114,
        // row 7 at 234.
        int Y1(int r) => 24 + r * 30;
        int Y2(int r) => 24 + r * 30;

        var kap = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTema.Arkaplan };
        // Running top offset that Grup advances by each group's height plus 6: 8, then 294, then
        // 465.
        int y = 8;

        // --- Kiralama bilgileri
        var gb1 = Grup("Kiralama Bilgileri", ref y, 280);
        gb1.Controls.Add(Etiket("Araç", 20, Y1(0))); Yerlestir(gb1, _arac, 140, Y1(0));
        gb1.Controls.Add(Etiket("Müşteri", 430, Y1(0))); Yerlestir(gb1, _musteri, 520, Y1(0));
        // Placed 2 px higher than the row so the button lines up with the customer combo beside
        // it.
        _musteriYeni.Location = new Point(690, Y1(0) - 2); gb1.Controls.Add(_musteriYeni);
        gb1.Controls.Add(Etiket("Otel", 20, Y1(1))); Yerlestir(gb1, _otel, 140, Y1(1));
        gb1.Controls.Add(Etiket("Oda No", 430, Y1(1))); Yerlestir(gb1, _odaNo, 520, Y1(1));
        gb1.Controls.Add(Etiket("Teslim Tarihi/Saati", 20, Y1(2))); Yerlestir(gb1, _basTarihi, 140, Y1(2));
        gb1.Controls.Add(Etiket("Dönüş Tarihi/Saati", 430, Y1(2))); Yerlestir(gb1, _bitTarihi, 520, Y1(2));
        gb1.Controls.Add(Etiket("Teslim Yeri", 20, Y1(3))); Yerlestir(gb1, _teslimYeri, 140, Y1(3));
        gb1.Controls.Add(Etiket("İade Yeri", 430, Y1(3))); Yerlestir(gb1, _iadeYeri, 520, Y1(3));
        gb1.Controls.Add(Etiket("Bölge", 20, Y1(4))); Yerlestir(gb1, _bolge, 140, Y1(4));
        gb1.Controls.Add(Etiket("Şoför (varsa)", 430, Y1(4))); Yerlestir(gb1, _sofor, 520, Y1(4));
        gb1.Controls.Add(Etiket("Durum", 20, Y1(5))); Yerlestir(gb1, _durum, 140, Y1(5));
        gb1.Controls.Add(Etiket("Km Başlangıç", 430, Y1(5))); Yerlestir(gb1, _kmBaslangic, 520, Y1(5));
        gb1.Controls.Add(Etiket("Yakıt Başlangıç", 20, Y1(6))); Yerlestir(gb1, _yakitBaslangic, 140, Y1(6));
        gb1.Controls.Add(Etiket("Açıklama", 20, Y1(7))); Yerlestir(gb1, _aciklama, 140, Y1(7));

        // --- Ücret
        var gb2 = Grup("Ücret && Tahsilat", ref y, 165);
        gb2.Controls.Add(Etiket("Günlük Ücret", 20, Y2(0))); Yerlestir(gb2, _gunlukUcret, 140, Y2(0));
        gb2.Controls.Add(Etiket("Gün Sayısı", 430, Y2(0))); Yerlestir(gb2, _gunSayisi, 520, Y2(0));
        gb2.Controls.Add(Etiket("Kira Tutarı", 20, Y2(1))); Yerlestir(gb2, _kiraTutari, 140, Y2(1));
        gb2.Controls.Add(Etiket("Döviz", 430, Y2(1))); Yerlestir(gb2, _dvz, 520, Y2(1));
        gb2.Controls.Add(Etiket("Kapora", 20, Y2(2))); Yerlestir(gb2, _kapora, 140, Y2(2));
        gb2.Controls.Add(Etiket("Ödenen", 430, Y2(2))); Yerlestir(gb2, _odenen, 520, Y2(2));
        gb2.Controls.Add(Etiket("Cari Hesap", 20, Y2(3))); Yerlestir(gb2, _cariHesap, 140, Y2(3));

        // --- Hizmetler
        var gb3 = Grup("Ek Hizmetler (Ek Sürücü, Sigorta, Bebek Koltuğu…)", ref y, 165);
        _hizmetGrid.Location = new Point(10, 24);
        _hizmetGrid.Size = new Size(740, 100);
        UiTema.IzgaraTema(_hizmetGrid);
        // Columns are defined by hand and named "aciklama" and "tutar" because Kaydet reads cells
        // by those names.
        _hizmetGrid.AutoGenerateColumns = false;
        _hizmetGrid.RowHeadersVisible = false;
        // No blank entry row, so rows come only from the add dialog or from stored lines in Yukle.
        _hizmetGrid.AllowUserToAddRows = false;
        _hizmetGrid.MultiSelect = false;
        _hizmetGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _hizmetGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "aciklama", HeaderText = "Açıklama", FillWeight = 70 });
        // N2 only formats the display; Kaydet parses the raw cell value again.
        _hizmetGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "tutar", HeaderText = "Tutar", FillWeight = 30, DefaultCellStyle = { Format = "N2", Alignment = DataGridViewContentAlignment.TopRight } });
        gb3.Controls.Add(_hizmetGrid);
        _hizmetEkle.Location = new Point(10, 130); gb3.Controls.Add(_hizmetEkle);
        _hizmetSil.Location = new Point(140, 130); gb3.Controls.Add(_hizmetSil);

        // A row is added only when the entry dialog closes with OK.
        _hizmetEkle.Click += (_, _) =>
        {
            using var frm = new RentCarHizmetGirisForm();
            if (frm.ShowDialog(this) == DialogResult.OK)
                _hizmetGrid.Rows.Add(frm.Aciklama, frm.Tutar);
        };
        // Does nothing when no row is current.
        _hizmetSil.Click += (_, _) => { if (_hizmetGrid.CurrentRow != null) _hizmetGrid.Rows.Remove(_hizmetGrid.CurrentRow); };

        kap.Controls.AddRange(new Control[] { gb1, gb2, gb3 });
        return kap;
    }

    protected override void Yukle()
    {
        _araclar = RentCarAracServis.Araclar(KayitDurum.Aktif);
        foreach (var a in _araclar) _arac.Items.Add(new Ogesi(a.Id, $"{a.Plaka} — {a.AracAdi}"));
        MusteriListesiDoldur();

        foreach (var o in TurOtelServis.Oteller(KayitDurum.Aktif)) _otel.Items.Add(new Ogesi(o.Id, o.OtelAdi));
        foreach (var b in TurBolgeServis.Bolgeler(KayitDurum.Aktif)) _bolge.Items.Add(new Ogesi(b.Id, b.Bolge));
        _sofor.Items.Add(new Ogesi(0, "(Şoförsüz)"));
        foreach (var s in TurSoforServis.Soforler(KayitDurum.Aktif)) _sofor.Items.Add(new Ogesi(s.Id, s.AdiSoyadi));
        // Item order matters: indexes 0, 1 and 2 map to Rezerve, Aktif and Blokaj in both Yukle
        // and Kaydet.
        _durum.Items.AddRange(new object[] { "Rezerve", "Aktif (Kirada)", "Bakım/Blokaj" });
        _dvz.Items.AddRange(new object[] { "TL", "USD", "EUR", "GBP" });
        _cariHesap.Items.Add(new Ogesi(0, "(Cari yok)"));
        foreach (var h in TurLookupServis.Hesaplar()) _cariHesap.Items.Add(new Ogesi(h.Id, h.ToString()));

        // Attached after the lists are filled and before any value is set, so the default or
        // stored selections below already fire these handlers; picking a vehicle overwrites the
        // daily rate with that vehicle's rate.
        _arac.SelectedIndexChanged += (_, _) =>
        {
            if (_arac.SelectedItem is Ogesi o)
            {
                var arac = _araclar.FirstOrDefault(x => x.Id == o.Id);
                if (arac != null)
                {
                    _gunlukUcret.Text = arac.GunlukUcret.ToString("0.##");
                    GunSayisiHesapla();
                }
            }
        };
        _basTarihi.ValueChanged += (_, _) => GunSayisiHesapla();
        _bitTarihi.ValueChanged += (_, _) => GunSayisiHesapla();
        // Recomputes when the rate box loses focus rather than on every keystroke.
        _gunlukUcret.Leave += (_, _) => GunSayisiHesapla();

        _musteriYeni.Click += (_, _) =>
        {
            using var frm = new RentCarMusteriKartForm(null);
            if (frm.ShowDialog(this) == DialogResult.OK)
            {
                // Treats the active customer with the highest Id as the one just created, then
                // rebuilds the list with it selected.
                var son = RentCarMusteriServis.Musteriler(KayitDurum.Aktif).OrderByDescending(m => m.Id).First();
                MusteriListesiDoldur(son.Id);
            }
        };

        // New record: first entry of each list, start now and return one day later, deposit and
        // paid amount zero.
        if (_k == null)
        {
            if (_arac.Items.Count > 0) _arac.SelectedIndex = 0;
            if (_musteri.Items.Count > 0) _musteri.SelectedIndex = 0;
            if (_otel.Items.Count > 0) _otel.SelectedIndex = 0;
            if (_bolge.Items.Count > 0) _bolge.SelectedIndex = 0;
            _sofor.SelectedIndex = 0;
            _durum.SelectedIndex = 0; _dvz.SelectedIndex = 0; _cariHesap.SelectedIndex = 0;
            _basTarihi.Value = DateTime.Now;
            _bitTarihi.Value = DateTime.Now.AddDays(1);
            _kapora.Text = "0"; _odenen.Text = "0";
            GunSayisiHesapla();
            return;
        }

        // Each lookup changes the selection only on an Id match; bolge, sofor and cari fall back
        // to their first entry, while the customer keeps the first entry chosen by
        // MusteriListesiDoldur.
        foreach (Ogesi o in _arac.Items) if (o.Id == _k.AracId) { _arac.SelectedItem = o; break; }
        foreach (Ogesi o in _musteri.Items) if (o.Id == _k.MusteriId) { _musteri.SelectedItem = o; break; }
        foreach (Ogesi o in _otel.Items) if (o.Id == _k.OtelId) { _otel.SelectedItem = o; break; }
        _odaNo.Text = _k.OdaNo;
        _basTarihi.Value = _k.BasTarihi; _bitTarihi.Value = _k.BitTarihi;
        _teslimYeri.Text = _k.TeslimYeri; _iadeYeri.Text = _k.IadeYeri;
        foreach (Ogesi o in _bolge.Items) if (o.Id == _k.BolgeId) { _bolge.SelectedItem = o; break; }
        if (_bolge.SelectedItem == null && _bolge.Items.Count > 0) _bolge.SelectedIndex = 0;
        foreach (Ogesi o in _sofor.Items) if (o.Id == _k.SoforId) { _sofor.SelectedItem = o; break; }
        if (_sofor.SelectedItem == null) _sofor.SelectedIndex = 0;
        // Inverse of the index mapping in Kaydet; any other status shows as Rezerve.
        _durum.SelectedIndex = _k.Durum switch { RentCarKiralamaDurum.Aktif => 1, RentCarKiralamaDurum.Blokaj => 2, _ => 0 };
        // Must follow the vehicle selection above, whose handler wrote the car's current rate;
        // this restores the rate stored on the rental.
        _gunlukUcret.Text = _k.GunlukUcret.ToString("0.##");
        // A stored currency not in the list falls back to the first entry.
        int di = _dvz.Items.IndexOf(_k.Dvz); _dvz.SelectedIndex = di >= 0 ? di : 0;
        _kapora.Text = _k.Kapora.ToString("0.##"); _odenen.Text = _k.Odenen.ToString("0.##");
        foreach (Ogesi o in _cariHesap.Items) if (o.Id == _k.CariId) { _cariHesap.SelectedItem = o; break; }
        if (_cariHesap.SelectedItem == null) _cariHesap.SelectedIndex = 0;
        // A null km reading leaves the box empty.
        _kmBaslangic.Text = _k.KmBaslangic?.ToString() ?? "";
        _yakitBaslangic.Text = _k.YakitBaslangic;
        _aciklama.Text = _k.Aciklama;
        GunSayisiHesapla();

        // Stored service lines load last and need the saved rental's Id.
        foreach (var h in RentCarKiralamaServis.Hizmetler(_k.Id)) _hizmetGrid.Rows.Add(h.Aciklama, h.Tutar);
    }

    /// <summary>
    /// Rebuilds the customer list, selecting seciliId when it is present and otherwise the first
    /// customer.
    /// </summary>
    private void MusteriListesiDoldur(int? seciliId = null)
    {
        _musteri.Items.Clear();
        foreach (var m in RentCarMusteriServis.Musteriler(KayitDurum.Aktif)) _musteri.Items.Add(new Ogesi(m.Id, m.AdSoyad));
        if (seciliId.HasValue)
            foreach (Ogesi o in _musteri.Items) if (o.Id == seciliId.Value) { _musteri.SelectedItem = o; return; }
        if (_musteri.SelectedItem == null && _musteri.Items.Count > 0) _musteri.SelectedIndex = 0;
    }

    private void GunSayisiHesapla()
    {
        // When return is not after start, both outputs show a dash instead of a number.
        if (_bitTarihi.Value <= _basTarihi.Value) { _gunSayisi.Text = "—"; _kiraTutari.Text = "—"; return; }
        // Starts a new day for any part of 24 hours: 24 h gives 1 day, 25 h gives ceil(1.04) = 2
        // days.
        decimal gun = Math.Max(1, Math.Ceiling((decimal)(_bitTarihi.Value - _basTarihi.Value).TotalHours / 24m));
        // An unparseable rate leaves ucret at 0, so the rent shows 0 rather than an error.
        decimal.TryParse(_gunlukUcret.Text.Trim(), out var ucret);
        _gunSayisi.Text = gun.ToString("0");
        // For example, 2 days at a rate of 450 shows 900.
        _kiraTutari.Text = (gun * ucret).ToString("0.##");
    }

    /// <summary>
    /// Each check stops at the first failure, warns at the offending control and returns false; the
    /// computed rent is not stored, only the daily rate and dates.
    /// </summary>
    protected override bool Kaydet()
    {
        if (_arac.SelectedItem is not Ogesi arac) { Uyar("Araç seçiniz.", _arac); return false; }
        if (_musteri.SelectedItem is not Ogesi mus) { Uyar("Müşteri seçiniz.", _musteri); return false; }
        if (_bitTarihi.Value <= _basTarihi.Value) { Uyar("Dönüş tarihi teslim tarihinden sonra olmalı.", _bitTarihi); return false; }
        if (!decimal.TryParse(_gunlukUcret.Text.Trim(), out var ucret) || ucret < 0) { Uyar("Günlük ücret geçersiz.", _gunlukUcret); return false; }
        if (!decimal.TryParse(_kapora.Text.Trim(), out var kapora) || kapora < 0) { Uyar("Kapora geçersiz.", _kapora); return false; }
        if (!decimal.TryParse(_odenen.Text.Trim(), out var odenen) || odenen < 0) { Uyar("Ödenen geçersiz.", _odenen); return false; }
        // A non-numeric, zero or negative reading becomes 0 here and is stored as null below.
        int.TryParse(_kmBaslangic.Text.Trim(), out var km);
        var durum = _durum.SelectedIndex switch { 1 => RentCarKiralamaDurum.Aktif, 2 => RentCarKiralamaDurum.Blokaj, _ => RentCarKiralamaDurum.Rezerve };

        // A new record is built every time; only Id ties it to the rental being edited.
        var kir = new RentCarKiralama
        {
            Id = _k?.Id ?? 0,
            AracId = arac.Id, AracPlaka = arac.Ad,
            MusteriId = mus.Id, MusteriAdi = mus.Ad,
            OtelId = (_otel.SelectedItem as Ogesi)?.Id ?? 0,
            OdaNo = _odaNo.Text,
            BasTarihi = _basTarihi.Value, BitTarihi = _bitTarihi.Value,
            TeslimYeri = _teslimYeri.Text, IadeYeri = _iadeYeri.Text,
            BolgeId = (_bolge.SelectedItem as Ogesi)?.Id ?? 0,
            SoforId = (_sofor.SelectedItem as Ogesi)?.Id ?? 0,
            GunlukUcret = ucret, Dvz = _dvz.Text, Kapora = kapora, Odenen = odenen,
            CariId = (_cariHesap.SelectedItem as Ogesi)?.Id ?? 0,
            KmBaslangic = km > 0 ? km : null, YakitBaslangic = _yakitBaslangic.Text,
            Durum = durum, Aciklama = _aciklama.Text
        };

        var hizmetler = new List<RentCarKiralamaHizmet>();
        foreach (DataGridViewRow r in _hizmetGrid.Rows)
        {
            // Rows with an empty description are skipped; an unparseable amount is saved as 0.
            var ac = r.Cells["aciklama"].Value?.ToString()?.Trim() ?? "";
            if (ac.Length == 0) continue;
            decimal.TryParse(r.Cells["tutar"].Value?.ToString(), out var tut);
            hizmetler.Add(new RentCarKiralamaHizmet { Aciklama = ac, Tutar = tut });
        }

        // Any exception from the service is shown as a warning and the save reports false.
        try { RentCarKiralamaServis.KiralamaKaydet(kir, hizmetler); }
        catch (Exception ex) { Uyar(ex.Message); return false; }
        return true;
    }

    /// <summary>
    /// Shifted 4 px down so label text sits level with the control on the same row.
    /// </summary>
    private static Label Etiket(string t, int x, int y) => new()
    {
        Text = t, AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f),
        Location = new Point(x, y + 4)
    };

    private static void Yerlestir(Control kap, Control c, int x, int y)
    {
        c.Location = new Point(x, y); kap.Controls.Add(c);
    }

    /// <summary>
    /// Places a group at the current offset and moves the offset past it for the next group.
    /// </summary>
    internal static GroupBox Grup(string baslik, ref int yref, int yukseklik)
    {
        var g = new GroupBox { Text = baslik, Location = new Point(10, yref), Size = new Size(760, yukseklik), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), BackColor = UiTema.Panel };
        yref += yukseklik + 6;
        return g;
    }

    /// <summary>
    /// Combo item pairing an Id with display text; ToString returning Ad makes the combo show only
    /// the text.
    /// </summary>
    private sealed record Ogesi(int Id, string Ad)
    {
        public override string ToString() => Ad;
    }
}
