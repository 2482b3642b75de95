/*
 * Edits one rental contract in a three-tab card form: contract fields, an installment grid and a
 * document panel. Yukle fills the controls from a stored contract, from a copy of one with the
 * tenant data cleared, or from defaults. Topla writes the controls back into the same _k instance,
 * and Kaydet checks it and hands it to EmlakServis.KiraKaydet. The installment tab shows its own
 * copies of months, monthly rent and start date, which are synced on tab changes and before any
 * collect. While _yukleniyor is set, the change handlers stay idle so loaded values are not
 * overwritten.
 */
using System.Globalization;
using ElmeMex.Masaustu.Emlak;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Kira kontratı — kontrat bilgileri, taksitler, belgeler (emlak_kira).
/// </summary>
public sealed class EmlakKiraKartForm : BaseKartForm
{
    /// <summary>
    /// Positive means an existing contract is being edited; zero or below means a new one.
    /// </summary>
    private readonly int _id;
    /// <summary>
    /// Id of a contract to copy from when creating a new one; the constructor forces it to 0
    /// whenever _id is positive.
    /// </summary>
    private readonly int _kopyaId;
    /// <summary>
    /// Working record: Yukle may replace it with the loaded instance, and Topla writes into it in
    /// place and returns it.
    /// </summary>
    private EmlakKira _k;
    private readonly List<string> _dovizler;
    /// <summary>
    /// Set for the whole of Yukle so the Leave, ValueChanged, SelectedIndexChanged and account
    /// Degisti handlers do not react to programmatic filling.
    /// </summary>
    private bool _yukleniyor;

    /// <summary>
    /// Used both to parse the grid's dd.MM.yyyy dates and to format totals, so the two stay in the
    /// same culture.
    /// </summary>
    private static readonly CultureInfo TrK = CultureInfo.GetCultureInfo("tr-TR");

    // Sekme 1: kontrat
    private readonly DateTimePicker _tarih;
    /// <summary>
    /// Account picker; its Degisti event fills the landlord's name, phone and address below it.
    /// </summary>
    private readonly EmlakHesapKutu _kvHesap;
    private readonly TextBox _kvAd, _kvTc, _kvTel, _kvAdres;
    /// <summary>
    /// Picking a project reloads the apartment list for that project.
    /// </summary>
    private readonly ComboBox _proje, _daire;
    private readonly TextBox _tapu, _mah, _cadde, _no;
    private readonly ComboBox _kiralanan, _sozlesme;
    private readonly EmlakHesapKutu _kiraciHesap;
    private readonly TextBox _kiraciAd, _kiraciTc, _kiraciTel, _kiraciAdres;
    /// <summary>
    /// The end date is derived from the start date plus the month count in _sure.
    /// </summary>
    private readonly DateTimePicker _bas, _bit;
    private readonly TextBox _sure, _aylik, _yillik;
    private readonly ComboBox _dvz;
    private readonly TextBox _kapora, _komisyon;
    private readonly ComboBox _odeme, _amac, _durumu;
    private readonly TextBox _sartlar;
    // Sekme 2: taksitler
    private readonly TextBox _tSure, _tAylik, _tAcik;
    /// <summary>
    /// Mirror of _bas on the installment tab; _tSure and _tAylik mirror _sure and _aylik the same
    /// way.
    /// </summary>
    private readonly DateTimePicker _tBas;
    /// <summary>
    /// Each row filled from storage carries its EmlakKiraTaksit in Tag, so collecting updates that
    /// object instead of creating a new one.
    /// </summary>
    private readonly DataGridView _grid;
    private readonly Label _toplam;
    // Sekme 3: belgeler
    private readonly EmlakBelgePanel _belge;
    /// <summary>
    /// Created only in Govde, so Topla and Kaydet, which read _tab.SelectedIndex, need Govde to
    /// have run first.
    /// </summary>
    private TabControl _tab = null!;

    /// <summary>
    /// Set after any successful save, whether from Kaydet or from KayitliId on behalf of the
    /// document panel.
    /// </summary>
    public bool Degisti { get; private set; }

    /// <summary>
    /// Reads _k, so BaslikTazele after loading or saving shows the tenant name once the contract
    /// has an id.
    /// </summary>
    protected override string EkranBaslik =>
        _id <= 0 ? "Yeni Kira Kontratı" : "Kira Kontratı — " + _k.KiraciAdSoyad;

