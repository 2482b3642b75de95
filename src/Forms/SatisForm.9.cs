/*
 * Adds the sales form's totals-panel refresh and three modal picker dialogs. ToplamPanel.Guncelle
 * rewrites its labels from totals passed in, and adds foreign-currency equivalents of the net
 * amount. FisSecimDialog lists receipts and, when given a lookup callback, shows the selected
 * receipt's lines beside the list. HizliDovizDialog picks one currency/amount/rate row, and
 * CariSecBakiyeliDialog searches accounts through a debounce timer. Each picker stores its choice
 * in a public property and sets DialogResult.OK before closing, so the chosen value is only
 * meaningful after an OK result.
 */
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

public sealed partial class SatisForm : Form
{
    private sealed partial class ToplamPanel : Panel
    {
        /// <summary>
        /// Toplam panelini yeniden yazar: kalem + miktar (fiş indiriminde Ara Toplam), net tutar ve $/€/£/₽ karşılıkları.
        /// </summary>
        public void Guncelle(int adet, decimal miktarToplam, decimal brut, decimal net, bool fisInd,
            Dictionary<string, decimal> kurlar)
        {
            // "0.###" keeps up to three decimals and drops trailing zeros, so a quantity of 2.500
            // renders as 2.5 (in Tr's separators) and 3 renders as 3.
            string satir1 = $"{adet} kalem   ·   Miktar {miktarToplam.ToString("0.###", Tr)}";
            // Only when fisInd is true is the gross amount appended as "Ara Toplam"; otherwise the
            // first line shows just the item count and quantity.
            _brut.Text = fisInd ? $"{satir1}   ·   Ara Toplam {brut.ToString("N2", Tr)} ₺" : satir1;
            _net.Text = $"{net.ToString("N2", Tr)} ₺";

            var doviz = new List<string>();
            // The array fixes the display order USD, EUR, GBP, RUB regardless of how the rate
            // dictionary is ordered.
            foreach (var (kurKodu, simge) in new[] { ("USD", "$"), ("EUR", "€"), ("GBP", "£"), ("RUB", "₽") })
            {
                // A currency is skipped when net is zero or negative, when its rate is missing, or
                // when the rate is not positive, which also keeps the division below from dividing
                // by zero.
                if (net > 0m && kurlar.TryGetValue(kurKodu, out decimal kur) && kur > 0m)
                {
                    // Net is divided by the rate: net 3400 with a USD rate of 34 gives "USD:
                    // $100.00" in Tr's number format.
                    doviz.Add($"{kurKodu}: {simge}{(net / kur).ToString("N2", Tr)}");
                }
            }
            // With no usable rates the list is empty and the label is cleared rather than keeping
            // the previous text.
            _doviz.Text = string.Join("    ", doviz);
            // The net label is re-laid out on every update to fill the right half of the panel:
            // with Width 500 it starts at x 250 and is 500 - 250 - 16 = 234 wide.
            _net.Bounds = new Rectangle(Width / 2, 6, Width - Width / 2 - 16, Height - TusRowMax);
        }

        /// <summary>
        /// Factory for auto-sized labels drawn on the dark brand background, with optional font
        /// style.
        /// </summary>
        private static Label Et(float boyut, Color renk, FontStyle stil = FontStyle.Regular) => new()
        {
            AutoSize = true,
            ForeColor = renk,
            BackColor = UiTema.MarkaKoyu,
            Font = new Font("Segoe UI", boyut, stil),
        };
    }

    // ---- Fiş seç iletişim kutusu: yenisi üstte; çift-tık / Enter / seç butonu fişi seçer, Esc veya Vazgeç iptal eder.
    //      IkinciSecildi = fiş ikinci butonla seçildi.
    private sealed class FisSecimDialog : Form
    {
        /// <summary>
        /// Receipt list grid; its row indexes line up with _idler.
        /// </summary>
        private readonly DataGridView _g;
        /// <summary>
        /// Created only in detail mode; stays null otherwise, which IcerikYenile checks.
        /// </summary>
        private readonly DataGridView? _detay;
        /// <summary>
        /// Receives a receipt number from _idler and yields that receipt's product/quantity lines.
        /// </summary>
        private readonly Func<int, IEnumerable<(string Urun, decimal Miktar)>>? _icerikGetir;
        /// <summary>
        /// Filled in the same loop that adds grid rows, so grid row i always belongs to receipt
        /// number _idler[i].
        /// </summary>
        private readonly List<int> _idler;
        /// <summary>
        /// Stays 0 unless Sec finds a valid current row.
        /// </summary>
        public int SeciliId { get; private set; }
        // İki alt butonlu diyalogda ikinci butona basıldı — DialogResult OK kalır, ayrım bu bayrakla
        public bool IkinciSecildi { get; private set; }

