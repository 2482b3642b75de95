/*
 * Shows a modal dialog for creating or editing a restaurant reservation: guest name, phone, note,
 * party size, date, start time, sitting duration and a set of tables. The constructor loads
 * departments and active tables and seeds its state from the given reservation, or from a default
 * start and an optional pre-picked table. It then builds an input column and a table column, wires
 * events and runs the first availability read. Every date, time or duration change goes through
 * ZamanDegisti, which refetches conflicts into _cakismalar, drops clashing picks and either
 * re-suggests tables or redraws; MasalariCiz and KapasiteYaz repaint from _secili, _depId and
 * _kisi. Saving builds a new record from these fields, hands it to the service, stores the
 * returned id and closes with OK.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Restoran rezervasyon kartı.
/// </summary>
public sealed class RestoranRezervasyonKartForm : Form
{
    static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Colours for free and booked table buttons in MasalariCiz; the darker shade of each pair goes
    /// into RenkAlt.
    /// </summary>
    static readonly Color Bos = Color.FromArgb(22, 163, 74), BosKoyu = Color.FromArgb(21, 128, 61);
    static readonly Color Dolu = Color.FromArgb(185, 28, 28), DoluKoyu = Color.FromArgb(127, 29, 29);

    /// <summary>
    /// Either the reservation passed in for editing or a fresh one built in the constructor; its Id
    /// is copied into the saved record and passed to MasaCakismalari with the time window.
    /// </summary>
    readonly RestoranRezervasyon _rez;
    readonly List<DepartmanTanim> _departmanlar;
    readonly List<MasaTanim> _masalar;

    readonly TextBox _adKutu = new(), _telKutu = new(), _notKutu = new();
    readonly Label _kapasiteLbl = new(), _bosKapLbl = new();
    readonly PosButton _kisiBtn = new();
    readonly DateTimePicker _tarih = new()
    { Format = DateTimePickerFormat.Short, Font = new Font("Segoe UI", 12f, FontStyle.Bold) };
    readonly DateTimePicker _saat = new()
    {
        Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true,
        Font = new Font("Segoe UI", 12f, FontStyle.Bold), Width = 90
    };
    readonly FlowLayoutPanel _tarihCip = new(), _saatCip = new(), _sureCip = new(), _kisiCip = new(), _salonCip = new();
    readonly FlowLayoutPanel _masaIzgara = new();
    /// <summary>
    /// Created on the first keyboard-button click, shared by all three text boxes, and closed when
    /// the form closes.
    /// </summary>
    DokunmatikKlavye? _klavye;

    /// <summary>
    /// Party size (1 to 999), sitting duration in minutes, and the department whose tables the grid
    /// shows.
    /// </summary>
    int _kisi, _sureDk, _depId;
    /// <summary>
    /// Ids of the selected tables; a set, so MasaTikla can toggle a table with Remove/Add.
    /// </summary>
    readonly HashSet<int> _secili = new();
    /// <summary>
    /// _elleSecildi is true once tables were picked by hand, preselected or loaded for editing;
    /// while it holds, party-size changes only redraw and time changes re-suggest only if the
    /// selection empties. ZamanDegisti returns early while _yukleniyor is true, which ends just
    /// before the constructor's own first call.
    /// </summary>
    bool _elleSecildi, _yukleniyor = true;
    /// <summary>
    /// Maps a table id to the reservation occupying it in the current window; it drives the red
    /// buttons, the refusal in MasaTikla and the free-capacity label.
    /// </summary>
    Dictionary<int, RestoranRezervasyon> _cakismalar = new();
    /// <summary>
    /// Set only after the service saves successfully, to the id it returns.
    /// </summary>
    public int KaydedilenId { get; private set; }

    /// <summary>
    /// A null rez means a new reservation; baslangic and masaId are used only in that case.
    /// </summary>
    public RestoranRezervasyonKartForm(RestoranRezervasyon? rez, DateTime? baslangic = null, int? masaId = null)
    {
        _departmanlar = RestoranTanimServis.DepartmanlarSecim();
        _masalar = RestoranTanimServis.Masalar(KayitDurum.Aktif);

        if (rez != null)
        {
            _rez = rez;
            // Existing tables count as a manual choice, so opening the form keeps them instead of
            // replacing them with a suggestion, unless a conflict empties the set.
            _elleSecildi = true;
        }
        else
        {
            // New reservations default to the service's standard duration and two guests.
            var bas = baslangic ?? VarsayilanBaslangic();
            _rez = new RestoranRezervasyon
            { Baslangic = bas, Bitis = bas.AddMinutes(RestoranRezervasyonServis.SureDk), Kisi = 2 };

            // A masaId that is not among the active tables is ignored and the form opens with no
            // preselected table.
            if (masaId is int mid && _masalar.FirstOrDefault(m => m.Id == mid) is { } m0)
            {
                // Izgaradaki boş masaya tıklanmış: onun salonu, o masa önden seçili gelsin.
                _rez.MasaIdler.Add(mid);
                _rez.DepId = m0.DepartmanId;
                _elleSecildi = true;
            }
        }

        // Party size is at least 1 and duration at least 15 minutes; a record from 19:00 to 21:00
        // gives 120, one whose end is not after its start gives 15.
        _kisi = Math.Max(1, _rez.Kisi);
        _sureDk = Math.Max(15, (int)(_rez.Bitis - _rez.Baslangic).TotalMinutes);
        foreach (var id in _rez.MasaIdler) _secili.Add(id);
        // The department comes from the stored DepId if positive, else from the first selected
        // table whose department is positive, else from the first department in the list; it stays
        // 0 if there are no departments.
        _depId = _rez.DepId > 0 ? _rez.DepId
               : _rez.MasaIdler.Select(id => _masalar.FirstOrDefault(m => m.Id == id)?.DepartmanId ?? 0).FirstOrDefault(d => d > 0);
        if (_depId == 0 && _departmanlar.Count > 0) _depId = _departmanlar[0].Id;

        Text = "CyvoDor — Rezervasyon";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        var ekran = Screen.FromPoint(Cursor.Position).WorkingArea;
        // The window is at most 1200×720 but shrinks to the working area of the screen under the
        // cursor.
        ClientSize = new Size(Math.Min(1200, ekran.Width - 16), Math.Min(720, ekran.Height - 40));
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10f);
        KeyPreview = true;

        var ana = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2,
            Padding = new Padding(12, 8, 12, 8)
        };
        ana.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54f));
        ana.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46f));
        ana.Controls.Add(SolKur(), 0, 0);
        ana.Controls.Add(SagKur(), 1, 0);
        Controls.Add(ana);
        Controls.Add(AltBarKur());
        // The Fill panel is added first because WinForms docks later-added controls first; the
        // bars then claim their edges and the panel gets what is left.
        Controls.Add(UiTema.BaslikBar(this, rez == null ? "Yeni Rezervasyon" : "Rezervasyon Düzelt"));

        _adKutu.Text = _rez.AdSoyad;
        _telKutu.Text = _rez.Telefon;
        _notKutu.Text = _rez.Aciklama;
        _tarih.Value = _rez.Baslangic.Date;
        // Only the time of day matters here; SeciliBaslangic ignores this picker's date part.
        _saat.Value = DateTime.Today.Add(_rez.Baslangic.TimeOfDay);

        _tarih.ValueChanged += (_, _) => { TarihCipVurgula(); ZamanDegisti(); };
        _saat.ValueChanged += (_, _) => { SaatCipVurgula(); ZamanDegisti(); };
        _telKutu.Leave += (_, _) =>
        {
            // Telefondan müşteriyi tahmin et — operatör soyadı yazmaz.
            if (_adKutu.Text.Trim().Length > 0) return;
            // The name is filled only while the name box is empty, and any lookup failure is
            // swallowed so leaving the phone box never raises an error.
            try { _adKutu.Text = RestoranRezervasyonServis.SonAdSoyad(_telKutu.Text); } catch { }
        };
        FormClosed += (_, _) => _klavye?.Close();
        Shown += (_, _) => _adKutu.Focus();

        // The flag is cleared before the chip highlights and the first ZamanDegisti, which reads
        // conflicts and then suggests or draws the grid.
        _yukleniyor = false;
        KisiYaz();
        TarihCipVurgula(); SaatCipVurgula(); SureCipVurgula(); SalonCipVurgula();
        ZamanDegisti();

        // Ad → Telefon → Not → Kaydet akışı
        EnterGecis.Uygula(this);
    }

    /// <summary>Şu andan en az yarım saat sonraki ilk yarım saatten başlar; açılıştan önceyse açılışa,
    /// kapanıştan sonraysa ertesi günün açılışına kayar.</summary>
    static DateTime VarsayilanBaslangic()
    {
        // Example with opening 9: at 14:10 dt is 14:40, minute ≥30 gives 14:00 plus one hour =
        // 15:00; at 14:50 dt is 15:20, giving 15:30.
        var (acilis, kapanis) = SaatAraligi();
        var dt = DateTime.Now.AddMinutes(30);
        // AddHours handles the day rollover: at 23:35 dt's minute is ≥30, so t becomes 23:00 + 1h
        // = midnight of the next day.
        var t = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute < 30 ? 30 : 0, 0);
        t = t.AddHours(dt.Minute >= 30 ? 1 : 0);
        if (t.Hour < acilis) t = t.Date.AddHours(acilis);
        // With the default closing of 24 the hour test never fires, and only a rollover past today
        // sends the start to tomorrow's opening.
        if (t.Hour >= kapanis || t.Date > DateTime.Today)
        {
            var yarin = DateTime.Today.AddDays(1);
            t = yarin.AddHours(acilis);
        }
        return t;
    }

    /// <summary>Zaman ızgarasının saat aralığı.</summary>
    internal static (int Acilis, int Kapanis) SaatAraligi()
    {
        // Opening is clamped to 0–23 and closing to opening+1 through 24, so the slot grid always
        // has at least two half-hour slots.
        var acilis = Math.Clamp(Ayarlar.Tam("RestoranRezBaslangicSaat", 9), 0, 23);
        var kapanis = Math.Clamp(Ayarlar.Tam("RestoranRezBitisSaat", 24), acilis + 1, 24);
        return (acilis, kapanis);
    }

    /// <summary>
    /// Combines the date picker's date with the time picker's hour and minute, dropping seconds.
    /// </summary>
    DateTime SeciliBaslangic => _tarih.Value.Date.Add(new TimeSpan(_saat.Value.Hour, _saat.Value.Minute, 0));

    // ════════════════════ Sol panel ════════════════════

    Control SolKur()
    {
        // The fourth row is the only percentage row, so the scrolling time-slot grid takes all
        // leftover height.
        var kolon = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7,
            Padding = new Padding(0, 0, 10, 0)
        };
        kolon.RowStyles.Add(new RowStyle(SizeType.Absolute, 64f));    // ad + telefon
        kolon.RowStyles.Add(new RowStyle(SizeType.Absolute, 78f));    // kişi sayısı
        kolon.RowStyles.Add(new RowStyle(SizeType.Absolute, 70f));    // tarih
        kolon.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));    // saat — kaydırmalı ızgara
        kolon.RowStyles.Add(new RowStyle(SizeType.Absolute, 66f));    // süre
        kolon.RowStyles.Add(new RowStyle(SizeType.Absolute, 62f));    // not

        // Ad + Telefon yan yana — uzun isim yazmak için en geniş alan bu.
        var ikili = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
        ikili.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58f));
        ikili.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42f));
        ikili.Controls.Add(Bolum("Ad Soyad", KutuKlavyeli(_adKutu, 14f)), 0, 0);
        ikili.Controls.Add(Bolum("Telefon", KutuKlavyeli(_telKutu, 14f)), 1, 0);
        kolon.Controls.Add(ikili, 0, 0);
        kolon.Controls.Add(Bolum("Kişi Sayısı", KisiKur()), 0, 1);
        kolon.Controls.Add(Bolum("Tarih", TarihKur()), 0, 2);
        kolon.Controls.Add(Bolum("Saat", SaatKur()), 0, 3);
        kolon.Controls.Add(Bolum("Oturma Süresi", SureKur()), 0, 4);
        kolon.Controls.Add(Bolum("Not (özel istek, doğum günü, bebek sandalyesi…)",
            KutuKlavyeli(_notKutu, 11f)), 0, 5);
        return kolon;
    }

    /// <summary>
    /// The Fill content is added before the Top label so that the label docks first and the content
    /// sits beneath it.
    /// </summary>
    static Control Bolum(string baslik, Control icerik)
    {
        var satir = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 6, 4) };
        icerik.Dock = DockStyle.Fill;
        satir.Controls.Add(icerik);
        satir.Controls.Add(new Label
        {
            Text = baslik, Dock = DockStyle.Top, Height = 20,
            ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        });
        return satir;
    }

    /// <summary>Metin kutusu + dokunmatik klavye aç/kapa. Telefon klavyesinde sayı tuşları da olur.</summary>
    Control KutuKlavyeli(TextBox kutu, float punto)
    {
        kutu.Dock = DockStyle.Fill;
        kutu.BorderStyle = BorderStyle.FixedSingle;
        kutu.BackColor = UiTema.KutuZemin;
        kutu.ForeColor = UiTema.TusMetin;
        kutu.Font = new Font("Segoe UI", punto, punto >= 14 ? FontStyle.Bold : FontStyle.Regular);
        var klavyeKb = new Button
        {
            Text = "", Dock = DockStyle.Right, Width = 48,
            FlatStyle = FlatStyle.Flat, BackColor = UiTema.Vurgu, Cursor = Cursors.Hand, TabStop = false
        };
        klavyeKb.FlatAppearance.BorderSize = 0;
        klavyeKb.FlatAppearance.MouseOverBackColor = UiTema.VurguKoyu;
        klavyeKb.Paint += (_, e) => KlavyeIkonuCiz(e.Graphics, klavyeKb.ClientRectangle, Color.White);
        klavyeKb.Click += (_, _) =>
        {
            // One keyboard instance serves every box; Goster is given the box to type into and
            // this form.
            _klavye ??= new DokunmatikKlavye();
            _klavye.Goster(kutu, this);
        };
        // The box and its button sit in a Top-docked strip at the box's preferred height so they
        // stay one line tall inside the filling panel.
        var sarmal = new Panel { Dock = DockStyle.Top, Height = kutu.PreferredHeight };
        sarmal.Controls.Add(kutu);
        sarmal.Controls.Add(klavyeKb);
        var yer = new Panel { Dock = DockStyle.Fill };
        yer.Controls.Add(sarmal);
        return yer;
    }

    /// <summary>Standart dokunmatik klavye butonu ikonu — tuş ızgarası + alt çubuk.</summary>
    static void KlavyeIkonuCiz(Graphics g, Rectangle alan, Color renk)
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // For the 48 px button: w = min(34, 28) = 28 and h = 18.
        int w = Math.Min(alan.Width - 14, 28), h = (int)(w * 0.66);
        var r = new Rectangle(alan.X + (alan.Width - w) / 2, alan.Y + (alan.Height - h) / 2, w, h);
        using var cizgi = new Pen(renk, 1.6f);
        using var dolgu = new SolidBrush(renk);
        using (var yol = new System.Drawing.Drawing2D.GraphicsPath())
        {
            int rd = 6;
            yol.AddArc(r.X, r.Y, rd, rd, 180, 90);
            yol.AddArc(r.Right - rd, r.Y, rd, rd, 270, 90);
            yol.AddArc(r.Right - rd, r.Bottom - rd, rd, rd, 0, 90);
            yol.AddArc(r.X, r.Bottom - rd, rd, rd, 90, 90);
            yol.CloseFigure();
            g.DrawPath(cizgi, yol);
        }
        // Key cell width: (28 − 8) / 5 = 4 px; two rows of five keys are drawn, then a bar three
        // cells wide along the bottom.
        float u = (w - 8) / 5f;
        for (int satir = 0; satir < 2; satir++)
            for (int k = 0; k < 5; k++)
                g.FillRectangle(dolgu, r.X + 4 + k * u + 0.6f, r.Y + 3 + satir * (u + 1), u - 1.6f, u - 1.2f);
        g.FillRectangle(dolgu, r.X + 4 + u, r.Bottom - 3 - (u - 1.6f), u * 3 - 1.2f, u - 1.6f); // boşluk çubuğu
    }

    // ─── Kişi sayısı: [−] [sayı] [+] [Sayı Gir] [2] [4]… ───

    static PosButton Cip(string metin, int w, int h, float punto = 10.5f) => new()
    {
        Text = metin, Size = new Size(w, h), Margin = new Padding(3), Yaricap = 8,
        Renk = UiTema.GriButon, UstMetin = UiTema.GriButonMetin,
        Font = new Font("Segoe UI", punto, FontStyle.Bold)
    };

    /// <summary>Buton yazısı tam sığsın diye genişlik: Türkçe yazıda harfler eninden
    /// geniş, "Bugün"/"08:30" kesiliyordu. Ölçülen metin genişliği + 26, en az 76.</summary>
    internal static int CipGenislik(string metin, float punto)
    {
        using var f = new Font("Segoe UI", punto, FontStyle.Bold);
        // A label measuring 40 px gets 76; one measuring 70 px gets 96.
        return Math.Max(76, TextRenderer.MeasureText(metin, f).Width + 26);
    }

    static void Vurgula(PosButton b, bool aktif, Color? renk = null, Color? renkAlt = null)
    {
        // Active buttons take the given colour or the theme accent; inactive ones go back to grey
        // with RenkAlt cleared, then repaint.
        b.Renk = aktif ? renk ?? UiTema.Vurgu : UiTema.GriButon;
        b.RenkAlt = aktif ? renkAlt ?? UiTema.VurguKoyu : null;
        b.UstMetin = aktif ? Color.White : UiTema.GriButonMetin;
        b.Invalidate();
    }

    Control KisiKur()
    {
        var panel = new Panel { Dock = DockStyle.Fill };

        var azalt = Cip("−", 48, 52, 18f);
        azalt.Renk = UiTema.Tehlike;
        azalt.RenkAlt = UiTema.TehlikeKoyu;
        azalt.UstMetin = Color.White;
        // KisiAyarla clamps, so minus stops at 1.
        azalt.Click += (_, _) => KisiAyarla(_kisi - 1);

        var artir = Cip("+", 48, 52, 18f);
        artir.Renk = UiTema.Basari;
        artir.RenkAlt = UiTema.BasariKoyu;
        artir.UstMetin = Color.White;
        artir.Click += (_, _) => KisiAyarla(_kisi + 1);

        _kisiBtn.Size = new Size(72, 52);
        _kisiBtn.Margin = new Padding(3);
        _kisiBtn.Yaricap = 8;
        _kisiBtn.Renk = UiTema.KutuZemin;
        _kisiBtn.UstMetin = UiTema.TusMetin;
        _kisiBtn.Font = new Font("Segoe UI", 20f, FontStyle.Bold);
        // The count button and the "Sayı Gir" button both open the numpad.
        _kisiBtn.Click += (_, _) => KisiNumpad();

        // Sayıyı basıp dokunmatik numpad ile her sayıyı direkt gir
        var sayiAc = Cip("Sayı\nGir", 64, 52, 10f);
        sayiAc.Renk = UiTema.Mor;
        sayiAc.RenkAlt = UiTema.Koyult(UiTema.Mor, 30);
        sayiAc.UstMetin = Color.White;
        sayiAc.Click += (_, _) => KisiNumpad();

        _kisiCip.Dock = DockStyle.Fill;
        _kisiCip.WrapContents = false;
        _kisiCip.Margin = Padding.Empty;
        _kisiCip.Controls.Add(azalt); _kisiCip.Controls.Add(_kisiBtn); _kisiCip.Controls.Add(artir);
        _kisiCip.Controls.Add(sayiAc);

        // Büyük gruplar — tek tek basmasın.
        int[] gruplar = { 2, 4, 6, 8, 10 };
        foreach (var k0 in gruplar)
        {
            var k = k0;
            var b = Cip(k.ToString(), 44, 52, 12f);
            // The Tag marks preset buttons; KisiYaz highlights only buttons with an int Tag, so
            // minus, plus, the count and "Sayı Gir" are never highlighted.
            b.Tag = k;
            b.Click += (_, _) => KisiAyarla(k);
            _kisiCip.Controls.Add(b);
        }

        panel.Controls.Add(_kisiCip);
        return panel;
    }

    /// <summary>Numpad ile kişi sayısını sor.</summary>
    void KisiNumpad()
    {
        var sayi = AdetNumpadDialog.Sor(this, "Kişi Sayısı", "Rezervasyon kaç kişilik?", _kisi);
        // A cancelled dialog (null) or a value of zero or less leaves the party size unchanged.
        if (sayi is { } k && k > 0) KisiAyarla(k);
    }

    void KisiAyarla(int k)
    {
        // After clamping, a non-manual selection is re-suggested silently; a manual one is only
        // redrawn so the capacity line reflects the new size.
        _kisi = Math.Clamp(k, 1, 999);
        KisiYaz();
        if (!_elleSecildi)
            OtomatikOner(true);       // kapasiteye göre masaları kendi seç
        else
            MasalariCiz();            // zaten elle seçilmiş; sadece kapasite durumu güncellensin
    }

    void KisiYaz()
    {
        _kisiBtn.Text = _kisi.ToString();
        _kisiBtn.Invalidate();
        // Lights the preset equal to the current size; sizes outside 2–10 or odd sizes light none.
        foreach (var b in _kisiCip.Controls.OfType<PosButton>().Where(b => b.Tag is int))
            Vurgula(b, (int)b.Tag! == _kisi);
    }

    Control TarihKur()
    {
        // Hızlı kısayollar bir satırda yan yana, manuel seçici sağda — dikey alan fazla yemiyor
        _tarihCip.Dock = DockStyle.Fill;
        _tarihCip.WrapContents = false;
        _tarihCip.Margin = Padding.Empty;
        (string Etiket, int Gun)[] hazir = { ("Bugün", 0), ("Yarın", 1), ("+2 Gün", 2), ("+3 Gün", 3), ("+1 Hafta", 7) };
        foreach (var (etiket, gun) in hazir)
        {
            var b = Cip(etiket, 84, 42, 10.5f);
            b.Tag = gun;
            // Setting the picker fires its ValueChanged handler, which highlights the chip and
            // reruns ZamanDegisti.
            b.Click += (_, _) => _tarih.Value = DateTime.Today.AddDays(gun);
            _tarihCip.Controls.Add(b);
        }
        _tarih.Width = 140;
        _tarih.Margin = new Padding(8, 9, 0, 0);
        _tarihCip.Controls.Add(_tarih);
        return _tarihCip;
    }

    void TarihCipVurgula()
    {
        // A chip lights when today plus its Tag equals the picked date, so a date seven days ahead
        // lights "+1 Hafta"; other dates light none.
        foreach (var b in _tarihCip.Controls.OfType<PosButton>())
            Vurgula(b, DateTime.Today.AddDays((int)b.Tag!) == _tarih.Value.Date);
    }

    Control SaatKur()
    {
        _saatCip.Dock = DockStyle.Fill;
        _saatCip.WrapContents = true;
        _saatCip.AutoScroll = true;
        _saatCip.Margin = Padding.Empty;

        var (acilis, kapanis) = SaatAraligi();
        // Half-hour steps from opening up to the last slot before closing; the default 9–24 gives
        // 30 slots, 09:00 through 23:30.
        for (int dk = acilis * 60; dk < kapanis * 60; dk += 30)
        {
            var ts = TimeSpan.FromMinutes(dk);
            var t = Cip($"{ts.Hours:00}:{ts.Minutes:00}", 66, 36, 10f);
            t.Tag = dk;
            // Only the time is set; the date still comes from _tarih.
            t.Click += (_, _) => _saat.Value = DateTime.Today.Add(ts);
            _saatCip.Controls.Add(t);
        }
        // 30 dk dışındaki saat (ör. 20:15) için elle seçici
        var lbl = new Label
        { Text = "Diğer:", AutoSize = true, ForeColor = UiTema.MetinSoluk, Margin = new Padding(10, 10, 2, 0) };
        _saatCip.Controls.Add(lbl);
        _saat.Margin = new Padding(2, 4, 0, 0);
        _saatCip.Controls.Add(_saat);
        return _saatCip;
    }

    void SaatCipVurgula()
    {
        // Minute of the day; 20:15 gives 1215, which matches no half-hour chip, so none is lit.
        int dk = _saat.Value.Hour * 60 + _saat.Value.Minute;
        foreach (var b in _saatCip.Controls.OfType<PosButton>())
            Vurgula(b, (int)b.Tag! == dk);
    }

    Control SureKur()
    {
        _sureCip.Dock = DockStyle.Fill;
        _sureCip.WrapContents = false;
        _sureCip.Margin = Padding.Empty;
        int[] secenek = { 60, 90, 120, 150, 180, 240 };
        // The presets are merged with the service default and the current duration, deduplicated
        // by Union and sorted, so an edited reservation of 105 minutes gets its own chip.
        foreach (var dk in secenek.Union(new[] { RestoranRezervasyonServis.SureDk, _sureDk }).OrderBy(x => x))
        {
            // 120 gives "2 saat", 90 gives "1,5 saat", and a value off the half hour such as 105
            // falls through to "105 dk".
            string etiket = dk % 60 == 0 ? $"{dk / 60} saat" : $"{dk / 60},5 saat";
            if (dk % 30 != 0)
                etiket = $"{dk} dk";
            var b = Cip(etiket, 84, 42, 10.5f);
            b.Tag = dk;
            // Durations have no picker, so the chip updates the highlight and availability itself.
            b.Click += (_, _) => { _sureDk = dk; SureCipVurgula(); ZamanDegisti(); };
            _sureCip.Controls.Add(b);
        }
        return _sureCip;
    }

    void SureCipVurgula()
    {
        foreach (var b in _sureCip.Controls.OfType<PosButton>())
            Vurgula(b, (int)b.Tag! == _sureDk);
    }

    // ════════════════════ Sağ panel ════════════════════

    Control SagKur()
    {
        var kolon = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5,
            BackColor = UiTema.Panel, Padding = new Padding(8)
        };
        kolon.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));    // "Masa"
        kolon.RowStyles.Add(new RowStyle(SizeType.AutoSize));         // Salon butonları
        kolon.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));    // Masa ızgarası
        kolon.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));    // Bu salonda boş kapasite
        kolon.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));    // Seçilen masalar + Otomatik Öner

        kolon.Controls.Add(new Label
        {
            Text = "Masa  (yeşil = boş, kırmızı = o saatte rezerve, mavi = seçili)",
            Dock = DockStyle.Fill, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        }, 0, 0);

        _salonCip.Dock = DockStyle.Fill;
        _salonCip.WrapContents = true;
        // AutoSize lets this row grow when many department chips wrap onto more lines.
        _salonCip.AutoSize = true;
        _salonCip.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _salonCip.Margin = new Padding(0, 0, 0, 4);
        foreach (var dep in _departmanlar)
        {
            // 4 salonlu işletmede "SALON B" sığmıyordu, yaziyi bölüyordu
            var b = Cip(dep.Adi, CipGenislik(dep.Adi, 9.5f), 38, 9.5f);
            b.Tag = dep.Id;
            // Switching department only redraws; tables already selected in another department
            // stay selected.
            b.Click += (_, _) => { _depId = dep.Id; SalonCipVurgula(); MasalariCiz(); };
            _salonCip.Controls.Add(b);
        }
        kolon.Controls.Add(_salonCip, 0, 1);

        _masaIzgara.Dock = DockStyle.Fill;
        _masaIzgara.AutoScroll = true;
        _masaIzgara.BackColor = UiTema.Arkaplan;
        kolon.Controls.Add(_masaIzgara, 0, 2);

        _bosKapLbl.Dock = DockStyle.Fill; _bosKapLbl.ForeColor = UiTema.MetinSoluk;
        _bosKapLbl.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        _bosKapLbl.TextAlign = ContentAlignment.MiddleLeft;
        kolon.Controls.Add(_bosKapLbl, 0, 3);

        var alt = new Panel { Dock = DockStyle.Fill };
        var otomatik = new PosButton
        {
            Text = "Otomatik\nMasa Öner", Dock = DockStyle.Right, Width = 130, Yaricap = 10,
            Renk = UiTema.Mor, RenkAlt = UiTema.Koyult(UiTema.Mor, 30),
            Font = new Font("Segoe UI", 10f, FontStyle.Bold)
        };
        // Clearing the manual flag lets later time and party changes keep re-suggesting; the
        // non-silent call warns when nothing fits.
        otomatik.Click += (_, _) => { _elleSecildi = false; OtomatikOner(false); };
        _kapasiteLbl.Dock = DockStyle.Fill; _kapasiteLbl.TextAlign = ContentAlignment.MiddleLeft;
        _kapasiteLbl.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
        alt.Controls.Add(_kapasiteLbl);
        alt.Controls.Add(otomatik);
        kolon.Controls.Add(alt, 0, 4);
        return kolon;
    }

    void SalonCipVurgula()
    {
        foreach (var b in _salonCip.Controls.OfType<PosButton>())
            Vurgula(b, (int)b.Tag! == _depId);
    }

    /// <summary>Tarih/saat/süre değişti — doluluğu yeniden oku (çakışan elle seçimleri de düşür).</summary>
    void ZamanDegisti()
    {
        if (_yukleniyor) return;
        var bas = SeciliBaslangic;
        try
        {
            // Conflicts are read for the window from the picked start to start plus duration.
            _cakismalar = RestoranRezervasyonServis.MasaCakismalari(bas, bas.AddMinutes(_sureDk), _rez.Id);
        }
        catch (Exception ex)
        {
            // On failure every table is treated as free and the error is shown.
            _cakismalar = new Dictionary<int, RestoranRezervasyon>();
            Mesaj.Hata(this, "Masa doluluğu okunamadı:\n" + ex.Message);
        }

        // Selected tables that now clash are dropped; the count drives the message below.
        int dusen = _secili.RemoveWhere(id => _cakismalar.ContainsKey(id));
        // A suggestion runs when nothing was picked by hand or when the conflicts emptied the
        // manual selection.
        if (!_elleSecildi || _secili.Count == 0)
            OtomatikOner(true);
        else
            MasalariCiz();
        // Written after drawing, so it replaces the summary KapasiteYaz just set.
        if (dusen > 0 && _elleSecildi)
            _kapasiteLbl.Text = "Seçili masa bu saatte dolu olduğu için seçimden çıkarıldı.";
    }

    /// <summary>
    /// Kişi sayısına ve seçili zaman aralığına göre boş masaları öner. Önce aktif
    /// salonda, olmazsa diğerlerinde "en az masa ile oturacak" kombinasyon.
    /// </summary>
    void OtomatikOner(bool sessiz)
    {
        // The current department is tried first, then the others in list order; with no
        // departments only _depId itself is tried.
        foreach (var dep in new[] { _depId }.Concat(_departmanlar.Select(d => d.Id).Where(id => id != _depId)))
        {
            var adaylar = _masalar.Where(m => m.DepartmanId == dep).ToList();
            // An empty result means no fitting combination in this department, so the next one is
            // tried.
            var oneri = RestoranRezervasyonServis.MasaOner(adaylar, _cakismalar, _kisi);
            if (oneri.Count == 0) continue;
            _secili.Clear();
            foreach (var id in oneri) _secili.Add(id);
            // The selected department follows the suggestion so the grid shows the chosen tables.
            if (_depId != dep) { _depId = dep; SalonCipVurgula(); }
            MasalariCiz();
            return;
        }
        // Nothing fits anywhere: the selection is cleared and a warning appears only for the
        // explicit button.
        _secili.Clear();
        MasalariCiz();
        if (!sessiz)
            Mesaj.Uyari(this, $"{SeciliBaslangic:dd.MM.yyyy HH:mm} için {_kisi} kişilik boş masa bulunamadı.\n" +
                               "Başka bir saat deneyin ya da masaları elle seçin.");
    }

    void MasalariCiz()
    {
        // Layout is suspended while the buttons are rebuilt from scratch.
        _masaIzgara.SuspendLayout();
        _masaIzgara.Controls.Clear();

        var gosterilen = _masalar.Where(m => m.DepartmanId == _depId).ToList();
        foreach (var m in gosterilen)
        {
            bool sec = _secili.Contains(m.Id);
            _cakismalar.TryGetValue(m.Id, out var o);
            // A booked table shows the booking's start and a shortened name; otherwise its
            // capacity, or "kap. ?" when the capacity is not positive.
            string alt = o != null
                ? $"{o.Baslangic:HH:mm} {Kisalt(o.AdSoyad, 6)}"
                : (m.KisiSayisi > 0 ? $"{m.KisiSayisi} kişi" : "kap. ?");

            var b = new PosButton
            {
                Text = m.MasaNo + "\n" + alt,
                Size = new Size(82, 50), Margin = new Padding(3), Yaricap = 8,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
            };
            // Colour priority is selected, then booked, then known capacity (green), then grey;
            // text is dark only on grey buttons.
            b.Renk = sec ? UiTema.Vurgu : o != null ? Dolu : m.KisiSayisi > 0 ? Bos : UiTema.GriButon;
            b.RenkAlt = !sec ? (o != null ? DoluKoyu : m.KisiSayisi > 0 ? BosKoyu : null) : UiTema.VurguKoyu;
            b.UstMetin = !sec && o == null && m.KisiSayisi <= 0 ? UiTema.GriButonMetin : Color.White;
            // The id is copied into a local for the click handler.
            int masaId = m.Id;
            b.Click += (_, _) => MasaTikla(masaId);
            _masaIzgara.Controls.Add(b);
        }

        _masaIzgara.ResumeLayout();

        // Free capacity counts positive capacities of shown tables without a conflict: tables of
        // 4, 4 and 6 with the 6 booked give "8 / 14".
        int bos = gosterilen.Where(m => !_cakismalar.ContainsKey(m.Id)).Sum(m => Math.Max(0, m.KisiSayisi));
        int toplam = gosterilen.Sum(m => Math.Max(0, m.KisiSayisi));
        _bosKapLbl.Text = $"Bu salonda seçilen saatte boş kapasite: {bos} / {toplam} kişi";
        KapasiteYaz();
    }

    /// <summary>
    /// Keeps n−1 characters plus an ellipsis, so the result is at most n long: "Abcdefgh" with 6
    /// gives "Abcde…".
    /// </summary>
    static string Kisalt(string s, int n) => s.Length <= n ? s : s[..(n - 1)] + "…";

    void MasaTikla(int masaId)
    {
        // Booked tables cannot be selected; the warning shows who holds them and when.
        if (_cakismalar.TryGetValue(masaId, out var dolu))
        {
            Mesaj.Uyari(this, $"Bu masa seçilen saatte dolu:\n{dolu.AdSoyad}  " +
                              $"{dolu.Baslangic:HH:mm}-{dolu.Bitis:HH:mm}  ({dolu.Kisi} kişi)");
            return;
        }
        _elleSecildi = true;
        // Toggles: if the id was not there to remove, it is added.
        if (!_secili.Remove(masaId)) _secili.Add(masaId);
        MasalariCiz();
    }

    void KapasiteYaz()
    {
        // Selected tables are listed in _masalar order; ids that are not active tables are not
        // counted.
        var secilenler = _masalar.Where(m => _secili.Contains(m.Id)).ToList();
        if (secilenler.Count == 0)
        {
            _kapasiteLbl.ForeColor = UiTema.Tehlike;
            _kapasiteLbl.Text = "Masa seçilmedi";
            return;
        }
        int toplam = secilenler.Sum(m => Math.Max(0, m.KisiSayisi));
        // Up to four table numbers are listed; six tables show the first three followed by "+3".
        string etiket = secilenler.Count <= 4
            ? string.Join(", ", secilenler.Select(m => m.MasaNo))
            : string.Join(", ", secilenler.Take(3).Select(m => m.MasaNo)) + $" +{secilenler.Count - 3}";

        // One table with an unknown capacity skips the sufficiency check and shows a warning
        // instead.
        if (secilenler.Any(m => m.KisiSayisi <= 0))
        {
            _kapasiteLbl.ForeColor = UiTema.Uyari;
            _kapasiteLbl.Text = "Masa " + etiket + " — kapasitesi tanımsız masa var, kontrol edilemiyor";
            return;
        }
        // For five guests, tables of 4 and 2 give "UYGUN" and a single 4 gives "YETERSİZ".
        if (toplam >= _kisi)
        {
            _kapasiteLbl.ForeColor = UiTema.Basari;
            _kapasiteLbl.Text = $"Masa {etiket} — {toplam} kişilik / {_kisi} kişi: UYGUN";
        }
        else
        {
            _kapasiteLbl.ForeColor = UiTema.Tehlike;
            _kapasiteLbl.Text = $"Masa {etiket} — {toplam} kişilik / {_kisi} kişi: YETERSİZ, masa ekleyin";
        }
    }

    // ════════════════════ Alt çubuk ════════════════════

    Control AltBarKur()
    {
        // Save is added first so it docks at the far right, then a 10 px spacer, then Cancel to
        // its left.
        var bar = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = UiTema.Panel, Padding = new Padding(12, 8, 12, 8) };
        var kaydet = new PosButton
        {
            Text = "Kaydet", Dock = DockStyle.Right, Width = 180, Yaricap = 10,
            Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu,
            Font = new Font("Segoe UI", 13f, FontStyle.Bold)
        };
        kaydet.Click += (_, _) => KaydetTikla();
        var vazgec = new PosButton
        {
            Text = "Vazgeç", Dock = DockStyle.Right, Width = 140, Yaricap = 10, Margin = new Padding(0, 0, 8, 0),
            Renk = UiTema.GriButon, UstMetin = UiTema.GriButonMetin,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold)
        };
        vazgec.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        bar.Controls.Add(kaydet);
        bar.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 10 });
        bar.Controls.Add(vazgec);
        return bar;
    }

    void KaydetTikla()
    {
        var baslangic = SeciliBaslangic;
        // A new record is built from the controls; DepId comes from the first selected table in
        // _masalar order and falls back to _depId when no table is selected.
        var r = new RestoranRezervasyon
        {
            Id = _rez.Id,
            AdSoyad = _adKutu.Text,
            Telefon = _telKutu.Text,
            Aciklama = _notKutu.Text,
            Kisi = _kisi,
            Baslangic = baslangic,
            Bitis = baslangic.AddMinutes(_sureDk),
            MasaIdler = _secili.ToList(),
            DepId = _masalar.FirstOrDefault(m => _secili.Contains(m.Id))?.DepartmanId ?? _depId
        };

        // When the cleaned phone is empty the user must confirm; answering no returns focus to the
        // phone box without saving.
        if (RestoranRezervasyonServis.TelefonTemizle(r.Telefon).Length == 0
            && !Mesaj.Onay(this, "Telefon girilmedi. Telefonsuz kaydedilsin mi?"))
        { _telKutu.Focus(); return; }

        try
        {
            // Any exception from the service keeps the dialog open.
            KaydedilenId = RestoranRezervasyonServis.Kaydet(r);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            Mesaj.Hata(this, ex.Message);
            // Availability is reread after a failed save so the grid shows the tables' current
            // state.
            ZamanDegisti();   // masaları yenile, kimin aldığı görünsün
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape cancels and Ctrl+S saves; ProcessCmdKey sees these before the focused control, so
        // they work inside text boxes too.
        if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
        if (keyData == (Keys.Control | Keys.S)) { KaydetTikla(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
