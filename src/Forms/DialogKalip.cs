using System.Drawing;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Küçük soru pencerelerinin (adet, tarih, metin, şablon seçimi) ortak kalıbı: sabit çerçeveli form,
/// marka renkli başlık şeridi, mesaj etiketi, alttaki Vazgeç (ve isteğe bağlı Tamam) şeridi, Esc/Enter tuşları.
/// </summary>
internal static class DialogKalip
{
    /// <summary>Form ayarları: "CyvoDor — başlık", sabit çerçeve, görev çubuğunda yok, tuşları önce form görür.</summary>
    internal static void FormKur(Form f, string baslik, int en, int boy)
    {
        f.Text = "CyvoDor — " + baslik;
        f.StartPosition = FormStartPosition.CenterParent;
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox = f.MinimizeBox = false;
        f.ShowInTaskbar = false;
        f.KeyPreview = true;
        f.BackColor = UiTema.Arkaplan;
        f.Font = new Font("Segoe UI", 10f);
        f.ClientSize = new Size(en, boy);
    }

    /// <summary>Üstte 46 px'lik marka renkli şerit, içinde beyaz kalın başlık.</summary>
    internal static Panel BaslikSeridi(string baslik)
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = UiTema.Marka };
        p.Controls.Add(new Label
        {
            Text = baslik, ForeColor = Color.White, AutoSize = true, UseMnemonic = false,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold), Location = new Point(14, 11)
        });
        return p;
    }

    /// <summary>Başlığın altındaki mesaj; sığmayan metin üç noktayla kısalır. Yükseklik 0 ise kalan yeri doldurur.</summary>
    internal static Label MesajEtiketi(string mesaj, int yukseklik = 0, Padding ic = default) => new()
    {
        Text = mesaj, Dock = yukseklik > 0 ? DockStyle.Top : DockStyle.Fill, Height = yukseklik, UseMnemonic = false,
        AutoEllipsis = true, ForeColor = UiTema.Metin, Padding = ic
    };

    /// <summary>
    /// Alttaki düğme şeridi: sağda Vazgeç (Esc); <paramref name="onayla"/> verilirse onun solunda Tamam.
    /// Başka düğmeler dönen panele eklenir.
    /// </summary>
    internal static Panel AltSerit(Form f, Action? onayla, int yukseklik = 54, int ic = 9)
    {
        var alt = new Panel { Dock = DockStyle.Bottom, Height = yukseklik, BackColor = UiTema.Panel, Padding = new Padding(14, ic, 14, ic) };
        var vazgec = new PosButton { Text = "Vazgeç (Esc)", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Dock = DockStyle.Right, Width = 130 };
        vazgec.Click += (_, _) => Vazgec(f);
        alt.Controls.Add(vazgec);
        if (onayla == null) return alt;
        var tamam = new PosButton { Text = "Tamam", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Dock = DockStyle.Right, Width = 120, Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
        tamam.Click += (_, _) => onayla();
        alt.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 8, BackColor = UiTema.Panel });
        alt.Controls.Add(tamam);
        return alt;
    }

    internal static void Vazgec(Form f)
    {
        f.DialogResult = DialogResult.Cancel;
        f.Close();
    }

    /// <summary>Esc vazgeçer, Enter onaylar; ikisi dışındaki tuşlarda false döner.</summary>
    internal static bool Tus(Form f, Keys tus, Action onayla)
    {
        if (tus == Keys.Escape) { Vazgec(f); return true; }
        if (tus == Keys.Enter) { onayla(); return true; }
        return false;
    }
}
