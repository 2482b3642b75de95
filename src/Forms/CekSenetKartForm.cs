/*
 * Creates or edits a cheque or promissory note and saves it through CekSenetServis.Kaydet. Yukle
 * fills the type, entry status, currency and cheque-book number lists. It then loads an existing
 * record or applies the prefill values to a new one, and copies the record into the controls. Only
 * after that does it attach the change handlers, so loading never triggers them. The account
 * pickers store their choices in _hesap and _cekHesap. Kaydet validates the selections and
 * amounts, writes every field back into _c and saves it. For the user's own cheques, choosing a
 * number from a cheque book fills the number, bank and cheque-account fields.
 */
using System.Globalization;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Çek / senet kartı: giriş durumu (alınan çek, portföye geri alınan, verilen çek…), cari hesap,
/// çek portföy hesabı, vade, tutar, banka ve kendi çekimizde karneden çek no. Kayıt giriş
/// muhasebe fişini de yazar (<see cref="CekSenetServis.Kaydet"/>).
/// </summary>
public sealed class CekSenetKartForm : BaseKartForm
{
    private readonly int _cekId;
    /// <summary>
    /// The prefill is used only when no existing id is given.
    /// </summary>
    private readonly CekOnDoldur? _on;
    /// <summary>
    /// The record starts empty, so a new card still has default values to copy into the controls.
    /// </summary>
    private CekKayit _c = new();
    private FisHesap? _hesap, _cekHesap;

    protected override string EkranBaslik => _cekId > 0 ? "Çek / Senet — " + _c.CekNo : "Yeni Çek / Senet";

    private readonly ComboBox _tur = TanimUi.Combo(220), _durum = TanimUi.Combo(320), _doviz = TanimUi.Combo(90), _cekNo = TanimUi.Combo(220);
    private readonly TextBox _hesapKutu = new() { ReadOnly = true, BackColor = UiTema.KutuZemin, Size = new(300, 26) };
    private readonly TextBox _cekHesapKutu = new() { ReadOnly = true, BackColor = UiTema.KutuZemin, Size = new(300, 26) };
    private readonly TextBox _no = TanimUi.Kutu(220), _banka = TanimUi.Kutu(220), _sube = TanimUi.Kutu(160), _sehir = TanimUi.Kutu(160),
        _tutar = TanimUi.Kutu(140), _tl = TanimUi.Kutu(140), _ilkSahibi = TanimUi.Kutu(300), _teslimEden = TanimUi.Kutu(220),
        _teslimAlan = TanimUi.Kutu(220), _notlar = TanimUi.Kutu(420);
    private readonly DateTimePicker _vade = new() { Format = DateTimePickerFormat.Short, Size = new(140, 26) };
    private readonly DateTimePicker _teslim = new() { Format = DateTimePickerFormat.Short, Size = new(140, 26) };

    public CekSenetKartForm(int cekId) : this(cekId, null) { }

    /// <param name="on">Yeni kayıtta önceden doldurulacak cari ve tutar.</param>
    public CekSenetKartForm(int cekId, CekOnDoldur? on)
    {
        _cekId = cekId;
        _on = on;
        ClientSize = new Size(720, 760);
    }

    /// <summary>
    /// This is true for cheque types with a negative id. With nothing selected, the comparison
    /// against null is false.
    /// </summary>
    private bool KendiCekimiz => (_tur.SelectedItem as CekTuru)?.CekTurId < 0;

