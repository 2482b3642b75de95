/*
 * Edits one stock card: Yukle fills the combo lists from StokFiyatServis and StokKartServis, then
 * either loads the card by id into the shared _s object or seeds a new _s from the suggested
 * barcode, and copies _s into the controls. Kaydet validates the controls, writes them back onto
 * that same _s and passes it to StokKartServis.Guncelle or Ekle, recording the resulting id in
 * SonStokId. Because _s is the loaded object itself, fields the form never touches are sent back
 * as they were read. Kaydet's group, currency, ÖKC and brand reads depend on the item objects
 * Yukle put into the combos.
 */
using System.Globalization;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Stok kartı ekle / düzelt: barkod, kod, ad, grup, birim, satış fiyatları (1–3 + döviz), KDV,
/// alış fiyatı, PLU, ÖKC kısmı, marka ve seçenekler. Düzeltmede kartın ekranda olmayan alanları
/// (fiyat 4–5, ÖTV/ÖİV, indirim…) okunduğu gibi korunur.
/// </summary>
public sealed class StokKartForm : BaseKartForm
{
    /// <summary>
    /// Zero means a new card; a positive value selects edit mode in the title, in Yukle, in Kaydet
    /// and for the Pasif box's visibility.
    /// </summary>
    private readonly int _stokId;
    private readonly string _barkodOn;
    /// <summary>
    /// The card being edited. It starts empty for a new card and is replaced by
    /// StokKartServis.Getir in edit mode; Kaydet writes the edited values back onto it.
    /// </summary>
    private YeniStok _s = new();

    /// <summary>Kaydedilen kartın STOKID'si.</summary>
    public int SonStokId { get; private set; }

    /// <summary>
    /// Reads _s.Adi, so the edit title is only meaningful after Yukle has loaded the card and
    /// called BaslikTazele.
    /// </summary>
    protected override string EkranBaslik => _stokId > 0 ? "Stok Kartı — " + _s.Adi : "Yeni Stok Kartı";

    private readonly TextBox _barkod = TanimUi.Kutu(200), _kodu = TanimUi.Kutu(200), _adi = TanimUi.Kutu(380);
    private readonly ComboBox _grup = TanimUi.Combo(260), _birim = TanimUi.Combo(120), _okc = TanimUi.Combo(300), _marka = TanimUi.Combo(260);
    private readonly TextBox[] _fiyat = { TanimUi.Kutu(120), TanimUi.Kutu(120), TanimUi.Kutu(120) };
    private readonly ComboBox[] _doviz = { TanimUi.Combo(80), TanimUi.Combo(80), TanimUi.Combo(80) };
    private readonly TextBox _alisFiyat = TanimUi.Kutu(120), _alisKdv = TanimUi.Kutu(70), _satisKdv = TanimUi.Kutu(70), _pluno = TanimUi.Kutu(100);
    private readonly CheckBox _kdvDahil = new() { Text = "Fiyat 1 KDV dahil", AutoSize = true };
    private readonly CheckBox _eterazi = new() { Text = "Kg teraziden okunur", AutoSize = true };
    private readonly CheckBox _sipYaz = new() { Text = "Sipariş yazıcısına basılır", AutoSize = true };
    private readonly CheckBox _pasif = new() { Text = "Pasif", AutoSize = true };

    public StokKartForm() : this(0, "") { }

    /// <param name="stokId">Düzeltilecek kart (0 = yeni).</param>
    /// <param name="barkod">Yeni kartta önerilen barkod.</param>
    public StokKartForm(int stokId, string barkod = "")
    {
        _stokId = stokId;
        // A null barcode becomes an empty string so the Trim calls in Yukle cannot throw.
        _barkodOn = barkod ?? "";
        ClientSize = new Size(760, 720);
    }

