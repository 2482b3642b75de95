/*
 * Calculates a one-month payroll summary from a gross or a net amount, without saving anything.
 * Kaydet serves as the calculate button: it validates the inputs, runs IkBordroServis.Simule and
 * writes an aligned text report into the result label. It then returns false so the form stays
 * open. With the same-salary option on, each month from January to the chosen one is simulated in
 * turn, and each receives the income tax base built up by the earlier months. Otherwise the
 * entered previous cumulative base is used.
 */
using System.Windows.Forms;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Net ⇄ Brüt hesaplayıcı — kısa bordro özeti (SGK + GV + DV, KDV yok).</summary>
public sealed class IkNetBrutForm : BaseKartForm
{
    private readonly ComboBox _yil = IkUi.Combo(90), _ay = IkUi.Combo(140), _yon = IkUi.Combo(200),
        _sigorta = IkUi.Combo(330), _engel = IkUi.Combo(200);
    private readonly TextBox _tutar = IkBtUi.SayiKutu(160), _gun = IkBtUi.SayiKutu(80), _kum = IkBtUi.SayiKutu(160);
    private readonly CheckBox _ayniUcret = IkUi.Kutucuk("Yılbaşından beri aynı ücret (kümülatif matrahı kendisi hesaplasın)");
    private readonly Label _sonuc = new()
        { AutoSize = false, ForeColor = UiTema.Metin, Font = new Font("Consolas", 10F) };

    protected override string EkranBaslik => "Net / Brüt Hesaplayıcı";
    protected override string KaydetMetni => "Hesapla (F5)";

    public IkNetBrutForm()
    {
        // Height is 760 or the working area of the screen under the cursor minus 40, whichever is
        // smaller. AutoScroll on the body handles any content that doesn't fit.
        var ekran = Screen.FromPoint(Cursor.Position).WorkingArea;
        ClientSize = new Size(900, Math.Min(760, ekran.Height - 40));
    }

