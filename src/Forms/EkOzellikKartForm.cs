/*
 * Edit form for one product add-on record; a null argument means a new record, otherwise its
 * values fill the boxes. The overrides Govde, Yukle and Kaydet supply the body, the loading and
 * the saving for the base card form. Kaydet validates the text boxes and builds a record that
 * keeps the existing Id, or 0 for a new one. It then passes the record to
 * RestoranTanimServis.EkOzellikKaydet.
 */
using System.Globalization;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Ürün ek ilavesi (EKOZELLIK) ekleme/düzeltme: grup, açıklama, ek fiyat, süre, ikram / manuel / tüm ürünlerde.</summary>
public sealed class EkOzellikKartForm : BaseKartForm
{
    private readonly EkOzellikTanim? _e;
    protected override string EkranBaslik => _e is null ? "Yeni Ürün Ek İlavesi" : "Ürün Ek İlavesi Düzelt";

    private readonly TextBox _grup = TanimUi.Kutu(240), _ozellik = TanimUi.Kutu(360), _fiyat = TanimUi.Kutu(120), _sure = TanimUi.Kutu(80);
    private readonly CheckBox _ikram = Kutucuk("İkram (fiyatsız)"), _manuel = Kutucuk("Manuel (elle yazılır)"), _tum = Kutucuk("Tüm ürünlerde göster");

    public EkOzellikKartForm(EkOzellikTanim? e)
    {
        _e = e;
        ClientSize = new Size(620, 400);
    }

    private static CheckBox Kutucuk(string t) => new() { Text = t, AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 10f) };

    protected override Control Govde()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(p, "Grup Adı", _grup, 0);
        TanimUi.Satir(p, "İlave Açıklama", _ozellik, 1);
        TanimUi.Satir(p, "Ek Fiyat", _fiyat, 2);
        TanimUi.Satir(p, "Süre (dk)", _sure, 3);
        _fiyat.TextAlign = HorizontalAlignment.Right;
        _sure.TextAlign = HorizontalAlignment.Right;
        // The checkboxes are placed at fixed coordinates below the four rows laid out by
        // TanimUi.Satir.
        _ikram.Location = new Point(150, 186);
        _manuel.Location = new Point(150, 214);
        _tum.Location = new Point(150, 242);
        p.Controls.Add(_ikram);
        p.Controls.Add(_manuel);
        p.Controls.Add(_tum);
        return p;
    }

    protected override void Yukle()
    {
        if (_e is null) return;
        _grup.Text = _e.Grup;
        _ozellik.Text = _e.Ozellik;
        // Zero shows as an empty box, and an empty box saves as zero, so the two round-trip; 12.50
        // shows as "12,5".
        _fiyat.Text = _e.Fiyat == 0 ? "" : _e.Fiyat.ToString("0.##", Tr);
        _sure.Text = _e.Sure == 0 ? "" : _e.Sure.ToString(Tr);
        _ikram.Checked = _e.Ikram;
        _manuel.Checked = _e.Manuel;
        _tum.Checked = _e.TumUrunler;
    }

    protected override bool Kaydet()
    {
        // Only the description is required; the group may be left empty.
        if (_ozellik.Text.Trim().Length == 0) { Uyar("İlave açıklaması boş olamaz.", _ozellik); return false; }
        decimal fiyat = 0;
        // An empty price means 0; otherwise it must parse in Turkish format and not be negative,
        // so "7,50" gives 7.50.
        if (_fiyat.Text.Trim().Length > 0 && (!decimal.TryParse(_fiyat.Text.Trim(), NumberStyles.Number, Tr, out fiyat) || fiyat < 0))
        { Uyar("Ek fiyat geçerli bir tutar değil.", _fiyat); return false; }
        int sure = 0;
        // An empty duration means 0; otherwise it must be a whole, non-negative number of minutes.
        if (_sure.Text.Trim().Length > 0 && (!int.TryParse(_sure.Text.Trim(), out sure) || sure < 0))
        { Uyar("Süre geçerli bir dakika değil.", _sure); return false; }
        var e = new EkOzellikTanim
        {
            Id = _e?.Id ?? 0, Grup = _grup.Text, Ozellik = _ozellik.Text, Fiyat = fiyat, Sure = sure,
            Ikram = _ikram.Checked, Manuel = _manuel.Checked, TumUrunler = _tum.Checked,
        };
        // Save errors are not caught here; true is returned only after the call completes.
        RestoranTanimServis.EkOzellikKaydet(e);
        return true;
    }
}
