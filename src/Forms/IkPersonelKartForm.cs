/*
 * Builds and runs a personnel record card: a left summary panel, five field tabs and five grid
 * sub-tabs, all built in Govde and its helpers from controls held as fields. Yukle fills every
 * control from IkServis and related services, or from defaults when _id is 0, while the
 * _yukleniyor flag keeps cascading change handlers quiet, and then loads the sub-tab grids. Kaydet
 * validates the inputs, copies every control into one IkPersonel and saves it through
 * IkServis.PersonelKaydet. For a new record it adopts the returned id and reloads, so the grid
 * tabs become usable. Grid rows carry their record object in Tag, which Secili reads back for the
 * open, edit and delete actions. Each of those actions refreshes the grids through
 * AltListeleriYukle.
 */
using ElmeMex.Masaustu.IK;
using ElmeMex.Masaustu.Common;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Personel sicil kartı. Yeni personel önce burada kaydedilir (Id=0); kaydedildikten sonra izin, aile, belge,
/// zimmet ve tarihçe sekmeleri kullanılabilir. Ücret ve özel nitelikli bilgiler İK yetkisine göre gösterilir.
/// </summary>
public sealed class IkPersonelKartForm : BaseKartForm
{
    /// <summary>
    /// Record id: 0 while the card holds an unsaved new person, and the id returned by
    /// PersonelKaydet after the first save. EkranBaslik, the sub-tab visibility and every
    /// sub-record action test it.
    /// </summary>
    private int _id;
    /// <summary>
    /// Permission snapshot taken once when the form is constructed. Its UcretGor and OzelBilgi
    /// flags decide, at tab-build time, whether the wage and special-category controls are placed
    /// on the page at all.
    /// </summary>
    private readonly IkYetki _y = IkYetki.Al();
    /// <summary>
    /// Record loaded by YukleIc. It stays null for a new card or when the lookup fails, so every
    /// use goes through ?. and falls back to an empty name or today's date.
    /// </summary>
    private IkPersonel? _kayit;
    /// <summary>
    /// Layout grid shared by A, B and RY: SX is the left margin, SW the horizontal stride of one of
    /// three field columns, LW the label width before a control, CW the default control width and
    /// RH the row height.
    /// </summary>
    const int SX = 12, SW = 330, LW = 128, CW = 190, RH = 31;
    /// <summary>
    /// True only while Yukle runs. The department and position change handlers check it so that
    /// filling the combos programmatically does not refilter positions or rewrite the occupation
    /// label with half-loaded values.
    /// </summary>
    bool _yukleniyor;