    protected override Control Govde()
    {
        var govde = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4),
            AutoScroll = true };

        IkUi.Alan(govde, 0, 0, "Dönem (yıl)", _yil);
        IkUi.Alan(govde, 1, 0, "Ay", _ay);
        IkUi.Alan(govde, 0, 1, "Hesap Yönü", _yon);
        IkUi.Alan(govde, 1, 1, "Tutar", _tutar);
        IkUi.Alan(govde, 0, 2, "Sigorta Türü", _sigorta);
        IkUi.Alan(govde, 0, 3, "SGK Gün", _gun);
        IkUi.Alan(govde, 1, 3, "Engellilik", _engel);
        IkUi.Alan(govde, 0, 4, "Önceki Kümülatif GV Matrahı", _kum);

        _ayniUcret.Location = new Point(150, IkUi.Y(5) + 2);
        govde.Controls.Add(_ayniUcret);

        _sonuc.Location = new Point(14, IkUi.Y(6) + 6);
        _sonuc.Size = new Size(840, 400);
        govde.Controls.Add(_sonuc);

        // The manual cumulative base is read only when the same-salary option is off, so its box
        // is disabled while the option is checked.
        _ayniUcret.CheckedChanged += (_, _) => _kum.Enabled = !_ayniUcret.Checked;
        return govde;
    }

    protected override void Yukle()
    {
        IkDonemUi.Doldur(_yil, _ay, DateTime.Today);
        _yil.DropDownStyle = _ay.DropDownStyle = ComboBoxStyle.DropDownList;
        // Id 1 means the entered amount is net, and Kaydet tests exactly that value.
        IkUi.Doldur(_yon, [(0, "Brüt → Net"), (1, "Net → Brüt")], 0);
        IkUi.Doldur(_sigorta, IkSabit.SigortaTurleri, (int)IkSgkTur.NormalEYk);
        IkUi.Doldur(_engel, IkSabit.Engellilik, (int)IkEngelDerece.Yok);

        _gun.Text = "30";
        IkBordroParametre? p = IkTanimServis.Parametre(DateTime.Today);
        // Without a parameter set for today, the amount box stays empty.
        if (p != null) _tutar.Text = IkBtUi.Sayi(p["ASGARIUCRETBRUT"], 2);
        _ayniUcret.Checked = true;
    }

    protected override bool Kaydet()
    {
        // Pads the label to 34 characters and right-aligns the amount in 18 with two decimals, so
        // the lines form columns in the monospaced result font.
        static string S(string ad, decimal l) => $"{ad,-34}{l,18:N2}";

        decimal tutar = IkBtUi.Oku(_tutar), gun = IkBtUi.Oku(_gun);
        if (tutar <= 0) { Uyar("Tutar girin.", _tutar); return false; }
        if (gun <= 0 || gun > 30) { Uyar("SGK gün 1-30 olmalı.", _gun); return false; }

        int yil = IkDonemUi.YilDeger(_yil), ay = IkDonemUi.AyDeger(_ay);
        bool netHesapla = IkUi.Id(_yon) == 1;
        // With no insurance type selected, the normal type is used.
        int sigorta = IkUi.Id(_sigorta) > 0 ? IkUi.Id(_sigorta) : (int)IkSgkTur.NormalEYk;
        int engel = IkUi.Id(_engel);

        try
        {
            IkBordroSonuc s;
            if (_ayniUcret.Checked)
            {
                // Ocaktan beri aynı ücret varsayımı: her ay iterasyonu öncekilerin matrahını birikimli verir.
                decimal matrah = 0;
                s = null!;
                // E.g. for March, January and February run with 30 days. March then runs with the
                // entered days and the base summed from the first two months. The last result, for
                // the chosen month, is the one displayed.
                for (int m = 1; m <= ay; m++)
                {
                    s = IkBordroServis.Simule(new DateTime(yil, m, 1), tutar, netHesapla, sigorta,
                        matrah, IkBordroServis.AsgariKumulatif(yil, m), ay == m ? gun : 30, engel);
                    // Adding after the call means each month gets only the earlier months' base,
                    // not its own.
                    matrah += s["GVMATRAH"];
                }
            }
            else
            {
                s = IkBordroServis.Simule(new DateTime(yil, ay, 1), tutar, netHesapla, sigorta,
                    IkBtUi.Oku(_kum), IkBordroServis.AsgariKumulatif(yil, ay), gun, engel);
            }

            _sonuc.Text = string.Join("\n",
                IkDonemUi.Ad(yil, ay) + "  ·  " + (netHesapla ? "Net → Brüt" : "Brüt → Net"),
                "",
                S("Brüt Ücret", s["TOPLAMBRUT"]),
                S("SGK Matrahı", s["SGKMATRAH"]),
                S("SGK İşçi Payı", s["SGKISCI"]),
                S("İşsizlik İşçi Payı", s["ISSIZLIKISCI"]),
                S("GV Matrahı", s["GVMATRAH"]),
                S("Kümülatif GV Matrahı (bu ay dahil)", s["KUMGVMATRAH"]),
                S("Hesaplanan GV", s["GVHESAPLANAN"]),
                S("Asgari Ücret GV İstisnası", s["GVISTISNA"]),
                S("Gelir Vergisi", s["GV"]),
                S("Damga Vergisi", s["DV"]),
                S("NET ÜCRET", s["NET"]),
                "",
                S("SGK İşveren Payı", s["SGKISVEREN"]),
                S("İşsizlik İşveren Payı", s["ISSIZLIKISVEREN"]),
                S("İŞVEREN MALİYETİ", s["MALIYET"]),
                "",
                s.Uyarilar.Count > 0 ? string.Join("  ·  ", s.Uyarilar) : "Teşvik ve ek ödemeler dahil değildir.");
        }
        catch (Exception ex) { Uyar(ex.Message, _tutar); }
        return false;   // ekran kapanmasın
    }
}
