/*
 * Modal dialog that shows the live weight of one product with its unit price and total, and hands
 * the confirmed weight and the possibly edited price back to the caller. It fills itself from the
 * service's last reading, then subscribes to AgirlikDegisti and unsubscribes when closed. Readings
 * from other threads are coalesced so at most one UI update waits in the message queue. Enter or
 * Tamam confirms, falling back to manual entry when the weight is zero; Escape or Vazgeç cancels.
 */
using System.Globalization;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Tek ürün + teraziden canlı okunan kg + birim fiyat + toplam + Onayla/Vazgeç — yalnız okuma, teraziye
/// yazmaz/durdurmaz. Okuma: TeraziServis.AgirlikDegisti event'i; olay başka bir thread'den gelebileceği için
/// UI güncellemesi BeginInvoke ile yapılır.
/// </summary>
public sealed class TeraziPopupForm : Form
{
    /// <summary>
    /// Turkish formatting uses a comma as decimal separator and a dot for thousands, so 1234.5
    /// shows as "1.234,50" with N2.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    private readonly TeraziServis _terazi;
    private readonly string _urunAd;
    /// <summary>
    /// Last applied weight; both the total after a price change and the confirmation use it rather
    /// than a fresh reading.
    /// </summary>
    private decimal _sonKg;
    private decimal _guncelFiyat;

    /// <summary>Onaylanan kg (DialogResult = OK ise geçerli).</summary>
    public decimal SecilenKg { get; private set; }
    /// <summary>
    /// Starts as the price passed in and follows any edit made by double-clicking the price, so
    /// callers read it after an OK result.
    /// </summary>
    public decimal SecilenFiyat => _guncelFiyat;

    private readonly Label _kgVal = new(), _fiyatVal = new(), _toplamVal = new();
    private readonly ToolTip _ipucu = new();

    public TeraziPopupForm(TeraziServis terazi, string urunAd, decimal birimFiyat)
    {
        _terazi = terazi; _guncelFiyat = birimFiyat; _urunAd = urunAd;
        Text = "Terazi Bilgi";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        ClientSize = new Size(620, 300);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 11F);
        // KeyPreview lets the form's KeyDown see Enter and Escape even when a child control has
        // focus.
        KeyPreview = true;

        Controls.Add(Govde(urunAd));
        // The dialog is filled from the service's last known reading before subscribing, so it
        // does not show zeros until the next event.
        Uygula(_terazi.Son);

