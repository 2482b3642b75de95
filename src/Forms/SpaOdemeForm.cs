/*
 * Takes payments against a SPA sale slip: the cashier picks a currency button, types or accepts an
 * amount on the keypad, then presses a payment type button to queue a payment. Stored payments are
 * loaded from SpaServis into _mevcut, and queued ones are kept in _yeni. Totals are summed in TL
 * across both lists and shown in the sale currency. Goster redraws the labels, currency buttons,
 * grid and button states, so every state change is followed by a call to it. Queued payments reach
 * the service only through Kaydet or Satışı Kapat, and Vazgeç drops them after confirmation.
 */
using System.Globalization;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Satis;
using ElmeMex.Masaustu.Spa;

namespace ElmeMex.Masaustu.Forms;

/// <summary>SPA ödeme alma ekranı: döviz seç → tutar → ödeme türü butonuyla tahsilatı alır.</summary>
public sealed class SpaOdemeForm : Form
{
    /// <summary>
    /// Every displayed number is formatted with Turkish culture, which uses a comma as the decimal
    /// separator, matching the keypad's "," key.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    private readonly SpaFis _fis;
    private readonly Dictionary<string, decimal> _kurlar;
    private readonly string _satisDoviz;
    /// <summary>
    /// Payments already stored for the slip; Yenile replaces the whole list, which is why it is not
    /// readonly.
    /// </summary>
    private List<SpaOdeme> _mevcut = new();
    /// <summary>
    /// Payments entered in this dialog but not yet saved; they are handed to OdemeleriKaydet on
    /// save or close and discarded on cancel.
    /// </summary>
    private readonly List<SpaOdeme> _yeni = new();
    /// <summary>
    /// Starts from the slip's account and is set when a Cari (type 3) payment asks for an account;
    /// it is passed with both save calls.
    /// </summary>
    private int _cariId;
    /// <summary>
    /// Empty means no currency is chosen, which keeps the payment type buttons disabled; it is
    /// cleared again after each added payment.
    /// </summary>
    private string _secDoviz = "";

