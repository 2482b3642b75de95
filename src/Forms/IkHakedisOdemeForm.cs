/*
 * Lets the user view, add and delete one person's payments for one selected year and month. The
 * constructor builds a grid, an entry bar and a summary label, and the Load handler fills the type
 * list, picks a default date and calls Doldur. Ekle and Sil write through IkHakedisServis and then
 * call Doldur again, which rebuilds the rows and the totals from the service. The yazma flag
 * decides whether any change is possible at all.
 */
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

// Avans + elden + bankadan: maaş dışına çıkan para.
public sealed class IkHakedisOdemeForm : Form
{
    private readonly IkPersonel _p;
    /// <summary>
    /// Year and month fix the period. Doldur uses them to query payments, and Ekle stamps them onto
    /// each new record.
    /// </summary>
    private readonly int _yil, _ay;
    /// <summary>
    /// Write permission is used twice: it disables the entry bar, and Ekle and Sil also check it
    /// before doing anything.
    /// </summary>
    private readonly bool _yazma;
    private readonly DataGridView _grid = IkUi.Izgara();
    private readonly DateTimePicker _tarih = IkUi.Tarih(false);
    private readonly ComboBox _tur = IkUi.Combo(130);
    private readonly TextBox _tutar = IkBtUi.SayiKutu(130);
    private readonly TextBox _ack = IkUi.Kutu(260);
    /// <summary>
    /// Summary line docked at the bottom; only Doldur sets its text.
    /// </summary>
    private readonly Label _ozet = new()
    {
        Dock = DockStyle.Bottom, Height = 30,
        Font = new Font("Segoe UI", 10f, FontStyle.Bold),
        ForeColor = UiTema.Metin, Padding = new Padding(10, 6, 0, 0)
    };

    public IkHakedisOdemeForm(IkPersonel p, int yil, int ay, bool yazma)
    {
        _p = p;
        _yil = yil;
        _ay = ay;
        _yazma = yazma;
        Text = "Hakediş Ödemeleri";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(820, 480);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10f);
        KeyPreview = true;

        IkUi.Kolon(_grid, "tarih", "Tarih", 14, DataGridViewContentAlignment.MiddleCenter);
        IkUi.Kolon(_grid, "tur", "Tür", 14, DataGridViewContentAlignment.MiddleLeft);
        IkUi.Kolon(_grid, "tutar", "Tutar", 16, DataGridViewContentAlignment.MiddleRight);
        IkUi.Kolon(_grid, "ack", "Açıklama", 40, DataGridViewContentAlignment.MiddleLeft);

