/*
 * Collects a new pitch subscription: an account, start and end dates, a payment type and one or
 * more weekly session rows. Session rows are held in _slotlar, and the grid and the
 * estimated-total label are rebuilt from that list after every add or delete. Yukle fills the
 * pitch, weekday and time pickers and attaches the date-change handlers. Kaydet validates the
 * input, sends a SahaAbone to HaliSahaAboneServis.AboneKaydet and reports any conflicting dates.
 * It then reloads the stored total and runs the payment dialogs that match the chosen payment-type
 * index.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.HaliSaha;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Yeni Halı Saha abonelik kartı: önce cari, sonra bir veya birden fazla saha/gün/saat/seans ücreti
/// satırı (haftada birden çok gün için bu grid'e birden fazla satır eklenir), ardından ödeme şartı.</summary>
public sealed class SahaAboneKartForm : BaseKartForm
{
    protected override string EkranBaslik =>
        "Yeni Abonelik";

    // Üstteki "Cari" satırında seçilen cariyi okuyabilmek için Satis.CariSatir kullanıyorum.
    private CariSatir? _cariSecili;
    /// <summary>
    /// Only displays the chosen account; the record itself is kept in _cariSecili, which only
    /// CariSecTikla sets.
    /// </summary>
    private readonly TextBox _cariGoster = TanimUi.Kutu(300);
    private readonly DateTimePicker _basTarih = new() { Format = DateTimePickerFormat.Short, Width = 160, Font = new Font("Segoe UI", 10F) };
    private readonly DateTimePicker _bitTarih = new() { Format = DateTimePickerFormat.Short, Width = 160, Font = new Font("Segoe UI", 10F) };
    /// <summary>
    /// Read by index: 0 is up-front, 1 is per match and 2 is prepaid. Kaydet and OdemeAkisiniBaslat
    /// compare against these numbers, so the Items order added in Yukle must not change.
    /// </summary>
    private readonly ComboBox _odemeTipi = TanimUi.Combo(320);
    // Slot ekleme satırının alanları: formun üstünde tek sefer doldurulup "+ Ekle" ile alttaki listeye geçirilir
    private readonly ComboBox _slotSaha = TanimUi.Combo(160);
    /// <summary>
    /// The selected index is the weekday with Monday = 0 through Sunday = 6, following GunAdlari.
    /// It is stored unchanged as HaftaninGunu.
    /// </summary>
    private readonly ComboBox _slotGun = TanimUi.Combo(110);
    private readonly DateTimePicker _slotSaat = new() { Format = DateTimePickerFormat.Time, ShowUpDown = true, Width = 85, Font = new Font("Segoe UI", 10F) };
    /// <summary>
    /// Duration in hours, in half-hour steps from 0.5 to 6. It is turned into minutes only when a
    /// row is added.
    /// </summary>
    private readonly NumericUpDown _slotSure = new() { Minimum = 0.5M, Maximum = 6M, Increment = 0.5M, DecimalPlaces = 1, Value = 1M, Width = 55, Font = new Font("Segoe UI", 10F) };
    private readonly TextBox _slotUcret = TanimUi.Kutu(80);
    private readonly DataGridView _slotGrid = new();
    /// <summary>
    /// Holds the session rows. The grid is only a view of this list, and the delete button relies
    /// on grid row i being _slotlar[i].
    /// </summary>
    private readonly List<SahaAboneSlot> _slotlar = [];
    private readonly Label _toplamOnizleme = new();

    public SahaAboneKartForm() =>
        ClientSize = new Size(820, 760);

    protected override Control Govde()
    {
        TableLayoutPanel gv = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
        };
        gv.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // A fixed 246-pixel top row holds the five entry lines, and the session list takes the
        // remaining height.
        gv.RowStyles.Add(new RowStyle(SizeType.Absolute, 246F));
        gv.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        gv.Controls.Add(UstAlan(), 0, 0);
        gv.Controls.Add(AltAlan(), 0, 1);
        return gv;
    }

    private Control UstAlan()
    {
        Panel fp = new()
        {
            Dock = DockStyle.Fill,
            BackColor = UiTema.Panel,
            Padding = new Padding(16, 16, 16, 0),
        };

        Panel cariSatiri = new() { Size = new Size(400, 30) };
        _cariGoster.ReadOnly = true;
        UiTema.Ipucu(_cariGoster, "Cari seçilmedi…");
        _cariGoster.Location = new Point(0, 2);
        PosButton cariSecBtn = new()
        {
            Text = "Seç…",
            Renk = UiTema.Vurgu,
            RenkAlt = UiTema.VurguKoyu,
            Location = new Point(310, 0),
            Size = new Size(74, 28),
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
            Yaricap = 8,
        };
        cariSecBtn.Click += (_, _) => CariSecTikla();
        cariSatiri.Controls.Add(_cariGoster);
        cariSatiri.Controls.Add(cariSecBtn);
        // The last argument is the row position, so the entries stack as rows 0 to 4 in the top
        // panel.
        TanimUi.Satir(fp, "Cari", cariSatiri, 0);
        TanimUi.Satir(fp, "Abonelik Başlangıcı", _basTarih, 1);
        TanimUi.Satir(fp, "Abonelik Bitişi", _bitTarih, 2);
        TanimUi.Satir(fp, "Ödeme Tipi", _odemeTipi, 3);

        Panel slotSatiri = new() { Size = new Size(660, 34) };
        _slotSaha.Location = new Point(0, 2);
        _slotGun.Location = new Point(168, 2);
        _slotSaat.Location = new Point(286, 2);
        _slotSure.Location = new Point(379, 2);
        _slotUcret.Location = new Point(442, 2);
        PosButton slotEkleBtn = new()
        {
            Text = "+ Ekle",
            Renk = UiTema.Basari,
            RenkAlt = UiTema.BasariKoyu,
            Location = new Point(530, 0),
            Size = new Size(80, 30),
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
            Yaricap = 8,
        };
        slotEkleBtn.Click += (_, _) => SlotEkleTikla();
        slotSatiri.Controls.Add(_slotSaha);
        slotSatiri.Controls.Add(_slotGun);
        slotSatiri.Controls.Add(_slotSaat);
        slotSatiri.Controls.Add(_slotSure);
        slotSatiri.Controls.Add(_slotUcret);
        slotSatiri.Controls.Add(slotEkleBtn);
        TanimUi.Satir(fp, "Seans Ekle", slotSatiri, 4);

        // The fee suggestion is recomputed only when the pitch or the duration changes, and each
        // time it overwrites a fee typed by hand. Changing the day or the time leaves the fee
        // alone.
        _slotSaha.SelectedIndexChanged += (_, _) => SlotUcretiOner();
        _slotSure.ValueChanged += (_, _) => SlotUcretiOner();

        return fp;
    }

    private Control AltAlan()
    {
        Panel a = new()
        {
            Dock = DockStyle.Fill,
            BackColor = UiTema.Panel,
            Padding = new Padding(16, 4, 16, 12),
        };
        Label liste = new()
        {
            Text = "Seanslar (haftada birden çok gün için birden fazla satır ekleyebilirsiniz)",
            Dock = DockStyle.Top,
            Height = 24,
            ForeColor = UiTema.Metin,
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
        };
        Label odemeNotu = new()
        {
            Text = "Peşin: TÜM satırların toplamı kaydettikten sonra cariye borç yazılır, isterseniz anında\n" +
                   "kısmi/tam tahsilat da alınır. Ön Ödemeli: yüklediğiniz bakiye her hafta hesap kapanışında\n" +
                   "otomatik düşülür. Maç Başına: hiçbir şey değişmez, her hafta bugünkü gibi ayrı ayrı ödenir.",
            Dock = DockStyle.Bottom,
            Height = 56,
            ForeColor = UiTema.MetinSoluk,
            Font = new Font("Segoe UI", 8.5F),
        };
        _toplamOnizleme.Dock = DockStyle.Bottom;
        _toplamOnizleme.Height = 26;
        _toplamOnizleme.ForeColor = UiTema.MetinSoluk;
        _toplamOnizleme.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

        SlotGridKur();
        _slotGrid.Dock = DockStyle.Fill;

        // Docking runs from the last added control back to the first. The header docks at the top,
        // the note at the very bottom and the total just above it, and the grid, added first,
        // fills what is left.
        a.Controls.Add(_slotGrid);
        a.Controls.Add(_toplamOnizleme);
        a.Controls.Add(odemeNotu);
        a.Controls.Add(liste);
        return a;
    }

    private void SlotGridKur()
    {
        UiTema.IzgaraTema(_slotGrid);
        _slotGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "saha", HeaderText = "Saha", FillWeight = 26F, ReadOnly = true,
            });
        _slotGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "gun", HeaderText = "Gün", FillWeight = 22F, ReadOnly = true,
            });
        _slotGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "saat", HeaderText = "Saat", FillWeight = 18F, ReadOnly = true,
                DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter },
            });
        _slotGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "ucret", HeaderText = "Seans Ücreti", FillWeight = 20F, ReadOnly = true,
                DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight },
            });
        _slotGrid.Columns.Add(new DataGridViewButtonColumn
            {
                Name = "sil", HeaderText = "", FillWeight = 14F, Text = "Sil", UseColumnTextForButtonValue = true,
                FlatStyle = FlatStyle.Flat,
            });
        // With no blank new-row line, every grid row stands for exactly one _slotlar entry.
        _slotGrid.AllowUserToAddRows = false;
        _slotGrid.RowHeadersVisible = false;
        _slotGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _slotGrid.CellClick += (_, e) =>
        {
            // A header click arrives with RowIndex -1, so it is ignored here.
            if (e.RowIndex < 0) return;
            if (_slotGrid.Columns[e.ColumnIndex].Name != "sil") return;
            // The list entry is removed by grid row index, then the grid and the total are rebuilt
            // so the indexes line up again.
            _slotlar.RemoveAt(e.RowIndex);
            SlotGridDoldur();
            ToplamOnizlemeGuncelle();
        };
    }

    protected override void Yukle()
    {
        List<SahaTanim> sahalar;
        try
        {
            // Only active pitches are offered. If loading fails, the form warns and continues with
            // an empty list instead of failing to open.
            sahalar = HaliSahaServis.Sahalar(KayitDurum.Aktif);
        }
        catch (Exception ex)
        {
            Uyar("Sahalar okunamadı: " + ex.Message);
            sahalar = [];
        }
        foreach (SahaTanim s in sahalar)
        {
            _slotSaha.Items.Add(s);
        }
        // With no pitches, SelectedIndex stays -1, so SlotEkleTikla will refuse every row.
        if (_slotSaha.Items.Count == 0)
        {
            Uyar("Önce “Saha Tanımları”ndan en az bir saha ekleyin.");
        }
        else
        {
            _slotSaha.SelectedIndex = 0;
        }

        foreach (string g in GunAdlari)
        {
            _slotGun.Items.Add(g);
        }
        // DayOfWeek counts Sunday as 0, so it is moved to the Monday-first index. Sunday gives 6,
        // and Wednesday (3) gives 2, which is "Çarşamba".
        _slotGun.SelectedIndex = DateTime.Today.DayOfWeek == DayOfWeek.Sunday ? 6 : (int)DateTime.Today.DayOfWeek - 1;
        // En yakın sonraki tam/yarım saat.
        DateTime n = DateTime.Now;
        // Rounds up to the next half or full hour: 14:10 becomes 14:30 and 14:45 becomes 15:00. At
        // 23:40 AddMinutes passes midnight, and the picker shows 00:00.
        int k = n.Minute < 30 ? 30 : 60;
        _slotSaat.Value = new DateTime(n.Year, n.Month, n.Day, n.Hour, 0, 0).AddMinutes(k);

        _basTarih.Value = DateTime.Today;
        _basTarih.MinDate = DateTime.Today;
        // The handlers are attached after the default values are set, so those assignments do not
        // raise them. The preview is refreshed once at the end of Yukle.
        _basTarih.ValueChanged += (_, _) => ToplamOnizlemeGuncelle();
        _bitTarih.Value = DateTime.Today.AddYears(1);
        // The end date defaults to one year ahead and cannot be earlier than one week from today.
        _bitTarih.MinDate = DateTime.Today.AddDays(7);
        _bitTarih.ValueChanged += (_, _) => ToplamOnizlemeGuncelle();

        _odemeTipi.Items.Add("Peşin (toplam tutar cariye borçlanır, isteğe bağlı anında tahsilat)");
        _odemeTipi.Items.Add("Maç Başına (her hafta ayrı ödenir — bugünkü akış)");
        _odemeTipi.Items.Add("Ön Ödemeli (yüklenen bakiyeden maç başı düşülür)");
        // The default is index 1, per match, which starts no payment dialog after saving.
        _odemeTipi.SelectedIndex = 1;

        SlotUcretiOner();
        SlotGridDoldur();
        ToplamOnizlemeGuncelle();
    }

    private void CariSecTikla()
    {
        using OdemeForm.CariSecDialog dlg = new(null);
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Secili is null)
        {
            return;
        }
        CariSatir? tam;
        try
        {
            // The dialog's selection is re-read by HesapId to get the full account record. On an
            // error or a null result, the earlier selection stays as it was.
            tam = CariServis.Getir(dlg.Secili.HesapId);
        }
        catch (Exception ex)
        {
            Mesaj.Hata(this, "Cari bilgisi okunamadı:\n" + ex.Message);
            return;
        }
        if (tam is null)
        {
            Mesaj.Uyari(this, "Cari bulunamadı.");
            return;
        }
        _cariSecili = tam;
        _cariGoster.Text = tam.Kodu + " — " + tam.Unvan;
    }

    /// <summary>Seçilen saha/süre için saatlik ücret × süre'yi seans ücreti kutusuna önerir (kullanıcı dilediği
    /// zaman değiştirebilir; bu hazır bir öneri, Kaydet'te kutunun o anki değeri kullanılır).</summary>
    private void SlotUcretiOner()
    {
        if (_slotSaha.SelectedItem is SahaTanim s)
        {
            // Hourly rate × hours; for example, 400 × 1.5 = 600 is written as "600", because
            // "0.##" drops trailing zeros.
            _slotUcret.Text = (s.SaatlikUcret * _slotSure.Value).ToString("0.##", Tr);
        }
    }

    private void SlotEkleTikla()
    {
        if (_slotSaha.SelectedItem is not SahaTanim saha)
        {
            Uyar("Saha seçiniz.", _slotSaha);
            return;
        }
        if (_slotGun.SelectedIndex < 0)
        {
            Uyar("Gün seçiniz.", _slotGun);
            return;
        }
        // Negative fees are rejected and zero is accepted. The text is read from the box at this
        // moment, so manual edits override the suggestion.
        if (!decimal.TryParse(_slotUcret.Text.Trim(), out decimal ucret) || ucret < 0)
        {
            Uyar("Seans ücreti geçerli bir sayı olmalı.", _slotUcret);
            return;
        }
        int gun = _slotGun.SelectedIndex;
        // Minutes from midnight; 18:30 gives 1110.
        int basDakika = _slotSaat.Value.Hour * 60 + _slotSaat.Value.Minute;
        // Hours to minutes; 1.5 gives 90.
        int sureDakika = (int)Math.Round(_slotSure.Value * 60M);
        // For a pitch that allows only full hours, 18:30 is rejected because 1110 % 60 = 30.
        if (basDakika % 60 != 0 && saha.TamSaatZorunlu)
        {
            Uyar("Bu saha yalnız tam saatte (ör. 18:00) başlayan seans kabul ediyor.", _slotSaat);
            return;
        }
        // Overlap test on the same pitch and weekday, comparing only rows already in this list. An
        // existing 18:00 one-hour row (1080–1140) overlaps a new 18:30 row (1110, 90 minutes). A
        // row starting at 1140 does not overlap it, because the interval ends are exclusive.
        if (_slotlar.Any(x => x.SahaId == saha.Id && x.HaftaninGunu == gun
                && x.BasDakika < basDakika + sureDakika
                && basDakika < x.BasDakika + x.SureDakika))
        {
            Uyar("Bu saha/gün/saat aralığı listede zaten var.");
            return;
        }
        _slotlar.Add(new SahaAboneSlot
        {
            SahaId = saha.Id,
            SahaAdi = saha.Adi,
            HaftaninGunu = gun,
            BasDakika = basDakika,
            SureDakika = sureDakika,
            SeansUcreti = ucret,
        });
        SlotGridDoldur();
        ToplamOnizlemeGuncelle();
        DurumYaz("");
    }

    private void SlotGridDoldur()
    {
        // The grid is cleared and rebuilt in list order so that row indexes keep matching
        // _slotlar.
        _slotGrid.Rows.Clear();
        foreach (SahaAboneSlot x in _slotlar)
        {
            _slotGrid.Rows.Add(x.SahaAdi, x.GunAdi, x.SaatAraligi, x.SeansUcreti.ToString("N2", Tr), "Sil");
        }
    }

    /// <summary>Önizleme için tahmini hafta sayısı: başlangıç..bitiş dönemindeki bu gün kaç kez var (gerçek
    /// çakışma kontrolü kayıt sırasında serviste yapılır, buradaki sadece bilgi amaçlı — çakışanlar sonra ayrı
    /// bilgi kutusunda gösterilir).</summary>
    private int TahminiHaftaSayisi(int haftaninGunu)
    {
        DateTime bas = _basTarih.Value.Date;
        DateTime son = _bitTarih.Value.Date;
        if (son <= bas)
        {
            return 0;
        }
        // Turns the start date's weekday into the Monday = 0 index: Sunday (0) becomes 6 and
        // Monday (1) becomes 0.
        int basGunOrt = ((int)bas.DayOfWeek + 6) % 7;
        // Days from the start date to the first date that falls on the row's weekday. A Wednesday
        // start (2) with a Monday row (0) gives (0 - 2 + 7) % 7 = 5.
        int fark = (haftaninGunu - basGunOrt + 7) % 7;
        DateTime ilkHafta = bas.AddDays(fark);
        int haftaSayisi = 0;
        // Counts that date and every seventh day after it, up to and including the end date. A
        // Wednesday start with a Wednesday end 14 days later gives 3 for a Wednesday row.
        for (DateTime t = ilkHafta; t <= son; t = t.AddDays(7))
        {
            haftaSayisi++;
        }
        return haftaSayisi;
    }

    private void ToplamOnizlemeGuncelle()
    {
        decimal toplam = 0M;
        int toplamSeans = 0;
        foreach (SahaAboneSlot s in _slotlar)
        {
            // Each row adds its fee × its weekday count; for example, 600 over 52 weeks adds
            // 31,200.
            int h = TahminiHaftaSayisi(s.HaftaninGunu);
            toplam += s.SeansUcreti * h;
            toplamSeans += h;
        }
        _toplamOnizleme.Text = $"Tahmini toplam: {_slotlar.Count} satır, {toplamSeans} seans = "
            + $"{toplam.ToString("N2", Tr)} ₺  (çakışan haftalar Kaydet'te otomatik atlanır)";
    }

    protected override bool Kaydet()
    {
        if (_cariSecili is null)
        {
            Uyar("Cari seçiniz.", _cariGoster);
            return false;
        }
        if (_slotlar.Count == 0)
        {
            Uyar("En az bir Saha/Gün/Saat satırı ekleyip “+ Ekle” ile listeye alın.");
            return false;
        }
        // This check runs again at save time because the start date can be moved after the end
        // date was picked.
        if (_bitTarih.Value.Date <= _basTarih.Value.Date)
        {
            Uyar("Bitiş tarihi başlangıçtan sonra olmalı.", _bitTarih);
            return false;
        }

        int odemeTipi = _odemeTipi.SelectedIndex;
        SahaAbone kayit = new()
        {
            CariId = _cariSecili.HesapId,
            CariUnvan = _cariSecili.Unvan,
            BasTarih = _basTarih.Value.Date,
            BitTarih = _bitTarih.Value.Date,
            OdemeTipi = odemeTipi,
            Slotlar = [.. _slotlar],
        };
        int aboneId;
        int gercekTaksit;
        List<(string SahaAdi, DateTime Tarih)> cakisan;
        try
        {
            (aboneId, gercekTaksit, cakisan) = HaliSahaAboneServis.AboneKaydet(kayit);
        }
        catch (Exception ex)
        {
            Uyar(ex.Message);
            return false;
        }

        // Conflicts only produce a warning; the subscription stays saved and the flow continues.
        if (cakisan.Count > 0)
        {
            Mesaj.Uyari(this, $"{gercekTaksit} seans oluşturuldu.\n\nŞu {cakisan.Count} tarih başka bir "
                              + "rezervasyonla çakıştığı için OLUŞTURULAMADI (elden çözülmeli):\n"
                              + string.Join("\n", cakisan.Select(x => $"{x.SahaAdi} — {x.Tarih:dd.MM.yyyy dddd}")));
        }

        // The payment amount comes from the stored record, not from the preview. If the record is
        // not found, the amount is 0 and no payment dialog opens.
        decimal toplamTutar = HaliSahaAboneServis.Getir(aboneId)?.ToplamTutar ?? 0M;
        string aciklamaEk = string.Join(", ", _slotlar.Select(s => s.GunAdi + " " + s.SaatAraligi));
        OdemeAkisiniBaslat(aboneId, odemeTipi, toplamTutar, aciklamaEk);
        // Returns true even if the payment dialogs are cancelled, because the subscription is
        // already stored by this point.
        return true;
    }

    private void OdemeAkisiniBaslat(int aboneId, int odemeTipi, decimal toplamTutar, string aciklamaEk)
    {
        // Per match (1), a missing account or a total of zero or less means nothing is charged
        // here.
        if (odemeTipi == 1 || _cariSecili is null || toplamTutar <= 0)
        {
            return;
        }
        if (odemeTipi == 0)
        {
            // Peşin: toplam tutar CariIslem(5 "Satış") ile cariye borçlanır.
            using (CariIslemForm borcForm = new(_cariSecili, 5, false, toplamTutar, "Halı Saha Abonelik Bedeli — " + aciklamaEk))
            {
                // Index 0: the whole total is first posted as a debit with type 5, the code the
                // comment above calls a sale.
                borcForm.ShowDialog(this);
            }

            DialogResult hizli = Mesaj.Goster(this,
                "Şimdi bir tahsilat da alınsın mı?\nKalan tutar istendiğinde Hesaplar → Cari İşlem ekranından ayrıca alınabilir.\n\n"
                + "Evet = Nakit Tahsilat, Hayır = Banka Tahsilat, İptal = Şimdi Alma",
                "CyvoDor", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (hizli == DialogResult.Cancel)
            {
                return;
            }
            // Following the prompt text, Yes opens the cash collection and No the bank collection.
            // Their type codes are passed to CariIslemForm.
            int tahsilatTipi = hizli == DialogResult.Yes ? 1 : 3;
            CariIslemForm tahsilatForm = new(_cariSecili, tahsilatTipi, false, toplamTutar,
                "Halı Saha Abonelik Tahsilatı — " + aciklamaEk);
            try
            {
                tahsilatForm.ShowDialog(this);
            }
            finally
            {
                tahsilatForm.Dispose();
            }
        }
        else
        {
            // Ön ödeme: tahsilat olarak alınır, kaydedilen tutar aboneliğin ön ödeme bakiyesine eklenir.
            DialogResult hizli = Mesaj.Goster(this,
                $"Ön ödeme bakiyesi olarak {toplamTutar.ToString("N2", Tr)} ₺ yüklensin mi?\n\n"
                + "Evet = Nakit Tahsilat, Hayır = Banka Tahsilat, İptal = Şimdi Yükleme",
                "CyvoDor", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (hizli == DialogResult.Cancel)
            {
                return;
            }
            int onOdemeTipi = hizli == DialogResult.Yes ? 1 : 3;
            using CariIslemForm onOdemeForm = new(_cariSecili, onOdemeTipi, false, toplamTutar,
                "Halı Saha Ön Ödeme Yükleme — " + aciklamaEk);
            // The balance grows only when the dialog ends with OK, and only by the amount actually
            // recorded. If 1000 of a 2400 total is recorded, the balance goes up by 1000.
            if (onOdemeForm.ShowDialog(this) == DialogResult.OK && onOdemeForm.KaydedilenTutar > 0M)
            {
                HaliSahaAboneServis.OnOdemeBakiyeArtir(aboneId, onOdemeForm.KaydedilenTutar);
            }
        }
    }

    /// <summary>
    /// This order sets the weekday indexes, Monday = 0 through Sunday = 6, used by the day picker
    /// and by TahminiHaftaSayisi.
    /// </summary>
    private static readonly string[] GunAdlari = ["Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar"];
}