        /// <param name="icerikGetir">Verilirse liste+detay modu açılır: seçili fişin kalemleri sağ panelde görünür.</param>
        /// <param name="ikinciButonMetin">Verilirse seç butonunun yanında ikincil bir buton daha gösterilir;
        /// basılırsa SeciliId + IkinciSecildi=true ile döner.</param>
        public FisSecimDialog(string baslik, string butonMetin, Color btnRenk, Color btnRenkAlt,
            IEnumerable<(int No, DateTime Tarih, string? Saat, int Kalem, decimal Tutar)> satirlar,
            Func<int, IEnumerable<(string Urun, decimal Miktar)>>? icerikGetir = null, string? ikinciButonMetin = null)
        {
            _g = new DataGridView();
            _idler = new List<int>();
            // Grid order is the order of satirlar as given; no sorting happens here.
            var veri = satirlar.ToList();
            _icerikGetir = icerikGetir;
            bool detayli = icerikGetir is not null;

            Text = baslik;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            // Detail mode widens the dialog by 240 to make room for the 260-wide right panel.
            ClientSize = new Size(detayli ? 820 : 580, 460);
            Font = new Font("Segoe UI", 10F);
            BackColor = UiTema.Panel;
            // KeyPreview lets the form's KeyDown handler see Enter and Escape before the focused
            // grid does.
            KeyPreview = true;

            UiTema.IzgaraStil(_g);
            _g.Dock = DockStyle.Fill;
            KolonEkle(_g, "no", "Fiş No", 16, DataGridViewContentAlignment.MiddleLeft);
            KolonEkle(_g, "tarih", "Tarih", 22, DataGridViewContentAlignment.MiddleCenter);
            KolonEkle(_g, "saat", "Saat", 14, DataGridViewContentAlignment.MiddleCenter);
            KolonEkle(_g, "kalem", "Kalem", 14, DataGridViewContentAlignment.MiddleCenter);
            KolonEkle(_g, "tutar", "Tutar (₺)", 24, DataGridViewContentAlignment.MiddleRight, "N2");
            foreach (var (no, tarih, saat, kalem, tutar) in veri)
            {
                _idler.Add(no);
                // The receipt number is shown with a leading '#', while the raw number is kept in
                // _idler for lookup.
                _g.Rows.Add($"#{no}", tarih.ToString("dd.MM.yyyy"), SaatMetin(saat, tarih), kalem, tutar);
            }

            // Double-clicking the header row reports RowIndex -1 and is ignored.
            _g.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Sec(); };

            // Detay paneli: seçili satırın kalemleri
            Panel? detayPanel = null;
            if (detayli)
            {
                _detay = new DataGridView();
                UiTema.IzgaraStil(_detay);
                _detay.Dock = DockStyle.Fill;
                _detay.ReadOnly = true;
                KolonEkle(_detay, "urun", "Ürün", 65, DataGridViewContentAlignment.MiddleLeft);
                KolonEkle(_detay, "miktar", "Miktar", 35, DataGridViewContentAlignment.MiddleRight, "0.###");

                var detayBaslik = new Label
                {
                    Text = "Sepet İçeriği",
                    Dock = DockStyle.Top,
                    Height = 26,
                    ForeColor = UiTema.Metin,
                    BackColor = UiTema.Panel,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                };
                // The left padding separates the detail panel from the receipt list.
                var sag = new Panel { Dock = DockStyle.Right, Width = 260, BackColor = UiTema.Panel, Padding = new Padding(TusColMax, 0, 0, 0) };
                sag.Controls.Add(_detay);
                // The header is added after the detail grid so it docks at the top with the grid
                // filling the space below.
                sag.Controls.Add(detayBaslik);

                var gruplu = new Panel { Dock = DockStyle.Fill };
                // The fill-docked list is added before the right-docked panel, so the right panel
                // claims its width first and the list takes what remains.
                gruplu.Controls.Add(_g);
                gruplu.Controls.Add(sag);
                detayPanel = gruplu;

                // Every selection change re-fetches the lines for the new current row.
                _g.SelectionChanged += (_, _) => IcerikYenile();
            }

