using ElmeMex.Masaustu.Common;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Belgeye özel dinamik alanlar için serbest soru-cevap diyaloğu.
/// Tüm alanlar elle girilir; girilen değerler <see cref="Degerler"/> ile okunur.</summary>
internal sealed class IkElleAlanDialog : BaseKartForm
{
    /// <summary>
    /// Keys are the question texts as given, so two identical questions make ToDictionary throw;
    /// values are read trimmed from the boxes when accessed.
    /// </summary>
    public Dictionary<string, string> Degerler => _alanlar.ToDictionary(a => a.Soru, a => a.Kutu.Text.Trim());

    protected override string EkranBaslik => "Belge Alanları — " + _belgeAd;
    protected override string KaydetMetni => "✓  Önizle (F5)";

    private readonly string _belgeAd;
    private readonly List<(string Soru, TextBox Kutu)> _alanlar = [];

    public IkElleAlanDialog(IReadOnlyList<string> sorular, string belgeAd)
    {
        _belgeAd = belgeAd;
        foreach (var soru in sorular)
            _alanlar.Add((soru, IkUi.Kutu(360)));
        // İçerik yüksekliğine göre büyüt (34px/alan + 186 üst banner/alt düğme),
        // 640 tavan — ötesi Govde panelin kaydırmasına düşer.
        ClientSize = new Size(640, Math.Min(640, 186 + Math.Max(0, sorular.Count - 1) * 34));
    }

    // İçerik alanı yüksekliği aşarsa Govde panel kaydırmayı devralır.
    protected override Control Govde()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4), AutoScroll = true };
        for (var i = 0; i < _alanlar.Count; i++)
        {
            var y = IkUi.Y(i);
            panel.Controls.Add(new Label
            {
                Text = _alanlar[i].Soru + ":",
                Location = new Point(14, y + 3), Size = new Size(196, 28),
                AutoSize = false, ForeColor = UiTema.Metin,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
            });
            var kutu = _alanlar[i].Kutu;
            // Labels sit at x 14 with width 196, so the box starts at 216 just past them; the box
            // is repositioned here, not at creation.
            kutu.Location = new Point(216, y); kutu.Width = 400;
            kutu.Font = new Font("Segoe UI", 10F);
            panel.Controls.Add(kutu);
        }
        return panel;
    }
    // Girişler Degerler'den okunur; kaydedilecek bir şey yok.
    protected override bool Kaydet() => true;
}
