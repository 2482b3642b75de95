/*
 * Builds and drives the restaurant table screen: a left column of action buttons, a row of
 * department tabs, a row of status filter buttons with grid size controls, and a wrapping grid of
 * table buttons, optionally alongside a floor-plan panel. MasaEkraniKur lays out the controls, and
 * SalonSekmeleriKur rebuilds the tabs from _departmanlar. Tab and filter clicks change shared
 * state (_tumDepmanlar, _aktifDepId, _statuFiltre) and then refill the grid through
 * MasaGridDoldur. Column count and button height live in _masaCols and _masaBtnYukseklik, are
 * written to Ayarlar on each change, and are applied to the existing buttons by
 * MasaGridBuyukluguUygula, which also runs whenever the container is resized.
 */
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Restoran POS ekranı — departman sekmeli masa ızgarası.
/// </summary>
public sealed partial class RestoranPosForm : Form
{
    /// <summary>
    /// Configures the form's shared fields (_garsonLbl, _salonSekme, _durumFiltre, _masaKapPanel,
    /// _masaGrid) instead of creating new ones, places them inside _masaPanel, and returns that
    /// panel.
    /// </summary>
    private Panel MasaEkraniKur()
    {
        // Sol sütun: garson, kilit ve işlem butonları
        var sol = new TableLayoutPanel
        {
            Dock = DockStyle.Left,
            Width = 150,
            BackColor = UiTema.Panel,
            ColumnCount = 1,
            RowCount = 10,
            Padding = new Padding(6),
        };
        // The rows follow the placement below: row 0 (56 px) holds the waiter button and row 1 (40
        // px) the waiter label. Rows 2–8 (seven at 52 px) hold the action buttons, and the final
        // percent row takes the leftover height, giving the 10 rows declared above.
        sol.RowStyles.Add(new RowStyle(SizeType.Absolute, 56f));
        sol.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
        for (int i = 0; i < 7; i++)
            sol.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
        sol.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        // Local factory for the left-column buttons: each one fills its cell and runs the given
        // handler on click.
        PosButton SolBtn(string metin, Color renk, Color? renkAlt, EventHandler tik)
        {
            var btn = new PosButton
            {
                Text = metin,
                Dock = DockStyle.Fill,
                Margin = new Padding(4),
                Yaricap = 10,
                Renk = renk,
                RenkAlt = renkAlt,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            };
            btn.Click += tik;
            return btn;
        }

        // Built without SolBtn because it needs no explicit font. Its text contains a line break,
        // so it shows on two lines.
        var garsonBtn = new PosButton
        {
            Text = "Garson\nDeğiştir",
            Dock = DockStyle.Fill,
            Margin = new Padding(4),
            Yaricap = 10,
            Renk = UiTema.Mor,
            RenkAlt = UiTema.Koyult(UiTema.Mor, 30),
        };
        garsonBtn.Click += (_, _) => GarsonDegistir();
        sol.Controls.Add(garsonBtn, 0, 0);

        _garsonLbl.Dock = DockStyle.Fill;
        _garsonLbl.TextAlign = ContentAlignment.MiddleCenter;
        _garsonLbl.ForeColor = UiTema.Metin;
        _garsonLbl.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        sol.Controls.Add(_garsonLbl, 0, 1);

        sol.Controls.Add(SolBtn("Kilitle", Color.FromArgb(51, 65, 85), Color.FromArgb(30, 41, 59),
            (_, _) => Kilitle(false)), 0, 2);
        sol.Controls.Add(SolBtn("Bekletilen", Color.FromArgb(8, 145, 178), Color.FromArgb(14, 116, 144),
            (_, _) => BekletilenGoster()), 0, 3);
        sol.Controls.Add(SolBtn("Gün Sonu", Color.FromArgb(217, 119, 6), Color.FromArgb(146, 64, 14),
            (_, _) => GunSonuAc()), 0, 4);
        sol.Controls.Add(SolBtn("Masa Aktar", Color.FromArgb(22, 163, 74), Color.FromArgb(21, 128, 61),
            (_, _) => MasaAktarAc()), 0, 5);
        sol.Controls.Add(SolBtn("Yeni Masa", Color.FromArgb(8, 145, 178), Color.FromArgb(14, 116, 144),
            (_, _) => YeniMasaTikla()), 0, 6);
        // Unlike the other action buttons, this one is kept in a field, so it can still be reached
        // after construction.
        _rezBtn = SolBtn("Rezervasyon", UiTema.Mor, UiTema.Koyult(UiTema.Mor, 30), (_, _) => RezervasyonlarAc());
        sol.Controls.Add(_rezBtn, 0, 7);
        var islemBtn = SolBtn("İşlem Menü", UiTema.GriButon, null, (_, _) => IslemMenuAc());
        islemBtn.UstMetin = UiTema.GriButonMetin;
        sol.Controls.Add(islemBtn, 0, 8);

        // Small fixed-size button for the grid size controls. The 14 px top margin places it lower
        // within the 52 px filter row.
        PosButton MasaAyarMini(string metin, int genislik, Action tik)
        {
            var btn = new PosButton
            {
                Text = metin,
                Renk = UiTema.GriButon,
                UstMetin = UiTema.Metin,
                Size = new Size(genislik, 24),
                Margin = new Padding(1, 14, 1, 0),
                Yaricap = 6,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            };
            btn.Click += (_, _) => tik();
            return btn;
        }

        // Caption label for the size controls. Its 18 px top margin lines the text up roughly with
        // the mini buttons.
        Label MasaAyarEtiket(string metin) => new Label
        {
            Text = metin,
            AutoSize = true,
            ForeColor = UiTema.MetinSoluk,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            Margin = new Padding(4, 18, 1, 0),
        };

        // Üst satır: salon (departman) sekmeleri
        _salonSekme.Dock = DockStyle.Top;
        _salonSekme.Height = 52;
        _salonSekme.WrapContents = false;
        _salonSekme.FlowDirection = FlowDirection.LeftToRight;
        _salonSekme.BackColor = UiTema.Panel;
        _salonSekme.Padding = new Padding(4);

        // Must run before filtreSatiri adds _durumFiltre, so the filter panel is already docked
        // and populated when it is placed.
        DurumFiltreleriKur();

        // İkinci satır: durum filtreleri + ızgara boyut ayarları
        var filtreSatiri = new Panel
        {
            Dock = DockStyle.Top,
            Height = 52,
            BackColor = UiTema.Panel,
        };
        var ayarlar = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            Width = 290,
            WrapContents = false,
            BackColor = UiTema.Panel,
        };
        ayarlar.Controls.Add(MasaAyarEtiket("Sütun:"));
        ayarlar.Controls.Add(MasaAyarMini("−", 24, () => MasaGridSutunAyarla(-1)));
        ayarlar.Controls.Add(MasaAyarMini("+", 24, () => MasaGridSutunAyarla(1)));
        ayarlar.Controls.Add(MasaAyarEtiket(" Satır:"));
        ayarlar.Controls.Add(MasaAyarMini("−", 24, () => MasaGridSatirAyarla(-1)));
        ayarlar.Controls.Add(MasaAyarMini("+", 24, () => MasaGridSatirAyarla(1)));
        ayarlar.Controls.Add(MasaAyarMini("Oto", 36, MasaGridOtoModu));
        // WinForms docks controls from the last added to the first. So ayarlar takes the right
        // edge first, and the Fill-docked _durumFiltre gets the remaining width.
        filtreSatiri.Controls.Add(_durumFiltre);
        filtreSatiri.Controls.Add(ayarlar);

