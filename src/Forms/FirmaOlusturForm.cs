/*
 * Collects the data for a new company and creates it through BayiServis in one save. Govde builds
 * a fixed-position, three-column layout from controls held in fields. Yukle fills the dealer,
 * template and database-type lists, and BaglantiKutulari turns the local SQL and template fields
 * on or off whenever the database type changes. Govde must run before Yukle, because Yukle selects
 * index 1 of the database-type list, whose items Govde adds. Kaydet validates the input and calls
 * BayiServis.Olustur, then writes the extra card fields and the module choices as separate steps;
 * if those fail, the failure is reported in the closing message but the company is not removed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Yeni firma kurulumu: kart + lisans + yönetici + bağlantı + modüller + (opsiyonel)
/// hazır stok kopyalama. Bulut (RENVAVIK) veya Yerel SQL seçilebilir.
/// </summary>
public sealed class FirmaOlusturForm : BaseKartForm
{
    protected override string EkranBaslik => "Yeni Firma Kurulumu";

    // ---- Firma kartı ----
    private readonly TextBox _kodu = Kutu(160);
    private readonly TextBox _unvan = Kutu(330);
    private readonly TextBox _yetkili = Kutu(330), _cepTel = Kutu(200), _isTel = Kutu(200);
    private readonly TextBox _email = Kutu(330), _web = Kutu(330);
    private readonly TextBox _vd = Kutu(140), _vdNo = Kutu(120);
    private readonly TextBox _adres1 = Kutu(330), _adres2 = Kutu(330);
    private readonly TextBox _il = Kutu(140), _ilce = Kutu(120);
    /// <summary>
    /// The box is shown with a check box that starts checked, set to one year from today.
    /// Unchecking it makes Kaydet pass a null end date, which the label next to it calls unlimited.
    /// </summary>
    private readonly DateTimePicker _bitis = new()
    { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = true,
      Value = DateTime.Today.AddYears(1), Width = 160, Font = new Font("Segoe UI", 10F) };
    private readonly ComboBox _bayi = Combo(320);

    // ---- Yönetici ----
    private readonly TextBox _adminKodu = Kutu(150), _adminSifre = Kutu(130), _adminAd = Kutu(320);

    // ---- Veritabanı / şablon ----
    private readonly ComboBox _dbTuru = Combo(220);
    private readonly TextBox _yerelSql = Kutu(320), _yerelDb = Kutu(320), _yerelUser = Kutu(130), _yerelPass = Kutu(130);
    private readonly ComboBox _sablon = Combo(320);
    private readonly Label _sablonNot = new() { AutoSize = true, Font = new Font("Segoe UI", 8.5F), ForeColor = UiTema.MetinSoluk };

    /// <summary>
    /// Maps each module code from AnaModulKatalogu to its check box. Govde fills it and Kaydet
    /// reads the checked entries, so it stays empty until Govde has run.
    /// </summary>
    private readonly Dictionary<int, CheckBox> _modulKutu = new();

    public FirmaOlusturForm()
    {
        ClientSize = new Size(1150, 536);
        _kodu.CharacterCasing = CharacterCasing.Upper;
        // Tints the two company-card fields that Kaydet rejects when they are empty or too short.
        _unvan.BackColor = _kodu.BackColor = System.Drawing.Color.FromArgb(233, 250, 233);
    }

    protected override Control Govde()
    {
        var kap = new GroupBox
        {
            Dock = DockStyle.Fill, Text = "Firma Bilgileri",
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), Padding = new Padding(10),
            BackColor = UiTema.Panel
        };

        // --- Sol sütun: firma kartı ---
        kap.Controls.Add(Bolum("Firma Kartı", 20, 24));
        // Row k of the left column sits at 50 + 34k, so Y(7) = 288 puts the tax office and its
        // number on the same row.
        int Y(int k) => 50 + k * 34;
        kap.Controls.Add(Etiket("Firma Kodu", 20, Y(0))); Yerlestir(kap, _kodu, 140, Y(0));
        kap.Controls.Add(Etiket("Ünvan", 20, Y(1)));      Yerlestir(kap, _unvan, 140, Y(1));
        kap.Controls.Add(Etiket("Yetkili", 20, Y(2)));    Yerlestir(kap, _yetkili, 140, Y(2));
        kap.Controls.Add(Etiket("Cep Tel", 20, Y(3)));    Yerlestir(kap, _cepTel, 140, Y(3));
        kap.Controls.Add(Etiket("İş Tel", 20, Y(4)));     Yerlestir(kap, _isTel, 140, Y(4));
        kap.Controls.Add(Etiket("E-posta", 20, Y(5)));    Yerlestir(kap, _email, 140, Y(5));
        kap.Controls.Add(Etiket("Web", 20, Y(6)));        Yerlestir(kap, _web, 140, Y(6));
        kap.Controls.Add(Etiket("Vergi D.", 20, Y(7)));   Yerlestir(kap, _vd, 140, Y(7));
        kap.Controls.Add(Etiket("No", 290, Y(7)));        Yerlestir(kap, _vdNo, 350, Y(7));
        kap.Controls.Add(Etiket("Adres 1", 20, Y(8)));    Yerlestir(kap, _adres1, 140, Y(8));
        kap.Controls.Add(Etiket("Adres 2", 20, Y(9)));    Yerlestir(kap, _adres2, 140, Y(9));
        kap.Controls.Add(Etiket("İl", 20, Y(10)));        Yerlestir(kap, _il, 140, Y(10));
        kap.Controls.Add(Etiket("İlçe", 290, Y(10)));     Yerlestir(kap, _ilce, 350, Y(10));

        // --- Orta sütun: lisans / bayi / yönetici / bağlantı / şablon ---
        kap.Controls.Add(Bolum("Lisans ve Bayi", 500, 24));
        kap.Controls.Add(Etiket("Lisans Bitişi", 500, 50)); Yerlestir(kap, _bitis, 615, 50);
        kap.Controls.Add(Etiket("(işaretsiz = SÜRESİZ)", 785, 50));
        kap.Controls.Add(Etiket("Bağlı Bayi", 500, 80));    Yerlestir(kap, _bayi, 615, 80);

        kap.Controls.Add(Bolum("Yönetici Kullanıcı (ilk giriş bu bilgilerle)", 500, 110));
        kap.Controls.Add(Etiket("Kullanıcı Kodu", 500, 136)); Yerlestir(kap, _adminKodu, 615, 136);
        kap.Controls.Add(Etiket("Şifre", 775, 136));          Yerlestir(kap, _adminSifre, 820, 136);
        kap.Controls.Add(Etiket("Ad Soyad", 500, 166));       Yerlestir(kap, _adminAd, 615, 166);

        kap.Controls.Add(Bolum("Veritabanı Bağlantısı", 500, 196));
        kap.Controls.Add(Etiket("Tür", 500, 222));           Yerlestir(kap, _dbTuru, 615, 222);
        kap.Controls.Add(Etiket("SQL Sunucu", 500, 252));    Yerlestir(kap, _yerelSql, 615, 252);
        kap.Controls.Add(Etiket("Veritabanı", 500, 282));     Yerlestir(kap, _yerelDb, 615, 282);
        kap.Controls.Add(Etiket("Kullanıcı", 500, 312));       Yerlestir(kap, _yerelUser, 615, 312);
        kap.Controls.Add(Etiket("Şifre", 760, 312));            Yerlestir(kap, _yerelPass, 805, 312);

        kap.Controls.Add(Bolum("Hazır Stok (şablon firmadan kopya)", 500, 342));
        kap.Controls.Add(Etiket("Kaynak Firma", 500, 368)); Yerlestir(kap, _sablon, 615, 368);
        _sablonNot.Location = new Point(615, 398); kap.Controls.Add(_sablonNot);

        // --- Sağ sütun: modüller ---
        kap.Controls.Add(Bolum("Modüller", 970, 24));
        // Module check boxes start at y = 50 and step down 28 pixels each, so the third one lands
        // at 106. All of them start checked.
        int my = 50;
        foreach (var (kod, ad) in AnaModulKatalogu.Moduller)
        {
            var cb = new CheckBox
            {
                Text = ad, AutoSize = true, Checked = true,
                Location = new Point(970, my), Font = new Font("Segoe UI", 9.5F), ForeColor = UiTema.Metin
            };
            kap.Controls.Add(cb);
            _modulKutu[kod] = cb;
            my += 28;
        }

        // DB türü seçimine göre alanlar
        _dbTuru.Items.AddRange(new object[] { "Yerel SQL (müşteri sunucusu)", "Bulut (merkez veritabanı)" });
        // Changing the database type re-runs BaglantiKutulari. This includes the first selection
        // made in Yukle.
        _dbTuru.SelectedIndexChanged += (_, _) => BaglantiKutulari();
        _yerelPass.UseSystemPasswordChar = true;
        // A double-click toggles the password masking so the typed SQL password can be checked.
        _yerelPass.DoubleClick += (_, _) => _yerelPass.UseSystemPasswordChar = !_yerelPass.UseSystemPasswordChar;

        return kap;
    }

    protected override void Yukle()
    {
        // Index 0 is a plain string, not a BayiSecim, so if it stays selected Kaydet resolves the
        // dealer id to 0.
        _bayi.Items.Add("— Merkez —");
        // Merkez ana bayi: tüm bayiler seçilebilir. Yerel bayi (portal):
        // yalnızca kendisi.
        if (BayiServis.Durum.AnaBayi)
        {
            // A failing dealer list is swallowed, leaving only the placeholder entry to pick.
            try { foreach (var f in BayiServis.BayiListe()) _bayi.Items.Add(f); } catch { /* sessiz */ }
            _bayi.SelectedIndex = 0; // varsayılan Merkez
        }
        else
        {
            // The list is cleared and locked to a single entry. Kaydet ignores the selection here
            // and uses PortalFirmaId instead.
            _bayi.Items.Clear();
            _bayi.Items.Add("— Bu Bayi (ben) —");
            _bayi.SelectedIndex = 0; // yalnızca portal firması
            _bayi.Enabled = false;   // başka bayiye firma verilemez
        }

        _sablon.Items.Add("— Hazır stok yüklenmesin —");
        // A failing template list is swallowed, leaving only the "no stock" option.
        try
        {
            foreach (var (f, st, gr) in BayiServis.SablonListe())
                _sablon.Items.Add(new SablonOge(f, st, gr));
        }
        catch { /* sessiz */ }
        _sablon.SelectedIndex = 0;
        // This needs the two items added in Govde; on an empty list, setting index 1 would throw.
        _dbTuru.SelectedIndex = 1; // varsayılan: Bulut (RENVAVIK — tek adımda çalışır)
        BaglantiKutulari();
    }

    private void BaglantiKutulari()
    {
        bool yerel = _dbTuru.SelectedIndex == 0;
        _yerelSql.Enabled = _yerelDb.Enabled = _yerelUser.Enabled = _yerelPass.Enabled = yerel;
        _sablon.Enabled = !yerel; // hazır stok şablonu yalnızca bulut firmalar için
        // Resetting to the placeholder matters because Kaydet would otherwise still read a
        // template chosen earlier in the session. Kaydet also forces the template id to 0 for
        // local companies.
        if (yerel) _sablon.SelectedIndex = 0;
        _sablonNot.Text = yerel
            ? "Yerel firmada stok YEREL veritabanında yaşar — şablon kopyalanmaz."
            : "";
        DurumYaz(yerel
            ? "YEREL firma: portal kaydı açılır; müşteri veritabanı RENVAVIK script'iyle AYRICA kurulur."
            : "Firma bulutta (merkez RENVAVIK) açılır; kurulum tek adımda tamamlanır.");
    }

    protected override bool Kaydet()
    {
        var kod = _kodu.Text.Trim().ToUpperInvariant();
        // The length check runs on the trimmed text, so an input like " A " is rejected even
        // though it shows three characters.
        if (kod.Length < 2) { Uyar("Firma kodu en az 2 karakter olmalı.", _kodu); return false; }
        if (_unvan.Text.Trim().Length == 0) { Uyar("Ünvan boş olamaz.", _unvan); return false; }
        if (_adminKodu.Text.Trim().Length == 0) { Uyar("Yönetici kullanıcı kodu boş olamaz.", _adminKodu); return false; }
        // The admin password is trimmed both for this check and when passed on. The local SQL
        // password further down is passed exactly as typed.
        if (_adminSifre.Text.Trim().Length < 3) { Uyar("Yönetici şifresi en az 3 karakter olmalı.", _adminSifre); return false; }
        bool yerel = _dbTuru.SelectedIndex == 0;
        if (yerel && _yerelSql.Text.Trim().Length == 0)
        { Uyar("Yerel firma için SQL sunucu adresi gerekli.", _yerelSql); return false; }

        // Merkez bayi: listeden seçim. Yerel bayi: kendi portal firmasına bağlanır.
        int bayiId = BayiServis.Durum.AnaBayi
            ? ((_bayi.SelectedItem as BayiSecim)?.FirmaId ?? 0)
            : BayiServis.Durum.PortalFirmaId;
        // Only a SablonOge entry yields a source company id. The placeholder at index 0 gives 0,
        // which means nothing is copied.
        int sablonId = yerel ? 0 : ((_sablon.SelectedItem as SablonOge)?.Firma.FirmaId ?? 0);

        string kaynak = kod, unvan = _unvan.Text.Trim(), yetkili = _yetkili.Text.Trim(),
            telCep = _cepTel.Text.Trim(), email = _email.Text.Trim(), il = _il.Text.Trim(), ilce = _ilce.Text.Trim();
        int bid = bayiId;
        // Takes the date only, dropping the time part. Unchecked means no end date at all.
        DateTime? biris = _bitis.Checked ? _bitis.Value.Date : (DateTime?)null;
        // Olustur is not wrapped in a try here, so if it throws, Kaydet exits without returning a
        // value. It returns the new company id plus the counts of copied groups, stock, barcodes
        // and parameters.
        var (fid, grub, stok, bark, par) = BayiServis.Olustur(
            kaynak, unvan, yetkili, telCep, email, il, ilce, bid, biris,
            _adminKodu.Text.Trim(), _adminSifre.Text.Trim(),
            _adminAd.Text.Trim().Length > 0 ? _adminAd.Text.Trim() : _adminKodu.Text.Trim(),
            sablonId);

        // Ek kart alanları + bağlantı + modüller
        string ekNot = "";
        // This step runs after the company already exists. Its failure is recorded in ekNot
        // instead of aborting, so the company stays created. The last argument is true when the
        // current user is the main dealer or the company is local.
        try
        {
            BayiServis.KartGuncelle(fid, new FirmaKartBilgi
            {
                Unvan = unvan, Yetkili = _yetkili.Text.Trim(), CepTel = _cepTel.Text.Trim(),
                IsTel = _isTel.Text.Trim(), Email = email, Web = _web.Text.Trim(),
                Vd = _vd.Text.Trim(), VdNo = _vdNo.Text.Trim(), Adres1 = _adres1.Text.Trim(),
                Adres2 = _adres2.Text.Trim(), Il = il, Ilce = ilce,
                Bulut = !yerel, YerelSql = _yerelSql.Text.Trim(), YerelDb = _yerelDb.Text.Trim(),
                YerelUser = _yerelUser.Text.Trim(), YerelPass = _yerelPass.Text
            }, BayiServis.Durum.AnaBayi || yerel);
        }
        catch (Exception ex)
        {
            // Kurulum tamam — ek alanlar (Bulut vb.) yalnızca en güncel
            // RENVAVIK'de var. Hatayı NET göster (SqlException.Message yeterli).
            ekNot = "\n\n⚠ Firma kuruldu ancak ek kart alanları yazılamadı (merkezde BAYI_YONETIM.sql güncel mi?):\n"
                + ex.Message + "\nEksikleri Firma Yönet'ten tamamlayabilirsiniz.";
        }
        try
        {
            // The query is deferred, so it is evaluated only when Guncelle enumerates it. It
            // yields the module codes whose boxes are checked at that moment.
            var secilen = _modulKutu.Where(x => x.Value.Checked)
                                    .Select(x => x.Key);
            FirmaModulServis.Guncelle(fid, secilen);
        }
        catch (Exception ex)
        {
            ekNot += "\n\n⚠ Modül seçimleri yazılamadı: " + ex.Message + "\nFirma Yönet'ten sonradan ayarlayabilirsiniz.";
        }

        // The copy counts appear only when a template was chosen. Otherwise they are whatever
        // Olustur returned and are not shown.
        string sablonNot = sablonId > 0
            ? $"\nKopyalanan: {grub} grup · {stok} stok · {bark} barkod · {par} parametre." : "";
        string dbNot = yerel
            ? "\n\nYEREL FİRMA: müşteri sunucusunda RENVAVIK veritabanı SQL SCRIPT ile ayrıca kurulmalıdır" +
              $" (bağlantı: {_yerelSql.Text.Trim()} / {_yerelDb.Text.Trim()})."
            : "";
        // A non-empty ekNot, from either failed step, switches the message icon from information
        // to warning.
        Mesaj.Goster(this,
            $"“{kod}” firması kuruldu (No: {fid}).\n" +
            $"Giriş: firma kodu {kod}, kullanıcı {_adminKodu.Text.Trim()} (şifreyi müşteriye iletin)." +
            $"{sablonNot}{dbNot}{ekNot}",
            "CyvoDor", MessageBoxButtons.OK,
            ekNot.Length > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        // True is returned even after partial failures, because the company itself was created.
        return true;
    }

    private static Label Bolum(string t, int x, int y) => new()
    {
        Text = t, AutoSize = true, Location = new Point(x, y),
        Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), ForeColor = UiTema.Marka
    };

    /// <summary>
    /// Labels are drawn 4 pixels below the given y, so a label and a box placed at the same y sit
    /// offset by 4.
    /// </summary>
    private static Label Etiket(string t, int x, int y) => new()
    {
        Text = t, AutoSize = true, Location = new Point(x, y + 4),
        Font = new Font("Segoe UI", 9.5F), ForeColor = UiTema.Metin
    };

    /// <summary>
    /// Sets the position and adds the control to the container in one call, so layout lines stay on
    /// one row each.
    /// </summary>
    private static void Yerlestir(Control kap, Control c, int x, int y)
    {
        c.Location = new Point(x, y);
        kap.Controls.Add(c);
    }

    private static TextBox Kutu(int w) => new()
    { Size = new Size(w, 26), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10F), BackColor = UiTema.KutuZemin };

    /// <summary>
    /// DropDownList allows no free text, so SelectedItem is always one of the objects added to
    /// Items, or null.
    /// </summary>
    private static ComboBox Combo(int w) => new()
    { Size = new Size(w, 26), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10F) };

    /// <summary>
    /// Wraps a template company and its stock and group counts for the template list. ToString is
    /// what the list displays, for example "KOD — Unvan  (120 stok / 8 grup)".
    /// </summary>
    private sealed record SablonOge(BayiSecim Firma, int Stok, int Grup)
    {
        public override string ToString()
            => $"{Firma.Kodu} — {Firma.Unvan}  ({Stok} stok / {Grup} grup)";
    }
}
