/*
 * Builds and runs the right-hand quick-product panel of the sales form. It has a group strip that
 * sits on top, at the bottom or as a side list, a paged grid of product buttons, a bar for grid
 * size and strip position, and a search box used in stock-group mode. TusYukle loads the groups
 * from a service or, outside stock-group mode, from a local cache when offline or when the call
 * fails. TusGruplariUygula gives each group a color, builds the group buttons and selects the
 * first group. TusGrupSec then loads that group's products and maps them to slots, and
 * TusGridDoldur draws the current page. The methods share _tusGruplar, _tusRenk, _tusStoklar,
 * _tusSlotlar, _tusSayfa, _tusCols, _tusRows and _tusGrupKonum, and the column count, row count
 * and strip position are saved through Ayarlar.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms
{
    public sealed partial class SatisForm : Form
    {
        /// <summary>
        /// Adds the Fill grid to the host first and the docked strips after it. WinForms docks the
        /// later-added controls first, so the strips take their edges and the grid fills what is
        /// left. Of the three Top controls, the bar added last ends up topmost, then the search
        /// box, then the group strip.
        /// </summary>
        private void SagPanel(Panel host)
        {
            // Small bold caption label, used for the "S:" and "K:" captions in the control bar.
            static Label Et(string t) => new()
            {
                Text = t,
                AutoSize = true,
                ForeColor = UiTema.MetinSoluk,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Margin = new Padding(4, 6, 1, 0)
            };

            host.Padding = new Padding(6, 8, 8, 8);

            _tusGrid.Dock = DockStyle.Fill;
            _tusGrid.BackColor = UiTema.Panel;
            _tusGrid.Padding = new Padding(2);
            host.Controls.Add(_tusGrid);

            // Width of the side group list. Its Dock and visibility are set later by
            // TusGrupKonumUygula.
            _tusGrupYan.Width = K(136, 116);
            _tusGrupYan.FlowDirection = FlowDirection.TopDown;
            _tusGrupYan.WrapContents = false;
            _tusGrupYan.AutoScroll = true;
            _tusGrupYan.BackColor = UiTema.KutuZemin;
            host.Controls.Add(_tusGrupYan);

            // alt (tam genişlik) şerit: sayfa ileri/geri + ürün sayfası bilgisi
            Panel alt = new Panel();
            alt.Dock = DockStyle.Bottom;
            alt.Height = K(40, 32);
            alt.BackColor = UiTema.KutuZemin;

            // The back button has a fixed left position. The forward button's position depends on
            // the strip width, so the Resize handler below sets it.
            PosButton geri = new PosButton { Text = "▲", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Size = new Size(60, K(30, 24)), Location = new Point(6, K(5, 4)) };
            PosButton ileri = new PosButton { Text = "▼", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Size = new Size(60, K(30, 24))};
            // Back stops at page 0. Forward leaves its last-page check to TusGridDoldurSonraki.
            geri.Click += (_, _) => { if (_tusSayfa > 0) { _tusSayfa--; TusGridDoldur(); } };
            ileri.Click += (_, _) => TusGridDoldurSonraki();

            _tusSayfaLbl.AutoSize = false;
            _tusSayfaLbl.TextAlign = ContentAlignment.MiddleCenter;
            _tusSayfaLbl.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _tusSayfaLbl.ForeColor = UiTema.MetinSoluk;
            alt.Controls.Add(geri);
            alt.Controls.Add(_tusSayfaLbl);
            alt.Controls.Add(ileri);
            // Keeps the forward button at the right edge and stretches the page label between the
            // two buttons. For example, with width 400 the forward button sits at x=334, and the
            // label starts at 74 with width max(40, 334-82)=252, so it ends 8px before the button.
            alt.Resize += (_, _) =>
            {
                int w = alt.ClientSize.Width;
                ileri.Location = new Point(w - 6 - ileri.Width, (alt.ClientSize.Height - ileri.Height) / 2);
                _tusSayfaLbl.Bounds = new Rectangle(74, 0,
                    Math.Max(40, ileri.Left - 82), alt.ClientSize.Height);
            };
            host.Controls.Add(alt);

            _tusSekme.Height = K(42, 34);
            _tusSekme.WrapContents = true;
            _tusSekme.AutoScroll = true;
            _tusSekme.BackColor = UiTema.KutuZemin;
            host.Controls.Add(_tusSekme);
            // Applies the saved strip position before any group buttons exist, so the correct
            // container is visible and docked.
            TusGrupKonumUygula();

            // TusBoyut(0,0) keeps the counts but goes back to page 0, saves the settings and
            // refills the grid. The strip height is then recomputed because the wrapping of the
            // group buttons changes with the width.
            host.Resize += (_, _) => { TusBoyut(0, 0); TusSekmeBoyutla(); };

            // Stok grup modunda tüm grup aralığında arayan arama kutucuğu.
            _stokGrupAra.Dock = DockStyle.Top;
            _stokGrupAra.Height = K(34, 26);
            _stokGrupAra.Font = new Font("Segoe UI", K(11f, 9.5f));
            _stokGrupAra.BorderStyle = BorderStyle.FixedSingle;
            _stokGrupAra.Visible = _stokGrupModu;
            UiTema.Ipucu(_stokGrupAra, "Ürün ara (ad / barkod)…");
            // Each keystroke restarts the timer, so the search runs only after typing pauses
            // rather than once per character.
            _stokGrupAra.TextChanged += (_, _) =>
            {
                _stokGrupAraBekle.Stop();
                _stokGrupAraBekle.Start();
            };
            // The tick stops its own timer so each pause gives exactly one search. It reruns the
            // current group selection, which reads the search text, and does nothing outside
            // stock-group mode.
            _stokGrupAraBekle.Tick += (_, _) => { _stokGrupAraBekle.Stop(); if (_stokGrupModu) TusGrupSec(_tusGrupId); };
            _stokGrupAra.KeyDown += (_, e) =>
            {
                // Down or Enter moves focus to the barcode box and suppresses the key so it is not
                // handled further.
                if (e.KeyCode is Keys.Down or Keys.Enter)
                {
                    e.Handled = e.SuppressKeyPress = true;
                    _barkod.Focus();
                }
            };
            host.Controls.Add(_stokGrupAra);

            Panel barHost = new Panel { Dock = DockStyle.Top, Height = K(28, 24), BackColor = UiTema.Panel };
            // The caption is chosen once here from _stokGrupModu and is not updated by anything in
            // this code.
            barHost.Controls.Add(new Label
            {
                Dock = DockStyle.Left,
                Width = 170,
                Text = _stokGrupModu ? "  STOK GRUPLARI" : "  HIZLI ÜRÜNLER (TUS)",
                ForeColor = UiTema.MetinSoluk,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            });
            FlowLayoutPanel ctrl = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                Width = 506,
                WrapContents = false,
                BackColor = UiTema.Panel
            };
            _tusFiyatBtn = new PosButton
            {
                Text = "Fiyatlandır", Renk = UiTema.GriButon, UstMetin = UiTema.Metin,
                Size = new Size(96, 22), Margin = new Padding(1, 3, 8, 0), Yaricap = 11,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
            };
            _tusFiyatBtn.Click += (_, _) => TusFiyatToggle();
            ctrl.Controls.Add(_tusFiyatBtn);
            // Shown only outside stock-group mode and for users with the FiyatDegistir permission.
            // TusYonetimAc checks the permission again before opening.
            PosButton yonetim = new PosButton
            {
                Text = "Yönetim", Renk = Color.FromArgb(147, 51, 234),
                RenkAlt = Color.FromArgb(107, 33, 168), Size = new Size(76, 22),
                Margin = new Padding(1, 3, 8, 0), Yaricap = 11,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Visible = !_stokGrupModu && Yetkili(y => y.FiyatDegistir)
            };
            yonetim.Click += (_, _) => TusYonetimAc();
            ctrl.Controls.Add(yonetim);
            _tusKonumBtn = new PosButton
            {
                Text = TusKonumAd(), Renk = UiTema.GriButon, UstMetin = UiTema.Metin,
                Size = new Size(84, 22), Margin = new Padding(1, 3, 8, 0), Yaricap = 11,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
            };
            _tusKonumBtn.Click += (_, _) => TusGrupKonumDegistir();
            ctrl.Controls.Add(_tusKonumBtn);
            // The "S:" pair changes the column count (dCol) and the "K:" pair changes the row
            // count (dRow).
            ctrl.Controls.Add(Et("S:"));
            ctrl.Controls.Add(Kucuk("−", () => TusBoyut(-1, 0)));
            ctrl.Controls.Add(Kucuk("+", () => TusBoyut(+1, 0)));
            ctrl.Controls.Add(Et(" K:"));
            ctrl.Controls.Add(Kucuk("−", () => TusBoyut(0, -1)));
            ctrl.Controls.Add(Kucuk("+", () => TusBoyut(0, +1)));
            barHost.Controls.Add(ctrl);
            host.Controls.Add(barHost);
        }

        // Üst/alt grup şeridinin yüksekliğini içeriğe göre ayarla (en fazla üç satır).
        private void TusSekmeBoyutla()
        {
            // In side mode the strip is hidden, so its height is left as it is.
            if (TusGrupYanda) return;
            // baz is the height of one row of group buttons and is also the result when there are
            // no buttons or the strip has no width yet.
            int baz = K(42, 34), maks = baz;
            if (_tusSekme.Controls.Count > 0 && _tusSekme.ClientSize.Width > 0)
            {
                // Asks the wrapping panel how tall it needs to be at its current width. The result
                // is clamped to one to three rows, for example pref 100 with baz 42 gives 102, and
                // anything taller scrolls.
                Size pref = _tusSekme.GetPreferredSize(new Size(_tusSekme.ClientSize.Width, 0));
                maks = Math.Clamp(pref.Height + 2, baz, baz * 3);
            }
            // Sets the height only when it changes, so no extra layout pass is triggered.
            if (_tusSekme.Height != maks) _tusSekme.Height = maks;
        }

        private void TusBoyut(int dCol, int dRow)
        {
            // Both counts stay in 1..max, so pressing − at one column leaves one column.
            _tusCols = Math.Clamp(_tusCols + dCol, 1, TusColMax);
            _tusRows = Math.Clamp(_tusRows + dRow, 1, TusRowMax);
            // The number of pages changes with the grid size, so the page goes back to the first
            // one.
            _tusSayfa = 0;
            Ayarlar.Yaz("tus_cols", _tusCols);
            Ayarlar.Yaz("tus_rows", _tusRows);
            TusGridDoldur();
        }

        private void TusYukle()
        {
            int firma = Oturum.Kullanici.FirmaId;
            // Çevrimdışıysa doğrudan yerel önbellekten yükle.
            if (!_stokGrupModu && OfflineSenkronServis.Cevrimdisi)
            {
                TusGruplariUygula(YerelTusOnbellek.GruplariGetir(firma), "Tanımlı TUS grubu yok (çevrimdışı önbellek boş).");
                return;
            }
            try
            {
                List<TusGrup> gruplar = _stokGrupModu
                    ? TanimServis.Gruplar(KayitDurum.Aktif).Select(g => new TusGrup(g.Id, g.Adi)).ToList()
                    : TusServis.Gruplar();
                // A successful TUS call marks the app online and refreshes the cached group list
                // for the firm.
                if (!_stokGrupModu) { OfflineSenkronServis.CevrimiciIsaretle(); YerelTusOnbellek.GruplariKaydet(firma, gruplar); }
                TusGruplariUygula(gruplar, _stokGrupModu ? "Tanımlı stok grubu yok." : "Tanımlı TUS grubu yok.");
            }
            catch (Exception ex)
            {
                // If the TUS call fails, the app is marked offline and the cached groups are used
                // when any exist. Otherwise, and always in stock-group mode, an error message is
                // shown and the current group list stays.
                if (!_stokGrupModu)
                {
                    OfflineSenkronServis.CevrimdisiIsaretle();
                    List<TusGrup> onbellek = YerelTusOnbellek.GruplariGetir(firma);
                    if (onbellek.Count > 0) { TusGruplariUygula(onbellek, ""); return; }
                }
                TusMesaj((_stokGrupModu ? "Stok grupları" : "TUS") + " yüklenemedi: " + ex.Message);
            }
        }

        private void TusGruplariUygula(List<TusGrup> gruplar, string bosMesaj)
        {
            _tusGruplar = gruplar;
            _tusRenk.Clear();
            // Colors cycle through the palette by list position, so the group at index
            // TusRenk.Length gets the first color again.
            for (int i = 0; i < _tusGruplar.Count; i++)
                _tusRenk[_tusGruplar[i].Id] = TusRenk[i % TusRenk.Length];
            TusGrupButonlariniKur();
            // With no groups, the message is shown only when one was passed, and no group is
            // selected.
            if (_tusGruplar.Count == 0) { if (bosMesaj.Length > 0) TusMesaj(bosMesaj); return; }
            // Always selects the first group, replacing any earlier selection.
            TusGrupSec(_tusGruplar[0].Id);
        }

        private void TusGrupButonlariniKur()
        {
            // Clears both containers because a position change moves the buttons from one to the
            // other.
            UiTema.KontrolleriTemizle(_tusSekme.Controls);
            UiTema.KontrolleriTemizle(_tusGrupYan.Controls);
            Control host = TusGrupYanda ? _tusGrupYan : (Control)_tusSekme;
            // Side buttons are narrowed by the padding and a scrollbar width, so they still fit
            // when the list scrolls.
            int w = _tusGrupYan.Width - _tusGrupYan.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 2;
            host.SuspendLayout();
            foreach (TusGrup g in _tusGruplar)
            {
                PosButton b;
                if (!TusGrupYanda)
                {
                    // Metne göre büyüyen tam metin butonu.
                    b = new PosButton
                    {
                        Text = g.Ad,
                        Tag = g.Id,
                        AutoSize = true,
                        AutoSizeMode = AutoSizeMode.GrowAndShrink,
                        Margin = new Padding(0, K(4, 3), 6, K(4, 3)),
                        Padding = new Padding(K(18, 12), K(8, 5), K(18, 12), K(8, 5)),
                        Yaricap = K(16, 13),
                        Font = UiTema.FontAl(9.5f, FontStyle.Bold)
                    };
                }
                else
                {
                    b = new PosButton
                    {
                        Text = g.Ad,
                        Tag = g.Id,
                        Size = new Size(w, K(46, 38)),
                        Margin = new Padding(0, 0, 0, 4),
                        Yaricap = K(12, 10),
                        Font = UiTema.FontAl(9f, FontStyle.Bold)
                    };
                }
                // Tag holds the group id that the click handler reads back. Focus returns to the
                // barcode box after the selection.
                b.Click += (s, _) => { TusGrupSec((int)((PosButton)s!).Tag); _barkod.Focus(); };
                // Reads the color by indexer, so the group must already be in _tusRenk.
                // TusGruplariUygula fills it for every group before calling this method.
                TusButonStil(b, _tusRenk[g.Id], g.Id == _tusGrupId);
                host.Controls.Add(b);
            }
            host.ResumeLayout();
            TusSekmeBoyutla();
        }

        // Grup şeridi konumu döngüsü: Üst → Sağ → Alt → Sol → Üst.
        private void TusGrupKonumDegistir()
        {
            // Any unknown value falls through to "ust", so the cycle restarts from the top.
            _tusGrupKonum = _tusGrupKonum switch { "ust" => "sag", "sag" => "alt", "alt" => "sol", _ => "ust" };
            Ayarlar.Yaz("tus_grup_konum", _tusGrupKonum);
            _tusKonumBtn.Text = TusKonumAd();
            TusGrupKonumUygula();
            // The buttons are rebuilt into whichever container is now visible.
            TusGrupButonlariniKur();
            _barkod.Focus();
        }

        private string TusKonumAd() => "Grup: " + (_tusGrupKonum switch
        { "sag" => "Sağ", "alt" => "Alt", "sol" => "Sol", _ => "Üst" });

        private void TusGrupKonumUygula()
        {
            // Both containers are configured each time. Left docking is used only for "sol" and
            // right otherwise, and TusGrupYanda decides which container is shown.
            _tusGrupYan.Dock = _tusGrupKonum == "sol" ? DockStyle.Left : DockStyle.Right;
            _tusGrupYan.Padding = _tusGrupKonum == "sol" ? new Padding(0, 4, 4, 4) : new Padding(4, 4, 0, 4);
            _tusGrupYan.Visible = TusGrupYanda;
            _tusSekme.Dock = _tusGrupKonum == "alt" ? DockStyle.Bottom : DockStyle.Top;
            _tusSekme.Visible = !TusGrupYanda;
        }

        // Grup seçili = dolgulu koyu/orijinal renk; seçili değil = açık görüntü.
        private static void TusButonStil(PosButton b, Color renk, bool sec)
        {
            // Selected buttons get the full color with a darker lower shade and white text.
            // Unselected ones get the color blended toward white by .84, no lower shade, and
            // darkened text.
            if (sec)
            {
                b.Renk = renk;
                b.RenkAlt = UiTema.Koyult(renk, 34);
                b.UstMetin = Color.White;
            }
            else
            {
                b.Renk = UiTema.Karistir(renk, Color.White, .84f);
                b.RenkAlt = null;
                b.UstMetin = UiTema.Koyult(renk, 30);
            }
        }

        private void TusGrupSec(int grupId)
        {
            _tusGrupId = grupId;
            // Restyles the existing buttons instead of rebuilding them. A group id missing from
            // _tusRenk falls back to UiTema.Vurgu.
            foreach (Control c in TusGrupYanda ? _tusGrupYan.Controls : _tusSekme.Controls)
                if (c is PosButton b && b.Tag is int id)
                    TusButonStil(b, _tusRenk.TryGetValue(id, out Color renk) ? renk : UiTema.Vurgu, id == grupId);
            _tusSayfa = 0;
            int firma = Oturum.Kullanici.FirmaId;
            // Çevrimdışıysa API'yi denemek yerine doğrudan önbellek.
            if (!_stokGrupModu && OfflineSenkronServis.Cevrimdisi)
            {
                _tusStoklar = YerelTusOnbellek.GrupUrunleriGetir(firma, grupId);
                _tusSlotlar = SlotHaritala(_tusStoklar);
                if (_tusStoklar.Count == 0) TusMesaj("Bu grup çevrimdışı önbellekte yok.");
                TusGridDoldur();
                return;
            }
            try
            {
                // The search text matters only in stock-group mode. A non-empty search ignores
                // grupId and runs a wide search, otherwise the group's stocks are loaded, and both
                // are limited to 100 results.
                string aramaMetni = _stokGrupAra.Text.Trim();
                _tusStoklar = _stokGrupModu
                    ? (aramaMetni.Length > 0
                        ? SatisServis.StokAraGenis(aramaMetni, 100)
                        : SatisServis.GrupStoklari(grupId, "", 100))
                    : TusServis.Stoklar(grupId);
                if (!_stokGrupModu) OfflineSenkronServis.CevrimiciIsaretle();
            }
            catch (Exception ex)
            {
                // On a failed TUS call, cached products for the group are used when any exist.
                // Otherwise both lists are emptied and the error is shown.
                if (!_stokGrupModu)
                {
                    // Canlı çağrı başarısızsa önbellekteki kopyaya geri düş.
                    OfflineSenkronServis.CevrimdisiIsaretle();
                    List<StokBilgi> onbellek = YerelTusOnbellek.GrupUrunleriGetir(firma, grupId);
                    if (onbellek.Count > 0) { _tusStoklar = onbellek; _tusSlotlar = SlotHaritala(_tusStoklar); TusGridDoldur(); return; }
                }
                _tusStoklar = new List<StokBilgi>();
                _tusSlotlar = new List<StokBilgi>();
                TusMesaj("Ürünler gelmedi: " + ex.Message);
                return;
            }

            // Only non-empty TUS results are written to the stock and TUS caches, so an empty
            // reply does not wipe cached data.
            if (!_stokGrupModu && _tusStoklar.Count > 0)
            {
                // Yerel önbellekleri güncelle.
                YerelStokOnbellek.Basla(firma, _tusStoklar);
                YerelTusOnbellek.GrupUrunleriKaydet(firma, grupId, _tusStoklar);
            }
            // Stock-group results keep their list order. TUS products are placed by their TusSira
            // positions.
            _tusSlotlar = _stokGrupModu
                ? _tusStoklar.Cast<StokBilgi>().ToList()
                : SlotHaritala(_tusStoklar);
            TusGridDoldur();
        }

        /// <summary>
        /// Places each product at index TusSira-1. A position below zero or already taken goes to
        /// the first empty slot, or is appended, and skipped positions stay null. For example, with
        /// TusSira 2, 2, 0 the first product takes slot 1, the second finds slot 0 free, and the
        /// third is appended at slot 2.
        /// </summary>
        private static List<StokBilgi> SlotHaritala(List<StokBilgi> stoklar)
        {
            List<StokBilgi> slot = new List<StokBilgi>();
            foreach (StokBilgi s in stoklar)
            {
                int i = s.TusSira - 1;
                // An index at or beyond the current count is free, so it counts as taken only when
                // it lies inside the list and holds a product.
                if (i < 0 || (i < slot.Count && slot[i] != null))
                    i = slot.FindIndex(x => x == null);
                if (i < 0) i = slot.Count;
                while (slot.Count <= i) slot.Add(null);
                slot[i] = s;
            }
            return slot;
        }

        private void TusGridDoldur()
        {
            _tusGrid.SuspendLayout();
            UiTema.KontrolleriTemizle(_tusGrid.Controls);
            _tusGrid.ColumnStyles.Clear();
            _tusGrid.RowStyles.Clear();
            // FixedSize stops the grid from adding cells. Each page holds exactly cols×rows items,
            // so every item gets its own cell.
            _tusGrid.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;
            _tusGrid.ColumnCount = _tusCols;
            _tusGrid.RowCount = _tusRows;
            for (int c = 0; c < _tusCols; c++)
                _tusGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / _tusCols));
            for (int r = 0; r < _tusRows; r++)
                _tusGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / _tusRows));

            int perPage = _tusCols * _tusRows;
            // Takes one page of slots. With 3×4 = 12 per page, page 1 covers slots 12 to 23.
            List<StokBilgi> sayfa = _tusSlotlar.Skip(_tusSayfa * perPage).Take(perPage).ToList();
            // The name color comes from the settings, with white as the default. The price color
            // is optional, and its default depends on whether the product has an image.
            Color ad = UiTema.RenkCoz(Ayarlar.Al("TusAdRenk")) ?? Color.White;
            Color? fiyat = UiTema.RenkCoz(Ayarlar.Al("TusFiyatRenk"));
            for (int i = 0; i < sayfa.Count; i++)
            {
                StokBilgi s = sayfa[i];
                if (s == null)
                {
                    // Boş slot: yerini koruyan boş hücre.
                    _tusGrid.Controls.Add(new Panel
                    {
                        Dock = DockStyle.Fill,
                        Margin = new Padding(4),
                        BackColor = Color.FromArgb(240, 244, 249)
                    }, i % _tusCols, i / _tusCols);
                    continue;
                }
                Image resim = ResimServis.Getir(s.StokId);
                string para = DovizIso.TlMi(s.SDoviz1) ? "₺" : DovizIso.Iso(s.SDoviz1);
                PosButton b = new PosButton
                {
                    Text = $"{s.Adi}\n{s.SFiyat1.ToString("N2", Tr)} {para}",
                    Dock = DockStyle.Fill,
                    Margin = new Padding(4),
                    Yaricap = 14,
                    Font = UiTema.FontAl(9.5f, FontStyle.Bold),
                    Resim = resim,
                    UstMetin = ad
                };
                if (resim != null)
                {
                    b.Renk = UiTema.MarkaKoyu;
                    b.RenkAlt = UiTema.Marka;                  // marka gölgesi
                    b.FiyatRenk = fiyat ?? Color.FromArgb(250, 204, 21); // fiyat = sarı
                }
                else
                {
                    b.Renk = Color.FromArgb(245, 158, 11);               // resimsiz = amber
                    b.RenkAlt = Color.FromArgb(217, 119, 6);
                    b.FiyatRenk = fiyat ?? Color.FromArgb(29, 78, 216);  // fiyat = koyu mavi
                }
                // The click captures this product. In pricing mode it opens pricing, otherwise it
                // adds the product to the sale, and either way focus returns to the barcode box.
                b.Click += (_, _) =>
                {
                    if (_tusFiyatModu) TusFiyatlandir(s);
                    else UrunEkle(s, true);
                    _barkod.Focus();
                };
                _tusGrid.Controls.Add(b, i % _tusCols, i / _tusCols);
            }
            _tusGrid.ResumeLayout();
            // Pages are rounded up, with at least one. For example, 25 slots at 12 per page gives
            // 3. The label counts products, not slots, so empty slots are not included.
            int pages = Math.Max(1, (int)Math.Ceiling((double)_tusSlotlar.Count / perPage));
            _tusSayfaLbl.Text = $"{_tusSayfa + 1}/{pages}   ·   {_tusStoklar.Count} ürün";
        }

        /// <summary>Izgara boyut şeridinin küçük −/+ tuşu.</summary>
        private PosButton Kucuk(string metin, Action tik)
        {
            PosButton b = new PosButton
            {
                Text = metin, Renk = UiTema.GriButon, UstMetin = UiTema.Metin,
                Size = new Size(26, 22), Margin = new Padding(1, 3, 1, 0), Yaricap = 11,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            // Runs the given action and then returns focus to the barcode box.
            b.Click += (_, _) => { tik(); _barkod.Focus(); };
            return b;
        }

        /// <summary>Sonraki TUS sayfası; son sayfadaysa yerinde kalır.</summary>
        private void TusGridDoldurSonraki()
        {
            int perPage = _tusCols * _tusRows;
            // Stays on the last page. With 12 per page and 24 slots, page 1 does not advance
            // because (1+1)×12 = 24 is not below 24.
            if ((_tusSayfa + 1) * perPage >= _tusSlotlar.Count) return;
            _tusSayfa++;
            TusGridDoldur();
        }

        private void TusYonetimAc()
        {
            if (!Yetkili(y => y.FiyatDegistir)) { MesajGoster("TUS yönetim yetkiniz yok.", UiTema.Tehlike); return; }
            using (TusYonetimForm f = new TusYonetimForm()) f.ShowDialog(this);
            // After the dialog, the grid size is read again from the settings, with defaults 3 and
            // 4, and clamped to the allowed range.
            _tusCols = Math.Clamp(Ayarlar.Tam("tus_cols", 3), 1, TusColMax);
            _tusRows = Math.Clamp(Ayarlar.Tam("tus_rows", 4), 1, TusRowMax);
            // The current group and page are saved first because TusYukle selects the first group
            // and resets the page.
            int grup = _tusGrupId, sayfa = _tusSayfa;
            TusYukle();
            // The group is restored only if it still exists, and the page only if it still has
            // slots at the new page size.
            if (grup > 0 && _tusGruplar.Any(g => g.Id == grup))
            {
                TusGrupSec(grup);
                int per = _tusCols * _tusRows;
                if (sayfa > 0 && sayfa * per < _tusSlotlar.Count) { _tusSayfa = sayfa; TusGridDoldur(); }
            }
            _barkod.Focus();
        }
    }
}
