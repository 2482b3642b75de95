/*
 * Edit dialog for an exemption or withholding code. Govde lays out the code, description, rate and
 * type fields with a help label. Yukle fills the type combo from the fixed Tipler table and copies
 * an existing record in. Kaydet passes the text fields and the chosen type id to
 * TanimServis.KdvMuafKaydet. TipAdi lets the list screen show the same type names.
 */
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// KDV Muaf Tanım kartı: Kodu / Açıklama / Oran / Tip.
/// </summary>
public sealed class KdvMuafKartForm : BaseKartForm
{
    /// <summary>
    /// Fixed type table with ids 0 to 4. The combo lists them in this order, and TipAdi looks names
    /// up here.
    /// </summary>
    private static readonly TipSecenek[] Tipler =
    {
        new(0, "Kdv(sız)"),
        new(1, "Özel Matrah"),
        new(2, "Tevkifat"),
        new(3, "ÖTV"),
        new(4, "ÖİV"),
    };

    /// <summary>
    /// An unknown id falls back to the number itself, so tip 7 shows as "7".
    /// </summary>
    public static string TipAdi(int tip) => Tipler.FirstOrDefault(t => t.Id == tip)?.Ad ?? tip.ToString();

    private readonly KdvMuafTanim? _k;
    protected override string EkranBaslik => _k == null ? "Yeni Muafiyet/Tevkifat Kodu" : "Muafiyet/Tevkifat Kodu Düzelt";

    private readonly TextBox _kodu = TanimUi.Kutu(140);
    private readonly TextBox _aciklama = TanimUi.Kutu(420);
    private readonly TextBox _oran = TanimUi.Kutu(140);
    private readonly ComboBox _tip = TanimUi.Combo(240);

    public KdvMuafKartForm(KdvMuafTanim? k)
    {
        _k = k;
        ClientSize = new Size(620, 380);
    }

    protected override Control Govde()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(panel, "Kod", _kodu, 0);
        TanimUi.Satir(panel, "Açıklama", _aciklama, 1);
        TanimUi.Satir(panel, "Oran", _oran, 2);
        TanimUi.Satir(panel, "Tip", _tip, 3);
        panel.Controls.Add(new Label
        {
            Text = "Oran: tevkifatta kesir yazımı da olabilir (örn. \"9/10\"); ÖTV/ÖİV/Kdv(sız)\n" +
                   "için düz yüzde (örn. \"20\"). Tip, fatura satırında kodun hangi alana\n" +
                   "yazılacağını belirler: Kdv(sız)=KDV sıfırlanır, Tevkifat=Oran, ÖTV/ÖİV=ilgili\n" +
                   "% alanı, Özel Matrah=yalnız kanun kodu/açıklama.",
            AutoSize = true,
            ForeColor = UiTema.MetinSoluk,
            Font = new Font("Segoe UI", 8.5F),
            Location = new Point(150, 184),
        });
        return panel;
    }

    protected override void Yukle()
    {
        foreach (var t in Tipler) _tip.Items.Add(t);

        // A new record defaults to the first type, id 0.
        if (_k == null) { _tip.SelectedIndex = 0; return; }

        _kodu.Text = _k.Kodu;
        _aciklama.Text = _k.Aciklama;
        // The rate is kept as text, so values such as "9/10" are stored without parsing.
        _oran.Text = _k.Oran;
        foreach (TipSecenek item in _tip.Items)
            if (item.Id == _k.Tip) { _tip.SelectedItem = item; break; }
        // If the stored type is not in the table, nothing is selected by the loop, so the first
        // type is chosen instead.
        if (_tip.SelectedIndex < 0) _tip.SelectedIndex = 0;
    }

    protected override bool Kaydet()
    {
        var tip = _tip.SelectedItem as TipSecenek;
        // No field is validated here. A missing selection sends type 0, and a new record sends id
        // 0.
        TanimServis.KdvMuafKaydet(_k?.Id ?? 0, _kodu.Text, _aciklama.Text, _oran.Text, tip?.Id ?? 0);
        return true;
    }

    private sealed record TipSecenek(int Id, string Ad)
    {
        /// <summary>
        /// ToString supplies the text the combo shows for each option.
        /// </summary>
        public override string ToString() => Ad;
    }
}