    private readonly Label _lToplam = new(), _lAlinan = new(), _lKalan = new(), _lKalanBaslik = new(), _lSecDoviz = new();
    private readonly TextBox _girilen = new() { Font = new Font("Segoe UI", 20, FontStyle.Bold), Width = 230, TextAlign = HorizontalAlignment.Right };
    private readonly FlowLayoutPanel _dovizler = new() { Dock = DockStyle.Top, Height = 74, BackColor = UiTema.Panel, Padding = new Padding(10, 6, 10, 4) };
    private readonly List<PosButton> _turButonlari = new();
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill };
    private readonly PosButton _btnKapat = new() { Text = "Satışı Kapat", Renk = Color.FromArgb(220, 38, 38), RenkAlt = Color.FromArgb(185, 28, 28), Size = new Size(150, 44) };
    private readonly PosButton _btnKaydet = new() { Text = "Kaydet", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Size = new Size(120, 44) };
    private readonly PosButton _btnSil = new() { Text = "Seçili Ödemeyi Sil", Renk = Color.FromArgb(100, 116, 139), RenkAlt = Color.FromArgb(71, 85, 105), Size = new Size(170, 44) };
    private readonly PosButton _btnVazgec = new() { Text = "Vazgeç", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Size = new Size(110, 44) };

    /// <summary>
    /// Set only after a successful save with kapat: true, so the caller can tell a closed sale from
    /// a plain save, since both end with OK.
    /// </summary>
    public bool Kapandi { get; private set; }

    public SpaOdemeForm(SpaFis fis)
    {
        _fis = fis; _cariId = fis.CariId;
        // Rates and the sale currency are read once, so every conversion in the dialog uses this
        // snapshot.
        _kurlar = SpaServis.Kurlar();
        _satisDoviz = SpaServis.SatisDovizi;

        Text = "CyvoDor — Ödeme Al";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1040, 680);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10f);
        KeyPreview = true;
        MinimizeBox = false;
        MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;

        // Docked controls added later are laid out first, so the title bar ends up on top, then
        // the info strip, then the currency strip, and the body fills the rest.
        Controls.Add(Govde());
        Controls.Add(_dovizler);
        Controls.Add(UstBilgi());
        Controls.Add(UiTema.BaslikBar(this, $"Ödeme Al — {fis.OdaNo} {fis.Misafir}".Trim()));

        _btnKapat.Click += (_, _) => SatisiKapat();
        _btnKaydet.Click += (_, _) => KaydetVeCik();
        _btnSil.Click += (_, _) => SeciliSil();
        _btnVazgec.Click += (_, _) => Vazgec();
        // Escape is routed through Vazgec so that unsaved payments still ask for confirmation;
        // KeyPreview lets the form see the key before the focused text box does.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { e.Handled = true; Vazgec(); } };
        // Existing payments are fetched and the screen is drawn when the form loads.
        Load += (_, _) => { Yenile(); _girilen.Focus(); };
    }

    /// <summary>
    /// Builds three heading/value pairs at x 14, 330 and 650; the third heading has no fixed text
    /// because Goster switches it between remaining amount and change.
    /// </summary>
    private Panel UstBilgi()
    {
        Label Baslik(string t, int x) => new() { Text = t, AutoSize = true, Location = new Point(x, 8), ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        void Deger(Label l, int x, Color renk) { l.AutoSize = true; l.Location = new Point(x, 30); l.ForeColor = renk; l.Font = new Font("Segoe UI", 20f, FontStyle.Bold); }

        var p = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = UiTema.Panel, Padding = new Padding(14, 8, 14, 8) };
        p.Controls.Add(Baslik($"Satış Toplamı ({_satisDoviz})", 14));
        Deger(_lToplam, 14, UiTema.Metin);
        p.Controls.Add(_lToplam);
        p.Controls.Add(Baslik($"Alınan ({_satisDoviz})", 330));
        Deger(_lAlinan, 330, Color.FromArgb(22, 163, 74));
        p.Controls.Add(_lAlinan);
        _lKalanBaslik.AutoSize = true; _lKalanBaslik.Location = new Point(650, 8);
        _lKalanBaslik.ForeColor = UiTema.MetinSoluk; _lKalanBaslik.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        p.Controls.Add(_lKalanBaslik);
        Deger(_lKalan, 650, Color.FromArgb(220, 38, 38));
        p.Controls.Add(_lKalan);
        return p;
    }

    private Control Govde()
    {
        var gvd = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Arkaplan, Padding = new Padding(10) };

        // Sağ: tuş takımı + ödeme türü butonları
        var sag = new Panel { Dock = DockStyle.Right, Width = 380, BackColor = UiTema.Panel, Padding = new Padding(12) };
        _girilen.Location = new Point(12, 12);
        _lSecDoviz.AutoSize = false; _lSecDoviz.Size = new Size(110, 44); _lSecDoviz.Location = new Point(250, 12);
        _lSecDoviz.TextAlign = ContentAlignment.MiddleCenter; _lSecDoviz.ForeColor = UiTema.Vurgu; _lSecDoviz.Font = new Font("Segoe UI", 16f, FontStyle.Bold);
        sag.Controls.Add(_girilen); sag.Controls.Add(_lSecDoviz);
        string[] tus = { "7", "8", "9", "4", "5", "6", "1", "2", "3", "0", ",", "C" };
        // Twelve keys in three columns: key i sits at column i % 3 and row i / 3, with a 116 px
        // and 58 px pitch, so "0" (index 9) lands at (12, 240).
        for (int i = 0; i < tus.Length; i++)
        {
            string t = tus[i];
            var b = new PosButton { Text = t, Size = new Size(110, 52),
                Location = new Point(12 + (i % 3) * 116, 66 + (i / 3) * 58),
                Renk = t == "C" ? Color.FromArgb(220, 38, 38) : Color.FromArgb(51, 65, 85),
                RenkAlt = t == "C" ? Color.FromArgb(185, 28, 28) : Color.FromArgb(30, 41, 59), Font = new Font("Segoe UI", 16f, FontStyle.Bold), TabStop = false };
            b.Click += (_, _) =>
            {
                // "C" clears the entry, and a second comma is ignored so the text keeps at most
                // one decimal separator.
                if (t == "C") _girilen.Text = "";
                else { if (t == "," && _girilen.Text.Contains(',')) return; _girilen.Text += t; }
                // Focus returns to the box with the caret at the end, so keyboard typing continues
                // after a keypad press.
                _girilen.Focus(); _girilen.SelectionStart = _girilen.Text.Length;
            };
            sag.Controls.Add(b);
        }
        // 66 + 232 + 8 = 306, just below the four keypad rows.
        int y = 66 + 4 * 58 + 8;
        foreach (var (tid, tur) in SpaServis.OdemeTurleri)
        {
            // Type ids beyond 3 all get the purple colour.
            var renk = tid switch { 1 => Color.FromArgb(22, 163, 74), 2 => Color.FromArgb(37, 99, 235), 3 => Color.FromArgb(217, 119, 6), _ => Color.FromArgb(124, 58, 237) };
            // Two columns: the third button (Count 2) goes to column 0, row 1, at (12, 364).
            var b = new PosButton { Text = tur, Size = new Size(170, 52),
                Location = new Point(12 + (_turButonlari.Count % 2) * 176, y + (_turButonlari.Count / 2) * 58),
                Renk = renk, RenkAlt = ControlPaint.Dark(renk), Font = new Font("Segoe UI", 12f, FontStyle.Bold), Enabled = false };
            b.Click += (_, _) => OdemeEkle(tid);
            _turButonlari.Add(b);
            sag.Controls.Add(b);
        }
        // A typed '.' becomes ',' so the keyboard and the keypad give the same separator.
        _girilen.KeyPress += (_, e) => { if (e.KeyChar == '.') e.KeyChar = ','; };

        // Sol: ödeme tablosu + alt işlemler
        var sol = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Arkaplan, Padding = new Padding(10, 0, 0, 0) };
        EmlakUi.GridHazirla(_grid, duzenlenebilir: false);
        // Column order must match the argument order of the Rows.Add calls in Goster.
        UretimUi.Kol(_grid, "zaman", "Tarih / Saat", 16, true, DataGridViewContentAlignment.MiddleCenter);
        UretimUi.Kol(_grid, "not", "Ödeme Not", 12, true, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_grid, "tur", "Ödeme Türü", 14, true, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_grid, "kasiyer", "Kasiyer", 12, true, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_grid, "tutar", "Tutar", 11, true, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_grid, "kur", "Kur", 9, true, DataGridViewContentAlignment.MiddleRight, "N4");
        UretimUi.Kol(_grid, "dvz", "Döviz", 7, true, DataGridViewContentAlignment.MiddleCenter);
        UretimUi.Kol(_grid, "tl", "TL Tutar", 12, true, DataGridViewContentAlignment.MiddleRight, "N2");

        var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, BackColor = UiTema.Arkaplan, Padding = new Padding(0, 6, 0, 0), FlowDirection = FlowDirection.RightToLeft };
        alt.Controls.Add(_btnKapat); alt.Controls.Add(_btnKaydet); alt.Controls.Add(_btnVazgec); alt.Controls.Add(_btnSil);
        sol.Controls.Add(_grid); sol.Controls.Add(alt);

        gvd.Controls.Add(sol);
        gvd.Controls.Add(sag);
        return gvd;
    }

    private decimal OdenenTl => _mevcut.Sum(x => x.Tl) + _yeni.Sum(x => x.Tl);
    private decimal KalanTl => OdenenTl - _fis.NetTl;          // >0 ise para üstü, <0 hâlâ alınacak
    /// <summary>
    /// The 0.004 tolerance stops rounding residue from switching the screen into change mode.
    /// </summary>
    private bool ParaUstuModu => KalanTl > 0.004m;
    /// <summary>
    /// Divides by the sale currency's rate; for example, 3,500 TL at a rate of 35 gives 100.
    /// </summary>
    private decimal SatisDovizinde(decimal tl) => tl / SpaServis.Kur(_kurlar, _satisDoviz);
    /// <summary>
    /// Complete if both totals agree at two decimals in the sale currency or the TL gap is under
    /// 0.01. For example, net 3,500 TL and paid 3,499.90 TL at rate 35 round to 100.00 each, so it
    /// is complete.
    /// </summary>
    private bool Tamamlandi => Math.Round(SatisDovizinde(_fis.NetTl), 2) == Math.Round(SatisDovizinde(OdenenTl), 2) || Math.Abs(KalanTl) < 0.01m;

    private void Yenile()
    {
        // If loading fails, a warning is shown, the previous list is kept, and the screen is still
        // redrawn.
        try { _mevcut = SpaServis.Odemeler(_fis.Id); } catch (Exception ex) { Mesaj.Uyari(this, ex.Message); }
        Goster();
    }

    private void Goster()
    {
        _lToplam.Text = SatisDovizinde(_fis.NetTl).ToString("N2", Tr);
        _lAlinan.Text = SatisDovizinde(OdenenTl).ToString("N2", Tr);
        // The absolute value serves as either the amount still due or the change to give; the
        // heading and colour show which one it is.
        decimal kalan = Math.Abs(KalanTl);
        _lKalanBaslik.Text = ParaUstuModu ? "PARA ÜSTÜ (TL)" : "KALAN TUTAR (TL)";
        _lKalan.Text = kalan.ToString("N2", Tr);
        // Orange means change is due, green means settled (under 0.01), and red means money is
        // still owed.
        _lKalan.ForeColor = ParaUstuModu ? Color.FromArgb(217, 119, 6) : (kalan < 0.01m ? Color.FromArgb(22, 163, 74) : Color.FromArgb(220, 38, 38));

        // The buttons are rebuilt on each call so their amounts and highlight follow the current
        // state. Each shows the remainder in its currency, for example 700 TL at 35 shows 20.00.
        _dovizler.Controls.Clear();
        foreach (var d in SpaServis.Dovizler)
        {
            decimal kur = d == "TL" ? 1m : (_kurlar.TryGetValue(d, out var k) ? k : 0m);
            // Currencies with a missing or non-positive rate get no button, which also avoids
            // dividing by zero.
            if (kur <= 0) continue;
            var b = new PosButton { Text = d + "\n" + (kalan / kur).ToString("N2", Tr), Size = new Size(150, 58),
                Margin = new Padding(0, 0, 10, 0), Renk = d == _secDoviz ? UiTema.Vurgu : Color.FromArgb(51, 65, 85),
                RenkAlt = d == _secDoviz ? UiTema.VurguKoyu : Color.FromArgb(30, 41, 59),
                UstMetin = ParaUstuModu ? Color.FromArgb(253, 224, 71) : Color.White,
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                Enabled = !_fis.Kapandi && !Tamamlandi };
            var dd = d;
            b.Click += (_, _) => DovizSec(dd, kur);
            _dovizler.Controls.Add(b);
        }

        _grid.Rows.Clear();
        // Stored rows come first and new ones after; SeciliSil depends on this order to map a grid
        // row back to its list.
        foreach (var x in _mevcut)
            _grid.Rows.Add(x.Zaman.ToString("dd.MM.yyyy HH:mm"), x.Aciklama, x.Tur, x.Kasiyer, x.Tutar, x.Kur, x.Doviz, x.Tl);
        foreach (var x in _yeni)
        {
            int idx = _grid.Rows.Add(x.Zaman.ToString("dd.MM.yyyy HH:mm"), x.Aciklama + " (yeni)", x.Tur, x.Kasiyer, x.Tutar, x.Kur, x.Doviz, x.Tl);
            _grid.Rows[idx].DefaultCellStyle.BackColor = Color.FromArgb(254, 249, 195);
        }

        // Payment types can be chosen only after a currency is chosen and while the slip is open.
        bool secilebilir = !_fis.Kapandi && _secDoviz.Length > 0;
        foreach (var b in _turButonlari) b.Enabled = secilebilir;
        _btnKapat.Enabled = !_fis.Kapandi;
        _btnKaydet.Enabled = !_fis.Kapandi;
        _btnSil.Enabled = !_fis.Kapandi;
        _girilen.Enabled = !_fis.Kapandi;
        _lSecDoviz.Text = _secDoviz;
        if (_fis.Kapandi) Text = "CyvoDor — Ödemeler (kapalı satış)";
    }

    private void DovizSec(string doviz, decimal kur)
    {
        _secDoviz = doviz;
        // An empty box is prefilled with the remainder in the chosen currency; 700 TL at 35 gives
        // "20", because "0.##" drops trailing zeros. SelectAll then lets typing replace it.
        if (_girilen.Text.Trim().Length == 0)
            _girilen.Text = Math.Round(Math.Abs(KalanTl) / kur, 2).ToString("0.##", Tr);
        Goster();
        _girilen.Focus(); _girilen.SelectAll();
    }

    private void OdemeEkle(int turId)
    {
        if (_secDoviz.Length == 0) { Mesaj.Uyari(this, "Önce döviz türü seçin."); return; }
        // The amount must parse and be positive; its sign comes from the mode, not from the input.
        if (!UretimUi.Sayi(_girilen.Text, out decimal tutar) || tutar <= 0) { Mesaj.Uyari(this, "Tutar girin."); _girilen.Focus(); return; }
        decimal kur = SpaServis.Kur(_kurlar, _secDoviz);
        // The mode is captured before adding, because the new payment changes KalanTl.
        bool pUstu = ParaUstuModu;
        // In change mode the amount given, in TL, may exceed the change owed by at most 0.01; with
        // 50 TL owed, entering 60 TL is rejected.
        if (pUstu && tutar * kur > KalanTl + 0.01m) { Mesaj.Uyari(this, "Fazla para üstü veriyorsunuz."); _girilen.Text = ""; return; }

        if (turId == 3 && _cariId <= 0)             // Cari → muhasebe cari hesabı seçtir
        {
            var sec = CariIslemForm.HesapSecDialog.Sec(this);
            // Cancelling the account choice adds nothing.
            if (sec == null) return;
            _cariId = sec.HesapId;
        }

        // The name is taken from the same list that created the buttons.
        string tur = SpaServis.OdemeTurleri.First(x => x.Item1 == turId).Item2;
        // Change is recorded with a negative amount and IslemTipi -1, and a collection with a
        // positive amount and IslemTipi 1.
        _yeni.Add(new SpaOdeme
        {
            TurId = turId, Tur = tur,
            Doviz = _secDoviz, Kur = kur,
            Tutar = pUstu ? -tutar : tutar, IslemTipi = pUstu ? -1 : 1,
            Aciklama = pUstu ? "Para Üstü" : "Tahsilat", Zaman = DateTime.Now,
            CariId = turId == 3 ? _cariId : 0,
            Kasiyer = Oturum.Kullanici?.AdSoyad ?? ""
        });
        // The currency is cleared so the next payment needs an explicit currency choice.
        _girilen.Text = ""; _secDoviz = "";
        Goster();

        if (Tamamlandi && Mesaj.Onay(this, "Ödeme tamamlandı. Satış kapatılsın mı?"))
            SatisiKapat();
    }

    private void SeciliSil()
    {
        // A grid row index at or beyond the stored count points into _yeni: with 3 stored
        // payments, row 4 is _yeni[1]. Such rows are removed locally without asking.
        if (_grid.CurrentRow == null) return;
        int i = _grid.CurrentRow.Index;
        if (i >= _mevcut.Count)
        {
            int j = i - _mevcut.Count;
            if (j < _yeni.Count) _yeni.RemoveAt(j);
            Goster();
            return;
        }
        var o = _mevcut[i];
        if (!Mesaj.Onay(this, $"Seçili {o.Tur} ({o.Tutar:N2} {o.Doviz}) silinecektir. Emin misiniz?")) return;
        // Stored payments are deleted through the service after confirmation; the list is reloaded
        // even if the delete fails.
        try { SpaServis.OdemeSil(_fis.Id, o.Id); } catch (Exception ex) { Mesaj.Uyari(this, ex.Message); }
        Yenile();
    }

    private void KaydetVeCik()
    {
        // DialogResult is set only after the save returns, so a failed save leaves the form open
        // with its queue intact.
        try { SpaServis.OdemeleriKaydet(_fis.Id, _yeni, _cariId, kapat: false); DialogResult = DialogResult.OK; }
        catch (Exception ex) { Mesaj.Uyari(this, ex.Message); }
    }

    private void SatisiKapat()
    {
        // Closing needs an open slip and a complete payment; Kapandi is set only after the closing
        // save succeeds.
        if (_fis.Kapandi) return;
        if (!Tamamlandi) { Mesaj.Uyari(this, "Ödeme tamamlanmamış. Kapatılamaz!"); return; }
        try { SpaServis.OdemeleriKaydet(_fis.Id, _yeni, _cariId, kapat: true); Kapandi = true; DialogResult = DialogResult.OK; }
        catch (Exception ex) { Mesaj.Uyari(this, ex.Message); }
    }

    private void Vazgec()
    {
        // Confirmation is asked only when unsaved payments exist.
        if (_yeni.Count > 0 && !Mesaj.Onay(this, "Kasa işlemlerinden vazgeçiliyor (girilen yeni tahsilatlar kaydedilmeyecek).")) return;
        DialogResult = DialogResult.Cancel;
    }
}
