/*
 * Edits a single property sales contract in a tabbed Windows Forms card. The tabs cover the
 * contract header, installments, commissions, documents and per-apartment rows. Yukle fills every
 * control from the record returned by EmlakServis.SatisGetir, or from defaults for a new contract,
 * while the _yukleniyor flag keeps change handlers from cascading. Topla copies the controls back
 * into that same _s object, and Kaydet or KayitliId pass it to EmlakServis.SatisSaydet's save
 * call. The installment, commission and apartment grids keep their domain objects in each row's
 * Tag, so stored ids survive a round trip. Once the record is posted to accounting (MuhFisId above
 * zero), only users with full rights can save it again.
 */
using System.Globalization;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Emlak;
using ElmeMex.Masaustu.Satis;
using ElmeMex.Masaustu.Auth;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Emlak Satış Sözleşmesi kartı: müşteri/alıcı, proje ve daire, Liste Fiyatı/İndirim/Net Fiyat/Döviz,
/// komisyon, taksitler, komisyoncu satırları, satırlı daireler ve Belgeler sekmesi.</summary>
public sealed class EmlakSatisKartForm : BaseKartForm
{
    /// <summary>
    /// Turkish culture used to format exchange rates and totals and to parse the "dd.MM.yyyy" date
    /// text that the installment grid stores in its cells.
    /// </summary>
    private static readonly CultureInfo TrK = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Zero or negative means a new contract: Yukle then skips SatisGetir, and the title reads as a
    /// new record.
    /// </summary>
    private readonly int _id;
    /// <summary>
    /// The record being edited. Yukle swaps in the loaded instance, and Topla writes into this same
    /// object, so fields the form never shows (Id, MuhFisId, IptalFisId and others) travel
    /// unchanged into SatisKaydet. After a save, KayitliId reads _s.Id from this object.
    /// </summary>
    private EmlakSatis _s = new();
    /// <summary>
    /// Currency codes shared by the currency combo and by the default currency chosen for a new
    /// contract.
    /// </summary>
    private readonly List<string> _dovizler = EmlakServis.Dovizler();
    /// <summary>
    /// Read once per form. It picks which formula KomisyonHesapla uses and is passed to the
    /// apartment dialog, so both follow the same commission rule.
    /// </summary>
    private readonly bool _komListeUstunden = EmlakServis.KomisyonListeUstunden;
    private List<SatisTemsilci> _temsilciler = [];
    /// <summary>
    /// Guard flag: while true, the change handlers return early. AltCariDoldur, DaireComboDoldur
    /// and DaireToplamlari save and restore it rather than clearing it, so a nested fill during
    /// Yukle leaves it set.
    /// </summary>
    private bool _yukleniyor;
    /// <summary>
    /// Becomes true after any successful save or accounting action, so whoever opened the card can
    /// tell that data changed.
    /// </summary>
    public bool Degisti { get; private set; }

    private readonly DateTimePicker _tarih = EmlakUi.TarihKutu();
    /// <summary>
    /// When ticked, KendiMulkGuncelle disables the income account and both commission boxes.
    /// </summary>
    private readonly CheckBox _kendi = new() { Text = "Kendi Dairemiz (340 Hesaplara göre)", AutoSize = true, ForeColor = UiTema.Metin };
    // Müşteri (Satıcı) Bilgileri
    private readonly EmlakHesapKutu _saticiHesap = new(420);
    private readonly ComboBox _saticiAlt = UretimUi.Combo(420);
    /// <summary>
    /// Filled from the chosen seller account or sub-account by HesapSecildi and AltCariSecildi, but
    /// the user can still type over them, and Topla saves whatever the boxes hold.
    /// </summary>
    private readonly TextBox _saticiAd = UretimUi.Kutu(420), _saticiAdres = UretimUi.Kutu(420), _saticiTel = UretimUi.Kutu(150), _saticiMail = UretimUi.Kutu(200);
    private readonly ComboBox _islemGrup = UretimUi.Combo(160);
    private readonly DateTimePicker _sonVade = EmlakUi.TarihKutu(true);
    // Alıcı Bilgileri
    private readonly EmlakHesapKutu _aliciHesap = new(450);
    private readonly ComboBox _aliciAlt = UretimUi.Combo(450);
    private readonly TextBox _aliciAd = UretimUi.Kutu(450), _aliciAdres = UretimUi.Kutu(450), _aliciTel = UretimUi.Kutu(150), _aliciMail = UretimUi.Kutu(230);
    private readonly DateTimePicker _dogum = EmlakUi.TarihKutu(true);
    private readonly TextBox _vatNo = UretimUi.Kutu(170), _anne = UretimUi.Kutu(150), _baba = UretimUi.Kutu(170);
    // Gayrimenkul bilgileri
    private readonly ComboBox _proje = UretimUi.Combo(210), _daire1 = UretimUi.Combo(160), _daire2 = UretimUi.Combo(160), _daire3 = UretimUi.Combo(160);
    private readonly TextBox _mah = UretimUi.Kutu(210), _parsel = UretimUi.Kutu(70), _ada = UretimUi.Kutu(75), _kat = UretimUi.Kutu(70), _bagimsiz = UretimUi.Kutu(160);
    private readonly TextBox _gmAdres = UretimUi.Kutu(475), _yetkili = UretimUi.Kutu(210), _satisNot = UretimUi.Kutu(475);
    private readonly ComboBox _temsilci = UretimUi.Combo(210), _acenta = UretimUi.Combo(210);
    /// <summary>
    /// Comma-separated apartment codes. Double-clicking toggles ReadOnly, and Topla copies this
    /// text into Daireler only while the box is editable.
    /// </summary>
    private readonly TextBox _daireler = UretimUi.Kutu(160, true);
    // Fiyat ve komisyon
    private readonly TextBox _liste = UretimUi.Kutu(110), _ind = UretimUi.Kutu(120), _reel = UretimUi.Kutu(110);
    /// <summary>
    /// Assigned in the constructor because its initializer needs the instance field _dovizler,
    /// which a field initializer cannot read.
    /// </summary>
    private readonly ComboBox _dvz;
    private readonly EmlakHesapKutu _gelirHesap = new(380);
    /// <summary>
    /// Rate and amount are linked in both directions. Leaving the rate box recomputes the amount,
    /// and leaving the amount box back-computes a rate only when the rate is empty or zero.
    /// </summary>
    private readonly TextBox _komOran = UretimUi.Kutu(70), _komTutar = UretimUi.Kutu(120);
    private readonly CheckBox _komDahil = new() { Text = "Komisyon Dahil", AutoSize = true, ForeColor = UiTema.Metin };
    private readonly TextBox _araci = UretimUi.Kutu(110), _beyaz = UretimUi.Kutu(150), _ekstra = UretimUi.Kutu(110), _transfer = UretimUi.Kutu(150);
    private readonly TextBox _bilet = UretimUi.Kutu(110), _tapuIs = UretimUi.Kutu(150), _tapuAd = UretimUi.Kutu(150), _elektrik = UretimUi.Kutu(110), _sigorta = UretimUi.Kutu(110);
    private readonly DateTimePicker _tapuTarih = EmlakUi.TarihKutu(true);
    // Diğer / iptal
    private readonly CheckBox _iptal = new() { Text = "Satışı İptal Et", AutoSize = true, ForeColor = Color.FromArgb(220, 38, 38), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
    private readonly DateTimePicker _iptalTarih = EmlakUi.TarihKutu(false);
    private readonly TextBox _iptalNot = UretimUi.Kutu(345);
    // Taksitler
    private readonly TextBox _taksitSayi = UretimUi.Kutu(60), _ilkTutar = UretimUi.Kutu(110), _taksitAcik = UretimUi.Kutu(330);
    private readonly DateTimePicker _ilkVade = EmlakUi.TarihKutu(true);
    /// <summary>
    /// Installment grid; each non-new row carries an EmlakTaksit in its Tag that Taksitler updates
    /// from the cells.
    /// </summary>
    private readonly DataGridView _taksitGrid = new() { Dock = DockStyle.Fill };
    private readonly Label _taksitToplam = new() { AutoSize = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = UiTema.Metin };
    // Komisyonlar
    private readonly DataGridView _komGrid = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Header commission minus the sum of the commission rows; KomisyonKalanGuncelle keeps it
    /// current.
    /// </summary>
    private readonly Label _komKalan = new() { AutoSize = true, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = UiTema.Vurgu, Text = "Kalan Komisyon Tutarı: 0,00" };
    // Daireler
    private readonly DataGridView _daireGrid = new() { Dock = DockStyle.Fill };
    // Muhasebe / Belgeler
    private readonly EmlakBelgePanel _belge;
    private readonly Label _muhBilgi = new() { AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
    private readonly PosButton _btnMuh = new() { Text = "Muhasebe ▾", Renk = Color.FromArgb(161, 98, 7), RenkAlt = Color.FromArgb(133, 77, 14), Size = new Size(130, 34) };
    private readonly PosButton _btnEkstre = new() { Text = "Alıcı Ekstresi", Renk = Color.FromArgb(37, 99, 235), RenkAlt = Color.FromArgb(29, 78, 216), Size = new Size(140, 34) };
    /// <summary>
    /// Assigned in Govde; SekmeDegisti and the validation in Kaydet select pages by index on it.
    /// </summary>
    private TabControl _tab = null!;

    /// <summary>
    /// Field initializers have already run here, so _dovizler is ready when the currency combo is
    /// built from it.
    /// </summary>
    public EmlakSatisKartForm(int id)
    {
        _id = id;
        _dvz = EmlakUi.DovizCombo(90, _dovizler);
        // The id callback goes through KayitliId, which may ask to save a new contract first. The
        // caption is evaluated at call time from the buyer name and _s.Daireler.
        _belge = new EmlakBelgePanel("EMLAKSATIS", () => KayitliId(),
            () => $"Emlak Satış — {_aliciAd.Text} {_s.Daireler}".Trim());
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true; ClientSize = new Size(1180, 760); MinimumSize = new Size(1000, 600);
    }

    // ---------------------------------------------------------------- sayfa düzeni

    protected override string EkranBaslik => _id <= 0 ? "Yeni Emlak Satış Sözleşmesi"
        : $"Emlak Satış Sözleşmesi — {_s.Daireler}" + (_s.Iptal ? "  (İPTAL)" : "")
          + (_s.MuhFisId > 0 ? "  (MUHASEBELEŞTİ)" : "");

    /// <summary>
    /// Builds the tab strip and the bottom toolbar. The page order fixes the indexes that
    /// SekmeDegisti switches on.
    /// </summary>
    protected override Control Govde()
    {
        var govde = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };
        _tab = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10f, FontStyle.Bold), Padding = new Point(14, 5) };
        // Order matters: index 0 contract, 1 installments, 2 commissions, 3 documents, 4
        // apartments. SekmeDegisti and Kaydet use these numbers.
        _tab.TabPages.Add(SozlesmeSayfasi());
        _tab.TabPages.Add(TaksitSayfasi());
        _tab.TabPages.Add(KomisyonSayfasi());
        var belgeSayfa = new TabPage("Belgeler") { BackColor = UiTema.Panel };
        belgeSayfa.Controls.Add(_belge);
        _tab.TabPages.Add(belgeSayfa);
        _tab.TabPages.Add(DaireSayfasi());
        // Each tab switch refreshes the data that tab shows; see SekmeDegisti.
        _tab.SelectedIndexChanged += (_, _) => SekmeDegisti();

