/*
 * Builds the retail sales screen and wires its startup and shutdown. The constructor reads saved
 * settings and parameters once: key-grid size, key-group position, compact view and print default.
 * It then assembles the top bar, an offline badge and a split body whose left column is a fixed
 * eight-row table; SagPanel fills the other pane. The Load handler runs after layout. It checks
 * the offline queue, decides ECR sending and opens the customer screen. It then reads the depot
 * name, loads exchange rates and keys, loads a sale for correction, refreshes the basket and
 * connects the scale, in that order. The height of the payment and numpad rows can be changed by
 * dragging a grip and is saved as satis_alt_olcek; FormClosed releases the scale, timer and static
 * event subscription.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Ecr;
using ElmeMex.Masaustu.Satis;
namespace ElmeMex.Masaustu.Forms;

/// <summary>Perakende satış ekranı.</summary>
public sealed partial class SatisForm : Form
{
    /// <summary>
    /// Basket lines of the current sale; SepetDoluMu is true exactly when this list has at least
    /// one entry.
    /// </summary>
    private readonly List<SepetSatir> _sepet = new();
    /// <summary>
    /// Currency rates looked up case-insensitively; this starts empty and is replaced on Load by
    /// SatisServis.KurGetir, while _kurlarSatis is filled from SatisServis.KurSatis.
    /// </summary>
    private Dictionary<string, decimal> _kurlar = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, decimal> _kurlarSatis = new(StringComparer.OrdinalIgnoreCase);
    private int _fiyatKademe = 1;
    private bool _iadeModu;
    /// <summary>
    /// Picks the wide or compact size. _kompakt is readonly and still false until the constructor
    /// assigns it, so any call made before that point returns the wide value.
    /// </summary>
    private int K(int genis, int kompakt) => _kompakt ? kompakt : genis;
    private float K(float genis, float kompakt) => _kompakt ? kompakt : genis;
    private RestoranCari? _kantinOgrenci;
    /// <summary>
    /// True only for the side positions "sag" and "sol"; "ust" and "alt" count as not beside the
    /// grid.
    /// </summary>
    private bool TusGrupYanda => _tusGrupKonum is "sag" or "sol";
    /// <summary>
    /// Reads the parameter on every access rather than caching it, so a change made through
    /// ParamServis shows up on the next check.
    /// </summary>
    private static bool KantinModuAktif => ParamServis.Bool("Kantin Kart Okutma Modu");

    // ---- Terazi ----
    private readonly TeraziServis _terazi = new();
    private TeraziServis.Tarti? _teraziSonOkuma;
    private int _teraziUiBekliyor;
    private readonly Label _teraziLbl = new();
    private bool _teraziRenkToggle;

    // ---- Numpad yazısı ----
    private string _numpadBuf = "";
    private readonly Label _numpadBufLbl = new();

    // ---- Fiş İndirimi (numpad, subtotal üstünden) ----
    private PosButton? _yazdirBtn;
    private bool _yazdirAktif;
    private bool _fisIndAktif;
    private string _fisIndTip = "son";
    private string _fisIndBuf = "";
    private bool _gridYenileniyor;

    private readonly bool _kompakt;
    public bool SepetDoluMu => _sepet.Count > 0;

    // ---- Üst bar ----
    private readonly UstBar _ustBar = new() { Dock = DockStyle.Top, Height = 56 };
    private readonly TextBox _barkod = new();
    private readonly Label _mesaj = new();
    private readonly Label _offlineRozeti = new()
    {
        Visible = false, AutoSize = false, Size = new Size(230, 28),
        TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 9f, FontStyle.Bold),
        ForeColor = Color.White, BackColor = UiTema.Uyari, Anchor = AnchorStyles.Top | AnchorStyles.Right
    };

    // ---- Arama ----
    private readonly DataGridView _arama = new();
    private readonly List<StokBilgi> _aramaSonuc = new();
    private PosButton? _f8Btn;
    private PosButton? _iadeBtn;
    private PosButton? _f4Btn;
    private PosButton? _islemlerBtn;

    // ---- Sepet ----
    private readonly DataGridView _grid = new();
    private readonly ToplamPanel _toplam;

    // ---- Fiş indirim şeridi ----
    private readonly Panel _fisStrip = new();
    private readonly Label _fisStripLbl = new();

    // ---- Çoklu para birimi ----
    private PosButton? _fcOran;
    private PosButton? _fcTutar;
    private PosButton? _fcSon;
    private TableLayoutPanel? _solTablo;
    private readonly FlowLayoutPanel _tusSekme = new();

    // ---- Tuş grupları (hızlı satış) ----
    private readonly FlowLayoutPanel _tusGrupYan = new();
    private string _tusGrupKonum = "ust";          // ust|sag|sol|alt
    private PosButton? _tusKonumBtn;
    private readonly TableLayoutPanel _tusGrid = new();   // Tuş ızgarası
    private readonly Label _tusSayfaLbl = new();
    private List<StokBilgi> _tusStoklar = new();
    private List<StokBilgi?> _tusSlotlar = new();
    /// <summary>
    /// Upper bounds for the key grid; the constructor clamps saved column and row counts into
    /// 1..TusColMax and 1..TusRowMax.
    /// </summary>
    private const int TusColMax = 10; private const int TusRowMax = 12;
    private int _tusSayfa;
    private int _tusCols = 3, _tusRows = 4;
    private int _tusGrupId;
    private List<TusGrup> _tusGruplar = new();
    private readonly Dictionary<int, Color> _tusRenk = new();
    private bool _tusFiyatModu;
    private PosButton? _tusFiyatBtn;

    // ---- Stok grup modu ----
    private readonly bool _stokGrupModu;
    private readonly TextBox _stokGrupAra = new();
    /// <summary>
    /// Fires 400 ms after it is started. It is disposed in the FormClosed handler together with the
    /// scale.
    /// </summary>
    private readonly System.Windows.Forms.Timer _stokGrupAraBekle = new() { Interval = 400 };
    private int _duzeltId;
    private MusteriEkranForm? _musteri;
    private readonly bool _tamEkran;

    // ---- Ödeme/numpad alanı yüksekliği (tutamak) ----
    private const double AltOlcekMin = 0.75, AltOlcekMax = 1.6;
    private double _altOlcek = 1.0;

    // ---- Resmi görünüm: ECR açık mı? ----
    public static bool EcrGonderAcik => _ecrGonder;

    /// <summary>
    /// All three conditions must hold: the register is active, the "Pil Kullanım Aktif" parameter
    /// is on, and ECR sending is switched on.
    /// </summary>
    public static bool ResmiGorunum => Yazarkasa.Aktif && ParamServis.Bool("Pil Kullanım Aktif") && _ecrGonder;

    public SatisForm(int duzeltDepofisid = 0, bool tamEkran = false)
    {
        _duzeltId = duzeltDepofisid;
        _tamEkran = tamEkran;
        // Saved values outside the range are pulled in, e.g. tus_cols 15 becomes 10 and 0 becomes
        // 1.
        _tusCols = Math.Clamp(ElmeMex.Masaustu.Data.Ayarlar.Tam("tus_cols", 3), 1, TusColMax);
        _tusRows = Math.Clamp(ElmeMex.Masaustu.Data.Ayarlar.Tam("tus_rows", 4), 1, TusRowMax);
        // Any other stored value, including a missing one, falls back to "ust".
        _tusGrupKonum = ElmeMex.Masaustu.Data.Ayarlar.Al("tus_grup_konum") switch
        {
            "sag" => "sag", "sol" => "sol", "alt" => "alt", _ => "ust",
        };
        _stokGrupModu = ParamServis.Bool("TusYerineStokGrup");
        _yazdirAktif = ElmeMex.Masaustu.Data.Ayarlar.Al("YazdirBaslangicAktif") == "1";
        // In automatic mode, a missing primary screen makes the lifted comparison false, so the
        // wide layout is used.
        _kompakt = ElmeMex.Masaustu.Data.Ayarlar.Al("SatisGorunum") switch
        {
            "kompakt" => true,
            "genis" => false,
            _ => Screen.PrimaryScreen?.WorkingArea.Height < 860,   // otomatik: küçük ekranda kompakt
        };
        // Created here rather than in a field initializer because the panel needs the compact flag
        // decided just above.
        _toplam = new ToplamPanel(_kompakt);
        _ustBar.Height = K(56, 38);
        Text = "CyvoDor — Perakende Satış";
        Icon = UiTema.UygulamaSimgesi;
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        MinimumSize = _kompakt ? new Size(1000, 620) : new Size(1180, 760);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10);
        KeyPreview = true;
        DoubleBuffered = true;

        Controls.Add(GovdeSplit());   // dolgu önce eklenir; üst çubuk dock sırası gereği en üstte yer alır
        Controls.Add(_ustBar);
        _ustBar.Baslik = "Perakende Satış";
        KademeGuncelle();

        // Çevrimdışı rozeti — üst çubuğun hemen altında, sağ üstte
        Controls.Add(_offlineRozeti);
        // Added after the body and top bar, then brought to front, so the badge floats over the
        // docked controls instead of taking layout space.
        _offlineRozeti.BringToFront();

        // ---- Tam ekran modu — sağda "×" + Ctrl+W kapatır ----
        if (_tamEkran)
        {
            FormBorderStyle = FormBorderStyle.None;
            // Normal state with manual positioning lets the Load handler set Bounds to the
            // screen's working area; a maximized borderless window would ignore that.
            WindowState = FormWindowState.Normal;
            StartPosition = FormStartPosition.Manual;
            var kapat = new PosButton { Text = "×", Renk = UiTema.Tehlike, RenkAlt = UiTema.TehlikeKoyu,
                Dock = DockStyle.Right, Width = 56, Yaricap = 0, Font = new Font("Segoe UI", 16f, FontStyle.Bold) };
            kapat.Click += (_, _) => KapatIstek();
            _ustBar.Controls.Add(kapat);
            // Works whichever child control has focus because KeyPreview was set to true above.
            KeyDown += (_, e) => { if (e.Control && e.KeyCode == Keys.W) { e.Handled = true; KapatIstek(); } };
        }

        // ECR modu butonu
        _ustBar.OkcTiklandi += EcrGonderToggle;

        // Çevrim durumu değişimi
        OfflineSenkronServis.DurumDegisti += CevrimDurumDegisti;
        // The service event is static, so without this unsubscribe a closed form would stay
        // referenced and keep receiving status changes.
        FormClosed += (_, _) => OfflineSenkronServis.DurumDegisti -= CevrimDurumDegisti;

        Load += (_, _) =>
        {
            // Tam ekran: çerçevesiz, ekranın çalışma alanını kaplar
            if (_tamEkran)
                Bounds = Screen.FromControl(this).WorkingArea;
            // Çevrimdışı rozeti sağ üst köşeye yerleşir
            _offlineRozeti.Location = new Point(ClientSize.Width - _offlineRozeti.Width - 12, _ustBar.Height + 6);

            GuncellePendingRozeti();
            // Queued offline sales for the user's firm trigger a sync immediately on opening.
            if (YerelSatisKuyrugu.Sayi(Oturum.Kullanici.FirmaId) > 0) TetikleSenkron();
            ParamServis.Yenile();

            // Resmi görünüm aç/kapa kuralı
            var motorAktif = ParamServis.Bool("Pil Kullanım Aktif");
            // With the battery parameter off, sending is forced on; ResmiGorunum still stays false
            // in that case because it also requires the parameter.
            if (!motorAktif) _ecrGonder = true;
            _ustBar.OkcGoster = Yazarkasa.Aktif && motorAktif;
            _ustBar.Invalidate();

            // Müşteri ekranı — SADECE ayarda açıksa
            if (ElmeMex.Masaustu.Data.Ayarlar.Al("MusteriEkran") == "1")
            {
                // Ac returns null when no second monitor is available, and the operator is only
                // told through the message line.
                _musteri = MusteriEkranForm.Ac();
                if (_musteri == null)
                    MesajGoster("Müşteri ekranı: ikinci monitör bulunamadı.", UiTema.Uyari);
            }
            // Depo adı yalnız çevrimiçiyken okunur
            if (!OfflineSenkronServis.Cevrimdisi)
            {
                // Any failure while reading depots is swallowed, leaving the top bar's depot text
                // unchanged.
                try
                {
                    var u = Oturum.Kullanici;
                    foreach (System.Data.DataRow r in KullaniciServis.Depolar().Rows)
                        if (Convert.ToInt32(r["DEPOID"]) == u.DepoId)
                        { _ustBar.Depo = "Depo: " + r["DEPOADI"]; break; }
                }
                catch { }
            }
            // Rates are loaded before the keys and before a correction record is loaded, and the
            // basket is refreshed only after both.
            _kurlar = SatisServis.KurGetir();
            _kurlarSatis = SatisServis.KurSatis();
            TusYukle();
            // A non-zero id opens the screen in correction mode; the default 0 means a new sale.
            if (_duzeltId > 0)
                DuzeltmeYukle();
            SepetYenile(false);
            _barkod.Focus();

            // Terazi — bağlantı hatası yalnız mesaj olarak gösterilir
            if (TeraziServis.Etkin)
            {
                // Scale errors may arrive off the UI thread, so they are marshalled with
                // BeginInvoke; exceptions, e.g. when the form handle is already gone, are ignored.
                _terazi.Hata += m => { try { BeginInvoke(() => MesajGoster(m, UiTema.Uyari)); } catch { } };
                _terazi.AgirlikDegisti += OnTeraziAnaform;
                // The weight label becomes visible only if the connection succeeds.
                if (_terazi.Baglan()) _teraziLbl.Visible = true;
            }
            GunSonuGecikmeKontrol();
            _barkod.Focus();
        };

        FormClosed += (_, _) => { _terazi.Dispose(); _musteri?.Close();
            _stokGrupAraBekle.Dispose(); };

        VisibleChanged += (_, _) =>
        {
            if (Visible)
                _barkod.Focus();
        };
    }

    /// <summary>
    /// The "SepetSagda" setting swaps which SplitContainer panel hosts the basket column; padding
    /// is mirrored in that case.
    /// </summary>
    private Control GovdeSplit()
    {
        // Sepet paneli sağda mı solda mı
        var sepetSagda = ElmeMex.Masaustu.Data.Ayarlar.Al("SepetSagda") == "1";
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical,
            SplitterWidth = 6,
            BackColor = UiTema.Cizgi,
        };
        var solHost = sepetSagda ? split.Panel2 : split.Panel1;
        var sagHost = sepetSagda ? split.Panel1 : split.Panel2;
        solHost.BackColor = UiTema.Arkaplan;
        sagHost.BackColor = UiTema.Panel;
        SolPanel(solHost);
        SagPanel(sagHost);
        if (sepetSagda)
        {
            solHost.Padding = new Padding(6, 8, 10, 8);
            sagHost.Padding = new Padding(8, 8, 6, 8);
        }
        bool uygulandi = false; bool kullaniciTasiyor = false; bool gosterildi = false;
        void OranUygula()
        {
            // Skips until the container has a real size, since the target is computed from its
            // height.
            if (split.Height <= 0 || split.SplitterDistance == 0) return;
            if (gosterildi) return;
            // Example: height 800 gives kalanMin 200 and target 496, which is kept. Height 400
            // gives kalanMin 180 and target 248; that is capped to 220, and 220 meets the lower
            // bound.
            int kalanMin = Math.Min(200, split.Height - 220);
            int hedef = (int)(split.Height * 0.62);
            if (hedef > split.Height - kalanMin)
                hedef = split.Height - kalanMin;
            if (hedef < 220) hedef = 220;
            split.SplitterDistance = hedef;
            uygulandi = true;
        }

        // The automatic ratio runs on Shown and on every resize until the operator drags the
        // splitter.
        Shown += (_, _) => { if (!gosterildi) { OranUygula(); } };
        split.SizeChanged += (_, _) => { if (!gosterildi) OranUygula(); };
        // Operatör ayırıcıyı kendisi taşırsa otomatik oran artık uygulanmaz
        split.SplitterMoving += (_, _) => { kullaniciTasiyor = true; gosterildi = true; };
        split.SplitterMoved += (_, _) => kullaniciTasiyor = false;
        return split;
    }

    /// <summary>
    /// Rows are addressed by fixed index elsewhere (AltOlcekUygula uses 6 and 7), so their order
    /// must not change.
    /// </summary>
    private void SolPanel(Panel host)
    {
        host.Padding = new Padding(10, 8, 6, 8);
        var solTablo = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 8,
        };
        _solTablo = solTablo;
        // Satır sırası (sabit indislerle referans verilir):
        //  0 barkod/tartı | 1 arama | 2 sepet | 3 fiş indirim şeridi | 4 tutamak | 5 toplam | 6 ödeme | 7 numpad
        solTablo.RowStyles.Add(new RowStyle(SizeType.Absolute, K(74, 56)));   // barkod/tartı
        // The search and receipt-discount rows start collapsed at zero height.
        solTablo.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));           // arama
        solTablo.RowStyles.Add(new RowStyle(SizeType.Percent, 100));          // sepet
        solTablo.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));           // fiş indirim şeridi
        solTablo.RowStyles.Add(new RowStyle(SizeType.Absolute, K(12, 10)));   // tutamak
        solTablo.RowStyles.Add(new RowStyle(SizeType.Absolute, K(96, 66)));   // toplam
        solTablo.RowStyles.Add(new RowStyle(SizeType.Absolute, K(82, 54)));   // ödeme
        solTablo.RowStyles.Add(new RowStyle(SizeType.Absolute, K(248, 190))); // numpad
        host.Controls.Add(solTablo);

        solTablo.Controls.Add(BarkodAlani(), 0, 0);
        solTablo.Controls.Add(AramaListesi(), 0, 1);
        solTablo.Controls.Add(SepetGrid(), 0, 2);
        solTablo.Controls.Add(FisStrip(), 0, 3);
        solTablo.Controls.Add(AltTutamak(), 0, 4);
        _toplam.Dock = DockStyle.Fill;
        solTablo.Controls.Add(_toplam, 0, 5);
        solTablo.Controls.Add(OdemeButonlari(), 0, 6);
        solTablo.Controls.Add(NumpadPaneli(), 0, 7);
        // The saved scale is clamped before use, e.g. a stored 2.0 becomes 1.6.
        _altOlcek = Math.Clamp(ElmeMex.Masaustu.Data.Ayarlar.Cift("satis_alt_olcek", 1.0), AltOlcekMin, AltOlcekMax);
        AltOlcekUygula();
    }

    /// <summary>Ödeme ve numpad satırlarının yüksekliğini sürükleyerek ölçekleyen tutamak; çift tıklama varsayılana döndürür.</summary>
    private Control AltTutamak()
    {
        var grip = new Panel
        {
            Dock = DockStyle.Fill, BackColor = UiTema.KutuZemin, Cursor = Cursors.SizeNS,
            Margin = new Padding(0, 2, 0, 2),
        };
        grip.Paint += (_, e) =>
        {
            using var cizgi = new SolidBrush(UiTema.MetinSoluk);
            // Draws three 4 px dots spaced 16 px apart around the grip's horizontal centre.
            int y = grip.Height / 2 - 2, cx = grip.Width / 2;
            for (int i = -1; i <= 1; i++) e.Graphics.FillEllipse(cizgi, cx + i * 16 - 2, y, 4, 4);
        };
        int basiY = 0; double basiOlcek = 1;
        // The drag start is recorded in screen coordinates, which stay steady while the grip
        // itself moves as the rows resize.
        grip.MouseDown += (_, _) => { basiY = Cursor.Position.Y; basiOlcek = _altOlcek; };
        grip.MouseMove += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            // sürükleme mesafesi ödeme + numpad yüksekliğine oranlanır
            int hedef = K(82, 54) + K(248, 190);
            // Dragging up increases the scale. In wide mode hedef is 330, so moving up 66 px from
            // 1.0 gives 1.2.
            _altOlcek = Math.Clamp(basiOlcek + (double)(basiY - Cursor.Position.Y) / hedef, AltOlcekMin, AltOlcekMax);
            AltOlcekUygula();
        };
        grip.MouseUp += (_, _) =>
        {
            // The scale is saved only on release, not on every move.
            ElmeMex.Masaustu.Data.Ayarlar.Yaz("satis_alt_olcek", _altOlcek);
            _barkod.Focus();
        };
        grip.DoubleClick += (_, _) =>
        {
            // Double-click restores the default scale and saves it at once.
            _altOlcek = 1; AltOlcekUygula();
            ElmeMex.Masaustu.Data.Ayarlar.Yaz("satis_alt_olcek", 1.0); _barkod.Focus();
        };
        return grip;
    }

    private void AltOlcekUygula()
    {
        // Scales the base heights, e.g. wide at 1.2 gives 98.4 px for payment and 297.6 px for the
        // numpad.
        _solTablo!.RowStyles[6].Height = (float)(K(82, 54) * _altOlcek);
        _solTablo.RowStyles[7].Height = (float)(K(248, 190) * _altOlcek);
    }

    private Panel BarkodAlani()
    {
        var alan = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Arkaplan, Padding = new Padding(0, 0, 0, 4) };
        var entryRow = new Panel { Dock = DockStyle.Top, Height = K(44, 32), BackColor = UiTema.Arkaplan };
        _barkod.Font = new Font("Segoe UI", K(16f, 12.5f));
        _barkod.BorderStyle = BorderStyle.FixedSingle;
        _barkod.Dock = DockStyle.Fill;
        _barkod.BackColor = UiTema.Panel;
        _barkod.KeyDown += BarkodKeyDown;
        _barkod.KeyPress += BarkodKeyPress;
        _teraziLbl.Dock = DockStyle.Right;
        _teraziLbl.Width = K(168, 126);
        _teraziLbl.Margin = new Padding(0);
        _teraziLbl.Font = new Font("Segoe UI", K(18f, 13f), FontStyle.Bold);
        _teraziLbl.ForeColor = Color.White;
        _teraziLbl.BackColor = UiTema.Vurgu;
        _teraziLbl.TextAlign = ContentAlignment.MiddleRight;
        _teraziLbl.Padding = new Padding(8, 0, 12, 0);
        _teraziLbl.Text = "0.000 kg";
        // Hidden until the scale connects successfully on Load.
        _teraziLbl.Visible = false;
        entryRow.Controls.Add(_barkod);
        // The fill-docked box is added before the right-docked label so the label claims the right
        // edge first and the box takes the rest.
        entryRow.Controls.Add(_teraziLbl);

        _mesaj.Dock = DockStyle.Bottom;
        _mesaj.Height = K(22, 18);
        _mesaj.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        _mesaj.TextAlign = ContentAlignment.MiddleLeft;
        alan.Controls.Add(entryRow);
        alan.Controls.Add(_mesaj);
        return alan;
    }

    private DataGridView AramaListesi()
    {
        UiTema.IzgaraStil(_arama);
        _arama.Dock = DockStyle.Fill;
        // Starts hidden; the search row in the left table is also zero height at first.
        _arama.Visible = false;
        _arama.RowTemplate.Height = 30;
        _arama.ColumnHeadersHeight = 30;
        Eb("ad", "Ürün / Hizmet", 46, DataGridViewContentAlignment.MiddleLeft);
        Eb("barkod", "Barkod", 20, DataGridViewContentAlignment.MiddleLeft);
        Eb("fiyat", "Fiyat (₺)", 20, DataGridViewContentAlignment.MiddleRight, "N2");
        Eb("kdv", "KDV", 12, DataGridViewContentAlignment.MiddleCenter);
        // Row index -1 is the header, so double-clicking a column title does not select anything.
        _arama.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) AramaSec(); };
        _arama.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // SuppressKeyPress keeps the grid from moving to the next row before the current
                // one is picked.
                e.Handled = e.SuppressKeyPress = true;
                AramaSec();
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                AramaKapat();
            }
        };
        return _arama;
    }
}
