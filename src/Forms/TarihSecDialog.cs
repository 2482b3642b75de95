/*
 * Modal date picker: Sor builds the dialog, shows it with or without an owner, and returns the
 * calendar's selected day stripped of its time, or null when the dialog did not close with OK.
 * Confirmation runs through Onayla from the bottom strip or from DialogKalip's key handling.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Takvimden tek bir gün seçtirir; vazgeçilirse null döner. Dönen tarihin saati yoktur.</summary>
public sealed class TarihSecDialog : Form
{
    private readonly MonthCalendar _takvim = new();

    public static DateTime? Sor(IWin32Window? sahip, string baslik, string mesaj, DateTime vars)
    {
        using var f = new TarihSecDialog(baslik, mesaj, vars);
        DialogResult r = sahip == null ? f.ShowDialog() : f.ShowDialog(sahip);
        return r == DialogResult.OK ? f._takvim.SelectionStart.Date : null;
    }

    private TarihSecDialog(string baslik, string mesaj, DateTime vars)
    {
        DialogKalip.FormKur(this, baslik, 520, 430);
        var baslikPanel = DialogKalip.BaslikSeridi(baslik);

        var mesajLbl = DialogKalip.MesajEtiketi(mesaj, 110, new Padding(16, 10, 16, 4));

        var orta = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Arkaplan };
        // An 8 pt font keeps the day grid inside the calendar's fixed size (Mono does not grow it for larger fonts).
        _takvim.Font = new Font("Segoe UI", 8f);
        _takvim.MaxSelectionCount = 1;
        _takvim.ShowTodayCircle = true;
        // The default date is clamped into the calendar's MinDate–MaxDate range, so SetDate is
        // only ever given a date that range allows.
        DateTime gun = vars.Date;
        if (gun < _takvim.MinDate) gun = _takvim.MinDate;
        if (gun > _takvim.MaxDate) gun = _takvim.MaxDate;
        _takvim.SetDate(gun);
        orta.Controls.Add(_takvim);
        // Centers the calendar whenever the panel resizes; Math.Max keeps it at the top-left
        // corner when the panel is smaller than the calendar.
        orta.Resize += (_, _) => _takvim.Location = new Point(Math.Max(0, (orta.Width - _takvim.Width) / 2), Math.Max(0, (orta.Height - _takvim.Height) / 2));

        var alt = DialogKalip.AltSerit(this, Onayla);
        var bugun = new PosButton { Text = "Bugün", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Dock = DockStyle.Left, Width = 100 };
        // The Today button only moves the selection; the dialog still has to be confirmed.
        bugun.Click += (_, _) => _takvim.SetDate(DateTime.Today);
        alt.Controls.Add(bugun);

        // The fill panel is added first so that, in WinForms docking order, the controls added
        // after it claim their edges before it takes the remaining space.
        Controls.Add(orta);
        Controls.Add(alt);
        Controls.Add(mesajLbl);
        Controls.Add(baslikPanel);
    }

    private void Onayla()
    {
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Keys go to DialogKalip.Tus first with Onayla as the confirm action; anything it does not
    /// handle falls through to the base form.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        => DialogKalip.Tus(this, keyData, Onayla) || base.ProcessCmdKey(ref msg, keyData);
}
