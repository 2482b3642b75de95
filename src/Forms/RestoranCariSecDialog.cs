/*
 * Modal picker for choosing a card for an open-account sale. Typing in the search box runs
 * RestoranTanimServis.CariAra after a 400 ms pause, or at once on Enter, and fills the grid from
 * the result list kept in _sonuc. Rows are added in _sonuc order, so Sec maps the current row
 * index back to a card. The static Sec shows the dialog and returns Secili only when it closed
 * with OK. An on-screen keyboard is created on first use and closed when the form is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Açık hesap satışı için canlı cari arama penceresi.
/// </summary>
public sealed class RestoranCariSecDialog : Form
{
    private readonly TextBox _ara = new();
    private readonly DataGridView _grid = new();
    private readonly Label _ipucu = new();
    private DokunmatikKlavye? _klavye;
    /// <summary>
    /// Parallel to the grid rows; replaced on each successful search and indexed by Sec.
    /// </summary>
    private List<RestoranCari> _sonuc = new();
    private readonly System.Windows.Forms.Timer _araBekle = new() { Interval = 400 };

    public RestoranCari? Secili { get; private set; }

    private RestoranCariSecDialog()
    {
        Text = "CyvoDor — Açık Hesap (Cari Seç)";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(660, 460);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10F);
        KeyPreview = true;

        var arama = new Panel { Dock = DockStyle.Top, Height = 40 };
        _ara.Dock = DockStyle.Fill;
        _ara.Font = new Font("Segoe UI", 13F);
        _ara.BorderStyle = BorderStyle.FixedSingle;
        // Her tuşta ayrı sorgu yerine 400ms sessizlik sonrası otomatik tetikle, Enter hâlâ anında.
        _ara.TextChanged += (_, _) => { _araBekle.Stop(); _araBekle.Start(); };
        // Stopping first makes the timer fire once per pause instead of repeating every 400 ms.
        _araBekle.Tick += (_, _) => { _araBekle.Stop(); Ara(); };
        _ara.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Cancels any pending timed search so Enter does not cause a second query right
                // after this one.
                _araBekle.Stop();
                Ara();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Down && _grid.Rows.Count > 0)
            {
                _grid.Focus();
                _grid.CurrentCell = _grid.Rows[0].Cells[0];
            }
        };
        // Ties the timer and the separately shown keyboard window to this form's lifetime.
        Disposed += (_, _) => { _araBekle.Dispose(); _klavye?.Close(); };
        var klavyeButon = new Button
        {
            Text = "⌨", Font = new Font("Segoe UI Symbol", 14F), Dock = DockStyle.Right, Width = 40,
            FlatStyle = FlatStyle.Flat, BackColor = UiTema.GriButon, ForeColor = UiTema.GriButonMetin, Cursor = Cursors.Hand, TabStop = false
        };
        klavyeButon.FlatAppearance.BorderColor = UiTema.Cizgi;
        klavyeButon.Click += (_, _) =>
        {
            // Created on the first click and reused afterwards.
            _klavye ??= new DokunmatikKlavye();
            _klavye.Goster(_ara, this);
        };
        arama.Controls.Add(_ara);
        arama.Controls.Add(klavyeButon);

        _ipucu.Dock = DockStyle.Top;
        _ipucu.Height = 24;
        _ipucu.Text = "  Cari adı / kodu / GSM yazın — sonuçlar otomatik gelir…";
        _ipucu.ForeColor = UiTema.MetinSoluk;
        _ipucu.Font = new Font("Segoe UI", 8.5F);
        _ipucu.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

        UiTema.IzgaraStil(_grid);
        _grid.Dock = DockStyle.Fill;
        _grid.Columns.Add(Kol("Cari Adı", 34));
        _grid.Columns.Add(Kol("Kod", 14));
        _grid.Columns.Add(Kol("Kart Türü", 16, DataGridViewContentAlignment.MiddleCenter));
        _grid.Columns.Add(Kol("İndirim %", 12, DataGridViewContentAlignment.MiddleRight));
        _grid.Columns.Add(Kol("Kredi Limiti", 14, DataGridViewContentAlignment.MiddleRight));
        _grid.Columns.Add(Kol("GSM", 14));
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Sec(); };
        _grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; Sec(); } };

        var alt = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = UiTema.Panel, Padding = new Padding(10) };
        var seCer = new PosButton { Text = "Seç", Renk = UiTema.Mor, RenkAlt = UiTema.Koyult(UiTema.Mor, 30), Dock = DockStyle.Right, Width = 140 };
        seCer.Click += (_, _) => Sec();
        var vazgec = new PosButton { Text = "Vazgeç", Renk = UiTema.GriButon, UstMetin = UiTema.GriButonMetin, Dock = DockStyle.Right, Width = 120, Margin = new Padding(0, 0, 8, 0) };
        vazgec.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        alt.Controls.Add(seCer);
        alt.Controls.Add(vazgec);

        // The fill grid is added first so it takes the space left after the later-added top and
        // bottom bars dock; the title bar, added last, ends up at the very top.
        Controls.Add(_grid);
        Controls.Add(_ipucu);
        Controls.Add(arama);
        Controls.Add(alt);
        Controls.Add(UiTema.BaslikBar(this, "Açık Hesap — Cari Seç"));

        ActiveControl = _ara;
        Shown += (_, _) => _ara.Focus();
    }

    /// <summary>Seçim yapıldıysa Secili dolu döner; vazgeçildiyse null.</summary>
    public static RestoranCari? Sec(IWin32Window sahip)
    {
        // Secili is read before the using block disposes the form; Cancel, Escape or closing the
        // window gives null.
        using var f = new RestoranCariSecDialog();
        return f.ShowDialog(sahip) == DialogResult.OK ? f.Secili : null;
    }

    /// <summary>
    /// Sorting is disabled, so grid row order stays equal to _sonuc order, which Sec relies on.
    /// </summary>
    private static DataGridViewTextBoxColumn Kol(string baslik, int agirlik, DataGridViewContentAlignment hiza = DataGridViewContentAlignment.MiddleLeft) => new()
    {
        HeaderText = baslik,
        FillWeight = agirlik,
        ReadOnly = true,
        SortMode = DataGridViewColumnSortMode.NotSortable,
        DefaultCellStyle = { Alignment = hiza }
    };

    /// <summary>
    /// Empty card type, and zero or negative discount or limit, show "—". Under tr-TR, a discount
    /// of 12.5 shows "12,5" and a limit of 1500 shows "1.500,00". If CariAra throws, the old
    /// results and grid are left as they were and the error is shown.
    /// </summary>
    private void Ara()
    {
        try
        {
            _sonuc = RestoranTanimServis.CariAra(_ara.Text);
            _grid.Rows.Clear();
            foreach (var c in _sonuc)
                _grid.Rows.Add(c.Unvan, c.Kodu, c.KartTuru.Length > 0 ? c.KartTuru : "—",
                    c.IndOran > 0 ? c.IndOran.ToString("0.##", Tr) : "—",
                    c.Klimiti > 0 ? c.Klimiti.ToString("N2", Tr) : "—", c.Gsm);
            _ipucu.Text = _sonuc.Count > 0
                ? $"  {_sonuc.Count} sonuç — çift tık ya da Enter ile seçin"
                : "  Sonuç yok — farklı ad/kod/GSM deneyin";
        }
        catch (Exception ex) { Mesaj.Hata(this, "Arama hatası: " + ex.Message, "CyvoDor"); }
    }

    private void Sec()
    {
        // With no current row the index is -1; it and any index beyond the results are ignored, so
        // nothing is chosen.
        var i = _grid.CurrentRow?.Index ?? -1;
        if (i < 0 || i >= _sonuc.Count) return;
        Secili = _sonuc[i];
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape closes with Cancel from any focused control, including the grid and the search
        // box.
        if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Fixes Turkish number formatting for the grid cells no matter what the machine's culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
}
