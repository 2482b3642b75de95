/*
 * Edits one bank statement: header fields above, and a grid below where each row's Tag holds the
 * BankaEkstreDetay that is the real row data, while the cells only show it. A cell edit flows
 * through HucreBitti or KarsiHesapCoz into that detail object, and HucreleriYaz then rewrites
 * every cell of the row from the object, so input that does not parse falls back to the previous
 * value. Kaydet gathers the header and every tagged row into one BankaEkstre and passes it to
 * BankaEkstreServis.Kaydet. The account lookup, voucher creation and voucher deletion buttons each
 * call Kaydet first, then a service method that works on the stored statement by _ekstreId, then
 * YenidenYukle to rebuild the grid from what was stored. SatirGrid hands Enter and Down to
 * GridEnter and GridAsagi, which walk a fixed column order, and the column fill weights are kept
 * in Ayarlar between sessions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms
{
    /// <summary>
    /// Banka ekstresi fiş kartı — başlık alanları + Excel'den yapıştırılabilen
    /// detay ızgarası; fiş üretiminde her satır için muhasebe fişi oluşturur.
    /// </summary>
    public sealed class BankaEkstreKartForm : BaseKartForm
    {
        /// <summary>
        /// Zero or less means a statement not yet saved; the title and Yukle branch on it, and
        /// Kaydet replaces it with the saved Id.
        /// </summary>
        private int _ekstreId;
        /// <summary>
        /// Kept in step with the bank combo's selection; ExceldenYapistir needs it to look up the
        /// column template, while Kaydet reads the combo directly.
        /// </summary>
        private FisHesap? _bankaSecili;
        /// <summary>
        /// The resolved sub-account; AltCariCoz compares the box text with its "code — name" form
        /// to avoid searching again.
        /// </summary>
        private FisHesap? _altCariSecili;

        private readonly ComboBox _bankaAra, _doviz;
        private readonly TextBox _altCariAra, _masraf, _ozelKod1, _ozelKod2;
        private readonly DateTimePicker _tarihBas, _tarihSon;
        private readonly TextBox _aciklama;
        private readonly CheckBox _mahsupModu;
        /// <summary>
        /// Column set, handlers and key routing are attached in GridKur, which DetayAlani calls.
        /// </summary>
        private readonly SatirGrid _grid;

        /// <summary>
        /// The title depends only on whether an Id is known, so it reads "Yeni" until a first save
        /// succeeds.
        /// </summary>
        protected override string EkranBaslik => _ekstreId <= 0 ? "Banka Ekstre — Yeni" : "Banka Ekstre — Düzelt";

        /// <summary>
        /// The controls are built here because Govde, Yukle and Kaydet all reach them through the
        /// readonly fields.
        /// </summary>
        public BankaEkstreKartForm(int ekstreId)
        {
            _bankaAra = TanimUi.Combo(320);
            _altCariAra = Kutu(320);
            _tarihBas = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 230, Font = new Font("Segoe UI", 10f) };
            _tarihSon = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 230, Font = new Font("Segoe UI", 10f) };
            _aciklama = Kutu(320);
            _doviz = new ComboBox { Size = new Size(230, 26), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10f) };
            _masraf = new TextBox { Size = new Size(230, 26), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10f), TextAlign = HorizontalAlignment.Right, BackColor = UiTema.KutuZemin };
            _ozelKod1 = Kutu(230);
            _ozelKod2 = Kutu(230);
            _mahsupModu = new CheckBox { Text = "Mahsup Fişi Olsun", AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f), BackColor = UiTema.Arkaplan };
            _grid = new SatirGrid();
            _ekstreId = ekstreId;
            ClientSize = new Size(1440, 800);
            // Column widths are saved on closing and loaded back in GridKur.
            FormClosing += FormKapaniyor;
        }

        /// <summary>
        /// Two rows: a fixed 226 pixel band for the header group and the rest for the grid area.
        /// </summary>
        protected override Control Govde()
        {
            var ana = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                BackColor = UiTema.Arkaplan
            };
            ana.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Header rows sit 34 pixels apart from y = 24, so the fifth row starts at 24 + 4 × 34
            // = 160 and its 26 pixel box ends at 186, inside the 226 pixel band.
            ana.RowStyles.Add(new RowStyle(SizeType.Absolute, 226f));
            ana.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            ana.Controls.Add(BasligGrubu(), 0, 0);
            ana.Controls.Add(DetayAlani(),  0, 1);
            return ana;
        }

        /// <summary>Başlık alanları — iki sütun, etiket + giriş.</summary>
        private Control BasligGrubu()
        {
            // Top of header row r: r = 0 gives 24, r = 2 gives 92.
            int y(int r) => 24 + r * 34;

            var grup = new GroupBox
            {
                Dock = DockStyle.Fill,
                Text = "Ekstre Bilgileri",
                Margin = new Padding(12, 8, 12, 4),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Padding = new Padding(10),
                BackColor = UiTema.Panel
            };
            grup.Controls.Add(Etiket("Banka Hesabı", 20, y(0)));
            Yerlestir(grup, _bankaAra, 165, y(0));
            // Keeps _bankaSecili in step with the combo, which is how ExceldenYapistir learns the
            // chosen bank.
            _bankaAra.SelectedIndexChanged += (_, __) => _bankaSecili = _bankaAra.SelectedItem as FisHesap;

            grup.Controls.Add(Etiket("Alt Cari Hesap", 620, y(0)));
            Yerlestir(grup, _altCariAra, 750, y(0));
            UiTema.Ipucu(_altCariAra, "Kod ya da ad yazıp Enter…");
            // Enter runs the lookup and is marked handled with SuppressKeyPress, so no key press
            // event carries it any further.
            _altCariAra.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; AltCariCoz(); }
            };
            // Leaving the box also resolves it, so tabbing away matches the same way Enter does.
            _altCariAra.Leave += (_, __) => AltCariCoz();

            grup.Controls.Add(Etiket("İlk Tarih", 20, y(1)));
            Yerlestir(grup, _tarihBas, 165, y(1));
            grup.Controls.Add(Etiket("Son Tarih", 620, y(1)));
            Yerlestir(grup, _tarihSon, 750, y(1));

            grup.Controls.Add(Etiket("Açıklama", 20, y(2)));
            Yerlestir(grup, _aciklama, 165, y(2));
            grup.Controls.Add(Etiket("Döviz", 620, y(2)));
            Yerlestir(grup, _doviz, 750, y(2));
            // The currency list is fixed; Yukle selects the stored currency by its text and falls
            // back to index 0.
            _doviz.Items.AddRange(new object[] { "TL", "USD", "EUR", "GBP" });
            // Defaults to the first item, "TL", which is also the fallback used wherever the
            // selection reads as null.
            _doviz.SelectedIndex = 0;

            grup.Controls.Add(Etiket("Masraf", 20, y(3)));
            Yerlestir(grup, _masraf, 165, y(3));
            grup.Controls.Add(Etiket("Özel Kod1", 620, y(3)));
            Yerlestir(grup, _ozelKod1, 750, y(3));

            grup.Controls.Add(Etiket("Özel Kod2", 20, y(4)));
            Yerlestir(grup, _ozelKod2, 165, y(4));
            return grup;
        }

        /// <summary>İşlem alanı — düğmeler + detay ızgarası.</summary>
        private Control DetayAlani()
        {
            var alan = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 4, 12, 8), BackColor = UiTema.Arkaplan };

            var ustBar = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = UiTema.Arkaplan };
            var baslik = new Label
            {
                Dock = DockStyle.Fill,
                Text = "Ekstre Satırları",
                ForeColor = UiTema.Metin,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            // Each action button is a PosButton with a main colour and a darker second colour.
            var btnExcel = Islembtn("Excel'den Yapıştır", Color.FromArgb(2, 132, 199), Color.FromArgb(3, 105, 161));
            btnExcel.Click += (_, __) => ExceldenYapistir();
            var btnHesaplar = Islembtn("Hesapları Otomatik Bul", Color.FromArgb(124, 58, 237), Color.FromArgb(91, 33, 182));
            btnHesaplar.Click += (_, __) => HesaplariOtomatikBul();
            var btnFis = Islembtn("Fişleri Oluştur", UiTema.Basari, UiTema.BasariKoyu);
            btnFis.Click += (_, __) => FisleriOlustur();
            var btnFisSil = Islembtn("Fişleri Sil", UiTema.Tehlike, Color.FromArgb(153, 27, 27));
            btnFisSil.Click += (_, __) => FisleriSil();
            var btnEkle = Islembtn("Satır Ekle (Ins)", UiTema.Basari, UiTema.BasariKoyu);
            btnEkle.Width = 125;
            btnEkle.Click += (_, __) => SatirEkle();
            var btnSil = Islembtn("Satır Sil (Ctrl+Del)", Color.FromArgb(234, 88, 12), Color.FromArgb(194, 65, 12));
            btnSil.Width = 140;
            btnSil.Click += (_, __) => SatirSil();

            _mahsupModu.Dock = DockStyle.Right;
            _mahsupModu.Width = 150;
            // Right-to-left flow puts the first added control at the far right, so from left to
            // right the order reads Satır Ekle, Satır Sil, Excel, Hesaplar, Mahsup, Fişleri
            // Oluştur, Fişleri Sil.
            var solIslemler = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false
            };
            solIslemler.Controls.Add(btnFisSil);
            solIslemler.Controls.Add(btnFis);
            solIslemler.Controls.Add(_mahsupModu);
            solIslemler.Controls.Add(btnHesaplar);
            solIslemler.Controls.Add(btnExcel);
            solIslemler.Controls.Add(btnSil);
            solIslemler.Controls.Add(btnEkle);
            // WinForms docks controls from the last added to the first, so the Right-docked button
            // strip added after the Fill label takes its space first and the label fills what
            // remains; the grid and top bar below follow the same rule.
            ustBar.Controls.Add(baslik);
            ustBar.Controls.Add(solIslemler);

            GridKur();
            alan.Controls.Add(_grid);
            alan.Controls.Add(ustBar);
            return alan;
        }

        /// <summary>
        /// Shared styling for the action buttons; callers widen some of them after creation.
        /// </summary>
        private static PosButton Islembtn(string metin, Color renk, Color renkAlt) => new()
        {
            Text = metin,
            Renk = renk,
            RenkAlt = renkAlt,
            AutoSize = false,
            Width = 150,
            Height = 30,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            Margin = new Padding(4, 2, 0, 2)
        };

        /// <summary>
        /// Labels are drawn 4 pixels lower than their row so their text lines up with the 26 pixel
        /// input boxes.
        /// </summary>
        private static Label Etiket(string t, int x, int y) => new()
        {
            Text = t,
            Location = new Point(x, y + 4),
            AutoSize = true,
            ForeColor = UiTema.Metin,
            Font = new Font("Segoe UI", 9.5f)
        };

        private static void Yerlestir(Control kap, Control c, int x, int y)
        {
            c.Location = new Point(x, y);
            kap.Controls.Add(c);
        }

        /// <summary>
        /// Plain text box at a given width with the theme's box background.
        /// </summary>
        private static TextBox Kutu(int w) => new()
        {
            Size = new Size(w, 26),
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 10f),
            BackColor = UiTema.KutuZemin
        };

        /// <summary>
        /// Builds the detail grid's columns and wires the handlers that keep each row's Tag object
        /// and its cells in step.
        /// </summary>
        private void GridKur()
        {
            _grid.Dock = DockStyle.Fill;
            // The trailing new-row template stays on; several methods skip it through IsNewRow,
            // and SatirEkle counts on it when choosing an insert position.
            _grid.AllowUserToAddRows = true;
            _grid.AllowUserToDeleteRows = true;
            _grid.RowHeadersVisible = true;
            _grid.RowHeadersWidth = 24;
            _grid.MultiSelect = false;
            _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _grid.BackgroundColor = Color.White;
            _grid.BorderStyle = BorderStyle.None;
            _grid.EnableHeadersVisualStyles = false;
            _grid.ColumnHeadersDefaultCellStyle.BackColor = UiTema.Marka;
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _grid.DefaultCellStyle.Font = new Font("Segoe UI", 9f);
            _grid.DefaultCellStyle.SelectionBackColor = EnterGecis.OdakZemin;
            _grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(30, 41, 59);
            // EditOnEnter opens the editor as soon as a cell becomes current, which is why the
            // KeyDown handler below checks edit mode before acting on shortcuts.
            _grid.EditMode = DataGridViewEditMode.EditOnEnter;
            // Kolon sırası ve Enter geçiş sırası aynı düzende: Tarih → Açıklama → Belge No →
            // Tutar → Anahtar → Karşı Hesap → Kur. Karşı Hesap Enter ile geçişi keser — bkz. GridEnter.
            _grid.Columns.Add(new TarihHucreKolonu { Name = "tarih", HeaderText = "Tarih", FillWeight = 10, SortMode = DataGridViewColumnSortMode.NotSortable, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter } });
            KolonEkle("aciklama", "Açıklama", 22);
            KolonEkle("belgeno", "Belge No", 12);
            KolonEkle("tutar", "Tutar", 10, false, DataGridViewContentAlignment.MiddleRight);
            KolonEkle("anahtar", "Anahtar", 11);
            KolonEkle("karsihesap", "Karşı Hesap", 18);
            KolonEkle("kur", "Kur", 7, false, DataGridViewContentAlignment.MiddleRight);
            // TL Tutar and Fiş are read-only and only ever filled by HucreleriYaz from the detail
            // object.
            KolonEkle("tltutar", "TL Tutar", 9, true, DataGridViewContentAlignment.MiddleRight);
            KolonEkle("fis", "Fiş", 7, true, DataGridViewContentAlignment.MiddleCenter);
            // A checkbox cell's change is read in HucreTiklandi through CellContentClick rather
            // than CellEndEdit.
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "aktarma", HeaderText = "Aktarma", FillWeight = 7, SortMode = DataGridViewColumnSortMode.NotSortable });
            // Every row shows an "İptal Et" button; HucreTiklandi refuses it on rows that have no
            // voucher.
            _grid.Columns.Add(new DataGridViewButtonColumn { Name = "iptal", HeaderText = "", Text = "İptal Et", UseColumnTextForButtonValue = true, FillWeight = 9, SortMode = DataGridViewColumnSortMode.NotSortable });

            // HucreBitti sees row and column indexes and ignores header and template rows itself.
            _grid.CellEndEdit += (_, e) => HucreBitti(e.RowIndex, e.ColumnIndex);
            _grid.CellContentClick += (_, e) => HucreTiklandi(e.RowIndex, e.ColumnIndex);
            // Both delegates return true when they handled the key, so SatirGrid skips the grid's
            // own handling of it.
            _grid.EnterIsle = () => GridEnter(_grid);
            _grid.AsagiIsle = () => GridAsagi(_grid);
            _grid.KeyDown += (_, e) =>
            {
                // Düzenleme (editor) açıkken hücrenin kendi metin akışı öncelikli olmalı —
                // Ins/Ctrl+Del kısayolları sadece editör kapalıyken çalışsın.
                if (_grid.IsCurrentCellInEditMode) return;
                if (e.KeyCode == Keys.Insert && e.Modifiers == Keys.None)
                { e.Handled = e.SuppressKeyPress = true; SatirEkle(); }
                else if (e.KeyCode == Keys.Delete && e.Modifiers == Keys.Control)
                { e.Handled = e.SuppressKeyPress = true; SatirSil(); }
            };
            // Covers deletion through the grid's own Delete key; SatirSil applies the same rule to
            // the button and to Ctrl+Del.
            _grid.UserDeletingRow += (_, e) =>
            {
                // Fiş oluşturulmuş satır silinince fişle bağ kalmamalı — iptal yoluyla gider.
                var d = e.Row?.Tag as BankaEkstreDetay;
                // A null FisId fails the pattern, so rows with no voucher, or with no Tag at all,
                // are deleted normally.
                if (d?.FisId is > 0)
                {
                    e.Cancel = true;
                    Mesaj.Uyari(this, "Bu satır bir muhasebe fişine bağlı — önce \"İptal Et\" ile fiş bağını kaldırın.");
                }
            };

            // Runs after every column exists, because the stored weights are looked up by column
            // name.
            KolonGenislikleriYukle();
        }

        /// <summary>
        /// Each weight is read under "BankaEkstreGrid." plus the column name, with the current
        /// weight as the default; a zero or negative stored value is ignored and the default kept.
        /// </summary>
        private void KolonGenislikleriYukle()
        {
            foreach (DataGridViewColumn c in _grid.Columns)
            {
                var w = Ayarlar.Cift("BankaEkstreGrid." + c.Name, c.FillWeight);
                if (w > 0) c.FillWeight = (float)w;
            }
        }

        /// <summary>
        /// Writes every column's current FillWeight under the same keys that KolonGenislikleriYukle
        /// reads.
        /// </summary>
        private void KolonGenislikleriKaydet()
        {
            foreach (DataGridViewColumn c in _grid.Columns)
                Ayarlar.Yaz("BankaEkstreGrid." + c.Name, (double)c.FillWeight);
        }

        /// <summary>Enter ile geçilen kolon sırası (bkz. GridEnter).</summary>
        private static readonly string[] SiraAlanlar = ["tarih", "aciklama", "belgeno", "tutar", "anahtar", "karsihesap", "kur"];

        /// <summary>Hücre düzenlemesi bitince — metin alanlarını detayla eşle, karşı hesabı çöz.</summary>
        private void HucreBitti(int satir, int kolon)
        {
            // A row index of -1 means a header cell, which has no row to update.
            if (satir < 0) return;
            var row = _grid.Rows[satir];
            if (row.IsNewRow) return;   // yeni satır şablonu
            var kol = _grid.Columns[kolon].Name;

            // The account column is handled before the Tag check because KarsiHesapCoz creates the
            // Tag itself and may run a search and a dialog.
            if (kol == "karsihesap")
            {
                KarsiHesapCoz(row, row.Cells["karsihesap"].Value?.ToString() ?? "");
                return;
            }

            // The first edit of a row typed by hand creates its detail, with rate 1 and the
            // header's currency at that moment.
            if (row.Tag is not BankaEkstreDetay d)
            {
                d = new BankaEkstreDetay { BankaEkstreId = _ekstreId, Kur = 1m };
                d.SDoviz = _doviz.SelectedItem as string ?? "TL";
                row.Tag = d;
            }
            switch (kol)
            {
                case "tarih":
                    // A date that does not parse leaves d.Tarih unchanged, and HucreleriYaz below
                    // then puts the previous value back into the cell.
                    if (TarihOku(row.Cells["tarih"].Value?.ToString() ?? "") is { } t) d.Tarih = t;
                    break;
                case "aciklama": d.Aciklama = row.Cells["aciklama"].Value?.ToString() ?? ""; break;
                case "belgeno": d.BelgeNo = row.Cells["belgeno"].Value?.ToString() ?? ""; break;
                case "tutar":
                    // Same reverting rule as the date: typing "abc" over an amount of 0 puts
                    // "0,00" back in the cell.
                    if (Sayi(row.Cells["tutar"].Value?.ToString() ?? "", out var tu)) d.Tutar = tu;
                    break;
                case "anahtar": d.Anahtar = row.Cells["anahtar"].Value?.ToString() ?? ""; break;
                case "kur":
                    // A rate of zero or less is stored as 1, so typing "0" shows "1,0000" after
                    // the rewrite.
                    if (Sayi(row.Cells["kur"].Value?.ToString() ?? "", out var k)) d.Kur = k > 0 ? k : 1;
                    break;
                // Read-only, checkbox and button columns leave here without touching the row.
                default: return;
            }
            // Rewriting the whole row also refreshes TL Tutar, which depends on amount and rate.
            HucreleriYaz(row, d);
        }

        /// <summary>Hücre tıklaması — checkbox/iptal düğmesi kolonları için.</summary>
        private void HucreTiklandi(int satir, int kolon)
        {
            // Handles the checkbox and button columns, which report through CellContentClick.
            if (satir < 0) return;
            var row = _grid.Rows[satir];
            if (row.IsNewRow) return;
            var kol = _grid.Columns[kolon].Name;
            // Rows never edited have no detail object, so there is nothing to flag or cancel on
            // them.
            if (row.Tag is not BankaEkstreDetay d) return;

            if (kol == "aktarma")
            {
                // Ends editing first so the checkbox cell's Value holds the new tick state before
                // it is read.
                _grid.EndEdit();
                d.Aktarma = Convert.ToBoolean(row.Cells["aktarma"].Value ?? false);
                HucreleriYaz(row, d);
            }
            else if (kol == "iptal")
            {
                // Only rows with a positive voucher Id can be cancelled.
                if (d.FisId is null or 0)
                {
                    Mesaj.Uyari(this, "Bu satır henüz bir fişe bağlı değil.");
                    return;
                }
                if (Mesaj.Goster(this, "Seçili işlem iptal edilsin mi?\n(Fişteki bu satır silinir, ekstre satırı \"Aktarma\" durumuna döner.)",
                        "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                try
                {
                    // The service receives both the voucher Id and the detail row Id; if it
                    // throws, the local row keeps its link unchanged.
                    BankaEkstreServis.IslemIptal(d.FisId!.Value, d.Id);
                }
                catch (Exception ex) { Mesaj.Uyari(this, "İptal edilemedi:\n" + ex.Message); return; }
                // After a successful cancel the row loses its voucher link and is marked Aktarma,
                // matching what the question above tells the user.
                d.FisId = null;
                d.FisUuid = null;
                d.Aktarma = true;
                HucreleriYaz(row, d);
            }
        }

        /// <summary>Excel'deki Insert gibi: seçili satırdan SONRA araya boş satır.</summary>
        private void SatirEkle()
        {
            // Ending the edit first runs HucreBitti, so the values copied into the new row are the
            // latest ones.
            _grid.EndEdit();
            // The new-row template is not treated as a selection, so the insert then falls back to
            // the end of the list.
            var secili = _grid.CurrentRow is { IsNewRow: false } r ? r : null;
            // Seçili satırın tarih/açıklama/belge no değerlerini taşı
            var d = secili?.Tag as BankaEkstreDetay;
            var d2 = new BankaEkstreDetay
            {
                BankaEkstreId = _ekstreId,
                Kur = 1m,
                SDoviz = _doviz.SelectedItem as string ?? "TL",
                Tarih = d?.Tarih ?? DateTime.Today,
                Aciklama = d?.Aciklama ?? "",
                BelgeNo = d?.BelgeNo ?? ""
            };
            // With a selected row the new row goes just after it, so selecting row 1 inserts at 2;
            // with none it goes just before the template, so three data rows plus the template
            // (Count 4) insert at 3.
            var idx = secili != null ? secili.Index + 1 : (_grid.AllowUserToAddRows ? _grid.Rows.Count - 1 : _grid.Rows.Count);
            // The inserted row gets its Tag and cell values right away, so later edits find an
            // existing detail object.
            _grid.Rows.Insert(idx, 1);
            var yeni = _grid.Rows[idx];
            yeni.Tag = d2;
            HucreleriYaz(yeni, d2);
            // The cursor starts on the amount because date, description and document number were
            // already copied.
            _grid.CurrentCell = yeni.Cells["tutar"];
            _grid.Focus();
        }

        private void SatirSil()
        {
            _grid.EndEdit();
            // No current row, or the template row, cannot be deleted.
            if (_grid.CurrentRow is not { IsNewRow: false } r)
            {
                Mesaj.Uyari(this, "Silinecek satırı seçin.");
                return;
            }
            var d = r.Tag as BankaEkstreDetay;
            // Rows linked to a voucher are refused, as in the grid's own UserDeletingRow handler.
            if (d?.FisId is > 0)
            {
                Mesaj.Uyari(this, "Bu satır bir muhasebe fişine bağlı — önce \"İptal Et\" ile fiş bağını kaldırın.");
                return;
            }
            // The confirmation shows date, description and amount when the row has a detail
            // object, and nothing extra otherwise.
            var ozet = d == null ? "" : $"\n\n{d.Tarih:dd.MM.yyyy}  {d.Aciklama}  {d.Tutar.ToString("N2", Tr)}";
            if (Mesaj.Goster(this, "Seçili satır silinsin mi?" + ozet, "CyvoDor",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            var indeks = r.Index;
            _grid.Rows.Remove(r);
            // The cursor stays at the same index: deleting index 2 from four data rows plus the
            // template leaves Count 4 and picks row 2, the former row 3; deleting the last data
            // row lands on the template, so the cursor is not moved.
            var yeni = Math.Min(indeks, _grid.Rows.Count - 1);
            if (yeni >= 0 && !_grid.Rows[yeni].IsNewRow) _grid.CurrentCell = _grid.Rows[yeni].Cells["tutar"];
        }

        /// <summary>"Karşı Hesap" hücresine yazılan kodu/adı hesaba çözümler.</summary>
        private void KarsiHesapCoz(DataGridViewRow row, string q)
        {
            // Like HucreBitti, a row with no Tag gets a fresh detail object before the account is
            // set.
            if (row.Tag is not BankaEkstreDetay d)
            {
                d = new BankaEkstreDetay { BankaEkstreId = _ekstreId, Kur = 1m };
                d.SDoviz = _doviz.SelectedItem as string ?? "TL";
                row.Tag = d;
            }
            q = q.Trim();
            // An emptied cell clears the account on the detail.
            if (q.Length == 0)
            {
                d.KarsiHesapId = null; d.KarsiHesapKodu = ""; d.KarsiHesapAdi = "";
                HucreleriYaz(row, d);
                return;
            }
            // When the cell still shows the current account as "code — name" (case ignored),
            // ending the edit causes no new search.
            if (d.KarsiHesapAdi.Length > 0 && $"{d.KarsiHesapKodu} — {d.KarsiHesapAdi}".Equals(q, StringComparison.OrdinalIgnoreCase))
            {
                return;  // hücrede zaten seçili hesap yazılı
            }
            // A null result from a failed search or a cancelled choice returns here, leaving the
            // detail's account as it was.
            var secilen = HesapAraVeSec(q);
            if (secilen == null) return;
            // Only rows already tied to a voucher ask whether to correct the posting; the local
            // account below is set whatever the answer or the outcome.
            if (d.FisId is > 0 && Mesaj.Goster(this, "Hesap değiştirildi. Bu satır zaten bir fişe bağlı — muhasebe kaydı da düzeltilsin mi?",
                    "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                try { BankaEkstreServis.FisDuzelt(secilen.HesapId, d.FisId!.Value, d.Id); }
                catch (Exception ex) { Mesaj.Uyari(this, "Düzeltilemedi:\n" + ex.Message); }
            }
            d.KarsiHesapId = secilen.HesapId;
            d.KarsiHesapKodu = secilen.Kodu;
            d.KarsiHesapAdi = secilen.Ad;
            HucreleriYaz(row, d);
            // Hesap çözüldü → imleci aynı satırın Kur hücresine taşı.
            var ri = row.Index;
            // The move to the rate cell is posted with BeginInvoke so it runs after the grid
            // finishes the current edit, because the current cell cannot be changed while that is
            // in progress; the index is checked again because rows may change before it runs.
            BeginInvoke(new Action(() =>
            {
                if (ri >= 0 && ri < _grid.Rows.Count)
                    _grid.CurrentCell = _grid.Rows[ri].Cells["kur"];
            }));
        }

        /// <summary>
        /// The only place a detail object is turned into cell text and row styling; every change
        /// path ends by calling it.
        /// </summary>
        private void HucreleriYaz(DataGridViewRow row, BankaEkstreDetay d)
        {
            // An unset date shows an empty cell instead of the default DateTime value.
            row.Cells["tarih"].Value = d.Tarih == default ? "" : d.Tarih.ToString("dd.MM.yyyy");
            row.Cells["aciklama"].Value = d.Aciklama;
            row.Cells["belgeno"].Value = d.BelgeNo;
            row.Cells["tutar"].Value = d.Tutar.ToString("N2", Tr);
            row.Cells["anahtar"].Value = d.Anahtar;
            row.Cells["karsihesap"].Value = d.KarsiHesapAdi.Length > 0
                ? $"{d.KarsiHesapKodu} — {d.KarsiHesapAdi}" : "";
            row.Cells["kur"].Value = d.Kur.ToString("N4", Tr);
            // TL Tutar comes from the detail's DTutar, given the header currency selected right
            // now, so changing the currency takes effect on a row only when it is rewritten.
            row.Cells["tltutar"].Value = d.DTutar(_doviz.SelectedItem as string ?? "TL").ToString("N2", Tr);
            // The voucher column shows an Id only when it is positive.
            row.Cells["fis"].Value = d.FisId is > 0 ? d.FisId.Value.ToString() : "";
            row.Cells["aktarma"].Value = d.Aktarma;
            // Bağlı (fişe işlenmiş) satırları, henüz işlenmemiş aktarma satırlarından belirgince ayır
            if (d.FisId is > 0)
            {
                row.DefaultCellStyle.ForeColor = UiTema.Tehlike;
                row.DefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            }
            else if (d.Aktarma)
            {
                row.DefaultCellStyle.ForeColor = Color.FromArgb(37, 99, 235);
                row.DefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Italic);
            }
            else
            {
                row.DefaultCellStyle.ForeColor = Color.FromArgb(30, 41, 59);
                row.DefaultCellStyle.Font = new Font("Segoe UI", 9f);
            }
        }

        /// <summary>Enter: kolon sırası boyunca bir sonraki hücreye — sıra bitince bir alt satırın başına.
        /// Karşı Hesap kolonunda Enter keser — bkz. KarsiHesapCoz.</summary>
        private bool GridEnter(SatirGrid grid)
        {
            // With no current cell it returns false, so SatirGrid leaves Enter to the grid.
            if (grid.CurrentCell == null) return false;
            var kol = grid.Columns[grid.CurrentCell.ColumnIndex].Name;
            var ri = grid.CurrentCell.RowIndex;
            // Ending the edit first commits the value and runs HucreBitti or KarsiHesapCoz before
            // the cursor moves.
            grid.EndEdit();

            if (kol == "karsihesap") return true; // Enter bilinçli tuttu — Kur'a "Tab" ile git

            // A column outside SiraAlanlar gives -1 and goes to the next row's date, like the last
            // column: Enter on "tutar" (3) moves to "anahtar" (4), and Enter on "kur" (6) moves to
            // the next row's "tarih" when a next row exists.
            var idx = Array.IndexOf(SiraAlanlar, kol);
            // Posted for the same reason as in KarsiHesapCoz; the captured row index is checked
            // again before use.
            BeginInvoke(new Action(() =>
            {
                if (ri < 0 || ri >= grid.Rows.Count) return;
                var sonraki = idx + 1;
                if (idx >= 0 && sonraki < SiraAlanlar.Length)
                    grid.CurrentCell = grid.Rows[ri].Cells[SiraAlanlar[sonraki]];
                else if (ri + 1 < grid.Rows.Count)
                    grid.CurrentCell = grid.Rows[ri + 1].Cells[SiraAlanlar[0]];
            }));
            // Enter is always consumed from here on, so the grid's own move down never runs on top
            // of this one.
            return true;
        }

        /// <summary>
        /// Aşağı ok: aynı kolonda bir satır aşağı. Yeni satırda ya da en alttaysa varsayılan
        /// davranışa bırakır.
        /// </summary>
        private static bool GridAsagi(SatirGrid grid)
        {
            if (grid.CurrentCell == null) return false;
            var ri = grid.CurrentCell.RowIndex;
            // In the template row, or with an out-of-range index, the grid keeps its default Down
            // handling.
            if (ri < 0 || ri >= grid.Rows.Count || grid.Rows[ri].IsNewRow)
                return false;
            // On the last row, returning false lets the grid's own Down move into the template
            // row.
            if (ri + 1 >= grid.Rows.Count)
                return false;                                 // yeni satırı varsayılan Aşağı ile oluştur
            var kolon = grid.Columns[grid.CurrentCell.ColumnIndex].Name;
            grid.EndEdit();
            // Posted after EndEdit, like GridEnter, so the move happens once the edit has been
            // committed.
            grid.BeginInvoke(new Action(() =>
            {
                if (ri + 1 < grid.Rows.Count)
                    grid.CurrentCell = grid.Rows[ri + 1].Cells[kolon];
            }));
            return true;                                      // WinForms'un kendi satır atlamasını iptal et
        }

        /// <summary>
        /// Matches the sub-account text to an account; Kaydet also calls it so text typed without
        /// pressing Enter is still resolved.
        /// </summary>
        private void AltCariCoz()
        {
            var q = _altCariAra.Text.Trim();
            // Clearing the box clears the selection.
            if (q.Length == 0) { _altCariSecili = null; return; }
            // Unlike KarsiHesapCoz this comparison is case-sensitive, so the same text in a
            // different case runs a new search.
            if (_altCariSecili != null && $"{_altCariSecili.Kodu} — {_altCariSecili.Ad}" == q) return;
            var secilen = HesapAraVeSec(q);
            // A failed or cancelled search keeps the earlier selection and leaves the typed text
            // as it is.
            if (secilen == null) return;
            _altCariSecili = secilen;
            _altCariAra.Text = $"{secilen.Kodu} — {secilen.Ad}";
        }

        /// <summary>
        /// No match offers to open a new account, one match is taken as is, and several open
        /// HesapSecDialog; a search exception becomes a warning and null.
        /// </summary>
        private FisHesap? HesapAraVeSec(string q)
        {
            List<FisHesap> liste;
            try { liste = FisServis.HesapAra(q); }
            catch (Exception ex) { Mesaj.Uyari(this, "Arama hatası:\n" + ex.Message); return null; }
            if (liste.Count == 0)
                return HesapBulunamadiAcilsinMi(q);
            return liste.Count == 1 ? liste[0] : SecHesap(liste, q);
        }

        /// <summary>Hiç hesap dönmezse: onay alınırsa yeni hesap kartını açar; kart kaydedilirse
        /// oluşan hesabı döndürür, aksi halde null.</summary>
        private FisHesap? HesapBulunamadiAcilsinMi(string q)
        {
            // Declining returns null; agreeing opens the account card with the query prefilled.
            if (Mesaj.Goster(this, $"\"{q}\" için eşleşen hesap bulunamadı.\nYeni hesap açmak ister misiniz?",
                    "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return null;
            using var frm = new CariKartForm(0, new CariOnDoldur(q, "", "", ""), 120);
            // Only an OK result with a positive SonHesapId returns an account, which is then read
            // back through FisServis.HesapGetir.
            if (frm.ShowDialog(this) != DialogResult.OK || frm.SonHesapId <= 0) return null;
            return FisServis.HesapGetir(frm.SonHesapId);
        }

        /// <summary>
        /// Returns the row picked in the dialog, or null when the dialog does not end with OK.
        /// </summary>
        private FisHesap? SecHesap(List<FisHesap> liste, string aramaMetni)
        {
            using var diyalog = new HesapSecDialog(liste, aramaMetni);
            return diyalog.ShowDialog(this) == DialogResult.OK ? diyalog.Secilen : null;
        }

        /// <summary>Excel'den kopyalanan metni satırlara çevirip ekle — sütunlar şablondan.</summary>
        private void ExceldenYapistir()
        {
            // The column template belongs to a bank account, so nothing can be pasted until a bank
            // is chosen.
            if (_bankaSecili == null)
            {
                Mesaj.Uyari(this, "Önce Banka Hesabı seçin.");
                return;
            }
            string metin;
            try { metin = Clipboard.GetText(); }
            catch (Exception ex) { Mesaj.Uyari(this, "Pano okunamadı:\n" + ex.Message); return; }
            if (string.IsNullOrWhiteSpace(metin))
            {
                Mesaj.Uyari(this, "Panoda metin yok — önce Excel'den kopyalayın.");
                return;
            }
            BankaEkstreSablon? sablon;
            try { sablon = BankaEkstreServis.SablonGetir(_bankaSecili.HesapId); }
            catch (Exception ex) { Mesaj.Uyari(this, "Şablon okunamadı:\n" + ex.Message); return; }
            if (sablon == null)
            {
                Mesaj.Uyari(this, "Bu banka hesabı için Excel sütun şablonu tanımlı değil.\n(Muhasebe → Banka Ekstre Şablonları'ndan ekleyin.)");
                return;
            }

            // "\r\n" is replaced before lone '\r', so each Windows line break turns into one '\n'
            // and creates no empty lines: "a\r\nb" splits into "a" and "b".
            var satirlar = metin.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            int tamam = 0, bos = 0, tarihsiz = 0, tutarsiz = 0;
            // Lines before SatirBaslangic, counted from 0, are skipped as header rows.
            for (int i = sablon.SatirBaslangic; i < satirlar.Length; i++)
            {
                var parca = satirlar[i].Split('\t');
                // A column number outside the line's tab-separated parts, including a negative
                // one, reads as an empty string.
                string Al(int idx) => idx >= 0 && idx < parca.Length ? parca[idx].Trim() : "";
                if (satirlar[i].Trim().Length == 0) { bos++; continue; }
                // The date is checked before the amount, so a line where both are unreadable
                // counts only as tarihsiz.
                if (TarihOkuSerbest(Al(sablon.TarihKolon)) is not { } tarih) { tarihsiz++; continue; }
                if (!TutarOkuSerbest(Al(sablon.TutarKolon), out var tutar)) { tutarsiz++; continue; }
                var d = new BankaEkstreDetay
                {
                    BankaEkstreId = _ekstreId,
                    Tarih = tarih,
                    Aciklama = Al(sablon.AciklamaKolon),
                    BelgeNo = Al(sablon.BelgeNoKolon),
                    Tutar = tutar,
                    Kur = 1m,
                    SDoviz = _doviz.SelectedItem as string ?? "TL"
                };
                // With the template row on, Rows.Add inserts before it, so pasted rows follow the
                // existing ones.
                var index = _grid.Rows.Add();
                var row = _grid.Rows[index];
                row.Tag = d;
                HucreleriYaz(row, d);
                tamam++;
            }
            // If nothing was added but some lines failed to parse, the warning names the
            // template's column numbers and the method stops; if every line was blank it falls
            // through to the normal summary, which then reads "0 satır eklendi".
            if (tamam == 0)
            {
                // Hiç satır eklenemediyse tam olarak neyin okunamadığı söylenir.
                if (tarihsiz > 0 || tutarsiz > 0)
                {
                    Mesaj.Uyari(this,
                        $"0 satır eklendi — {tarihsiz} satırda Tarih Sütunu ({sablon!.TarihKolon}), {tutarsiz} satırda Tutar Sütunu ({sablon.TutarKolon}) okunamadı.\n" +
                        "Muhasebe → Tanımlar → Banka Ekstre Şablonları'ndaki sütun numaralarını kontrol edin (0'dan başlar — Excel'deki A sütunu = 0).");
                    return;
                }
            }
            // Eklenen ve atlanan satır sayıları birlikte bildirilir.
            var ozet = $"{tamam} satır eklendi.";
            // The skipped counts appear only when at least one line was skipped.
            if (bos + tarihsiz + tutarsiz > 0)
                ozet += $"\n({bos} boş, {tarihsiz} tarihsiz, {tutarsiz} tutarsız satır atlandı.)";
            Mesaj.Goster(this, ozet);
        }

        /// <summary>Kaydet — karşı hesabı eşleşen satırlar için hesap sütunları + kurlar doldurulur.</summary>
        private void HesaplariOtomatikBul()
        {
            // Saving first writes the grid rows to the database and fixes _ekstreId, which the
            // service calls below work on.
            if (!Kaydet()) return;   // detaylar zaten ızgaradan geliyor — kaydedince DB'ye işlenir
            try
            {
                // Any exception from the lookup, the rate query or the reload becomes one warning,
                // and the grid is then not reloaded.
                BankaEkstreServis.HesaplariBul(_ekstreId);
                if (Mesaj.Goster(this, "Bulunan satırlar için döviz kurları da (TCMB) sorgulansın mı?",
                        "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // Rates are looked up on a fresh copy of the stored statement, so they include
                    // the accounts HesaplariBul has just set.
                    var e = BankaEkstreServis.Getir(_ekstreId);
                    if (e != null) BankaEkstreServis.KurBul(e);
                }
                // Reloading swaps the grid's detail objects for the ones the service stored.
                YenidenYukle();
            }
            catch (Exception ex) { Mesaj.Uyari(this, "İşlem başarısız:\n" + ex.Message); }
        }

        private void FisleriOlustur()
        {
            if (!Kaydet()) return;
            // The checkbox decides the voucher type named in the question and is passed to the
            // service as a flag.
            var tur = _mahsupModu.Checked ? "Mahsup Fişi" : "Banka Ödeme/Tahsilat Fişi";
            if (Mesaj.Goster(this, $"Karşı hesabı belirlenmiş, henüz fişe bağlanmamış satırlar için {tur} oluşturulsun mu?",
                    "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                // Vouchers are built from the statement as stored, read back after the save above;
                // if it cannot be read, nothing happens.
                var e = BankaEkstreServis.Getir(_ekstreId);
                if (e == null) return;
                BankaEkstreServis.FisleriOlustur(e, _mahsupModu.Checked);
                YenidenYukle();
                Mesaj.Goster(this, "Muhasebe fişleri oluşturuldu.");
            }
            catch (Exception ex) { Mesaj.Uyari(this, "Fiş oluşturulamadı:\n" + ex.Message); }
        }

        private void FisleriSil()
        {
            // Saves first, like the other actions, then undoes every voucher of the statement
            // through the service.
            if (!Kaydet()) return;
            if (Mesaj.Goster(this, "Ekstreye ait TÜM muhasebe fişleri geri alınsın mı?",
                    "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                BankaEkstreServis.FisleriSil(_ekstreId);
                YenidenYukle();
            }
            catch (Exception ex) { Mesaj.Uyari(this, "Fişler silinemedi:\n" + ex.Message); }
        }

        private void YenidenYukle()
        {
            // If the statement cannot be read the grid is left as it is; otherwise all rows are
            // replaced and the old Tag objects dropped.
            var e = BankaEkstreServis.Getir(_ekstreId);
            if (e == null) return;
            _grid.Rows.Clear();
            foreach (var d in e.Detaylar)
            {
                var index = _grid.Rows.Add();
                var row = _grid.Rows[index];
                row.Tag = d;
                HucreleriYaz(row, d);
            }
        }

        /// <summary>
        /// Fills the bank combo, then either sets defaults for a new statement or loads the stored
        /// header and rows.
        /// </summary>
        protected override void Yukle()
        {
            foreach (var b in BankaEkstreServis.BankaHesaplari())
                _bankaAra.Items.Add(b);
            if (_ekstreId <= 0)
            {
                _tarihBas.Value = DateTime.Today;
                _tarihSon.Value = DateTime.Today;
                // A new statement starts with the first bank selected, and _bankaSecili is set
                // directly as well.
                if (_bankaAra.Items.Count > 0) { _bankaAra.SelectedIndex = 0; _bankaSecili = _bankaAra.SelectedItem as FisHesap; }
                return;
            }
            var e = BankaEkstreServis.Getir(_ekstreId);
            // A missing statement only warns; the header keeps its defaults and the grid stays
            // empty.
            if (e == null) { Uyar("Ekstre bulunamadı."); return; }

            // The bank is found by HesapId among the loaded items; with no match the combo keeps
            // no selection, and Kaydet will then ask for one.
            for (int i = 0; i < _bankaAra.Items.Count; i++)
                if (_bankaAra.Items[i] is FisHesap fh && fh.HesapId == e.HesapId)
                { _bankaAra.SelectedIndex = i; _bankaSecili = fh; break; }
            if (e.AltCariId is > 0)
            {
                // The selection and the text use the same "code — name" form, so AltCariCoz on the
                // next save finds them equal and runs no search.
                _altCariSecili = new FisHesap(e.AltCariId!.Value, e.AltCariKodu, e.AltCariAdi, "TL");
                _altCariAra.Text = $"{e.AltCariKodu} — {e.AltCariAdi}";
            }
            _tarihBas.Value = e.TarihBas;
            _tarihSon.Value = e.TarihSon;
            _aciklama.Text = e.Aciklama;
            // A currency not in the fixed list falls back to index 0.
            var di = _doviz.Items.IndexOf(e.Doviz);
            _doviz.SelectedIndex = di >= 0 ? di : 0;
            _masraf.Text = e.Masraf.ToString("N2", Tr);
            _ozelKod1.Text = e.OzelKod1;
            _ozelKod2.Text = e.OzelKod2;

            foreach (var d in e.Detaylar)
            {
                var index = _grid.Rows.Add();
                var row = _grid.Rows[index];
                row.Tag = d;
                HucreleriYaz(row, d);
            }
        }

        /// <summary>
        /// Returns false on any failure so the action buttons stop before their service calls.
        /// </summary>
        protected override bool Kaydet()
        {
            // Ends the edit so the last edited cell reaches its detail object through HucreBitti
            // before the rows are collected.
            _grid.EndEdit();       // son düzenlenen hücre (Enter/Tab’sız çıkılan) alır
            AltCariCoz();          // Enter’a basılmadan Kaydet’e gelinirse de eşleşsin
            if (_bankaAra.SelectedItem is not FisHesap banka)
            {
                Uyar("Banka Hesabı seçin.");
                return false;
            }
            // The parse result is ignored: unreadable fee text saves as 0, the value TryParse
            // leaves on failure.
            Sayi(_masraf.Text, out var masraf);
            var e = new BankaEkstre
            {
                Id = _ekstreId, HesapId = banka.HesapId, HesapKodu = banka.Kodu, HesapAdi = banka.Ad,
                AltCariId = _altCariSecili?.HesapId,
                Aciklama = _aciklama.Text.Trim(),
                TarihBas = _tarihBas.Value.Date, TarihSon = _tarihSon.Value.Date,
                Masraf = masraf, OzelKod1 = _ozelKod1.Text.Trim(), OzelKod2 = _ozelKod2.Text.Trim(),
                Doviz = _doviz.SelectedItem as string ?? "TL"
            };
            // Only rows with a detail object are saved, so a row whose cells were never edited is
            // left out.
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.IsNewRow) continue;
                if (row.Tag is BankaEkstreDetay d) e.Detaylar.Add(d);
            }
            try { BankaEkstreServis.Kaydet(e); }
            catch (Exception ex)
            {
                // Satır hatası → ekstre header kaydı yapıldıysa ID kaybolmasın
                if (e.Id > 0) _ekstreId = e.Id;
                Uyar("Kaydedilemedi:\n" + ex.Message);
                return false;
            }
            // Whatever Id the save left on the object becomes the form's Id, so later actions and
            // saves use the stored statement.
            _ekstreId = e.Id;
            return true;
        }

        /// <summary>
        /// Dots are turned into commas before parsing with Tr, so a dot typed as the decimal point
        /// is treated like a comma; empty or null text fails and gives 0.
        /// </summary>
        private static bool Sayi(string s, out decimal d)
            => decimal.TryParse((s ?? "").Trim().Replace('.', ','), System.Globalization.NumberStyles.Number, Tr, out d);

        /// <summary>"1.234,56" biçimindeki para metnini okur: noktalar atılır, virgül ondalık ayırıcı sayılır.</summary>
        private static bool TutarOkuSerbest(string s, out decimal d)
            => decimal.TryParse((s ?? "").Trim().Replace(".", "").Replace(',', '.'),
                System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d);

        /// <summary>CyvoDor'un kendi Tr formatı (dd.MM.yyyy) ya da sistemin Türkçe tarih biçimi.</summary>
        private static DateTime? TarihOku(string s)
        {
            s = (s ?? "").Trim();
            if (s.Length == 0) return null;
            // The exact dd.MM.yyyy form is tried first, and a general parse with the same culture
            // only after it fails.
            if (DateTime.TryParseExact(s, "dd.MM.yyyy", Tr, System.Globalization.DateTimeStyles.None, out var d)) return d;
            if (DateTime.TryParse(s, Tr, System.Globalization.DateTimeStyles.None, out d)) return d;
            return null;
        }

        /// <summary>Toleranslı tarih okuyucu — "/" ayırıcılarını "." yapar, saat kısmını keser.</summary>
        private static DateTime? TarihOkuSerbest(string s)
        {
            // Slashes become dots so text such as "d/M/yyyy" reaches the same parsers.
            s = (s ?? "").Trim().Replace('/', '.');
            // Tarih+saat biçimi (ör. "dd.MM.yyyy HH:mm:ss") — önce kesip sadece tarih kısmını dene
            if (s.Length > 10) s = s[..10];
            // After cutting to 10 characters, text in the form "dd.MM.yyyy HH:mm" keeps only its
            // date part for the exact parse; the general parse is the fallback.
            if (DateTime.TryParseExact(s, "dd.MM.yyyy", Tr, System.Globalization.DateTimeStyles.None, out var d)) return d;
            if (DateTime.TryParse(s, Tr, System.Globalization.DateTimeStyles.None, out d)) return d;
            return null;
        }

        /// <summary>
        /// Saving column weights on close is what lets KolonGenislikleriYukle restore them when the
        /// form is next built.
        /// </summary>
        private void FormKapaniyor(object? a, FormClosingEventArgs b) => KolonGenislikleriKaydet();

        /// <summary>
        /// A read-only column also gets a light grey background, which marks it as calculated in
        /// the grid.
        /// </summary>
        private void KolonEkle(string ad, string bas, int w, bool salt = false,
            DataGridViewContentAlignment hiz = DataGridViewContentAlignment.MiddleLeft)
        {
            var k = new DataGridViewTextBoxColumn
            {
                Name = ad,
                HeaderText = bas,
                FillWeight = w,
                ReadOnly = salt,
                DefaultCellStyle = { Alignment = hiz },
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            if (salt) k.DefaultCellStyle.BackColor = Color.FromArgb(241, 245, 249);
            _grid.Columns.Add(k);
        }

        /// <summary>
        /// Enter ve Aşağı ok tuşlarını forma devreden ızgara.
        /// </summary>
        private sealed class SatirGrid : DataGridView
        {
            /// <summary>Enter işleyicisi: true = işlendi.</summary>
            public Func<bool>? EnterIsle;
            /// <summary>
            /// Same contract as EnterIsle: true means the Down key was handled and the grid skips
            /// its own move.
            /// </summary>
            public Func<bool>? AsagiIsle;

            /// <summary>
            /// Enter is checked in both overrides because the grid passes keys from an open editor
            /// through ProcessDialogKey and keys in navigation through ProcessDataGridViewKey;
            /// masking with KeyCode also catches Enter with modifiers.
            /// </summary>
            protected override bool ProcessDialogKey(Keys keyData)
            {
                if ((keyData & Keys.KeyCode) == Keys.Enter && (EnterIsle?.Invoke() ?? false)) return true;
                return base.ProcessDialogKey(keyData);
            }

            protected override bool ProcessDataGridViewKey(KeyEventArgs e)
            {
                // Down is only taken over here, through the same delegate pattern.
                if (e.KeyCode == Keys.Enter && (EnterIsle?.Invoke() ?? false)) return true;
                if (e.KeyCode == Keys.Down && (AsagiIsle?.Invoke() ?? false)) return true;
                return base.ProcessDataGridViewKey(e);
            }
        }

        /// <summary>Birden çok hesap eşleştiğinde kullanıcıya seçtirir.</summary>
        private sealed class HesapSecDialog : Form
        {
            /// <summary>
            /// The picked account is read from the current row's Tag, so nothing has to be copied
            /// when the dialog closes.
            /// </summary>
            public FisHesap? Secilen => _grid.CurrentRow?.Tag as FisHesap;
            private readonly DataGridView _grid = new()
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                EnableHeadersVisualStyles = false,
                StandardTab = true,
                Font = new Font("Segoe UI", 9.5f)
            };

            /// <summary>
            /// Lists each candidate account as code and name, with the account object in the row's
            /// Tag.
            /// </summary>
            public HesapSecDialog(List<FisHesap> liste, string aramaMetni)
            {
                Text = "CyvoDor — Hesap Seç";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition = FormStartPosition.CenterParent;
                MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
                ClientSize = new Size(480, 380);
                BackColor = UiTema.Panel;
                KeyPreview = true;
                _grid.ColumnHeadersDefaultCellStyle.BackColor = UiTema.Marka;
                _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
                _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
                _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Kod", FillWeight = 35, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
                _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Ad", FillWeight = 65, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
                foreach (var h in liste)
                {
                    var r = _grid.Rows.Add(h.Kodu, h.Ad);
                    _grid.Rows[r].Tag = h;
                }
                // The first row is made current at once, so Enter or Seç works without a click.
                if (_grid.Rows.Count > 0) _grid.CurrentCell = _grid.Rows[0].Cells[0];
                _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Tamam(); };
                _grid.KeyDown += (_, e) =>
                {
                    // Enter confirms and is suppressed so the grid does not also move down a row.
                    if (e.KeyCode == Keys.Enter) { Tamam(); e.Handled = e.SuppressKeyPress = true; }
                    else if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
                };
                var bar = new Panel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(10) };
                var btn = new PosButton { Text = "Seç", Renk = UiTema.Mor, RenkAlt = Color.FromArgb(126, 34, 206), Dock = DockStyle.Right, Width = 110 };
                btn.Click += (_, __) => Tamam();
                bar.Controls.Add(btn);
                Controls.Add(_grid);
                Controls.Add(bar);
                // The grid takes focus when the dialog appears, so arrow keys and Enter work right
                // away.
                Shown += (_, __) => _grid.Focus();
            }

            /// <summary>
            /// Escape closes with Cancel whichever control has focus, not only the grid.
            /// </summary>
            protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
            {
                if (keyData == Keys.Escape)
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                    return true;
                }
                return base.ProcessCmdKey(ref msg, keyData);
            }

            private void Tamam()
            {
                // Without a current row the dialog stays open, so an OK result always comes with a
                // row to read.
                if (_grid.CurrentRow == null) return;
                DialogResult = DialogResult.OK;
                Close();
            }
        }
    }
}
