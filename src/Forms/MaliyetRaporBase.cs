/*
 * Provides the shared workflow for cost reports: a one-row filter bar with date pickers,
 * report-specific options, a Listele button and a status label, plus cost recalculation and a
 * cached row list. Getir runs an incremental calculation the first time it is called and again
 * after each YenidenListele, then loads rows through the subclass's Veri once and answers later
 * searches from that cache through Eslesir. The extra button runs a full recalculation after the
 * user confirms. Changing a date only updates T1 or T2; nothing is recalculated until Listele is
 * pressed.
 */
using System.Globalization;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// Maliyet raporu iskeleti. Her rapor yalnız kendi listesini, kolonlarını ve filtrelerini ekler; tarih
/// seçimi, rapora özgü filtreler ve Listele düğmesi şablonun üst filtre çubuğunda tek satırda toplanır.
public abstract class MaliyetRaporBase<T> : BaseListForm<T> where T : class
{
    protected static readonly CultureInfo TrK = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// T1 defaults to the first day of the current month and T2 to today; subclasses such as
    /// EnvanterRaporForm read T2 in Veri and DosyaAdi.
    /// </summary>
    protected DateTime T1 = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    protected DateTime T2 = DateTime.Today;

    // Hesap ilk kez istendiğinde (ve "Listele" sonrası) çalışır; sıradan arama anında yalnız önbellekten
    // süzülür.
    private bool _hesapGerekli = true;
    /// <summary>
    /// Null means the rows must be fetched again through Veri; otherwise it holds the last fetched
    /// list.
    /// </summary>
    private List<T>? _onbellek;
    private readonly Label _bilgi = new()
    {
        AutoSize = true,
        ForeColor = UiTema.MetinSoluk,
        Font = new Font("Segoe UI", 9F, FontStyle.Bold),
        Margin = new Padding(14, 11, 0, 0)
    };

    protected abstract List<T> Veri();
    protected abstract bool Eslesir(T k, string q);
    protected virtual bool TarihAraligi => true;
    protected virtual void EkFiltreler(FlowLayoutPanel bar) { }

    // Durum sekmeleri yok; filtreler şablonun üst filtre çubuğunda toplanır.
    protected override bool DurumSekmeleriVar => false;

    protected override IEnumerable<(string, Action<PosButton>)> EkButonlar =>
    [
        ("Maliyetleri Yeniden Hesapla", _ => TumunuHesapla())
    ];

    protected override IEnumerable<T> Getir(GridSorgu sorgu)
    {
        if (_hesapGerekli)
        {
            // The flag is cleared before calculating, and HesaplaCalistir catches its own errors,
            // so a failed calculation leaves its message on the label and is not retried until
            // YenidenListele sets the flag again.
            _hesapGerekli = false;
            HesaplaCalistir(tumu: false);
            _onbellek = null; // tarih/seçenek değiştiğinden eski önbellek geçersiz
        }
        // Veri runs only when the cache is null, so typing in the search box never triggers a new
        // fetch.
        _onbellek ??= Veri();
        var q = sorgu.Arama.Trim();
        // An empty or whitespace-only search returns the cached list itself; otherwise the filter
        // is lazy and runs Eslesir with the trimmed text only when the result is enumerated.
        return q.Length == 0 ? _onbellek : _onbellek.Where(k => Eslesir(k, q));
    }

    /// Tarih aralığı / seçenekler değiştiğinde (Listele) maliyetleri yeniden hesaplayıp listeyi tazeler.
    protected void YenidenListele()
    {
        _hesapGerekli = true;
        _onbellek = null;
        Yenile();
    }

