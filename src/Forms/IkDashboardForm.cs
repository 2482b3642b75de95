/*
 * Builds a read-only HR summary window and fills it from IkServis data. The constructor lays out a
 * title bar, a toolbar with a refresh button and status label, and a scrollable body holding ten
 * KPI cards, two charts and three grids. Getir runs on Load and on each Yenile click, and
 * recomputes everything in one synchronous pass against today's date. It writes its progress,
 * completion time or error into the shared status label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// İK özet ekranı — salt okunur.
/// KPI: aktif personel, bu ayın giriş/çıkışı, devir hızı, ortalama kıdem, ortalama yaş, kadın/erkek,
/// belge uyarısı, deneme/belirli süreli sözleşme bitişe yakın, teslimdeki zimmet. Tablolar: yaklaşan doğum günleri,
/// uyarılar, son hareketler. Grafik: departmanlara (halka) / şubelere (bar) göre personel dağılımı.
/// </summary>
public sealed class IkDashboardForm : Form
{
    /// <summary>
    /// Shared between the toolbar and Getir: shows "loading", the last successful refresh time, or
    /// the error message.
    /// </summary>
    private readonly Label _durum = new();

    /// <summary>
    /// Each card gets only a title and accent colour here; its value and subtitle are set later by
    /// Getir.
    /// </summary>
    private readonly KpiKart _kAktif = new("Aktif Personel", Color.FromArgb(37, 99, 235));
    private readonly KpiKart _kGiren = new("Bu Ay Giren", Color.FromArgb(22, 163, 74));
    private readonly KpiKart _kCikan = new("Bu Ay Çıkan", UiTema.Tehlike);
    private readonly KpiKart _kDevir = new("Devir Hızı (12 ay)", Color.FromArgb(124, 58, 237));
    private readonly KpiKart _kKidem = new("Ortalama Kıdem", Color.FromArgb(14, 116, 144));
    private readonly KpiKart _kYas = new("Ortalama Yaş", Color.FromArgb(8, 145, 178));
    private readonly KpiKart _kKadin = new("Kadın / Erkek", Color.FromArgb(219, 39, 119));
    private readonly KpiKart _kBelge = new("Belge Uyarısı", Color.FromArgb(217, 119, 6));
    private readonly KpiKart _kDeneme = new("Deneme / Sözleşme", Color.FromArgb(180, 83, 9));
    private readonly KpiKart _kZimmet = new("Teslimdeki Zimmet", Color.FromArgb(71, 85, 105));

    private readonly HalkaGrafik _depHalka = new();
    private readonly YatayBarGrafik _subeBar = new();
    private readonly DataGridView _dogumTablo = new();
    private readonly DataGridView _uyariTablo = new();
    private readonly DataGridView _sonTablo = new();

    public IkDashboardForm()
    {
        Text = "CyvoDor — İK Dashboard";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1040, 680);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10F);
        DoubleBuffered = true;

        // The Fill body is added first and the Top bars after it, so docking puts the title bar at
        // the very top, the toolbar below it, and the body in the remaining space.
        Controls.Add(Govde());
        Controls.Add(UstBar());
        Controls.Add(UiTema.BaslikBar(this, "İK Dashboard", 48));
        // The first data load waits until the form is loaded, so every control already exists when
        // Getir writes to it.
        Load += (_, _) => Getir();
    }

    private Panel UstBar()
    {
        var bar = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiTema.Panel, Padding = new Padding(14, 8, 14, 8) };
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = UiTema.Panel };
        var yenile = new PosButton
        {
            Text = "Yenile",
            Renk = UiTema.Vurgu,
            RenkAlt = UiTema.VurguKoyu,
            Size = new Size(110, 32),
            Margin = new Padding(0, 1, 8, 0),
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
        };
        // Refresh reruns the whole of Getir; each grid is cleared there before refilling, so
        // repeated clicks do not pile up rows.
        yenile.Click += (_, _) => Getir();
        flow.Controls.Add(yenile);
        _durum.AutoSize = true;
        _durum.Margin = new Padding(8, 8, 0, 0);
        _durum.ForeColor = UiTema.MetinSoluk;
        _durum.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        flow.Controls.Add(_durum);
        bar.Controls.Add(flow);
        return bar;
    }

    private Panel Govde()
    {
        // The table is docked to the top and auto-sizes to its fixed rows (104+104+300+320+300
        // plus padding), which is taller than the 680 minimum height, so this wrapper scrolls.
        var sarici = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTema.Arkaplan };
        var t = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 1,
            RowCount = 5,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = UiTema.Arkaplan,
            Padding = new Padding(14, 12, 14, 14),
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
        };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        t.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
        t.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
        t.RowStyles.Add(new RowStyle(SizeType.Absolute, 300));
        t.RowStyles.Add(new RowStyle(SizeType.Absolute, 320));
        t.RowStyles.Add(new RowStyle(SizeType.Absolute, 300));

        // Two rows of five cards each, so the card order here is the on-screen order.
        t.Controls.Add(GrafikOrtak.KpiSatir(12, _kAktif, _kGiren, _kCikan, _kDevir, _kKidem), 0, 0);
        t.Controls.Add(GrafikOrtak.KpiSatir(12, _kYas, _kKadin, _kBelge, _kDeneme, _kZimmet), 0, 1);
        t.Controls.Add(GrafikOrtak.IkiliSatir(
            GrafikOrtak.Kutu("Departmanlara Göre Personel", _depHalka),
            GrafikOrtak.Kutu("Şubelere Göre Personel", _subeBar)), 0, 2);

        // For each grid the width numbers add up to 100 (22+38+10+30, 16+30+36+18,
        // 12+14+26+26+22).
        GrafikOrtak.GridBicim(_dogumTablo);
        GrafikOrtak.Kolon(_dogumTablo, "gun", "Doğum Günü", 22);
        GrafikOrtak.Kolon(_dogumTablo, "ad", "Personel", 38);
        GrafikOrtak.Kolon(_dogumTablo, "yas", "Yaş", 10, DataGridViewContentAlignment.MiddleRight);
        GrafikOrtak.Kolon(_dogumTablo, "dep", "Departman", 30);
        GrafikOrtak.GridBicim(_uyariTablo);
        GrafikOrtak.Kolon(_uyariTablo, "t", "Tarih", 16, DataGridViewContentAlignment.MiddleCenter);
        GrafikOrtak.Kolon(_uyariTablo, "ad", "Personel", 30);
        GrafikOrtak.Kolon(_uyariTablo, "konu", "Konu", 36);
        GrafikOrtak.Kolon(_uyariTablo, "kalan", "Kalan", 18, DataGridViewContentAlignment.MiddleRight);
        t.Controls.Add(GrafikOrtak.IkiliSatir(
            GrafikOrtak.Kutu("Yaklaşan Doğum Günleri (30 gün)", _dogumTablo),
            GrafikOrtak.Kutu("Uyarılar — belge geçerliliği, deneme süresi, sözleşme bitişi (60 gün)", _uyariTablo)), 0, 3);

        GrafikOrtak.GridBicim(_sonTablo);
        GrafikOrtak.Kolon(_sonTablo, "t", "Tarih", 12, DataGridViewContentAlignment.MiddleCenter);
        GrafikOrtak.Kolon(_sonTablo, "islem", "İşlem", 14);
        GrafikOrtak.Kolon(_sonTablo, "ad", "Personel", 26);
        GrafikOrtak.Kolon(_sonTablo, "dep", "Departman / Pozisyon", 26);
        GrafikOrtak.Kolon(_sonTablo, "detay", "Detay", 22);
        var sol = GrafikOrtak.Kutu("Son İşe Giriş / İşten Çıkışlar", _sonTablo);
        // The last row holds a single box rather than a pair, so it is stretched over the row with
        // no margin.
        sol.Dock = DockStyle.Fill;
        sol.Margin = new Padding(0);
        t.Controls.Add(sol, 0, 4);

        sarici.Controls.Add(t);
        return sarici;
    }

    private void Getir()
    {
        try
        {
            // DoEvents lets the "loading" text and wait cursor paint before the synchronous
            // service calls block the UI thread.
            UseWaitCursor = true;
            _durum.ForeColor = UiTema.MetinSoluk;
            _durum.Text = "Yükleniyor…";
            Application.DoEvents();

            DateTime bugun = DateTime.Today;
            var ayBasi = new DateTime(bugun.Year, bugun.Month, 1);
            var aktifler = IkServis.Personeller(KayitDurum.Aktif);
            // Keyed over all staff, not only active staff, so the movement grid can still name
            // people who have left; a duplicate Id would throw and end up in the outer catch.
            var tum = IkServis.TumPersonel().ToDictionary(p => p.Id);               // hareket listesindeki personel adı için
            List<IkHareket> hareketler = IkServis.Hareketler(0, new[] { (int)IkHareketTip.Giris, (int)IkHareketTip.Cikis });

            // ----- Üst kartlar -----
            _kAktif.Ayarla($"{aktifler.Count:N0}", $"{aktifler.Select(p => p.DepoAdi).Distinct().Where(s => s.Length > 0).Count()} şube");
            // Counts everything dated on or after the 1st of the current month; on 15 March, for
            // example, anything from 1 March onward counts.
            int gurenAy = hareketler.Count(h => h.Tip == (byte)IkHareketTip.Giris && h.Tarih >= ayBasi);
            int cikanAy = hareketler.Count(h => h.Tip == (byte)IkHareketTip.Cikis && h.Tarih >= ayBasi);
            _kGiren.Ayarla($"{gurenAy:N0}", "bu ay işe giriş");
            _kCikan.Ayarla($"{cikanAy:N0}", "bu ay işten çıkış");

            var hareketlerPer = hareketler.ToLookup(h => h.PersonelId);
            DateTime t0 = bugun.AddMonths(-12);
            int cikanSenelik = hareketler.Count(h => h.Tip == (byte)IkHareketTip.Cikis && h.Tarih > t0);
            // Turnover = exits in the last 12 months / average of the headcount 12 months ago and
            // the current active count. For example, 80 then and 100 now give 90, and 9 exits give
            // %10,0. A zero average shows "—" instead of dividing by zero.
            decimal calisanOrt = (IkRaporUi.CalisanSayisi(hareketlerPer, t0) + aktifler.Count) / 2m;
            _kDevir.Ayarla(calisanOrt > 0 ? "%" + Math.Round(cikanSenelik * 100m / calisanOrt, 1).ToString("N1", IkRaporUi.Tr) : "—",
                           $"{cikanSenelik} çıkış / son 12 ay");

            // Seniority starts from KidemBaslangic when it is set, otherwise from the hire date;
            // staff with neither are left out, and the average in days is truncated before
            // formatting.
            var kidemler = aktifler.Where(p => (p.KidemBaslangic ?? p.IseGirisTarihi).HasValue)
                .Select(p => (bugun - (p.KidemBaslangic ?? p.IseGirisTarihi).Value).TotalDays).ToList();
            _kKidem.Ayarla(kidemler.Count > 0 ? IkRaporUi.Kidem((int)kidemler.Average()) : "—", "");

            // Only staff with a computable age are averaged, and the subtitle reports how many
            // were skipped.
            var yaslar = aktifler.Select(p => IkSabit.Yas(p.DogumTarihi, bugun)).Where(y => y.HasValue).Select(y => y!.Value).ToList();
            _kYas.Ayarla(yaslar.Count > 0 ? yaslar.Average().ToString("N1", IkRaporUi.Tr) : "—",
                         yaslar.Count < aktifler.Count ? $"{aktifler.Count - yaslar.Count} kişide doğum tarihi yok" : "");

            // Only the codes "K" and "E" are counted, but the percentage divides by all active
            // staff: 30 "K" out of 120 gives %25.
            int kadin = aktifler.Count(p => p.Cinsiyet == "K"), erkek = aktifler.Count(p => p.Cinsiyet == "E");
            _kKadin.Ayarla($"{kadin} / {erkek}", aktifler.Count > 0 ? $"%{Math.Round((decimal)kadin * 100 / aktifler.Count)} kadın" : "");

            // Uyarılar
            var uyari = new List<(DateTime T, string Ad, string Konu, int Kalan)>();
            List<IkBelge> belgeler = IkServis.AktifPersonelBelgeleri();
            // A null KalanGun drops out of the pattern, while negative values (already expired
            // documents) stay in.
            List<IkBelge> gecerli = belgeler.Where(b => b.KalanGun is <= 60).ToList();
            uyari.AddRange(gecerli.Select(b => (b.GecerlilikTarihi!.Value, b.PersonelAdi, "Belge: " + b.BelgeTuru, b.KalanGun!.Value)));
            foreach (IkPersonel p in aktifler)
            {
                // Trial endings must be today or later, so past trial ends are not listed.
                // Fixed-term contracts have no lower bound, so expired ones appear with negative
                // days.
                if (p.DenemeBitis is { } db && db >= bugun && (db - bugun).TotalDays <= 60)
                    uyari.Add((db, p.AdSoyad, "Deneme süresi bitiyor", (int)(db - bugun).TotalDays));
                if (p.SozlesmeTuru == (byte)IkSozlesmeTuru.Belirli && p.SozlesmeBitis is { } sb && (sb - bugun).TotalDays <= 60)
                    uyari.Add((sb, p.AdSoyad, "Belirli süreli sözleşme bitiyor", (int)(sb - bugun).TotalDays));
            }
            // Splits the same 60-day document set into expired (<0) and upcoming (>=0) counts.
            _kBelge.Ayarla($"{gecerli.Count(b => b.KalanGun is < 0)} / {gecerli.Count(b => b.KalanGun is >= 0)}", "süresi geçmiş / 60 gün içinde");
            // These counts depend on the prefixes of the Konu texts added above, so renaming those
            // texts changes the card.
            int denemeSay = uyari.Count(u => u.Konu.StartsWith("Deneme")), sozSay = uyari.Count(u => u.Konu.StartsWith("Belirli"));
            _kDeneme.Ayarla($"{denemeSay} / {sozSay}", "60 gün içinde biten deneme / sözleşme");

            // Assignments load in their own try block, so a failure here only blanks this card
            // instead of aborting the whole refresh.
            try
            {
                var zimmetler = IkServis.Zimmetler(0, true, KayitDurum.Aktif);
                _kZimmet.Ayarla($"{zimmetler.Count:N0}", zimmetler.Any(z => z.PersonelAyrildi) ? $"{zimmetler.Count(z => z.PersonelAyrildi)} tanesi ayrılan personelde" : "");
            }
            catch { _kZimmet.Ayarla("—", ""); }

            // Departments are sorted by headcount, and staff with no department name share one
            // placeholder group.
            List<IGrouping<string, IkPersonel>> gruplar = aktifler.GroupBy(p => p.DepartmanAdi.Length > 0 ? p.DepartmanAdi : "(departmansız)")
                .OrderByDescending(g => g.Count()).ToList();
            // The largest 8 departments get palette colours 0–7, and any others are merged into
            // one "Diğer" slice with colour 9. With 11 departments, for example, the chart has 8
            // slices plus one that sums the last 3.
            var halka = gruplar.Take(8).Select((g, i) => ($"{g.Key} ({g.Count()})", (decimal)g.Count(), ServisRaporUi.PaletRenk(i))).ToList();
            if (gruplar.Count > 8)
                halka.Add(($"Diğer ({gruplar.Skip(8).Sum(g => g.Count())})", gruplar.Skip(8).Sum(g => g.Count()), ServisRaporUi.PaletRenk(9)));
            _depHalka.Ayarla(halka);

            // The branch chart keeps only the largest 8 groups with no "other" bar, and its
            // palette starts at offset 2.
            _subeBar.Ayarla(aktifler.GroupBy(p => p.DepoAdi.Length > 0 ? p.DepoAdi : "(şubesiz)").OrderByDescending(g => g.Count()).Take(8)
                .Select((g, i) => (g.Key, (decimal)g.Count(), ServisRaporUi.PaletRenk(i + 2))).ToList(), "kişi", "N0", null);

            _dogumTablo.Rows.Clear();
            // Birth dates up to year 1900 are excluded. SonrakiDogumGunu gives the next occurrence
            // from today, which must fall within 30 days, and rows are sorted by date.
            foreach (var (p, tarih) in aktifler.Where(p => p.DogumTarihi is { } d && d.Year > 1900)
                .Select(p => (P: p, T: IkDogumGunuRaporForm.SonrakiDogumGunu(p.DogumTarihi!.Value, bugun))).Where(x => (x.T - bugun).TotalDays <= 30).OrderBy(x => x.T))
            {
                // The age shown is the age reached on that birthday (birthday year minus birth
                // year), and today's birthdays get a prefix and pink text.
                int r = _dogumTablo.Rows.Add(((tarih == bugun ? "BUGÜN  " : "") + tarih.ToString("dd MMMM ddd", IkRaporUi.Tr)),
                    p.AdSoyad, (tarih.Year - p.DogumTarihi!.Value.Year).ToString(), p.DepartmanAdi);
                if (tarih == bugun) _dogumTablo.Rows[r].DefaultCellStyle.ForeColor = Color.FromArgb(219, 39, 119);
            }

            _uyariTablo.Rows.Clear();
            // Sorting by remaining days puts expired items first. The list is capped at 50, and
            // negative days are shown as days passed.
            foreach (var u in uyari.OrderBy(u => u.Kalan).Take(50))
            {
                int r = _uyariTablo.Rows.Add(u.T.ToString("dd.MM.yyyy"), u.Ad, u.Konu, u.Kalan < 0 ? $"{-u.Kalan} gün geçti" : $"{u.Kalan} gün");
                _uyariTablo.Rows[r].DefaultCellStyle.ForeColor = IkUi.KalanGunRengi(u.Kalan);
            }

            _sonTablo.Rows.Clear();
            // Only movements whose person is known are shown, newest first with ties broken by
            // higher Id, up to 30. Exits are red and all other rows green.
            foreach (IkHareket h in hareketler.Where(h => tum.ContainsKey(h.PersonelId)).OrderByDescending(h => h.Tarih).ThenByDescending(h => h.Id).Take(30))
            {
                IkPersonel pr = tum[h.PersonelId];
                int r = _sonTablo.Rows.Add(h.Tarih.ToString("dd.MM.yyyy"), h.TipAdi, pr.AdSoyad,
                    string.Join(" / ", new[] { pr.DepartmanAdi, pr.PozisyonAdi }.Where(s => s.Length > 0)), h.YeniDeger);
                _sonTablo.Rows[r].DefaultCellStyle.ForeColor = h.Tip == (byte)IkHareketTip.Cikis ? UiTema.Tehlike : Color.FromArgb(22, 101, 52);
            }

            // The timestamp is written only when every step above has succeeded.
            _durum.Text = $"Güncellendi: {DateTime.Now:HH:mm}";
        }
        catch (Exception ex)
        {
            // An exception stops the remaining steps, but cards and grids filled before it keep
            // their new values.
            _durum.ForeColor = UiTema.Tehlike;
            _durum.Text = "Veri alınamadı: " + ex.Message;
        }
        finally
        {
            // Runs on both paths, so the wait cursor is always cleared.
            UseWaitCursor = false;
        }
    }
}
