/*
 * Edits one shift plan type. Govde lays out the fields and wires start, end and break changes to
 * NetYaz, which rebuilds a whole IkVardiya through Oku just to show its net hours. Yukle fills the
 * controls from the record, then repaints the colour button and the net label. Kaydet requires a
 * code and a name, asks for confirmation above the legal hour limits, and saves the object that
 * Oku builds. _renkArgb carries the chosen colour from the dialog through to the saved record.
 */
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Tek vardiya plan tipi kartı. Net çalışma başlangıç / bitiş / moladan anında gösterilir. Günlük 11 saatin ve
/// gece vardiyasında 7,5 saatin (4857 md.69) üstündeki vardiyalar kaydı engellemez; kaydetmeden önce onay istenir.
/// </summary>
public sealed class IkVardiyaKartForm : BaseKartForm
{
    private readonly IkVardiya _x;
    private readonly TextBox _kod = IkUi.Kutu(100), _ad = IkUi.Kutu(320), _mola = IkUi.Kutu(80),
        _sira = IkUi.Kutu(80), _ack = IkUi.Kutu(320);
    /// <summary>
    /// Only the TimeOfDay of each picker's Value is read, so the date part has no effect on the
    /// record.
    /// </summary>
    private readonly DateTimePicker _bas = Saat(), _bit = Saat();
    private readonly CheckBox _gece = IkUi.Kutucuk("Gece vardiyası (gece çalışması — en çok 7,5 saat)");
    private readonly PosButton _renk = new() { Text = "Renk Seç…", Size = new Size(140, 30), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
    private readonly Label _net = new() { AutoSize = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = UiTema.Vurgu };

    /// <summary>
    /// Zero means no colour has been chosen. The display falls back to blue (59, 130, 246), but
    /// zero is what gets saved until the user picks a colour.
    /// </summary>
    private int _renkArgb;

    protected override string EkranBaslik => _x.Id != 0 ? $"Vardiya — {_x.Kodu}" : "Yeni Vardiya";

    public IkVardiyaKartForm(IkVardiya x)
    {
        _x = x;
        ClientSize = new Size(520, 430);
    }

    private static DateTimePicker Saat() => new()
    {
        Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = 90
    };

    protected override Control Govde()
    {
        var g = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        var r = 0;
        IkUi.Alan(g, 0, r++, "Kodu", _kod);
        IkUi.Alan(g, 0, r++, "Vardiya Adı", _ad);
        IkUi.Alan(g, 0, r++, "Başlangıç", _bas);
        IkUi.Alan(g, 0, r++, "Bitiş", _bit);
        IkUi.Alan(g, 0, r++, "Mola (dakika)", _mola);
        // The net label goes on the break row (r - 1, since r was already advanced), to the right
        // of the box at x 250. The night checkbox then takes row r and advances it.
        _net.Location = new Point(250, IkUi.Y(r - 1) + 4);
        g.Controls.Add(_net);
        _gece.Location = new Point(150, IkUi.Y(r++) + 2);
        g.Controls.Add(_gece);
        IkUi.Alan(g, 0, r++, "Planlama Rengi", _renk);
        IkUi.Alan(g, 0, r++, "Sıra", _sira);
        IkUi.Alan(g, 0, r++, "Açıklama", _ack);
        g.Controls.Add(IkUi.Not(
            "Kod planlama ızgarasında hücreye yazılır (ör. S, A, G, 08-16). Bitiş başlangıçtan küçükse vardiya ertesi güne taşar.",
            14, IkUi.Y(r), 470, 40));

        _mola.TextAlign = HorizontalAlignment.Right;
        _bas.ValueChanged += (_, _) => NetYaz();
        _bit.ValueChanged += (_, _) => NetYaz();
        _mola.TextChanged += (_, _) => NetYaz();
        _renk.Click += (_, _) =>
        {
            // The dialog opens on the current colour, or on the fallback blue when none is set.
            using var diyalog = new ColorDialog
            {
                Color = Color.FromArgb(_renkArgb == 0 ? Color.FromArgb(59, 130, 246).ToArgb() : _renkArgb),
                FullOpen = true
            };
            // Cancelling leaves _renkArgb and the button unchanged.
            if (diyalog.ShowDialog(this) != DialogResult.OK) return;
            _renkArgb = diyalog.Color.ToArgb();
            RenkGoster();
        };
        return g;
    }

    private void RenkGoster()
    {
        var c = Color.FromArgb(_renkArgb == 0 ? Color.FromArgb(59, 130, 246).ToArgb() : _renkArgb);
        // The button's second shade comes from UiTema.Koyult with 30 applied to the same colour.
        _renk.Renk = c; _renk.RenkAlt = UiTema.Koyult(c, 30); _renk.Invalidate();
    }

    private IkVardiya Oku() => new()
    {
        Id = _x.Id, Kodu = _kod.Text, Adi = _ad.Text,
        Baslangic = _bas.Value.TimeOfDay, Bitis = _bit.Value.TimeOfDay,
        MolaDk = int.TryParse(_mola.Text.Trim(), out var m) ? m : 0,
        Gece = _gece.Checked,
        Renk = _renkArgb,
        Sira = int.TryParse(_sira.Text.Trim(), out var s) ? s : 0, Aciklama = _ack.Text
    };

    /// <summary>
    /// The "0.##" format shows at most two decimals and drops trailing zeros, so 8 hours prints as
    /// "8".
    /// </summary>
    private void NetYaz() => _net.Text = $"Net çalışma: {Oku().NetSaat:0.##} saat";

    protected override void Yukle()
    {
        _kod.Text = _x.Kodu; _ad.Text = _x.Adi;
        // If Govde has already wired the events, these assignments fire NetYaz while other fields
        // are still half loaded. The NetYaz call at the end recomputes the label once every field
        // is set.
        _bas.Value = DateTime.Today + _x.Baslangic;
        _bit.Value = DateTime.Today + _x.Bitis;
        _mola.Text = _x.MolaDk > 0 ? _x.MolaDk.ToString() : "";
        _gece.Checked = _x.Gece;
        _renkArgb = _x.Renk;
        _sira.Text = _x.Sira > 0 ? _x.Sira.ToString() : "";
        _ack.Text = _x.Aciklama;
        RenkGoster();
        NetYaz();
    }

    protected override bool Kaydet()
    {
        if (_kod.Text.Trim().Length == 0) { Uyar("Kodu girin.", _kod); return false; }
        if (_ad.Text.Trim().Length == 0) { Uyar("Vardiya adını girin.", _ad); return false; }
        var v = Oku();
        // The two limits are checked separately. A 12-hour night shift passes through both
        // prompts: 12 > 11 asks first, then 12 > 7.5 asks again. Declining either prompt cancels
        // the save.
        if (v.NetSaat > 11 && !Mesaj.Onay(this,
                $"Net çalışma {v.NetSaat:0.##} saat — günlük 11 saat yasal üst sınırı aşıyor. Yine de kaydedilsin mi?", "CyvoDor"))
            return false;
        // new decimal(7.5) gives 7.5m, so the comparison is made in decimal against NetSaat.
        if (v.Gece && v.NetSaat > new decimal(7.5) && !Mesaj.Onay(this,
                "Gece çalışması 7,5 saati aşamaz (4857 md.69). Yine de kaydedilsin mi?", "CyvoDor"))
            return false;

        IkVardiyaServis.VardiyaKaydet(v);
        return true;
    }
}
