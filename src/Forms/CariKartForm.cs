/*
 * Shows a card for creating or editing a current account ("cari") and saves it through CariServis.
 * The constructor only builds and styles the controls. Govde places them in rows on one group box
 * and attaches the event handlers. Yukle fills the lookup lists, then either loads the record for
 * a positive _hesapId or sets defaults and optional prefill for a new card. Kaydet validates the
 * fields and builds a CariSatir, which goes to Guncelle or Ekle; PkOku looks up the e-invoice
 * mailbox from the tax number and can fall back to a live query.
 */
using System.Globalization;
using System.Linq;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

// CariKartForm.cs — Cari hesap kartı ekranı.
// • Üst: Hesap tipi, Kodu, Hesap Döviz, Açıklama, Unvan, Adres 1/2 (Posta/İl/İlçe), Vergi Dairesi/No, GSM/eMail, Yetkili, Aktif
// • Alt: Vade Gün, Özel Kod 1/2, Risk Limiti, TC Kimlik No, Web Kodu/Şifre, Hesap Grubu 1/2
public sealed class CariKartForm : BaseKartForm
{
    /// <summary>
    /// Zero or less means a new card, and a positive value means edit mode. It chooses the title,
    /// whether Yukle loads a record, whether the type handler may generate a code, Guncelle versus
    /// Ekle, and the self-reference check for the group firm.
    /// </summary>
    private readonly int _hesapId;
    /// <summary>
    /// Optional prefill, used only for new cards. Its Unvan goes into both Açıklama and Ünvan,
    /// along with the address, tax office and tax number.
    /// </summary>
    private readonly CariOnDoldur? _onDoldur;
    protected override string EkranBaslik => _hesapId <= 0 ? "Cari Kartı — Yeni" : "Cari Kartı — Düzelt";

    // Alanlar
    private readonly ComboBox _tip;
    private readonly TextBox _kodu, _aciklama, _unvan, _adres1, _adres2, _postaKod, _il, _ilce;
    private readonly ComboBox _doviz;
    private readonly TextBox _vd, _vdno, _gsm, _email, _yetkili;
    private readonly TextBox _vadeGun, _ozelKod1, _ozelKod2, _riskLimiti, _tcKimlikNo, _tapdk;
    private readonly TextBox _webKodu, _webSifre;
    // Grup Firma — seçilen başka bir cari.
    private readonly TextBox _grupFirma;
    private readonly PosButton _grupFirmaSec, _grupFirmaSil;
    /// <summary>
    /// Holds the selected group firm's id, or null when none is selected. GrupFirmaAta stores only
    /// positive ids, and Kaydet saves this value as GrupFirmaHesapId.
    /// </summary>
    private int? _grupFirmaId;
    private readonly ComboBox _hesapGrup1, _hesapGrup2;
    // E-Fatura Posta Kutusu — doluysa e-Fatura, boşsa e-Arşiv.
    private readonly TextBox _efPk;
    private readonly PosButton _efPkOku;
    private readonly Label _efDurum;
    private readonly CheckBox _aktif;
    private readonly CheckBox _maliyet;
    /// <summary>
    /// Type id preselected on a new card. The constructor defaults it to 120; if no loaded type has
    /// that id, the type combo stays unselected.
    /// </summary>
    private readonly int _varsayilanTipId;

    /// <summary>
    /// Set only after Ekle returns a positive id. It stays 0 after an update or a failed insert.
    /// </summary>
    public int SonHesapId { get; private set; }   // Ekle sonrası yeni HESAPID

