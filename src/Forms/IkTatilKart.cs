/*
 * Lists the public holidays for a chosen year and edits them one at a time. The list builds on
 * `IkMerkezliListForm` and gives it a sync name, a table and an id column. It loads rows through
 * `IkTanimServis.Tatiller` with the grid's status filter and the selected year. Adding or editing
 * opens `IkResmiTatilKartForm` on a record object and reloads the list only when the card returns
 * `OK`. Deleting goes through `SilOrtak` with a date-and-name label and `IkTanimServis.TatilSil`.
 * The card validates the date and name, writes them and the half-day flag into the record, and
 * saves it with `IkTanimServis.TatilKaydet`.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Senaryo 7: Resmî tatiller — PDKS'te UBGT'lik gün buradaki tarihlere denk gelince hak edilir (arife = yarım gün).</summary>
public sealed class IkResmiTatilListForm : IkMerkezliListForm<IkResmiTatil>
{
    protected override string EkranBaslik => "Resmî Tatiller";
    /// <summary>
    /// These values name this list's sync set, table and key column for the base class.
    /// </summary>
    protected override string SenkronAd => "TATIL";
    protected override string Tablo => "IK_RESMITATIL";
    protected override string IdKolon => "IK_RESMITATILID";

    private readonly ComboBox _yil = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110, Font = new Font("Segoe UI", 10F), Margin = new Padding(6, 6, 0, 0) };
    /// <summary>
    /// The "Tümü" entry is a string, not an int, so choosing it yields 0. `Tatiller` receives 0 in
    /// that case.
    /// </summary>
    private int SeciliYil => _yil.SelectedItem is int v ? v : 0;

    protected override Control UstFiltreBar()
    {
        var p = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 4, 8, 0), BackColor = UiTema.Panel, WrapContents = false };
        p.Controls.Add(SpaUi.BarEtiket("Yıl:"));
        _yil.Items.Add("Tümü");
        // Years run from next year down to 2024. For example, in 2025 the combo holds Tümü, 2026,
        // 2025 and 2024.
        for (var yil = DateTime.Today.Year + 1; yil >= 2024; yil--)
            _yil.Items.Add(yil);
        // The current year is preselected before the change handler is attached, so this
        // assignment does not trigger an extra `Yenile`.
        _yil.SelectedItem = DateTime.Today.Year;
        _yil.SelectedIndexChanged += (_, _) => Yenile();
        p.Controls.Add(_yil);
        p.Controls.Add(new Label { Text = "Puantajda resmî tatil (UBGT) günleri buradan gelir. Arife yarım gün (13:00'ten sonrası tatil).", AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9F), Margin = new Padding(14, 11, 0, 0) });
        return p;
    }

    protected override void KolonlariKur()
    {
        Kol("tarih", "Tarih", 9, DataGridViewContentAlignment.MiddleCenter);
        Kol("gun", "Gün", 8, DataGridViewContentAlignment.MiddleLeft);
        Kol("ad", "Tatil", 34, DataGridViewContentAlignment.MiddleLeft);
        Kol("yarim", "Yarım Gün", 7, DataGridViewContentAlignment.MiddleCenter);
        Kol("kaynak", "Kaynak", 9, DataGridViewContentAlignment.MiddleLeft);
    }

    protected override IEnumerable<IkResmiTatil> Getir(GridSorgu sorgu) => IkTanimServis.Tatiller(sorgu.Durum, SeciliYil);

    protected override object[] SatirDegerleri(IkResmiTatil x) =>
        [IkUi.T(x.Tarih), x.Tarih.ToString("dddd", IkUi.Tr), x.Adi, IkBtUi.EvetHayir(x.YarimGun), x.Kaynak];

    protected override void YeniEkle()
    {
        // A new holiday starts on 1 January of the selected year, or on today's date when "Tümü"
        // is selected.
        var x = new IkResmiTatil { Tarih = SeciliYil > 0 ? new DateTime(SeciliYil, 1, 1) : DateTime.Today };
        using var f = new IkResmiTatilKartForm(x);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(IkResmiTatil x)
    {
        using var f = new IkResmiTatilKartForm(x);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(IkResmiTatil x) =>
        SilOrtak(x, $"{x.Tarih:dd.MM.yyyy} {x.Adi}", IkTanimServis.TatilSil);
}

/// <summary>Senaryo 7 kart: resmî tatil — tarih, ad, yarım gün (arife).</summary>
public sealed class IkResmiTatilKartForm : BaseKartForm
{
    protected override string EkranBaslik => _x.Id == 0 ? "Yeni Resmî Tatil" : "Resmî Tatil Düzelt";

    private readonly IkResmiTatil _x;
    private readonly DateTimePicker _tarih = IkUi.Tarih(false);
    private readonly TextBox _ad = IkUi.Kutu(320);
    private readonly CheckBox _yarim = IkUi.Kutucuk("Yarım gün (arife — 13:00'ten sonrası tatil)");

    public IkResmiTatilKartForm(IkResmiTatil x)
    {
        _x = x;
        ClientSize = new Size(520, 260);
    }

    protected override Control Govde()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        IkUi.Alan(p, 0, 0, "Tarih", _tarih, 0);
        IkUi.Alan(p, 0, 1, "Tatil Adı", _ad, 0);
        // The half-day checkbox is placed by hand on row 2, aligned at the same x position used
        // for the other fields' inputs.
        _yarim.Location = new Point(150, IkUi.Y(2) + 2);
        p.Controls.Add(_yarim);
        return p;
    }

    protected override void Yukle()
    {
        EmlakUi.TarihYaz(_tarih, _x.Tarih);
        _ad.Text = _x.Adi;
        _yarim.Checked = _x.YarimGun;
        // A record with a `MerkezId` came from the central catalogue, and the status line warns
        // the user about that before editing.
        if (_x.MerkezId > 0)
            DurumYaz("Merkezden geldi — değiştirirseniz merkez güncellemesi bu kaydı artık ezmez.");
    }

    protected override bool Kaydet()
    {
        // `TarihOku` gives no value when no date is set; the card then warns and returns `false`
        // without changing the record.
        if (EmlakUi.TarihOku(_tarih) is not { } tarih) { Uyar("Tarihi girin.", _tarih); return false; }
        if (_ad.Text.Trim().Length == 0) { Uyar("Tatil adını girin.", _ad); return false; }
        // The fields are assigned only after both checks pass, so a rejected save leaves the
        // caller's record unchanged.
        _x.Tarih = tarih;
        _x.Adi = _ad.Text;
        _x.YarimGun = _yarim.Checked;
        IkTanimServis.TatilKaydet(_x);
        return true;
    }
}
