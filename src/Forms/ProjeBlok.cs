/*
 * Lists project blocks in a grid and opens a modal card to add or edit one, both built on base
 * form hooks. ProjeBlokListForm loads blocks from EmlakServis.Bloklar for the chosen status,
 * narrows them by the search text and maps each one onto five columns. Add and edit open
 * ProjeBlokKartForm and call Yenile only when the dialog closes with OK. The card treats a null
 * record as a new block, fills its project combo and text boxes in Yukle, and in Kaydet validates
 * the input and hands a new ProjeBlok to EmlakServis.BlokKaydet.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Emlak;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Proje blok listesi.</summary>
public sealed class ProjeBlokListForm : BaseListForm<ProjeBlok>
{
    protected override string EkranBaslik => "Proje Blokları";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool BelgeVar => false;
    protected override string LogKaynak => "PROJEBLOK";
    protected override int LogKayitId(ProjeBlok x) => x.Id;
    protected override (string, string)? GeriAlHedef => ("PROJEBLOK", "PROJEBLOKID");

    protected override void KolonlariKur()
    {
        // These five columns line up, one for one and in order, with the five values
        // SatirDegerleri returns, so change both together.
        Kol("proje", "Proje", 24);
        Kol("blok", "Blok No / Adı", 14);
        Kol("daire", "Daire Sayısı", 9, DataGridViewContentAlignment.MiddleRight, "0");
        Kol("kat", "Kat", 7, DataGridViewContentAlignment.MiddleRight, "0");
        Kol("acik", "Açıklama", 30);
    }

    protected override System.Collections.Generic.IEnumerable<ProjeBlok> Getir(GridSorgu sorgu)
    {
        System.Collections.Generic.IEnumerable<ProjeBlok> liste = EmlakServis.Bloklar(sorgu.Durum);
        // The query is trimmed first, so a blank or all-space search skips filtering and returns
        // the whole list for the status. Otherwise a block stays if the text occurs in its project
        // name or block name, ignoring case; for example "a1" matches block "A1".
        string q = sorgu.Arama.Trim();
        if (q.Length > 0) liste = liste.Where(x => x.ProjeAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
            || x.BlokAdi.Contains(q, StringComparison.OrdinalIgnoreCase));
        return liste;
    }

    protected override object[] SatirDegerleri(ProjeBlok x) =>
        new object[] { x.ProjeAdi, x.BlokAdi, (decimal)x.DaireSayisi, (decimal)x.KatSayisi, x.Aciklama };

    protected override void YeniEkle()
    {
        using var f = new ProjeBlokKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(ProjeBlok x)
    {
        using var f = new ProjeBlokKartForm(x);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(ProjeBlok x)
    {
        // Under the Silinen status filter the row is already deleted, so the method reports that
        // and returns before asking for confirmation.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Mesaj.Onay(this, $"“{x.ProjeAdi} / {x.BlokAdi}” silinsin mi?")) return;
        // The Id identifies the record, and the second argument joins the project and block names
        // with " \ ".
        EmlakServis.BlokSil(x.Id, x.ProjeAdi + " \\ " + x.BlokAdi);
        Yenile();
    }
}

/// <summary>Proje blok kartı.</summary>
public sealed class ProjeBlokKartForm : BaseKartForm
{
    /// <summary>
    /// Null for a new block; otherwise the record being edited, which also supplies the Id that is
    /// passed back on save.
    /// </summary>
    private readonly ProjeBlok? _duzelt;

    protected override string EkranBaslik => _duzelt is null ? "Yeni Proje Bloğu" : "Proje Bloğu Düzelt";

    private readonly ComboBox _proje = UretimUi.Combo(300);
    private readonly TextBox _blok = UretimUi.Kutu(150);
    private readonly TextBox _daire = UretimUi.Kutu(70);
    private readonly TextBox _kat = UretimUi.Kutu(70);
    private readonly TextBox _acik = UretimUi.Kutu(300);

    public ProjeBlokKartForm(ProjeBlok? duzelt)
    {
        _duzelt = duzelt;
        ClientSize = new Size(500, 300);
    }

    protected override Control Govde()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };
        var g = EmlakUi.Grup("Proje Blok", 12, 10, 470, 180);
        EmlakUi.Alan(g, "Proje Adı", 14, _proje, 120, 28);
        EmlakUi.Alan(g, "Blok No / Adı", 14, _blok, 120, 62);
        EmlakUi.Alan(g, "Daire Sayısı", 14, _daire, 120, 96);
        EmlakUi.Alan(g, "Kat Sayısı", 210, _kat, 290, 96);
        EmlakUi.Alan(g, "Açıklama", 14, _acik, 120, 130);
        panel.Controls.Add(g);
        return panel;
    }

    protected override void Yukle()
    {
        // A new card passes 0 as the project to preselect; an edit passes the record's ProjeId.
        EmlakUi.GrupDoldur(_proje, EmlakServis.Projeler(), _duzelt?.ProjeId ?? 0);
        if (_duzelt is null) return;
        _blok.Text = _duzelt.BlokAdi;
        _daire.Text = _duzelt.DaireSayisi.ToString();
        _kat.Text = _duzelt.KatSayisi.ToString();
        _acik.Text = _duzelt.Aciklama;
    }

    protected override bool Kaydet()
    {
        // Each failed check returns false before BlokKaydet is reached: a project id of 0 or less,
        // or a block name that is empty or only spaces.
        if (EmlakUi.GrupId(_proje) <= 0) { Uyar("Proje seçin.", _proje); return false; }
        if (_blok.Text.Trim().Length == 0) { Uyar("Blok no / adı girin.", _blok); return false; }

        // The TryParse results are ignored and a failed parse leaves the value at 0, so an empty
        // or non-numeric entry such as "12a" is saved as 0 with no warning.
        int.TryParse(_daire.Text.Trim(), out int daire);
        int.TryParse(_kat.Text.Trim(), out int kat);

        // Id is 0 for a new block and the existing Id for an edit.
        EmlakServis.BlokKaydet(new ProjeBlok
        {
            Id = _duzelt?.Id ?? 0,
            ProjeId = EmlakUi.GrupId(_proje),
            BlokAdi = _blok.Text,
            DaireSayisi = daire,
            KatSayisi = kat,
            Aciklama = _acik.Text,
        });
        return true;
    }
}
