/*
 * Manages job positions. The list form shows each position with its occupational code, department,
 * staffing limit, current headcount and the gap between the two, colouring that gap. The card form
 * edits one position and keeps a label under the code box in step with the catalogue name for the
 * typed code, using a picker dialog opened by button or F2. Saving asks for confirmation when a
 * code is not in the catalogue.
 */
using System.Globalization;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

public sealed class IkPozisyonListForm : BaseListForm<IkPozisyon>
{
    protected override string EkranBaslik => "Pozisyonlar";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool BelgeVar => false;
    protected override string? LogKaynak => "IK_POZISYON";
    protected override int LogKayitId(IkPozisyon x) => x.Id;
    protected override (string, string)? GeriAlHedef => ("IK_POZISYON", "IK_POZISYONID");

    protected override void KolonlariKur()
    {
        Kol("ad", "Pozisyon", 24, DataGridViewContentAlignment.MiddleLeft);
        Kol("mk", "SGK Meslek Kodu", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("dep", "Departman", 18, DataGridViewContentAlignment.MiddleLeft);
        Kol("nk", "Norm Kadro", 8, DataGridViewContentAlignment.MiddleRight, "0");
        Kol("ps", "Personel", 8, DataGridViewContentAlignment.MiddleRight, "0");
        Kol("fark", "Kadro Farkı", 8, DataGridViewContentAlignment.MiddleRight, "0");
        Kol("ack", "Açıklama", 20, DataGridViewContentAlignment.MiddleLeft);
    }

    protected override IEnumerable<IkPozisyon> Getir(GridSorgu sorgu)
    {
        var list = IkServis.Pozisyonlar(sorgu.Durum);
        string q = sorgu.Arama.Trim();
        return q.Length == 0 ? list : list.Where(x => x.Adi.Contains(q, StringComparison.CurrentCultureIgnoreCase) || x.MeslekKodu.Contains(q));
    }

    /// <summary>
    /// The gap is headcount minus the staffing limit, and only when a limit is set. A limit of 5
    /// with 7 staff gives 2, with 3 staff gives -2, and a limit of 0 gives 0.
    /// </summary>
    protected override object[] SatirDegerleri(IkPozisyon x) =>
    [
        x.Adi, x.MeslekKodu, x.DepartmanAdi, (decimal)x.NormKadro, (decimal)x.PersonelSayisi,
        x.NormKadro > 0 ? (decimal)(x.PersonelSayisi - x.NormKadro) : 0m,
        x.Aciklama];

    protected override Color? HucreRengi(string kolonAd, string metin)
    {
        // Re-parses the shown gap with IkUi.Tr. A positive gap, meaning more staff than the limit,
        // gets the danger colour and a negative one gets amber. Zero or unparsable text keeps the
        // default.
        if (kolonAd != "fark" || !decimal.TryParse(metin, NumberStyles.Number, IkUi.Tr, out var f) || f == 0) return null;
        return f > 0 ? UiTema.Tehlike : Color.FromArgb(217, 119, 6);
    }

    protected override void YeniEkle()
    {
        using var f = new IkPozisyonKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(IkPozisyon x)
    {
        using var f = new IkPozisyonKartForm(x);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(IkPozisyon x)
    {
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Mesaj.Onay(this, $"“{x.Adi}” silinsin mi?")) return;
        // Any error from the service's delete is shown as a message, and the grid is refreshed
        // only after a successful delete.
        try { IkServis.PozisyonSil(x); Yenile(); } catch (Exception ex) { Bilgi(ex.Message); }
    }
}

public sealed class IkPozisyonKartForm : BaseKartForm
{
    /// <summary>
    /// Null in create mode; otherwise the position being edited, read by the title, Yukle and
    /// Kaydet.
    /// </summary>
    private readonly IkPozisyon? _duzelt;

    protected override string EkranBaslik => _duzelt is null ? "Yeni Pozisyon" : "Pozisyon Düzelt";

    public IkPozisyonKartForm(IkPozisyon? duzelt)
    {
        _duzelt = duzelt;
        ClientSize = new Size(520, 360);
    }

    private readonly TextBox _ad = IkUi.Kutu(320), _mk = IkUi.Kutu(120), _nk = IkUi.Kutu(80), _ack = IkUi.Kutu(320);
    private readonly ComboBox _dep = IkUi.Combo(320);
    private readonly Label _mkAd = new()
    { AutoSize = false, Size = new Size(320, 20), ForeColor = UiTema.MetinSoluk,
      Font = new Font("Segoe UI", 8.5f) };

    protected override Control Govde()
    {
        var pnl = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        IkUi.Alan(pnl, 0, 0, "Pozisyon / Ünvan", _ad);
        IkUi.Alan(pnl, 0, 1, "SGK Meslek Kodu", _mk);
        var sec = new PosButton
        { Text = "Seç…", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Size = new Size(80, 28),
          Location = new Point(278, IkUi.Y(1) - 1), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        sec.Click += (_, _) => MeslekSec();
        pnl.Controls.Add(sec);
        // The name label sits just below the code box on row 1, and row 2 is left free so it has
        // room.
        _mkAd.Location = new Point(150, IkUi.Y(1) + 28);
        pnl.Controls.Add(_mkAd);
        // The label is refreshed when focus leaves the box, so a hand-typed code shows its
        // catalogue name, or an empty name when the code is unknown.
        _mk.Leave += (_, _) => _mkAd.Text = IkTanimServis.MeslekAdi(_mk.Text);
        // Handled stops F2 from also reaching the text box.
        _mk.KeyDown += (_, e) => { if (e.KeyCode == Keys.F2) { e.Handled = true; MeslekSec(); } };
        IkUi.Alan(pnl, 0, 3, "Departman", _dep);
        IkUi.Alan(pnl, 0, 4, "Norm Kadro", _nk);
        IkUi.Alan(pnl, 0, 5, "Açıklama", _ack);
        pnl.Controls.Add(IkUi.Not("Meslek kodu (ör. 5223.06 Satış Danışmanı) SGK işe giriş bildirgesi ve aylık prim hizmet beyannamesinde zorunludur — “Seç…” (F2) ile SGK katalogundan seçin. Norm kadro boş = sınır yok.", 14, IkUi.Y(6), 470, 44));
        return pnl;
    }

    protected override void Yukle()
    {
        IkUi.Doldur(_dep, IkServis.Departmanlar(KayitDurum.Aktif).Select(d => (d.Id, d.ToString())), _duzelt?.DepartmanId ?? 0, true);
        if (_duzelt is null) return;
        _ad.Text = _duzelt.Adi; _mk.Text = _duzelt.MeslekKodu;
        // A limit of 0 is shown as blank, and Kaydet turns blank back into 0, so the value
        // survives a round trip.
        _nk.Text = _duzelt.NormKadro > 0 ? _duzelt.NormKadro.ToString() : "";
        _ack.Text = _duzelt.Aciklama;
        _mkAd.Text = IkTanimServis.MeslekAdi(_duzelt.MeslekKodu);
    }

    private void MeslekSec()
    {
        // The dialog's search starts from the typed code, or from the position name when no code
        // is entered.
        using var d = new IkMeslekSecDialog(_mk.Text.Trim().Length > 0 ? _mk.Text.Trim() : _ad.Text.Trim());
        // Nothing changes when the dialog is cancelled or returns no selection.
        if (d.ShowDialog(this) != DialogResult.OK || d.Secilen is not { } m) return;
        _mk.Text = m.Kodu;
        _mkAd.Text = m.Adi;
        // The catalogue name fills the position name only when that is still empty, so a typed
        // title is kept.
        if (_ad.Text.Trim().Length == 0) _ad.Text = m.Adi;
    }

    protected override bool Kaydet()
    {
        if (_ad.Text.Trim().Length == 0) { Uyar("Pozisyon adını girin.", _ad); return false; }
        // An empty code skips the catalogue check. A code whose catalogue name comes back empty
        // needs the user's confirmation, and declining returns false without saving.
        if (_mk.Text.Trim().Length > 0 && IkTanimServis.MeslekAdi(_mk.Text).Length == 0 &&
            !Mesaj.Onay(this, $"“{_mk.Text.Trim()}” SGK meslek kodu katalogunda bulunamadı. Yine de kaydedilsin mi?")) return false;
        // Any text that does not parse, such as blank or "abc", leaves norm at 0, which the note
        // treats as no limit.
        int.TryParse(_nk.Text.Trim(), out int norm);
        IkServis.PozisyonKaydet(new IkPozisyon
        {
            Id = _duzelt?.Id ?? 0, Adi = _ad.Text, MeslekKodu = _mk.Text, DepartmanId = IkUi.Id(_dep),
            NormKadro = norm, Aciklama = _ack.Text,
        });
        return true;
    }
}