    public CariKartForm(int hesapId = 0, CariOnDoldur? onDoldur = null, int varsayilanTipId = 120)
    {
        _hesapId = hesapId; _onDoldur = onDoldur; _varsayilanTipId = varsayilanTipId;
        _tip = Combo(240);
        _kodu = Kutu(240); _doviz = Combo(100); _aciklama = Kutu(580); _unvan = Kutu(580);
        _adres1 = Kutu(580); _adres2 = Kutu(240); _postaKod = Kutu(120); _il = Kutu(240); _ilce = Kutu(200);
        _vd = Kutu(240); _vdno = Kutu(200); _gsm = Kutu(240); _email = Kutu(200); _yetkili = Kutu(240);
        _vadeGun = Kutu(80); _ozelKod1 = Kutu(240); _ozelKod2 = Kutu(200); _riskLimiti = Kutu(120);
        _tcKimlikNo = Kutu(120); _tapdk = Kutu(240); _webKodu = Kutu(200);
        // Built inline instead of through Kutu so the password is masked with the system password
        // character.
        _webSifre = new TextBox { Size = new System.Drawing.Size(200, 26), BorderStyle = BorderStyle.FixedSingle,
                                  Font = new System.Drawing.Font("Segoe UI", 10F), BackColor = UiTema.KutuZemin, UseSystemPasswordChar = true };
        // Read-only and skipped by Tab, so the group firm can only change through the Seç and X
        // buttons, which go through GrupFirmaAta.
        _grupFirma = new TextBox { Size = new System.Drawing.Size(118, 26), BorderStyle = BorderStyle.FixedSingle,
                                   Font = new System.Drawing.Font("Segoe UI", 9F), ReadOnly = true, TabStop = false,
                                   BackColor = System.Drawing.Color.FromArgb(241, 245, 249), ForeColor = System.Drawing.Color.FromArgb(30, 41, 59) };
        _grupFirmaSec = new PosButton { Text = "Seç", Size = new System.Drawing.Size(44, 26),
            Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold), Yaricap = 6 };
        _grupFirmaSil = new PosButton { Text = "X", Size = new System.Drawing.Size(30, 26),
            Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold), Yaricap = 6 };
        _hesapGrup1 = Combo(240); _hesapGrup2 = Combo(200);
        _efPk = Kutu(300);
        _efPkOku = new PosButton { Text = "Oku", Size = new System.Drawing.Size(56, 26),
            Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold), Yaricap = 6 };
        _efDurum = new Label { AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold),
            ForeColor = UiTema.MetinSoluk };
        // Checked by default, so a new card is saved as active unless the user unticks it.
        _aktif = new CheckBox { Text = "Hesap Aktif", Checked = true, AutoSize = true,
                                Font = new System.Drawing.Font("Segoe UI", 9.5F), ForeColor = UiTema.Metin };
        _maliyet = new CheckBox { Text = "Maliyet Fiyatından Satış Yap (veresiyede sepet maliyete döner)",
                                  AutoSize = true,
                                  Font = new System.Drawing.Font("Segoe UI", 9.5F), ForeColor = UiTema.Metin };

        // Sized to fit the 17 rows laid out by Govde.
        ClientSize = new System.Drawing.Size(740, 752);
        _aciklama.BackColor = System.Drawing.Color.FromArgb(233, 250, 233);   // Açıklama alanı vurgulu
    }

    protected override Control Govde()
    {
        const int satirH = 36;                   // satır yüksekliği
        // Top of row r: 26 plus 36 per row. For example, row 3 is 26 + 108 = 134 and row 16 is 26
        // + 576 = 602.
        int Y(int r) => 26 + r * satirH;
        var c = new System.Windows.Forms.GroupBox
        {
            Dock = DockStyle.Fill, Text = "Hesap Bilgileri",
            Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold),
            Padding = new Padding(10), BackColor = UiTema.Panel,
            Controls = { Etiket("Hesap Tipi", 20, Y(0)) }
        };
        Yerlestir(c, _tip, 140, Y(0));
        // The 3 px offset lines the check box up with the text boxes of row 0.
        _aktif.Location = new System.Drawing.Point(520, Y(0) + 3); c.Controls.Add(_aktif);
        c.Controls.Add(Etiket("Hesap Kodu", 20, Y(1))); Yerlestir(c, _kodu, 140, Y(1));
        c.Controls.Add(Etiket("Hesap Döviz", 430, Y(1))); Yerlestir(c, _doviz, 520, Y(1));
        c.Controls.Add(Etiket("Açıklama", 20, Y(2))); Yerlestir(c, _aciklama, 140, Y(2));
        c.Controls.Add(Etiket("Ünvan (Resmi)", 20, Y(3))); Yerlestir(c, _unvan, 140, Y(3));
        c.Controls.Add(Etiket("Adres 1", 20, Y(4))); Yerlestir(c, _adres1, 140, Y(4));
        c.Controls.Add(Etiket("Adres 2", 20, Y(5))); Yerlestir(c, _adres2, 140, Y(5));
        c.Controls.Add(Etiket("Posta Kodu", 430, Y(5))); Yerlestir(c, _postaKod, 520, Y(5));
        c.Controls.Add(Etiket("Vergi Dairesi", 20, Y(6))); Yerlestir(c, _vd, 140, Y(6));
        c.Controls.Add(Etiket("Vergi No", 430, Y(6))); Yerlestir(c, _vdno, 520, Y(6));
        c.Controls.Add(Etiket("İl", 20, Y(7))); Yerlestir(c, _il, 140, Y(7));
        c.Controls.Add(Etiket("İlçe", 430, Y(7))); Yerlestir(c, _ilce, 520, Y(7));
        c.Controls.Add(Etiket("GSM", 20, Y(8))); Yerlestir(c, _gsm, 140, Y(8));
        c.Controls.Add(Etiket("eMail", 430, Y(8))); Yerlestir(c, _email, 520, Y(8));
        c.Controls.Add(Etiket("Yetkili", 20, Y(9))); Yerlestir(c, _yetkili, 140, Y(9));
        c.Controls.Add(Etiket("Vade Gün", 430, Y(9))); Yerlestir(c, _vadeGun, 520, Y(9));
        c.Controls.Add(Etiket("Özel Kod 1", 20, Y(10))); Yerlestir(c, _ozelKod1, 140, Y(10));
        c.Controls.Add(Etiket("Özel Kod 2", 430, Y(10))); Yerlestir(c, _ozelKod2, 520, Y(10));
        // Satır 11: sol — maliyet fiyatı checkbox; sağ — Grup Firma.
        _maliyet.Location = new System.Drawing.Point(20, Y(11) + 2); c.Controls.Add(_maliyet);
        c.Controls.Add(Etiket("Grup Firma", 430, Y(11)));
        Yerlestir(c, _grupFirma, 520, Y(11));
        _grupFirmaSec.Renk = UiTema.Vurgu; _grupFirmaSec.RenkAlt = UiTema.VurguKoyu;
        _grupFirmaSil.Renk = UiTema.GriButon; _grupFirmaSil.UstMetin = UiTema.Metin;
        Yerlestir(c, _grupFirmaSec, 642, Y(11));
        Yerlestir(c, _grupFirmaSil, 690, Y(11));
        _grupFirmaSec.Click += (_, _) => GrupFirmaSec();
        // Clears both the id and the text, and hides the X button itself.
        _grupFirmaSil.Click += (_, _) => GrupFirmaAta(null, "");
        c.Controls.Add(Etiket("Risk Limiti", 20, Y(12))); Yerlestir(c, _riskLimiti, 140, Y(12));
        c.Controls.Add(Etiket("TC Kimlik No", 430, Y(12))); Yerlestir(c, _tcKimlikNo, 520, Y(12));
        c.Controls.Add(Etiket("Web Kodu", 20, Y(13))); Yerlestir(c, _webKodu, 140, Y(13));
        c.Controls.Add(Etiket("Web Şifre", 430, Y(13))); Yerlestir(c, _webSifre, 520, Y(13));
        c.Controls.Add(Etiket("Hesap Grubu 1", 20, Y(14))); Yerlestir(c, _hesapGrup1, 140, Y(14));
        c.Controls.Add(Etiket("Hesap Grubu 2", 430, Y(14))); Yerlestir(c, _hesapGrup2, 520, Y(14));
        c.Controls.Add(Etiket("E-Fatura P.K.", 20, Y(15))); Yerlestir(c, _efPk, 140, Y(15));
        _efPkOku.Renk = UiTema.Vurgu; _efPkOku.RenkAlt = UiTema.VurguKoyu;
        Yerlestir(c, _efPkOku, 446, Y(15));
        _efDurum.Location = new System.Drawing.Point(510, Y(15) + 4); c.Controls.Add(_efDurum);
        _efPkOku.Click += (_, _) => PkOku();
        // Vergi No: sayı dışı karakterler alandan çıkınca temizlenir.
        _vdno.Leave += (_, _) =>
        { string v = Vkn.Temizle(_vdno.Text); if (v != _vdno.Text) _vdno.Text = v; };
        // Runs only while the box has focus. Values written by Yukle or PkOku, while focus is
        // elsewhere, do not wipe the status they set.
        _efPk.TextChanged += (_, _) =>
        { if (_efPk.Focused) PkDurumYaz(null); };  // elle değişince durum etiketi sıfırlanır
        // Caps the TAPDK number at 50 characters.
        _tapdk.MaxLength = 50;
        c.Controls.Add(Etiket("TAPDK No", 20, Y(16))); Yerlestir(c, _tapdk, 140, Y(16));
        // Auto-generates the account code for new cards when the type changes. Edit mode returns
        // at once, so an existing code is never replaced.
        _tip.SelectedIndexChanged += (_, _) =>
        {
            if (_hesapId > 0) return;
            if (_tip.SelectedItem is not HesapTip tp) return;
            // Tag remembers the last generated code. The code is regenerated only if the box is
            // empty or still holds that value. For example, if type A produced a code, switching
            // to type B replaces it, but a code the user typed by hand is kept.
            if (_kodu.Text.Trim().Length == 0 || _kodu.Tag as string == _kodu.Text.Trim())
            { _kodu.Text = CariServis.YeniKod(tp.Id); _kodu.Tag = _kodu.Text; }
        };
        return c;
    }

    protected override void Yukle()
    {
        foreach (var t in CariServis.HesapTipleri()) _tip.Items.Add(t);
        foreach (var d in StokFiyatServis.Dovizler()) _doviz.Items.Add(d);
        GrupDoldur(_hesapGrup1, 1);   // Hesap Grubu 1
        GrupDoldur(_hesapGrup2, 2);   // Hesap Grubu 2
        GrupFirmaAta(null, "");       // Grup Firma — varsayılan boş
        // When the database lacks the e-invoice mailbox column, the field and the Oku button are
        // disabled and the label asks for database maintenance.
        if (!CariServis.EfaturaPkKolonuVar())
        {
            _efPk.Enabled = _efPkOku.Enabled = false;
            _efDurum.Text = "DB Bakım gerekli"; _efDurum.ForeColor = UiTema.MetinSoluk;
        }
        // Selecting a string not in a DropDownList leaves the index at -1. In that case the first
        // currency is used, and with an empty list nothing is selected.
        _doviz.SelectedItem = "TL"; if (_doviz.SelectedIndex < 0 && _doviz.Items.Count > 0) _doviz.SelectedIndex = 0;  // Hesap Döviz varsayılan TL

        if (_hesapId > 0)
        {
            var c = CariServis.Getir(_hesapId);
            // If the record is missing, the user is warned and the form keeps its defaults.
            if (c == null) { Uyar("Cari bulunamadı (HESAPID=" + _hesapId + ")."); return; }
            // When no type matches, the selection becomes null and the next line falls back to the
            // first type.
            _tip.SelectedItem = _tip.Items.Cast<HesapTip>().FirstOrDefault(x => x.Id == c.HesapTipId);
            if (_tip.SelectedIndex < 0 && _tip.Items.Count > 0) _tip.SelectedIndex = 0;
            _kodu.Text = c.Kodu;
            // Açıklama falls back to the title. The Ünvan box then uses the raw title, or else the
            // Açıklama text just set, so these two lines must stay in this order.
            _aciklama.Text = c.Aciklama.Length > 0 ? c.Aciklama : c.Unvan;
            _unvan.Text = c.UnvaniHam.Length > 0 ? c.UnvaniHam : _aciklama.Text;
            _adres1.Text = c.Adres; _adres2.Text = c.Adres2; _postaKod.Text = c.PostaKod;
            _il.Text = c.Il; _ilce.Text = c.Ilce;
            _vd.Text = c.Vd; _vdno.Text = c.VdNo; _gsm.Text = c.Gsm; _email.Text = c.Email; _yetkili.Text = c.Yetkili;
            _vadeGun.Text = c.VadeGun?.ToString() ?? "";
            _ozelKod1.Text = c.OzelKod1; _ozelKod2.Text = c.OzelKod2;
            // A zero or negative limit is shown empty. "0.##" prints 2000 as "2000", and in a
            // Turkish culture prints 1500.5 as "1500,5". Kaydet turns the comma back into a dot
            // before parsing.
            _riskLimiti.Text = c.RiskLimiti > 0 ? c.RiskLimiti.ToString("0.##") : "";
            _tapdk.Text = c.Tapdk; _tcKimlikNo.Text = c.TcKimlikNo;
            _webKodu.Text = c.WebKullanici; _webSifre.Text = c.WebSifre;
            _aktif.Checked = c.Aktif;
            _maliyet.Checked = c.MaliyetFiyat;
            // GrupFirmaAta treats a missing or non-positive id as no group firm and clears the
            // text.
            GrupFirmaAta(c.GrupFirmaHesapId, c.GrupFirmaAdi);
            GrupSec(_hesapGrup1, c.HesapGrupId1, c.HesapGrup1Adi);
            GrupSec(_hesapGrup2, c.HesapGrupId2, c.HesapGrup2Adi);
            _efPk.Text = c.EfaturaPk ?? "";
            // A stored mailbox is shown as e-Fatura. An empty one leaves the label blank instead
            // of claiming e-Arşiv.
            PkDurumYaz(_efPk.Text.Length > 0 ? true : (bool?)null);
            // Matches the stored currency case-insensitively and falls back to "TL". The next line
            // then falls back to the first item if TL is also missing.
            _doviz.SelectedItem = _doviz.Items.Cast<string>().FirstOrDefault(x => x.Equals(c.Doviz, StringComparison.OrdinalIgnoreCase)) ?? "TL";
            if (_doviz.SelectedIndex < 0 && _doviz.Items.Count > 0) _doviz.SelectedIndex = 0;
            DurumYaz($"HESAPID {c.HesapId}  ·  {c.Kodu}");
        }
        else
        {
            _tip.SelectedItem = _tip.Items.Cast<HesapTip>().FirstOrDefault(x => x.Id == _varsayilanTipId);
            // Makes the unselected state explicit when the default type id is not in the list.
            if (_tip.SelectedItem == null) _tip.SelectedIndex = -1; // varsayılan tip yoksa seçim boş kalır
            if (_onDoldur != null)
            {
                _aciklama.Text = _onDoldur.Unvan; _unvan.Text = _onDoldur.Unvan;  // Açıklama = Ünvan
                _adres1.Text = _onDoldur.Adres; _vd.Text = _onDoldur.Vd; _vdno.Text = _onDoldur.VdNo;
                DurumYaz("Gelen e-faturadan ön dolduruldu — kontrol edip F5 ile kaydedin.");
            }
            else DurumYaz("Yeni cari — F5 kaydeder.");
            // Focus starts on Açıklama, which is the only name field Kaydet strictly requires.
            _aciklama.Focus();
        }
    }

    /// <summary>
    /// Returns false after a warning that points at the faulty control. It returns true after an
    /// update or a successful insert.
    /// </summary>
    protected override bool Kaydet()
    {
        if (_tip.SelectedItem is not HesapTip tip) { Uyar("Hesap tipi seçin.", _tip); return false; }
        string aciklama = (_aciklama.Text ?? "").Trim();         // Hesap Açıklaması — kısa ad
        // Ünvan is used when Açıklama is empty. A save fails only when both are blank.
        if (aciklama.Length == 0) aciklama = _unvan.Text.Trim(); // Açıklama boşsa Unvan'a düşür
        if (aciklama.Length == 0) { Uyar("Açıklama (kısa ad) zorunlu.", _aciklama); return false; }
        // For example, Açıklama "ABC" with an empty Ünvan saves "ABC" in both.
        string unvan = _unvan.Text.Trim(); if (unvan.Length == 0) unvan = aciklama; // Ünvan boşsa Açıklama
        // A blank code is generated for the selected type and shown in the box before saving.
        string kodu = _kodu.Text.Trim(); if (kodu.Length == 0) { kodu = CariServis.YeniKod(tip.Id); _kodu.Text = kodu; }
        // Only validates here; the record builder parses the value again, and an empty box becomes
        // null.
        if (_vadeGun.Text.Trim().Length > 0 && !int.TryParse(_vadeGun.Text.Trim(), out _)) { Uyar("Vade Gün sayı olmalı.", _vadeGun); return false; }
        // The comma becomes a dot so the invariant parse accepts Turkish input. For example,
        // "12,5" becomes "12.5", which is 12.5, and an empty value saves as 0.
        string risk = _riskLimiti.Text.Trim().Replace(',', '.');
        if (risk.Length > 0 && !decimal.TryParse(risk, NumberStyles.Any, CultureInfo.InvariantCulture, out _)) { Uyar("Risk Limiti sayı olmalı.", _riskLimiti); return false; }
        string webKodu = _webKodu.Text.Trim();                   // Web Kodu — mail adresi
        // The web code must look like an e-mail address: text, @, text, a dot and more text, with
        // no spaces or a second @.
        if (webKodu.Length > 0 && !MailDesen.IsMatch(webKodu)) { Uyar("Web Kodu geçerli bir mail adresi olmalı.", _webKodu); return false; }

        // Every text is trimmed, and the tax number is cleaned again in case the Leave handler did
        // not run.
        var cari = new CariSatir
        {
            HesapId = _hesapId,
            Kodu = kodu, Unvan = unvan, Aciklama = aciklama, HesapTipId = tip.Id, TipAd = tip.Ad,
            Gsm = _gsm.Text.Trim(), Vd = _vd.Text.Trim(), VdNo = Vkn.Temizle(_vdno.Text),
            Adres = _adres1.Text.Trim(), Adres2 = _adres2.Text.Trim(),
            Email = _email.Text.Trim(), Yetkili = _yetkili.Text.Trim(),
            Doviz = _doviz.SelectedItem as string ?? "TL", Aktif = _aktif.Checked,
            MaliyetFiyat = _maliyet.Checked,
            PostaKod = _postaKod.Text.Trim(), Il = _il.Text.Trim(), Ilce = _ilce.Text.Trim(),
            VadeGun = int.TryParse(_vadeGun.Text.Trim(), out var vd) ? vd : (int?)null,
            OzelKod1 = _ozelKod1.Text.Trim(), OzelKod2 = _ozelKod2.Text.Trim(),
            RiskLimiti = decimal.TryParse(risk, NumberStyles.Any, CultureInfo.InvariantCulture, out var rld) ? rld : 0,
            TcKimlikNo = _tcKimlikNo.Text.Trim(), Tapdk = _tapdk.Text.Trim(),
            WebKullanici = webKodu, WebSifre = _webSifre.Text.Trim(),   // WebKullanici = Web Kodu (mail)
            GrupFirmaHesapId = _grupFirmaId,
            HesapGrupId1 = (_hesapGrup1.SelectedItem as GrupSecim)?.Id is > 0 and var hg1 ? hg1 : null,
            HesapGrupId2 = (_hesapGrup2.SelectedItem as GrupSecim)?.Id is > 0 and var hg2 ? hg2 : null,
            EfaturaPk = _efPk.Text.Trim()
        };
        // Edit mode updates in place. A new card is inserted, and the returned id must be positive
        // to count as success.
        if (_hesapId > 0) CariServis.Guncelle(cari);
        else { int yeni = CariServis.Ekle(cari); if (yeni <= 0) { Uyar("Cari eklendi ama HESAPID alınamadı."); return false; } SonHesapId = yeni; }
        return true;
    }

    /// <summary>Vergi No'dan posta kutusunu E-Fatura firma listesinden okur; bulunamazsa sorarak GİB'den canlı sorgular.</summary>
    private void PkOku()
    {
        // The cleaned number is written back so the user sees exactly what is checked and queried.
        string vkn = Vkn.Temizle(_vdno.Text);
        _vdno.Text = vkn;
        // Geçersiz VKN/TC için sorgu atmadan erken uyarı.
        if ((vkn.Length != 10 && vkn.Length != 11) || !vkn.All(char.IsDigit))
        { Uyar("Önce geçerli bir Vergi No (10 hane) ya da TC Kimlik No (11 hane) girin.", _vdno); return; }
        try
        {
            // The finally block resets the wait cursor even when a lookup throws.
            UseWaitCursor = true;
            // Returns whether the number is an e-Fatura taxpayer and the mailbox found in the firm
            // list.
            var (mukellef, pk) = EfaturaFirmaServis.PkOku(vkn);
            UseWaitCursor = false;
            // A taxpayer with a non-empty mailbox is filled in directly with no prompt.
            if (mukellef && pk.Length > 0)
            {
                _efPk.Text = pk;
                PkDurumYaz(true);
                DurumYaz("Posta kutusu E-Fatura firma listesinden okundu — F5 ile kaydedin.");
                return;
            }
            // Before asking, the label shows e-Fatura for a listed taxpayer with an empty mailbox,
            // or e-Arşiv for a number not in the list.
            PkDurumYaz(mukellef);
            DialogResult soru = Mesaj.Goster(this, mukellef
                ? vkn + " e-Fatura mükellefi ama listede posta kutusu boş.\n\nGİB'den canlı sorgulansın mı?\n(1-2 dakika sürebilir.)"
                : vkn + " E-Fatura firma listesinde bulunamadı (e-Arşiv).\n\nYeni kaydolmuş bir mükellef olabilir — GİB'den canlı sorgulansın mı?\n(1-2 dakika sürebilir.)",
                "E-Fatura Posta Kutusu", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (soru != DialogResult.Yes) return;
            // The live query runs through EfaturaPkYenileme.Bekle. Item1 tells whether a mailbox
            // was found and Item3 carries it.
            var canli = EfaturaPkYenileme.Bekle(() => EfaturaFirmaServis.PkGibdenYenile(vkn));
            if (canli.Item1)
            {
                _efPk.Text = canli.Item3;
                PkDurumYaz(true);
                DurumYaz("Posta kutusu GİB'den okundu (E-Fatura firma listesine de eklendi) — F5 ile kaydedin.");
            }
            else
            {
                // A failed live lookup clears any mailbox so the card saves as e-Arşiv.
                _efPk.Text = "";
                PkDurumYaz(false);
                DurumYaz("GİB'de e-Fatura mükellefi değil — faturası e-Arşiv olarak kesilir.");
            }
        }
        catch (Exception ex) { Uyar("Posta kutusu okunamadı: " + ex.Message); }
        finally { UseWaitCursor = false; }
    }

    /// <summary>
    /// Null gives a blank label, true gives "e-Fatura" in the success colour, and false gives
    /// "e-Arşiv" in the warning colour.
    /// </summary>
    private void PkDurumYaz(bool? mukellef)
    {
        _efDurum.Text = mukellef == null ? "" : (mukellef == true ? "e-Fatura" : "e-Arşiv");
        _efDurum.ForeColor = mukellef == true ? UiTema.Basari : UiTema.Uyari;
    }

    /// <summary>
    /// Always starts with a placeholder of id 0, which Kaydet saves as null. A loading error is
    /// swallowed, leaving only the placeholder. Items show "Kodu — Adi", or just Adi when the code
    /// is empty.
    /// </summary>
    private void GrupDoldur(ComboBox cb, int tipId)
    {
        cb.Items.Clear(); cb.Items.Add(new GrupSecim(0, "— (seçilmedi) —"));
        try { foreach (var t in TanimServis.MuhGruplarTip(tipId)) cb.Items.Add(new GrupSecim(t.Id, (t.Kodu.Length > 0 ? t.Kodu + " — " + t.Adi : t.Adi))); }
        catch { }
        cb.SelectedIndex = 0;
    }

    /// <summary>Düzelt açılışı: kayıtlı grubu seçer — listede yoksa (pasif/silinmiş) yeni kalem eklenir.</summary>
    private static void GrupSec(ComboBox cb, int? id, string ad)
    {
        // A missing or non-positive id selects the placeholder.
        if (id is not > 0) { if (cb.Items.Count > 0) cb.SelectedIndex = 0; return; }
        // Items are matched by id only, not by name.
        foreach (var o in cb.Items) if (o is GrupSecim g && g.Id == id) { cb.SelectedItem = o; return; }
        // A saved group not in the list is appended and selected so saving keeps it. For example,
        // id 7 with no name shows as "Grup #7 (pasif)".
        var yeni = new GrupSecim(id.Value, (ad.Length > 0 ? ad : $"Grup #{id}") + " (pasif)");
        cb.Items.Add(yeni); cb.SelectedItem = yeni;
    }

    /// <summary>Grup Firma alanını set et ve görünürlüğünü yenile (Sil butonun görünürlüğü hesapId>0'a göre).</summary>
    private void GrupFirmaAta(int? hesapId, string ad)
    {
        // Non-positive ids are stored as null, so the X button is shown only for a real selection.
        _grupFirmaId = hesapId is > 0 ? hesapId : null;
        _grupFirma.Text = _grupFirmaId == null ? "" : ad;
        _grupFirmaSil.Visible = _grupFirmaId != null;
    }

    /// <summary>
    /// Opens the account picker. Cancelling or picking nothing leaves the current group firm
    /// unchanged.
    /// </summary>
    private void GrupFirmaSec()
    {
        using var dlg = new OdemeForm.CariSecDialog(null);
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Secili is not { } c) return;
        // A card cannot be its own group firm. This check applies only in edit mode, because a new
        // card has no id yet.
        if (_hesapId > 0 && c.HesapId == _hesapId) { Uyar("Hesap kendi grup firması olamaz.", _grupFirmaSec); return; }
        // The box shows the chosen account's code and description, trimmed.
        GrupFirmaAta(c.HesapId, (c.Kodu + " " + c.Aciklama).Trim());
    }

    // ---- Alan yardımcıları -----------------
    private static Label Etiket(string t, int x, int y) => new()
    {
        Text = t, AutoSize = true, ForeColor = UiTema.Metin, Font = new System.Drawing.Font("Segoe UI", 9.5F),
        Location = new System.Drawing.Point(x, y + 4)
    };
    /// <summary>
    /// Sets the position first, then adds the control to the container.
    /// </summary>
    private static void Yerlestir(Control kap, Control c, int x, int y)
    { c.Location = new System.Drawing.Point(x, y); kap.Controls.Add(c); }
    /// <summary>
    /// Every plain text box is 26 px high, and only its width varies.
    /// </summary>
    private static TextBox Kutu(int w) => new()
    {
        Size = new System.Drawing.Size(w, 26), BorderStyle = BorderStyle.FixedSingle,
        Font = new System.Drawing.Font("Segoe UI", 10F), BackColor = UiTema.KutuZemin,
    };

    // Web Kodu e-posta şekli kontrolü — @ öncesi/sonrası + nokta.
    private static readonly System.Text.RegularExpressions.Regex MailDesen =
        new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Combo item holding a group id with its display text. ToString supplies the text the combo
    /// shows.
    /// </summary>
    private sealed record GrupSecim(int Id, string Ad)     // hesap grubu seçimi
    {
        public override string ToString() => Ad;
    }

    /// <summary>
    /// DropDownList allows only listed items. That is why Yukle checks SelectedIndex after
    /// assigning SelectedItem and falls back to the first entry.
    /// </summary>
    private static ComboBox Combo(int w) => new()
    {
        Size = new System.Drawing.Size(w, 26),
        DropDownStyle = ComboBoxStyle.DropDownList,
        Font = new System.Drawing.Font("Segoe UI", 10F)
    };
}
