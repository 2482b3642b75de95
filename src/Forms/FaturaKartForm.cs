/*
 * Builds the Windows Forms screen for entering a sales or purchase invoice, with header, customer,
 * line-item grid, totals and e-invoice fields. The constructor picks the mode: editing an existing
 * invoice, or creating a new one that may start from a copy, order, quote or prepared source. When
 * an invoice to edit is given, every such source is dropped. The window title, the incoming
 * e-invoice check and the balance column all depend on these mode fields.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Efatura;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

public sealed partial class FaturaKartForm : BaseKartForm
{
    /// <summary>
    /// True for a sales invoice and false for a purchase invoice; it picks the "Satış"/"Alış" title
    /// suffix and gates BakiyeKolonu.
    /// </summary>
    private readonly bool _satis;
    /// <summary>
    /// Non-null means an existing invoice is being edited; EkranBaslik and GelenEFaturaMi read it,
    /// and the constructor discards every start source when it is set.
    /// </summary>
    private readonly FaturaBaslik _duzelt;
    /// <summary>
    /// The exact text is the parameter key passed to ParamServis.Bool when _bakiyeAcik is
    /// initialised, so changing it changes which setting is read.
    /// </summary>
    public const string ParamBakiyeKontrol = "Stok çıkış işlemlerinde bakiye kontrol et";
    private readonly bool _tumTurlerGoster;
    private bool _hizmetMod;
    private bool _kdvDahil;
    private PosButton _silinenSatirlarBtn;
    private int _secilenCariId;
    // Gelen e-fatura bilgisi ekran ömrü boyunca bir kez sorgulanır.
    private bool? _gelenEFatura;
    /// <summary>
    /// Static, so one value is shared by every instance of this form for the life of the process;
    /// null until something assigns it.
    /// </summary>
    private static bool? _altAcik;
    private PosButton _fisAktarBtn;
    /// <summary>
    /// This field and the three source fields below stay null whenever _duzelt is given, because
    /// the constructor only keeps them for new invoices.
    /// </summary>
    private readonly FaturaBaslik _kopyaKaynak;
    private readonly SiparisFaturaKaynak _siparisKaynak;
    private readonly TeklifFaturaKaynak _teklifKaynak;
    private readonly HazirFaturaKaynak _hazirKaynak;
    /// <summary>
    /// True only when both conditions hold; a purchase form gives false even when the parameter is
    /// on.
    /// </summary>
    private bool BakiyeKolonu => _satis && _bakiyeAcik;
    /// <summary>
    /// A field initialiser, so the parameter is read once per form instance, before the constructor
    /// body runs; false is passed as the second argument.
    /// </summary>
    private readonly bool _bakiyeAcik = ParamServis.Bool(ParamBakiyeKontrol, false);
    /// <summary>
    /// Two-level map from an integer key to integer-keyed decimal values; each form instance starts
    /// with it empty.
    /// </summary>
    private readonly Dictionary<int, Dictionary<int, decimal>> _bakiyeCache =
        new Dictionary<int, Dictionary<int, decimal>>();
    private readonly List<int> _aktarilanSatisFisleri = new List<int>();
    private readonly List<FaturaKalem> _silinenSatirlar = new List<FaturaKalem>();

    private bool GelenEFaturaMi()
    {
        // ??= evaluates the right side only while the field is null, so the service is asked at
        // most once; for a new invoice the && short-circuits to false without calling
        // EfaturaServis.
        _gelenEFatura ??= _duzelt != null && EfaturaServis.GelenMi(_duzelt.FatId);
        return _gelenEFatura.Value;
    }

    /// <summary>
    /// Editing wins over copying; for example, with _duzelt null, _kopyaKaynak set and _satis
    /// false, the title is "Fatura Çoğalt — Alış".
    /// </summary>
    protected override string EkranBaslik => (_duzelt != null ? "Fatura Düzelt — " : _kopyaKaynak != null ? "Fatura Çoğalt — " : "Yeni Fatura — ") + (_satis ? "Satış" : "Alış");

    /// <summary>
    /// Can be set only from inside this form; its value stays 0 until something in the form assigns
    /// it.
    /// </summary>
    public int SonFatId { get; private set; }

    private readonly ComboBox _fistur = Combo(240);
    private readonly TextBox _fatno = Kutu(160), _cariAra = Kutu(240), _firma = Kutu(210), _unvan = Kutu(478),
        _adres1 = Kutu(300), _adres2 = Kutu(170), _vd = Kutu(160), _vdno = Kutu(160);
    private readonly DataGridView _cariListe = SecimGrid();
    private readonly DateTimePicker _tarih = Picker(), _vade = Picker();
    private readonly ComboBox _proje = Combo(200), _masMer = Combo(200), _sube = Combo(196), _depo = Combo(196),
        _doviz = Combo(76);
    private readonly TextBox _kur = Kutu(76), _aciklama = Kutu(196);
    private readonly PosButton _modStok = Chip("STOK"), _modHizmet = Chip("HİZMET"), _kdvDahilChip = Chip("KDV DAHİL");
    private readonly KalemGrid _grid = new();
    private readonly ContextMenuStrip _satirMenu = new ContextMenuStrip();
    private readonly ToolStripMenuItem _stokKartAcMenu = new ToolStripMenuItem("Stok Kartını Aç");
    private readonly ToolStripMenuItem _yeniStokAcMenu = new ToolStripMenuItem("Yeni Stok Kartı Aç");
    private readonly ContextMenuStrip _kolonMenu = new ContextMenuStrip();
    private readonly TextBox _tBrut = ToplamKutu(), _tInd = ToplamKutu(), _tNet = ToplamKutu(), _tOtv = ToplamKutu(),
        _tOiv = ToplamKutu(), _tKdv = ToplamKutu(), _tGenel = ToplamKutu(true);
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread, every 400 ms here; it is created
    /// stopped.
    /// </summary>
    private readonly System.Windows.Forms.Timer _araBekle = new() { Interval = 400 };
    private readonly PosButton _efGonderBtn = new() { Text = "E-Fatura/E-Arşiv Gönder", Font = new Font("Segoe UI", 9f, FontStyle.Bold) },
        _efDurumBtn = new() { Text = "Durum Sorgula", Font = new Font("Segoe UI", 9f, FontStyle.Bold) },
        _efNoVerBtn = new() { Text = "E-Fatura No Ver", Font = new Font("Segoe UI", 9f, FontStyle.Bold) },
        _efGoruntuBtn = new() { Text = "Önizle / Yazdır", Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
    private readonly Label _efMukellefEt = new() { AutoSize = true, Location = new Point(14, 14), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) },
        _efDetayEt = new() { AutoSize = true, Location = new Point(14, 44), Font = new Font("Segoe UI", 9f) };
    private readonly DataGridView _kdvGrid = new();
    private readonly ToolTip _efIpucu = new();
    // E-Fatura sekmesi alanları
    private readonly ComboBox
        _efDurum = Combo(150), _efDevletDurum = Combo(110), _efFaturaTuru = Combo(160),
        _efIletimYontemi = Combo(110);
    private readonly TextBox
        _efFaturaNo = Kutu(150), _efPostaKutusu = Kutu(150), _efRedAciklama = Kutu(150), _efTelefon = Kutu(110),
        _efFax = Kutu(110), _efEmail = Kutu(150), _efAciklama = Kutu(150), _efWebAdresi = Kutu(150), _efIban = Kutu(190);
    private readonly ComboBox _kdvSizlikSec = Combo(150, 360);
    private readonly DateTimePicker
        _iade1Tarih = new() { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Width = 115, Font = new Font("Segoe UI", 10f) },
        _iade2Tarih = new() { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Width = 115, Font = new Font("Segoe UI", 10f) };
    private readonly TextBox
        _iade1No = Kutu(110),
        _iade2No = Kutu(110);
    private readonly TabControl _efTab = new() { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9f) };
    private readonly TabPage _efSayfa = new("E-Fatura Özeti");
    private readonly TextBox
        _eiSaticiUnvan = Kutu(280), _eiSaticiVkno = Kutu(140),
        _eiAliciUnvan = Kutu(280), _eiAliciVkno = Kutu(140),
        _eiIslemBaslatanUnvan = Kutu(280), _eiIslemBaslatanVkno = Kutu(140),
        _eiTasiyiciUnvan = Kutu(280), _eiTasiyiciVkno = Kutu(140),
        _eiAracPlaka = Kutu(140), _eiDorsePlaka = Kutu(140),
        _eiSoforAdSoyad = Kutu(200), _eiSoforId = Kutu(140),
        _eiTeslimatTanim = Kutu(200), _eiTasiyiciPostaKutusu = Kutu(140),
        _eiTeslimatAdres = Kutu(400), _eiTeslimatIl = Kutu(200), _eiTeslimatIlce = Kutu(200), _eiTeslimatUlke = Kutu(200);
    private readonly TextBox _ind1T = Kutu(110), _ind1O = Kutu(70), _ind2T = Kutu(110), _ind2O = Kutu(70), _ind3T = Kutu(110), _ind3O = Kutu(70),
        _ek1T = Kutu(110), _ek1O = Kutu(70), _ek2T = Kutu(110), _ek2O = Kutu(70), _ek3T = Kutu(110), _ek3O = Kutu(70);
    private readonly TextBox _irsaliyeNo = Kutu(220);
    /// <summary>
    /// Starts unchecked like the return dates, so a waybill date is optional.
    /// </summary>
    private readonly DateTimePicker _irsaliyeTarih = new() { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Width = 140, Font = new Font("Segoe UI", 10f) };
    private readonly TextBox _fisAciklama = Kutu(400);
    private readonly TextBox _iptalAciklama = Kutu(400);
    private readonly TextBox _tEkIndirimBilgi = ToplamKutu();
    private readonly List<FaturaVergiSatiri> _vergiSatirlari = new();
    private readonly DataGridView _vergiGrid = new();
    private readonly ToolTip _isbIpucu = new();
    private readonly DataGridView _irsaliyelerGrid = new();
    private readonly ComboBox _odemeHesapSec = Combo(320);
    private readonly TextBox _odemeTutar = Kutu(160);
    /// <summary>
    /// Both start as empty strings rather than null, so string comparisons on them work before any
    /// code has been chosen.
    /// </summary>
    private string _sonSecilenKod = "";
    private string _sonKodCozulen = "";

    public FaturaKartForm(bool satis, FaturaBaslik duzelt = null, bool tumTurlerGoster = false, FaturaBaslik kopyaKaynak = null,
        SiparisFaturaKaynak siparisKaynak = null, TeklifFaturaKaynak teklifKaynak = null, HazirFaturaKaynak hazirKaynak = null)
    {
        _satis = satis;
        _duzelt = duzelt;
        // Clearing the sources when editing means passing both duzelt and a source behaves exactly
        // like editing alone.
        _kopyaKaynak = duzelt == null ? kopyaKaynak : null;
        _siparisKaynak = duzelt == null ? siparisKaynak : null;
        _teklifKaynak = duzelt == null ? teklifKaynak : null;
        _hazirKaynak = duzelt == null ? hazirKaynak : null;
        _tumTurlerGoster = tumTurlerGoster;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        // ClientSize sets the restored window size, and MinimumSize keeps the user from shrinking
        // it below 1220×620 once the window leaves the maximised state.
        ClientSize = new Size(1220, 720);
        MinimumSize = new Size(1220, 620);
        WindowState = FormWindowState.Maximized;
        _unvan.BackColor = Color.FromArgb(233, 250, 233);
        // The exchange rate starts at "1", the value for an invoice that needs no currency
        // conversion.
        _kur.Text = "1";
    }
}