    protected override Control Govde()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16), AutoScroll = true };
        // The button overwrites whatever barcode is in the box; errors from generating a barcode
        // are turned into a warning by Dugme.
        TanimUi.Satir(p, "Barkod", Yan(_barkod, Dugme("Yeni Barkod", () => _barkod.Text = StokKartServis.YeniBarkod())), 0);
        TanimUi.Satir(p, "Stok Kodu", _kodu, 1);
        TanimUi.Satir(p, "Stok Adı", _adi, 2);
        TanimUi.Satir(p, "Stok Grubu", _grup, 3);
        TanimUi.Satir(p, "Birim", _birim, 4);
        for (int i = 0; i < 3; i++) TanimUi.Satir(p, $"Satış Fiyatı {i + 1}", Yan(_fiyat[i], _doviz[i]), 5 + i);
        TanimUi.Satir(p, "Alış Fiyatı", _alisFiyat, 8);
        TanimUi.Satir(p, "Alış / Satış KDV %", Yan(_alisKdv, _satisKdv), 9);
        // Passes the card's own id, which is 0 for a new card.
        TanimUi.Satir(p, "PLU No", Yan(_pluno, Dugme("Yeni PLU", () => _pluno.Text = StokKartServis.YeniPluNo(_stokId))), 10);
        TanimUi.Satir(p, "ÖKC Kısım", _okc, 11);
        TanimUi.Satir(p, "Marka", _marka, 12);
        TanimUi.Satir(p, "", Yan(_kdvDahil, _eterazi), 13);
        TanimUi.Satir(p, "", Yan(_sipYaz, _pasif), 14);
        return p;
    }

    /// <summary>
    /// Lays two controls side by side in a non-wrapping flow panel with an 8 px gap after the
    /// first, so a label row can hold a pair.
    /// </summary>
    private static Control Yan(Control a, Control b)
    {
        var f = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0), Height = 28 };
        a.Margin = new Padding(0, 0, 8, 0);
        b.Margin = new Padding(0);
        f.Controls.Add(a);
        f.Controls.Add(b);
        return f;
    }

    /// <summary>
    /// Wraps the action in try/catch so a failing service call shows its message as a warning and
    /// does not escape the click handler.
    /// </summary>
    private Control Dugme(string metin, Action eylem)
    {
        var b = new PosButton { Text = metin, Width = 110, Height = 26, Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Yaricap = 6, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
        b.Click += (_, _) =>
        {
            try { eylem(); }
            catch (Exception ex) { Uyar(ex.Message); }
        };
        return b;
    }

    protected override void Yukle()
    {
        foreach (StokGrup g in StokFiyatServis.Gruplar()) _grup.Items.Add(new GrupOge(g));
        foreach (string b in StokKartServis.Birimler()) _birim.Items.Add(b);
        var dovizler = StokFiyatServis.Dovizler();
        foreach (ComboBox d in _doviz) d.Items.AddRange(dovizler.Cast<object>().ToArray());
        // A null entry is inserted first, so index 0 means no ÖKC section; Sec's fallback to index
        // 0 therefore lands on "(yok)" when the card's code matches nothing.
        _okc.Items.Add(new OkcOge(null));
        foreach (OkcKisim o in StokKartServis.OkcKisimlar()) _okc.Items.Add(new OkcOge(o));
        // Same pattern as the ÖKC list: index 0 is "(marka yok)" and is chosen when the card's
        // brand id has no match.
        _marka.Items.Add(new MarkaOge(null));
        foreach (StokMarka m in StokKartServis.Markalar()) _marka.Items.Add(new MarkaOge(m));

        if (_stokId > 0)
        {
            // A missing card raises an exception rather than opening an empty form under an
            // existing id.
            _s = StokKartServis.Getir(_stokId) ?? throw new Exception($"Stok kartı #{_stokId} bulunamadı.");
            BaslikTazele();
        }
        else
        {
            // A new card gets the suggested barcode as both barcode and stock code.
            _s.Barkod = _barkodOn.Trim();
            _s.Kodu = _barkodOn.Trim();
        }
        _barkod.Text = _s.Barkod;
        _kodu.Text = _s.Kodu;
        _adi.Text = _s.Adi;
        Sec(_grup, o => o is GrupOge g && g.G.Id == _s.GrupId, 0);
        Sec(_birim, o => string.Equals(o as string, _s.Birim, StringComparison.OrdinalIgnoreCase), 0);
        // Reached only when Sec selected nothing, which after its index-0 fallback means the unit
        // list was empty; the card's own unit is then added and selected.
        if (_birim.SelectedIndex < 0 && !string.IsNullOrEmpty(_s.Birim)) _birim.SelectedIndex = _birim.Items.Add(_s.Birim);
        decimal[] fy = { _s.SFiyat1, _s.SFiyat2, _s.SFiyat3 };
        string[] dv = { _s.SDoviz1, _s.SDoviz2, _s.SDoviz3 };
        for (int i = 0; i < 3; i++)
        {
            // A zero price shows as an empty box, and other prices drop trailing zeros up to four
            // decimals (12.5000 is shown as 12.5 in Tr's format).
            _fiyat[i].Text = fy[i] == 0 ? "" : fy[i].ToString("0.####", Tr);
            string dvz = dv[i];
            Sec(_doviz[i], o => string.Equals(o as string, dvz, StringComparison.OrdinalIgnoreCase), 0);
        }
        _alisFiyat.Text = _s.AlisFiyat == 0 ? "" : _s.AlisFiyat.ToString("0.####", Tr);
        _alisKdv.Text = _s.AlisKdv.ToString("0.##", Tr);
        _satisKdv.Text = _s.SatisKdv.ToString("0.##", Tr);
        _pluno.Text = _s.Pluno;
        // The ÖKC code is trimmed before comparison with GGrup, case-insensitively; the null
        // "(yok)" entry never matches here.
        Sec(_okc, o => o is OkcOge k && k.O != null && k.O.Kodu.Trim().Equals(_s.GGrup, StringComparison.OrdinalIgnoreCase), 0);
        Sec(_marka, o => o is MarkaOge m && m.M?.Id == _s.MarkaId, 0);
        _kdvDahil.Checked = _s.SFiyat1Kdv;
        _eterazi.Checked = _s.ETerazi;
        _sipYaz.Checked = _s.SiparisYazicisi;
        _pasif.Checked = _s.Pasif;
        // The Pasif box is shown only when editing, so a new card keeps whatever Pasif value _s
        // was created with.
        _pasif.Visible = _stokId > 0;
        // Focus goes to the name when editing or when a barcode is already filled in, otherwise to
        // the barcode box.
        ActiveControl = _stokId > 0 ? _adi : _barkod.Text.Length > 0 ? _adi : _barkod;
    }

    /// <summary>
    /// Selects the first item the predicate accepts; if none matches, it falls back to index vars
    /// when the list has that many items, and otherwise leaves the selection as it was.
    /// </summary>
    private static void Sec(ComboBox c, Func<object, bool> uyar, int vars)
    {
        foreach (object o in c.Items) if (uyar(o)) { c.SelectedItem = o; return; }
        if (c.Items.Count > vars) c.SelectedIndex = vars;
    }

    /// <summary>
    /// Dots become commas before parsing with Tr, and any text that fails to parse yields vars
    /// instead of throwing.
    /// </summary>
    private static decimal Say(TextBox t, decimal vars = 0m) =>
        decimal.TryParse(t.Text.Replace('.', ',').Trim(), NumberStyles.Any, Tr, out decimal v) ? v : vars;

    protected override bool Kaydet()
    {
        string ad = _adi.Text.Trim();
        if (ad.Length == 0) { Uyar("Stok adı zorunlu.", _adi); return false; }
        // Also serves as the cast: the selected item must be a GrupOge for its group id to be read
        // below.
        if (_grup.SelectedItem is not GrupOge grp) { Uyar("Stok grubu seçin.", _grup); return false; }
        string barkod = _barkod.Text.Trim();
        if (barkod.Length == 0)
        {
            // A blank barcode is generated automatically and shown in the box; an empty result
            // from the generator stops the save.
            barkod = StokKartServis.YeniBarkod();
            if (barkod.Length == 0) { Uyar("Barkod zorunlu (otomatik üretilemedi).", _barkod); return false; }
            _barkod.Text = barkod;
        }
        decimal[] fiyat = _fiyat.Select(t => Say(t)).ToArray();
        // Unreadable prices are already 0 through Say, so only negative numbers reach this check.
        if (fiyat.Any(x => x < 0)) { Uyar("Fiyat negatif olamaz."); return false; }

        _s.Barkod = barkod;
        // A blank stock code falls back to the barcode.
        _s.Kodu = _kodu.Text.Trim().Length > 0 ? _kodu.Text.Trim() : barkod;
        _s.Adi = ad;
        // A group change moves both group columns, as the new-stock screen writes them.
        if (_s.GrupId != grp.G.Id) { _s.GrupId = grp.G.Id; _s.StokGrupId = grp.G.Id; }
        _s.Birim = _birim.SelectedItem as string ?? "ADET";
        // The invoice unit is filled from the unit only when it is empty, so an existing invoice
        // unit survives a unit change.
        if (string.IsNullOrEmpty(_s.FaturaBirim)) _s.FaturaBirim = _s.Birim;
        _s.SFiyat1 = fiyat[0]; _s.SFiyat2 = fiyat[1]; _s.SFiyat3 = fiyat[2];
        // A currency box with no selection is saved as "TL".
        _s.SDoviz1 = _doviz[0].SelectedItem as string ?? "TL";
        _s.SDoviz2 = _doviz[1].SelectedItem as string ?? "TL";
        _s.SDoviz3 = _doviz[2].SelectedItem as string ?? "TL";
        _s.AlisFiyat = Say(_alisFiyat);
        // Unparseable KDV text, including an empty box, becomes 20; an explicit "0" stays 0.
        _s.AlisKdv = Say(_alisKdv, 20);
        _s.SatisKdv = Say(_satisKdv, 20);
        _s.Pluno = _pluno.Text.Trim();
        // No ÖKC selection or the "(yok)" entry stores an empty code; "(marka yok)" stores a null
        // brand id on the next line.
        _s.GGrup = (_okc.SelectedItem as OkcOge)?.O?.Kodu ?? "";
        _s.MarkaId = (_marka.SelectedItem as MarkaOge)?.M?.Id;
        _s.SFiyat1Kdv = _kdvDahil.Checked;
        _s.ETerazi = _eterazi.Checked;
        _s.SiparisYazicisi = _sipYaz.Checked;
        _s.Pasif = _pasif.Checked;

        // Edit mode updates the card under its existing id; a new card takes the id returned by
        // Ekle.
        if (_stokId > 0)
        {
            StokKartServis.Guncelle(_stokId, _s);
            SonStokId = _stokId;
        }
        else SonStokId = StokKartServis.Ekle(_s);
        return true;
    }

    /// <summary>
    /// These records exist for combo display: ToString supplies the visible text, while the wrapped
    /// object carries the id or code used by Yukle and Kaydet.
    /// </summary>
    private sealed record GrupOge(StokGrup G) { public override string ToString() => G.Ad; }
    private sealed record MarkaOge(StokMarka? M) { public override string ToString() => M?.Ad ?? "(marka yok)"; }
    private sealed record OkcOge(OkcKisim? O) { public override string ToString() => O == null ? "(yok)" : O.Kodu + " — " + O.Ad; }
}