    private void TumunuHesapla()
    {
        if (Mesaj.Goster(this,
                "Tüm stokların maliyeti \"" + MaliyetServis.YontemAdi(MaliyetServis.Yontem) + "\" yöntemiyle " +
                "baştan hesaplanacak.\nHareket sayısına göre birkaç dakika sürebilir. Devam edilsin mi?",
                "Maliyetleri Yeniden Hesapla", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        // Unlike YenidenListele, this leaves _hesapGerekli unchanged, so after the full
        // calculation Getir only fetches the rows again because the cache was cleared.
        HesaplaCalistir(tumu: true);
        _onbellek = null;
        Yenile();
    }

    /// Maliyetleri hesaplar; ilerlemeyi ve sonucu filtre çubuğundaki bilgi etiketinde gösterir.
    private void HesaplaCalistir(bool tumu)
    {
        try
        {
            UseWaitCursor = true;
            _bilgi.Text = "Maliyetler hesaplanıyor…";
            _bilgi.Refresh();
            var n = MaliyetServis.Hesapla(tumu, (yapilan, toplam) =>
            {
                _bilgi.Text = $"Maliyetler hesaplanıyor… {yapilan}/{toplam} stok";
                _bilgi.Refresh();
                // Processes pending window messages so the progress text repaints before Hesapla
                // returns.
                Application.DoEvents();
            });
            BilgiYaz(n);
        }
        catch (Exception ex)
        {
            // Any exception is shown on the label in the danger colour instead of propagating;
            // BilgiYaz restores the normal colour after the next successful run.
            _bilgi.ForeColor = UiTema.Tehlike;
            _bilgi.Text = "Maliyet hesaplanamadı: " + ex.Message;
        }
        finally { UseWaitCursor = false; }
    }

    private void BilgiYaz(int yeniHesaplanan)
    {
        var (son, stok) = MaliyetServis.HesapBilgisi();
        _bilgi.ForeColor = UiTema.MetinSoluk;
        // Example: with a last calculation time present and 12 stocks newly updated, the text ends
        // with that formatted time and "12 stok güncellendi"; a null time or a zero count drops
        // its part.
        _bilgi.Text = $"Yöntem: {MaliyetServis.YontemAdi(MaliyetServis.Yontem)}   ·   {stok} stok" +
                      (son is { } s ? $"   ·   son hesap {s:dd.MM.yyyy HH:mm}" : "") +
                      (yeniHesaplanan > 0 ? $"   ·   {yeniHesaplanan} stok güncellendi" : "");
    }

    /// Şablonun üstündeki filtre çubuğu: tek satırda tarih aralığı + rapora özgü filtreler + Listele.
    protected override Control UstFiltreBar()
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            BackColor = UiTema.Panel,
            Padding = new Padding(8, 6, 8, 2),
            WrapContents = true
        };
        if (TarihAraligi)
        {
            // The pickers keep only the date part and do not start a listing themselves.
            var p1 = Pk(T1); p1.ValueChanged += (_, _) => T1 = p1.Value.Date;
            var p2 = Pk(T2); p2.ValueChanged += (_, _) => T2 = p2.Value.Date;
            bar.Controls.Add(Et("Tarih:"));
            bar.Controls.Add(p1);
            bar.Controls.Add(Et("—"));
            bar.Controls.Add(p2);
        }
        else
        {
            var p2 = Pk(T2); p2.ValueChanged += (_, _) => T2 = p2.Value.Date;
            bar.Controls.Add(Et("Tarih itibarıyla:"));
            bar.Controls.Add(p2);
        }
        // Report-specific controls are placed between the dates and the Listele button, and the
        // status label comes last on the bar.
        EkFiltreler(bar);
        var ara = new PosButton
        {
            Text = "Listele",
            Renk = Color.FromArgb(37, 99, 235), RenkAlt = Color.FromArgb(29, 78, 216),
            Size = new Size(96, 34), Margin = new Padding(10, 2, 0, 2)
        };
        ara.Click += (_, _) => YenidenListele();
        bar.Controls.Add(ara);
        bar.Controls.Add(_bilgi);
        return bar;

        static Label Et(string t) => new()
        {
            Text = t, AutoSize = true, ForeColor = UiTema.Metin,
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
            Margin = new Padding(8, 10, 4, 0)
        };
        static DateTimePicker Pk(DateTime v) => new()
        {
            Format = DateTimePickerFormat.Short, Value = v, Width = 120,
            Font = new Font("Segoe UI", 10F), Margin = new Padding(0, 5, 0, 0)
        };
    }

    protected static CheckBox Onay(string metin, bool secili) => new()
    {
        Text = metin, Checked = secili, AutoSize = true, ForeColor = UiTema.Metin,
        Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
        Margin = new Padding(12, 9, 0, 0)
    };

    protected static bool Icerir(string s, string q) => s.Contains(q, StringComparison.OrdinalIgnoreCase);
}
