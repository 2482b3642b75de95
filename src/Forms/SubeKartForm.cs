/*
 * Provides the Windows Forms card for creating or editing a branch record, with six tabs: general
 * details, e-invoice, e-archive, e-dispatch credentials, an optional remote SQL connection, and
 * per-branch XSLT template uploads. The constructor stores the record, or null for a new branch.
 * Govde builds the tabbed layout and registers one status label per template file name. Yukle
 * refreshes those labels and copies the record's values into the controls. Kaydet writes the
 * control values back into the record, checks any port in the server field, and hands the record
 * to TanimServis.SubeKaydet. Template uploads need a saved branch with a positive Id, because the
 * database calls are keyed by firm Id and branch Id.
 */
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Şube kartı — Genel Bilgiler, E-Fatura, E-Arşiv, E-İrsaliye, Bağlantı ve
/// E-Belge Şablonları sekmeleri; kayıt TanimServis üzerinden yapılır.</summary>
public sealed class SubeKartForm : BaseKartForm
{
    /// <summary>
    /// The branch being edited, or null when the form creates a new branch. Kaydet edits this same
    /// object in place rather than a copy.
    /// </summary>
    private readonly SubeKayit? _s;

    /// <summary>
    /// The title reads "Yeni Şube" when there is no record and "Şube Düzelt" otherwise.
    /// </summary>
    protected override string EkranBaslik => _s is null ? "Yeni Şube" : "Şube Düzelt";

    private readonly TextBox _kodu = TanimUi.Kutu(120), _adi = TanimUi.Kutu(280);
    private readonly TextBox _adres1 = TanimUi.Kutu(730), _adres2 = TanimUi.Kutu(730);
    private readonly TextBox _il = TanimUi.Kutu(300), _ilce = TanimUi.Kutu(280);
    private readonly TextBox _tel = TanimUi.Kutu(300), _fax = TanimUi.Kutu(280);
    private readonly TextBox _email = TanimUi.Kutu(300), _web = TanimUi.Kutu(280);
    private readonly TextBox _yazUnvani = TanimUi.Kutu(730), _subeVd = TanimUi.Kutu(300);
    private readonly TextBox _subeVdNo = TanimUi.Kutu(280), _tsicilNo = TanimUi.Kutu(300);
    private readonly TextBox _mersisNo = TanimUi.Kutu(280), _bankaIban = TanimUi.Kutu(300);
    /// <summary>
    /// The check box lets the lock date be left unset. Kaydet stores null when it is unchecked and
    /// only the date part when it is checked.
    /// </summary>
    private readonly DateTimePicker _kilitTarihi = new() { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Value = DateTime.Today, Width = 200, Font = new Font("Segoe UI", 10F) };

    private readonly TextBox _efAutWsdl = TanimUi.Kutu(460), _efWsdl = TanimUi.Kutu(460);
    private readonly TextBox _efKullanici = TanimUi.Kutu(220), _efParola = TanimUi.Kutu(220);
    private readonly TextBox _efPrefiks = TanimUi.Kutu(80), _efPkutusu = TanimUi.Kutu(320), _efGonEtiket = TanimUi.Kutu(320);

    private readonly TextBox _eaWsdl = TanimUi.Kutu(460), _eaKullanici = TanimUi.Kutu(220);
    private readonly TextBox _eaParola = TanimUi.Kutu(220), _eaPrefiks = TanimUi.Kutu(80);

    private readonly TextBox _eiWsdl = TanimUi.Kutu(460), _eiKullanici = TanimUi.Kutu(220);
    private readonly TextBox _eiParola = TanimUi.Kutu(220), _eiPrefiks = TanimUi.Kutu(80), _eiPkutusu = TanimUi.Kutu(320);

    /// <summary>
    /// Holds the counterpart branch number as text. Kaydet parses it to an int, and Yukle shows
    /// zero or negative values as an empty box.
    /// </summary>
    private readonly TextBox _ikSubeId = TanimUi.Kutu(120);
    private readonly TextBox _sqlIp = TanimUi.Kutu(220), _sqlDb = TanimUi.Kutu(220);
    private readonly TextBox _sqlUser = TanimUi.Kutu(220), _sqlPass = TanimUi.Kutu(220);