        _terazi.AgirlikDegisti += OnAgirlik;
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) Onayla();
            else if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
        };
        // Unsubscribing on close stops the service from calling into a disposed form.
        FormClosed += (_, _) => _terazi.AgirlikDegisti -= OnAgirlik;
    }

    private Control Govde(string urunAd)
    {
        var anaDizilim = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, Padding = new Padding(14),
            ColumnCount = 2, RowCount = 1, BackColor = UiTema.Arkaplan,
        };
        anaDizilim.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68));
        anaDizilim.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));

        var kutu = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4,
            BackColor = UiTema.Panel, Padding = new Padding(10), Margin = new Padding(0, 0, 10, 0),
        };
        kutu.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        kutu.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
        kutu.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        // The first row is a fixed 34-pixel title row, and the three value rows share the
        // remaining height equally.
        for (int i = 0; i < 3; i++) kutu.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / 3));

        var baslik = new Label
        {
            Text = urunAd, Dock = DockStyle.Fill, ForeColor = UiTema.Metin,
            Font = new Font("Segoe UI", 12, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
        };
        kutu.Controls.Add(baslik, 0, 0); kutu.SetColumnSpan(baslik, 2);

        SatirEkle(kutu, 1, "Kg", _kgVal, UiTema.Tehlike, Color.FromArgb(6, 95, 70), 26);
        SatirEkle(kutu, 2, "Fiyat", _fiyatVal, UiTema.TehlikeKoyu, Color.FromArgb(120, 53, 15), 22);
        SatirEkle(kutu, 3, "Toplam", _toplamVal, UiTema.VurguKoyu, UiTema.VurguKoyu, 30);

        // Fiyat satırı: çift tıkla → birim fiyat girişi (AdetNumpadDialog).
        _fiyatVal.Cursor = Cursors.Hand;
        _fiyatVal.DoubleClick += (_, _) => FiyatDegistir();
        _ipucu.SetToolTip(_fiyatVal, "Çift tıkla: fiyatı değiştir");

        anaDizilim.Controls.Add(kutu, 0, 0);

        // Sağ: Vazgeç / Tamam
        var butonlar = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = UiTema.Arkaplan,
        };
        butonlar.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        butonlar.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

        var vazgec = new PosButton
        {
            Text = "✕  Vazgeç", Renk = UiTema.Tehlike, RenkAlt = UiTema.TehlikeKoyu,
            Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 6), Yaricap = 14,
            Font = new Font("Segoe UI", 13, FontStyle.Bold),
        };
        vazgec.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        var tamam = new PosButton
        {
            Text = "✓  Tamam", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu,
            Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 0), Yaricap = 14,
            Font = new Font("Segoe UI", 14, FontStyle.Bold),
        };
        tamam.Click += (_, _) => Onayla();

        butonlar.Controls.Add(vazgec, 0, 0);
        butonlar.Controls.Add(tamam, 0, 1);

        anaDizilim.Controls.Add(butonlar, 1, 0);
        return anaDizilim;
    }

    private static void SatirEkle(TableLayoutPanel t, int row, string etiket, Label deger, Color etiketRenk, Color degerRenk, float degerBoyut)
    {
        t.Controls.Add(new Label
        {
            Text = etiket, Dock = DockStyle.Fill, ForeColor = etiketRenk,
            Font = new Font("Segoe UI", 18, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft,
        }, 0, row);
        deger.Dock = DockStyle.Fill;
        deger.Margin = new Padding(4);
        deger.ForeColor = degerRenk;
        deger.BackColor = Color.FromArgb(214, 235, 214);
        deger.Font = new Font("Segoe UI", degerBoyut, FontStyle.Bold);
        deger.TextAlign = ContentAlignment.MiddleRight;
        deger.Padding = new Padding(0, 0, 10, 0);
        // Placeholder until Uygula writes the first real value.
        deger.Text = "0,00";
        t.Controls.Add(deger, 1, row);
    }

    private void OnAgirlik(TeraziServis.Tarti t)
    {
        // A reading that arrives after disposal is dropped.
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            // UI delegeleri birikmesin: kuyrukta en fazla bir bekleyen delege olur, o da en son okunan
            // değeri uygular.
            _sonOkuma = t;
            // Exchange sets the flag and returns the old value. A 1 means a delegate is already
            // queued and will pick up the stored reading. For example, three readings before the
            // UI thread runs queue one delegate, and that delegate applies the third.
            if (Interlocked.Exchange(ref _uiBekliyor, 1) == 1) return;
            // If BeginInvoke throws, the flag is reset so later readings can queue again.
            try
            {
                // The flag is cleared before applying, so a reading that comes in during Uygula
                // queues a new delegate instead of being lost.
                BeginInvoke(() => { Interlocked.Exchange(ref _uiBekliyor, 0); Uygula(_sonOkuma); });
            }
            catch { Interlocked.Exchange(ref _uiBekliyor, 0); }
        }
        else Uygula(t);
    }

    private TeraziServis.Tarti _sonOkuma;
    private int _uiBekliyor;

    private void Uygula(TeraziServis.Tarti t)
    {
        _sonKg = t.Kg;
        _kgVal.Text = t.Kg.ToString("0.000", Tr);
        // The colour marks whether the reading is reported as stable.
        _kgVal.ForeColor = t.Kararli ? UiTema.Basari : UiTema.Uyari;
        _fiyatVal.Text = _guncelFiyat.ToString("N2", Tr);
        // The total is price times weight; for example, 40 × 1.250 kg shows "50,00".
        _toplamVal.Text = (_guncelFiyat * t.Kg).ToString("N2", Tr);
    }

    private void FiyatDegistir()
    {
        decimal? fiyat = AdetNumpadDialog.SorFiyat(this, "Birim Fiyat", _urunAd + " — yeni birim fiyat (TL)", _guncelFiyat);
        // "is not > 0" is also true for null, so a cancelled dialog and a zero or negative price
        // all leave the price unchanged.
        if (fiyat is not > 0) return;
        _guncelFiyat = fiyat.Value;
        _fiyatVal.Text = _guncelFiyat.ToString("N2", Tr);
        // The total is recomputed from the last weight, because no new reading may arrive to do
        // it.
        _toplamVal.Text = (_guncelFiyat * _sonKg).ToString("N2", Tr);
    }

    private void Onayla()
    {
        // A weight of zero or below offers manual entry, and answering No leaves the dialog open.
        if (_sonKg <= 0)
        {
            // Ağırlık okunamadı → kullanıcıya kg'yi elle girme seçeneği sunulur.
            if (Mesaj.Goster(this,
                    "Teraziden ağırlık okunamadı (0).\n\nKG'yi elle girmek ister misiniz?",
                    "Terazi", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // Manual entry starts at 1 kg. Cancelling, or a value not above zero, returns with the
            // dialog still open and SecilenKg unchanged.
            decimal? kg = AdetNumpadDialog.SorKg(this, "KG Girişi", _urunAd + " — ağırlık (kg)", 1m);
            if (kg is not > 0) return;
            SecilenKg = kg.Value;
            DialogResult = DialogResult.OK; Close();
            return;
        }
        // The last displayed weight is returned, stable or not.
        SecilenKg = _sonKg;
        DialogResult = DialogResult.OK;
        Close();
    }
}
