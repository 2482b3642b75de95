/*
 * Lists restaurant menu groups and edits them one at a time. MenuGrupListForm loads groups from
 * RestoranTanimServis for the chosen record state, filters them by the search text and turns each
 * into a row. Adding or editing opens MenuGrupKartForm, and Yenile runs only when that dialog
 * returns OK. In the card, Yukle fills the combo boxes and then the fields. Kaydet maps the
 * selections back to codes, saves them and writes the group image under the id the save returns.
 */
namespace ElmeMex.Masaustu.Forms;

using Common;
using Satis;

/// <summary>Restoran menü grup tanımları listesi (SGRUP).</summary>
public sealed class MenuGrupListForm : BaseListForm<MenuGrupTanim>
{
    protected override string EkranBaslik => "Menü Grupları";
    protected override string AramaIpucu => "Grup kodu ya da adı ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "SGRUP";
    protected override int LogKayitId(MenuGrupTanim g) => g.Id;
    protected override (string, string)? GeriAlHedef => ("SGRUP", "SGRUPID");

    protected override void KolonlariKur()
    {
        Kol("sira", "Sıra No", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("kodu", "Grup Kodu", 10);
        Kol("adi", "Grup Adı", 24);
        Kol("ana", "Ana Grup", 16);
        Kol("postur", "Pos Türü", 12);
        Kol("posgr", "Pos Grubu", 12);
        Kol("aktif", "Pos Aktif", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("urun", "Ürün Sayısı", 10, DataGridViewContentAlignment.MiddleRight);
    }

    /// <summary>
    /// Turns the stored Pos type code into its label. Any code outside 1–4, including an empty one,
    /// shows as an empty cell.
    /// </summary>
    static string PosTuruMetin(string kod) => kod switch
    {
        "1" => "Yiyecek",
        "2" => "İçecek",
        "3" => "Diğer",
        "4" => "Muhtelif",
        _ => "",
    };

    /// <summary>
    /// Filtering happens in memory after the service returns the list for sorgu.Durum. The search
    /// is trimmed, so "  kah " matches any group whose code or name contains "kah", ignoring case.
    /// A blank box returns the list unchanged.
    /// </summary>
    protected override IEnumerable<MenuGrupTanim> Getir(GridSorgu sorgu)
    {
        var liste = RestoranTanimServis.MenuGruplari(sorgu.Durum);
        var q = sorgu.Arama.Trim();
        return q.Length == 0 ? liste
            : liste.Where(g => g.Kodu.Contains(q, StringComparison.OrdinalIgnoreCase)
                            || g.Adi.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Eight values, in the same order as the columns from KolonlariKur. The Pos type is shown as
    /// its label and the active flag as Evet or Hayır.
    /// </summary>
    protected override object?[] SatirDegerleri(MenuGrupTanim g) => new object?[]
    {
        g.SiraNo, g.Kodu, g.Adi, g.AnaGrupAdi, PosTuruMetin(g.PosTuru), g.PosGrubu,
        g.PosAktifMi ? "Evet" : "Hayır", g.UrunSayi,
    };

    protected override string OzetMetni(IReadOnlyList<MenuGrupTanim> k) => $"{k.Count} menü grubu";
    protected override string DosyaAdi() => "MenuGruplari";

    protected override void YeniEkle()
    {
        using var f = new MenuGrupKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(MenuGrupTanim g)
    {
        using var f = new MenuGrupKartForm(g);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(MenuGrupTanim g)
    {
        // The checks run in order: a record in the deleted view is refused, then a user without
        // full authority is stopped, and only after that is confirmation asked.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Auth.Oturum.Yetki.TamYetki)
        {
            Mesaj.Goster(this, "Menü grubu silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK,
                         MessageBoxIcon.Warning);
            return;
        }
        // When the group has products, the question gains a warning paragraph. With UrunSayi 3, it
        // says three active menu products will be left without a group.
        var altUrun = g.UrunSayi > 0 ? $"\n\n⚠ Bu grupta {g.UrunSayi} AKTİF MENÜ ÜRÜNÜ var — " +
                                       "ürünler grupsuz kalır." : "";
        if (Mesaj.Goster(this, $"“{g.Adi}” menü grubu silinsin mi?{altUrun}", "CyvoDor", MessageBoxButtons.YesNo,
                         MessageBoxIcon.Warning) != DialogResult.Yes) return;
        RestoranTanimServis.MenuGrubuSil(g.Id, g.Adi);
        Yenile();
    }
}

/// <summary>Menü grubu ekleme/düzeltme — SGRUP.</summary>
public sealed class MenuGrupKartForm : BaseKartForm
{
    readonly MenuGrupTanim? _g;
    protected override string EkranBaslik => _g is null ? "Yeni Menü Grubu" : "Menü Grubu Düzelt";

    readonly TextBox _kodu = TanimUi.Kutu(120), _adi = TanimUi.Kutu(360), _anaGrupAdi = TanimUi.Kutu(300),
                     _siraNo = TanimUi.Kutu(80);
    readonly ComboBox _posTuru = TanimUi.Combo(160), _posGrubu = TanimUi.Combo(220);
    readonly CheckBox _posAktif = new() { Text = "Pos'ta Aktif", AutoSize = true, ForeColor = UiTema.Metin,
                                          Font = new Font("Segoe UI", 10f), Checked = true };
    readonly GrupResimAlani _resim = new();

    public MenuGrupKartForm(MenuGrupTanim? g) { _g = g; ClientSize = new Size(680, 460); }

    protected override Control Govde()
    {
        var govde = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(govde, "Grup Kodu", _kodu, 0);
        TanimUi.Satir(govde, "Grup Adı", _adi, 1);
        TanimUi.Satir(govde, "Ana Grup Adı", _anaGrupAdi, 2);
        TanimUi.Satir(govde, "Grup Pos Türü", _posTuru, 3);
        TanimUi.Satir(govde, "Pos Grubu", _posGrubu, 4);
        TanimUi.Satir(govde, "Sıra No", _siraNo, 5);
        _posAktif.Location = new Point(150, 272);
        govde.Controls.Add(_posAktif);
        // Grup Resmi.
        _resim.Ekle(this, govde, 540, 16, () => _adi.Text);
        return govde;
    }

    protected override void Yukle()
    {
        // Index i of this list matches Pos type code i for 1 to 4, and index 0 stands for no type.
        // Kaydet reverses this same mapping.
        _posTuru.Items.AddRange(["— (yok) —", "Yiyecek", "İçecek", "Diğer", "Muhtelif"]);
        foreach (var o in StokKartServis.OkcKisimlar()) _posGrubu.Items.Add(new TanimUi.OkcOge(o));
        // Inserted after the groups are added, so the placeholder lands at index 0. That index is
        // used for new records and for codes that match no group.
        _posGrubu.Items.Insert(0, "— (yok) —");
        if (_g is null) { _posTuru.SelectedIndex = 0; _posGrubu.SelectedIndex = 0; return; }
        _kodu.Text = _g.Kodu;
        _adi.Text = _g.Adi;
        _anaGrupAdi.Text = _g.AnaGrupAdi;
        _siraNo.Text = _g.SiraNo;
        _resim.Yukle(_g.Id);
        _posAktif.Checked = _g.PosAktifMi;
        // A stored "2" selects İçecek. An unknown code falls back to the placeholder, so saving
        // the card writes an empty code.
        _posTuru.SelectedIndex = _g.PosTuru switch { "1" => 1, "2" => 2, "3" => 3, "4" => 4, _ => 0 };
        var bulundu = false;
        // Looks for the group whose code equals the stored one, ignoring case. The placeholder is
        // a string, not an OkcOge, so it is skipped.
        foreach (var o in _posGrubu.Items)
            if (o is TanimUi.OkcOge ok && ok.Kisim.Kodu.Equals(_g.PosGrubu, StringComparison.OrdinalIgnoreCase))
            {
                _posGrubu.SelectedItem = o;
                bulundu = true;
                break;
            }
        if (!bulundu) _posGrubu.SelectedIndex = 0;
    }

    protected override bool Kaydet()
    {
        // Index 0 becomes an empty code. A placeholder selection in Pos group also becomes empty,
        // because it is not an OkcOge.
        var posTuru = _posTuru.SelectedIndex switch { 1 => "1", 2 => "2", 3 => "3", 4 => "4", _ => "" };
        var posGrubu = _posGrubu.SelectedItem is TanimUi.OkcOge ok ? ok.Kisim.Kodu : "";
        // An id of 0 is passed for a new group. The returned id is what the image is written
        // under, so a new group's image is tied to the row just created.
        var yeniId = RestoranTanimServis.MenuGrubuKaydet(
            _g?.Id ?? 0, _kodu.Text, _adi.Text, _anaGrupAdi.Text, posTuru, posGrubu,
            _posAktif.Checked, _siraNo.Text);
        _resim.Yaz(this, yeniId);
        return true;
    }
}
