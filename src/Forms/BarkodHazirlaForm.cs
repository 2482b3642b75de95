/*
 * Finds products by barcode scan or name search, adds them to a label print queue with a chosen
 * count, lets the user adjust or remove queue rows, and previews or prints the queue with a
 * selected label template. The queue itself is kept by EtiketServis. Every add, count change,
 * removal or clear calls the service first and then KuyrukYenile, which reloads the whole queue
 * table, rebinds the grid and recomputes the summary. Templates come from SablonDepo, and a
 * built-in default is used when there are none. The splitter ratio is saved to Ayarlar after a
 * user drag and restored once the form is shown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Rapor;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Barkod / Fiyat Etiketi merkezi: ürünü bul → adet kuyruğuna ekle → kendi
/// şablonuyla yaz. Tam ekran; bölünebilir panel, bölme oranı ayarlara kaydedilir.
///
/// `BarkodHazirlaForm(baslangicStokId, baslangicBarkod)` — ürün kartından açılınca o ürün
/// kuyruğa eklenir (menüden açılınca 0, eklenmez).
/// </summary>
public sealed class BarkodHazirlaForm : Form
{
    private readonly TextBox _ara;
    private readonly NumericUpDown _adet;
    private readonly DataGridView _sonucGrid;
    private readonly DataGridView _kuyrukGrid;
    private readonly ComboBox _sablonSec;
    private readonly Label _ozet;
    /// <summary>
    /// Name-search results in the same order as the _sonucGrid rows, so a grid row index selects
    /// the matching entry in SonucuEkle.
    /// </summary>
    private List<StokBilgi> _sonuclar = new();
    /// <summary>
    /// Queue table from the last KuyrukYenile call; it is replaced on each refresh, and Temizle
    /// reads its row count without refreshing.
    /// </summary>
    private DataTable _kuyruk = new();
    /// <summary>
    /// When non-empty, this list matches the _sablonSec items index for index; when empty, the
    /// combo holds a single placeholder item instead.
    /// </summary>
    private List<RaporSablon> _sablonlar = new();
    private readonly SplitContainer _split;
    /// <summary>
    /// Raised by SplitterMoving and cleared on the next SplitterMoved, so the ratio is only saved
    /// for moves that SplitterMoving reported first.
    /// </summary>
    private bool _splitSurukleme;
    private readonly int _baslangicStokId;
    private readonly string _baslangicBarkod;

    /// <summary>
    /// A stock id of 0 (the default) means no product is queued on load.
    /// </summary>
    public BarkodHazirlaForm(int baslangicStokId = 0, string baslangicBarkod = "")
    {
        _ara = new TextBox
        {
            Font = new Font("Segoe UI", 13F),
            BorderStyle = BorderStyle.FixedSingle,
        };
        UiTema.Ipucu(_ara, "Barkod okutun ya da ürün adı yazın…");
        // The value, from 1 to 1000, is the label count used for every add from a scan or from the
        // result list.
        _adet = new NumericUpDown
        {
            Minimum = 1, Maximum = 1000, Value = 1,
            Font = new Font("Segoe UI", 13F), TextAlign = HorizontalAlignment.Center
        };
        _sonucGrid = new DataGridView { Dock = DockStyle.Fill };
        _kuyrukGrid = new DataGridView { Dock = DockStyle.Fill };
        _sablonSec = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Width = 220,
            Font = new Font("Segoe UI", 9.5F)
        };
        _ozet = new Label
        {
            AutoSize = true, ForeColor = UiTema.MetinSoluk,
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold)
        };
        // The panel minimum sizes are not set here; they are applied in Shown, once the real width
        // is known.
        _split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            BackColor = UiTema.Arkaplan,
            SplitterWidth = 6,
        };
        _baslangicStokId = baslangicStokId;
        _baslangicBarkod = baslangicBarkod;

        Text = "CyvoDor — Barkod Hazırla";
        StartPosition = FormStartPosition.Manual;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(980, 560);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10F);
        KeyPreview = true;

        _split.Panel1.Controls.Add(SolPanel());
        _split.Panel2.Controls.Add(SagBolum());

        // Marks that the split has started moving, so the SplitterMoved handler below knows it may
        // save the ratio.
        _split.SplitterMoving += (_, _) => _splitSurukleme = true;
        _split.SplitterMoved += (_, _) =>
        {
            if (!_splitSurukleme) return;
            _splitSurukleme = false;
            // Stores the ratio rather than the pixel distance, e.g. 480 / 1600 = 0.3. Math.Max
            // keeps a zero width from causing division by zero.
            Ayarlar.Yaz("BarkodHazirlaSplit", (double)_split.SplitterDistance / Math.Max(1, _split.Width));
        };

        // Baslik is added after the split so it is docked first and takes the top edge; the split
        // fills the rest.
        Controls.Add(_split);
        Controls.Add(Baslik());
        // Minimum sizes and distance are applied on Shown, when the maximized width is known. If
        // they conflict with a too-narrow window, the exception is swallowed and the current
        // layout stays.
        Shown += (_, _) =>
        {
            try
            {
                _split.Panel1MinSize = 380;
                _split.Panel2MinSize = 480;
                var oran = Ayarlar.Cift("BarkodHazirlaSplit", 0);
                // A saved 0.3 at width 1600 gives 480. A missing value (read as 0) or a ratio
                // outside 0.15–0.85 falls back to min(480, width / 3), e.g. 400 at width 1200.
                _split.SplitterDistance = oran is > 0.15 and < 0.85
                    ? (int)(_split.Width * oran)
                    : Math.Min(480, _split.Width / 3);
            }
            catch { /* penceresi henüz oturmamış — varsayılan kalsın */ }
        };
    }

    /// <summary>Başlangıç ürünü kuyruğa eklenemezse form kapanmaz, mesaj gösterilir.</summary>
    protected override void OnLoad(EventArgs e)
    {
        // The start product is queued before KuyrukYenile so it shows up in the first load. A
        // failure only shows a message, and loading continues.
        base.OnLoad(e);
        if (_baslangicStokId > 0)
        {
            try
            {
                // Queued once, with an empty description and no colour or size id.
                EtiketServis.KuyrugaEkle(_baslangicStokId, 1, _baslangicBarkod, "", null, null);
            }
            catch (Exception ex)
            {
                Hata("Kuyruğa eklenemedi:\n" + ex.Message);
            }
        }
        KuyrukYenile();
        SablonlariYukle();
        ActiveControl = _ara;
    }

    private Panel Baslik()
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTema.Marka };
        p.Controls.Add(new Label
        {
            Text = "Barkod Hazırla", ForeColor = Color.White, AutoSize = true,
            Font = new Font("Segoe UI", 14F, FontStyle.Bold), Location = new Point(16, 12)
        });
        var kapat = new PosButton
        {
            Text = "Kapat", Renk = Color.FromArgb(51, 65, 85),
            Size = new Size(90, 34), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        kapat.Click += (_, _) => Close();
        p.Controls.Add(kapat);
        // Keeps the close button 106 px from the right edge whenever the header resizes.
        p.Resize += (_, _) => kapat.Location = new Point(p.Width - 106, 8);
        kapat.Location = new Point(p.Width - 106, 8);
        return p;
    }

    // ------------------------------ sol: ürün arama ------------------------------

    private Panel SolPanel()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(12, 10, 12, 10) };

        var solBaslik = new Label
        {
            Text = "ÜRÜN ARA / KUYRUĞA EKLE",
            Dock = DockStyle.Top, Height = 26, ForeColor = UiTema.Metin,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold)
        };

        var araSatir = new Panel { Dock = DockStyle.Top, Height = 40 };
        // Enter runs the search; SuppressKeyPress keeps the key from reaching the text box.
        _ara.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; Ara(); } };
        var adetEtiket = new Label { Text = "Adet:", AutoSize = true, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
        araSatir.Controls.Add(_ara);
        araSatir.Controls.Add(adetEtiket);
        araSatir.Controls.Add(_adet);
        // Lays out the count box (56 px) at the right edge with its label 98 px from that edge.
        // The search box takes the rest, but never less than 120 px; at width 400 it is 294 px.
        void AraSatirDuzen()
        {
            _adet.SetBounds(araSatir.Width - 56, 2, 56, 32);
            adetEtiket.Location = new Point(araSatir.Width - 98, 10);
            _ara.SetBounds(0, 2, Math.Max(120, araSatir.Width - 106), 32);
        }
        araSatir.Resize += (_, _) => AraSatirDuzen();
        AraSatirDuzen();

        var ipucu = new Label
        {
            Text = "Barkod okutulursa ürün DOĞRUDAN kuyruğa eklenir (Adet kadar).\n" +
                   "Bulunamazsa ada göre liste gelir: çift tık / Enter ile ekleyin.",
            Dock = DockStyle.Top, Height = 38, ForeColor = UiTema.MetinSoluk,
            Font = new Font("Segoe UI", 8.75F)
        };

        UiTema.IzgaraStil(_sonucGrid);
        _sonucGrid.Columns.Add("adi", "Ürün");
        _sonucGrid.Columns.Add("barkod", "Barkod");
        _sonucGrid.Columns.Add("fiyat", "Fiyat");
        _sonucGrid.Columns[0].FillWeight = 56;
        _sonucGrid.Columns[1].FillWeight = 26;
        _sonucGrid.Columns[2].FillWeight = 18;
        _sonucGrid.Columns[2].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _sonucGrid.Columns[2].DefaultCellStyle.Format = "N2";
        // Row index -1 is the header, so double-clicks there are ignored.
        _sonucGrid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) SonucuEkle(e.RowIndex); };
        _sonucGrid.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && _sonucGrid.CurrentRow != null)
            {
                e.Handled = true;
                SonucuEkle(_sonucGrid.CurrentRow.Index);
            }
        };

        // Controls are added in reverse of their visual order: the last Top-docked control is
        // placed highest, and the grid fills what remains.
        p.Controls.Add(_sonucGrid);
        p.Controls.Add(ipucu);
        p.Controls.Add(araSatir);
        p.Controls.Add(solBaslik);
        return p;
    }

    // ------------------------------ sağ: kuyruk + şablon + basma ------------------------------

    private Panel SagBolum()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Arkaplan, Padding = new Padding(12, 10, 12, 8) };

        var arac = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = UiTema.Arkaplan };
        var sol = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, WrapContents = false, BackColor = UiTema.Arkaplan
        };
        sol.Controls.Add(Buton("Yenile (F5)", UiTema.Vurgu, UiTema.VurguKoyu, (_, _) => KuyrukYenile(), 104));
        sol.Controls.Add(Buton("Satırı Çıkar", UiTema.Uyari, Color.FromArgb(146, 64, 14), (_, _) => SatirCikar(), 108));
        sol.Controls.Add(Buton("Tümünü Temizle", UiTema.Tehlike, UiTema.TehlikeKoyu, (_, _) => Temizle(), 130));
        var sag = new FlowLayoutPanel
        {
            Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft,
            Width = 520, WrapContents = false, BackColor = UiTema.Arkaplan
        };
        sag.Controls.Add(Buton("YAZDIR (F9)", UiTema.Basari, UiTema.BasariKoyu, (_, _) => Yazdir(), 124));
        sag.Controls.Add(Buton("Önizle", UiTema.GriButon, null, (_, _) => Onizle(), 84));
        sag.Controls.Add(Buton("Şablonlar", Color.FromArgb(147, 51, 234), Color.FromArgb(126, 34, 206),
            (_, _) => Sablonlar(), 100));
        _sablonSec.Margin = new Padding(0, 5, 8, 0);
        sag.Controls.Add(_sablonSec);
        sag.Controls.Add(new Label
        {
            Text = "Şablon:", AutoSize = true, Margin = new Padding(0, 10, 4, 0),
            ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
            BackColor = UiTema.Arkaplan
        });
        arac.Controls.Add(sol);
        arac.Controls.Add(sag);
        _sablonSec.DropDownWidth = 220;

        // Dar pencerede sağ blok taşmasın: şablon seçici genişliği araç çubuğuna göre daralır.
        void AracDuzen()
        {
            // 366 is the left buttons' widths plus margins (104 + 108 + 130 + 3 × 8). At toolbar
            // width 1000 the combo gets 234, clamped to 220, and sag is 620. At width 800 the
            // combo gets 34, raised to 96.
            var sablonGenislik = Math.Clamp(arac.Width - 366 - 400, 96, 220);
            _sablonSec.Width = sablonGenislik;
            sag.Width = 400 + sablonGenislik;
        }
        arac.Resize += (_, _) => AracDuzen();
        AracDuzen();

        UiTema.IzgaraStil(_kuyrukGrid);
        // Only the listed columns are shown. STOKID is not shown, yet it is read from the bound
        // row in the click and remove handlers.
        _kuyrukGrid.AutoGenerateColumns = false;
        KolonEkle("STOKADI", "Stok Adı", 30);
        KolonEkle("BARKOD", "Barkod", 15);
        KolonEkle("ACIKLAMA", "Açıklama", 12);
        // Adet düzeltmesi için satır içi − / + düğmeleri.
        KolonEkleButon("azalt", "−");
        KolonEkle("MIKTAR", "Adet", 7, sayisal: true);
        KolonEkleButon("artir", "+");
        KolonEkle("FIYAT1", "Fiyat", 10, sayisal: true, fmt: "N2");
        KolonEkle("RENK", "Renk", 8);
        KolonEkle("BEDEN", "Beden", 8);
        // STOKID together with BARKOD identifies the queue row for the service call. The grid is
        // then rebuilt from the service rather than edited in place.
        _kuyrukGrid.CellContentClick += (_, e) =>
        {
            // Header clicks have row index -1.
            if (e.RowIndex < 0) return;
            var ad = _kuyrukGrid.Columns[e.ColumnIndex].Name;
            if (ad is not ("azalt" or "artir")) return;
            if (_kuyrukGrid.Rows[e.RowIndex].DataBoundItem is not DataRowView drv) return;
            try
            {
                var stokId = Convert.ToInt32(drv["STOKID"]);
                var barkod = Convert.ToString(drv["BARKOD"]) ?? "";
                if (ad == "artir") EtiketServis.AdetArtir(stokId, barkod);
                else EtiketServis.AdetAzalt(stokId, barkod);
                KuyrukYenile();
            }
            catch (Exception ex) { Hata("Adet değiştirilemedi:\n" + ex.Message); }
        };

        var ozetBar = new Panel { Dock = DockStyle.Bottom, Height = 34, BackColor = UiTema.Arkaplan };
        _ozet.Location = new Point(2, 9);
        ozetBar.Controls.Add(_ozet);
        var kafes = new Panel
        {
            Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0), BackColor = UiTema.Arkaplan
        };
        kafes.Controls.Add(_kuyrukGrid);

        p.Controls.Add(kafes);
        p.Controls.Add(ozetBar);
        p.Controls.Add(arac);
        return p;
    }

    /// <summary>
    /// Name and DataPropertyName are both set to the DataTable column name, so the column binds by
    /// name. A format applies only to numeric columns.
    /// </summary>
    private void KolonEkle(string ad, string baslik, int agirlik, bool sayisal = false, string? fmt = null)
    {
        var c = new DataGridViewTextBoxColumn
        {
            Name = ad, DataPropertyName = ad, HeaderText = baslik,
            FillWeight = agirlik, SortMode = DataGridViewColumnSortMode.NotSortable
        };
        if (sayisal)
        {
            c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            if (fmt != null) c.DefaultCellStyle.Format = fmt;
        }
        _kuyrukGrid.Columns.Add(c);
    }

    /// <summary>Düğme kolonu (adet ±); DataGridViewButtonColumn sağlam tıklama verir.</summary>
    private void KolonEkleButon(string ad, string yazi)
    {
        // UseColumnTextForButtonValue shows the same − or + on every row without a bound value.
        var c = new DataGridViewButtonColumn
        {
            Name = ad, HeaderText = "", Text = yazi, UseColumnTextForButtonValue = true,
            FillWeight = 5, FlatStyle = FlatStyle.Flat, SortMode = DataGridViewColumnSortMode.NotSortable
        };
        c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        c.DefaultCellStyle.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        _kuyrukGrid.Columns.Add(c);
    }

    /// <summary>
    /// Button factory used for the toolbar buttons. The text is the normal text colour when there
    /// is no second colour, and white when there is one.
    /// </summary>
    internal static PosButton Buton(string t, Color renk, Color? alt, EventHandler tik, int w = 108)
    {
        var b = new PosButton { Text = t, Renk = renk, RenkAlt = alt };
        b.UstMetin = alt == null ? UiTema.Metin : Color.White;
        b.Size = new Size(w, 36);
        b.Margin = new Padding(0, 0, 8, 0);
        b.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        b.Click += tik;
        return b;
    }

    // ------------------------------ davranış ------------------------------

    private void Ara()
    {
        // Whitespace-only input does nothing.
        var q = _ara.Text.Trim();
        if (q.Length == 0) return;
        try
        {
            // An exact barcode match is tried first and queues directly. Only when it finds
            // nothing does the name search fill the result list.
            var tek = SatisServis.BarkodAra(q);
            // If the matched product has an empty barcode, the scanned text is stored as the
            // barcode instead.
            if (tek != null)
            {
                // Barkod okutuldu: doğrudan kuyruğa.
                EtiketServis.KuyrugaEkle(tek.StokId, (int)_adet.Value,
                    tek.Barkod.Length > 0 ? tek.Barkod : q, "",
                    tek.RenkId, tek.BedenId);
                _ara.Clear();
                _ara.Focus();
                KuyrukYenile();
                return;
            }
            // Results replace both the list and the grid rows together, keeping their indices
            // aligned.
            _sonuclar = SatisServis.StokAra(q);
            _sonucGrid.Rows.Clear();
            foreach (var s in _sonuclar)
                _sonucGrid.Rows.Add(s.Adi, s.Barkod, s.SFiyat1);
            // An empty result still clears the grid before the message appears.
            if (_sonuclar.Count == 0) Bilgi("Ürün bulunamadı: " + q);
        }
        catch (Exception ex)
        {
            Hata("Arama hatası:\n" + ex.Message);
        }
    }

    private void SonucuEkle(int ix)
    {
        // Guards against indices from a grid that no longer matches _sonuclar.
        if (ix < 0 || ix >= _sonuclar.Count) return;
        var s = _sonuclar[ix];
        try
        {
            EtiketServis.KuyrugaEkle(s.StokId, (int)_adet.Value, s.Barkod, "", s.RenkId, s.BedenId);
            KuyrukYenile();
            // Selecting the text lets the next scan or typing replace it.
            _ara.SelectAll();
            _ara.Focus();
        }
        catch (Exception ex)
        {
            Hata("Kuyruğa eklenemedi:\n" + ex.Message);
        }
    }

    private void KuyrukYenile()
    {
        try
        {
            // Rebinding the new table refreshes the grid, including the ± button rows.
            _kuyruk = EtiketServis.KuyrukListele();
            _kuyrukGrid.DataSource = _kuyruk;
            var adetTop = 0;
            foreach (DataRow r in _kuyruk.Rows)
                adetTop += Math.Max(1, Convert.ToInt32(r["MIKTAR"]));
            _ozet.Text = $"{_kuyruk.Rows.Count} ürün · {adetTop} etiket basılacak";
        }
        catch (Exception ex)
        {
            Hata("Kuyruk alınamadı:\n" + ex.Message);
        }
    }

    private void SatirCikar()
    {
        // Needs a selected row bound to the queue table; otherwise only a hint is shown.
        if (_kuyrukGrid.CurrentRow?.DataBoundItem is not DataRowView drv)
        {
            Bilgi("Önce kuyruktan bir satır seçin.");
            return;
        }
        try
        {
            EtiketServis.SatirSil(Convert.ToInt32(drv["STOKID"]), Convert.ToString(drv["BARKOD"]) ?? "");
            KuyrukYenile();
        }
        catch (Exception ex)
        {
            Hata("Satır çıkarılamadı:\n" + ex.Message);
        }
    }

    private void Temizle()
    {
        // An empty last-loaded queue skips the confirmation prompt entirely.
        if (_kuyruk.Rows.Count == 0) return;
        if (Mesaj.Goster(this, "Baskı kuyruğundaki TÜM satırlar silinsin mi?", "CyvoDor",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        try
        {
            EtiketServis.Temizle();
            KuyrukYenile();
        }
        catch (Exception ex)
        {
            Hata("Temizlenemedi:\n" + ex.Message);
        }
    }

    private void SablonlariYukle(int? secId = null)
    {
        // Only label-type templates filed under BARKOD_ETIKET are listed.
        _sablonlar = SablonDepo.Listele("BARKOD_ETIKET", SablonTuru.Etiket);
        _sablonSec.Items.Clear();
        if (_sablonlar.Count == 0)
        {
            // The placeholder stands for the built-in template that AktifSablon returns when the
            // list is empty.
            _sablonSec.Items.Add("(Yerleşik standart etiket)");
            _sablonSec.SelectedIndex = 0;
            return;
        }
        foreach (var s in _sablonlar)
            _sablonSec.Items.Add(s.Ad + (s.Varsayilan ? "  ★" : ""));
        // Selection order: the template with id secId, else the one flagged Varsayilan, else the
        // first.
        var ix = secId != null ? _sablonlar.FindIndex(s => s.Id == secId) : _sablonlar.FindIndex(s => s.Varsayilan);
        _sablonSec.SelectedIndex = ix >= 0 ? ix : 0;
    }

    /// <summary>Aktif şablon; hiç şablon yoksa yerleşik standart etiket kullanılır.</summary>
    private RaporSablon AktifSablon()
    {
        // Clamp turns a SelectedIndex of -1 into 0.
        if (_sablonlar.Count > 0)
            return _sablonlar[Math.Clamp(_sablonSec.SelectedIndex, 0, _sablonlar.Count - 1)];
        // The built-in template is built from the current queue source.
        return RaporSablon.VarsayilanEtiket(EtiketServis.Kaynak(_kuyruk));
    }

    private void Sablonlar()
    {
        var kaynak = EtiketServis.Kaynak(_kuyruk);
        // If the dialog returns a template, that template is preselected after reloading;
        // otherwise the usual default choice applies.
        var (sec, t) = SablonSecDialog.Sec(this, kaynak, SablonTuru.Etiket, false, null);
        SablonlariYukle(sec && t != null ? t.Id : (int?)null);
    }

    private void Onizle()
    {
        // Refreshes first, so the document reflects the service's current queue, not a stale
        // table.
        KuyrukYenile();
        if (_kuyruk.Rows.Count == 0) { Bilgi("Kuyrukta basılacak etiket yok."); return; }
        try
        {
            // The document is built from the active template, the queue source and the MIKTAR
            // column name, and it is disposed once the preview returns.
            using var pd = RaporMotor.EtiketDoc(AktifSablon(), EtiketServis.Kaynak(_kuyruk), "MIKTAR");
            RaporMotor.Onizle(this, pd);
        }
        catch (Exception ex) { Hata("Önizleme hatası:\n" + ex.Message); }
    }

    private void Yazdir()
    {
        KuyrukYenile();
        if (_kuyruk.Rows.Count == 0) { Bilgi("Kuyrukta basılacak etiket yok."); return; }
        try
        {
            using var pd = RaporMotor.EtiketDoc(AktifSablon(), EtiketServis.Kaynak(_kuyruk), "MIKTAR");
            // Sends the document to the printer name saved under the BarkodYazici setting.
            RaporMotor.Yazdir(pd, Ayarlar.Al("BarkodYazici"));
        }
        catch (Exception ex)
        {
            Hata("Yazdırılamadı:\n" + ex.Message +
                 "\n\nBarkod yazıcısını Parametreler → Yazıcı → \"Barkod Yazıcısı\"ndan seçebilirsiniz.");
            // On failure the method returns without offering to clear the queue.
            return;
        }
        if (Mesaj.Goster(this, "Etiketler yazıcıya gönderildi.\nBaskı kuyruğu temizlensin mi?",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            // A failed clear is ignored, but the queue is reloaded either way, so the grid shows
            // whatever remains.
            try { EtiketServis.Temizle(); } catch { /* sessiz */ }
            KuyrukYenile();
        }
    }

    /// <summary>F5 yenile · F9 yazdır · esc kapat.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Handled before child controls see the key; returning true consumes it.
        switch (keyData)
        {
            case Keys.F5: KuyrukYenile(); return true;
            case Keys.F9: Yazdir(); return true;
            case Keys.Escape: Close(); return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Shared message helpers, so every message box has this form as owner and the same title.
    /// </summary>
    private void Bilgi(string m) => Mesaj.Goster(this, m, "CyvoDor",
        MessageBoxButtons.OK, MessageBoxIcon.Information);
    private void Hata(string m) => Mesaj.Goster(this, m, "CyvoDor",
        MessageBoxButtons.OK, MessageBoxIcon.Error);
}