            var alt = new Panel { Dock = DockStyle.Bottom, Height = 74, BackColor = UiTema.Panel, Padding = new Padding(TusRowMax, TusColMax, TusRowMax, TusRowMax) };
            var btnSec = new PosButton { Text = butonMetin, Renk = btnRenk, RenkAlt = btnRenkAlt, Dock = DockStyle.Right, Width = 150, Font = new Font("Segoe UI", 11F, FontStyle.Bold) };
            btnSec.Click += (_, _) => Sec();
            var btnVazgec = new PosButton { Text = "Vazgeç (Esc)", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Dock = DockStyle.Right, Width = 130 };
            btnVazgec.Margin = new Padding(0, 0, 8, 0);
            btnVazgec.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

            PosButton? btnIkinci = null;
            if (ikinciButonMetin is not null)
            {
                btnIkinci = new PosButton
                {
                    Text = ikinciButonMetin,
                    Renk = Color.FromArgb(59, 130, 246),
                    RenkAlt = Color.FromArgb(29, 78, 216),
                    Dock = DockStyle.Right,
                    Width = 130,
                    Font = new Font("Segoe UI", 11F, FontStyle.Bold),
                };
                btnIkinci.Margin = new Padding(0, 0, 8, 0);
                // The flag is set before Sec so it is already in place when Sec sets OK and
                // closes.
                btnIkinci.Click += (_, _) => { IkinciSecildi = true; Sec(); };
            }

            alt.Controls.Add(btnSec);
            if (btnIkinci is not null) { alt.Controls.Add(btnIkinci); }

            alt.Controls.Add(btnVazgec);

            var ust = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = UiTema.Marka };
            ust.Controls.Add(new Label { Text = baslik, ForeColor = Color.White, AutoSize = true, Font = new Font("Segoe UI", 13F, FontStyle.Bold), Location = new Point(14, TusColMax) });

            // The fill content is added before the bottom and top bars so those dock first and the
            // content fills the middle.
            if (detayPanel is not null) { Controls.Add(detayPanel); } else { Controls.Add(_g); }

            Controls.Add(alt); Controls.Add(ust);

