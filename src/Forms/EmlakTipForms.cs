/*
 * Provides the list and card screens for property types. The list form plugs into BaseListForm:
 * KolonlariKur defines four columns, and SatirDegerleri supplies values in the same order. Getir
 * loads records for the chosen status from EmlakServis.Tipler and applies the search text in
 * memory. Add and edit open EmlakTipKartForm modally and refresh only when it returns OK. The card
 * form builds its fields in Govde, fills them from the edited record in Yukle, and saves through
 * EmlakServis.TipKaydet in Kaydet, using Id 0 for a new record.
 */
namespace ElmeMex.Masaustu.Forms;

/// <summary>Taşınmaz türleri listesi — tür, açıklama, aidat ve döviz.</summary>
public sealed class EmlakTipListForm : BaseListForm<Emlak.EmlakTip>
{
    protected override string EkranBaslik => "Taşınmaz Türleri";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool BelgeVar => false;   // ekran belge akışına girmiyor

    protected override string LogKaynak => "EMLAKTIP";
    protected override int LogKayitId(Emlak.EmlakTip x) => x.Id;
    protected override (string, string)? GeriAlHedef => ("EMLAKTIP", "EMLAKTIPID");

    /// <summary>
    /// The column order must stay in step with the array from SatirDegerleri; Aidat uses the "N2"
    /// format and right alignment.
    /// </summary>
    protected override void KolonlariKur()
    {
        Kol("tur", "Taşınmaz Türü", 20, DataGridViewContentAlignment.MiddleLeft);
        Kol("acik", "Açıklama", 40, DataGridViewContentAlignment.MiddleLeft);
        Kol("aidat", "Aidat", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("dvz", "Döviz", 6, DataGridViewContentAlignment.MiddleCenter);
    }

    protected override IEnumerable<Emlak.EmlakTip> Getir(Common.GridSorgu sorgu)
    {
        var liste = Emlak.EmlakServis.Tipler(sorgu.Durum);
        // A search text that is empty or only spaces returns the whole list; otherwise a record
        // matches when Turu or Aciklama contains the text, ignoring case.
        var q = sorgu.Arama.Trim();
        return q.Length == 0 ? liste
            : liste.Where(x => x.Turu.Contains(q, StringComparison.OrdinalIgnoreCase)
                            || x.Aciklama.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    protected override object[] SatirDegerleri(Emlak.EmlakTip x) => [x.Turu, x.Aciklama, x.Aidat, x.ADoviz];

    protected override void YeniEkle()
    {
        using var f = new EmlakTipKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(Emlak.EmlakTip x)
    {
        using var f = new EmlakTipKartForm(x);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(Emlak.EmlakTip x)
    {
        // While the deleted-records view is shown, delete only reports that the record is already
        // deleted.
        if (SeciliDurum == Common.KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Mesaj.Onay(this, "“" + x.Turu + "” silinsin mi?")) return;
        // An error from TipSil is shown as a warning and the list is not refreshed.
        try { Emlak.EmlakServis.TipSil(x.Id, x.Turu); Yenile(); }
        catch (Exception ex) { Mesaj.Uyari(this, ex.Message); }
    }
}

/// <summary>
/// Provides the modal card for one property type: a null record means a new entry and a given
/// record means editing it.
/// </summary>
public sealed class EmlakTipKartForm : BaseKartForm
{
    protected override string EkranBaslik => _duzelt is null ? "Yeni Taşınmaz Türü" : "Taşınmaz Türü Düzelt";
    private readonly Emlak.EmlakTip? _duzelt;
    private readonly TextBox _tur = UretimUi.Kutu(250), _acik = UretimUi.Kutu(350), _aidat = UretimUi.Kutu(110);
    /// <summary>
    /// The currency list is loaded once, when the form is constructed.
    /// </summary>
    private readonly ComboBox _dvz = EmlakUi.DovizCombo(90, Emlak.EmlakServis.Dovizler());

    public EmlakTipKartForm(Emlak.EmlakTip? duzelt)
    {
        _duzelt = duzelt;
        ClientSize = new Size(560, 300);
    }

    protected override Control Govde()
    {
        var govde = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };
        var g = EmlakUi.Grup("Emlak Taşınmaz Türü", 12, 10, 530, 150);
        EmlakUi.Alan(g, "Taşınmaz Türü", 14, _tur, 130, 28);
        EmlakUi.Alan(g, "Açıklama", 14, _acik, 130, 62);
        EmlakUi.Alan(g, "Aidat", 14, _aidat, 130, 96);
        _dvz.Location = new Point(250, 96); g.Controls.Add(_dvz);
        govde.Controls.Add(g);
        return govde;
    }

    protected override void Yukle()
    {
        // A new record keeps all fields empty.
        if (_duzelt is not { } d) return;
        // SayiYaz shows an Aidat of zero as an empty box.
        _tur.Text = d.Turu; _acik.Text = d.Aciklama; _aidat.Text = EmlakUi.SayiYaz(d.Aidat); _dvz.Text = d.ADoviz;
    }

    protected override bool Kaydet()
    {
        // Turu is the only required field; a value of only spaces counts as empty.
        if (_tur.Text.Trim().Length == 0) { Uyar("Taşınmaz türü girin.", _tur); return false; }
        Emlak.EmlakServis.TipKaydet(new Emlak.EmlakTip
        {
            Id = _duzelt?.Id ?? 0,
            Turu = _tur.Text, Aciklama = _acik.Text, Aidat = EmlakUi.Sayi(_aidat),
            ADoviz = _dvz.Text.Trim()
        });
        // True is returned only after TipKaydet returns; an exception from TipKaydet propagates
        // out of Kaydet.
        return true;
    }
}
