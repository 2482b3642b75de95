/*
 * Lists and edits SatisTemsilci records with name, contact details, commission rate, group and job
 * description. The list form loads representatives for the chosen status, filters them by search
 * text and shows seven columns. Add and edit open SatisTemsilciKartForm modally and call Yenile on
 * OK, while delete asks for confirmation and then calls EmlakServis.TemsilciSil. The card lays its
 * fields out in three rows and fills them from the edited record, or sets a default group for a
 * new one. Once a name is given, it saves through EmlakServis.TemsilciKaydet.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Emlak;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Satış Temsilcileri listesi.</summary>
public sealed class SatisTemsilciListForm : BaseListForm<SatisTemsilci>
{
    protected override string EkranBaslik => "Satış Temsilcileri";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool BelgeVar => false;
    protected override string LogKaynak => "SATISTEMSILCI";
    protected override int LogKayitId(SatisTemsilci x) => x.Id;
    protected override (string, string)? GeriAlHedef => ("SATISTEMSILCI", "SATISTEMSILCIID");

    protected override void KolonlariKur()
    {
        Kol("ad", "Ad Soyad", 18);
        Kol("tel", "Telefon", 11);
        Kol("mail", "eMail", 16);
        Kol("gorev", "Görev Tanımı", 12);
        Kol("tip", "Grubu", 9, DataGridViewContentAlignment.MiddleCenter);
        Kol("kom", "Kom Oranı %", 8, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("adres", "Adres", 24);
    }

    protected override System.Collections.Generic.IEnumerable<SatisTemsilci> Getir(GridSorgu sorgu)
    {
        System.Collections.Generic.IEnumerable<SatisTemsilci> liste = EmlakServis.Temsilciler(sorgu.Durum);
        string q = sorgu.Arama.Trim();
        // Name and group are matched ignoring case, but the phone uses the default case-sensitive
        // Contains. E-mail and address are not searched.
        if (q.Length > 0) liste = liste.Where(x => x.AdSoyad.Contains(q, StringComparison.OrdinalIgnoreCase)
            || x.Tel.Contains(q) || x.Tipi.Contains(q, StringComparison.OrdinalIgnoreCase));
        return liste;
    }

    /// <summary>
    /// The values follow the column order set in KolonlariKur, so the commission rate is shown with
    /// its column's N2 format.
    /// </summary>
    protected override object[] SatirDegerleri(SatisTemsilci x) =>
        new object[] { x.AdSoyad, x.Tel, x.Email, x.Gorev, x.Tipi, x.KomOrani, x.Adres };

    protected override void YeniEkle()
    {
        using var f = new SatisTemsilciKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(SatisTemsilci x)
    {
        using var f = new SatisTemsilciKartForm(x);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(SatisTemsilci x)
    {
        // Rows listed under the Silinen status are already deleted, so the method stops with a
        // notice before confirming.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Mesaj.Onay(this, $"“{x.AdSoyad}” silinsin mi?")) return;
        EmlakServis.TemsilciSil(x.Id, x.AdSoyad);
        Yenile();
    }
}

/// <summary>Satış temsilci kartı.</summary>
public sealed class SatisTemsilciKartForm : BaseKartForm
{
    private readonly SatisTemsilci? _duzelt;

    protected override string EkranBaslik => _duzelt is null ? "Yeni Satış Temsilcisi" : "Satış Temsilcisi Düzelt";

    private readonly TextBox _ad = UretimUi.Kutu(200);
    private readonly TextBox _tel = UretimUi.Kutu(150);
    private readonly TextBox _mail = UretimUi.Kutu(190);
    private readonly TextBox _adres = UretimUi.Kutu(340);
    private readonly TextBox _kom = UretimUi.Kutu(80);
    private readonly TextBox _gorev = UretimUi.Kutu(190);
    /// <summary>
    /// The group choices come from EmlakServis.TemsilciTipleri when the form is constructed.
    /// </summary>
    private readonly ComboBox _tip = EmlakUi.SecenekCombo(150, EmlakServis.TemsilciTipleri);

    public SatisTemsilciKartForm(SatisTemsilci? duzelt)
    {
        _duzelt = duzelt;
        ClientSize = new Size(760, 260);
    }

    protected override Control Govde()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };
        var g = EmlakUi.Grup("Temsilci Bilgileri", 12, 10, 730, 140);
        // The rows sit at y 26, 62 and 98, 36 apart. In each call the two x values place the label
        // and then its control; for example, the Telefon label is at 290 and its box at 345.
        EmlakUi.Alan(g, "Ad Soyad", 10, _ad, 80, 26);
        EmlakUi.Alan(g, "Telefon", 290, _tel, 345, 26);
        EmlakUi.Alan(g, "eMail", 505, _mail, 540, 26);
        EmlakUi.Alan(g, "Adres", 10, _adres, 80, 62);
        EmlakUi.Alan(g, "KomOran%", 465, _kom, 540, 62);
        EmlakUi.Alan(g, "Grubu", 10, _tip, 80, 98);
        EmlakUi.Alan(g, "Görev Tanımı", 450, _gorev, 540, 98);
        panel.Controls.Add(g);
        return panel;
    }

    protected override void Yukle()
    {
        // A new card starts with the group set to "TEMSİLCİ" and every other field empty.
        if (_duzelt is null) { _tip.Text = "TEMSİLCİ"; return; }
        _ad.Text = _duzelt.AdSoyad;
        _tel.Text = _duzelt.Tel;
        _mail.Text = _duzelt.Email;
        _adres.Text = _duzelt.Adres;
        // The rate is written with EmlakUi.SayiYaz here and read back with EmlakUi.Sayi on save.
        _kom.Text = EmlakUi.SayiYaz(_duzelt.KomOrani);
        _tip.Text = _duzelt.Tipi;
        _gorev.Text = _duzelt.Gorev;
    }

    protected override bool Kaydet()
    {
        // Only the name is required, and a blank or space-only name stops the save. Every other
        // field is saved as typed, except the group text, which is trimmed.
        if (_ad.Text.Trim().Length == 0) { Uyar("Ad soyad girin.", _ad); return false; }
        EmlakServis.TemsilciKaydet(new SatisTemsilci
        {
            Id = _duzelt?.Id ?? 0,
            AdSoyad = _ad.Text,
            Tel = _tel.Text,
            Email = _mail.Text,
            Adres = _adres.Text,
            KomOrani = EmlakUi.Sayi(_kom),
            Tipi = _tip.Text.Trim(),
            Gorev = _gorev.Text,
        });
        return true;
    }
}