        // alttaki araç çubuğu (Muhasebe / alıcı ekstresi)
        var alt = new Panel { Dock = DockStyle.Bottom, Height = 46, BackColor = UiTema.Panel };
        _btnMuh.Location = new Point(8, 6);
        alt.Controls.Add(_btnMuh);
        _btnEkstre.Location = new Point(146, 6);
        alt.Controls.Add(_btnEkstre);
        _muhBilgi.Location = new Point(300, 14);
        alt.Controls.Add(_muhBilgi);
        // The accounting menu receives a function returning the ids to post. KayitliId may save or
        // prompt first, and returns 0 on refusal or failure, which becomes an empty list.
        // MuhasebeSonrasi runs afterwards to reload the accounting state.
        _btnMuh.Click += (_, _) => EmlakSatisMuhasebe.Menu(this, _btnMuh, () =>
        {
            int id = KayitliId();
            return id > 0 ? new List<int> { id } : new List<int>();
        }, MuhasebeSonrasi);
        // The statement is opened for the buyer's main account, with the apartment list appended
        // to the caption.
        _btnEkstre.Click += (_, _) => EmlakUi.HesapEkstresi(this, _aliciHesap.HesapId, _aliciHesap.Metin + " — " + _daireler.Text);

        // The fill control is added before the bottom bar: WinForms docks later-added controls
        // first, so the bar takes its 46 pixels and the tabs fill the rest.
        govde.Controls.Add(_tab);
        govde.Controls.Add(alt);
        return govde;
    }

    // ---------------------------------------------------------------- Satış Sözleşmesi sayfası

    private TabPage SozlesmeSayfasi()
    {
        // Vertical position of row i in the seller and buyer boxes; for example, row 3 sits at 22
        // + 3 × 30 = 112.
        int Y(int i) => 22 + i * 30;       // ilk bölümün satır yüksekliği
        // Slightly taller rows for the property box; for example, row 9, the cancel line, sits at
        // 22 + 9 × 31 = 301.
        int Yg(int i) => 22 + i * 31;      // Gayrimenkul bölümü
        var sayfa = new TabPage("Satış Sözleşmesi") { BackColor = UiTema.Panel, AutoScroll = true };

        // --- Satıcı ---
        var satici = EmlakUi.Grup("Satıcı Bilgileri", 6, 4, 568, 238);
        EmlakUi.Alan(satici, "Tarih", 10, _tarih, 130, Y(0));
        _kendi.Location = new Point(270, Y(0) + 3); _kendi.Font = new Font("Segoe UI", 9.5f);
        satici.Controls.Add(_kendi);
        EmlakUi.Alan(satici, "Satıcı Hesabı", 10, _saticiHesap, 130, Y(1));
        EmlakUi.Alan(satici, "Satıcı AltCari", 10, _saticiAlt, 130, Y(2));
        EmlakUi.Alan(satici, "Satıcı Ad Soyad", 10, _saticiAd, 130, Y(3));
        EmlakUi.Alan(satici, "Adres", 10, _saticiAdres, 130, Y(4));
        EmlakUi.Alan(satici, "Telefon", 10, _saticiTel, 130, Y(5));
        EmlakUi.Alan(satici, "eMail", 300, _saticiMail, 350, Y(5));
        EmlakUi.Alan(satici, "İşlem Grubu", 10, _islemGrup, 130, Y(6));
        EmlakUi.Alan(satici, "Son Ödeme Vade", 300, _sonVade, 410, Y(6));
        sayfa.Controls.Add(satici);

        // --- Alıcı ---
        var alici = EmlakUi.Grup("Alıcı Bilgileri", 580, 4, 580, 238);
        EmlakUi.Alan(alici, "Alıcı", 10, _aliciHesap, 110, Y(0));
        EmlakUi.Alan(alici, "Alıcı AltCari", 10, _aliciAlt, 110, Y(1));
        EmlakUi.Alan(alici, "Alıcı Ad Soyad", 10, _aliciAd, 110, Y(2));
        EmlakUi.Alan(alici, "Adres", 10, _aliciAdres, 110, Y(3));
        EmlakUi.Alan(alici, "Telefon", 10, _aliciTel, 110, Y(4));
        EmlakUi.Alan(alici, "eMail", 280, _aliciMail, 330, Y(4));
        EmlakUi.Alan(alici, "Doğum Tarihi", 10, _dogum, 110, Y(5));
        EmlakUi.Alan(alici, "Vatandaşlık No", 280, _vatNo, 390, Y(5));
        EmlakUi.Alan(alici, "Anne Adı", 10, _anne, 110, Y(6));
        EmlakUi.Alan(alici, "Baba Adı", 280, _baba, 390, Y(6));
        sayfa.Controls.Add(alici);

        // --- Gayrimenkul ---
        var gm = EmlakUi.Grup("Gayrimenkul ve Detay Bilgileri", 6, 248, 1154, 340);
        EmlakUi.Alan(gm, "Proje/Gayrimenkul", 10, _proje, 130, Yg(0));
        EmlakUi.Alan(gm, "Daire/No 1", 345, _daire1, 445, Yg(0));
        EmlakUi.Alan(gm, "Mahalle / Köy", 10, _mah, 130, Yg(1));
        EmlakUi.Alan(gm, "Daire/No 2", 345, _daire2, 445, Yg(1));
        EmlakUi.Alan(gm, "Parsel No", 10, _parsel, 130, Yg(2));
        EmlakUi.Alan(gm, "Ada No", 210, _ada, 260, Yg(2));
        EmlakUi.Alan(gm, "Daire/No 3", 345, _daire3, 445, Yg(2));
        EmlakUi.Alan(gm, "Kat No", 10, _kat, 130, Yg(3));
        EmlakUi.Alan(gm, "Bağımsız Bölüm", 345, _bagimsiz, 445, Yg(3));
        EmlakUi.Alan(gm, "Gayrimenkul Adres", 10, _gmAdres, 130, Yg(4));
        EmlakUi.Alan(gm, "Satış Temsilcisi", 10, _temsilci, 130, Yg(5));
        EmlakUi.Alan(gm, "Şirket Yetkilisi", 10, _yetkili, 130, Yg(6));
        EmlakUi.Alan(gm, "Satış Notları", 10, _satisNot, 130, Yg(7));
        EmlakUi.Alan(gm, "Satış Acentası", 10, _acenta, 130, Yg(8));
        EmlakUi.Alan(gm, "Daireler", 345, _daireler, 445, Yg(8));
        _iptal.Location = new Point(10, Yg(9) + 3);
        gm.Controls.Add(_iptal);
        _iptalTarih.Location = new Point(130, Yg(9)); _iptalTarih.Font = new Font("Segoe UI", 10f);
        gm.Controls.Add(_iptalTarih);
        _iptalNot.Location = new Point(265, Yg(9));
        UiTema.Ipucu(_iptalNot, "iptal açıklaması");
        gm.Controls.Add(_iptalNot);

        // Fiyatlandırma — sağ taraf
        EmlakUi.Alan(gm, "Liste Fiyatı", 625, _liste, 760, Yg(0));
        EmlakUi.Alan(gm, "İndirim", 880, _ind, 990, Yg(0));
        EmlakUi.Alan(gm, "Net Fiyat", 625, _reel, 760, Yg(1));
        EmlakUi.Alan(gm, "Döviz", 880, _dvz, 990, Yg(1));
        EmlakUi.Alan(gm, "Satış/Gelir Hesabı", 625, _gelirHesap, 760, Yg(2));
        EmlakUi.Alan(gm, "Komisyon Gelir Oranı", 625, _komOran, 760, Yg(3));
        EmlakUi.Alan(gm, "Komisyon Geliri", 880, _komTutar, 990, Yg(3));
        _komDahil.Location = new Point(760, Yg(4) + 3); _komDahil.Font = new Font("Segoe UI", 9.5f);
        gm.Controls.Add(_komDahil);
        EmlakUi.Alan(gm, "Bilet Fiyatı", 880, _bilet, 990, Yg(4));
        EmlakUi.Alan(gm, "Aracı Şahıs/Firma", 625, _araci, 760, Yg(5));
        EmlakUi.Alan(gm, "Beyaz Eşya", 880, _beyaz, 990, Yg(5));
        EmlakUi.Alan(gm, "Ekstra Talep Durumu", 625, _ekstra, 760, Yg(6));
        EmlakUi.Alan(gm, "Transfer Talep", 880, _transfer, 990, Yg(6));
        EmlakUi.Alan(gm, "Tapu Tarihi", 625, _tapuTarih, 760, Yg(7));
        EmlakUi.Alan(gm, "Tapu-İskan-Elkt-Su", 880, _tapuIs, 990, Yg(7));
        EmlakUi.Alan(gm, "Elektrik Abonesi", 625, _elektrik, 760, Yg(8));
        EmlakUi.Alan(gm, "Tapu Ad Soyad", 880, _tapuAd, 990, Yg(8));
        EmlakUi.Alan(gm, "Sigorta Poliçesi", 625, _sigorta, 760, Yg(9));
        sayfa.Controls.Add(gm);

        // olaylar
        _saticiHesap.Degisti += () => HesapSecildi(_saticiHesap, _saticiAlt, _saticiAd, _saticiAdres, _saticiTel, _saticiMail);
        _aliciHesap.Degisti += () => HesapSecildi(_aliciHesap, _aliciAlt, _aliciAd, _aliciAdres, _aliciTel, _aliciMail);
        // Picking a sub-account may replace the main account; AltCariSecildi ignores the
        // placeholder entry.
        _saticiAlt.SelectedIndexChanged += (_, _) => AltCariSecildi(_saticiAlt, _saticiHesap, _saticiAd, _saticiAdres, _saticiTel, _saticiMail);
        _aliciAlt.SelectedIndexChanged += (_, _) => AltCariSecildi(_aliciAlt, _aliciHesap, _aliciAd, _aliciAdres, _aliciTel, _aliciMail);
        _proje.SelectedIndexChanged += (_, _) => ProjeSecildi();
        _kendi.CheckedChanged += (_, _) => KendiMulkGuncelle();
        // Skipped during load so stored net prices are not overwritten by list − discount.
        _ind.Leave += (_, _) => { if (!_yukleniyor) _reel.Text = EmlakUi.SayiYaz(EmlakUi.Sayi(_liste) - EmlakUi.Sayi(_ind)); };
        _komOran.Leave += (_, _) => KomOranDegisti();
        _komTutar.Leave += (_, _) => KomTutarDegisti();
        _iptal.CheckedChanged += (_, _) => IptalDegisti();
        // Toggles manual editing of the apartment list, which decides whether Topla keeps the
        // typed text.
        _daireler.DoubleClick += (_, _) => _daireler.ReadOnly = !_daireler.ReadOnly;  // elle düzelt
        return sayfa;
    }

    /// <summary>Hesap kutusunda seçim yapılınca ID'den ad/adres/tel/mail doldurulur, alt carileri gelir.</summary>
    private void HesapSecildi(EmlakHesapKutu kutu, ComboBox alt, TextBox ad, TextBox adres, TextBox tel, TextBox mail)
    {
        // Ignored during load, where Yukle sets the boxes itself. If no account info is found, all
        // four contact boxes are cleared.
        if (_yukleniyor) return;
        var h = EmlakServis.HesapBilgi(kutu.HesapId);
        ad.Text = h?.Adi ?? ""; adres.Text = h?.Adres ?? ""; tel.Text = h?.Gsm ?? ""; mail.Text = h?.Email ?? "";
        // Passes 0 as the selection, so the list always lands on the placeholder after an account
        // change.
        AltCariDoldur(alt, kutu.HesapId, 0);
    }

    /// <summary>Seçilen ana hesabın alt carilerini ComboBox'a doldurur.</summary>
    private void AltCariDoldur(ComboBox alt, int hesapId, int seciliId)
    {
        // Raising the guard keeps the SelectedIndexChanged events fired below from reaching
        // AltCariSecildi. The previous value is restored so a call from Yukle keeps the guard on.
        bool esk = _yukleniyor; _yukleniyor = true;
        // Index 0 is a plain string placeholder; Topla's cast to EmlakAltCari turns it into
        // sub-account id 0.
        alt.Items.Clear(); alt.Items.Add("— seçilmedi —");
        if (hesapId > 0)
            foreach (var c in EmlakServis.AltCariler(hesapId)) alt.Items.Add(c);
        alt.SelectedIndex = 0;
        // Selects the stored sub-account when its id is present. Otherwise the placeholder chosen
        // above stays selected.
        foreach (var o in alt.Items) if (o is EmlakAltCari c && c.Id == seciliId) { alt.SelectedItem = o; break; }
        _yukleniyor = esk;
    }

    /// <summary>Alt cari seçilince ad ve iletişim, seçilen alt cariye göre tekrar doldurulur.</summary>
    private void AltCariSecildi(ComboBox alt, EmlakHesapKutu kutu, TextBox ad, TextBox adres, TextBox tel, TextBox mail)
    {
        // Acts only on a real sub-account with its own account id that differs from the one
        // already in the box. This avoids reloading the same account.
        if (_yukleniyor || alt.SelectedItem is not EmlakAltCari c || c.HesapId <= 0 || c.HesapId == kutu.HesapId) return;
        // The main account box is switched to the sub-account's account, and the contact boxes
        // follow its data.
        var h = EmlakServis.HesapBilgi(c.HesapId);
        kutu.Ata(c.HesapId, h?.ToString() ?? "");
        ad.Text = h?.Adi ?? ""; adres.Text = h?.Adres ?? ""; tel.Text = h?.Gsm ?? ""; mail.Text = h?.Email ?? "";
    }

    /// <summary>Proje seçilince daire listesi, mahalle, ada, parsel gelir; gelir hesabı öneri olarak atanır.</summary>
    private void ProjeSecildi()
    {
        // Ignored during load and while DaireToplamlari refills the combos, so stored apartment
        // choices are not cleared.
        if (_yukleniyor) return;
        int projeId = EmlakUi.GrupId(_proje);
        // Passing 0 for every apartment resets all three apartment combos when the project
        // changes.
        DaireComboDoldur(projeId, 0, 0, 0);
        var p = EmlakServis.ProjeBilgi(projeId);
        // If no project info is found, the neighbourhood, block and parcel boxes keep their
        // current text.
        if (p != null)
        {
            _ada.Text = p.Value.Ada;
            _parsel.Text = p.Value.Parsel;
            _mah.Text = p.Value.Mahalle;
            // The project's commission income account is suggested only when it has one; otherwise
            // the chosen income account stays.
            if (p.Value.KomGelirHesapId > 0)
                _gelirHesap.Ata(p.Value.KomGelirHesapId, EmlakServis.HesapBilgi(p.Value.KomGelirHesapId)?.ToString() ?? "");
        }
    }

    /// <summary>Seçili projenin dairelerini üç Daire/No listesine doldurur.</summary>
    private void DaireComboDoldur(int projeId, int d1, int d2, int d3)
    {
        // All three combos share one apartment list for the project, each with its own preselected
        // id. The guard stops their change events during the fill.
        var daireler = EmlakServis.Daireler(projeId);
        bool esk = _yukleniyor; _yukleniyor = true;
        EmlakUi.GrupDoldur(_daire1, daireler, d1);
        EmlakUi.GrupDoldur(_daire2, daireler, d2);
        EmlakUi.GrupDoldur(_daire3, daireler, d3);
        _yukleniyor = esk;
    }

    /// <summary>Kendi Dairemiz (340 Hesaplara göre) işaretliyken gelir hesabı ve komisyon geliri pasif.</summary>
    private void KendiMulkGuncelle()
    {
        // Changes only enabled state; the values stay in the boxes and Topla still saves them.
        bool acik = !_kendi.Checked;
        _gelirHesap.Etkin(acik); _komOran.Enabled = acik; _komTutar.Enabled = acik;
    }

    /// <summary>Komisyon = Net Fiyat − (komisyon üzerinden) tutarı.</summary>
    private decimal KomisyonHesapla(decimal reel, decimal liste, decimal oran)
        => Math.Round(_komListeUstunden
            ? reel - (liste / 100m) * (100 - oran)
            : reel - (reel / 100m) * (100 - oran), 2);

    /// <summary>
    /// Recomputes the commission amount from the rate using KomisyonHesapla. In list-price mode
    /// with list 100.000, net 99.000 and rate 3, this gives 99.000 − 1.000 × 97 = 2.000. In
    /// net-price mode it gives 99.000 − 990 × 97 = 2.970, which is 3% of net.
    /// </summary>
    private void KomOranDegisti()
    {
        if (_yukleniyor) return;
        decimal oran = EmlakUi.Sayi(_komOran);
        // A zero, negative or unparsed rate leaves the typed amount alone.
        if (oran > 0)
            _komTutar.Text = EmlakUi.SayiYaz(KomisyonHesapla(EmlakUi.Sayi(_reel), EmlakUi.Sayi(_liste), oran));
    }

    /// <summary>
    /// Back-fills a rate from a typed amount, always measured against the net price with four
    /// decimals. For example, 2.970 / 99.000 × 100 = 3,0000. A rate already above zero is never
    /// overwritten, and a zero net price is skipped to avoid dividing by zero.
    /// </summary>
    private void KomTutarDegisti()
    {
        if (_yukleniyor) return;
        decimal reel = EmlakUi.Sayi(_reel);
        if (EmlakUi.Sayi(_komOran) <= 0 && reel > 0)
            _komOran.Text = EmlakUi.SayiYaz(Math.Round(EmlakUi.Sayi(_komTutar) / reel * 100m, 4));
    }

    private void IptalDegisti()
    {
        // iptal — muhasebe fişi geri alınmadan kapatılamaz
        if (!_yukleniyor && !_iptal.Checked && _s.IptalFisId > 0)
        {
            Uyar("Önce entegreyi geri alın (iptal fişi var).");
            _yukleniyor = true; _iptal.Checked = true; _yukleniyor = false;
        }
        // Date and note are editable only while the sale is marked cancelled. Yukle calls this
        // method at the end to sync them with the loaded state.
        _iptalTarih.Enabled = _iptalNot.Enabled = _iptal.Checked;
    }

    // ---------------------------------------------------------------- Taksitler

    private TabPage TaksitSayfasi()
    {
        // Installment tab: a top strip with generation inputs, and the editable installment grid
        // below it.
        var sayfa = new TabPage("Taksit Bilgileri") { BackColor = UiTema.Panel, Padding = new Padding(6) };
        var ust = EmlakUi.Grup("Taksit Bilgileri", 0, 0, 100, 100);
        // Docking to the top overrides the position and width given to Grup and keeps its height.
        ust.Dock = DockStyle.Top;
        EmlakUi.Alan(ust, "Taksit Sayısı", 10, _taksitSayi, 100, 26);
        EmlakUi.Alan(ust, "İlk Taksit Vade", 180, _ilkVade, 280, 26);
        EmlakUi.Alan(ust, "İlk Taksit Tutar", 420, _ilkTutar, 520, 26);
        EmlakUi.Alan(ust, "Taksit Açıklaması", 645, _taksitAcik, 760, 26);
        var btn = new PosButton { Text = "Taksitleri Oluştur", Renk = Color.FromArgb(22, 163, 74), RenkAlt = Color.FromArgb(21, 128, 61), Size = new Size(170, 34), Location = new Point(10, 60) };
        btn.Click += (_, _) => TaksitOlustur();
        ust.Controls.Add(btn);
        _taksitToplam.Location = new Point(200, 68);
        ust.Controls.Add(_taksitToplam);
        ust.Controls.Add(new Label { Text = "İlk taksit tutarı girilirse kalan tutar diğer taksitlere bölünür. Hücreye yazarak düzeltin; satır başını seçip Del ile silin; Ödeme Hesabı'na çift tık = hesap seç.", AutoSize = true, Location = new Point(420, 70), ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5f) });

        EmlakUi.GridHazirla(_taksitGrid, true);
        UretimUi.Kol(_taksitGrid, "tarih", "Tarih", 10, false, DataGridViewContentAlignment.MiddleCenter);
        // The type column is a combo. TaksitSatirEkle adds any stored type missing from the list,
        // since a combo cell holding a value outside its Items raises a data error.
        var turKol = new DataGridViewComboBoxColumn { Name = "tur", HeaderText = "Tür", FillWeight = 9, FlatStyle = FlatStyle.Flat, SortMode = DataGridViewColumnSortMode.NotSortable };
        turKol.Items.AddRange(EmlakServis.TaksitTurleri.Cast<object>().ToArray());
        _taksitGrid.Columns.Add(turKol);
        UretimUi.Kol(_taksitGrid, "acik", "Açıklama", 30, false, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_taksitGrid, "tutar", "Tutar", 11, false, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_taksitGrid, "dvz", "Döviz", 6, false, DataGridViewContentAlignment.MiddleCenter);
        UretimUi.Kol(_taksitGrid, "kur", "Kur", 7, false, DataGridViewContentAlignment.MiddleRight);
        _taksitGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "odendi", HeaderText = "Ödendi", FillWeight = 6, SortMode = DataGridViewColumnSortMode.NotSortable });
        UretimUi.Kol(_taksitGrid, "hesap", "Ödeme Hesabı", 18, true, DataGridViewContentAlignment.MiddleLeft);
        // Ödeme hesabı hücresine çift tıkla hesap seç
        _taksitGrid.CellDoubleClick += (_, e) =>
        {
            // Reacts only to the account column on real rows; header clicks have index −1.
            if (e.RowIndex < 0 || _taksitGrid.Columns[e.ColumnIndex].Name != "hesap") return;
            var row = _taksitGrid.Rows[e.RowIndex];
            // The placeholder new row is skipped because a Tag set on it is not kept as a
            // committed row.
            if (row.IsNewRow) return;
            var secim = CariIslemForm.HesapSecDialog.Sec(this);
            if (secim == null) return;
            // Reusing the existing Tag keeps the installment's stored id, so the change is an
            // update rather than a new row.
            var t = row.Tag as EmlakTaksit ?? new EmlakTaksit();
            t.OdemeHesapId = secim.HesapId; t.OdemeHesapAdi = secim.Ad;
            row.Tag = t;
            row.Cells["hesap"].Value = secim.Ad;   // yalnız ekranda; kalıcılaşması Kaydet gerektirir
        };
        // Totals refresh after each committed cell edit or row deletion.
        _taksitGrid.CellEndEdit += (_, _) => TaksitToplamGuncelle();
        _taksitGrid.UserDeletedRow += (_, _) => TaksitToplamGuncelle();
        // A checkbox cell does not commit its value until the cell loses focus. Committing on the
        // dirty event makes the paid flag count at once.
        _taksitGrid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_taksitGrid.CurrentCell is DataGridViewCheckBoxCell)
                _taksitGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        // The new row starts as a standard installment in the header currency, dated today in the
        // same text format the grid parses back.
        _taksitGrid.DefaultValuesNeeded += (_, e) =>
        {
            e.Row.Cells["tur"].Value = "TAKSİT";
            e.Row.Cells["dvz"].Value = _dvz.Text.Trim();
            e.Row.Cells["tarih"].Value = DateTime.Today.ToString("dd.MM.yyyy");
        };

        // Fill first and top strip second, so the strip is docked before the grid group takes the
        // remaining space.
        var grupIc = new GroupBox { Text = "Taksitler", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = UiTema.Metin, Padding = new Padding(6) };
        grupIc.Controls.Add(_taksitGrid);
        sayfa.Controls.Add(grupIc);
        sayfa.Controls.Add(ust);
        return sayfa;
    }

    private void TaksitSatirEkle(EmlakTaksit t)
    {
        // Unknown stored types are added to the combo before the row is inserted; an empty type is
        // shown as TAKSİT.
        var turKol = (DataGridViewComboBoxColumn)_taksitGrid.Columns["tur"];
        if (t.Tur.Length > 0 && !turKol.Items.Contains(t.Tur)) turKol.Items.Add(t.Tur);
        // A rate of 0 is shown as an empty cell. Other rates are shown with up to four decimals in
        // Turkish format.
        int r = _taksitGrid.Rows.Add(t.Tarih.ToString("dd.MM.yyyy"), t.Tur.Length > 0 ? t.Tur : "TAKSİT", t.Aciklama,
            t.Tutar, t.Doviz, t.Kur == 0 ? "" : t.Kur.ToString("0.####", TrK), t.Odendi, t.OdemeHesapAdi);
        // The Tag keeps the stored object, so Taksitler updates it in place and its id and sale
        // link are preserved.
        _taksitGrid.Rows[r].Tag = t;
    }

    /// <summary>Grid'deki taksit satırları — kalıcılık alanları (id/satisId) korunarak.</summary>
    private List<EmlakTaksit> Taksitler()
    {
        // EndEdit pushes any half-typed cell into its value before the rows are read.
        _taksitGrid.EndEdit();
        var liste = new List<EmlakTaksit>();
        foreach (DataGridViewRow r in _taksitGrid.Rows)
        {
            if (r.IsNewRow) continue;
            // Rows without a Tag (typed by hand) get a fresh object on every call; rows with a Tag
            // are overwritten in place each time.
            var t = r.Tag as EmlakTaksit ?? new EmlakTaksit();
            // Unparseable or empty date text falls back to today rather than failing.
            t.Tarih = DateTime.TryParse(r.Cells["tarih"].Value?.ToString(), TrK, DateTimeStyles.None, out var dt) ? dt.Date : DateTime.Today;
            t.Tur = r.Cells["tur"].Value?.ToString() ?? "TAKSİT";
            t.Aciklama = r.Cells["acik"].Value?.ToString() ?? "";
            t.Tutar = UretimUi.Sayi(r.Cells["tutar"].Value?.ToString(), out var tu) ? tu : 0;
            t.Doviz = r.Cells["dvz"].Value?.ToString()?.Trim() ?? "";
            t.Kur = UretimUi.Sayi(r.Cells["kur"].Value?.ToString(), out var ku) ? ku : 0;
            t.Odendi = r.Cells["odendi"].Value is true;
            // An empty account cell clears the payment account id, while the stored name in the
            // Tag is left as is.
            if ((r.Cells["hesap"].Value?.ToString() ?? "").Length == 0) t.OdemeHesapId = 0;
            // Rows with neither an amount nor a description are dropped, both from the displayed
            // totals and from what gets saved.
            if (t.Tutar == 0 && t.Aciklama.Length == 0) continue;
            liste.Add(t);
        }
        return liste;
    }

    private void TaksitToplamGuncelle()
    {
        var liste = Taksitler();
        // Shows the count and the sum, plus a warning when the sum differs from the net price
        // after rounding to cents. For example, three rows totalling 94.999,99 against a net price
        // of 95.000 show the difference note. An empty list shows nothing.
        _taksitToplam.Text = liste.Count == 0 ? "" :
            $"{liste.Count} taksit · toplam {liste.Sum(x => x.Tutar).ToString("N2", TrK)}"
            + (EmlakUi.Sayi(_reel) is var reel && reel > 0 && Math.Round(liste.Sum(x => x.Tutar) - reel, 2) != 0
                ? $"  (Net Fiyat {reel.ToString("N2", TrK)} ile fark var)" : "");
    }

    /// <summary>Taksit bilgilerinden taksit satırları üretir; son taksitin tarihi Son Ödeme Vade'ye yazılır.</summary>
    private void TaksitOlustur()
    {
        // Generation refuses to run while any row that Taksitler keeps exists, so it never mixes
        // with or duplicates existing installments.
        if (Taksitler().Count > 0)
        {
            Uyar("Daha önce taksit girilmiş. Yeniden oluşturmak için önce satırları silin.");
            return;
        }
        // The count must be a positive whole number; text such as "3,5" or "0" is rejected.
        if (!int.TryParse(_taksitSayi.Text.Trim(), out int adet) || adet <= 0)
        {
            Uyar("Taksit sayısı girin.", _taksitSayi);
            return;
        }
        if (EmlakUi.Sayi(_reel) <= 0)
        {
            Uyar("Önce Net Fiyat girin (Satış Sözleşmesi sekmesi).");
            return;
        }
        // A throwaway record carries only the generation inputs to EmlakServis.SatisTaksitUret;
        // the edited contract itself is untouched until a save.
        var tmp = new EmlakSatis
        {
            TaksitSayisi = adet,
            IlkTaksitVade = EmlakUi.TarihOku(_ilkVade),
            IlkTaksitTutar = EmlakUi.Sayi(_ilkTutar),
            TaksitAciklama = _taksitAcik.Text.Trim(),
            ReelFiyat = EmlakUi.Sayi(_reel),
            Doviz = _dvz.Text.Trim(),
            Tarih = _tarih.Value.Date
        };
        foreach (var t in EmlakServis.SatisTaksitUret(tmp))
            TaksitSatirEkle(t);
        // The last generated row's date is copied into the seller box's final-due-date field;
        // nothing is saved yet.
        var son = Taksitler().LastOrDefault();
        if (son != null) EmlakUi.TarihYaz(_sonVade, son.Tarih);
        TaksitToplamGuncelle();
        DurumYaz($"{adet} taksit oluşturuldu — kaydetmeyi unutmayın.");
    }

    // ---------------------------------------------------------------- Komisyonlar

    private TabPage KomisyonSayfasi()
    {
        // Commission tab: an add button, the remaining-commission label and the broker grid.
        var sayfa = new TabPage("Komisyon Bilgileri") { BackColor = UiTema.Panel, Padding = new Padding(6) };
        var ust = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTema.Panel };
        var ekle = new PosButton { Text = "Ekle", Renk = Color.FromArgb(22, 163, 74), RenkAlt = Color.FromArgb(21, 128, 61), Size = new Size(100, 34), Location = new Point(4, 8) };
        ekle.Click += (_, _) => KomisyonEkle();
        ust.Controls.Add(ekle);
        _komKalan.Location = new Point(120, 15);
        ust.Controls.Add(_komKalan);
        ust.Controls.Add(new Label { Text = "Komisyon oranı girilince tutar = Net Fiyat × oran / 100. Komisyoncu hesabına çift tık = hesap seç. Satır başını seçip Del = sil.", AutoSize = true, Location = new Point(460, 18), ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5f) });

        EmlakUi.GridHazirla(_komGrid, true);
        // Rows come only from the Ekle button and from Yukle, so each row gets an EmlakSatisKom
        // Tag when it is created.
        _komGrid.AllowUserToAddRows = false;
        UretimUi.Kol(_komGrid, "hesap", "Komisyoncu Hesabı", 30, true, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_komGrid, "acik", "Açıklama", 30, false, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_komGrid, "oran", "Komisyon Oranı", 12, false, DataGridViewContentAlignment.MiddleRight);
        UretimUi.Kol(_komGrid, "tutar", "Komisyon Tutarı", 14, false, DataGridViewContentAlignment.MiddleRight, "N2");
        _komGrid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex >= 0 && _komGrid.Columns[e.ColumnIndex].Name == "hesap")
                KomisyoncuSec(_komGrid.Rows[e.RowIndex]);
        };
        // Editing the rate sets the amount to net × rate / 100, always on the net price. For
        // example, 99.000 with rate 2 gives 1.980. An unparsed rate leaves the amount as it was.
        _komGrid.CellEndEdit += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            var r = _komGrid.Rows[e.RowIndex];
            if (_komGrid.Columns[e.ColumnIndex].Name == "oran")
                if (UretimUi.Sayi(r.Cells["oran"].Value?.ToString(), out var o))
                    r.Cells["tutar"].Value = Math.Round(EmlakUi.Sayi(_reel) / 100m * o, 2);
            // Runs after every edit, including a direct amount edit, so the remaining-commission
            // label stays current.
            KomisyonKalanGuncelle();
        };
        _komGrid.UserDeletedRow += (_, _) => KomisyonKalanGuncelle();

        var grupIc = new GroupBox { Text = "Komisyon Bilgileri", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = UiTema.Metin, Padding = new Padding(6) };
        grupIc.Controls.Add(_komGrid);
        grupIc.Controls.Add(ust);
        sayfa.Controls.Add(grupIc);
        return sayfa;
    }

    private void KomisyonEkle()
    {
        // The amount starts as decimal 0. If the account picker is cancelled, the row stays with
        // no broker; Komisyonlar later drops it unless an amount or description is entered.
        int i = _komGrid.Rows.Add("", "", "", 0m);
        _komGrid.Rows[i].Tag = new EmlakSatisKom();
        KomisyoncuSec(_komGrid.Rows[i]);
        // Focus moves to the description cell so the user can type straight after choosing the
        // broker.
        _komGrid.CurrentCell = _komGrid.Rows[i].Cells["acik"];
    }

    private void KomisyoncuSec(DataGridViewRow row)
    {
        // A cancelled picker changes nothing; otherwise the broker id and name go into the Tag,
        // which keeps any stored row id.
        var secim = CariIslemForm.HesapSecDialog.Sec(this);
        if (secim == null) return;
        var k = (row.Tag as EmlakSatisKom) ?? new EmlakSatisKom();
        k.KomisyoncuId = secim.HesapId; k.KomisyoncuAdi = secim.Ad;
        row.Tag = k;
        row.Cells["hesap"].Value = secim.Ad;
    }

    private List<EmlakSatisKom> Komisyonlar()
    {
        // Commits any pending edit first, then refreshes each Tag object from the cells.
        _komGrid.EndEdit();
        var liste = new List<EmlakSatisKom>();
        foreach (DataGridViewRow r in _komGrid.Rows)
        {
            var k = (r.Tag as EmlakSatisKom) ?? new EmlakSatisKom();
            k.Aciklama = r.Cells["acik"].Value?.ToString() ?? "";
            k.Oran = UretimUi.Sayi(r.Cells["oran"].Value?.ToString(), out var o) ? o : 0;
            // The amount cell may hold a decimal rather than text, so it is first turned into text
            // in Turkish format before parsing.
            k.Tutar = UretimUi.Sayi(Convert.ToString(r.Cells["tutar"].Value, TrK), out var tu) ? tu : 0;
            // A row is kept when it has a broker, a non-zero amount or a description.
            if (k.KomisyoncuId <= 0 && k.Tutar == 0 && k.Aciklama.Length == 0) continue;
            liste.Add(k);
        }
        return liste;
    }

    private void KomisyonKalanGuncelle()
    {
        // Header commission minus what is spread over brokers. For example, 2.970 with rows of
        // 1.000 and 500 leaves 1.470; the result goes negative when more is spread than the header
        // holds.
        decimal kalan = EmlakUi.Sayi(_komTutar) - Komisyonlar().Sum(k => k.Tutar);
        _komKalan.Text = "Kalan Komisyon Tutarı: " + kalan.ToString("N2", TrK);
    }

    // ---------------------------------------------------------------- Daireler

    private TabPage DaireSayfasi()
    {
        var sayfa = new TabPage("Gayrimenkul / Daire") { BackColor = UiTema.Panel, Padding = new Padding(6) };
        var ust = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTema.Panel };
        // Local factory for the three toolbar buttons; they differ only in text, colour and x
        // position.
        PosButton Btn(string t, Color c, int x) => new() { Text = t, Renk = c, Size = new Size(110, 34), Location = new Point(x, 8) };
        var ekle = Btn("Ekle", Color.FromArgb(22, 163, 74), 4);
        var duzelt = Btn("Düzelt", Color.FromArgb(234, 88, 12), 120);
        var sil = Btn("Sil", Color.FromArgb(220, 38, 38), 236);
        ust.Controls.Add(ekle); ust.Controls.Add(duzelt); ust.Controls.Add(sil);
        ust.Controls.Add(new Label { Text = "Birden çok daire satışında her daire ayrı satır. Satır varsa sözleşmenin Liste/Net fiyatı ve komisyonu satır toplamlarından gelir; ilk 3 daire başlığa yazılır.", AutoSize = false, Size = new Size(760, 36), Location = new Point(360, 8), ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5f) });
        ekle.Click += (_, _) => DaireDuzenle(null);
        duzelt.Click += (_, _) => { if (_daireGrid.CurrentRow != null) DaireDuzenle(_daireGrid.CurrentRow); };
        // Deletion asks for confirmation and then recomputes the header prices from the remaining
        // rows.
        sil.Click += (_, _) =>
        {
            var r = _daireGrid.CurrentRow; if (r == null) return;
            if (!Mesaj.Onay(this, "Seçili daire satırı silinsin mi?")) return;
            _daireGrid.Rows.Remove(r);
            DaireToplamlari();
        };
        _daireGrid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) DaireDuzenle(_daireGrid.Rows[e.RowIndex]); };

        // Every column is added read-only; apartment rows change only through the
        // EmlakDaireKartForm dialog.
        EmlakUi.GridHazirla(_daireGrid, false);
        UretimUi.Kol(_daireGrid, "proje", "Proje", 16, true, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_daireGrid, "daire", "Daire", 14, true, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_daireGrid, "hesap", "Hesap (Satıcı / 340)", 18, true, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_daireGrid, "acik", "Açıklama", 18, true, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_daireGrid, "liste", "Liste Fiyatı", 10, true, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_daireGrid, "reel", "Satış Fiyatı", 10, true, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_daireGrid, "dvz", "Döviz", 6, true, DataGridViewContentAlignment.MiddleCenter);
        UretimUi.Kol(_daireGrid, "kur", "Kur", 6, true, DataGridViewContentAlignment.MiddleRight);
        UretimUi.Kol(_daireGrid, "komoran", "Komisyon Oranı", 7, true, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_daireGrid, "kom", "Komisyon Tutarı", 9, true, DataGridViewContentAlignment.MiddleRight, "N2");

        sayfa.Controls.Add(_daireGrid);
        sayfa.Controls.Add(ust);
        return sayfa;
    }

    private void DaireSatirYaz(DataGridViewRow r, EmlakDaire d)
    {
        // The Tag is the source of truth: DaireSatirlari reads only Tags, and these cells are just
        // for display.
        r.Tag = d;
        r.Cells["proje"].Value = d.ProjeAdi; r.Cells["daire"].Value = d.DaireAdi;
        r.Cells["hesap"].Value = d.SaticiHesapAdi; r.Cells["acik"].Value = d.Aciklama;
        r.Cells["liste"].Value = d.ListeFiyati; r.Cells["reel"].Value = d.ReelFiyati;
        // Same display rule as the installments: a rate of 0 shows as empty, otherwise up to four
        // decimals.
        r.Cells["dvz"].Value = d.Doviz; r.Cells["kur"].Value = d.Kur == 0 ? "" : d.Kur.ToString("0.####", TrK);
        r.Cells["komoran"].Value = d.KomisyonOran; r.Cells["kom"].Value = d.KomisyonTutar;
    }

    /// <summary>Daire satırı düzenleme — satır null ise yeni ekleme.</summary>
    private void DaireDuzenle(DataGridViewRow? r)
    {
        // The dialog gets the row's existing apartment (null for a new one), the header currency
        // and the commission mode, and is disposed when the method ends.
        using var dlg = new EmlakDaireKartForm(r?.Tag as EmlakDaire, _dvz.Text.Trim(), _komListeUstunden);
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Sonuc == null) return;
        // A grid row is created only after OK with a result, so cancelling never leaves an empty
        // row.
        if (r == null) r = _daireGrid.Rows[_daireGrid.Rows.Add()];
        DaireSatirYaz(r, dlg.Sonuc);
        DaireToplamlari();
    }

    /// <summary>
    /// Only rows whose Tag is an EmlakDaire count; Yukle and DaireDuzenle are the only places that
    /// set these Tags.
    /// </summary>
    private List<EmlakDaire> DaireSatirlari()
        => _daireGrid.Rows.Cast<DataGridViewRow>().Where(r => r.Tag is EmlakDaire).Select(r => (EmlakDaire)r.Tag!).ToList();

    /// <summary>Daire satırlarından başlık fiyatlarını, komisyonu ve Daireler etiketini doldurur.</summary>
    private void DaireToplamlari()
    {
        // Apartment rows override the header prices. For example, list prices 100.000 + 80.000 and
        // net prices 95.000 + 78.000 give list 180.000, net 173.000 and discount 7.000. With no
        // rows left, the three sums are zero.
        var liste = DaireSatirlari();
        _liste.Text = EmlakUi.SayiYaz(liste.Sum(x => x.ListeFiyati));
        _reel.Text = EmlakUi.SayiYaz(liste.Sum(x => x.ReelFiyati));
        _komTutar.Text = EmlakUi.SayiYaz(liste.Sum(x => x.KomisyonTutar));
        // The rate is cleared because a summed amount has no single rate. KomTutarDegisti may
        // later back-fill one from the net price.
        _komOran.Text = "";
        _ind.Text = EmlakUi.SayiYaz(EmlakUi.Sayi(_liste) - EmlakUi.Sayi(_reel));
        // The combos and the apartment list change only when rows exist. Deleting the last row
        // therefore leaves the previous project and apartment choices in place.
        if (liste.Count > 0)
        {
            // The guard keeps ProjeSecildi from running on the refill and clearing the apartment
            // combos that are set right after.
            bool esk = _yukleniyor; _yukleniyor = true;
            EmlakUi.GrupDoldur(_proje, EmlakServis.Projeler(), liste[0].ProjeId);
            // The first three rows' apartments go into the three header combos, all looked up in
            // the first row's project list.
            DaireComboDoldur(liste[0].ProjeId, liste[0].DaireId, liste.Count > 1 ? liste[1].DaireId : 0, liste.Count > 2 ? liste[2].DaireId : 0);
            _yukleniyor = esk;
            // Each apartment contributes its code, or its name when the code is empty; blanks are
            // skipped. For example, codes "A1" and "B2" become "A1,B2".
            _daireler.Text = string.Join(",", liste.Select(x => x.DaireKodu.Length > 0 ? x.DaireKodu : x.DaireAdi).Where(s => s.Length > 0));
        }
    }

    private void SekmeDegisti()
    {
        // Indexes follow the page order set in Govde. The apartment tab (index 4) needs no
        // refresh.
        switch (_tab.SelectedIndex)
        {
            // An empty installment description is filled from the project and first apartment
            // names, but only when a project is chosen.
            case 1:     // taksitlere giriş: taksit açıklamasını otomatik doldur
                if (_taksitAcik.Text.Trim().Length == 0 && EmlakUi.GrupId(_proje) > 0)
                    _taksitAcik.Text = (EmlakUi.GrupAd(_proje) + " " + EmlakUi.GrupAd(_daire1)).Trim();
                TaksitToplamGuncelle();
                break;
            case 2: KomisyonKalanGuncelle(); break;
            // Documents load for the current record id, which is 0 for a contract not yet saved.
            case 3: _belge.Yukle(_s.Id); break;
        }
    }

    // ---------------------------------------------------------------- yükle / topla

    protected override void Yukle()
    {
        // The guard stays up for the whole load, so no change handler rewrites values mid-fill.
        _yukleniyor = true;
        var bulunan = _id > 0 ? EmlakServis.SatisGetir(_id) : null;
        // A missing or new record keeps the fresh _s and only gets default ownership flag,
        // currency and today's date.
        if (bulunan != null) _s = bulunan;
        else
        {
            _s.KendiMulkumuz = EmlakServis.VarsayilanKendiMulkumuz;
            _s.Doviz = EmlakServis.VarsayilanDoviz(_dovizler); _s.Tarih = DateTime.Today;
        }
        var k = _s;
        // Only active representatives are listed. The same list fills both the representative and
        // the agency combos.
        _temsilciler = EmlakServis.Temsilciler(KayitDurum.Aktif);

        _tarih.Value = k.Tarih;
        _kendi.Checked = k.KendiMulkumuz;
        _saticiHesap.Ata(k.SaticiHesapId, k.SaticiHesapAdi);
        // The sub-account list is filled after the account is set, so the stored sub-account can
        // be preselected.
        AltCariDoldur(_saticiAlt, k.SaticiHesapId, k.SaticiAltCariId);
        _saticiAd.Text = k.SaticiAdSoyad; _saticiAdres.Text = k.SaticiAdres;
        _saticiTel.Text = k.SaticiTel; _saticiMail.Text = k.SaticiEmail;
        EmlakUi.GrupDoldur(_islemGrup, EmlakServis.IslemGruplari(), k.IslemGrupId1);
        EmlakUi.TarihYaz(_sonVade, k.SonTaksitVade);

        _aliciHesap.Ata(k.AliciHesapId, k.AliciHesapAdi);
        AltCariDoldur(_aliciAlt, k.AliciHesapId, k.AliciAltCariId);
        _aliciAd.Text = k.AliciAdSoyad; _aliciAdres.Text = k.AliciAdres;
        _aliciTel.Text = k.AliciTel; _aliciMail.Text = k.AliciEmail;
        EmlakUi.TarihYaz(_dogum, k.AliciDogumTarihi);
        _vatNo.Text = k.AliciVatNo; _anne.Text = k.AliciAnneAdi; _baba.Text = k.AliciBabaAdi;

        EmlakUi.GrupDoldur(_proje, EmlakServis.Projeler(), k.ProjeId);
        // Stored apartment ids are preselected. The neighbourhood, parcel and block boxes are then
        // set from the record, not from the project.
        DaireComboDoldur(k.ProjeId, k.DaireId, k.DaireId2, k.DaireId3);
        _mah.Text = k.ProjeMah; _parsel.Text = k.ProjeParsel; _ada.Text = k.ProjeAdaNo;
        _kat.Text = k.Kat; _bagimsiz.Text = k.BagimsizBolum;
        _gmAdres.Text = k.GmAcikAdres; _yetkili.Text = k.SirketYetkilisi; _satisNot.Text = k.SatisNotlari;
        _daireler.Text = k.Daireler;
        EmlakUi.TemsilciDoldur(_temsilci, _temsilciler, k.SatisTemsilciId);
        // The agency combo reuses the representative list, matched by AcentaHesapId.
        EmlakUi.TemsilciDoldur(_acenta, _temsilciler, k.AcentaHesapId);

        _liste.Text = EmlakUi.SayiYaz(k.ListeFiyati);
        _ind.Text = EmlakUi.SayiYaz(k.Indirim);
        _reel.Text = EmlakUi.SayiYaz(k.ReelFiyat);
        _dvz.Text = k.Doviz;
        _gelirHesap.Ata(k.EmlakFirmaHesapId, k.EmlakFirmaHesapAdi);
        _komOran.Text = EmlakUi.SayiYaz(k.KomisyonOran);
        _komTutar.Text = EmlakUi.SayiYaz(k.KomisyonTutar);
        _komDahil.Checked = k.KomDahil;
        _araci.Text = k.AraciFirmaSahis; _beyaz.Text = k.BeyazEsya; _ekstra.Text = k.EkstraTalep; _transfer.Text = k.Transfer;
        _bilet.Text = EmlakUi.SayiYaz(k.BiletFiyati); _tapuIs.Text = k.TapuIskanEs; _tapuAd.Text = k.TapudakiAd;
        EmlakUi.TarihYaz(_tapuTarih, k.TapuTarih);
        _elektrik.Text = k.ElektrikAbonesi; _sigorta.Text = k.SigortaPolicesi;

        // Set under the guard, so IptalDegisti does not warn here even if a cancellation voucher
        // exists.
        _iptal.Checked = k.Iptal;
        // With no stored cancel date, today is shown, but Topla saves a date only while the box is
        // ticked.
        EmlakUi.TarihYaz(_iptalTarih, k.IptalTarih ?? DateTime.Today);
        _iptalNot.Text = k.IptalAciklama;

        _taksitSayi.Text = k.TaksitSayisi > 0 ? k.TaksitSayisi.ToString() : "";
        EmlakUi.TarihYaz(_ilkVade, k.IlkTaksitVade);
        _ilkTutar.Text = EmlakUi.SayiYaz(k.IlkTaksitTutar);
        _taksitAcik.Text = k.TaksitAciklama;
        // Installment, commission and apartment rows are appended directly; nothing clears the
        // grids first, so Yukle expects empty grids.
        foreach (var t in k.Taksitler) TaksitSatirEkle(t);

        foreach (var x in k.Komisyonlar)
        {
            // A rate of 0 is shown as an empty cell; the amount stays a decimal value, which
            // Komisyonlar handles.
            int i = _komGrid.Rows.Add(x.KomisyoncuAdi, x.Aciklama, x.Oran == 0 ? "" : x.Oran.ToString("0.##", TrK), x.Tutar);
            _komGrid.Rows[i].Tag = x;
        }
        foreach (var d in k.DaireSatirlari)
            DaireSatirYaz(_daireGrid.Rows[_daireGrid.Rows.Add()], d);

        // The guard is dropped before syncing enabled states, totals, accounting label and title
        // with the loaded data.
        _yukleniyor = false;
        KendiMulkGuncelle();
        IptalDegisti();
        TaksitToplamGuncelle();
        KomisyonKalanGuncelle();
        MuhasebeBilgiGoster();
        BaslikTazele();
    }

    private void MuhasebeBilgiGoster()
    {
        // A posted record shows a green label, noting a cancellation voucher if there is one.
        // Users without full rights are told it is locked; Kaydet enforces the lock.
        if (_s.MuhFisId > 0)
        {
            _muhBilgi.ForeColor = Color.FromArgb(22, 163, 74);
            _muhBilgi.Text = "MUHASEBELEŞTİ" + (_s.IptalFisId > 0 ? " · İPTAL FİŞİ VAR" : "");
            if (!Oturum.Yetki.TamYetki)
                DurumYaz("Muhasebeleşmiş satış değiştirilemez (yalnız tam yetkili). Önce Muhasebe → Entegrasyonu İptal Et.");
        }
        else
        {
            _muhBilgi.ForeColor = UiTema.MetinSoluk;
            _muhBilgi.Text = _s.Id > 0 ? "Muhasebeye entegre edilmedi" : "";
        }
    }

    /// <summary>
    /// Copies every control back into the edited record and returns that same instance. Grids are
    /// read through Taksitler, Komisyonlar and DaireSatirlari so their Tag objects keep ids.
    /// </summary>
    private EmlakSatis Topla()
    {
        var s = _s;
        s.Tarih = _tarih.Value.Date;
        s.KendiMulkumuz = _kendi.Checked;
        s.SaticiHesapId = _saticiHesap.HesapId;
        // The placeholder entry is not an EmlakAltCari, so it yields 0.
        s.SaticiAltCariId = (_saticiAlt.SelectedItem as EmlakAltCari)?.Id ?? 0;
        s.SaticiAdSoyad = _saticiAd.Text; s.SaticiAdres = _saticiAdres.Text; s.SaticiTel = _saticiTel.Text; s.SaticiEmail = _saticiMail.Text;
        s.IslemGrupId1 = EmlakUi.GrupId(_islemGrup);
        s.SonTaksitVade = EmlakUi.TarihOku(_sonVade);

        s.AliciHesapId = _aliciHesap.HesapId;
        s.AliciAltCariId = (_aliciAlt.SelectedItem as EmlakAltCari)?.Id ?? 0;
        s.AliciAdSoyad = _aliciAd.Text; s.AliciAdres = _aliciAdres.Text; s.AliciTel = _aliciTel.Text; s.AliciEmail = _aliciMail.Text;
        s.AliciDogumTarihi = EmlakUi.TarihOku(_dogum);
        s.AliciVatNo = _vatNo.Text; s.AliciAnneAdi = _anne.Text; s.AliciBabaAdi = _baba.Text;

        s.ProjeId = EmlakUi.GrupId(_proje);
        s.DaireId = EmlakUi.GrupId(_daire1); s.DaireId2 = EmlakUi.GrupId(_daire2); s.DaireId3 = EmlakUi.GrupId(_daire3);
        // The apartment label stored with each id is its code, or its name when the code is empty;
        // see DaireKod.
        s.DaireAdi = DaireKod(_daire1); s.DaireAdi2 = DaireKod(_daire2); s.DaireAdi3 = DaireKod(_daire3);
        s.ProjeMah = _mah.Text; s.ProjeParsel = _parsel.Text; s.ProjeAdaNo = _ada.Text;
        s.Kat = _kat.Text; s.BagimsizBolum = _bagimsiz.Text;
        s.GmAcikAdres = _gmAdres.Text; s.SirketYetkilisi = _yetkili.Text; s.SatisNotlari = _satisNot.Text;
        s.SatisTemsilciId = EmlakUi.TemsilciId(_temsilci);
        // The representative's name is stored next to its id; with nothing selected it is empty.
        s.SatisTemsilci = (_temsilci.SelectedItem as SatisTemsilci)?.AdSoyad ?? "";
        s.AcentaHesapId = EmlakUi.TemsilciId(_acenta);

        s.ListeFiyati = EmlakUi.Sayi(_liste);
        s.Indirim = EmlakUi.Sayi(_ind);
        s.ReelFiyat = EmlakUi.Sayi(_reel);
        s.Doviz = _dvz.Text.Trim();
        s.EmlakFirmaHesapId = _gelirHesap.HesapId;
        s.KomisyonOran = EmlakUi.Sayi(_komOran);
        s.KomisyonTutar = EmlakUi.Sayi(_komTutar);
        s.KomDahil = _komDahil.Checked;
        s.AraciFirmaSahis = _araci.Text; s.BeyazEsya = _beyaz.Text; s.EkstraTalep = _ekstra.Text; s.Transfer = _transfer.Text;
        s.BiletFiyati = EmlakUi.Sayi(_bilet); s.TapuIskanEs = _tapuIs.Text; s.TapudakiAd = _tapuAd.Text;
        s.TapuTarih = EmlakUi.TarihOku(_tapuTarih);
        s.ElektrikAbonesi = _elektrik.Text; s.SigortaPolicesi = _sigorta.Text;

        // Sil is set to -3 when the cancel box is ticked and back to 0 when it is not, so
        // unticking also resets it. The cancel date and note are kept only while ticked.
        s.Sil = _iptal.Checked ? -3 : 0;
        s.IptalTarih = _iptal.Checked ? _iptalTarih.Value.Date : null;
        s.IptalAciklama = _iptal.Checked ? _iptalNot.Text : "";

        // Unparseable installment count text is stored as 0.
        s.TaksitSayisi = int.TryParse(_taksitSayi.Text.Trim(), out int ssy) ? ssy : 0;
        s.IlkTaksitVade = EmlakUi.TarihOku(_ilkVade);
        s.IlkTaksitTutar = EmlakUi.Sayi(_ilkTutar);
        s.TaksitAciklama = _taksitAcik.Text;
        s.Taksitler = Taksitler();
        s.Komisyonlar = Komisyonlar();
        s.DaireSatirlari = DaireSatirlari();
        // While the box is read-only, the stored Daireler value is kept and the displayed text is
        // not saved.
        if (!_daireler.ReadOnly) s.Daireler = _daireler.Text.Trim();
        return s;
    }

    /// <summary>
    /// An unselected combo or a non-EmlakGrup item gives an empty label.
    /// </summary>
    private static string DaireKod(ComboBox cb)
        => cb.SelectedItem is EmlakGrup g ? (g.Kodu.Length > 0 ? g.Kodu : g.Adi) : "";

    protected override bool Kaydet()
    {
        // The accounting lock is checked first, so a posted record is refused before any other
        // validation.
        if (_s.MuhFisId > 0 && !Oturum.Yetki.TamYetki)
        {
            Uyar("Muhasebeleşmiş satış değiştirilemez — Vazgeç ile çıkın.");
            return false;
        }
        // A buyer is accepted with either a typed name or a chosen account; with neither, the
        // first tab is brought forward so the warning field is visible.
        if (_aliciAd.Text.Trim().Length == 0 && _aliciHesap.HesapId <= 0)
        {
            _tab.SelectedIndex = 0;
            Uyar("Alıcı hesabı seçin ya da alıcı ad soyad girin.", _aliciAd);
            return false;
        }
        // A project may be omitted only when apartment rows exist, since those rows carry their
        // own projects.
        if (EmlakUi.GrupId(_proje) <= 0 && DaireSatirlari().Count == 0)
        {
            _tab.SelectedIndex = 0;
            Uyar("Proje seçin.", _proje);
            return false;
        }
        // Topla's result is the _s instance itself, so whatever the save sets on it stays with
        // this form.
        EmlakServis.SatisKaydet(Topla());
        Degisti = true;
        return true;
    }

    /// <summary>
    /// Returns the id that accounting and documents should act on, or 0 when there is none.
    /// </summary>
    private int KayitliId()
    {
        try
        {
            // An existing record is silently re-saved with current edits, unless it is posted and
            // the user lacks full rights. In that case its id is returned without saving.
            if (_s.Id > 0) { if (_s.MuhFisId <= 0 || Oturum.Yetki.TamYetki) { EmlakServis.SatisKaydet(Topla()); Degisti = true; } return _s.Id; }
            // A new record is saved only after the user agrees; declining returns 0.
            if (!Mesaj.Onay(this, "Bu işlem için önce satış kaydedilmeli. Kaydedilsin mi?")) return 0;
            // Only the buyer rule is checked here, not the project rule that Kaydet also applies.
            if (_aliciAd.Text.Trim().Length == 0 && _aliciHesap.HesapId <= 0)
            {
                Uyar("Alıcı hesabı seçin ya da alıcı ad soyad girin.", _aliciAd);
                return 0;
            }
            // After the save, the title is refreshed and the id is read back from _s.
            EmlakServis.SatisKaydet(Topla());
            Degisti = true;
            BaslikTazele();
            return _s.Id;
        }
        catch (Exception ex) { Uyar("Kaydedilemedi: " + ex.Message); return 0; }
    }

    /// <summary>Muhasebe işlemi sonrası kartı veritabanından tazele — iptal/muhasebe durumu yansısın.</summary>
    private void MuhasebeSonrasi()
    {
        // Only the accounting fields are copied from the reloaded record, so unsaved edits on the
        // card stay in place.
        Degisti = true;
        var guncel = EmlakServis.SatisGetir(_s.Id);
        if (guncel != null)
        {
            _s.MuhFisId = guncel.MuhFisId;
            _s.IptalFisId = guncel.IptalFisId;
            _s.Muhasebelesti = guncel.Muhasebelesti;
        }
        MuhasebeBilgiGoster();
        BaslikTazele();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape while a cell in either grid is being edited cancels that edit in both grids. It
        // returns true so the key does not reach the base handling.
        if (keyData == Keys.Escape && (_taksitGrid.IsCurrentCellInEditMode || _komGrid.IsCurrentCellInEditMode))
        {
            _taksitGrid.CancelEdit();
            _komGrid.CancelEdit();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
