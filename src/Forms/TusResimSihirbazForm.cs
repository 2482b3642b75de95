/*
 * Shows one row per stock item found in the key slots of one group or of all groups, pairs each
 * with an image suggested by HazirResimServis.Eslestir, and lets the user tick which suggestions
 * to save. Yukle fetches the slots through TusServis and builds the rows. VarsayilanIsaretle then
 * sets the default ticks, and GridDoldur redraws the grid. The _satirlar list and the grid rows
 * keep the same order, so every handler uses a grid row index directly as a list index. Picking or
 * removing an image changes one Satir and redraws only that row through SatirYenile. Uygula
 * shrinks and saves each ticked image through ResimServis, then reloads the list.
 */
using System.Drawing;
using System.Globalization;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Tuş ekranındaki TÜM ürünler için toplu resim ataması: her ürüne yerel resim
/// klasöründen kelime örtüşmesiyle bir aday önerir; listeden gözden geçirip
/// tiklediklerini (ya da hiçbirini) uygular. Resmi olan ürünler varsayılan olarak
/// atlanır — "Resmi olan ürünü atla" kapatılırsa onlar da işaretlenir.
/// </summary>
internal sealed class TusResimSihirbazForm : Form
{
    /// <summary>
    /// Used only while the all-groups box is unchecked; when it is checked, every group in _gruplar
    /// is read instead.
    /// </summary>
    private readonly int _grupId;
    /// <summary>false = yalnız bu gruptaki ürünleri, true = tüm gruplardaki ürünleri getirir.</summary>
    private readonly CheckBox _tumGruplar = new();
    private readonly List<TusGrup> _gruplar;
    /// <summary>
    /// Replaced as a whole by Yukle and never reordered afterwards, which keeps list index and grid
    /// row index in step.
    /// </summary>
    private List<Satir> _satirlar = new();

    private readonly DataGridView _grid = new();
    private readonly PictureBox _onizle = new();
    private readonly Label _onizleAd = new();
    private readonly CheckBox _atla = new();
    private readonly Label _ozet = new();
    private readonly PosButton _uygula;

    /// <summary>
    /// Becomes true once at least one image has been saved; it stays false if every save failed or
    /// nothing was applied.
    /// </summary>
    public bool Uygulandi { get; private set; }

    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Eşleştirmeyi verilen gruba göre yapar; onay kutusu işaretliyken
    /// tüm gruplardaki ürünler alınır.</summary>
    public TusResimSihirbazForm(int grupId, List<TusGrup> gruplar)
    {
        _grupId = grupId;
        _gruplar = gruplar;
        Text = "TUS Resim Sihirbazı";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(980, 620);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10f);

