/*
 * Builds the shared WinForms pieces for the production screens: labels, input boxes, combos, total
 * boxes, styled grids and columns, a profit colour scale, Turkish-culture number parsing and
 * keyboard navigation for item grids. UretimKalemGrid exposes two hooks that run before the grid's
 * own Enter and Down handling. GridEnter and GridAsagi return the bool such hooks expect, and they
 * move the current cell later through BeginInvoke on an owner control. Sec returns a list item
 * directly when there are zero or one, and opens the private SecimDialog only for several. StokSec
 * feeds Sec from a stock search.
 */
using System.Globalization;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Enter ve Aşağı tuşlarını tablonun kendi işleyişinden önce yakalayan tablo:
/// ProcessDialogKey (Enter) + ProcessDataGridViewKey (Enter/Aşağı).
/// </summary>
internal sealed class UretimKalemGrid : DataGridView
{
    /// <summary>
    /// A hook that returns true consumes the key. If the hook is null or returns false, the key
    /// falls through to the base DataGridView.
    /// </summary>
    public Func<bool>? EnterIsle;
    public Func<bool>? AsagiIsle;

    /// <summary>
    /// Enter is checked both here and in ProcessDataGridViewKey, so the same hook sees it whichever
    /// WinForms path delivers the key.
    /// </summary>
    protected override bool ProcessDialogKey(Keys keyData)
    {
        // Masking with Keys.KeyCode strips the modifier bits, so Shift+Enter and Ctrl+Enter also
        // reach the hook.
        if ((keyData & Keys.KeyCode) == Keys.Enter && EnterIsle?.Invoke() == true) return true;
        return base.ProcessDialogKey(keyData);
    }

    protected override bool ProcessDataGridViewKey(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter && EnterIsle?.Invoke() == true) return true;
        if (e.KeyCode == Keys.Down && AsagiIsle?.Invoke() == true) return true;
        return base.ProcessDataGridViewKey(e);
    }
}

/// <summary>
/// Üretim modülünün ortak arayüz parçaları — ekranlar aynı kurallarla çiziliyor.
/// </summary>
internal static class UretimUi
{
    /// <summary>
    /// The label is placed at y + 4, so it can share a y value with the 26-pixel-high boxes from
    /// Kutu and Combo.
    /// </summary>
    public static Label Etiket(string t, int x, int y) => new()
    {
        Text = t, AutoSize = true, Location = new Point(x, y + 4),
        Font = new Font("Segoe UI", 9F), ForeColor = UiTema.MetinSoluk
    };

    public static void Yerlestir(Control kap, Control c, int x, int y)
    {
        c.Location = new Point(x, y);
        kap.Controls.Add(c);
    }

    /// <summary>
    /// A read-only box gets the light grey background and also leaves the tab order, so Tab skips
    /// it.
    /// </summary>
    public static TextBox Kutu(int w, bool saltOkunur = false) => new()
    {
        Size = new Size(w, 26), BorderStyle = BorderStyle.FixedSingle,
        Font = new Font("Segoe UI", 10F),
        BackColor = saltOkunur ? Color.FromArgb(241, 245, 249) : UiTema.KutuZemin,
        ReadOnly = saltOkunur, TabStop = !saltOkunur
    };

    public static ComboBox Combo(int w) => new()
    {
        Size = new Size(w, 26), DropDownStyle = ComboBoxStyle.DropDownList,
        Font = new Font("Segoe UI", 10F)
    };

    /// <summary>Genel toplam gibi öne çıkan salt okunur para kutusu.</summary>
    public static Label ToplamKutu(bool buyuk = false) => new()
    {
        Size = new Size(140, 26), TextAlign = ContentAlignment.MiddleRight,
        BorderStyle = BorderStyle.FixedSingle, Text = "0,00",
        Font = new Font("Segoe UI", buyuk ? 11F : 10F, FontStyle.Bold),
        BackColor = buyuk ? Color.FromArgb(220, 252, 231) : Color.FromArgb(241, 245, 249),
        ForeColor = buyuk ? Color.FromArgb(22, 101, 52) : Color.FromArgb(30, 41, 59)
    };

    /// <summary>Kâr eşiği renkleri: &lt;0 kırmızı, &lt;%20 turuncu, ≥%20 yeşil.</summary>
    public static Color KarRengi(decimal? yuzde) => yuzde switch
    {
        null => Color.FromArgb(100, 116, 139),
        < 0 => Color.FromArgb(220, 38, 38),
        < 20 => Color.FromArgb(217, 119, 6),
        _ => Color.FromArgb(22, 163, 74)
    };

