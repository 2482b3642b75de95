/*
 * Edits one personnel extra payment or deduction record, in one of two modes fixed by the
 * constructor flag: fixed mode with start and end dates, or period mode with year and month. Govde
 * lays out the shared fields and the mode-specific pair of fields. Yukle loads the active
 * definitions into _tanimlar, fills the combos and fields from the record, and sets the unit
 * label. Kaydet validates the input, writes it back into the same record object, and sends it to
 * DonemKaydet or SabitKaydet depending on the mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Personel ek kalem kartı — sabit (başlangıç/bitiş) ya da dönem (yıl+ay).
/// Kura göre etiketler değişir ama tek form iki tablodaki alanları paylaşır.</summary>
public sealed class IkPersonelKalemKartForm : BaseKartForm
{
    private readonly IkPersonelKalem _x;
    /// <summary>
    /// Chosen at construction; it decides which pair of fields is shown and filled, and which
    /// service method saves the record.
    /// </summary>
    private readonly bool _donem;
    protected override string EkranBaslik => (_x.Id == 0 ? "Yeni " : "") + (_donem ? "Dönem Ek Ödeme / Kesinti" : "Sabit Ek Ödeme / Kesinti");
    private readonly ComboBox _per = IkUi.Combo(330), _kalem = IkUi.Combo(330), _yil = IkUi.Combo(90), _ay = IkUi.Combo(140);
    private readonly DateTimePicker _bas = IkUi.Tarih(true), _bit = IkUi.Tarih(true);
    private readonly TextBox _tutar = IkBtUi.SayiKutu(140), _ack = IkUi.Kutu(330);
    private readonly Label _birim = new() { AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9F) };
    /// <summary>
    /// Active definitions cached by Yukle so BirimYaz can label the value without another query;
    /// while empty, the label stays blank.
    /// </summary>
    private List<IkEkOdemeTanim> _tanimlar = [];

    public IkPersonelKalemKartForm(IkPersonelKalem x, bool donem)
    {
        _x = x;
        _donem = donem;
        ClientSize = new Size(600, 400);
    }

    protected override Control Govde()
    {
        var c = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        IkUi.Alan(c, 0, 0, "Personel", _per);
        IkUi.Alan(c, 0, 1, "Kalem", _kalem);
        IkUi.Alan(c, 0, 2, "Değer", _tutar);
        // Puts the unit label on the value row (row 2), to the right of the value box and nudged
        // down 5 px to line up with its text.
        _birim.Location = new Point(300, IkUi.Y(2) + 5);
        c.Controls.Add(_birim);
        if (_donem) { IkUi.Alan(c, 0, 3, "Dönem (yıl)", _yil); IkUi.Alan(c, 0, 4, "Ay", _ay); }
        else { IkUi.Alan(c, 0, 3, "Başlangıç", _bas); IkUi.Alan(c, 0, 4, "Bitiş (boş = süresiz)", _bit); }
        IkUi.Alan(c, 0, 5, "Açıklama", _ack);
        c.Controls.Add(IkUi.Not("Kalem tanımları: Bordro Tanımları → Ek Ödeme / Kesinti. Brüt / net, SGK-GV-DV'ye tabi olup olmadığı ve hesaplama türü (sabit, % , günlük) tanımdan gelir.", 14, IkUi.Y(6) + 4, 560, 40));
        // Keeps the unit label in step with the user's kalem choice; Yukle also calls BirimYaz
        // directly after filling the combo.
        _kalem.SelectedIndexChanged += (_, _) => BirimYaz();
        return c;
    }

    private void BirimYaz()
    {
        // Finds the selected id in the cached definitions; no selection or no match gives null and
        // clears the label.
        var t = _tanimlar.FirstOrDefault(x => x.Id == IkUi.Id(_kalem));
        // Tur 1 marks a deduction. Hesaplama 1 is a percent of gross and 2 is an amount per worked
        // day; any other value is a plain amount, net when HesapSekli is 1 and gross otherwise.
        // For example, Tur 0 with Hesaplama 2 shows "Ek ödeme · TL × çalışılan gün".
        _birim.Text = t == null ? "" : (t.Tur == 1 ? "Kesinti · " : "Ek ödeme · ") + (t.Hesaplama switch
        {
            1 => "brüt ücretin %'si",
            2 => "TL × çalışılan gün",
            _ => t.HesapSekli == 1 ? "TL (net)" : "TL (brüt)"
        });
    }

    protected override void Yukle()
    {
        _tanimlar = IkTanimServis.EkOdemeler(KayitDurum.Aktif);
        IkUi.Doldur(_per, IkServis.PersonelKisaListe(), _x.PersonelId);
        IkUi.Doldur(_kalem, _tanimlar.Select(t => (t.Id, t.Kodu + " - " + t.Adi + (t.Tur == 1 ? "  (kesinti)" : ""))), _x.EkOdemeId);
        // Yil 0 falls back to the current year and a month outside 1–12 falls back to the current
        // month, so Yil 0 with Ay 13 opens on day 1 of today's month.
        if (_donem) IkDonemUi.Doldur(_yil, _ay, new DateTime(_x.Yil > 0 ? _x.Yil : DateTime.Today.Year, _x.Ay is >= 1 and <= 12 ? _x.Ay : DateTime.Today.Month, 1));
        else { EmlakUi.TarihYaz(_bas, _x.Baslangic); EmlakUi.TarihYaz(_bit, _x.Bitis); }
        _tutar.Text = IkBtUi.Sayi(_x.Tutar);
        _ack.Text = _x.Aciklama;
        BirimYaz();
    }

    protected override bool Kaydet()
    {
        if (IkUi.Id(_per) <= 0) { Uyar("Personel seçin.", _per); return false; }
        if (IkUi.Id(_kalem) <= 0) { Uyar("Kalem seçin.", _kalem); return false; }
        var tutar = IkBtUi.Oku(_tutar);
        // Only exactly zero is rejected here; the value is written to the record as read.
        if (tutar == 0) { Uyar("Değer girin.", _tutar); return false; }
        _x.PersonelId = IkUi.Id(_per);
        _x.PersonelAdi = IkUi.Ad(_per);
        _x.EkOdemeId = IkUi.Id(_kalem);
        _x.KalemAdi = IkUi.Ad(_kalem);
        _x.Tutar = tutar;
        _x.Aciklama = _ack.Text;
        try
        {
            // Only the pair of fields for the active mode is read back; the other mode's fields on
            // the record are left as they were.
            if (_donem) { _x.Yil = IkDonemUi.YilDeger(_yil); _x.Ay = IkDonemUi.AyDeger(_ay); IkBordroServis.DonemKaydet(_x); }
            else { _x.Baslangic = EmlakUi.TarihOku(_bas); _x.Bitis = EmlakUi.TarihOku(_bit); IkBordroServis.SabitKaydet(_x); }
            return true;
        }
        catch (Exception ex) { Uyar(ex.Message, _tutar); return false; }
    }
}
