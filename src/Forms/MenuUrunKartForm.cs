/*
 * Edits one menu product in a six-tab form and writes it back through RestoranTanimServis. Yukle
 * first fills the lookup lists (groups, printers, ÖKC sections, currencies, allergens, depots) and
 * then copies the given card, or a blank MenuUrunKart for a new one, into the controls. Recipe
 * entries are kept both in _receteSatirlari and as tagged grid rows in the same order, and each
 * addon row carries its addon id in Tag. Kaydet validates every numeric box, the recipe grid and
 * the addon prices before writing onto the card. It then saves the card and uses the returned id
 * to save the recipe and the addon links.
 */
using System.Globalization;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Menü ürünü (STOK, TURU='Mamul') ekleme/düzeltme: genel bilgiler ve fiyatlar (1-5), KDV, sipariş yazıcıları,
/// ÖKC gelir grubu, alerjenler ve yabancı adlar, reçete (RECETE) ve ürüne bağlı ilaveler (URUNEKOZELLIK).
/// </summary>
public sealed class MenuUrunKartForm : BaseKartForm
{
    /// <summary>
    /// First entry of the printer, ÖKC and depot lists. It is a plain string, so it fails the type
    /// checks and name lookups on save, and choosing it stores 0 or an empty code.
    /// </summary>
    private const string Yok = "— (yok) —";
    /// <summary>
    /// Card being edited, or null for a new product. When it is set, Kaydet writes the edited
    /// values straight onto this instance.
    /// </summary>
    private readonly MenuUrunKart? _u;
    protected override string EkranBaslik => _u is null ? "Yeni Menü Ürünü" : "Menü Ürünü Düzelt — " + _u.Adi;

    /// <summary>
    /// Boxes built by Sayi are right-aligned numeric entries that are read back through Oku.
    /// </summary>
    private readonly TextBox _kodu = TanimUi.Kutu(140), _siraNo = TanimUi.Kutu(80), _adi = TanimUi.Kutu(320), _birim = TanimUi.Kutu(100),
        _barkod = TanimUi.Kutu(180), _fiyat = Sayi(), _yarim = Sayi(), _duble = Sayi(), _satisKdv = Sayi(), _alisKdv = Sayi(), _maliyet = Sayi(),
        _ing = TanimUi.Kutu(260), _alm = TanimUi.Kutu(260), _rus = TanimUi.Kutu(260), _arp = TanimUi.Kutu(260);
    private readonly ComboBox _grup = TanimUi.Combo(260), _posTuru = TanimUi.Combo(160), _yaz1 = TanimUi.Combo(220), _yaz2 = TanimUi.Combo(220),
        _okc = TanimUi.Combo(260), _doviz = TanimUi.Combo(80);
    private readonly CheckBox _kdvDahil = Kutucuk("KDV Dahil"), _eTerazi = Kutucuk("E-Terazi Ürünü"), _kg = Kutucuk("Kg ile Satılır"),
        _personel = Kutucuk("Personele Satılmaz"), _favori = Kutucuk("Favori Listeye Al"), _fatura = Kutucuk("Fatura ile Satılır"),
        _happy = Kutucuk("Happy Hour Uygulanır");
    /// <summary>
    /// Prices 2 to 5: index i holds price i + 2. Its currency is in _dovizler[i] and its
    /// VAT-included flag in _kdvler[i].
    /// </summary>
    private readonly TextBox[] _fiyatlar = { Sayi(), Sayi(), Sayi(), Sayi() };
    private readonly ComboBox[] _dovizler = { TanimUi.Combo(80), TanimUi.Combo(80), TanimUi.Combo(80), TanimUi.Combo(80) };
    private readonly CheckBox[] _kdvler = { Kutucuk("KDV Dahil"), Kutucuk("KDV Dahil"), Kutucuk("KDV Dahil"), Kutucuk("KDV Dahil") };
    private readonly CheckedListBox _alerjen = new() { CheckOnClick = true, Size = new Size(300, 300), BorderStyle = BorderStyle.FixedSingle };
    private readonly DataGridView _recete = new(), _ilave = new();
    private readonly Label _receteToplam = new() { AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
    private readonly TextBox _pisMetod = TanimUi.Kutu(200), _pisSure = Sayi(), _pisSicak = Sayi(), _sunSure = Sayi(), _sunSicak = Sayi(),
        _sogSure = Sayi(), _sogSicak = Sayi(), _sakSure = Sayi(), _sakSicak = Sayi(), _kalori = Sayi();
    private readonly TextBox _hazirlanis = new() { Multiline = true, Size = new Size(520, 120), ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle };
    /// <summary>
    /// Recipe entries in the same order as the rows of _recete. The shown load, add and delete
    /// paths all touch both at the same index, and the delete button relies on this.
    /// </summary>
    private List<MenuUrunReceteSatir> _receteSatirlari = new();
    /// <summary>
    /// Depots offered in the recipe's Sarf Depo column. Grid cells hold the depot name, and
    /// ReceteOku maps that name back to an id through this list.
    /// </summary>
    private List<FaturaTanim> _depolar = new();

    /// <summary>
    /// Passing null opens the form for a new product.
    /// </summary>
    public MenuUrunKartForm(MenuUrunKart? u)
    {
        _u = u;
        ClientSize = new Size(1020, 640);
    }

    private static TextBox Sayi() { var t = TanimUi.Kutu(110); t.TextAlign = HorizontalAlignment.Right; return t; }
    private static CheckBox Kutucuk(string t) => new() { Text = t, AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f) };