        // Masa ızgarası
        _masaKapPanel.Dock = DockStyle.Fill;
        _masaKapPanel.BackColor = UiTema.Arkaplan;
        // The grid is top-docked and auto-sized, so it grows downward as buttons wrap. The resize
        // hook reapplies button sizes because fixed-column widths depend on the container width.
        _masaGrid.Dock = DockStyle.Top;
        _masaGrid.WrapContents = true;
        _masaGrid.AutoSize = true;
        _masaGrid.Padding = new Padding(10);
        _masaKapPanel.Controls.Add(_masaGrid);
        _masaKapPanel.Resize += (_, _) => MasaGridBuyukluguUygula();

        // The floor plan is added hidden and read-only. Table clicks on it go straight to
        // MasayaGir.
        if (MasaPlaniParametresi)
        {
            _masaPlan = new RestoranMasaPlanPanel
            {
                Dock = DockStyle.Fill,
                Duzenlenebilir = false,
                Visible = false,
            };
            _masaPlan.MasaTiklandi += MasayaGir;
            _masaKapPanel.Controls.Add(_masaPlan);
        }

        // Added in reverse of the visual order: _salonSekme docks at the very top, filtreSatiri
        // docks below it, and _masaKapPanel fills the rest. The same rule lets sol take the left
        // edge before icerik fills.
        var icerik = new Panel { Dock = DockStyle.Fill };
        icerik.Controls.Add(_masaKapPanel);
        icerik.Controls.Add(filtreSatiri);
        icerik.Controls.Add(_salonSekme);

