/*
 * Shows a full-screen list of e-invoice company records with search, add/edit through a card
 * dialog, delete, and a background bulk update. The records last fetched from the service are kept
 * in _sonSonuc, and each grid row's Tag holds only the record Id, so the selected row is mapped
 * back to a record through that list. Search, a confirmed add/edit and a delete all finish by
 * rerunning the search, which falls back to the latest-records load when the search box is empty.
 * The bulk update runs on a thread-pool task and reports progress and its result to the UI thread
 * through BeginInvoke.
 */
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// e-Fatura Firma Listesi (EFATURA_FIRMA) — VKN/TCKN + ünvan araması, satıra çift tıkla düzenle,
/// ekle/sil. Liste veri-doğrudan (tam ekran); form kartı <see cref="EfaturaFirmaKartForm"/>.
/// </summary>
public sealed class EfaturaFirmaListForm : Form
{
    private readonly TextBox _ara;
    private readonly DataGridView _grid;
    private readonly Label _durum;
    private readonly DateTimePicker _topluTarih;
    private readonly PosButton _topluBtn;
    /// <summary>
    /// Latest result set; SonucuGrideYaz draws the grid from it and SeciliKayit searches it, so it
    /// must be replaced before the grid is redrawn. It starts empty, so a lookup before the first
    /// load finds nothing.
    /// </summary>
    private List<EfaturaFirmaKaydi> _sonSonuc = [];

