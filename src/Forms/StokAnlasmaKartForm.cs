/*
 * Edits one stock agreement for a customer account: a header (account, sub-account, type, date
 * range, number, note, active flag) and a grid of stock lines with price, VAT, currency and three
 * discount rates. Yukle loads the active brand list, then either sets defaults or copies fields
 * and lines from the edited or copied agreement. Each grid row carries its StokAnlasmaSatir in
 * Tag. KodCoz creates or refreshes that object when a code is typed, SatirYaz pushes it into the
 * cells, and SatirOku pulls edited cells back. Kaydet validates, reads back only rows whose Tag
 * has a positive StokId, and passes header and lines to StokAnlasmaServis.Kaydet. _markalar must
 * be filled before rows are written, because the brand column and SatirYaz both check values
 * against it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms
{
    /// <summary>
    /// Cari Stok Anlaşması kartı (yeni / düzelt / çoğalt).
    /// </summary>
    public sealed class StokAnlasmaKartForm : BaseKartForm
    {
        /// <summary>
        /// Agreement being edited. When set, its Id is kept on save and its number and active flag
        /// are loaded.
        /// </summary>
        private readonly StokAnlasma? _duzelt;
        /// <summary>
        /// Copy source. Its lines are loaded with Id reset to 0 so they are saved as new lines.
        /// </summary>
        private readonly StokAnlasma? _kopya;
        /// <summary>
        /// HesapId of the chosen account. 0 means none, and Kaydet refuses to save while it is 0 or
        /// less.
        /// </summary>
        private int _cariId;

        /// <summary>
        /// Edit mode wins over copy mode, and both win over a new agreement.
        /// </summary>
        protected override string EkranBaslik => _duzelt == null
            ? (_kopya == null ? "Yeni Cari Stok Anlaşması" : "Cari Stok Anlaşması Çoğalt")
            : "Cari Stok Anlaşması Düzelt";

        public StokAnlasmaKartForm(StokAnlasma? duzelt, StokAnlasma? kopyaKaynak = null)
        {
            _duzelt = duzelt;
            // If both arguments are passed, the copy source is dropped and the form works in edit
            // mode.
            _kopya = duzelt == null ? kopyaKaynak : null;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            ClientSize = new Size(1180, 680);
            MinimumSize = new Size(1000, 540);
        }

        // ---------------- Kontroller ----------------

        private readonly TextBox _cariKodu = UretimUi.Kutu(110, saltOkunur: true);
        private readonly TextBox _cariAdi = UretimUi.Kutu(330, saltOkunur: true);
        private readonly PosButton _cariSec = new() { Text = "Seç…", Size = new Size(64, 26), Font = new Font("Segoe UI", 9F) };
        /// <summary>
        /// Holds Secenek items. CariAta always puts an Id 0 placeholder at index 0.
        /// </summary>
        private readonly ComboBox _altCari = UretimUi.Combo(330);

        private readonly ComboBox _tur = UretimUi.Combo(120);
        private readonly DateTimePicker _bas = new() { Format = DateTimePickerFormat.Short, Width = 130, Font = new Font("Segoe UI", 10F) };
        /// <summary>
        /// The checkbox marks whether an end date exists; unchecked is saved as a null STarih
        /// (open-ended).
        /// </summary>
        private readonly DateTimePicker _bit = new() { Format = DateTimePickerFormat.Short, Width = 130, Font = new Font("Segoe UI", 10F), ShowCheckBox = true };

        private readonly TextBox _no = UretimUi.Kutu(160);
        private readonly TextBox _aciklama = UretimUi.Kutu(470);
        private readonly CheckBox _aktif = new()
        {
            Text = "Anlaşma Aktif",
            AutoSize = true,
            Checked = true,
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
            ForeColor = UiTema.Metin,
        };

        /// <summary>
        /// Rate used by the three bulk discount buttons; it must parse to a value from 0 to 100.
        /// </summary>
        private readonly TextBox _topluOran = UretimUi.Kutu(60);
        private readonly UretimKalemGrid _grid = new();
        private readonly Label _ozet = new()
        {
            AutoSize = true,
            ForeColor = UiTema.MetinSoluk,
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
        };

        // ---------------- Form ----------------

        protected override Control Govde()
        {
            var g = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };

            // Top of header row i: 24, 56, 88 and 120 for rows 0 to 3.
            int Y(int i) => 24 + i * 32;

            var head = new GroupBox
            {
                Text = "Sözleşme Bilgileri",
                Dock = DockStyle.Top,
                Height = 156,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = UiTema.Metin,
                BackColor = UiTema.Panel,
            };
            head.Controls.Add(UretimUi.Etiket("Cari Ünvanı", 12, Y(0)));
            UretimUi.Yerlestir(head, _cariKodu, 130, Y(0));
            UretimUi.Yerlestir(head, _cariAdi, 246, Y(0));
            _cariSec.Location = new Point(582, Y(0) - 1);
            head.Controls.Add(_cariSec);
            _cariSec.Click += (_, _) => CariSec();

            head.Controls.Add(UretimUi.Etiket("Alt Cari Ünvanı", 12, Y(1)));
            UretimUi.Yerlestir(head, _altCari, 130, Y(1));
            head.Controls.Add(UretimUi.Etiket("Sözleşme No", 12, Y(2)));
            UretimUi.Yerlestir(head, _no, 130, Y(2));
            head.Controls.Add(UretimUi.Etiket("Açıklama", 12, Y(3)));
            UretimUi.Yerlestir(head, _aciklama, 130, Y(3));

            head.Controls.Add(UretimUi.Etiket("Sözleşme Türü", 660, Y(0)));
            UretimUi.Yerlestir(head, _tur, 790, Y(0));
            head.Controls.Add(UretimUi.Etiket("Başlangıç", 660, Y(1)));
            UretimUi.Yerlestir(head, _bas, 790, Y(1));
            head.Controls.Add(UretimUi.Etiket("Bitiş", 660, Y(2)));
            UretimUi.Yerlestir(head, _bit, 790, Y(2));
            _aktif.Location = new Point(790, Y(3) + 2);
            head.Controls.Add(_aktif);

            // AlisMi treats anything other than "SATIŞ" as a purchase, so the default index 0
            // means purchase.
            _tur.Items.AddRange(new object[] { "ALIŞ", "SATIŞ" });
            _tur.SelectedIndex = 0;

            // Toplu iskonto bandı: oran kutusu, iskonto düğmeleri ve satır silme.
            var bant = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = UiTema.Panel,
                Padding = new Padding(8, 6, 8, 0),
                WrapContents = false,
            };
            bant.Controls.Add(new Label
            {
                Text = "STOKLAR",
                AutoSize = true,
                ForeColor = UiTema.Marka,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                Margin = new Padding(0, 6, 18, 0),
            });
            bant.Controls.Add(new Label
            {
                Text = "Seçili satırlara iskonto %",
                AutoSize = true,
                ForeColor = UiTema.MetinSoluk,
                Font = new Font("Segoe UI", 9F),
                Margin = new Padding(0, 7, 4, 0),
            });
            _topluOran.Margin = new Padding(0, 2, 6, 0);
            bant.Controls.Add(_topluOran);
            // Each button applies the rate in _topluOran to discount slot 1, 2 or 3 of the
            // selected rows.
            bant.Controls.Add(eis("1. İskonto", Color.FromArgb(37, 99, 235), () => TopluIskonto(1)));
            bant.Controls.Add(eis("2. İskonto", Color.FromArgb(37, 99, 235), () => TopluIskonto(2)));
            bant.Controls.Add(eis("3. İskonto", Color.FromArgb(37, 99, 235), () => TopluIskonto(3)));
            bant.Controls.Add(eis("Satırı Sil", UiTema.Tehlike, SatirSil));

            var alt = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = UiTema.Panel };
            _ozet.Location = new Point(10, 6);
            alt.Controls.Add(_ozet);

            GridKur();
            _grid.Dock = DockStyle.Fill;
            // WinForms docks in reverse order of addition. Head is added last and takes the top
            // edge, bant sits under it, alt takes the bottom, and the grid, added first, fills
            // what is left.
            g.Controls.Add(_grid);
            g.Controls.Add(alt);
            g.Controls.Add(bant);
            g.Controls.Add(head);
            return g;
        }

        private void GridKur()
        {
            UretimUi.GridStil(_grid, true);
            _grid.MultiSelect = true; // toplu iskonto seçimli satırlara uygulanır

            UretimUi.Kol(_grid, "barkod", "Barkod / Kod", 11, salt: false, hiz: DataGridViewContentAlignment.MiddleLeft);
            UretimUi.Kol(_grid, "ad", "Stok Adı", 22, salt: true, hiz: DataGridViewContentAlignment.MiddleLeft);
            UretimUi.Kol(_grid, "birim", "Birim", 6, salt: false, hiz: DataGridViewContentAlignment.MiddleCenter);
            // Has no items here; MarkaKolonDoldur sets its DataSource from _markalar during Yukle.
            _grid.Columns.Add(new DataGridViewComboBoxColumn
            {
                Name = "marka",
                HeaderText = "Marka",
                FillWeight = 10,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox,
                FlatStyle = FlatStyle.Flat,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            });
            UretimUi.Kol(_grid, "fiyat", "Fiyat", 8, salt: false, hiz: DataGridViewContentAlignment.MiddleRight);
            // SatirYaz and SatirOku both normalise this cell to one of these two strings.
            _grid.Columns.Add(new DataGridViewComboBoxColumn
            {
                Name = "kdvd",
                HeaderText = "KDV Dahil mi?",
                FillWeight = 7,
                DataSource = new[] { "EVET", "HAYIR" },
                DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox,
                FlatStyle = FlatStyle.Flat,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            });
            UretimUi.Kol(_grid, "kdv", "KDV %", 5, salt: false, hiz: DataGridViewContentAlignment.MiddleRight);
            // SatirYaz writes TL for any currency outside this list, so the cell never receives a
            // value the combo does not hold.
            _grid.Columns.Add(new DataGridViewComboBoxColumn
            {
                Name = "doviz",
                HeaderText = "Döviz",
                FillWeight = 5,
                DataSource = new[] { "TL", "USD", "EUR", "GBP" },
                DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox,
                FlatStyle = FlatStyle.Flat,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            });
            UretimUi.Kol(_grid, "grup", "Stok Grubu", 9, salt: true, hiz: DataGridViewContentAlignment.MiddleLeft);
            UretimUi.Kol(_grid, "isk1", "1.İsk %", 5, salt: false, hiz: DataGridViewContentAlignment.MiddleRight);
            UretimUi.Kol(_grid, "isk2", "2.İsk %", 5, salt: false, hiz: DataGridViewContentAlignment.MiddleRight);
            UretimUi.Kol(_grid, "isk3", "3.İsk %", 5, salt: false, hiz: DataGridViewContentAlignment.MiddleRight);
            UretimUi.Kol(_grid, "aciklama", "Açıklama", 10, salt: false, hiz: DataGridViewContentAlignment.MiddleLeft);
            UretimUi.Kol(_grid, "mnot", "Marka Açıklama", 9, salt: false, hiz: DataGridViewContentAlignment.MiddleLeft);

            // Only an edit in the barkod column triggers a stock lookup, but every finished edit
            // refreshes the line count.
            _grid.CellEndEdit += (_, e) =>
            {
                if (e.RowIndex < 0)
                {
                    return;
                }
                var row = _grid.Rows[e.RowIndex];
                if (row.IsNewRow)
                {
                    return;
                }
                if (_grid.Columns[e.ColumnIndex].Name == "barkod")
                {
                    KodCoz(row, row.Cells["barkod"].Value?.ToString() ?? "");
                }
                OzetGuncelle();
            };
            // Swallows grid data errors, such as a combo value missing from its list, instead of
            // throwing.
            _grid.DataError += (_, e) => e.ThrowException = false;
            _grid.UserDeletedRow += (_, _) => OzetGuncelle();

            _grid.EnterIsle = () => UretimUi.GridEnter(this, _grid,
                new[] { "barkod", "fiyat", "isk1", "isk2", "isk3" }, "barkod");
            _grid.AsagiIsle = () => UretimUi.GridAsagi(this, _grid, "barkod");
            _grid.KeyDown += (_, e) =>
            {
                // Delete removes rows only while no cell is being edited, so Delete inside a text
                // cell still edits the text.
                if (e.KeyCode == Keys.Delete && !_grid.IsCurrentCellInEditMode)
                {
                    SatirSil();
                    e.Handled = true;
                }
            };
        }

        private void MarkaKolonDoldur()
        {
            // Kolonda aktif markalar (Id, Ad) nesneleri; Id 0 = boş.
            var kaynak = new List<Secenek> { new(0, "—") };
            kaynak.AddRange(_markalar.Select(m => new Secenek(m.Id, m.Ad)));
            // The cast relies on "marka" being created as a combo column in GridKur.
            var k = (DataGridViewComboBoxColumn)_grid.Columns["marka"];
            k.DataSource = kaynak;
            k.ValueMember = "Id";
            k.DisplayMember = "Ad";
        }

        // ---------------- Cari / alt cari ----------------

        private void CariSec()
        {
            using var d = new OdemeForm.CariSecDialog(null);
            // Cancelling, or a selection that is not a Cari, leaves the current account unchanged.
            if (d.ShowDialog(this) != DialogResult.OK || d.Secili is not Cari c)
            {
                return;
            }
            // Picking a new account always resets the sub-account to the placeholder (Id 0).
            CariAta(c.HesapId, c.Kodu, c.Aciklama, 0);
        }

        private void CariAta(int hesapId, string kodu, string adi, int altCariId)
        {
            _cariId = hesapId;
            _cariKodu.Text = kodu;
            _cariAdi.Text = adi;

            // The list is rebuilt for each account. The placeholder is added first so index 0
            // exists even when the lookup fails.
            _altCari.Items.Clear();
            _altCari.Items.Add(new Secenek(0, "— (alt cari yok) —"));
            try
            {
                foreach (var (id, ad) in StokAnlasmaServis.AltCariler(hesapId))
                {
                    _altCari.Items.Add(new Secenek(id, ad));
                }
            }
            catch (Exception e)
            {
                Uyar("Alt cariler okunamadı: " + e.Message);
            }
            // The placeholder stays selected unless an item matches altCariId. An altCariId of 0
            // matches the placeholder itself.
            _altCari.SelectedIndex = 0;
            for (int i = 0; i < _altCari.Items.Count; i++)
            {
                if (_altCari.Items[i] is Secenek s && s.Id == altCariId)
                {
                    _altCari.SelectedIndex = i;
                    break;
                }
            }
        }

        // ---------------- Stok satırı ----------------

        private bool AlisMi => _tur.SelectedItem as string != "SATIŞ";

        /// <summary>
        /// Turns a typed code into a stock line on the row. Rows without a resolved line stay out
        /// of DoluSatirlar, so they are neither counted nor saved.
        /// </summary>
        private void KodCoz(DataGridViewRow row, string q)
        {
            q = q.Trim();
            if (q.Length == 0)
            {
                return;
            }
            // Satırda zaten olan ya da az önce çözülen kod tekrar çözülmesin.
            if (row.Tag is StokAnlasmaSatir mevcut
                && (mevcut.Barkod.Equals(q, StringComparison.OrdinalIgnoreCase)
                    || _sonKodCozulen == q))
            {
                return;
            }
            try
            {
                // A null result means no stock was chosen or found; the row keeps whatever Tag it
                // had.
                var s = UretimUi.StokSec(this, q);
                if (s == null)
                {
                    Uyar("Stok bulunamadı: " + q);
                    return;
                }
                var bilgi = StokAnlasmaServis.StokBilgi(s.StokId);
                // Reuses the row's existing line object, so its Id, discounts, currency and notes
                // survive when the code is changed.
                var sat = row.Tag as StokAnlasmaSatir ?? new StokAnlasmaSatir();
                sat.StokId = s.StokId;
                // Prefers the barcode and falls back to the stock code when the barcode is empty.
                sat.Barkod = s.Barkod.Length > 0 ? s.Barkod : s.Kodu;
                sat.StokAdi = s.Adi;
                sat.Birim = bilgi?.Birim is { Length: > 0 } b ? b : s.Birim;
                // The price is chosen by the agreement type at lookup time. Changing the type
                // later does not reprice rows already filled.
                sat.Fiyat = bilgi == null ? 0 : (AlisMi ? bilgi.AlisFiyat : bilgi.SatisFiyat);
                sat.Kdv = bilgi?.AlisKdv ?? s.AlisKdv;
                // Each lookup resets the VAT-included flag to HAYIR.
                sat.KdvDahil = "HAYIR";
                sat.GrupId = bilgi?.GrupId ?? 0;
                sat.GrupAdi = bilgi?.GrupAdi ?? "";
                if (sat.MarkaId <= 0 && bilgi?.MarkaId is > 0 and int mk
                    && _markalar.Any(m => m.Id == mk))
                {
                    // Stoğun markası hâlâ aktifse getir (ölü marka kolonda boş kalır).
                    sat.MarkaId = mk;
                }
                row.Tag = sat;
                SatirYaz(row, sat);
                // Remembered so that ending another edit with the same text on a filled row does
                // not run the lookup again.
                _sonKodCozulen = q;
                DurumYaz("");
                int ri = row.Index;
                // The current cell cannot be moved from inside CellEndEdit, so the move to the
                // price cell is deferred. The row index is checked again because rows may be
                // removed before the delegate runs.
                BeginInvoke(new Action(() =>
                {
                    if (ri >= 0 && ri < _grid.Rows.Count)
                    {
                        _grid.CurrentCell = _grid.Rows[ri].Cells["fiyat"];
                    }
                }));
            }
            catch (Exception e)
            {
                Uyar("Arama hatası: " + e.Message);
            }
        }

        /// <summary>
        /// Zero becomes an empty string, so blank discount cells mean 0. Otherwise 12.5 gives
        /// "12,5" under tr-TR.
        /// </summary>
        private static string S(decimal d, string fmt = "0.####") =>
            d == 0 ? "" : d.ToString(fmt, CultureInfo.GetCultureInfo("tr-TR"));

        private void SatirYaz(DataGridViewRow row, StokAnlasmaSatir s)
        {
            row.Cells["barkod"].Value = s.Barkod;
            row.Cells["ad"].Value = s.StokAdi;
            row.Cells["birim"].Value = s.Birim;
            // Brands missing from the active list are shown as 0 (the placeholder), so the combo
            // never gets a value it does not hold.
            row.Cells["marka"].Value = _markalar.Any(m => m.Id == s.MarkaId) ? s.MarkaId : 0;
            row.Cells["fiyat"].Value = s.Fiyat.ToString("0.####", BaseKartForm.Tr);
            row.Cells["kdvd"].Value = s.KdvDahil == "EVET" ? "EVET" : "HAYIR";
            row.Cells["kdv"].Value = s.Kdv.ToString("0.##", BaseKartForm.Tr);
            row.Cells["doviz"].Value = s.Doviz is "TL" or "USD" or "EUR" or "GBP" ? s.Doviz : "TL";
            row.Cells["grup"].Value = s.GrupAdi;
            row.Cells["isk1"].Value = S(s.Iskonto1, "0.##");
            row.Cells["isk2"].Value = S(s.Iskonto2, "0.##");
            row.Cells["isk3"].Value = S(s.Iskonto3, "0.##");
            row.Cells["aciklama"].Value = s.Aciklama;
            row.Cells["mnot"].Value = s.MarkaNot;
            OzetGuncelle();
        }

        /// <summary>
        /// Reverse of SatirYaz, but only for editable cells. StokId, barcode, name and group are
        /// set only by KodCoz. Unparseable numbers become 0, and discounts are clamped: 150 becomes
        /// 100 and -5 becomes 0.
        /// </summary>
        private static void SatirOku(DataGridViewRow row, StokAnlasmaSatir s)
        {
            string H(string k) => row.Cells[k].Value?.ToString()?.Trim() ?? "";
            decimal D(string k) => UretimUi.Sayi(H(k), out var d) ? d : 0;
            s.Birim = H("birim");
            // Any non-int brand value, including an empty cell, is read as no brand.
            s.MarkaId = row.Cells["marka"].Value is int mk ? mk : 0;
            s.Fiyat = D("fiyat");
            s.KdvDahil = H("kdvd") == "EVET" ? "EVET" : "HAYIR";
            s.Kdv = D("kdv");
            s.Doviz = H("doviz") is { Length: > 0 } dv ? dv : "TL";
            s.Iskonto1 = Math.Clamp(D("isk1"), 0, 100);
            s.Iskonto2 = Math.Clamp(D("isk2"), 0, 100);
            s.Iskonto3 = Math.Clamp(D("isk3"), 0, 100);
            s.Aciklama = H("aciklama");
            s.MarkaNot = H("mnot");
        }

        /// <summary>
        /// Rows count only when their Tag holds a line with a positive StokId. Typed text that
        /// never resolved is ignored.
        /// </summary>
        private IEnumerable<DataGridViewRow> DoluSatirlar() =>
            _grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow && r.Tag is StokAnlasmaSatir { StokId: > 0 });

        private void OzetGuncelle()
        {
            _ozet.Text = $"{DoluSatirlar().Count()} stok satırı";
        }

        // ---------------- Toplu iskonto / satır sil ----------------

        private void TopluIskonto(int hangi)
        {
            // Commits the cell being edited so a selection made during editing is current.
            _grid.EndEdit();
            if (!UretimUi.Sayi(_topluOran.Text, out var oran) || oran < 0 || oran > 100)
            {
                Uyar("Önce 0-100 arası bir iskonto oranı yazın.", _topluOran);
                return;
            }
            // Several selected cells in one row count as a single row.
            var satirlar = _grid.SelectedCells.Cast<DataGridViewCell>()
                .Select(x => x.OwningRow).Where(r => r != null && !r.IsNewRow).Distinct().ToList();
            if (satirlar.Count == 0)
            {
                Uyar("Önce iskonto uygulanacak satırları seçin.");
                return;
            }
            // Any slot number other than 1 or 2 writes to the third discount.
            string kolon = hangi == 1 ? "isk1" : hangi == 2 ? "isk2" : "isk3";
            foreach (var r in satirlar)
            {
                // Only the cells change. The line objects pick up the new rate when Kaydet calls
                // SatirOku. A rate of 0 clears the cell.
                r.Cells[kolon].Value = oran == 0 ? "" : oran.ToString("0.##", BaseKartForm.Tr);
            }
            DurumYaz($"{satirlar.Count} satıra {hangi}. iskonto %{oran:0.##} uygulandı.");
        }

        private void SatirSil()
        {
            _grid.EndEdit();
            var satirlar = _grid.SelectedCells.Cast<DataGridViewCell>()
                .Select(x => x.OwningRow).Where(r => r != null && !r.IsNewRow).Distinct().ToList();
            // With no selected cells, the current row is deleted instead, unless it is the new-row
            // placeholder.
            if (satirlar.Count == 0 && _grid.CurrentRow is { IsNewRow: false } aktif)
            {
                satirlar.Add(aktif);
            }
            if (satirlar.Count == 0)
            {
                return;
            }
            // Confirmation is asked only for more than one row; a single row is deleted at once.
            if (satirlar.Count > 1
                && Mesaj.Goster(this, satirlar.Count + " satır silinsin mi?", "CyvoDor",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            foreach (var r in satirlar)
            {
                // Removed rows take their Tag lines with them, so those lines are not in the list
                // passed to Kaydet.
                _grid.Rows.Remove(r);
            }
            OzetGuncelle();
        }

        // ---------------- Yükle ----------------

        private List<(int Id, string Ad)> _markalar = new();
        private string _sonKodCozulen = "";

        protected override void Yukle()
        {
            // A brand loading error is only a warning, and the form continues with an empty list.
            try { _markalar = StokAnlasmaServis.Markalar(); } catch (Exception e) { Uyar("Markalar okunamadı: " + e.Message); }
            MarkaKolonDoldur();

            // In both edit and copy mode, header fields and lines come from this agreement.
            var alinan = _duzelt ?? _kopya;
            if (alinan == null)
            {
                // A new agreement starts today. The end date defaults to one year ahead but stays
                // unchecked, meaning open-ended.
                _bas.Value = DateTime.Today;
                _bit.Value = DateTime.Today.AddYears(1);
                _bit.Checked = false;
                // An account Id of 0 still runs the sub-account lookup and leaves the placeholder
                // selected.
                CariAta(0, "", "", 0);
                OzetGuncelle();
                return;
            }
            CariAta(alinan.CariId, alinan.CariKodu, alinan.CariAdi, alinan.AltCariId);
            // Any stored type other than "SATIŞ" loads as purchase.
            _tur.SelectedItem = alinan.AnlasmaTuru == "SATIŞ" ? "SATIŞ" : "ALIŞ";
            _bas.Value = alinan.BTarih ?? DateTime.Today;
            if (alinan.STarih is { } st)
            {
                _bit.Value = st;
                _bit.Checked = true;
            }
            else
            {
                _bit.Value = DateTime.Today.AddYears(1);
                _bit.Checked = false;
            }
            // The agreement number is kept only when editing; a copy starts with a blank number.
            _no.Text = _duzelt != null ? alinan.AnlasmaNo : "";
            _aciklama.Text = alinan.Aciklama;
            // A copy always starts active, while an edit keeps the stored flag.
            _aktif.Checked = _duzelt == null || alinan.Aktif;

            // Lines are read by the source agreement's Id. Errors from this call are not caught
            // here.
            foreach (var s in StokAnlasmaServis.Satirlar(alinan.Id))
            {
                if (_kopya != null)
                {
                    s.Id = 0; // çoğalt: yeni kayıt, satırlar yeniden yazılır
                }
                // Rows.Add() returns the index of the row it appended.
                var row = _grid.Rows[_grid.Rows.Add()];
                row.Tag = s;
                SatirYaz(row, s);
            }
            if (_kopya != null)
            {
                DurumYaz("“" + _kopya.CariAdi + "” anlaşmasından çoğaltıldı — cariyi ve tarihleri kontrol edin.");
            }
            OzetGuncelle();
        }

        protected override bool Kaydet()
        {
            // Commits any cell still being edited so SatirOku reads its final value.
            _grid.EndEdit();
            if (_cariId <= 0)
            {
                Uyar("Cari seçin.", _cariSec);
                return false;
            }
            // Only the date parts are compared, so an end date on the same day as the start is
            // accepted.
            if (_bit.Checked && _bit.Value.Date < _bas.Value.Date)
            {
                Uyar("Bitiş tarihi başlangıçtan önce olamaz.", _bit);
                return false;
            }

            var satirlar = new List<StokAnlasmaSatir>();
            foreach (var row in DoluSatirlar())
            {
                // Tag is non-null here because DoluSatirlar only yields rows whose Tag is a
                // StokAnlasmaSatir.
                var s = (StokAnlasmaSatir)row.Tag!;
                SatirOku(row, s);
                satirlar.Add(s);
            }
            if (satirlar.Count == 0)
            {
                Uyar("En az bir stok satırı girin (boş satıra barkod / stok adı yazıp Enter).");
                return false;
            }

            // Id is 0 for both new and copied agreements; only edit mode keeps the stored Id.
            var a = new StokAnlasma
            {
                Id = _duzelt?.Id ?? 0,
                CariId = _cariId,
                CariKodu = _cariKodu.Text,
                CariAdi = _cariAdi.Text,
                AltCariId = (_altCari.SelectedItem as Secenek)?.Id ?? 0,
                BTarih = _bas.Value.Date,
                STarih = _bit.Checked ? _bit.Value.Date : (DateTime?)null,
                Aktif = _aktif.Checked,
                AnlasmaNo = _no.Text.Trim(),
                Aciklama = _aciklama.Text.Trim(),
                AnlasmaTuru = AlisMi ? "ALIŞ" : "SATIŞ",
            };
            // Exceptions from the service are not caught here; true is returned only after it
            // returns.
            StokAnlasmaServis.Kaydet(a, satirlar);
            return true;
        }

        // ---------------- Yardımcı ----------------

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Esc: hücre düzenlemesinde önce düzenleme iptal edilsin (kartı kapatma).
            if (keyData == Keys.Escape && _grid.IsCurrentCellInEditMode)
            {
                // CancelEdit restores the cell's previous value, and EndEdit then leaves edit
                // mode. Returning true keeps Escape from reaching the base handler.
                _grid.CancelEdit();
                _grid.EndEdit();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>Toplu iskonto bandındaki renkli düğme.</summary>
        internal static PosButton eis(string t, Color c, Action tik, int w = 96)
        {
            var b = new PosButton
            {
                Text = t,
                Renk = c,
                Size = new Size(w, 28),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Yaricap = 6,
                Margin = new Padding(0, 0, 6, 0),
            };
            b.Click += (_, _) => tik();
            return b;
        }

        /// <summary>
        /// Used as combo items for both sub-accounts and brands. Id carries the value to save.
        /// </summary>
        public sealed record Secenek(int Id, string Ad)
        {
            /// <summary>
            /// ComboBox shows an item's ToString, so returning the name makes the name what the
            /// user sees.
            /// </summary>
            public override string ToString() => Ad;
        }
    }
}
