/*
 * Edits the firm-wide TSM settings kept in TsmAyar. Yukle fills the controls from TsmAyar, and
 * Kaydet checks them and writes them back through TsmAyar.Kaydet, with the firm-wide switch going
 * through ParamServis. The stored e-mail is shown only masked and the stored password is never
 * shown. KullaniciDegeri and SifreDegeri fall back to the stored values while the boxes are left
 * untouched, so neither saving nor connecting replaces the credentials with the mask or an empty
 * box. The connect button logs in with the values on screen and fills the match list. The sync
 * button runs one TsmSenkronServis round off the UI thread, and DurumGoster shows that service's
 * last state and errors.
 */
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>✪ TSM (TSM Mobil Ödeme) ayar ekranı — firma-geneli ayarlar, e-Belge Ayarı gibi. İstasyon yok: firmadaki
///  senkron-sahibi bilgisayarda TSM devredilir.</summary>
public sealed class TsmAyarForm : BaseKartForm
{
    private readonly TextBox _adres, _kullanici, _sifre;
    private readonly Label _sifreNot;
    /// <summary>
    /// Holds the unmasked stored user name, because the box only ever shows its masked form and
    /// this value is needed to recognise an untouched box.
    /// </summary>
    private string _kayitliKullanici = "";
    private readonly TextBox _vkn;
    private readonly ComboBox _eslesme;
    private readonly TextBox _csn;
    private readonly NumericUpDown _aralik;
    private readonly CheckBox _senkronPc, _firmaAktif;
    private readonly Label _durum;

