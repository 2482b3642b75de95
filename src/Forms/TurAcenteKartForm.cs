/*
 * Edits one tour agency record in a card dialog: Govde places every field on a fixed two-column
 * grid, Yukle fills the lookup combos and then copies an existing agency's values into them, and
 * Kaydet validates the title and passes every field to TurAcenteServis.AcenteKaydet. A null agency
 * means a new record, for which each combo starts at its first item. When no account is chosen and
 * "Cari İşle" is checked, saving first offers to create a current-account card through
 * Satis.CariServis and links its id. The price-tariff button opens its list only for an agency
 * that has already been saved.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Tur;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// 10.2.2 Acenta Kartı. Acentanın bütün bilgisi — kimlik, ünvan, iletişim,
/// adres, vergi, kredi ve firma bilgileri.
///
/// Hesap alanı gerçek bir Cari Kart seçimidir: yalnız cari hesap türlerinden;
/// seçilmezse «yeni cari kart aç» diye sorar.
/// </summary>
public sealed class TurAcenteKartForm : BaseKartForm
{
    /// <summary>
    /// Null means a new record; this drives the title, the id 0 sent on save, which agencies are
    /// offered as parent, and whether the tariff button opens its list.
    /// </summary>
    private readonly TurAcente? _a;
    protected override string EkranBaslik => _a != null ? "Tur Acentesi Düzelt" : "Yeni Tur Acentesi";

    /// <summary>
    /// Controls are created once per form instance; Govde only positions them, and Yukle and Kaydet
    /// read and write them directly.
    /// </summary>
    private readonly TextBox _ozelKod = TanimUi.Kutu(140), _kodu = TanimUi.Kutu(220), _unvani = TanimUi.Kutu(600);
    private readonly TextBox _yetkili = TanimUi.Kutu(140), _rehber = TanimUi.Kutu(220);
    private readonly TextBox _tel = TanimUi.Kutu(140), _cepTel = TanimUi.Kutu(220), _fax = TanimUi.Kutu(140), _web = TanimUi.Kutu(220);
    private readonly TextBox _adres = TanimUi.Kutu(600), _adres2 = TanimUi.Kutu(600);
    private readonly TextBox _il = TanimUi.Kutu(140), _ilce = TanimUi.Kutu(220);
    private readonly ComboBox _belde = TanimUi.Combo(140);
    private readonly ComboBox _anaAcenta = TanimUi.Combo(220);   // 10.2.1 subeAcentaId
    private readonly TextBox _vd = TanimUi.Kutu(140), _vdno = TanimUi.Kutu(220);
    private readonly TextBox _email = TanimUi.Kutu(140);
    private readonly ComboBox _dvz = TanimUi.Combo(220);
    private readonly ComboBox _odemeYontemi = TanimUi.Combo(140);
    private readonly TextBox _kullaniciKodu = TanimUi.Kutu(140), _kullaniciSifre = TanimUi.Kutu(220);
    /// <summary>
    /// Aktif and Cari İşle start checked for a new agency; Cari İşle also decides in HesapIdCoz
    /// whether a missing account triggers the create-card prompt.
    /// </summary>
    private readonly CheckBox _aktif = new() { Text = "Aktif", Checked = true, AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f) };
    private readonly CheckBox _prFiyat = new() { Text = "Program Fiyatı Kullan", AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f) };
    private readonly CheckBox _cariIsle = new() { Text = "Cari İşle", Checked = true, AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f) };
    private readonly CheckBox _faturaKesme = new() { Text = "Fatura Kesme", AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f) };
    private readonly CheckBox _kurTarihi = new() { Text = "Kur Tarihi", AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f) };
    /// <summary>
    /// Holds TurLookupServis.HesapOgesi items; index 0 is a placeholder with Id 0 meaning no
    /// account.
    /// </summary>
    private readonly ComboBox _hesap = TanimUi.Combo(460);
    private readonly PosButton _fiyatTarifesi = new() { Text = "Fiyat Tarifesi…", Size = new Size(130, 26), Renk = UiTema.Vurgu };

    /// <summary>
    /// Rows run down to Y(14) = 530, so the 760x700 client area leaves room below the last row.
    /// </summary>
    public TurAcenteKartForm(TurAcente? a) { _a = a; ClientSize = new Size(760, 700); }

    protected override Control Govde()
    {
        // Row r starts at 26 + 36·r, e.g. row 14 → 530; left labels sit at x 20 with inputs at
        // 140, right labels at 430 with inputs at 520.
        int Y(int r) => 26 + r * 36;
        var c = new GroupBox
        {
            Dock = DockStyle.Fill,
            Text = "Acente Bilgileri",
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Padding = new Padding(10),
            BackColor = UiTema.Panel,
        };
        c.Controls.Add(Etiket("Özel Kod", 20, Y(0))); Yerlestir(c, _ozelKod, 140, Y(0));
        c.Controls.Add(Etiket("Acente Kodu", 430, Y(0))); Yerlestir(c, _kodu, 520, Y(0));
        c.Controls.Add(Etiket("Ünvanı", 20, Y(1))); Yerlestir(c, _unvani, 140, Y(1));

        c.Controls.Add(Etiket("Yetkili", 20, Y(2))); Yerlestir(c, _yetkili, 140, Y(2));
        c.Controls.Add(Etiket("Rehber", 430, Y(2))); Yerlestir(c, _rehber, 520, Y(2));

        c.Controls.Add(Etiket("Telefon", 20, Y(3))); Yerlestir(c, _tel, 140, Y(3));
        c.Controls.Add(Etiket("Cep Tel", 430, Y(3))); Yerlestir(c, _cepTel, 520, Y(3));
        c.Controls.Add(Etiket("Fax", 20, Y(4))); Yerlestir(c, _fax, 140, Y(4));
        c.Controls.Add(Etiket("Web", 430, Y(4))); Yerlestir(c, _web, 520, Y(4));

        c.Controls.Add(Etiket("Adres", 20, Y(5))); Yerlestir(c, _adres, 140, Y(5));
        c.Controls.Add(Etiket("Adres 2", 20, Y(6))); Yerlestir(c, _adres2, 140, Y(6));
        c.Controls.Add(Etiket("İl", 20, Y(7))); Yerlestir(c, _il, 140, Y(7));
        c.Controls.Add(Etiket("İlçe", 430, Y(7))); Yerlestir(c, _ilce, 520, Y(7));
        c.Controls.Add(Etiket("Belde", 20, Y(8))); Yerlestir(c, _belde, 140, Y(8));
        c.Controls.Add(Etiket("Ana Acente", 430, Y(8))); Yerlestir(c, _anaAcenta, 520, Y(8));

        c.Controls.Add(Etiket("Vergi Dairesi", 20, Y(9))); Yerlestir(c, _vd, 140, Y(9));
        c.Controls.Add(Etiket("Vergi No", 430, Y(9))); Yerlestir(c, _vdno, 520, Y(9));
        c.Controls.Add(Etiket("E-Posta", 20, Y(10))); Yerlestir(c, _email, 140, Y(10));
        c.Controls.Add(Etiket("Döviz", 430, Y(10))); Yerlestir(c, _dvz, 520, Y(10));
        c.Controls.Add(Etiket("Ödeme Yöntemi", 20, Y(11))); Yerlestir(c, _odemeYontemi, 140, Y(11));

        c.Controls.Add(Etiket("Kul. Kodu", 20, Y(12))); Yerlestir(c, _kullaniciKodu, 140, Y(12));
        c.Controls.Add(Etiket("Kul. Şifre", 430, Y(12))); Yerlestir(c, _kullaniciSifre, 520, Y(12));
        // 10.2.1 prFiyati / cariIsle / faturaKesme / kurTarihi / aktif.
        _aktif.Location = new Point(20, Y(13) + 3); c.Controls.Add(_aktif);
        _prFiyat.Location = new Point(110, Y(13) + 3); c.Controls.Add(_prFiyat);
        _cariIsle.Location = new Point(300, Y(13) + 3); c.Controls.Add(_cariIsle);
        _faturaKesme.Location = new Point(420, Y(13) + 3); c.Controls.Add(_faturaKesme);
        _kurTarihi.Location = new Point(570, Y(13) + 3); c.Controls.Add(_kurTarihi);

        c.Controls.Add(Etiket("Hesap", 20, Y(14)));
        Yerlestir(c, _hesap, 140, Y(14));
        // Placed right of the 460-wide account combo, which ends at x 600, and raised 2 px to line
        // up with it.
        _fiyatTarifesi.Location = new Point(610, Y(14) - 2);
        c.Controls.Add(_fiyatTarifesi);
        _fiyatTarifesi.Click += (_, _) =>
        {
            // Önce acente kayıtlı olmalı; yeni formdaki fiyatı henüz bir tarifeye bağlanamaz.
            if (_a == null)
            {
                Uyar("Fiyat tarifesi eklemeden önce acenteyi bir kez kaydedin.");
                return;
            }
            // Passes the saved id with the current trimmed title text, which may already be edited
            // but not yet saved; the dialog is modal and disposed on exit.
            using var f = new TurAcenteFiyatListForm(_a.Id, _unvani.Text.Trim());
            f.ShowDialog(this);
        };

        return c;
    }

    /// <summary>Beldeler + Aktif Cari listesiyle. Sonra acente verisini bağlar.</summary>
    protected override void Yukle()
    {
        // Only active localities are listed, so a saved locality that is not active is not found
        // below and the first item is selected in its place.
        foreach (var b in TurBeldeServis.Beldeler(Common.KayitDurum.Aktif))
            _belde.Items.Add(new BeldeOgesi(b.Id, b.BeldeAdi));

        // İlk giren «(üst acente yok)» — ana acentesiz kayıt buna düşer.
        _anaAcenta.Items.Add(new AcenteOgesi(0, "(Ana acente yok)"));
        foreach (var a in TurLookupServis.Acenteler())
        {
            // Acentenin kendisini üst olarak seçtirmek anlamsız (kendine bağlanmaz).
            if (_a == null || a.Id != _a.Id)
                _anaAcenta.Items.Add(new AcenteOgesi(a.Id, a.Unvani));
        }

        // Fixed value lists; a stored currency or payment method not in them falls back to index 0
        // when an existing record is loaded.
        _dvz.Items.AddRange(new object[] { "TL", "USD", "EUR", "GBP" });
        _odemeYontemi.Items.AddRange(new object[] { "PEŞİN", "KREDİ" });

        // Yalnız cari hesap türleri; 0 = «hesap yok, isterse otomatik açılır».
        _hesap.Items.Add(new TurLookupServis.HesapOgesi(0, "", "(Hesap yok — otomatik açılabilir)"));
        foreach (var h in TurLookupServis.Hesaplar()) _hesap.Items.Add(h);

        // The locality list may be empty, so only it is guarded; the other three combos always
        // have at least one item here.
        if (_a == null)
        {
            if (_belde.Items.Count > 0) _belde.SelectedIndex = 0;
            _anaAcenta.SelectedIndex = 0;
            _dvz.SelectedIndex = 0; _odemeYontemi.SelectedIndex = 0;
            _hesap.SelectedIndex = 0;
            return;
        }

        // Copies every text and flag field; combo selections are matched afterwards because they
        // depend on the items added above.
        _ozelKod.Text = _a.OzelKod; _kodu.Text = _a.Kodu; _unvani.Text = _a.Unvani;
        _yetkili.Text = _a.Yetkili; _rehber.Text = _a.Rehber;
        _tel.Text = _a.Tel; _cepTel.Text = _a.CepTel; _fax.Text = _a.Fax; _web.Text = _a.Web;
        _adres.Text = _a.Adres; _adres2.Text = _a.Adres2; _il.Text = _a.Il; _ilce.Text = _a.Ilce;
        _vd.Text = _a.Vd; _vdno.Text = _a.VdNo; _email.Text = _a.Email;
        _kullaniciKodu.Text = _a.KullaniciKodu; _kullaniciSifre.Text = _a.KullaniciSifre;
        _aktif.Checked = _a.Aktif; _prFiyat.Checked = _a.PrFiyatiKullan;
        _cariIsle.Checked = _a.CariIsle; _faturaKesme.Checked = _a.FaturaKesme; _kurTarihi.Checked = _a.KurTarihi;

        // Matches by Id; every item is a BeldeOgesi, so the cast in the loop holds.
        foreach (BeldeOgesi o in _belde.Items) if (o.Id == _a.BeldeId) { _belde.SelectedItem = o; break; }
        if (_belde.SelectedItem == null && _belde.Items.Count > 0) _belde.SelectedIndex = 0;

        // An AnaAcentaId of 0 matches the placeholder added first.
        foreach (AcenteOgesi o in _anaAcenta.Items) if (o.Id == _a.AnaAcentaId) { _anaAcenta.SelectedItem = o; break; }
        if (_anaAcenta.SelectedItem == null) _anaAcenta.SelectedIndex = 0;   // Yoksa ilk seçenek (üst yok)

        // IndexOf compares the stored string with the list entries; -1 (e.g. an unlisted code)
        // selects the first entry, "TL".
        int dvzIdx = _dvz.Items.IndexOf(_a.Dvz); _dvz.SelectedIndex = dvzIdx >= 0 ? dvzIdx : 0;
        int odemeIdx = _odemeYontemi.Items.IndexOf(_a.OdemeYontemi); _odemeYontemi.SelectedIndex = odemeIdx >= 0 ? odemeIdx : 0;
        // A HesapId of 0, or an id no longer listed, ends up on the placeholder.
        foreach (TurLookupServis.HesapOgesi o in _hesap.Items) if (o.Id == _a.HesapId) { _hesap.SelectedItem = o; break; }
        if (_hesap.SelectedItem == null) _hesap.SelectedIndex = 0;
    }

    protected override bool Kaydet()
    {
        // The trimmed title is checked, saved and reused as the title of any new current-account
        // card.
        var unvani = _unvani.Text.Trim();
        if (unvani.Length == 0) { Uyar("Ünvan boş olamaz.", _unvani); return false; }

        // No selection yields 0, the same value as the parent-agency placeholder.
        int beldeId = (_belde.SelectedItem as BeldeOgesi)?.Id ?? 0;
        int anaAcentaId = (_anaAcenta.SelectedItem as AcenteOgesi)?.Id ?? 0;
        // Runs before the try block, so any prompt or card creation happens before AcenteKaydet is
        // called.
        int hesapId = HesapIdCoz(unvani);

        try
        {
            // Id 0 is sent for a new record; currency and payment method are taken from the combo
            // text, and the other text fields are passed untrimmed.
            TurAcenteServis.AcenteKaydet(_a?.Id ?? 0, anaAcentaId, _ozelKod.Text, _kodu.Text, unvani, _yetkili.Text,
                _adres.Text, _adres2.Text, _tel.Text, _cepTel.Text, _fax.Text, _il.Text, _ilce.Text, beldeId, hesapId,
                _vd.Text, _vdno.Text, _email.Text, _web.Text, _dvz.Text, _odemeYontemi.Text,
                _prFiyat.Checked, _cariIsle.Checked, _faturaKesme.Checked, _kurTarihi.Checked,
                _rehber.Text, _kullaniciKodu.Text, _kullaniciSifre.Text, _aktif.Checked);
        }
        catch (Exception ex) { Uyar(ex.Message, _unvani); return false; }
        // False is returned for an empty title or a thrown save error, after a warning has been
        // shown.
        return true;
    }

    /// <summary>
    /// Hesap seçilmemişse ve «Cari İşle» açıksa: önce sor; izin verilirse Cari
    /// Kart'ı az ayrıntıyla aç ve seç. Vazgeçilirse ya da açılamazsa 0 döner.
    /// </summary>
    private int HesapIdCoz(string unvani)
    {
        // The placeholder and an empty selection both give 0.
        int secili = (_hesap.SelectedItem as TurLookupServis.HesapOgesi)?.Id ?? 0;
        // An account already chosen is kept, and with Cari İşle off no card is created and 0 is
        // returned.
        if (secili > 0 || !_cariIsle.Checked) return secili;

        // Declining returns 0; Kaydet still saves the agency, just without an account link.
        if (!Mesaj.Onay(this,
            $"“{unvani}” için bir cari hesap seçilmedi.\n\n" +
            "Otomatik yeni bir Cari Kart açılsın mı?\n" +
            "(Hayır derseniz acente yine kaydedilir, yalnız cariye bağlanmaz.)", "CyvoDor"))
            return 0;

        // Cari açmayı Satış'ın CariServis'i yapıyor. Buradan yalnız temel bilgilerini
        // geçiriyoruz; tam ayrıntı Cari Kart'tan sonra düzeltilebilir.
        try
        {
            // The same value 120 is passed both to YeniKod and as HesapTipId; the currency falls
            // back to "TL" when the combo text is blank.
            var hesapId = Satis.CariServis.Ekle(new Satis.CariSatir
            {
                Kodu = Satis.CariServis.YeniKod(120),
                Unvan = unvani,
                Adres = _adres.Text.Trim(),
                Email = _email.Text.Trim(),
                Yetkili = _yetkili.Text.Trim(),
                HesapTipId = 120,
                Aktif = true,
                Doviz = string.IsNullOrWhiteSpace(_dvz.Text) ? "TL" : _dvz.Text,
            });
            // A non-positive id is turned into an exception so it takes the same warning path as a
            // thrown error.
            if (hesapId <= 0) throw new Exception("Cari kart oluşturulamadı.");
            return hesapId;
        }
        catch (Exception ex)
        {
            // On failure the agency is still saved by Kaydet, with account id 0.
            Uyar("Cari kart açılamadı:\n" + ex.Message);
            return 0;
        }
    }

    // ------------------------- Yardımcılar -------------------------

    private static Label Etiket(string t, int x, int y) => new()
    {
        Text = t,
        AutoSize = true,
        ForeColor = UiTema.Metin,
        Font = new Font("Segoe UI", 9.5f),
        Location = new Point(x, y + 4),
    };

    /// <summary>
    /// Sets the position before adding the control to its container.
    /// </summary>
    private static void Yerlestir(Control kap, Control c, int x, int y)
    {
        c.Location = new Point(x, y);
        kap.Controls.Add(c);
    }

    /// <summary>
    /// ToString returns Ad so the combo shows the name, while the Id is what gets saved.
    /// </summary>
    private sealed record BeldeOgesi(int Id, string Ad) { public override string ToString() => Ad; }
    private sealed record AcenteOgesi(int Id, string Ad) { public override string ToString() => Ad; }
}
