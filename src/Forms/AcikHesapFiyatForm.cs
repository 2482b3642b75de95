/*
 * Lists the customer accounts (cari) that have open-account sales, lets the user tick rows, and
 * then runs either a price update or an undo through AcikHesapFiyatServis. Grid rows and _liste
 * share one index order, so a ticked row is mapped back to its HesapId by position. Load fills the
 * grid through Yenile. Each button runs CalistirAsync, which calls the service on a background
 * task and then calls Yenile again; ticks are kept across the reload by HesapId. Two flags
 * coordinate this: one blocks overlapping runs, and one stops the select-all box from firing while
 * rows are rebuilt.
 */
using System.Globalization;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Açık hesap (veresiye) fiyat güncelleme — cari listesi + seç-uygula + geri al + özet.</summary>
public sealed class AcikHesapFiyatForm : Form
{
    /// <summary>
    /// Formats the total balance difference with Turkish separators, so 1234.5 with "N2" becomes
    /// "1.234,50".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill };
    private readonly CheckBox _tumunuSec = new() { Text = "Tümünü Seç", AutoSize = true };
    private readonly Label _durum = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
    private readonly PosButton _guncelleBtn = new()
    { Text = "Fiyatları Güncelle", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Width = 170,
      Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
    private readonly PosButton _geriAlBtn = new()
    { Text = "Geri Al", Renk = UiTema.Uyari, RenkAlt = Color.FromArgb(161, 98, 7), Width = 130,
      Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
    private readonly PosButton _raporBtn = new()
    { Text = "Kazanç Raporu", Renk = Color.FromArgb(37, 99, 235), RenkAlt = Color.FromArgb(29, 78, 216), Width = 150,
      Font = new Font("Segoe UI", 10f, FontStyle.Bold), Dock = DockStyle.Left };

    /// <summary>
    /// True from the confirmed start of a run until its finally block, so a second click during a
    /// run returns at once.
    /// </summary>
    private bool _calisiyor;
    /// <summary>
    /// Set while code changes the select-all box or the sec cells itself, so the CheckedChanged
    /// handler does not overwrite per-row ticks.
    /// </summary>
    private bool _kutuGuncelleniyor;
    /// <summary>
    /// Index i here is the same cari as grid row i; the text columns are NotSortable, which keeps
    /// the two in step.
    /// </summary>
    private List<AcikCariOzet> _liste = new();

    public AcikHesapFiyatForm()
    {
        Text = "CyvoDor — Açık Hesap Fiyat Güncelleme";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = true;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(920, 580);
        MinimumSize = new Size(760, 460);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10f);
        Icon = UiTema.UygulamaSimgesi;

        var aciklama = new Label
        {
            Dock = DockStyle.Top,
            Height = 40,
            BackColor = UiTema.Panel,
            ForeColor = UiTema.MetinSoluk,
            Font = new Font("Segoe UI", 9.5f),
            Padding = new Padding(14, 8, 14, 0),
            Text = "Açık hesaba (veresiye) yazılmış satışlarda, güncel stok fiyatı satıştaki fiyattan YÜKSEKSE birim fiyatı buna eşitler (düşükse dokunmaz) — amaç zaten yapılmış satışlarda sonradan zarar etmemek. Fiyat farkı carinin açık (borç) tutarına yazılır.",
        };

        // Docked controls added later are laid out first, so the title bar ends up on top, the
        // description below it, the bottom bar at the bottom and the body filling what is left.
        Controls.Add(Govde());
        Controls.Add(AltBar());
        Controls.Add(aciklama);
        Controls.Add(UiTema.BaslikBar(this, "Açık Hesap Fiyat Güncelleme", 46, null));
        // The first query runs when the form loads, not in the constructor.
        Load += (_, _) => Yenile();
    }

    private Control Govde()
    {
        var host = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(14, 4, 14, 6) };

        _tumunuSec.Dock = DockStyle.Top;
        _tumunuSec.Height = 26;
        _tumunuSec.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        _tumunuSec.ForeColor = UiTema.Metin;
        // Writes one value to every row; ticking rows one by one does not change this box back.
        _tumunuSec.CheckedChanged += (_, _) =>
        {
            // Without this return, Yenile setting the box to false would clear the ticks it has
            // just restored.
            if (_kutuGuncelleniyor) return;
            _kutuGuncelleniyor = true;
            foreach (DataGridViewRow r in _grid.Rows) r.Cells["sec"].Value = _tumunuSec.Checked;
            _kutuGuncelleniyor = false;
        };

        // Kolon ekleyicisi (sade metin)
        void Kol(string ad, string bas, int fw, DataGridViewContentAlignment hiz)
        {
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = ad, HeaderText = bas, FillWeight = fw, ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle = { Alignment = hiz },
            });
        }
        UiTema.IzgaraStil(_grid);
        _grid.ReadOnly = false; // yalnız Seç kolonu düzenlenebilir
        _grid.RowHeadersVisible = false;

        var secKol = new DataGridViewCheckBoxColumn
        {
            Name = "sec", HeaderText = "", FillWeight = 5, MinimumWidth = 36, ReadOnly = false,
        };
        _grid.Columns.Add(secKol);
        Kol("kodu", "Kodu", 14, DataGridViewContentAlignment.MiddleLeft);
        Kol("unvan", "Ünvan", 34, DataGridViewContentAlignment.MiddleLeft);
        Kol("fis", "Fiş", 10, DataGridViewContentAlignment.MiddleCenter);
        Kol("kalem", "Kalem", 10, DataGridViewContentAlignment.MiddleCenter);
        Kol("guncellenebilir", "Güncellenebilir", 16, DataGridViewContentAlignment.MiddleCenter);
        Kol("gerialinabilir", "Geri Alınabilir", 16, DataGridViewContentAlignment.MiddleCenter);
        // Checkbox anında "kirli" olsun — Commit'siz CurrentCell'de gorunmuyordu.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            // Without this commit, the cell's Value can still hold the old state when a button
            // click reads it through SeciliHesapIdler.
            if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };

        host.Controls.Add(_grid);
        host.Controls.Add(_tumunuSec);
        return host;
    }

    private Control AltBar()
    {
        var bar = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            BackColor = UiTema.Panel,
            Padding = new Padding(14, 8, 14, 10),
        };
        _durum.Font = new Font("Segoe UI", 9.5f);
        _durum.ForeColor = UiTema.MetinSoluk;

        var kapat = new PosButton
        {
            Text = "Kapat (Esc)", Renk = UiTema.GriButon, UstMetin = UiTema.Metin,
            Dock = DockStyle.Right, Width = 120,
        };
        kapat.Click += (_, _) => Close();

        _guncelleBtn.Dock = DockStyle.Right;
        _geriAlBtn.Dock = DockStyle.Right;
        // The returned task is discarded; CalistirAsync catches its own exceptions and shows them
        // in the label and a message box.
        _guncelleBtn.Click += (_, _) => _ = CalistirAsync(false);
        _geriAlBtn.Click += (_, _) => _ = CalistirAsync(true);
        _raporBtn.Click += (_, _) =>
        {
            using var f = new AcikHesapFiyatRaporForm();
            f.ShowDialog(this);
        };

        // Of the right-docked buttons, Kapat is added last and so sits at the far right, with
        // Güncelle and then Geri Al to its left. The status label fills the space between them and
        // the report button.
        bar.Controls.Add(_durum);
        bar.Controls.Add(_raporBtn);
        bar.Controls.Add(_geriAlBtn);
        bar.Controls.Add(_guncelleBtn);
        bar.Controls.Add(kapat);
        return bar;
    }

    private void Yenile()
    {
        // Yenilerken secim kaybolmasin (yalniz sorgu listeyi yeniler)
        var onceki = SeciliHesapIdler();
        try
        {
            // If this throws, the old list and grid stay as they were.
            _liste = AcikHesapFiyatServis.CariOzetListe();
        }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Liste alınamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        _kutuGuncelleniyor = true;
        _grid.Rows.Clear();
        foreach (var c in _liste)
        {
            // Values follow column order, starting with sec. The tick is restored by HesapId, so a
            // cari that drops out of the new list loses its tick and a changed order cannot
            // misplace one.
            var idx = _grid.Rows.Add(
                onceki.Contains(c.HesapId), c.Kodu, c.Unvan, c.FisSayisi,
                c.KalemSayisi, c.GuncellenebilirKalem, c.GeriAlinabilirKalem);
            // Hiç kalem olmayan sütunlar soluk dursun
            if (c.GuncellenebilirKalem == 0) _grid.Rows[idx].Cells["guncellenebilir"].Style.ForeColor = UiTema.MetinSoluk;
            if (c.GeriAlinabilirKalem == 0) _grid.Rows[idx].Cells["gerialinabilir"].Style.ForeColor = UiTema.MetinSoluk;
        }
        _tumunuSec.Checked = false;
        _kutuGuncelleniyor = false;
        _durum.ForeColor = UiTema.MetinSoluk;
        _durum.Text = _liste.Count == 0
            ? "Açık hesap satışı olan cari yok (ya da hepsi güncel)."
            : $"{_liste.Count} cari listelendi.";
    }

    private List<int> SeciliHesapIdler()
    {
        var ids = new List<int>();
        // Stops at the shorter of the grid and the list, so a mismatch cannot index past _liste.
        for (int i = 0; i < _grid.Rows.Count && i < _liste.Count; i++)
        {
            // A cell the user never touched holds null, and "is true" counts it as not selected.
            if (_grid.Rows[i].Cells["sec"].Value is true)
                ids.Add(_liste[i].HesapId);
        }
        return ids;
    }

    private async Task CalistirAsync(bool geriAl)
    {
        if (_calisiyor) return;

        var idler = SeciliHesapIdler();
        // With nothing ticked, the service is never called.
        if (idler.Count == 0)
        {
            Mesaj.Goster(this, "Listeden en az bir cari seçin.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var islem = geriAl ? "GERİ ALINACAK" : "GÜNCEL fiyata eşitlenecek";
        var onay = Mesaj.Goster(this,
            $"{idler.Count} carinin açık hesap satışları {islem}.\n\n" +
            "Bu işlem TUKETIMFIS/TUKETIMFISISL kayıtlarını doğrudan değiştirir " +
            "(satış tarihi/miktarı değişmez, yalnız fiyat/toplam). Devam edilsin mi?",
            "CyvoDor — Açık Hesap Fiyat Güncelleme", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        // Any answer other than Yes cancels, including closing the dialog.
        if (onay != DialogResult.Yes) return;

        // The buttons are disabled only after confirmation; _calisiyor is what rejects further
        // clicks while the task runs.
        _calisiyor = true;
        _guncelleBtn.Enabled = false;
        _geriAlBtn.Enabled = false;
        UseWaitCursor = true;
        _durum.ForeColor = UiTema.MetinSoluk;
        _durum.Text = "Çalışıyor…";

        try
        {
            // UI donmasin (cari+mal cozumleme SQL iter) — islemi Task.Run ile, await ile.
            var sonuc = await Task.Run(() =>
                geriAl ? AcikHesapFiyatServis.GeriAl(idler) : AcikHesapFiyatServis.Guncelle(idler));
            // Reloads the counts so rows just updated show the new updatable and undoable figures;
            // the current ticks survive the reload.
            Yenile();

            // The difference line is left out when the total is exactly zero; 250.5 gives "Toplam
            // bakiye farkı: 250,50 ₺".
            var fark = sonuc.ToplamFark == 0m ? "" : "\nToplam bakiye farkı: " +
                       sonuc.ToplamFark.ToString("N2", Tr) + " ₺";
            // Failed fiş records are only reported; the label turns to the warning colour if at
            // least one failed, otherwise to the success colour.
            var hata = sonuc.HataliFis > 0 ? $"\n{sonuc.HataliFis} fişte hata oluştu (atlandı)." : "";
            _durum.ForeColor = sonuc.HataliFis > 0 ? UiTema.Uyari : UiTema.Basari;
            _durum.Text = $"Bitti — {sonuc.CariSayisi} cari, {sonuc.FisSayisi} fiş, {sonuc.KalemSayisi} kalem " +
                          (geriAl ? "geri alındı." : "güncellendi.");
            Mesaj.Goster(this,
                $"{sonuc.CariSayisi} cari, {sonuc.FisSayisi} fiş, {sonuc.KalemSayisi} kalem " +
                (geriAl ? "geri alındı." : "güncellendi.") + fark + hata,
                "CyvoDor", MessageBoxButtons.OK,
                sonuc.HataliFis > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Reached when the service throws; Yenile reports its own query errors and does not
            // throw them here.
            _durum.ForeColor = UiTema.Tehlike;
            _durum.Text = "HATA: " + ex.Message;
            Mesaj.Goster(this, "İşlem başarısız:\n" + ex.Message, "CyvoDor",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs after success or failure, so the buttons and cursor always come back.
            _calisiyor = false;
            _guncelleBtn.Enabled = true;
            _geriAlBtn.Enabled = true;
            UseWaitCursor = false;
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Esc closes the form even while the grid has focus; returning true marks the key as
        // handled.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