        _masaPanel.Controls.Add(icerik);
        _masaPanel.Controls.Add(sol);
        return _masaPanel;
    }

    /// <summary>
    /// Creates one "all" button tagged with a string and four buttons tagged with the int status
    /// codes 0, 1, 3 and 4. Their text is left empty here and filled by DurumFiltreleriGuncelle.
    /// Later code uses the Tag's type (string vs int) to tell the "all" button apart.
    /// </summary>
    private void DurumFiltreleriKur()
    {
        _durumFiltre.Dock = DockStyle.Fill;
        _durumFiltre.Height = 52;
        _durumFiltre.WrapContents = false;
        _durumFiltre.FlowDirection = FlowDirection.LeftToRight;
        _durumFiltre.BackColor = UiTema.Panel;
        _durumFiltre.Padding = new Padding(4);

        var tumuBtn = new PosButton
        {
            Size = new Size(130, 42),
            Margin = new Padding(4),
            Yaricap = 8,
            Renk = UiTema.GriButon,
            UstMetin = UiTema.GriButonMetin,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Tag = "TUMU",
        };
        tumuBtn.Click += (_, _) =>
        {
            _statuFiltre = null;
            MasaGridDoldur();
        };
        _durumFiltre.Controls.Add(tumuBtn);

        foreach (var statu in new[] { 0, 1, 3, 4 })
        {
            var btn = new PosButton
            {
                Size = new Size(130, 42),
                Margin = new Padding(4),
                Yaricap = 8,
                Renk = UiTema.GriButon,
                UstMetin = UiTema.GriButonMetin,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Tag = statu,
            };
            // Seçili filtreye tekrar basılırsa filtre kalkar
            btn.Click += (_, _) =>
            {
                // Toggle example: with the filter at 1, pressing status 1 clears it to null, while
                // pressing status 3 switches it to 3.
                _statuFiltre = _statuFiltre == statu ? null : statu;
                MasaGridDoldur();
            };
            _durumFiltre.Controls.Add(btn);
        }
    }

    /// <summary>
    /// Any code without an entry, including 2, which has no filter button, shows "?".
    /// </summary>
    private static string DurumEtiket(int statu) => statu switch
    {
        0 => "Boş",
        1 => "Dolu",
        3 => "Rezerve",
        4 => "Kapalı",
        _ => "?",
    };

    /// <summary>
    /// The foreach casts assume every control in _salonSekme and _durumFiltre is a PosButton; any
    /// other control type would throw InvalidCastException.
    /// </summary>
    private void DurumFiltreleriGuncelle()
    {
        foreach (PosButton btn in _salonSekme.Controls)
        {
            // The string-tagged department tab shows the total table count across all departments.
            if (btn.Tag is string)
                btn.Text = $"Tümü\n({_masalar.Count})";
        }

        // The counts use only the department scope and ignore _statuFiltre. This way each status
        // button shows its own count whichever status is selected.
        var kapsam = (_tumDepmanlar ? _masalar : _masalar.Where(m => m.DepartmanId == _aktifDepId)).ToList();

        foreach (PosButton btn in _durumFiltre.Controls)
        {
            bool secili;
            if (btn.Tag is string)
            {
                secili = _statuFiltre is null;
                btn.Text = $"Tümü\n({kapsam.Count})";
            }
            else
            {
                // Non-string tags are the int status codes set in DurumFiltreleriKur, so the
                // unboxing cast holds.
                var statu = (int)btn.Tag!;
                secili = _statuFiltre == statu;
                btn.Text = $"{DurumEtiket(statu)}\n({kapsam.Count(m => m.Statu == statu)})";
            }
            btn.Renk = secili ? UiTema.Vurgu : UiTema.GriButon;
            btn.RenkAlt = secili ? UiTema.VurguKoyu : null;
            btn.UstMetin = secili ? Color.White : UiTema.GriButonMetin;
        }
    }

    /// <summary>
    /// Applies department scope first, then the optional status filter. Example: department 2 with
    /// filter 1 returns only the tables in department 2 whose Statu is 1.
    /// </summary>
    private List<MasaTanim> AktifKapsamMasalar()
    {
        IEnumerable<MasaTanim> kapsam = _tumDepmanlar
            ? _masalar
            : _masalar.Where(m => m.DepartmanId == _aktifDepId);
        if (_statuFiltre is int sf)
            kapsam = kapsam.Where(m => m.Statu == sf);
        return kapsam.ToList();
    }

    /// <summary>
    /// Clears and rebuilds all tabs, so it can be called again whenever _departmanlar changes. It
    /// leaves _tumDepmanlar unchanged, so an "all" selection survives a rebuild.
    /// </summary>
    private void SalonSekmeleriKur()
    {
        _salonSekme.Controls.Clear();

        var tumBtn = new PosButton
        {
            Text = "Tümü",
            Size = new Size(130, 42),
            Margin = new Padding(4),
            Yaricap = 8,
            Renk = UiTema.GriButon,
            UstMetin = UiTema.GriButonMetin,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Tag = "TUM",
        };
        tumBtn.Click += (_, _) =>
        {
            _tumDepmanlar = true;
            SalonSekmeVurgula();
        };
        _salonSekme.Controls.Add(tumBtn);

        foreach (var dep in _departmanlar)
        {
            var btn = new PosButton
            {
                Text = dep.Adi,
                Size = new Size(130, 42),
                Margin = new Padding(4),
                Yaricap = 8,
                Renk = UiTema.GriButon,
                UstMetin = UiTema.GriButonMetin,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Tag = dep.Id,
            };
            // Each handler captures its own dep from the loop, so every tab sets its own
            // department id.
            btn.Click += (_, _) =>
            {
                _tumDepmanlar = false;
                _aktifDepId = dep.Id;
                SalonSekmeVurgula();
            };
            _salonSekme.Controls.Add(btn);
        }

        // When no department has been chosen yet (id 0), the first department becomes active. This
        // only matters once "all" mode is off.
        if (_aktifDepId == 0 && _departmanlar.Count > 0)
            _aktifDepId = _departmanlar[0].Id;
        SalonSekmeVurgula();
    }

    /// <summary>
    /// The string-tagged tab is highlighted in "all" mode. Otherwise, only the tab whose int tag
    /// matches _aktifDepId is highlighted. Every tab change ends with a grid refill.
    /// </summary>
    private void SalonSekmeVurgula()
    {
        foreach (PosButton btn in _salonSekme.Controls)
        {
            bool secili = btn.Tag is string
                ? _tumDepmanlar
                : !_tumDepmanlar && btn.Tag is int depId && depId == _aktifDepId;
            btn.Renk = secili ? UiTema.Vurgu : UiTema.GriButon;
            btn.RenkAlt = secili ? UiTema.VurguKoyu : null;
            btn.UstMetin = secili ? Color.White : UiTema.GriButonMetin;
        }
        MasaGridDoldur();
    }

    // Tam yenileme de yerinde güncellemeyle (MasaGridTazele) yapılır; veri yükleme ve çizim tek yerde.
    private void MasaGridDoldur() => MasaGridTazele();

    /// <summary>
    /// In auto mode (_masaCols ≤ 0), the count is first seeded from the current width at 132 px per
    /// column. Example: a usable width of 980 gives 980/132 = 7, so pressing + yields 8, within the
    /// clamp of 2..MasaColMax. A non-positive width seeds 2.
    /// </summary>
    private void MasaGridSutunAyarla(int delta)
    {
        // Oto moddan çıkarken mevcut genişliğe sığan sütun sayısından başlanır
        if (_masaCols <= 0)
        {
            int kullanilabilir = _masaKapPanel.ClientSize.Width - _masaGrid.Padding.Horizontal;
            _masaCols = kullanilabilir > 0 ? Math.Clamp(kullanilabilir / 132, 2, MasaColMax) : 2;
        }
        _masaCols = Math.Clamp(_masaCols + delta, 2, MasaColMax);
        Ayarlar.Yaz("restoran_masa_cols", _masaCols);
        MasaGridBuyukluguUygula();
    }

    /// <summary>
    /// The step is subtracted, so + shrinks the buttons and fits more rows. Example: delta 1 lowers
    /// the height by MasaBtnYukseklikAdim, clamped to MasaBtnYukseklikMin..MasaBtnYukseklikMax.
    /// </summary>
    private void MasaGridSatirAyarla(int delta)
    {
        // Daha fazla satır → daha alçak buton
        _masaBtnYukseklik = Math.Clamp(_masaBtnYukseklik - delta * MasaBtnYukseklikAdim,
            MasaBtnYukseklikMin, MasaBtnYukseklikMax);
        Ayarlar.Yaz("restoran_masa_btnh", _masaBtnYukseklik);
        MasaGridBuyukluguUygula();
    }

    /// <summary>
    /// A column count of 0 marks auto mode. Both values are persisted, so a later load sees auto
    /// mode and the default height.
    /// </summary>
    private void MasaGridOtoModu()
    {
        _masaCols = 0;
        _masaBtnYukseklik = MasaBtnYukseklikVarsayilan;
        Ayarlar.Yaz("restoran_masa_cols", 0);
        Ayarlar.Yaz("restoran_masa_btnh", MasaBtnYukseklikVarsayilan);
        MasaGridBuyukluguUygula();
    }

    /// <summary>
    /// Fixed-column mode divides the usable width evenly and subtracts 12 px, with a 70 px floor.
    /// Example: 980 px over 7 columns gives 140 − 12 = 128. In auto mode, buttons use the default
    /// width and the grid's wrapping sets the column count.
    /// </summary>
    private void MasaGridBuyukluguUygula()
    {
        int yukseklik = _masaBtnYukseklik;
        int genislik;
        if (_masaCols > 0)
        {
            int kullanilabilir = _masaKapPanel.ClientSize.Width - _masaGrid.Padding.Horizontal;
            // Returns without resizing while the container has no usable width, so buttons keep
            // their previous size until the next Resize.
            if (kullanilabilir <= 0)
                return;
            genislik = Math.Max(70, kullanilabilir / _masaCols - 12);
        }
        else
        {
            genislik = MasaBtnGenislikVarsayilan;
        }

        foreach (var btn in _masaGrid.Controls.OfType<PosButton>())
        {
            // Only buttons whose size differs are changed, so the ones already at the target size
            // are left alone.
            if (btn.Width != genislik || btn.Height != yukseklik)
                btn.Size = new Size(genislik, yukseklik);
        }
    }
}
