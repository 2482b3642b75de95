/*
 * Shows one pitch reservation's bill: the pitch rent from its duration and hourly rate, the
 * snack-bar lines added to it, and the grand total. It also lets the user change the reservation's
 * state or close the bill into a sales receipt. Products come in by barcode (scale barcodes
 * included) or from a group/search picker on the right, and each addition goes straight to the
 * service. After every write the form calls Yenile, which reloads the lines, recomputes the totals
 * and re-enables the buttons from the current state. Degisti tells the owner that something was
 * written while the form was open.
 */
using System.Data;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Rezervasyon hesabı: saha kirası + büfe satışı; Hesabı Kapat satış fişi keser.</summary>
public sealed class RezervasyonHesapForm : Form
{
    private readonly HaliSaha.Rezervasyon _rez;
    /// <summary>
    /// Loaded once in the constructor. A read failure leaves it null, so closing the bill charges
    /// the full total as if there were no subscription.
    /// </summary>
    private readonly HaliSaha.SahaAbone? _abone;   // varsa: ödeme yöntemi + Ön Ödemeli bakiye
    /// <summary>
    /// Reloaded from the service on each Yenile. The cancel check and HesapKapat both use this
    /// copy, so it must be refreshed after every line change.
    /// </summary>
    private List<HaliSaha.RezervasyonSatirKayit> _satirlar = new();
    private List<Satis.StokGrupTanim> _gruplar = new();
    /// <summary>
    /// Zero means no group is selected, and UrunGridDoldur then shows an empty product list unless
    /// a search text is set.
    /// </summary>
    private int _aktifGrupId;
    /// <summary>
    /// Holds the debounced search text. When it is non-empty it overrides the active group in
    /// UrunGridDoldur.
    /// </summary>
    private string _urunArama = "";

    private readonly Label _bilgiLbl = new();
    private readonly Label _notLbl = new();
    private readonly TextBox _barkodKutusu = new()
    {
        BorderStyle = BorderStyle.FixedSingle,
        Font = new Font("Segoe UI", 12F, FontStyle.Bold),
    };
    /// <summary>
    /// Debounce for the product search: each keystroke restarts the 400 ms wait, so the search runs
    /// once, 400 ms after the last key.
    /// </summary>
    private readonly System.Windows.Forms.Timer _aramaBekle = new() { Interval = 400 };
    /// <summary>
    /// Kept so Yenile can open or close the note row. SolPanel sets it during construction, before
    /// Load calls Yenile.
    /// </summary>
    private TableLayoutPanel? _kok;
    private readonly DataGridView _grid = new();
    private readonly Label _kiraLbl = new();
    private readonly Label _toplamLbl = new();
    private readonly TextBox _aramaKutusu = new()
    {
        BorderStyle = BorderStyle.FixedSingle,
        Font = new Font("Segoe UI", 10.5F),
    };
    private readonly FlowLayoutPanel _grupSekme = new();
    private readonly FlowLayoutPanel _urunGrid = new();
    private PosButton? _oynaniyorBtn;
    private PosButton? _duzenleBtn;
    private PosButton? _iptalBtn;

    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Set to true only after a service call that changed data succeeds, so the owner can tell
    /// whether it needs to reload its own view.
    /// </summary>
    public bool Degisti { get; private set; }

    public RezervasyonHesapForm(HaliSaha.Rezervasyon rez)
    {
        _rez = rez;
        UiTema.Ipucu(_barkodKutusu, "Barkod okutun (Enter)…");
        // Only a reservation with an AboneId triggers the subscription lookup.
        try { _abone = _rez.AboneId is int aid ? HaliSaha.HaliSahaAboneServis.Getir(aid) : null; }
        catch { _abone = null; }   // abonelik okunamazsa normal (kasa ödemeli) akışa düşer
        Text = "CyvoDor — Rezervasyon Hesabı";
        Icon = UiTema.UygulamaSimgesi;
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10F);
        MinimumSize = new Size(1080, 680);
        Size = new Size(1200, 760);
        StartPosition = FormStartPosition.CenterParent;
        KeyPreview = true;

