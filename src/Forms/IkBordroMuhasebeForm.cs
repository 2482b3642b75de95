/*
 * Builds the screen that previews and then posts the accounting voucher for one payroll header,
 * plus the dialog that edits the account settings it uses. The main form takes the header, the
 * period text and the workplace text in its constructor. Yukle picks the detail type from stored
 * settings, sets the defaults and calls Onizle, which gets lines from IkBordroMuhasebe.Satirlar
 * and shows them with a balance summary. Changing the detail choice, or closing the settings
 * dialog with OK, runs the preview again, and Kaydet posts the voucher through
 * IkBordroMuhasebe.FisKes. The settings form reads and writes the same key/value settings,
 * including the DETAY key that sets the main form's starting detail type.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Bordrodan muhasebe fişi keser. Seçilen fiş detayına göre hesap satırlarını
/// önizler. Borç / alacak dengesini ve muhasebede bulunamayan hesapları gösterir.
/// </summary>
public sealed class IkBordroMuhasebeForm : BaseKartForm
{
    private readonly ComboBox _detay = IkUi.Combo(280);
    private readonly DateTimePicker _tarih = IkUi.Tarih(false);
    private readonly TextBox _ack = IkUi.Kutu(560);
    private readonly DataGridView _g = IkUi.Izgara();
    private readonly Label _bilgi = new()
    {
        AutoSize = false,
        Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
    };
    private readonly IkBordroBaslik _b;
    private readonly string _donem;
    private readonly string _isyeri;
    /// <summary>
    /// Stays false until Yukle has set every field, so selection changes raised while the combo is
    /// being filled do not start a preview early.
    /// </summary>
    private bool _hazir;

    protected override string EkranBaslik => "Bordro Muhasebe Fişi — " + _donem;

    protected override string KaydetMetni => "✓  Fişi Kes (F5)";

    public IkBordroMuhasebeForm(IkBordroBaslik b, string donem, string isyeri)
    {
        _b = b;
        _donem = donem;
        _isyeri = isyeri;
        var ca = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Caps the window at 1100×720 but keeps a 40-pixel margin inside the working area of the
        // screen under the cursor.
        ClientSize = new Size(Math.Min(1100, ca.Width - 40), Math.Min(720, ca.Height - 40));
    }

    protected override Control Govde()
    {
        var kok = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };

        var pn = new Panel
        {
            Dock = DockStyle.Top,
            Height = 150,
            BackColor = UiTema.Panel,
            Padding = new Padding(4),
        };
        int y = 0;
        IkUi.Alan(pn, 0, y++, "Fiş Detayı", _detay);
        IkUi.Alan(pn, 0, y++, "Fiş Tarihi", _tarih);
        IkUi.Alan(pn, 0, y++, "Açıklama", _ack);
        var bHesap = new PosButton
        {
            Text = "Hesap Ayarları",
            Renk = UiTema.GriButon,
            Size = new Size(150, 32),
            Location = new Point(736, IkUi.Y(0) - 2),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
        };
        bHesap.Click += (_, _) =>
        {
            using var f = new IkMuhasebeAyarForm();
            // Only an OK result refreshes the preview, because edited account codes change which
            // lines resolve to an account.
            if (f.ShowDialog(this) == DialogResult.OK) Onizle();
        };
        pn.Controls.Add(bHesap);
        _bilgi.Location = new Point(14, IkUi.Y(3) + 2);
        _bilgi.Size = new Size(1040, 36);
        pn.Controls.Add(_bilgi);

        IkUi.Kolon(_g, "kod", "Hesap Kodu", 12);
        IkUi.Kolon(_g, "ad", "Hesap Adı", 22);
        IkUi.Kolon(_g, "ack", "Açıklama", 34);
        IkUi.Kolon(_g, "b", "Borç", 12, DataGridViewContentAlignment.MiddleRight);
        IkUi.Kolon(_g, "a", "Alacak", 12, DataGridViewContentAlignment.MiddleRight);

        kok.Controls.Add(_g);
        kok.Controls.Add(pn);

        _detay.SelectedIndexChanged += (_, _) =>
        {
            if (_hazir) Onizle();
        };

        return kok;
    }

    protected override void Yukle()
    {
        var ay = IkBordroMuhasebe.Ayarlar();
        // The stored DETAY setting picks the starting detail type; a missing or non-numeric value
        // falls back to 0.
        IkUi.Doldur(_detay, IkBordroMuhasebe.DetayTurleri,
            int.TryParse(ay.GetValueOrDefault("DETAY"), out int vd) ? vd : 0);

        // Varsayılan tarih: dönem ayının sonu.
        EmlakUi.TarihYaz(_tarih, new DateTime(_b.Yil, _b.Ay, 1).AddMonths(1).AddDays(-1));
        _ack.Text = _donem + " ücret bordrosu — " + _isyeri;
        // Set before the first preview so that later combo changes refresh it; the explicit call
        // below draws the first preview.
        _hazir = true;
        Onizle();

        // An already-posted voucher is reported ahead of the approval warning; in both cases the
        // preview stays on screen.
        var var = IkBordroMuhasebe.MevcutFis(_b);
        if (var != null)
            DurumYaz($"Bu bordronun fişi zaten kesilmiş: Fiş No {var.Value.Item2}.");
        else if (!_b.Onayli)
            DurumYaz("Bordro onaylı değil — fiş yalnız onaylı bordrodan kesilir (önizleme gösteriliyor).");
    }

    private void Onizle()
    {
        // Clearing first means that if Satirlar throws, the grid stays empty and the error text
        // appears in the summary label.
        _g.Rows.Clear();
        try
        {
            var liste = IkBordroMuhasebe.Satirlar(_b, IkUi.Id(_detay), _donem, out var eksik);
            foreach (var s in liste)
            {
                // Zero amounts are left blank, so each line shows only its debit side or its
                // credit side.
                int ri = _g.Rows.Add(s.HesapKodu, s.HesapAdi, s.Aciklama,
                    s.Borc == 0 ? "" : s.Borc.ToString("N2", IkUi.Tr),
                    s.Alacak == 0 ? "" : s.Alacak.ToString("N2", IkUi.Tr));
                // Lines with no resolved account id are painted in the danger colour, alongside
                // the codes listed in eksik.
                if (s.HesapId <= 0)
                    _g.Rows[ri].DefaultCellStyle.ForeColor = UiTema.Tehlike;
            }
            decimal borc = liste.Sum(s => s.Borc), alacak = liste.Sum(s => s.Alacak);
            // For example, debit 1000 and credit 990 give FARK 10,00 in the label, equal totals
            // read dengeli, and any missing codes add a second line.
            _bilgi.Text = $"{liste.Count} satır  ·  borç {borc:N2}  ·  alacak {alacak:N2}"
                + (borc != alacak ? $"  ·  FARK {borc - alacak:N2}" : "  ·  dengeli")
                + (eksik.Count > 0 ? "\nMuhasebede bulunamayan hesap: " + string.Join(", ", eksik) : "");
            // A missing account or an imbalance turns the label to the danger colour; otherwise it
            // uses a fixed success colour.
            _bilgi.ForeColor = (eksik.Count > 0 || borc != alacak)
                ? UiTema.Tehlike : Color.FromArgb(22, 163, 74);
        }
        catch (Exception ex)
        {
            _bilgi.Text = ex.Message;
            _bilgi.ForeColor = UiTema.Tehlike;
        }
    }

    protected override bool Kaydet()
    {
        try
        {
            // An empty date picker falls back to today's date; the first item of the returned
            // tuple is discarded and only the voucher number is shown.
            var (_, fisNo) = IkBordroMuhasebe.FisKes(_b, IkUi.Id(_detay),
                EmlakUi.TarihOku(_tarih) ?? DateTime.Today, _ack.Text.Trim(), _donem);
            Mesaj.Goster(this, "Muhasebe fişi kesildi: Fiş No " + fisNo
                + "\n\nMuhasebe → Muhasebe Fişleri ekranından görebilirsiniz.");
            return true;
        }
        catch (Exception ex)
        {
            // Any exception from FisKes becomes a warning tied to the detail combo, and the method
            // returns false.
            Uyar(ex.Message, _detay);
            return false;
        }
    }
}

/// <summary>
/// Bordro muhasebe hesap ayarları ve varsayılan fiş detayı.
/// </summary>
public sealed class IkMuhasebeAyarForm : BaseKartForm
{
    /// <summary>
    /// Holds one text box per settings key; Govde fills it, and Yukle and Kaydet read it back.
    /// </summary>
    private readonly Dictionary<string, TextBox> _kutular = new();
    private readonly ComboBox _detay = IkUi.Combo(280);

    protected override string EkranBaslik => "Bordro Muhasebe Hesapları";

    public IkMuhasebeAyarForm()
    {
        var ca = Screen.FromPoint(Cursor.Position).WorkingArea;
        ClientSize = new Size(820, Math.Min(620, ca.Height - 40));
    }

    protected override Control Govde()
    {
        var pn = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4), AutoScroll = true };
        int y = 0;
        IkUi.Alan(pn, 0, y++, "Varsayılan Fiş Detayı", _detay);

        // Each entry adds a labelled box; a non-empty note goes beside that same row, which is why
        // y - 1 is used after the increment.
        foreach (var (anahtar, etiket, _, notMetni) in IkBordroMuhasebe.AyarAlanlari)
        {
            var kutu = IkUi.Kutu(180);
            _kutular[anahtar] = kutu;
            IkUi.Alan(pn, 0, y++, etiket, kutu);
            if (notMetni.Length > 0)
                pn.Controls.Add(IkUi.Not(notMetni, 340, IkUi.Y(y - 1) + 2, 440, 30));
        }

        pn.Controls.Add(IkUi.Not(
            "Gider hesabı önceliği: kalemin (mesai / ek ödeme tanımı) muhasebe hesabı → "
            + "personelin departmanındaki gider hesabı → buradaki Ücret Gider Hesabı. "
            + "Kodlar Muhasebe → Hesap Planı'nda açık olmalı.",
            14, IkUi.Y(y) + 4, 760, 40));
        return pn;
    }

    protected override void Yukle()
    {
        var ay = IkBordroMuhasebe.Ayarlar();
        foreach (var (anahtar, kutu) in _kutular)
            kutu.Text = ay.GetValueOrDefault(anahtar) ?? "";
        IkUi.Doldur(_detay, IkBordroMuhasebe.DetayTurleri,
            int.TryParse(ay.GetValueOrDefault("DETAY"), out int v) ? v : 0);
    }

    protected override bool Kaydet()
    {
        var degerler = _kutular.ToDictionary(k => k.Key, k => k.Value.Text.Trim());
        // DETAY is added after the boxes, so it overrides any box that uses the same key.
        degerler["DETAY"] = IkUi.Id(_detay).ToString();
        try
        {
            IkBordroMuhasebe.AyarKaydet(degerler);
            return true;
        }
        catch (Exception ex)
        {
            Uyar(ex.Message, _detay);
            return false;
        }
    }
}
