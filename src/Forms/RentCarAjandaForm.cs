/*
 * Draws a vehicle rental calendar where each active vehicle is a row and each visible day a
 * fixed-width column, showing rentals as colored bars. Yenile reloads vehicles and every
 * non-cancelled rental overlapping the visible range, then invalidates both panels. The header and
 * body Paint handlers draw from that shared state. GovdeCiz clears _barlar and BarCiz refills it
 * with each bar's on-screen rectangle, so a double-click is matched against whatever was drawn
 * last. The visible day count follows the body width, and the start date moves in whole weeks.
 */
using System.Linq;
using ElmeMex.Masaustu.RentCar;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Araç kiralama ajandası.
/// Satırlar araçlar, sütunlar günler; her kiralama aracın satırında durumuna göre
/// renkli bir çubuk olarak çizilir. Çift tıklama kiralama kartını açar.</summary>
public sealed class RentCarAjandaForm : Form
{
    /// <summary>
    /// Every x position is this label width plus a day index times GunGenislik, through GunX.
    /// </summary>
    private const int EtiketGenislik = 210;   // sol araç bilgi sütunu
    private const int GunGenislik = 74;
    private const int SatirYukseklik = 40;
    private const int BaslikYukseklik = 40;   // tarih üstlüğü

    // Durum renkleri
    private static readonly Color RenkRezerve = Color.FromArgb(217, 119, 6);
    private static readonly Color RenkAktif = Color.FromArgb(22, 163, 74);
    private static readonly Color RenkTamamlandi = Color.FromArgb(100, 116, 139);
    private static readonly Color RenkBlokaj = Color.FromArgb(153, 27, 27);

    /// <summary>
    /// Moved by the week buttons in 7-day steps, so it stays on a Monday even when the visible day
    /// count is not a multiple of 7.
    /// </summary>
    private DateTime _baslangic = HaftaBasi(DateTime.Today);   // gösterilen ilk gün (Pazartesi)
    private int _gunSayisi = 14;
    private List<RentCarArac> _araclar = new();
    private List<RentCarKiralama> _kiralamalar = new();
    /// <summary>
    /// Hit-test list of drawn bars in client coordinates, cleared and rebuilt on every body paint.
    /// </summary>
    private readonly List<(Rectangle bar, RentCarKiralama k)> _barlar = new();

    private readonly Panel _baslikPanel;
    private readonly Panel _govdePanel;
    private readonly Label _aralikEtiket;

    /// <summary>
    /// Sunday (0) gives (0+6)%7 = 6 and goes back six days; Wednesday (3) gives 9%7 = 2 and goes
    /// back two; Monday gives 0.
    /// </summary>
    private static DateTime HaftaBasi(DateTime t)
        => t.Date.AddDays(-(((int)t.DayOfWeek + 6) % 7));   // Pazartesi başlangıçlı hafta

    public RentCarAjandaForm()
    {
        Text = "CyvoDor — Araç Kiralama Ajandası";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10F);
        DoubleBuffered = true;