    /// <summary>
    /// Controls are built here rather than in Govde because Yukle and the document panel's
    /// callbacks read them.
    /// </summary>
    public EmlakKiraKartForm(int id, int kopyaId = 0)
    {
        _k = new EmlakKira();
        _dovizler = EmlakServis.Dovizler();
        _tarih = EmlakUi.TarihKutu(false);
        _kvHesap = new EmlakHesapKutu(300);
        _kvAd = UretimUi.Kutu(300, false);
        _kvTc = UretimUi.Kutu(120, false);
        _kvTel = UretimUi.Kutu(125, false);
        _kvAdres = Memo(300, 50);
        _proje = UretimUi.Combo(300);
        _daire = UretimUi.Combo(300);
        _tapu = UretimUi.Kutu(120, false);
        _mah = UretimUi.Kutu(125, false);
        _cadde = UretimUi.Kutu(120, false);
        _no = UretimUi.Kutu(125, false);
        _kiralanan = EmlakUi.SecenekCombo(120, EmlakServis.KiralananTurleri);
        _sozlesme = EmlakUi.SecenekCombo(125, EmlakServis.SozlesmeDurumlari);
        _kiraciHesap = new EmlakHesapKutu(320);
        _kiraciAd = UretimUi.Kutu(320, false);
        _kiraciTc = UretimUi.Kutu(120, false);
        _kiraciTel = UretimUi.Kutu(130, false);
        _kiraciAdres = Memo(320, 50);
        _bas = EmlakUi.TarihKutu(true);
        _bit = EmlakUi.TarihKutu(true);
        _sure = UretimUi.Kutu(60, false);
        _aylik = UretimUi.Kutu(100, false);
        _yillik = UretimUi.Kutu(100, false);
        _dvz = EmlakUi.DovizCombo(80, _dovizler);
        _kapora = UretimUi.Kutu(100, false);
        _komisyon = UretimUi.Kutu(100, false);
        _odeme = EmlakUi.SecenekCombo(120, EmlakServis.OdemeSekilleri);
        _amac = EmlakUi.SecenekCombo(120, EmlakServis.KullanimAmaclari);
        _durumu = EmlakUi.SecenekCombo(150, EmlakServis.MulkDurumlari);
        _sartlar = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical,
            AcceptsReturn = true, BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 10F), BackColor = UiTema.KutuZemin
        };
        _tSure = UretimUi.Kutu(60, false);
        _tAylik = UretimUi.Kutu(100, false);
        _tAcik = UretimUi.Kutu(300, false);
        _tBas = EmlakUi.TarihKutu(true);
        _grid = new DataGridView { Dock = DockStyle.Fill };
        _toplam = new Label { AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = UiTema.Metin };
        _id = id;
        // A copy source is ignored when an existing contract is opened.
        _kopyaId = id > 0 ? 0 : kopyaId;
        // The panel gets KayitliId as a delegate so it can ask for a saved id on demand. The title
        // lambda is read lazily; with an empty building number the trailing space is trimmed away.
        _belge = new EmlakBelgePanel("EMLAKKIRALAMA", KayitliId,
            () => string.Concat("Kira Kontratı — ", _kiraciAd.Text, " ", _no.Text).Trim());
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        ClientSize = new Size(1180, 620);
        MinimumSize = new Size(1000, 560);
    }

    /// <summary>
    /// Multiline address box shared by the landlord and tenant sections.
    /// </summary>
    private static TextBox Memo(int w, int h) => new()
    {
        Size = new Size(w, h), Multiline = true, ScrollBars = ScrollBars.Vertical,
        BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10F), BackColor = UiTema.KutuZemin
    };

    /// <summary>
    /// Tab indexes are fixed: 0 contract, 1 installments, 2 documents, and the handlers below test
    /// these numbers.
    /// </summary>
    protected override Control Govde()
    {
        _tab = new TabControl
        {
            Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            Padding = new Point(14, 5)
        };
        _tab.TabPages.Add(KontratSayfasi());
        _tab.TabPages.Add(TaksitSayfasi());
        var belgeSayfa = new TabPage("Belgeler") { BackColor = UiTema.Panel };
        belgeSayfa.Controls.Add(_belge);
        _tab.TabPages.Add(belgeSayfa);

        // Taksit sayfasındaki alanlar, taksit sayfası açıkken kaydedilip kaybolmasın diye
        // sekmeden değil buradan geri yazılır.
        _tab.Deselecting += (_, e) =>
        {
            // Deselecting fires while tab 1 is still the one being left, so the mirror fields are
            // read before the switch.
            if (e.TabPageIndex == 1) TaksitAlanlariniGeriYaz();
        };
        _tab.SelectedIndexChanged += (_, _) =>
        {
            // Entering tab 1 copies the contract values in. Entering tab 2 loads documents for
            // _k.Id, which is still 0 for an unsaved contract.
            if (_tab.SelectedIndex == 1) TaksitAlanlariniDoldur();
            else if (_tab.SelectedIndex == 2) _belge.Yukle(_k.Id);
        };
        return _tab;
    }

    private TabPage KontratSayfasi()
    {
        // Row position in pixels: row i sits at 24 + 32i, e.g. Y(3) = 120. Row 5 is left out in
        // the landlord group because the 50-high address memo at Y(4) = 152 reaches 202, and the
        // next field starts at Y(6) = 216.
        int Y(int i) => 24 + i * 32;
        var t = new TabPage("Kontrat Bilgileri") { BackColor = UiTema.Panel, AutoScroll = true };

        var kv = EmlakUi.Grup("Kiraya Veren", 6, 4, 416, 460);
        EmlakUi.Alan(kv, "Tarih", 10, _tarih, 100, Y(0));
        EmlakUi.Alan(kv, "Kiraya Veren", 10, _kvHesap, 100, Y(1));
        EmlakUi.Alan(kv, "Ad Soyad", 10, _kvAd, 100, Y(2));
        EmlakUi.Alan(kv, "TC No", 10, _kvTc, 100, Y(3));
        // Narrowed from the constructed 125 to 118 so that 282 + 118 = 400 stays inside the
        // 416-wide group; the same holds for the other right-hand fields.
        EmlakUi.Alan(kv, "Telefon", 228, _kvTel, 282, Y(3)); _kvTel.Width = 118;
        EmlakUi.Alan(kv, "Adres", 10, _kvAdres, 100, Y(4));
        EmlakUi.Alan(kv, "Proje", 10, _proje, 100, Y(6));
        EmlakUi.Alan(kv, "Daire", 10, _daire, 100, Y(7));
        EmlakUi.Alan(kv, "Tapu Dairesi", 10, _tapu, 100, Y(8));
        EmlakUi.Alan(kv, "Mah.Köy", 228, _mah, 282, Y(8)); _mah.Width = 118;
        EmlakUi.Alan(kv, "Cadde/Sok", 10, _cadde, 100, Y(9));
        EmlakUi.Alan(kv, "Bina No", 228, _no, 282, Y(9)); _no.Width = 118;
        EmlakUi.Alan(kv, "Kiralanan", 10, _kiralanan, 100, Y(10));
        EmlakUi.Alan(kv, "Sözleşme", 228, _sozlesme, 282, Y(10)); _sozlesme.Width = 118;
        t.Controls.Add(kv);

        var ki = EmlakUi.Grup("Kiracı", 428, 4, 440, 460);
        EmlakUi.Alan(ki, "Kiracı", 10, _kiraciHesap, 110, Y(0));
        EmlakUi.Alan(ki, "Ad Soyad", 10, _kiraciAd, 110, Y(1));
        EmlakUi.Alan(ki, "TC No", 10, _kiraciTc, 110, Y(2));
        EmlakUi.Alan(ki, "Telefon", 245, _kiraciTel, 300, Y(2));
        EmlakUi.Alan(ki, "Adres", 10, _kiraciAdres, 110, Y(3));
        EmlakUi.Alan(ki, "Sözleşme Baş.", 10, _bas, 110, Y(5));
        EmlakUi.Alan(ki, "Ay", 255, _sure, 300, Y(5));
        EmlakUi.Alan(ki, "Sözleşme Bitiş", 10, _bit, 110, Y(6));
        EmlakUi.Alan(ki, "Aylık Kira", 10, _aylik, 110, Y(7));
        EmlakUi.Alan(ki, "Döviz", 245, _dvz, 300, Y(7));
        EmlakUi.Alan(ki, "Yıllık Kira", 10, _yillik, 110, Y(8));
        EmlakUi.Alan(ki, "Alınan Kapora", 10, _kapora, 110, Y(9));
        EmlakUi.Alan(ki, "Komisyon", 245, _komisyon, 300, Y(9));
        EmlakUi.Alan(ki, "Ödeme Şekli", 10, _odeme, 110, Y(10));
        EmlakUi.Alan(ki, "Kullanım", 245, _amac, 300, Y(10));
        EmlakUi.Alan(ki, "Mülk Durumu", 10, _durumu, 110, Y(11));
        t.Controls.Add(ki);

        var sart = EmlakUi.Grup("Kontrat Özel Şartlar", 874, 4, 284, 460);
        sart.Padding = new Padding(6);
        sart.Controls.Add(_sartlar);
        t.Controls.Add(sart);

        // Picking an account pulls its details into the text boxes; see HesapDoldur for which
        // fields are overwritten.
        _kvHesap.Degisti += () => HesapDoldur(_kvHesap, _kvAd, _kvTel, _kvAdres);
        _kiraciHesap.Degisti += () => HesapDoldur(_kiraciHesap, _kiraciAd, _kiraciTel, _kiraciAdres);
        _proje.SelectedIndexChanged += (_, _) =>
        {
            // Resets the apartment list to the new project with no chosen id. It is skipped during
            // load so Yukle's own DaireId selection is not cleared.
            if (!_yukleniyor) EmlakUi.GrupDoldur(_daire, EmlakServis.Daireler(EmlakUi.GrupId(_proje)), 0);
        };
        // Aylık kira yazılınca tek başına boş kalan yıllığı 12 katıyla doldurur.
        _aylik.Leave += (_, _) =>
        {
            // Example: monthly 1500 with yearly empty gives 18000. If yearly already holds a
            // positive value it is left as typed.
            if (!_yukleniyor && EmlakUi.Sayi(_yillik) <= 0) _yillik.Text = EmlakUi.SayiYaz(EmlakUi.Sayi(_aylik) * 12);
        };
        // Both the month count and the start date feed the end date, so either one changing
        // recomputes it.
        _sure.Leave += (_, _) => BitisHesapla();
        _bas.ValueChanged += (_, _) => BitisHesapla();
        return t;
    }

    /// <summary>
    /// Returns without a change when loading or when the account is not found. The name is always
    /// replaced, but phone and address only when the account has one, so typed values are not wiped
    /// by blanks.
    /// </summary>
    private void HesapDoldur(EmlakHesapKutu kutu, TextBox ad, TextBox tel, TextBox adres)
    {
        if (_yukleniyor) return;
        var h = EmlakServis.HesapBilgi(kutu.HesapId);
        if (h == null) return;
        ad.Text = h.Adi;
        if (h.Gsm.Length > 0) tel.Text = h.Gsm;
        if (h.Adres.Length > 0) adres.Text = h.Adres;
    }

    /// <summary>
    /// End date = start + months − 1 day, e.g. start 15.01 with 12 months gives 14.01 of the next
    /// year. Nothing changes if the start has no value, the end picker is unchecked, or the months
    /// are not a positive integer.
    /// </summary>
    private void BitisHesapla()
    {
        if (_yukleniyor || EmlakUi.TarihOku(_bas) is not { } bas) return;
        if (!_bit.Checked) return;
        if (int.TryParse(_sure.Text.Trim(), out int ay) && ay > 0)
            EmlakUi.TarihYaz(_bit, bas.AddMonths(ay).AddDays(-1));
    }

    // ----- Sekme 2: Taksitler -----

    private TabPage TaksitSayfasi()
    {
        var t = new TabPage("Taksitler") { BackColor = UiTema.Panel, Padding = new Padding(6) };

        // The 100x100 size is overridden by Dock = Top.
        var ust = EmlakUi.Grup("Taksit Bilgileri", 0, 0, 100, 100);
        ust.Dock = DockStyle.Top;
        EmlakUi.Alan(ust, "Taksit Sayısı", 10, _tSure, 100, 26);
        EmlakUi.Alan(ust, "İlk Taksit Vade", 180, _tBas, 280, 26);
        EmlakUi.Alan(ust, "İlk Taksit Tutar", 420, _tAylik, 520, 26);
        EmlakUi.Alan(ust, "Taksit Açıklaması", 640, _tAcik, 755, 26);
        var uret = new PosButton
        {
            Text = "Taksitleri Oluştur", Renk = Color.FromArgb(22, 163, 74), RenkAlt = Color.FromArgb(21, 128, 61),
            Size = new Size(170, 34), Location = new Point(10, 60)
        };
        uret.Click += (_, _) => TaksitOlustur();
        ust.Controls.Add(uret);
        _toplam.Location = new Point(200, 68);
        ust.Controls.Add(_toplam);

        EmlakUi.GridHazirla(_grid, true);
        // Column order must match the argument order of Rows.Add in TaksitSatirEkle.
        UretimUi.Kol(_grid, "tarih", "Tarih", 10, false, DataGridViewContentAlignment.MiddleCenter, null);
        UretimUi.Kol(_grid, "tur", "Ödeme Türü", 12, false, DataGridViewContentAlignment.MiddleLeft, null);
        UretimUi.Kol(_grid, "acik", "Açıklama", 26, false, DataGridViewContentAlignment.MiddleLeft, null);
        UretimUi.Kol(_grid, "tutar", "Tutar", 11, false, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_grid, "dvz", "Döviz", 6, false, DataGridViewContentAlignment.MiddleCenter, null);
        _grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            Name = "odendi", HeaderText = "Ödendi", FillWeight = 6F, SortMode = DataGridViewColumnSortMode.NotSortable
        });
        UretimUi.Kol(_grid, "odenen", "Ödenen Tutar", 11, false, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_grid, "hatirlat", "Önceden Hatırlat", 8, false, DataGridViewContentAlignment.MiddleRight, null);
        // Read-only and never read back in Taksitler; its value survives only through the row's
        // tagged object.
        _grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            Name = "sms", HeaderText = "Sms Gönderildi", FillWeight = 7F, ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
        // Totals are refreshed after each cell edit and each deletion, with each refresh
        // re-reading the whole grid.
        _grid.CellEndEdit += (_, _) => ToplamGuncelle();
        _grid.UserDeletedRow += (_, _) => ToplamGuncelle();
        // Onay kutuları tek tıkla işaretlensin diye.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            // Committing at once also makes the new check state visible to Taksitler before the
            // cell loses focus.
            if (_grid.CurrentCell is DataGridViewCheckBoxCell) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        // A row the user adds defaults to today's date and to the payment method and currency
        // currently on the contract tab.
        _grid.DefaultValuesNeeded += (_, e) =>
        {
            e.Row.Cells["tarih"].Value = DateTime.Today.ToString("dd.MM.yyyy");
            e.Row.Cells["tur"].Value = _odeme.Text.Trim();
            e.Row.Cells["dvz"].Value = _dvz.Text.Trim();
        };

        var gridGrup = new GroupBox
        {
            Text = "Taksitler", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = UiTema.Metin, Padding = new Padding(6)
        };
        gridGrup.Controls.Add(_grid);
        t.Controls.Add(gridGrup);
        // WinForms docks from the last-added control, so the top group claims its strip first and
        // the grid group fills the rest.
        t.Controls.Add(ust);   // kenetli üstte — dağılmaz
        return t;
    }

    /// <summary>
    /// When the contract has no start date, the mirror picker is unchecked rather than left holding
    /// a stale date.
    /// </summary>
    private void TaksitAlanlariniDoldur()
    {
        _tSure.Text = _sure.Text;
        _tAylik.Text = _aylik.Text;
        if (EmlakUi.TarihOku(_bas) is { } d)
            EmlakUi.TarihYaz(_tBas, d);
        else
            _tBas.Checked = false;
        ToplamGuncelle();
    }

    /// <summary>
    /// Reverse of TaksitAlanlariniDoldur. It runs from Deselecting, Topla and TaksitOlustur so
    /// values typed on the installment tab are not lost.
    /// </summary>
    private void TaksitAlanlariniGeriYaz()
    {
        _sure.Text = _tSure.Text;
        _aylik.Text = _tAylik.Text;
        if (EmlakUi.TarihOku(_tBas) is { } d)
            EmlakUi.TarihYaz(_bas, d);
        else
            _bas.Checked = false;
    }

    /// <summary>
    /// A reminder of 0 is shown as an empty cell. Tag keeps the stored object so fields not read
    /// back from the grid survive saving.
    /// </summary>
    private void TaksitSatirEkle(EmlakKiraTaksit t)
    {
        int i = _grid.Rows.Add(t.Tarih.ToString("dd.MM.yyyy"), t.OdemeTuru, t.Aciklama, t.Tutar, t.Doviz,
            t.Odendi, t.OdenenTutar, t.OnceHatirlat == 0 ? "" : t.OnceHatirlat.ToString(), t.SmsGitti);
        _grid.Rows[i].Tag = t;
    }

    /// <summary>
    /// EndEdit first commits a cell still being edited. Untagged rows get a fresh object, an
    /// unparsable date becomes today, and an unparsable amount becomes 0.
    /// </summary>
    private List<EmlakKiraTaksit> Taksitler()
    {
        _grid.EndEdit();
        var liste = new List<EmlakKiraTaksit>();
        foreach (DataGridViewRow r in _grid.Rows)
        {
            if (r.IsNewRow) continue;
            var t = r.Tag as EmlakKiraTaksit ?? new EmlakKiraTaksit();
            t.Tarih = DateTime.TryParse(r.Cells["tarih"].Value?.ToString(), TrK, DateTimeStyles.None, out var d) ? d.Date : DateTime.Today;
            t.OdemeTuru = r.Cells["tur"].Value?.ToString() ?? "";
            t.Aciklama = r.Cells["acik"].Value?.ToString() ?? "";
            t.Tutar = UretimUi.Sayi(r.Cells["tutar"].Value?.ToString(), out var tu) ? tu : 0;
            t.Doviz = r.Cells["dvz"].Value?.ToString()?.Trim() ?? "";
            t.Odendi = r.Cells["odendi"].Value is true;
            t.OdenenTutar = UretimUi.Sayi(r.Cells["odenen"].Value?.ToString(), out var od) ? od : 0;
            t.OnceHatirlat = int.TryParse(r.Cells["hatirlat"].Value?.ToString(), out var hat) ? hat : 0;
            // A row with zero amount and no description, such as an added row with only its
            // defaults, is dropped.
            if (t.Tutar == 0 && t.Aciklama.Length == 0) continue;
            liste.Add(t);
        }
        return liste;
    }

    /// <summary>
    /// Example: three rows of 1000 with nothing paid show "3 taksit · toplam 3.000,00 · ödenen
    /// 0,00" in Turkish number format. An empty list clears the label.
    /// </summary>
    private void ToplamGuncelle()
    {
        var liste = Taksitler();
        _toplam.Text = liste.Count == 0
            ? ""
            : $"{liste.Count} taksit · toplam {liste.Sum(x => x.Tutar).ToString("N2", TrK)} · ödenen {liste.Sum(x => x.OdenenTutar).ToString("N2", TrK)}";
    }

    /// <summary>
    /// Writes the mirror fields back first so the months and start date typed on this tab are the
    /// ones used.
    /// </summary>
    private void TaksitOlustur()
    {
        TaksitAlanlariniGeriYaz();
        // Existing rows are only discarded after the user confirms; declining leaves the grid
        // untouched.
        if (Taksitler().Count > 0)
        {
            if (!Mesaj.Onay(this, "Daha önce taksit girilmiş. Yeniden oluşturulsun mu?", "CyvoDor"))
                return;
            _grid.Rows.Clear();
        }
        // Collects with taksitsiz = true so the contract's stored installment list is not replaced
        // by the grid before generation.
        var k = Topla(true);
        if (k.SureAy <= 0)
        {
            Uyar("Taksit sayısı (süre ay) girin.", _tSure);
            return;
        }
        foreach (var t in EmlakServis.KiraTaksitUret(k))
            TaksitSatirEkle(t);
        ToplamGuncelle();
        DurumYaz(k.SureAy + " taksit oluşturuldu — kaydetmeyi unutmayın.");
    }

    // ----- Doldur / Topla / Kaydet -----

    protected override void Yukle()
    {
        _yukleniyor = true;
        // An existing id wins; otherwise the copy source is loaded, and with neither the form
        // starts blank.
        int kaynak = _id > 0 ? _id : _kopyaId;
        var kayit = kaynak > 0 ? EmlakServis.KiraGetir(kaynak) : null;
        if (kayit == null)
        {
            // Defaults for a brand-new contract: TL currency and "SÜRELİ" status.
            _k.KiraDoviz = "TL";
            _k.SozlesmeDurumu = "SÜRELİ";
        }
        else
        {
            _k = kayit;
            if (_id <= 0)
            {
                // For a copy, the id is zeroed and the date, tenant, period, installments and
                // status are cleared, while the property and landlord data are kept.
                _k.Id = 0;
                _k.Tarih = DateTime.Today;
                _k.KiraciId = 0;
                _k.KiraciAdSoyad = "";
                _k.KiraciTcNo = "";
                _k.KiraciAdres = "";
                _k.KiraciTelefon = "";
                _k.KiraBaslangic = null;
                _k.KiraBitis = null;
                _k.Taksitler = [];
                _k.SozlesmeDurumu = "";
            }
        }

        _tarih.Value = _k.Tarih;
        if (_k.KvId > 0) _kvHesap.Ata(_k.KvId, EmlakServis.HesapBilgi(_k.KvId)?.ToString() ?? "");
        _kvAd.Text = _k.KvAdSoyad;
        _kvTc.Text = _k.KvTcNo;
        _kvTel.Text = _k.KvTelefon;
        _kvAdres.Text = _k.KvAdres;
        // The project list is filled first, then the apartments of the loaded project with DaireId
        // selected. The flag keeps the project handler from resetting that selection.
        EmlakUi.GrupDoldur(_proje, EmlakServis.Projeler(), _k.ProjeId);
        EmlakUi.GrupDoldur(_daire, EmlakServis.Daireler(_k.ProjeId), _k.DaireId);
        _tapu.Text = _k.TapuDairesi;
        _mah.Text = _k.Mahalle;
        _cadde.Text = _k.CaddeSokak;
        _no.Text = _k.DaireNo;
        _kiralanan.Text = _k.Kiralanan;
        _sozlesme.Text = _k.SozlesmeDurumu;
        if (_k.KiraciId > 0) _kiraciHesap.Ata(_k.KiraciId, EmlakServis.HesapBilgi(_k.KiraciId)?.ToString() ?? "");
        _kiraciAd.Text = _k.KiraciAdSoyad;
        _kiraciTc.Text = _k.KiraciTcNo;
        _kiraciTel.Text = _k.KiraciTelefon;
        _kiraciAdres.Text = _k.KiraciAdres;
        EmlakUi.TarihYaz(_bas, _k.KiraBaslangic);
        EmlakUi.TarihYaz(_bit, _k.KiraBitis);
        // Zero months shows as an empty box, which Topla reads back as 0.
        _sure.Text = _k.SureAy > 0 ? _k.SureAy.ToString() : "";
        _aylik.Text = EmlakUi.SayiYaz(_k.AylikKira);
        _yillik.Text = EmlakUi.SayiYaz(_k.YillikKira);
        _dvz.Text = _k.KiraDoviz;
        _kapora.Text = EmlakUi.SayiYaz(_k.Kapora);
        _komisyon.Text = EmlakUi.SayiYaz(_k.EmlakKomisyon);
        _odeme.Text = _k.OdemeSekli;
        _amac.Text = _k.KullanimAmaci;
        _durumu.Text = _k.Durumu;
        _sartlar.Text = _k.Demirbaslar;
        _tAcik.Text = _k.Aciklamalar;
        foreach (var t in _k.Taksitler)
            TaksitSatirEkle(t);

        // Cleared before the status message and title refresh so later user edits trigger the
        // handlers again.
        _yukleniyor = false;
        if (_kopyaId > 0)
            DurumYaz("Kontrattan çoğaltıldı — mülk ve kiraya veren bilgileri kopyalandı.");
        BaslikTazele();
    }

    /// <summary>
    /// If the installment tab is open, its mirror fields are newer than the contract ones and are
    /// written back first.
    /// </summary>
    private EmlakKira Topla(bool taksitsiz = false)
    {
        if (_tab.SelectedIndex == 1) TaksitAlanlariniGeriYaz();
        var k = _k;
        k.Tarih = _tarih.Value.Date;
        k.KvId = _kvHesap.HesapId;
        k.KvAdSoyad = _kvAd.Text;
        k.KvTcNo = _kvTc.Text;
        k.KvTelefon = _kvTel.Text;
        k.KvAdres = _kvAdres.Text;
        k.ProjeId = EmlakUi.GrupId(_proje);
        k.DaireId = EmlakUi.GrupId(_daire);
        k.TapuDairesi = _tapu.Text;
        k.Mahalle = _mah.Text;
        k.CaddeSokak = _cadde.Text;
        k.DaireNo = _no.Text;
        k.Kiralanan = _kiralanan.Text.Trim();
        k.SozlesmeDurumu = _sozlesme.Text.Trim();
        k.KiraciId = _kiraciHesap.HesapId;
        k.KiraciAdSoyad = _kiraciAd.Text;
        k.KiraciTcNo = _kiraciTc.Text;
        k.KiraciTelefon = _kiraciTel.Text;
        k.KiraciAdres = _kiraciAdres.Text;
        k.KiraBaslangic = EmlakUi.TarihOku(_bas);
        k.KiraBitis = EmlakUi.TarihOku(_bit);
        // Non-integer text becomes 0; Kaydet rejects that case before calling here, but KayitliId
        // does not.
        k.SureAy = int.TryParse(_sure.Text.Trim(), out var ay) ? ay : 0;
        k.AylikKira = EmlakUi.Sayi(_aylik);
        k.YillikKira = EmlakUi.Sayi(_yillik);
        k.KiraDoviz = _dvz.Text.Trim();
        k.Kapora = EmlakUi.Sayi(_kapora);
        k.EmlakKomisyon = EmlakUi.Sayi(_komisyon);
        k.OdemeSekli = _odeme.Text.Trim();
        k.KullanimAmaci = _amac.Text.Trim();
        k.Durumu = _durumu.Text.Trim();
        k.Demirbaslar = _sartlar.Text;
        k.Aciklamalar = _tAcik.Text;
        // With taksitsiz the Taksitler list of _k keeps whatever it held before.
        if (!taksitsiz) k.Taksitler = Taksitler();
        return k;
    }

    /// <summary>
    /// Requires either a typed tenant name or a chosen tenant account, and months that are empty or
    /// an integer. On failure it switches to the contract tab so the warned control is visible.
    /// </summary>
    protected override bool Kaydet()
    {
        if (_kiraciAd.Text.Trim().Length == 0 && _kiraciHesap.HesapId <= 0)
        {
            _tab.SelectedIndex = 0;
            Uyar("Kiracı ad soyad girin ya da kiracı hesabı seçin.", _kiraciAd);
            return false;
        }
        if (_sure.Text.Trim().Length > 0 && !int.TryParse(_sure.Text.Trim(), out _))
        {
            _tab.SelectedIndex = 0;
            Uyar("Süre (ay) tam sayı olmalı.", _sure);
            return false;
        }
        EmlakServis.KiraKaydet(Topla());
        Degisti = true;
        return true;
    }

    /// <summary>
    /// Called by the document panel to get an id to attach files to. A stored contract is saved
    /// silently first. A new one is saved only after confirmation and a tenant check. It returns 0
    /// when declined, when the check fails, or when saving throws, and then shows the message.
    /// </summary>
    private int KayitliId()
    {
        try
        {
            if (_k.Id > 0)
            {
                EmlakServis.KiraKaydet(Topla());
                Degisti = true;
                return _k.Id;
            }
            if (!Mesaj.Onay(this, "Bu işlem için önce kontrat kaydedilmeli. Kaydedilsin mi?", "CyvoDor")) return 0;
            if (_kiraciAd.Text.Trim().Length == 0 && _kiraciHesap.HesapId <= 0)
            { Uyar("Kiracı ad soyad girin ya da kiracı hesabı seçin.", null); return 0; }
            EmlakServis.KiraKaydet(Topla());
            Degisti = true;
            BaslikTazele();
            return _k.Id;
        }
        catch (Exception ex) { Uyar("Kaydedilemedi: " + ex.Message, null); return 0; }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Esc · hücre düzenlerken yalnız düzenleme iptal olsun, pencere kapanmasın.
        if (keyData == Keys.Escape && _grid.IsCurrentCellInEditMode)
        {
            // CancelEdit restores the cell's previous value and EndEdit leaves edit mode.
            // Returning true consumes the key so the base handler never sees it.
            _grid.CancelEdit();
            _grid.EndEdit();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
