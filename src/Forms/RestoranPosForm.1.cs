using System.Runtime.InteropServices;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Restoran POS — ana parça: alanlar, kurucu, yükleme, garson girişi / kilit ve zamanlayıcılar.
/// </summary>
public sealed partial class RestoranPosForm : Form
{
    // ---- Masa ızgarası ölçüleri ----
    private const int MasaBtnGenislikVarsayilan = 120;
    private const int MasaBtnYukseklikVarsayilan = 90;
    private const int MasaBtnYukseklikAdim = 10;
    private const int MasaBtnYukseklikMin = 50;
    private const int MasaBtnYukseklikMax = 160;
    private const int MasaColMax = 12;

    // ---- Paneller ----
    private readonly Panel _masaPanel = new() { Dock = DockStyle.Fill };
    private readonly Panel _siparisPanel = new() { Dock = DockStyle.Fill, Visible = false };
    private readonly Panel _masaKapPanel = new();
    private readonly Panel _kilitPanel = new() { Dock = DockStyle.Fill, Visible = false, BackColor = UiTema.MarkaKoyu };
    private readonly FlowLayoutPanel _salonSekme = new();
    private readonly FlowLayoutPanel _durumFiltre = new();
    private readonly FlowLayoutPanel _masaGrid = new();
    private readonly FlowLayoutPanel _kisiBar = new();
    private readonly FlowLayoutPanel _kategoriSatiri = new();
    private readonly FlowLayoutPanel _grupSekme = new();
    private readonly TableLayoutPanel _urunGrid = new();
    private readonly DataGridView _sepetGrid = new();
    private readonly TextBox _barkodKutusu = new();
    private readonly TextBox _aramaKutusu = new();
    private readonly Label _garsonLbl = new();
    private readonly Label _ustBilgiLbl = new();
    private readonly Label _kisiGosterge = new();
    private readonly Label _miktarGosterge = new();
    private readonly Label _kalemBilgiLbl = new();
    private readonly Label _dovizToplamLbl = new();
    private readonly Label _toplamLbl = new();
    private readonly Label _urunSayfaLbl = new();
    private PosButton? _rezBtn, _iadeBtn, _ikramBtn, _zayiBtn, _urunFiyatBtn, _urunResimBtn;
    private PosButton? _grupOncekiBtn, _grupSonrakiBtn, _urunGeriBtn, _urunIleriBtn;
    private RestoranMasaPlanPanel? _masaPlan;
    private readonly System.Windows.Forms.Timer _masaYenileTimer = new() { Interval = 15000 };
    private readonly System.Windows.Forms.Timer _otoKilitTimer = new() { Interval = 1000 };
    private MusteriEkranForm? _musteri;
    private readonly SplitOranAyari _splitOran = new();

    // ---- Veri ----
    private YerelRestoranSnapshot? _offlineSnap;
    private List<MasaTanim> _masalar = new();
    private List<DepartmanTanim> _departmanlar = new();
    private List<MenuGrupTanim> _menuGruplari = new();
    private List<MenuGrupTanim> _grupListesiFiltreli = new();
    private readonly List<AdisyonSatir> _taslakSatirlar = new();
    private List<AdisyonSatir> _sonSatirlar = new();
    private Dictionary<int, decimal> _acikTutarlar = new();
    private HashSet<int> _hesabiYazilanlar = new();
    private HashSet<int> _cihazdakiler = new();
    private Dictionary<int, RestoranRezervasyon> _rezOverlay = new();
    private DateTime _rezOverlayZaman = DateTime.MinValue;
    private Dictionary<string, decimal> _kurlar = new();
    private readonly Dictionary<int, MenuUrunOzet> _urunOzetOnbellek = new();
    private readonly Dictionary<int, Guid> _offlineKuyrukId = new();

    // ---- Durum ----
    private MasaTanim? _aktifMasa;
    private AdisyonBaslik? _aktifAdisyon;
    private readonly bool _tamEkran;
    private bool _tumDepmanlar, _iadeModu, _ikramModu, _zayiModu, _urunFiyatModu, _urunResimModu;
    private int _aktifDepId, _aktifGrupId, _grupSayfa, _urunSayfa, _urunCols, _urunRows, _masaCols, _masaBtnYukseklik;
    private int _taslakKisi = 1;
    /// <summary>Taslak satır Counter'ları -1'den aşağı iner; satır işlemleri counter &lt; 0 ile taslağı tanır.</summary>
    private int _taslakSira = -1;
    /// <summary>Offline eklenen satırların geçici Counter'ları (negatif, azalan).</summary>
    private int _offlineGeciciSira = -1;
    private int? _aktifKisiNo, _statuFiltre, _bekleyenRezId;
    private decimal? _adetTamponu;
    private string _miktarBuf = "", _urunArama = "", _taslakNot = "", _taslakMilliyet = "";
    private string? _kategoriFiltre;