    public SubeKartForm(SubeKayit? s)
    {
        _s = s;
        // The 900×560 client area has to fit the Genel Bilgiler grid, whose right-hand boxes start
        // at x=600 and reach 880 px wide.
        ClientSize = new Size(900, 560);
    }

    protected override Control Govde()
    {
        // Gives the top of grid row p with a 32 px pitch. For example, Y(0)=20, Y(3)=116 and
        // Y(9)=308. Rows 0–9 therefore fit above 340 px.
        int Y(int p) => 20 + p * 32;

        var kok = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };
        var tabs = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9.5F) };

        // ── Genel Bilgiler ──
        var tabGenel = new TabPage("Genel Bilgiler");
        var pg = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };
        // Each Genel Bilgiler row has a label at x=20 and a box at x=150, and in most rows a
        // second pair at x=470/600. The full-width boxes are 730 px wide and span both columns.
        pg.Controls.Add(Etiket("Şube Kodu", 20, Y(0))); Yerlestir(pg, _kodu, 150, Y(0));
        pg.Controls.Add(Etiket("Şube Adı", 470, Y(0))); Yerlestir(pg, _adi, 600, Y(0));
        Yerlestir(pg, _adres1, 150, Y(1)); pg.Controls.Add(Etiket("Adres 1", 20, Y(1)));
        Yerlestir(pg, _adres2, 150, Y(2)); pg.Controls.Add(Etiket("Adres 2", 20, Y(2)));
        pg.Controls.Add(Etiket("İl", 20, Y(3))); Yerlestir(pg, _il, 150, Y(3));
        pg.Controls.Add(Etiket("İlçe", 470, Y(3))); Yerlestir(pg, _ilce, 600, Y(3));
        pg.Controls.Add(Etiket("Tel", 20, Y(4))); Yerlestir(pg, _tel, 150, Y(4));
        pg.Controls.Add(Etiket("Fax", 470, Y(4))); Yerlestir(pg, _fax, 600, Y(4));
        pg.Controls.Add(Etiket("E-Posta", 20, Y(5))); Yerlestir(pg, _email, 150, Y(5));
        pg.Controls.Add(Etiket("Web", 470, Y(5))); Yerlestir(pg, _web, 600, Y(5));
        Yerlestir(pg, _yazUnvani, 150, Y(6)); pg.Controls.Add(Etiket("Şubenin Resmi Ünvanı", 20, Y(6)));
        pg.Controls.Add(Etiket("Vergi Dairesi", 20, Y(7))); Yerlestir(pg, _subeVd, 150, Y(7));
        pg.Controls.Add(Etiket("VKN", 470, Y(7))); Yerlestir(pg, _subeVdNo, 600, Y(7));
        pg.Controls.Add(Etiket("Ticaret Sicil No", 20, Y(8))); Yerlestir(pg, _tsicilNo, 150, Y(8));
        pg.Controls.Add(Etiket("Mersis No", 470, Y(8))); Yerlestir(pg, _mersisNo, 600, Y(8));
        pg.Controls.Add(Etiket("Banka IBAN", 20, Y(9))); Yerlestir(pg, _bankaIban, 150, Y(9));
        pg.Controls.Add(Etiket("Kilit Tarihi", 470, Y(9))); Yerlestir(pg, _kilitTarihi, 600, Y(9));
        tabGenel.Controls.Add(pg);

        // ── E-Fatura ──
        var tabEf = new TabPage("E-Fatura");
        var pef = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(pef, "Auth WSDL", _efAutWsdl, 0);
        TanimUi.Satir(pef, "E-Fatura WSDL", _efWsdl, 1);
        TanimUi.Satir(pef, "Kullanıcı", _efKullanici, 2);
        TanimUi.Satir(pef, "Parola", _efParola, 3);
        TanimUi.Satir(pef, "Prefiks", _efPrefiks, 4);
        TanimUi.Satir(pef, "Posta Kutusu (alias)", _efPkutusu, 5);
        TanimUi.Satir(pef, "Gönderici Etiketi", _efGonEtiket, 6);
        tabEf.Controls.Add(pef);

        // ── E-Arşiv ──
        var tabEa = new TabPage("E-Arşiv");
        var pea = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(pea, "E-Arşiv WSDL", _eaWsdl, 0);
        TanimUi.Satir(pea, "Kullanıcı", _eaKullanici, 1);
        TanimUi.Satir(pea, "Parola", _eaParola, 2);
        TanimUi.Satir(pea, "Prefiks", _eaPrefiks, 3);
        tabEa.Controls.Add(pea);

        // ── E-İrsaliye ──
        var tabEi = new TabPage("E-İrsaliye");
        var pei = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(pei, "E-İrsaliye WSDL", _eiWsdl, 0);
        TanimUi.Satir(pei, "Kullanıcı", _eiKullanici, 1);
        TanimUi.Satir(pei, "Parola", _eiParola, 2);
        TanimUi.Satir(pei, "Prefiks", _eiPrefiks, 3);
        TanimUi.Satir(pei, "Posta Kutusu (alias)", _eiPkutusu, 4);
        tabEi.Controls.Add(pei);

        // ── Bağlantı ──
        var tabBaglanti = new TabPage("Bağlantı");
        var pb2 = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        pb2.Controls.Add(new Label
        {
            Text = "Boş bırakılırsa bu şube AYNI merkezi veritabanında sayılır (uzak bağlantı kurulmaz).\n" +
                   "Doldurulursa Kasa Teslim ekranı bu şubeye kendi SQL sunucusundan CANLI bağlanır.\n" +
                   "Sunucu/IP'de port varsa virgülle eklenir — örn. 203.0.113.10,14350.",
            AutoSize = false, Location = new Point(16, 8), Size = new Size(620, 54), ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5F)
        });
        // Row indexes start at 2 rather than 0, which leaves the first two row slots to the
        // explanatory note above.
        TanimUi.Satir(pb2, "Karşı Şube No (IKSUBEID)", _ikSubeId, 2);
        TanimUi.Satir(pb2, "Sunucu / IP", _sqlIp, 3);
        TanimUi.Satir(pb2, "Veritabanı", _sqlDb, 4);
        TanimUi.Satir(pb2, "Kullanıcı", _sqlUser, 5);
        TanimUi.Satir(pb2, "Parola", _sqlPass, 6);
        tabBaglanti.Controls.Add(pb2);

        // ── E-Belge Şablonları (XSLT) ──
        var tabSablon = new TabPage("E-Belge Şablonları");
        var psb = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        psb.Controls.Add(new Label
        {
            Text = "GİB'e gönderilecek/görüntülenecek XSLT şablonları burada şubeye özel olarak SUBESABLON'a\n" +
                   "yüklenir. Yükleme sonrası içerik veritabanından HEMEN geri okunup Türkçe karakterlerin\n" +
                   "(İ/ş/ğ/ö/ü/ç) bozulmadan gidip geldiği doğrulanır.",
            AutoSize = false, Location = new Point(0, 0), Size = new Size(820, 54), ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5F)
        });
        // The template rows start below the 54 px note and are 46 px apart, so they sit at y=66,
        // 112 and 158.
        int syY = 58 + 8;
        // Each file name passed here becomes a key in _sbDurum and is also the name used for the
        // database calls in SablonDurumYenile and SablonYukle.
        SablonSatiriEkle(psb, "E-Fatura", "Default.xslt", syY); syY += 46;
        SablonSatiriEkle(psb, "E-Arşiv", "DefaultArsiv.xslt", syY); syY += 46;
        SablonSatiriEkle(psb, "E-İrsaliye", "Irsaliye.xslt", syY);
        tabSablon.Controls.Add(psb);

        tabs.TabPages.Add(tabGenel);
        tabs.TabPages.Add(tabEf);
        tabs.TabPages.Add(tabEa);
        tabs.TabPages.Add(tabEi);
        tabs.TabPages.Add(tabBaglanti);
        tabs.TabPages.Add(tabSablon);

        kok.Controls.Add(tabs);
        return kok;
    }

    /// <summary>
    /// Maps a template file name to its status label. SablonSatiriEkle fills it while Govde runs,
    /// so it is empty until the layout has been built. A repeated file name would replace the
    /// earlier label.
    /// </summary>
    private readonly Dictionary<string, Label> _sbDurum = new();

    /// <summary>
    /// Adds one template row to the panel: a bold title, a status label that starts as "…", and an
    /// upload button. The button's handler captures this row's file name and label, so each button
    /// updates only its own row.
    /// </summary>
    private void SablonSatiriEkle(Panel kap, string baslik, string dosyaAdi, int y)
    {
        kap.Controls.Add(new Label { Text = baslik, AutoSize = true, Location = new Point(0, y + 8), ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), Width = 90 });
        var durum = new Label { Text = "…", AutoSize = false, Location = new Point(100, y + 8), Size = new Size(430, 20), ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9F) };
        kap.Controls.Add(durum);
        _sbDurum[dosyaAdi] = durum;
        var btn = new PosButton { Text = "Dosyadan Yükle…", Renk = UiTema.Mor, RenkAlt = Color.FromArgb(126, 34, 206), Size = new Size(170, 34), Location = new Point(540, y), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
        btn.Click += (_, _) => SablonYukle(dosyaAdi, durum);
        kap.Controls.Add(btn);
    }

    private void SablonDurumYenile()
    {
        // When the branch has not been saved yet (no record, or Id ≤ 0), every status label turns
        // to the danger colour and asks the user to save first. No database query is made in this
        // case.
        if (_s is null || _s.Id <= 0) { foreach (var lbl in _sbDurum.Values) { lbl.ForeColor = UiTema.Tehlike; lbl.Text = "Önce şubeyi kaydedin (F5)."; } return; }
        // The firm Id comes from the signed-in user. The null-forgiving operator assumes a session
        // user exists whenever this form is open.
        int firmaId = Auth.Oturum.Kullanici!.FirmaId;
        foreach (var (dosyaAdi, lbl) in _sbDurum)
        {
            // Asks the template service whether this firm/branch/file combination is stored, and
            // how long it is. The label then shows that length formatted with thousands
            // separators, or "Kayıt yok" in the danger colour.
            var (kayitli, len) = Efatura.EfaturaSablonServis.DbDurum(firmaId, _s.Id, dosyaAdi);
            lbl.ForeColor = kayitli ? UiTema.MetinSoluk : UiTema.Tehlike;
            lbl.Text = kayitli ? $"DB'de kayıtlı — {len:N0} karakter" : "Kayıt yok";
        }
    }

    /// <summary>
    /// Lets the user pick a file, confirms the overwrite, uploads the text, and then reads the
    /// stored text back to compare it exactly. The result is shown both in the row label and
    /// through DurumYaz or Uyar.
    /// </summary>
    private void SablonYukle(string dosyaAdi, Label durumEtiketi)
    {
        // Uses the same rule as SablonDurumYenile. Without a saved branch Id there is no key to
        // store the template under, so the method warns and stops before opening a dialog.
        if (_s is null || _s.Id <= 0) { Uyar("Önce şubeyi kaydedin (F5), sonra şablon yükleyebilirsiniz.", null); return; }
        using var ofd = new OpenFileDialog { Filter = "XSLT dosyası (*.xslt)|*.xslt|Tüm dosyalar (*.*)|*.*", Title = dosyaAdi + " — yüklenecek dosyayı seçin" };
        // Cancelling the dialog, or any result other than OK, ends the method silently.
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        string icerik;
        // A read failure shows the exception message and stops before any confirmation or database
        // call.
        try { icerik = File.ReadAllText(ofd.FileName); }
        catch (Exception ex) { Uyar("Dosya okunamadı: " + ex.Message, null); return; }

        // Anything other than Yes, including closing the box, aborts without uploading.
        if (Mesaj.Goster(this, $"\"{Path.GetFileName(ofd.FileName)}\" bu şubenin \"{dosyaAdi}\" şablonu olarak SUBESABLON'a " +
            "yüklensin mi? Mevcut kayıt varsa üzerine yazılır.", "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        try
        {
            int firmaId = Auth.Oturum.Kullanici!.FirmaId;
            Efatura.EfaturaSablonServis.Yukle(firmaId, _s.Id, dosyaAdi, icerik);
            // Ekranda sadece uzunluk/tarih değil bire bir doğrula — DB'den geri okunan içerik gönderilenle birebir aynı mı?
            var donen = Efatura.EfaturaSablonServis.GetirDbHam(firmaId, _s.Id, dosyaAdi);
            // The read-back is compared against the file text with any leading U+FEFF characters
            // removed, so a leading byte-order mark alone is not counted as a mismatch. The
            // reported length is also that of the trimmed text.
            var gonderilen = icerik.TrimStart('\uFEFF');
            // Ordinal string equality requires every character to match, so any Turkish letter
            // altered in storage lands in the else branch.
            if (donen == gonderilen)
            {
                durumEtiketi.ForeColor = UiTema.Basari;
                durumEtiketi.Text = $"Yüklendi, DB doğrulandı — {gonderilen.Length:N0} karakter.";
                DurumYaz($"\"{dosyaAdi}\" yüklendi ve Türkçe karakter doğrulaması geçti.");
            }
            else
            {
                durumEtiketi.ForeColor = UiTema.Tehlike;
                durumEtiketi.Text = "Yüklendi AMA DB'den geri okunan içerik eşleşmedi (karakter sorunu olabilir).";
                Uyar($"\"{dosyaAdi}\" yüklendi ama DB'den geri okununca içerik birebir eşleşmedi — kontrol edin.", null);
            }
        }
        catch (Exception ex) { Uyar("Yükleme başarısız: " + ex.Message, null); }
    }

    protected override void Yukle()
    {
        // Runs before the null check, so the template labels show the "save first" state even for
        // a new branch.
        SablonDurumYenile();
        if (_s is null) return;
        _kodu.Text = _s.Kodu; _adi.Text = _s.Adi; _adres1.Text = _s.Adres1; _adres2.Text = _s.Adres2;
        _il.Text = _s.Il; _ilce.Text = _s.Ilce; _tel.Text = _s.Tel; _fax.Text = _s.Fax;
        _email.Text = _s.Email; _web.Text = _s.Web; _yazUnvani.Text = _s.YazUnvani;
        _subeVd.Text = _s.SubeVd; _subeVdNo.Text = _s.SubeVdNo; _tsicilNo.Text = _s.TicaretSicilNo;
        _mersisNo.Text = _s.MersisNo; _bankaIban.Text = _s.BankaIban;
        // A stored lock date ticks the picker and sets its value. A null date leaves it unticked,
        // so Kaydet will write null back.
        if (_s.KilitTarihi is { } kt) { _kilitTarihi.Checked = true; _kilitTarihi.Value = kt; } else _kilitTarihi.Checked = false;

        _efAutWsdl.Text = _s.EfaturaAutWsdl; _efWsdl.Text = _s.EfaturaWsdl; _efKullanici.Text = _s.EfaturaKullanici;
        _efParola.Text = _s.EfaturaParola; _efPrefiks.Text = _s.EfaturaPrefiks; _efPkutusu.Text = _s.EfaturaPkutusu; _efGonEtiket.Text = _s.EfaturaGonEtiket;
        _eaWsdl.Text = _s.EarsivWsdl; _eaKullanici.Text = _s.EarsivKullanici; _eaParola.Text = _s.EarsivParola; _eaPrefiks.Text = _s.EarsivPrefiks;
        _eiWsdl.Text = _s.EirsaliyeWsdl; _eiKullanici.Text = _s.EirsaliyeKullanici; _eiParola.Text = _s.EirsaliyeParola;
        _eiPrefiks.Text = _s.EirsaliyePrefiks; _eiPkutusu.Text = _s.EirsaliyePkutusu;
        // A zero or negative counterpart number is displayed as an empty box, matching how Kaydet
        // turns an empty or unparsable box into 0.
        _ikSubeId.Text = _s.IkSubeId > 0 ? _s.IkSubeId.ToString() : "";
        _sqlIp.Text = _s.SqlIp; _sqlDb.Text = _s.SqlDb; _sqlUser.Text = _s.SqlUser; _sqlPass.Text = _s.SqlPass;
    }

    protected override bool Kaydet()
    {
        // For a new branch a fresh SubeKayit is created. For an existing one, the original
        // record's properties are overwritten directly.
        var tp = _s ?? new SubeKayit();
        tp.Kodu = _kodu.Text; tp.Adi = _adi.Text; tp.Adres1 = _adres1.Text; tp.Adres2 = _adres2.Text;
        tp.Il = _il.Text; tp.Ilce = _ilce.Text; tp.Tel = _tel.Text; tp.Fax = _fax.Text;
        tp.Email = _email.Text; tp.Web = _web.Text; tp.YazUnvani = _yazUnvani.Text;
        tp.SubeVd = _subeVd.Text; tp.SubeVdNo = _subeVdNo.Text; tp.TicaretSicilNo = _tsicilNo.Text;
        tp.MersisNo = _mersisNo.Text; tp.BankaIban = _bankaIban.Text; tp.KilitTarihi = _kilitTarihi.Checked ? _kilitTarihi.Value.Date : null;
        tp.EfaturaAutWsdl = _efAutWsdl.Text; tp.EfaturaWsdl = _efWsdl.Text; tp.EfaturaKullanici = _efKullanici.Text;
        tp.EfaturaParola = _efParola.Text; tp.EfaturaPrefiks = _efPrefiks.Text; tp.EfaturaPkutusu = _efPkutusu.Text; tp.EfaturaGonEtiket = _efGonEtiket.Text;
        tp.EarsivWsdl = _eaWsdl.Text; tp.EarsivKullanici = _eaKullanici.Text; tp.EarsivParola = _eaParola.Text; tp.EarsivPrefiks = _eaPrefiks.Text;
        tp.EirsaliyeWsdl = _eiWsdl.Text; tp.EirsaliyeKullanici = _eiKullanici.Text; tp.EirsaliyeParola = _eiParola.Text;
        tp.EirsaliyePrefiks = _eiPrefiks.Text; tp.EirsaliyePkutusu = _eiPkutusu.Text;
        // The text is trimmed before parsing. For example, " 12 " gives 12, while "" or "abc"
        // gives 0, which Yukle later shows as blank.
        tp.IkSubeId = int.TryParse(_ikSubeId.Text.Trim(), out var ik) ? ik : 0;
        // Server, database and user are trimmed, but the password is stored exactly as typed, so
        // leading or trailing spaces stay part of it.
        tp.SqlIp = _sqlIp.Text.Trim(); tp.SqlDb = _sqlDb.Text.Trim(); tp.SqlUser = _sqlUser.Text.Trim(); tp.SqlPass = _sqlPass.Text;

        // Sunucu/IP alanında port verilmiş olabilir (ör. "203.0.113.10,14350") — geçersiz formatı uzak bağlantıda
        // sessizce hataya düşürmek yerine kaydederken net bir mesajla yakala.
        if (tp.SqlIp.Length > 0) PortKontrolEt(tp.SqlIp);

        // The form reports success only when no exception is thrown. A bad port from PortKontrolEt
        // escapes Kaydet before this call, so nothing is passed to TanimServis.
        TanimServis.SubeKaydet(tp);
        return true;
    }

    /// <summary>"Host\Instance" ve "Host,Port" (tcp: önekli/öneği olmayan) biçimlerini kabul eder; "Host,GeçersizSayı"
    /// gibi bir virgüllü porta izin vermez.</summary>
    private static void PortKontrolEt(string sqlIp)
    {
        // An optional "tcp:" prefix is removed, ignoring case, before splitting on commas. For
        // example, "tcp: srv,1433" becomes "srv,1433".
        var x = sqlIp.Trim();
        if (x.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)) x = x[4..].Trim();
        var virg = x.Split(',');
        // With no comma, for example "srv\inst", there is nothing to check and the value is
        // accepted as is.
        if (virg.Length < 2) return;
        // Three or more parts, a non-numeric port, or a port outside 1–65535 throws. For example,
        // "srv,70000" splits into "srv" and "70000", and fails because 70000 > 65535.
        if (virg.Length > 2 || !int.TryParse(virg[1].Trim(), out var port) || port < 1 || port > 65535)
            throw new Exception($"Sunucu/IP alanındaki port geçersiz: \"{sqlIp}\" — beklenen biçim IP,PORT (örn. 203.0.113.10,14350).");
    }

    /// <summary>
    /// The label is moved down 4 px from the row top so its text lines up with the taller text box
    /// placed at the same Y.
    /// </summary>
    private static Label Etiket(string t, int x, int y) => new() { Text = t, AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5F), Location = new Point(x, y + 4) };

    /// <summary>
    /// Places the control at the given point and adds it to the container. The control's size is
    /// left as set when it was created.
    /// </summary>
    private static void Yerlestir(Control kap, Control c, int x, int y)
    {
        c.Location = new Point(x, y);
        kap.Controls.Add(c);
    }
}