    /// <summary>
    /// Builds the tabs in display order: general, prices, allergens and languages, recipe, addons,
    /// preparation.
    /// </summary>
    protected override Control Govde()
    {
        var sekme = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10f) };
        sekme.TabPages.Add(GenelSekme());
        sekme.TabPages.Add(FiyatSekme());
        sekme.TabPages.Add(AlerjenSekme());
        sekme.TabPages.Add(ReceteSekme());
        sekme.TabPages.Add(IlaveSekme());
        sekme.TabPages.Add(HazirlikSekme());
        return sekme;
    }

    private static (TabPage Sayfa, Panel Govde) Sayfa(string baslik)
    {
        var s = new TabPage(baslik) { BackColor = UiTema.Panel };
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, AutoScroll = true };
        s.Controls.Add(p);
        return (s, p);
    }

    /// <summary>
    /// Places a label and its control in a right-hand column. Row i sits at y = 16 + i * 42 and the
    /// control starts 130 px right of the label. For example, i = 3 with x = 520 puts the label at
    /// (520, 146) and the control at (650, 142).
    /// </summary>
    private static void Yan(Panel p, string etiket, Control kutu, int i, int x = 520)
    {
        int y = 16 + i * 42;
        p.Controls.Add(new Label { Text = etiket, AutoSize = true, Location = new Point(x, y + 4), ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f) });
        kutu.Location = new Point(x + 130, y);
        p.Controls.Add(kutu);
    }

    private TabPage GenelSekme()
    {
        var (s, p) = Sayfa("Genel");
        TanimUi.Satir(p, "Ürün Kodu", _kodu, 0);
        TanimUi.Satir(p, "Sıra No", _siraNo, 1);
        TanimUi.Satir(p, "Ürün Adı", _adi, 2);
        TanimUi.Satir(p, "Menü Grubu", _grup, 3);
        TanimUi.Satir(p, "Pos Türü", _posTuru, 4);
        TanimUi.Satir(p, "Birim", _birim, 5);
        TanimUi.Satir(p, "Barkod", _barkod, 6);
        TanimUi.Satir(p, "Sipariş Yazıcı 1", _yaz1, 7);
        TanimUi.Satir(p, "Sipariş Yazıcı 2", _yaz2, 8);
        TanimUi.Satir(p, "ÖKC Gelir Grubu", _okc, 9);
        Yan(p, "Satış Fiyatı", _fiyat, 0);
        // The currency box and VAT checkbox sit to the right of the main price box, which Yan
        // placed at x = 650 on row 0.
        _doviz.Location = new Point(650 + _fiyat.Width + 8, 16);
        p.Controls.Add(_doviz);
        _kdvDahil.Location = new Point(650 + _fiyat.Width + 96, 19);
        p.Controls.Add(_kdvDahil);
        Yan(p, "Yarım Porsiyon", _yarim, 1);
        Yan(p, "Duble Porsiyon", _duble, 2);
        Yan(p, "Satış KDV %", _satisKdv, 3);
        Yan(p, "Alış KDV %", _alisKdv, 4);
        Yan(p, "Maliyet", _maliyet, 5);
        // The flags start at the seventh right-hand row (y = 268) and stack 28 px apart.
        int y = 16 + 6 * 42;
        foreach (var c in new[] { _eTerazi, _kg, _personel, _favori, _fatura, _happy })
        {
            c.Location = new Point(650, y);
            p.Controls.Add(c);
            y += 28;
        }
        return s;
    }

    private TabPage FiyatSekme()
    {
        var (s, p) = Sayfa("Fiyatlar");
        for (int i = 0; i < 4; i++)
        {
            // Labels read 2 to 5 because the first price is on the general tab. The currency and
            // VAT boxes line up with each row's y of 16 + i * 42.
            TanimUi.Satir(p, $"Satış Fiyatı {i + 2}", _fiyatlar[i], i);
            _dovizler[i].Location = new Point(270, 16 + i * 42);
            _kdvler[i].Location = new Point(360, 19 + i * 42);
            p.Controls.Add(_dovizler[i]);
            p.Controls.Add(_kdvler[i]);
        }
        return s;
    }

    private TabPage AlerjenSekme()
    {
        var (s, p) = Sayfa("Alerjen / Dil");
        p.Controls.Add(new Label { Text = "Alerjenler", AutoSize = true, Location = new Point(16, 16), ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
        _alerjen.Location = new Point(16, 42);
        p.Controls.Add(_alerjen);
        Yan(p, "İngilizce Adı", _ing, 0, 360);
        Yan(p, "Almanca Adı", _alm, 1, 360);
        Yan(p, "Rusça Adı", _rus, 2, 360);
        Yan(p, "Arapça Adı", _arp, 3, 360);
        return s;
    }

    private TabPage ReceteSekme()
    {
        var (s, p) = Sayfa("Reçete");
        UiTema.IzgaraStil(_recete);
        _recete.ReadOnly = false;
        _recete.Dock = DockStyle.Fill;
        _recete.Columns.Add(new DataGridViewTextBoxColumn { Name = "adi", HeaderText = "Malzeme", ReadOnly = true, FillWeight = 34 });
        _recete.Columns.Add(new DataGridViewTextBoxColumn { Name = "birim", HeaderText = "Birim", FillWeight = 10 });
        _recete.Columns.Add(new DataGridViewTextBoxColumn { Name = "miktar", HeaderText = "Miktar", FillWeight = 12 });
        _recete.Columns.Add(new DataGridViewTextBoxColumn { Name = "fire", HeaderText = "Fire", FillWeight = 10 });
        _recete.Columns.Add(new DataGridViewTextBoxColumn { Name = "bmaliyet", HeaderText = "Birim Maliyet", FillWeight = 14 });
        _recete.Columns.Add(new DataGridViewComboBoxColumn { Name = "depo", HeaderText = "Sarf Depo", FillWeight = 20, FlatStyle = FlatStyle.Flat });
        // Recomputes the total after every finished cell edit, so the header follows the grid
        // values.
        _recete.CellEndEdit += (_, _) => ReceteToplamGuncelle();
        var ust = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(8, 6, 8, 4), BackColor = UiTema.Panel };
        var ekle = new PosButton { Text = "+ Malzeme Ekle", Size = new Size(150, 34), Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu };
        ekle.Click += (_, _) => MalzemeEkle();
        var sil = new PosButton { Text = "Satır Sil", Size = new Size(110, 34), Renk = UiTema.Tehlike, RenkAlt = UiTema.TehlikeKoyu };
        sil.Click += (_, _) =>
        {
            // Deletes only when the current row maps to an entry in _receteSatirlari. It then
            // removes the same index from both the list and the grid.
            if (_recete.CurrentRow is { Index: >= 0 } r && r.Index < _receteSatirlari.Count)
            {
                _receteSatirlari.RemoveAt(r.Index);
                _recete.Rows.RemoveAt(r.Index);
                ReceteToplamGuncelle();
            }
        };
        _receteToplam.Margin = new Padding(16, 9, 0, 0);
        ust.Controls.Add(ekle);
        ust.Controls.Add(sil);
        ust.Controls.Add(_receteToplam);
        p.Controls.Add(_recete);
        p.Controls.Add(ust);
        return s;
    }

    private TabPage IlaveSekme()
    {
        var (s, p) = Sayfa("İlaveler");
        UiTema.IzgaraStil(_ilave);
        _ilave.ReadOnly = false;
        _ilave.Dock = DockStyle.Fill;
        _ilave.Columns.Add(new DataGridViewCheckBoxColumn { Name = "sec", HeaderText = "Bağlı", FillWeight = 8 });
        _ilave.Columns.Add(new DataGridViewTextBoxColumn { Name = "grup", HeaderText = "Grup", ReadOnly = true, FillWeight = 20 });
        _ilave.Columns.Add(new DataGridViewTextBoxColumn { Name = "ozellik", HeaderText = "İlave", ReadOnly = true, FillWeight = 34 });
        _ilave.Columns.Add(new DataGridViewTextBoxColumn { Name = "fiyat", HeaderText = "Tanım Fiyatı", ReadOnly = true, FillWeight = 14 });
        // An empty cell here keeps the addon's definition price; Kaydet stores null for it.
        _ilave.Columns.Add(new DataGridViewTextBoxColumn { Name = "ozel", HeaderText = "Bu Üründe Fiyat (boş = tanım)", FillWeight = 20 });
        p.Controls.Add(_ilave);
        p.Controls.Add(new Label
        {
            Text = "İşaretli ilaveler bu ürünün sepet satırında \"İlave / Not\" ile seçilebilir (\"tüm ürünler\" ilaveleri her üründe çıkar).",
            Dock = DockStyle.Top, Height = 30, Padding = new Padding(8, 8, 0, 0), ForeColor = UiTema.MetinSoluk,
        });
        return s;
    }

    private TabPage HazirlikSekme()
    {
        var (s, p) = Sayfa("Hazırlık");
        TanimUi.Satir(p, "Pişirme Metodu", _pisMetod, 0);
        TanimUi.Satir(p, "Pişirme Süre", _pisSure, 1);
        TanimUi.Satir(p, "Pişirme Sıcaklık", _pisSicak, 2);
        TanimUi.Satir(p, "Sunum Süre", _sunSure, 3);
        TanimUi.Satir(p, "Sunum Sıcaklık", _sunSicak, 4);
        Yan(p, "Soğutma Süre", _sogSure, 1, 420);
        Yan(p, "Soğutma Sıcaklık", _sogSicak, 2, 420);
        Yan(p, "Saklama Süre", _sakSure, 3, 420);
        Yan(p, "Saklama Sıcaklık", _sakSicak, 4, 420);
        Yan(p, "Kalori", _kalori, 0, 420);
        TanimUi.Satir(p, "Hazırlanış", _hazirlanis, 5);
        return s;
    }

    protected override void Yukle()
    {
        // Lists are filled before the card is copied in, because the selections below look items
        // up in these lists.
        foreach (var g in RestoranTanimServis.MenuGruplariSecim()) _grup.Items.Add(g);
        _posTuru.Items.AddRange(new object[] { "Yiyecek", "İçecek", "Diğer", "Muhtelif" });
        _yaz1.Items.Add(Yok);
        _yaz2.Items.Add(Yok);
        foreach (var y in RestoranTanimServis.YaziciNoktalari(KayitDurum.Aktif)) { _yaz1.Items.Add(y); _yaz2.Items.Add(y); }
        _okc.Items.Add(Yok);
        foreach (var o in StokKartServis.OkcKisimlar()) _okc.Items.Add(new TanimUi.OkcOge(o));
        // The main currency box and the four extra ones get the same five codes.
        foreach (var c in _dovizler.Prepend(_doviz)) c.Items.AddRange(new object[] { "TL", "USD", "EUR", "GBP", "RUB" });
        foreach (var a in RestoranTanimServis.AlerjenListesi()) _alerjen.Items.Add(a);
        // If reading depots fails, the recipe still opens, with only the none entry in its depot
        // column.
        try { _depolar = FaturaServis.Depolar(); } catch { _depolar = new(); }
        var depoKolon = (DataGridViewComboBoxColumn)_recete.Columns["depo"]!;
        depoKolon.Items.Add(Yok);
        foreach (var d in _depolar) depoKolon.Items.Add(d.Ad);

        // A new product is loaded from a blank card, so every control still gets a defined value.
        var u = _u ?? new MenuUrunKart();
        _kodu.Text = u.Kodu; _siraNo.Text = u.SiraNo; _adi.Text = u.Adi; _birim.Text = u.Birim; _barkod.Text = u.Barkod;
        _grup.SelectedItem = _grup.Items.Cast<MenuGrupTanim>().FirstOrDefault(g => g.Id == u.GrupId);
        // For an existing card whose stored group is no longer listed, the box stays empty and
        // Kaydet asks for a group. Only a new card defaults to the first group.
        if (_grup.SelectedIndex < 0 && _grup.Items.Count > 0 && _u is null) _grup.SelectedIndex = 0;
        // PosTuru is stored as the text 1 to 4 and maps to list index minus one. For example, "3"
        // selects index 2, Diğer, and any other value selects Yiyecek.
        _posTuru.SelectedIndex = int.TryParse(u.PosTuru, out var pt) && pt is >= 1 and <= 4 ? pt - 1 : 0;
        Sec(_yaz1, u.SipYazici1Id);
        Sec(_yaz2, u.SipYazici2Id);
        // Section codes match case-insensitively. No match falls back to index 0, the none entry.
        _okc.SelectedItem = _okc.Items.OfType<TanimUi.OkcOge>().FirstOrDefault(o => o.Kisim.Kodu.Equals(u.GelirGrubuKodu, StringComparison.OrdinalIgnoreCase));
        if (_okc.SelectedIndex < 0) _okc.SelectedIndex = 0;
        Yaz(_fiyat, u.Fiyat); Yaz(_yarim, u.YarimFiyat); Yaz(_duble, u.DubleFiyat); Yaz(_satisKdv, u.SatisKdv); Yaz(_alisKdv, u.AlisKdv); Yaz(_maliyet, u.Maliyet);
        // Any code TlMi accepts shows as TL. A code not among the five listed leaves no selection,
        // and the next line then falls back to TL.
        _doviz.SelectedItem = DovizIso.TlMi(u.Doviz) ? "TL" : u.Doviz;
        if (_doviz.SelectedIndex < 0) _doviz.SelectedIndex = 0;
        _kdvDahil.Checked = u.KdvDahil; _eTerazi.Checked = u.ETerazi; _kg.Checked = u.KgSatilir; _personel.Checked = u.PersoneleSatilmaz;
        _favori.Checked = u.FavoriListeyeAl; _fatura.Checked = u.FaturaIleSatilir; _happy.Checked = u.HappyHourUygulanir;
        // Tuples for prices 2 to 5, in the same order as _fiyatlar, _dovizler and _kdvler.
        var fiyatlar = new[] { (u.Fiyat2, u.Doviz2, u.KdvDahil2), (u.Fiyat3, u.Doviz3, u.KdvDahil3), (u.Fiyat4, u.Doviz4, u.KdvDahil4), (u.Fiyat5, u.Doviz5, u.KdvDahil5) };
        for (int i = 0; i < 4; i++)
        {
            Yaz(_fiyatlar[i], fiyatlar[i].Item1);
            _dovizler[i].SelectedItem = DovizIso.TlMi(fiyatlar[i].Item2) ? "TL" : fiyatlar[i].Item2;
            if (_dovizler[i].SelectedIndex < 0) _dovizler[i].SelectedIndex = 0;
            _kdvler[i].Checked = fiyatlar[i].Item3;
        }
        // Ticks each allergen whose Id appears in the card's AlerjenIdler.
        for (int i = 0; i < _alerjen.Items.Count; i++)
            _alerjen.SetItemChecked(i, u.AlerjenIdler.Contains(((AlerjenTanim)_alerjen.Items[i]).Id));
        _ing.Text = u.IngilizceAdi; _alm.Text = u.AlmancaAdi; _rus.Text = u.RuscaAdi; _arp.Text = u.ArapcaAdi;
        _pisMetod.Text = u.PisirmeMetod; Yaz(_pisSure, u.PisirmeSure); Yaz(_pisSicak, u.PisirmeSicaklik); Yaz(_sunSure, u.SunumSure);
        Yaz(_sunSicak, u.SunumSicaklik); Yaz(_sogSure, u.SogutmaSure); Yaz(_sogSicak, u.SogutmaSicaklik); Yaz(_sakSure, u.SaklamaSure);
        Yaz(_sakSicak, u.SaklamaSicaklik); Yaz(_kalori, u.Kalori); _hazirlanis.Text = u.Hazirlanis;

        // The stored recipe becomes the working list, each entry is shown as a grid row, and the
        // total is then refreshed.
        _receteSatirlari = RestoranTanimServis.ReceteGetir(u.Id);
        foreach (var r in _receteSatirlari) ReceteSatiriEkle(r);
        ReceteToplamGuncelle();

        // baglar maps the ids of addons linked to this product to their product-specific price.
        // Every active addon gets a row, ticked when its id is in baglar.
        var baglar = RestoranTanimServis.UrunIlaveBaglari(u.Id);
        foreach (var e in RestoranTanimServis.EkOzellikler(KayitDurum.Aktif).OrderBy(e => e.Grup).ThenBy(e => e.Ozellik))
        {
            bool bagli = baglar.TryGetValue(e.Id, out var ozel);
            // Addons marked TumUrunler get a visible suffix. Prices are formatted N2 with Tr, and
            // the override cell stays empty when no specific price is stored.
            int i = _ilave.Rows.Add(bagli, e.Grup, e.Ozellik + (e.TumUrunler ? "  (tüm ürünler)" : ""), e.Fiyat.ToString("N2", Tr),
                ozel is decimal o ? o.ToString("N2", Tr) : "");
            // Kaydet identifies the addon by this Tag, not by the display columns.
            _ilave.Rows[i].Tag = e.Id;
        }
    }

    /// <summary>
    /// Selects the printer with the given id. An id with no listed printer lands on index 0, the
    /// none entry, which Kaydet turns back into 0.
    /// </summary>
    private static void Sec(ComboBox c, int id)
    {
        c.SelectedItem = c.Items.OfType<PosYaziciTanim>().FirstOrDefault(y => y.Id == id);
        if (c.SelectedIndex < 0) c.SelectedIndex = 0;
    }

    /// <summary>
    /// Shows zero as an empty box and other values with up to four decimals in Tr's format, so
    /// 12.50 shows as 12.5 and 3.14159 as 3.1416. Oku reads an empty box back as 0.
    /// </summary>
    private static void Yaz(TextBox t, decimal d) => t.Text = d == 0 ? "" : d.ToString("0.####", Tr);

    /// <summary>
    /// A blank box gives 0 and succeeds. A negative or non-numeric value shows a warning naming the
    /// field and returns false.
    /// </summary>
    private bool Oku(TextBox t, string ad, out decimal d)
    {
        var s = t.Text.Trim();
        if (s.Length == 0) { d = 0; return true; }
        if (decimal.TryParse(s, NumberStyles.Number, Tr, out d) && d >= 0) return true;
        Uyar($"{ad} geçerli bir sayı değil.", t);
        return false;
    }

    private void ReceteSatiriEkle(MenuUrunReceteSatir r)
    {
        // The Malzeme cell shows the name, followed by the stock code in brackets when there is
        // one. The depot cell shows the matching depot name, or the none entry when SarfDepoId
        // matches no depot.
        int i = _recete.Rows.Add(r.Adi + (r.Kodu.Length > 0 ? "  (" + r.Kodu + ")" : ""), r.Birim, r.Miktar.ToString("0.####", Tr),
            r.Fire.ToString("0.####", Tr), r.BirimMaliyet.ToString("0.####", Tr),
            _depolar.FirstOrDefault(d => d.Id == r.SarfDepoId)?.Ad ?? Yok);
        // Tag links the row to its entry for ReceteOku, which skips rows without one.
        _recete.Rows[i].Tag = r;
    }

    private void MalzemeEkle()
    {
        // Asks for a required search term of at most 40 characters; cancelling or entering a blank
        // ends here.
        var terim = MetinGirDialog.Sor(this, "Malzeme Ekle", "Malzeme adı, kodu ya da barkodu:", "", 40, true);
        if (string.IsNullOrWhiteSpace(terim)) return;
        List<StokBilgi> bulunan;
        // When editing, the product itself is dropped from the results so it cannot become its own
        // ingredient. A search error is shown as a warning instead of being thrown.
        try { bulunan = SatisServis.StokAra(terim).Where(x => _u is null || x.StokId != _u.Id).ToList(); }
        catch (Exception ex) { Uyar("Stok aranamadı: " + ex.Message); return; }
        if (bulunan.Count == 0) { Uyar($"“{terim}” ile eşleşen stok yok."); return; }
        // A single match is added directly. Several matches go through the pick list, and
        // cancelling there adds nothing.
        var secilen = bulunan.Count == 1 ? bulunan[0] : ListedenSec(bulunan);
        if (secilen is null) return;
        // New rows start at quantity 1; the user fills in the rest in the grid afterwards.
        var r = new MenuUrunReceteSatir { StokId = secilen.StokId, Adi = secilen.Adi, Birim = secilen.Birim, Miktar = 1 };
        _receteSatirlari.Add(r);
        ReceteSatiriEkle(r);
        ReceteToplamGuncelle();
        DurumYaz($"{secilen.Adi} eklendi — miktar ve birim maliyeti girin.");
    }

    private StokBilgi? ListedenSec(List<StokBilgi> liste)
    {
        // Modal picker that lists items by Adi with the first item preselected. Seç, Enter through
        // AcceptButton, or a double-click return the selected item; any other close returns null.
        using var f = new Form
        {
            Text = "Malzeme Seç", StartPosition = FormStartPosition.CenterParent, Size = new Size(520, 460),
            FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
        };
        var lb = new ListBox { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11f), IntegralHeight = false, DisplayMember = "Adi" };
        foreach (var s in liste) lb.Items.Add(s);
        lb.SelectedIndex = 0;
        var tamam = new Button { Text = "Seç", Dock = DockStyle.Bottom, Height = 40, DialogResult = DialogResult.OK };
        lb.DoubleClick += (_, _) => { f.DialogResult = DialogResult.OK; f.Close(); };
        f.Controls.Add(lb);
        f.Controls.Add(tamam);
        f.AcceptButton = tamam;
        return f.ShowDialog(this) == DialogResult.OK ? lb.SelectedItem as StokBilgi : null;
    }

    private bool ReceteOku()
    {
        for (int i = 0; i < _recete.Rows.Count; i++)
        {
            var row = _recete.Rows[i];
            if (row.Tag is not MenuUrunReceteSatir r) continue;
            // An empty or unparseable cell becomes -1, so it fails the range check below just like
            // a negative value.
            decimal Hucre(string kolon) => decimal.TryParse(Convert.ToString(row.Cells[kolon].Value), NumberStyles.Number, Tr, out var d) ? d : -1;
            decimal miktar = Hucre("miktar"), fire = Hucre("fire"), bm = Hucre("bmaliyet");
            // Quantity must be above zero, while fire and unit cost may be zero. The first bad row
            // stops the save and reports its 1-based number and name.
            if (miktar <= 0 || fire < 0 || bm < 0) { Uyar($"Reçete satırı {i + 1} ({r.Adi}): miktar 0'dan büyük, fire ve birim maliyet 0 ya da pozitif olmalı."); return false; }
            r.Miktar = miktar; r.Fire = fire; r.BirimMaliyet = bm;
            // Birim is taken from the grid and trimmed. The depot name is matched back to
            // _depolar; the none entry or an unknown name gives 0.
            r.Birim = Convert.ToString(row.Cells["birim"].Value)?.Trim() ?? "";
            var depoAd = Convert.ToString(row.Cells["depo"].Value);
            r.SarfDepoId = _depolar.FirstOrDefault(d => d.Ad == depoAd)?.Id ?? 0;
        }
        return true;
    }

    private void ReceteToplamGuncelle()
    {
        // Sums miktar × birim maliyet over rows where both cells parse, skipping other rows and
        // ignoring fire. For example, rows 0.25 × 40 and 2 × 3 give 16, which is shown with two
        // decimals.
        decimal toplam = 0;
        foreach (DataGridViewRow row in _recete.Rows)
            if (decimal.TryParse(Convert.ToString(row.Cells["miktar"].Value), NumberStyles.Number, Tr, out var m)
                && decimal.TryParse(Convert.ToString(row.Cells["bmaliyet"].Value), NumberStyles.Number, Tr, out var b))
                toplam += m * b;
        _receteToplam.Text = $"{_recete.Rows.Count} malzeme   ·   Reçete maliyeti {toplam.ToString("N2", Tr)} ₺";
    }

    protected override bool Kaydet()
    {
        // Checks run in order and stop at the first failure. Nothing is written to the card until
        // the recipe grid and addon prices have also passed.
        if (_kodu.Text.Trim().Length == 0) { Uyar("Ürün kodu boş olamaz.", _kodu); return false; }
        if (_adi.Text.Trim().Length == 0) { Uyar("Ürün adı boş olamaz.", _adi); return false; }
        if (_grup.SelectedItem is not MenuGrupTanim grup) { Uyar("Menü grubu seçin (önce Menü Grupları'ndan tanımlayın).", _grup); return false; }
        if (!Oku(_fiyat, "Satış fiyatı", out var fiyat) || !Oku(_yarim, "Yarım porsiyon", out var yarim) || !Oku(_duble, "Duble porsiyon", out var duble)
            || !Oku(_satisKdv, "Satış KDV", out var skdv) || !Oku(_alisKdv, "Alış KDV", out var akdv) || !Oku(_maliyet, "Maliyet", out var maliyet)
            || !Oku(_pisSure, "Pişirme süre", out var pisSure) || !Oku(_pisSicak, "Pişirme sıcaklık", out var pisSicak)
            || !Oku(_sunSure, "Sunum süre", out var sunSure) || !Oku(_sunSicak, "Sunum sıcaklık", out var sunSicak)
            || !Oku(_sogSure, "Soğutma süre", out var sogSure) || !Oku(_sogSicak, "Soğutma sıcaklık", out var sogSicak)
            || !Oku(_sakSure, "Saklama süre", out var sakSure) || !Oku(_sakSicak, "Saklama sıcaklık", out var sakSicak)
            || !Oku(_kalori, "Kalori", out var kalori)) return false;
        // ekFiyat[i] is price i + 2, matching the layout on the prices tab.
        var ekFiyat = new decimal[4];
        for (int i = 0; i < 4; i++) if (!Oku(_fiyatlar[i], $"Satış fiyatı {i + 2}", out ekFiyat[i])) return false;
        if (!ReceteOku()) return false;
        // Only ticked addon rows are collected. An empty override maps the id to null, and a valid
        // non-negative number maps it to that price. A check cell whose value is not exactly true
        // counts as unlinked.
        var baglar = new Dictionary<int, decimal?>();
        foreach (DataGridViewRow row in _ilave.Rows)
        {
            if (row.Tag is not int ekId || row.Cells["sec"].Value is not true) continue;
            var ozel = Convert.ToString(row.Cells["ozel"].Value)?.Trim() ?? "";
            if (ozel.Length == 0) { baglar[ekId] = null; continue; }
            if (!decimal.TryParse(ozel, NumberStyles.Number, Tr, out var of) || of < 0) { Uyar($"İlave fiyatı geçersiz: {row.Cells["ozellik"].Value}"); return false; }
            baglar[ekId] = of;
        }

        // For an edit this is _u itself, so the loaded instance receives the new values.
        var u = _u ?? new MenuUrunKart();
        u.Kodu = _kodu.Text.Trim(); u.SiraNo = _siraNo.Text.Trim(); u.Adi = _adi.Text.Trim(); u.Birim = _birim.Text.Trim(); u.Barkod = _barkod.Text.Trim();
        // PosTuru is stored as the 1-based list index, the reverse of the mapping in Yukle.
        u.GrupId = grup.Id; u.GrupAdi = grup.Adi; u.PosTuru = (_posTuru.SelectedIndex + 1).ToString();
        // The none entry is not a PosYaziciTanim, so it saves as 0. Likewise, none in the ÖKC list
        // saves an empty code.
        u.SipYazici1Id = (_yaz1.SelectedItem as PosYaziciTanim)?.Id ?? 0;
        u.SipYazici2Id = (_yaz2.SelectedItem as PosYaziciTanim)?.Id ?? 0;
        u.GelirGrubuKodu = (_okc.SelectedItem as TanimUi.OkcOge)?.Kisim.Kodu ?? "";
        u.Fiyat = fiyat; u.Doviz = _doviz.Text; u.KdvDahil = _kdvDahil.Checked; u.YarimFiyat = yarim; u.DubleFiyat = duble;
        u.SatisKdv = skdv; u.AlisKdv = akdv; u.Maliyet = maliyet;
        u.ETerazi = _eTerazi.Checked; u.KgSatilir = _kg.Checked; u.PersoneleSatilmaz = _personel.Checked; u.FavoriListeyeAl = _favori.Checked;
        u.FaturaIleSatilir = _fatura.Checked; u.HappyHourUygulanir = _happy.Checked;
        (u.Fiyat2, u.Fiyat3, u.Fiyat4, u.Fiyat5) = (ekFiyat[0], ekFiyat[1], ekFiyat[2], ekFiyat[3]);
        (u.Doviz2, u.Doviz3, u.Doviz4, u.Doviz5) = (_dovizler[0].Text, _dovizler[1].Text, _dovizler[2].Text, _dovizler[3].Text);
        (u.KdvDahil2, u.KdvDahil3, u.KdvDahil4, u.KdvDahil5) = (_kdvler[0].Checked, _kdvler[1].Checked, _kdvler[2].Checked, _kdvler[3].Checked);
        // Keeps the ids of the ticked allergens.
        u.AlerjenIdler = _alerjen.CheckedItems.Cast<AlerjenTanim>().Select(a => a.Id).ToList();
        u.IngilizceAdi = _ing.Text; u.AlmancaAdi = _alm.Text; u.RuscaAdi = _rus.Text; u.ArapcaAdi = _arp.Text;
        u.PisirmeMetod = _pisMetod.Text; u.PisirmeSure = pisSure; u.PisirmeSicaklik = pisSicak; u.SunumSure = sunSure; u.SunumSicaklik = sunSicak;
        u.SogutmaSure = sogSure; u.SogutmaSicaklik = sogSicak; u.SaklamaSure = sakSure; u.SaklamaSicaklik = sakSicak; u.Kalori = kalori;
        u.Hazirlanis = _hazirlanis.Text.Trim();

        // The id returned here, not u.Id, keys the recipe and addon saves below.
        int id = RestoranTanimServis.MenuUrunKaydet(u);
        // Reçetesiz üründe reçete yazılmaz: ReceteKaydet maliyeti reçete toplamına çektiğinden elle girilen maliyet korunur.
        if (_receteSatirlari.Count > 0 || RestoranTanimServis.ReceteGetir(id).Count > 0)
            RestoranTanimServis.ReceteKaydet(id, _receteSatirlari);
        // Saves the ticked links from baglar under that id, passing the product name along.
        RestoranTanimServis.UrunIlaveBaglariKaydet(id, u.Adi, baglar);
        return true;
    }
}