    // Sol panel (özet + durum)
    private readonly Panel _avatar = new() { Size = new(96, 96) };
    /// <summary>
    /// Shows the name under the avatar. The name box handlers keep it in step while typing, and
    /// YukleIc sets it from the record.
    /// </summary>
    private readonly Label _adEtiket = new() { AutoSize = false, Size = new(260, 24), TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 11F, FontStyle.Bold), ForeColor = UiTema.Metin };
    /// <summary>
    /// Two coloured status chips whose text and colour DurumCipleri sets from the record and the
    /// suspended box.
    /// </summary>
    private readonly Label _durumAktif = Cip(), _durumCalisiyor = Cip();
    private readonly CheckBox _askida = new() { Text = "Askıda", AutoSize = true, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), ForeColor = Color.FromArgb(217, 119, 6) };

    // Sol panel - Kimlik
    private readonly TextBox _sicil = K(150), _tc = K(150), _ad = K(150), _soyad = K(150), _ilkSoyad = K(150);
    private readonly ComboBox _cins = C(150);
    private readonly DateTimePicker _giris = IkUi.Tarih(false), _kidem = IkUi.Tarih(true);
    private readonly Label _cikisT = new() { AutoSize = false, Size = new(150, 24), Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = UiTema.Tehlike, TextAlign = System.Drawing.ContentAlignment.MiddleRight };
    private readonly Label _kidemMetin = new() { AutoSize = false, Size = new(260, 40), Font = new Font("Segoe UI", 9F), ForeColor = UiTema.MetinSoluk };

    // Kimlik/Adres
    private readonly ComboBox _kimlikTuru = S("KIMLIKTURU"), _medeni = IkUi.Secenek(IkSabit.MedeniHaller, CW);
    private readonly TextBox _uyruk = K(CW), _seriNo = K(CW), _cuzdanNo = K(CW), _dogumY = K(CW), _baba = K(CW), _ana = K(CW);
    private readonly TextBox _nufusIl = K(CW), _nufusIlce = K(CW), _nufusMah = K(CW), _nufusKayit = K(CW);
    private readonly DateTimePicker _dogumT = IkUi.Tarih(true), _evlilikT = IkUi.Tarih(true), _emeklilikT = IkUi.Tarih(true);
    private readonly TextBox _adres = K(CW), _adres2 = K(CW), _barinma = K(CW), _il = K(CW), _ilce = K(CW), _postaKodu = K(CW);
    private readonly TextBox _cep = K(CW), _ev = K(CW), _tel2 = K(CW), _mail = K(CW), _mail2 = K(CW), _kep = K(CW);

    // Ücret/Bordro
    private readonly ComboBox _utip = C(CW), _ubn = C(CW), _odemeSekli = S("ODEMESEKLI"), _odemeDoviz = IkUi.Secenek(new[] { "TL", "USD", "EUR", "GBP" }, CW);
    private readonly TextBox _ucret = N(CW), _maasGunu = N(CW), _kismiGun = N(CW), _besOran = N(CW), _besEk = N(CW);
    private readonly Label _aylikKarsilik = new() { AutoSize = false, Size = new(CW, 26), TextAlign = System.Drawing.ContentAlignment.MiddleRight, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10F, FontStyle.Bold), BackColor = Color.FromArgb(241, 245, 249), ForeColor = Color.FromArgb(30, 41, 59) };
    private readonly DateTimePicker _ucretGecerlilik = IkUi.Tarih(false);
    private readonly ComboBox _bordroTipi = S("BORDROTIPI"), _calisma = C(CW), _sozlesme = C(CW);
    private readonly DateTimePicker _szBitis = IkUi.Tarih(true), _deneme = IkUi.Tarih(true);
    private readonly CheckBox _bes = IkUi.Kutucuk("BES otomatik katılımda");
    private readonly TextBox _devirMatrah = N(CW), _devirAsgMatrah = N(CW), _devirUcret = N(CW);
    private readonly DateTimePicker _devirT = IkUi.Tarih(true);

    // Firma/Görev
    private readonly ComboBox _banka = S("BANKA");
    private readonly TextBox _bankaKodu = K(CW), _subeKodu = K(CW), _hesapNo = K(CW), _iban = K(520);
    private readonly ComboBox _isyeri = C(CW), _depo = C(CW), _dep = C(CW), _poz = C(CW), _unvan = C(CW), _yon = C(CW), _grup = S("PERSONELGRUBU"), _birim = S("BIRIM");
    private readonly TextBox _gorevi = K(CW), _lojman = K(CW), _dolap = K(CW), _pdksKart = K(CW), _pdksId = K(CW), _ack = K(850);
    private readonly ComboBox _proje = C(CW);
    private readonly DateTimePicker _grubaGiris = IkUi.Tarih(true);
    private readonly Label _cikisBilgi = new() { AutoSize = false, Size = new(900, 40), ForeColor = UiTema.Tehlike, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };

    // Bildirge / SGK
    private readonly ComboBox _sigorta = C(CW), _sigortaKolu = C(CW), _gorevKodu = C(CW), _kanun = C(520);
    private readonly TextBox _sgkNo = K(CW), _sgkMeslek = K(110), _iskurMeslek = K(110), _iskurCikis = K(CW);
    private readonly TextBox _gvInd = N(CW), _dvInd = N(CW);
    private readonly Label _cikisKoduBilgi = new() { AutoSize = false, Size = new(CW, 26), Font = new Font("Segoe UI", 10F), ForeColor = UiTema.Metin, TextAlign = System.Drawing.ContentAlignment.MiddleRight };
    private readonly Label _meslekAd = new() { AutoSize = false, Size = new(640, 20), Font = new Font("Segoe UI", 8.5F), ForeColor = UiTema.MetinSoluk };
    private readonly CheckBox _tesvik = IkUi.Kutucuk("İşveren prim teşviki uygulansın");
    private readonly DateTimePicker _tesvikBas = IkUi.Tarih(true), _tesvikBit = IkUi.Tarih(true), _oncekiKidemOdeme = IkUi.Tarih(true);
    private readonly TextBox _oncekiEksik = N(CW), _oncekiKidem = N(CW);

    // Bildirge - özel nitelikli (KVKK)
    private readonly ComboBox _kan = C(CW), _engel = C(CW), _yakinEngel = C(CW);
    private readonly TextBox _saglik = K(850);

    // Eğitim/Sosyal
    private readonly ComboBox _egitim = S("EGITIM"), _yabanciDil = S("YABANCIDIL"), _ehliyet = S("EHLIYET"), _askerlik = S("ASKERLIK");
    private readonly TextBox _okul = K(CW), _bolum = K(CW), _arge = K(CW), _tecil = K(CW), _pasaport = K(CW), _anneKizlik = K(CW);
    private readonly DateTimePicker _mezuniyet = IkUi.Tarih(true), _vizeBas = IkUi.Tarih(true), _vizeBit = IkUi.Tarih(true);

    // Alt sekmeler
    private readonly DataGridView _yakinGrid = IkUi.Izgara(), _belgeGrid = IkUi.Izgara(), _zimmetGrid = IkUi.Izgara(), _hareketGrid = IkUi.Izgara(), _izinGrid = IkUi.Izgara();
    private readonly Label _izinBakiye = new() { AutoSize = true, Margin = new Padding(14, 8, 0, 0), Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = UiTema.Vurgu };
    /// <summary>
    /// One entry per grid sub-tab: the panel holding grid and toolbar, and the placeholder label.
    /// AltSekmeleriAyarla flips them according to whether the record has been saved.
    /// </summary>
    private readonly List<(Panel serit, Label bos)> _altSekmeler = new();
    /// <summary>
    /// Active departments and positions, cached on each load. PozisyonFiltrele, MeslekAdiYaz and
    /// Kaydet look names and occupation codes up here instead of asking the service again.
    /// </summary>
    List<IkDepartman> _departmanlar = new();
    List<IkPozisyon> _pozisyonlar = new();
    /// <summary>
    /// Guards the fixed items added with Items.Add in YukleIc. Kaydet calls Yukle again after a
    /// first save, and without this flag the gender and blood group lists would gain duplicates.
    /// </summary>
    bool _sabitlerDolu;

    /// <summary>
    /// Set to true after any successful save, including the new-record path where Kaydet returns
    /// false. Callers should read this rather than the return value to know whether data changed.
    /// </summary>
    public bool Kaydedildi { get; private set; }
    /// <summary>
    /// Uses _kayit, so the title only shows name and registry number after YukleIc has loaded the
    /// record. BaslikTazele at the end of the load refreshes it.
    /// </summary>
    protected override string EkranBaslik => _id == 0 ? "Yeni Personel" : "Sicil Kartı — " + _kayit?.AdSoyad + "  ·  Sicil " + _kayit?.SicilNo;

    /// <summary>
    /// The form opens at most 1340×760, shrunk to the working area of the screen under the mouse
    /// cursor. For example, a 1280-wide working area gives a client width of 1240.
    /// </summary>
    public IkPersonelKartForm(int id)
    {
        _id = id;
        var calisma = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
        ClientSize = new(Math.Min(1340, calisma.Width - 40), Math.Min(760, calisma.Height - 50));
    }

    /// <summary>
    /// Row to pixel: row 0 is at y 8 and each row adds RH, so row 5 is at 8 + 5×31 = 163.
    /// </summary>
    static int RY(int satir) => 8 + satir * RH;
    static TextBox K(int w = 190) => IkUi.Kutu(w);
    /// <summary>
    /// Same as K but right-aligned, used for numeric entry boxes.
    /// </summary>
    static TextBox N(int w = 190) { var t = IkUi.Kutu(w); t.TextAlign = HorizontalAlignment.Right; return t; }
    /// <summary>
    /// Combo of width w whose drop-down list is never narrower than 420 pixels.
    /// </summary>
    static ComboBox C(int w = 190)
    {
        var c = IkUi.Combo(w);
        // DropDownWidth verilmezse liste kontrolün kendi genişliğinde açılır ve uzun seçenekler kesilir
        c.DropDownWidth = Math.Max(w, 420);
        return c;
    }
    /// <summary>
    /// Option list of type tip, always at the standard width CW.
    /// </summary>
    static ComboBox S(string tip) => IkUi.Secenek(tip, CW);
    /// <summary>
    /// Fixed 84×24 white bold label used for the status chips in the left panel.
    /// </summary>
    static Label Cip() => new() { AutoSize = false, Size = new(84, 24), TextAlign = System.Drawing.ContentAlignment.MiddleCenter, ForeColor = Color.White, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };

    /// <summary>
    /// Places a labelled control at a grid cell. Its x is SX + sutun×SW, so column 2 starts at 12 +
    /// 660 = 672 with the control at 672 + LW = 800. The y comes from RY.
    /// </summary>
    static void A(Control kap, int sutun, int satir, string etiket, Control c, int yay = 1)
    {
        int x = SX + sutun * SW;
        // A text box or combo spanning several columns is widened over the gaps too: yay 3 gives
        // 190 + 2×330 = 850 pixels. Other control types keep their own size.
        if (yay > 1 && c is TextBox or ComboBox) c.Width = CW + (yay - 1) * SW;
        EmlakUi.Alan(kap, etiket, x, c, x + LW, RY(satir));
    }

    /// <summary>
    /// Draws a section heading at a row: a bold label 4 pixels below the row top and a 2-pixel rule
    /// at +26. The width is yay×SW − 16, so 974 pixels for the default three columns.
    /// </summary>
    static void B(Control kap, int satir, string metin, int sutun = 0, int yay = 3)
    {
        int x = SX + sutun * SW, w = yay * SW - 16;
        kap.Controls.Add(new Label { Text = metin, AutoSize = false, Location = new(x, RY(satir) + 4), Size = new(w, 22), Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = UiTema.Vurgu });
        kap.Controls.Add(new Panel { Location = new(x, RY(satir) + 26), Size = new(w, 2), BackColor = UiTema.Cizgi });
    }

    /// <summary>
    /// Tab pages get AutoScroll, so the fixed-position rows stay reachable when the form is smaller
    /// than the layout.
    /// </summary>
    static TabPage Sayfa(string baslik) { var s = IkUi.Sekme(baslik); s.AutoScroll = true; return s; }

    /// <summary>
    /// Builds the whole body once: five field tabs, then five grid sub-tabs with their toolbars,
    /// column definitions and double-click handlers, and finally the left summary panel.
    /// </summary>
    protected override Control Govde()
    {
        var ic = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };
        var sekmeler = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9.75F, FontStyle.Bold), Padding = new Point(14, 5) };
        sekmeler.TabPages.Add(KimlikSekmesi());
        sekmeler.TabPages.Add(UcretSekmesi());
        sekmeler.TabPages.Add(FirmaSekmesi());
        sekmeler.TabPages.Add(BildirgeSekmesi());
        sekmeler.TabPages.Add(EgitimSekmesi());

        // Leave toolbar: new, open, entitlement detail and print. The print action does nothing
        // unless a grid row is selected.
        var izinSerit = IkUi.Serit(("Yeni İzin", UiTema.Basari, () => IzinAc(null)), ("Aç", UiTema.Vurgu, () => IzinAc(Secili<IkIzin>(_izinGrid))),
            ("Hakediş Detayı", Color.FromArgb(8, 145, 178), IzinDetay), ("İzin Formu", UiTema.Mor, () => { var r = Secili<IkIzin>(_izinGrid); if (r != null) IkIzinFormuYazdir.Onizle(r); }));
        // The leave balance label sits in the toolbar strip and is filled by AltListeleriYukle.
        izinSerit.Controls.Add(_izinBakiye);
        sekmeler.TabPages.Add(AltSekme("İzinler", _izinGrid, izinSerit));
        sekmeler.TabPages.Add(AltSekme("Aile / Acil", _yakinGrid, IkUi.Serit(("Ekle", UiTema.Basari, () => YakinAc(null)), ("Düzelt", UiTema.Vurgu, () => YakinAc(Secili<IkYakin>(_yakinGrid))), ("Sil", UiTema.Tehlike, YakinSil))));
        sekmeler.TabPages.Add(AltSekme("Belgeler", _belgeGrid, IkUi.Serit(("Ekle", UiTema.Basari, () => BelgeAc(null)), ("Düzelt", UiTema.Vurgu, () => BelgeAc(Secili<IkBelge>(_belgeGrid))), ("Dosyalar (Drive)", UiTema.Mor, BelgeDosyalari), ("Sil", UiTema.Tehlike, BelgeSil))));
        sekmeler.TabPages.Add(AltSekme("Zimmet", _zimmetGrid, IkUi.Serit(("Ekle", UiTema.Basari, () => ZimmetAc(null)), ("Düzelt", UiTema.Vurgu, () => ZimmetAc(Secili<IkZimmet>(_zimmetGrid))), ("İade Al", Color.FromArgb(8, 145, 178), ZimmetIade), ("Sil", UiTema.Tehlike, ZimmetSil))));
        sekmeler.TabPages.Add(AltSekme("Tarihçe", _hareketGrid, IkUi.Serit(("Not Ekle", UiTema.Basari, NotEkle), ("Satırı Sil", UiTema.Tehlike, HareketSil))));

        // Column keys such as "kalan", "durum" are referenced by name in AltListeleriYukle when
        // colouring cells, and the row values there are passed in this column order.
        IkUi.Kolon(_yakinGrid, "yk", "Yakınlık", SX); IkUi.Kolon(_yakinGrid, "ad", "Ad Soyad", 24); IkUi.Kolon(_yakinGrid, "tel", "Telefon", 14);
        IkUi.Kolon(_yakinGrid, "dt", "Doğum T.", 10, DataGridViewContentAlignment.MiddleCenter); IkUi.Kolon(_yakinGrid, "acil", "Acil Durum", 9, DataGridViewContentAlignment.MiddleCenter); IkUi.Kolon(_yakinGrid, "ack", "Açıklama", 24);
        IkUi.Kolon(_belgeGrid, "tur", "Belge Türü", 24); IkUi.Kolon(_belgeGrid, "no", "Belge No", SX); IkUi.Kolon(_belgeGrid, "vt", "Veriliş", 10, DataGridViewContentAlignment.MiddleCenter);
        IkUi.Kolon(_belgeGrid, "gt", "Geçerlilik", 10, DataGridViewContentAlignment.MiddleCenter); IkUi.Kolon(_belgeGrid, "kalan", "Kalan", 10, DataGridViewContentAlignment.MiddleCenter);
        IkUi.Kolon(_belgeGrid, "dosya", "Dosya", 7, DataGridViewContentAlignment.MiddleCenter); IkUi.Kolon(_belgeGrid, "ozel", "Özel", 6, DataGridViewContentAlignment.MiddleCenter); IkUi.Kolon(_belgeGrid, "ack", "Açıklama", 20);
        IkUi.Kolon(_zimmetGrid, "tur", "Zimmet Türü", 18); IkUi.Kolon(_zimmetGrid, "ack", "Açıklama", 24); IkUi.Kolon(_zimmetGrid, "sn", "Seri No", 14);
        IkUi.Kolon(_zimmetGrid, "adet", "Adet", 6, DataGridViewContentAlignment.MiddleRight); IkUi.Kolon(_zimmetGrid, "vt", "Veriliş", 10, DataGridViewContentAlignment.MiddleCenter);
        IkUi.Kolon(_zimmetGrid, "it", "İade", 10, DataGridViewContentAlignment.MiddleCenter); IkUi.Kolon(_zimmetGrid, "durum", "Durum", 10);
        IkUi.Kolon(_hareketGrid, "t", "Tarih", 10, DataGridViewContentAlignment.MiddleCenter); IkUi.Kolon(_hareketGrid, "tip", "İşlem", 13); IkUi.Kolon(_hareketGrid, "eski", "Önceki", 22);
        IkUi.Kolon(_hareketGrid, "yeni", "Yeni", 22); IkUi.Kolon(_hareketGrid, "ack", "Açıklama", 20); IkUi.Kolon(_hareketGrid, "kul", "Kaydeden", SX);
        IkUi.Kolon(_izinGrid, "tur", "İzin Türü", 18); IkUi.Kolon(_izinGrid, "bas", "Başlangıç", 10, DataGridViewContentAlignment.MiddleCenter); IkUi.Kolon(_izinGrid, "bit", "Bitiş", 10, DataGridViewContentAlignment.MiddleCenter);
        IkUi.Kolon(_izinGrid, "gun", "Gün", 6, DataGridViewContentAlignment.MiddleRight); IkUi.Kolon(_izinGrid, "isbasi", "İşbaşı", 10, DataGridViewContentAlignment.MiddleCenter);
        IkUi.Kolon(_izinGrid, "durum", "Durum", 16); IkUi.Kolon(_izinGrid, "ack", "Açıklama", 20);
        // RowIndex is −1 for a header double-click, so only data rows open the editor.
        _izinGrid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) IzinAc(Secili<IkIzin>(_izinGrid)); };
        _yakinGrid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) YakinAc(Secili<IkYakin>(_yakinGrid)); };
        _belgeGrid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) BelgeAc(Secili<IkBelge>(_belgeGrid)); };
        _zimmetGrid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) ZimmetAc(Secili<IkZimmet>(_zimmetGrid)); };

        // The left panel is added after the Fill tab control, so WinForms docks it first on the
        // left and the tabs take the remaining space.
        ic.Controls.Add(sekmeler);
        ic.Controls.Add(SolPanel());
        return ic;
    }

    Panel SolPanel()
    {
        // Left summary panel, 292 wide, coloured halfway between the panel and background theme
        // colours.
        var p = new Panel { Dock = DockStyle.Left, Width = 292, BackColor = UiTema.Karistir(UiTema.Panel, UiTema.Arkaplan, 0.5f), Padding = new Padding(10) };
        // Draws a 2-pixel divider along the right edge on every repaint.
        p.Paint += (_, e) => { using var kalem = new Pen(UiTema.Cizgi, 2); e.Graphics.DrawLine(kalem, p.Width - 1, 0, p.Width - 1, p.Height); };
        _avatar.Location = new(98, 10);
        _avatar.Paint += AvatarCiz;
        p.Controls.Add(_avatar);
        _adEtiket.Location = new(16, 110); p.Controls.Add(_adEtiket);
        _durumAktif.Location = new(16, 140); p.Controls.Add(_durumAktif);
        _durumCalisiyor.Location = new(104, 140); p.Controls.Add(_durumCalisiyor);
        _askida.Location = new(196, 142); p.Controls.Add(_askida);
        int y = 176;
        // Local helper that stacks controls 32 pixels apart from y 176 downward. Labels keep their
        // own font and other controls get 10-point Segoe UI.
        void Alt(string etiket, Control c) { p.Controls.Add(UretimUi.Etiket(etiket, SX, y)); c.Location = new(124, y); c.Font = c is Label ? c.Font : new Font("Segoe UI", 10F); p.Controls.Add(c); y += 32; }
        Alt("", _sicil); Alt("", _tc); Alt("", _ad); Alt("", _soyad); Alt("", _ilkSoyad); Alt("", _cins); Alt("", _giris); Alt("", _kidem); Alt("", _cikisT);
        _kidemMetin.Location = new(SX, y + 2); p.Controls.Add(_kidemMetin);
        // A TC identity number has 11 digits.
        _tc.MaxLength = 11;
        UiTema.Ipucu(_ilkSoyad, "evlilik öncesi");
        UiTema.Ipucu(_sicil, "boş = otomatik");
        // Both name boxes repaint the avatar, whose initials come from them, and rebuild the
        // summary name. Both fields are read, so editing either keeps "Ad Soyad" in order.
        _ad.TextChanged += (_, _) => { _avatar.Invalidate(); _adEtiket.Text = (_ad.Text + " " + _soyad.Text).Trim(); };
        _soyad.TextChanged += (_, _) => { _avatar.Invalidate(); _adEtiket.Text = (_ad.Text + " " + _soyad.Text).Trim(); };
        _cins.SelectedIndexChanged += (_, _) => _avatar.Invalidate();
        // The suspended box changes only the second chip; the deleted and left states come from
        // _kayit.
        _askida.CheckedChanged += (_, _) => DurumCipleri();
        // Seniority text depends on the start dates and on birth date, so all three pickers
        // trigger KidemYaz.
        _giris.ValueChanged += (_, _) => KidemYaz();
        _kidem.ValueChanged += (_, _) => KidemYaz();
        return p;
    }

    /// <summary>
    /// Paints the avatar: a 90-pixel circle coloured by gender index (1 pink, 0 blue, anything else
    /// slate) with up to two initials centred in white.
    /// </summary>
    void AvatarCiz(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var daire = new SolidBrush(_cins.SelectedIndex == 1 ? Color.FromArgb(219, 39, 119) : _cins.SelectedIndex == 0 ? Color.FromArgb(37, 99, 235) : Color.FromArgb(100, 116, 139)))
            g.FillEllipse(daire, 2, 2, 90, 90);
        // First letter of the trimmed first and last names, upper-cased with IkUi.Tr. For "ali"
        // and "veli" this gives "AV", and a blank name falls back to "?".
        string ilkler = ((_ad.Text.Trim().Length > 0 ? _ad.Text.Trim()[..1] : "") + (_soyad.Text.Trim().Length > 0 ? _soyad.Text.Trim()[..1] : "")).ToUpper(IkUi.Tr);
        if (ilkler.Length == 0) ilkler = "?";
        using var font = new Font("Segoe UI", 28F, FontStyle.Bold);
        TextRenderer.DrawText(g, ilkler, font, new Rectangle(2, 2, 90, 90), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// Sets the two chips. The first shows "Silinmiş" when the record's Sil is −2. The second gives
    /// an exit date precedence over the suspended box, so a person who left shows "Ayrıldı" even
    /// when suspended.
    /// </summary>
    void DurumCipleri()
    {
        bool silinmis = _kayit?.Sil == -2, cikmis = _kayit?.CikisTarihi != null;
        _durumAktif.Text = silinmis ? "Silinmiş" : "Aktif";
        _durumAktif.BackColor = silinmis ? UiTema.Tehlike : Color.FromArgb(22, 163, 74);
        _durumCalisiyor.Text = cikmis ? "Ayrıldı" : (_askida.Checked ? "Askıda" : "Çalışıyor");
        _durumCalisiyor.BackColor = cikmis ? UiTema.Tehlike : (_askida.Checked ? Color.FromArgb(217, 119, 6) : Color.FromArgb(37, 99, 235));
    }

    /// <summary>
    /// Writes seniority, age and annual leave entitlement under the summary fields. The start is
    /// the seniority date when set, otherwise the hire date, and with neither the text is cleared.
    /// </summary>
    void KidemYaz()
    {
        var baslangic = EmlakUi.TarihOku(_kidem) ?? EmlakUi.TarihOku(_giris);
        if (baslangic is not { } baslangic0) { _kidemMetin.Text = ""; return; }
        // Seniority runs to the exit date for someone who left and to today otherwise, so a
        // departed person's figure stops growing.
        var (yil, ay, gun) = IkSabit.Kidem(baslangic0, _kayit?.CikisTarihi ?? DateTime.Today);
        int? yas = IkSabit.Yas(EmlakUi.TarihOku(_dogumT), DateTime.Today);
        // The entitlement call takes the age as well, and a null age drops the age part from the
        // text.
        _kidemMetin.Text = $"Kıdem: {yil} yıl {ay} ay {gun} gün" + (yas != null ? $"  ·  Yaş: {yas.Value}" : "") + $"\nYıllık izin hakkı: {IkSabit.YillikIzinHakki(yil, yas)} gün";
    }

    /// <summary>
    /// Identity and address tab laid out on the three-column grid: identity rows 1–5, heading at
    /// row 6, contact rows 7–12.
    /// </summary>
    TabPage KimlikSekmesi()
    {
        var s = Sayfa("Kimlik / Adres");
        B(s, 0, "Kimlik Bilgileri");
        A(s, 0, 1, "Kimlik Türü", _kimlikTuru); A(s, 1, 1, "Uyruğu", _uyruk); A(s, 2, 1, "Seri No", _seriNo);
        A(s, 0, 2, "Cüzdan No", _cuzdanNo); A(s, 1, 2, "Doğum Tarihi", _dogumT); A(s, 2, 2, "Doğum Yeri", _dogumY);
        A(s, 0, 3, "Baba Adı", _baba); A(s, 1, 3, "Anne Adı", _ana); A(s, 2, 3, "Medeni Hali", _medeni);
        A(s, 0, 4, "Nüfus İli", _nufusIl); A(s, 1, 4, "Nüfus İlçesi", _nufusIlce); A(s, 2, 4, "Mahalle / Köy", _nufusMah);
        A(s, 0, 5, "Nüfus Kayıt No", _nufusKayit); A(s, 1, 5, "Evlilik Tarihi", _evlilikT); A(s, 2, 5, "Emeklilik Tarihi", _emeklilikT);
        UiTema.Ipucu(_uyruk, "T.C.");
        _dogumT.ValueChanged += (_, _) => KidemYaz();
        B(s, 6, "Adres ve İletişim");
        // Address lines span all three columns, so A widens them to 850 pixels.
        A(s, 0, 7, "İkametgâh Adresi", _adres, 3);
        A(s, 0, 8, "Adres 2", _adres2, 3);
        A(s, 0, 9, "Barınma Adresi", _barinma, 3);
        A(s, 0, 10, "İl", _il); A(s, 1, 10, "İlçe", _ilce); A(s, 2, 10, "Posta Kodu", _postaKodu);
        A(s, 0, 11, "Cep Telefonu", _cep); A(s, 1, 11, "Telefon", _ev); A(s, 2, 11, "Telefon 2", _tel2);
        A(s, 0, 12, "E-posta", _mail); A(s, 1, 12, "E-posta 2", _mail2); A(s, 2, 12, "KEP Adresi", _kep);
        return s;
    }

    /// <summary>
    /// Wage and payroll tab. The wage rows and the carried-over rows are placed only when
    /// _y.UcretGor is set; payroll type, pension and bank rows are always shown.
    /// </summary>
    TabPage UcretSekmesi()
    {
        var s = Sayfa("Ücret ve Bordro");
        B(s, 0, "Ücret Bilgileri");
        if (_y.UcretGor)
        {
            A(s, 0, 1, "Ücret", _ucret); A(s, 1, 1, "Ücret Süresi", _utip); A(s, 2, 1, "Brüt / Net", _ubn);
            A(s, 0, 2, "Aylık Karşılığı", _aylikKarsilik); A(s, 1, 2, "Ödeme Şekli", _odemeSekli); A(s, 2, 2, "Ödeme Birimi", _odemeDoviz);
            A(s, 0, 3, "Maaş Günü", _maasGunu); A(s, 1, 3, "Ücret Geçerlilik", _ucretGecerlilik);
            // The monthly figure is recomputed on every keystroke and unit change. These handlers
            // exist only for users who may see wages.
            _ucret.TextChanged += (_, _) => AylikHesapla(); _utip.SelectedIndexChanged += (_, _) => AylikHesapla();
            UiTema.Ipucu(_maasGunu, "1-31");
        }
        else
        {
            // Without the wage right, payment method and currency still appear on row 2 so they
            // can be edited.
            s.Controls.Add(IkUi.Not("Ücret bilgilerini görme yetkiniz yok (Kullanıcı Tanımları → İK Yetkileri → Ücret).", SX, RY(1) + 4, 900, 34));
            A(s, 1, 2, "Ödeme Şekli", _odemeSekli); A(s, 2, 2, "Ödeme Birimi", _odemeDoviz);
        }
        B(s, 4, "Bordro Bilgileri");
        A(s, 0, 5, "Bordro Tipi", _bordroTipi); A(s, 1, 5, "Çalışma Şekli", _calisma); A(s, 2, 5, "Kısmi Süreli Gün", _kismiGun);
        A(s, 0, 6, "Sözleşme Türü", _sozlesme); A(s, 1, 6, "Sözleşme Bitişi", _szBitis); A(s, 2, 6, "Deneme Bitişi", _deneme);
        B(s, 7, "Bireysel Emeklilik Sistemi");
        _bes.Location = new(140, RY(8) + 3); _bes.Font = new Font("Segoe UI", 9.5F);
        s.Controls.Add(_bes);
        A(s, 1, 8, "BES Oranı %", _besOran); A(s, 2, 8, "BES Ek Tutar", _besEk);
        if (_y.UcretGor)
        {
            B(s, 9, "Önceki İşyerinden Devreden (yıl içi işe girişte)");
            A(s, 0, 10, "Küm. GV Matrahı", _devirMatrah); A(s, 1, 10, "Asg. Ücr. Matrahı", _devirAsgMatrah); A(s, 2, 10, "Devir Tarihi", _devirT);
            A(s, 0, 11, "Önceki Ücret", _devirUcret);
        }
        // Banking heading; its rows follow at 13 and 14, after the carried-over block that may be
        // absent.
        B(s, SX, "Banka Bilgileri");
        A(s, 0, 13, "Banka", _banka); A(s, 1, 13, "Banka Kodu", _bankaKodu); A(s, 2, 13, "Şube Kodu", _subeKodu);
        A(s, 0, 14, "Hesap No", _hesapNo); A(s, 1, 14, "IBAN", _iban, 2);
        // Typed letters are forced upper case, and on leaving the box a non-empty IBAN is
        // reformatted by IkSabit.IbanBicim.
        _iban.CharacterCasing = CharacterCasing.Upper;
        _iban.Leave += (_, _) => { if (_iban.Text.Trim().Length > 0) _iban.Text = IkSabit.IbanBicim(_iban.Text); };
        s.Controls.Add(IkUi.Not("Ücret değiştiğinde eski ve yeni ücret “Ücret Geçerlilik” tarihiyle Tarihçe’ye yazılır; bordro geçmiş ayı o tarihteki ücretle hesaplar. Kümülatif matrah yıl içinde başka işyerinden gelen personelin gelir vergisi dilimi için gereklidir.", SX, RY(15) + 4, 980, 40));
        return s;
    }

    /// <summary>
    /// Converts the wage to a monthly amount shown read-only: unit id 1 multiplies by 30, id 2 by
    /// 225 and any other id keeps the value. For example, 100 with id 2 shows 22,500 formatted N2
    /// with IkUi.Tr. Zero or less clears the label.
    /// </summary>
    void AylikHesapla()
    {
        decimal ucret = IkBtUi.Oku(_ucret);
        decimal aylik = IkUi.Id(_utip) switch { 1 => ucret * 30, 2 => ucret * 225, _ => ucret };
        _aylikKarsilik.Text = aylik > 0 ? aylik.ToString("N2", IkUi.Tr) : "";
    }

    /// <summary>
    /// Workplace and role tab. Department changes refilter positions and position changes refresh
    /// the occupation label, both skipped while loading.
    /// </summary>
    TabPage FirmaSekmesi()
    {
        var s = Sayfa("Firma / Görev");
        B(s, 0, "İşyeri ve Görev");
        A(s, 0, 1, "SGK İşyeri", _isyeri); A(s, 1, 1, "Şube (Depo)", _depo); A(s, 2, 1, "Departman", _dep);
        A(s, 0, 2, "Pozisyon", _poz); A(s, 1, 2, "Ünvan", _unvan); A(s, 2, 2, "Görevi", _gorevi);
        A(s, 0, 3, "Yönetici", _yon); A(s, 1, 3, "Personel Grubu", _grup); A(s, 2, 3, "Birim", _birim);
        A(s, 0, 4, "Gruba Giriş Tarihi", _grubaGiris); A(s, 1, 4, "Lojman / Oda", _lojman); A(s, 2, 4, "Dolap", _dolap);
        B(s, 5, "PDKS (Giriş-Çıkış Kontrol)");
        A(s, 0, 6, "PDKS Kart No", _pdksKart); A(s, 1, 6, "PDKS ID", _pdksId); A(s, 2, 6, "Şantiye / Proje", _proje);
        B(s, 7, "Açıklama");
        A(s, 0, 8, "Açıklama", _ack, 3);
        _cikisBilgi.Location = new(SX, RY(9) + 6);
        s.Controls.Add(_cikisBilgi);
        s.Controls.Add(IkUi.Not("Kıdem başlangıcı boşsa işe giriş tarihi kabul edilir. Deneme süresi en çok 2 ay (toplu sözleşmeyle 4 ay). Gruba giriş: grup şirketleri arasında nakilde kıdemin başladığı tarih.", SX, RY(11), 980, 40));
        // Passing −1 makes PozisyonFiltrele keep whatever position is currently selected.
        _dep.SelectedIndexChanged += (_, _) => { if (!_yukleniyor) PozisyonFiltrele(-1); };
        _poz.SelectedIndexChanged += (_, _) => { if (!_yukleniyor) MeslekAdiYaz(); };
        return s;
    }

    /// <summary>Meslek kodu alanının yanına seçim düğmesi koyar; seçilen meslekin kodu alana yazılır</summary>
    void MeslekDugme(Control s, int sutun, int satir, TextBox hedef)
    {
        // The button sits right after the 110-wide code box. For column 0 its x is 12 + 128 + 116
        // = 256, just past the box that ends at 250.
        var dugme = new PosButton { Text = "Seç…", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Size = new(72, 27), Location = new(SX + sutun * SW + LW + 116, RY(satir) - 1), Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
        dugme.Click += (_, _) =>
        {
            using var secim = new IkMeslekSecDialog(hedef.Text.Trim());
            // A cancelled dialog or one with no selection leaves the box unchanged.
            if (secim.ShowDialog(this) != DialogResult.OK || secim.Secilen is not { } secilen) return;
            hedef.Text = secilen.Kodu;
            MeslekAdiYaz();
        };
        s.Controls.Add(dugme);
    }

    /// <summary>
    /// Shows the code and name of the occupation under the SGK codes. With the SGK box empty it
    /// uses the selected position's code from _pozisyonlar and marks it " (pozisyondan)". With no
    /// code at all it shows a warning text instead.
    /// </summary>
    void MeslekAdiYaz()
    {
        string kod = _sgkMeslek.Text.Trim();
        string ek = "";
        if (kod.Length == 0) { kod = _pozisyonlar.FirstOrDefault(p => p.Id == IkUi.Id(_poz))?.MeslekKodu ?? ""; ek = " (pozisyondan)"; }
        _meslekAd.Text = kod.Length > 0 ? kod + " — " + IkTanimServis.MeslekAdi(kod) + ek : "Meslek kodu yok — bildirgede zorunludur.";
    }

    /// <summary>
    /// SGK declaration tab. The special-category rows are laid out only with _y.OzelBilgi; YukleIc
    /// still fills those controls and Kaydet still reads them either way.
    /// </summary>
    TabPage BildirgeSekmesi()
    {
        var s = Sayfa("Bildirge / SGK");
        B(s, 0, "SGK Bildirge Kodları");
        A(s, 0, 1, "Belge Türü", _sigorta); A(s, 1, 1, "Sigorta Kolu", _sigortaKolu); A(s, 2, 1, "SGK No", _sgkNo);
        A(s, 0, 2, "Tabi Olduğu Kanun", _kanun, 2); A(s, 2, 2, "Görev Kodu", _gorevKodu);
        A(s, 0, 3, "SGK Meslek Kodu", _sgkMeslek); A(s, 1, 3, "İŞKUR Meslek Kodu", _iskurMeslek);
        // One selection button per code box; both write into their own box and then refresh the
        // shared label.
        MeslekDugme(s, 0, 3, _sgkMeslek); MeslekDugme(s, 1, 3, _iskurMeslek);
        // The occupation label sits under row 3 at RY(3)+28 = 129, starting at the control column.
        _meslekAd.Location = new(SX + LW, RY(3) + 28);
        s.Controls.Add(_meslekAd);
        A(s, 0, 5, "İşten Çıkış Kodu", _cikisKoduBilgi); A(s, 1, 5, "İŞKUR Çıkış Kodu", _iskurCikis);
        B(s, 6, "Teşvik");
        _tesvik.Location = new(140, RY(7) + 3); _tesvik.Font = new Font("Segoe UI", 9.5F);
        s.Controls.Add(_tesvik);
        A(s, 1, 7, "Teşvik Başlangıç", _tesvikBas); A(s, 2, 7, "Teşvik Bitiş", _tesvikBit);
        A(s, 0, 8, "GV İndirim %", _gvInd); A(s, 1, 8, "DV İndirim %", _dvInd);
        B(s, 9, "Önceki Hizmet");
        A(s, 0, 10, "Önceki Eksik Gün", _oncekiEksik); A(s, 1, 10, "Önceki Kıdem Günü", _oncekiKidem); A(s, 2, 10, "Önc. Kıdem Ödeme", _oncekiKidemOdeme);
        B(s, 11, "Özel Nitelikli Bilgiler (KVKK)");
        if (_y.OzelBilgi)
        {
            A(s, 0, 12, "Kan Grubu", _kan); A(s, 1, 12, "Engellilik", _engel); A(s, 2, 12, "Yakını Engellilik", _yakinEngel);
            A(s, 0, 13, "Sağlık Notu", _saglik, 3);
        }
        else
            s.Controls.Add(IkUi.Not("Bu bilgileri görme yetkiniz yok (Kullanıcı Tanımları → İK Yetkileri → Özel Nitelikli Bilgiler).", SX, RY(12) + 4, 900, 34));
        UiTema.Ipucu(_sgkMeslek, "boş = pozisyonun kodu");
        // Typing a code by hand refreshes the label when leaving the box; the selection button
        // refreshes it immediately.
        _sgkMeslek.Leave += (_, _) => MeslekAdiYaz();
        return s;
    }

    TabPage EgitimSekmesi()
    {
        var s = Sayfa("Eğitim / Sosyal");
        B(s, 0, "Eğitim Bilgileri");
        A(s, 0, 1, "Öğrenim Durumu", _egitim); A(s, 1, 1, "Okul", _okul); A(s, 2, 1, "Bölüm", _bolum);
        A(s, 0, 2, "Mezuniyet Tarihi", _mezuniyet); A(s, 1, 2, "Yabancı Dil", _yabanciDil); A(s, 2, 2, "Ar-Ge Proje Kodu", _arge);
        B(s, 3, "Sosyal Bilgiler");
        A(s, 0, 4, "Ehliyet", _ehliyet); A(s, 1, 4, "Askerlik", _askerlik); A(s, 2, 4, "Tecil Nedeni", _tecil);
        A(s, 0, 5, "Pasaport No", _pasaport); A(s, 1, 5, "Vize Başlangıç", _vizeBas); A(s, 2, 5, "Vize Bitiş", _vizeBit);
        A(s, 0, 6, "Anne Kızlık Soyadı", _anneKizlik);
        s.Controls.Add(IkUi.Not("Seçim listeleri (öğrenim, yabancı dil, ehliyet, askerlik…) İK Tanımları ekranından düzenlenir.", SX, RY(8), 900, 34));
        return s;
    }

    /// <summary>
    /// Wraps a grid and its toolbar in a filling panel and adds a filling placeholder label over
    /// the same area. Only one of the two is visible at a time.
    /// </summary>
    TabPage AltSekme(string baslik, DataGridView grid, FlowLayoutPanel serit)
    {
        var s = IkUi.Sekme(baslik);
        // Boş (kaydedilmemiş) personel için bilgi notu
        var ic = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };
        var bos = new Label { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 11F, FontStyle.Bold), Text = "Önce personeli kaydedin (F5) — sonra bu sekme kullanılabilir." };
        ic.Controls.Add(grid); ic.Controls.Add(serit);
        s.Controls.Add(ic); s.Controls.Add(bos);
        // Registered so AltSekmeleriAyarla can swap panel and placeholder once the record has an
        // id.
        _altSekmeler.Add((ic, bos));
        return s;
    }

    /// <summary>
    /// Shows the grid panels for a saved record (_id &gt; 0) and the "save first" placeholder for a
    /// new one.
    /// </summary>
    void AltSekmeleriAyarla()
    {
        foreach (var (serit, bos) in _altSekmeler)
        {
            serit.Visible = _id > 0;
            bos.Visible = _id == 0;
        }
    }

    /// <summary>
    /// Sets the loading flag for the whole fill. The finally clears it even when YukleIc throws, so
    /// the change handlers are not left disabled.
    /// </summary>
    protected override void Yukle()
    {
        _yukleniyor = true;
        try { YukleIc(); }
        finally { _yukleniyor = false; }
    }

    /// <summary>
    /// Fills every control in a fixed order: lookup lists, then the record or a new-record default,
    /// then field values, status, title, sub-tab visibility and grids.
    /// </summary>
    void YukleIc()
    {
        // Sabit listeler — bir kez
        if (!_sabitlerDolu)
        {
            foreach (var c in IkSabit.Cinsiyetler) _cins.Items.Add(c == "E" ? "Erkek" : "Kadın");
            // A leading empty blood group lets a record have none, and DropDownList keeps the
            // value to the listed items.
            _kan.Items.Add("");
            foreach (var kg in IkSabit.KanGruplari) _kan.Items.Add(kg);
            _kan.DropDownStyle = ComboBoxStyle.DropDownList;
            _sabitlerDolu = true;
        }
        IkUi.Doldur(_engel, IkSabit.Engellilik); IkUi.Doldur(_yakinEngel, IkSabit.Engellilik);
        IkUi.Doldur(_sigorta, IkSabit.SigortaTurleri); IkUi.Doldur(_sigortaKolu, IkSabit.SigortaKollari);
        IkUi.Doldur(_gorevKodu, IkSabit.GorevKodlari.Select(g => (g.Item1, g.Item2)), 0, true);
        IkUi.Doldur(_calisma, IkSabit.CalismaSekilleri); IkUi.Doldur(_sozlesme, IkSabit.SozlesmeTurleri);
        IkUi.Doldur(_utip, IkSabit.UcretTipleri); IkUi.Doldur(_ubn, IkSabit.BrutNet);
        _departmanlar = IkServis.Departmanlar(KayitDurum.Aktif);
        // Positions must be loaded before PozisyonFiltrele runs below, since it filters this list.
        _pozisyonlar = IkServis.Pozisyonlar(KayitDurum.Aktif);
        _kayit = _id > 0 ? IkServis.PersonelGetir(_id) : null;
        // A missing record stops the load after a warning, leaving the fields empty and the grids
        // untouched.
        if (_id > 0 && _kayit == null) { Uyar("Personel kaydı bulunamadı."); return; }
        // Defaults for a new card: hire date today, nationality, insurance type 1 and the payment
        // and payroll texts shown.
        var k = _kayit ?? new IkPersonel { IseGirisTarihi = DateTime.Today, Uyruk = "T.C.", SigortaTuru = 1, OdemeSekli = "Banka", OdemeDoviz = "TL", BordroTipi = "Normal" };
        IkUi.Doldur(_isyeri, IkServis.Isyerleri(KayitDurum.Aktif).Select(i => (i.Id, i.Adi)), k.IsyeriId, true);
        IkUi.Doldur(_depo, IkServis.Depolar(), k.DepoId, true);
        IkUi.Doldur(_dep, _departmanlar.Select(d => (d.Id, d.ToString())), k.DepartmanId, true);
        // The stored position id is passed explicitly because the position combo is still empty at
        // this point.
        PozisyonFiltrele(k.PozisyonId);
        // The manager list is fetched with this card's id passed along.
        IkUi.Doldur(_yon, IkServis.PersonelKisaListe(_id), k.YoneticiId, true);
        IkUi.Doldur(_unvan, IkTanimServis.Unvanlar(KayitDurum.Aktif).Select(u => (u.Id, u.Adi)), k.UnvanId, true);
        // For a new card, when the workplace list holds exactly two entries, the second one is
        // preselected.
        if (_id == 0 && _isyeri.Items.Count == 2) _isyeri.SelectedIndex = 1;
        // Fills the law combo with the stored law code as the selection target.
        KanunlariDoldur(k.SgkKanunKodu);

        _sicil.Text = k.SicilNo; _tc.Text = k.Tckn; _ad.Text = k.Adi; _soyad.Text = k.Soyadi; _ilkSoyad.Text = k.IlkSoyadi;
        // Any gender value other than "E" or "K" leaves no selection, which paints a slate avatar.
        _cins.SelectedIndex = k.Cinsiyet == "K" ? 1 : k.Cinsiyet == "E" ? 0 : -1;
        EmlakUi.TarihYaz(_giris, k.IseGirisTarihi ?? DateTime.Today); EmlakUi.TarihYaz(_kidem, k.KidemBaslangic);
        // No exit date shows a dash in the summary.
        _cikisT.Text = k.CikisTarihi != null ? IkUi.T(k.CikisTarihi) : "—"; _askida.Checked = k.Askida;
        _adEtiket.Text = k.AdSoyad;
        _kimlikTuru.Text = k.KimlikTuru; _uyruk.Text = k.Uyruk; _seriNo.Text = k.SeriNo; _cuzdanNo.Text = k.CuzdanNo; EmlakUi.TarihYaz(_dogumT, k.DogumTarihi);
        _dogumY.Text = k.DogumYeri; _baba.Text = k.BabaAdi; _ana.Text = k.AnaAdi; _medeni.Text = k.MedeniHal;
        _nufusIl.Text = k.NufusIl; _nufusIlce.Text = k.NufusIlce; _nufusMah.Text = k.NufusMahalle; _nufusKayit.Text = k.NufusKayitNo;
        EmlakUi.TarihYaz(_evlilikT, k.EvlilikTarihi); EmlakUi.TarihYaz(_emeklilikT, k.EmeklilikTarihi);
        _adres.Text = k.Adres; _adres2.Text = k.Adres2; _barinma.Text = k.BarinmaAdres; _il.Text = k.Il; _ilce.Text = k.Ilce; _postaKodu.Text = k.PostaKodu;
        _cep.Text = k.CepTel; _ev.Text = k.EvTel; _tel2.Text = k.Tel2; _mail.Text = k.Email; _mail2.Text = k.Email2; _kep.Text = k.KepAdres;
        IkUi.Sec(_utip, k.UcretTipi); IkUi.Sec(_ubn, k.UcretBrutNet);
        // A zero wage leaves the box blank rather than showing 0,00.
        _ucret.Text = k.Ucret > 0 ? k.Ucret.ToString("N2", IkUi.Tr) : "";
        // Ücret geçerlilik tarihi varsayılanı bugün
        _ucretGecerlilik.Value = DateTime.Today; _odemeSekli.Text = k.OdemeSekli; _odemeDoviz.Text = string.IsNullOrEmpty(k.OdemeDoviz) ? "TL" : k.OdemeDoviz;
        _maasGunu.Text = k.MaasGunu > 0 ? k.MaasGunu.ToString() : "";
        _bordroTipi.Text = k.BordroTipi; IkUi.Sec(_calisma, k.CalismaSekli); IkUi.Sec(_sozlesme, k.SozlesmeTuru);
        // Numeric fields are written through IkBtUi.Sayi with a decimal count: 4 for ratios and
        // part-time days, 2 for amounts.
        _kismiGun.Text = IkBtUi.Sayi(k.KismiSureliGun, 4);
        EmlakUi.TarihYaz(_szBitis, k.SozlesmeBitis); EmlakUi.TarihYaz(_deneme, k.DenemeBitis);
        _bes.Checked = k.BesKatilim; _besOran.Text = IkBtUi.Sayi(k.BesOran, 4); _besEk.Text = IkBtUi.Sayi(k.BesEkTutar, 2);
        _devirMatrah.Text = IkBtUi.Sayi(k.DevirGvMatrah, 2); _devirAsgMatrah.Text = IkBtUi.Sayi(k.DevirAsgariGvMatrah, 2);
        _devirUcret.Text = IkBtUi.Sayi(k.DevirOncekiUcret, 2); EmlakUi.TarihYaz(_devirT, k.DevirTarihi);
        _banka.Text = k.Banka; _bankaKodu.Text = k.BankaKodu; _subeKodu.Text = k.BankaSubeKodu; _hesapNo.Text = k.HesapNo;
        // The stored IBAN is shown in the same grouped form that the Leave handler produces.
        _iban.Text = k.Iban.Length > 0 ? IkSabit.IbanBicim(k.Iban) : "";
        // Wage and unit are already set here, so the monthly label is filled without waiting for a
        // change event.
        AylikHesapla();
        _gorevi.Text = k.Gorevi; _grup.Text = k.PersonelGrubu; _birim.Text = k.Birim; EmlakUi.TarihYaz(_grubaGiris, k.GrubaGiris);
        _lojman.Text = k.LojmanOda; _dolap.Text = k.Dolap; _pdksKart.Text = k.PdksKartNo; _pdksId.Text = k.PdksId; _ack.Text = k.Aciklama;
        // If the project service fails the combo is disabled. Kaydet checks Enabled and then skips
        // writing the project link.
        try { IkUi.Doldur(_proje, IkHakedisServis.Projeler(KayitDurum.Aktif).Select(j => (j.Id, j.ToString())), IkHakedisServis.PersonelProje(_id), true); }
        catch { _proje.Enabled = false; }
        // The exit banner is built only when there is an exit date: date, exit code name and, on a
        // second line, the reason when present.
        _cikisBilgi.Text = k.CikisTarihi != null ? "İŞTEN AYRILDI: " + IkUi.T(k.CikisTarihi) + " — " + IkSabit.CikisKoduAdi(k.CikisKodu) + (string.IsNullOrEmpty(k.CikisNedeni) ? "" : "\n" + k.CikisNedeni) : "";

        IkUi.Sec(_sigorta, k.SigortaTuru); IkUi.Sec(_sigortaKolu, k.SigortaKolu); _sgkNo.Text = k.SgkNo;
        // A stored numeric duty code is selected as is. Otherwise a new card gets 2 and an
        // existing one 0. Kaydet writes it back two-digit padded, so 2 becomes "02".
        IkUi.Sec(_gorevKodu, int.TryParse(k.GorevKodu, out int gk) ? gk : _id == 0 ? 2 : 0);
        _sgkMeslek.Text = k.SgkMeslekKodu; _iskurMeslek.Text = k.IskurMeslekKodu; _iskurCikis.Text = k.IskurCikisKodu;
        _cikisKoduBilgi.Text = k.CikisKodu.Length > 0 ? k.CikisKodu : "—";
        _tesvik.Checked = k.TesvikUygula; EmlakUi.TarihYaz(_tesvikBas, k.TesvikBaslangic); EmlakUi.TarihYaz(_tesvikBit, k.TesvikBitis);
        _gvInd.Text = IkBtUi.Sayi(k.GvIndOran, 4); _dvInd.Text = IkBtUi.Sayi(k.DvIndOran, 4);
        _oncekiEksik.Text = k.OncekiEksikGun > 0 ? k.OncekiEksikGun.ToString() : ""; _oncekiKidem.Text = k.OncekiKidemGun > 0 ? k.OncekiKidemGun.ToString() : "";
        EmlakUi.TarihYaz(_oncekiKidemOdeme, k.OncekiKidemOdemeTarihi);
        // A stored blood group that is not in the fixed list selects the empty item instead.
        _kan.SelectedItem = _kan.Items.Contains(k.KanGrubu) ? k.KanGrubu : ""; IkUi.Sec(_engel, k.Engellilik); IkUi.Sec(_yakinEngel, k.YakinEngellilik);
        _saglik.Text = k.SaglikNotu;
        // Runs after the position and SGK code are set, since it reads both.
        MeslekAdiYaz();

        _egitim.Text = k.EgitimDurumu; _okul.Text = k.Okul; _bolum.Text = k.Bolum; EmlakUi.TarihYaz(_mezuniyet, k.MezuniyetTarihi);
        _yabanciDil.Text = k.YabanciDil; _arge.Text = k.ArgeProjeKodu;
        _ehliyet.Text = k.Ehliyet; _askerlik.Text = k.Askerlik; _tecil.Text = k.TecilNedeni;
        _pasaport.Text = k.PasaportNo; EmlakUi.TarihYaz(_vizeBas, k.VizeBaslangic); EmlakUi.TarihYaz(_vizeBit, k.VizeBitis); _anneKizlik.Text = k.AnneKizlikSoyadi;

        // These last steps depend on _kayit and _id being final: chips and seniority read the exit
        // date, the title reads the name, and the sub-tabs read the id.
        DurumCipleri(); KidemYaz();
        _avatar.Invalidate();
        BaslikTazele();
        AltSekmeleriAyarla();
        AltListeleriYukle();
    }

    /// <summary>
    /// Rebuilds the law list: item 0 is the "not chosen" entry, then the active laws. A stored code
    /// that is not among them is appended as a bare item so it stays selected instead of being
    /// dropped on the next save.
    /// </summary>
    void KanunlariDoldur(string secili)
    {
        _kanun.Items.Clear(); _kanun.Items.Add("— seçilmedi —");
        // A failing law service leaves only the placeholder and any stored code.
        List<IkSgkKanun> kanunlar; try { kanunlar = IkTanimServis.Kanunlar(KayitDurum.Aktif); } catch { kanunlar = new(); }
        foreach (var kk in kanunlar) _kanun.Items.Add(kk.ToString());
        if (secili.Length > 0 && !kanunlar.Any(k => k.Kodu == secili)) _kanun.Items.Add(secili);
        _kanun.SelectedIndex = 0;
        // Items are matched by the code KanunKodu extracts. An empty stored code never matches,
        // leaving index 0.
        for (int i = 1; i < _kanun.Items.Count; i++) if (KanunKodu(_kanun.Items[i]?.ToString()) == secili && secili.Length > 0) { _kanun.SelectedIndex = i; break; }
    }

    /// <summary>
    /// Reduces a combo item to its law code: the text before the first " - ", trimmed, so "ABC -
    /// Text" gives "ABC". The placeholder or a blank gives an empty string.
    /// </summary>
    static string KanunKodu(string? metin)
    {
        if (string.IsNullOrWhiteSpace(metin) || metin == "— seçilmedi —") return "";
        int cizgi = metin.IndexOf(" - ", StringComparison.Ordinal);
        return (cizgi > 0 ? metin[..cizgi] : metin).Trim();
    }

    /// <summary>
    /// Refills the position combo for the chosen department. Department 0 shows all positions,
    /// positions with no department always appear, and the selected one is kept.
    /// </summary>
    void PozisyonFiltrele(int secili = -1)
    {
        if (secili < 0) secili = IkUi.Id(_poz);
        int dep = IkUi.Id(_dep);
        // Seçili pozisyon her zaman listede kalır (departmanından bağımsız atanmış olabilir)
        var filtreli = _pozisyonlar.Where(p => dep == 0 || p.DepartmanId == 0 || p.DepartmanId == dep || p.Id == secili);
        // Positions with an occupation code show it in brackets after the name.
        IkUi.Doldur(_poz, filtreli.Select(p => (p.Id, p.MeslekKodu.Length > 0 ? p.Adi + "  [" + p.MeslekKodu + "]" : p.Adi)), secili, true);
    }

    /// <summary>
    /// Reloads the four sub-record grids and the leave balance for a saved record; a new record
    /// returns at once. Each grid is cleared first, so calling this after every dialog never
    /// duplicates rows.
    /// </summary>
    void AltListeleriYukle()
    {
        if (_id <= 0) return;
        try
        {
            _yakinGrid.Rows.Clear();
            foreach (var y in IkServis.Yakinlar(_id))
                SatirEkle(_yakinGrid, y, y.Yakinlik, y.AdSoyad, y.Tel, IkUi.T(y.DogumTarihi), y.AcilDurum ? "Evet" : "", y.Aciklama);

            _belgeGrid.Rows.Clear();
            foreach (var b in IkServis.Belgeler(_id))
            {
                // Remaining days: a negative value is shown as elapsed, so −5 gives "5 gün geçti",
                // and no validity date gives a blank cell. The colour comes from
                // IkUi.KalanGunRengi.
                int sat = SatirEkle(_belgeGrid, b, b.BelgeTuru, b.BelgeNo, IkUi.T(b.VerilisTarihi), IkUi.T(b.GecerlilikTarihi),
                    b.KalanGun is { } kal ? (kal < 0 ? $"{-kal} gün geçti" : $"{kal} gün") : "",
                    b.DosyaSayisi > 0 ? b.DosyaSayisi.ToString() : "", b.Ozel ? "Evet" : "", b.Aciklama);
                _belgeGrid.Rows[sat].Cells["kalan"].Style.ForeColor = IkUi.KalanGunRengi(b.KalanGun);
            }

            _zimmetGrid.Rows.Clear();
            // Only active assignment records are listed, each coloured amber while still held and
            // green once returned.
            foreach (var z in IkServis.Zimmetler(_id, null, KayitDurum.Aktif))
            {
                int sat = SatirEkle(_zimmetGrid, z, z.ZimmetTuru, z.Aciklama, z.SeriNo, z.Adet.ToString("0.##", IkUi.Tr), IkUi.T(z.VerilisTarihi), IkUi.T(z.IadeTarihi), z.Teslimde ? "Teslimde" : "İade edildi");
                _zimmetGrid.Rows[sat].Cells["durum"].Style.ForeColor = z.Teslimde ? Color.FromArgb(217, 119, 6) : Color.FromArgb(22, 163, 74);
            }

            // İzinler ve bakiye — IK_IZIN_* tabloları 125 ile gelir; eksikse sekme yine boş gösterilsin
            _izinGrid.Rows.Clear();
            // The leave part has its own try, so a failure there only replaces the balance text
            // and the history grid below still loads.
            try
            {
                foreach (var iz in IkIzinServis.Izinler(personelId: _id))
                {
                    // A leave recorded in hours shows hours; otherwise the day count is shown.
                    int sat = SatirEkle(_izinGrid, iz, iz.IzinTuruAdi, IkUi.T(iz.Baslangic), IkUi.T(iz.Bitis),
                        iz.Saat > 0 ? $"{iz.Saat:0.##} sa" : iz.Gun.ToString("0.##", IkUi.Tr), IkUi.T(iz.IsBasi), iz.DurumAdi, iz.Aciklama);
                    // Status 3 is green, statuses that IkIzinDurum.Bekliyor accepts are amber and
                    // the rest are faded.
                    _izinGrid.Rows[sat].Cells["durum"].Style.ForeColor = iz.Durum == 3 ? Color.FromArgb(22, 163, 74)
                        : IkIzinDurum.Bekliyor(iz.Durum) ? Color.FromArgb(217, 119, 6) : UiTema.MetinSoluk;
                }
                var bakiye = IkIzinServis.Bakiye(_id);
                // An absent balance clears the label; pending days are added only when above zero.
                _izinBakiye.Text = bakiye != null ? $"Yıllık izin — hak {bakiye.Hak:0.##} · kullanılan {bakiye.Kullanilan:0.##} · KALAN {bakiye.Kalan:0.##} gün" + (bakiye.Bekleyen > 0 ? $" · bekleyen {bakiye.Bekleyen:0.##}" : "") : "";
            }
            catch { _izinBakiye.Text = "İzin tabloları yok — DB Bakım (125_IK_IZIN.sql)."; }

            _hareketGrid.Rows.Clear();
            foreach (var h in IkServis.Hareketler(_id, null))
                SatirEkle(_hareketGrid, h, h.Tarih.ToString("dd.MM.yyyy"), h.TipAdi, h.EskiDeger, h.YeniDeger, h.Aciklama, h.Kullanici);
        }
        catch (Exception ex) { Uyar("Alt listeler okunamadı: " + ex.Message); }
    }

    /// <summary>
    /// Adds a row from the values in column order and stores the record in Tag, returning the row
    /// index so callers can colour cells.
    /// </summary>
    static int SatirEkle(DataGridView g, object kayit, params object[] degerler)
    {
        int sat = g.Rows.Add(degerler);
        g.Rows[sat].Tag = kayit;
        return sat;
    }

    /// <summary>
    /// Returns the current row's record, or null when no row is current or its Tag is another type.
    /// </summary>
    static T? Secili<T>(DataGridView g) where T : class => g.CurrentRow?.Tag as T;
    /// <summary>
    /// Blank or non-numeric text counts as 0.
    /// </summary>
    static int Tam(TextBox t) => int.TryParse(t.Text.Trim(), out int n) ? n : 0;

    /// <summary>
    /// Validates, saves and reports. Hard errors (missing name, duplicate TC, non-numeric wage, pay
    /// day out of range) stop with a warning. Soft checks (TC checksum, empty TC, IBAN, fixed-term
    /// end date, trial period) ask for confirmation and stop only if declined.
    /// </summary>
    protected override bool Kaydet()
    {
        if (_ad.Text.Trim().Length == 0) { Uyar("Adını girin.", _ad); return false; }
        if (_soyad.Text.Trim().Length == 0) { Uyar("Soyadını girin.", _soyad); return false; }
        string tc = _tc.Text.Trim();
        if (tc.Length > 0)
        {
            if (!IkSabit.TcknGecerli(tc) && !Mesaj.Onay(this, "TC kimlik numarası doğrulama kontrolünden geçmedi. Yine de kaydedilsin mi?")) return false;
            // A TC match is a hard stop even when the checksum warning was accepted. A non-null
            // result names the other record holding this number.
            string? sahip = IkServis.TcknCakisma(tc, _id);
            if (sahip != null) { Uyar("Bu TC kimlik numarası başka bir sicilde kayıtlı: " + sahip, _tc); return false; }
        }
        else if (!Mesaj.Onay(this, "TC kimlik numarası boş. SGK bildirgeleri ve bordro için gereklidir. Yine de kaydedilsin mi?")) return false;

        decimal ucret = _y.UcretGor ? IkBtUi.Oku(_ucret) : 0;
        // Only typed text that reads as zero or less is rejected; an empty box saves a wage of 0.
        if (_y.UcretGor && _ucret.Text.Trim().Length > 0 && ucret <= 0) { Uyar("Ücret sayısal olmalı.", _ucret); return false; }
        int markn = Tam(_maasGunu);
        // An empty pay day reads as 0 through Tam and is accepted.
        if (markn < 0 || markn > 31) { Uyar("Maaş günü 1-31 arası olmalı.", _maasGunu); return false; }
        string iban = _iban.Text.Trim();
        if (iban.Length > 0 && !IkSabit.IbanGecerli(iban) && !Mesaj.Onay(this, "IBAN doğrulama kontrolünden geçmedi (TR + 24 hane). Yine de kaydedilsin mi?")) return false;
        // Contract type id 1 without an end date asks before saving.
        if (IkUi.Id(_sozlesme) == 1 && EmlakUi.TarihOku(_szBitis) == null && !Mesaj.Onay(this, "Belirli süreli sözleşmede bitiş tarihi boş. Yine de kaydedilsin mi?")) return false;
        var giris = EmlakUi.TarihOku(_giris);
        // The trial end is compared with the hire date plus four months. For example, hired on 15
        // January with a trial ending 20 May goes past 15 May and asks.
        if (EmlakUi.TarihOku(_deneme) is { } dn && giris is { } ge && dn > ge.AddMonths(4) && !Mesaj.Onay(this, "Deneme süresi 4 aydan uzun görünüyor (yasal üst sınır 2 ay, toplu sözleşmeyle 4 ay). Yine de kaydedilsin mi?")) return false;

        var p = new IkPersonel
        {
            Id = _id, SicilNo = _sicil.Text, Tckn = tc, Adi = _ad.Text, Soyadi = _soyad.Text, IlkSoyadi = _ilkSoyad.Text,
            Cinsiyet = _cins.SelectedIndex == 0 ? "E" : _cins.SelectedIndex == 1 ? "K" : "", MedeniHal = _medeni.Text, Askida = _askida.Checked,
            DogumTarihi = EmlakUi.TarihOku(_dogumT), DogumYeri = _dogumY.Text, Uyruk = _uyruk.Text, BabaAdi = _baba.Text, AnaAdi = _ana.Text,
            KimlikTuru = _kimlikTuru.Text, SeriNo = _seriNo.Text, CuzdanNo = _cuzdanNo.Text,
            NufusIl = _nufusIl.Text, NufusIlce = _nufusIlce.Text, NufusMahalle = _nufusMah.Text, NufusKayitNo = _nufusKayit.Text,
            EvlilikTarihi = EmlakUi.TarihOku(_evlilikT), EmeklilikTarihi = EmlakUi.TarihOku(_emeklilikT),
            KanGrubu = _kan.Text, Engellilik = IkUi.Id(_engel), YakinEngellilik = IkUi.Id(_yakinEngel), SaglikNotu = _saglik.Text,
            CepTel = _cep.Text, EvTel = _ev.Text, Tel2 = _tel2.Text, Email = _mail.Text, Email2 = _mail2.Text, KepAdres = _kep.Text,
            Il = _il.Text, Ilce = _ilce.Text, Adres = _adres.Text, Adres2 = _adres2.Text, BarinmaAdres = _barinma.Text, PostaKodu = _postaKodu.Text,
            EgitimDurumu = _egitim.Text, Okul = _okul.Text, Bolum = _bolum.Text, MezuniyetTarihi = EmlakUi.TarihOku(_mezuniyet),
            YabanciDil = _yabanciDil.Text, ArgeProjeKodu = _arge.Text,
            Ehliyet = _ehliyet.Text, Askerlik = _askerlik.Text, TecilNedeni = _tecil.Text,
            PasaportNo = _pasaport.Text, VizeBaslangic = EmlakUi.TarihOku(_vizeBas), VizeBitis = EmlakUi.TarihOku(_vizeBit), AnneKizlikSoyadi = _anneKizlik.Text,
            IsyeriId = IkUi.Id(_isyeri), IsyeriAdi = IkUi.Ad(_isyeri), DepoId = IkUi.Id(_depo), DepoAdi = IkUi.Ad(_depo),
            DepartmanId = IkUi.Id(_dep), DepartmanAdi = IkUi.Id(_dep) > 0 ? _departmanlar.FirstOrDefault(d => d.Id == IkUi.Id(_dep))?.Adi ?? "" : "",
            PozisyonId = IkUi.Id(_poz), PozisyonAdi = IkUi.Id(_poz) > 0 ? _pozisyonlar.FirstOrDefault(d => d.Id == IkUi.Id(_poz))?.Adi ?? "" : "",
            UnvanId = IkUi.Id(_unvan), UnvanAdi = IkUi.Ad(_unvan), YoneticiId = IkUi.Id(_yon), Gorevi = _gorevi.Text,
            PersonelGrubu = _grup.Text, Birim = _birim.Text, GrubaGiris = EmlakUi.TarihOku(_grubaGiris), LojmanOda = _lojman.Text, Dolap = _dolap.Text,
            PdksKartNo = _pdksKart.Text, PdksId = _pdksId.Text,
            SigortaTuru = IkUi.Id(_sigorta), SigortaKolu = IkUi.Id(_sigortaKolu), SgkNo = _sgkNo.Text,
            GorevKodu = IkUi.Id(_gorevKodu) > 0 ? IkUi.Id(_gorevKodu).ToString("00") : "", SgkKanunKodu = KanunKodu(_kanun.SelectedItem?.ToString()),
            SgkMeslekKodu = _sgkMeslek.Text.Trim(), IskurMeslekKodu = _iskurMeslek.Text.Trim(), IskurCikisKodu = _iskurCikis.Text,
            TesvikUygula = _tesvik.Checked, TesvikBaslangic = EmlakUi.TarihOku(_tesvikBas), TesvikBitis = EmlakUi.TarihOku(_tesvikBit),
            GvIndOran = IkBtUi.Oku(_gvInd), DvIndOran = IkBtUi.Oku(_dvInd),
            OncekiEksikGun = Tam(_oncekiEksik), OncekiKidemGun = Tam(_oncekiKidem), OncekiKidemOdemeTarihi = EmlakUi.TarihOku(_oncekiKidemOdeme),
            CalismaSekli = IkUi.Id(_calisma), SozlesmeTuru = IkUi.Id(_sozlesme), BordroTipi = _bordroTipi.Text, KismiSureliGun = IkBtUi.Oku(_kismiGun),
            IseGirisTarihi = giris, KidemBaslangic = EmlakUi.TarihOku(_kidem), SozlesmeBitis = EmlakUi.TarihOku(_szBitis), DenemeBitis = EmlakUi.TarihOku(_deneme),
            BesKatilim = _bes.Checked, BesOran = IkBtUi.Oku(_besOran), BesEkTutar = IkBtUi.Oku(_besEk), Aciklama = _ack.Text,
            UcretTipi = IkUi.Id(_utip), UcretBrutNet = IkUi.Id(_ubn), Ucret = ucret, OdemeSekli = _odemeSekli.Text, OdemeDoviz = _odemeDoviz.Text, MaasGunu = markn,
            DevirGvMatrah = IkBtUi.Oku(_devirMatrah), DevirAsgariGvMatrah = IkBtUi.Oku(_devirAsgMatrah), DevirOncekiUcret = IkBtUi.Oku(_devirUcret), DevirTarihi = EmlakUi.TarihOku(_devirT),
            Banka = _banka.Text, BankaKodu = _bankaKodu.Text, BankaSubeKodu = _subeKodu.Text, HesapNo = _hesapNo.Text, Iban = iban,
        };
        // Yeni kayıtta ücret geçerlilik tarihi verilmez; düzenlemede ücret değişikliği bu tarihle yazılır
        bool yeniKayit = _id == 0;
        // The returned id is the new record's id on insert.
        int yeniId = IkServis.PersonelKaydet(p, yeniKayit ? null : _ucretGecerlilik.Value.Date);
        // Errors writing the project link are ignored, so the personnel save still counts as done.
        if (_proje.Enabled) { try { IkHakedisServis.PersonelProjeYaz(yeniId, IkUi.Id(_proje)); } catch { } }
        Kaydedildi = true;
        // An edit ends here with true; only a new record continues to adopt the id and reload.
        if (!yeniKayit) return true;
        // Yeni personel artık var: alt sekmeler (aile, belge, zimmet) hemen kullanılabilsin diye kart yeniden okunur
        _id = yeniId;
        // Reloading under the new id fills the status, title and grids and makes the sub-tabs
        // usable.
        try { Yukle(); }
        catch (Exception ex) { Uyar("Personel kaydedildi ancak kart yeniden yüklenemedi: " + ex.Message); return false; }
        DurumYaz("Personel kaydedildi. Aile, belge ve zimmet sekmelerini şimdi doldurabilirsiniz — kapatmak için F4 / Esc.");
        // The new-record path returns false even after a successful save, with the status line
        // telling the user how to close; Kaydedildi already reports the save.
        return false;
    }

    // ---- Alt kayıt eylemleri ------------------------------------------------------------------

    void IzinAc(IkIzin? iz)
    {
        // Sub-record actions need a saved record. The placeholder hides their toolbars, but the
        // double-click handlers still call in, so this guard is kept.
        if (_id <= 0) return;
        // A new leave is pre-linked to this person and carries the display name.
        var z = iz ?? new IkIzin { PersonelId = _id, PersonelAdi = _kayit?.AdSoyad ?? "" };
        using var f = new IkIzinKartForm(z);
        // Grids refresh only when the dialog confirms with OK.
        if (f.ShowDialog(this) == DialogResult.OK) AltListeleriYukle();
    }

    void IzinDetay()
    {
        // Same saved-record guard as the other sub-record actions.
        if (_id <= 0) return;
        // Her açılışta hakedişler yeniden yazılır
        IkIzinServis.HakedisleriYaz(_id);
        // The grids refresh after the detail window closes whatever its result, since the
        // entitlement rows were rewritten before it opened.
        using var f = new IkIzinDetayForm(_id, _kayit?.AdSoyad ?? "");
        f.ShowDialog(this);
        AltListeleriYukle();
    }

    /// <summary>
    /// A new relative record is created already linked to this person.
    /// </summary>
    void YakinAc(IkYakin? y)
    {
        if (_id <= 0) return;
        var k = y ?? new IkYakin { PersonelId = _id };
        using var f = new IkYakinKartForm(k);
        if (f.ShowDialog(this) == DialogResult.OK) AltListeleriYukle();
    }

    /// <summary>
    /// Works from the selected row; with no selection or a declined confirmation nothing happens.
    /// </summary>
    void YakinSil()
    {
        var y = Secili<IkYakin>(_yakinGrid);
        if (y == null) return;
        if (!Mesaj.Onay(this, "“" + y.AdSoyad + "” silinsin mi?")) return;
        IkServis.YakinSil(y);
        AltListeleriYukle();
    }

    /// <summary>
    /// The editor receives the person's name for display along with the document record.
    /// </summary>
    void BelgeAc(IkBelge? b)
    {
        if (_id <= 0) return;
        var k = b ?? new IkBelge { PersonelId = _id };
        using var f = new IkBelgeKartForm(k, _kayit?.AdSoyad ?? "");
        if (f.ShowDialog(this) == DialogResult.OK) AltListeleriYukle();
    }

    /// <summary>Seçili belge kaydının Drive'daki dosyalarını gösterir.</summary>
    void BelgeDosyalari()
    {
        // With no selected row a status hint is shown instead of opening the file window.
        var b = Secili<IkBelge>(_belgeGrid);
        if (b == null) { DurumYaz("Önce bir belge satırı seçin."); return; }
        // Files are looked up by the table key and the document id; the caption combines person
        // and document type.
        BelgeDialog.Goster(this, "IK_PERSONEL_BELGE", b.Id, _kayit?.AdSoyad + " — " + b.BelgeTuru);
        // Reloaded afterwards because the file count column may have changed.
        AltListeleriYukle();
    }

    void BelgeSil()
    {
        var b = Secili<IkBelge>(_belgeGrid);
        if (b == null) return;
        // Only the document record is deleted, as the confirmation text tells the user.
        if (!Mesaj.Onay(this, "“" + b.BelgeTuru + "” belge kaydı silinsin mi?\n(Drive'daki dosyalar silinmez; Dosyalar penceresinden ayrıca silinebilir.)")) return;
        IkServis.BelgeSil(b);
        AltListeleriYukle();
    }

    void ZimmetAc(IkZimmet? z)
    {
        if (_id <= 0) return;
        // A new assignment defaults its issue date to today.
        var k = z ?? new IkZimmet { PersonelId = _id, VerilisTarihi = DateTime.Today };
        using var f = new IkZimmetKartForm(k);
        if (f.ShowDialog(this) == DialogResult.OK) AltListeleriYukle();
    }

    void ZimmetIade()
    {
        var z = Secili<IkZimmet>(_zimmetGrid);
        if (z == null) return;
        // Records already returned are refused with a status message before the return dialog
        // opens.
        if (!z.Teslimde) { DurumYaz("Bu zimmet zaten iade edilmiş."); return; }
        using var f = new IkZimmetIadeForm(z);
        if (f.ShowDialog(this) == DialogResult.OK) AltListeleriYukle();
    }

    void ZimmetSil()
    {
        var z = Secili<IkZimmet>(_zimmetGrid);
        if (z == null) return;
        // The confirmation names the assignment by type and serial number.
        if (!Mesaj.Onay(this, $"“{z.ZimmetTuru} {z.SeriNo}” zimmet kaydı silinsin mi?")) return;
        IkServis.ZimmetSil(z);
        AltListeleriYukle();
    }

    void NotEkle()
    {
        // Notes need a saved record, and the grid reloads only on OK.
        if (_id <= 0) return;
        using var f = new IkNotForm(_id);
        if (f.ShowDialog(this) == DialogResult.OK) AltListeleriYukle();
    }

    void HareketSil()
    {
        var h = Secili<IkHareket>(_hareketGrid);
        if (h == null) return;
        // Rows of type 3 get an extra warning that deleting them changes which wage payroll uses
        // for that period.
        if (!Mesaj.Onay(this, $"{h.Tarih:dd.MM.yyyy} tarihli “{h.TipAdi}” satırı tarihçeden silinsin mi?" + (h.Tip == 3 ? "\n\nDİKKAT: ücret satırı silinirse bordro o dönemi bir önceki ücretle hesaplar." : "")))
            return;
        // Deletion errors are shown as a warning, and the grids are left as they were.
        try { IkServis.HareketSil(h); AltListeleriYukle(); }
        catch (Exception ex) { Uyar(ex.Message); }
    }
}
