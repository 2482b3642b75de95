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
        Text = "CyvoDor — " + baslik;
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        KeyPreview = true;
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10f);
        ClientSize = new Size(520, 430);

        var baslikPanel = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = UiTema.Marka };
        baslikPanel.Controls.Add(new Label
        {
            Text = baslik, ForeColor = Color.White, AutoSize = true, UseMnemonic = false,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold), Location = new Point(14, 11)
        });

        var mesajLbl = new Label
        {
            Text = mesaj, Dock = DockStyle.Top, Height = 110, UseMnemonic = false, AutoEllipsis = true,
            ForeColor = UiTema.Metin, Padding = new Padding(16, 10, 16, 4)
        };

        var orta = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Arkaplan };
        // An 8 pt font keeps the day grid inside the calendar's fixed size (Mono does not grow it for larger fonts).
        _takvim.Font = new Font("Segoe UI", 8f);
        _takvim.MaxSelectionCount = 1;
        _takvim.ShowTodayCircle = true;
        DateTime gun = vars.Date;
        if (gun < _takvim.MinDate) gun = _takvim.MinDate;
        if (gun > _takvim.MaxDate) gun = _takvim.MaxDate;
        _takvim.SetDate(gun);
        orta.Controls.Add(_takvim);
        orta.Resize += (_, _) => _takvim.Location = new Point(Math.Max(0, (orta.Width - _takvim.Width) / 2), Math.Max(0, (orta.Height - _takvim.Height) / 2));

        var alt = new Panel { Dock = DockStyle.Bottom, Height = 54, BackColor = UiTema.Panel, Padding = new Padding(14, 9, 14, 9) };
        var tamam = new PosButton { Text = "Tamam", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Dock = DockStyle.Right, Width = 120, Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
        var bosluk = new Panel { Dock = DockStyle.Right, Width = 8, BackColor = UiTema.Panel };
        var vazgec = new PosButton { Text = "Vazgeç (Esc)", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Dock = DockStyle.Right, Width = 130 };
        var bugun = new PosButton { Text = "Bugün", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Dock = DockStyle.Left, Width = 100 };
        tamam.Click += (_, _) => Onayla();
        vazgec.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        bugun.Click += (_, _) => _takvim.SetDate(DateTime.Today);
        alt.Controls.Add(vazgec);
        alt.Controls.Add(bosluk);
        alt.Controls.Add(tamam);
        alt.Controls.Add(bugun);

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

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
        if (keyData == Keys.Enter) { Onayla(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
