/*
 * Lists and edits ProjeEmlakTip records, each pairing a project with a group and an EmlakTip plus
 * an Aidat amount and currency. The list form follows the same load, search, add, edit and delete
 * flow as the block list, and adds a button that has EmlakServis.ProjeTipOtomatikOlustur generate
 * records in bulk. The card fills three combos from EmlakServis in Yukle and wires the type combo
 * to prefill Aidat and currency from the chosen type. In Kaydet it builds a ProjeEmlakTip, copying
 * the project and type names alongside their ids.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Emlak;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Projelere göre emlak tipleri (daire tipleri) listesi.</summary>
public sealed class ProjeEmlakTipListForm : BaseListForm<ProjeEmlakTip>
{
    protected override string EkranBaslik => "Proje Emlak Tipleri";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool BelgeVar => false;
    protected override string LogKaynak => "PROJEEMLAKTIP";
    protected override int LogKayitId(ProjeEmlakTip x) => x.Id;
    protected override (string, string)? GeriAlHedef => ("PROJEEMLAKTIP", "PROJEEMLAKTIPID");

    /// <summary>
    /// The extra button's handler ignores its PosButton argument and just runs OtomatikOlustur.
    /// </summary>
    protected override System.Collections.Generic.IEnumerable<(string, Action<PosButton>)> EkButonlar =>
    [
        ("Tüm Projeler için Otomatik Oluştur", _ => OtomatikOlustur()),
    ];

    protected override void KolonlariKur()
    {
        Kol("proje", "Proje", 26);
        Kol("grup", "İşlem Grubu", 18);
        Kol("tip", "Emlak Tipi", 18);
        Kol("aidat", "Aidat", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("dvz", "Dvz", 6, DataGridViewContentAlignment.MiddleCenter);
    }

    protected override System.Collections.Generic.IEnumerable<ProjeEmlakTip> Getir(GridSorgu sorgu)
    {
        System.Collections.Generic.IEnumerable<ProjeEmlakTip> liste = EmlakServis.ProjeTipleri(sorgu.Durum);
        string q = sorgu.Arama.Trim();
        // A row stays if the trimmed text occurs in the project name, the type name or the group
        // name, ignoring case; a blank search returns the status list unfiltered.
        if (q.Length > 0) liste = liste.Where(x => x.ProjeAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
            || x.EmlakTuru.Contains(q, StringComparison.OrdinalIgnoreCase)
            || x.IslemGrupAdi.Contains(q, StringComparison.OrdinalIgnoreCase));
        return liste;
    }

    protected override object[] SatirDegerleri(ProjeEmlakTip x) =>
        new object[] { x.ProjeAdi, x.IslemGrupAdi, x.EmlakTuru, x.Aidat, x.Dvz };

    protected override void YeniEkle()
    {
        using var f = new ProjeEmlakTipKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(ProjeEmlakTip x)
    {
        using var f = new ProjeEmlakTipKartForm(x);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(ProjeEmlakTip x)
    {
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Mesaj.Onay(this, $"“{x.ProjeAdi} / {x.EmlakTuru}” silinsin mi?")) return;
        EmlakServis.ProjeTipSil(x.Id, x.ProjeAdi + " \\ " + x.EmlakTuru);
        Yenile();
    }

    private void OtomatikOlustur()
    {
        // Nothing is generated unless the user confirms this prompt.
        if (!Mesaj.Onay(this, "Projelere göre daire tipleri oluşturulacak (her proje × her taşınmaz türü).")) return;
        try
        {
            // The service returns the number of records it created, and that number is shown to
            // the user. Any exception is caught and its message is shown as a warning; in that
            // case Yenile is skipped.
            int n = EmlakServis.ProjeTipOtomatikOlustur();
            Mesaj.Bilgi(this, $"Kayıtlar oluşturuldu ({n} kayıt).");
            Yenile();
        }
        catch (Exception ex)
        {
            Mesaj.Uyari(this, ex.Message);
        }
    }
}

/// <summary>Proje emlak tipi kartı.</summary>
public sealed class ProjeEmlakTipKartForm : BaseKartForm
{
    private readonly ProjeEmlakTip? _duzelt;

    protected override string EkranBaslik => _duzelt is null ? "Yeni Proje Emlak Tipi" : "Proje Emlak Tipi Düzelt";

    private readonly ComboBox _proje = UretimUi.Combo(300);
    private readonly ComboBox _grup = UretimUi.Combo(300);
    private readonly ComboBox _tip = UretimUi.Combo(300);
    private readonly TextBox _aidat = UretimUi.Kutu(110);
    /// <summary>
    /// The currency combo is filled from EmlakServis.Dovizler() when the form is constructed,
    /// before Yukle runs.
    /// </summary>
    private readonly ComboBox _dvz = EmlakUi.DovizCombo(90, EmlakServis.Dovizler());

    public ProjeEmlakTipKartForm(ProjeEmlakTip? duzelt)
    {
        _duzelt = duzelt;
        ClientSize = new Size(500, 300);
    }

    protected override Control Govde()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };
        var g = EmlakUi.Grup("Projelere Göre Emlak Tipi", 12, 10, 470, 180);
        EmlakUi.Alan(g, "Proje", 14, _proje, 120, 28);
        EmlakUi.Alan(g, "İşlem Grubu", 14, _grup, 120, 62);
        EmlakUi.Alan(g, "Emlak Tipi", 14, _tip, 120, 96);
        EmlakUi.Alan(g, "Aidat", 14, _aidat, 120, 130);
        // The currency combo is placed directly, without EmlakUi.Alan, so it has no label of its
        // own. It sits on the Aidat row at x 240, just right of the 110-wide Aidat box that starts
        // at x 120.
        _dvz.Location = new Point(240, 130);
        g.Controls.Add(_dvz);
        panel.Controls.Add(g);
        return panel;
    }

    protected override void Yukle()
    {
        EmlakUi.GrupDoldur(_proje, EmlakServis.Projeler(), _duzelt?.ProjeId ?? 0);
        EmlakUi.GrupDoldur(_grup, EmlakServis.IslemGruplari(), _duzelt?.IslemGrupId ?? 0);

        // Index 0 holds a plain placeholder string and every later item is an EmlakTip. Only a
        // real type therefore passes the EmlakTip checks in the handler and in Kaydet.
        _tip.Items.Add("— seçilmedi —");
        foreach (var tip in EmlakServis.Tipler(KayitDurum.Aktif)) _tip.Items.Add(tip);
        _tip.SelectedIndex = 0;
        // The placeholder stays selected unless an item's Id equals the edited record's
        // EmlakTipId, or 0 for a new record.
        foreach (var item in _tip.Items)
            if (item is EmlakTip t && t.Id == (_duzelt?.EmlakTipId ?? 0)) _tip.SelectedItem = item;

        // Emlak tipi seçilince aidatı otomatik doldur
        _tip.SelectedIndexChanged += (_, _) =>
        {
            // The handler is attached after the preselection above, so that preselection does not
            // fire it. It fills Aidat only when EmlakUi.Sayi reads the box as 0, and the currency
            // only when it is empty, so values the user typed are kept. For example, picking a
            // type whose Aidat is 250 while the box reads 0 copies 250 and that type's ADoviz.
            if (_tip.SelectedItem is EmlakTip secili && EmlakUi.Sayi(_aidat) == 0)
            {
                _aidat.Text = EmlakUi.SayiYaz(secili.Aidat);
                if (string.IsNullOrEmpty(_dvz.Text)) _dvz.Text = secili.ADoviz;
            }
        };

        if (_duzelt is null) return;
        // For an edit, the stored Aidat and currency are written last, after the type has been
        // preselected.
        _aidat.Text = EmlakUi.SayiYaz(_duzelt.Aidat);
        _dvz.Text = _duzelt.Dvz;
    }

    protected override bool Kaydet()
    {
        if (EmlakUi.GrupId(_proje) <= 0) { Uyar("Proje seçin.", _proje); return false; }
        // The placeholder is a string, so this pattern fails and the save is refused until a real
        // type is chosen.
        if (_tip.SelectedItem is not EmlakTip secili) { Uyar("Emlak tipi seçin.", _tip); return false; }

        // The group combo is not validated; whatever EmlakUi.GrupId returns for it is saved. The
        // currency is trimmed, and the project and type names travel with their ids.
        EmlakServis.ProjeTipKaydet(new ProjeEmlakTip
        {
            Id = _duzelt?.Id ?? 0,
            ProjeId = EmlakUi.GrupId(_proje),
            ProjeAdi = EmlakUi.GrupAd(_proje),
            IslemGrupId = EmlakUi.GrupId(_grup),
            EmlakTipId = secili.Id,
            EmlakTuru = secili.Turu,
            Aidat = EmlakUi.Sayi(_aidat),
            Dvz = _dvz.Text.Trim(),
        });
        return true;
    }
}
