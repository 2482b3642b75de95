/*
 * A card form for creating or editing one RestoranCari record. The constructor takes an existing
 * record or null. Govde lays the controls out on a fixed row grid, and Yukle copies the record
 * into the boxes. Kaydet validates the boxes, writes them back onto the record and passes it to
 * RestoranTanimServis.CariKaydet. The chosen accounting account is held in _seciliHesapId, which
 * Yukle, HesapSec, the ✕ button and Kaydet all share, and the numeric boxes use the Tr culture
 * both for display and for parsing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

public sealed class RestoranCariKartForm : BaseKartForm
{
    /// <summary>
    /// Null means a new card: it selects the heading text, and in Kaydet it decides between
    /// creating a new RestoranCari and changing the passed-in object in place.
    /// </summary>
    private readonly RestoranCari? _c;
    /// <summary>
    /// 0 means no account is linked. Yukle loads it from the record, HesapSec sets it, the ✕ button
    /// clears it, and Kaydet writes it to HesapId; the text in _hesapKutu is only for display.
    /// </summary>
    private int _seciliHesapId;
    private readonly TextBox _kodu = Kutu(180);
    /// <summary>
    /// Satış starts checked, so a new card defaults to the SATIS type. The three radio buttons
    /// share one FlowLayoutPanel parent, which makes them mutually exclusive.
    /// </summary>
    private readonly RadioButton _turSatis = new()
    { Text = "Satış", AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f), Checked = true };
    private readonly RadioButton _turOdenmez = new()
    { Text = "Ödenmez", AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f), Margin = new Padding(14, 0, 0, 0) };
    private readonly RadioButton _turPersonel = new()
    { Text = "Personel", AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f), Margin = new Padding(14, 0, 0, 0) };
    private readonly TextBox _unvan = Kutu(580),
        _adres = Kutu(580), _vd = Kutu(240), _vdNo = Kutu(200), _gsm = Kutu(240),
        _isTel = Kutu(200), _email = Kutu(240), _kartNo = Kutu(200), _klimiti = Kutu(240), _indOran = Kutu(200),
        _hesapKutu = Kutu(400), _gunlukLimit = Kutu(200), _haftalikLimit = Kutu(200), _aylikLimit = Kutu(200),
        _notlar = new TextBox { Multiline = true, BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 10f), BackColor = UiTema.KutuZemin, Size = new Size(580, 58) };

    protected override string EkranBaslik => _c != null ? "Üye / Cari Kart Düzelt" : "Yeni Üye / Cari Kart";

    public RestoranCariKartForm(RestoranCari? c)
    {
        _c = c;
        ClientSize = new Size(740, 682);
        _unvan.BackColor = Color.FromArgb(233, 250, 233);
    }

    protected override Control Govde()
    {
        // Row r sits at y = 26 + r * 36, so row 0 is at 26 and row 9 at 350. A left column starts
        // at x 20/140 and a right column at 430/520.
        int Y(int r) => 26 + r * 36;
        var f = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(10) };
        f.Controls.Add(Etiket("Cari Kodu", 20, Y(0))); Yerlestir(f, _kodu, 140, Y(0));
        f.Controls.Add(Etiket("Kart Türü", 430, Y(0)));
        var tureSecim = new FlowLayoutPanel { Location = new Point(520, Y(0)), Size = new Size(300, 26), WrapContents = false };
        tureSecim.Controls.Add(_turSatis);
        tureSecim.Controls.Add(_turOdenmez);
        tureSecim.Controls.Add(_turPersonel);
        f.Controls.Add(tureSecim);
        f.Controls.Add(Etiket("Ünvan / Ad", 20, Y(1))); Yerlestir(f, _unvan, 140, Y(1));    // BAK: geniş ("uzun olsun")
        f.Controls.Add(Etiket("Adres", 20, Y(2))); Yerlestir(f, _adres, 140, Y(2));         // BAK: geniş ("uzun olsun")
        f.Controls.Add(Etiket("Vergi Dairesi", 20, Y(3))); Yerlestir(f, _vd, 140, Y(3));
        f.Controls.Add(Etiket("Vergi No", 430, Y(3))); Yerlestir(f, _vdNo, 520, Y(3));
        f.Controls.Add(Etiket("GSM", 20, Y(4))); Yerlestir(f, _gsm, 140, Y(4));
        f.Controls.Add(Etiket("İş Tel", 430, Y(4))); Yerlestir(f, _isTel, 520, Y(4));
        f.Controls.Add(Etiket("Email", 20, Y(5))); Yerlestir(f, _email, 140, Y(5));
        f.Controls.Add(Etiket("Kart No", 430, Y(5))); Yerlestir(f, _kartNo, 520, Y(5));    // BAK: numara ("barkod" yazılmayacak)
        f.Controls.Add(Etiket("Yüklenen Bakiye", 20, Y(6))); Yerlestir(f, _klimiti, 140, Y(6));
        f.Controls.Add(Etiket("İndirim %", 430, Y(6))); Yerlestir(f, _indOran, 520, Y(6));
        f.Controls.Add(Etiket("Günlük Limit", 20, Y(7))); Yerlestir(f, _gunlukLimit, 140, Y(7));
        f.Controls.Add(Etiket("Haftalık Limit", 430, Y(7))); Yerlestir(f, _haftalikLimit, 520, Y(7));
        f.Controls.Add(Etiket("Aylık Limit", 20, Y(8))); Yerlestir(f, _aylikLimit, 140, Y(8));
        f.Controls.Add(Etiket("Muhasebe Hesabı", 20, Y(9)));
        // Read-only so the account can change only through the Seç… and ✕ buttons, which keeps the
        // shown text and _seciliHesapId in step.
        _hesapKutu.ReadOnly = true;
        _hesapKutu.BackColor = UiTema.Panel;
        Yerlestir(f, _hesapKutu, 140, Y(9));
        // The box at x 140 with width 400 ends at 540, so this button starts at 550 and ✕ follows
        // at 626 (550 + 70 + 6).
        var hesapSec = new Button
        {
            Text = "Seç…", Size = new Size(70, 26), Location = new Point(550, Y(9)),
            FlatStyle = FlatStyle.Flat, BackColor = UiTema.GriButon, ForeColor = UiTema.GriButonMetin
        };
        hesapSec.FlatAppearance.BorderColor = UiTema.Cizgi;
        hesapSec.Click += (_, _) => HesapSec();
        var hesapSil = new Button
        {
            Text = "✕", Size = new Size(32, 26), Location = new Point(626, Y(9)),
            FlatStyle = FlatStyle.Flat, BackColor = UiTema.GriButon, ForeColor = UiTema.GriButonMetin
        };
        hesapSil.FlatAppearance.BorderColor = UiTema.Cizgi;
        // Clears both the id and its display text, so Kaydet saves HesapId as 0.
        hesapSil.Click += (_, _) => { _seciliHesapId = 0; _hesapKutu.Text = ""; };
        f.Controls.Add(hesapSec);
        f.Controls.Add(hesapSil);
        f.Controls.Add(Etiket("Notlar", 20, Y(10))); Yerlestir(f, _notlar, 140, Y(10));
        return f;
    }

    private void HesapSec()
    {
        using var d = new OdemeForm.CariSecDialog(null);
        // If the dialog is cancelled or nothing is selected, the previously linked account stays
        // unchanged.
        if (d.ShowDialog(this) != DialogResult.OK || d.Secili == null) return;
        _seciliHesapId = d.Secili.HesapId;
        _hesapKutu.Text = d.Secili.Aciklama + " (" + d.Secili.Kodu + ")";
    }

    protected override void Yukle()
    {
        // A new card keeps its empty boxes and the default Satış type.
        if (_c == null) return;
        _kodu.Text = _c.Kodu; _unvan.Text = _c.Unvan; _adres.Text = _c.Adres;
        _vd.Text = _c.Vd; _vdNo.Text = _c.VdNo; _gsm.Text = _c.Gsm; _isTel.Text = _c.IsTel;
        _email.Text = _c.Email; _kartNo.Text = _c.KartNo;
        // A value of 0 or below is shown as an empty box, and Kaydet reads an empty box back as 0.
        _klimiti.Text = _c.Klimiti > 0 ? _c.Klimiti.ToString(Tr) : "";
        _indOran.Text = _c.IndOran > 0 ? _c.IndOran.ToString(Tr) : "";
        _gunlukLimit.Text = _c.GunlukLimit > 0 ? _c.GunlukLimit.ToString(Tr) : "";
        _haftalikLimit.Text = _c.HaftalikLimit > 0 ? _c.HaftalikLimit.ToString(Tr) : "";
        _aylikLimit.Text = _c.AylikLimit > 0 ? _c.AylikLimit.ToString(Tr) : "";
        _notlar.Text = _c.Notlar;
        _seciliHesapId = _c.HesapId;
        _hesapKutu.Text = _c.HesapId > 0 ? $"{_c.HesapAdi} (HESAPID:{_c.HesapId})" : "";
        // Any KartTuru other than ODENMEZ or PERSONEL, including null, falls back to Satış; Kaydet
        // then saves that card as SATIS.
        switch (_c.KartTuru)
        {
            case "ODENMEZ":
                _turOdenmez.Checked = true;
                break;
            case "PERSONEL":
                _turPersonel.Checked = true;
                break;
            default:
                _turSatis.Checked = true;
                break;
        }
        DurumYaz($"CARIID {_c.Id}  ·  {_c.Kodu}");
    }

    protected override bool Kaydet()
    {
        // Only the trimmed text must be non-empty; the untrimmed text is what gets stored.
        if (_unvan.Text.Trim().Length == 0) { Uyar("Ünvan/Ad boş olamaz.", _unvan); return false; }
        // Each value stays 0 when its box is empty, so TryParse runs only for boxes that contain
        // text.
        decimal kl = 0, io = 0, gunluk = 0, haftalik = 0, aylik = 0;
        // Parsing with NumberStyles.Number under the Tr culture reads "1.250,50" as 1250.50.
        // Validation stops at the first bad field, and the record is not touched.
        if (_klimiti.Text.Trim().Length > 0 && !decimal.TryParse(_klimiti.Text.Trim(), System.Globalization.NumberStyles.Number, Tr, out kl))
        { Uyar("Yüklenen bakiye sayısal olmalı.", _klimiti); return false; }
        if (_indOran.Text.Trim().Length > 0 && !decimal.TryParse(_indOran.Text.Trim(), System.Globalization.NumberStyles.Number, Tr, out io))
        { Uyar("İndirim % sayısal olmalı.", _indOran); return false; }
        // Limit alanları boşsa 0 (limitsiz) sayılır — bilerek "boş = 0"; sayısı girilmiş
        // ama bozuksa kullanıcıyı uyar, sessizce atlama.
        if (_gunlukLimit.Text.Trim().Length > 0 && !decimal.TryParse(_gunlukLimit.Text.Trim(), System.Globalization.NumberStyles.Number, Tr, out gunluk))
        { Uyar("Günlük limit sayısal olmalı.", _gunlukLimit); return false; }
        if (_haftalikLimit.Text.Trim().Length > 0 && !decimal.TryParse(_haftalikLimit.Text.Trim(), System.Globalization.NumberStyles.Number, Tr, out haftalik))
        { Uyar("Haftalık limit sayısal olmalı.", _haftalikLimit); return false; }
        if (_aylikLimit.Text.Trim().Length > 0 && !decimal.TryParse(_aylikLimit.Text.Trim(), System.Globalization.NumberStyles.Number, Tr, out aylik))
        { Uyar("Aylık limit sayısal olmalı.", _aylikLimit); return false; }
        // When editing, the caller's object is changed in place before the service call.
        var c = _c ?? new RestoranCari();
        c.Kodu = _kodu.Text; c.Unvan = _unvan.Text; c.Adres = _adres.Text;
        c.Vd = _vd.Text; c.VdNo = _vdNo.Text; c.Gsm = _gsm.Text; c.IsTel = _isTel.Text;
        c.Email = _email.Text; c.KartNo = _kartNo.Text; c.Notlar = _notlar.Text;
        c.Klimiti = kl; c.IndOran = io; c.HesapId = _seciliHesapId;
        c.GunlukLimit = gunluk; c.HaftalikLimit = haftalik; c.AylikLimit = aylik;
        // Maps the radio choice to the same codes that Yukle's switch reads.
        c.KartTuru = _turOdenmez.Checked ? "ODENMEZ" : _turPersonel.Checked ? "PERSONEL" : "SATIS";
        RestoranTanimServis.CariKaydet(c);
        // Shows whatever Kodu the record carries after CariKaydet returns.
        _kodu.Text = c.Kodu;
        // True reports a completed save, while each earlier return false reports a validation
        // stop.
        return true;
    }

    // ---- yardımcılar ----
    private static Label Etiket(string t, int x, int y)
        => new() { Text = t, AutoSize = true, ForeColor = UiTema.Metin,
            Font = new Font("Segoe UI", 9.5f), Location = new Point(x, y + 4) };

    /// <summary>
    /// Positions the control and adds it to the container in one step.
    /// </summary>
    private static void Yerlestir(Control kap, Control c, int x, int y)
    {
        c.Location = new Point(x, y);
        kap.Controls.Add(c);
    }

    /// <summary>
    /// Every box is 26 pixels high, which fits within the 36-pixel row step of Govde; only the
    /// width varies.
    /// </summary>
    private static TextBox Kutu(int w) => new()
    { Size = new Size(w, 26), BorderStyle = BorderStyle.FixedSingle,
        Font = new Font("Segoe UI", 10f), BackColor = UiTema.KutuZemin };
}