            KeyDown += (_, e) =>
            {
                // SuppressKeyPress keeps the grid from also handling Enter (moving to the next
                // row) after the selection is taken.
                if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; Sec(); }
                else if (e.KeyCode == Keys.Escape) { e.Handled = true; DialogResult = DialogResult.Cancel; Close(); }
            };
            // Focusing the grid on load lets arrow keys and Enter work immediately.
            Load += (_, _) => _g.Focus();
            // Preselection is guarded because an empty list has no Rows[0]; IcerikYenile is called
            // explicitly so the first receipt's lines appear at once.
            if (_idler.Count > 0)
            {
                _g.ClearSelection(); _g.Rows[0].Selected = true; _g.CurrentCell = _g.Rows[0].Cells[0];
                IcerikYenile();
            }
        }

        private void IcerikYenile()
        {
            // In plain list mode there is no detail grid or callback, so nothing is refreshed.
            if (_detay is null || _icerikGetir is null) { return; }
            // Clearing first means an invalid row or a failed lookup leaves the panel empty
            // instead of showing the previous receipt's lines.
            _detay.Rows.Clear();
            // No current row (for example an empty list) maps to -1 and is rejected below.
            int satirIdx = _g.CurrentRow?.Index ?? -1;
            if (satirIdx < 0 || satirIdx >= _idler.Count)
            {
                return;
            }

            try
            {
                // Rows added before a failing enumeration stay visible; the catch only stops the
                // rest from being added.
                foreach (var (urun, miktar) in _icerikGetir(_idler[satirIdx]))
                {
                    _detay.Rows.Add(urun, miktar);
                }
            }
            catch
            {   // detay okunamadı — fiş listesi yine de duruyor
            }
        }

        private void Sec()
        {
            // With no valid current row Sec does nothing and the dialog stays open.
            int idx = _g.CurrentRow?.Index ?? -1;
            if (idx < 0 || idx >= _idler.Count)
            {
                return;
            }
            SeciliId = _idler[idx];
            DialogResult = DialogResult.OK;
            Close();
        }

        // Hazır saat metni yoksa tarihin kendi saatinden (gece yarısıysa boş).
        private static string SaatMetin(string? saat, DateTime tarih)
            => !string.IsNullOrWhiteSpace(saat)
                ? saat.Trim()
                : tarih.TimeOfDay > TimeSpan.Zero ? tarih.ToString("HH:mm") : "";

        /// <summary>
        /// Columns share space by FillWeight, so weights 16, 22, 14, 14 and 24 split the width in
        /// those proportions; a format, when given, is applied with Tr as its provider.
        /// </summary>
        internal static void KolonEkle(DataGridView g, string ad, string bas, int w,
            DataGridViewContentAlignment hiz, string? fmt = null)
        {
            var kol = new DataGridViewTextBoxColumn { Name = ad, HeaderText = bas, FillWeight = w, DefaultCellStyle = { Alignment = hiz } };
            if (fmt is not null)
            {
                kol.DefaultCellStyle.Format = fmt;
                kol.DefaultCellStyle.FormatProvider = Tr;
            }

            g.Columns.Add(kol);
        }
    }

    // ---- Hızlı döviz tahsilat: döviz / tutar / kur satırlarından biri seçilir ----
    private sealed class HizliDovizDialog : Form
    {
        private readonly DataGridView _g = new();
        /// <summary>
        /// A private copy whose indexes match the grid rows added from it.
        /// </summary>
        private readonly List<(string Doviz, decimal Tutar, decimal Kur)> _satirlar;
        /// <summary>
        /// Null until a row is chosen; Sec returns the whole row tuple.
        /// </summary>
        public (string Doviz, decimal Tutar, decimal Kur)? Secili { get; private set; }

        public HizliDovizDialog(IReadOnlyList<(string Doviz, decimal Tutar, decimal Kur)> satirlar)
        {
            _satirlar = satirlar.ToList();
            Text = "Hızlı Döviz Tahsilat";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 360);
            Font = new Font("Segoe UI", 10F);
            BackColor = UiTema.Panel;
            KeyPreview = true;

            UiTema.IzgaraStil(_g);
            _g.Dock = DockStyle.Fill;
            KolonEkle("doviz", "Döviz", 30, DataGridViewContentAlignment.MiddleLeft);
            KolonEkle("tutar", "Tutar", 35, DataGridViewContentAlignment.MiddleRight, "N2");
            // Rates show four decimals, while amounts show two.
            KolonEkle("kur", "Kur", 35, DataGridViewContentAlignment.MiddleRight, "N4");
            foreach (var (d, t, k) in _satirlar)
            {
                _g.Rows.Add(d, t, k);
            }

            _g.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Sec(); };

            var alt = new Panel { Dock = DockStyle.Bottom, Height = 74, BackColor = UiTema.Panel, Padding = new Padding(TusRowMax, TusColMax, TusRowMax, TusRowMax) };
            var btnTamam = new PosButton { Text = "✓ Kaydet", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Dock = DockStyle.Right, Width = 150, Font = new Font("Segoe UI", 11F, FontStyle.Bold) };
            btnTamam.Click += (_, _) => Sec();
            var btnGeri = new PosButton { Text = "Geri (Esc)", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Dock = DockStyle.Right, Width = 140 };
            btnGeri.Margin = new Padding(0, 0, 8, 0);
            btnGeri.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            alt.Controls.Add(btnTamam); alt.Controls.Add(btnGeri);

            var ust = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = UiTema.Marka };
            ust.Controls.Add(new Label { Text = "F2 — Hızlı Döviz Tahsilat", ForeColor = Color.White, AutoSize = true, Font = new Font("Segoe UI", 12F, FontStyle.Bold), Location = new Point(14, 11) });

            Controls.Add(_g); Controls.Add(alt); Controls.Add(ust);

            KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; Sec(); }
                else if (e.KeyCode == Keys.Escape) { e.Handled = true; DialogResult = DialogResult.Cancel; Close(); }
            };
            Load += (_, _) => _g.Focus();
            // Preselect the first row when there is one, so Enter right away chooses it.
            if (_g.Rows.Count > 0) { _g.ClearSelection(); _g.Rows[0].Selected = true; _g.CurrentCell = _g.Rows[0].Cells[0]; }
        }

        private void Sec()
        {
            int idx = _g.CurrentRow?.Index ?? -1;
            // Without a valid current row, nothing is selected and the dialog stays open.
            if (idx < 0 || idx >= _satirlar.Count)
            {
                return;
            }

            Secili = _satirlar[idx];
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Same column setup as FisSecimDialog.KolonEkle, but always targets this dialog's own
        /// grid.
        /// </summary>
        private void KolonEkle(string ad, string bas, int w, DataGridViewContentAlignment hiz, string? fmt = null)
        {
            var kol = new DataGridViewTextBoxColumn { Name = ad, HeaderText = bas, FillWeight = w, DefaultCellStyle = { Alignment = hiz } };
            if (fmt is not null) { kol.DefaultCellStyle.Format = fmt; kol.DefaultCellStyle.FormatProvider = Tr; }
            _g.Columns.Add(kol);
        }
    }

    // ---- Tahsilat / ödeme için cari seçimi: ad / kod / GSM ile arama, sonuçlar bakiyesiyle listelenir ----
    private sealed partial class CariSecBakiyeliDialog : Form
    {
        /// <summary>
        /// Null until an account is chosen.
        /// </summary>
        public CariSatir? Secili { get; private set; }
        private readonly TextBox _ara = new();
        private readonly DataGridView _grid = new();
        private readonly Label _ipucu = new();
        private List<CariSatir> _sonuc = new();
        /// <summary>
        /// Debounce timer: each keystroke restarts the 400 ms countdown, so typing a name quickly
        /// triggers one search about 400 ms after the last key.
        /// </summary>
        private readonly System.Windows.Forms.Timer _araBekle = new() { Interval = 400 };

        public CariSecBakiyeliDialog()
        {
            Text = "Cari Seç — Tahsilat / Ödeme";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(560, 440);
            BackColor = UiTema.Panel;
            Font = new Font("Segoe UI", 10F);

            _ara.Dock = DockStyle.Top;
            _ara.Font = new Font("Segoe UI", 13F);
            _ara.BorderStyle = BorderStyle.FixedSingle;
            _ara.Height = 36;
            _ara.TextChanged += (_, _) => { _araBekle.Stop(); _araBekle.Start(); }; // her tuşta değil, 400 ms sakinleşirse
            // Stopping inside Tick makes the timer fire once per pause instead of repeating every
            // 400 ms.
            _araBekle.Tick += (_, _) => { _araBekle.Stop(); Ara(); };
            _ara.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    // Enter runs the search immediately and stops any pending tick so the same
                    // search is not run a second time.
                    _araBekle.Stop();
                    Ara();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
                else if (e.KeyCode == Keys.Down && _grid.Rows.Count > 0)
                {
                    _grid.Focus();
                    _grid.CurrentCell = _grid.Rows[0].Cells[0];
                }
            };
            // The timer is disposed together with the dialog.
            Disposed += (_, _) => _araBekle.Dispose();

            _ipucu.Dock = DockStyle.Top;
            _ipucu.Height = 24;
            _ipucu.Text = "  Cari adı / kodu / GSM yazın — sonuçlar bakiyesiyle birlikte gelir…";
            _ipucu.ForeColor = UiTema.MetinSoluk;
            _ipucu.Font = new Font("Segoe UI", 8.5F);
            _ipucu.TextAlign = ContentAlignment.MiddleLeft;

            _grid.Dock = DockStyle.Fill;
            _grid.ReadOnly = true;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.MultiSelect = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.RowHeadersVisible = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            UiTema.IzgaraStil(_grid);
            _grid.Columns.Add(Kol("Cari Adı", 46, DataGridViewContentAlignment.MiddleLeft));
            _grid.Columns.Add(Kol("Kod", 18, DataGridViewContentAlignment.MiddleLeft));
            _grid.Columns.Add(Kol("Bakiye", 36, DataGridViewContentAlignment.MiddleRight));
            _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Sec(); };
            // Enter inside the grid selects the current account, matching double-click and the Seç
            // button.
            _grid.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; Sec(); } };

            var alt = new Panel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(TusColMax) };
            var btnSec = new PosButton { Text = "Seç", Renk = UiTema.Mor, RenkAlt = Color.FromArgb(126, 34, 206), Dock = DockStyle.Right, Width = 130 };
            btnSec.Click += (_, _) => Sec();
            alt.Controls.Add(btnSec);

            Controls.Add(_grid); Controls.Add(_ipucu); Controls.Add(_ara); Controls.Add(alt);
            // ActiveControl and the Shown handler both put the caret in the search box so typing
            // can start at once.
            ActiveControl = _ara;
            Shown += (_, _) => _ara.Focus();
        }

        /// <summary>
        /// Sorting is disabled, so clicking a column header leaves the rows in the order they were
        /// added.
        /// </summary>
        private static DataGridViewTextBoxColumn Kol(string baslik, int agirlik, DataGridViewContentAlignment hiza) => new()
        {
            HeaderText = baslik,
            FillWeight = agirlik,
            ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = { Alignment = hiza },
        };

        /// <summary>
        /// A positive balance is shown as debtor (Borçlu) and a negative one as its absolute value
        /// marked creditor (Alacaklı): -1250.5 becomes 1250.50 in Tr's format plus " (Alacaklı)".
        /// Zero and null both fall to the fixed "0,00" text.
        /// </summary>
        private static string BakiyeMetni(decimal? bakiye) => bakiye switch
        {
            > 0m => bakiye.Value.ToString("N2", Tr) + " (Borçlu)",
            < 0m => Math.Abs(bakiye.Value).ToString("N2", Tr) + " (Alacaklı)",
            _ => "0,00",
        };
    }
}