        _baslikPanel = new Panel { Dock = DockStyle.Top, Height = BaslikYukseklik, BackColor = UiTema.Panel };
        _baslikPanel.Paint += (_, e) => BaslikCiz(e.Graphics);
        _govdePanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTema.Arkaplan };
        _govdePanel.Paint += (_, e) => GovdeCiz(e.Graphics);
        _govdePanel.MouseDoubleClick += GovdeCiftTikla;
        _govdePanel.Resize += (_, _) => { GunSayisiHesapla(); Yenile(); };

        _aralikEtiket = new Label { AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Margin = new Padding(10, 8, 10, 0) };

        // Docking lays out the last-added control outermost, so the title bar sits on top, then
        // the toolbar, then the date header, and the Fill body takes the remaining space.
        Controls.Add(_govdePanel);
        Controls.Add(_baslikPanel);
        Controls.Add(AracAraCubugu());
        Controls.Add(UiTema.BaslikBar(this, "Araç Kiralama Ajandası"));

        // Day count is recomputed before loading because the body width is only final once the
        // maximized form loads.
        Load += (_, _) => { GunSayisiHesapla(); Yenile(); };
    }

    private void GunSayisiHesapla()
    {
        // For a body width of 1200, (1200 - 210) / 74 = 13 whole days fit; narrow windows still
        // get at least 7.
        _gunSayisi = Math.Max(7, (_govdePanel.ClientSize.Width - EtiketGenislik) / GunGenislik);
    }

    private Panel AracAraCubugu()
    {
        var bar = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = UiTema.Panel, Padding = new Padding(10, 8, 10, 8) };
        var akis = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };

        var onceki = new PosButton { Text = "‹ Önceki", Renk = Color.FromArgb(71, 85, 105), Size = new Size(90, 34), Margin = new Padding(0, 0, 6, 0) };
        onceki.Click += (_, _) => { _baslangic = _baslangic.AddDays(-7); Yenile(); };
        akis.Controls.Add(onceki);

        var bugun = new PosButton { Text = "Bugün", Renk = UiTema.Vurgu, Size = new Size(80, 34), Margin = new Padding(0, 0, 6, 0) };
        bugun.Click += (_, _) => { _baslangic = HaftaBasi(DateTime.Today); Yenile(); };
        akis.Controls.Add(bugun);

        var sonraki = new PosButton { Text = "Sonraki ›", Renk = Color.FromArgb(71, 85, 105), Size = new Size(90, 34), Margin = new Padding(0, 0, 14, 0) };
        sonraki.Click += (_, _) => { _baslangic = _baslangic.AddDays(7); Yenile(); };
        akis.Controls.Add(sonraki);

        akis.Controls.Add(_aralikEtiket);

        var yeni = new PosButton { Text = "Yeni Kiralama", Renk = UiTema.Basari, Size = new Size(140, 34), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), Margin = new Padding(24, 0, 6, 0) };
        yeni.Click += (_, _) =>
        {
            // A null rental opens the card for a new record; the calendar is reloaded only when
            // the dialog returns OK.
            using var kart = new RentCarKiralamaKartForm(null);
            if (kart.ShowDialog(this) == DialogResult.OK) { Yenile(); }
        };
        akis.Controls.Add(yeni);

        var yenile = new PosButton { Text = "Yenile", Renk = Color.FromArgb(71, 85, 105), Size = new Size(90, 34) };
        yenile.Click += (_, _) => Yenile();
        akis.Controls.Add(yenile);

        bar.Controls.Add(akis);
        return bar;
    }

    private void Yenile()
    {
        _araclar = RentCarAracServis.Araclar(Common.KayitDurum.Aktif);
        var tum = RentCarKiralamaServis.TumKiralamalar();
        // Exclusive end of the window; with 14 days it is the day after the last shown column.
        var bitis = _baslangic.AddDays(_gunSayisi);
        // Overlap test: a rental is kept if it starts before the window ends and ends on or after
        // the first shown day, so rentals that cross either edge are included.
        _kiralamalar = tum.Where(k => k.Durum != RentCarKiralamaDurum.Iptal
            && k.BasTarihi.Date < bitis && k.BitTarihi.Date >= _baslangic.Date).ToList();
        _aralikEtiket.Text = $"{_baslangic:dd.MM.yyyy} – {_baslangic.AddDays(_gunSayisi - 1):dd.MM.yyyy}";
        // Width 0 lets the body scroll only vertically, which keeps the body columns aligned with
        // the header panel, which never scrolls.
        _govdePanel.AutoScrollMinSize = new Size(0, _araclar.Count * SatirYukseklik + 10);
        _baslikPanel.Invalidate();
        _govdePanel.Invalidate();
    }

    private int GunX(int gunIndex) => EtiketGenislik + gunIndex * GunGenislik;

    private void BaslikCiz(Graphics g)
    {
        g.Clear(UiTema.Panel);
        using var ayrac = new Pen(Color.FromArgb(51, 65, 85));
        using var fontSag = new Font("Segoe UI", 9F, FontStyle.Bold);
        for (var i = 0; i < _gunSayisi; i++)
        {
            var gun = _baslangic.AddDays(i);
            var x = GunX(i);
            var bugun = gun.Date == DateTime.Today;
            // Today's column gets a light translucent tint behind its date text.
            if (bugun) { g.FillRectangle(new SolidBrush(Color.FromArgb(40, UiTema.Vurgu)), x, 0, GunGenislik, BaslikYukseklik); }
            g.DrawLine(ayrac, x, 0, x, BaslikYukseklik);
            // Turkish culture is fixed so month and weekday names do not depend on the machine's
            // language setting.
            var metin = gun.ToString("dd MMM\nddd", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
            using var b = new SolidBrush(bugun ? UiTema.Vurgu : UiTema.Metin);
            g.DrawString(metin, fontSag, b, new RectangleF(x, 2, GunGenislik, BaslikYukseklik - 2), new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
        }
        // Closing line after the last column, at GunX(_gunSayisi).
        g.DrawLine(ayrac, GunX(_gunSayisi), 0, GunX(_gunSayisi), BaslikYukseklik);
        g.DrawLine(new Pen(Color.FromArgb(71, 85, 105), 2), 0, BaslikYukseklik - 1, GunX(_gunSayisi), BaslikYukseklik - 1);
    }

    private void GovdeCiz(Graphics g)
    {
        g.Clear(UiTema.Arkaplan);
        // Kaydırma uzaklığını ekle; böylece çizim tıklama koordinatlarıyla aynı eksende kalır.
        g.TranslateTransform(_govdePanel.AutoScrollPosition.X, _govdePanel.AutoScrollPosition.Y);
        // Must be cleared here; otherwise bars from earlier paints would stay clickable at
        // outdated positions.
        _barlar.Clear();
        using var ayrac = new Pen(Color.FromArgb(51, 65, 85));
        using var fontArac = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        using var fontAlt = new Font("Segoe UI", 8F);
        // Right edge of the grid, used as the length of every horizontal line.
        var toplamG = GunX(_gunSayisi);
        for (var satir = 0; satir < _araclar.Count; satir++)
        {
            var arac = _araclar[satir];
            var y = satir * SatirYukseklik;
            // Zebra satır.
            if (satir % 2 == 1) { g.FillRectangle(new SolidBrush(Color.FromArgb(10, Color.White)), 0, y, toplamG, SatirYukseklik); }
            // Bugün vurgu dikey şerit.
            for (var i = 0; i < _gunSayisi; i++)
            {
                // Today's column is tinted in every vehicle row as well as in the header.
                if (_baslangic.AddDays(i).Date == DateTime.Today)
                { g.FillRectangle(new SolidBrush(Color.FromArgb(18, UiTema.Vurgu)), GunX(i), y, GunGenislik, SatirYukseklik); }
            }
            // Sol araç bilgi sütunu.
            g.DrawString(arac.Plaka, fontArac, new SolidBrush(UiTema.Metin), new RectangleF(8, y + 3, EtiketGenislik - 12, 18));
            g.DrawString(arac.AracAdi, fontAlt, new SolidBrush(UiTema.MetinSoluk), new RectangleF(8, y + 20, EtiketGenislik - 12, 16));
            g.DrawLine(ayrac, 0, y, toplamG, y);
            g.DrawLine(ayrac, EtiketGenislik, y, EtiketGenislik, y + SatirYukseklik);

            // Rentals are matched to a row by vehicle id; a vehicle with overlapping rentals gets
            // bars drawn on top of each other.
            foreach (var k in _kiralamalar.Where(x => x.AracId == arac.Id))
            { BarCiz(g, k, y, fontAlt); }
        }
        var toplamY = _araclar.Count * SatirYukseklik;
        g.DrawLine(ayrac, 0, toplamY, toplamG, toplamY);
        for (var i = 0; i <= _gunSayisi; i++) { g.DrawLine(ayrac, GunX(i), 0, GunX(i), toplamY); }
    }

    private void BarCiz(Graphics g, RentCarKiralama k, int satirY, Font fontAlt)
    {
        // Day offsets from the first shown day, which may be negative or past the last column.
        var bas = (k.BasTarihi.Date - _baslangic.Date).Days;
        var bit = (k.BitTarihi.Date - _baslangic.Date).Days;
        var x0 = GunX(Math.Max(0, bas));
        // End date is inclusive, hence bit + 1; a rental with bas = -2 and bit = 3 over 14 days
        // gives x0 = GunX(0) = 210 and x1 = GunX(4) = 506.
        var x1 = GunX(Math.Min(_gunSayisi, bit + 1));
        // Happens when the clamped span is empty, meaning the rental lies wholly before or after
        // the visible days.
        if (x1 <= x0) { return; }   // görünüm dışı
        var renk = k.Durum switch
        {
            RentCarKiralamaDurum.Rezerve => RenkRezerve,
            RentCarKiralamaDurum.Aktif => RenkAktif,
            RentCarKiralamaDurum.Tamamlandi => RenkTamamlandi,
            RentCarKiralamaDurum.Blokaj => RenkBlokaj,
            _ => Color.Gray,
        };
        // A 2-pixel margin on each side and 4 above and below keeps neighbouring bars and rows
        // apart.
        var dikdortgen = new Rectangle(x0 + 2, satirY + 4, x1 - x0 - 4, SatirYukseklik - 8);
        using var firca = new SolidBrush(renk);
        g.FillRectangle(firca, dikdortgen);
        g.DrawRectangle(Pens.Black, dikdortgen);
        var metin = k.Durum == RentCarKiralamaDurum.Blokaj ? "Bakım/Blokaj" : (k.MusteriAdi ?? "");
        g.DrawString(metin, fontAlt, Brushes.White, new RectangleF(dikdortgen.X + 4, dikdortgen.Y + 2, dikdortgen.Width - 8, dikdortgen.Height - 4), new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap });
        // The graphics are translated by the scroll offset, so adding AutoScrollPosition converts
        // the drawn rectangle into the client coordinates a mouse event reports.
        _barlar.Add((new Rectangle(dikdortgen.X + _govdePanel.AutoScrollPosition.X, dikdortgen.Y + _govdePanel.AutoScrollPosition.Y, dikdortgen.Width, dikdortgen.Height), k));
    }

    private void GovdeCiftTikla(object? sender, MouseEventArgs e)
    {
        // The first stored bar containing the point wins, so among overlapping bars the one drawn
        // earliest is opened.
        foreach (var (bar, k) in _barlar)
        {
            if (!bar.Contains(e.Location)) { continue; }
            // Tamamlanan veya iptal edilen kiralama düzenlenmez.
            if (k.Durum is RentCarKiralamaDurum.Tamamlandi or RentCarKiralamaDurum.Iptal)
            { Mesaj.Bilgi(this, "Tamamlanmış/iptal edilmiş kiralama düzenlenemez."); return; }
            using var kart = new RentCarKiralamaKartForm(k);
            if (kart.ShowDialog(this) == DialogResult.OK) { Yenile(); }
            return;
        }
        // Boş alana çift tıklama → yeni kiralama (rezervasyon) aç.
        using var yeniKart = new RentCarKiralamaKartForm(null);
        if (yeniKart.ShowDialog(this) == DialogResult.OK) { Yenile(); }
    }
}