        FlowLayoutPanel giris = new()
        {
            Dock = DockStyle.Top, Height = 46,
            Padding = new Padding(10, 6, 10, 0), BackColor = UiTema.Panel, WrapContents = false
        };
        giris.Controls.Add(SpaUi.BarEtiket("Tarih:"));
        giris.Controls.Add(_tarih);
        giris.Controls.Add(SpaUi.BarEtiket("Tür:"));
        giris.Controls.Add(_tur);
        giris.Controls.Add(SpaUi.BarEtiket("Tutar:"));
        giris.Controls.Add(_tutar);
        giris.Controls.Add(_ack);
        PosButton ekle = new() { Text = "Ekle", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu,
            Size = new Size(80, 30), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        ekle.Click += (_, _) => Ekle();
        PosButton sil = new() { Text = "Sil", Renk = UiTema.Tehlike,
            Size = new Size(70, 30), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        sil.Click += (_, _) => Sil();
        giris.Controls.Add(ekle);
        giris.Controls.Add(sil);
        // The same margin goes on every control in the bar, labels and buttons included, so they
        // line up in one row.
        foreach (Control c in giris.Controls)
        {
            c.Margin = new Padding(4, 4, 2, 0);
        }
        UiTema.Ipucu(_ack, "açıklama");
        // In read-only mode the whole entry bar is disabled, but the grid is still filled and can
        // be viewed.
        giris.Enabled = yazma;

        // WinForms docks the last-added control outermost, so the title bar ends up on top, then
        // the entry bar and the summary, and the Fill grid takes what is left.
        Controls.Add(_grid);
        Controls.Add(giris);
        Controls.Add(_ozet);
        Controls.Add(UiTema.BaslikBar(this, $"Ödemeler — {p.AdSoyad} — {IkUi.Tr.DateTimeFormat.GetMonthName(ay)} {yil}",
            46, null));
        Load += (_, _) =>
        {
            IkUi.Doldur(_tur, IkHakedisServis.OdemeTurleri, 2);
            DateTime bugun = DateTime.Today;
            // The default date is today if the form shows the current month. Otherwise it is the
            // last day of the shown month, for example day 30 when month 4 is shown.
            _tarih.Value = bugun.Year == yil && bugun.Month == ay
                ? bugun
                : new DateTime(yil, ay, DateTime.DaysInMonth(yil, ay));
            Doldur();
            _tutar.Focus();
        };
        EnterGecis.Uygula(this);
    }

    private void Doldur()
    {
        // The grid is cleared first so that refilling after a save or delete does not duplicate
        // rows.
        _grid.Rows.Clear();
        List<IkHakedisOdeme> odm = IkHakedisServis.Odemeler(_yil, _ay, _p.Id);
        foreach (IkHakedisOdeme o in odm)
        {
            int i = _grid.Rows.Add(o.Tarih.ToString("dd.MM.yyyy"), o.TurAdi,
                o.Tutar.ToString("N2", IkUi.Tr), o.Aciklama);
            // The record is kept in the row's Tag so that Sil can read it back from the current
            // row.
            _grid.Rows[i].Tag = o;
        }
        // Totals are grouped by type code: 1 is bank, 2 is cash and 3 is advance. Toplam adds up
        // every row, so any other code is counted only in Toplam.
        _ozet.Text = $"Bankadan {odm.Where(o => o.Tur == 1).Sum(o => o.Tutar):N2}  ·  " +
            $"Elden {odm.Where(o => o.Tur == 2).Sum(o => o.Tutar):N2}  ·  " +
            $"Avans {odm.Where(o => o.Tur == 3).Sum(o => o.Tutar):N2}  ·  " +
            $"Toplam {odm.Sum(o => o.Tutar):N2}";
    }

    private void Ekle()
    {
        if (!_yazma)
        {
            return;
        }
        decimal tutar = IkBtUi.Oku(_tutar);
        // Only zero is rejected here; a negative amount gets past this check.
        if (tutar == 0)
        {
            Mesaj.Goster(this, "Tutar girin.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _tutar.Focus();
            return;
        }
        try
        {
            // The date is cut to its day part, and the type is the id of the item picked in the
            // combo.
            IkHakedisServis.OdemeKaydet(new IkHakedisOdeme
            {
                PersonelId = _p.Id, Yil = _yil, Ay = _ay,
                Tarih = _tarih.Value.Date, Tur = IkUi.Id(_tur),
                Tutar = tutar, Aciklama = _ack.Text
            });
            // Inputs are cleared only after a successful save; if saving throws, the typed values
            // stay so the user can correct them.
            _tutar.Text = "";
            _ack.Text = "";
            Doldur();
            _tutar.Focus();
        }
        catch (Exception ex)
        {
            Mesaj.Goster(this, ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void Sil()
    {
        // Sil only acts when a row is selected and its Tag holds a payment record; otherwise it
        // returns quietly.
        if (!_yazma || _grid.CurrentRow?.Tag is not IkHakedisOdeme o)
        {
            return;
        }
        if (!Mesaj.Onay(this, $"{o.Tarih:dd.MM.yyyy} {o.TurAdi} {o.Tutar:N2} ödemesi silinsin mi?",
                "CyvoDor"))
        {
            return;
        }
        // After the delete the grid and the totals are rebuilt from the service rather than
        // removing the row by hand.
        IkHakedisServis.OdemeSil(o);
        Doldur();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape closes the form from any focused control.
        if (keyData == Keys.Escape)
        {
            Close();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