    /// <summary>
    /// Every '.' becomes ',' before parsing with tr-TR, so "12.5" and "12,5" both give 12.5. A null
    /// input is treated as empty, which fails and leaves d at zero.
    /// </summary>
    public static bool Sayi(string s, out decimal d) =>
        decimal.TryParse((s ?? "").Trim().Replace('.', ','), NumberStyles.Number,
            CultureInfo.GetCultureInfo("tr-TR"), out d);

    /// <summary>
    /// Every item must be a FaturaTanim, because the foreach casts each one. If no Id matches, the
    /// first item is selected; an empty combo is left as it is.
    /// </summary>
    public static void SeciliYap(ComboBox combo, int id)
    {
        foreach (FaturaTanim t in combo.Items)
            if (t.Id == id) { combo.SelectedItem = t; return; }
        if (combo.Items.Count > 0) combo.SelectedIndex = 0;
    }

    /// <summary>
    /// One flag switches add rows, delete rows and row headers together. Editing starts on a
    /// keystroke or F2, not on a click.
    /// </summary>
    public static void GridStil(DataGridView g, bool duzenlenebilir)
    {
        g.AllowUserToAddRows = duzenlenebilir;
        g.AllowUserToDeleteRows = duzenlenebilir;
        g.RowHeadersVisible = duzenlenebilir;
        g.RowHeadersWidth = 24;
        g.MultiSelect = false;
        g.SelectionMode = DataGridViewSelectionMode.CellSelect;
        g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        g.BackgroundColor = Color.White;
        g.BorderStyle = BorderStyle.None;
        g.EnableHeadersVisualStyles = false;
        g.ColumnHeadersDefaultCellStyle.BackColor = UiTema.Marka;
        g.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        g.DefaultCellStyle.Font = new Font("Segoe UI", 9.5F);
        g.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
    }

    /// <summary>
    /// The column Name (ad) is what GridEnter's sira array and ilkKolon refer to. FillWeight w is
    /// relative to the other columns under Fill sizing, and read-only columns get the same grey as
    /// read-only boxes.
    /// </summary>
    public static void Kol(DataGridView g, string ad, string bas, int w, bool salt,
        DataGridViewContentAlignment hiz, string? fmt = null)
    {
        var kolon = new DataGridViewTextBoxColumn
        {
            Name = ad, HeaderText = bas, FillWeight = w, ReadOnly = salt,
            DefaultCellStyle = { Alignment = hiz }, SortMode = DataGridViewColumnSortMode.NotSortable
        };
        if (fmt != null) kolon.DefaultCellStyle.Format = fmt;
        if (salt) kolon.DefaultCellStyle.BackColor = Color.FromArgb(241, 245, 249);
        g.Columns.Add(kolon);
    }

    /// <summary>Enter ile <paramref name="sira"/>'daki bir sonraki kolona geçer; son kolondan
    /// sonra bir alt satırın ilk kolonuna geçer. true dönerse tuş tüketilir.</summary>
    public static bool GridEnter(Control sahip, DataGridView g, string[] sira, string ilkKolon = "barkod")
    {
        if (g.CurrentCell == null) return false;
        var sutun = g.Columns[g.CurrentCell.ColumnIndex].Name;
        var ri = g.CurrentCell.RowIndex;
        // EndEdit commits the typed value before the cell moves. This runs even when the key is
        // consumed without moving the cell.
        g.EndEdit();
        // Enter in the first column is consumed, but the cell stays where it is.
        if (sutun == ilkKolon) return true;

        // A column missing from sira gives -1, which falls to the next-row branch.
        var idx = Array.IndexOf(sira, sutun);
        // The move is deferred until the current key handling finishes. For example, with sira
        // {"miktar","fiyat"}, Enter on miktar in row 2 goes to fiyat in row 2. Enter on fiyat goes
        // to row 3's ilkKolon, or stays put if row 2 is the last row.
        sahip.BeginInvoke(new Action(() =>
        {
            // The captured row index is rechecked because rows may have been removed before the
            // deferred call runs.
            if (ri < 0 || ri >= g.Rows.Count) return;
            if (idx >= 0 && idx < sira.Length - 1)
                g.CurrentCell = g.Rows[ri].Cells[sira[idx + 1]];
            else if (ri + 1 < g.Rows.Count)
                g.CurrentCell = g.Rows[ri + 1].Cells[ilkKolon];
        }));
        return true;
    }