    protected override Control Govde()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16), AutoScroll = true };
        TanimUi.Satir(p, "Çek Türü", _tur, 0);
        TanimUi.Satir(p, "Giriş Durumu", _durum, 1);
        // A cancelled picker leaves the previous account and its text unchanged.
        TanimUi.Satir(p, "Cari Hesap", Secici(_hesapKutu, () => { var h = CariIslemForm.HesapSecDialog.Sec(this); if (h != null) { _hesap = h; _hesapKutu.Text = h.Kodu + " — " + h.Ad; } }), 2);
        TanimUi.Satir(p, "Çek Hesabı", Secici(_cekHesapKutu, () => { var h = CariIslemForm.HesapSecDialog.Sec(this); if (h != null) { _cekHesap = h; _cekHesapKutu.Text = h.Kodu + " — " + h.Ad; } }), 3);
        TanimUi.Satir(p, "Çek / Senet No", _no, 4);
        TanimUi.Satir(p, "Karneden No", _cekNo, 5);
        TanimUi.Satir(p, "Vade", _vade, 6);
        TanimUi.Satir(p, "Teslim Tarihi", _teslim, 7);
        TanimUi.Satir(p, "Döviz / Tutar", Yan(_doviz, _tutar), 8);
        TanimUi.Satir(p, "TL Tutar", _tl, 9);
        TanimUi.Satir(p, "Banka", _banka, 10);
        TanimUi.Satir(p, "Şube / Şehir", Yan(_sube, _sehir), 11);
        TanimUi.Satir(p, "İlk Sahibi", _ilkSahibi, 12);
        TanimUi.Satir(p, "Teslim Eden / Alan", Yan(_teslimEden, _teslimAlan), 13);
        TanimUi.Satir(p, "Notlar", _notlar, 14);
        return p;
    }

    private static Control Yan(Control a, Control b)
    {
        // Places two controls side by side without wrapping. The margins are reset so the pair
        // lines up with single-control rows.
        var f = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Height = 28, Margin = new Padding(0) };
        a.Margin = new Padding(0, 0, 8, 0); b.Margin = new Padding(0);
        f.Controls.Add(a); f.Controls.Add(b);
        return f;
    }

    private static Control Secici(TextBox kutu, Action sec)
    {
        var b = new PosButton { Text = "Seç…", Width = 70, Height = 26, Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Yaricap = 6 };
        b.Click += (_, _) => sec();
        return Yan(kutu, b);
    }

    protected override void Yukle()
    {
        _tur.Items.AddRange(CekTuruKatalogu.Turler);
        foreach (var t in MuhasebeFisTuruKatalogu.Turler)
            if (MuhasebeFisTuruKatalogu.CekDurumGrubu(t.FisTurId) is "Giriş" or "Çıkış") _durum.Items.Add(t);
        _doviz.Items.AddRange(new object[] { "TL", "USD", "EUR", "GBP" });
        // Index 0 is the "not from a book" choice, which Kaydet stores as no book number.
        _cekNo.Items.Add("(karneden değil)");
        foreach (CekNoAday a in CekKarneServis.MusaitCekNolar()) _cekNo.Items.Add(a);

        if (_cekId > 0)
        {
            _c = CekSenetServis.Getir(_cekId) ?? throw new Exception($"Çek/senet #{_cekId} bulunamadı.");
            BaslikTazele();
            // The cheque's stored book number is added as its own entry, so the selection further
            // down can find it by DetayId.
            if (_c.CekNoId is > 0) _cekNo.Items.Add(new CekNoAday(_c.CekNoId.Value, "", _c.CekNo, 0, "", "", 0, _c.Banka, _c.BankaSube));
        }
        else if (_on != null)
        {
            _c.HesapId = _on.HesapId; _c.HesapKodu = _on.HesapKodu; _c.HesapAdi = _on.HesapAdi;
            _c.Tutar = _on.Tutar; _c.TlTutar = _on.Tutar;
        }
        // A type not in the catalogue falls back to the first entry.
        _tur.SelectedItem = _tur.Items.Cast<CekTuru>().FirstOrDefault(t => t.CekTurId == _c.CekTurId) ?? _tur.Items[0];
        _durum.SelectedItem = _durum.Items.Cast<MuhasebeFisTuru>().FirstOrDefault(t => t.FisTurId == _c.CekDurumId)
                              ?? _durum.Items.Cast<MuhasebeFisTuru>().First(t => t.FisTurId == (_c.CekTurId < 0 ? 31 : 21));
        // The picker results are rebuilt from the stored codes and names, so an unchanged record
        // saves the same accounts.
        if (_c.HesapId > 0) { _hesap = new FisHesap(_c.HesapId, _c.HesapKodu, _c.HesapAdi, _c.Doviz); _hesapKutu.Text = _c.HesapKodu + " — " + _c.HesapAdi; }
        if (_c.CekHesapId > 0) { _cekHesap = new FisHesap(_c.CekHesapId, _c.CekHesapKodu, _c.CekHesapAdi, _c.Doviz); _cekHesapKutu.Text = _c.CekHesapKodu + " — " + _c.CekHesapAdi; }
        _no.Text = _c.CekNo;
        _cekNo.SelectedItem = _cekNo.Items.Cast<object>().FirstOrDefault(o => o is CekNoAday a && a.DetayId == _c.CekNoId) ?? _cekNo.Items[0];
        _vade.Value = _c.Vade;
        _teslim.Value = _c.TeslimTarihi;
        _doviz.SelectedItem = _doviz.Items.Cast<string>().FirstOrDefault(d => d == _c.Doviz) ?? "TL";
        // A zero amount shows as an empty box. The "0.##" format drops trailing zeros, e.g.
        // 1250.50 shows as "1250,5".
        _tutar.Text = _c.Tutar > 0 ? _c.Tutar.ToString("0.##", Tr) : "";
        _tl.Text = _c.TlTutar > 0 ? _c.TlTutar.ToString("0.##", Tr) : "";
        _banka.Text = _c.Banka; _sube.Text = _c.BankaSube; _sehir.Text = _c.Sehir;
        _ilkSahibi.Text = _c.IlkSahibi; _teslimEden.Text = _c.TeslimEden; _teslimAlan.Text = _c.TeslimAlan; _notlar.Text = _c.Notlar;

        // In TL, the TL amount mirrors the typed amount on every keystroke.
        _tutar.TextChanged += (_, _) => { if ((_doviz.SelectedItem as string) == "TL") _tl.Text = _tutar.Text; };
        // A foreign currency unlocks the TL box for the converted amount. Switching back to TL
        // locks the box again and copies the amount into it.
        _doviz.SelectedIndexChanged += (_, _) => { _tl.ReadOnly = (_doviz.SelectedItem as string) == "TL"; if (_tl.ReadOnly) _tl.Text = _tutar.Text; };
        _tl.ReadOnly = (_doviz.SelectedItem as string) == "TL";
        // A number from a cheque book fills the number and bank fields of our own cheque.
        _cekNo.SelectedIndexChanged += (_, _) =>
        {
            // Entries without a bank account, including the "(karneden değil)" text entry, change
            // nothing.
            if (_cekNo.SelectedItem is not CekNoAday a || a.BankaHesapId <= 0) return;
            // The cheque number is the series and the number joined with no separator.
            _no.Text = a.Seri + a.CekNo; _banka.Text = a.BankaAdi; _sube.Text = a.BankaSube;
            _cekHesap = new FisHesap(a.BankaHesapId, a.BankaHesapKodu, a.BankaHesapAdi);
            _cekHesapKutu.Text = a.BankaHesapKodu + " — " + a.BankaHesapAdi;
        };
        // Book numbers can be chosen only for own cheques, and the box is re-enabled or disabled
        // on each type change.
        _tur.SelectedIndexChanged += (_, _) => _cekNo.Enabled = KendiCekimiz;
        _cekNo.Enabled = KendiCekimiz;
    }

    /// <summary>
    /// A typed dot is turned into the decimal comma before parsing with Tr, e.g. "12.5" becomes
    /// "12,5", which gives 12.5. Anything unparseable counts as 0, which Kaydet rejects.
    /// </summary>
    private static decimal Say(TextBox t) =>
        decimal.TryParse(t.Text.Replace('.', ',').Trim(), NumberStyles.Any, Tr, out decimal v) ? v : 0m;

    protected override bool Kaydet()
    {
        if (_tur.SelectedItem is not CekTuru tur) { Uyar("Çek türü seçin.", _tur); return false; }
        if (_durum.SelectedItem is not MuhasebeFisTuru durum) { Uyar("Giriş durumu seçin.", _durum); return false; }
        if (_hesap == null) { Uyar("Cari hesap seçin."); return false; }
        if (_cekHesap == null) { Uyar("Çek hesabı seçin."); return false; }
        if (_no.Text.Trim().Length == 0) { Uyar("Çek / senet no girin.", _no); return false; }
        decimal tutar = Say(_tutar);
        if (tutar <= 0) { Uyar("Tutar girin.", _tutar); return false; }
        string doviz = _doviz.SelectedItem as string ?? "TL";
        // In TL the TL box is ignored and the TL amount equals the amount.
        decimal tl = doviz == "TL" ? tutar : Say(_tl);
        if (tl <= 0) { Uyar("TL tutarı girin.", _tl); return false; }

        _c.CekTurId = tur.CekTurId; _c.CekDurumId = durum.FisTurId;
        _c.HesapId = _hesap.HesapId; _c.HesapKodu = _hesap.Kodu; _c.HesapAdi = _hesap.Ad;
        _c.CekHesapId = _cekHesap.HesapId; _c.CekHesapKodu = _cekHesap.Kodu; _c.CekHesapAdi = _cekHesap.Ad;
        _c.CekNo = _no.Text.Trim();
        // A book number is kept only for own cheques that picked one; otherwise it is cleared to
        // null.
        _c.CekNoId = KendiCekimiz && _cekNo.SelectedItem is CekNoAday a ? a.DetayId : null;
        _c.Vade = _vade.Value.Date; _c.TeslimTarihi = _teslim.Value.Date;
        _c.Doviz = doviz; _c.Tutar = tutar; _c.TlTutar = tl;
        _c.Banka = _banka.Text.Trim(); _c.BankaSube = _sube.Text.Trim(); _c.Sehir = _sehir.Text.Trim();
        _c.IlkSahibi = _ilkSahibi.Text.Trim(); _c.TeslimEden = _teslimEden.Text.Trim(); _c.TeslimAlan = _teslimAlan.Text.Trim();
        _c.Notlar = _notlar.Text.Trim();
        CekSenetServis.Kaydet(_c);
        return true;
    }
}