    public TsmAyarForm()
    {
        _adres = Kutu(380);
        _kullanici = Kutu(380);
        _sifre = new TextBox { Size = new Size(230, 26), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10F), BackColor = UiTema.KutuZemin, UseSystemPasswordChar = true };
        _sifreNot = new Label { AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5F, FontStyle.Italic) };
        _vkn = Kutu(150);
        _eslesme = new ComboBox { Size = new Size(380, 26), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10F) };
        _csn = Kutu(380);
        // Sync interval in seconds, limited to 5–120.
        _aralik = new NumericUpDown { Size = new Size(80, 26), Minimum = 5, Maximum = 120, Value = 10, Font = new Font("Segoe UI", 10F) };
        _senkronPc = new CheckBox { Text = "Bu bilgisayar TSM senkron bilgisayarıdır (tek bilgisayarda açın)", AutoSize = true, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
        _firmaAktif = new CheckBox { Text = "Firma genelinde TSM Mobil Ödeme açık", AutoSize = true, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
        _durum = new Label { AutoSize = false, Size = new Size(600, 48), Font = new Font("Segoe UI", 9F), ForeColor = UiTema.MetinSoluk };
        ClientSize = new Size(650, 550);
    }

    private string KullaniciDegeri => _kayitliKullanici.Length > 0 && _kullanici.Text == Maskele(_kayitliKullanici) ? _kayitliKullanici : _kullanici.Text.Trim();
    /// <summary>
    /// An empty password box keeps the stored password, so the password only changes when something
    /// is typed.
    /// </summary>
    private string SifreDegeri => _sifre.Text.Length > 0 ? _sifre.Text : TsmAyar.Sifre;

    /// <summary>Ekranda gösterilen e-postayı maskeler: as***@mail.com — şifre gibi açıkta dolaşmasın.</summary>
    private static string Maskele(string s)
    {
        // The '@' must come after at least one character; with no '@', or with '@' first, the
        // whole string is masked as the name part.
        int at = s.IndexOf('@');
        string ad = at > 0 ? s[..at] : s;
        string kuyruk = at > 0 ? s[at..] : "";
        return (ad.Length <= 2 ? ad : ad[..2] + new string('•', Math.Min(6, ad.Length - 2))) + kuyruk;
    }

    protected override string EkranBaslik => "inPOS TSM — Mobil Cihaz Ayarları";

    protected override Control Govde()
    {
        Panel gov = new() { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16), AutoScroll = true };
        // Rows are 35 pixels apart starting at 10, so Y(3) = 115; some rows add small offsets for
        // the note and checkbox lines.
        int Y(int r) => 10 + r * 35;
        gov.Controls.Add(Etiket("TSM Adresi", 16, Y(0))); Yerlestir(gov, _adres, 160, Y(0));
        gov.Controls.Add(Etiket("Kullanıcı (e-posta)", 16, Y(1))); Yerlestir(gov, _kullanici, 160, Y(1));
        gov.Controls.Add(Etiket("Şifre", 16, Y(2))); Yerlestir(gov, _sifre, 160, Y(2)); Yerlestir(gov, _sifreNot, 398, Y(2) + 5);
        gov.Controls.Add(Etiket("Mükellef VKN (ops.)", 16, Y(3))); Yerlestir(gov, _vkn, 160, Y(3));
        PosButton getir = Buton("Bağlan / Eşleşmeleri Getir", UiTema.Vurgu, UiTema.VurguKoyu, 220);
        getir.Click += async (_, _) => await EslesmeleriGetir(getir);
        Yerlestir(gov, getir, 320, Y(3) - 3);
        gov.Controls.Add(Etiket("Eşleşme (Şube)", 16, Y(4))); Yerlestir(gov, _eslesme, 160, Y(4));
        // Each selection change writes the chosen match's device numbers to the status label.
        _eslesme.SelectedIndexChanged += (_, _) => CihazlariGoster();
        gov.Controls.Add(Etiket("Cihaz Sicil No (ops.)", 16, Y(5))); Yerlestir(gov, _csn, 160, Y(5));
        gov.Controls.Add(new Label { Text = "Boş = eşleşmedeki TÜM cihazlar. Birden çok cihaz için virgülle ayırın.", AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5F, FontStyle.Italic), Location = new Point(160, Y(5) + 27) });
        gov.Controls.Add(Etiket("Senkron Aralığı (sn)", 16, Y(6) + 8)); Yerlestir(gov, _aralik, 160, Y(6) + 8);

        _senkronPc.Location = new Point(16, Y(7) + 6); gov.Controls.Add(_senkronPc);
        _firmaAktif.Location = new Point(16, Y(8) + 2); gov.Controls.Add(_firmaAktif);
        PosButton simdi = Buton("Şimdi Senkronla", UiTema.Basari, UiTema.BasariKoyu, 160);
        simdi.Click += async (_, _) => await SimdiSenkronla(simdi);
        Yerlestir(gov, simdi, 16, Y(9) + 4);
        PosButton yenile = Buton("Durumu Yenile", UiTema.GriButon, null, 140);
        yenile.UstMetin = UiTema.Metin;
        yenile.Click += (_, _) => DurumGoster();
        Yerlestir(gov, yenile, 186, Y(9) + 4);
        _durum.Location = new Point(16, Y(10) + 6); gov.Controls.Add(_durum);
        return gov;
    }

    protected override void Yukle()
    {
        _adres.Text = TsmAyar.Adres;
        _kayitliKullanici = TsmAyar.Kullanici;
        _kullanici.Text = _kayitliKullanici.Length > 0 ? Maskele(_kayitliKullanici) : "";
        _sifre.Text = "";
        _sifreNot.Text = TsmAyar.Sifre.Length > 0 ? "kayıtlı — değiştirmek için yazın" : "";
        _vkn.Text = TsmAyar.Vkn;
        _csn.Text = TsmAyar.CsnMetin;
        _aralik.Value = TsmAyar.AralikSn;
        _senkronPc.Checked = TsmAyar.SenkronPc;
        _firmaAktif.Checked = TsmAyar.FirmaAktif;
        if (TsmAyar.MatchId.Length > 0)  // kayıtlı eşleşmeyi de listede göster (bağlanmadan da korunsun)
        {
            // Only the match id and display name are stored, so both Name and BranchTitle get the
            // stored name, and Kaydet saves the same name back if nothing new is fetched.
            _eslesme.Items.Add(new TsmEslesme { Id = TsmAyar.MatchId, Name = TsmAyar.MatchAd, BranchTitle = TsmAyar.MatchAd });
            _eslesme.SelectedIndex = 0;
        }
        DurumGoster();
    }

    protected override bool Kaydet()
    {
        string adres = _adres.Text.Trim();
        // Only the address scheme is checked here; a bad address otherwise shows up when
        // connecting.
        if (!adres.StartsWith("https://") && !adres.StartsWith("http://")) { Uyar("Adres http:// ya da https:// ile başlamalı.", _adres); return false; }
        TsmEslesme? sec = _eslesme.SelectedItem as TsmEslesme;
        // A match is required whenever this PC syncs or TSM is on firm-wide; focus goes to the VKN
        // box because matches are fetched with it.
        if ((_senkronPc.Checked || _firmaAktif.Checked) && sec == null) { Uyar("Önce \"Bağlan / Eşleşmeleri Getir\" ile şube eşleşmesini seçin.", _vkn); return false; }
        // Credentials are required only on the sync PC, and the getters count stored values, so a
        // saved password passes with an empty box.
        if (_senkronPc.Checked && (KullaniciDegeri.Length == 0 || SifreDegeri.Length == 0)) { Uyar("Senkron bilgisayarında kullanıcı adı ve şifre zorunlu.", _kullanici); return false; }
        // The saved display name is BranchTitle, or Name when BranchTitle is blank. The firm-wide
        // flag is not part of this call.
        TsmAyar.Kaydet(adres, KullaniciDegeri, SifreDegeri, _vkn.Text, sec?.Id ?? "", sec == null ? "" : (string.IsNullOrWhiteSpace(sec.BranchTitle) ? sec.Name : sec.BranchTitle),
                       _csn.Text, _senkronPc.Checked, (int)_aralik.Value);
        // The firm-wide switch is written as a separate parameter, and only when it differs from
        // the current value.
        if (_firmaAktif.Checked != TsmAyar.FirmaAktif) ParamServis.Kaydet("Restoran POS", "TSM Mobil Ödeme", _firmaAktif.Checked ? "1" : "0");
        return true;
    }

    /// <summary>TSM'ye elle bağlanıp eşleşmeleri listeler (test).</summary>
    private async Task EslesmeleriGetir(PosButton btn)
    {
        // All inputs are read on the UI thread before Task.Run, because the worker must not touch
        // the controls.
        string adres = _adres.Text.Trim(), kul = KullaniciDegeri, sifre = SifreDegeri, vkn = _vkn.Text.Trim();
        // An empty VKN is allowed; otherwise only lengths 10 and 11 pass.
        if (vkn.Length > 0 && vkn.Length is not (10 or 11)) { Uyar("VKN 10, TCKN 11 hane olmalı (ya da boş bırakın).", _vkn); return; }
        // The button stays disabled during the request and is re-enabled in finally, even on
        // failure.
        btn.Enabled = false;
        DurumYaz("TSM'ye bağlanılıyor…");
        try
        {
            // Login and the match query run on a pool thread so the form stays responsive; an
            // exception from either comes out at the await and is shown by the catch.
            List<TsmEslesme> list = await Task.Run(() =>
            {
                TsmApi.GirisYap(adres, kul, sifre);   // elle girilen (henüz kaydedilmemiş) bilgilerle dene
                return TsmApi.Eslesmeler(vkn, adres);
            });
            // The previous choice is read before the list is cleared; with nothing selected, the
            // stored MatchId is used.
            string onceki = (_eslesme.SelectedItem as TsmEslesme)?.Id ?? TsmAyar.MatchId;
            _eslesme.Items.Clear();
            foreach (TsmEslesme m in list) _eslesme.Items.Add(m);
            // FindIndex returns -1 when the previous id is missing, which selects the first item.
            int secili = list.FindIndex(e => e.Id == onceki);   // kayıtlı eşleşmeyi koru; yoksa ilki
            if (_eslesme.Items.Count > 0) _eslesme.SelectedIndex = secili >= 0 ? secili : 0;
            // With no matches the list stays empty, so Kaydet asks for a match again if sync or
            // the firm-wide switch is on.
            if (list.Count == 0) { Uyar("Bağlantı başarılı ama eşleşme (şube) bulunamadı — demo cihazın mükellef VKN'sini inPOS'tan isteyin.", null); return; }
            DurumYaz($"Bağlantı başarılı — {list.Count} eşleşme bulundu. Şubeyi seçip Kaydet'e basın.");
        }
        catch (Exception ex) { Uyar(ex.Message, null); }
        finally { btn.Enabled = true; }
    }

    /// <summary>Seçili eşleşmedeki cihaz sicil numaralarını gösterir.</summary>
    private void CihazlariGoster()
    {
        // When the match has no devices nothing is written and the status keeps its previous text.
        if (_eslesme.SelectedItem is TsmEslesme e && e.Csn != null && e.Csn.Count > 0)
            DurumYaz("Eşleşmedeki cihazlar: " + string.Join(", ", e.Csn));
    }

    /// <summary>Anında bir senkron turu — kurulum hemen test edilsin diye.</summary>
    private async Task SimdiSenkronla(PosButton btn)
    {
        // The check reads TsmAyar, not the controls, so settings changed on screen count only
        // after saving.
        if (!TsmAyar.Hazir) { Uyar("Senkron için: ayarları kaydedin, \"senkron bilgisayarı\" ve \"firma genelinde açık\" işaretli olsun.", null); return; }
        btn.Enabled = false;
        DurumYaz("Senkronlanıyor…");
        // The finally block re-enables the button and refreshes the status even if the round
        // throws.
        try { await Task.Run(() => TsmSenkronServis.Tetikle(true)); }
        finally { btn.Enabled = true; DurumGoster(); DurumYaz("Senkron turu tamamlandı."); }
    }

    private void DurumGoster()
    {
        // At most three errors are listed, since the status label has a fixed height of 48 pixels.
        var hatalar = TsmSenkronServis.Hatalar.Values.Take(3).ToList();
        // The text turns to the danger colour whenever any error is present.
        _durum.ForeColor = hatalar.Count > 0 ? UiTema.Tehlike : UiTema.MetinSoluk;
        _durum.Text = "Son senkron: " + TsmSenkronServis.SonDurum
                      + (hatalar.Count > 0 ? "\n" + string.Join("\n", hatalar) : "");
    }

    private static PosButton Buton(string metin, Color renk, Color? alt, int w) => new()
    { Text = metin, Renk = renk, RenkAlt = alt, Size = new Size(w, 32), Yaricap = 8, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
    /// <summary>
    /// Labels sit 4 pixels lower than their row so they line up with the 26-pixel boxes beside
    /// them.
    /// </summary>
    private static Label Etiket(string t, int x, int y) => new()
    { Text = t, AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5F), Location = new Point(x, y + 4) };
    private static void Yerlestir(Control kap, Control c, int x, int y) { c.Location = new Point(x, y); kap.Controls.Add(c); }
    private static TextBox Kutu(int w) => new() { Size = new Size(w, 26), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10F), BackColor = UiTema.KutuZemin };
}
