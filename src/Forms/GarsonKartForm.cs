/*
 * Edits one waiter/cashier record: its identity fields, department, bonus rate, delivery flag and
 * yes/no permissions. Govde builds the controls and creates one permission checkbox per entry of
 * the two permission tables. Yukle and Kaydet then loop over `_yetkiKutulari`, which is empty
 * until Govde has run. Each checkbox carries its table entry in `Tag`, so loading calls that
 * entry's getter and saving calls its setter, with no per-permission code.
 */
using ElmeMex.Masaustu.Satis;
namespace ElmeMex.Masaustu.Forms;

/// <summary>Garson / Kasiyer kartı — 26 yetki onay kutusu iki sütunlu.</summary>
public sealed class GarsonKartForm : BaseKartForm
{
    /// <summary>
    /// Null means a new record. Otherwise Kaydet writes the edits into this same instance before
    /// passing it to the service.
    /// </summary>
    private readonly GarsonTanim? _g;
    protected override string EkranBaslik => _g != null ? "Garson / Kasiyer Düzelt" : "Yeni Garson / Kasiyer";
    public GarsonKartForm(GarsonTanim? g) { _g = g; ClientSize = new Size(980, 560); }

    private readonly TextBox _kodu = TanimUi.Kutu(140), _adi = TanimUi.Kutu(280), _sifre = TanimUi.Kutu(140),
        _prim = TanimUi.Kutu(80), _telefon = TanimUi.Kutu(160);
    private readonly ComboBox _salon = TanimUi.Combo(280);
    private readonly CheckBox _paketci = new() { Text = "Paketçi", AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 10f) };
    /// <summary>
    /// Deger is the department code written to the record. ToString returns only Etiket, so the
    /// combo box shows the label.
    /// </summary>
    private sealed record SalonOge(string Deger, string Etiket) { public override string ToString() => Etiket; }

    /// <summary>
    /// Each entry pairs a checkbox label with a getter that reads one permission flag and a setter
    /// that writes it. Array order is the top-to-bottom order in the column.
    /// </summary>
    private readonly (string Etiket, Func<GarsonTanim, bool> Al, Action<GarsonTanim, bool> Ver)[] _solYetki =
    {
        ("İndirim Verebilir",          a => a.Indirim,        (b, v) => b.Indirim = v),
        ("Adisyon Yazdırabilir",       a => a.AdisyonYaz,     (b, v) => b.AdisyonYaz = v),
        ("Hesap Alabilir",             a => a.HesapAl,        (b, v) => b.HesapAl = v),
        ("Ödeme Silebilir",            a => a.OdemeSil,       (b, v) => b.OdemeSil = v),
        ("Ödeme Düzeltebilir",         a => a.OdemeDuzelt,    (b, v) => b.OdemeDuzelt = v),
        ("Gün Sonu Alabilir",          a => a.GunSonuAl,      (b, v) => b.GunSonuAl = v),
        ("Rapor Alabilir",             a => a.Raporlar,       (b, v) => b.Raporlar = v),
        ("Masa Aktarma Yapabilir",     a => a.MasaAktar,      (b, v) => b.MasaAktar = v),
        ("Yemek Sepeti İşlemleri",     a => a.YemekSepeti,    (b, v) => b.YemekSepeti = v),
        ("Yemek Sepeti Red Verebilir", a => a.YemekSepetiRed, (b, v) => b.YemekSepetiRed = v),
        ("Yemek Sepeti Kabul Edebilir",a => a.YemekSepetiKabul,(b, v) => b.YemekSepetiKabul = v),
        ("X Raporu Alabilir",          a => a.XRaporu,        (b, v) => b.XRaporu = v),
        ("Z Raporu Alabilir",          a => a.ZRaporu,        (b, v) => b.ZRaporu = v),
    };
    private readonly (string Etiket, Func<GarsonTanim, bool> Al, Action<GarsonTanim, bool> Ver)[] _sagYetki =
    {
        ("İade Yapabilir",                     a => a.Iade,            (b, v) => b.Iade = v),
        ("İşlem Menü Giriş Yapabilir",         a => a.IslemMenu,       (b, v) => b.IslemMenu = v),
        ("Kapanmış Adisyonları Görebilir",     a => a.AdisyonGor,      (b, v) => b.AdisyonGor = v),
        ("Kapanmış Adisyon Düzeltebilir",      a => a.AdisyonDuzelt,   (b, v) => b.AdisyonDuzelt = v),
        ("Kapanmış Adisyon Yazdırabilir",      a => a.AdisyonYazdir,   (b, v) => b.AdisyonYazdir = v),
        ("Renk Ayarları Değiştirebilir",       a => a.RenkSecenek,     (b, v) => b.RenkSecenek = v),
        ("Üye ve Cari Listesi Görebilir",      a => a.UyeCari,         (b, v) => b.UyeCari = v),
        ("Açık Hesap Satış Yapabilir",         a => a.AcikSatis,       (b, v) => b.AcikSatis = v),
        ("Ürün Fiyatlarını Değiştirebilir",    a => a.FiyatGuncelle,   (b, v) => b.FiyatGuncelle = v),
        ("Ürün Resimlerini Değiştirebilir",    a => a.ResimDegistir,   (b, v) => b.ResimDegistir = v),
        ("Miktar ve Sayım Yapabilir",          a => a.MiktarVeSayim,   (b, v) => b.MiktarVeSayim = v),
        ("Gün Sonu Yapabilir",                 a => a.GunKapatma,      (b, v) => b.GunKapatma = v),
        ("Günü Geri Alabilir",                 a => a.GunGeriAlma,     (b, v) => b.GunGeriAlma = v),
    };
    /// <summary>
    /// Govde fills this list, left column first and then right. Yukle and Kaydet read every box's
    /// permission through its Tag.
    /// </summary>
    private readonly List<CheckBox> _yetkiKutulari = new();

    protected override Control Govde()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        int y = 0;
        TanimUi.Satir(p, "Garson Kodu", _kodu, y++);
        TanimUi.Satir(p, "Garson Adı", _adi, y++);
        TanimUi.Satir(p, "Şifre", _sifre, y++);
        TanimUi.Satir(p, "Salon", _salon, y++);
        TanimUi.Satir(p, "Prim Oranı %", _prim, y++);
        TanimUi.Satir(p, "Telefon", _telefon, y++);
        _sifre.PasswordChar = '●';
        // After the six field rows y is 6, so the checkbox sits at 16 + 6*40 + 16 = 272.
        _paketci.Location = new Point(150, 16 + y * 40 + 16);
        p.Controls.Add(_paketci);

        // Uses the same y, placing the button at 16 + 240 + 62 = 318, below the Paketçi checkbox.
        var tumu = new PosButton { Text = "Tüm Yetkileri Ver", Renk = UiTema.Marka, UstMetin = Color.White,
            Size = new Size(180, 32), Location = new Point(16, 16 + y * 40 + 62), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        // Only ticks the boxes. The record itself changes only when Kaydet runs.
        tumu.Click += (_, __) => { foreach (var k in _yetkiKutulari) k.Checked = true; };
        p.Controls.Add(tumu);

        // Lays out one column at horizontal position x, 27 pixels apart. With 13 entries the last
        // box is at 16 + 12*27 = 340.
        void sg((string Etiket, Func<GarsonTanim, bool> Al, Action<GarsonTanim, bool> Ver)[] yetki, int x)
        {
            for (int i = 0; i < yetki.Length; i++)
            {
                // The whole tuple is stored in Tag so that Yukle and Kaydet can cast it back and
                // reach its getter and setter.
                var cb = new CheckBox { Text = yetki[i].Etiket, AutoSize = true, ForeColor = UiTema.Metin,
                    Font = new Font("Segoe UI", 9.5f), Location = new Point(x, 16 + i * 27), Tag = yetki[i] };
                _yetkiKutulari.Add(cb);
                p.Controls.Add(cb);
            }
        }
        sg(_solYetki, 470); sg(_sagYetki, 740);
        return p;
    }

    protected override void Yukle()
    {
        var deps = RestoranTanimServis.DepartmanlarSecim();
        // The first entry has an empty code and means all departments. A new record selects it by
        // default.
        _salon.Items.Add(new SalonOge("", "Tüm Departman"));
        foreach (var d in deps) _salon.Items.Add(new SalonOge(d.Kodu, d.Adi));
        if (_g == null) { _salon.SelectedIndex = 0; return; }
        _kodu.Text = _g.Kodu; _adi.Text = _g.Adi; _sifre.Text = _g.Sifre;
        // A bonus rate of zero or less shows an empty box. Kaydet turns an empty box back into 0.
        _prim.Text = _g.PrimOrani > 0 ? _g.PrimOrani.ToString(Tr) : "";
        _telefon.Text = _g.Telefon; _paketci.Checked = _g.Paketci;
        bool _bulundu = false;
        // Case-insensitive comparison, so a stored code that differs only in letter case still
        // selects the matching department.
        foreach (SalonOge o in _salon.Items)
            if (o.Deger.Equals(_g.DepKoduHam, StringComparison.OrdinalIgnoreCase)) { _salon.SelectedItem = o; _bulundu = true; break; }
        // If the stored code matches no listed department, an extra entry labelled with that code
        // is added and selected. Saving without touching the combo then keeps the original code.
        if (!_bulundu) { var o = new SalonOge(_g.DepKoduHam, "(Mevcut: " + _g.DepKoduHam + ")"); _salon.Items.Add(o); _salon.SelectedItem = o; }
        foreach (var cb in _yetkiKutulari)
            cb.Checked = ((ValueTuple<string, Func<GarsonTanim, bool>, Action<GarsonTanim, bool>>)cb.Tag!).Item2(_g);
    }

    protected override bool Kaydet()
    {
        // No selection leaves SelectedItem null, which fails the pattern and stops the save.
        if (_salon.SelectedItem is not SalonOge salon) { Uyar("Salon seçiniz.", _salon); return false; }
        decimal prim = 0;
        // Text that is non-empty after trimming must parse as a number using Tr's format, or the
        // save is refused. Empty text leaves prim at 0.
        if (_prim.Text.Trim().Length > 0 && !decimal.TryParse(_prim.Text.Trim(), System.Globalization.NumberStyles.Number, Tr, out prim))
        { Uyar("Prim oranı sayısal olmalı.", _prim); return false; }
        var g = _g ?? new GarsonTanim();
        g.Kodu = _kodu.Text; g.Adi = _adi.Text; g.Sifre = _sifre.Text; g.DepKoduHam = salon.Deger; g.PrimOrani = prim;
        g.Telefon = _telefon.Text; g.Paketci = _paketci.Checked;
        // Item3 is the setter, so every permission flag is overwritten with its checkbox state.
        foreach (var cb in _yetkiKutulari)
            ((ValueTuple<string, Func<GarsonTanim, bool>, Action<GarsonTanim, bool>>)cb.Tag!).Item3(g, cb.Checked);
        RestoranTanimServis.GarsonKaydet(g);
        return true;
    }
}
