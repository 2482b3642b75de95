/*
 * Edits one firm record across four areas: its card and database connection, its licence and demo
 * dates, its parent dealer and dealer/template flags, and its enabled modules. Govde builds every
 * control and must run before Yukle, because the module checkboxes and the two connection-type
 * entries only exist after it. Yukle copies the _f record, the card read from BayiServis and the
 * module set into those controls. Kaydet compares each section with what was loaded, writes only
 * the sections that differ and logs each change as "old >> new". The licence, dealer and flag
 * sections are editable and saved only when BayiServis.Durum.AnaBayi is true.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>BULUT — firma kartı, lisans, bağlı bayi, alt bayi / şablon işaretleri ve modüller.
/// Bayi da kendi firmasını bu ekrandan yönetir (lisans/bayi bölümü yalnız ana bayide açıktır).
/// Kullanıcı/yetki tanımı da BU EKRANDA: üstteki "Kullanıcılar / Yetkiler" düğmesi, seçilen
/// firmanın veritabanına bağlanıp kullanıcı yönetim ekranını açar.</summary>
public sealed class FirmaYonetForm : BaseKartForm
{
    /// <summary>
    /// Values loaded by Yukle and compared by Kaydet; KoduDegistirTikla also writes a new Kodu back
    /// into it.
    /// </summary>
    private readonly BayiFirma _f;
    /// <summary>
    /// Null when the card could not be read; Kaydet then skips the whole card section. After a save
    /// it holds the saved values, so the next save compares against those.
    /// </summary>
    private FirmaKartBilgi _kart;

    protected override string EkranBaslik => "Firma Yönet — " + _f.Kodu;
    private readonly TextBox _unvan = Kutu(330), _yetkili = Kutu(330), _cepTel = Kutu(200), _isTel = Kutu(200),
        _email = Kutu(330), _web = Kutu(330), _vd = Kutu(140), _vdNo = Kutu(120),
        _adres1 = Kutu(330), _adres2 = Kutu(330), _il = Kutu(140), _ilce = Kutu(120);
    // Firma kod düğmesi (gerçek kodu gösterir; tıklayınca kod değiştirilir — yalnız ana bayi).
    private readonly PosButton _koduBtn = new()
    {
        Renk = Color.FromArgb(217, 119, 6), RenkAlt = Color.FromArgb(146, 64, 14),
        Size = new Size(230, 24), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
    };
    // Bu firmanın kullanıcı/yetki ekranını doğrudan açar.
    private readonly PosButton _kullaniciBtn = new()
    {
        Text = "Kullanıcılar / Yetkiler…",
        Renk = Color.FromArgb(79, 70, 229), RenkAlt = Color.FromArgb(55, 48, 163),
        Size = new Size(190, 24), Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
    };
    /// <summary>
    /// With ShowCheckBox, an unticked box means no end date; Kaydet turns that into null, which the
    /// log shows as "Süresiz".
    /// </summary>
    private readonly DateTimePicker _bitis = new()
    {
        Format = DateTimePickerFormat.Short, ShowCheckBox = true, Value = DateTime.Today,
        Width = 160, Font = new Font("Segoe UI", 10f)
    };
    /// <summary>
    /// Loaded from and compared with the record's Aktif value, and passed to LisansGuncelle.
    /// </summary>
    private readonly CheckBox _aktif = Isaret("Firma AKTİF (kapatılırsa giriş engellenir)");
    // Uyarı mesajı — boş bırakılırsa varsayılan metin kullanılır.
    private readonly TextBox _uyari = Kutu(320);
    /// <summary>
    /// Follows the same convention as _bitis: unticked means no demo end date (null).
    /// </summary>
    private readonly DateTimePicker _demoBitis = new()
    {
        Format = DateTimePickerFormat.Short, ShowCheckBox = true, Value = DateTime.Today,
        Width = 160, Font = new Font("Segoe UI", 10f)
    };
    /// <summary>
    /// Saved only by the main dealer, together with the other licence fields.
    /// </summary>
    private readonly CheckBox _demoModu = Isaret("Demo Modu");

    /// <summary>
    /// Kaydet reads the selection as BayiSecim; the leading "— Merkez —" text entry is not one, so
    /// choosing it maps to dealer id 0.
    /// </summary>
    private readonly ComboBox _bayi = Combo(320);
    private readonly CheckBox _altBayi = Isaret("Bu firma bir ALT BAYİ (firma açabilir, kendi firmalarını yönetir)");
    private readonly CheckBox _sablon = Isaret("ŞABLON firma (yeni firmalara hazır stok kaynağı)");
    /// <summary>
    /// Index 0 means local SQL and index 1 means cloud; BaglantiKutulari and Kaydet both rely on
    /// this order.
    /// </summary>
    private readonly ComboBox _dbTuru = Combo(220);
    private readonly TextBox _yerelSql = Kutu(320), _yerelDb = Kutu(320), _yerelUser = Kutu(130),
        _yerelPass = Kutu(130), _uzakSql = Kutu(320);

    // AnaModulKatalogu.Moduller'den (tüm ana modüller) üretilir.
    private readonly Dictionary<int, CheckBox> _modulKutu = [];
    /// <summary>
    /// Module ids as loaded, used as the baseline for the added/removed log; it is replaced only
    /// after a logged change.
    /// </summary>
    private HashSet<int> _modulEski = [];

    /// <summary>
    /// Only stores the record and sets the size; the controls are laid out later in Govde.
    /// </summary>
    public FirmaYonetForm(BayiFirma f) { _f = f; ClientSize = new Size(1300, 536); }

    /// <summary>
    /// Lays out a fixed-position panel: card fields in the left column, licence/dealer/connection
    /// in the middle, modules on the right.
    /// </summary>
    protected override Control Govde()
    {
        // Row k of the card column: Y(0)=54, Y(3)=54+3*36=162, so rows are 36 px apart.
        int Y(int k) => 54 + k * 36;
        var c = new GroupBox { Dock = DockStyle.Fill, Text = _f.Unvan, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Padding = new Padding(10), BackColor = UiTema.Panel };

        // --- Firma Kartı ---
        c.Controls.Add(Bolum("Firma Kartı", 20, 24));
        // Its text is set in Yukle, because the code is only known from the record.
        Yerlestir(c, _koduBtn, 130, 20);
        _koduBtn.Click += (_, _) => KoduDegistirTikla();
        // Placed next to the code button; Yukle hides it for firms that are not cloud firms.
        Yerlestir(c, _kullaniciBtn, 370, 20);
        _kullaniciBtn.Click += (_, _) => KullanicilariAc();

        c.Controls.Add(Etiket("Ünvan", 20, Y(0))); Yerlestir(c, _unvan, 140, Y(0));
        c.Controls.Add(Etiket("Yetkili", 20, Y(1))); Yerlestir(c, _yetkili, 140, Y(1));
        c.Controls.Add(Etiket("Cep Tel", 20, Y(2))); Yerlestir(c, _cepTel, 140, Y(2));
        c.Controls.Add(Etiket("İş Tel", 20, Y(3))); Yerlestir(c, _isTel, 140, Y(3));
        c.Controls.Add(Etiket("E-posta", 20, Y(4))); Yerlestir(c, _email, 140, Y(4));
        c.Controls.Add(Etiket("Web", 20, Y(5))); Yerlestir(c, _web, 140, Y(5));
        c.Controls.Add(Etiket("Vergi D.", 20, Y(6))); Yerlestir(c, _vd, 140, Y(6));
        // Shares row 6 with the tax office, like İl/İlçe on row 9.
        c.Controls.Add(Etiket("No", 290, Y(6))); Yerlestir(c, _vdNo, 350, Y(6));
        c.Controls.Add(Etiket("Adres 1", 20, Y(7))); Yerlestir(c, _adres1, 140, Y(7));
        c.Controls.Add(Etiket("Adres 2", 20, Y(8))); Yerlestir(c, _adres2, 140, Y(8));
        c.Controls.Add(Etiket("İl", 20, Y(9))); Yerlestir(c, _il, 140, Y(9));
        c.Controls.Add(Etiket("İlçe", 290, Y(9))); Yerlestir(c, _ilce, 350, Y(9));

        // --- Lisans ---
        c.Controls.Add(Bolum("Lisans", 500, 24));
        c.Controls.Add(Etiket("Lisans Bitişi", 500, 52)); Yerlestir(c, _bitis, 615, 52);
        c.Controls.Add(Etiket("(işaretsiz = SÜRESİZ)", 785, 52));
        Yerlestir(c, _aktif, 615, 82);
        c.Controls.Add(Etiket("Demo Bitiş", 500, 106)); Yerlestir(c, _demoBitis, 615, 106);
        Yerlestir(c, _demoModu, 785, 106);
        c.Controls.Add(Etiket("Uyarı Mesajı", 500, 134)); Yerlestir(c, _uyari, 615, 134);

        // --- Bayi + alt bayi / şablon ---
        c.Controls.Add(Bolum("Bayi ve İşaretler", 500, 160));
        c.Controls.Add(Etiket("Bağlı Bayi", 500, 186)); Yerlestir(c, _bayi, 615, 186);
        Yerlestir(c, _altBayi, 615, 214);
        Yerlestir(c, _sablon, 615, 238);

        // --- Veritabanı Bağlantısı ---
        c.Controls.Add(Bolum("Veritabanı Bağlantısı", 500, 264));
        c.Controls.Add(Etiket("Tür", 500, 288)); Yerlestir(c, _dbTuru, 615, 288);
        c.Controls.Add(Etiket("SQL Sunucu", 500, 314)); Yerlestir(c, _yerelSql, 615, 314);
        c.Controls.Add(Etiket("Veritabanı", 500, 340)); Yerlestir(c, _yerelDb, 615, 340);
        c.Controls.Add(Etiket("Kullanıcı", 500, 366)); Yerlestir(c, _yerelUser, 615, 366);
        c.Controls.Add(Etiket("Şifre", 760, 366)); Yerlestir(c, _yerelPass, 805, 366);
        c.Controls.Add(Etiket("Uzak SQL (dışarıdan)", 500, 392)); Yerlestir(c, _uzakSql, 615, 392);
        // An empty remote address is stored as empty and means it is not used.
        UiTema.Ipucu(_uzakSql, "boş = kullanılmaz");

        // --- Modüller ---
        c.Controls.Add(Bolum("Modüller", 1120, 24));
        // Checkboxes start at y=50 and step 28 px, so the third module sits at 106.
        int my = 50;
        foreach (var (id, ad) in AnaModulKatalogu.Moduller)
        {
            var ck = new CheckBox
            {
                Text = ad, AutoSize = true, Location = new Point(1120, my),
                Font = new Font("Segoe UI", 9.5f), ForeColor = UiTema.Metin
            };
            c.Controls.Add(ck);
            // Maps the module id to its checkbox. Yukle ticks boxes by id and Kaydet collects
            // ticked ids from this map.
            _modulKutu[id] = ck;
            my += 28;
        }

        // The order sets the index meaning: 0 local, 1 cloud.
        _dbTuru.Items.AddRange(new object[] { "Yerel SQL (müşteri sunucusu)", "Bulut (merkez veritabanı)" });
        _dbTuru.SelectedIndexChanged += (_, _) => BaglantiKutulari();
        _yerelPass.UseSystemPasswordChar = true;
        // Double-clicking the password box toggles masking; the status text tells users about
        // this.
        _yerelPass.DoubleClick += (_, _) => _yerelPass.UseSystemPasswordChar = !_yerelPass.UseSystemPasswordChar;

        return c;
    }
    /// <summary>
    /// Fills the controls and sets what is editable; the card and module reads are each wrapped so
    /// a failure disables fields or leaves boxes empty instead of closing the form.
    /// </summary>
    protected override void Yukle()
    {
        _kullaniciBtn.Visible = _f.Bulut; // bulut olmayan firmada bağlanıp okunacak yer yok
        // Changing the code is offered only to the main dealer.
        _koduBtn.Visible = BayiServis.Durum.AnaBayi;
        _koduBtn.Text = "Kodu: " + _f.Kodu + " — Değiştir…";
        // A stored end date ticks the picker and shows the date; no date leaves it unticked, which
        // reads back as null on save.
        if (_f.UyelikBitis is { } be) { _bitis.Checked = true; _bitis.Value = be; } else _bitis.Checked = false;
        _aktif.Checked = _f.Aktif;
        _uyari.Text = _f.UyariMesaji;
        _demoModu.Checked = _f.DemoModu;
        if (_f.DemoBitis is { } db0) { _demoBitis.Checked = true; _demoBitis.Value = db0; } else _demoBitis.Checked = false;
        _altBayi.Checked = _f.AltBayi;
        _sablon.Checked = _f.Sablon;

        // Bağlı bayi: ana bayi listeden seçer (kendisi hariç); bayi kendi firmasının
        // bağlı bayisini değiştiremez, yalnız görür.
        if (BayiServis.Durum.AnaBayi)
        {
            // Index 0 stands for no parent dealer; Kaydet turns it into id 0.
            _bayi.Items.Add("— Merkez —");
            try
            {
                foreach (var b in BayiServis.BayiListe())
                {
                    // A firm cannot be its own parent, so it is left out of the list.
                    if (b.FirmaId == _f.FirmaId) continue; // kendi kendisi olamaz
                    _bayi.Items.Add(b);
                    // Preselects the current parent if it is in the list; otherwise the check
                    // below falls back to "— Merkez —".
                    if (b.FirmaId == _f.BayiId) _bayi.SelectedItem = b;
                }
            }
            catch { }
            // Also covers a failed list read, since the catch above leaves only the first entry.
            if (_bayi.SelectedIndex < 0) _bayi.SelectedIndex = 0;
        }
        else
        {
            // A non-main dealer sees the current parent name read-only; an empty name shows as the
            // centre.
            _bayi.Items.Add(_f.BayiAdi.Length > 0 ? _f.BayiAdi : "— Merkez —");
            _bayi.SelectedIndex = 0;
            // Bayi kendi firmasının lisansına ve bağlı bayisine dokunamasın — ama firma
            // kartı ve bağlantıyı düzenleyebilsin.
            foreach (var kontrol in new Control[] { _bitis, _aktif, _uyari, _demoModu, _demoBitis, _bayi, _altBayi, _sablon })
                kontrol.Enabled = false;
        }

        // Firma kartı (merkezdeki CYVODORCOM.BAYI_FIRMALAR) — okunamazsa form
        // kapanmak yerine alanlar pasif kalır.
        try { _kart = BayiServis.Kart(_f.FirmaId); } catch { _kart = null; }
        // The card and connection fields are filled only when the card read succeeded.
        if (_kart is { } k)
        {
            _unvan.Text = k.Unvan; _yetkili.Text = k.Yetkili; _cepTel.Text = k.CepTel;
            _isTel.Text = k.IsTel; _email.Text = k.Email; _web.Text = k.Web;
            _vd.Text = k.Vd; _vdNo.Text = k.VdNo; _adres1.Text = k.Adres1; _adres2.Text = k.Adres2;
            _il.Text = k.Il; _ilce.Text = k.Ilce;
            // A cloud card selects index 1, a local one index 0.
            _dbTuru.SelectedIndex = k.Bulut ? 1 : 0;
            _yerelSql.Text = k.YerelSql; _yerelDb.Text = k.YerelDb; _yerelUser.Text = k.YerelUser;
            _yerelPass.Text = k.YerelPass; _uzakSql.Text = k.UzakSql;
            // Called directly so the enabled state matches even when setting the index raised no
            // change event.
            BaglantiKutulari();
            DurumYaz(BayiServis.Durum.AnaBayi
                ? "Yalnız değişen bölümler kaydedilir · Şifre kutusuna çift tık = göster/gizle."
                : "Kimlik ve bağlantı düzenlenebilir (lisans/bayi bölümü merkezdedir) · Şifreye çift tık = göster/gizle.");
        }
        else
        {
            // Without a card there is nothing to compare against, so all card and connection
            // fields are locked.
            foreach (var kontrol in new Control[] { _unvan, _yetkili, _cepTel, _isTel, _email, _web, _vd, _vdNo,
                                                    _adres1, _adres2, _il, _ilce, _dbTuru, _yerelSql, _yerelDb,
                                                    _yerelUser, _yerelPass, _uzakSql })
                kontrol.Enabled = false;
            DurumYaz("Firma kartı okunamadı (merkezde BAYI_YONETIM.sql güncel mi?) — yalnız lisans/bayi bölümü düzenlenebilir.");
        }

        // Modül seçimleri (bulut FIRMA_MODULLER)
        try
        {
            // The same set is kept as the baseline for the module change log in Kaydet.
            var mev = FirmaModulServis.Getir(_f.FirmaId);
            _modulEski = mev;
            // Boxes whose id is not in the stored set end up unticked.
            foreach (var (id, ck) in _modulKutu) ck.Checked = mev.Contains(id);
        }
        catch { /* bulut yok — kutular boş kalır */ }
    }

    /// <summary>Yerel/Bulut seçimine göre sunucu bölümü: Yerel = elle SQL
    /// sunucusu/veritabanı/kullanıcı/şifre; Bulut = bu alanlar kapalı.</summary>
    private void BaglantiKutulari()
    {
        // Also locks the remote SQL field for cloud firms, not just the local server fields.
        bool yerel = _dbTuru.SelectedIndex == 0;
        _yerelSql.Enabled = _yerelDb.Enabled = _yerelUser.Enabled = _yerelPass.Enabled = _uzakSql.Enabled = yerel;
    }

    /// <summary>Yalnız değişen bölümleri buluta yazar; lisans/bayi bölümünü yalnız ana bayi kaydeder.</summary>
    protected override bool Kaydet()
    {
        // Log text for a date: null shows as "Süresiz", otherwise day.month.year.
        static string Tarih(DateTime? d) => d?.ToString("dd.MM.yyyy") ?? "Süresiz";
        static string Bicim(bool b) => b ? "Evet" : "Hayır";

        // The card section runs only if the card was loaded. Exceptions from the BayiServis calls
        // here and below are not caught in this method.
        if (_kart is { } orijinal) // ana bayi + bayi düzenler
        {
            var yeni = new FirmaKartBilgi
            {
                Unvan = _unvan.Text.Trim(), Yetkili = _yetkili.Text.Trim(), CepTel = _cepTel.Text.Trim(),
                IsTel = _isTel.Text.Trim(), Email = _email.Text.Trim(), Web = _web.Text.Trim(),
                Vd = _vd.Text.Trim(), VdNo = _vdNo.Text.Trim(), Adres1 = _adres1.Text.Trim(),
                Adres2 = _adres2.Text.Trim(), Il = _il.Text.Trim(), Ilce = _ilce.Text.Trim(),
                Bulut = _dbTuru.SelectedIndex == 1, YerelSql = _yerelSql.Text.Trim(),
                YerelDb = _yerelDb.Text.Trim(), YerelUser = _yerelUser.Text.Trim(),
                YerelPass = _yerelPass.Text, UzakSql = _uzakSql.Text.Trim()
            };
            // Validation stops the whole save, so no section is written when the title is empty.
            if (yeni.Unvan.Length == 0) { Uyar("Ünvan boş olamaz.", _unvan); return false; }
            // A local firm needs a server address; a cloud firm does not.
            if (!yeni.Bulut && yeni.YerelSql.Length == 0) { Uyar("Yerel firma için SQL sunucu adresi gerekli.", _yerelSql); return false; }

            var kartFark = new List<string>();
            // Adds "name : old >> new" only when the two strings differ, so unchanged fields leave
            // no log entry.
            void Kars(string ad, string eski, string yeniDeger)
            {
                if (eski != yeniDeger) kartFark.Add($"{ad} : {eski} >> {yeniDeger}");
            }
            Kars("Ünvan", orijinal.Unvan, yeni.Unvan); Kars("Yetkili", orijinal.Yetkili, yeni.Yetkili);
            Kars("Cep Tel", orijinal.CepTel, yeni.CepTel); Kars("İş Tel", orijinal.IsTel, yeni.IsTel);
            Kars("E-posta", orijinal.Email, yeni.Email); Kars("Web", orijinal.Web, yeni.Web);
            Kars("Vergi D.", orijinal.Vd, yeni.Vd); Kars("Vergi No", orijinal.VdNo, yeni.VdNo);
            Kars("Adres 1", orijinal.Adres1, yeni.Adres1); Kars("Adres 2", orijinal.Adres2, yeni.Adres2);
            Kars("İl", orijinal.Il, yeni.Il); Kars("İlçe", orijinal.Ilce, yeni.Ilce);
            Kars("DB Türü", orijinal.Bulut ? "Bulut" : "Yerel", yeni.Bulut ? "Bulut" : "Yerel");
            Kars("SQL Sunucu", orijinal.YerelSql, yeni.YerelSql); Kars("Veritabanı", orijinal.YerelDb, yeni.YerelDb);
            Kars("SQL Kullanıcı", orijinal.YerelUser, yeni.YerelUser);
            // The password change is logged with both values masked as ***.
            if (orijinal.YerelPass != yeni.YerelPass) kartFark.Add("SQL Şifre : *** >> ***");
            Kars("Uzak SQL", orijinal.UzakSql, yeni.UzakSql);

            if (kartFark.Count > 0)
            {
                // True if any field that decides how the firm's database is reached has changed:
                // the type, server, database, user, password or remote address.
                bool baglantiDegisti = yeni.Bulut != orijinal.Bulut || yeni.YerelSql != orijinal.YerelSql
                    || yeni.YerelDb != orijinal.YerelDb || yeni.YerelUser != orijinal.YerelUser
                    || yeni.YerelPass != orijinal.YerelPass || yeni.UzakSql != orijinal.UzakSql;
                // Answering No returns false before anything is written, so the licence, dealer
                // and module sections are not saved either.
                if (baglantiDegisti && Mesaj.Goster(this,
                        "Veritabanı bağlantı bilgileri değişiyor — bu firmanın TÜM kasalarının girişini etkiler.\nDevam edilsin mi?",
                        "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return false;
                // The third argument is true for the main dealer or when the connection changed.
                BayiServis.KartGuncelle(_f.FirmaId, yeni, BayiServis.Durum.AnaBayi || baglantiDegisti);
                // The saved values become the new baseline, so a second save with no edits writes
                // nothing.
                _kart = yeni;
                // All card changes go into one log entry, joined with " \ ".
                BayiServis.LogYaz(_f.FirmaId, "DUZELT", string.Join(" \\ ", kartFark));
            }
        }

        // Only the main dealer saves these sections; for others the controls were disabled in
        // Yukle.
        if (BayiServis.Durum.AnaBayi)
        {
            // Lisans
            DateTime? yBitis = _bitis.Checked ? _bitis.Value.Date : null;
            // Only the date part is used, so the time of day cannot cause a false difference.
            DateTime? yDemoBitis = _demoBitis.Checked ? _demoBitis.Value.Date : null;
            var lifark = new List<string>();
            // Example: a stored 31.12 and a picker left at 31.12 compare equal and are not logged;
            // unticking gives null versus a date, which logs "31.12.yyyy >> Süresiz".
            if (yBitis != _f.UyelikBitis?.Date) lifark.Add("Lisans Bitiş : " + Tarih(_f.UyelikBitis) + " >> " + Tarih(yBitis));
            if (_aktif.Checked != _f.Aktif) lifark.Add("Aktif : " + Bicim(_f.Aktif) + " >> " + Bicim(_aktif.Checked));
            if (_uyari.Text.Trim() != _f.UyariMesaji.Trim()) lifark.Add("Uyarı Mesajı : " + _f.UyariMesaji.Trim() + " >> " + _uyari.Text.Trim());
            if (_demoModu.Checked != _f.DemoModu) lifark.Add("Demo Modu : " + Bicim(_f.DemoModu) + " >> " + Bicim(_demoModu.Checked));
            if (yDemoBitis != _f.DemoBitis?.Date) lifark.Add("Demo Bitiş : " + Tarih(_f.DemoBitis) + " >> " + Tarih(yDemoBitis));
            if (lifark.Count > 0)
            {
                // All licence fields are written in one call whenever at least one of them
                // differs.
                BayiServis.LisansGuncelle(_f.FirmaId, yBitis, _aktif.Checked, _uyari.Text.Trim(), _demoModu.Checked,
                                          yDemoBitis);
                BayiServis.LogYaz(_f.FirmaId, "LISANS", string.Join(" \\ ", lifark));
            }

            // Bağlı bayi
            var yeniBayi = (_bayi.SelectedItem as BayiSecim)?.FirmaId ?? 0;
            // Example: a firm with BayiId 5 moved back to "— Merkez —" gives yeniBayi 0, which
            // differs, so it is reassigned.
            if (yeniBayi != _f.BayiId)
            {
                // A previous id of 0 or less is logged as "Merkez" rather than the stored name.
                var af1 = _f.BayiId > 0 ? _f.BayiAdi : "Merkez";
                var af2 = _bayi.SelectedItem?.ToString() ?? "Merkez";
                // The BAYIATA log entry is written only after this call has returned.
                BayiServis.BayiAta(_f.FirmaId, yeniBayi);
                BayiServis.LogYaz(_f.FirmaId, "BAYIATA", "Bağlı Bayi : " + af1 + " >> " + af2);
            }

            // İşaretler
            if (_altBayi.Checked != _f.AltBayi)
            {
                // Each flag is written and logged separately, and only when it changed.
                BayiServis.Isaretle(_f.FirmaId, "ALTBAYI", _altBayi.Checked);
                BayiServis.LogYaz(_f.FirmaId, "ISARET", "ALT BAYİ : " + Bicim(_f.AltBayi) + " >> " + Bicim(_altBayi.Checked));
            }
            if (_sablon.Checked != _f.Sablon)
            {
                BayiServis.Isaretle(_f.FirmaId, "SABLON", _sablon.Checked);
                BayiServis.LogYaz(_f.FirmaId, "ISARET", "ŞABLON : " + Bicim(_f.Sablon) + " >> " + Bicim(_sablon.Checked));
            }
        }

        // Modüller — bulutta (FIRMA_MODULLER). Değişen modüller tek giriş halinde
        // İşlem Kaydı'na yazılır (bayi modül değiştirince de iz düşer).
        try
        {
            // The full ticked set is sent every time, even when nothing changed; only the log
            // below depends on a difference.
            var secili = _modulKutu.Where(x => x.Value.Checked).Select(x => x.Key).ToHashSet();
            FirmaModulServis.Guncelle(_f.FirmaId, secili);
            // Maps module id to name for the log. Item1 is the id and Item2 the name, as in the
            // Govde loop.
            var adSozluk = AnaModulKatalogu.Moduller.ToDictionary(m => m.Item1, m => m.Item2);
            // Example: old {1,2} and new {1,3} give added [name of 3] and removed [name of 2]. An
            // id missing from the catalogue is logged as its number.
            var eklenen = secili.Except(_modulEski).Select(id => adSozluk.GetValueOrDefault(id, id.ToString())).ToList();
            var cikan = _modulEski.Except(secili).Select(id => adSozluk.GetValueOrDefault(id, id.ToString())).ToList();
            if (eklenen.Count > 0 || cikan.Count > 0)
            {
                var parca = new List<string>();
                if (eklenen.Count > 0) parca.Add("Eklenen : " + string.Join(", ", eklenen));
                if (cikan.Count > 0) parca.Add("Çıkan : " + string.Join(", ", cikan));
                BayiServis.LogYaz(_f.FirmaId, "MODUL", string.Join(" \\ ", parca));
                // The baseline moves forward only after a logged change, so the next save compares
                // against what was last written.
                _modulEski = secili;
            }
        }
        catch (Exception ex) { Mesaj.Goster(this, "Modül seçimleri kaydedilemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        // Still returns true when the module write failed; that failure only produces the warning
        // above.
        return true;
    }

    /// <summary>
    /// Opens the user screen for this firm and shows any failure as a message.
    /// </summary>
    private void KullanicilariAc()
    {
        try
        {
            // The target is looked up by firm id and passed with the code into the firm context
            // below.
            var hedef = FirmaModulServis.HedefDize(_f.FirmaId);
            // The firm context is disposed after the dialog closes, because both using blocks end
            // once ShowDialog returns.
            using (KullaniciServis.FirmaBaglami(_f.FirmaId, hedef, _f.Kodu))
            using (var f = new KullaniciTanimForm(_f.Kodu + " — " + _f.Unvan))
                f.ShowDialog(this);
        }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Firma kullanıcıları açılamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Available only to the main dealer, since the button is hidden otherwise.
    /// </summary>
    private void KoduDegistirTikla()
    {
        var eski = _f.Kodu;
        var yeni = MetinGirDialog.Sor(this, "Firma Kodu Değiştir",
            "Mevcut kod: " + eski + "\nDEĞİŞTİRİLİRSE bu firmanın TÜM bilgisayarları yeni koduyla ONLINE yeniden giriş yapmalıdır (eski kod artık çalışmaz).",
            eski, 20, false);
        // Null means the dialog was cancelled.
        if (yeni == null) return;
        // Example: " ab12 " becomes "AB12" before it is compared with the current code.
        yeni = yeni.Trim().ToUpperInvariant();
        // An empty input or an unchanged code ends quietly.
        if (yeni.Length == 0 || yeni == eski) return;
        if (!Mesaj.Onay(this, $"“{eski}” → “{yeni}” olarak değiştirilsin mi?\nBu firmanın tüm makineleri yeni "
                            + "koduyla yeniden ONLINE giriş yapana kadar giriş sorunu yaşayabilir.", "CyvoDor"))
            return;

        // If this call fails, the method returns before logging, so the log and the stored code
        // never show a change that did not happen.
        try { BayiServis.KoduDegistir(_f.FirmaId, yeni); }
        catch (Exception ex) { Mesaj.Hata(this, "Firma kodu değiştirilemedi:\n" + ex.Message, "CyvoDor"); return; }
        BayiServis.LogYaz(_f.FirmaId, "KODU", "Firma Kodu : " + eski + " >> " + yeni);
        // Updates the held record so the button and later code messages use the new value.
        _f.Kodu = yeni;
        _koduBtn.Text = "Kodu: " + _f.Kodu + " — Değiştir…";
        Mesaj.Bilgi(this, $"Firma kodu değiştirildi: {eski} → {yeni}.\nEkranı kapatıp yeniden açarsanız başlıkta da güncel görünür.", "CyvoDor");
    }

    /// <summary>
    /// Section heading label, bold and in the brand colour.
    /// </summary>
    private static Label Bolum(string t, int x, int y) => new()
    {
        Text = t, AutoSize = true, Location = new Point(x, y), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = UiTema.Marka
    };
    /// <summary>
    /// Field label, moved 4 px down so its text lines up with the 26 px high box beside it.
    /// </summary>
    private static Label Etiket(string t, int x, int y) => new()
    {
        Text = t, AutoSize = true, Location = new Point(x, y + 4), Font = new Font("Segoe UI", 9.5f), ForeColor = UiTema.Metin
    };
    /// <summary>
    /// Sets the position and adds the control to the container in one step.
    /// </summary>
    private static void Yerlestir(Control kap, Control c, int x, int y) { c.Location = new Point(x, y); kap.Controls.Add(c); }

    /// <summary>
    /// Single-line input of the given width with the shared height, font and background.
    /// </summary>
    private static TextBox Kutu(int w) => new()
    {
        Size = new Size(w, 26), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10f), BackColor = UiTema.KutuZemin
    };
    /// <summary>
    /// DropDownList allows only picking existing items, so the connection type is always index 0 or
    /// 1 once an item is selected.
    /// </summary>
    private static ComboBox Combo(int w) => new() { Width = w, Height = 26, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10f) };
    /// <summary>
    /// Auto-sized checkbox; the caller places it with Yerlestir.
    /// </summary>
    private static CheckBox Isaret(string t) => new()
    {
        Text = t, AutoSize = true, Font = new Font("Segoe UI", 9.5f), ForeColor = UiTema.Metin
    };
}