        // The title bar is added after the Fill body, so WinForms docks it first at the top and
        // the body takes the remaining area.
        Controls.Add(Govde());
        Controls.Add(UiTema.BaslikBar(this, "Rezervasyon Hesabı"));
        // İlk veri form gösterilmeden hemen önce (Load) yüklenir; barkod kutusu Shown'da odaklanır.
        Load += (_, _) => { Yenile(); GruplarYukle(); };
        Shown += (_, _) => _barkodKutusu.Focus();
    }

    // ====== Gövde: sol (bilgi + grid + butonlar) | sağ (ürün seçici) ======
    private Control Govde()
    {
        var govde = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            ColumnStyles = { new ColumnStyle(SizeType.Percent, 52F), new ColumnStyle(SizeType.Percent, 48F) },
        };
        govde.Controls.Add(SolPanel(), 0, 0);
        govde.Controls.Add(SagPanel(), 1, 0);
        return govde;
    }

    /// <summary>
    /// Builds the six-row left column and keeps its layout in _kok. The state-dependent buttons are
    /// stored in fields so ButonlariGuncelle can enable and relabel them later.
    /// </summary>
    private Control SolPanel()
    {
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 6,
            ColumnStyles = { new ColumnStyle(SizeType.Percent, 100) },
            RowStyles =
            {
                new RowStyle(SizeType.Absolute, 56), // bilgi
                new RowStyle(SizeType.Absolute, 0),  // rezervasyon notu (varsa Yenile yüksekliğini açar)
                new RowStyle(SizeType.Absolute, 48), // barkod
                new RowStyle(SizeType.Percent, 100), // grid
                new RowStyle(SizeType.Absolute, 60), // toplam
                new RowStyle(SizeType.Absolute, 64), // butonlar
            },
        };
        // Row 1 (note) starts at zero height. Yenile sets it to 40 only when the reservation has a
        // note.
        _kok = panel;

        _bilgiLbl.Dock = DockStyle.Fill;
        _bilgiLbl.Padding = new Padding(16, 10, 16, 0);
        _bilgiLbl.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
        _bilgiLbl.ForeColor = UiTema.Metin;
        _notLbl.Dock = DockStyle.Fill;
        _notLbl.Margin = new Padding(12, 0, 12, 4);
        _notLbl.Padding = new Padding(10, 4, 10, 4);
        _notLbl.BackColor = Color.FromArgb(254, 243, 199);
        _notLbl.ForeColor = Color.FromArgb(120, 53, 15);
        _notLbl.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
        _notLbl.TextAlign = ContentAlignment.MiddleLeft;
        _notLbl.AutoEllipsis = true;

        GridKur();

        var dip = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 4, 16, 4), BackColor = UiTema.Panel };
        _kiraLbl.Dock = DockStyle.Top; _kiraLbl.Height = 20;
        _kiraLbl.ForeColor = UiTema.MetinSoluk; _kiraLbl.Font = new Font("Segoe UI", 9F);
        _toplamLbl.Dock = DockStyle.Fill;
        _toplamLbl.TextAlign = ContentAlignment.MiddleRight;
        _toplamLbl.Font = new Font("Segoe UI", 15F, FontStyle.Bold);
        _toplamLbl.ForeColor = UiTema.Basari;
        // The Fill label is added before the Top label, so the rent line docks at the top and the
        // total fills the space under it.
        dip.Controls.Add(_toplamLbl);
        dip.Controls.Add(_kiraLbl);

        var butonlar = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 5, Padding = new Padding(16, 8, 16, 8),
        };
        // Five equal 20% columns, one for each action button.
        for (int i = 0; i < 5; i++) butonlar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
        PosButton Buton(string t, Color renk, Color renkAlt) =>
            new() { Text = t, Dock = DockStyle.Fill, Margin = new Padding(3), Yaricap = 10, Renk = renk, RenkAlt = renkAlt,
                    Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
        var oynaniyor = Buton("Oynanıyor", UiTema.Vurgu, UiTema.VurguKoyu);
        var duzenle = Buton("Düzenle", Color.FromArgb(217, 119, 6), Color.FromArgb(146, 64, 14));
        var iptal = Buton("İptal Et", UiTema.Tehlike, UiTema.TehlikeKoyu);
        var kapat = Buton("Kapat", UiTema.GriButon, UiTema.Koyult(UiTema.GriButon, 20));
        var hesabiKapat = Buton("Hesabı Kapat", UiTema.Basari, UiTema.BasariKoyu);
        oynaniyor.Click += (_, _) => OynaniyorTikla();
        duzenle.Click += (_, _) => DuzenleTikla();
        iptal.Click += (_, _) => IptalTikla();
        kapat.Click += (_, _) => Close();
        hesabiKapat.Click += (_, _) => HesabiKapatTikla();
        butonlar.Controls.Add(oynaniyor, 0, 0);
        butonlar.Controls.Add(duzenle, 1, 0);
        butonlar.Controls.Add(iptal, 2, 0);
        butonlar.Controls.Add(kapat, 3, 0);
        butonlar.Controls.Add(hesabiKapat, 4, 0);
        _oynaniyorBtn = oynaniyor;
        _duzenleBtn = duzenle;
        _iptalBtn = iptal;

        panel.Controls.Add(_bilgiLbl, 0, 0);
        var barkodSarici = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = UiTema.Panel,
            Padding = new Padding(12, 7, 12, 7),
            Margin = new Padding(0),
        };
        _barkodKutusu.Dock = DockStyle.Fill;
        _barkodKutusu.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // Suppressing the key stops the Enter from beeping or reaching the form, because
            // KeyPreview is on.
            e.Handled = e.SuppressKeyPress = true;
            BarkodOkut();
        };
        barkodSarici.Controls.Add(_barkodKutusu);
        panel.Controls.Add(_notLbl, 0, 1);
        panel.Controls.Add(barkodSarici, 0, 2);
        panel.Controls.Add(_grid, 0, 3);
        panel.Controls.Add(dip, 0, 4);
        panel.Controls.Add(butonlar, 0, 5);
        return panel;
    }

    private void GridKur()
    {
        _grid.Dock = DockStyle.Fill;
        UiTema.IzgaraTema(_grid);
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "adi", HeaderText = "Ürün", FillWeight = 46, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "miktar", HeaderText = "Miktar", FillWeight = 14, ReadOnly = true, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "fiyat", HeaderText = "B.Fiyat", FillWeight = 16, ReadOnly = true, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "tutar", HeaderText = "Tutar", FillWeight = 16, ReadOnly = true, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        // Each row's button column shows the fixed text "Sil". Clicks are handled in CellClick,
        // not through the cell value.
        _grid.Columns.Add(new DataGridViewButtonColumn { Name = "sil", HeaderText = "", FillWeight = 8, Text = "Sil", UseColumnTextForButtonValue = true, FlatStyle = FlatStyle.Flat });
        _grid.AllowUserToAddRows = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.CellClick += (_, e) =>
        {
            // A negative row index is a header click and is ignored.
            if (e.RowIndex < 0) return;
            if (_grid.Columns[e.ColumnIndex].Name == "sil") SatirSilTikla(e.RowIndex);
        };
    }

    /// <summary>
    /// Central refresh: it rewrites the header and note, reloads the lines from the service,
    /// redraws the grid, recomputes the rent, snack and grand totals, and updates the buttons. If
    /// the lines cannot be read, it shows an error and continues with an empty list.
    /// </summary>
    private void Yenile()
    {
        _bilgiLbl.Text = $"{_rez.SahaAdi}   ·   {_rez.Baslangic:dd.MM.yyyy HH:mm} - {_rez.Bitis:HH:mm}   ·   {_rez.MusteriGoster}"
                         + (_abone != null ? $"   ·   Abone ({_abone.OdemeTipiAdi})" : "");

        // Rezervasyon notu: satır sonları olabileceğinden tek satıra sadeleştirilip ellipsis'le yazılır;
        // not yoksa satır 0 yükseklikte kalır.
        string not = (_rez.Aciklama ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        // Line breaks become spaces and the text is trimmed. A note holding only whitespace
        // therefore counts as no note and keeps the row hidden.
        _notLbl.Text = not.Length > 0 ? "Not: " + not : "";
        if (_kok != null) _kok.RowStyles[1].Height = not.Length > 0 ? 40 : 0;

        try { _satirlar = HaliSaha.HaliSahaServis.SatirlarGetir(_rez.Id); }
        catch (Exception ex) { Mesaj.Hata(this, "Satırlar okunamadı:\n" + ex.Message); _satirlar = new(); }

        _grid.Rows.Clear();
        foreach (var s in _satirlar)
        {
            int ri = _grid.Rows.Add(s.StokAdi, s.Miktar.ToString("0.##", Tr), s.BFiyat.ToString("N2", Tr),
                                    s.Tutar.ToString("N2", Tr), "Sil");
            // The line's database id is stored in the row Tag. SatirSilTikla reads it back to know
            // which line to delete.
            _grid.Rows[ri].Tag = s.Id;
        }

        // The variable holds the duration in hours, not a fee. The label shows it with "0.##",
        // while the rent uses it rounded to two decimals.
        decimal saatUcreti = (decimal)(_rez.Bitis - _rez.Baslangic).TotalHours;
        // Example: 19:00–20:20 is 1.3333 h, which rounds to 1.33; at 300 ₺/h the rent is 399.00 ₺.
        // HesabiKapatTikla repeats this exact formula, so the shown total and the charged total
        // match.
        decimal kira = Math.Round(saatUcreti, 2) * _rez.SahaSaatlikUcret;
        decimal bufe = _satirlar.Sum(s => s.Tutar);
        _kiraLbl.Text = $"Saha Kirası: {saatUcreti:0.##} saat × {_rez.SahaSaatlikUcret.ToString("N2", Tr)} ₺ = {kira.ToString("N2", Tr)} ₺   ·   Büfe: {bufe.ToString("N2", Tr)} ₺";
        _toplamLbl.Text = "Genel Toplam: " + (kira + bufe).ToString("N2", Tr) + " ₺";

        ButonlariGuncelle();
    }

    // Kapandı olunca düzenle/iptal pasif olur; Oynanıyor butonu metni durumdan belli olur ("Geri Aç").
    private void ButonlariGuncelle()
    {
        bool kapali = _rez.Durum == HaliSaha.RezervasyonDurum.Kapandi;
        if (_oynaniyorBtn != null)
        {
            // The state button is enabled only for Rezerve, Oynaniyor and Kapandi. Any other state
            // disables it.
            _oynaniyorBtn.Enabled = _rez.Durum is HaliSaha.RezervasyonDurum.Rezerve or HaliSaha.RezervasyonDurum.Oynaniyor
                                                 or HaliSaha.RezervasyonDurum.Kapandi;
            _oynaniyorBtn.Text = _rez.Durum switch
            {
                HaliSaha.RezervasyonDurum.Oynaniyor => "Rezerve'ye Al",
                HaliSaha.RezervasyonDurum.Kapandi => "Geri Aç",
                _ => "Oynanıyor",
            };
            // Forces a repaint so the custom button redraws its new text.
            _oynaniyorBtn.Invalidate();
        }
        if (_duzenleBtn != null) _duzenleBtn.Enabled = !kapali;
        // Büfe satırı varken iptal edilemez; IptalTikla da aynı kontrolü yapar.
        if (_iptalBtn != null) _iptalBtn.Enabled = !kapali && _satirlar.Count == 0;
    }

    /// <summary>
    /// On a closed reservation it delegates to GeriAc. Otherwise it toggles Oynaniyor to Rezerve,
    /// and Rezerve (or any other open state) to Oynaniyor.
    /// </summary>
    private void OynaniyorTikla()
    {
        if (_rez.Durum == HaliSaha.RezervasyonDurum.Kapandi)
        {
            if (GeriAc(this, _rez)) { Degisti = true; Yenile(); }
            return;
        }
        var yeni = _rez.Durum == HaliSaha.RezervasyonDurum.Oynaniyor
            ? HaliSaha.RezervasyonDurum.Rezerve
            : HaliSaha.RezervasyonDurum.Oynaniyor;
        try { HaliSaha.HaliSahaServis.RezervasyonDurumGuncelle(_rez.Id, yeni); }
        catch (Exception ex) { Mesaj.Hata(this, ex.Message); return; }
        // The local state changes only after the service call succeeded. A failure returns before
        // this, so the screen keeps showing the stored state.
        _rez.Durum = yeni;
        Degisti = true;
        Yenile();
    }

    /// <summary>
    /// Kapanmış bir rezervasyonu geri açar: bağlı satış fişi iptal edilir, rezervasyon "Oynanıyor"
    /// durumuna döner. Başarılıysa true.
    /// </summary>
    public static bool GeriAc(IWin32Window? sahip, HaliSaha.Rezervasyon rez)
    {
        // Public and static, so it can be used without an open bill form. It never sets rez.Durum
        // itself; callers refresh from whatever state rez holds after HesapGeriAc.
        if (rez.Durum != HaliSaha.RezervasyonDurum.Kapandi) return false;
        // Either full authority or the sales-cancel permission lets the user pass.
        if (!Auth.Oturum.Yetki.TamYetki && !Auth.Oturum.Yetki.SatisIptal)
        {
            Mesaj.Uyari(sahip, "Kapanmış rezervasyonu geri açmak için fiş iptal yetkisi gerekir.");
            return false;
        }
        // Ön Ödemeli abonelik seansı: kapanışta ön ödeme bakiyesinden düşülen tutar geri yüklenemez
        // → geri açmaya izin verilmez.
        HaliSaha.SahaAbone? abone = null;
        // A lookup failure leaves abone null, and then the prepaid block below does not apply.
        try { abone = rez.AboneId is int aidGeri ? HaliSaha.HaliSahaAboneServis.Getir(aidGeri) : null; }
        catch { }
        // OdemeTipi 2 is the prepaid type. The same code in HesabiKapatTikla takes rent from the
        // prepaid balance, which is why reopening is refused here.
        if (abone?.OdemeTipi == 2)
        {
            Mesaj.Uyari(sahip, "Ön Ödemeli abonelik seansı geri açılamaz — kapanışta ön ödeme bakiyesinden düşülen tutar otomatik geri yüklenemiyor.\n" +
                "Gerekirse Fiş Yönetimi'nden fişi iptal edip abonelik bakiyesini elle düzeltin.");
            return false;
        }
        // A missing or non-positive DepoFisId is treated as having no linked receipt. Only the
        // confirmation text changes.
        string fisBilgi = rez.DepoFisId is int fid && fid > 0
            ? $"Satış fişi #{rez.DepoFisId} İPTAL edilecek"
            : "Bağlı satış fişi yok";
        if (!Mesaj.Onay(sahip,
                $"Kapanmış rezervasyon geri açılsın mı?\n\n{rez.SahaAdi} · {rez.Baslangic:dd.MM.yyyy HH:mm} · {rez.MusteriGoster}\n\n" +
                $"{fisBilgi}; rezervasyon \"Oynanıyor\" durumuna döner, büfe satırları korunur.\n" +
                $"Hesabı tekrar kapatınca yeni fiş kesilir.")) return false;
        try { HaliSaha.HaliSahaServis.HesapGeriAc(rez); }
        catch (Exception ex) { Mesaj.Hata(sahip, "Geri açılamadı:\n" + ex.Message); return false; }
        return true;
    }

    /// <summary>
    /// Asks for confirmation, then deletes the line whose id is in the row Tag. A row without an
    /// int Tag is ignored.
    /// </summary>
    private void SatirSilTikla(int rowIndex)
    {
        if (_grid.Rows[rowIndex].Tag is not int satirId) return;
        if (!Mesaj.Onay(this, "Bu satır silinsin mi?")) return;
        HaliSaha.HaliSahaServis.SatirSil(satirId);
        Degisti = true;
        Yenile();
    }

    /// <summary>
    /// Opens the reservation card in edit mode. After OK it reloads the reservation and copies back
    /// only pitch, time, customer and note fields; Durum and the other fields keep their in-memory
    /// values.
    /// </summary>
    private void DuzenleTikla()
    {
        if (_rez.Durum == HaliSaha.RezervasyonDurum.Kapandi)
            { Mesaj.Uyari(this, "Kapanmış (ödenmiş) rezervasyon düzenlenemez."); return; }
        List<HaliSaha.SahaTanim> sahalar;
        try { sahalar = HaliSaha.HaliSahaServis.Sahalar(Common.KayitDurum.Aktif); }
        catch (Exception ex) { Mesaj.Hata(this, ex.Message); return; }

        // eski rezervasyon parametreyle geldi → Düzenle modu
        using var kart = new RezervasyonKartForm(_rez, sahalar);
        if (kart.ShowDialog(this) != DialogResult.OK) return;

        var g = HaliSaha.HaliSahaServis.RezervasyonGetir(_rez.Id);
        // If the reload returns null, the old values stay on screen, but the form still marks
        // itself changed and refreshes.
        if (g != null)
        {
            _rez.SahaId = g.SahaId; _rez.SahaAdi = g.SahaAdi; _rez.SahaSaatlikUcret = g.SahaSaatlikUcret;
            _rez.Tarih = g.Tarih; _rez.Baslangic = g.Baslangic; _rez.Bitis = g.Bitis;
            _rez.MusteriAdi = g.MusteriAdi; _rez.MusteriTel = g.MusteriTel; _rez.Aciklama = g.Aciklama;
        }
        Degisti = true;
        Yenile();
    }

    private void IptalTikla()
    {
        if (_rez.Durum == HaliSaha.RezervasyonDurum.Kapandi)
            { Mesaj.Uyari(this, "Kapanmış (ödenmiş) rezervasyon iptal edilemez."); return; }
        // Same rule as the disabled Cancel button: a reservation with snack lines cannot be
        // cancelled until they are deleted.
        if (_satirlar.Count > 0)
            { Mesaj.Uyari(this, "Bu rezervasyonda büfe satışı var — iptal edilemez. Önce satırları silin."); return; }
        if (!Mesaj.Onay(this, "Rezervasyon İPTAL edilsin mi?\n(Ajandadaki blok kaldırılır.)")) return;
        try { HaliSaha.HaliSahaServis.RezervasyonIptal(_rez.Id); }
        catch (Exception ex) { Mesaj.Hata(this, ex.Message); return; }
        Degisti = true;
        // After a successful cancel the form closes instead of refreshing, because the reservation
        // no longer has an active bill.
        Close();
    }

    // ====== Hesabı Kapat ======
    private void HesabiKapatTikla()
    {
        if (_rez.Durum == HaliSaha.RezervasyonDurum.Kapandi)
            { Mesaj.Uyari(this, "Bu rezervasyonun hesabı zaten kapatılmış.\nDeğişiklik için önce \"Geri Aç\"."); return; }

        // Recomputed here the same way as in Yenile, instead of parsing the labels.
        decimal kira = Math.Round((decimal)(_rez.Bitis - _rez.Baslangic).TotalHours, 2) * _rez.SahaSaatlikUcret;
        decimal bufe = _satirlar.Sum(s => s.Tutar);
        decimal toplam = kira + bufe;
        // A zero rate and no lines, or a zero duration, gives nothing to close.
        if (toplam <= 0m) { Mesaj.Uyari(this, "Kapatılacak bir tutar yok."); return; }

        // Abonelikte ödenecek tutar aboneliğin OdemeTipi'ne göre belirlenir:
        //   0 (Cari)       → kira alınmaz, yalnız büfe ödenir.
        //   2 (Ön Ödemeli) → kira önce ön ödeme bakiyesinden düşülür (yettiği kadar), kalan kira + büfe
        //                    ödeme penceresiyle alınır.
        //   diğer / abonelik yok → toplamın tamamı ödeme penceresiyle alınır.
        decimal ayriBakiyeDus = 0m;
        decimal odenecek = toplam;
        // A Cari (type 0) subscription is charged only for the snack bar. The rent is neither
        // charged here nor taken from any balance.
        if (_abone != null && _abone.OdemeTipi == 0) odenecek = bufe;
        else if (_abone != null && _abone.OdemeTipi == 2)
        {
            // Example: rent 900, prepaid balance 500, snacks 120. The balance covers 500, and 400
            // + 120 = 520 goes to the payment window. With a balance of 1000 and no snacks,
            // nothing is due.
            ayriBakiyeDus = Math.Min(_abone.OnOdemeBakiye, kira);
            odenecek = (kira - ayriBakiyeDus) + bufe;
        }

        // These defaults are used when nothing is due, for example a fully prepaid rent:
        // HesapKapat then gets transaction type 1 with zero amounts and no payment window opens.
        int islem = 1;
        decimal nakit = 0, kart = 0, acik = 0;
        int hesapKapatCariId = _rez.CariId ?? 0;
        IReadOnlyList<Satis.SatisOdemeRow>? kalemler = null;

        if (odenecek > 0m)
        {
            var kur = Satis.SatisServis.KurGetir();
            using var pencere = new OdemeForm(odenecek, kur, 1);
            if (pencere.ShowDialog(this) != DialogResult.OK) return;
            islem = pencere.IslemTipi;
            nakit = pencere.Nakit; kart = pencere.Kart; acik = pencere.Acik;
            // A customer chosen in the payment window takes priority. Otherwise the reservation's
            // own customer is used, or 0 if it has none.
            hesapKapatCariId = pencere.CariId > 0 ? pencere.CariId : (_rez.CariId ?? 0);
            kalemler = pencere.Kalemler;
        }

        try
        {
            // The receipt is written first. The prepaid balance is only reduced after this
            // succeeds, so a failed close leaves the balance unchanged.
            int satisId = HaliSaha.HaliSahaServis.HesapKapat(_rez, _satirlar, islem, nakit, kart, acik, hesapKapatCariId, out _, out _);
            if (ayriBakiyeDus > 0m) HaliSaha.HaliSahaAboneServis.OnOdemeDus(_abone!.Id, ayriBakiyeDus);
            // Payment rows exist only when the payment window was shown. A failure to record them
            // is swallowed, so the close still reports success.
            if (kalemler != null)
                try { Satis.SatisServis.OdemeKaydet(satisId, kalemler); } catch { }
            Mesaj.Bilgi(this, $"Hesap kapatıldı — Fiş #{satisId}.");
        }
        catch (Exception ex) { Mesaj.Hata(this, "Hesap kapatılamadı:\n" + ex.Message); return; }
        Degisti = true;
        Close();
    }

    // ====== Sağ panel: ürün seçici ======
    private Control SagPanel()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(10, 8, 10, 8) };

        _aramaKutusu.Dock = DockStyle.Fill;
        UiTema.Ipucu(_aramaKutusu, "Ürün ara (ad)…");
        // On Tick the timer stops itself, so the search runs once per pause, not every 400 ms.
        _aramaBekle.Tick += (_, _) => { _aramaBekle.Stop(); _urunArama = _aramaKutusu.Text.Trim(); UrunGridDoldur(); };
        _aramaKutusu.TextChanged += (_, _) => { _aramaBekle.Stop(); _aramaBekle.Start(); };
        // The timer is disposed with the form so it cannot fire into a closed form.
        FormClosed += (_, _) => _aramaBekle.Dispose();
        panel.Controls.Add(_aramaKutusu);

        _grupSekme.Dock = DockStyle.Fill;
        _grupSekme.WrapContents = true;
        _grupSekme.AutoScroll = true;
        _grupSekme.BackColor = UiTema.Panel;
        _grupSekme.Padding = new Padding(6);

        var urunKapsayici = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTema.Arkaplan };
        // Top-docked and auto-sized inside an auto-scrolling panel, so a long product list grows
        // downward and scrolls instead of being clipped.
        _urunGrid.Dock = DockStyle.Top;
        _urunGrid.WrapContents = true;
        _urunGrid.AutoSize = true;
        _urunGrid.Padding = new Padding(8);
        urunKapsayici.Controls.Add(_urunGrid);

        // Arama | grup sekmeleri | ürünler — yalnız ürün alanı form yüksekliğine göre esner.
        var kok = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
            ColumnStyles = { new ColumnStyle(SizeType.Percent, 100) },
            RowStyles =
            {
                new RowStyle(SizeType.Absolute, 46),
                new RowStyle(SizeType.Absolute, 84),
                new RowStyle(SizeType.Percent, 100),
            },
        };
        kok.Controls.Add(panel, 0, 0);
        kok.Controls.Add(_grupSekme, 0, 1);
        kok.Controls.Add(urunKapsayici, 0, 2);
        return kok;
    }

    private void GruplarYukle()
    {
        try { _gruplar = Satis.TanimServis.Gruplar(Common.KayitDurum.Aktif); }
        catch (Exception ex) { Mesaj.Hata(this, "Stok grupları okunamadı:\n" + ex.Message); _gruplar = new(); }
        // The first active group becomes the selection. With no groups, _aktifGrupId stays 0.
        if (_gruplar.Count > 0) _aktifGrupId = _gruplar[0].Id;
        GrupSekmesiKur();
    }

    private void GrupSekmesiKur()
    {
        _grupSekme.Controls.Clear();
        foreach (var g in _gruplar)
        {
            var btn = new PosButton
            {
                Text = g.Adi, Size = new Size(120, 32), Margin = new Padding(3),
                Yaricap = 8, Tag = g.Id, Renk = UiTema.GriButon, UstMetin = UiTema.GriButonMetin,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            };
            // Picking a group clears the search so the group's products show. Clearing the box
            // also fires TextChanged, which restarts the debounce timer.
            btn.Click += (_, _) => { _aktifGrupId = g.Id; _urunArama = ""; _aramaKutusu.Text = ""; GrupVurgula(); };
            _grupSekme.Controls.Add(btn);
        }
        GrupVurgula();
    }

    private void GrupVurgula()
    {
        foreach (var c in _grupSekme.Controls)
        {
            if (c is not PosButton b) continue;
            // The Tag holds the group id, and the button whose Tag equals _aktifGrupId is
            // highlighted.
            bool aktif = b.Tag is int id && id == _aktifGrupId;
            b.Renk = aktif ? UiTema.Vurgu : UiTema.GriButon;
            b.RenkAlt = aktif ? UiTema.VurguKoyu : null;
            b.UstMetin = aktif ? Color.White : UiTema.GriButonMetin;
        }
        UrunGridDoldur();
    }

    private void UrunGridDoldur()
    {
        _urunGrid.Controls.Clear();
        List<Satis.StokBilgi> urunler;
        try
        {
            // A search text searches all stock, up to 60 results. Otherwise the active group's
            // stock is listed, up to 100; with no group the list is empty.
            urunler = _urunArama.Length > 0
                ? Satis.SatisServis.StokAraGenis(_urunArama, 60)
                : _aktifGrupId > 0 ? Satis.SatisServis.GrupStoklari(_aktifGrupId, "", 100) : new();
        }
        catch (Exception ex) { Mesaj.Hata(this, "Ürünler okunamadı:\n" + ex.Message); return; }

        foreach (var stok in urunler)
        {
            var btn = new PosButton
            {
                Text = stok.Adi + "\n" + stok.SFiyat1.ToString("N2", Tr) + " ₺",
                Size = new Size(128, 76), Margin = new Padding(5),
                Yaricap = 10, Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
            };
            // The loop variable is captured per iteration, so each button adds its own stock item.
            btn.Click += (_, _) => UrunTikla(stok);
            _urunGrid.Controls.Add(btn);
        }
    }

    // ====== Barkod okutma (terazi barkodu dahil) ======
    private void BarkodOkut()
    {
        string okunan = _barkodKutusu.Text.Trim();
        _barkodKutusu.Clear();
        if (okunan.Length == 0) return;
        if (_rez.Durum == HaliSaha.RezervasyonDurum.Kapandi)
            { Mesaj.Uyari(this, "Hesabı kapatılmış rezervasyona ürün eklenemez (önce Geri Aç)."); return; }

        string barkod = okunan;
        decimal miktar = 1m;
        if (Data.ParamServis.Bool("Terazi Barkod Aktif", true))
        {
            // The prefixes come from parameters, defaulting to "27,28,29". An empty setting passes
            // null to Coz instead of an empty array.
            var onekler = Data.ParamServis.Metin("Terazi Barkod Önekleri", "27,28,29").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).ToArray();
            int bolen = (int)Data.ParamServis.Sayi("Terazi Barkod Bölen", 1000m);
            // A configured divisor of zero or less falls back to 1000, so Coz never gets a
            // non-positive divisor.
            var sonuc = Common.Barkod.Coz(okunan, bolen <= 0 ? 1000 : bolen, onekler.Length > 0 ? onekler : null);
            // If the code is not a scale barcode, the scanned text is looked up as-is with
            // quantity 1.
            if (sonuc.HasValue) { barkod = sonuc.Value.StokBarkod; miktar = sonuc.Value.Miktar; }
        }

        Satis.StokBilgi? stok;
        try { stok = Satis.SatisServis.BarkodAra(barkod); }
        catch (Exception ex) { Mesaj.Hata(this, "Barkod aranamadı:\n" + ex.Message); return; }
        if (stok == null)
        {
            Mesaj.Uyari(this, $"“{okunan}” barkodlu ürün bulunamadı.");
            _barkodKutusu.Focus();
            return;
        }
        // A positive barcode price that differs from the list price replaces it on this stock
        // object before the line is added.
        if (stok.BarkodFiyat > 0m && stok.BarkodFiyat != stok.SFiyat1) stok.SFiyat1 = stok.BarkodFiyat;   // barkoddaki fiyat
        else if (!Common.DovizIso.TlMi(stok.SDoviz1))                        // döviz fiyatlı ürün: güncel satış kuruyla TL'ye çevrilir
        {
            string iso = Common.DovizIso.Iso(stok.SDoviz1);
            decimal k = 1m;
            // k stays 1 when the rate is missing, non-positive or the lookup throws, and the check
            // below then stops the line from being added.
            try { if (Satis.SatisServis.KurSatis().TryGetValue(iso, out var kv) && kv > 0) k = kv; } catch { }
            if (k == 1m) { Mesaj.Uyari(this, $"“{stok.Adi}” {iso} fiyatlı ve güncel {iso} satış kuru yok — Döviz Kuru girin."); return; }
            // Example: 10.00 USD at a 32.50 sales rate becomes 325.00 ₺, rounded to two decimals.
            stok.SFiyat1 = Math.Round(stok.SFiyat1 * k, 2);
        }

        try { HaliSaha.HaliSahaServis.SatirEkle(_rez.Id, stok, miktar); }
        catch (Exception ex) { Mesaj.Hata(this, ex.Message); return; }
        Degisti = true;
        Yenile();
        // Focus returns to the barcode box so the next scan can follow right away.
        _barkodKutusu.Focus();
    }

    /// <summary>
    /// Adds one unit of the clicked product at the price in the picker's StokBilgi.
    /// </summary>
    private void UrunTikla(Satis.StokBilgi stok)
    {
        try { HaliSaha.HaliSahaServis.SatirEkle(_rez.Id, stok, 1m); }
        catch (Exception ex) { Mesaj.Hata(this, ex.Message); return; }
        Degisti = true;
        Yenile();
    }
}