    public EfaturaFirmaListForm()
    {
        Text = "CyvoDor — E-Fatura Firma Listesi";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1000, 620);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10F);
        KeyPreview = true;

        _ara = new TextBox { BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10.5F) };
        UiTema.Ipucu(_ara, "VKN/TCKN ya da unvan yazın, Enter'a basın…");
        _grid = new DataGridView { Dock = DockStyle.Fill };
        _durum = new Label { AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9F) };
        _topluTarih = new DateTimePicker
        {
            Format = DateTimePickerFormat.Short,
            Width = 120,
            Font = new Font("Segoe UI", 9.5F),
        };
        _topluBtn = new PosButton { Text = "Toplu Güncelleme", Renk = Color.FromArgb(217, 119, 6), RenkAlt = Color.FromArgb(146, 64, 14), Width = 170, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
        // The header bar is added last so it docks first along the top edge, and the body then
        // fills the remaining area.
        Controls.Add(Govde());
        Controls.Add(UiTema.BaslikBar(this, "E-Fatura Firma Listesi"));

        EnterGecis.Uygula(this, _ara);
        // Loading waits for Load so that an error message can open with the window as its owner.
        Load += (_, _) => IlkYukle();
    }

    /// <summary>Açılışta en yeni 100 kayıt listelenir.</summary>
    private void IlkYukle()
    {
        try
        {
            _sonSonuc = EfaturaFirmaServis.SonKayitlar();
        }
        catch (Exception ex) { Mesaj.Hata(this, "Liste yüklenemedi:\n" + ex.Message); return; }
        SonucuGrideYaz("son 100 kayıt");
    }

    private Control Govde()
    {
        var govde = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Arkaplan, Padding = new Padding(10) };

        // Üstte arama çubuğu
        var aramaUst = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = UiTema.Panel, Padding = new Padding(8) };
        _ara.Dock = DockStyle.Fill;
        // SuppressKeyPress keeps the Enter key from reaching the text box after the search has
        // run.
        _ara.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; AramayiCalistir(); } };
        var araBtn = new PosButton { Text = "Ara", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Dock = DockStyle.Right, Width = 90, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
        araBtn.Click += (_, _) => AramayiCalistir();
        aramaUst.Controls.Add(_ara);
        aramaUst.Controls.Add(araBtn);

        // Arama çubuğunun altında işlem çubuğu
        var islemAlt = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = UiTema.Panel, Padding = new Padding(8, 6, 8, 6) };
        var ekleBtn = new PosButton { Text = "Ekle", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Dock = DockStyle.Left, Width = 100, Margin = new Padding(0, 0, 8, 0), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
        var duzenleBtn = new PosButton { Text = "Düzenle", Renk = UiTema.GriButon, UstMetin = UiTema.GriButonMetin, Dock = DockStyle.Left, Width = 100, Margin = new Padding(0, 0, 8, 0), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
        var silBtn = new PosButton { Text = "Sil", Renk = UiTema.Tehlike, RenkAlt = UiTema.TehlikeKoyu, Dock = DockStyle.Left, Width = 90, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
        ekleBtn.Click += (_, _) => EkleDuzenle(null);
        duzenleBtn.Click += (_, _) => { var sk = SeciliKayit(); if (sk != null) EkleDuzenle(sk); };
        silBtn.Click += (_, _) => SilTikla();
        // The status label uses a fixed position instead of docking, so it sits between the
        // left-docked buttons and the right-docked bulk controls.
        _durum.Location = new Point(320, 14);

        // "Son Tarih" (toplu tarih) + toplu güncelleme düğmesi — işlem çubuğunun SAĞ tarafında
        _topluTarih.Value = EfaturaFirmaServis.SonKayitTarihi() ?? DateTime.Today.AddDays(-30);
        _topluBtn.Dock = DockStyle.Right;
        _topluBtn.Margin = new Padding(8, 0, 0, 0);
        _topluTarih.Dock = DockStyle.Right;
        _topluTarih.Margin = new Padding(8, 0, 0, 0);
        var topluTarihEtik = new Label { Text = "Son Tarih:", Dock = DockStyle.Right, Width = 70, TextAlign = ContentAlignment.MiddleRight, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5F) };
        _topluBtn.Click += (_, _) => TopluGuncelleTikla();
        islemAlt.Controls.Add(ekleBtn);
        islemAlt.Controls.Add(duzenleBtn);
        islemAlt.Controls.Add(silBtn);
        islemAlt.Controls.Add(_durum);
        islemAlt.Controls.Add(_topluBtn);
        islemAlt.Controls.Add(_topluTarih);
        islemAlt.Controls.Add(topluTarihEtik);

        UiTema.IzgaraStil(_grid);
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "vdno", HeaderText = "VKN/TCKN", FillWeight = 14 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "unvan", HeaderText = "Ünvan", FillWeight = 34 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "kodu", HeaderText = "Kodu (PK Adresi)", FillWeight = 24 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "tipi", HeaderText = "Tipi", FillWeight = 10, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ftipi", HeaderText = "Firma Tipi", FillWeight = 14, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "kayittarihi", HeaderText = "Kayıt Tarihi", FillWeight = 14, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter, Format = "dd.MM.yyyy" } });
        _grid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex >= 0) { var sk = SeciliKayit(); if (sk != null) EkleDuzenle(sk); }
        };

        // WinForms docks the last-added control first, so the search bar goes on top, the action
        // bar below it, and the grid fills the rest.
        govde.Controls.Add(_grid);
        govde.Controls.Add(islemAlt);
        govde.Controls.Add(aramaUst);
        return govde;
    }

    /// <summary>
    /// Returns null when there is no current row, the Tag is not an int, or no record in _sonSonuc
    /// has that Id.
    /// </summary>
    private EfaturaFirmaKaydi? SeciliKayit()
        => _grid.CurrentRow?.Tag is int id ? _sonSonuc.FirstOrDefault(k => k.Id == id) : null;

    private void AramayiCalistir()
    {
        var filtre = _ara.Text.Trim();
        // A blank or whitespace-only filter reloads the recent records instead of sending an empty
        // search.
        if (filtre.Length == 0) { IlkYukle(); return; }
        try
        {
            _sonSonuc = EfaturaFirmaServis.Ara(filtre);
        }
        catch (Exception ex) { Mesaj.Hata(this, "Arama yapılamadı:\n" + ex.Message); return; }
        // For example, 37 results show "37 kayıt", while 200 or more add the hint to narrow the
        // search.
        SonucuGrideYaz($"{_sonSonuc.Count} kayıt" + (_sonSonuc.Count >= 200 ? " (ilk 200 — aramayı daraltın)" : ""));
    }

    private void SonucuGrideYaz(string durumMetni)
    {
        _grid.Rows.Clear();
        foreach (var k in _sonSonuc)
        {
            var rowIndex = _grid.Rows.Add(k.Vdno, k.Unvani, k.Kodu, TipiMetni(k.Tipi), FirmaTipiMetni(k.FirmaTipi), k.KayitTarihi);
            // The row stores the Id rather than the record, and SeciliKayit resolves it against
            // _sonSonuc, so both must come from the same load.
            _grid.Rows[rowIndex].Tag = k.Id;
        }

        _durum.Text = durumMetni;
    }

    /// <summary>Firma Tipi etiketi: 1 = e-İrsaliye, diğerleri e-Fatura.</summary>
    private static string FirmaTipiMetni(int firmaTipi) => firmaTipi == 1 ? "e-İrsaliye" : "e-Fatura";

    /// <summary>
    /// Matching ignores case; every value other than "kamu" is shown as Özel.
    /// </summary>
    private static string TipiMetni(string tipi) => tipi.Equals("kamu", StringComparison.OrdinalIgnoreCase) ? "Kamu" : "Özel";

    private void EkleDuzenle(EfaturaFirmaKaydi? kayit)
    {
        using var form = new EfaturaFirmaKartForm(kayit);
        // The list is refreshed only when the dialog returns OK, and the refresh reruns the
        // current search text.
        if (form.ShowDialog(this) == DialogResult.OK)
            AramayiCalistir();
    }

    private void SilTikla()
    {
        var kayit = SeciliKayit();
        if (kayit == null) { Mesaj.Uyari(this, "Silinecek satırı seçin."); return; }
        if (!Mesaj.Onay(this, $"“{kayit.Vdno}” kaydı silinsin mi?")) return;
        try
        {
            // The service receives both the Id and the VKN/TCKN. On an error the message is shown
            // and the list is not refreshed.
            EfaturaFirmaServis.Sil(kayit.Id, kayit.Vdno);
        }
        catch (Exception ex) { Mesaj.Hata(this, ex.Message); return; }
        AramayiCalistir();
    }

    /// <summary>GİB mükellef listelerini arka planda tarayıp seçili tarihten SONRA kaydolan mükellefleri toplu yazar;
    /// ilerleme durum etiketinde gösterilir.</summary>
    private void TopluGuncelleTikla()
    {
        // Date drops the time of day, so the cutoff covers the whole selected day.
        var sonTarih = _topluTarih.Value.Date;
        if (!Mesaj.Onay(this, $"GİB'in TÜM e-Fatura VE e-İrsaliye mükellef listeleri sırayla taranacak (dakikalar " +
                              $"sürebilir) — yalnız {sonTarih:dd.MM.yyyy} SONRASI kaydolanlar EFATURA_FIRMA'ya yazılacak. Devam edilsin mi?"))
            return;
        // Disabled so that a second scan cannot start before the completion callback turns the
        // button back on.
        _topluBtn.Enabled = false;
        _durum.ForeColor = UiTema.MetinSoluk;
        _durum.Text = "Taranıyor…";
        // The task is not awaited; every exception is caught inside it and turned into the hata
        // text.
        _ = Task.Run(() =>
        {
            int yazilan = 0;
            string? hata = null;
            try
            {
                yazilan = EfaturaFirmaServis.TopluGuncelle(sonTarih, mesaj =>
                {
                    // The progress callback runs on the worker thread. The IsDisposed check and
                    // the caught ObjectDisposedException cover the form closing during the scan,
                    // and in that case progress updates are dropped.
                    if (IsDisposed) return;
                    try { BeginInvoke(() => _durum.Text = mesaj); } catch (ObjectDisposedException) { }
                });
            }
            catch (Exception ex) { hata = ex.Message; }
            // If the form has been closed, the result is dropped without a message.
            if (IsDisposed) return;
            try
            {
                BeginInvoke(() =>
                {
                    _topluBtn.Enabled = true;
                    if (hata != null)
                    {
                        // On failure the status text is cleared, the error is shown in a message
                        // box, and the count is not reported.
                        _durum.Text = "";
                        Mesaj.Hata(this, hata);
                    }
                    else
                    {
                        _durum.Text = $"Toplu güncelleme tamamlandı — {yazilan} yeni kayıt yazıldı.";
                        Mesaj.Bilgi(this, $"Toplu güncelleme tamamlandı — {yazilan} yeni kayıt yazıldı.");
                    }
                });
            }
            catch (ObjectDisposedException) { }
        });
    }
}
