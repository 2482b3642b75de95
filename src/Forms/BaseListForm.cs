/*
 * Base class for list screens that shows records in a read-only grid and runs the screen's
 * commands on them. A derived form declares its columns with Kol, loads records through Getir and
 * turns each record into cell values with SatirDegerleri. This class supplies the header, toolbar,
 * status tabs, keyboard shortcuts, permission checks, and print, PDF and Excel output. On load,
 * the columns become a DataTable bound to the grid through a BindingSource that the filter panel
 * also works on. Each text column gets a hidden sort-key column beside it, and another hidden
 * column holds the record object itself. Yenile loads the list synchronously. Later changes to a
 * server-mapped filter or sort rerun the query on a worker thread, and a sequence counter throws
 * away results that are out of date.
 */
using System.Data;
using System.Diagnostics;
using System.Drawing.Printing;
using Syncfusion.XlsIO;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Rapor;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Liste ekranlarının ortak tabanı: arama + Ekle/Düzelt/Sil/Çoğalt + Listele + Çıkış + KLAVYE + EXCEL + PDF + YAZDIR.
/// </summary>
public abstract class BaseListForm<T> : Form where T : class
{
    protected readonly DataGridView Izgara = new();
    /// <summary>
    /// The trimmed text goes into GridSorgu.Arama on every load. Pressing Enter here reloads the
    /// list, and Ctrl+F anywhere on the form moves focus here.
    /// </summary>
    protected readonly TextBox Arama = new() { BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10.5f), Width = 300 };
    /// <summary>
    /// Several things write here: the record summary, the row-limit warning, the minimum-length
    /// hint and errors from the background query.
    /// </summary>
    protected readonly Label Ozet = new();

    /// <summary>
    /// Replaced as a whole on each load, so Kayitlar always reflects the last query and not the
    /// grid filter.
    /// </summary>
    private readonly List<T> _kayitlar = new();
    /// <summary>
    /// Sits between _tablo and the grid. The filter panel filters and sorts through it, and
    /// GorunenKayitlar and the Excel export read rows in its current order.
    /// </summary>
    private readonly BindingSource _bs = new();
    /// <summary>
    /// Rebuilt by GridKur from _kolonlar. Rows are only refilled after that, never re-created.
    /// </summary>
    private DataTable _tablo = new();
    /// <summary>
    /// Filled by Kol while KolonlariKur runs. Its order is the order SatirDegerleri must return
    /// values in.
    /// </summary>
    private readonly List<KolonBilgi> _kolonlar = new();
    private IzgaraFiltrePaneli? _filtrePaneli;
    private Panel? _izgaraDisPanel;
    /// Satırın asıl nesnesini tutan gizli kolon.
    internal const string ObjKolon = "__obj";
    /// Metin kolonlarının sıralama anahtarı kolonuna eklenen son ek.
    internal const string SiralamaAnahtariEk = "__srt";

    /// <summary>
    /// Used for number and date formatting and parsing, with comma as the decimal separator:
    /// "1.234,5" reads as 1234.5.
    /// </summary>
    protected static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    /// Sıralama anahtarı üretilirken tanınan tarih biçimleri.
    internal static readonly string[] TarihBicimleri = { "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy" };
    private int _sqlSorguNo;        // son başlatılan sunucu sorgusunun sayacı
    private string _sonFiltreImza = "";   // son uygulanan filtre (anahtar+değer)
    private string _sonSiralamaImza = "";  // son uygulanan sıralama imzası
    /// <summary>
    /// Starts on the Aktif tab and is sent with every query through GridSorgu.Durum.
    /// </summary>
    private KayitDurum _durum = KayitDurum.Aktif;
    /// <summary>
    /// Filled once by AltBar. Each entry pairs a status with its button and its full color so the
    /// tabs can be repainted.
    /// </summary>
    private readonly List<(KayitDurum d, PosButton b, Color renk)> _durumSekme = new();
    /// <summary>
    /// Only set when SilVar is true. SilButonGuncelle turns it into a restore button on the Silinen
    /// tab.
    /// </summary>
    private PosButton? _silBtn;
    /// <summary>
    /// A field initializer runs before any constructor body, so the permissions are captured once
    /// per form instance.
    /// </summary>
    protected readonly EkranYetki EkranYetkisi = EkranYetkiBaglami.Al();

    private Label _baslikLbl = null!;
    private Panel _baslikPanel = null!;
    private Panel _aracCubuguPanel = null!;
    private Panel _altBarPanel = null!;

    protected abstract string EkranBaslik { get; }

    protected abstract void KolonlariKur();

    /// <summary>
    /// Yenile calls this on the UI thread, but SqlYenileBaslat calls it from a worker thread, so
    /// implementations must not touch controls.
    /// </summary>
    protected abstract IEnumerable<T> Getir(GridSorgu sorgu);

    /// <summary>
    /// Values are matched to columns by position in Kol order. Extra values are ignored and missing
    /// ones leave the cell empty. LogGoster also uses the result to build its caption.
    /// </summary>
    protected abstract object?[] SatirDegerleri(T kayit);

    protected KayitDurum SeciliDurum => _durum;

    // ---- yetki uygulaması -----------------------------------------------------

    protected bool YetkiKontrol(bool yetki, string islem)
    {
        // Returns true when the right is present. Otherwise it shows the warning with the
        // operation name and returns false, so callers can write "if (YetkiKontrol(...)) action".
        if (yetki) return true;
        Mesaj.Goster(this, $"Bu ekranda \"{islem}\" yetkiniz yok.\n\nYetki için yöneticinize başvurun (Kullanıcı Tanımları → ekran yetkileri).", icon: System.Windows.Forms.MessageBoxIcon.Warning);
        return false;
    }

    private void EkleYetkili()
    {
        // Used by both the Ekle button and the Insert key, so the flag and the Yeni right are
        // checked in one place.
        if (EkleVar && YetkiKontrol(EkranYetkisi.Yeni, "Kayıt Ekleme")) YeniEkle();
    }

    // ---- ALT YÜZEY: alt sınıf yalnız override ile bildirir --------------------

    protected virtual bool EkleVar => false;
    /// <summary>
    /// Also governs the grid double-click, which opens the edit only when this is true and the
    /// Duzelt right is granted.
    /// </summary>
    protected virtual bool DuzeltVar => false;

    /// <summary>
    /// On the Silinen tab the same button restores records through GeriAlKaydi instead of calling
    /// SilKaydi.
    /// </summary>
    protected virtual bool SilVar => false;

    /// <summary>
    /// Duplicating is checked against the Yeni right, the same as adding.
    /// </summary>
    protected virtual bool CogaltVar => false;
    protected virtual bool DetayVar => false;
    protected virtual string DetayBaslik => "Detay/Ekstre";

    /// Araç çubuğunda seçili kayıt üzerinde çalışan özel işlem butonları (etiket, eylem).
    protected virtual IEnumerable<(string Ad, Action<T> Eylem)> EkIslemler => Array.Empty<(string, Action<T>)>();

    /// Araç çubuğunda kendi düğmesini alan özel butonlar (etiket, eylem).
    protected virtual IEnumerable<(string Ad, Action<PosButton> Eylem)> EkButonlar => Array.Empty<(string, Action<PosButton>)>();

    /// Hücreyi renklendir (kolon adı + hücre metni).
    protected virtual Color? HucreRengi(string kolonAd, string metin) => null;
    /// Günlük kaynak adı — null ise günlük/belge işlemleri sunulmaz.
    protected virtual string? LogKaynak => null;
    /// Seçili kaydın günlük anahtarı.
    protected virtual int LogKayitId(T kayit) => 0;
    /// Günlük kayıtları için özel okuyucu (null = standart).
    protected virtual Func<string, int, DataTable>? LogOzelOkuyucu => null;

    /// Belge özelliği: araç çubuğunda "Belge" düğmesi (LogKaynak tanımlıysa).
    protected virtual bool BelgeVar => true;

    /// <summary>
    /// The Yazdır button is also disabled when the user lacks the Yazdir right.
    /// </summary>
    protected virtual bool YazdirVar { get; } = true;

    /// <summary>
    /// Excel and PDF both require the Rapor right, both on the button and again at click time.
    /// </summary>
    protected virtual bool ExcelVar => true;

    protected virtual bool PdfVar => false;

    /// Dolu ise PDF için standart liste dökümünün yerine bu belge kullanılır.
    protected virtual PrintDocument? OzelPdfBelge() => null;
    /// <summary>
    /// Passed as the period text to the default PDF document in PdfAktar.
    /// </summary>
    protected virtual string RaporDonem { get; } = "";

    /// Aktif/Pasif/Silinen seçimi sunulsun mu?
    protected virtual bool DurumSekmeleriVar => true;

    protected virtual string AramaIpucu => "Ara…";

    /// En az bu kadar karakter yazılınca arama uygulanır (0 = sınır yok).
    protected virtual int MinAramaUzunluk => 0;

    /// Kullanıcı düzenleri bu anahtarla saklanır.
    protected virtual string IzgaraAnahtar => GetType().Name;

    /// Ekranda gösterilecek en çok kayıt (Ayarlar `GridLimit`).
    protected virtual int IzgaraLimit => Ayarlar.Tam("GridLimit", SqlKolonVar ? 1000 : 5000);

    /// Araç çubuğunun altına yerleşen özel üst çubuk (null = yok).
    protected virtual Control? UstFiltreBar() => null;

    /// <summary>
    /// Each of these receives the record under the current row, after the matching flag and
    /// permission check. SilKaydi is called once for each selected row.
    /// </summary>
    protected virtual void YeniEkle() { }
    protected virtual void Duzenle(T kayit) { }
    protected virtual void SilKaydi(T kayit) { }
    protected virtual void Cogalt(T kayit) { }
    protected virtual void Detay(T kayit) { }

    /// <summary>
    /// Gets every loaded record, not only the filtered ones. TabloDoldur appends the limit warning
    /// after it.
    /// </summary>
    protected virtual string OzetMetni(IReadOnlyList<T> kayitlar) => $"{kayitlar.Count} kayıt";

    /// Seçili satırın asıl nesnesi.
    protected T? SeciliKayit =>
        Izgara.CurrentRow?.DataBoundItem is DataRowView drv ? drv[ObjKolon] as T : null;

    /// İşaretli satırların asıl nesneleri.
    protected IReadOnlyList<T> SeciliKayitlar =>
        Izgara.SelectedRows.Cast<DataGridViewRow>().Select(r => r.DataBoundItem)
            .OfType<DataRowView>().Select(drv => drv[ObjKolon]).OfType<T>().ToList();

    /// Yüklenen tüm kayıtlar.
    protected IReadOnlyList<T> Kayitlar => _kayitlar;

    /// Filtre sonrası görünen kayıtlar.
    protected IReadOnlyList<T> GorunenKayitlar =>
        _bs.Cast<object>().OfType<DataRowView>().Select(drv => drv[ObjKolon]).OfType<T>().ToList();

    /// Satırı kalın yazıyla göster.
    protected virtual bool SatirKalin(T kayit) => false;
    /// Izgaranın sağ tık menüsüne eklenecek işlemler (etiket + eylem).
    protected virtual IEnumerable<(string Ad, Action Eylem)> SagTikEkleri => Array.Empty<(string, Action)>();

    // Kalın yazı tipi her hücre çiziminde yeniden oluşturulmasın.
    private Font? _kalinFont;
    /// Açılışta form, ilk çizim bitene kadar birleşik (composited) çizilir.
    private bool _acilisCizimi = true;

    /// <summary>
    /// Controls docked to the same edge are laid out starting from the last one added. Adding the
    /// header last therefore puts it at the very top, with the toolbar, the optional bar, the
    /// bottom bar and the filling center below it. These builders run inside the base constructor,
    /// before the derived constructor body, so the overrides they read are fixed at that point.
    /// </summary>
    protected BaseListForm()
    {
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(900, 560);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10f);
        // Lets OnKeyDown see the shortcuts while the grid or the search box has focus.
        KeyPreview = true;
        Controls.Add(Merkez());
        Controls.Add(AltBar());
        // Added before the toolbar, so it docks just below the toolbar.
        if (UstFiltreBar() is { } ust) { ust.Dock = DockStyle.Top; Controls.Add(ust); }
        Controls.Add(AracCubugu());
        Controls.Add(Baslik());  // en üstte
        // Ekran kapanırken filtre düzeni saklanır.
        FormClosing += (_, _) => _filtrePaneli?.DuzenKaydet();
    }

    protected Panel? BaslikPaneli => _baslikPanel;

    protected override CreateParams CreateParams
    {
        get
        {
            // Read when the window handle is created, and again when UpdateStyles runs in
            // AcilisCiziminiBitir.
            var cp = base.CreateParams;
            if (_acilisCizimi) cp.ExStyle |= 0x2000000;  // WS_EX_COMPOSITED
            return cp;
        }
    }

    /// <summary>
    /// The WinForms Timer ticks on the UI thread, so the flag can be changed there directly.
    /// </summary>
    private void AcilisCiziminiBitir()
    {
        // Açılıştan kısa süre sonra birleşik çizim kapatılır.
        var t = new System.Windows.Forms.Timer { Interval = 400 };
        t.Tick += (_, _) =>
        {
            t.Stop();
            t.Dispose();
            // The form may already be closed when the tick arrives, and the flag is only cleared
            // once.
            if (IsDisposed || !_acilisCizimi) return;
            _acilisCizimi = false;
            // Makes the window read CreateParams again, this time without the composited style, so
            // later repaints are drawn normally. Failures are ignored.
            try { base.UpdateStyles(); } catch { }
        };
        t.Start();
    }

    /// <summary>
    /// The order matters here. KolonlariKur must fill _kolonlar before GridKur builds the table and
    /// grid from it, and Yenile needs both.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        AcilisCiziminiBitir();
        Text = $"CyvoDor — {EkranBaslik}";
        _baslikLbl.Text = EkranBaslik;
        UiTema.Ipucu(Arama, AramaIpucu);
        KolonlariKur();
        GridKur();
        Yenile();
    }

    // ---- Başlık: solda ekran adı, sağda Kapat ---------------------------------

    protected Panel AracCubuguPaneli => _aracCubuguPanel;

    private Panel Baslik()
    {
        // Keeps the header panel and its label in fields so OnLoad can set the title and derived
        // forms can reach the panel.
        var panel = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTema.Marka };
        _baslikPanel = panel;
        _baslikLbl = new Label
        {
            Text = "",
            ForeColor = Color.White,
            AutoSize = true,
            Font = new Font("Segoe UI", 14f, FontStyle.Bold),
            Location = new Point(16, 12)
        };
        panel.Controls.Add(_baslikLbl);

        var kapat = new PosButton { Text = "&Kapat", GosterKisayol = true, Renk = UiTema.Karistir(UiTema.Marka, Color.White, 0.14f), Size = new Size(90, 34), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        kapat.Click += (_, _) => Close();
        panel.Controls.Add(kapat);
        // 106 is the button's 90-pixel width plus a 16-pixel right margin, recomputed whenever the
        // panel is resized.
        panel.Resize += (_, _) => kapat.Location = new Point(panel.Width - 106, 8);
        // Initial placement, before any Resize event has fired.
        kapat.Location = new Point(panel.Width - 106, 8);
        return panel;
    }

    // ---- Araç çubuğu: arama + Ekle/Düzelt/Sil/Çoğalt/Listele/Yazdır/PDF/Excel/Çıkış ---------

    private Panel AracCubugu()
    {
        // Left side holds the search label and box. The button row fills the rest, in a fixed
        // order that ends with Listele and the output buttons.
        var cubuk = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = UiTema.Panel, Padding = new Padding(12, 10, 12, 10) };
        _aracCubuguPanel = cubuk;
        var solGrup = new Panel { Dock = DockStyle.Left, Width = 330, BackColor = UiTema.Panel };
        var aramaEtiket = new Label { Text = "Ara:", AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Location = new Point(4, 9) };
        Arama.SetBounds(40, 4, 286, 26);
        // The Enter key is suppressed so the single-line box does not also handle it, and the list
        // is reloaded instead.
        Arama.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; e.SuppressKeyPress = true; Yenile(); } };

        // Disables the button when the right is missing. Click handlers still check the right
        // again through YetkiKontrol.
        PosButton Y(PosButton r, bool yetki) { r.Enabled = yetki; return r; }

        solGrup.Controls.Add(Arama);
        solGrup.Controls.Add(aramaEtiket);

        var butonlar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = UiTema.Panel };
        if (EkleVar) butonlar.Controls.Add(Y(BtnSerit("&Ekle", UiTema.Basari, UiTema.BasariKoyu, (_, _) => EkleYetkili()), EkranYetkisi.Yeni));
        if (DuzeltVar) butonlar.Controls.Add(Y(BtnSerit("&Düzelt", Color.FromArgb(217, 119, 6), Color.FromArgb(146, 64, 14), (_, _) => DuzeltSecili()), EkranYetkisi.Duzelt));
        if (CogaltVar) butonlar.Controls.Add(Y(BtnSerit("Çoğ&alt", Color.FromArgb(13, 148, 136), Color.FromArgb(15, 118, 110), (_, _) => CogaltSecili()), EkranYetkisi.Yeni));
        if (SilVar)
        {
            _silBtn = Y(BtnSerit("&Sil", UiTema.Tehlike, UiTema.TehlikeKoyu, (_, _) => SilSecili()), EkranYetkisi.Sil);
            butonlar.Controls.Add(_silBtn);
        }
        // With the default caption the mnemonic is placed on "t". A custom caption gets "&" in
        // front, so its first letter becomes the shortcut.
        if (DetayVar)
            butonlar.Controls.Add(BtnSerit(DetayBaslik == "Detay/Ekstre" ? "De&tay/Ekstre" : "&" + DetayBaslik, Color.FromArgb(71, 85, 105), Color.FromArgb(51, 65, 85), (_, _) => DetaySecili(), 108));
        // Needs both the flag and a LogKaynak, because BelgeSecili uses the log source and
        // LogKayitId.
        if (BelgeVar && LogKaynak is not null)
            butonlar.Controls.Add(BtnSerit("&Belge", Color.FromArgb(8, 145, 178), Color.FromArgb(14, 116, 144), (_, _) => BelgeSecili()));
        foreach (var (ad, islem) in EkIslemler)
        {
            var e = islem;
            // Each extra action runs on the current record through IslemSecili, which asks the
            // user to select a row if none is current.
            butonlar.Controls.Add(BtnSerit(ad, Color.FromArgb(37, 99, 235), Color.FromArgb(29, 78, 216), (_, _) => IslemSecili(true, e), 96));
        }
        foreach (var (ad, eylem) in EkButonlar)
        {
            var e = eylem;
            // The real handler is attached after the button exists, so the action receives the
            // button instance itself.
            var btn = BtnSerit(ad, Color.FromArgb(217, 119, 6), Color.FromArgb(146, 64, 14), (_, _) => { }, 124);
            btn.Click += (_, _) => e(btn);
            butonlar.Controls.Add(btn);
        }
        // Always present, whatever flags or rights are set.
        butonlar.Controls.Add(BtnSerit("&Listele", UiTema.Vurgu, UiTema.VurguKoyu, (_, _) => Yenile(), 96));
        if (YazdirVar) butonlar.Controls.Add(Y(BtnSerit("&Yazdır", UiTema.GriButon, null, (_, _) => { if (YetkiKontrol(EkranYetkisi.Yazdir, "Yazdırma")) Yazdir(); }), EkranYetkisi.Yazdir));
        if (PdfVar) butonlar.Controls.Add(Y(BtnSerit("&PDF", UiTema.Tehlike, UiTema.TehlikeKoyu, (_, _) => { if (YetkiKontrol(EkranYetkisi.Rapor, "Rapor Alma")) PdfAktar(); }), EkranYetkisi.Rapor));
        if (ExcelVar) butonlar.Controls.Add(Y(BtnSerit("E&xcel", UiTema.GriButon, null, (_, _) => { if (YetkiKontrol(EkranYetkisi.Rapor, "Rapor Alma")) ExcelAktar(); }), EkranYetkisi.Rapor));
        butonlar.Controls.Add(BtnSerit("&Çıkış", UiTema.GriButon, null, (_, _) => Close()));

        // The button row is added before the left group, so the left group takes the left edge and
        // the button row fills what remains.
        cubuk.Controls.Add(butonlar);
        cubuk.Controls.Add(solGrup);
        return cubuk;
    }

    // ---- Merkez: ızgara ------------------------------------------------------

    private Panel Merkez()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Arkaplan, Padding = new Padding(14, 10, 14, 6) };
        Izgara.Dock = DockStyle.Fill;
        // A double-click edits only when editing is offered and permitted, without showing the
        // permission warning.
        Izgara.CellDoubleClick += (_, _) => { if (DuzeltVar && EkranYetkisi.Duzelt) DuzeltSecili(); };
        // Soldaki boşluk filtre paneline ayrılır.
        var izgaraPanel = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(26, 0, 0, 0) };
        izgaraPanel.Controls.Add(Izgara);
        panel.Controls.Add(izgaraPanel);
        // Kept so GridKur can add the filter panel next to the grid panel later.
        _izgaraDisPanel = panel;
        return panel;
    }

    // ---- Alt bar: durum + özet -----------------------------------------------

    protected Panel AltBarPaneli => _altBarPanel;

    private Panel AltBar()
    {
        // Only shows the status tabs when DurumSekmeleriVar is true. In that case the summary sits
        // on the right and the tab strip fills the rest.
        var panel = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = UiTema.Panel, Padding = new Padding(14, 7, 14, 8) };
        _altBarPanel = panel;
        Ozet.ForeColor = UiTema.MetinSoluk;
        Ozet.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);

        if (DurumSekmeleriVar)
        {
            var strip = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = UiTema.Panel };
            void DurumBuild(KayitDurum d, string metin, Color renk)
            {
                var b = new PosButton
                {
                    Text = metin,
                    Yaricap = 16,
                    Size = new Size(110, 32),
                    Margin = new Padding(0, 0, 8, 0),
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
                };
                b.Click += (_, _) => DurumSec(d);
                _durumSekme.Add((d, b, renk));
                strip.Controls.Add(b);
            }
            DurumBuild(KayitDurum.Aktif, "Aktif", UiTema.Basari);
            DurumBuild(KayitDurum.Pasif, "Pasif", UiTema.Uyari);
            DurumBuild(KayitDurum.Silinen, "Silinen", UiTema.Tehlike);
            panel.Controls.Add(strip);
            // Added after the strip, so it docks right first and the strip fills the space to its
            // left.
            Ozet.Dock = DockStyle.Right;
            Ozet.Width = 360;
            Ozet.TextAlign = ContentAlignment.MiddleRight;
            panel.Controls.Add(Ozet);
            // Paints the initial Aktif selection before the form is shown.
            DurumSekmeStil();
        }
        else
        {
            // Durum seçimi olmayan ekran — yalnız özet.
            Ozet.Dock = DockStyle.Fill;
            Ozet.TextAlign = ContentAlignment.MiddleLeft;
            panel.Controls.Add(Ozet);
        }
        return panel;
    }

    private void DurumSec(KayitDurum d)
    {
        // Clicking the tab that is already selected does nothing, so it causes no extra reload.
        if (_durum == d) return;
        _durum = d;
        // Repaints the tabs, relabels the delete button for the new status, and reloads the list
        // with that status.
        DurumSekmeStil();
        SilButonGuncelle();
        Yenile();
    }

    private void SilButonGuncelle()
    {
        if (_silBtn is null) return;
        bool silinen = _durum == KayitDurum.Silinen;
        // On the Silinen tab the button becomes "Geri Al" in success colors. It switches back to
        // "Sil" in danger colors on any other tab.
        _silBtn.Text = silinen ? "Geri Al" : "Sil";
        _silBtn.Renk = silinen ? UiTema.Basari : UiTema.Tehlike;
        _silBtn.RenkAlt = silinen ? UiTema.BasariKoyu : UiTema.TehlikeKoyu;
    }

    private void DurumSekmeStil() => DurumSekmeStil(_durumSekme, _durum);

    /// Durum sekmelerini boyar: seçili sekme dolu renkte, diğerleri soluk (gruplu rapor tabanı da kullanır).
    internal static void DurumSekmeStil(List<(KayitDurum d, PosButton b, Color renk)> _durumSekme, KayitDurum _durum)
    {
        // The selected tab uses its full color with a lower color darkened by 22 and white text.
        // The other tabs use the color mixed toward white by 0.84, with text darkened by 40.
        foreach (var (d, b, renk) in _durumSekme)
        {
            bool aktif = d == _durum;
            b.Renk = aktif ? renk : UiTema.Karistir(renk, Color.White, 0.84f);
            b.RenkAlt = aktif ? UiTema.Koyult(renk, 22) : null;
            b.UstMetin = aktif ? Color.White : UiTema.Koyult(renk, 40);
        }
    }

    // ---- Izgara kolon/liste kurulumu -----------------------------------------

    /// Alt sınıflar `KolonlariKur` içinde çağırır. `fmt` verilen kolon sayısaldır;
    /// `sqlAlan` verilmişse kolon filtresi sunucuda bu alan üzerinden uygulanır.
    protected void Kol(string ad, string baslik, int agirlik, DataGridViewContentAlignment hiz = DataGridViewContentAlignment.MiddleLeft, string? fmt = null, string? sqlAlan = null, bool varsayilanGizli = false) =>
        _kolonlar.Add(new KolonBilgi(ad, baslik, agirlik, hiz, fmt, fmt is not null, sqlAlan, varsayilanGizli));

    /// Bu ekranda sunucu taraflı filtre var mı (kolon SQL eşlemesi varsa)?
    private bool SqlKolonVar => _kolonlar.Any(k => k.SqlAlan is not null);

    /// <summary>
    /// Builds the table, grid columns, cell formatting, context menu and filter panel in that
    /// order. It runs once from OnLoad, after KolonlariKur.
    /// </summary>
    private void GridKur()
    {
        _tablo = new DataTable();
        foreach (var k in _kolonlar)
        {
            // Text column Kod and formatted column Tutar produce the table columns Kod, Kod__srt
            // and Tutar, followed by __obj.
            _tablo.Columns.Add(k.Ad, k.Sayisal ? typeof(decimal) : typeof(string));
            if (!k.Sayisal) _tablo.Columns.Add(k.Ad + SiralamaAnahtariEk, typeof(string));
        }
        // Holds the record object itself, which is how SeciliKayit, SeciliKayitlar and
        // GorunenKayitlar get back to T.
        _tablo.Columns.Add(ObjKolon, typeof(object));

        _bs.DataSource = _tablo;
        // Only the declared columns get grid columns, so the sort-key and object columns stay
        // hidden.
        Izgara.AutoGenerateColumns = false;
        foreach (var k in _kolonlar)
        {
            var c = new DataGridViewTextBoxColumn
            {
                Name = k.Ad,
                DataPropertyName = k.Ad,
                HeaderText = k.Baslik,
                SortMode = DataGridViewColumnSortMode.Programmatic
            };
            // Numeric cells are formatted with the column's Fmt, or N2 if it has none, using the
            // Turkish culture.
            if (k.Sayisal) { c.DefaultCellStyle.Format = k.Fmt ?? "N2"; c.DefaultCellStyle.FormatProvider = Tr; }
            // Top and bottom alignments are mapped to the middle row. Only the horizontal part of
            // Hiz is kept.
            c.DefaultCellStyle.Alignment = k.Hiz switch
            {
                DataGridViewContentAlignment.MiddleRight or DataGridViewContentAlignment.TopRight or DataGridViewContentAlignment.BottomRight => DataGridViewContentAlignment.MiddleRight,
                DataGridViewContentAlignment.MiddleCenter or DataGridViewContentAlignment.TopCenter or DataGridViewContentAlignment.BottomCenter => DataGridViewContentAlignment.MiddleCenter,
                _ => DataGridViewContentAlignment.MiddleLeft
            };
            // A column hidden by default is also left out of the Excel export while it stays
            // hidden.
            if (k.VarsayilanGizli) c.Visible = false;
            Izgara.Columns.Add(c);
        }
        Izgara.DataSource = _bs;
        Izgara.ReadOnly = true;
        Izgara.AllowUserToAddRows = false;
        Izgara.AllowUserToDeleteRows = false;
        Izgara.AllowUserToResizeRows = false;
        Izgara.RowHeadersVisible = false;
        Izgara.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        Izgara.MultiSelect = true; // çoklu sil için birden çok satır
        // Users can reorder columns on screen. The Excel export and printing still follow the
        // order in _kolonlar.
        Izgara.AllowUserToOrderColumns = true;
        GridStil();
        Izgara.CellFormatting += (_, e) =>
        {
            // Header cells have negative indexes and are skipped.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (Izgara.Rows[e.RowIndex].DataBoundItem is DataRowView drv
                && drv[ObjKolon] is T o && SatirKalin(o))
            {
                // One bold font is created lazily and reused for every bold cell.
                e.CellStyle.Font = _kalinFont ??= new Font(Izgara.DefaultCellStyle.Font ?? Izgara.Font, FontStyle.Bold);
            }
            if (e.Value is null) return;
            // The raw value reaches HucreRengi before display formatting is applied, so a decimal
            // 12.5 arrives as "12,5", not in the column's N2 form.
            var renk = HucreRengi(Izgara.Columns[e.ColumnIndex].Name, Convert.ToString(e.Value, Tr) ?? "");
            if (renk.HasValue) e.CellStyle.ForeColor = renk.Value;
        };
        // A context menu is built only when there are extra right-click items or a log source.
        var sagTik = SagTikEkleri.ToList();
        if (LogKaynak is not null || sagTik.Count > 0)
        {
            var menu = new ContextMenuStrip { Font = new Font("Segoe UI", 9.5f) };
            foreach (var (ad, eylem) in sagTik)
            {
                var a = eylem;
                menu.Items.Add(ad, null, (_, _) => a());
            }
            if (LogKaynak is not null)
            {
                // The separator only appears when extra items come before the log entry.
                if (sagTik.Count > 0) menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add("Log Kaydını Göster", null, (_, _) => LogGoster());
            }
            Izgara.ContextMenuStrip = menu;
            // Sağ tık o satırı da seçsin.
            Izgara.CellMouseDown += (_, e) =>
            {
                // A right-click on a row outside the selection selects only that row. It also
                // moves the current cell into that row, in the first visible column by display
                // order. Menu actions read SeciliKayit from CurrentRow, so this keeps them on the
                // clicked row. Right-clicking inside an existing multi-row selection keeps the
                // selection.
                if (e.Button != MouseButtons.Right || e.RowIndex < 0) return;
                if (!Izgara.Rows[e.RowIndex].Selected)
                {
                    Izgara.ClearSelection();
                    Izgara.Rows[e.RowIndex].Selected = true;
                    var sonGorunen = Izgara.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).FirstOrDefault();
                    if (sonGorunen is not null) Izgara.CurrentCell = Izgara.Rows[e.RowIndex].Cells[sonGorunen.Index];
                }
            };
        }
        // The panel receives each column's server field, whether it is numeric, whether it is
        // right-aligned, and for text columns the name of its sort-key column. It stores its
        // layout under IzgaraAnahtar.
        _filtrePaneli = new IzgaraFiltrePaneli(Izgara, _bs,
            _kolonlar.Select(kb => new IzgaraFiltrePaneli.Kolon(kb.Ad, kb.SqlAlan, kb.Sayisal, kb.Hiz is DataGridViewContentAlignment.MiddleRight or DataGridViewContentAlignment.TopRight or DataGridViewContentAlignment.BottomRight, kb.Sayisal ? null : kb.Ad + SiralamaAnahtariEk)).ToList(),
            IzgaraAnahtar, true);
        _izgaraDisPanel!.Controls.Add(_filtrePaneli.Panel);
        // Only screens with server-mapped columns react to filter panel changes with a server
        // query.
        if (SqlKolonVar) _filtrePaneli.SqlDegisti += SqlYenileBaslat;
    }

    private void GridStil()
    {
        // The shared grid theme is applied first, and the lines below override parts of it.
        UiTema.IzgaraTema(Izgara);
        Izgara.BorderStyle = BorderStyle.None;
        Izgara.EnableHeadersVisualStyles = false;
        Izgara.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        Izgara.RowTemplate.Height = 26;
    }

    // ---- Yenile: LİSTELE ------------------------------------------------------

    public void Yenile()
    {
        // With MinAramaUzunluk 3, typing "ab" shows a hint and skips the query. An empty box
        // always loads the list.
        var aramaMetin = Arama.Text.Trim();
        if (MinAramaUzunluk > 0 && aramaMetin.Length > 0 && aramaMetin.Length < MinAramaUzunluk)
        {
            Ozet.Text = $"Arama için en az {MinAramaUzunluk} karakter yazın.";
            return;
        }
        try
        {
            UseWaitCursor = true;
            _sqlSorguNo++; // süren sunucu sorgusunun sonucu artık uygulanmaz
            string filtreSql = "", siralamaSql = "", imza = "";
            IReadOnlyList<(string Ad, object Deger)> parametreler = Array.Empty<(string, object)>();
            // Without server-mapped columns the filter, sort and signature stay empty, and
            // filtering happens only in the grid.
            if (SqlKolonVar)
                (filtreSql, parametreler, siralamaSql, imza) = SqlSorguKur();
            var sorgu = new GridSorgu
            {
                Durum = SeciliDurum,
                Arama = aramaMetin,
                Limit = IzgaraLimit,
                FiltreSql = filtreSql,
                Parametreler = parametreler,
                SiralamaSql = siralamaSql
            };
            // Runs on the UI thread. Any exception is reported in a message box, and the previous
            // rows stay in place.
            TabloDoldur(Getir(sorgu).ToList());
            // Stores the filter and sort signatures so SqlYenileBaslat can skip a query that would
            // return the same rows.
            _sonFiltreImza = imza;
            _sonSiralamaImza = siralamaSql;
        }
        catch (Exception ex)
        {
            Mesaj.Goster(this, $"Liste alınamadı:\n{ex.Message}", icon: MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    /// Filtre panelinden WHERE parçası, parametreler, sıralama ve bunların imzası.
    private (string Sql, IReadOnlyList<(string Ad, object Deger)> Parametreler, string Siralama, string Imza) SqlSorguKur()
    {
        string sql = "";
        var parametreler = new List<(string Ad, object Deger)>();
        if (_filtrePaneli is not null)
            (sql, parametreler) = _filtrePaneli.SqlFiltre();
        string siral = _filtrePaneli?.SqlSiralama() ?? "";
        // A fragment F with parameter values 5 and "ab" gives the signature "F‖5‖ab". Parameter
        // names are not part of it, and numbers are written in the Turkish format.
        string imza = sql + "‖" + string.Join("‖", parametreler.Select(p => Convert.ToString(p.Deger, Tr)));
        return (sql, parametreler, siral, imza);
    }

    /// Tabloyu doldurur; metin kolonlarına sıralama anahtarı da yazılır (gruplu rapor tabanı da kullanır).
    internal static void TabloDoldur(List<T> liste, List<T> _kayitlar, DataTable _tablo, List<KolonBilgi> _kolonlar, Func<T, object?[]> SatirDegerleri, Func<object?, object> SiralamaAnahtariUret)
    {
        _kayitlar.Clear();
        _kayitlar.AddRange(liste);
        // Pauses notifications and constraint checks while the rows are replaced, then EndLoadData
        // turns them back on.
        _tablo.BeginLoadData();
        _tablo.Rows.Clear();
        foreach (var kayit in _kayitlar)
        {
            var deger = SatirDegerleri(kayit);
            var row = _tablo.NewRow();
            // Stops at the shorter of the columns and the returned values. With three columns and
            // two values, the third cell and its sort key stay null.
            for (int i = 0; i < _kolonlar.Count && i < deger.Length; i++)
            {
                var k = _kolonlar[i];
                // A null value is stored as DBNull, which the grid and the exports show as empty.
                row[k.Ad] = deger[i] ?? (object)DBNull.Value;
                // A sort key is written only for text columns, because numeric columns already
                // sort as decimals.
                if (!k.Sayisal) row[k.Ad + SiralamaAnahtariEk] = SiralamaAnahtariUret(deger[i]);
            }
            row[ObjKolon] = kayit;
            _tablo.Rows.Add(row);
        }
        _tablo.EndLoadData();
    }

    private void TabloDoldur(List<T> liste)
    {
        TabloDoldur(liste, _kayitlar, _tablo, _kolonlar, SatirDegerleri, SiralamaAnahtariUret);
        // With a limit of 1000 and 1000 rows loaded, the summary gets a warning. The wording
        // depends on whether column filters search the server or only the loaded rows.
        Ozet.Text = OzetMetni(_kayitlar) + (_kayitlar.Count >= IzgaraLimit
            ? (SqlKolonVar ? $"   ·   (!) ilk {IzgaraLimit} kayıt — kolon filtresine yazın: tümü SUNUCUDA aranır" : $"   ·   (!) ilk {IzgaraLimit} — kolon filtresi yalnız bunlarda arar; tümü için üstteki Ara'yı kullan")
            : "");
    }

    /// Sıralama anahtarı: tarih → yyyy-MM-dd HH:mm:ss, sayı → sabit genişlikli metin, diğerleri olduğu gibi.
    private static object SiralamaAnahtariUret(object? deger)
    {
        // Strings are used as they are. Null and DBNull become empty text, and any other value is
        // converted with ToString.
        string metin = deger as string ?? (deger is null || deger is DBNull ? "" : deger.ToString() ?? "");
        if (metin.Length == 0) return metin;
        // A value in one of the accepted date formats is rewritten as year-month-day, so sorting
        // the text also sorts the dates in time order.
        if (DateTime.TryParseExact(metin, TarihBicimleri, Tr, System.Globalization.DateTimeStyles.None, out var tarih))
            return tarih.ToString("yyyy-MM-dd HH:mm:ss");
        // Adding 10^18 makes the value positive, and the fixed 19.6 digit pattern lets text order
        // match numeric order. 12,5 becomes "1000000000000000012.500000" and -3 becomes
        // "0999999999999999997.000000", so -3 sorts first. Text such as "00123" that parses as a
        // number is keyed as a number too.
        if (decimal.TryParse(metin, System.Globalization.NumberStyles.Number, Tr, out var sayi))
            return (sayi + 1_000_000_000_000_000m).ToString("0000000000000000000.000000", System.Globalization.CultureInfo.InvariantCulture);
        // Any other text is used as its own sort key.
        return metin;
    }

    /// Kolon filtresi/sıralaması değişince sorguyu arka planda sunucuda yeniden çalıştırır.
    private void SqlYenileBaslat()
    {
        // Runs when the filter panel raises SqlDegisti.
        var (sql, p, kural, imza) = SqlSorguKur();
        // The query is skipped when the filter is unchanged and either the sort is unchanged or
        // fewer than the limit were loaded. With a limit of 1000 and 640 rows loaded, a sort
        // change is handled in the grid. With exactly 1000 rows loaded, the server must reorder,
        // because a different order can mean a different set of the first 1000.
        if (imza == _sonFiltreImza && (kural == _sonSiralamaImza || _kayitlar.Count < IzgaraLimit)) { _sonSiralamaImza = kural; return; }
        var sorgu = new GridSorgu
        {
            Durum = SeciliDurum,
            Arama = Arama.Text.Trim(),
            Limit = IzgaraLimit,
            FiltreSql = sql,
            Parametreler = p,
            SiralamaSql = kural
        };
        // Each query takes a new number, and Yenile also increments it, so only the latest query's
        // result is applied.
        int no = ++_sqlSorguNo;
        // Getir runs on a worker thread. The result goes back to the UI thread through
        // BeginInvoke.
        Task.Run(() =>
        {
            try
            {
                var liste = Getir(sorgu).ToList();
                // Skips marshaling back if the form was closed while the query ran.
                if (IsDisposed) return;
                BeginInvoke(() =>
                {
                    if (no != _sqlSorguNo || IsDisposed) return; // daha yeni bir sorgu başlatıldı
                    TabloDoldur(liste);
                    _sonFiltreImza = imza;
                    _sonSiralamaImza = kural;
                });
            }
            catch (Exception ex)
            {
                try
                {
                    // The error is shown only if this query is still the latest one.
                    BeginInvoke(() => { if (no == _sqlSorguNo) Ozet.Text = $"Sunucu araması başarısız: {ex.Message}"; });
                }
                catch { /* form kapanmış olabilir */ }
            }
        });
    }

    // ---- Komutlar -------------------------------------------------------------

    private void DuzeltSecili()
    {
        // Needs the flag and the Duzelt right, and then a current row.
        if (DuzeltVar && YetkiKontrol(EkranYetkisi.Duzelt, "Düzeltme")) IslemSecili(true, Duzenle);
    }

    private void SilSecili()
    {
        if (!SilVar) return;
        // The right checked is always Sil. The warning names it as restoring on the Silinen tab
        // and as deleting on the other tabs.
        if (!YetkiKontrol(EkranYetkisi.Sil, _durum == KayitDurum.Silinen ? "Geri Alma" : "Silme")) return;
        var liste = SeciliKayitlar;
        // Works from the selected rows rather than the current row, so several records can be
        // handled at once.
        if (liste.Count == 0) { Mesaj.Goster(this, "Önce bir kayıt seçin.", icon: MessageBoxIcon.Information); return; }
        // On the Silinen tab each selected record goes to GeriAlKaydi, so confirmation and reload
        // happen once per record.
        var islem = _durum == KayitDurum.Silinen ? (Action<T>)GeriAlKaydi : SilKaydi;
        foreach (var k in liste) islem(k); // her işaretli kayıt için
    }

    private void CogaltSecili()
    {
        // Duplicating checks the Yeni right, like adding.
        if (CogaltVar && YetkiKontrol(EkranYetkisi.Yeni, "Kayıt Ekleme")) IslemSecili(true, Cogalt);
    }

    /// <summary>
    /// Detail checks only its flag, with no permission check.
    /// </summary>
    private void DetaySecili() => IslemSecili(DetayVar, Detay);

    /// <summary>
    /// Opens the document dialog for the log source and record key, with a caption such as "kaynak
    /// #42".
    /// </summary>
    private void BelgeSecili() => IslemSecili(BelgeVar, k => { if (LogKaynak is string kaynak) { int id = LogKayitId(k); BelgeDialog.Goster(this, kaynak, id, $"{kaynak} #{id}"); } });

    /// Silinen kaydı geri almak için tablo ve anahtar kolonu (null = tanımlı değil).
    protected virtual (string Tablo, string Anahtar)? GeriAlHedef => null;
    protected virtual void GeriAlKaydi(T kayit)
    {
        // Needs a table and key from GeriAlHedef, full authority in the session, a positive key
        // and the user's confirmation, in that order.
        if (GeriAlHedef is not (var tablo, var anahtar)) { Bilgi("Bu ekranda geri alma tanımlı değil."); return; }
        if (!Oturum.Yetki.TamYetki) { Mesaj.Goster(this, "Geri alma yetkiniz yok (tam yetki gerekir).", icon: MessageBoxIcon.Warning); return; }
        int id = LogKayitId(kayit);
        if (id <= 0) { Bilgi("Kaydın anahtarı okunamadı."); return; }
        if (Mesaj.Goster(this, "Silinen kayıt GERİ ALINSIN mı?\n(SIL=0 — kayıt Aktif listeye döner.)", botonlar: MessageBoxButtons.YesNo, icon: MessageBoxIcon.Question) != DialogResult.Yes) return;
        try
        {
            // Clears the SIL flag only for the row with this key that belongs to the session's
            // firm. It then writes a log entry and reloads the list.
            SpHelper.SorguCalistir($"UPDATE {tablo} SET SIL=0 WHERE {anahtar}=@ID AND FIRMAID=@FIRMAID", ("@ID", id), ("@FIRMAID", Oturum.Kullanici.FirmaId));
            LogServis.Ekle(tablo, id, "Kayıt geri alındı (SIL=0)");
            Yenile();
        }
        catch (Exception ex) { Mesaj.Goster(this, $"Geri alınamadı:\n{ex.Message}", icon: MessageBoxIcon.Error); }
    }

    // ---- LOG GÖSTER (seçili ızgara kaydı) -------------------------------------
    private void LogGoster()
    {
        // Works on the current row only, because the log dialog shows one record.
        T? k = SeciliKayit;
        if (k is null) { Bilgi("Önce bir kayıt seçin."); return; }
        int id = LogKayitId(k);
        if (LogKaynak is null || id <= 0) { Bilgi("Bu kaydın günlük anahtarı yok."); return; }
        var degerler = SatirDegerleri(k);
        // The caption is the first two non-blank values joined by " — ". Values "", "K-01",
        // "Merkez" give "K-01 — Merkez".
        string ozet = string.Join(" — ", degerler.Select(d => Convert.ToString(d) ?? "").Where(s => s.Trim().Length > 0).Take(2));
        LogGosterDialog.Goster(this, LogKaynak, id, ozet, LogOzelOkuyucu);
    }

    private void IslemSecili(bool acik, Action<T> islem)
    {
        // A false flag exits without any message. A missing current row shows a prompt to select
        // one.
        if (!acik) return;
        var k = SeciliKayit;
        if (k is null) { Mesaj.Goster(this, "Önce bir kayıt seçin.", icon: MessageBoxIcon.Information); return; }
        islem(k);
    }

    // ---- Klavye: ESC/Kapat · INS/Ekle · F5/Listele · CTRL+F/Arama ----------------
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Escape closes the form and F5 reloads. Insert adds only when adding is offered, and
        // Ctrl+F selects the search text. Any other key goes to the base handler.
        switch (e.KeyCode)
        {
            case Keys.Escape:
                e.Handled = true;
                Close();
                break;
            case Keys.F5:
                e.Handled = true;
                Yenile();
                break;
            case Keys.Insert:
                if (EkleVar) { e.Handled = true; EkleYetkili(); }
                else base.OnKeyDown(e);
                break;
            case Keys.F:
                if (e.Control)
                {
                    e.Handled = true;
                    Arama.Focus();
                    Arama.SelectAll();
                }
                else base.OnKeyDown(e);
                break;
            default:
                base.OnKeyDown(e);
                break;
        }
    }

    // ---- YAZDIR ---------------------------------------------------------------

    /// Alt sınıf kendi yazdırmasını yaptıysa true döner; standart yazdırma atlanır.
    protected virtual bool YazdirOzel() => false;

    /// <summary>
    /// A derived class can take over printing through YazdirOzel. Otherwise an empty list stops
    /// with a message before the template dialog opens.
    /// </summary>
    private void Yazdir()
    {
        if (YazdirOzel()) return;
        if (_tablo.Rows.Count == 0) { Bilgi("Yazdırılacak kayıt yok."); return; }
        var kaynak = RaporKaynak();
        var (ok, sablon) = SablonSecDialog.Sec(this, kaynak, SablonTuru.Liste, true, null);  // liste şablon
        if (!ok) return;
        // Confirming the dialog without picking a template prints the plain list through
        // StandartYazdir.
        if (sablon is null) { StandartYazdir(); return; }   // şablonsuz standart döküm
        try
        {
            // The template document is disposed once the print call returns.
            using var doc = RaporMotor.ListeDoc(sablon, kaynak);
            RaporMotor.YazdirSecerek(this, doc);
        }
        catch (Exception ex) { Mesaj.Goster(this, $"Yazdırılamadı:\n{ex.Message}", icon: MessageBoxIcon.Error); }
    }

    /// Alt sınıfın kendi veri kaynağını, varsayılan şablon üreticisiyle yazdırır.
    protected void BelgeYazdir(RaporVeriKaynak kaynak, Func<RaporVeriKaynak, RaporSablon> varsayilanUretici)
    {
        // Used by derived classes for their own data. Confirming without a template does nothing
        // here.
        var (ok, sablon) = SablonSecDialog.Sec(this, kaynak, SablonTuru.Liste, false, varsayilanUretici);
        if (!ok || sablon is null) return;
        try { using var doc = RaporMotor.ListeDoc(sablon, kaynak); RaporMotor.YazdirSecerek(this, doc); }
        catch (Exception ex) { Mesaj.Goster(this, "Yazdırılamadı:\n" + ex.Message, icon: MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Passes the whole table, including the sort-key and object columns. Alanlar lists only the
    /// declared columns, with their weights and formats.
    /// </summary>
    private RaporVeriKaynak RaporKaynak() => new()
    {
        Anahtar = IzgaraAnahtar,
        Baslik = EkranBaslik,
        Tablo = _tablo,
        Alanlar = _kolonlar.Select(k => new RaporAlan { Ad = k.Ad, Baslik = k.Baslik, Sayisal = k.Sayisal, Fmt = k.Fmt, Agirlik = k.Agirlik }).ToList()
    };

    /// Ekrandaki liste PDF olarak kaydedilir (Microsoft Print to PDF); yazıcı yoksa önizleme açılır.
    private void PdfAktar()
    {
        // An empty list stops before the save dialog opens. The suggested name only swaps spaces
        // for underscores and adds the time.
        if (_tablo.Rows.Count == 0) { Bilgi("PDF için kayıt yok."); return; }
        using var sfd = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = EkranBaslik.Replace(' ', '_') + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".pdf" };
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var sayisal = _kolonlar.Where(k => k.Sayisal).Select(k => k.Ad).ToArray();
            // A document from OzelPdfBelge replaces the standard list document when one is given.
            using var doc = OzelPdfBelge() ?? EkstreRapor.Belge(EkranBaslik, "", RaporDonem, RaporKaynak(), sayisal);
            // If saving the PDF fails, a new document is built and opened in preview instead.
            if (!EkstreRapor.PdfKaydet(doc, sfd.FileName))
            {
                Mesaj.Goster(this, "\"Microsoft Print to PDF\" yazıcısı bulunamadı.\nRapor önizlemede açılıyor.", icon: MessageBoxIcon.Warning);
                using var onizle = OzelPdfBelge() ?? EkstreRapor.Belge(EkranBaslik, "", RaporDonem, RaporKaynak(), sayisal);
                RaporMotor.Onizle(this, onizle);
                return;
            }
            // Opens the saved file through the shell if the user agrees.
            if (Mesaj.Goster(this, "PDF kaydedildi:\n" + sfd.FileName + "\n\nDosya açılsın mı?", botonlar: MessageBoxButtons.YesNo, icon: MessageBoxIcon.Question) == DialogResult.Yes)
                Process.Start(new ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
        }
        catch (Exception ex) { Mesaj.Goster(this, "PDF üretilemedi:\n" + ex.Message, icon: MessageBoxIcon.Error); }
    }

    // ---- Standart (şablonsuz) yazdırma ---------------------------------------

    private void StandartYazdir()
    {
        // Row position is kept between pages. BeginPrint resets it to 0, so every print run starts
        // from the first row.
        var pd = new PrintDocument { DocumentName = EkranBaslik };
        int satirIx = 0;
        pd.PrintPage += (_, e) => satirIx = SayfaCiz(e, satirIx);
        pd.BeginPrint += (_, _) => satirIx = 0;

        using var dlg = new PrintDialog { Document = pd, UseEXDialog = true };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try { pd.Print(); }
        catch (Exception ex) { Mesaj.Goster(this, $"Yazdırılamadı:\n{ex.Message}", icon: MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Each page repeats the title and the column header, then draws rows until the next one would
    /// cross the bottom margin. It returns the index of the next row to print. Rows come from
    /// _tablo in load order and all declared columns are printed, so grid filtering, sorting and
    /// hiding are not applied.
    /// </summary>
    private int SayfaCiz(PrintPageEventArgs e, int satirIx)
    {
        var g = e.Graphics;
        var alan = e.MarginBounds;
        using var baslikFont = new Font("Segoe UI", 13f, FontStyle.Bold);
        using var headerFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        using var gridFont = new Font("Segoe UI", 8.5f);
        using var headerBg = new SolidBrush(UiTema.Marka);
        using var headerFg = new SolidBrush(Color.White);
        using var textBrush = new SolidBrush(Color.Black);
        using var ayracKalem = new Pen(Color.FromArgb(210, 210, 210));

        float y = alan.Top;
        g.DrawString(EkranBaslik, baslikFont, textBrush, alan.Left, y);
        y += baslikFont.GetHeight(g) + 8;

        float toplamW = _kolonlar.Sum(c => c.Agirlik);
        // Widths are proportional to the weights. Weights 3 and 1 on a 600-unit width give 450 and
        // 150.
        var w = _kolonlar.Select(c => alan.Width * (c.Agirlik / toplamW)).ToArray();

        float headerH = headerFont.GetHeight(g) + 6;
        g.FillRectangle(headerBg, alan.Left, y, alan.Width, headerH);
        float x = alan.Left;
        for (int i = 0; i < _kolonlar.Count; i++)
        {
            g.DrawString(_kolonlar[i].Baslik, headerFont, headerFg,
                new RectangleF(x + 3, y + 3, w[i] - 6, headerH), Hiz(_kolonlar[i]));
            x += w[i];
        }
        y += headerH;

        float rowH = gridFont.GetHeight(g) + 5;
        while (satirIx < _tablo.Rows.Count && y + rowH < alan.Bottom)
        {
            var row = _tablo.Rows[satirIx];
            x = alan.Left;
            for (int i = 0; i < _kolonlar.Count; i++)
            {
                g.DrawString(HucreMetin(row, _kolonlar[i]), gridFont, textBrush,
                    new RectangleF(x + 3, y + 2, w[i] - 6, rowH), Hiz(_kolonlar[i]));
                x += w[i];
            }
            g.DrawLine(ayracKalem, alan.Left, y + rowH, alan.Right, y + rowH);
            y += rowH;
            satirIx++;
        }

        // Sets HasMorePages while rows remain, so PrintPage runs again with the returned index.
        e.HasMorePages = satirIx < _tablo.Rows.Count;
        return satirIx;
    }

    private static StringFormat Hiz(KolonBilgi c)
    {
        // Horizontal alignment is taken from the enum name: any Right value aligns far, any Center
        // value centers, and everything else aligns near.
        var s = c.Hiz.ToString();
        return new StringFormat
        {
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap,
            LineAlignment = StringAlignment.Center,
            Alignment = s.Contains("Right") ? StringAlignment.Far
            : s.Contains("Center") ? StringAlignment.Center
            : StringAlignment.Near
        };
    }

    /// <summary>
    /// Numeric columns with a Fmt are formatted in the Turkish culture. Other values, including
    /// numbers without a Fmt, use their plain ToString.
    /// </summary>
    private static string HucreMetin(DataRow row, KolonBilgi c)
    {
        var v = row[c.Ad];
        if (v is null || v is DBNull) return "";
        if (c.Sayisal && !string.IsNullOrEmpty(c.Fmt) && v is IFormattable f)
            return f.ToString(c.Fmt, Tr);
        return v.ToString() ?? "";
    }

    // ---- Excel: Syncfusion ile .xlsx — başlıklı, sayılar sayı hücresi olarak ----------

    private void ExcelAktar()
    {
        // The file name comes from DosyaAdi plus a timestamp. Any error is reported, and no file
        // is opened afterwards.
        if (_tablo.Rows.Count == 0) { Bilgi("Aktarılacak kayıt yok."); return; }
        using var sfd = new SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = DosyaAdi() + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".xlsx" };
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Yalnız görünür kolonlar aktarılır.
            var kolonlar = _kolonlar.Where(kb => Izgara.Columns[kb.Ad].Visible).ToList();
            // Rows are read from the BindingSource, so only rows that pass the grid filter are
            // written, in their current order.
            ExcelYaz(sfd.FileName, EkranBaslik, kolonlar, _bs);
            if (Mesaj.Goster(this, $"Aktarıldı. Dosya açılsın mı?", botonlar: MessageBoxButtons.YesNo, icon: MessageBoxIcon.Information) == DialogResult.Yes)
                Process.Start(new ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
        }
        catch (Exception ex) { Mesaj.Goster(this, $"Aktarılamadı:\n{ex.Message}", icon: MessageBoxIcon.Error); }
    }

    /// Kolon başlıklı .xlsx yazar; satırlar bağlama kaynağındaki sırayla (gruplu rapor tabanı da kullanır).
    internal static void ExcelYaz(string yol, string EkranBaslik, List<KolonBilgi> kolonlar, BindingSource _bs)
    {
        // Row 1 holds bold headers and data starts at row 2. Column order follows the list passed
        // in.
        using var engine = new ExcelEngine();
        engine.Excel.DefaultVersion = ExcelVersion.Xlsx;
        IWorkbook wb = engine.Excel.Workbooks.Create(1);
        IWorksheet ws = wb.Worksheets[0];
        ws.Name = EkranBaslik.Length > 31 ? EkranBaslik[..31] : EkranBaslik; // sayfa adı 31 karakter sınırı
        for (int i = 0; i < kolonlar.Count; i++)
        {
            ws.Range[1, i + 1].Text = kolonlar[i].Baslik;
            ws.Range[1, i + 1].CellStyle.Font.Bold = true;
        }
        int satir = 1;
        foreach (DataRowView drv in _bs) // filtrelenmiş görünüm
        {
            satir++;
            for (int i = 0; i < kolonlar.Count; i++)
            {
                var k = kolonlar[i];
                var v = drv[k.Ad];
                // Decimals in numeric columns are written as numbers, so the spreadsheet can
                // calculate with them. Everything else is written as text, and DBNull as empty.
                if (k.Sayisal && v is decimal d)
                    ws.Range[satir, i + 1].Number = (double)d;
                else
                    ws.Range[satir, i + 1].Text = v?.ToString() ?? "";
            }
        }
        // Column widths are fitted after all rows are written.
        ws.UsedRange.AutofitColumns();
        wb.SaveAs(yol);
    }

    /// <summary>
    /// Keeps letters, digits and spaces, trims the result and turns spaces into underscores. "Cari
    /// Listesi (Aktif)" becomes "Cari_Listesi_Aktif".
    /// </summary>
    protected virtual string DosyaAdi() => new string(EkranBaslik.Where(ch => char.IsLetterOrDigit(ch) || ch == ' ').ToArray()).Trim().Replace(' ', '_');

    /// <summary>
    /// Shortcut for an information message owned by this form.
    /// </summary>
    protected void Bilgi(string metin) => Mesaj.Goster(this, metin, icon: MessageBoxIcon.Information);

    /// Araç çubuğu düğmesi — ortak stil.
    internal static PosButton BtnSerit(string t, Color a, Color? b, EventHandler tik, int w = 92)
    {
        // Buttons are 34 pixels high with a 6-pixel gap on the right. The width defaults to 92.
        var btn = new PosButton { Text = t, GosterKisayol = true, Renk = a, RenkAlt = b };
        // A button without a lower color uses the theme text color. A button with one uses white
        // text.
        btn.UstMetin = b is null ? UiTema.Metin : Color.White;
        btn.Size = new Size(w, 34);
        btn.Margin = new Padding(0, 0, 6, 0);
        btn.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        btn.Click += tik;
        return btn;
    }

    /// Kolon tanımı. `Ad` = DataTable kolon adı, `SqlAlan` = sunucu filtresinde kullanılan alan
    /// (null ise kolon yalnız ızgara içinde filtrelenir).
    internal sealed record KolonBilgi(string Ad, string Baslik, int Agirlik, DataGridViewContentAlignment Hiz, string? Fmt, bool Sayisal, string? SqlAlan = null, bool VarsayilanGizli = false);
}