    public RestoranPosForm(bool tamEkran = false)
    {
        _tamEkran = tamEkran;
        _urunCols = Math.Clamp(Ayarlar.Tam("restoran_urun_cols", 4), 1, 8);
        _urunRows = Math.Clamp(Ayarlar.Tam("restoran_urun_rows", 4), 1, 6);
        // 0 = otomatik sütun (sabit genişlikli butonlar).
        _masaCols = Math.Clamp(Ayarlar.Tam("restoran_masa_cols", 0), 0, MasaColMax);
        _masaBtnYukseklik = Math.Clamp(Ayarlar.Tam("restoran_masa_btnh", MasaBtnYukseklikVarsayilan),
            MasaBtnYukseklikMin, MasaBtnYukseklikMax);

        Text = "CyvoDor — Adisyon POS Satış";
        Icon = UiTema.UygulamaSimgesi;
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1100, 700);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10f);
        KeyPreview = true;
        DoubleBuffered = true;
        if (_tamEkran)
        {
            // Kenarlıksız tam ekran: sınırlar Load'da çalışma alanına ayarlanır.
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Normal;
            StartPosition = FormStartPosition.Manual;
        }

        KilitPaneliKur();
        // Dock sırası: son eklenen önce yerleşir — başlık üstte, paneller kalan alanı doldurur.
        Controls.Add(_kilitPanel);
        Controls.Add(SiparisPaneliKur());
        Controls.Add(MasaEkraniKur());
        Controls.Add(UiTema.BaslikBar(this, "Adisyon POS Satış", 44, GeriVeyaKapat));

        Load += FormYuklendi;
        KeyDown += FormTusBasildi;
        FormClosed += FormKapandi;
        _masaYenileTimer.Tick += MasaYenileTimerTick;
        _otoKilitTimer.Tick += OtoKilitTimerTick;
    }

    /// <summary>Salonlar, menü grupları, kurlar ve (çevrimdışıysa) yerel anlık görüntü okunur; masa ekranı açılır.</summary>
    private void Yukle()
    {
        if (OfflineSenkronServis.Cevrimdisi)
        {
            _offlineSnap = YerelRestoranOnbellek.Getir(Oturum.Kullanici.FirmaId);
            if (_offlineSnap is null)
                Mesaj.Uyari(this, "Offline önbellek bulunamadı — masa ve menü bilgisi yok. Bağlantı geri gelince yeniden deneyin.", "CyvoDor");
            _departmanlar = _offlineSnap?.Departmanlar ?? new();
            _menuGruplari = _offlineSnap?.MenuGruplari ?? new();
        }
        else
        {
            try
            {
                _departmanlar = RestoranTanimServis.DepartmanlarSecim();
                _menuGruplari = RestoranTanimServis.MenuGruplariSecim();
            }
            catch (Exception ex)
            {
                Mesaj.Hata(this, "Restoran tanımları okunamadı:\n" + ex.Message, "CyvoDor");
            }
            try { _kurlar = SatisServis.KurGetir(); } catch { _kurlar = new(); }
        }
        SalonSekmeleriKur();
        GrupSekmeleriKur();
        GarsonEtiketGuncelle();
        _siparisPanel.Visible = false;
        _masaPanel.Visible = true;
        _masaYenileTimer.Start();
        _otoKilitTimer.Start();
    }

    // ----------------- garson girişi / kilit -----------------

    /// <summary>"Garson Şifre Sor" kapalıysa kullanıcının eşlenmiş garsonuyla (Kullanıcı Tanımları → Rest. Garson) PIN'siz giriş.</summary>
    private bool OtomatikGarsonGirisDene()
    {
        if (ParamServis.Bool("Garson Şifre Sor", true)) return false;
        var k = Oturum.Kullanici;
        if (k is null || k.GarsonId <= 0) return false;
        var g = GarsonListesi().FirstOrDefault(x => x.Id == k.GarsonId);
        if (g is null) return false;
        GarsonAta(g);
        return true;
    }

    /// <summary>Açılışta isim+PIN girişi; vazgeçilirse ekran kilitli kalır.</summary>
    private void GarsonGirisZorunlu()
    {
        var g = GarsonSor("Garson / Kasiyer Girişi");
        if (g is not null) GarsonAta(g);
        else Kilitle(false);
    }

    private void GarsonDegistir()
    {
        var g = GarsonSor("Garson Değiştir");
        if (g is not null) GarsonAta(g);
    }

    /// <summary>Ekranı kilitler: aktif garson düşer; açmak için dokunup isim+PIN girilir.</summary>
    private void Kilitle(bool otomatik)
    {
        if (_kilitPanel.Visible) return;
        RestoranOturum.AktifGarson = null;
        GarsonEtiketGuncelle();
        UrunYetkiGoruntuGuncelle();
        foreach (Label l in _kilitPanel.Controls.OfType<Label>())
            l.Text = (otomatik ? "Ekran otomatik kilitlendi" : "Ekran kilitli") + "\n\nAçmak için dokunun — garson adı + PIN";
        _kilitPanel.Visible = true;
        _kilitPanel.BringToFront();
    }

    private void KilidiAc()
    {
        var g = GarsonSor("Kilit Aç — Garson Girişi");
        if (g is null) return;
        GarsonAta(g);
        _kilitPanel.Visible = false;
    }

    private void KilitPaneliKur()
    {
        var yazi = new Label
        {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White,
            Font = new Font("Segoe UI", 20f, FontStyle.Bold), Text = "Ekran kilitli",
        };
        yazi.Click += (_, _) => KilidiAc();
        var kapat = new PosButton
        {
            Text = "POS'u Kapat", Dock = DockStyle.Bottom, Height = 56, Renk = UiTema.Tehlike, RenkAlt = UiTema.TehlikeKoyu,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
        };
        kapat.Click += (_, _) => Close();
        _kilitPanel.Controls.Add(yazi);
        _kilitPanel.Controls.Add(kapat);
        _kilitPanel.Click += (_, _) => KilidiAc();
    }

    private void GarsonAta(GarsonTanim g)
    {
        RestoranOturum.AktifGarson = g;
        GarsonEtiketGuncelle();
        UrunYetkiGoruntuGuncelle();
        if (_aktifMasa is not null) UstBilgiGuncelle();
    }

    private void GarsonEtiketGuncelle() =>
        _garsonLbl.Text = RestoranOturum.AktifGarson is { } g ? g.Adi : "(garson yok)";

    private List<GarsonTanim> GarsonListesi()
    {
        if (OfflineSenkronServis.Cevrimdisi) return _offlineSnap?.Garsonlar ?? new();
        try { return RestoranTanimServis.Garsonlar(KayitDurum.Aktif); }
        catch (Exception ex) { Mesaj.Hata(this, "Garsonlar okunamadı:\n" + ex.Message, "CyvoDor"); return new(); }
    }

    /// <summary>İsim + PIN sorar; doğru girilirse garsonu döndürür.</summary>
    private GarsonTanim? GarsonSor(string baslik)
    {
        var liste = GarsonListesi();
        if (liste.Count == 0)
        {
            Mesaj.Uyari(this, "Tanımlı garson/kasiyer yok — Restoran POS → Garson / Kasiyer ekranından tanımlayın.", "CyvoDor");
            return null;
        }
        using var dlg = new GarsonGirisDialog(baslik, liste);
        return dlg.ShowDialog(this) == DialogResult.OK ? dlg.Secilen : null;
    }

    // ----------------- zamanlayıcılar -----------------

    /// <summary>Masa listesindeyken açık tutar / durumlar yerinde tazelenir (başka terminallerin değişiklikleri).</summary>
    private void MasaListesiOtomatikYenile()
    {
        if (!Visible || !_masaPanel.Visible || _kilitPanel.Visible || BaskaPencereAcik) return;
        try { MasaGridTazele(); } catch { /* bağlantı anlık koptuysa bir sonraki tikte yeniden */ }
    }

    /// <summary>"RestoranOtoKilitSn" saniye boyunca girdi yoksa masa listesinde ekranı kilitler.</summary>
    private void OtoKilitKontrol()
    {
        int sn = Ayarlar.Tam("RestoranOtoKilitSn", 0);
        if (sn <= 0 || _kilitPanel.Visible || !_masaPanel.Visible || BaskaPencereAcik) return;
        if (BostaGecenSaniye() >= sn) Kilitle(true);
    }

    private bool BaskaPencereAcik => Form.ActiveForm is { } f && f != this && f != TopLevelControl;

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    /// <summary>Son klavye/fare girdisinden beri geçen süre (user32 yoksa 0: otomatik kilit çalışmaz).</summary>
    private static int BostaGecenSaniye()
    {
        try
        {
            var lii = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
            if (GetLastInputInfo(ref lii)) return (int)(unchecked((uint)Environment.TickCount - lii.dwTime) / 1000);
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        return 0;
    }

    // ----------------- sepet / ürün seti ayırıcısı -----------------

    /// <summary>Form gösterildiğinde kayıtlı oran ayırıcıya uygulanır.</summary>
    private void UrunSetiUygula()
    {
        if (_splitOran.split is null) return;
        _splitOran.Gosterildi(this, EventArgs.Empty);
    }

    /// <summary>Boyut değişiminde (oran henüz uygulanmadıysa) kayıtlı oranı uygular.</summary>
    private void OranlariAktar(SplitContainer split)
    {
        _splitOran.split = split;
        _splitOran.BoyutDegisti(split, EventArgs.Empty);
    }

    /// <summary>Garson adı + PIN giriş penceresi.</summary>
    private sealed class GarsonGirisDialog : Form
    {
        private readonly ListBox _liste = new();
        private readonly TextBox _pin = new();
        public GarsonTanim? Secilen { get; private set; }

        public GarsonGirisDialog(string baslik, List<GarsonTanim> garsonlar)
        {
            Text = "CyvoDor — " + baslik;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(620, 430);
            BackColor = UiTema.Arkaplan;
            Font = new Font("Segoe UI", 11f);
            KeyPreview = true;

            _liste.Dock = DockStyle.Left;
            _liste.Width = 300;
            _liste.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            _liste.ItemHeight = 34;
            _liste.IntegralHeight = false;
            foreach (var g in garsonlar) _liste.Items.Add(g);
            if (_liste.Items.Count > 0) _liste.SelectedIndex = 0;
            _liste.SelectedIndexChanged += (_, _) => { _pin.Clear(); _pin.Focus(); };

            _pin.UseSystemPasswordChar = true;
            _pin.Font = new Font("Segoe UI", 18f);
            _pin.Dock = DockStyle.Top;
            _pin.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Dene(); } };

            var tus = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4, Padding = new Padding(4) };
            for (int i = 0; i < 3; i++) tus.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            for (int i = 0; i < 4; i++) tus.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));
            string[] tuslar = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "SİL", "0", "GİRİŞ" };
            for (int i = 0; i < tuslar.Length; i++)
            {
                string t = tuslar[i];
                var b = new PosButton
                {
                    Text = t, Dock = DockStyle.Fill, Margin = new Padding(3), Yaricap = 8,
                    Renk = t == "GİRİŞ" ? UiTema.Basari : t == "SİL" ? UiTema.GriButon : Color.FromArgb(71, 85, 105),
                    RenkAlt = t == "GİRİŞ" ? UiTema.BasariKoyu : null,
                    UstMetin = t == "SİL" ? UiTema.GriButonMetin : Color.White,
                    Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                };
                b.Click += (_, _) =>
                {
                    if (t == "GİRİŞ") Dene();
                    else if (t == "SİL") _pin.Clear();
                    else _pin.AppendText(t);
                };
                tus.Controls.Add(b, i % 3, i / 3);
            }
            var sag = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            sag.Controls.Add(tus);
            sag.Controls.Add(new Label { Text = "PIN / Şifre", Dock = DockStyle.Top, Height = 28, ForeColor = UiTema.MetinSoluk });
            sag.Controls.Add(_pin);

            Controls.Add(sag);
            Controls.Add(_liste);
            Shown += (_, _) => _pin.Focus();
        }

        private void Dene()
        {
            if (_liste.SelectedItem is not GarsonTanim g) { Mesaj.Uyari(this, "Listeden adınızı seçin.", "CyvoDor"); return; }
            if (!string.Equals(g.Sifre ?? "", _pin.Text, StringComparison.Ordinal))
            {
                Mesaj.Uyari(this, "Şifre hatalı.", "CyvoDor");
                _pin.Clear();
                _pin.Focus();
                return;
            }
            Secilen = g;
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