    /// <summary>Aşağı Ok: bir sonraki satırın ilk kolonuna geçer. Son satırda ya da yeni
    /// satırda false; tuş tabloya düşer.</summary>
    public static bool GridAsagi(Control sahip, DataGridView g, string ilkKolon = "barkod")
    {
        if (g.CurrentCell == null) return false;
        var ri = g.CurrentCell.RowIndex;
        // On the new-row placeholder or the last row this returns false, so the base grid handles
        // Down normally.
        if (ri < 0 || ri >= g.Rows.Count || g.Rows[ri].IsNewRow || ri + 1 >= g.Rows.Count) return false;
        g.EndEdit();
        sahip.BeginInvoke(new Action(() =>
        {
            // The row count is rechecked inside the deferred call, since the grid can change
            // before it runs.
            if (ri + 1 < g.Rows.Count) g.CurrentCell = g.Rows[ri + 1].Cells[ilkKolon];
        }));
        return true;
    }

    /// <summary>Stok arar; birden çok sonuç varsa seçim penceresi açılır.</summary>
    public static FaturaStok? StokSec(IWin32Window sahip, string q)
    {
        // Cost is shown with two decimals in Turkish formatting through the Tr culture.
        return Sec(sahip, FaturaServis.StokAra(q, false), "Stok Seç",
            ["Barkod", "Kod", "Stok Adı", "Maliyet", "Birim"],
            x => [x.Barkod, x.Kodu, x.Adi, x.Maliyet.ToString("N2", Tr), x.Birim]);
    }

    /// <summary>Boş listede null, tek satırda o satır döner; çok satırlı sonuç sorulur.</summary>
    public static T? Sec<T>(IWin32Window sahip, List<T> liste, string baslik,
        string[] kolonlar, Func<T, string[]> hucre) where T : class
    {
        // A cancelled dialog also returns null, so callers cannot tell a cancel from an empty
        // search.
        if (liste.Count == 0) return null;
        if (liste.Count == 1) return liste[0];
        using var dlg = new SecimDialog(baslik, kolonlar,
            liste.Select(x => (nesne: (object)x, satir: hucre(x))).ToList());
        return dlg.ShowDialog(sahip) == DialogResult.OK ? dlg.Secilen as T : null;
    }

    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Seçim penceresi: çift tık / Enter seçer, Esc iptal.</summary>
    private sealed class SecimDialog : Form
    {
        /// <summary>
        /// This reads the Tag of the current row, which holds the original object stored when the
        /// rows were filled. It is null when there is no current row.
        /// </summary>
        public object? Secilen => _grid.CurrentRow?.Tag;

        /// <summary>
        /// StandardTab makes Tab leave the grid instead of moving between cells. FullRowSelect
        /// makes the whole row the visible choice.
        /// </summary>
        private readonly DataGridView _grid = new()
        {
            ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            RowHeadersVisible = false, MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
            EnableHeadersVisualStyles = false, StandardTab = true,
            Font = new Font("Segoe UI", 9.5F)
        };

        public SecimDialog(string baslik, string[] kolonlar, List<(object nesne, string[] satir)> satirlar)
        {
            Text = "CyvoDor — " + baslik;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(800, 400);
            BackColor = UiTema.Panel;

            _grid.Dock = DockStyle.Fill;
            _grid.ColumnHeadersDefaultCellStyle.BackColor = UiTema.Marka;
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            foreach (var k in kolonlar)
                _grid.Columns.Add(new DataGridViewTextBoxColumn
                    { HeaderText = k, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
            // The key includes baslik, so dialogs with different titles use separate keys.
            IzgaraGenislikHafiza.Bagla(_grid, "UretimSecim_" + baslik);

            foreach (var (nesne, satir) in satirlar)
                _grid.Rows[_grid.Rows.Add(satir)].Tag = nesne;
            // The first row is preselected, so pressing Enter right away chooses it.
            if (_grid.Rows.Count > 0) _grid.CurrentCell = _grid.Rows[0].Cells[0];

            // e.RowIndex >= 0 ignores double-clicks on the column header.
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Tamam(); };
            _grid.KeyDown += (_, e) =>
            {
                // The key is marked handled and suppressed so it goes no further once the dialog
                // accepts.
                if (e.KeyCode == Keys.Enter) { Tamam(); e.Handled = e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
            };

            Controls.Add(_grid);
        }

        private void Tamam()
        {
            // Without a current row nothing happens, so an OK result always has a row for Secilen
            // to read.
            if (_grid.CurrentRow == null) return;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