        var topPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 46,
            BackColor = UiTema.Panel,
            Padding = new Padding(12, 0, 12, 0),
        };
        // If grupId is not among the groups, the name falls back to an empty string and the label
        // shows empty quotes.
        var grupAdi = gruplar.FirstOrDefault(g => g.Id == grupId)?.Ad ?? "";
        _tumGruplar.Text = $"Tüm gruplarda çalış (kapalı = yalnız \"{grupAdi}\")";
        _tumGruplar.AutoSize = true;
        _tumGruplar.Location = new Point(12, 12);
        _tumGruplar.ForeColor = UiTema.Metin;
        _tumGruplar.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        // Toggling reloads everything from the services, so manual picks and ticks made so far are
        // discarded.
        _tumGruplar.CheckedChanged += (_, _) => Yukle();
        _atla.Text = "Resmi olan ürünü atla";
        _atla.Checked = true;
        _atla.AutoSize = true;
        _atla.Location = new Point(470, 12);
        _atla.ForeColor = UiTema.Metin;
        _atla.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        // Recomputes the ticks for every row and redraws the grid, which overwrites manual ticks
        // but keeps manually chosen images.
        _atla.CheckedChanged += (_, _) => VarsayilanIsaretle();
        topPanel.Controls.Add(_tumGruplar);
        topPanel.Controls.Add(_atla);

        var sagPanel = new Panel
        {
            Dock = DockStyle.Right,
            Width = 260,
            BackColor = UiTema.Panel,
            Padding = new Padding(12),
        };
        _onizle.Location = new Point(12, 12);
        _onizle.Size = new Size(236, 200);
        _onizle.SizeMode = PictureBoxSizeMode.Zoom;
        _onizle.BackColor = UiTema.Arkaplan;
        _onizleAd.Location = new Point(12, 218);
        _onizleAd.Size = new Size(236, 44);
        _onizleAd.TextAlign = ContentAlignment.MiddleCenter;
        _onizleAd.ForeColor = UiTema.Metin;
        _onizleAd.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);

        var baskaSecBtn = new PosButton
        {
            Text = "Başka Resim Seç…",
            Renk = Color.FromArgb(14, 165, 233),
            RenkAlt = Color.FromArgb(3, 105, 161),
            Location = new Point(12, 272),
            Size = new Size(236, 40),
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
        };
        baskaSecBtn.Click += (_, _) => BaskaResimSec();
        var bilgisayarSecBtn = new PosButton
        {
            Text = "Bilgisayardan Seç…",
            Renk = Color.FromArgb(14, 165, 233),
            RenkAlt = Color.FromArgb(3, 105, 161),
            Location = new Point(12, 318),
            Size = new Size(236, 40),
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
        };
        bilgisayarSecBtn.Click += (_, _) => BaskaResimSec(bilgisayardan: true);
        var kaldirBtn = new PosButton
        {
            Text = "Eşleşmeyi Kaldır",
            Renk = UiTema.GriButon,
            UstMetin = UiTema.Metin,
            Location = new Point(12, 364),
            Size = new Size(236, 36),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
        };
        kaldirBtn.Click += (_, _) => EslesmeKaldir();
        sagPanel.Controls.Add(_onizle);
        sagPanel.Controls.Add(_onizleAd);
        sagPanel.Controls.Add(baskaSecBtn);
        sagPanel.Controls.Add(bilgisayarSecBtn);
        sagPanel.Controls.Add(kaldirBtn);

        var altPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 60,
            BackColor = UiTema.Panel,
            Padding = new Padding(12),
        };
        _ozet.Dock = DockStyle.Left;
        _ozet.Width = 420;
        _ozet.TextAlign = ContentAlignment.MiddleLeft;
        _ozet.ForeColor = UiTema.MetinSoluk;
        _ozet.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        var iptalBtn = new PosButton
        {
            Text = "Kapat",
            Renk = UiTema.GriButon,
            UstMetin = UiTema.Metin,
            Dock = DockStyle.Right,
            Width = 130,
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
        };
        iptalBtn.Click += (_, _) => Close();
        _uygula = new PosButton
        {
            Text = "Uygula",
            Renk = UiTema.Basari,
            RenkAlt = UiTema.BasariKoyu,
            Dock = DockStyle.Right,
            Width = 210,
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
        };
        _uygula.Click += (_, _) => Uygula();
        altPanel.Controls.Add(_ozet);
        altPanel.Controls.Add(_uygula);
        // Adds an 8-pixel gap between the two right-docked buttons.
        altPanel.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 8, BackColor = UiTema.Panel });
        altPanel.Controls.Add(iptalBtn);
        // Lets Esc close the dialog like the Kapat button.
        CancelButton = iptalBtn;

        _grid.Dock = DockStyle.Fill;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.RowHeadersVisible = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        UiTema.IzgaraStil(_grid);
        // Handlers address cells by position, so the order matters: 0 is the tick box, 1 the
        // product, 2 the image name and 3 the status.
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Uygula", FillWeight = 12 });
        _grid.Columns.Add(Kol("Ürün", 38));
        _grid.Columns.Add(Kol("Önerilen Resim", 32));
        _grid.Columns.Add(Kol("Durum", 18));
        // A ticked box otherwise stays an uncommitted edit until the cell loses focus, so
        // committing here makes CellValueChanged fire on each click.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValueChanged += (_, e) =>
        {
            // Ignores header cells, the read-only text columns and any row index that has no
            // matching entry in the list.
            if (e.RowIndex < 0 || e.ColumnIndex != 0 || e.RowIndex >= _satirlar.Count) return;
            var s = _satirlar[e.RowIndex];
            var v = _grid.Rows[e.RowIndex].Cells[0].Value;
            // A null or non-bool cell value counts as unticked.
            s.Sec = v is bool b && b;
            OzetGuncelle();
        };
        _grid.SelectionChanged += (_, _) => Onizle();
        // Column 0 is excluded so that double-clicking the tick box does not also open the image
        // picker.
        _grid.CellDoubleClick += (_, e) =>
        {
            // çift tık = aday seçtir (resim zaten seçiliyse yeniden açılır)
            if (e.RowIndex >= 0 && e.ColumnIndex != 0) BaskaResimSec();
        };
        Controls.Add(_grid);
        Controls.Add(sagPanel);
        Controls.Add(topPanel);
        Controls.Add(altPanel);
        // A Fill-docked control must sit at the front of the z-order to be docked last, so the
        // grid takes only the space left by the top, right and bottom panels.
        _grid.BringToFront();

        // Rows are loaded when the form loads, not in the constructor.
        Load += (_, _) => Yukle();
    }

    /// <summary>
    /// Sorting is turned off so the grid cannot reorder rows away from the _satirlar order that the
    /// index-based handlers rely on.
    /// </summary>
    private static DataGridViewTextBoxColumn Kol(string baslik, int agirlik) => new()
    {
        HeaderText = baslik,
        FillWeight = agirlik,
        ReadOnly = true,
        SortMode = DataGridViewColumnSortMode.NotSortable,
    };

    private void Yukle()
    {
        // The finally block restores the cursor, including on the early return after a load error.
        Cursor.Current = Cursors.WaitCursor;
        try
        {
            var tumSlotlar = new List<TusSlot>();
            try
            {
                // In all-groups mode, a failure in any one group aborts the whole load.
                if (_tumGruplar.Checked)
                {
                    foreach (var grup in _gruplar)
                        tumSlotlar.AddRange(TusServis.SlotlariGetir(grup.Id));
                }
                else
                {
                    tumSlotlar = TusServis.SlotlariGetir(_grupId);
                }
            }
            catch (Exception ex)
            {
                // On failure the previous rows and grid stay as they were.
                Mesaj.Goster(this, "Tuşlar alınamadı:\n" + ex.Message,
                    "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // stok bazlı teklif — aynı stok farklı grup/sayfadaysa TEK iş olarak yazılır
            // (slot başına yazma, aksi halde sonuncu kazanırdı)
            _satirlar = tumSlotlar.Where(s => s.StokId > 0).GroupBy(s => s.StokId).Select(g => g.First()).Select(s => new Satir
                {
                    StokId = s.StokId,
                    Adi = s.Adi,
                    ResmiVar = ResimServis.Getir(s.StokId) != null,
                    Resim = HazirResimServis.Eslestir(s.Adi),
                })
                .OrderBy(s => s.Adi, StringComparer.Create(Tr, true))
                .ToList();
            // Before this call the new list drops slots whose StokId is zero or less and keeps the
            // first slot's name for each stock. It is sorted case-insensitively under Turkish
            // rules, so "içecek" and "İÇECEK" compare as equal.
            VarsayilanIsaretle();
        }
        finally { Cursor.Current = Cursors.Default; }
    }

    /// <summary>
    /// A row is ticked only if it has a suggestion, and an item that already has an image is ticked
    /// only while skipping is off. For example, with a suggestion, ResmiVar true and _atla checked,
    /// Sec becomes false.
    /// </summary>
    private void VarsayilanIsaretle()
    {
        foreach (var s in _satirlar)
            s.Sec = s.Resim != null && (!s.ResmiVar || !_atla.Checked);
        GridDoldur();
    }

    /// <summary>Bir satırın durumu (metin + renk) — hem tam doldururken hem tek satır
    /// güncellerken paylaşırız.</summary>
    private static (string Metin, Color Renk) Durum(Satir s)
    {
        // An existing image takes precedence, so such a row shows "Resmi var" even when a new
        // image is proposed for it.
        if (s.ResmiVar) return ("Resmi var", Color.FromArgb(217, 119, 6));
        if (s.Resim != null) return ("Önerildi", Color.FromArgb(22, 163, 74));
        return ("Eşleşme yok", Color.FromArgb(220, 38, 38));
    }

    /// <summary>
    /// Clearing and re-adding all rows resets the current row, so the summary and the preview are
    /// refreshed afterwards.
    /// </summary>
    private void GridDoldur()
    {
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        foreach (var s in _satirlar)
        {
            var (durum, renk) = Durum(s);
            var r = _grid.Rows.Add(s.Sec, s.Adi, s.Resim?.Ad ?? "—", durum);
            _grid.Rows[r].Cells[3].Style.ForeColor = renk;
            // Only the tick column stays editable.
            for (int c = 1; c <= 3; c++) _grid.Rows[r].Cells[c].ReadOnly = true;
        }
        _grid.ResumeLayout();
        OzetGuncelle();
        Onizle();
    }

    /// <summary>Tüm listeyi değil, yalnız <paramref name="i"/>. satırını yeniden çizer;
    /// tam listedeki sıra = grid satır sırası olduğundan indeksi doğrudan kullanırız.</summary>
    private void SatirYenile(int i)
    {
        // Also covers the -1 that IndexOf returns for a row no longer in the list.
        if (i < 0 || i >= _satirlar.Count || i >= _grid.Rows.Count) return;
        var s = _satirlar[i];
        var row = _grid.Rows[i];
        row.Cells[0].Value = s.Sec;
        row.Cells[2].Value = s.Resim?.Ad ?? "—";
        var (durum, renk) = Durum(s);
        row.Cells[3].Value = durum;
        row.Cells[3].Style.ForeColor = renk;
        OzetGuncelle();
        Onizle();
    }

    private void OzetGuncelle()
    {
        // Only ticked rows that have an image count. For example, 10 rows with 6 matches and 4
        // ticks give "10 ürün · 6 eşleşme · 4 işaretli" and the button text "Uygula (4 resim)".
        var secili = _satirlar.Count(s => s.Sec && s.Resim != null);
        var toplam = _satirlar.Count(s => s.Resim != null);
        _ozet.Text = $"{_satirlar.Count} ürün · {toplam} eşleşme · {secili} işaretli";
        _uygula.Text = secili > 0 ? $"Uygula ({secili} resim)" : "Uygula";
        // With nothing ticked, the button is disabled and shows its plain text.
        _uygula.Enabled = secili > 0;
    }

    private Satir? SeciliSatir()
    {
        // With no current row the index is -1, and the method returns null.
        int i = _grid.CurrentRow?.Index ?? -1;
        if (i < 0 || i >= _satirlar.Count) return null;
        return _satirlar[i];
    }

    private void Onizle()
    {
        var s = SeciliSatir();
        if (s == null) { _onizle.Image = null; _onizleAd.Text = ""; return; }
        // A proposed image is previewed ahead of the item's stored image. The stored image is
        // shown only when there is no proposal.
        if (s.Resim != null)
        {
            _onizle.Image = HazirResimServis.Kucuk(s.Resim.Yol);
            _onizleAd.Text = s.Resim.Ad;
        }
        else
        {
            _onizle.Image = s.ResmiVar ? ResimServis.Getir(s.StokId) : null;
            _onizleAd.Text = s.ResmiVar ? "(mevcut resim)" : "Eşleşme yok — çift tıkla seçin";
        }
    }

    /// <summary>Seçili ürün için başka bir resim seçtirir. <paramref name="bilgisayardan"/>
    /// true ise klasör dışından bilgisayardaki herhangi bir görsel seçtirilir; bu ürüne
    /// göre öneriyormuş gibi skorlanmaz, seçilen dosyayla doğrudan eşleştirilir.</summary>
    private void BaskaResimSec(bool bilgisayardan = false)
    {
        var s = SeciliSatir();
        if (s == null) return;
        // Both pickers return null when cancelled, and the row is then left unchanged.
        var yol = bilgisayardan
            ? HazirResimDialog.DosyadanSec(this)
            : HazirResimDialog.YolSec(this, s.Adi);
        if (yol == null) return;
        // The display name is the file name with edge spaces removed and trailing punctuation
        // trimmed. For example, "Ayran ,_.jpg" gives "Ayran".
        var ad = Path.GetFileNameWithoutExtension(yol).Trim().TrimEnd(' ', ',', '.', '-', '_');
        s.Resim = new HazirResimServis.HazirResim(yol, ad, HazirResimServis.Parcala(ad));
        // A manually chosen image is ticked at once, whatever the skip setting.
        s.Sec = true;
        SatirYenile(_satirlar.IndexOf(s));
    }

    private void EslesmeKaldir()
    {
        var s = SeciliSatir();
        // Does nothing if no row is selected or the row has no image.
        if (s == null || s.Resim == null) return;
        s.Resim = null;
        s.Sec = false;
        SatirYenile(_satirlar.IndexOf(s));
    }

    private void Uygula()
    {
        // The same ticked-and-matched filter as the summary, so the count on the button equals the
        // number of items written.
        var secili = _satirlar.Where(s => s.Sec && s.Resim != null).ToList();
        if (secili.Count == 0) return;
        var mevcut = secili.Count(s => s.ResmiVar);
        // Confirmation is asked only when existing images would be replaced; answering anything
        // but Yes cancels the whole batch.
        if (mevcut > 0 && Mesaj.Goster(this,
                $"{mevcut} ürünün MEVCUT resmi yenisiyle değiştirilecek.\n\nDevam edilsin mi?",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        Cursor.Current = Cursors.WaitCursor;
        int basarili = 0;
        var hatalar = new List<string>();
        foreach (var s in secili)
        {
            try
            {
                // Each file goes through DosyadanKucult before Kaydet. A failure is recorded
                // against the product name, and the loop continues with the rest.
                var (jpeg, gen, yuk) = ResimServis.DosyadanKucult(s.Resim!.Yol, 200, 72L);
                ResimServis.Kaydet(s.StokId, jpeg, gen, yuk);
                basarili++;
            }
            catch (Exception ex) { hatalar.Add(s.Adi + ": " + ex.Message); }
        }
        Cursor.Current = Cursors.Default;
        if (basarili > 0) Uygulandi = true;
        var mesaj = $"{basarili} ürüne resim eklendi.";
        if (hatalar.Count > 0)
            mesaj += $"\n\n{hatalar.Count} üründe hata:\n" + string.Join("\n", hatalar.Take(5));
        Mesaj.Goster(this, mesaj, "CyvoDor", MessageBoxButtons.OK,
            hatalar.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        // uygulananlar resmi var durumuna geçer — tabloyu tazele ki tekrar uygula denmesin
        Yukle();
    }

    /// <summary>
    /// Mutable row state. ResmiVar is a snapshot taken at load time, Resim holds either the
    /// suggestion or a manual pick, and Sec is the tick.
    /// </summary>
    private sealed class Satir
    {
        public int StokId;
        public string Adi = "";
        public bool ResmiVar;
        public bool Sec;
        public HazirResimServis.HazirResim? Resim;
    }
}
