/*
 * Edits one department record in a dialog. Govde lays out the code, name, parent, manager,
 * expense-account and note fields. Yukle fills the two pickers from IkServis and copies in an
 * existing record's values. Kaydet checks the name and passes a new IkDepartman built from the
 * controls to IkServis.DepartmanKaydet. A null constructor argument selects create mode, which
 * sets both the title and the Id sent on save.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

public sealed class IkDepartmanKartForm : BaseKartForm
{
    /// <summary>
    /// Null when creating a department; otherwise the record being edited, read by the title, Yukle
    /// and Kaydet.
    /// </summary>
    private readonly IkDepartman? _duzelt;

    protected override string EkranBaslik => _duzelt is null ? "Yeni Departman" : "Departman Düzelt";

    public IkDepartmanKartForm(IkDepartman? duzelt)
    {
        _duzelt = duzelt;
        ClientSize = new Size(520, 360);
    }

    private readonly TextBox _kod = IkUi.Kutu(120), _ad = IkUi.Kutu(320), _gh = IkUi.Kutu(160), _ack = IkUi.Kutu(320);
    private readonly ComboBox _ust = IkUi.Combo(320), _yon = IkUi.Combo(320);

    protected override Control Govde()
    {
        var pnl = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        IkUi.Alan(pnl, 0, 0, "Kodu", _kod);
        IkUi.Alan(pnl, 0, 1, "Departman Adı", _ad);
        IkUi.Alan(pnl, 0, 2, "Üst Departman", _ust);
        IkUi.Alan(pnl, 0, 3, "Yönetici", _yon);
        IkUi.Alan(pnl, 0, 4, "Gider Hesap Kodu", _gh);
        IkUi.Alan(pnl, 0, 5, "Açıklama", _ack);
        pnl.Controls.Add(IkUi.Not("Gider hesap kodu (770 / 720 / 730…) bordro muhasebe fişinde bu departmanın ücret giderinin yazılacağı hesaptır.", 14, IkUi.Y(6), 470, 34));
        return pnl;
    }

    protected override void Yukle()
    {
        int id = _duzelt?.Id ?? 0;
        // Active departments other than the one being edited are offered as parents, so a
        // department cannot be picked as its own parent; in create mode id is 0.
        IkUi.Doldur(_ust, IkServis.Departmanlar(KayitDurum.Aktif).Where(d => d.Id != id).Select(d => (d.Id, d.ToString())),
            _duzelt?.UstId ?? 0, true);
        IkUi.Doldur(_yon, IkServis.PersonelKisaListe(0), _duzelt?.YoneticiId ?? 0, true);
        if (_duzelt is null) return;
        _kod.Text = _duzelt.Kodu; _ad.Text = _duzelt.Adi;
        _gh.Text = _duzelt.GiderHesapKodu; _ack.Text = _duzelt.Aciklama;
    }

    protected override bool Kaydet()
    {
        // Only the name is required, and a name of spaces alone counts as empty and blocks the
        // save; the other fields are sent exactly as typed, without trimming.
        if (_ad.Text.Trim().Length == 0) { Uyar("Departman adını girin.", _ad); return false; }
        IkServis.DepartmanKaydet(new IkDepartman
        {
            Id = _duzelt?.Id ?? 0,
            Kodu = _kod.Text, Adi = _ad.Text,
            UstId = IkUi.Id(_ust), YoneticiId = IkUi.Id(_yon),
            GiderHesapKodu = _gh.Text, Aciklama = _ack.Text,
        });
        return true;
    }
}
